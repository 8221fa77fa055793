/*
 * Computes a string token for each recorded condition of a hand stamp from the current template
 * parameter values. It then hashes and snapshots those tokens, and later compares a stored
 * snapshot with freshly computed tokens to grade the record. RecordCurrent calls RecordToken for
 * every key of RecordKeys(kind). RecordHash and SnapshotJson turn that ordered list into a
 * signature and a stored JSON text. RecordState reads kind+".st", ".cond", ".fmt", ".sig" and
 * ".lk" back out of the values and diffs them against the current tokens. Composite "x." tokens
 * are JSON arrays of two-string rows, which SubDiff, SubValue and SubLabel turn into readable
 * change text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class HandStampParameterResolver
{
    /// <summary>
    /// Resolves one condition key to a token. The applicability gate comes first, then composite
    /// and special keys in the switch. Any other key goes to NumberToken if it is numeric, or else
    /// is read by the type of its stored value. A missing value or a whitespace-only text becomes
    /// EvidenceUnknown.
    /// </summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        HandStampRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null,
        string? official = null, string? officialHandle = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // This check runs before the switch, so composite keys also yield EvidenceNotApplied when
        // RecordApplies rejects them.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            case "x.border": return Json(BorderKeys.Select(k => Sub(values, k, raw)));

            // Preference order is the official argument, then facts.BodySignature, then
            // EvidenceUnknown; an empty string counts as absent at each step.
            case "geo.body": return official is { Length: > 0 } o ? o : facts.BodySignature is { Length: > 0 } ? facts.BodySignature : EvidenceUnknown;
            case "geo.handle":
                return officialHandle is { Length: > 0 } o3 ? o3
                    : facts.HandleSignature is { Length: > 0 } ? facts.HandleSignature : EvidenceUnknown;

            case "x.body":
                var b = BaseKeys.Select(k => Sub(values, k, raw)).ToList();
                // The "hl" row is always present, but the handle rows follow only when the handle
                // is on. Switching it off therefore changes the flag and drops those rows from the
                // token.
                b.Add(new[] { "hl", HandleOn(values) ? "true" : "false" });
                if (HandleOn(values)) b.AddRange(HandleKeys.Select(k => Sub(values, k, raw)));
                return Json(b);

            // The row order is "src" from OuterToken, then the shape keys chosen for the current
            // values, then "k.m".
            case "x.face": return Json(new[] { new[] { "src", OuterToken(values) } }
                .Concat(ShapeKeys(values).Select(k => Sub(values, k, raw)))
                .Append(Sub(values, "k.m", raw)));

            case "x.pp": return Json(PaperKeys.Select(k => Sub(values, k, raw)));
            case "x.ob": return Json(ObstacleKeys.Select(k => Sub(values, k, raw)));
            case "x.mv": return Json(MotionKeys.Select(k => Sub(values, k, raw)));

            case "x.art":
                var a = new List<string[]>
                {
                    new[] { "items", ArtToken(values) },
                    new[] { "n", (ArtOn(values) ? Items(values)?.Count ?? 0 : 0).ToString(CultureInfo.InvariantCulture) },
                };
                if (ArtOn(values)) a.AddRange(ArtTransformKeys.Select(k => Sub(values, k, raw)));
                foreach (var i in HandStampTemplateDefinition.TextLines)
                {
                    if (!LineOn(values, i)) continue;
                    var s = i.ToString(CultureInfo.InvariantCulture);
                    a.Add(new[] { "text" + s, LineText(values, i) });
                    a.Add(new[] { "font" + s, LineFont(values, i) });
                    a.Add(new[] { "al" + s, LineAlign(values, i) });
                    a.AddRange(LineLayoutKeys(i).Select(k => Sub(values, k, raw, k[(k.IndexOf('.', StringComparison.Ordinal) + 1)..] + s)));
                }

                // The "blank" row is appended whether or not any text line was enabled.
                a.Add(new[] { "blank", Blank(values) ? "true" : "false" });
                return Json(a);

            // Once RecordApplies has passed, this composite still always reports not applied.
            case "x.fx": return EvidenceNotApplied;

            case "x.joint":
                var j = new List<string[]> { new[] { "mode", Mode(values) } };
                // The feed, thread and crossing rows exist only in joined mode, so switching modes
                // changes the row set as well as "mode".
                if (Joined(values))
                {
                    j.Add(Sub(values, "hl.fd", raw));
                    j.Add(Sub(values, "hl.ft", raw));
                    j.Add(new[] { "thread", HandStampTemplateDefinition.Thread.Token });
                    j.Add(Sub(values, "hl.cr", raw));
                }

                return Json(j);

            case "out.pose": return Pose(values);
            case "pol": return Polarity(values);
            case "pr.mat": return PrintMaterial(values);
        }

        if (HandStampTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
        // A text value is tested trimmed but returned untrimmed, so surrounding spaces still count
        // as a difference.
        return values.GetValueOrDefault(key) switch
        {
            TemplateBooleanValue v => v.Value ? "true" : "false",
            TemplateEnumValue v => v.Value,
            TemplateTextValue v => v.Value.Trim().Length == 0 ? EvidenceUnknown : v.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>記録種別 <paramref name="kind"/> の記録鍵ごとの現在の値（RecordKeys の順）。</summary>
    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values, HandStampRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null, string? officialHandle = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var list = new List<(string, string)>();
        // List order follows RecordKeys(kind), and RecordHash joins in list order, so reordering
        // those keys changes every signature.
        list.AddRange(HandStampTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official, officialHandle))));
        return list;
    }

    /// <summary>署名 = SHA256(UTF-8)：種別・形式・版と、「鍵=値」を区切り文字で連ねた全文。</summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // For kind "ck", format 1 and pairs a=1, b=2, the hashed text is "F30ck1|3|a=1" then
        // U+001F then "b=2". The result is the lowercase hex of its SHA-256.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "F30" + kind + format.ToString(CultureInfo.InvariantCulture) + "|"
            + 3.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Token)))));
    }

    /// <summary>記録に保存する条件の控え（鍵と値の組の JSON）。</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Each pair becomes a two-element row; RecordSnapshot reads this shape back through
        // ParseRows and rejects any other row length.
        return Json(cond.Select(c => new[] { c.Key, c.Token }));
    }

    /// <summary>記録に残された条件の控え（記録順）。欠落・壊れていれば <c>null</c>。</summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var s = T(values, kind + ".cond");
        // An empty ".cond" means nothing was recorded; a parse failure or any row not of length
        // two means the record is damaged. Both return null.
        if (s.Length == 0) return null;                                  // 未記録
        var rows = ParseRows(s);
        if (rows is null || rows.Any(r => r.Length != 2)) return null;   // 壊れた記録
        var list = new List<(string, string)>();
        list.AddRange(rows.Select(r => (r[0], r[1])));
        return list;
    }

    /// <summary>记録に刻まれた規則 ID。無ければ <c>null</c>。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The parts are scanned in order and the first "ckRule=" part that parses as an integer
        // wins, so "sum=ok;ckRule=7" gives 7. Parts that fail to parse are passed over.
        foreach (var p in T(values, "ck.lk").Split(';'))
        {
            if (p.StartsWith("ckRule=", StringComparison.Ordinal) && int.TryParse(p["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)) return r;
        }

        return null;
    }

    /// <summary>記録里の要約（旧記録では <c>""</c>）。</summary>
    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var p in T(values, "ck.lk").Split(';'))
        {
            // Because the list is split on ';', only the text up to the next ';' is returned as
            // the summary.
            if (p.StartsWith("sum=", StringComparison.Ordinal)) return p["sum=".Length..];
        }

        return "";
    }

    public static HandStampEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null,
        string? official = null, string? officialHandle = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var lk = T(values, kind + ".lk");
        // Anything other than an enum value "rec" under kind+".st", including a missing one,
        // yields "unverified" with empty lists and a null rule.
        if (!values.TryGetValue(kind + ".st", out var st) || st is not TemplateEnumValue { Value: "rec" })
            return new HandStampEvidence(kind, "unverified", Array.Empty<HandStampEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, null);

        // A rule is read only for kind "ck"; other kinds carry null.
        var rule = kind == "ck" ? CheckRuleOf(values) : null;
        var current = RecordCurrent(values, facts, kind, raw, official, officialHandle);
        var snapshot = RecordSnapshot(values, kind);
        var format = T(values, kind + ".fmt");
        // Only a stored format of exactly "1" counts as canonical; an empty or other value is
        // reported through the "ev.format" message.
        var canonical = format == 1.ToString(CultureInfo.InvariantCulture);
        var msg = "";
        var changes = new List<HandStampEvidenceChange>();
        var skipped = new List<(string Key, string Name, string Group)>();
        var conditions = HandStampTemplateDefinition.RecordConditions.Where(c => c.In(kind)).ToArray();
        // With no readable snapshot, every condition whose current token is applicable becomes
        // skipped. current.First throws if a condition key is missing from RecordKeys(kind), so
        // each condition key must appear there.
        if (snapshot is null)
        {
            msg = Phrase("ev.unreadable");
            foreach (var c in conditions)
                if (current.First(x => x.Key == c.Key).Token != EvidenceNotApplied) skipped.Add((c.Key, c.Name, c.Group));
        }
        else
        {
            // The signature is checked only for canonical format. It hashes the stored snapshot
            // rather than the current tokens, so it tests the record itself; current drift is
            // found by the loop below.
            if (!canonical) msg = Phrase("ev.format", format.Length == 0 ? "—" : format);
            else if (RecordHash(snapshot, kind) != T(values, kind + ".sig")) msg = Phrase("ev.hashMismatch");
            // If a key appears twice in the snapshot, its first token is used.
            var was = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
            foreach (var c in conditions)
            {
                var to = current.First(x => x.Key == c.Key).Token;
                // A condition absent from the snapshot is skipped unless it is currently not
                // applied, which makes the record incomplete rather than stale.
                if (!was.TryGetValue(c.Key, out var from)) { if (to != EvidenceNotApplied) skipped.Add((c.Key, c.Name, c.Group)); continue; }
                if (from == to) continue;
                // 複合項目（x.*）の差は、どの部分が変わったかまで残す
                var sub = c.Key.StartsWith("x.", StringComparison.Ordinal) && from != EvidenceNotApplied && to != EvidenceNotApplied
                    ? SubDiff(c.Key, from, to) : null;
                // A per-part description is built only for "x." composites where both sides are
                // applicable, because only then are both JSON rows.
                changes.Add(new HandStampEvidenceChange(c.Key, c.Name, c.Group, from, to, sub));
            }
        }

        // Grades are tested in priority order: stale, then incomplete, then oldrule, then record.
        // Stale also carries the skipped list and any message.
        if (changes.Count > 0) return new HandStampEvidence(kind, "stale", changes, skipped, msg, lk, rule);
        // 差が無くても、読めない記録・署名の不一致・比べられない条件があれば完全とはしない
        if (msg.Length > 0 || skipped.Count > 0) return new HandStampEvidence(kind, "incomplete", changes, skipped, msg, lk, rule);
        // A "ck" record whose rule is null also differs from the current rule and so is graded
        // oldrule.
        if (kind == "ck" && rule != HandStampCheckRules.Current) return new HandStampEvidence(kind, "oldrule", Array.Empty<HandStampEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, rule);
        return new HandStampEvidence(kind, "record", Array.Empty<HandStampEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, rule);
    }

    // ---------- 複合項目の差の表示 ----------

    /// <summary>複合項目の部分値を表示用の文言にする。</summary>
    private static string SubValue(string sub, string v)
    {
        // The checks run in order. Unknown and raw values are decided before any part-name prefix,
        // and a font value other than "serif" is shown as sans.
        if (v == EvidenceUnknown) return Phrase("ev.unk");       // 未記録の標品、生値では無い
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))       // 生値
            return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        if (sub.StartsWith("text", StringComparison.Ordinal)) return v;                         // 行本文はそのまま
        if (sub.StartsWith("font", StringComparison.Ordinal)) return Phrase("font." + (v == "serif" ? "serif" : "sans"));
        // An alignment without a defined phrase falls through to the later checks.
        if (sub.StartsWith("al", StringComparison.Ordinal) && Phrases.ContainsKey("align." + v)) return Phrase("align." + v);
        if (sub.StartsWith("rot", StringComparison.Ordinal)) return Phrase("ev.deg", v);        // 角度
        switch (sub)
        {
            // Item-set values show only their first 8 characters. An outline source shows the
            // library shape name, the drawn-outline label, or at most 24 characters.
            case "items": return v.Length > 8 ? v[..8] : v;                 // 部品集合の値は先頭 8 文字
            case "src":                                                     // 外形の出所
                if (v.StartsWith("lib:", StringComparison.Ordinal)) return ParamShapeName(v[4..]);
                if (v.StartsWith("draw:", StringComparison.Ordinal)) return Phrase("label.outerDraw");
                return v.Length > 24 ? v[..24] : v;
            case "hl": case "blank": return v == "true" ? Phrase("ev.yes") : Phrase("ev.no");
            case "mode": return Phrase("mode." + (v == "split" ? "split" : "whole"));
        }

        // Any remaining value that parses as an invariant-culture number is shown rounded through
        // R(d, 4); other text is returned unchanged.
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return R(d, 4); // 数・図形寸法
        return v;
    }

    /// <summary>部分鍵の表示名（未定義なら部分鍵そのもの）。</summary>
    private static string SubLabel(string key, string sub)
    {
        // The phrase id is built from the key's part after its first dot, so key "x.face" and part
        // "src" look up "evsub.face.src".
        var domain = "evsub." + key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..];
        var id = domain + "." + sub;
        return Phrases.ContainsKey(id) ? Phrase(id) : sub;
    }

    /// <summary>
    /// 複合項目の新旧の値を部分ごとに比べ、変わった部分を文言にして「、」で連ねる。
    /// どちらかが読めなければ <c>null</c>。
    /// </summary>
    public static string? SubDiff(string key, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A null on either side is parsed as an empty text, and SubDiff returns null if either
        // side does not parse into two-element rows.
        var a = ParseRows(from ?? "");
        var b = ParseRows(to ?? "");
        if (a is null || b is null || a.Any(r => r.Length != 2) || b.Any(r => r.Length != 2)) return null;
        // If a part name is repeated, its first value is used, matching RecordState's handling of
        // snapshots.
        var ma = a.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var mb = b.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        // Part names are listed in the old value's order and then any new ones from the new value,
        // so the joined text follows that order.
        var keys = a.Select(r => r[0]).Concat(b.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        // 片側にしか無い部分は「未適用」として示す
        return string.Join("、", keys.Where(s => ma.GetValueOrDefault(s) != mb.GetValueOrDefault(s))
            .Select(s => Phrase("evsub.diff", SubLabel(key, s),
                ma.TryGetValue(s, out var f) ? SubValue(s, f) : Phrase("ev.na"),
                mb.TryGetValue(s, out var t) ? SubValue(s, t) : Phrase("ev.na"))));
    }
}
