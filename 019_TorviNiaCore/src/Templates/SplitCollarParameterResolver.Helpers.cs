using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

/// <summary>
/// Record-page helpers of the split collar (state, history, link texts) and the member-change
/// comparison used by the switch plans, written after the E02 bushing's record code.
/// </summary>
public static partial class SplitCollarParameterResolver
{
    /// <summary>Record JSON is written compact with non-ASCII text kept readable.</summary>
    private static readonly JsonSerializerOptions RecordJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    private static readonly Lazy<SortedDictionary<string, string>> LazyResources = new(BuildResources);

    /// <summary>A switch that moves no member: every list empty, no lines.</summary>
    public static SplitCollarMemberChanges NoMemberChanges { get; } = new([], [], [], [], [], [], [], [], []);

    /// <summary>The short head of a message; the same cut as the E02 bushing's.</summary>
    public static string Head(string message) => BushingParameterResolver.Head(message);

    private static string Clip(string? s) => s is null ? "—" : Clip(s, RawClip);

    private static SortedDictionary<string, string> BuildResources()
    {
        SortedDictionary<string, string> values = new(StringComparer.Ordinal);
        void Add(string key, string phrase)
        {
            if (!values.TryAdd(ResourcePrefix + key, phrase) && values[ResourcePrefix + key] != phrase)
                throw new InvalidOperationException("E03 资源键重复：" + key);
        }
        foreach (var p in Phrases) Add(p.Key, p.Value);
        foreach (var descriptor in SplitCollarTemplateDefinition.Definition.Parameters)
            Add("param." + descriptor.Id, descriptor.LabelKey);
        return values;
    }

    /// <summary>
    /// Old→new member sets of a structure switch. A role of the target that sits dormant in the
    /// table is restored, not added; a role of the source the target lacks goes dormant.
    /// </summary>
    public static SplitCollarMemberChanges MemberChanges(SplitCollarStructure from, SplitCollarStructure to,
        SplitCollarMemberTable? table, IReadOnlyDictionary<string, Guid>? activePrint)
    {
        var printFrom = SplitCollarTemplateDefinition.PrintRoles(from);
        var printTo = SplitCollarTemplateDefinition.PrintRoles(to);
        var purFrom = SplitCollarTemplateDefinition.PurchasedRoles(from);
        var purTo = SplitCollarTemplateDefinition.PurchasedRoles(to);
        bool DormantPrint(string r) => table?.DormantPrint.ContainsKey(r) == true;
        bool DormantPurchased(string r) => table?.DormantPurchased.ContainsKey(r) == true;
        // A kept print role needs an active id; without the active map every shared role counts
        // as kept.
        List<string> printKept = [.. printTo.Where(r => printFrom.Contains(r) && (activePrint is null || activePrint.ContainsKey(r)))];
        List<string> printRestored = [.. printTo.Where(r => !printKept.Contains(r) && DormantPrint(r))];
        List<string> printAdded = [.. printTo.Where(r => !printKept.Contains(r) && !printRestored.Contains(r))];
        List<string> printDormant = [.. printFrom.Where(r => !printTo.Contains(r))];
        List<string> purKept = [.. purTo.Where(r => purFrom.Contains(r) && !DormantPurchased(r))];
        List<string> purRestored = [.. purTo.Where(r => !purKept.Contains(r) && DormantPurchased(r))];
        List<string> purAdded = [.. purTo.Where(r => !purKept.Contains(r) && !purRestored.Contains(r))];
        List<string> purDormant = [.. purFrom.Where(r => !purTo.Contains(r))];
        var lines = new List<string>();
        void Line(string key, List<string> roles)
        {
            if (roles.Count > 0)
                lines.Add(Phrase(key, string.Join(ListSeparator, roles.Select(SplitCollarTemplateDefinition.RoleName))));
        }
        Line("member.print.restored", printRestored);
        Line("member.print.added", printAdded);
        Line("member.print.dormant", printDormant);
        Line("member.pur.restored", purRestored);
        Line("member.pur.added", purAdded);
        Line("member.pur.dormant", purDormant);
        return new(printKept, printRestored, printAdded, printDormant, purKept, purRestored, purAdded, purDormant, lines);
    }

    /// <summary>
    /// The state of one record kind against the current values: unlinked records are unverified;
    /// a linked one is compared condition by condition with its stored snapshot.
    /// </summary>
    public static SplitCollarEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        const int format = 1;
        var version = RecordVersion(values, kind);
        int? rule = kind == "ck" ? CheckRuleOf(values) : null;
        var fmt = T(values, kind + ".fmt");
        if (!RecordLinked(values, kind))
            return new(kind, "unverified", [], [], 0, fmt, version, rule, false, "");
        if (fmt != format.ToString(CultureInfo.InvariantCulture))
            return new(kind, "fmtUnsup", [], [], 0, fmt, version, rule, false,
                Phrase("ev.formatUnknown", fmt.Length == 0 ? "—" : fmt));
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null)
            return new(kind, "badsig", [], [], 0, fmt, version, rule, false, Phrase("ev.noSnapshot"));
        // The digest is taken over the stored snapshot: a mismatch means the snapshot text no
        // longer matches what was signed.
        if (RecordHash(snapshot, kind, format) != T(values, kind + ".sig"))
            return new(kind, "badsig", [], [], snapshot.Count, fmt, version, rule, false, "");
        // Physical records must name their source.
        if (kind != "ck" && !HasSource(RecordLinkInfo(values, kind)))
            return new(kind, "nosrc", [], [], snapshot.Count, fmt, version, rule, false, "");
        var current = RecordCurrent(values, facts, kind, raw, official).ToDictionary(c => c.Key, c => c.Token, StringComparer.Ordinal);
        var stored = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
        var changes = new List<SplitCollarEvidenceChange>();
        var missing = new List<SplitCollarEvidenceMissing>();
        var ruleOnly = false;
        foreach (var c in SplitCollarTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            var now = current.GetValueOrDefault(c.Key, "#unk");
            if (!stored.TryGetValue(c.Key, out var past))
                missing.Add(new(c.Key, c.Name, c.Group, Phrase("ev.noSnapshot"), false));
            else if (ShaftAmbiguity(c.Key, past) is { } why)
                missing.Add(new(c.Key, c.Name, c.Group, why, true));
            else if (past != now)
            {
                // A check record differing only in the x.chk rule entry was made under another
                // rule set; that is not a change.
                if (kind == "ck" && c.Key == "x.chk" && RuleOnly(past, now)) ruleOnly = true;
                else changes.Add(new(c.Key, c.Name, c.Group, past, now, ""));
            }
        }
        var oldRule = kind == "ck" && (ruleOnly || rule != SplitCollarCheckRules.Current);
        var compared = stored.Count;
        if (changes.Count > 0)
            return new(kind, "stale", changes, missing, compared, fmt, version, rule, oldRule,
                string.Join(ClauseSeparator, changes.Select(DescribeChange)));
        if (missing.Count > 0)
            return new(kind, "incomplete", changes, missing, compared, fmt, version, rule, oldRule,
                string.Join(ClauseSeparator, missing.Select(m => m.Name + "：" + m.Why)));
        return oldRule
            ? new(kind, "oldrule", [], [], compared, fmt, version, rule, true, "")
            : new(kind, "record", [], [], compared, fmt, version, rule, false, "");
    }

    /// <summary>
    /// The archived versions of a kind; empty for a blank history, null when the stored text
    /// is not a JSON array of objects.
    /// </summary>
    public static IReadOnlyList<SplitCollarRecordVersion>? RecordHistory(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var raw = T(values, SplitCollarTemplateDefinition.RecordHistoryKey(kind));
        if (raw.Trim().Length == 0) return Array.Empty<SplitCollarRecordVersion>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var list = new List<SplitCollarRecordVersion>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) return null;
                var v = e.TryGetProperty("v", out var vv) && vv.ValueKind == JsonValueKind.Number && vv.TryGetInt32(out var vi) ? vi : 0;
                var content = new Dictionary<string, string>(StringComparer.Ordinal);
                if (e.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Object)
                    foreach (var p in c.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String) content[p.Name] = p.Value.GetString() ?? "";
                var lk = e.TryGetProperty("lk", out var l) && l.ValueKind == JsonValueKind.Object ? l.GetRawText() : null;
                list.Add(new(v, Str(e, "st"), Str(e, "fmt"), StrOrNull(e, "cond"), StrOrNull(e, "sig"), lk,
                    content, Str(e, "endedBy"), Str(e, "endedAt"), StrOrNull(e, "stAtEnd"), Str(e, "whyAtEnd")));
            }
            return list;
        }
        catch (JsonException) { return null; }

        static string Str(JsonElement h, string p) => h.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        static string? StrOrNull(JsonElement h, string p) => h.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>One above the larger of the live version and the highest archived one.</summary>
    public static int RecordNextVersion(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        var h = RecordHistory(values, kind) ?? Array.Empty<SplitCollarRecordVersion>();
        return Math.Max(RecordVersion(values, kind), h.Count == 0 ? 0 : h.Max(r => r.Version)) + 1;
    }

    private static string VersionJson(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind,
        string endedBy, string at, SplitCollarEvidence state)
    {
        var cond = T(values, kind + ".cond");
        var sig = T(values, kind + ".sig");
        var content = new JsonObject();
        foreach (var f in SplitCollarTemplateDefinition.RecordVersionFields(kind))
            if (T(values, kind + "." + f) is { Length: > 0 } v) content[f] = v;
        var h = new JsonObject
        {
            ["v"] = RecordVersion(values, kind),
            ["st"] = T(values, kind + ".st"),
            ["fmt"] = T(values, kind + ".fmt"),
            ["cond"] = cond.Length > 0 ? cond : null,
            ["sig"] = sig.Length > 0 ? sig : null,
            ["lk"] = RecordLinkInfo(values, kind)?.DeepClone(),
            ["content"] = content,
            ["endedBy"] = endedBy,
            ["endedAt"] = at,
            ["stAtEnd"] = state.State,
            ["whyAtEnd"] = state.Why ?? "",
        };
        return h.ToJsonString(RecordJson);
    }

    /// <summary>
    /// The stored history with one more entry spliced in before the closing bracket, so earlier
    /// entries keep their bytes; null when the stored history is unreadable.
    /// </summary>
    private static string? AppendHistory(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind, string entry)
    {
        var h = RecordHistory(values, kind);
        if (h is null) return null;
        if (h.Count == 0) return "[" + entry + "]";
        var t = T(values, SplitCollarTemplateDefinition.RecordHistoryKey(kind)).TrimEnd();
        return t[..^1].TrimEnd() + "," + entry + "]";
    }

    /// <summary>A string member of a link object; empty when absent, not a string, or null.</summary>
    private static string LinkText(string key, JsonObject? lk)
        => lk?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    /// <summary>A recorded token as shown on the Record page.</summary>
    public static string RecordShow(string key, string? token)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (token is null) return "—";
        if (token == "#na") return SplitCollarTemplateDefinition.RecordStateName("", "na");
        var subs = key.StartsWith("x.", StringComparison.Ordinal) ? ParseSubs(token) : null;
        if (subs is not null)
            return string.Join("，", subs.Select(r => SplitCollarTemplateDefinition.RecordSubName(r.Key) + " " + (r.Normalized ?? r.RawValue)));
        // Geometry values show an 8-character digest prefix; other keys the raw token.
        return key.StartsWith("geo.", StringComparison.Ordinal) && !token.StartsWith('#') && token.Length > 8 ? token[..8] : token;
    }
}
