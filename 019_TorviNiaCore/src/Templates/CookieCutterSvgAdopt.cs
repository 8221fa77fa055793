/*
 * Immutable records that carry an SVG read as cookie-cutter geometry: the parsed result with its
 * diagnostics and extracted lines, fills, losses and bounds, plus scaling options, a per-role
 * scaled result and an adopt state.
 */
namespace TorviNia.Core.Templates;

public sealed record CookieCutterSvgRead(
    HolidayPendantSvgResult Parsed,
    IReadOnlyList<HolidayPendantSvgDiagnostic> Diagnostics,
    IReadOnlyList<CookieCutterSvgLine> Lines,
    IReadOnlyList<CookieCutterSvgFill> Fills,
    IReadOnlyList<CookieCutterSvgLoss> Loss,
    IReadOnlyList<(string Name, string Reason)> Keep,
    HolidayPendantSvgBounds? Bounds,
    bool Ok)
{
    /// <summary>
    /// Rebuilt on every access by filtering Diagnostics to entries whose Level is exactly "error",
    /// a case-sensitive match, so "Error" would not count.
    /// </summary>
    public IReadOnlyList<HolidayPendantSvgDiagnostic> Fatal
    {
        get
        {
            var list = new List<HolidayPendantSvgDiagnostic>();
            list.AddRange(Diagnostics.Where(d => d.Level == "error"));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Forwards the units of the parsed result.
    /// </summary>
    public HolidayPendantSvgUnits Units => Parsed.Units;
}

/// <summary>
/// TargetLongSide defaults to 60, and the two optional values stay null unless given.
/// </summary>
public sealed record CookieCutterSvgRoleOptions(
    double TargetLongSide = 60d,
    double? MillimetersPerUnit = null,
    double? FitShortSide = null);

public sealed record CookieCutterSvgRoleResult(
    bool Ok,
    string Role,
    CookieCutterSvgRead Read,
    double Scale,
    double? MillimetersPerUnit,
    bool NeedsUnit,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> OuterRings,
    IReadOnlyList<(string Id, IReadOnlyList<CookieCutterPoint> Points, bool Closed, double ScaledWidth, double Width)> Lines,
    IReadOnlyList<CookieCutterSvgFill> Fills);

public sealed record CookieCutterSvgAdoptState(
    bool Need,
    bool Ok,
    bool Stale,
    string Key);
