/*
 * Checks a sampled path of a nut, screw, tool and finger against the pocket geometry, then turns
 * what it finds into validation issues. PathCheck takes the sample values from PathSamples and
 * gets a pose for each one from PathPose. It records hits, uncertain "maybe" findings, near-miss
 * notes and a per-sample ok/maybe/hit series in a PathScan that the add helpers update by ref.
 * CheckPath runs that check, stores the result on the model, fills in issue contexts and reports a
 * capped number of findings. CheckPositions sets ps.Metrics, which the seat test in PathCheck
 * reads, so it has to run first for that test to fire.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// Cancellation is checked once per sample. The returned path holds the sample count, hits,
    /// maybes, the near-miss record from scan, the state series, the missing-input phrases,
    /// PathBreaks and the samples themselves.
    /// </summary>
    public static KnobPullPath PathCheck(KnobPullModel m, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(m);
        var hits = new List<KnobPullPathHit>();
        var maybes = new List<KnobPullPathMaybe>();
        var hk = new HashSet<string>(StringComparer.Ordinal);
        var mk = new HashSet<string>(StringComparer.Ordinal);
        KnobPullPathClose? close = null;
        var void_ = new List<(double, string)>();
        // ne gathers phrases for inputs that limit the check: no nut, an unknown chain (with its
        // reasons joined by "、"), tools without Sb or without Xo, obstacles with no depth limit,
        // and the finger check turned off.
        var ne = new List<string>();
        var chain = m.Chain;
        var pocket = m.Pocket;
        var knob = m.Knob;
        if (m.Nut == null) ne.Add(Phrase("pu.nut"));
        if (!chain.Known) ne.Add(Phrase("pu.chain", string.Join("、", chain.Why)));
        var env = m.Environment;
        var obstacles = ObstaclesOf(m);
        if (m.Tools.Count > 0 && env.Sb == null) ne.Add(Phrase("pu.sb"));
        if (m.Tools.Count > 0 && m.Tools.Any(t => t.Xo == null)) ne.Add(Phrase("pu.side", string.Join("、", m.Tools.Where(t => t.Xo == null).Select(t => t.Name))));
        if (m.Tools.Count > 0 && obstacles.Count > 0 && env.Limit == null) ne.Add(Phrase("pu.depth"));
        if (!m.FingerUse) ne.Add(Phrase("pu.finger"));
        // The lists and ordinal key sets travel inside scan, and every local helper passes scan by
        // ref, so all additions land in one shared state. The near-miss record is read back from
        // scan.close at the end, not from the local close.
        var scan = new PathScan { knob = knob, hk = hk, hits = hits, m = m, mk = mk, maybes = maybes, close = close };
        void Hit(string key, double t, string msg, string part, string field, string? fix = null) => AddHit(key, t, msg, part, field, fix, ref scan);
        void Maybe(string key, double t, string msg, string with, string field) => AddMaybe(key, t, msg, with, field, ref scan);
        void Mini(double t, double gap, string what, string field) => NoteClose(t, gap, what, field, ref scan);
        string HName(string id) => SidePhrase(id, ref scan);

        var samples = PathSamples(m);
        foreach (var t in samples)
        {
            token.ThrowIfCancellationRequested();
            var pose = PathPose(m, t);
            // st restarts at ok for each sample. A check can raise it to hit or maybe, but the
            // maybe branches test st first, so they never downgrade a hit.
            var st = "ok";

            // ── 螺母 ──
            if (m.Nut is { } nut)
                foreach (var ps in m.Positions)
                {
                    var nutPose = pose.Nut[ps.Id];
                    // Positions where the nut pose is not on are skipped for this sample.
                    if (!nutPose.On) continue;
                    var (pn, _) = NutAt(m, ps, nutPose.Offset);
                    // Because NutStart adds half the nut width plus 3 to the outer ray,
                    // subtracting that half width again leaves outer + 3. So entered means the nut
                    // centre sits less than 3 inside that mark along phi.
                    var entered = nutPose.Offset < NutStart(m, ps) - nut.EEffective / 2 - 1e-6;
                    // Any penetration above 0.005 is a hit. The height and width tests below only
                    // run once the nut has entered and has not already hit.
                    if (pn > 0.005)
                    {
                        st = "hit";
                        Hit("nut:" + ps.Id, t, knob ? Phrase("path.nutHit", R(nut.Sf, 2), R(nut.EEffective, 2), R(nutPose.Offset, 1), R(pn, 2)) : Phrase("path.nutHit2", HName(ps.Id), R(nut.Sf, 2), R(nut.EEffective, 2), R(nutPose.Offset, 1), R(pn, 2)), Phrase("pair.nutEntry"), "n.dw", "nutPath");
                    }
                    else if (entered && pocket.Hp < nut.M - 0.0005)
                    {
                        st = "hit";
                        Hit("nut:" + ps.Id, t, knob ? Phrase("path.nutTall", R(nut.M, 2), R(pocket.Hp, 2)) : Phrase("path.nutTall2", HName(ps.Id), R(nut.M, 2), R(pocket.Hp, 2)), Phrase("pair.nutHeight"), pocket.Basis == "size" ? "n.H" : "n.ga", "nutFit");
                    }
                    else if (entered && pocket.We - nut.Sf < 0.1 && pocket.We - nut.Sf > 0.005)
                    {
                        // A width clearance We − Sf between 0.005 and 0.1 is recorded as a near
                        // miss; for example We 8.05 and Sf 8.00 give a gap of 0.05. Gaps outside
                        // that band add nothing.
                        Mini(t, pocket.We - nut.Sf, knob ? Phrase("close.nut") : Phrase("close.nut2", HName(ps.Id)), "n.dw");
                    }
                }

            // ── 螺钉 ──
            if (chain.Known)
                if (m.Screw is { } scr)
                    foreach (var ps in m.Positions)
                    {
                        // A position with no screw pose at this sample is skipped.
                        var scrPose = pose.Screw.GetValueOrDefault(ps.Id);
                        if (scrPose == null) continue;
                        var d = scr.D;
                        var tip = scrPose.Tip;
                        // Once the tip passes −chain.T, a hole clearance of 0.0005 or less is a
                        // hit. The field points at u.P when the position has a sideways offset Dx,
                        // and at b.Dh otherwise.
                        if (tip > -chain.T + Eps && ps.HoleClearance is { } hc && hc <= 0.0005)
                        {
                            st = "hit";
                            var bent = Math.Abs(ps.Dx) > 0.0005;
                            Hit("bhole:" + ps.Id, t,
                                knob
                                    ? Phrase("path.bhole", R(d, 2), R(Math.Abs(ps.Dx), 2), R(m.Board.Dh, 2))
                                    : Phrase("path.bhole2", HName(ps.Id), R(d, 2), R(Math.Abs(ps.Dx), 2), R(m.Board.Dh, 2)),
                                Phrase("pair.screwBoard"), bent ? "u.P" : "b.Dh");
                        }

                        // Once the tip is past 0, a hit is raised if the channel is not at least
                        // 0.0005 wider than the screw diameter.
                        if (tip > Eps && pocket.Dc <= d + 0.0005)
                        {
                            st = "hit";
                            Hit("chan", t,
                                knob ? Phrase("path.chan", R(d, 2), R(pocket.Dc, 2)) : Phrase("path.chan2", HName(ps.Id), R(d, 2), R(pocket.Dc, 2)),
                                Phrase("pair.screwChan"), "n.dc", "chanTight");
                        }

                        if (tip > pocket.B + 0.005)
                        {
                            st = "hit";
                            Hit("tip", t,
                                knob ? Phrase("path.tip", R(tip, 2), R(pocket.B, 2)) : Phrase("path.tip2", HName(ps.Id), R(tip, 2), R(pocket.B, 2)),
                                Phrase("pair.tipBlind"), "n.b", "tipBottom");
                        }

                        if (chain.Thread)
                        {
                            // Shank overrun is computed as tip − L + U1. For example tip 12, L 10
                            // and U1 1.5 give 3.5, which is a hit when V1 is below 3.4995.
                            var over = (tip - chain.L) + scr.U1!.Value;
                            if (over > chain.V1 + 0.0005)
                            {
                                st = "hit";
                                Hit("shank", t,
                                    knob ? Phrase("path.shank", R(over, 2), R(chain.V1, 2)) : Phrase("path.shank2", HName(ps.Id), R(over, 2), R(chain.V1, 2)),
                                    Phrase("pair.shankNut"), "h.u1");
                            }
                        }

                        // This needs ps.Metrics from CheckPositions. When Metrics or Bearing is
                        // null, no seat hit can occur.
                        if (scrPose.Seated && ps.Metrics?.Bearing is { } bg && bg.High <= 1e-6)
                        {
                            st = "hit";
                            Hit("seat:" + ps.Id, t,
                                knob ? Phrase("path.seat") : Phrase("path.seat2", HName(ps.Id)),
                                Phrase("pair.nutSeat"), "n.dc");
                        }
                    }

            // ── 工具 ──
            if (pose.Tool is { } tp)
            {
                var segs = ToolSegments(m, tp);
                // shankMax is the fourth item, the top, of the second segment from ToolSegments,
                // and it is compared with the clearance Sb.
                var shankMax = segs[1].Item4;
                var where = tp.Mode switch { "move" => Phrase("where.move"), "in" => knob ? Phrase("where.in") : Phrase("where.inP", PositionName(tp.Id)), "out" => knob ? Phrase("where.out") : Phrase("where.outP", PositionName(tp.Id)), _ => knob ? Phrase("where.drive") : Phrase("where.driveP", PositionName(tp.Id)) };
                // All move samples share one key, while axial samples get a key per position.
                var kind = tp.Mode == "move" ? "toolMove" : "toolAx:" + tp.Id;
                if (env.Sb is { } sbV)
                {
                    // Exceeding Sb by more than 0.005 is a hit. Otherwise the remaining room, Sb −
                    // shankMax, goes to the near-miss note.
                    if (shankMax > sbV + 0.005)
                    {
                        st = "hit";
                        Hit(kind, t, Phrase("path.axial", where, R(shankMax, 1), R(sbV, 1)), Phrase("pair.chuckBack"), "e.Sb");
                    }
                    else
                    {
                        Mini(t, sbV - shankMax, Phrase("close.axial", where), "e.Sb");
                    }
                }
                else
                {
                    // With Sb unknown the axial fit cannot be judged, so the sample is marked
                    // maybe, unless it is already a hit.
                    if (st != "hit") st = "maybe";
                    Maybe(kind, t, where, Phrase("with.axial", R(shankMax, 1)), "e.Sb");
                }

                // 预制孔侧壁
                foreach (var (side, sideId, sideField, sc, sx) in obstacles)
                    foreach (var (segName, r, bottom, top) in segs)
                    {
                        // The gap depends on which side the obstacle is on. With sc > 0 the wall
                        // is on the positive side: sx 20, X 5 and r 3 give 20 − 8 = 12. On the
                        // negative side, sx −6, X −5 and r 3 give −8 + 6 = −2, which is an
                        // overlap.
                        var gap = sc > 0 ? sx - (tp.X + r) : tp.X - r - sx;
                        var kindSide = "toolSide:" + sideId + ":" + segName;
                        var part = Phrase(ToolPartKey(segName)); // 部件名
                        // A gap of −0.005 or more counts as clear and is only offered as a near
                        // miss.
                        if (gap >= -0.005)
                        {
                            Mini(t, gap, Phrase("close.side", where, part), sideField);
                        }
                        else if (env.Limit is null)
                        {
                            // A sideways overlap with no known depth limit cannot be confirmed, so
                            // it becomes a maybe.
                            if (st != "hit") st = "maybe";
                            Maybe(kindSide, t, Phrase("path.sideOver", where, part, R(2 * r, 1)), Phrase("with.depth"), "e.do");
                        }
                        else
                        {
                            // Vertical overlap is the segment span [bottom, top] clipped to [0,
                            // Limit]. For example bottom 2, top 10 and Limit 6 give 4, which is a
                            // hit. An infinite Limit, set for through holes with no Sb, leaves top
                            // unclipped.
                            var overlap = Math.Min(top, env.Limit.Value) - Math.Max(bottom, 0);
                            if (overlap > 0.005)
                            {
                                st = "hit";
                                Hit(kindSide, t,
                                    knob
                                        ? Phrase("path.sideHit", where, part, R(2 * r, 1), DepthText(env))
                                        : Phrase("path.sideHit2", where, part, R(2 * r, 1), Phrase(SideKey(side)), DepthText(env)),
                                    Phrase("pair.side", part), sideField);
                            }
                        }
                    }
            }

            // ── 手指 ──
            if (pose.Finger is { } fg)
            {
                // The knob form uses fg.Fr, or 0 when it is null; the pull form always passes 0.
                var finger = knob ? FingerCheck(m, fg.Fr.GetValueOrDefault()) : FingerCheck(m, 0);
                // In the pull form the finger only counts once Z is past −Fz/2. The knob form
                // always counts it.
                var inDie = knob || fg.Z > -m.Fz / 2 + Eps;
                if (inDie && finger.Penetration > 0.005)
                {
                    var round = finger.HitName == Phrase("fpart.roundL") || finger.HitName == Phrase("fpart.roundR");
                    // For rounded finger parts in the pull form, a hit also needs Z past −Bz/2.
                    if (knob || !round || fg.Z > -m.Bz / 2 + Eps)
                    {
                        st = "hit";
                        Hit("finger", t, Phrase("path.finger", finger.HitName, R(finger.Penetration, 2)), Phrase("pair.finger", finger.HitName), "f.d");
                    }
                }
            }

            // The series gets one entry per sample, in sample order; PathStateAt relies on that
            // order.
            void_.Add((t, st));
        }

        return new KnobPullPath(samples.Count, hits, maybes, scan.close!, void_, ne, PathBreaks(m), samples);
    }

    /// <summary>Runtime 路径状态 — 中心轨迹当前采样点(默认态标态用)。</summary>
    public static string PathStateAt(KnobPullPath? path, double t)
    {
        if (path == null) return "ok";
        var state = "ok";
        // Walks the series in order and keeps the state of the last sample at or before t (within
        // Eps). A null path, or a t before the first sample, gives ok.
        foreach (var (tt, st) in path.Series)
        {
            if (tt > t + Eps) break;
            state = st;
        }

        return state;
    }

    private static void CheckPath(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel m,
        Collector w,
        CancellationToken token)
    {
        // The path is stored on the model before any issues are emitted, so later readers of
        // m.Path see this run.
        var path = PathCheck(m, token);
        m.Path = path;
        var finalKeys = m.FinalKeys.ToHashSet(StringComparer.Ordinal);
        // Issues and Contexts are parallel lists read by the same index. Each issue with a path
        // key (path-hit issues excepted) takes progress and phase from the first hit with the same
        // key. AfterMaybe is set when any maybe lies at most 0.5 beyond that hit.
        for (var ii2 = 0; ii2 < m.Issues.Count; ii2++)
        {
            var iss = m.Issues[ii2];
            var ctx = m.Contexts[ii2];
            var key = ctx.PathKey;
            if (key == null || iss.Code == "C-KNP-PATH-HIT") continue;
            var hh = path.Hits.FirstOrDefault(x => x.Key == key);
            if (hh != null)
            {
                m.Contexts[ii2] = ctx with { Progress = hh.Progress, Phase = hh.Phase, AfterMaybe = path.Maybes.Any(q => q.Progress <= hh.Progress + 0.5) };
            }
        }

        // Only hits whose field is a final key are reported. Because the test is c++ > 2, c values
        // 0, 1 and 2 pass, and the fourth matching hit breaks the loop, so at most three are
        // reported.
        var c = 0;
        foreach (var x in path.Hits.Where(h => finalKeys.Contains(h.Field)))
        {
            if (c++ > 2) break;
            m.Conflicts.Add(new KnobPullConflict("path", null, x.Key, x.Part));
            // The message wording depends on whether a maybe sits at or before this hit, within
            // 0.5.
            var maybe = path.Maybes.Any(q => q.Progress <= x.Progress + 0.5);
            w.Error("C-KNP-PATH-HIT",
                Phrase(maybe ? "C-KNP-PATH-HIT" : "C-KNP-PATH-HIT.2", R(x.Progress, 0), x.Phase, x.Message),
                x.Field,
                new KnobPullIssueContext(null, x.Fix, x.Key, null, double.NaN, null, false));
        }

        // Only the first two maybes are reported, as info.
        foreach (var m2 in path.Maybes.Take(2))
            w.Info("N-KNP-PATH-MAYBE", Phrase("N-KNP-PATH-MAYBE", R(m2.Progress, 0), m2.Phase, m2.Message, m2.With), m2.Field);

        // The near-miss warning is issued only when the path has no hits at all, counting
        // unreported ones too.
        if (path.Close is { } cl2 && path.Hits.Count == 0)
            w.Warn("N-KNP-PATH-CLOSE", Phrase("N-KNP-PATH-CLOSE", R(cl2.Progress, 0), cl2.Phase, cl2.What, R(cl2.Gap, 3), R(0.1, 2)), cl2.Field);
    }

    /// <summary>
    /// Gives the radius of the pocket void in direction th for a pocket aimed at phi: the largest
    /// of the hex outline, the strip of width We and the channel radius Dc/2.
    /// </summary>
    public static double VoidRadius(KnobPullPocket pk, double phi, double th) =>
        Math.Max(Math.Max(KnobPullPolygons.RHex(th, pk.Wp, phi), KnobPullPolygons.RStrip(th, pk.We, phi)), pk.Dc / 2);

    public static double NutStart(KnobPullModel m, KnobPullPosition ps)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var outer = ps.Outer.Ray(ps.Phi);
        // Uses a half width of 4 when there is no nut. For example an outer ray of 12 and E of 9
        // give 12 + 4.5 + 3 = 19.5.
        var half = m.Nut is { } nut ? nut.EEffective / 2 : 4;
        return outer + half + 3;
    }

    public static (double, CadVector2[]) NutAt(KnobPullModel m, KnobPullPosition ps, double t)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(ps);
        var pocket = m.Pocket;
        var nut = m.Nut;
        var phi = ps.Phi;
        // Requires m.Nut to be set; PathCheck calls this only inside its nut branch. The hex is
        // built around the origin and then shifted by t along phi.
        var hex = KnobPullPolygons.Hex(nut.Sf, phi, nut.E)
            .Select(q => new CadVector2(q.X + t * Math.Cos(phi), q.Y + t * Math.Sin(phi)))
            .ToArray();

        var probes = new List<CadVector2>();
        for (var i = 0; i < hex.Length; i++)
        {
            var from = hex[i];
            var to = hex[(i + 1) % hex.Length];
            // Eight probes per edge use k = 0..7, which includes each edge's start point but not
            // its end, so every vertex is probed exactly once.
            for (var k = 0; k < 8; k++)
                probes.Add(new CadVector2(from.X + (to.X - from.X) * k / 8.0, from.Y + (to.Y - from.Y) * k / 8.0));
        }

        var center = new CadVector2(t * Math.Cos(phi), t * Math.Sin(phi));
        // Three inner rings at 1/4, 1/2 and 3/4 scale, plus the centre, catch overlap that lies
        // inside the outline.
        for (var ring = 1; ring <= 3; ring++)
            foreach (var p in hex)
                probes.Add(new CadVector2(center.X + (p.X - center.X) * ring / 4.0, center.Y + (p.Y - center.Y) * ring / 4.0));
        probes.Add(center);

        var pen = 0.0;
        foreach (var p in probes)
        {
            var rad = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            var th = Math.Atan2(p.Y, p.X);
            var inner = VoidRadius(pocket, phi, th);
            var outer = ps.Outer.Ray(th);
            // A probe lying between the void and the outer boundary contributes its distance to
            // the nearer of the two. For example rad 10, inner 8 and outer 15 give 2. The result
            // is the largest such value over all probes.
            if (rad > inner + Eps && rad < outer - Eps)
                pen = Math.Max(pen, Math.Min(rad - inner, outer - rad));
        }

        return (pen, hex);
    }

    private static void CheckPositions(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        var pocket = m.Pocket;
        // The wall error points at n.W or n.gf, depending on the n.by choice.
        var widthKey = E(values, "n.by") == "size" ? "n.W" : "n.gf";
        foreach (var ps in m.Positions)
        {
            var met = PocketMetrics(m, ps);
            // Stored here for the seat test in PathCheck.
            ps.Metrics = met;
            var pos = m.Knob ? "" : PositionName(ps.Id);
            // A residual wall under 1.6 is an error. When the residual is negative, the message
            // reports its magnitude.
            if (met.Residual < 1.6 - Eps)
            {
                m.Conflicts.Add(new KnobPullConflict("pocket", ps.Id, null, null));
                var msg = met.Residual < 0
                    ? PosPhrase(pos, "C-KNP-POCKET-WALL", "C-KNP-POCKET-WALL.3", R(-met.Residual, 2))
                    : PosPhrase(pos, "C-KNP-POCKET-WALL.2", "C-KNP-POCKET-WALL.4", R(met.Residual, 2), R(1.6, 2));
                w.Error("C-KNP-POCKET-WALL", msg, m.Knob ? "k.dn" : "u.fz",
                    new KnobPullIssueContext([widthKey], "pocketWall", null, ps.Id, double.NaN, null, false));
            }

            if (met.Channel < 2 - Eps)
            {
                m.Conflicts.Add(new KnobPullConflict("pocket", ps.Id, null, null));
                var msg = met.Channel < 0
                    ? PosPhrase(pos, "C-KNP-CHAN-WALL", "C-KNP-CHAN-WALL.3", R(met.Channel, 2), R(2.0, 2))
                    : PosPhrase(pos, "C-KNP-CHAN-WALL.2", "C-KNP-CHAN-WALL.4", R(met.Channel, 2), R(2.0, 2));
                w.Error("C-KNP-CHAN-WALL", msg, "n.dc",
                    new KnobPullIssueContext(null, "chanWall", null, ps.Id, double.NaN, null, false));
            }

            if (met.EdgeAngle is { } edge && edge < 30 - Eps)
                w.Warn("N-KNP-THIN-EDGE", PosPhrase(pos, "N-KNP-THIN-EDGE.2", "N-KNP-THIN-EDGE.3", R(edge, 1), R(30.0, 2)), "n.dw", null, ps.Id);

            // In the pull form EdgeOut is Fx/2 − Dc/2.
            if (!m.Knob)
                ps.EdgeOut = m.Fx / 2 - pocket.Dc / 2;
        }

        if (m.Knob)
        {
            // For example Hb 20 and Rf 2 give grip 4, so a pocket top above 16 is an error.
            var grip = Math.Max(m.Rf, 4);
            if (pocket.Top > m.Hb - grip + Eps)
            {
                m.Conflicts.Add(new KnobPullConflict("pocket", "C", null, null));
                w.Error("C-KNP-ENTRY-GRIP",
                    Phrase("C-KNP-ENTRY-GRIP", R(pocket.S, 2), R(pocket.Top, 2), R(grip, 1), R(m.Hb - grip, 2)),
                    "n.s",
                    new KnobPullIssueContext(["k.hb"], "entryGrip", null, null, double.NaN, null, false));
            }
        }
    }

    /// <summary>
    /// An empty position name selects the knob key. Otherwise the pull key is used, with the name
    /// placed before the other arguments.
    /// </summary>
    private static string PosPhrase(string pos, string knobKey, string pullKey, params object[] args) =>
        pos.Length != 0 ? Phrase(pullKey, [pos, .. args]) : Phrase(knobKey, args);

    /// <summary>
    /// In the knob form, head is at or above Hb, root is the band of max(Rf, 0.5) below it, and
    /// everything lower is pocket. In the pull form, bridge is Y ≥ Yu or |X| &lt; Xi, and otherwise
    /// positive X gives footL.
    /// </summary>
    public static string RegionAt(KnobPullModel m, CadVector3 p)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Knob)
        {
            if (p.Y >= m.Hb - 1e-6) return "head";
            if (p.Y >= m.Hb - Math.Max(m.Rf, 0.5) - 1e-6) return "root";
            return "pocket";
        }

        if (p.Y >= m.Yu - 1e-6 || Math.Abs(p.X) < m.Xi - 1e-6) return "bridge";
        return p.X > 0 ? "footL" : "footR";
    }

    public static string RegionKey(string region) => "region." + region;

    /// <summary>
    /// Style S03 gets the pull region list; any other style gets the knob list.
    /// </summary>
    public static IReadOnlyList<string> Regions(string style)
    {
        if (style == "S03") return ["body", "bridge", "footL", "footR"];
        return ["body", "head", "root", "pocket"];
    }

    public static double FingerAngle(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Every style except S02 uses straight down, −π/2.
        if (m.Style != "S02") return -Math.PI / 2;
        var n = m.N;
        var tip = m.FingerTarget == "tip";
        var step = 2 * Math.PI / n;
        var start = Math.PI / 2 + (tip ? 0 : step / 2);
        var best = 0.0;
        var bestDist = double.PositiveInfinity;
        // Among 2n+1 candidates spaced one step apart, picks the one whose dist is smallest; dist
        // is zero for an angle pointing at −π/2 when NormAngle wraps into one turn. Ties within
        // Eps go to the larger raw angle. For example n = 4 with target tip hits −π/2 at k = −2.
        for (var k = -n; k <= n; k++)
        {
            var ang = start + k * step;
            var dist = Math.Abs(KnobPullPolygons.NormAngle(ang + Math.PI / 2 + Math.PI) - Math.PI);
            if (dist < bestDist - Eps || (Math.Abs(dist - bestDist) < Eps && ang > best))
            {
                bestDist = dist;
                best = ang;
            }
        }

        // The chosen angle is folded into the half-open range above −π and up to π.
        var norm = KnobPullPolygons.NormAngle(best);
        return norm > Math.PI ? norm - 2 * Math.PI : norm;
    }

    public static IReadOnlyList<KnobPullSectionPlane> SectionPlanes(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var pocket = m.Pocket;
        // The nut plane sits at mid-height of the nut pocket, S + Hp/2.
        var nutLevel = pocket.S + pocket.Hp / 2;
        var planes = new List<KnobPullSectionPlane>();
        // The knob form gets three planes. The pull form gets four, with one nut plane each for L
        // and R.
        if (m.Knob)
        {
            planes.Add(Vertical("axis", KnobPullTemplateDefinition.EntryAngle(m.Direction)));
            planes.Add(new KnobPullSectionPlane("nut", new CadVector3(0, 1, 0), nutLevel, null));
            planes.Add(Vertical("grip", FingerAngle(m)));
        }
        else
        {
            planes.Add(new KnobPullSectionPlane("axes", new CadVector3(0, 0, 1), 0, null));
            planes.Add(new KnobPullSectionPlane("nut", new CadVector3(0, 1, 0), nutLevel, "L"));
            planes.Add(new KnobPullSectionPlane("nut", new CadVector3(0, 1, 0), nutLevel, "R"));
            planes.Add(new KnobPullSectionPlane("grip", new CadVector3(-1, 0, 0), 0, null));
        }

        return planes;

        static KnobPullSectionPlane Vertical(string id, double angle)
        {
            // The normal is flipped so that X ≤ 0, or, when X is about 0, so that Z ≥ 0. For
            // example angle 0 gives (0, 0, −1), which becomes (0, 0, 1).
            var normal = new CadVector3(Math.Sin(angle), 0, -Math.Cos(angle));
            var flip = normal.X > Eps || (Math.Abs(normal.X) <= Eps && normal.Z < 0);
            return new KnobPullSectionPlane(id, flip ? new CadVector3(-normal.X, 0, -normal.Z) : normal, 0, null);
        }
    }

    /// <summary>
    /// A requested section id as SectionPlanes names it: surrounding blanks dropped, blank or null
    /// gives null (no plane asked for).
    /// </summary>
    public static string? NormalizeSectionPlaneId(string? id) => string.IsNullOrWhiteSpace(id) ? null : id.Trim();

    /// <summary>
    /// Any id other than L or R maps to the centre key.
    /// </summary>
    public static string PositionNameKey(string id) => id switch
    {
        "L" => "pos.L",
        "R" => "pos.R",
        _ => "pos.C"
    };

    public static string PositionName(string id) => Phrase(PositionNameKey(id));

    private static void ReadInputs(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m)
    {
        m.HardwareUse = B(values, "h.use");
        m.BoardUse = B(values, "b.use");
        m.HardwareSource = E(values, "h.src");
        m.BoardSource = E(values, "b.src");
        m.FingerUse = B(values, "f.use");
        m.FingerInput = (N(values, "f.t"), N(values, "f.w"), N(values, "f.d"));
        m.FingerTarget = E(values, "f.at");
        m.ToolInput = (N(values, "t.d1"), N(values, "t.l1"), N(values, "t.d2"), N(values, "t.l2"));
        m.SidesSame = B(values, "h.same");
        var sb = Opt(values, "e.Sb");
        var depth = Opt(values, "e.do");
        var thru = B(values, "e.thru");
        // An explicit depth wins. Otherwise a through hole uses Sb, or +∞ when Sb is missing.
        // Without either, the limit stays null, which PathCheck treats as an unknown depth.
        double? limit = depth;
        if (limit == null && thru) limit = sb ?? double.PositiveInfinity;
        m.Environment = new KnobPullEnvironment(sb, depth, thru, limit);
        // S03 reads separate left and right obstacle offsets, other styles read one. Only values
        // that are present are stored.
        foreach (var key in m.Style == "S03" ? new[] { "e.xl", "e.xr" } : new[] { "e.xo" })
        {
            if (Opt(values, key) is { } x)
                m.Obstacles[key] = x;
        }
    }
}
