/*
 * Links a plant label's parameters to a physical record of one kind. "pr" and "as" select print
 * and assembly conditions, and every other kind selects use conditions. RecordCurrent turns each
 * record key into a token. RecordLink stores those tokens as a JSON snapshot, together with a
 * SHA-256 signature, a format number and a short link text, all under kind-prefixed keys.
 * RecordState later recomputes the tokens and compares them with the snapshot to classify the
 * record. RecordShow, RecordWhy and RecordConditionText turn tokens and states into phrases. The
 * link, relink, unlink and copy methods only return parameter patches for the caller to apply.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>植物标签的实物记录链接：条件取值、快照、状态判读与链接补丁。</summary>
public static partial class PlantLabelParameterResolver
{
    /// <summary>*.lk 的长度上限，与定义中的描述符一致。</summary>
    private const int LinkMaximum = 600;

    /// <summary>
    /// Any kind other than "pr" or "as" falls through to the Use flag.
    /// </summary>
    private static bool ConditionIn((string Key, string Label, string Group, bool Print, bool Assembly, bool Use) condition, string kind) => kind switch
    {
        "pr" => condition.Print,
        "as" => condition.Assembly,
        _ => condition.Use,
    };

    private static IEnumerable<(string Key, string Label, string Group, bool Print, bool Assembly, bool Use)> Conditions(string kind) =>
        PlantLabelTemplateDefinition.RecordConditions.Where(c => ConditionIn(c, kind));

    /// <summary>记录条件在当前输入下是否适用：款式、文字行与环境开关决定；条件表来自定义的 RecordConditions。</summary>
    private static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        // A key that is not in RecordConditions yields a default tuple with a null Key, so it
        // never applies.
        var c = PlantLabelTemplateDefinition.RecordConditions.FirstOrDefault(cond => cond.Key == key);
        if (c.Key is null || !ConditionIn(c, kind)) return false;
        var style = E(values, "style");
        // Here only style S03 counts as the insert style.
        var insert = style == "S03";
        // Number keys follow their style membership, so head sizes drop out for the insert style and
        // socket sizes for the plates.
        if (PlantLabelTemplateDefinition.NumberKeys.Contains(key) && !PlantLabelTemplateDefinition.FieldStyles(key).Contains(style)) return false;
        // The eo. and en.D rules come before the general en. rule so the more specific rule wins.
        // For example, en.D needs both en.use and en.Duse, while another en. key needs only
        // en.use.
        if (key.StartsWith("eo.", StringComparison.Ordinal)) return B(values, "en.use") && B(values, "en.ob");
        if (key.StartsWith("io.", StringComparison.Ordinal) && key != "io.use") return insert && B(values, "io.use");
        if (key == "en.D") return B(values, "en.use") && B(values, "en.Duse");
        if (key.StartsWith("en.", StringComparison.Ordinal) && key != "en.use") return B(values, "en.use");
        // Keys that reach the default arm, such as en.use, always apply.
        return key switch
        {
            "geo.insert" or "x.fit" or "io.use" or "o.pi" => insert,
            "ar.dir" => style == "S02",
            "tx.m" => MainOn(values),
            "tx.s" => SubOn(values),
            "tx.f" or "x.th" or "tx.rel" or "x.rh" => AnyText(values),
            _ => true,
        };
    }

    /// <summary>数字条件的取值：有原文即 #raw，未输入即 #unk，否则为往返格式数字。</summary>
    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        // Raw text supplied by the caller for this key wins over the parsed number, so the input
        // is recorded exactly as typed.
        if (raw is not null && raw.TryGetValue(key, out var text)) return EvidenceRawPrefix + text;
        if (!Filled(values, key)) return EvidenceUnknown;
        var v = N(values, key);
        // Finite numbers use round-trip invariant formatting, so 2.5 becomes "2.5". NaN and
        // infinities get EvidenceRawPrefix, so they are not read back as ordinary numbers.
        return double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string FactToken(double? value) =>
        value is double v && double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceUnknown;

    /// <summary>一项记录条件的当前取值；不适用时为 #na。几何签名优先用正式（已提交）签名。</summary>
    private static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, PlantLabelRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw, IReadOnlyDictionary<string, string>? geometry)
    {
        // A condition that does not apply short-circuits to EvidenceNotApplied before any value is
        // read.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            case "geo.body":
                // A geometry signature passed by the caller takes precedence over the one in
                // facts. Empty strings in either source are skipped, and the fallback is
                // EvidenceUnknown.
                return geometry?.GetValueOrDefault(PlantLabelTemplateDefinition.BodyRole) is { Length: > 0 } body ? body
                    : facts.BodySignature is { Length: > 0 } bs ? bs : EvidenceUnknown;
            case "geo.insert":
                return geometry?.GetValueOrDefault(PlantLabelTemplateDefinition.InsertRole) is { Length: > 0 } insert ? insert
                    : facts.InsertSignature is { Length: > 0 } ins ? ins : EvidenceUnknown;
            case "x.th": return FactToken(facts.MainHeight);
            case "x.rh": return FactToken(facts.Relief);
            case "x.fit": return facts.Fit is { Length: > 0 } fit ? fit : EvidenceUnknown;
        }
        if (PlantLabelTemplateDefinition.NumberKeys.Contains(key)) return NumberToken(values, key, raw);
        // Booleans become the lowercase "true" or "false" that RecordShow expects and enums give
        // their value. Empty text, missing values and other types become EvidenceUnknown.
        return values.GetValueOrDefault(key) switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>
    /// Tokens follow the order of RecordKeys(kind); that order is what gets hashed and snapshotted.
    /// </summary>
    private static IReadOnlyList<(string Name, string Value)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw, IReadOnlyDictionary<string, string>? geometry) =>
        [.. PlantLabelTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, geometry)))];

    /// <summary>SHA-256("F21"+kind+格式+"|"+几何版本+"|"+逐条“键=值”以 U+001F 连接)，小写十六进制。</summary>
    private static string RecordHash(IReadOnlyList<(string Name, string Value)> cond, string kind) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "F21" + kind + PlantLabelTemplateDefinition.EvidenceFormat.ToString(CultureInfo.InvariantCulture) + "|" +
            PlantLabelTemplateDefinition.GeometryVersion.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join("\u001F", cond.Select(c => c.Name + "=" + c.Value)))));

    /// <summary>
    /// Writes each pair as a nested array of two strings, which is exactly the shape RecordSnapshot
    /// accepts.
    /// </summary>
    private static string SnapshotJson(IReadOnlyList<(string Name, string Value)> cond)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var (k, v) in cond) { writer.WriteStartArray(); writer.WriteStringValue(k); writer.WriteStringValue(v); writer.WriteEndArray(); }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>读取当时条件快照（*.cond 的短 JSON 数组）；缺失或格式不符时为 null。</summary>
    private static IReadOnlyList<(string Name, string Value)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        // A missing or non-text *.cond gives null, which RecordState reports as unreadable.
        var raw = values.TryGetValue(kind + ".cond", out var v) && v is TemplateTextValue t ? t.Value : "";
        if (raw.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var list = new List<(string, string)>();
            foreach (var pair in doc.RootElement.EnumerateArray())
            {
                // Any element that is not exactly a two-string array rejects the whole snapshot.
                if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() != 2 ||
                    pair[0].ValueKind != JsonValueKind.String || pair[1].ValueKind != JsonValueKind.String) return null;
                // Duplicate names are kept here; callers build their lookup from the first
                // occurrence only.
                list.Add((pair[0].GetString()!, pair[1].GetString()!));
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 记录状态：未链接为 unverified；有条件改变为 stale；快照不可读、格式不符、散列不符或缺条件为 incomplete；否则 record。
    /// </summary>
    public static PlantLabelEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var lk = values.TryGetValue(kind + ".lk", out var v) && v is TemplateTextValue t ? t.Value : "";
        // Any status other than "rec" is unverified and the snapshot is not read, so RecordUnlink
        // only needs to reset the status row.
        if (E(values, kind + ".st") != "rec")
            return new PlantLabelEvidence(kind, "unverified", Array.Empty<PlantLabelEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk);
        var cond = RecordCurrent(values, facts, kind, raw, geometry);
        var snapshot = RecordSnapshot(values, kind);
        var formatText = T(values, kind + ".fmt");
        var broken = "";
        var changes = new List<PlantLabelEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // Every condition key for this kind must appear in RecordCurrent's output, because First
        // throws when it finds no match.
        var conditions = Conditions(kind).ToArray();
        // When the snapshot cannot be read, every condition that applies now is listed as missing
        // and there are no changes, so the state ends as incomplete.
        if (snapshot is null)
        {
            broken = Phrase("ev.unreadable");
            foreach (var c in conditions)
                if (cond.First(x => x.Name == c.Key).Value != EvidenceNotApplied) missing.Add((c.Key, c.Label, c.Group));
        }
        else
        {
            // The hash is checked only for the current format; another format reports the format instead.
            if (formatText != PlantLabelTemplateDefinition.EvidenceFormat.ToString(CultureInfo.InvariantCulture))
                broken = Phrase("ev.format", formatText.Length == 0 ? "—" : formatText);
            else if (RecordHash(snapshot, kind) != T(values, kind + ".sig")) broken = Phrase("ev.hashMismatch");
            // If a snapshot repeats a name, its first value is the one used.
            var saved = snapshot.GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            // Changes and missing rows come out in ordinal key order, so equal evidence compares equal.
            foreach (var c in conditions.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                var now = cond.First(x => x.Name == c.Key).Value;
                // A condition absent from the snapshot counts as missing only when it applies now;
                // an absent condition whose token is EvidenceNotApplied is ignored.
                if (!saved.TryGetValue(c.Key, out var before))
                {
                    if (now != EvidenceNotApplied) missing.Add((c.Key, c.Label, c.Group));
                    continue;
                }
                // Example: a saved "12" against a current "12.5" is a change. A saved
                // EvidenceNotApplied against a value that now applies is also a change.
                if (before != now) changes.Add(new PlantLabelEvidenceChange(c.Key, c.Label, c.Group, before, now));
            }
        }
        // A changed condition outranks a broken or incomplete one.
        return changes.Count > 0 ? new PlantLabelEvidence(kind, "stale", changes, missing, broken, lk)
            : broken.Length > 0 || missing.Count > 0 ? new PlantLabelEvidence(kind, "incomplete", changes, missing, broken, lk)
            : new PlantLabelEvidence(kind, "record", Array.Empty<PlantLabelEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk);
    }

    /// <summary>记录取值的显示：未保存、不适用、未知与原文各有说法；几何键取前 8 码；数字按四位小数。</summary>
    public static string RecordShow(string key, string? token)
    {
        // A null token means no value was saved for this key.
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        if (token == EvidenceUnknown)
            return Phrase(key.StartsWith("geo.", StringComparison.Ordinal) ? "ev.noGeo" : key == "en.rh" ? "ev.unspecified" : "ev.unk");
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // Geometry signatures show only their first 8 characters, so a 64-character fingerprint is
        // shortened to 8.
        if (key.StartsWith("geo.", StringComparison.Ordinal)) return token.Length > 8 ? token[..8] : token;
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        if (PlantLabelTemplateDefinition.NumberKeys.Contains(key) || key is "x.th" or "x.rh")
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? R(v, 4) : token;
        return key switch
        {
            "x.fit" => token == "N" ? Phrase("fit.none") : token == "E" ? Phrase("fit.engraved")
                : Phrase("fit.raised", token.Length > 9 ? token[1..9] : token[1..]),
            "tx.f" => Phrase("ev.font", token.Length > 8 ? token[..8] : token),
            "tx.m" or "tx.s" => Phrase("ev.quote", token),
            _ => token,
        };
    }

    /// <summary>记录状态的成因：按组列出改变项；没有改变时给出损坏说明与缺少的条件。</summary>
    public static string RecordWhy(PlantLabelEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // Groups appear in the order they first occur in Changes, which RecordState builds in
        // ordinal key order.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
            parts.Add(Phrase("ev.group", group.Key, string.Join(ListSeparator, group.Select(c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        var clauses = new List<string>();
        // When there are changes, the Broken text is left out and the missing names are added to
        // the same clause.
        if (parts.Count > 0)
        {
            var why = Phrase("ev.changes", string.Join(ClauseSeparator, parts));
            if (evidence.Missing.Count > 0) why += ClauseSeparator + Phrase("ev.missingAlso", string.Join(ListSeparator, evidence.Missing.Select(x => x.Name)));
            clauses.Add(why);
        }
        else
        {
            if (evidence.Broken.Length > 0) clauses.Add(evidence.Broken);
            if (evidence.Missing.Count > 0) clauses.Add(Phrase("ev.missing", string.Join(ListSeparator, evidence.Missing.Select(x => x.Name))));
        }
        return string.Join(ClauseSeparator, clauses);
    }

    /// <summary>
    /// All five rows are written together, so the status, format, snapshot and signature describe
    /// the same conditions. The signature is RecordHash over exactly the snapshot pairs, which is
    /// what RecordState recomputes. The link text is cut to LinkMaximum characters.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Name, string Value)> cond, string lk) =>
        new(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(PlantLabelTemplateDefinition.EvidenceFormat.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > LinkMaximum ? lk[..LinkMaximum] : lk),
        };

    /// <summary>按当前输入和几何身份生成记录链接补丁；几何无效或仍有无效原文时为 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelRecordFacts facts, string kind,
        string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // No patch is made while facts are invalid or any raw text remains. Raw is then passed as
        // null, so tokens come from the parsed values only.
        if (!facts.Valid || raw is { Count: > 0 }) return null;
        var cond = RecordCurrent(values, facts, kind, null, geometry);
        string Short(string key)
        {
            // A key absent from the conditions yields an empty string.
            var t = cond.FirstOrDefault(g => g.Name == key).Value ?? "";
            // Evidence words (#na / #unk / #raw:) are kept whole.
            return t.Length <= 16 || t.StartsWith('#') ? t : t[..16];
        }
        // The result has the form "fmt=<format>;geo=<up to 16 chars>", plus ";ins=..." for the
        // insert style, then ";n=<condition count>", then ";<info>" when info is not empty.
        var lk = "fmt=" + PlantLabelTemplateDefinition.EvidenceFormat.ToString(CultureInfo.InvariantCulture) + ";geo=" + Short("geo.body") +
            (IsInsert(values) ? ";ins=" + Short("geo.insert") : "") +
            ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>显式重新链接：只在记录已失效或不完整时产出补丁，并把旧状态存入 *.prev。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelRecordFacts facts, string kind,
        string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var evidence = RecordState(values, facts, kind, raw, geometry);
        // An unverified or intact record returns null, so a valid link is never overwritten.
        if (evidence.State is not ("stale" or "incomplete")) return null;
        var patch = RecordLink(values, facts, kind, info, raw, geometry);
        if (patch is null) return null;
        // The previous state, the previous link text and the reason are joined with '|' and cut to
        // EvidenceSnapshotMaximum.
        var prev = evidence.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(evidence);
        var limit = PlantLabelTemplateDefinition.EvidenceSnapshotMaximum;
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > limit ? prev[..limit] : prev);
        return patch;
    }

    /// <summary>只重置状态行；快照、签名与链接信息保留，状态不是 rec 时不再读取。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) =>
        new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>把当时条件快照写成按组归并的短文；不适用项、记录自身字段与 *.use 开关只计数不列出。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) return Phrase("ev.noSnapshot");
        var saved = snapshot.GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
        var count = 0;
        var groups = new List<(string Group, List<string> Items)>();
        foreach (var cond in Conditions(kind))
        {
            if (!saved.TryGetValue(cond.Key, out var before)) continue;
            // Every saved condition is counted, including those skipped from the listing below, so
            // the count can exceed the number of items shown.
            count++;
            if (before == EvidenceNotApplied
                || PlantLabelTemplateDefinition.EvidenceKinds.Any(k => cond.Key.StartsWith(k + ".", StringComparison.Ordinal))
                || cond.Key.EndsWith(".use", StringComparison.Ordinal)) continue;
            // A missing group gives a default tuple with null Items. New groups are added in
            // first-seen order, and the tuple shares its list with the one stored in groups.
            var group = groups.FirstOrDefault(g => g.Group == cond.Group);
            if (group.Items is null) { group = (cond.Group, new List<string>()); groups.Add(group); }
            group.Items.Add(cond.Label + " " + RecordShow(cond.Key, before));
        }
        return Phrase("ev.condText", count, string.Join(ClauseSeparator, groups.Select(g => g.Group + " " + string.Join(" / ", g.Items))));
    }

    /// <summary>复制专用：清空 id.log 与各记录的隐藏行，记录状态改为 none；几何输入不动。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // An empty id.log is read by MigrationLog as a valid, empty log.
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue("") };
        foreach (var kind in PlantLabelTemplateDefinition.EvidenceKinds)
        {
            result[kind + ".st"] = new TemplateEnumValue("none");
            // Every hidden suffix is cleared for every evidence kind, not only for kinds that
            // currently hold a record.
            foreach (var suffix in PlantLabelTemplateDefinition.RecordHiddenSuffixes) result[kind + "." + suffix] = new TemplateTextValue("");
        }
        return result;
    }
}
