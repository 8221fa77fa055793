namespace TorviNia.Geometry.Templates.NapkinRing;

using System.Collections.Generic;
using Clipper2Lib;
using Core;

/// <summary>
/// Inputs for checking how the ring joins the plaque.
/// </summary>
/// <param name="A">Parameter depth.</param>
/// <param name="B">Parameter height.</param>
/// <param name="Wall">Wall thickness.</param>
/// <param name="Fillet">Root fillet radius.</param>
/// <param name="Plaque">The plaque shape.</param>
/// <param name="PlaqueThickness">Plaque thickness in mm.</param>
public sealed record NapkinRingRootInput(
    double A,
    double B,
    double Wall,
    double Fillet,
    NapkinRingPlaqueShape Plaque,
    double PlaqueThickness)
{
    /// <summary>Plaque content paths.</summary>
    public Paths64 Content { get; init; } = [];

    /// <summary>Engrave the shape into the plaque, or not.</summary>
    public bool Engraved { get; init; } = false;

    /// <summary>Engrave depth into the plaque, in mm.</summary>
    public double EngraveDepth { get; init; } = 0;

    /// <summary>Minimum root width, in mm.</summary>
    public double RootMin { get; init; } = 4;

    /// <summary>Per-sample point count, or <see langword="null"/> for the default.</summary>
    public int? PointCount { get; init; } = null;
}

/// <summary>
/// Result of checking how the ring joins the plaque, with the flags derived
/// from it.
/// </summary>
public sealed record NapkinRingRootResult(
    NapkinRingRootConnection Connection,
    double NeckWidth,
    bool NeckCapped,
    double NeckMax,
    double FusedArea,
    double FusedVolume,
    NapkinRingRect Witness,
    double WitnessArea,
    double WitnessVolume,
    double? SurfaceNeckWidth)
{
    /// <summary>Plaque area clipped to the witness window.</summary>
    public double WitnessPlaqueArea { get; init; } = 0;

    /// <summary>Ring area clipped to the witness window.</summary>
    public double WitnessRingArea { get; init; } = 0;

    /// <summary>The design bore, when there is one.</summary>
    public NapkinRingPole? Pole { get; init; } = null;

    /// <summary>
    /// Connected components of the core. More than one means an island.
    /// </summary>
    public int CorePieces { get; init; }

    /// <summary>Components of ring + fused core + root. <c>&gt; 1</c> means something stray.</summary>
    public int UnionPieces { get; init; }

    /// <summary>Area where the design bore and the core overlap.</summary>
    public double BoreHitArea { get; init; } = 0;

    /// <summary>The overlap lies on the design bore.</summary>
    public bool BoreHitDesignBore { get; init; } = false;

    /// <summary>Overlap centroid <c>(u, v)</c>, or <see langword="null"/> when there is no overlap.</summary>
    public (double U, double V)? BoreHitAt { get; init; } = null;

    /// <summary>Residual root measure.</summary>
    public double ResidualRoot { get; init; }

    /// <summary>Point count used for the sample.</summary>
    public int PointCount { get; init; }

    /// <summary>
    /// The neck is narrower than the root floor by more than <c>0.05 mm</c>.
    /// </summary>
    public bool Narrow =>
        RootMinUsed is var m && Connection == NapkinRingRootConnection.Fused && NeckWidth < m - 0.05;

    /// <summary>
    /// The neck is narrower than the root width by more than <c>0.05 mm</c>,
    /// without already being <see cref="Narrow"/>.
    /// </summary>
    public bool Thin =>
        Connection == NapkinRingRootConnection.Fused && !Narrow && NeckWidth < RootWidthUsed - 0.05;

    /// <summary>The surface neck is narrower than the root floor — a flag on its own.</summary>
    public bool Cut => SurfaceNeckWidth is { } surface
        && surface < RootMinUsed - 0.05;

    /// <summary>The design bore punched a real hole — a flag on its own.</summary>
    public bool BoreHit => BoreHitArea > 1e-6;

    /// <summary>The core split into more than one piece.</summary>
    public bool Island => CorePieces > 1;

    /// <summary>
    /// Root floor the flags were measured against. Defaults to <c>4</c>.
    /// </summary>
    public double RootMinUsed { get; init; } = 4;

    /// <summary>Root width the flags were measured against.</summary>
    public double RootWidthUsed { get; init; }

    /// <summary>
    /// Keys of the issues found, in report order.
    /// </summary>
    public IReadOnlyList<string> IssueKeys
    {
        get
        {
            // A fresh list is built on every read, so callers never share or mutate a cached copy;
            // an empty list means no issues.
            List<string> issues = [];
            // Island comes first so a split core is reported before any root finding, which may be
            // measured on only one of its pieces.
            if (Island)
            {
                issues.Add("island");
            }

            // Every connection other than Tangent and Narrow falls to the default and is reported
            // as a gap, so each result always carries exactly one of rootTangent, rootNarrow,
            // rootThin or rootGap, except a Narrow connection within tolerance of the root width,
            // which adds none.
            switch (Connection)
            {
                case NapkinRingRootConnection.Tangent:
                    issues.Add("rootTangent");
                    break;
                case NapkinRingRootConnection.Fused:
                    // Narrow and Thin exclude each other by construction, so the harsher key wins;
                    // with RootMinUsed 4 and RootWidthUsed 6, a 3.9 mm neck is within tolerance of
                    // the floor and reports rootThin, while 3.9 against a 4.5 floor reports
                    // rootNarrow.
                    if (Narrow)
                    {
                        issues.Add("rootNarrow");
                    }
                    else if (Thin)
                    {
                        issues.Add("rootThin");
                    }

                    break;
                default:
                    issues.Add("rootGap");
                    break;
            }

            // BoreHit and Cut are checked independently of the connection, so they can appear
            // alongside any root key; BoreHit ignores overlaps of 1e-6 or less in area, which
            // keeps clipping noise from raising it.
            if (BoreHit)
            {
                issues.Add("boreHit");
            }

            // Cut stays silent when SurfaceNeckWidth is null, whatever the other measurements
            // show.
            if (Cut)
            {
                issues.Add("rootCut");
            }

            return issues;
        }
    }
}
