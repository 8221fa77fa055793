/*
 * Checks a knob or pull hardware model and reports its findings to the collector `w`. It also
 * writes results back onto the model: the chain, grip, finger fit, conflicts, and the `FinalKeys`
 * tags. CheckChain lays out the screw axially through the washer and board into the pocket, checks
 * reach, thread engagement and tip clearance, then computes how the head or washer seats over a
 * possibly offset hole. CheckBoardFlush flags positions whose board contact area is empty or
 * small. GripMeasure and FingerCheck derive grip dimensions and sample a finger shape's signed
 * distance against the walls; CheckGrip stores both on the model and reports.
 */
namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    /// <summary>链路 + 诊断。</summary>
    private static void CheckChain(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel m,
        Collector w)
    {
        // The chain is filled in place: `Why` holds reasons that block the axial part, and
        // `Unknown` gathers other gaps for the single report at the end.
        KnobPullChain ch = m.Chain;
        KnobPullPocket p  = m.Pocket;
        KnobPullWasher? wa = m.Washer;

        // (1) 链路：各节已知性（手旋不收类型，轴心形状不计入链路）
        if (!m.HardwareUse)
            ch.Why.Add(Phrase("why.hwOff"));
        // Each switched-off input adds its own reason, so two reasons can stack.
        if (!m.BoardUse)
            ch.Why.Add(Phrase("why.bdOff"));
        // A washer with no `W` only counts as a blocker when hardware is in use.
        if (m.HardwareUse && wa != null && wa.W == null)
            ch.Why.Add(Phrase("why.washerW"));
        // Axial state is "unknown" as soon as any reason exists, and the reasons travel with the
        // part.
        ch.Parts["axial"] = new(
            Phrase("part.axial"),
            ch.Why.Count > 0 ? "unknown" : "known",
            ch.Why.ToArray());

        // (2) 几何链路（仅当螺丝与主材已知）
        if (ch.Why.Count == 0)
        {
            // Only reached with no reasons, so hardware and board are both in use and a present
            // washer has `W`. `ch.Known` stays unset otherwise, which drives the closing report.
            KnobPullBoard board = m.Board;
            KnobPullScrew s    = m.Screw;
            KnobPullNut nu     = m.Nut;
            double T = board.T;
            // With no washer the chain treats `W` as 0.
            double W = wa?.W ?? 0;
            double e = m.Exclusion;
            ch.Known = true;
            ch.T = T; ch.W = W; ch.L = s.L; ch.S = p.S; ch.M = nu.M; ch.B = p.B;
            // Positions are measured so the head sits at -T-W and the tip `L` further on; e.g.
            // T=18, W=1, L=25 gives `YHead`=-19 and `YTip`=6.
            ch.YHead = -T - W;
            ch.YTip  = s.L - T - W;
            ch.NutEnd = p.S + nu.M;
            // The nut window is [S, S+M] shrunk by `e` at each end; e.g. S=2, M=6, e=1 gives [3,
            // 7]. It errors when the window vanishes, roughly when M ≤ 2e.
            ch.V1 = p.S + e;
            ch.V2 = p.S + nu.M - e;
            if (ch.V2 <= ch.V1 + Eps)
                w.Error("C-KNP-NUT-THREAD",
                        Phrase("C-KNP-NUT-THREAD", R(nu.M, 2), R(e, 2)),
                        "h.v1");

            // 螺纹段：S01 构件粒度的最近似 —— 牙低(螺距 > 槽宽/2)是老公差语言，
            // 设计库(builtin)按构件竖线区分螺牙与光杆，螺距不进诊断。
            ch.Thread = s.U1 is double a && s.U2 is double b && a < b - Eps && b <= s.L + Eps;
            // `Thread` holds only when `U1` and `U2` are both given, `U1` < `U2`, and `U2` ≤ `L`,
            // each within `Eps`.
            if (ch.Thread)
            {
                // `U1` and `U2` are shifted by -T-W into the same coordinates as `YTip`.
                ch.YU1 = s.U1!.Value - T - W;
                ch.YU2 = s.U2!.Value - T - W;
                // `E` is the overlap of the thread span with the nut window, floored at 0; e.g.
                // `YU1`=1, `YU2`=6, `V1`=3, `V2`=7 gives min(6,7)−max(1,3)=3.
                ch.E = Math.Max(0, Math.Min(ch.YU2, ch.V2) - Math.Max(ch.YU1, ch.V1));
            }

            // The source labels are used only by the not-reach message.
            string hs = Phrase(SourceKey(m.HardwareSource));
            string bs = Phrase(SourceKey(m.BoardSource));
            // 3-pt 是 3pt-fallback 的补充（质检器把它们归一并集）；这里是真旋能打穿的精确口径。
            if (ch.YTip <= p.S + 5e-4)
            {
                // The tip must pass `S` by more than 5e-4. Because of the else-if, a failed reach
                // suppresses the short-thread error.
                m.FinalKeys.Add("reach");
                w.Error("C-KNP-NOT-REACH",
                        Phrase("C-KNP-NOT-REACH", R(s.L, 2), R(T, 2), R(W, 2), R(ch.YTip, 2), R(p.S, 2), hs, bs),
                        "h.L", new(["n.s", "b.T"], "chainS", "reach"));
            }
            else if (ch.Thread && ch.E < ch.EFull - 5e-4)
            {
                w.Error("C-KNP-THREAD-SHORT",
                        Phrase("C-KNP-THREAD-SHORT", R(ch.YU1, 2), R(ch.YU2, 2), R(ch.V1, 2), R(ch.V2, 2), R(ch.E, 2), R(ch.EFull, 2)),
                        "h.u2", new(["n.s", "h.L"], "chainS"));
            }

            // This is checked separately from reach: thread starting past the window start while
            // the tip still reaches `S` means plain shank sits where the nut should grip.
            if (ch.Thread && ch.YU1 > ch.V1 + 5e-4 && ch.YTip > p.S)
            {
                m.FinalKeys.Add("shank");
                w.Error("C-KNP-SHANK-BLOCK",
                        Phrase("C-KNP-SHANK-BLOCK", R(ch.YU1, 2), R(ch.V1, 2)),
                        "h.u1", new(["n.s"], "chainS", "shank"));
            }

            if (!ch.Thread)
            {
                // With no thread span, engagement is unknown and the gap feeds the closing report.
                ch.Unknown.Add(Phrase("unk.thread"));
                w.Info("N-KNP-THREAD-UNKNOWN", Phrase("N-KNP-THREAD-UNKNOWN"), "h.u1");
            }

            if (ch.Clearance <= 5e-4)
            {
                // Touching within ±5e-4 uses the short message; a real overlap reports the negated
                // clearance. Clearance between 5e-4 and 0.5 only warns.
                m.FinalKeys.Add("tip");
                string msg = Math.Abs(ch.Clearance) <= 5e-4
                    ? Phrase("C-KNP-TIP-BOTTOM.2", R(p.B, 2))
                    : Phrase("C-KNP-TIP-BOTTOM",
                             R(s.L, 2), R(T, 2), R(W, 2), R(ch.YTip, 2), R(p.B, 2), R(-ch.Clearance, 2), R(ch.Clearance, 2));
                w.Error("C-KNP-TIP-BOTTOM", msg, "n.b", new(["h.L"], "tipBottom", "tip"));
            }
            else if (ch.Clearance < 0.5 - Eps)
            {
                w.Warn("N-KNP-TIP-NEAR",
                       Phrase("N-KNP-TIP-NEAR", R(ch.Clearance, 2), R(0.5, 2)), "n.b");
            }
        }

        // (3) 螺头-主材接触面积（仅当二者给出）
        if (m.HardwareUse && m.BoardUse)
        {
            KnobPullScrew s = m.Screw;
            KnobPullBoard board = m.Board;
            // `hb` is the hole radius. `o` is the largest absolute `Dx` over the positions, so the
            // worst offset governs. `Positions` must be non-empty, since `First` throws on an
            // empty sequence.
            double hb = board.Dh / 2;
            double o  = Math.Abs(m.Positions.OrderByDescending(p => Math.Abs(p.Dx)).First().Dx);
            // An offset position whose hole clearance is gone makes head seating not applicable.
            bool blocked = m.Positions.Any(p => p.HoleClearance is double h && h <= 5e-4 && Math.Abs(p.Dx) > 5e-4);
            // Head defaults to "known"; the branches below may replace it.
            ch.Parts["head"] = new(Phrase("part.head"), "known", []);

            // Every head pull-through error also tags the final key "head".
            void HeadPull(string msg, string field, string[] also)
            {
                m.FinalKeys.Add("head");
                w.Error("C-KNP-HEAD-PULL", msg, field, new(also, null, "head"));
            }

            if (blocked)
            {
                ch.Parts["head"] = new(Phrase("part.head"), "na", [Phrase("why.headBlocked")]);
            }
            else if (wa == null)
            {
                // With no washer, a head no wider than the hole, within 5e-4, pulls through.
                if (s.Dk <= board.Dh + 5e-4)
                    HeadPull(Phrase("C-KNP-HEAD-PULL", R(s.Dk, 2), R(board.Dh, 2)),
                             "h.Dk", ["b.Dh", "h.wu"]);
                else
                {
                    // Seat area is the head disc minus its lens overlap with the hole shifted by
                    // `o`. The ring width is Dk/2−(hb+o); e.g. Dk=8, Dh=5, o=0.5 gives 4−3=1.
                    double full = KnobPullPolygons.CircleArea(s.Dk / 2) - KnobPullPolygons.LensArea(s.Dk / 2, hb, o);
                    if (full <= 1e-6)
                        HeadPull(Phrase("C-KNP-HEAD-PULL.2", R(o, 2)), "h.Dk", ["b.Dh"]);
                    else
                        ch.Head = new(full, s.Dk / 2 - (hb + o), Phrase("seat.headBoard"), o);
                }
            }
            else
            {
                // A washer whose outer diameter is not above its inner gives an unknown shape, and
                // no head checks run.
                if (wa.Wo is double a && wa.Wi is double b && a <= b + Eps)
                    ch.Parts["head"] = new(Phrase("part.head"), "unknown", [Phrase("why.washerShape")]);
                else
                {
                    // 内径侧：牙槽已知放行（口径与 3pt-fallback 同款——Dn < D 有 warn 兜底）
                    if (wa.Wi is double wi && wi <= s.D + 5e-4)
                        w.Error("C-KNP-WASHER-FIT", Phrase("C-KNP-WASHER-FIT", R(wi, 2), R(s.D, 2)), "h.wi");
                    // The head-on-washer checks go in order: inner missing, head through inner,
                    // outer missing, then the annulus from min(Dk,Wo)/2 down to Wi/2. E.g. Dk=8,
                    // Wo=10, Wi=4.2 gives radius 4 and ring 1.9.
                    if (!(wa.Wi is double wi2))
                        ch.Unknown.Add(Phrase("unk.washerInner"));
                    else if (s.Dk <= wi2 + 5e-4)
                        HeadPull(Phrase("C-KNP-HEAD-PULL.3", R(s.Dk, 2), R(wi2, 2)), "h.Dk", ["h.wi"]);
                    else if (wa.Wo is not double wo1)
                        ch.Unknown.Add(Phrase("unk.washerOuterHead"));
                    else
                    {
                        double D = Math.Min(s.Dk, wo1) / 2;
                        ch.HeadOnWasher = new(
                            KnobPullPolygons.CircleArea(D) - KnobPullPolygons.CircleArea(wi2 / 2),
                            D - wi2 / 2, Phrase("seat.headWasher"), 0);
                    }
                    // Washer-on-board seating is checked independently of the head-on-washer
                    // result above.
                    if (wa.Wo is not double woBoard)
                    {
                        ch.Unknown.Add(Phrase("unk.washerOuter"));
                    }
                    else if (wa.Wi is not double wiBoard)
                    {
                        ch.Unknown.Add(Phrase("unk.washerInner2"));
                    }
                    else
                    {
                        // Washer annulus minus its overlap with the offset hole. The inner lens is
                        // added back because the hole area inside the inner disc was already
                        // removed with the inner circle.
                        double full = KnobPullPolygons.CircleArea(woBoard / 2) - KnobPullPolygons.CircleArea(wiBoard / 2)
                                    - KnobPullPolygons.LensArea(woBoard / 2, hb, o)
                                    + KnobPullPolygons.LensArea(wiBoard / 2, hb, o);
                        // The ring is limited by whichever is further out: the washer bore or the
                        // offset hole edge.
                        double mov = woBoard / 2 - Math.Max(wiBoard / 2, hb + o);
                        if (full <= 1e-6)
                        {
                            // When the offset `o` is nonzero, the message that mentions it is
                            // used.
                            string msg = o > 5e-4
                                ? Phrase("C-KNP-HEAD-PULL.4", R(woBoard, 2), R(board.Dh, 2), R(o, 2), R(wiBoard, 2))
                                : Phrase("C-KNP-HEAD-PULL.5", R(woBoard, 2), R(board.Dh, 2), R(wiBoard, 2));
                            HeadPull(msg, "h.wo", ["b.Dh", "h.wi"]);
                        }
                        else
                            ch.Head = new(full, mov, Phrase("seat.washerBoard"), o);
                    }
                }
            }

            // Only `ch.Head` (board-side seating) is tested for a thin ring; `HeadOnWasher` is
            // not.
            if (ch.Head is { } seat && seat.Ring < 0.5 - Eps)
            {
                w.Warn("N-KNP-HEAD-SEAT-THIN",
                       Phrase(wa != null ? "N-KNP-HEAD-SEAT-THIN" : "N-KNP-HEAD-SEAT-THIN.2", R(seat.Ring, 2)),
                       wa != null ? "h.wo" : "h.Dk");
            }

            // If washer gaps stopped any board seat from being computed, head is downgraded from
            // "known" to "unknown" with those clauses as its reasons.
            var washerClauses = ch.Unknown.Where(IsWasherUnknown).ToList();
            if (washerClauses.Count > 0 && ch.Parts["head"].State == "known" && ch.Head == null)
            {
                ch.Parts["head"] = new(Phrase("part.head"), "unknown", washerClauses);
            }
        }
        else
        {
            // With hardware or board off, head inherits the axial reasons except the washer-`W`
            // one.
            ch.Parts["head"] = new(Phrase("part.head"), "unknown",
                                   [.. ch.Why.Where(x => x != Phrase("why.washerW"))]);
        }

        // N-KNP-CHAIN-UNKNOWN（统一出口）
        if (!ch.Known || ch.Unknown.Count > 0)
        {
            // Axial reasons are joined with "、" inside one clause; all clauses are then joined
            // with "；". The field points at the first missing input in priority order.
            var clauses = new List<string>();
            if (!ch.Known) clauses.Add(Phrase("unk.axial", string.Join("、", ch.Why)));
            clauses.AddRange(ch.Unknown);
            string field =
                    !m.HardwareUse                                              ? "h.d" :
                    wa != null && wa.W == null                                  ? "h.w" :
                    wa != null && (wa.Wo == null || wa.Wi == null)              ? "h.wo" : "h.u1";
            w.Info("N-KNP-CHAIN-UNKNOWN",
                   Phrase("N-KNP-CHAIN-UNKNOWN", string.Join("；", clauses)), field);
        }
    }

    /// <summary>
    /// Matches by phrase text, so it relies on `Phrase` returning the same string for the same key.
    /// </summary>
    private static bool IsWasherUnknown(string clause) =>
        clause == Phrase("unk.washerInner")
        || clause == Phrase("unk.washerOuterHead")
        || clause == Phrase("unk.washerOuter")
        || clause == Phrase("unk.washerInner2");

    // (4) 兜法诊断：无螺头×主材
    private static void CheckBoardFlush(KnobPullModel m, Collector w)
    {
        // Each position is judged on its own and tagged "flush:" plus its id, so one key is kept
        // per position.
        if (!m.BoardUse) return;
        foreach (var p in m.Positions)
        {
            KnobPullBoardContact c = p.Metrics.Board;
            // A knob passes an empty name so `PosPhrase` can choose between its two message keys.
            string at = m.Knob ? "" : p.Name;
            if (c.Area <= 1e-6)
            {
                m.FinalKeys.Add("flush:" + p.Id);
                w.Error("C-KNP-BOARD-FLUSH",
                        PosPhrase(at, "C-KNP-BOARD-FLUSH", "C-KNP-BOARD-FLUSH.2", R(m.Board.Dh, 2), R(m.Pocket.Dc, 2)),
                        m.Knob ? "k.dn" : "u.fx",
                        new(["b.Dh"], null, "flush:" + p.Id, Position: p.Id));
            }
            else if (c.Area / c.Full < 0.30)
            {
                // Reached only with area above 1e-6; warns when contact is below 30% of full,
                // shown as a whole percentage.
                w.Warn("N-KNP-BOARD-LOW",
                       PosPhrase(at, "N-KNP-BOARD-LOW", "N-KNP-BOARD-LOW.2",
                                 R(c.Area, 1), R(100 * c.Area / c.Full, 0)),
                       m.Knob ? "k.dn" : "u.fx", null, p.Id);
            }
        }
    }

    public static KnobPullGrip GripMeasure(KnobPullModel m)
    {
        // Knob results work from the head radii; S02 adds valley depth, polygon spans and a tip
        // margin using `RMax`.
        ArgumentNullException.ThrowIfNull(m);
        if (m.Knob)
        {
            double rmin = m.HeadRMin;
            double rmax = m.HeadRMax;
            if (m.Style == "S02")
            {
                // Spans come from the bounding box of the S02 head polygon built with a final
                // argument of 0.
                var (minX, maxX, minZ, maxZ) = KnobPullPolygons.Bounds(KnobPullPolygons.HeadPolygon(m.Style, m.D, m.Dm, m.Dv, m.N, 0));
                return new()
                {
                    RMin   = rmin,
                    RMax   = rmax,
                    Neck   = m.Dn / 2,
                    Surround = rmin - m.Dn / 2,
                    Margin = rmin - m.Re - m.Dn / 2 - m.Rf,
                    BackClearance = m.Hb,
                    BackAtFillet  = m.Hb - m.Rf,
                    Reach         = m.Hb + m.Th,
                    ValleyDepth   = (m.Dm - m.Dv) / 2,
                    Chord         = 2 * (m.Dm / 2) * Math.Sin(Math.PI / m.N),
                    MarginTip     = rmax - m.Re - m.Dn / 2 - m.Rf,
                    SpanX = maxX - minX, SpanZ = maxZ - minZ
                };
            }
            return new()
            {
                RMin   = rmin,
                RMax   = rmax,
                Neck   = m.Dn / 2,
                Surround = rmin - m.Dn / 2,
                Margin = rmin - m.Re - m.Dn / 2 - m.Rf,
                BackClearance = m.Hb,
                BackAtFillet  = m.Hb - m.Rf,
                Reach         = m.Hb + m.Th
            };
        }
        // For a pull, `Straight` is the opening less one `Ri` at each side.
        return new()
        {
            Opening       = m.P - m.Fx,
            Straight      = m.P - m.Fx - 2 * m.Ri,
            Under         = m.Yu,
            UnderAtFillet = m.Yu - m.Ri,
            Reach         = m.Yu + m.Bt
        };
    }

    /// <summary>手指可含。retreat = 指尖退缩量（生成器前移量），校验反算，默认 0。</summary>
    public static KnobPullFinger FingerCheck(KnobPullModel m, double retreat = 0)
    {
        // `Consider` keeps the largest penetration (−w) and the smallest clearance, each with the
        // part name that produced it.
        ArgumentNullException.ThrowIfNull(m);
        var (ft, fw, fd) = m.FingerInput;

        var r = new KnobPullFinger { Ft = ft, Fw = fw, Fd = fd };

        void Consider(double w, string name)
        {
            if (-w > r.Penetration) { r.Penetration = -w; r.HitName = name; }
            if (w < r.Clearance)    { r.Clearance   = w;  r.ClearanceName = name; }
        }

        if (m.Knob)
        {
            // S02 targets the tip or valley radius per `FingerTarget`; other styles use D/2.
            double rh = m.Style == "S02"
                        ? (m.FingerTarget == "tip" ? m.Dm / 2 : m.Dv / 2)
                        : m.D / 2;
            // The finger is a slab running to +x with a round end of radius ft/2 centred at (`rc`,
            // `yc`); e.g. rh=15, fd=10, ft=16, Hb=20 gives rt=5, rc=13, yc=12.
            double rt = rh - fd + retreat;
            double rc = rt + ft / 2;
            double yc = m.Hb - ft / 2;

            double SdCap(double x, double y) => (x < rc
                ? Math.Sqrt((x - rc) * (x - rc) + (y - yc) * (y - yc))
                : Math.Abs(y - yc)) - ft / 2;

            r.Rh = rh; r.RTip = rt; r.Rc = rc; r.Yc = yc;

            double rn = m.Dn / 2;
            double topF = m.Hb - m.Rf;
            // The neck wall x=rn is sampled at 81 heights from 0 to Hb−Rf.
            for (int i = 0; i <= 80; i++)
                Consider(SdCap(rn, topF * i / 80), Phrase("fpart.neck"));
            if (m.Rf > Eps)
                for (int i = 0; i <= 60; i++)
                {
                    // Sweeps a quarter arc from π to π/2 about (rn+Rf, Hb−Rf) in 61 steps.
                    double ph = Math.PI - (Math.PI / 2) * i / 60;
                    Consider(SdCap(rn + m.Rf + m.Rf * Math.Cos(ph), topF + m.Rf * Math.Sin(ph)), Phrase("fpart.fillet"));
                }
            // A tip reaching inside the neck radius counts as direct penetration, even if the
            // samples miss it.
            if (rt < rn - Eps) Consider(-(rn - rt), Phrase("fpart.neck"));
            // `Side` is snapshotted before the board term, so it excludes the board gap.
            r.Side = r.Clearance; r.SideName = r.ClearanceName;                       // 内部：保持原语义

            r.BoardGap = m.Hb - ft;
            Consider(m.Hb - ft, Phrase("fpart.board"));
        }
        else
        {
            double xi = m.Xi, yu = m.Yu, ri = m.Ri;
            double hx = fw / 2, hy = ft / 2;                                          // 指宽 × 指厚
            // `SdSt` is a rounded-rectangle signed distance centred at (0, yc), with corner radius
            // half the smaller finger dimension.
            double rr = Math.Min(ft, fw) / 2;
            double yc = yu - ft / 2;
            double SdSt(double x, double y) {
                double a = Math.Abs(x) - (hx - rr), b = Math.Abs(y - yc) - (hy - rr);
                return Math.Sqrt(Math.Pow(Math.Max(a, 0), 2) + Math.Pow(Math.Max(b, 0), 2)) + Math.Min(Math.Max(a, b), 0) - rr;
            }
            r.HalfWidth = hx; r.HalfThickness = hy; r.Round = rr; r.Yc = yc; r.YBottom = yu - ft; r.YTop = yu;

            // 左右指根侧壁（直段）
            for (int i = 0; i <= 60; i++)
            {
                // Both side walls at ±xi are sampled from 0 to yu−ri in 61 steps.
                double y = (yu - ri) * i / 60;
                Consider(SdSt(xi,  y), Phrase("fpart.footInL"));
                Consider(SdSt(-xi, y), Phrase("fpart.footInR"));
            }

            // 指根圆角
            if (ri > Eps)
                for (int i = 0; i <= 40; i++)
                {
                    // Each corner uses a quarter arc of radius ri centred ri inside the wall and
                    // below `yu`, so the straight walls run into it.
                    double ph = Math.PI / 2 - (Math.PI / 2) * i / 40;
                    double cl = Math.PI - (Math.PI / 2) * i / 40;
                    Consider(SdSt(xi - ri + ri * Math.Cos(ph), yu - ri + ri * Math.Sin(ph)), Phrase("fpart.roundL"));
                    Consider(SdSt(-xi + ri + ri * Math.Cos(cl), yu - ri + ri * Math.Sin(cl)), Phrase("fpart.roundR"));
                }

            // 指根底面（深入到 ≥ Fw 的部分）
            if (fw / 2 > xi + Eps)
                Consider(-(fw / 2 - xi), Phrase("fpart.foot"));

            r.Side = r.Clearance; r.SideName = r.ClearanceName;                       // 内部：保持原语义
            r.BoardGap = yu - ft;
            Consider(yu - ft, Phrase("fpart.board"));
        }

        return r;
    }

    private static void CheckGrip(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel m,
        Collector w)
    {
        // Grip is always measured; the finger check runs only when enabled.
        m.Grip = GripMeasure(m);
        if (m.FingerUse)
        {
            KnobPullFinger f = FingerCheck(m);
            m.Finger = f;
            // Penetration up to 5e-3 is tolerated. Beyond that it records a conflict, tags
            // "finger" and errors; otherwise clearance under 0.5 warns, shown floored at 0.
            if (f.Penetration > 5e-3)
            {
                m.Conflicts.Add(new KnobPullConflict("finger", null, null, null));
                m.FinalKeys.Add("finger");
                w.Error("C-KNP-FINGER-HIT",
                        Phrase("C-KNP-FINGER-HIT", R(f.Ft, 1), R(f.Fw, 1), R(f.Fd, 1), f.HitName, R(f.Penetration, 2)),
                        "f.d", new KnobPullIssueContext(new List<string> { "f.t" }, "fingerHit", "finger"));
            }
            else if (f.Clearance < 0.5 - Eps)
            {
                w.Warn("N-KNP-GRIP-CLOSE",
                       Phrase("N-KNP-GRIP-CLOSE", f.ClearanceName, R(Math.Max(0, f.Clearance), 2), R(0.5, 2)),
                       "f.d");
            }
        }
        else
        {
            w.Info("N-KNP-FINGER-OFF", Phrase("N-KNP-FINGER-OFF"), "f.t");
        }
    }

    /// <summary>
    /// For a pull, any id other than "L" maps to "e.xr"; a knob always maps to "e.xo".
    /// </summary>
    public static string ObstacleKey(KnobPullModel m, string positionId) =>
        !m.Knob ? (positionId == "L" ? "e.xl" : "e.xr") : "e.xo";
}
