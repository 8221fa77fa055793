/*
 * Stores and checks evidence records inside a stencil's parameter values. LinkPatch writes a
 * record's state, format, condition snapshot as JSON, SHA-256 signature and link text under keys
 * prefixed by the record kind. RecordState reads them back, recomputes the signature from the
 * stored snapshot, and compares each snapshot entry with the current tokens from RecordCurrent to
 * classify the record. RecordWhy, RecordLabel and RealLayer turn that classification into display
 * text through Phrase. SubDiff, SubValue, SubLabel and RecordShow render single tokens or pair
 * lists for those messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>記録節の署名。条件の組を SHA-256 にかけた十六進小文字で、欄切りは 0x1F。</summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Value)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // The signed text is a fixed prefix, the kind and the format, then a literal "1", then
        // key=value pairs joined by 0x1F. For example, kind "ck", format 1 and pairs (a,1),(b,2)
        // give "F31ck1|1|a=1", then 0x1F, then "b=2". Pair order is part of the hash, so the same
        // pairs in another order sign differently.
        var phrase = "F31" + kind + format.ToString(CultureInfo.InvariantCulture) + "|"
            + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\x1f", cond.Select(static c => c.Key + "=" + c.Value));
        // RecordState compares this 64-character lowercase hex string with the stored ".sig" value
        // by exact string inequality, so the letter case of the stored value matters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(phrase)));
    }

    /// <summary>条件節の正典の姿。</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Value)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Each pair becomes a two-element array, the row shape that RecordSnapshot accepts when it
        // reads the value back.
        return Json(cond.Select(static c => new[] { c.Key, c.Value }));
    }

    /// <summary>記録された条件の組。ないか読めないときnull。</summary>
    public static IReadOnlyList<(string Key, string Value)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var json = T(values, kind + ".cond");
        // Empty text is treated as no snapshot and is never parsed.
        var rows = json.Length == 0 ? null : ParseRows(json);
        // A single row without exactly two items rejects the whole snapshot, and RecordState then
        // reports it as unreadable.
        if (rows is null || rows.Any(static r => r.Length != 2)) return null;
        return [.. rows.Select(static r => (r[0], r[1]))];
    }

    /// <summary>ck.lk に記された検査法則の番号。ないときnull。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The link text is split on ';'. The first "ckRule=" token whose remainder parses as an
        // invariant integer wins. A token that fails to parse is skipped, so a later one can still
        // match.
        foreach (var tok in T(values, "ck.lk").Split(';'))
        {
            if (tok.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(tok["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
        }
        return null;
    }

    /// <summary>ck.lk に記された要約。ないとき空。</summary>
    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var tok in T(values, "ck.lk").Split(';'))
        {
            // The summary runs only up to the next ';', so it cannot contain that character.
            if (tok.StartsWith("sum=", StringComparison.Ordinal))
                return tok["sum=".Length..];
        }
        return "";
    }

    /// <summary>記録の状態（未検証・古い・不完全・旧法則・記録）を判定する。
    /// <paramref name="raw"/>は葉で戻らなかった値の代わりのしるし。</summary>
    public static StencilEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values,
        StencilRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var lk = T(values, kind + ".lk");
        // A missing key, a non-enum value or any enum other than "rec" all give "unverified" with
        // empty lists. The link text is still passed through.
        if (!values.TryGetValue(kind + ".st", out var st) || st is not TemplateEnumValue { Value: "rec" })
            return new(kind, "unverified", Array.Empty<StencilEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk);

        // A rule number is read only for "ck" records; other kinds leave it null.
        var law = kind == "ck" ? CheckRuleOf(values) : null;
        var cur = RecordCurrent(values, facts, kind, raw, official);
        var snap = RecordSnapshot(values, kind);
        var fmt = T(values, kind + ".fmt");
        var fmtOk = fmt == 1.ToString(CultureInfo.InvariantCulture);
        var why = "";
        var changes = new List<StencilEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // Only record conditions that apply to this kind are checked. Each key must appear in cur,
        // or First throws InvalidOperationException.
        var sections = StencilTemplateDefinition.RecordConditions.Where(c => c.In(kind)).ToArray();

        // An unreadable snapshot produces no changes. Every applicable section currently applied
        // is listed as missing, so the state can only end as "incomplete".
        if (snap is null)
        {
            why = Phrase("ev.unreadable");
            foreach (var c in sections)
                if (cur.First(x => x.Key == c.Key).Token != EvidenceNotApplied) missing.Add((c.Key, c.Name, c.Group));
        }
        else
        {
            // The format is checked before the hash, and the hash only when the format is "1".
            // Either failure sets the reason but does not stop the per-section comparison below.
            if (!fmtOk) why = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            else if (RecordHash(snap, kind) != T(values, kind + ".sig")) why = Phrase("ev.hashMismatch");

            // If the snapshot repeats a key, the first value wins.
            var old = snap.GroupBy(static p => p.Key, StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.First().Value, StringComparer.Ordinal);
            foreach (var c in sections)
            {
                var now = cur.First(x => x.Key == c.Key).Token;
                if (!old.TryGetValue(c.Key, out var was))
                {
                    // A section absent from the snapshot counts as missing only if it applies now.
                    if (now != EvidenceNotApplied) missing.Add((c.Key, c.Name, c.Group));
                }
                else if (was != now)
                {
                    // A nested pair-list diff is built only for "x." keys where both the old and
                    // new token are applied values.
                    var sub = c.Key.StartsWith("x.", StringComparison.Ordinal) && was != EvidenceNotApplied && now != EvidenceNotApplied
                        ? SubDiff(c.Key, was, now) : null;
                    changes.Add(new(c.Key, c.Name, c.Group, was, now, sub));
                }
            }
        }
        // Changes take precedence. For example, a snapshot that still matches but has a wrong
        // signature sets why, which gives "incomplete" rather than "record".
        if (changes.Count > 0) return new(kind, "stale", changes, missing, why, lk, law);
        if (why.Length > 0 || missing.Count > 0) return new(kind, "incomplete", changes, missing, why, lk, law);
        // A check record that is otherwise intact but names a rule other than the current one is
        // reported as "oldrule", with its changes and missing lists dropped.
        if (kind == "ck" && law != StencilCheckRules.Current)
            return new(kind, "oldrule", Array.Empty<StencilEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, law);
        return new(kind, "record", Array.Empty<StencilEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, law);
    }

    /// <summary>差分の一つの値を表示用の文言に直す。</summary>
    private static string SubValue(string sub, string v)
    {
        // The unknown and raw markers are handled before any sub-key formatting, so they look the
        // same for every sub-key.
        if (v == EvidenceUnknown) return Phrase("ev.unk");
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        if (sub.StartsWith("text", StringComparison.Ordinal)) return v;                 // 本文はそのまま
        // Any font value other than "serif" is shown as sans.
        if (sub.StartsWith("font", StringComparison.Ordinal)) return Phrase("font." + (v == "serif" ? "serif" : "sans"));
        // An alignment value with no phrase falls through to the later checks and ends up rounded
        // as a number or shown as is.
        if (sub.StartsWith("al", StringComparison.Ordinal) && Phrases.ContainsKey("align." + v)) return Phrase("align." + v);
        if (sub.StartsWith("rot", StringComparison.Ordinal)) return Phrase("ev.deg", v);
        switch (sub)
        {
            case "items":
            case "br":
                // These values are cut to their first 8 characters for display.
                return v.Length <= 8 ? v : v[..8];
            case "src":
                // Library sources show the shape name after "lib:". Drawn sources show one fixed
                // label. Any other source is cut to 24 characters.
                return v.StartsWith("lib:", StringComparison.Ordinal) ? ParamShapeName(v["lib:".Length..])
                    : v.StartsWith("draw:", StringComparison.Ordinal) ? Phrase("label.outerDraw") : (v.Length > 24 ? v[..24] : v);
            case "shape": return Phrases.TryGetValue("pen.shape." + v, out var sp) ? sp : v;
            case "sh":    return Phrases.TryGetValue("pen.sh." + v, out var sh) ? sh : v;
            case "kind":  return Phrases.TryGetValue("path.kind." + v, out var kn) ? kn : v;
        }
        // Numeric text is formatted by R with 4. Anything else is returned unchanged.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? R(d, 4) : v;
    }

    /// <summary>差分の小見出し。文言がないときは項目名をそのまま出す。</summary>
    private static string SubLabel(string key, string sub)
    {
        // The key is stripped up to its first dot, so key "x.pen" with sub "w" looks up
        // "evsub.pen.w". A key without a dot is kept whole, because IndexOf returns -1.
        var a = "evsub." + key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..] + "." + sub;
        return Phrases.ContainsKey(a) ? Phrase(a) : sub;
    }

    /// <summary>二つの値の組で違う項目を並べた文言。読めないときnull。</summary>
    public static string? SubDiff(string key, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A null side is parsed as empty text, and any side that is unparsable or not a list of
        // pairs makes the result null.
        var f = ParseRows(from ?? ""); var t = ParseRows(to ?? "");
        if (f is null || t is null || f.Any(static r => r.Length != 2) || t.Any(static r => r.Length != 2)) return null;
        var mf = f.GroupBy(static r => r[0], StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.First()[1], StringComparer.Ordinal);
        var mt = t.GroupBy(static r => r[0], StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.First()[1], StringComparer.Ordinal);
        // Sub-keys are listed in first-appearance order, from the old list and then the new,
        // without repeats.
        var keys = f.Select(static r => r[0]).Concat(t.Select(static r => r[0])).Distinct(StringComparer.Ordinal);
        // A sub-key missing on one side reads as null and so always differs. For example, old
        // [w,1] against new [w,2],[c,red] gives two entries, and the side without c is shown with
        // the not-applied phrase.
        return string.Join("、", keys.Where(s => mf.GetValueOrDefault(s) != mt.GetValueOrDefault(s))
            .Select(s => Phrase("evsub.diff", SubLabel(key, s),
                mf.TryGetValue(s, out var a) ? SubValue(s, a) : Phrase("ev.na"),
                mt.TryGetValue(s, out var b) ? SubValue(s, b) : Phrase("ev.na"))));
    }

    /// <summary>記録の値を表示用の文言に直す。</summary>
    public static string RecordShow(string key, string? token)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The checks run in a fixed order: not saved, not applied, unknown, raw, then key-specific
        // formatting.
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        if (token == EvidenceUnknown)
            return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.noGeo") : Phrase("ev.unk");
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // Parsed "x." lists show only entries with a non-empty value, each with its sub-label.
        if (key.StartsWith("x.", StringComparison.Ordinal) && ParseRows(token) is { } rows && rows.All(static r => r.Length == 2))
            return string.Join(Phrase("st.itemSep"),
                rows.Where(static r => r[1].Length > 0).Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
        // Geometry and "x." tokens that are not readable pair lists are shown as an 8-character
        // digest.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
            return Phrase("ev.digest", Short8(token));
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // Only keys marked as numbers by the definition are rounded. Numeric text under other keys
        // is shown verbatim.
        if (StencilTemplateDefinition.IsNumber(key) && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return R(d, 4);
        var s = key switch
        {
            // 文言があるときだけ、その文言に直す
            "pp.src" or "ob.src" or "pn.src" when Phrases.ContainsKey((key == "pn.src" ? "pensrc." : "refsrc.") + token) =>
                Phrase((key == "pn.src" ? "pensrc." : "refsrc.") + token),
            "out.pose" when StencilTemplateDefinition.Poses.Contains(token) => StencilTemplateDefinition.PoseName(token),
            "pr.mat" when token == "other" => Phrase("evmat.other"),
            _ => token
        };
        return s;
    }

    /// <summary>なぜ。変わった値は区分け毎に束ね、抜けた値を添える。</summary>
    public static string RecordWhy(StencilEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // An old-rule record is explained only by the recorded and current rule names.
        if (evidence.State == "oldrule")
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(StencilCheckRules.Current));
        // Changes are grouped by group name in first-appearance order, and RecordDiff renders each
        // one.
        var diffs = evidence.Changes.GroupBy(static c => c.Group)
            .Select(g => Phrase("ev.group", g.Key, string.Join("、", g.Select(RecordDiff)))).ToList();
        var head = new List<string>();
        if (diffs.Count > 0)
        {
            // When there are changes, the format or hash reason is left out of the message; only
            // changed groups and any missing names appear.
            var s = Phrase("ev.changes", string.Join("；", diffs));
            if (evidence.Missing.Count > 0) s += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Name)));
            head.Add(s);
        }
        else
        {
            // An unverified or clean record has no changes, no missing entries and no reason, so
            // the result is empty.
            if (evidence.Broken.Length > 0) head.Add(evidence.Broken);
            if (evidence.Missing.Count > 0) head.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Name))));
        }
        return string.Join("；", head);
    }

    /// <summary>検査法則の名。ないときはその旨の文言。</summary>
    private static string RuleName(int? rule) => rule is { } n ? Phrase("ev.ruleName", n) : Phrase("ev.ckRuleMissing");

    /// <summary>模様表の印に見せる文。<paramref name="full"/>のときなぜを添える。</summary>
    public static string RecordLabel(StencilEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The phrase key combines kind and state, for example "rec.ck.stale".
        var s = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        if (full && why.Length > 0) s = Phrase("ev.labelWhy", s, why);
        // The rule note is appended even when full is false, but only to stale or incomplete check
        // records whose rule differs from the current one.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != StencilCheckRules.Current)
            s += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        return s;
    }

    /// <summary>実測の段（pr／fit／us）の状態となぜ。</summary>
    public static (string State, string? Why) RealLayer(IEnumerable<StencilEvidence> evidences)
    {
        ArgumentNullException.ThrowIfNull(evidences);
        // Only the pr, fit and us kinds are considered. Old-rule and unverified entries count as
        // neither recorded nor stale.
        var evs = evidences.Where(static e => e.Kind is "pr" or "fit" or "us").ToList();
        var rec = evs.Where(static e => e.State == "record").Select(static e => e.Kind).ToList();
        var stale = evs.Where(static e => e.State is "stale" or "incomplete").Select(static e => e.Kind).ToList();
        string Names(IEnumerable<string> kinds) => string.Join("、", kinds.Select(static k => Phrase("real." + k)));
        // One clean record is enough for the layer to be "record"; the reason then names the kinds
        // still pending and any stale ones.
        if (rec.Count > 0)
        {
            var why = Phrase("real.has", Names(rec));
            var pending = RealKinds.Where(k => !rec.Contains(k)).ToList();
            if (pending.Count > 0) why += Phrase("real.pending", Names(pending));
            if (stale.Count > 0) why += "；" + Phrase("real.staleAlso", Names(stale));
            return ("record", why);
        }
        // With no clean record, any stale or incomplete kind makes the layer "partial", and
        // otherwise it is "unverified" with no reason.
        return stale.Count > 0 ? ("partial", Phrase("real.staleOnly", Names(stale))) : ("unverified", null);
    }

    /// <summary>記録節の値（状態・書式・条件・署名・連結）を整える。</summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Key, string Value)> cond, string lk, int format = 1)
    {
        // These are the keys RecordState reads back. The signature is computed from the same pairs
        // and format, so a freshly written record verifies. This holds only for format 1, because
        // RecordState rejects any other format text.
        var parameters = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind, format))
        };
        var lkKey = kind + ".lk";
        // Link text longer than 1600 characters is cut to its first 1600.
        parameters[lkKey] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk);
        return parameters;
    }
}
