/*
 * Records that a kind's parameter values were checked under given conditions, re-checks such
 * records, and renders them as display text. RecordLink and LinkPatch write a record as five
 * parameters under a kind prefix. RecordState reads them back and compares the stored conditions
 * with freshly computed ones. It classifies the record as unverified, stale, incomplete, oldrule
 * or record. RecordShow, SubDiff, RecordWhy and RecordLabel turn tokens and NapkinRingEvidence
 * into phrases, and RealLayer folds the "pr", "fit" and "us" evidence into one level.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public static partial class NapkinRingParameterResolver
{
    /// <summary>
    /// The state follows a fixed priority: any changed condition gives "stale", which also carries
    /// the missing keys and broken text. Otherwise a broken snapshot or missing keys give
    /// "incomplete". A "ck" record under another rule gives "oldrule", and anything left gives
    /// "record". Without ".st" set to the enum "rec", the result is "unverified" with no detail.
    /// </summary>
    public static NapkinRingEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // lk is read before the state check so that every result, "unverified" included, carries
        // the stored link text.
        var lk = T(values, kind + ".lk");
        if (!values.TryGetValue(kind + ".st", out var sv) || sv is not TemplateEnumValue esv || esv.Value != "rec")
        {
            return new NapkinRingEvidence(kind, "unverified", [], [], "", lk, null);
        }

        int? rule = kind == "ck" ? CheckRuleOf(values) : null;
        var current = RecordCurrent(values, facts, kind, raw, official);
        var snapshot = RecordSnapshot(values, kind);
        var fmt = T(values, kind + ".fmt");
        // Only format "1" is accepted; an absent format reads as empty and is shown below as "—".
        var fmtOk = fmt == 1.ToString(CultureInfo.InvariantCulture);
        string broken = "";
        var changes = new List<NapkinRingEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // current must hold an entry for each of these keys, because First throws when nothing
        // matches.
        var conds = NapkinRingTemplateDefinition.RecordConditions.Where(c => c.In(kind)).ToArray();
        // With no readable snapshot nothing can be compared, so each condition that currently
        // applies counts as missing and no changes are reported.
        if (snapshot is null)
        {
            broken = Phrase("ev.unreadable");
            foreach (var c in conds)
            {
                if (current.First(x => x.Key == c.Key).Token != EvidenceNotApplied)
                {
                    missing.Add((c.Key, c.Name, c.Group));
                }
            }
        }
        else
        {
            // The hash is checked only when the format is accepted, so at most one broken reason
            // is kept. The comparison below still runs either way.
            if (!fmtOk)
            {
                broken = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            }
            else if (RecordHash(snapshot, kind) != T(values, kind + ".sig"))
            {
                broken = Phrase("ev.hashMismatch");
            }

            var snap = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
            foreach (var c in conds)
            {
                var cur = current.First(x => x.Key == c.Key).Token;
                // A key absent from the snapshot counts as missing only if it applies now.
                if (!snap.TryGetValue(c.Key, out var saved))
                {
                    if (cur != EvidenceNotApplied)
                    {
                        missing.Add((c.Key, c.Name, c.Group));
                    }

                    continue;
                }

                if (saved != cur)
                {
                    // Sub-field detail is given only for "x." keys whose two sides are both
                    // applied; otherwise detail stays null.
                    var detail = c.Key.StartsWith("x.", StringComparison.Ordinal)
                        && saved != EvidenceNotApplied && cur != EvidenceNotApplied
                            ? SubDiff(c.Key, saved, cur)
                            : null;
                    changes.Add(new NapkinRingEvidenceChange(c.Key, c.Name, c.Group, saved, cur, detail));
                }
            }
        }

        if (changes.Count > 0)
        {
            return new NapkinRingEvidence(kind, "stale", changes, missing, broken, lk, rule);
        }

        if (broken.Length > 0 || missing.Count > 0)
        {
            return new NapkinRingEvidence(kind, "incomplete", changes, missing, broken, lk, rule);
        }

        // A null rule (none stored) also differs from Current, so it yields "oldrule" too.
        if (kind == "ck" && rule != NapkinRingCheckRules.Current)
        {
            return new NapkinRingEvidence(kind, "oldrule", [], [], "", lk, rule);
        }

        return new NapkinRingEvidence(kind, "record", [], [], "", lk, rule);
    }

    /// <summary>
    /// Unknown and raw-prefixed values are handled first. A guarded case whose test fails, such as
    /// "sh" with another shape, drops to the generic rules. Under those rules, names ending in
    /// "rot" or "ang" get degrees, invariant-culture numbers go through R with 4, and anything else
    /// is shown as is.
    /// </summary>
    private static string SubValue(string sub, string v)
    {
        if (v == EvidenceUnknown)
        {
            return Phrase("ev.unk");
        }

        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        }

        switch (sub)
        {
            case "text": return v;
            // Any font value other than "serif" is shown as sans.
            case "font": return Phrase("font." + (v == "serif" ? "serif" : "sans"));
            case "items": return v.Length > 8 ? v[..8] : v;
            case "style": return NapkinRingTemplateDefinition.StyleName(v);
            case "sh" when v is "circle" or "ellipse": return Phrase("hole." + v);
            case "sh" when v is "cyl" or "ell": return Phrase("nksh." + v);
            case "fo": return Phrase(v == "true" ? "ev.on" : "ev.off");
            case "pol" when v is "pos" or "neg": return Phrase("pol." + v);
            case "lay" when Phrases.ContainsKey("layout." + v): return Phrase("layout." + v);
            case "am" when v is "auto" or "manual": return Phrase("am." + v);
            case "cov" when v is "full" or "part": return Phrase("cov." + v);
            case "kn" when Phrases.ContainsKey("kn." + v): return Phrase("kn." + v);
            case "zm" when v is "auto" or "manual": return Phrase("zm." + v);
            case "pose": return NapkinRingTemplateDefinition.Poses.Contains(v) ? NapkinRingTemplateDefinition.PoseName(v) : v;
        }

        if (sub.EndsWith("rot", StringComparison.Ordinal) || sub.EndsWith("ang", StringComparison.Ordinal))
        {
            return Phrase("ev.deg", v);
        }

        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? R(d, 4)
            : v;
    }

    private static string SubLabel(string key, string sub)
    {
        // The part of key after its first dot is used, so key "x.hole" with sub "sh" gives
        // "evsub.hole.sh". A key without a dot is used whole, because IndexOf's -1 plus one is 0.
        var k = "evsub." + key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..] + "." + sub;
        return Phrases.ContainsKey(k) ? Phrase(k) : sub;
    }

    /// <summary>
    /// Null sides parse as empty text. The result is null if either side fails to parse or has a
    /// row that is not a name/value pair, and an empty string when every sub-field matches.
    /// </summary>
    public static string? SubDiff(string key, string? from, string? to)
    {
        ArgumentNullException.ThrowIfNull(key);
        var a = ParseRows(from ?? "");
        var b = ParseRows(to ?? "");
        if (a is null || b is null || a.Any(r => r.Length != 2) || b.Any(r => r.Length != 2))
        {
            return null;
        }

        var ma = a.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var mb = b.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        // Old names come first, then names found only in the new rows. Take old rows fo=true,
        // sh=cyl and new rows sh=cyl, fo=false, pose=p: this lists fo, then pose with ev.na on its
        // old side, and skips the equal sh.
        var order = a.Select(r => r[0]).Concat(b.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        return string.Join("、", order
            .Where(s => ma.GetValueOrDefault(s) != mb.GetValueOrDefault(s))
            .Select(s => Phrase(
                "evsub.diff",
                SubLabel(key, s),
                ma.TryGetValue(s, out var va) ? SubValue(s, va) : Phrase("ev.na"),
                mb.TryGetValue(s, out var vb) ? SubValue(s, vb) : Phrase("ev.na"))));
    }

    /// <summary>
    /// The special not-applied, unknown and raw tokens are caught before any key-specific
    /// formatting; a null token means the key was never saved.
    /// </summary>
    public static string RecordShow(string key, string? token)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (token is null)
        {
            return Phrase("ev.notSaved");
        }

        if (token == EvidenceNotApplied)
        {
            return Phrase("ev.na");
        }

        if (token == EvidenceUnknown)
        {
            return key.StartsWith("geo.", StringComparison.Ordinal)
                   || key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.noGeo")
                : Phrase("ev.unk");
        }

        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }

        // An "x." token that parses into pairs is listed item by item, skipping empty values.
        // Other "geo." and "x." tokens show only an 8-character digest.
        if (key.StartsWith("x.", StringComparison.Ordinal) && ParseRows(token) is { } rows
            && rows.All(r => r.Length == 2))
        {
            return string.Join(Phrase("st.itemSep"), rows.Where(r => r[1].Length > 0)
                .Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
        }

        return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
            ? Phrase("ev.digest", Short8(token))
            : token switch
            {
                "true" => Phrase("ev.yes"),
                "false" => Phrase("ev.no"),
                _ when key == "nk.src" && Phrases.ContainsKey("refsrc." + token) => Phrase("refsrc." + token),
                _ when key == "pr.mat" && token == "other" => Phrase("evmat.other"),
                _ => token
            };
    }

    public static string RecordWhy(NapkinRingEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.State == "oldrule")
        {
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(NapkinRingCheckRules.Current));
        }

        // When there are changes, missing names are appended but Broken is left out. With no
        // changes, Broken and the missing names are joined instead. "record" and "unverified"
        // evidence carries neither, so it yields "".
        var groups = evidence.Changes.GroupBy(c => c.Group)
            .Select(g => Phrase("ev.group", g.Key, string.Join("、", g.Select(ChangeText))))
            .ToList();
        var parts = new List<string>();
        if (groups.Count > 0)
        {
            var why = Phrase("ev.changes", string.Join("；", groups));
            if (evidence.Missing.Count > 0)
            {
                why += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Name)));
            }

            parts.Add(why);
        }
        else
        {
            if (evidence.Broken.Length > 0)
            {
                parts.Add(evidence.Broken);
            }

            if (evidence.Missing.Count > 0)
            {
                parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Name))));
            }
        }

        return string.Join("；", parts);
    }

    private static string Short8(string token)
    {
        return token.Length > 8 ? token[..8] : token;
    }

    private static string RuleName(int? rule)
    {
        return rule is { } r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");
    }

    public static string RecordLabel(NapkinRingEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The phrase key is "rec.<kind>.<state>", such as "rec.ck.stale".
        var brief = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        var label = full && why.Length > 0 ? Phrase("ev.labelWhy", brief, why) : brief;
        // Only stale or incomplete "ck" records under another rule get this note, since their
        // RecordWhy text never mentions the rule.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
                                  && evidence.CheckRule != NapkinRingCheckRules.Current)
        {
            label += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        }

        return label;
    }

    /// <summary>
    /// Only "pr", "fit" and "us" evidence counts. Any kind in state "record" makes the level
    /// "record", which lists the RealKinds not yet recorded as pending. A stale kind therefore
    /// appears both as pending and as stale. With no recorded kind, stale or incomplete ones give
    /// "partial"; otherwise the level is "unverified" with no reason.
    /// </summary>
    public static (string Level, string? Why) RealLayer(IEnumerable<NapkinRingEvidence> evidences)
    {
        ArgumentNullException.ThrowIfNull(evidences);
        var real = evidences.Where(e => e.Kind is "pr" or "fit" or "us").ToList();
        var rec = real.Where(e => e.State == "record").Select(e => e.Kind).ToList();
        var stale = real.Where(e => e.State is "stale" or "incomplete").Select(e => e.Kind).ToList();

        string Names(IEnumerable<string> kinds) => string.Join("、", kinds.Select(k => Phrase("real." + k)));
        if (rec.Count > 0)
        {
            var why = Phrase("real.has", Names(rec));
            var pending = RealKinds.Where(k => !rec.Contains(k)).ToList();
            if (pending.Count > 0)
            {
                why += Phrase("real.pending", Names(pending));
            }

            if (stale.Count > 0)
            {
                why += "；" + Phrase("real.staleAlso", Names(stale));
            }

            return ("record", why);
        }

        if (stale.Count > 0)
        {
            return ("partial", Phrase("real.staleOnly", Names(stale)));
        }

        return ("unverified", null);
    }

    /// <summary>
    /// The signature is hashed over the same condition list, kind and format that go into ".cond"
    /// and ".fmt". Link text is cut to 1600 characters.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind, IReadOnlyList<(string Key, string Value)> cond, string lk, int format = 1)
    {
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind, format)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length <= 1600 ? lk : lk[..1600])
        };
    }

    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // No record is written when facts are invalid or any raw override is given. The conditions
        // are then computed without raw.
        if (!facts.Valid || (raw is { Count: > 0 }))
        {
            return null;
        }

        var cond = RecordCurrent(values, facts, kind, null, official);
        // Without a "geo.body" condition, FirstOrDefault yields a default tuple with a null token,
        // so geo becomes "".
        var geo = cond.FirstOrDefault(c => c.Key == "geo.body").Token ?? "";
        var geoShort = geo.Length <= 16 || geo.StartsWith('#') ? geo : geo[..16];
        // Fields are separated by ';'. A 20-character geo with 12 conditions gives
        // "fmt=1;geo=<first 16>;n=12". For "ck", ckRule and the summary follow, with ';' in the
        // summary replaced by '，' so it cannot split a field. info is appended unchanged.
        var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
                      + ";geo=" + geoShort
                      + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
                      + (kind == "ck"
                          ? ";ckRule=" + NapkinRingCheckRules.Current.ToString(CultureInfo.InvariantCulture)
                            + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "")
                          : "")
                      + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>
    /// Omits dropKeys, which default to LegacyMissingKeys, from the written conditions and computes
    /// the hash over the shortened list. The link text has no geo field and names the dropped keys.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> DropRecordKeysFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingRecordFacts facts,
        string kind,
        IReadOnlyList<string>? dropKeys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var drop = dropKeys ?? NapkinRingTemplateDefinition.LegacyMissingKeys;
        var cond = RecordCurrent(values, facts, kind, null, null)
            .Where(c => !drop.Contains(c.Key)).ToList();
        return LinkPatch(kind, cond,
            "fmt=1;n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck" ? ";ckRule=" + NapkinRingCheckRules.Current.ToString(CultureInfo.InvariantCulture) : "")
            + ";fixture=drop:" + string.Join(",", drop));
    }

    /// <summary>
    /// Writes a "ck" record whose link text states the given rule (default 0) instead of Current,
    /// and is tagged "fixture=oldrule".
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingRecordFacts facts,
        int rule = 0,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var cond = RecordCurrent(values, facts, "ck", null, null);
        return LinkPatch("ck", cond,
            "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
            + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
            + ";ckRule=" + rule.ToString(CultureInfo.InvariantCulture)
            + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "")
            + ";fixture=oldrule");
    }
}
