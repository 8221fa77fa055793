using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Derives the per-layer status truth (<see cref="CookieCutterStatus"/>) of an evaluation from its
/// issues and evidence records: Value is the state token (ok / partial / bad / unknown / off / touch /
/// pend / record / unverified / none), Why the deciding issue's head, Lim the deciding issue's tag.
/// </summary>
public static class CookieCutterStatusBuilder
{
    /// <summary>The check-tree layer each issue code belongs to (codes not listed belong to "geom").</summary>
    private static readonly Dictionary<string, string> LayerOfCode = new(StringComparer.Ordinal)
    {
        ["glyphMissing"] = "content", ["txtLong"] = "content", ["patOverlap"] = "content", ["patEmpty"] = "content",
        ["patOut"] = "content", ["patMargin"] = "content", ["patThin"] = "content", ["patNeck"] = "content",
        ["patIsland"] = "content",
        ["fitHit"] = "fit", ["fitPoss"] = "fit", ["fitUnconf"] = "fit", ["fitTouch"] = "fit", ["notAligned"] = "fit",
        ["pathHit"] = "path", ["pathPoss"] = "path", ["pathPTouch"] = "path", ["pathInput"] = "path",
        ["refUnk"] = "mat", ["matOff"] = "mat", ["matUnk"] = "mat", ["depthGoal"] = "mat", ["depthUnconf"] = "mat",
        ["cutterLow"] = "mat", ["gripLow"] = "mat", ["handleLow"] = "mat", ["noImprint"] = "mat", ["demoPos"] = "mat",
        ["realUnverified"] = "real", ["useUnverified"] = "real",
    };

    public static void Build(CookieCutterEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var status = result.Status;
        status.Value.Clear(); status.Word.Clear(); status.Why.Clear(); status.Lim.Clear();
        foreach (var layer in new[] { "geom", "content", "fit", "path", "mat" })
        {
            if (result.Pending) { status.Value[layer] = "pend"; continue; }
            var issues = result.Issues.Where(i => LayerOf(i.Code) == layer).ToList();
            var decisive = issues.FirstOrDefault(i => i.IsError)
                ?? issues.FirstOrDefault(i => i.Code == "matOff")
                ?? issues.FirstOrDefault(i => i.Level == "warn")
                ?? issues.FirstOrDefault(i => i.Code is "fitTouch" or "pathPTouch");
            status.Value[layer] = decisive switch
            {
                null => "ok",
                { IsError: true } => "bad",
                { Code: "matOff" } => "off",
                { Code: "fitTouch" or "pathPTouch" } => "touch",
                { Code: "fitUnconf" or "depthUnconf" or "matUnk" or "refUnk" or "pathInput" } => "unknown",
                _ => "partial",
            };
            if (decisive is null) continue;
            status.Why[layer] = decisive.Head;
            status.Lim[layer] = CookieCutterTemplateDefinition.Issue(decisive.Code)?.Tag ?? "";
        }
        status.Value["mfg"] = result.Pending ? "pend" : result.Drawable ? "ok" : "na";
        status.Value["ck"] = RecordValue(result, "ck");
        status.Value["real"] = new[] { "pr", "as", "ev" }.Any(k => RecordValue(result, k) == "record") ? "record" : "unverified";
    }

    private static string LayerOf(string code) => LayerOfCode.GetValueOrDefault(code, "geom");

    private static string RecordValue(CookieCutterEvaluation result, string kind) =>
        result.Evidence.TryGetValue(kind, out var evidence) && evidence is not null
            ? evidence.State switch { "record" => "record", "unverified" => "none", _ => "partial" }
            : "none";

    /// <summary>The plain word for a layer's state.</summary>
    public static string Word(CookieCutterStatus status, string key)
    {
        ArgumentNullException.ThrowIfNull(status);
        return CookieCutterParameterResolver.Phrase("st." + status.Value.GetValueOrDefault(key, "unknown"));
    }

    /// <summary>The check summary written into a software check record: each line layer's state, in order.</summary>
    public static string CheckSummary(CookieCutterEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return string.Join(",", CookieCutterStatus.LineKeys
            .Where(model.Status.Has)
            .Select(k => k + "=" + model.Status.Value[k]));
    }
}
