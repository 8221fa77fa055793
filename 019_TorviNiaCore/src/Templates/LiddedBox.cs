using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>The flange a flap runs off (concept §9.6) — its band and where its box notches break it:</summary>
public sealed record LiddedBoxRibbon(double Width, string Axis, double Yb, double Height, string NotchRule);

/// <summary>The inside decoration pattern (concept §9.6/§9.7) — one border everywhere; <see cref="Outer"/> is the canvas outline, <see cref="Inner"/>
/// inset from it: the "detail behind" the off-center plate, and the keep that lets more letter-box corners stay text-free:</summary>
public sealed record LiddedBoxBorder(CadVector2[] Outer, CadVector2[] Inner, double Width, double Inset, string Rule);

/// <summary>A decoration spillage (concept §6): a keep past the band / onto a no-text strip, or the decoration still met by an enlarged plate (<see cref="Blocks"/>) —
/// today a finding only; <see cref="Kind"/> keep has Area (thisticle) and Name (the keep_* id), <see cref="Kind"/> plate has Name and <see cref="At"/> the
/// plate--identity center. Work it in the generator: restyle/drop/re-inset the keep, or give those two plates a mark. <see cref="Where"/> says at what scale:</summary>
public sealed record LiddedBoxOverhang(string Kind, string Name, double Area, CadVector2 At, string Where);

/// <summary>One side's composed top (concept §9.1, §9.6): the outline; its lyphe <see cref="Region"/>; its <see cref="DecoOuter"/> — the sketch's innermost border (DECO_border_01 or the ribbon fallback; left empty on a composed surround, where <see cref="Keeps"/>/<see cref="Blocks"/> decorate); its letter-box <see cref="Keeps"/>; its <see cref="Composition"/> — ONLY "dual" (the label sits visually IN the surround, concept §6: that box's corner plates get a lesser inset, and on a one-text side that one is a text-free slot) — or "center" (a cycle-ring kit: label plate only); its <see cref="TextZone"/>; its free decorative <see cref="Blocks"/>; its footnote <see cref="Ribbon"/>; its inside decoration <see cref="Border"/> (DECO_border_01 == cut_line_01); its residual decorative <see cref="Features"/>; <see cref="Residual"/> — they didn't fit — the shortfall in thisticle (null: nothing missed); <see cref="Overhangs"/> — decoration spilling past the band (one regenerate round in the CLI cycle, concept §6); and <see cref="TextActive"/> (the label plate made the footprint: false = the footprint fell back and it rides print-only, fail loud, concept §7/§9.5 — idp_A3_09).</summary>
public sealed record LiddedBoxTop
{
    public CadVector2[] Outline { get; init; } = [];
    public CadVector2[] Region { get; init; } = [];
    /// <summary>
    /// Left empty rather than null on a composed surround, so check the length, not null, to tell
    /// the two cases apart.
    /// </summary>
    public CadVector2[] DecoOuter { get; init; } = [];
    public IReadOnlyList<LiddedBoxKeep> Keeps { get; init; } = [];
    /// <summary>
    /// Defaults to "center" when unset; the other value the records use is "dual", so compare
    /// exactly against these two strings.
    /// </summary>
    public string Composition { get; init; } = "center";
    /// <summary>
    /// Initialised to null! only to satisfy nullability; a top must be built with a zone set, or
    /// readers dereference null.
    /// </summary>
    public LiddedBoxZone TextZone { get; init; }
    public IReadOnlyList<LiddedBoxBlock> Blocks { get; init; } = [];
    /// <summary>
    /// Same as TextZone: the initializer must supply a ribbon.
    /// </summary>
    public LiddedBoxRibbon Ribbon { get; init; } = null!;
    /// <summary>
    /// Same as TextZone: the initializer must supply a border.
    /// </summary>
    public LiddedBoxBorder Border { get; init; } = null!;
    public IReadOnlyList<LiddedBoxFeature> Features { get; init; } = [];
    /// <summary>
    /// Null means every decorative feature fit; any non-null value, zero included, counts as a
    /// recorded shortfall.
    /// </summary>
    public double? Residual { get; init; }
    /// <summary>
    /// Empty means nothing spilled past the band.
    /// </summary>
    public IReadOnlyList<LiddedBoxOverhang> Overhangs { get; init; } = [];
    /// <summary>
    /// Defaults to false, so a top built without setting this reads as a print-only fallback rather
    /// than an active label plate.
    /// </summary>
    public bool TextActive { get; init; }
}
