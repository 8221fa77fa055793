/*
 * Records hold continuity measurements sampled along a B-rep edge, and an edge reads a curvature
 * upper bound out of its optional JSON certificate.
 */
using System.Collections.Generic;
using System.Text.Json;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepContinuityPoint(
    double Parameter, double ArcLength, CadSurfaceContinuitySample Measurement)
{
    public CadSurfaceJet? First { get; init; }
    public CadSurfaceJet? Second { get; init; }
    public TorviNia.Core.Models.CadVector3? Tangent { get; init; }
}

public sealed record DesktopCadBrepContinuityEdge(
    string Key, string Reason, double? Length, CadSurfaceCheckState WholeEdge,
    IReadOnlyList<DesktopCadBrepContinuityPoint> Points)
{
    public JsonElement? Certificate { get; init; }

    public double? CurvatureUpperBound
    {
        get
        {
            if (Certificate is not { } root)
                return null;
            // A certificate made by either wrapper method holds the real one under
            // normalizedCertificate, so the loop unwraps as many nested layers as there are;
            // GetProperty throws if a wrapper lacks that property.
            while (root.TryGetProperty("method", out var method)
                && method.GetString() is "bezier-oriented-boundary-v1" or "rational-constant-boundary-jets-v1")
                root = root.GetProperty("normalizedCertificate");
            // Returns null without a certificate or when the certificate lacks the bound.
            return root.TryGetProperty("curvatureUpperBound", out var bound) ? bound.GetDouble() : (double?)null;
        }
    }
}
