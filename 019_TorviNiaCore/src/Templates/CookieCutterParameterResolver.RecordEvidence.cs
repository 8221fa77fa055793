/*
 * Classifies, explains and rewrites saved evidence records kept in template parameter values,
 * where each record kind owns keys such as kind.st, kind.fmt, kind.cond, kind.sig, kind.lk and
 * kind.prev. RecordState compares the current condition signatures from RecordCurrent with the
 * stored snapshot and yields unverified, stale, incomplete, oldrule or record. RecordWhy,
 * RecordLabel, RecordShow and SubDiff turn that evidence and single tokens into phrase text.
 * RecordLink and RecordRelink build patch dictionaries through LinkPatch, writing the same keys
 * RecordState reads back. RecordUnlink and RecordsForCopy reset records, and the fixture methods
 * write deliberately partial or old-rule records.
 */
using System.Globalization;

#pragma warning disable IDE0005

namespace TorviNia.Core.Templates;

public static partial class CookieCutterParameterResolver
{
    public static CookieCutterEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        (string Component, string Value)? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The link text is read before the status check so that even unverified evidence carries
        // it.
        string lk = T(values, kind + ".lk");
        if (!values.TryGetValue(kind + ".st", out TemplateParameterValue? status)
            || status is not TemplateEnumValue { Value: "rec" })
        {
            return new CookieCutterEvidence(kind, "unverified", Array.Empty<CookieCutterEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, null);
        }

        // Only ck records carry a check rule; other kinds keep null, so the oldrule branch below
        // can only fire for ck.
        int? rule = kind == "ck" ? CheckRuleOf(values) : null;
        // Current must hold an entry for every condition key of this kind, because the First calls
        // below throw InvalidOperationException when a key is absent.
        IReadOnlyList<(string Key, string Sig)> current = RecordCurrent(values, facts, kind, raw, official);
        IReadOnlyList<(string Key, string Sig)>? snapshot = RecordSnapshot(values, kind);
        string format = T(values, kind + ".fmt");
        bool formatOk = format == "1";
        string broken = "";
        List<CookieCutterEvidenceChange> changes = new();
        List<(string Key, string Name, string Group)> missing = new();
        CookieCutterRecordCondition[] conds = CookieCutterTemplateDefinition.RecordConditions
            .Where(c => c.In(kind)).ToArray();

        // With an unreadable snapshot, every condition that currently applies counts as missing,
        // and changes stays empty, so the outcome is decided at the incomplete check.
        if (snapshot == null)
        {
            broken = Phrase("ev.unreadable");
            foreach (CookieCutterRecordCondition c in conds)
            {
                if (current.First(x => x.Key == c.Key).Sig != EvidenceNotApplied)
                {
                    missing.Add((c.Key, c.Name, c.Group));
                }
            }
        }
        else
        {
            // The stored signature is compared only when the format is "1"; with any other format
            // only the format message is set.
            if (!formatOk)
            {
                broken = Phrase("ev.format", format.Length == 0 ? "—" : format);
            }
            else if (RecordHash(snapshot, kind, 1) != T(values, kind + ".sig"))
            {
                broken = Phrase("ev.hashMismatch");
            }

            // If the snapshot repeats a key, its first signature wins.
            Dictionary<string, string> old = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Sig, StringComparer.Ordinal);
            foreach (CookieCutterRecordCondition c in conds)
            {
                string now = current.First(x => x.Key == c.Key).Sig;
                // A condition absent from the snapshot is missing only when it currently applies;
                // a not-applied condition is silently accepted.
                if (!old.TryGetValue(c.Key, out string? was))
                {
                    if (now != EvidenceNotApplied)
                    {
                        missing.Add((c.Key, c.Name, c.Group));
                    }
                }
                else if (was != now)
                {
                    // A sub-field diff is built only for x. keys whose old and new values both
                    // apply; SubDiff returns null for tokens that are not two-field rows, leaving
                    // the change without detail.
                    string? diff = c.Key.StartsWith("x.", StringComparison.Ordinal)
                        && was != EvidenceNotApplied && now != EvidenceNotApplied
                        ? SubDiff(c.Key, was, now) : null;
                    changes.Add(new CookieCutterEvidenceChange(c.Key, c.Name, c.Group, was, now, diff));
                }
            }
        }

        // Precedence is stale over incomplete over oldrule over record, so a stale result still
        // carries any missing keys and broken message, and an old rule is reported on its own only
        // when nothing else differs.
        if (changes.Count > 0)
        {
            return new CookieCutterEvidence(kind, "stale", changes, missing, broken, lk, rule);
        }

        if (broken.Length > 0 || missing.Count > 0)
        {
            return new CookieCutterEvidence(kind, "incomplete", changes, missing, broken, lk, rule);
        }

        if (kind == "ck" && rule != CookieCutterCheckRules.Current)
        {
            return new CookieCutterEvidence(kind, "oldrule", Array.Empty<CookieCutterEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, rule);
        }

        return new CookieCutterEvidence(kind, "record", Array.Empty<CookieCutterEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, rule);
    }

    /// <summary>
    /// Looks up a localized label from the part of the key after its first dot, e.g. key "x.ring"
    /// with sub "src" tries "evsub.ring.src" and falls back to "src"; a key without a dot uses the
    /// whole key as slot.
    /// </summary>
    private static string SubLabel(string key, string sub)
    {
        string slot = key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..];
        string phrase = "evsub." + slot + "." + sub;
        return Phrases.ContainsKey(phrase) ? Phrase(phrase) : sub;
    }

    /// <summary>
    /// Unknown and raw tokens are handled before the per-sub formatting, so those markers read the
    /// same for every sub-field.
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
            case "src":
                if (v.StartsWith("draw:", StringComparison.Ordinal))
                {
                    return Phrase("label.outerDraw");
                }
                if (v.StartsWith("lib:", StringComparison.Ordinal))
                {
                    return LibraryName(v["lib:".Length..]);
                }
                // Other sources are cut to their first 24 characters.
                return v.Length > 24 ? v[..24] : v;
            case "auto":
                // Any value other than exactly "true" shows as no.
                return Phrase(v == "true" ? "ev.yes" : "ev.no");
            case "rot":
                return Phrase("ev.deg", v);
            case "font":
                // Every font value other than "serif" shows as sans.
                return Phrase("font." + (v == "serif" ? "serif" : "sans"));
            case "items":
                return v.Length <= 8 ? v : v[..8];
            case "text":
                return v;
            default:
                // Unlisted sub-fields are shown through R(n, 4) when they parse as
                // invariant-culture numbers, otherwise verbatim.
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    ? R(n, 4) : v;
        }
    }

    /// <summary>
    /// Parses both tokens as rows (null treated as empty) and lists each sub-field whose value
    /// differs, with a missing side shown as not applied.
    /// </summary>
    public static string SubDiff(string key, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(key);
        List<string[]>? pa = ParseRows(from ?? "");
        List<string[]>? pb = ParseRows(to ?? "");
        if (pa == null || pb == null
            || pa.Any(r => r.Length != 2)
            || pb.Any(r => r.Length != 2))
        {
            // Returns null despite the non-nullable return type when either token is not made
            // entirely of two-field rows.
            return null!;
        }

        // A repeated sub-field keeps its first value on each side.
        Dictionary<string, string> a = pa.GroupBy(r => r[0], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        Dictionary<string, string> b = pb.GroupBy(r => r[0], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        // Sub-fields keep the order of the old token, followed by those only in the new one.
        IEnumerable<string> subs = pa.Select(r => r[0]).Concat(pb.Select(r => r[0]))
            .Distinct(StringComparer.Ordinal);
        // Example: old rows (src, draw:a), (rot, 90) and new rows (src, draw:a), (rot, 45), (font,
        // serif) yield two entries, rot 90 to 45 and font from not applied to serif; identical
        // tokens yield an empty string.
        return string.Join("、",
            subs.Where(s => a.GetValueOrDefault(s) != b.GetValueOrDefault(s))
                .Select(s => Phrase("evsub.diff",
                    SubLabel(key, s),
                    a.TryGetValue(s, out string? av) ? SubValue(s, av) : Phrase("ev.na"),
                    b.TryGetValue(s, out string? bv) ? SubValue(s, bv) : Phrase("ev.na"))));
    }

    /// <summary>
    /// Turns one stored condition token into display text; null means the record never saved this
    /// key.
    /// </summary>
    public static string RecordShow(string key, string token)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (token == null)
        {
            return Phrase("ev.notSaved");
        }

        if (token == EvidenceNotApplied)
        {
            return Phrase("ev.na");
        }

        if (token == EvidenceUnknown)
        {
            // Unknown geometry and x. tokens get their own message instead of the generic unknown
            // one.
            return key.StartsWith("geo.", StringComparison.Ordinal)
                || key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.noGeo")
                : Phrase("ev.unk");
        }

        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }

        if (key.StartsWith("x.", StringComparison.Ordinal))
        {
            List<string[]>? rows = ParseRows(token);
            // An x. token that does not parse as two-field rows falls through to the digest below.
            if (rows != null && rows.All(r => r.Length == 2))
            {
                // Rows with an empty value are left out of the list.
                return string.Join(Phrase("st.itemSep"),
                    rows.Where(r => r[1].Length > 0)
                        .Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
            }
        }

        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
        {
            // Geometry tokens are shown only as their first eight characters.
            return Phrase("ev.digest", Short8(token));
        }

        if (token == "true")
        {
            return Phrase("ev.yes");
        }

        if (token == "false")
        {
            return Phrase("ev.no");
        }

        // Numeric parsing is attempted only for keys the definition marks as numbers.
        if (CookieCutterTemplateDefinition.IsNumber(key)
            && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double nv))
        {
            return R(nv, 4);
        }

        switch (key)
        {
            case "mt":
                return CookieCutterTemplateDefinition.StructureName(token);
            case "m.src":
            case "sp.src":
            case "ob.src":
                return Phrases.ContainsKey("refsrc." + token) ? Phrase("refsrc." + token) : token;
            case "out.cpose":
                return CookieCutterTemplateDefinition.CutterPoses.Contains(token)
                    ? CookieCutterTemplateDefinition.PoseName("cutter", token) : token;
            case "out.spose":
                return CookieCutterTemplateDefinition.StampPoses.Contains(token)
                    ? CookieCutterTemplateDefinition.PoseName("stamp", token) : token;
            case "pr.who":
                return Phrases.ContainsKey("who." + token) ? Phrase("who." + token) : token;
            case "pr.mat":
                return token == "other" ? Phrase("evmat.other") : token;
            default:
                return token;
        }
    }

    /// <summary>
    /// Builds the explanation text; it is empty when there are no changes, no missing keys and no
    /// broken message, as with record or unverified evidence.
    /// </summary>
    public static string RecordWhy(CookieCutterEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.State == "oldrule")
        {
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(CookieCutterCheckRules.Current));
        }

        List<string> groups = evidence.Changes.GroupBy(c => c.Group)
            .Select(g => Phrase("ev.group", g.Key, string.Join("、", g.Select(EvidenceChangeLine))))
            .ToList();
        List<string> parts = new();
        if (groups.Count > 0)
        {
            // When changes exist, the broken message is left out and missing keys are appended
            // after the change groups.
            string text = Phrase("ev.changes", string.Join("；", groups));
            if (evidence.Missing.Count > 0)
            {
                text += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Field)));
            }

            parts.Add(text);
        }
        else
        {
            if (evidence.Broken.Length > 0)
            {
                parts.Add(evidence.Broken);
            }

            if (evidence.Missing.Count > 0)
            {
                parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Field))));
            }
        }

        return string.Join("；", parts);
    }

    private static string Short8(string token) => token.Length <= 8 ? token : token[..8];

    /// <summary>
    /// A null rule shows the missing-rule phrase.
    /// </summary>
    private static string RuleName(int? rule) => rule is { } r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");

    /// <summary>
    /// The phrase key combines kind and state, e.g. "rec.ck.stale".
    /// </summary>
    public static string RecordLabel(CookieCutterEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        string head = Phrase("rec." + evidence.Kind + "." + evidence.State);
        string why = RecordWhy(evidence);
        string line = full && why.Length > 0 ? Phrase("ev.labelWhy", head, why) : head;
        // Since oldrule is only reached when nothing else differs, a stale or incomplete ck record
        // states its rule mismatch here instead.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != CookieCutterCheckRules.Current)
        {
            line += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        }

        return line;
    }

    /// <summary>
    /// Writes a full record: status rec, format, condition snapshot JSON, and the signature
    /// RecordState later compares against RecordHash of the snapshot.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind,
        IReadOnlyList<(string Key, string Sig)> cond,
        string lk,
        int format = 1)
    {
        Dictionary<string, TemplateParameterValue> patch = new(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind, format)),
        };
        string slot = kind + ".lk";
        // The link text is capped at 1600 characters.
        patch[slot] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk);
        return patch;
    }

    /// <summary>
    /// Builds a patch recording the current conditions, or null when the facts are invalid or raw
    /// overrides are present.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        (string Component, string Value)? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.Valid
            || (raw != null && raw.Count > 0))
        {
            return null;
        }

        // Raw overrides are never recorded; the current conditions are taken without them.
        IReadOnlyList<(string Key, string Sig)> current = RecordCurrent(values, facts, kind, raw: null, official: official);
        // FirstOrDefault on a tuple yields a default tuple whose Sig is null, hence the fallback
        // to an empty string.
        string geo = current.FirstOrDefault(c => c.Key == "geo.cutter").Sig ?? "";
        string gz = geo.Length > 16 && !geo.StartsWith('#') ? geo[..16] : geo;
        // Example: a non-ck kind, three conditions, geo "abcdef0123456789XY" and no info gives
        // "fmt=1;geo=abcdef0123456789;n=3"; for ck, semicolons in the summary become full-width
        // commas so it cannot split the fields.
        string slot = "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
            + ";geo=" + gz
            + ";n=" + current.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck"
                ? ";ckRule=" + CookieCutterCheckRules.Current.ToString(CultureInfo.InvariantCulture)
                  + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "")
                : "")
            + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, current, slot, 1);
    }

    /// <summary>
    /// Writes a record that leaves out the given keys, or the definition's legacy list by default,
    /// so RecordState reports each applicable dropped key as missing.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> DropRecordKeysFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        string kind,
        IReadOnlyList<string>? dropKeys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        IReadOnlyList<string> drop = dropKeys ?? CookieCutterTemplateDefinition.LegacyMissingKeys;
        List<(string Key, string Sig)> cond = RecordCurrent(values, facts, kind)
            .Where(c => !drop.Contains(c.Key)).ToList();
        return LinkPatch(
            kind,
            cond,
            "fmt=1;n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
                + (kind == "ck" ? ";ckRule=" + CookieCutterCheckRules.Current.ToString(CultureInfo.InvariantCulture) : "")
                + ";fixture=drop:" + string.Join(",", drop));
    }

    /// <summary>
    /// Writes a ck record whose link text names the given rule, which defaults to 0, and is marked
    /// as an oldrule fixture.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        int rule = 0)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        IReadOnlyList<(string Key, string Sig)> cond = RecordCurrent(values, facts, "ck");
        return LinkPatch(
            "ck",
            cond,
            "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
                + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
                + ";ckRule=" + rule.ToString(CultureInfo.InvariantCulture)
                + ";fixture=oldrule");
    }

    /// <summary>
    /// Re-records only evidence that is stale, incomplete, oldrule or in any other state outside
    /// the three excluded here, keeping the prior state in kind.prev.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        (string Component, string Value)? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        CookieCutterEvidence evidence = RecordState(values, facts, kind, raw, official);
        // Record, unverified and na evidence are left untouched.
        if (evidence.State == "record" || evidence.State == "unverified" || evidence.State == "na")
        {
            return null;
        }

        Dictionary<string, TemplateParameterValue>? patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch == null)
        {
            return null;
        }

        // The prior state, old link text and explanation are joined with "|" and capped at 8000
        // characters.
        string prev = evidence.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(evidence);
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return patch;
    }

    /// <summary>
    /// Only the status changes to none, so RecordState then treats the record as unverified while
    /// its other keys remain.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) =>
        new(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("none"),
        };

    /// <summary>
    /// Clears the log and lost-result keys, and for every evidence kind sets status none and
    /// empties each hidden suffix key.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        Dictionary<string, TemplateParameterValue> patch = new(StringComparer.Ordinal)
        {
            ["id.log"] = new TemplateTextValue(""),
            ["res.lost"] = new TemplateTextValue(""),
        };
        foreach (string k in CookieCutterTemplateDefinition.EvidenceKinds)
        {
            patch[k + ".st"] = new TemplateEnumValue("none");
            foreach (string sub in CookieCutterTemplateDefinition.RecordHiddenSuffixes)
            {
                patch[k + "." + sub] = new TemplateTextValue("");
            }
        }

        return patch;
    }
}
