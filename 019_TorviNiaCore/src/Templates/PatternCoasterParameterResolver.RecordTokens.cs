/*
 * Builds, stores and checks the condition tokens behind each saved record, and turns them into
 * display text. RecordToken turns current parameter values into one token per record key, which is
 * either a plain value or a compact JSON array of [name, value] rows built by Json. RecordCurrent
 * collects those tokens in RecordKeys order, and RecordHash and SnapshotJson turn such lists into
 * a signature and a stored snapshot. RecordState reads the saved snapshot and signature back
 * through RecordSnapshot and ParseRows, compares them key by key with the current tokens, and
 * classifies the record. SubDiff, SubValue and RecordShow render the same tokens for display.
 */
namespace TorviNia.Core.Templates;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>明細の構造化条件トークンと記録の判定・差分（規約§5.5.3・§5.5.4）。</summary>
public static partial class PatternCoasterParameterResolver
{
    /// <summary>行配列のJSON（改行・インデントなし）。</summary>
    private static string Json(IEnumerable<string[]> rows)
    {
        using var s = new MemoryStream();
        using (var w = new Utf8JsonWriter(s))
        {
            // The output is always a nested array, so [["a","1"]] comes from a single row
            // ["a","1"] and [] comes from no rows.
            w.WriteStartArray();
            foreach (var r in rows)
            {
                w.WriteStartArray();
                foreach (var x in r) w.WriteStringValue(x);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        return Encoding.UTF8.GetString(s.ToArray());
    }

    /// <summary>JSONトークンを厳密に行配列として読む。不正・非文字列要素は null（規約§5.5.4）。</summary>
    private static List<string[]>? ParseRows(string token)
    {
        try
        {
            // Every rule below must hold or the whole token is rejected, so callers never see a
            // partly read row list.
            using var doc = JsonDocument.Parse(token);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // A row counts only if it is an array whose elements are all JSON strings; a
                // number, null or nested object anywhere makes the result null.
                if (row.ValueKind != JsonValueKind.Array
                    || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                    return null;
                // The null-forgiving operator holds because the check above has already confirmed
                // that every element is a string.
                rows.Add(row.EnumerateArray().Select(c => c.GetString()!).ToArray());
            }
            // An input of "[]" gives an empty list rather than null.
            return rows;
        }
        catch (JsonException)
        {
            return null; // 非JSON → null
        }
    }

    /// <summary>キーの先頭区分を除いた名前と数値トークンの条件行。</summary>
    private static string[] Sub(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string>? raw) =>
        [key[(key.IndexOf('.') + 1)..], NumberToken(values, key, raw)];

    /// <summary>
    /// 1記録1条件の構造化トークン（規約§6.9.4・適用外は文字列 "#na"）。
    /// </summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        PatternCoasterRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        // Returns EvidenceNotApplied before any key-specific work when RecordApplies rejects the
        // key for this kind, so tokens for keys that do not apply never depend on their values.
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied; // 文字列 "#na"

        switch (key)
        {
            case "geo.body":
                // A non-empty official value wins; otherwise the body signature from facts is
                // used, and an empty or null signature becomes EvidenceUnknown.
                return official is { Length: > 0 } ? official
                    : string.IsNullOrEmpty(facts.BodySignature) ? EvidenceUnknown : facts.BodySignature;

            case "x.body":
                {
                    // The row set depends on the shape and section. An rrect with a groove section
                    // gives sh, sec, W, L, Ro, T, bw and H, which is eight rows; any other shape
                    // uses D in place of W, L and Ro.
                    var rect = Shape(values) == "rrect";
                    var fields = new List<string[]> { new[] { "sh", Shape(values) }, new[] { "sec", Section(values) } };
                    foreach (var k in rect ? new[] { "b.W", "b.L", "b.Ro" } : new[] { "b.D" })
                        fields.Add(Sub(values, k, raw));
                    fields.Add(Sub(values, "b.T", raw));
                    fields.Add(Sub(values, "b.bw", raw));
                    if (Section(values) == "groove") fields.Add(Sub(values, "b.H", raw));
                    return Json(fields);
                }

            case "x.pat":
            {
                // Mode "none" gives a single row and skips the source, position and length rows,
                // so their values do not affect the token.
                var mode = Mode(values);
                if (mode == "none") return Json(new[] { new[] { "mode", "none" } });
                var src = PatternSource(values);
                var fields = new List<string[]> { new[] { "mode", mode }, new[] { "pos", Position(values) }, new[] { "src", src } };
                // Source-specific rows come before the numeric rows, and the numeric row names are
                // taken from PatToken rather than from the key.
                if (src == "dots") fields.Add(new[] { "dpath", DotsMid(values) ? "mid" : "circle" });
                if (src == "svg")
                    fields.AddRange(new[]
                    {
                        new[] { "res", SvgResource(values)?.Id ?? EvidenceUnknown },
                        new[] { "unit", E(values, "pt.unit") }, new[] { "adopt", facts.AdoptToken },
                    });
                // facts.SvgUnitKnown is passed on to PatKeys, so the set of numeric keys can
                // change with it.
                foreach (var k in PatKeys(values, facts.SvgUnitKnown))
                    fields.Add(new[] { PatToken[k], NumberToken(values, k, raw) });
                return Json(fields);
            }

            case "x.cup":
            {
                // The cup kind chooses the size rows: disc uses Dd and eDd, rrect uses
                // CupRRectKeys, and any other kind uses the cavity rows.
                var cup = CupKind(values);
                var fields = new List<string[]> { new[] { "kind", cup }, Sub(values, "cu.Hr", raw) };
                if (cup == "disc")
                    fields.AddRange(new[] { Sub(values, "cu.Dd", raw), Sub(values, "cu.eDd", raw) });
                else if (cup == "rrect")
                    fields.AddRange(CupRRectKeys.Select(k => Sub(values, k, raw)));
                else
                {
                    fields.Add(new[] { "cav", Cavity(values) });
                    fields.AddRange(new[] { Sub(values, "cu.Do", raw), Sub(values, "cu.eDo", raw) });
                    // Cavity detail keys are added only when the cavity is known, so an "unk"
                    // cavity has a shorter token.
                    if (Cavity(values) != "unk")
                        fields.AddRange(CupCavityKeys.Select(k => Sub(values, k, raw)));
                }
                return Json(fields);
            }

            case "x.pos":
                return Json(CupPositionKeys.Select(k => Sub(values, k, raw)));

            case "x.q":
                return Json(LoadKeys.Select(k => Sub(values, k, raw)));

            case "x.proc":
                return Json(new[] { new[] { "proc", "vertical" } });

            default:
                // Keys without a structured form fall back to scalar tokens: numbers go through
                // NumberToken, booleans become "true" or "false", and an empty text or a missing
                // value becomes EvidenceUnknown.
                if (PatternCoasterTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
                return values.GetValueOrDefault(key) switch
                {
                    TemplateBooleanValue v => v.Value ? "true" : "false",
                    TemplateEnumValue v => v.Value,
                    TemplateTextValue v => v.Value.Length == 0 ? EvidenceUnknown : v.Value,
                    _ => EvidenceUnknown,
                };
        }
    }

    /// <summary>記録種別の全キーについて現在値の条件トークン。</summary>
    public static IReadOnlyList<(string Key, string? Cond)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Tokens are produced in RecordKeys order. The cast to string? gives the list the nullable
        // type that RecordHash and RecordState take.
        return new List<(string, string?)>(PatternCoasterTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, (string?)RecordToken(values, k, facts, kind, raw, official))));
    }

    /// <summary>条件集合からの SHA256 小文字16進（規約§5.5.3）。</summary>
    public static string RecordHash(IReadOnlyList<(string Key, string? Cond)> cond, string kind)
    {
        // The text being hashed is "F27", the kind and "1|1|", followed by key=cond entries joined
        // with U+001F. For kind "ck" with [("a","1"),("b","#na")] it is "F27ck1|1|a=1␟b=#na", so
        // changing the order or any value changes the hash.
        var norm = $"F27{kind}"
            + "1|1|"
            + string.Join('\u001F', cond.Select(c => $"{c.Key}={c.Cond}"));
        // A null Cond is interpolated as an empty string, so it hashes the same as an empty token.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(norm)));
    }

    /// <summary>条件集合の JSON（収録順）。</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Cond)> cond) =>
        Json(cond.Select(c => new[] { c.Key, c.Cond }));

    /// <summary>記録の条件スナップショットを保存順で読む（未保存・JSON不正は null・規約§5.5.4）。</summary>
    public static IReadOnlyList<(string Key, string Cond)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing value or a non-text value at "{kind}.cond" is treated the same as an empty
        // string.
        var token = values.GetValueOrDefault($"{kind}.cond") is TemplateTextValue t ? t.Value : "";
        if (token.Length == 0) return null; // 未保存・空文字
        var rows = ParseRows(token);
        // Every row must be exactly a key and value pair. Row order and duplicate keys are kept as
        // stored, because RecordHash depends on that order.
        if (rows is null || rows.Any(r => r.Length != 2)) return null;
        return new List<(string Key, string Cond)>(rows.Select(r => (r[0], r[1])));
    }

    /// <summary>CK記録に保存されているckRule値。未保存や不正は null。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // "ck.lk" is read as ';'-separated parts. The first part that starts with "ckRule=" and
        // holds a parseable integer wins, so "x=y;ckRule=bad;ckRule=1" gives 1.
        var lk = values.GetValueOrDefault("ck.lk") is TemplateTextValue t ? t.Value : "";
        foreach (var part in lk.Split(';'))
            if (part.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(part["ckRule=".Length..], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var rule)) return rule;
        return null; // 未保存・読取不能
    }

    /// <summary>記録状態（規約§5.5.4）。</summary>
    public static PatternCoasterEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The fingerprint text is returned with every state, including unverified.
        var fp = values.GetValueOrDefault($"{kind}.lk") is TemplateTextValue lk ? lk.Value : "";

        // Any status other than "rec" stops here, so no token is computed and no snapshot is read.
        if (E(values, $"{kind}.st") != "rec")
            return new PatternCoasterEvidence(kind, "unverified", Array.Empty<PatternCoasterEvidenceChange>(),
                Array.Empty<(string, string, string)>(), "", fp, null);

        // The rule is read only for kind "ck"; other kinds carry null.
        var ckRule = kind == "ck" ? CheckRuleOf(values) : null;
        var saved = RecordSnapshot(values, kind);
        var current = RecordCurrent(values, facts, kind, raw, official);
        var format = T(values, $"{kind}.fmt");
        var formatOk = format == "1";
        var diagnostic = "";
        var changes = new List<PatternCoasterEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // 未適用は差分にも未取得にも入れない（規約§6.9.4）。
        var pairs = PatternCoasterTemplateDefinition.RecordConditions
            .Where(c => PatternCoasterTemplateDefinition.ConditionIn(c, kind)).ToArray();

        if (saved is null)
        {
            // When the snapshot is unreadable, every applicable condition counts as missing, and
            // those whose current token is "#na" are skipped.
            diagnostic = Phrase("ev.unreadable");
            foreach (var x in pairs)
                if (current.First(c => c.Key == x.Item1).Cond != EvidenceNotApplied) missing.Add((x.Item1, x.Item2, x.Item3));
        }
        else
        {
            // The hash is checked only when the format is "1", so a record in an unknown format
            // reports only the format problem.
            if (!formatOk) diagnostic = Phrase("ev.format", format.Length == 0 ? "—" : format);
            else if (RecordHash(saved, kind) != T(values, $"{kind}.sig")) diagnostic = Phrase("ev.hashMismatch");

            // If a key appears more than once in the snapshot, its first value is used.
            var byKey = saved.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Cond, StringComparer.Ordinal);
            foreach (var (key, group, label, _, _, _, _) in pairs)
            {
                var cur = current.First(c => c.Key == key).Cond;
                // A key that is missing from the snapshot is listed as missing unless it does not
                // apply now.
                if (!byKey.TryGetValue(key, out var old)) { if (cur != EvidenceNotApplied) missing.Add((key, group, label)); continue; }
                if (old != cur)
                {
                    // A field-level diff is attempted only for structured "x." keys where both
                    // sides apply; "#na" is not a JSON row array.
                    var diff = key.StartsWith("x.", StringComparison.Ordinal)
                        && old != EvidenceNotApplied && cur != EvidenceNotApplied ? SubDiff(key, old, cur) : null;
                    changes.Add(new PatternCoasterEvidenceChange(key, group, label, old, cur, diff));
                }
            }
        }

        // Checks run in priority order: any change gives stale, then a diagnostic or missing key
        // gives incomplete, then a ck record whose rule is not 1 (including unreadable) gives
        // oldrule. Only a record that passes all of these is a current record.
        if (changes.Count > 0)
            return new PatternCoasterEvidence(kind, "stale", changes, missing, diagnostic, fp, ckRule);
        if (diagnostic.Length > 0 || missing.Count > 0)
            return new PatternCoasterEvidence(kind, "incomplete", changes, missing, diagnostic, fp, ckRule);
        if (kind == "ck" && ckRule != 1)
            return new PatternCoasterEvidence(kind, "oldrule", Array.Empty<PatternCoasterEvidenceChange>(),
                Array.Empty<(string, string, string)>(), "", fp, ckRule);
        return new PatternCoasterEvidence(kind, "record", Array.Empty<PatternCoasterEvidenceChange>(),
            Array.Empty<(string, string, string)>(), "", fp, ckRule);
    }

    /// <summary>
    /// EvidenceUnknown and raw-prefixed values are handled before the sub-field name is looked at,
    /// so they display the same in every field.
    /// </summary>
    private static string SubValue(string sub, string v)
    {
        if (v == EvidenceUnknown) return Phrase("ev.unk");
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        // Unrecognised mode, source and cup values are shown as they are instead of failing a
        // phrase lookup.
        return sub switch
        {
            "sh" => Phrase(v == "rrect" ? "shape.rrect" : "shape.circle"),
            "sec" => Phrase(v == "groove" ? "sec.groove" : "sec.flat"),
            "mode" => Phrases.ContainsKey($"mode.{v}") ? Phrase($"mode.{v}") : v,
            "pos" => Phrase(v == "border" ? "pos.border" : "pos.inner"),
            "src" => Phrases.ContainsKey($"pat.{v}") ? Phrase($"pat.{v}") : v,
            "kind" => Phrases.ContainsKey($"cup.{v}") ? Phrase($"cup.{v}") : v,
            "cav" => Phrase(v == "unk" ? "cav.unkShort" : "cav.knownShort"),
            "res" => v is { Length: > 0 } ? (v.StartsWith("svg-", StringComparison.Ordinal) ? v[4..] : v) is { Length: > 8 } id ? id[..8] : v : "—",
            "dpath" => Phrase(v == "mid" ? "dpath.mid" : "dpath.circle"),
            "adopt" => v == "full" ? Phrase("adopt.full")
                : v == "#pending" ? Phrase("adopt.pending")
                : Phrase("adopt.part", v.StartsWith("part:", StringComparison.Ordinal) && v.Length > 13 ? v[5..13] : v),
            "unit" => Phrase(v == "file" ? "unit.file" : "unit.fit"),
            "proc" => Phrase("proc.vertical"),
            // 数値として読めるトークンは丸めて出し、その他はトークンをそのまま出す。
            _ => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? R(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 4) : v,
        };
    }

    /// <summary>
    /// The label key drops the record key's first segment, so key "x.body" with sub "W" looks up
    /// "evsub.body.W".
    /// </summary>
    private static string SubLabel(string key, string sub) => Phrase($"evsub.{key[(key.IndexOf('.') + 1)..]}.{sub}");

    /// <summary>構造化トークン2つの条件行だけの差分（規約§5.5.4）。</summary>
    public static string? SubDiff(string key, string from, string to)
    {
        // Both tokens must parse as [name, value] pairs; otherwise null is returned and the caller
        // stores the change without a diff.
        var a = ParseRows(from);
        var b = ParseRows(to);
        if (a is null || b is null || a.Any(r => r.Length != 2) || b.Any(r => r.Length != 2)) return null;
        var ma = a.ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        var mb = b.ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        // Names are listed in order of first appearance, those in the old token first and then
        // names that appear only in the new one.
        var keys = a.Select(r => r[0]).Concat(b.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        // A name that is present on only one side always differs, because GetValueOrDefault gives
        // null for the absent side, and that side is shown as not applicable. When nothing differs
        // the result is an empty string, not null.
        return string.Join("、",
            keys.Where(s => ma.GetValueOrDefault(s) != mb.GetValueOrDefault(s))
                .Select(s => Phrase("evsub.diff", SubLabel(key, s),
                    ma.TryGetValue(s, out var x) ? SubValue(s, x) : Phrase("ev.na"),
                    mb.TryGetValue(s, out var y) ? SubValue(s, y) : Phrase("ev.na"))));
    }

    /// <summary>表示用。null→未保存、"#na"→適用外、"#unk"→不明。</summary>
    public static string RecordShow(string key, string? token)
    {
        // The special tokens are checked first. EvidenceUnknown on geo. or x. keys gets a separate
        // phrase from other keys.
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        if (token == EvidenceUnknown) return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
            ? Phrase("ev.noGeo") : Phrase("ev.unk");
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);

        // 構造トークン（行配列）は 字段:表示 の連結。
        if (key.StartsWith("x.", StringComparison.Ordinal) && ParseRows(token) is { } rows
            && rows.All(r => r.Length == 2))
            return string.Join(Phrase("st.itemSep"),
                rows.Where(r => r[1].Length > 0).Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));

        // その他の geo・x 系トークンは短縮ダイジェストで示す。
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
            return Phrase("ev.digest", Short8(token));

        // 真偽値と数値トークン。
        if (token == "true") return Phrase("ev.yes");
        // Booleans are matched by the literal strings "true" and "false" that RecordToken writes.
        if (token == "false") return Phrase("ev.no");
        // Only keys defined as numbers are rounded, so numeric-looking text under other keys is
        // shown unchanged.
        if (PatternCoasterTemplateDefinition.IsNumber(key)
            && double.TryParse(token, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            return R(n, 4);
        // Source and pose tokens are translated only when a phrase exists for them. Material keys
        // translate only "other", and any other token is shown as stored.
        return key switch
        {
            "cu.src" when Phrases.ContainsKey($"src.{token}") => Phrase($"src.{token}"),
            "q.src" when Phrases.ContainsKey($"qsrc.{token}") => Phrase($"qsrc.{token}"),
            "out.pose" when Phrases.ContainsKey($"pose.{token}") => Phrase($"pose.{token}"),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }
}
