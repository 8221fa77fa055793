/*
 * Builds up to Maximum suggested parameter changes for one issue in an evaluated plant-label
 * model. For that issue's code, For first collects candidate edits: some use closed-form formulas
 * over the current values, some are fixed replacement values, and some come from stepwise searches
 * that re-evaluate the model. Each candidate is then applied to the original values and
 * re-evaluated. It is kept only if the targeted issue is gone and no new issue code appears. Kept
 * fixes are ordered so that those leaving no issues come first, with ties keeping candidate order.
 */
using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.PlantLabel;
public static class PlantLabelFixes
{
    public const int Maximum = 4;
    /// <summary>
    /// Rounds up to a 1/s grid, with a small tolerance so float noise does not push a value to the
    /// next step. For example, Up(2.31) gives ceil(23.1 - 1e-9) = 24, so 2.4; Up(2.3) stays at 2.3.
    /// </summary>
    static double Up(double v, double s = 10) => Math.Ceiling(v * s - 1e-9) / s;
    /// <summary>
    /// Rounds down to a 1/s grid, with the same tolerance. Dn(2.35) gives floor(23.5 + 1e-9) = 23,
    /// so 2.3, while a 2.3 stored as 22.999999… after scaling still floors to 23.
    /// </summary>
    static double Dn(double v, double s = 10) => Math.Floor(v * s + 1e-9) / s;
    static string F(double v) => PlantLabelParameterResolver.R(v, 4);
    public static IReadOnlyList<PlantLabelFix> For(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantLabelModel model,
        int index,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, PlantLabelTextInput> textFor,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(textFor);
        // An index outside Issues yields an empty list rather than an exception.
        if (index < 0 || index >= model.Issues.Count) return [];
        var issue = model.Issues[index];
        // Each candidate has a message code, message arguments and the parameter overrides it
        // would apply; list order later breaks ranking ties.
        var list = new List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Set)>();
        void Add(string code, string[] args, params (string, TemplateParameterValue)[] set)
            => list.Add((code, args, set.ToDictionary(p => p.Item1, p => p.Item2, StringComparer.Ordinal)));
        double N(string k) => PlantLabelParameterResolver.N(values, k);
        TemplateNumberValue V(double v) => new(v);
        PlantLabelModel Eval(IReadOnlyDictionary<string, TemplateParameterValue> v)
            => PlantLabelEvaluator.EvaluateCached(v, textFor(v), token);

        // first value, stepping from the current one within `key`'s range, that resolves `issue.Code`
        double? Find(string key, int dir, int limit, double step = 1)
        {
            // Steps from the current value by dir*step, rounding to 6 decimals so repeated
            // fractional steps do not drift. It stops with null on leaving the field range or
            // after limit tries. Only `key` is overridden, and only issue.Code is checked, not
            // ParameterId. For example, h.W = 40 with limit 60 tries 41 through 100.
            var (min, max) = PlantLabelTemplateDefinition.FieldRange(key);
            double start2 = N(key);
            for (var i = 0; i < limit; i++)
            {
                token.ThrowIfCancellationRequested();
                start2 = Math.Round(start2 + dir * step, 6);
                if (start2 < min - 1e-9 || start2 > max + 1e-9) return null;
                var set = new Dictionary<string, TemplateParameterValue> { [key] = V(start2) };
                if (!Eval(PlantLabelParameterResolver.Apply(values, set))
                    .Issues.Any(x => x.Code == issue.Code)) return start2;
            }
            return null;
        }
        var isInsert = model.IsInsert;
        switch (issue.Code)
        {
            case "C-PLT-ROOT-EDGE":
            {
                // root fillet first; else a narrower stem; else a wider head
                double f = Dn(model.EdgeHalf - N("s.w") / 2);
                if (f >= 0) Add("Fix.C-PLT-ROOT-EDGE", [F(f), F(N("s.w") + 2 * f)], ("s.rf", V(f)));
                // Candidate 2 is a whole-number stem width of twice (EdgeHalf - s.rf). It must not
                // fall below the s.w minimum or below s.bt; for example, EdgeHalf 5 and s.rf 1
                // give 8.
                double s = Dn((model.EdgeHalf - N("s.rf")) * 2, 1);
                if (s >= PlantLabelTemplateDefinition.FieldRange("s.w").Item1 && s >= N("s.bt"))
                    Add("Fix.C-PLT-ROOT-EDGE.2", [F(s)], ("s.w", V(s)));
                // The head-width search is skipped for inserts.
                if (!isInsert && Find("h.W", 1, 60) is { } hw) Add("Fix.C-PLT-ROOT-EDGE.3", [F(hw)], ("h.W", V(hw)));
                break;
            }
            case "C-PLT-TIP-WIDE":
                Add("Fix.C-PLT-TIP-WIDE", [F(N("s.w"))], ("s.bt", V(N("s.w"))));
                break;
            case "C-PLT-TAPER-LONG":
            {
                // Whole-number taper length that leaves at least 1 beyond half the tip width; for
                // example, s.L 30 and s.bt 6 give 26.
                double f = Math.Floor(N("s.L") - N("s.bt") / 2 - 1);
                if (f >= 0) Add("Fix.C-PLT-TAPER-LONG", [F(f)], ("s.tp", V(f)));
                break;
            }
            case "C-PLT-TIP-STEP":
                Add("Fix.C-PLT-TIP-STEP", [F(N("s.w"))], ("s.bt", V(N("s.w"))));
                // Taper is a third of the stem length, capped at 12; s.L 30 gives 10, and s.L 45
                // gives 12.
                double ts = Math.Min(12, Math.Floor(N("s.L") / 3));
                Add("Fix.C-PLT-TIP-STEP.2", [F(ts)], ("s.tp", V(ts)));
                break;
            case "C-PLT-HEAD-RADIUS":
            {
                // Radius of half the smaller head side, rounded down to 0.1; W 40 and H 15 give
                // 7.5.
                double f = Dn(Math.Min(N("h.W"), N("h.H")) / 2);
                Add("Fix.C-PLT-HEAD-RADIUS", [F(f)], ("h.r", V(f)));
                break;
            }
            case "C-PLT-ARROW-TIP":
            {
                // Tip length that leaves 1 beyond both corner radii; W 40 and r 5 give 29. It is
                // only offered if it reaches the h.tip minimum.
                double ftip = Math.Floor(N("h.W") - 2 * N("h.r") - 1);
                if (ftip >= PlantLabelTemplateDefinition.FieldRange("h.tip").Item1) Add("Fix.C-PLT-ARROW-TIP", [F(ftip)], ("h.tip", V(ftip)));
                if (Find("h.W", 1, 60) is { } wf) Add("Fix.C-PLT-ARROW-TIP.2", [F(wf)], ("h.W", V(wf)));
                break;
            }
            case "C-PLT-TIP-ROUND":
            {
                // Descends from 0.1 below the current h.tr toward the field minimum, re-rounding
                // to one decimal each step. Only the first radius that clears the issue becomes a
                // candidate.
                double t = Dn(N("h.tr") - 0.1);
                for (; t >= PlantLabelTemplateDefinition.FieldRange("h.tr").Item1 - 1e-9; t = Math.Round(t - 0.1, 1))
                {
                    token.ThrowIfCancellationRequested();
                    if (!Eval(PlantLabelParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> { ["h.tr"] = V(t) })).Issues.Any(x => x.Code == "C-PLT-TIP-ROUND"))
                    { Add("Fix.C-PLT-TIP-ROUND", [F(t)], ("h.tr", V(t))); break; }
                }
                break;
            }
            case "C-PLT-FIT-NEG":
            {
                if (N("c.w") < 0) Add("Fix.C-PLT-FIT-NEG", [], ("c.w", V(0.4)));
                if (N("c.z") < 0) Add("Fix.C-PLT-FIT-NEG.2", [], ("c.z", V(0.3)));
                break;
            }
            case "C-PLT-WALL-NONE":
                Add("Fix.C-PLT-WALL-NONE", [F(2.4)], ("c.s", V(2.4)));
                break;
            case "C-PLT-BACK-NONE":
                Add("Fix.C-PLT-BACK-NONE", [F(1.6)], ("c.tb", V(1.6)));
                break;
            case "C-PLT-LIP-THIN-NONE":
                Add("Fix.C-PLT-LIP-THIN-NONE", [F(0.8)], ("c.tf", V(0.8)));
                break;
            case "C-PLT-STOP-NONE":
                Add("Fix.C-PLT-STOP-NONE", [F(2.4)], ("c.b", V(2.4)));
                break;
            case "C-PLT-WINDOW-NONE":
            {
                double f = Dn((N("i.W") + N("c.w")) / 2 - 2);
                if (f > N("c.w") / 2) Add("Fix.C-PLT-WINDOW-NONE", [F(f)], ("c.p", V(f)));
                break;
            }
            case "C-PLT-LIP-NONE":
            {
                double lipL = Up(N("c.w") / 2 + 1);
                Add("Fix.C-PLT-LIP-NONE", [F(lipL)], ("c.p", V(lipL)));
                break;
            }
            case "C-PLT-SOCKET-RADIUS":
                // Socket radius 0.5 below c.s, rounded down to 0.1 and clamped at zero.
                Add("Fix.C-PLT-SOCKET-RADIUS", [F(Math.Max(0, Dn(N("c.s") - 0.5)))], ("c.r", V(Math.Max(0, Dn(N("c.s") - 0.5)))));
                break;
            case "C-PLT-STEM-THICK":
            {
                // No candidate when the model has no chain thickness; the thickness is otherwise
                // copied into s.t at 4 decimals.
                var th = model.Chain?.Thickness; if (th == null) break;
                double d = Math.Round(th.Value, 4);
                Add("Fix.C-PLT-STEM-THICK", [F(d)], ("s.t", V(d)));
                break;
            }
            case "C-PLT-TAB-WIDE":
            {
                double f = Math.Floor(N("i.W") - 2);
                Add("Fix.C-PLT-TAB-WIDE", [F(f)], ("i.ew", V(f)));
                break;
            }
            case "C-PLT-TAB-HIDDEN":
            {
                // Two alternatives: raise i.eh to c.u + 2 (rounded up), or lower c.u to i.eh - 2
                // (rounded down) when that is not negative.
                double c = Up(N("c.u") + 2);
                Add("Fix.C-PLT-TAB-HIDDEN", [F(c)], ("i.eh", V(c)));
                double r = Dn(N("i.eh") - 2);
                if (N("i.eh") - 2 >= 0) Add("Fix.C-PLT-TAB-HIDDEN.2", [F(r)], ("c.u", V(r)));
                break;
            }
            case "C-PLT-TXT-EMPTY":
                // A tx.s issue turns off only tx.son; any other parameter turns off tx.on.
                if (issue.ParameterId == "tx.s") Add("Fix.C-PLT-TXT-EMPTY.2", [], ("tx.son", new TemplateBooleanValue(false)));
                else Add("Fix.C-PLT-TXT-EMPTY", [], ("tx.on", new TemplateBooleanValue(false)));
                break;
            case "C-PLT-TXT-NO-AREA":
                if (N("tx.mg") > 0) Add("Fix.C-PLT-TXT-NO-AREA", [], ("tx.mg", V(0)));
                break;
            case "C-PLT-TXT-OVERFLOW":
            {
                if (PlantLabelParameterResolver.E(values, "tx.mode") == "manual")
                    Add("Fix.C-PLT-TXT-OVERFLOW", [], ("tx.mode", new TemplateEnumValue("auto")));
                if (N("tx.mg") > 1) Add("Fix.C-PLT-TXT-OVERFLOW.2", [], ("tx.mg", V(1)));
                // Inserts grow i.W and i.H; other labels grow the head, each under its own message
                // code.
                string wk = isInsert ? "i.W" : "h.W", hk = isInsert ? "i.H" : "h.H";
                if (Find(wk, 1, 80) is { } wb) Add(isInsert ? "Fix.C-PLT-TXT-OVERFLOW.4" : "Fix.C-PLT-TXT-OVERFLOW.3", [F(wb)], (wk, V(wb)));
                if (Find(hk, 1, 60) is { } hb2) Add(isInsert ? "Fix.C-PLT-TXT-OVERFLOW.6" : "Fix.C-PLT-TXT-OVERFLOW.5", [F(hb2)], (hk, V(hb2)));
                break;
            }
            case "C-PLT-ENG-BOTTOM":
            case "C-PLT-ENG-THROUGH":
            {
                // Engraving depth that leaves 0.6 of the model thickness, offered only if it
                // reaches the tx.d minimum. Both engraving issue codes share these message codes.
                double f = Dn(model.Thickness - 0.6);
                if (f >= PlantLabelTemplateDefinition.FieldRange("tx.d").Item1) Add("Fix.C-PLT-ENG-BOTTOM", [F(f)], ("tx.d", V(f)));
                Add("Fix.C-PLT-ENG-BOTTOM.2", [F(N("tx.e"))], ("tx.rel", new TemplateEnumValue("raised")));
                break;
            }
            case "C-PLT-PATH-HIT":
            case "C-PLT-NOT-SEATED":
            case "C-PLT-TEXT-UNDER-LIP":
            {
                // PATH-HIT and NOT-SEATED get candidates only when reported against tx.mg;
                // otherwise the list stays empty.
                if (issue.ParameterId == "tx.mg" || issue.Code == "C-PLT-TEXT-UNDER-LIP")
                {
                    if (Find("tx.mg", 1, 10, 0.5) is { } m) Add("Fix.C-PLT-TEXT-UNDER-LIP", [F(m)], ("tx.mg", V(m)));
                    Add("Fix.C-PLT-TEXT-UNDER-LIP.2", [], ("tx.rel", new TemplateEnumValue("engraved")));
                }
                break;
            }
            case "C-PLT-POT-BOTTOM":
            {
                if (PlantLabelParameterResolver.Optional(values, "en.D") is not { } pD) break;
                // Whole-number en.d 2 below en.D; en.D 9.5 gives 7. It also sets en.d.set to true.
                double t = Dn(pD - 2, 1);
                if (t > 0) Add("Fix.C-PLT-POT-BOTTOM", [F(t)], ("en.d", V(t)), ("en.d.set", new TemplateBooleanValue(true)));
                break;
            }
            case "C-PLT-READ-SHORT":
            {
                if (PlantLabelParameterResolver.Optional(values, "en.rh") is not { } rh) break;
                if (PlantLabelParameterResolver.Optional(values, "en.d") is not { } d0) break;
                // Window bottom offsets the readable height only for inserts. For a non-insert
                // with s.L 100, en.rh 40 and en.d 70, tExit = 60 and tLen = 110, which is kept
                // only within the s.L maximum.
                double wb = model.IsInsert ? (model.Chain?.WindowBottom ?? 0) : 0;
                double tExit = Dn(wb + N("s.L") - rh);
                if (tExit > 0) Add("Fix.C-PLT-READ-SHORT", [F(tExit)], ("en.d", V(tExit)), ("en.d.set", new TemplateBooleanValue(true)));
                double tLen = Up(rh + d0 - wb, 1);
                if (tLen <= PlantLabelTemplateDefinition.FieldRange("s.L").Item2)
                    Add("Fix.C-PLT-READ-SHORT.2", [F(tLen)], ("s.L", V(tLen)));
                break;
            }
            case "C-PLT-SOIL-HIT":
            {
                var sp = model.SoilPath;
                if (sp != null && sp.Top > 1e-7 && PlantLabelParameterResolver.Optional(values, "en.d") is { } ddh)
                {
                    // Lifts en.d 1 above the soil path top to a whole number; en.d 80 and Top 12.5
                    // give 66.
                    double t = Dn(ddh - sp.Top - 1, 1);
                    if (t > 0) Add("Fix.C-PLT-SOIL-HIT", [F(t)], ("en.d", V(t)), ("en.d.set", new TemplateBooleanValue(true)));
                }
                break;
            }
        }
        // Sets of issue codes and warning note codes present before any fix, used to detect newly
        // introduced ones.
        var before = model.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var warnBefore = model.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var seenCandidates = new HashSet<string>(StringComparer.Ordinal);
        var evaluated = new List<(PlantLabelFix Add, int Old)>();
        for (int i = 0; i < list.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var c = list[i];
            // skip candidates with NaN/Inf values
            if (c.Set.Values.Any(v => v is TemplateNumberValue nv && !double.IsFinite(nv.Value))) continue;
            // Candidates with the same overrides, in sorted key order, are evaluated once; the
            // earliest in list order wins.
            var key = string.Join(";", c.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            if (!seenCandidates.Add(key)) continue;
            var model2 = Eval(PlantLabelParameterResolver.Apply(values, c.Set));
            // Rejected if the target issue persists: for C-PLT-RANGE this needs the same
            // ParameterId, while any other code counts whatever its parameter. Also rejected if
            // any issue code absent before appears. A new instance of an existing code is not
            // rejected.
            if (model2.Issues.Any(x => x.Code == issue.Code && (x.ParameterId == issue.ParameterId || x.Code != "C-PLT-RANGE")) || model2.Issues.Any(x => !before.Contains(x.Code))) continue;
            // Records at most two distinct new warning codes.
            var added = model2.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().Take(2).ToArray();
            evaluated.Add((new PlantLabelFix(issue.Code, issue.ParameterId, c.Code, c.Args, PlantLabelParameterResolver.Phrase(c.Code, c.Args), c.Set, model2.Issues.Count, added), i));
        }
        // Ordering is stable, so fixes with zero remaining issues come first in candidate order,
        // then the rest; at most Maximum are returned.
        return evaluated.OrderBy(x => x.Add.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Old)
            .Select(x => x.Add).Take(Maximum).ToList();
    }
}
