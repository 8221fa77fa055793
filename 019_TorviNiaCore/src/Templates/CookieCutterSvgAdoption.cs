/*
 * Holds one adoption entry and converts it to and from a JSON object. ToJson writes every member
 * under a short key. FromJson reads them back leniently, filling defaults for missing or mistyped
 * members rather than failing, so output from ToJson reads back to the same values.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed record CookieCutterSvgAdoption(
    string Key,
    int Rule,
    string Role,
    IReadOnlyList<string> Keep,
    IReadOnlyList<(string, string)> Drop,
    string At)
{
    public JsonElement ToJson() => CookieCutterJson.ObjectOf(new Dictionary<string, JsonElement>(StringComparer.Ordinal)
    {
        ["key"] = CookieCutterJson.Text(Key),
        ["rule"] = CookieCutterJson.Number(Rule),
        ["role"] = CookieCutterJson.Text(Role),
        ["keep"] = CookieCutterJson.Texts(Keep),
        ["at"] = CookieCutterJson.Text(At),
        ["drop"] = CookieCutterJson.Parse("[" + string.Join(",", Drop.Select(d =>
            "[" + JsonSerializer.Serialize(d.Item1) + "," + JsonSerializer.Serialize(d.Item2) + "]")) + "]")!.Value,
    });

    public static CookieCutterSvgAdoption? FromJson(JsonElement? element)
    {
        // Only an object with a string key counts as an entry; anything else yields null.
        if (element is not { ValueKind: JsonValueKind.Object } a
            || !a.TryGetProperty("key", out var keyRaw) || keyRaw.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // Rule falls back to 0 when it is missing, not a number or outside Int32, so 2.5 reads as
        // 0.
        int rule = a.TryGetProperty("rule", out var ruleRaw) && ruleRaw.ValueKind == JsonValueKind.Number && ruleRaw.TryGetInt32(out var ruleValue)
            ? ruleValue
            : 0;
        string role = a.TryGetProperty("role", out var roleRaw) && roleRaw.ValueKind == JsonValueKind.String
            ? roleRaw.GetString() ?? ""
            : "";
        // Non-string keep entries are skipped, not converted.
        var keep = a.TryGetProperty("keep", out var keepRaw) && keepRaw.ValueKind == JsonValueKind.Array
            ? keepRaw.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList()
            : new List<string>();
        var drop = new List<(string, string)>();
        if (a.TryGetProperty("drop", out var dropRaw) && dropRaw.ValueKind == JsonValueKind.Array)
        {
            foreach (var pair in dropRaw.EnumerateArray())
            {
                // A drop entry is kept only as a two-element array of strings; any other shape is
                // skipped silently.
                if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2 &&
                    pair[0].ValueKind == JsonValueKind.String && pair[1].ValueKind == JsonValueKind.String)
                {
                    drop.Add((pair[0].GetString() ?? "", pair[1].GetString() ?? ""));
                }
            }
        }
        string at = a.TryGetProperty("at", out var atRaw) && atRaw.ValueKind == JsonValueKind.String
            ? atRaw.GetString() ?? ""
            : "";
        return new CookieCutterSvgAdoption(keyRaw.GetString() ?? "", rule, role, keep, drop, at);
    }
}
