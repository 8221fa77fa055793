/*
 * Turns a pattern coaster model into per-area status entries for geometry, internal structure, cup
 * fit, support, tool path, manufacturing and verification. Build first refreshes the model's
 * evidence records from the facts that Facts derives, then clears and refills the four status
 * dictionaries (Value, Word, Why, Lim) from the model's issues and computed results. When the
 * model is not drawable, that outcome carries through to every later area. Word, Text, Line and
 * CheckSummary only read those dictionaries, so they reflect the model as of the last Build. Tag
 * formats the label for a single issue.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public static partial class PatternCoasterStatusBuilder
{
    /// <summary>
    /// The whole proto must match, so "svg" followed only by letters counts as a geometry code, but
    /// a proto like "svg.skip" does not, because '.' is not a letter; those dotted svg protos are
    /// counted separately as warnings in the geometry branch.
    /// </summary>
    [GeneratedRegex("^(range|outerR|innerEmpty|grooveNoRim|grooveNoH|noBand|svg[A-Za-z]*|empty|meshOpen|meshInvalid|tplUnknown|geoRule|solidMismatch)$")]
    private static partial Regex GeometryCodes();
    /// <summary>
    /// Error protos in this list mark the internal structure as bad, and the first three of them
    /// become its reason.
    /// </summary>
    [GeneratedRegex("^(island|patOut|hostCross|engraveThrough|floorThin|rimThin|rimCut)$")]
    private static partial Regex StructureCodes();
    public static bool IsGeometryCode(string proto) => GeometryCodes().IsMatch(proto);
    public static bool IsStructureCode(string proto) => StructureCodes().IsMatch(proto);
    /// <summary>
    /// The signature is passed only for a drawable model, and validity requires both IsValid and
    /// Drawable; the SVG unit and adopt token come from the model values together with the optional
    /// SVG source.
    /// </summary>
    public static PatternCoasterRecordFacts Facts(PatternCoasterModel model, string? svgSource)
    {
        ArgumentNullException.ThrowIfNull(model);
        return new(
            model.Drawable ? model.Signature : null,
            model.IsValid && model.Drawable,
            PatternCoasterShapes.SvgUnitKnown(model.Values, svgSource),
            PatternCoasterShapes.AdoptToken(model.Values, svgSource));
    }
    public static void Build(PatternCoasterModel model, string? svgSource = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        PatternCoasterRecordFacts facts = Facts(model, svgSource);
        // The evidence is recomputed before the status is built because the verification step
        // reads model.Evidence and indexes "pr", "as" and "ev" directly, so it relies on this loop
        // having filled them.
        foreach (string kind in PatternCoasterTemplateDefinition.EvidenceKinds)
            model.Evidence[kind] = PatternCoasterParameterResolver.RecordState(model.Values, facts, kind, model.Raw, null);

        PatternCoasterStatus s = model.Status;
        // Clearing first matters because Word and Lim entries are set only in some branches;
        // without this, a "partial" word from an earlier Build would stay after the issue was
        // gone.
        s.Value.Clear();
        s.Word.Clear();
        s.Why.Clear();
        s.Lim.Clear();

        // Only error-level issues can make an area bad. HasE checks whether any error proto
        // matches the test, and ErrS joins the heads of at most n matching errors with a
        // full-width semicolon.
        List<PatternCoasterIssue> errs = model.Issues.Where(i => i.Level == "error").ToList();
        bool HasE(Func<string, bool> re) => errs.Any(i => re(i.Proto));
        string ErrS(Func<string, bool> re, int n) => string.Join("；", errs.Where(i => re(i.Proto)).Select(i => i.Head).Take(n));

        // When the model is not drawable but has no geometry-coded errors, ErrS returns an empty
        // string, so the generic bad-geometry phrase is used instead.
        if (!model.Drawable || HasE(IsGeometryCode))
        {
            s.Value["geom"] = "bad";
            string b = ErrS(IsGeometryCode, 3);
            s.Why["geom"] = b.Length > 0 ? b : PatternCoasterParameterResolver.Phrase("st.geom.bad");
        }
        else
        {
            // Warnings with a "svg." proto stand for skipped SVG content. Any such warning lowers
            // geometry to partial; for example, two of them give "partial" plus a segment
            // reporting 2 skipped.
            int warn = model.Issues.Count(i => i.Proto.StartsWith("svg.", StringComparison.Ordinal) && i.Level == "warn");
            s.Value["geom"] = warn > 0 ? "partial" : "ok";
            if (warn > 0)
                s.Word["geom"] = PatternCoasterParameterResolver.Phrase("st.geom.partial");
            PatternCoasterBody body = model.Body;
            List<string> seg = new()
            {
                PatternCoasterParameterResolver.Phrase("st.geom.ok",
                    PatternCoasterParameterResolver.Phrase("shape." + body.Shape),
                    PatternCoasterParameterResolver.Phrase("sec." + body.Section))
            };
            PatternCoasterSvgInfo? sv = model.Svg;
            // The SVG segment appears only when items were placed; Fit chooses between the fitted
            // phrase and the file-size phrase.
            if (sv != null && sv.Items > 0)
                seg.Add(PatternCoasterParameterResolver.Phrase(sv.Fit ? "st.geom.svg" : "st.geom.svgFile", sv.Items));
            if (warn > 0)
                seg.Add(PatternCoasterParameterResolver.Phrase("st.geom.svgSkip", warn));
            s.Why["geom"] = string.Join("；", seg);
        }

        if (!model.Drawable)
        {
            // With no drawable solid, nothing downstream can be evaluated, so every later area is
            // set to unknown with the same no-solid reason.
            foreach (string key in new[] { "struct", "fit", "sup", "path", "mfg" })
            {
                s.Value[key] = "unknown";
                s.Why[key] = PatternCoasterParameterResolver.Phrase("st.noSolid");
            }
        }
        else
        {
            PatternCoasterBody bd = model.Body;

            // INTERNAL STRUCTURE ------------------------------------------------
            if (HasE(IsStructureCode))
            {
                s.Value["struct"] = "bad";
                s.Why["struct"] = ErrS(IsStructureCode, 3);
            }
            else
            {
                // A decoThin warning is the only way structure drops to partial; any
                // structure-coded error has already taken the bad branch above.
                bool decoThin = model.Issues.Any(i => i.Level == "warn" && i.Proto == "decoThin");
                s.Value["struct"] = decoThin ? "partial" : "ok";
                if (decoThin) s.Word["struct"] = PatternCoasterParameterResolver.Phrase("st.struct.partial");
                List<string> seg = new()
                {
                    PatternCoasterParameterResolver.Phrase("st.struct", model.Components.Count),
                    PatternCoasterParameterResolver.Phrase("st.floor", PatternCoasterParameterResolver.G(model.Floor?.Min))
                };
                // The rim segment applies only to the groove section. A rim cut takes priority
                // over a low rim, and the plain rim width is used when neither is present.
                if (bd.Section == "groove")
                    seg.Add(model.RimCut != null
                        ? PatternCoasterParameterResolver.Phrase("st.rimCut", PatternCoasterParameterResolver.G(bd.Bw), PatternCoasterParameterResolver.G(model.RimCut.W))
                        : model.RimLow is double rimLow
                        ? PatternCoasterParameterResolver.Phrase("st.rimLow", PatternCoasterParameterResolver.G(bd.Bw), PatternCoasterParameterResolver.G(rimLow))
                        : PatternCoasterParameterResolver.Phrase("st.rim", PatternCoasterParameterResolver.G(bd.Bw)));
                // Only emboss and engrave add a height or depth segment, rounded to 3 places;
                // other modes skip it.
                if (model.Mode == "emboss")
                    seg.Add(PatternCoasterParameterResolver.Phrase("st.emboss", PatternCoasterParameterResolver.R(model.Hh, 3)));
                else if (model.Mode == "engrave")
                    seg.Add(PatternCoasterParameterResolver.Phrase("st.engrave", PatternCoasterParameterResolver.R(model.E, 3)));
                seg.Add(PatternCoasterParameterResolver.Phrase("st.deco"));
                s.Why["struct"] = string.Join("；", seg);
            }

            // CUP FIT -----------------------------------------------------------
            PatternCoasterCupResult? c = model.Cup;
            // A missing cup result means no solid to test, so the state is unknown; a cup check
            // that is switched off reports "off" for fit, support and path together.
            if (c == null || c.Off)
                foreach (string k in new[] { "fit", "sup", "path" })
                {
                    s.Value[k] = c == null ? "unknown" : "off";
                    s.Why[k] = c == null ? PatternCoasterParameterResolver.Phrase("st.noSolid") : PatternCoasterParameterResolver.Phrase("st.cupOff");
                }
            else if (c.Mat == null || c.Tgt == null || c.Sup == null)
                foreach (string k in new[] { "fit", "sup", "path" })
                {
                    // If any of material, target or support results is missing, all three areas
                    // are unknown, and the cup's own reason is preferred over the generic no-data
                    // phrase.
                    s.Value[k] = "unknown";
                    s.Why[k] = c.Why ?? PatternCoasterParameterResolver.Phrase("st.cupNoData");
                }
            else
            {
                PatternCoasterMaterial m = c.Mat;
                PatternCoasterTarget t = c.Tgt;
                PatternCoasterSupportResult sp = c.Sup;
                // Only pairs that are certain and of type "side" count here; they lower the fit to
                // partial even when there is no hard hit.
                List<PatternCoasterPair> sideHit = m.Pairs.Where(x => x.Cert && x.Ty == "side").ToList();
                // Checks run in priority order: a hit or an out-of-range target gives bad, then an
                // unknown material or target or a short HR gives unknown, then side hits or a zero
                // target give partial. For example, Cls "ok" with St "zero" gives partial.
                s.Value["fit"] = m.Cls == "hit" || t.St == "out" ? "bad" :
                    m.Cls == "unk" || t.St == "unk" || c.HrShort ? "unknown" :
                    sideHit.Count > 0 || t.St == "zero" ? "partial" : "ok";
                // The word follows the same priority, and a hit together with an out target gets a
                // combined phrase. A null word leaves Word unset, so the default state phrase is
                // shown.
                string? fitWord = m.Cls == "hit" ? PatternCoasterParameterResolver.Phrase(t.St == "out" ? "st.fit.hitMiss" : "st.fit.hit") :
                    t.St == "out" ? PatternCoasterParameterResolver.Phrase("st.fit.miss") :
                    m.Cls == "unk" ? PatternCoasterParameterResolver.Phrase("st.fit.matUnk") :
                    t.St == "unk" ? PatternCoasterParameterResolver.Phrase("st.fit.tgtUnk") :
                    c.HrShort ? PatternCoasterParameterResolver.Phrase("st.fit.hr") :
                    sideHit.Count > 0 || t.St == "zero" ? PatternCoasterParameterResolver.Phrase("st.fit.zero") : null;
                if (fitWord != null) s.Word["fit"] = fitWord;
                // When the lower and upper bounds are equal, the single target value V0 is shown
                // instead of an interval.
                string want = t.R.MinLB == t.R.MaxUB ? PatternCoasterParameterResolver.G(t.V0) :
                    PatternCoasterParameterResolver.GI(t.R.MinLB, t.R.MaxUB);
                string reason = m.Cls is "hit" or "unk" ? m.Why :
                    sideHit.Count > 0 ? PatternCoasterParameterResolver.Phrase("st.fit.noHitSide", string.Join("；", sideHit.Select(x => PatternCoasterCup.PairName(model, x)))) :
                    PatternCoasterParameterResolver.Phrase("st.fit.noHit");
                s.Why["fit"] = PatternCoasterParameterResolver.Phrase("st.fit.why", reason, t.Region, want, PatternCoasterParameterResolver.Phrase("st.tgt." + t.St));

                // A material hit makes support unknown because the cup does not sit as modelled.
                // An "ok" support is lowered to partial when the material is unknown or the target
                // is not "in"; for example, St "ok" with target "zero" gives partial.
                s.Value["sup"] = m.Cls == "hit" ? "unknown" :
                    sp.St == "ok" ? (m.Cls == "unk" || t.St != "in" ? "partial" : "ok") :
                    sp.St is "none" or "out" ? "bad" :
                    sp.St == "crit" ? "partial" : "unknown";
                // The default branch reads s.Value["sup"], which was just set above, so these two
                // statements must stay in this order.
                s.Word["sup"] = m.Cls == "hit" ? PatternCoasterParameterResolver.Phrase("st.sup.hit") :
                    sp.St switch {
                        "none" => PatternCoasterParameterResolver.Phrase("st.sup.none"),
                        "out" => PatternCoasterParameterResolver.Phrase("st.sup.out"),
                        "crit" => PatternCoasterParameterResolver.Phrase("st.sup.crit"),
                        "qunk" => PatternCoasterParameterResolver.Phrase(sp.Exist is { Cls: "mixed" } ? "st.sup.qunkMixed" : "st.sup.qunk"),
                        "unk" => PatternCoasterParameterResolver.Phrase(sp.EnvOnly ? "st.sup.envOnly" : "st.sup.unk"),
                        _ => PatternCoasterParameterResolver.Phrase(s.Value["sup"] == "partial" ? "st.sup.okPartial" : "st.sup.ok") };
                s.Why["sup"] = SupWhy(c, sp);
                s.Lim["sup"] = PatternCoasterParameterResolver.Phrase("st.sup.lim");

                (string Cls, string Why, bool Raw) pv = PatternCoasterProcess.View(model);
                // Any process class not listed here, such as "touch" or "mtouch", maps to partial,
                // and those two also get their own words.
                s.Value["path"] = pv.Cls switch { "off" => "off", "hit" => "bad", "ok" => "ok", "unk" => "unknown", "miss" => "bad", _ => "partial" };
                if (pv.Cls == "miss") s.Word["path"] = PatternCoasterParameterResolver.Phrase("st.path.miss");
                else if (pv.Cls == "touch") s.Word["path"] = PatternCoasterParameterResolver.Phrase("st.path.touch");
                else if (pv.Cls == "mtouch") s.Word["path"] = PatternCoasterParameterResolver.Phrase("st.path.mtouch");
                s.Why["path"] = pv.Why;
                s.Lim["path"] = PatternCoasterParameterResolver.Phrase("st.path.lim");
            }

            // MANUFACTURING -----------------------------------------------------
            PatternCoasterDevice device = model.Device;
            IReadOnlyList<double> size = model.OutputSize;
            // Manufacturing compares the output size against the device. The rotation falls back
            // to 0 when "out.rot" is not known, and the size is shown as its dimensions joined by
            // "×".
            bool fits = device.Fits(size);
            s.Value["mfg"] = fits ? "ok" : "out";
            string pose = PatternCoasterParameterResolver.E(model.Values, "out.pose");
            double rot = PatternCoasterParameterResolver.Known(model.Values, "out.rot") ? PatternCoasterParameterResolver.N(model.Values, "out.rot") : 0.0;
            s.Why["mfg"] = PatternCoasterParameterResolver.Phrase(fits ? "st.mfgOk" : "st.mfgOut", device.Name, PatternCoasterParameterResolver.Phrase("pose." + pose), PatternCoasterParameterResolver.R(rot, 1), string.Join("×", size.Select(x => PatternCoasterParameterResolver.R(x, 3))));
        }

        // VERIFICATION ------------------------------------------------------
        string[] kinds = { "pr", "as", "ev" };
        // Kinds with a record count as recorded, and stale or incomplete ones count as partial
        // evidence. Any record at all makes the value "record", even if other kinds are stale.
        List<string> recK = kinds.Where(k => model.Evidence.TryGetValue(k, out PatternCoasterEvidence? e) && e.State == "record").ToList();
        List<string> koK = kinds.Where(k => model.Evidence.TryGetValue(k, out PatternCoasterEvidence? e) && e.State is "stale" or "incomplete").ToList();
        s.Value["real"] = recK.Count > 0 ? "record" : koK.Count > 0 ? "partial" : "unverified";
        string Nm(string cc) => PatternCoasterParameterResolver.Phrase("realn." + cc);
        if (recK.Count > 0)
        {
            string segReal = PatternCoasterParameterResolver.Phrase("st.real.rec", string.Join("、", recK.Select(Nm)));
            // Fewer than all three recorded lists the missing kinds as pending; for example, only
            // "pr" recorded lists "as" and "ev".
            if (recK.Count < 3) segReal += PatternCoasterParameterResolver.Phrase("st.real.pending", string.Join("、", kinds.Where(k => !recK.Contains(k)).Select(Nm)));
            if (koK.Count > 0) segReal += PatternCoasterParameterResolver.Phrase("st.real.staleAlso", string.Join("、", koK.Select(Nm)));
            s.Word["real"] = segReal;
        }
        else if (koK.Count > 0)
            s.Word["real"] = PatternCoasterParameterResolver.Phrase("st.real.stale", string.Join("、", koK.Select(Nm)));
        string real = string.Join("；", kinds.Select(k => PatternCoasterParameterResolver.Phrase("st.realItem", PatternCoasterParameterResolver.Phrase("recname." + k), PatternCoasterParameterResolver.RecordLabel(model.Evidence[k], false))));
        // The "ck" evidence is optional and is appended only when it exists.
        if (model.Evidence.TryGetValue("ck", out PatternCoasterEvidence? ck))
            real += PatternCoasterParameterResolver.Phrase("st.realCk", PatternCoasterParameterResolver.RecordLabel(ck, false));
        s.Why["real"] = real + PatternCoasterParameterResolver.Phrase("st.realTail");
    }

    /// <summary>
    /// Builds the support reason from the contact list, the load and the margin, then appends the
    /// support result's own reason when it is non-empty.
    /// </summary>
    private static string SupWhy(PatternCoasterCupResult c, PatternCoasterSupportResult sp)
    {
        string k;
        if (sp.K.Count > 0)
        {
            string names = string.Join("；", sp.K.Select(x => x.Name));
            string load;
            // When a load is known, a demo source gets its own phrase. If a margin exists, it is
            // shown as a range, or as "≤ upper" when the lower bound is negative infinity, and
            // falls back to the single margin M when there is no range.
            if (c.R.Q is { } qv)
            {
                string q = PatternCoasterParameterResolver.Phrase(c.R.QSrc == "demo" ? "st.sup.qDemo" : "st.sup.q", PatternCoasterParameterResolver.R(qv.Item1, 3), PatternCoasterParameterResolver.R(qv.Item2, 3));
                load = sp.M.HasValue
                    ? PatternCoasterParameterResolver.Phrase("st.sup.qMargin", q, sp.Range is { } range
                        ? double.IsNegativeInfinity(range.R.MinLB)
                            ? PatternCoasterParameterResolver.Phrase("st.sup.le", PatternCoasterParameterResolver.G(range.R.MaxUB))
                            : PatternCoasterParameterResolver.GI(range.R.MinLB, range.R.MaxUB)
                        : PatternCoasterParameterResolver.G(sp.M))
                    : q;
            }
            else
                load = PatternCoasterParameterResolver.Phrase("st.sup.loadUnknown");
            k = PatternCoasterParameterResolver.Phrase("st.sup.k", sp.K.Count, PatternCoasterParameterResolver.R(sp.Area, 4), names, load);
        }
        else
            k = PatternCoasterParameterResolver.Phrase("st.sup.noK");
        return sp.Why is { Length: > 0 } w ? k + "；" + w : k;
    }

    /// <summary>
    /// An explicit word set by Build wins; otherwise the phrase comes from the state value, and a
    /// missing key reads as unknown.
    /// </summary>
    public static string Word(PatternCoasterStatus status, string key)
    {
        ArgumentNullException.ThrowIfNull(status);
        return status.Word.TryGetValue(key, out string? w)
            ? w
            : PatternCoasterParameterResolver.Phrase("state." + status.Value.GetValueOrDefault(key, "unknown"));
    }

    public static string Text(PatternCoasterStatus status, string key)
    {
        ArgumentNullException.ThrowIfNull(status);
        string w = Word(status, key);
        string v = status.Value.GetValueOrDefault(key, "unknown");
        // The limitation note is added only when the state says something real, so it is left off
        // for "off" and "unknown".
        return status.Lim.TryGetValue(key, out string? lim) && v is not ("off" or "unknown")
            ? PatternCoasterParameterResolver.Phrase("st.withLim", w, lim)
            : w;
    }

    public static string Line(PatternCoasterStatus status, IReadOnlyList<string>? keys = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Keys absent from the status are dropped rather than shown as unknown; LineKeys is the
        // default order.
        return string.Join(" · ", (keys ?? PatternCoasterStatus.LineKeys)
            .Where(status.Has)
            .Select(k => PatternCoasterParameterResolver.Phrase("lay." + k) + " " + Word(status, k)));
    }

    public static string CheckSummary(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Without geometry, a single no-geometry phrase replaces the whole six-area line.
        if (!model.Drawable)
            return PatternCoasterParameterResolver.Phrase("st.noGeometry");
        return Line(model.Status, new[] { "geom", "struct", "fit", "sup", "path", "mfg" });
    }

    public static string Tag(PatternCoasterIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // The phrase table is checked directly so that protos without their own tag fall back to
        // the default tag; when the issue has a subject, it is placed before the tag word.
        string word = PatternCoasterParameterResolver.Phrases.TryGetValue("tag." + issue.Proto, out string? p)
            ? p
            : PatternCoasterParameterResolver.Phrase("tag.default");
        return issue.Subject is { Length: > 0 } subject
            ? PatternCoasterParameterResolver.Phrase("tag.item", subject, word)
            : word;
    }
}
