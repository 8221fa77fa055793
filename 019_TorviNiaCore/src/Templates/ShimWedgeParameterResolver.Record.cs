/*
 * Tracks whether the saved use ("ev") and print ("pr") records still match the template's current
 * conditions. RecordLink and LegacyUseRecordFixture write a record as a parameter patch holding a
 * status, format, serialized condition snapshot, hash and link text. RecordState reads these back,
 * compares the snapshot with RecordCurrent key by key, and classifies the record as unverified,
 * stale, incomplete or record. RecordWhy, RecordLabel and RecordConditionText turn that result
 * into display text through Phrase and RecordShow, and CheckRecords stores it on the model and
 * raises collector notices. RecordRelink, RecordUnlink and RecordsForCopy return patches that
 * replace, switch off or blank a record.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class ShimWedgeParameterResolver
{
    public static ShimWedgeEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel model, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // The link text is read before the status check, so even an unverified result carries it.
        var link = T(values, kind + ".lk");
        if (E(values, kind + ".st") != "rec")
        {
            return new ShimWedgeEvidence(kind, "unverified", Array.Empty<ShimWedgeEvidenceChange>(), Array.Empty<(string, string, string)>(), "", link);
        }

        var cur = RecordCurrent(values, model, kind, raw, geometry);
        var snapshot = RecordSnapshot(values, kind);
        var stored = T(values, kind + ".fmt");
        // Any format other than "1", including an empty or absent value, counts as legacy.
        var legacy = stored != "1";
        var why = "";
        var changes = new List<ShimWedgeEvidenceChange>();
        var missing = new List<(string Field, string Name, string Group)>();
        // Print records check conditions flagged Print and use records those flagged Use, so one
        // condition list serves both kinds.
        var conds = ShimWedgeTemplateDefinition.RecordConditions.Where(c => kind == "pr" ? c.Print : c.Use).ToArray();
        if (snapshot is null)
        {
            // With no readable snapshot there is nothing to compare, so every condition that
            // currently applies is reported as missing.
            why = Phrase("ev.unreadable");
            foreach (var cond in conds)
            {
                // First throws if RecordCurrent has no entry for a condition key, so every listed
                // condition must appear in the current list.
                if (cur.First(x => x.Key == cond.Key).Cur != EvidenceNotApplied)
                {
                    missing.Add((cond.Key, cond.Name, cond.Group));
                }
            }
        }
        else
        {
            // The hash is checked only for format "1" records, so a legacy snapshot is compared
            // field by field without a signature.
            if (!legacy && RecordHash(snapshot, kind) != T(values, kind + ".sig"))
            {
                why = Phrase("ev.hashMismatch");
            }

            // Duplicate keys in the snapshot keep their first value.
            var stored2 = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Cur, StringComparer.Ordinal);
            foreach (var cond in conds)
            {
                var now = cur.First(x => x.Key == cond.Key).Cur;
                if (!stored2.TryGetValue(cond.Key, out var old))
                {
                    // A condition absent from the snapshot matters only if it currently applies; a
                    // key added later that stays not-applied is ignored.
                    if (now != EvidenceNotApplied)
                    {
                        missing.Add((cond.Key, cond.Name, cond.Group));
                    }
                }
                else if (old != now)
                {
                    changes.Add(new ShimWedgeEvidenceChange(cond.Key, cond.Name, cond.Group, old, now));
                }
            }
        }

        // Changes take precedence, so a record with both changes and missing fields is stale,
        // still carrying the missing list and the reason.
        if (changes.Count > 0)
        {
            return new ShimWedgeEvidence(kind, "stale", changes, missing, why, link);
        }

        if (why.Length > 0 || missing.Count > 0 || legacy)
        {
            // The legacy phrase is used only when there is neither a reason nor a missing field;
            // missing fields alone leave the reason empty, because RecordWhy already lists them.
            return new ShimWedgeEvidence(kind, "incomplete", changes, missing, (why.Length > 0 || missing.Count > 0) ? why : Phrase("ev.legacy"), link);
        }

        return new ShimWedgeEvidence(kind, "record", Array.Empty<ShimWedgeEvidenceChange>(), Array.Empty<(string, string, string)>(), "", link);
    }

    // 欠けた印はその語、値の無い印はその語、それ以外は値の語。raw は保存の形のまま（訳さない）。
    public static string RecordShow(string key, string token)
    {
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
            return key == "geo" ? Phrase("ev.noGeo") : key == "f.A" ? Phrase("ev.unspecified") : Phrase("ev.unk");
        }

        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }

        // Geometry digests reach this point only after the sentinel checks, so an unknown geometry
        // still shows its phrase rather than a cut digest.
        if (key == "geo")
        {
            return token.Length > 8 ? token[..8] : token;
        }

        if (token == "true")
        {
            return Phrase("ev.yes");
        }

        if (token == "false")
        {
            return Phrase("ev.no");
        }

        // Numeric keys are parsed with the invariant culture and rounded by R to 4 places; a token
        // that fails to parse falls through to the key switch.
        if (ShimWedgeTemplateDefinition.NumberKeys.Contains(key) && double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            return R(number, 4);
        }

        return key switch
        {
            "style" => token + " " + ShimWedgeTemplateDefinition.StyleName(token),
            "x.base" => Phrase("base." + token),
            "f.src" => Phrase("src." + token),
            "f.shape" => Phrase("shape." + token),
            "gd.type" => Phrase("ground." + token),
            "e.side" => Phrase("side." + token),
            "o.pose" => Phrase("pose." + token),
            "ev.mat" or "pr.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token
        };
    }

    public static string RecordWhy(ShimWedgeEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // GroupBy keeps the order in which groups first appear, so each group's changes stay
        // together in record order.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            parts.Add(Phrase("ev.group", group.Key, string.Join("、", group.Select(c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        }

        if (evidence.Missing.Count > 0)
        {
            parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Item2))));
        }

        if (evidence.Broken.Length > 0)
        {
            parts.Add(evidence.Broken);
        }

        return string.Join("；", parts);
    }

    public static string RecordLabel(ShimWedgeEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // For example, a "pr" record in state "stale" looks up the phrase "pr.state.stale".
        var state = Phrase((evidence.Kind == "pr" ? "pr.state." : "ev.state.") + evidence.State);
        var why = RecordWhy(evidence);
        return full && why.Length > 0 ? Phrase("ev.labelWhy", state, why) : state;
    }

    /// <summary>
    /// The return is never null. The signature is built from the same condition list that is
    /// serialized, so it matches only while the stored snapshot reads back unchanged.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue>? LinkPatch(string kind, IReadOnlyList<(string Key, string Value)> cond, string lk) => new(StringComparer.Ordinal)
    {
        [kind + ".st"] = new TemplateEnumValue("rec"),
        [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
        [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
        [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
        [kind + ".lk"] = new TemplateTextValue(lk.Length > 400 ? lk[..400] : lk)
    };

    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, string? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var m = EvaluateCached(values);
        // A record is refused for an invalid model, one without geometry, or any raw input; raw
        // itself is not passed on to RecordCurrent.
        if (!m.IsValid || !m.HasGeometry || raw is { Count: > 0 })
        {
            return null;
        }

        var cond = RecordCurrent(values, m, kind, geometry: geometry);
        var digest = cond[0].Cur;
        // For example, a first value of 18 characters is cut to its first 16, giving
        // "fmt=1;geo=<16 chars>;n=30" for 30 conditions and an empty info.
        var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";geo=" + (digest.Length > 16 ? digest[..16] : digest) + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    public static Dictionary<string, TemplateParameterValue> LegacyUseRecordFixture(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var m = EvaluateCached(values);
        // The keys in LegacyMissingKeys are left out of the snapshot, so a later check reports
        // them as missing wherever they apply.
        var cond = RecordCurrent(values, m, "ev").Where(c => !ShimWedgeTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        var p = LinkPatch("ev", cond, "fmt=0;n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + ";fixture=legacy")!;
        // The format is overwritten to "0" after LinkPatch, which makes RecordState treat the
        // fixture as legacy and skip its hash.
        p["ev.fmt"] = new TemplateTextValue("0");
        return p;
    }

    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, string? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var model = EvaluateCached(values);
        var ev = RecordState(values, model, kind, raw, geometry);
        // An intact record needs no relink, and an unlinked one has nothing to replace.
        if (ev.State is "record" or "unverified")
        {
            return null;
        }

        var patch = RecordLink(values, kind, info, raw, geometry);
        if (patch is null)
        {
            return null;
        }

        // The previous state, link and reasons are joined with "|" and cut to 4000 characters
        // before being stored alongside the new link.
        var pr = ev.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(ev);
        patch[kind + ".prev"] = new TemplateTextValue(pr.Length > 4000 ? pr[..4000] : pr);
        return patch;
    }

    /// <summary>
    /// Only the status changes; the other stored fields stay, but RecordState ignores them unless
    /// the status is "rec".
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) => new(StringComparer.Ordinal)
    {
        [kind + ".st"] = new TemplateEnumValue("none")
    };

    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["pr.st"] = new TemplateEnumValue("none"),
            ["ev.st"] = new TemplateEnumValue("none"),
            ["id.log"] = new TemplateTextValue("")
        };
        // Both kinds get every hidden suffix blanked, so a copy carries neither snapshot nor
        // signature from its source.
        foreach (var kind in new[] { "pr", "ev" })
        {
            foreach (var s in ShimWedgeTemplateDefinition.RecordHiddenSuffixes)
            {
                p[kind + "." + s] = new TemplateTextValue("");
            }
        }

        return p;
    }

    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null)
        {
            return Phrase("ev.noSnapshot");
        }

        var now = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Cur, StringComparer.Ordinal);
        var n = 0;
        var parts = new List<(string Group, List<string> Rows)>();
        foreach (var cond in ShimWedgeTemplateDefinition.RecordConditions.Where(c => kind == "pr" ? c.Print : c.Use))
        {
            if (!now.TryGetValue(cond.Key, out var v))
            {
                continue;
            }

            n++;
            // Conditions that do not apply, "ev." keys and "f.use" still count toward n but are
            // not listed.
            if (v == EvidenceNotApplied || cond.Key.StartsWith("ev.", StringComparison.Ordinal) || cond.Key == "f.use")
            {
                continue;
            }

            // FirstOrDefault on a tuple gives a null Rows when the group is new. Because Rows is a
            // reference, rows added through the copied tuple land in the list stored in parts.
            var slot = parts.FirstOrDefault(x => x.Group == cond.Group);
            if (slot.Rows is null)
            {
                slot = (cond.Group, new List<string>());
                parts.Add(slot);
            }

            slot.Rows.Add(cond.Name + " " + RecordShow(cond.Key, v));
        }

        return Phrase(kind == "ev" ? "ev.condText.ev" : "ev.condText", n, string.Join("；", parts.Select(x => Phrase("ev.group", x.Group, string.Join("、", x.Rows)))));
    }

    private static void CheckRecords(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, Collector w)
    {
        // Both states are stored on the model before any notice is raised. Use records raise
        // warnings, while print records only raise info.
        m.UseRecord = RecordState(values, m, "ev");
        m.PrintRecord = RecordState(values, m, "pr");
        if (m.UseRecord.State == "stale")
        {
            w.Warn("N-SHW-EV-STALE", Phrase("N-SHW-EV-STALE", RecordWhy(m.UseRecord)), "ev.st", "groove", "ev");
        }

        if (m.UseRecord.State == "incomplete")
        {
            w.Warn("N-SHW-EV-INCOMPLETE", Phrase("N-SHW-EV-INCOMPLETE", RecordWhy(m.UseRecord)), "ev.st", "groove", "ev");
        }

        if (m.PrintRecord.State == "stale")
        {
            w.Info("N-SHW-PR-STALE", Phrase("N-SHW-PR-STALE", RecordWhy(m.PrintRecord)), "pr.st", "groove", "pr");
        }

        if (m.PrintRecord.State == "incomplete")
        {
            w.Info("N-SHW-PR-INCOMPLETE", Phrase("N-SHW-PR-INCOMPLETE", RecordWhy(m.PrintRecord)), "pr.st", "groove", "pr");
        }
    }

    /// <summary>
    /// Rounds up to steps of 1/s; Eps stops a product lying just above a whole number, such as
    /// 12.0000000001, from climbing one extra step.
    /// </summary>
    private static double Up(double v, double s = 10) => Math.Ceiling(v * s - Eps) / s;
    /// <summary>
    /// Rounds down to steps of 1/s; for example, Dn(1.29) floors 12.9 plus Eps to 12 and returns
    /// 1.2.
    /// </summary>
    private static double Dn(double v, double s = 10) => Math.Floor(v * s + Eps) / s;
    private static TemplateNumberValue Num(double v) => new(v);
}
