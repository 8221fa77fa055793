namespace TorviNia.Core.Templates;

/// <summary>
/// One design-loop proposal (TubeCap.jsx PATCH 44): Ok | Code | Args | Delta | Mark, with
/// the values, model and fit figures the proposal carries set alongside.
/// </summary>
/// <param name="Code">validity refused – a <see cref="TubeCapParameterResolver"/> code.</param>
public sealed record TubeCapTrialVariant(
    bool Ok,
    string Code,
    IReadOnlyList<string> Args,
    double Delta,
    int Mark)
{
    /// <summary>The arrangement to seat.</summary>
    public IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }

    /// <summary>The whole model recomposed for these values – what the strip draws and the
    /// measure uses.</summary>
    public TubeCapModel Model { get; init; }

    /// <summary>The nominal circumference a sizing test scored against.</summary>
    public double? CNom { get; init; }

    /// <summary>The material length the fit achieves.</summary>
    public double Lt { get; init; }

    /// <summary>The second material length the fit achieves.</summary>
    public double Tt { get; init; }

    /// <summary>The full value set to seat once the fit is accepted.</summary>
    public IReadOnlyDictionary<string, double> FitValues { get; init; }

    /// <summary>The refusal phrase (empty on success).</summary>
    public string Message => Ok
        ? ""
        : TubeCapParameterResolver.Phrase(Code, Args.ToArray());
}

/// <summary>
/// The change the caller applies as one change (TubeCap.jsx PATCH 44): <see cref="Kind"/>
/// names it for the journal, <see cref="Field"/> names the field that moves from
/// <see cref="From"/> to <see cref="To"/>, and <see cref="Changes"/> seat alongside.
/// </summary>
public sealed record TubeCapTrialApply(
    string Kind,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string? Field,
    string? From,
    string? To);
