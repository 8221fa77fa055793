/*
 * Computes, for each stencil opening, what the pen reaches at plate height zero. Of reads the
 * pen's domain and envelope once and offsets each region by the envelope radius r to get its axis.
 * It clips the tip-widened axis back to the region to get coverage. It also builds definite and
 * possible axes from r adjusted by DeltaLow and DeltaHigh.
 */
using System.Threading;
using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>A region's reach diagnostic.</summary>
public sealed record StencilReachOpening(
    string Key,
    IReadOnlyList<string> Parts,
    string Name,
    double Area,
    bool Hole,
    double AxisArea,
    int AxisPieces,
    bool Degenerate,
    double Coverage,
    string Unknown,
    Paths64 Axis,
    Paths64 Tip,
    Paths64 AxisDefinite,
    Paths64 AxisPossible)
{
    /// <summary>
    /// A degenerate region also has no axis pieces but does not count as empty, so near-fits are
    /// kept apart from true misses.
    /// </summary>
    public bool Empty => AxisPieces == 0 && !Degenerate;
}

/// <summary>What one pen reaches.</summary>
public sealed record StencilReachResult(
    StencilPenEnvelope Envelope,
    StencilPenDomain Domain,
    double TipRadius,
    IReadOnlyList<StencilReachOpening> Openings)
{
    public bool OffPlate => Domain.OffPlate;
}

/// <summary>
/// Per-opening reach under a pen at the plate: the axis left once the region is
/// shrunk by the pen's clearance radius, the share of the region the tip covers
/// around that axis, and the definite and possible axis bounds.
/// </summary>
public static class StencilReach
{
    public static StencilReachResult Of(StencilPenProfile profile, IReadOnlyList<StencilOpening> openings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(openings);

        var domain = StencilPenDomain.At(profile, 0, insertion: false);
        var envelope = StencilPenEnvelope.At(profile, 0);
        var tip = profile.TipDiameter / 2;
        var list = new List<StencilReachOpening>(openings.Count);

        // Without a usable radius, the result still carries the envelope, domain and tip radius,
        // but no openings.
        if (envelope.Above || envelope.R is not { } r)
            return new StencilReachResult(envelope, domain, tip, list);

        var dL = domain.DeltaLow;
        var dH = domain.DeltaHigh;
        foreach (var o in openings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A radius at or below 1e-12 skips the offset, so the region itself serves as the
            // axis.
            var axis = r > 1e-12 ? StencilGeometryCache.Offset(o.Region, -r) : o.Region;
            // The tip offset is floored at 1e-6, so a zero tip diameter still offsets the axis
            // slightly before the result is clipped to the region.
            var tipR = axis.Count > 0 ? CookieCutterPlanar.Intersect(
                StencilGeometryCache.Offset(axis, Math.Max(tip, 1e-6)), o.Region) : new Paths64();
            var axisDef = dL > 1e-12
                ? (r + dL > 1e-12 ? StencilGeometryCache.Offset(o.Region, -(r + dL)) : o.Region)
                : axis;
            // The possible axis uses r - dH, for example r=2 and dH=0.5 gives an offset of -1.5.
            // Off plate, or when r - dH is at most 1e-12, it is the whole region.
            var axisPos = domain.OffPlate ? o.Region
                : (dH > 1e-12 ? (r - dH > 1e-12 ? StencilGeometryCache.Offset(o.Region, -(r - dH)) : o.Region) : axis);

            var area = CookieCutterPlanar.Area(o.Region);
            // Degenerate means the axis vanished at r but paths remain at r - 1e-6, so the region
            // misses fitting only by rounding.
            var degenerate = axis.Count == 0 && r > 1e-6
                && StencilGeometryCache.Offset(o.Region, -(r - 1e-6)).Count > 0;
            // Coverage is 0 for zero-area regions, and pieces are only counted when the axis has
            // paths.
            list.Add(new StencilReachOpening(o.Key, o.Parts, o.Name, area, o.Hole,
                CookieCutterPlanar.Area(axis),
                axis.Count == 0 ? 0 : CookieCutterPlanar.Pieces(axis).Count,
                degenerate,
                area > 0 ? CookieCutterPlanar.Area(tipR) / area : 0,
                envelope.Unknown, axis, tipR, axisDef, axisPos));
        }
        return new StencilReachResult(envelope, domain, tip, list);
    }
}
