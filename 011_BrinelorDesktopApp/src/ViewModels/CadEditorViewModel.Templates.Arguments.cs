using TorviNia.Core.Templates;



namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// How a recorded evidence token is shown. <c>null</c> is not saved yet, <c>#na</c> does not apply,
    /// <c>#unk</c> is an unknown value (for geometry keys: no geometry), and <c>#raw:</c> is the author's
    /// own free word, shown back verbatim.
    /// </summary>
    private static string PatternCoasterEvidenceShow(string key, string? token)
    {
        if (token is null)
        {
            return UiTexts["PatternCoaster.Arg.ev.notSaved"];
        }

        if (token == "#na")
        {
            return UiTexts["PatternCoaster.Arg.ev.na"];
        }

        if (token == "#unk")
        {
            // For an unknown token, geometry keys ("geo." and "x.") read as no geometry rather
            // than an unknown value.
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? "PatternCoaster.Arg.ev.noGeo"
                : "PatternCoaster.Arg.ev.unk"];
        }

        if (token.StartsWith("#raw:", StringComparison.Ordinal))
        {
            return UiTexts.Format("PatternCoaster.Arg.ev.raw", token["#raw:".Length..]);
        }

        // Geometry keys are formatted by the resolver and passed through argument text, so "true"
        // or "false" under such a key never reaches the yes/no branch below.
        if (key.StartsWith("x.", StringComparison.Ordinal) || key.StartsWith("geo.", StringComparison.Ordinal))
        {
            return PatternCoasterArgumentText(PatternCoasterParameterResolver.RecordShow(key, token));
        }

        if (token == "true")
        {
            return UiTexts["PatternCoaster.Arg.ev.yes"];
        }

        if (token == "false")
        {
            return UiTexts["PatternCoaster.Arg.ev.no"];
        }

        // Only the six listed keys have choice names; any other non-numeric token is shown as it
        // was stored.
        return PatternCoasterTemplateDefinition.IsNumber(key)
            ? PatternCoasterParameterResolver.RecordShow(key, token)
            : (key is "cu.src" or "q.src" or "out.pose" or "pr.mat" or "as.mat" or "ev.mat")
                ? PatternCoasterChoiceName(key, token)
                : token;
    }
}
