namespace TorviNia.Core.Templates;

/// <summary>Vnější SVG-side pár <c>W×H</c> a poloměr <c>R</c> záhybu v jednotkách.</summary>
public sealed record EmbossToolOuterSpec(
    string Source,
    string? LibraryKey,
    EmbossToolParamShape Shape,
    double W,
    double H,
    double CornerRadius,
    double L,
    double Rotation,
    CookieCutterDrawing? Drawing,
    IReadOnlyList<string> DrawIds,
    CookieCutterSvgOutline? Svg);

/// <summary>Geometrie nástroje V1.</summary>
/// <param name="Polarity"><c>pos</c> nebo <c>neg</c>.</param>
public sealed record EmbossToolToolSpec(
    string Polarity,
    double T,
    double A,
    double Margin,
    double MinResidual)
{
    /// <summary>
    /// Only the exact lowercase string "neg" counts as negative; any other value, including "NEG",
    /// is treated as positive.
    /// </summary>
    public bool Neg => Polarity == "neg";
    /// <summary>
    /// Residual is the tool depth left after embossing: for negative polarity the depth A is
    /// subtracted, e.g. T = 3, A = 1.2 gives 1.8; positive polarity keeps the full T.
    /// </summary>
    public double Residual => Neg ? T - A : T;
};

/// <summary>Parametry válce V1.</summary>
/// <param name="R0">Poloměr válce; obvod je <c>C0 = 2π·R0</c>.</param>
public sealed record EmbossToolRollerSpec(
    double R0,
    double B,
    double Band,
    double Db,
    double MinWall,
    double Phase,
    double Seam)
{
    /// <summary>
    /// For example, R0 = 50 gives a circumference of about 314.16.
    /// </summary>
    public double C0 => 2.0 * Math.PI * R0;
    public double PhaseNormalized => EmbossToolParameterResolver.NormalizePhase(Phase);
};

/// <summary>Parametry jha V1.</summary>
public sealed record EmbossToolYokeSpec(
    double Ga,
    double Tf,
    double Gr,
    double Df,
    double Bd,
    double Zh,
    double Yf,
    double Hw,
    double Hl);
