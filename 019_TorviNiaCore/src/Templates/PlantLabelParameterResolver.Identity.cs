/*
 * Decides a plant label's generation identity and plans its version numbers, all from values
 * passed in and without touching files. IdentityDecide compares the saved per-member fingerprints
 * with fingerprints rebuilt by a caller-supplied callback, once for the saved rule and once for
 * the current rule from PlantLabelGeometryRules, then sorts the result into unknown, invalid,
 * pending or normal. VersionPlan turns change flags into from/to revisions for the instance and
 * for each member. MigrationLog parses the JSON array kept in the id.log text parameter.
 * AppendMigration reads that log back through MigrationLog, adds one record, and writes it out
 * again with the same field names, dropping the oldest entries until it fits.
 */
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>植物标签的生成身份：规则分流、版本推进计划与 id.log 迁移记录（纯函数，无文件）。</summary>
public static partial class PlantLabelParameterResolver
{
    /// <summary>
    /// 按保存的规则与各成员签名判读身份：规则未知或签名缺失为 unknown，结构无效为 invalid，旧规则重建相符为 pending，
    /// 当前规则重建相符为 normal。Reason 是说明文本的键（参数：规则、当前规则）。
    /// </summary>
    public static PlantLabelIdentityState IdentityDecide(int rule, bool structureValid, IReadOnlyDictionary<string, string> saved,
        Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // The current rule is read once, so every rebuild and comparison below uses the same
        // value.
        var current = PlantLabelGeometryRules.Current;
        // Checked before structure, so an unknown rule with a broken structure still reports
        // unknown. A rule of zero or below gives id.why.missing and a positive unrecognised rule
        // gives id.why.unknownRule. The current-rule rebuild runs only when the structure is
        // valid.
        if (!PlantLabelGeometryRules.IsKnown(rule))
            return new PlantLabelIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null!,
                structureValid ? rebuild(current)! : null!);
        if (!structureValid)
            return new PlantLabelIdentityState("invalid", rule, "id.why.invalid", true, saved, null!, null!);
        // An empty saved set, or any saved value that is not a 64-hex fingerprint, stays unknown.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new PlantLabelIdentityState("unknown", rule, "id.why.savedMissing", false, saved, null!, rebuild(current)!);
        // When the saved rule is the current one, its rebuild is reused rather than calling the
        // callback twice. A null rebuild falls into the mismatch branch below.
        var rebuilt = rebuild(rule);
        var currentRebuilt = rule == current ? rebuilt : rebuild(current);
        // Saved and rebuilt must match both ways: every saved role, and no extra rebuilt role.
        if (rebuilt is null || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) != p.Value) || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new PlantLabelIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt!, currentRebuilt!);
        // Only a match under an older known rule is pending, and only a match under the current
        // rule is normal, with an empty reason key.
        if (rule != current)
            return new PlantLabelIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, currentRebuilt!);
        return new PlantLabelIdentityState("normal", rule, "", false, saved, rebuilt, currentRebuilt!);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts upper and lower case, so any 64-character hex string passes. Null or
    /// any other length fails the pattern.
    /// </summary>
    private static bool IsFingerprint(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// 版本推进计划：生成输入变化或确认迁移时实例版本 +1；几何改变或确认迁移的成员版本 +1（确认迁移而几何未变的成员记为重新挂接）；
    /// 没有旧版本的成员从 1 开始。
    /// </summary>
    public static PlantLabelVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? OldRevision, bool Changed)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var next = new Dictionary<string, (int From, int To, bool Attachment)>(StringComparer.Ordinal);
        // Example: OldRevision 3, Changed false and migrationConfirmed true give (3, 4, true), a
        // reattachment. Changed true gives (3, 4, false). A null OldRevision gives (1, 1, false)
        // whatever the flags are.
        foreach (var (key, m) in members)
            next[key] = m.OldRevision is { } old
                ? (old, old + (m.Changed || migrationConfirmed ? 1 : 0), migrationConfirmed && !m.Changed)
                : (1, 1, false);
        // The instance version rises by exactly one whether one or both flags are set, so 5
        // becomes 6.
        return new PlantLabelVersionPlan(instance, instance + (parametersChanged || migrationConfirmed ? 1 : 0), next);
    }

    /// <summary>解析 id.log 中的迁移记录；格式不符时返回空表与 false，空日志有效。</summary>
    public static (IReadOnlyList<PlantLabelMigration> Log, bool Valid) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        static int? I(JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
        static bool? Bo(JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
        static string? S(JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

        ArgumentNullException.ThrowIfNull(values);
        // A missing parameter or a non-text value reads as empty, which counts as a valid, empty
        // log.
        var raw = values.TryGetValue("id.log", out var v) && v is TemplateTextValue t ? t.Value : "";
        if (raw.Length == 0) return (Array.Empty<PlantLabelMigration>(), true);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return (Array.Empty<PlantLabelMigration>(), false);
            var list = new List<PlantLabelMigration>();
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                // One malformed record or member rejects the whole log. r0 alone may be null.
                if (o.ValueKind != JsonValueKind.Object || S(o, "at") is not { } at || S(o, "how") is not { } how ||
                    I(o, "r1") is not int r1 || I(o, "v0") is not int v0 || I(o, "v1") is not int v1 ||
                    !o.TryGetProperty("m", out var m) || m.ValueKind != JsonValueKind.Object) return (Array.Empty<PlantLabelMigration>(), false);
                var members = new Dictionary<string, (string From, string To, bool Attachment, int InstanceFrom, int InstanceTo)>(StringComparer.Ordinal);
                foreach (var p in m.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object || S(p.Value, "g0") is not { } g0 || S(p.Value, "g1") is not { } g1 ||
                        Bo(p.Value, "att") is not bool att || I(p.Value, "b0") is not int b0 || I(p.Value, "b1") is not int b1) return (Array.Empty<PlantLabelMigration>(), false);
                    members[p.Name] = (g0, g1, att, b0, b1);
                }
                // r0 is read without the checks above, so an absent r0 or a JSON null r0 becomes a
                // null RuleFrom.
                list.Add(new PlantLabelMigration(at, how, I(o, "r0"), r1, v0, v1, members));
            }
            return (list, true);
        }
        catch (JsonException) { return (Array.Empty<PlantLabelMigration>(), false); }
    }

    /// <summary>追加一条记录：保留最近 IdentityLogMaximum 条、总长 EvidenceSnapshotMaximum 以内，超限删最旧；返回新的 id.log 文本。</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // When the stored log is invalid, MigrationLog returns an empty list, so only the new
        // record is kept. TakeLast applies the count limit before the length limit.
        var list = MigrationLog(values).Log.Append(record).TakeLast(PlantLabelTemplateDefinition.IdentityLogMaximum).ToList();
        // Each pass serializes the whole list and removes the oldest entry until the text is
        // within EvidenceSnapshotMaximum.
        while (true)
        {
            using var stream = new MemoryStream();
            // The inner using disposes the writer, which flushes it before the stream is read
            // below.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var entry in list)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", entry.At);
                    writer.WriteString("how", entry.How);
                    // A missing RuleFrom is written as JSON null, which MigrationLog reads back as
                    // null.
                    if (entry.RuleFrom is { } from) writer.WriteNumber("r0", from); else writer.WriteNull("r0");
                    writer.WriteNumber("r1", entry.RuleTo);
                    writer.WriteNumber("v0", entry.InstanceFrom);
                    writer.WriteNumber("v1", entry.InstanceTo);
                    writer.WriteStartObject("m");
                    // Members are written in ordinal key order, so the same record always produces
                    // the same text.
                    foreach (var (name, member) in entry.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject(name);
                        writer.WriteString("g0", member.From);
                        writer.WriteString("g1", member.To);
                        writer.WriteBoolean("att", member.Attachment);
                        writer.WriteNumber("b0", member.InstanceFrom);
                        writer.WriteNumber("b1", member.InstanceTo);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // The limit is measured in UTF-16 characters of the decoded string, not in bytes.
            var text = Encoding.UTF8.GetString(stream.ToArray());
            // A single record that is still too long is returned as it is.
            if (text.Length <= PlantLabelTemplateDefinition.EvidenceSnapshotMaximum || list.Count <= 1) return text;
            list.RemoveAt(0);
        }
    }
}
