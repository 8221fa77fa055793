using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Optional cut-out shape parameters; each is null unless set.</summary>
public sealed record CookieCutterShapeParameters {
    /// <summary>
    /// Null means unset, so the shape definition's default applies.
    /// </summary>
    public double? K { get; init; }
    public double? N { get; init; }
    public double? Rt { get; init; }
    public double? Rv { get; init; }
    public double? Rc { get; init; }
    public double? Amp { get; init; }
    public double? Pitch { get; init; }

    /// <summary>
    /// All parameters are null here.
    /// </summary>
    public static CookieCutterShapeParameters Defaults { get; } = new();
}

/// <summary>One cut-out shape declaration: id, rect/square/wavy flags, the shape it is the same as,
/// and its default parameter values.</summary>
public sealed record CookieCutterShapeDefinition(
    string Id,
    bool Rect,
    bool Square,
    bool Wavy,
    string SameAs,
    IReadOnlyDictionary<string, double> Defaults);

/// <summary>One composed cut-out outline: shape id, its region, the given parameters and the
/// effective parameter values.</summary>
public sealed record CookieCutterShapeResult(
    string Id,
    Clipper2Lib.Paths64 Region,
    CookieCutterShapeParameters Parameters,
    IReadOnlyDictionary<string, double> Effective);
