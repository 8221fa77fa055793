/*
 * Builds a knob or pull fastening sequence as a 0–100 progress timeline and ranks candidate
 * parameter fixes. Verify runs each candidate patch through SyncDerived, Apply and EvaluateCached,
 * and keeps those that clear the target issue without adding new ones. PathPlan turns the model's
 * chain and screw into y-ramps per position plus tool segments. PathBreaks and PathSamples use
 * those ramps and the phase tables to pick progress values. PathPose reads the same plan at one
 * progress value to place the nut, screw, tool and finger and to build reading phrases.
 */
namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    private static List<KnobPullFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel model, string code, string field, string gen, string? pathKey, string? position, bool warning, CancellationToken token)
    {
        // Issues are matched by (Code, ParameterId) pairs and warnings by code only, so a patch
        // counts as adding something only when that pair or code was absent before.
        var before = model.Issues.Select(i => (i.Code, i.ParameterId)).ToHashSet();
        var warnBefore = model.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var buf = new List<(KnobPullFix Fix, int Seq)>();
        int seq = 0;
        foreach (var (text, pars, patch) in Candidates(values, model, gen, position))
        {
            token.ThrowIfCancellationRequested();
            if (patch.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;
            // Patch entries are sorted by key so the same changes in any order give one dedupe
            // key, e.g. {b=2,a=1} → "a=1;b=2".
            string key = string.Join(';', patch.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value));
            if (!seen.Add(key)) continue;
            var trial = SyncDerived(Apply(values, patch));
            var after = EvaluateCached(trial, token);
            // Issues and Contexts are read by matching index; when a position or pathKey filter is
            // set, an issue without a context at its index does not count as still present.
            bool selfFixed = !warning
                ? !after.Issues.Select((i, k) => (i, k)).Any(x => x.i.Code == code && x.i.ParameterId == field && (position == null || (x.k < after.Contexts.Count && after.Contexts[x.k].Position == position)) && (pathKey == null || (x.k < after.Contexts.Count && after.Contexts[x.k].PathKey == pathKey)))
                : !after.Notes.Any(n => n.Level == "warn" && n.Code == code && (position == null || n.Position == position));
            var rest = after.Issues.Where(i => !before.Contains((i.Code, i.ParameterId))).ToList();
            if (!selfFixed || rest.Count > 0) continue;
            var newWarn = after.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();
            buf.Add((new KnobPullFix(code, field, text, pars, Phrase(text, pars), patch, after.Issues.Count, newWarn), seq++));
        }
        // Fixes that leave no remaining issues rank first, then candidate order is kept, and at
        // most three are returned.
        return buf.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Seq).Take(3).Select(x => x.Fix).ToList();
    }

    /// <summary>
    /// Each list runs from 0 to 100 with every end equal to the next start; the knob flow has 7
    /// phases and the pull flow has 14.
    /// </summary>
    public static IReadOnlyList<(double S, double E, string Label)> Phases(bool knob) => knob ? new[] { (0d, 12d, "phase.knob.0"), (12d, 24d, "phase.knob.1"), (24d, 52d, "phase.knob.2"), (52d, 72d, "phase.knob.3"), (72d, 84d, "phase.knob.4"), (84d, 92d, "phase.knob.5"), (92d, 100d, "phase.knob.6") } : new[] { (0d, 8d, "phase.pull.0"), (8d, 16d, "phase.pull.1"), (16d, 24d, "phase.pull.2"), (24d, 32d, "phase.pull.3"), (32d, 40d, "phase.pull.4"), (40d, 48d, "phase.pull.5"), (48d, 52d, "phase.pull.6"), (52d, 60d, "phase.pull.7"), (60d, 64d, "phase.pull.8"), (64d, 72d, "phase.pull.9"), (72d, 76d, "phase.pull.10"), (76d, 86d, "phase.pull.11"), (86d, 93d, "phase.pull.12"), (93d, 100d, "phase.pull.13") };
    public static IReadOnlyList<(string Target, int At)> Actions(bool knob) => knob ? new[] { ("nut", 8), ("board", 20), ("screw", 45), ("tighten", 68), ("grip", 90) } : new[] { ("nut", 12), ("board", 20), ("screw", 36), ("move", 50), ("tighten", 80), ("grip", 92) };
    /// <summary>
    /// The test is strict (t &lt; E - Eps), so a t on a boundary such as 12 in the knob flow moves
    /// to the next phase when Eps is positive; t past the last end or NaN gets the last label.
    /// </summary>
    public static string PhaseOf(KnobPullModel m, double t) { ArgumentNullException.ThrowIfNull(m); var p = Phases(m.Knob); for (int i = 0; i < p.Count; i++) if (t < p[i].E - Eps) return Phrase(p[i].Label); return Phrase(p[^1].Label); }
    /// <summary>
    /// k is clamped, so progress outside a segment holds the nearer endpoint instead of
    /// extrapolating.
    /// </summary>
    private static double Lerp(double a, double b, double k) => a + (b - a) * Math.Clamp(k, 0, 1);
    public static KnobPullPathPlan PathPlan(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // With no known chain or no screw the plan has Ok false, and callers skip screw and tool
        // placement.
        var c = m.Chain; if (!c.Known || m.Screw is null) return new KnobPullPathPlan { Ok = false };
        double t = c.T, k = m.Screw.K;
        // yl is capped one unit above V1 when the tip lies beyond V1, and yh is halfway to the
        // tip; e.g. tip 10, V1 5 gives yl 6, yh 8. In every case yl ≤ yh ≤ tip.
        double ys = -t - c.W - 6; double tip = c.YTip; double yl = tip > c.V1 ? Math.Min(tip, c.V1 + 1) : tip; double yh = (yl + tip) / 2;
        // Because yl is the lowest of the three, dtv works out to hb - yl + 2, a tool height two
        // units clear at every stop.
        double hb = c.L + k - t; double dtv = Math.Max(Math.Max(hb - yl, hb - yh), hb - tip) + 2;
        // Knob flow: one position C, driven in one tool pass from 52 to 84.
        if (m.Knob) return new KnobPullPathPlan { Ok = true, YStart = ys, YFinal = tip, YLocate = yl, YHalf = yh, Dtv = dtv, HeadTopBase = hb, Screw = new Dictionary<string, IReadOnlyList<(double, double, double, double)>>(StringComparer.Ordinal) { ["C"] = new[] { (24d, 52d, ys, yl), (58d, 72d, yl, tip) } }, Tool = new[] { (52d, 58d, "in", "C", 0d, 0d), (58d, 72d, "drive", "C", 0d, 0d), (72d, 84d, "out", "C", 0d, 0d) } };
        double xl = m.Position("L").X, xr = m.Position("R").X;
        // Pull flow: L and R are each driven in three stages, and the tool moves between their x
        // values after each visit, from xl to xr and back.
        return new KnobPullPathPlan { Ok = true, YStart = ys, YFinal = tip, YLocate = yl, YHalf = yh, Dtv = dtv, HeadTopBase = hb, Screw = new Dictionary<string, IReadOnlyList<(double, double, double, double)>>(StringComparer.Ordinal) { ["L"] = new[] { (24d, 32d, ys, yl), (42d, 46d, yl, yh), (66d, 70d, yh, tip) }, ["R"] = new[] { (32d, 40d, ys, yl), (54d, 58d, yl, yh), (78d, 82d, yh, tip) } }, Tool = new[] { (40d, 42d, "in", "L", 0d, 0d), (42d, 46d, "drive", "L", 0d, 0d), (46d, 48d, "out", "L", 0d, 0d), (48d, 52d, "move", "X", xl, xr), (52d, 54d, "in", "R", 0d, 0d), (54d, 58d, "drive", "R", 0d, 0d), (58d, 60d, "out", "R", 0d, 0d), (60d, 64d, "move", "X", xr, xl), (64d, 66d, "in", "L", 0d, 0d), (66d, 70d, "drive", "L", 0d, 0d), (70d, 72d, "out", "L", 0d, 0d), (72d, 76d, "move", "X", xl, xr), (76d, 78d, "in", "R", 0d, 0d), (78d, 82d, "drive", "R", 0d, 0d), (82d, 86d, "out", "R", 0d, 0d) } };
    }
    public static IReadOnlyList<double> PathBreaks(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var set = new SortedSet<double> { 0, 100 };
        foreach (var (s, e, _) in Phases(m.Knob)) { set.Add(s); set.Add(e); }
        var pl = PathPlan(m);
        // If pl.Ok is false these loops rely on Screw and Tool being non-null in the default plan.
        foreach (var code in pl.Screw.Values) foreach (var r in code) { set.Add(r.S); set.Add(r.E); }
        foreach (var (s, e, _, _, _, _) in pl.Tool) { set.Add(s); set.Add(e); }
        // These extra values match the finger pose boundaries used in PathPose (84/92 for knob,
        // 86/93 for pull).
        if (m.FingerUse) foreach (double v in new[] { 84d, 86d, 92d, 93d }) set.Add(v);
        var breaks = new List<double>(); breaks.AddRange(set.Where(v => v is >= 0 and <= 100)); return breaks;
    }
    public static IReadOnlyList<double> PathSamples(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var set = new SortedSet<double>();
        for (int i = 0; i <= 100; i++) set.Add(i);
        // Every break also adds samples 0.01 before and after it, so a break at 52 adds 51.99 and
        // 52.01; the sorted set drops duplicates and keeps the order.
        foreach (double b in PathBreaks(m)) { set.Add(b); foreach (double x in new[] { b - 0.01, b + 0.01 }) if (x is >= 0 and <= 100) set.Add(Math.Round(x, 6)); }
        return set.ToArray();
    }
    public static KnobPullPathPose PathPose(KnobPullModel m, double progress)
    {
        ArgumentNullException.ThrowIfNull(m);
        double p = Math.Clamp(progress, 0, 100); bool knob = m.Knob; var pl = PathPlan(m);
        double hog = knob ? 12 : 16, nutend = 24;
        // The lift holds at 30 until hog, then falls linearly to 0 at 24; in the pull flow p = 20
        // gives Lerp(30, 0, 0.5) = 15.
        var pose = new KnobPullPathPose { Progress = p, Phase = PhaseOf(m, p), Dy = p < hog ? 30 : p < nutend ? Lerp(30, 0, (p - hog) / (nutend - hog)) : 0 };
        foreach (var pos in m.Positions)
        {
            double start = NutStart(m, pos);
            // In the pull flow R starts only at 8, since f is negative before that, and its On
            // flag stays false until then.
            double f = knob ? p / 12 : pos.Id == "L" ? p / 8 : (p - 8) / 8;
            pose.Nut[pos.Id] = new KnobPullNutPose(Lerp(start, 0, f), knob || pos.Id == "L" || p >= 8);
        }
        if (pl.Ok)
        {
            foreach (var pos in m.Positions)
            {
                var ramp = pl.Screw[pos.Id]; double? yy = null;
                // Each ramp whose start has been reached overwrites yy, so between ramps the screw
                // holds the previous ramp's end. For example, L at p 35 stays at yl until 42.
                if (p >= ramp[0].S) { yy = ramp[0].Y0; foreach (var r in ramp) if (p >= r.S) yy = Lerp(r.Y0, r.Y1, (p - r.S) / (r.E - r.S)); }
                pose.Screw[pos.Id] = yy is double v ? new KnobPullScrewPose(v, v - m.Chain.L, Math.Abs(v - pl.YFinal) < 1e-6) : null;
            }
        }
        if (pl.Ok && m.Tools.Count > 0)
        {
            (double S, double E, string Mode, string A, double X0, double X1)? tseg = null;
            // At an exact shared boundary the segment ending there is skipped in favour of a
            // different one starting there, so p 42 gives drive L, not in L.
            foreach (var s in pl.Tool) if (p >= s.S - 1e-12 && p <= s.E + 1e-12 && !(p == s.E && pl.Tool.Any(r => r.S == s.E && (r.S != s.S || r.E != s.E || r.Mode != s.Mode || r.A != s.A || r.X0 != s.X0 || r.X1 != s.X1)))) { tseg = s; break; }
            if (tseg is var seg && seg is { } d)
            {
                double f = (p - d.S) / (d.E - d.S);
                // Move poses sit at Dtv and carry NaN for the head fields; the last argument is L
                // when the move starts at L's x.
                if (d.Mode == "move") pose.Tool = new KnobPullToolPose("X", Lerp(d.X0, d.X1, f), pl.Dtv, double.NaN, double.NaN, "move", m.Position("L").X == d.X0 ? "L" : "R");
                else { double x = m.Position(d.A).X; double head = HeadTopOf(d.A); double y = d.Mode == "in" ? Lerp(pl.Dtv, head, f) : d.Mode == "out" ? Lerp(head, pl.Dtv, f) : head; pose.Tool = new KnobPullToolPose(d.A, x, y, y - head, head, d.Mode, null); }
            }
        }
        if (m.FingerUse)
        {
            // The knob finger reaches 0 at 92 and returns to 16 by 100; the pull finger moves from
            // away to rest over 86–93, then back by 100.
            if (knob) { if (p >= 84) pose.Finger = new KnobPullFingerPose(p < 92 ? Lerp(16, 0, (p - 84) / 8) : Lerp(0, 16, (p - 92) / 8), null); }
            else if (p >= 86) { double rest = -m.Bz / 2 + m.FingerInput.Item3, away = -m.Fz / 2 - 18; pose.Finger = new KnobPullFingerPose(null, p < 93 ? Lerp(away, rest, (p - 86) / 7) : Lerp(rest, away, (p - 93) / 7)); }
        }
        if (pose.Dy > 0) pose.Readings.Add(Phrase("read.lift", R(pose.Dy, 1)));
        foreach (var pos in m.Positions)
        {
            var nut = pose.Nut[pos.Id];
            // The nut reading is shown only while the nut is partway, strictly between its start
            // and zero.
            if (m.Nut is not null && nut.On && nut.Offset > 1e-6 && nut.Offset < NutStart(m, pos) - 1e-6)
                pose.Readings.Add(knob ? Phrase("read.nut", R(nut.Offset, 1)) : Phrase("read.nutSide", Phrase(SideKey(pos.Id)), R(nut.Offset, 1)));
            var scr = pose.Screw.GetValueOrDefault(pos.Id);
            if (scr is not null && !scr.Seated) pose.Readings.Add(knob ? Phrase("read.screw", R(scr.Tip, 1)) : Phrase("read.screwSide", Phrase(SideKey(pos.Id)), R(scr.Tip, 1)));
        }
        if (pose.Tool is { } tp)
        {
            if (tp.Mode == "move") { double mm = Math.Abs(m.Position("L").X - tp.X); pose.Readings.Add(Phrase("read.toolMove", R(mm, 1), R(tp.D, 1))); }
            else if (tp.Off > 1e-6) pose.Readings.Add(knob ? Phrase("read.tool", R(tp.Off, 1)) : Phrase("read.toolSide", PositionName(tp.Id), R(tp.Off, 1)));
            else pose.Readings.Add(knob ? Phrase("read.toolOn") : Phrase("read.toolOnSide", PositionName(tp.Id)));
            // Per ToolSegments, D plus bit length plus chuck length is the top of the chuck, which
            // is compared with Sb when Sb is known.
            double back = tp.D + m.ToolInput.Item2 + m.ToolInput.Item4;
            pose.Readings.Add(m.Environment.Sb is { } sb ? Phrase("read.toolBackAvail", R(back, 1), R(sb, 1)) : Phrase("read.toolBack", R(back, 1)));
        }
        // Once screw work would begin (24) without a plan, the chain's reasons are listed instead.
        if (!pl.Ok && p >= 24 && m.Nut is not null) pose.Readings.Add(Phrase("read.unknown", string.Join("、", m.Chain.Why)));
        return pose;
        // Reads pose.Screw as filled above, so the tool tracks the screw's current tip, falling
        // back to YStart.
        double HeadTopOf(string id) { var sc = pose.Screw.GetValueOrDefault(id); return pl.HeadTop(sc?.Tip ?? pl.YStart); }
    }
    /// <summary>
    /// Any id other than "L", including "C", maps to the right-side key.
    /// </summary>
    public static string SideKey(string id) => id == "L" ? "side.L" : "side.R";
    public static IReadOnlyList<(string Kind, double R, double Y0, double Y1)> ToolSegments(KnobPullModel m, KnobPullToolPose tp)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(tp);
        var (d, l, a, b) = m.ToolInput;
        // The bit runs from D for its length l and the chuck stacks directly above it; each radius
        // is half its diameter.
        return new[] { ("bit", d / 2, tp.D, tp.D + l), ("chuck", a / 2, tp.D + l, tp.D + l + b) };
    }
    public static IReadOnlyList<(string Pos, string Screw, string Param, int DeltaX, double X)> ObstaclesOf(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var list = new List<(string Pos, string Screw, string Param, int DeltaX, double X)>();
        if (m.Knob)
        {
            // Knob obstacles are offset from the first position; pull obstacles point inward, so
            // the right offset is subtracted with DeltaX -1. Missing keys add no entry.
            if (m.Obstacles.TryGetValue("e.xo", out double xo)) list.Add(("C", "C", "e.xo", 1, m.Positions[0].X + xo));
        }
        else
        {
            if (m.Obstacles.TryGetValue("e.xl", out double xl)) list.Add(("L", "L", "e.xl", 1, m.Position("L").X + xl));
            if (m.Obstacles.TryGetValue("e.xr", out double xr)) list.Add(("R", "R", "e.xr", -1, m.Position("R").X - xr));
        }
        return list;
    }
    public static string DepthText(KnobPullEnvironment env)
    { ArgumentNullException.ThrowIfNull(env); return env.Depth is { } d ? Phrase("depth.known", R(d, 1)) : env.Through ? (env.Sb is { } sb ? Phrase("depth.thru", R(sb, 1)) : Phrase("depth.thruInf")) : Phrase("depth.unknown"); }
}
