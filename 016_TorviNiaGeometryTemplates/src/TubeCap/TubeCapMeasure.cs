/*
 * Slices a tube cap mesh at one height and sizes the result: Slice yields the plane crossings as
 * an unordered point cloud, and Loops splits that cloud into inner and outer sets, each reduced to
 * a width and a corner radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.TubeCap;

public sealed record TubeCapMeasuredLoop(double Main, double Corner);

public static class TubeCapMeasures
{
    private static readonly double Root2 = Math.Sqrt(2.0);

    /// <summary>
    /// Each triangle edge that crosses height z adds one interpolated point, so edges shared by
    /// triangles repeat points; horizontal edges are skipped.
    /// </summary>
    public static List<CadVector2> Slice(CadMeshData mesh, double z)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        List<CadVector2> points = [];
        int[] idx = mesh.TriangleIndices;
        for (int i = 0; i + 2 < idx.Length; i += 3)
        {
            CadVector3[] t = [mesh.Vertices[idx[i]].Position, mesh.Vertices[idx[i + 1]].Position, mesh.Vertices[idx[i + 2]].Position];
            for (int e = 0; e < 3; e++)
            {
                CadVector3 a = t[e], b = t[(e + 1) % 3];
                if ((a.Z - z) * (b.Z - z) > 0 || Math.Abs(a.Z - b.Z) < 1e-12) { continue; }
                // E.g. a.Z=0, b.Z=2, z=0.5 gives r=0.25, a quarter of the way from a to b.
                double r = (z - a.Z) / (b.Z - a.Z);
                if (r < 0 || r > 1) { continue; }
                points.Add(new CadVector2(a.X + ((b.X - a.X) * r), a.Y + ((b.Y - a.Y) * r)));
            }
        }

        return points;
    }

    /// <summary>
    /// Points passing the predicate form the inner loop and the rest form the outer; an empty set
    /// gives null.
    /// </summary>
    public static (TubeCapMeasuredLoop? Inner, TubeCapMeasuredLoop? Outer) Loops(IReadOnlyList<CadVector2> points, bool square, Func<CadVector2, bool> inner)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(inner);
        return (Pan(points.Where(inner)), Pan(points.Where(q => !inner(q))));

        TubeCapMeasuredLoop? Pan(IEnumerable<CadVector2> set)
        {
            List<CadVector2> list = [.. set];
            if (list.Count == 0) { return null; }
            if (!square)
            {
                // For round loops, Corner is the largest distance from the Z axis and Main is
                // twice that.
                double d = list.Max(q => Math.Sqrt((q.X * q.X) + (q.Y * q.Y)));
                return new TubeCapMeasuredLoop(2 * d, d);
            }

            double half = list.Max(q => Math.Max(Math.Abs(q.X), Math.Abs(q.Y)));
            double diagonal = list.Max(q => (Math.Abs(q.X) + Math.Abs(q.Y)) / Root2);
            // A square of half width h with corners of radius c reaches √2·h − c(√2−1) along the
            // diagonal, so c is solved back from it; e.g. h=10 and diagonal≈13.314 give c≈2.
            double corner = ((half * Root2) - diagonal) / (Root2 - 1.0);
            return new TubeCapMeasuredLoop(2 * half, Math.Max(0, corner));
        }
    }

    public static (TubeCapMeasuredLoop? Inner, TubeCapMeasuredLoop? Outer) Loops(IReadOnlyList<CadVector2> points, double split) =>
        Loops(points, false, q => Math.Sqrt((q.X * q.X) + (q.Y * q.Y)) < split);

    /// <summary>
    /// Ties go to the inner set, and both loops are measured with the inner profile's shape.
    /// </summary>
    public static (TubeCapMeasuredLoop? Inner, TubeCapMeasuredLoop? Outer) Loops(IReadOnlyList<CadVector2> points, TubeCapProfile inner, TubeCapProfile outer) =>
        Loops(points, inner.Square, q => Math.Abs(inner.SignedDistance(q.X, q.Y)) <= Math.Abs(outer.SignedDistance(q.X, q.Y)));

    /// <summary>Deepest material under the seat, measured against the fitting profile for vertices below Z=0;
    /// zero when there is none.</summary>
    public static double MaterialBelowSeat(TubeCapModel model, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        if (model.Cap || model.Fit is not { } bore) { return 0; }
        // With no vertex below the seat this stays infinite and 0 is returned; otherwise the
        // maximum is returned, even if it is negative.
        double below = double.NegativeInfinity;
        foreach (CadMeshVertex v in mesh.Vertices)
        {
            if (v.Position.Z <= -0.0001)
            {
                below = Math.Max(below, -bore.SignedDistance(v.Position.X, v.Position.Y));
            }
        }

        return double.IsFinite(below) ? below : 0;
    }
}
