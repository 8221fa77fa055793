using System.Globalization;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

public static partial class SplitCollarParameterResolver
{
    /// <summary>
    /// Links a record kind to the current conditions (BushingParameterResolver.RecordLink form): the
    /// draft values that set the state, snapshot, digest, link object and next version, with the
    /// previous linked version moved into the history. Null when the facts are invalid, raw input is
    /// pending, the record is already current or the stored history is unreadable.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarRecordFacts facts,
        string kind,
        string at,
        string item = "",
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null,
        string chain = "",
        string result = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.Valid || raw is { Count: > 0 }) return null;
        if (!SplitCollarTemplateDefinition.RecordKinds.Contains(kind)) throw new ArgumentException("不是 E03 的记录种类。", nameof(kind));
        var state = RecordState(values, facts, kind, null, official);
        if (state.State == "record") return null;
        // A linked kind's outgoing version is archived as a "relink" entry; a corrupt history blocks
        // linking instead of being carried forward.
        var history = RecordLinked(values, kind)
            ? AppendHistory(values, kind, VersionJson(values, kind, "relink", at, state))
            : T(values, SplitCollarTemplateDefinition.RecordHistoryKey(kind));
        if (history is null || RecordHistory(values, kind) is null) return null;
        var ver = RecordNextVersion(values, kind);
        var current = RecordCurrent(values, facts, kind, null, official);
        var geo = current.FirstOrDefault(c => c.Key == "geo.print").Token ?? "";
        var content = new JsonObject();
        foreach (var f in SplitCollarTemplateDefinition.RecordVersionFields(kind))
            if (T(values, kind + "." + f) is { Length: > 0 } v) content[f] = v;
        var link = new JsonObject
        {
            ["fmt"] = 1,
            ["geo"] = geo.Length > 16 && !geo.StartsWith('#') ? geo[..16] : geo,
            ["n"] = current.Count,
            ["at"] = at,
            ["item"] = item,
            ["v"] = ver,
            ["content"] = content,
        };
        if (kind == "ck")
        {
            link["ckRule"] = SplitCollarCheckRules.Current;
            link["sum"] = chain;
            // Named as the manifest BOM names the install result.
            link["installResult"] = result;
        }
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(current)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(current, kind, 1)),
            [kind + ".lk"] = new TemplateTextValue(link.ToJsonString(RecordJson)),
            [kind + ".v"] = new TemplateTextValue(ver.ToString(CultureInfo.InvariantCulture)),
            [SplitCollarTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history),
        };
    }
}
