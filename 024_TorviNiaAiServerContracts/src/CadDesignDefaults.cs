/*
 * Defines the JSON shape of a CAD intent requirement and checks requirements that fill an
 * unspecified wall, bottom or divider thickness with a 2 mm design default. DisplayDraft and
 * Display build user-facing text from the requirement and the graph's parameters. Validate checks
 * the requirement's shape, that its single graph parameter is exactly 2 mm with an accepted label,
 * that no user text already states a thickness for it, and that a baseline copy of that parameter
 * is unchanged. RequirePolicy rejects design-default requirements unless the caller allows them,
 * and every rejection is an InvalidDataException carrying a code string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Deserialization fails on any JSON property not mapped here; a missing source_kind becomes user
/// text, and a null value_parameters is left out when writing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadIntentRequirement(
    [property: JsonPropertyName("requirement_id")] string Id,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("verification")] string Verification,
    [property: JsonPropertyName("parameters")] string[] Parameters,
    [property: JsonPropertyName("parts")] string[] Parts,
    [property: JsonPropertyName("operations")] string[] Operations,
    [property: JsonPropertyName("checks")] string[] Checks,
    [property: JsonPropertyName("constraints")] string[] Constraints,
    [property: JsonPropertyName("source_kind")] string SourceKind = "user_text",
    [property: JsonPropertyName("value_parameters"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? ValueParameters = null);

public static class CadDesignDefaults
{
    public const string Capability = "design-defaults-v1", SourceKind = "design_default";
    public const double ThicknessMm = 2;

    /// <summary>
    /// Also serves as the whitelist of source texts, so any other value throws.
    /// </summary>
    public static string Label(string source) => source switch { "unspecified_wall_thickness" => "外壁厚度", "unspecified_bottom_thickness" => "底板厚度", "unspecified_divider_thickness" => "隔板厚度", _ => throw new InvalidDataException("DESIGN_DEFAULT_SOURCE_INVALID") };
    public static string Display(CadIntentRequirement requirement) => $"{Label(requirement.SourceText)}建议采用 2 mm（确认后采用）";
    public static string DisplayDraft(CadIntentRequirement requirement, JsonElement graph)
    {
        var parameters = new List<string>();
        // ValueParameters wins over Parameters, and at most eight keys are shown; keys absent from
        // the graph are skipped, and values print with up to three decimals, e.g. 2.5 as "2.5" and
        // 2 as "2".
        foreach (var key in (requirement.ValueParameters ?? requirement.Parameters ?? []).Take(8))
            if (graph.GetProperty("parameters").TryGetProperty(key, out var parameter)) parameters.Add($"{parameter.GetProperty("label").GetString()} {parameter.GetProperty("value").GetDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {parameter.GetProperty("unit").GetString()}");
        // If no key resolves, a fallback text is returned rather than an empty join.
        return parameters.Count == 0 ? "建议来源待核实" : $"{string.Join("、", parameters)}（暂定，可修改）";
    }

    public static void Validate(CadIntentRequirement requirement, CadDesignIntent intent, JsonElement graph, JsonElement? baseline)
    {
        // Called only for its throw, so unknown source texts fail before any other check.
        _ = Label(requirement.SourceText);
        // Exactly one parameter is needed because only Parameters[0] is checked below.
        if (requirement.Verification != "automated" || requirement.Parameters.Length != 1 || requirement.Parts.Length == 0) throw new InvalidDataException("DESIGN_DEFAULT_INVALID");
        var key = requirement.Parameters[0];
        var parameter = graph.GetProperty("parameters").GetProperty(key);
        // The last arm is reached only for divider thickness, since Label already threw on
        // anything else.
        var found = requirement.SourceText switch { "unspecified_wall_thickness" => new[] { "外壁厚度", "壁厚" }, "unspecified_bottom_thickness" => new[] { "底板厚度", "底厚" }, _ => new[] { "隔板厚度", "隔板厚" } };
        // A user_text requirement on the same key that puts a thickness word within 24 characters
        // of a digit or numeral counts as an explicit thickness, which the default must not
        // replace.
        if (parameter.GetProperty("unit").GetString() != "mm" || parameter.GetProperty("value").GetDouble() != ThicknessMm || !found.Contains(parameter.GetProperty("label").GetString(), StringComparer.Ordinal) || intent.Requirements.Any(other => other.SourceKind == "user_text" && other.Parameters.Contains(key, StringComparer.Ordinal) && Regex.IsMatch(other.SourceText, @"(?:厚|thick).{0,24}[0-9零一二三四五六七八九十两]|[0-9零一二三四五六七八九十两].{0,24}(?:厚|thick)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))) throw new InvalidDataException("DESIGN_DEFAULT_PARAMETER_CONFLICT");
        // A baseline without this key passes; with it, the parsed JSON of both parameters must be
        // deeply equal.
        if (baseline is { ValueKind: JsonValueKind.Object } baselineGraph && baselineGraph.GetProperty("parameters") is var parameters && parameters.TryGetProperty(key, out var baselineParameter) && !JsonNode.DeepEquals(JsonNode.Parse(baselineParameter.GetRawText()), JsonNode.Parse(parameter.GetRawText()))) throw new InvalidDataException("DESIGN_DEFAULT_BASELINE_CHANGED");
    }
    /// <summary>
    /// Rejects an intent holding any design_default requirement unless the policy flag allows it.
    /// </summary>
    public static void RequirePolicy(CadDesignIntent intent, bool allowed) { if (!allowed && intent.Requirements.Any(r => r.SourceKind == SourceKind)) throw new InvalidDataException("DESIGN_DEFAULT_POLICY_REQUIRED"); }
}
