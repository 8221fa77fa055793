using Clipper2Lib;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>
/// Slab spanning Z0 to Z1 whose placement domain is built lazily from its shapes.
/// </summary>
public sealed class PatternCoasterSlab
{
    /// <summary>
    /// Cached domain; init-only inputs keep it valid once built.
    /// </summary>
    private PcDomain? _rx;
    public required double Z0 { get; init; }

    public required double Z1 { get; init; }

    public required Paths64 Paths { get; init; }
    public required IReadOnlyList<HolidayPendant.HolidayPendantRegion> Regions { get; init; }

    public required IReadOnlyList<PatternCoasterPos> PosS { get; init; }

    public required IReadOnlyList<PcShape> NegS { get; init; }
    public required string Tag { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Only read when a position has Kind "band"; otherwise it may stay default.
    /// </summary>
    public PcShape Band { get; init; }

    /// <summary>Domain built from the positive shapes (the band where a position asks for it) and the negative shapes; computed once.</summary>
    public PcDomain Rx => _rx ??= PatternCoasterRegion.Dom(
        [.. PosS.Select(p => p.Kind == "band" ? Band : p.S)], NegS);
}
