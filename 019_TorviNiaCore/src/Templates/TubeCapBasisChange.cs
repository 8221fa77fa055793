namespace TorviNia.Core.Templates;

/// <summary>
/// How a tube-cap basis change lands (TubeCap.jsx PATCH 64): take the family edit or refuse
/// it as one reasoned message; when it lands, seat the value changes already in place, say
/// whether the drawing redraws for the new basis (re-decides the model, changes geometry),
/// and whether a whole-number convert moves the OUTPUT diameters – the one change that also
/// rebindes the artwork's diameters. The caller applies <see cref="Changes"/> as one change.
/// </summary>
/// <param name="Code">arithmetic refused – a <see cref="TubeCapParameterResolver"/> code.</param>
/// <param name="Extra">vocabulary refusals (an unsupported-units token's two coded lines).</param>
public sealed record TubeCapBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code,
    IReadOnlyList<string> Args,
    bool ChangesGeometry = false,
    bool Converts = false,
    IReadOnlyList<(string Code, IReadOnlyList<string> Args)>? Extra = null)
{
    /// <summary>The refusal phrase (empty on success).</summary>
    public string Message => Code.Length == 0
        ? ""
        : TubeCapParameterResolver.Phrase(Code, Args.ToArray());
}
