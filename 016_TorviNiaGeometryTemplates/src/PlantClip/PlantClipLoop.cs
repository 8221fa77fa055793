using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// One loop of the plant clip: its slot run, the hull objects that close
/// it, its band and budgets, and the materialised hull once built.
/// </summary>
public sealed class PlantClipLoop
{
    public required string Id { get; init; }
    public required string NameKey                          { get; init; }
    /// <summary>
    /// Resolved on each read through NameKey rather than stored, so the text follows whatever the
    /// resolver returns at that moment.
    /// </summary>
    public string Name      => PlantClipParameterResolver.Phrase(NameKey);

    /// <summary>
    /// Phrase key is built from Id, so every loop Id needs a matching "loopShort." entry; changing
    /// an Id changes which phrase is looked up.
    /// </summary>
    public string ShortName => PlantClipParameterResolver.Phrase("loopShort." + Id);
    public required IReadOnlyList<string> Slots             { get; init; }
    public IReadOnlyList<PlantClipHullObject>? Objects      { get; init; }
    public double Wall                                      { get; init; }
    public required string EnclosesKey                      { get; init; }
    public required string HeadAt                           { get; init; }
    /// <summary>Which Z band this loop's hull spans.</summary>
    public (double Lo, double Hi) Zb                        { get; init; }
    /// <summary>
    /// Built and Perimeter both derive from this; while it is null, Perimeter reads NaN, so
    /// comparisons against it are false until the hull exists.
    /// </summary>
    public PlantClipHull? Hull                              { get; init; }
    public double Cauchy                                    { get; init; }
    /// <summary>This loop's share of the strap-length budget (mm).</summary>
    public double? Lc                                       { get; init; }
    /// <summary>This loop's strap-length demand (mm).</summary>
    public double? Lneed                                    { get; init; }

    /// <summary>The enclosure cover around this loop's head.</summary>
    public PlantClipHeadBox?                       Head     { get; internal set; }
    /// <summary>True once the hull has been materialised.</summary>
    public bool Built => Hull is not null;
    /// <summary>Hull perimeter, or NaN before the hull is built.</summary>
    public double Perimeter => Hull?.Perimeter ?? double.NaN;
    /// <summary>
    /// Defaults to empty rather than null, so callers can show these texts without a null check.
    /// </summary>
    public string Why      { get; init; } = "";
    public string WhyShort { get; init; } = "";
    /// <summary>
    /// Defaults to an empty map, so lookups on an unbuilt loop find nothing instead of throwing on
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, PlantClipLoopEnv> Env { get; init; }
        = new Dictionary<string, PlantClipLoopEnv>();
    /// <summary>Objects that wrap around this loop's hull.</summary>
    public IReadOnlyList<string> Wraps                      { get; init; } = [];
    /// <summary>Wrap overhead per wrapping object Id (mm).</summary>
    public IReadOnlyDictionary<string, double> Wrap         { get; init; }
        = new Dictionary<string, double>();
    /// <summary>Hull-contacting catalogue span rows.</summary>
    public IReadOnlyList<(string Wrap, string At, bool Mixed, double Own)> Contact { get; init; } = [];
    /// <summary>Head-box candidates that were detected.</summary>
    public List<string> HeadHits { get; } = [];
    /// <summary>Head-box candidates that failed to evaluate.</summary>
    public List<string> HeadUnknown { get; } = [];
    /// <summary>Strap gaps keyed by anchor.</summary>
    public Dictionary<string, PlantClipStrapGap> RefGap { get; } =
        new(System.StringComparer.Ordinal);
}
