/*
 * Works out whether a linked record for one plaque kind still matches the facts captured when it
 * was linked, turns that result into plain text, and builds the parameter patches that link,
 * relink, unlink or reset records. RecordState reads the kind's stored state, format token,
 * snapshot, hash and link text. It compares each applicable condition with the current facts and
 * sorts the result into one of five states. RecordWhy, RecordLabel, RecordShow, SubDiff and
 * SubValue turn that result into phrase text. LinkPatch writes the state, format, snapshot, hash
 * and link text together, so a later RecordState checks the hash against the same snapshot; the
 * fixtures reuse it with format 0 or an older check rule.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>Evidence labels plus the record state machine over the plaque snapshot.</summary>
public static partial class PhotoPlaqueParameterResolver
{
    /// <summary>Compare current public facts with a link-time record. Plain text; DXF writes the states.</summary>
    public static PhotoPlaqueEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        (string Text, string Mode)? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The link text is read first because every result, including unverified, carries it.
        string lk = T(values, kind + ".lk");
        // Any value other than the enum "rec" (missing, "none" or a text value) gives unverified
        // with empty lists and a null rule, and no facts are compared.
        if (!values.TryGetValue(kind + ".st", out TemplateParameterValue? st)
            || st is not TemplateEnumValue { Value: "rec" })
            return new(kind, "unverified", [], [], "", lk, null);
        // A check rule is read only for the "ck" kind; further down, any value other than 1, null
        // included, leads to oldrule or to the rule note in RecordLabel.
        int? rule = kind == "ck" ? CheckRuleOf(values) : null;
        IReadOnlyList<(string Key, string State)> cur =
            RecordCurrent(values, facts, kind, raw, official);
        // A null snapshot means the stored conditions could not be read, which the branch below
        // handles by treating every applicable condition as missing.
        IReadOnlyList<(string Key, string State)>? snap = RecordSnapshot(values, kind);
        string verTok = T(values, kind + ".fmt");
        // Only the format token "1" is accepted; LinkPatch writes "1", while the legacy fixture
        // overwrites it with "0" so this check fails.
        bool versionOk = verTok == 1
            .ToString(CultureInfo.InvariantCulture);
        string broken = "";
        var changes = new List<PhotoPlaqueEvidenceChange>();
        var missing = new List<(string Key, string Name, string Note)>();
        (string Key, string Name, string Note, bool Digest, bool Raw, bool Pose, bool Sub)[] conds =
            [.. PhotoPlaqueTemplateDefinition.RecordConditions
                .Where(c => PhotoPlaqueTemplateDefinition.ConditionIn(c, kind))];
        // With no snapshot there is nothing to diff, so no change is ever recorded here and the
        // result can only be incomplete.
        if (snap == null)
        {
            broken = Phrase("ev.unreadable");
            foreach (var c in conds)
            {
                string t = cur.First(x => x.Key == c.Key).State;
                // Conditions that do not apply now had nothing to capture, so they are not listed
                // as missing.
                if (t != EvidenceNotApplied)
                    missing.Add((c.Key, c.Name, c.Note));
            }
        }
        else
        {
            // The format is checked before the hash, and only one reason is kept; the hash is
            // compared only when the format is valid. The snapshot is still diffed afterwards, so
            // a broken record with changed facts ends up stale.
            if (!versionOk)
                broken = Phrase("ev.format", verTok.Length == 0 ? "—" : verTok);
            else if (RecordHash(snap, kind) != T(values, kind + ".sig"))
                broken = Phrase("ev.hashMismatch");
            // If the snapshot holds a key twice, the first state wins.
            Dictionary<string, string> was = snap.GroupBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().State, StringComparer.Ordinal);
            foreach (var c in conds)
            {
                string t = cur.First(x => x.Key == c.Key).State;
                if (!was.TryGetValue(c.Key, out string? f))
                {// column added LATER than this link: now only check, never change
                    if (t != EvidenceNotApplied)
                        missing.Add((c.Key, c.Name, c.Note));
                }
                else if (f != t)
                {
                    // sub-diff only for the row-tables
                    string? det = c.Key.StartsWith("x.", StringComparison.Ordinal)
                        && f != EvidenceNotApplied && t != EvidenceNotApplied
                            ? SubDiff(c.Key, f, t) : null;
                    // Detail stays null for keys that are not row tables, or when either side is
                    // not-applied; RecordWhy then shows the whole old and new value instead.
                    changes.Add(new(c.Key, c.Name, c.Note, f, t, det));
                }
            }
        }
        // Precedence is stale, then incomplete, then oldrule, then record. For example, one
        // changed key plus a hash mismatch gives stale, and the broken text is carried along in
        // the result.
        if (changes.Count > 0)
            return new(kind, "stale", changes, missing, broken, lk, rule);
        if (broken.Length > 0 || missing.Count > 0)
            return new(kind, "incomplete", changes, missing, broken, lk, rule);
        // Only a clean, complete check record reaches the rule test, and a null rule counts as
        // old.
        if (kind == "ck" && rule != 1)
            return new(kind, "oldrule", [], [], "", lk, rule);
        return new(kind, "record", [], [], "", lk, rule);
    }

    /// <summary>
    /// Maps one field value of a row table to display text. Unknown and raw tokens are handled
    /// first, then per-field phrase lookups that fall back to the value itself, shortened ids and
    /// yes/no words. Any other value is rounded to 4 places when it parses as an invariant number.
    /// For example, a "rot" value of "90" becomes the degree phrase with "90".
    /// </summary>
    private static string SubValue(string sub, string v)
    {
        if (v == EvidenceUnknown)
            return Phrase("ev.unk");
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
            return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        switch (sub)
        {
            case "mode":
                return Phrases.ContainsKey("mode." + v) ? Phrase("mode." + v) : v;
            case "mt":
                return Phrases.ContainsKey("mt." + v) ? Phrase("mt." + v) : v;
            case "fit":
                return Phrases.ContainsKey("fit." + v) ? Phrase("fit." + v) : v;
            case "bg":
                return Phrases.ContainsKey("bg." + v) ? Phrase("bg." + v) : v;
            case "res":
                {
                    // A value of "img-abcdef123456" becomes "abcdef12".
                    string s = v.StartsWith("img-", StringComparison.Ordinal) ? v[4..] : v;
                    return s.Length > 8 ? s[..8] : v;
                }
            case "fld":
                {
                    string s = v.StartsWith("fld-", StringComparison.Ordinal) ? v[4..] : v;
                    return s.Length > 8 ? s[..8] : v;
                }
            case "adopt":
                return v == "full" ? Phrase("adopt.full") : Phrase("adopt.part", v.Length > 8 ? v[..8] : v);
            case "tmOn": case "mh": case "mv": case "inv":
                return Phrase(v == "true" ? "ev.yes" : "ev.no");
            case "rot":
                return Phrase("ev.deg", v);
            case "proc":
                return Phrase("proc.vertical");
        }
        // Field names not listed above end here, so "0.123456" is passed to R with 4 places and
        // non-numeric text is returned unchanged.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
            ? R(n, 4) : v;
    }

    private static string SubLabel(string key, string sub)
    {
        // The table name is everything after the first dot: key "x.tbl" with field "fit" looks up
        // "evsub.tbl.fit". A key with no dot gives IndexOf -1, so the whole key is used.
        string table = key[(key.IndexOf('.') + 1)..];
        return Phrase($"evsub.{table}.{sub}");
    }
    /// <summary>Which fields of a row-table changed, generated from the token pipe data
    /// (ev.dxf §2: never hand-written or capacity-clipped).</summary>
    public static string? SubDiff(string key, string from, string to)
    {
        // Both tokens must parse into rows of exactly two parts (field, value); otherwise null is
        // returned and the caller reports the whole value change.
        var a = ParseRows(from); var b = ParseRows(to);
        if (a == null || b == null || a.Any(r => r.Length != 2) || b.Any(r => r.Length != 2))
            return null;                        // not a pipe table → change only
        // Duplicate field names inside one table keep their first value.
        Dictionary<string, string> oa = a.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1],
            StringComparer.Ordinal);
        Dictionary<string, string> ob = b.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1],
            StringComparer.Ordinal);
        // This is the union of field names, in the order they first appear in the old rows and
        // then the new rows.
        IEnumerable<string> fields = a.Select(r => r[0]).Concat(b.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        // Fields present on only one side count as different, because the lookup returns null
        // there, and the absent side is shown as the not-applied phrase. If no field differs, the
        // result is an empty string rather than null, which RecordWhy also treats as no detail.
        return string.Join("、", fields.Where(s => oa.GetValueOrDefault(s) != ob.GetValueOrDefault(s)).
            Select(s => Phrase("evsub.diff", SubLabelSafe(key, s),
            oa.TryGetValue(s, out string? fa) ? SubValue(s, fa) : Phrase("ev.na"),
            ob.TryGetValue(s, out string? fb) ? SubValue(s, fb) : Phrase("ev.na"))));
    }

    /// <summary>
    /// Falls back to the raw field name when the table has no phrase for it, so a missing phrase
    /// never throws.
    /// </summary>
    private static string SubLabelSafe(string key, string sub) =>
        Phrases.ContainsKey($"evsub.{key[(key.IndexOf('.') + 1)..]}.{sub}") ? SubLabel(key, sub) : sub;

    /// <summary>Generation-time EVIDENCE for labels/lists ("what it actually was"; the NF
    /// rows stay be-normal): #na/#unk and raw tokens get words; digests/paths shortened.</summary>
    public static string RecordShow(string key, string? token)
    {
        // The order matters: null, not-applied, unknown and raw tokens are handled before any
        // key-specific formatting.
        if (token == null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        // An unknown token for geometry or row-table keys is shown as "no geometry" rather than
        // the generic unknown phrase.
        if (token == EvidenceUnknown)
            return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.noGeo") : Phrase("ev.unk");
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        if (key.StartsWith("x.", StringComparison.Ordinal))
        {
            var rows = ParseRows(token);
            // Readable row tables list only fields with non-empty values; a token that cannot be
            // parsed falls through to the digest display below.
            if (rows != null && rows.All(r => r.Length == 2))
                return string.Join(Phrase("st.itemSep"),
                    rows.Where(r => r[1].Length > 0)
                        .Select(r => Phrase("evsub.item", SubLabelSafe(key, r[0]), SubValue(r[0], r[1]))));
        }
        // Geometry and unparsed row-table tokens are shown as their first 8 characters.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
            return Phrase("ev.digest", Short8(token));
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // A token is rounded only when the definition marks the key as numeric, so numeric-looking
        // text under other keys stays as typed.
        if (PhotoPlaqueTemplateDefinition.IsNumber(key)
            && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double rr)) return R(rr, 4);
        // Source and pose keys use a phrase only when one exists for the token; otherwise the
        // token is shown as is.
        return key switch
        {
            "dk.src" or "sp.src" or "ob.src" or "lt.src" when Phrases.ContainsKey("src." + token) =>
                Phrase("src." + token),
            "q.src" when Phrases.ContainsKey("qsrc." + token) => Phrase("qsrc." + token),
            "out.pose" when Phrases.ContainsKey("pose." + token) => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token
        };
    }

    /// <summary>Plain-text "why" for manager lists (gap #30; manager-only, DXF keeps the short states):
    /// which fact moved — generated evidence values only, never the NF #name. Multi-line
    /// row data merges as "列 表项：f1、f2" with field NAMES from ITS table's phrase
    /// (ev.dxf §2 audit), never a global shared map or a capacity clip.</summary>
    public static string RecordWhy(PhotoPlaqueEvidence evidence)
    {
        // A sub-diff detail is preferred; otherwise geometry keys show both digests cut to 8
        // characters, and other keys go through RecordShow.
        string Item(PhotoPlaqueEvidenceChange c) =>
            string.IsNullOrEmpty(c.Detail)
                ? (c.Key.StartsWith("geo.", StringComparison.Ordinal)
                    ? Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To))
                    : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To)))
                : Phrase("ev.detail", c.Name, c.Detail!);
        ArgumentNullException.ThrowIfNull(evidence);
        // The oldrule text names the stored rule next to rule 1, and the change and missing lists
        // are not used.
        if (evidence.State == "oldrule")
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule),
                RuleName(1));
        var parts = new List<string>();
        // Changes are grouped by their Group value, one phrase per group, with items joined by the
        // list separator.
        foreach (var g in evidence.Changes.GroupBy(c => c.Group))
            parts.Add(Phrase("ev.group", g.Key, string.Join("、", g.Select(Item))));
        var segs = new List<string>();
        if (parts.Count > 0)
        {
            // When there are changes, the broken reason is left out of the text, but missing
            // conditions are still added.
            string s = Phrase("ev.changes", string.Join("；", parts));
            if (evidence.Missing.Count > 0) // same summary, both causes (audit: never hide)
                s += "；" + Phrase("ev.missingAlso",
                    string.Join("、", evidence.Missing.Select(x => x.Name)));
            segs.Add(s);
        }
        else
        {
            // With no changes, the broken reason and the missing list each become their own
            // segment.
            if (evidence.Broken.Length > 0) segs.Add(evidence.Broken);
            if (evidence.Missing.Count > 0)
                segs.Add(Phrase("ev.missing",
                    string.Join("、", evidence.Missing.Select(x => x.Name))));
        }
        // For record and unverified results, both lists are empty, so this returns an empty string
        // and RecordLabel shows only the state label.
        return string.Join("；", segs);
    }

    private static string Short8(string token) => token.Length > 8 ? token[..8] : token;
    private static string RuleName(int? rule) => rule is int r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");

    public static string RecordLabel(PhotoPlaqueEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label phrase key is built from kind and state, for example "rec.ck.stale".
        string label = Phrase($"rec.{evidence.Kind}.{evidence.State}");
        string why = RecordWhy(evidence);
        string text = full && why.Length > 0 ? Phrase("ev.labelWhy", label, why) : label;
        // A stale or incomplete check record whose rule is not 1 gets a rule note appended, even
        // when the short form without the reason is requested.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != 1)
            text += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        return text;
    }

    // === link patch =======================================================
    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind, IReadOnlyList<(string Key, string State)> cond, string lk)
    {
        // The hash is computed over the same condition list that is serialised, which keeps the
        // hash check in RecordState consistent. The link text is cut to 1600 characters.
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(
                1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk)
        };
        return p;
    }

    /// <summary>Link NOW = snapshot current facts (prev keeps last state+why). No fact → null (no button).</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        (string Text, string Mode)? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Invalid facts, or any raw override, give null and no patch; raw is therefore never
        // passed to RecordCurrent below.
        if (!facts.Valid || (raw != null && raw.Count > 0))
            return null;                        // gap #30: snapshot must be current AND the capture's own
        var cond = RecordCurrent(values, facts, kind, null, official);
        // When geo.panel is absent, FirstOrDefault returns a default tuple with a null State,
        // hence the fallback to an empty string.
        string geo = cond.FirstOrDefault(c => c.Key == "geo.panel").State ?? "";
        // Tokens starting with '#' are kept whole, while other tokens longer than 16 characters
        // are cut to 16.
        string geoShort = geo is { Length: > 16 } g && !g.StartsWith('#') ? g[..16] : geo;
        // The result looks like "fmt=1;geo=…;n=12;ckRule=1;sum=…". Semicolons in the summary are
        // replaced so that it cannot add extra separators to the list.
        string lk = $"fmt={1.ToString(CultureInfo.InvariantCulture)};geo={geoShort};n={cond.Count.ToString(CultureInfo.InvariantCulture)}" +
            (kind == "ck" ? $";ckRule={1.ToString(CultureInfo.InvariantCulture)}"
                + (summary.Length > 0 ? $";sum={summary.Replace(';', '，')}" : "") : "")
            + (info.Length > 0 ? $";{info}" : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>Before-#29 fixture: no geo.panel; unreadable outside; check records include old keys; fmt=0.</summary>
    public static Dictionary<string, TemplateParameterValue> LegacyRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueRecordFacts facts, string kind)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(facts);
        // Keys that legacy records lacked are dropped before hashing, so RecordState later reports
        // them as missing.
        var cond = RecordCurrent(values, facts, kind).Where(
            c => !PhotoPlaqueTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        var p = LinkPatch(kind, cond, $"fmt=0;n={cond.Count.ToString(CultureInfo.InvariantCulture)}" +
            (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        // The format is overwritten after LinkPatch, so RecordState reports a format problem
        // rather than a hash mismatch.
        p[kind + ".fmt"] = new TemplateTextValue("0");
        return p;
    }

    /// <summary>The MODEL's facts (the conditions work, not the renderer): a current check capture
    /// stamped by an older rule (0) reads OldRule — changed-optional, never a problem (v1.3.1 note).</summary>
    public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueRecordFacts facts, int rule = 0)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(facts);
        var cond = RecordCurrent(values, facts, "ck");
        // The record gets the current facts and format 1; the given rule is stamped only into the
        // ckRule entry of the link text.
        return LinkPatch("ck", cond, $"fmt={1.ToString(CultureInfo.InvariantCulture)};n={cond.Count.ToString(CultureInfo.InvariantCulture)};ckRule={rule.ToString(CultureInfo.InvariantCulture)};fixture=oldrule");
    }

    /// <summary>Re-link: prev = OLD state+conds+why; keys→new; unchanged keys hidden on the sheet.</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        (string Text, string Mode)? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(facts);
        // The state is evaluated before anything is overwritten, so the previous state and its
        // reason can be saved.
        PhotoPlaqueEvidence before = RecordState(values, facts, kind, raw, official);
        // Relinking is refused when nothing needs refreshing or nothing is linked; it still goes
        // ahead for stale, incomplete and oldrule.
        if (before.State is "record" or "unverified" or "na") return null;
        Dictionary<string, TemplateParameterValue>? p =
            RecordLink(values, facts, kind, info, raw, official, summary);
        if (p == null) return null;
        // The stored previous value is "state|link text|reason", cut to 8000 characters.
        string was = before.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(before);
        p[kind + ".prev"] = new TemplateTextValue(was.Length > 8000 ? was[..8000] : was);
        return p;
    }

    /// <summary>Unlink = state back to none; conditions kept (one click back).</summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) =>
        new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>Ids-new-sheet copy = a fresh sheet: empty log, nothing linked (gap #30 audit).</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // The log and the lost-resource list are emptied along with the records.
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["id.log"] = new TemplateTextValue(""),
            ["res.lost"] = new TemplateTextValue("")
        };
        // Every evidence kind is set to "none", and each of its hidden values is cleared.
        foreach (string kind in PhotoPlaqueTemplateDefinition.EvidenceKinds)
        {
            p[kind + ".st"] = new TemplateEnumValue("none");
            foreach (string suffix in PhotoPlaqueTemplateDefinition.RecordHiddenSuffixes)
                p[kind + "." + suffix] = new TemplateTextValue("");
        }
        return p;
    }
}
