/*
 * Checks the assembly and disassembly path of a picture frame for contact and collision, and
 * reports what it finds. Sequence lays out the named steps on a 0–100 timeline. StepRun with
 * IvPair, ScrewEv, WallEv and CornerEv turn geometry into events of kind "touch", "hit" or "unk",
 * whose Lo and Hi bound a stretch of travel within a step. Run builds the path through Core,
 * either once or, when a deviation is set, for a lower and an upper case that MergeDeviation
 * combines step by step; StepLabel then sets each step's state and label, and the optional context
 * receives errors, warnings and notes. At, View and Pose read model.Path at a time t and return
 * empty results when it is null. Every comparison uses the shared tolerance E.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Geometry;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PictureFrameParameterResolver;

namespace TorviNia.Geometry.Templates.PictureFrame
{
    public static partial class PictureFramePaths
    {
        /// <summary>
        /// Shared tolerance: a gap within E of zero counts as contact, and a gap below -E counts as
        /// overlap.
        /// </summary>
        const double E = 1e-7;
        /// <summary>
        /// Text helpers for numbers placed in messages; they pass the value to the resolver's R
        /// with 3 or 2 as the second argument.
        /// </summary>
        static string F3(double v) => PictureFrameParameterResolver.R(v, 3);
        static string F2(double v) => PictureFrameParameterResolver.R(v, 2);
        /// <summary>
        /// Margin added to the wall screw's length when WallEv sets the upper end (topBody) of the
        /// travel window that StgQ clips to.
        /// </summary>
        const double X = 2;

        /// <summary>
        /// Returns the timeline for a use. Only the exact string "wall" gets the wall sequence; any
        /// other value, null included, gets the sequence with mountIn/mountOut. Adjacent steps
        /// share their end values, so the steps cover 0–100 without gaps. The wall sequence splits
        /// 40–48 into wallTo/wallDown and 58–66 into wallUp/wallOff, which are the keys Pose looks
        /// up.
        /// </summary>
        public static IReadOnlyList<PictureFrameSeq> Sequence(string use)
        {
            // Builds one step from its start, its end and its key, with the display text taken
            // from the "seq." phrase for that key.
            PictureFrameSeq Q(double a, double b, string k) => new(a, b, k, PictureFrameParameterResolver.Phrase("seq." + k));
            if (use == "wall")
                return new[]
                {
                    Q(0,4,"prep"),Q(4,10,"nutIn"),Q(10,20,"photoIn"),Q(20,30,"backIn"),Q(30,35,"keepIn"),Q(35,40,"screwIn"),
                    Q(40,44,"wallTo"),Q(44,48,"wallDown"),Q(48,58,"use"),Q(58,62,"wallUp"),Q(62,66,"wallOff"),Q(66,71,"screwOut"),
                    Q(71,76,"keepOut"),Q(76,86,"backOut"),Q(86,96,"photoOut"),Q(96,100,"end")
                };
            return new[]
            {
                Q(0,4,"prep"),Q(4,10,"nutIn"),Q(10,20,"photoIn"),Q(20,30,"backIn"),Q(30,35,"keepIn"),Q(35,40,"screwIn"),
                Q(40,48,"mountIn"),Q(48,58,"use"),Q(58,66,"mountOut"),Q(66,71,"screwOut"),Q(71,76,"keepOut"),
                Q(76,86,"backOut"),Q(86,96,"photoOut"),Q(96,100,"end")
            };
        }

        /// <summary>
        /// Falls back to the raw key when no "proc." phrase exists, so unknown steps still show a
        /// readable name.
        /// </summary>
        public static string ProcName(string k) =>
            PictureFrameParameterResolver.Phrases.ContainsKey("proc." + k)
                ? PictureFrameParameterResolver.Phrase("proc." + k) : k;

        /// <summary>
        /// Lists every step except prep and end. The third value, named Duration, holds the
        /// midpoint of T0 and T1 rounded away from zero. For example, nutIn 4–10 gives 7, and
        /// keepIn 30–35 gives 32.5, which rounds to 33.
        /// </summary>
        public static IReadOnlyList<(string K, string Name, int Duration)> Actions(string use)
        {
            var list = new List<(string, string, int)>();
            list.AddRange(Sequence(use).Where(r => r.K is not "prep" and not "end")
                .Select(r => (r.K, ProcName(r.K), (int)Math.Round((r.T0 + r.T1) / 2, MidpointRounding.AwayFromZero))));
            return list;
        }

        static PictureFrameBox Bx(string n, double x0, double x1, double y0, double y1, double z0, double z1) => new(n, x0, x1, y0, y1, z0, z1);

        /// <summary>
        /// Returns the pieces of b that lie outside c. Each axis in turn cuts off the slab of cur
        /// below and above c, then narrows cur to the overlap, so later slabs inherit the narrowed
        /// extents and no two pieces overlap. For example, with b spanning x 0–10 and c spanning x
        /// 4–6 while covering b in y and z, the result is x 0–4 and x 6–10. If c encloses b, the
        /// list is empty.
        /// </summary>
        static List<PictureFrameBox> BoxSub(PictureFrameBox b, PictureFrameBox c)
        {
            // With no positive overlap on all three axes, b is returned whole rather than cut.
            if (!Enumerable.Range(0, 3).All(k => Math.Min(b.Hi(k), c.Hi(k)) > Math.Max(b.Lo(k), c.Lo(k)) + 1e-12))
                return new() { b };
            var parts = new List<PictureFrameBox>();
            var cur = b;
            for (int k = 0; k < 3; k++)
            {
                double lo = Math.Max(cur.Lo(k), c.Lo(k)), hi = Math.Min(cur.Hi(k), c.Hi(k));
                if (lo > cur.Lo(k) + 1e-12) parts.Add(With(cur, k, cur.Lo(k), lo));
                if (hi < cur.Hi(k) - 1e-12) parts.Add(With(cur, k, hi, cur.Hi(k)));
                // Narrowing cur here is what keeps the slabs cut on the next axis from repeating
                // volume already emitted.
                cur = With(cur, k, lo, hi);
            }
            return parts;
        }
        /// <summary>
        /// Copies the box with one axis range replaced; any k other than 0 or 1 is treated as z.
        /// </summary>
        static PictureFrameBox With(PictureFrameBox b, int k, double lo, double hi) => k switch
        {
            0 => b with { X0 = lo, X1 = hi },
            1 => b with { Y0 = lo, Y1 = hi },
            _ => b with { Z0 = lo, Z1 = hi }
        };

        /// <summary>
        /// Returns the first photo box, the first sheet box, the nut boxes and the source label
        /// taken from Bodies. When Dims or References is missing, it returns nulls, an empty nut
        /// list and "design".
        /// </summary>
        public static (PictureFrameBox? Bearing, PictureFrameBox? Sheet, IReadOnlyList<PictureFrameBox> Nut, string Src) ReferenceBoxes(PictureFrameModel model)
        {
            ArgumentNullException.ThrowIfNull(model);
            if (model.Dims == null || model.References == null) return (null, null, Array.Empty<PictureFrameBox>(), "design");
            var bodies = Bodies(model);
            return (bodies.Photo.FirstOrDefault(), bodies.Sheet.FirstOrDefault(), bodies.Nut, bodies.Ph.Src);
        }

        /// <summary>
        /// Five base boxes: a floor flagged Stop that spans Ls and sits 60 below YS0, and front,
        /// rear and two end walls that reach 400 above YS0. The walls carry a Top value built from
        /// two ratios over CT, which IvPair later uses to cap y travel.
        /// </summary>
        static List<PictureFrameBox> BaseBoxes(PictureFrameDims m)
        {
            var top = ((m.Ztop - m.Zo) / m.CT, m.ST / m.CT);
            return new()
            {
                Bx(PictureFrameParameterResolver.Phrase("obj.baseFloor"), -m.Ls/2, m.Ls/2, m.YS0-60, m.YS0, m.ZSf, m.ZSr) with { Stop=true },
                Bx(PictureFrameParameterResolver.Phrase("obj.baseFront"), -m.Lb/2, m.Lb/2, m.YS0-60, m.YS0+400, m.ZSf-60, m.ZSf) with { Top=top },
                Bx(PictureFrameParameterResolver.Phrase("obj.baseRear"), -m.Lb/2, m.Lb/2, m.YS0-60, m.YS0+400, m.ZSr, m.ZSr+60) with { Top=top },
                Bx(PictureFrameParameterResolver.Phrase("obj.baseEndL"), -m.Lb/2, -m.Ls/2, m.YS0-60, m.YS0+400, m.ZSf, m.ZSr) with { Top=top },
                Bx(PictureFrameParameterResolver.Phrase("obj.baseEndR"), m.Ls/2, m.Lb/2, m.YS0-60, m.YS0+400, m.ZSf, m.ZSr) with { Top=top }
            };
        }

        /// <summary>
        /// For box a moving along axis ax past fixed box b, returns the range of a's displacement
        /// over which the two overlap, or null if they miss. On the other two axes, a gap above E
        /// rules out contact, and a gap within E marks the boxes as flush. For example, with a at x
        /// 0–10 and b at x 15–20, the range is 5 to 20. The kind is "touch" when the boxes are
        /// flush or the range shrinks to a point, and "hit" otherwise.
        /// </summary>
        internal static (string? Kind, double Lo, double Hi)? IvPair(PictureFrameBox a, PictureFrameBox b, int ax)
        {
            bool adj = false;
            for (int k = 0; k < 3; k++)
            {
                if (k == ax) continue;
                double g = Dec(Math.Max(b.Lo(k) - a.Hi(k), a.Lo(k) - b.Hi(k)));
                if (g > E) return null;
                if (g >= -E) adj = true;
            }
            double lo0 = b.Lo(ax), hi0 = b.Hi(ax);
            // Moving along y into a box with a sloped Top, the upper end is capped at the highest
            // point the slope reaches over the z overlap: the far z end for a rising slope and the
            // near end for a falling one.
            if (ax == 1 && b.Top is { } t)
            {
                double ov0 = Math.Max(a.Z0, b.Z0), ov1 = Math.Min(a.Z1, b.Z1);
                hi0 = Math.Min(hi0, t.Z0 + t.Sl * (t.Sl >= 0 ? ov1 : ov0));
            }
            double lo = Dec(lo0 - a.Hi(ax)), hi = Dec(hi0 - a.Lo(ax));
            // An inverted range means no displacement brings the boxes together.
            if (hi < lo - E) return null;
            return ((adj || hi - lo <= E) ? "touch" : "hit", lo, hi);
        }

        // One movement over one coordinate.
        internal static List<PictureFrameEvent> StepRun(IReadOnlyList<PictureFrameBox> movers, IReadOnlyList<PictureFrameBox> fixedBoxes,
            int ax, double sA, double sB)
        {
            // The travel is ordered first, so a step may run sA→sB in either direction.
            double cA = Math.Min(sA, sB), cB = Math.Max(sA, sB);
            var outs = new List<PictureFrameEvent>();
            foreach (var a in movers)
                foreach (var bm in fixedBoxes)
                {
                    var iv = IvPair(a, bm, ax);
                    if (iv == null) continue;
                    (string? boundary, double lo, double hi) = iv.Value;
                    // Clips the overlap range to the travel. The unclipped ends stay in Rlo/Rhi,
                    // so later code can tell whether contact continues beyond the step.
                    double kLo = Math.Max(lo, cA), kHi = Math.Min(hi, cB);
                    if (kLo > kHi + E) continue;
                    // A hit is recorded only when it covers more than E of travel and the overlap
                    // neither starts at the far end nor ends at the near end of the travel. Every
                    // other contact is recorded as a touch.
                    if (boundary == "hit" && kHi - kLo > E && !(lo >= cB - E) && !(hi <= cA + E))
                    {
                        outs.Add(new PictureFrameEvent
                        {
                            Kind = "hit", A = a.N, B = bm.N, Lo = kLo, Hi = kHi, Rlo = lo, Rhi = hi
                        });
                    }
                    else
                    {
                        // A point contact is one at zero displacement, meaning the parts already
                        // meet at the step's start position.
                        bool point = Math.Abs(kLo) <= E && Math.Abs(kHi) <= E;
                        // The touch is marked expected when either box has Exp set, or when a
                        // start-position contact involves a Stop box or a Seat mover; GroupE and
                        // the checks in Run skip expected touches.
                        bool exp = bm.Exp || a.Exp || point && (bm.Stop || a.Seat);
                        outs.Add(new PictureFrameEvent
                        {
                            Kind = "touch", A = a.N,
                            B = a.Seat && point ? PictureFrameParameterResolver.Phrase("obj.keepSeat") : bm.N,
                            Lo = kLo, Hi = kHi, Exp = exp, Stop = bm.Stop
                        });
                    }
                }
            return outs;
        }

        // ---------------- screw checks ----------------
        private static (List<PictureFrameEvent> Ev, List<PictureFrameNote> Notes, double? Hw) ScrewEv(PictureFrameModel model)
        {
            var m = model.Dims!;
            var rr = model.References!.Hw;
            var evs = new List<PictureFrameEvent>();
            var notes = new List<PictureFrameNote>();
            if (!rr.Use) { notes.Add(new PictureFrameNote("off", PictureFrameParameterResolver.Phrase("note.screwOff"), false)); return (evs, notes, null); }
            if (!rr.Ok || rr["sd"] == null || rr["hD"] == null || rr["L"] == null)
            { notes.Add(new PictureFrameNote("unk", PictureFrameParameterResolver.Phrase("note.screwUnk"), false)); return (evs, notes, null); }
            double sd = rr["sd"]!.Value, hD = rr["hD"]!.Value, L = rr["L"]!.Value;
            // Derives the screw's start depth S from the top YKt, the counterbore Cb and the
            // length L. For example, YKt 10, Cb 2 and L 6 give q 8, S 2 and topBody 10.
            double q = m.YKt - m.Cb;
            double S = q - L;
            double topBody = m.YKt + 2 - S;
            // Radial clearance between the hole Hd and the shaft sd; zero or less means the shaft
            // rubs or binds.
            double len = Dec((m.Hd - sd) / 2);
            // Both sides get the same checks; sg only selects the R or L names.
            foreach (var sg in new[] { 1, -1 })
            {
                string side = sg > 0 ? "R" : "L";
                string pShaft = PictureFrameParameterResolver.Phrase("obj.screw" + side);
                string pHead = PictureFrameParameterResolver.Phrase("obj.screwHead" + side);
                string pEnd = PictureFrameParameterResolver.Phrase("obj.screwEnd" + side);
                // With negative clearance the shaft hits the hole over the clipped depth. An end
                // stays open (infinite) when it was not clipped by 0 or topBody. Clearance within
                // E gives a touch instead.
                if (len <= E)
                {
                    double bLo = m.YHb - q, bHi = m.YKt - S;
                    double jl = Math.Max(0, bLo), jh = Math.Min(topBody, bHi);
                    if (jh > jl + E)
                        evs.Add(len < -E
                            ? new PictureFrameEvent { Kind = "hit", A = pShaft, B = PictureFrameParameterResolver.Phrase("obj.screwHole"), Lo = jl, Hi = jh,
                                Rlo = bLo > 0 ? bLo : double.NegativeInfinity, Rhi = bHi < topBody ? bHi : double.PositiveInfinity }
                            : new PictureFrameEvent { Kind = "touch", A = pShaft, B = PictureFrameParameterResolver.Phrase("obj.screwHole"), Lo = jl, Hi = jh });
                }
                // When a counterbore exists and the head is wider than its diameter Cd by more
                // than 2E, the head hits it over the first Cb of travel.
                if (m.Cb > E && ((hD - m.Cd) / 2) > E)
                    evs.Add(new PictureFrameEvent { Kind = "hit", A = pHead, B = PictureFrameParameterResolver.Phrase("obj.cb"), Lo = 0, Hi = Math.Min(topBody, m.Cb),
                        Rlo = double.NegativeInfinity, Rhi = m.Cb < topBody ? m.Cb : double.PositiveInfinity });
                // The head seating on the keep is always added as an expected zero-travel touch.
                evs.Add(new PictureFrameEvent { Kind = "touch", A = pHead, B = PictureFrameParameterResolver.Phrase(m.Cb > E ? "obj.keepTopCb" : "obj.keepTop"), Lo = 0, Hi = 0, Exp = true });
                // A screw end deeper than the hole bottom YHb hits for YHb − S of travel, while an
                // end exactly at YHb only touches at zero.
                if (S < m.YHb - E)
                    evs.Add(new PictureFrameEvent { Kind = "hit", A = pEnd, B = PictureFrameParameterResolver.Phrase("obj.holeBottom"), Lo = 0, Hi = m.YHb - S,
                        Rlo = double.NegativeInfinity, Rhi = m.YHb - S });
                else if (Math.Abs(S - m.YHb) <= E)
                    evs.Add(new PictureFrameEvent { Kind = "touch", A = pEnd, B = PictureFrameParameterResolver.Phrase("obj.holeBottom"), Lo = 0, Hi = 0 });
            }
            notes.Add(new PictureFrameNote("ok", PictureFrameParameterResolver.Phrase("note.screwOk"), false));
            return (evs, notes, topBody);
        }

        // ---------------- wall screw checks ----------------
        private static (List<PictureFrameEvent> Ev, List<PictureFrameNote> Notes, PictureFrameWallScrew Wall, double TopBody) WallEv(PictureFrameModel model, string? k)
        {
            var m = model.Dims!;
            var w = PictureFrameMountChecks.WallScrew(model);
            var evs = new List<PictureFrameEvent>();
            var notes = new List<PictureFrameNote>();
            if (w.State != "ok")
            {
                notes.Add(new PictureFrameNote(w.State, w.Why, false));
                return (evs, notes, w, 0);
            }
            // pdOw is the uncertainty applied to depth checks, and pdOw2, its half, is applied to
            // side clearances.
            double topBody = w.Lu + w.HH + X;
            double pdOw = w.E, pdOw2 = w.E / 2;
            // gZ is the depth clearance between the pocket bottom (Tl + Hp) and the screw head (Lu
            // + HH); negative means the head bottoms out.
            double gZ = Dec(m.Tl + m.Hp - w.Lu - w.HH);
            string botWho = PictureFrameParameterResolver.Phrase("obj.pocketBottomD", F2(m.Hp));
            var kg = w.K;
            // Index 0 is the right screw at +Kx and index 1 is the left one at −Kx.
            var xs = new[] { m.Kx, -m.Kx };
            for (int i = 0; i < xs.Length; i++)
            {
                double ox = xs[i];
                string side = i == 0 ? "R" : "L";
                string headName = PictureFrameParameterResolver.Phrase("obj.wsHead" + side);
                string shaftName = PictureFrameParameterResolver.Phrase("obj.wsShaft" + side);
                double cx = ox + (i == 1 ? -w.D : w.D);
                // The left side recomputes the key geometry at its own x, while the right side
                // reuses w.K.
                var kgx = i == 1 ? PictureFrameMountChecks.KeyGeo(m, ox) : kg;
                if (k is "wallTo" or "wallOff")
                {
                    // Entry is checked at one point, the screw centre at the key height Ky. The
                    // signed distances from the keyhole union and from the pocket, less the head
                    // or shaft radius, give the side clearances that Stg turns into events.
                    var p = (cx, m.Ky);
                    double hs = Dec(PictureFrameMountChecks.KeyUnionSd(m, ox, p, kgx) - w.Rh);
                    double ss = Dec(PictureFrameMountChecks.KeyUnionSd(m, ox, p, kgx) - w.Rs);
                    double ps = Dec(PictureFrameMountChecks.PocketSd(m, ox, p) - w.Rh);
                    Stg(hs, headName, PictureFrameParameterResolver.Phrase("obj.earEntryD", F2(m.De)), w.Lu - m.Tl, w.Lu + w.HH, true, true);
                    Stg(ss, shaftName, PictureFrameParameterResolver.Phrase("obj.earEntry"), -1, w.Lu, false, true);
                    Stg(ps, headName, PictureFrameParameterResolver.Phrase("obj.pocketW", F2(m.Wp)), w.Lu - m.Tl - m.Hp, w.Lu + w.HH - m.Tl, true, true);
                    string? state = step(gZ, pdOw);
                    // A certain pocket-bottom hit runs from −∞ to −(gZ + pdOw). When an
                    // uncertainty exists, Thi is false, so the upper end is not reported as a
                    // touch.
                    if (state == "hit" && -(gZ + pdOw) > E)
                        StgQ(new PictureFrameEvent { Kind = "hit", A = headName, B = botWho,
                            Rlo = double.NegativeInfinity, Rhi = -(gZ + pdOw), Thi = pdOw <= E ? null : false });
                    // When the uncertainty band reaches zero, the stretch from −(gZ + pdOw) to
                    // −(gZ − pdOw) is reported as unknown rather than as a hit or a touch.
                    if (pdOw > E && gZ - pdOw <= E)
                        StgQ(new PictureFrameEvent { Kind = "unk", A = headName, B = botWho, Rlo = -(gZ + pdOw), Rhi = -(gZ - pdOw) });
                    else if (state == "touch")
                        evs.Add(new PictureFrameEvent { Kind = "touch", A = headName, B = PictureFrameParameterResolver.Phrase("obj.pocketBottom"), Lo = 0, Hi = 0 });
                }
                else
                {
                    // The slide runs over travel yb to 0, where yb is the distance from the key
                    // height to the final position Yf.
                    double yb = m.Ky - w.Yf;
                    double gKey = Dec(w.Lu - m.Tl);
                    // If the screw does not seat, the shaft hits the slot over the whole slide
                    // unless the side clearance falls inside the uncertainty.
                    if (!w.Ok)
                    {
                        evs.Add(new PictureFrameEvent
                        {
                            Kind = step(m.Ws / 2 - w.Rs - w.Ad, pdOw2) == "unk" ? "unk" : "hit",
                            A = shaftName, B = PictureFrameParameterResolver.Phrase("obj.slotW", F2(m.Ws)), Lo = yb, Hi = 0, Rlo = double.NegativeInfinity, Rhi = double.PositiveInfinity
                        });
                    }
                    else
                    {
                        // tailN is the height where the round key opening of radius R narrows to
                        // the slot half-width Rw, namely Ky + √(R² − Rw²). For example, R 5 and Rw
                        // 3 give Ky + 4. When R ≤ Rw, it stays at Ky.
                        double tailN = kgx.R > kgx.Rw ? m.Ky + Math.Sqrt(kgx.R * kgx.R - kgx.Rw * kgx.Rw) : m.Ky;
                        double tailLo = Math.Max(m.Ky, tailN), tailHi = Math.Min(m.Ky + m.Lk, w.Yf);
                        var s1 = step(Dec(m.Ws / 2 - w.Rs - w.Ad), pdOw2);
                        // Only touch or unknown side contact is recorded along the slot tail,
                        // shifted by −Yf into travel; a side hit here adds nothing.
                        if (s1 != null && s1 != "hit" && tailHi >= tailLo - E)
                            evs.Add(new PictureFrameEvent
                            {
                                Kind = s1, A = shaftName, B = PictureFrameParameterResolver.Phrase(s1 == "unk" ? "obj.slot" : "obj.slotSide"),
                                Lo = Dec(tailLo - w.Yf), Hi = Dec(tailHi - w.Yf)
                            });
                        var s2 = step(Dec(m.Wp / 2 - w.Rh - w.Ad), pdOw2);
                        if (s2 == "hit")
                            evs.Add(new PictureFrameEvent { Kind = "hit", A = headName, B = PictureFrameParameterResolver.Phrase("obj.pocketSide"), Lo = yb, Hi = 0, Rlo = double.NegativeInfinity, Rhi = double.PositiveInfinity });
                        else if (s2 != null)
                            evs.Add(new PictureFrameEvent { Kind = s2, A = headName, B = PictureFrameParameterResolver.Phrase("obj.pocketSide"), Lo = yb, Hi = 0 });
                        var s3 = step(gZ, pdOw);
                        // Pocket-bottom contact lasts for the whole slide and is marked Persist,
                        // so Run and StepLabel treat it as a standing condition of the wall mount.
                        if (s3 != null)
                            evs.Add(s3 == "hit" ? new PictureFrameEvent { Kind = s3, A = headName, B = botWho, Lo = yb, Hi = 0, Persist = true, Pw = PictureFrameParameterResolver.Phrase("pw.wall"), Rlo = double.NegativeInfinity, Rhi = double.PositiveInfinity }
                                : new PictureFrameEvent { Kind = s3, A = headName, B = s3 == "touch" ? PictureFrameParameterResolver.Phrase("obj.pocketBottom") : botWho, Lo = yb, Hi = 0, Persist = true, Pw = PictureFrameParameterResolver.Phrase("pw.wall") });
                        var s4 = step(gKey, pdOw);
                        if (s4 != null)
                        {
                            double dyLo = yb, dyHi = 0;
                            double Sd(double s) => PictureFrameMountChecks.KeyUnionSd(m, ox, (cx, w.Yf + s), kgx) - w.Rh;
                            // Only when the head is still inside the key union at the final
                            // position is the crossing located. Bisection keeps Sd(dyHi) < 0, and
                            // 100 halvings shrink the interval far below E. If Sd(yb) is also
                            // negative, dyHi converges to yb.
                            if (Sd(dyHi) < 0)
                            {
                                for (int it = 0; it < 100; it++) { double mid = (dyLo + dyHi) / 2; if (Sd(mid) < 0) dyHi = mid; else dyLo = mid; }
                                string why = s4 == "hit" ? PictureFrameParameterResolver.Phrase("obj.earUnder", F2(w.Lu), F2(m.Tl))
                                    : s4 == "unk" ? PictureFrameParameterResolver.Phrase("obj.earUnderUnk", F3(w.Lu), F3(pdOw), F2(m.Tl))
                                    : PictureFrameParameterResolver.Phrase("obj.earFlush");
                                evs.Add(s4 == "hit" ? new PictureFrameEvent { Kind = s4, A = headName, B = why, Lo = Dec(dyHi), Hi = 0, Rlo = Dec(dyHi), Rhi = double.PositiveInfinity } : new PictureFrameEvent { Kind = s4, A = headName, B = why, Lo = Dec(dyHi), Hi = 0 });
                            }
                        }
                        // EndS and EndH within E mean the shaft or head ends flush at the top.
                        // Flush contact counts as expected only for a shaft on a "slot" piece.
                        bool bUne = Math.Abs(w.EndS) <= E, touchS = Math.Abs(w.EndH) <= E;
                        bool expNorm = bUne && w.Piece == "slot";
                        // The end text note is added once, on the right side.
                        if (i == 0) notes.Add(new PictureFrameNote("info", PictureFrameMountChecks.WallEndText(w), false));
                        if (bUne)
                            evs.Add(new PictureFrameEvent { Kind = "touch", A = shaftName, B = PictureFrameParameterResolver.Phrase(expNorm ? "obj.slotTop" : w.Piece == "corner" ? "obj.slotCorner" : "obj.entryEdge"), Lo = 0, Hi = 0, Exp = expNorm });
                        if (touchS)
                            evs.Add(new PictureFrameEvent { Kind = "touch", A = headName, B = PictureFrameParameterResolver.Phrase(expNorm ? "obj.pocketTopBoth" : bUne ? "obj.pocketTopShaft" : "obj.pocketTopHead"), Lo = 0, Hi = 0, Exp = expNorm });
                    }
                }
            }
            return (evs, notes, w, topBody);

            // Classifies a gap g with uncertainty u. "unk" applies only when some uncertainty
            // exists and |g| ≤ u + E; otherwise below −E is "hit", within E is "touch", and
            // anything larger is null. For example, with pdOw 0.1 and u 0.05, g −0.03 gives "unk"
            // and g −0.2 gives "hit".
            string? step(double g, double u) => pdOw > E && Math.Abs(g) <= u + E ? "unk" : g < -E ? "hit" : g <= E ? "touch" : null;

            // Clips an event's range to the window 0 to topBody and drops it if nothing is left.
            // An unknown event may shrink to a single point, but other kinds need more than E of
            // length.
            void StgQ(PictureFrameEvent o)
            {
                var ix = o with { Rlo = Dec(o.RL), Rhi = Dec(o.RH) };
                double kLo = Math.Max(ix.RL, 0), kHi = Math.Min(ix.RH, topBody);
                if (ix.Kind == "unk" ? kHi < kLo - E : kHi < kLo + E) return;
                evs.Add(ix with { Lo = kLo, Hi = kHi });
            }

            // Turns a gap into events over the range lo0 to hi0, where sl and sh say whether the
            // low and high ends carry the pdOw uncertainty. A certain hit is shrunk by that
            // uncertainty and flanked by unknown bands across each uncertain end. When the shrunk
            // range would vanish, one widened unknown event replaces it.
            void Stg(double g, string a, string b, double lo0, double hi0, bool sl, bool sh)
            {
                string? st = step(g, pdOw2);
                if (st == null) return;
                double eL = sl ? pdOw : 0, eH = sh ? pdOw : 0;
                if (st == "touch") StgQ(new PictureFrameEvent { Kind = "touch", A = a, B = b, Rlo = lo0, Rhi = hi0 });
                else if (st == "unk" || hi0 - eH <= lo0 + eL + E) StgQ(new PictureFrameEvent { Kind = "unk", A = a, B = b, Rlo = lo0 - eL, Rhi = hi0 + eH });
                else
                {
                    // Tlo and Thi are true only for an end without an uncertainty band, so only
                    // those ends may show as a touch.
                    StgQ(new PictureFrameEvent { Kind = "hit", A = a, B = b, Rlo = lo0 + eL, Rhi = hi0 - eH, Tlo = eL <= E, Thi = eH <= E });
                    if (eL > E) StgQ(new PictureFrameEvent { Kind = "unk", A = a, B = b, Rlo = lo0 - eL, Rhi = lo0 + eL });
                    if (eH > E) StgQ(new PictureFrameEvent { Kind = "unk", A = a, B = b, Rlo = hi0 - eH, Rhi = hi0 + eH });
                }
            }
        }

        // ---------------- corner checks ----------------
        private static List<PictureFrameEvent> CornerEv(PictureFrameDims m, PictureFramePathPhoto ph)
        {
            // Nothing is checked without a corner radius, or when Rel is set and Rr already
            // reaches Rc.
            if (m.Rc <= E || (m.Rel && m.Rr >= m.Rc - E)) return new();
            var evs = new List<PictureFrameEvent>();
            double pr = m.Pr;
            // Signed distance from the rounded pocket outline of width Sw, height Sh and radius
            // Rc, whose centre sits Sh above YP0.
            double SdPic(double x, double y) => PictureFrameShapes.SdRR(x, y, 0, m.YP0 + m.Sh, m.Sw / 2, m.Sh, m.Rc);
            foreach (var sg in new[] { 1, -1 })
            {
                // Each photo corner is treated as a circle of radius pr at the photo's side and
                // bottom edges.
                double px = sg * (ph.W / 2 - pr), py = m.YP0 + pr;
                double f(double s) => SdPic(px, py + s) - pr;
                // A corner circle already inside the pocket at zero travel needs no event.
                if (f(0) >= -E) continue;
                // Bisection keeps f(lo) < 0 and f(hi) ≥ 0. The upper start is Rc + 1, widened to
                // Sh if the corner is still outside there, and after 80 halvings hi gives the
                // travel at which the corner clears.
                double lo = 0, hi = m.Rc + 1; if (f(hi) < 0) hi = m.Sh;
                for (int it = 0; it < 80; it++) { double mid = (lo + hi) / 2; if (f(mid) < 0) lo = mid; else hi = mid; }
                evs.Add(new PictureFrameEvent
                {
                    Kind = "hit", A = PictureFrameParameterResolver.Phrase(sg > 0 ? "obj.photoCornerR" : "obj.photoCornerL"),
                    B = PictureFrameParameterResolver.Phrase("obj.pocketCorner", F2(m.Rc)),
                    Lo = 0, Hi = Dec(hi), Rlo = double.NegativeInfinity, Rhi = Dec(hi)
                });
            }
            return evs;
        }

        /// <summary>
        /// Text before the first '·', or the whole name when there is none.
        /// </summary>
        static string BaseName(string n) { int j = n.IndexOf('·'); return j < 0 ? n : n.Substring(0, j); }

        static readonly string[] StopKeys = new[] { "obj.keepBar", "obj.pocketStop", "obj.railStop", "obj.baseFloor", "obj.wall" };

        /// <summary>
        /// Groups events by Pair with ordinal keys, keeping their order and leaving out expected
        /// touches, which MergeDeviation carries over separately.
        /// </summary>
        static Dictionary<string, List<PictureFrameEvent>> GroupE(IReadOnlyList<PictureFrameEvent> arr)
        {
            var idx = new Dictionary<string, List<PictureFrameEvent>>(StringComparer.Ordinal);
            foreach (var x in arr)
            {
                if (x.Kind is "touch" && x.Exp) continue;
                if (!idx.TryGetValue(x.Pair, out var l)) { l = new(); idx[x.Pair] = l; }
                l.Add(x);
            }
            return idx;
        }
        /// <summary>
        /// State of a pair's events at travel s: 0 clear, 1 touch, 2 hit, 3 unknown, with the
        /// highest code winning. Olo/Ohi make an unknown range exclusive at that end. A hit counts
        /// as 2 strictly inside RL..RH and as 1 at an end unless Tlo/Thi is false there.
        /// </summary>
        static int StAt(List<PictureFrameEvent> evs, double s)
        {
            int s0 = 0;
            foreach (var x in evs)
            {
                if (x.Kind == "unk") { if ((x.Olo ? s > x.RL + E : s >= x.RL - E) && (x.Ohi ? s < x.RH - E : s <= x.RH + E)) s0 = 3; }
                else if (x.Kind == "hit")
                {
                    if (s > x.RL + E && s < x.RH - E) s0 = Math.Max(s0, 2);
                    else if ((Math.Abs(s - x.RL) <= E && x.Tlo != false) || (Math.Abs(s - x.RH) <= E && x.Thi != false)) s0 = Math.Max(s0, 1);
                }
                else if (s >= x.Lo - E && s <= x.Hi + E) s0 = Math.Max(s0, 1);
            }
            return s0;
        }
        /// <summary>
        /// True when the event is already in contact at zero travel. An event without Rlo is tested
        /// on Lo/Hi, while one with Rlo must strictly contain 0 in RL..RH.
        /// </summary>
        static bool Stop1(PictureFrameEvent x) => !x.Rlo.HasValue ? x.Lo <= E && x.Hi >= -E : x.RL < -E && x.RH > E;

        /// <summary>
        /// Combines the events of the lower and upper deviation runs of one step, whose times run
        /// t0 to t1. Expected touches are taken from the lower run only. Pairs whose event lists
        /// are equal keep the lower list. For the rest, the state is sampled on both sides, and
        /// each stretch of equal result becomes one hit, touch or unknown event.
        /// </summary>
        internal static List<PictureFrameEvent> MergeDeviation(IReadOnlyList<PictureFrameEvent> lower, IReadOnlyList<PictureFrameEvent> upper, string why, double t0, double t1)
        {
            var dc = lower.Where(x => x.Kind == "touch" && x.Exp).ToList();
            var ga = GroupE(lower);
            var gb = GroupE(upper);
            var pairs = new List<string>();
            foreach (var x in lower) if (!(x.Kind == "touch" && x.Exp) && !pairs.Contains(x.Pair)) pairs.Add(x.Pair);
            foreach (var x in upper) if (!(x.Kind == "touch" && x.Exp) && !pairs.Contains(x.Pair)) pairs.Add(x.Pair);
            foreach (var pr in pairs)
            {
                var ar = ga.GetValueOrDefault(pr) ?? new();
                var brr = gb.GetValueOrDefault(pr) ?? new();
                if (ar.SequenceEqual(brr)) { dc.AddRange(ar); continue; }
                var head = ar.Count > 0 ? ar[0] : brr[0];
                var tpl = new PictureFrameEvent { Kind = head.Kind, A = head.A, B = head.B, Persist = head.Persist, Pw = head.Pw, Env = head.Env };
                // Breakpoints are t0, t1 and every finite end of both runs' events, sorted and
                // merged when closer than E.
                var bp = new List<double> { t0, t1 };
                foreach (var x in ar.Concat(brr))
                    foreach (double v in new[] { x.RL, x.RH, x.Lo, x.Hi })
                        if (double.IsFinite(v)) bp.Add(v);
                bp.Sort();
                var cp = new List<double>();
                foreach (double v in bp) if (cp.Count == 0 || v - cp[^1] > E) cp.Add(v);
                var samples = new List<(double S, bool Pt, double Lo, double Hi, int A, int B, string L)>();
                void Sample(double s, bool pt, double lo, double hi)
                {
                    int sa = StAt(ar, s), sb = StAt(brr, s);
                    // Equal states keep their name. If either side is unknown the label is "u0";
                    // otherwise a difference involving a hit is "uh", and any other difference is
                    // "ut". For example, sa 0 and sb 1 give "ut", while sa 1 and sb 2 give "uh".
                    string lb = sa == 3 || sb == 3 ? "u0" : sa == sb ? (new[] { "clear", "touch", "hit" })[sa]
                        : sb == 2 || sa == 2 ? "uh" : "ut";
                    samples.Add((s, pt, lo, hi, sa, sb, lb));
                }
                // One sample before the first breakpoint, one at each breakpoint and one in each
                // gap (or past the last) cover every distinct stretch.
                Sample(cp[0] - 1, false, double.NegativeInfinity, cp[0]);
                for (int s = 0; s < cp.Count; s++)
                {
                    double nH = s + 1 < cp.Count ? cp[s + 1] : double.PositiveInfinity;
                    Sample(cp[s], true, cp[s], cp[s]);
                    Sample(double.IsFinite(nH) ? (cp[s] + nH) / 2 : cp[s] + 1, false, cp[s], nH);
                }
                // If the lower run shows more contact than the upper one anywhere, the runs are
                // not nested. The pair then becomes one unknown event spanning all its ranges,
                // clipped to t0..t1.
                if (samples.Any(q => q.A != 3 && q.B != 3 && q.A > q.B))
                {
                    double zLo = ar.Concat(brr).Min(x => x.RL), zHi = ar.Concat(brr).Max(x => x.RH);
                    double aLo = Math.Max(zLo, t0), aHi = Math.Min(zHi, t1);
                    if (aHi >= aLo - E)
                        dc.Add(tpl with { Kind = "unk", Lo = aLo, Hi = aHi, Rlo = zLo, Rhi = zHi, Why = why + PictureFrameParameterResolver.Phrase("dev.hit"), Note = PictureFrameParameterResolver.Phrase("dev.notNested") });
                    continue;
                }
                var runs = new List<(string T, int C0, int C1, double Lo, double Hi, bool Pc0, bool Pc1, (double L, double H, bool W) Clip)>();
                for (int k = 0; k < samples.Count; k++)
                {
                    // Consecutive samples with the same label are joined into one run.
                    if (runs.Count > 0 && runs[^1].T == samples[k].L) { var lr = runs[^1]; lr.C1 = k; runs[^1] = lr; }
                    else runs.Add((samples[k].L, k, k, 0, 0, false, false, (0, 0, false)));
                }
                for (int j = 0; j < runs.Count; j++)
                {
                    var r = runs[j];
                    var fS = samples[r.C0]; var lS = samples[r.C1];
                    // A run bounded by a point sample ends at that value; one bounded by a gap
                    // sample extends to the gap's open end, which Pc0/Pc1 record.
                    double rLo = fS.Pt ? fS.S : fS.Lo, rHi = lS.Pt ? lS.S : lS.Hi;
                    bool pc0 = !fS.Pt, pc1 = !lS.Pt;
                    double kLo = Math.Max(rLo, t0), kHi = Math.Min(rHi, t1);
                    // A hit run is kept if it overlaps t0..t1 inside. Touch and unknown runs need
                    // a non-empty clipped range that is not merely an open end resting on t0 or
                    // t1.
                    bool whole = r.T == "hit" ? rLo < t1 - E && rHi > t0 + E
                               : r.T != "clear" && kHi >= kLo - E && !(pc0 && rLo >= t1 - E) && (!pc1 || !(rHi <= t0 + E));
                    runs[j] = (r.T, r.C0, r.C1, rLo, rHi, pc0, pc1, (kLo, kHi, whole));
                }
                for (int j = 0; j < runs.Count; j++)
                {
                    var r = runs[j];
                    if (!r.Clip.W) continue;
                    var prv = j > 0 ? runs[j - 1] : default;
                    bool hasPrv = j > 0;
                    var nxt = j + 1 < runs.Count ? runs[j + 1] : default;
                    bool hasNxt = j + 1 < runs.Count;
                    if (r.T == "hit")
                        dc.Add(tpl with { Kind = "hit", Lo = r.Clip.L, Hi = r.Clip.H, Rlo = r.Lo, Rhi = r.Hi,
                            Tlo = hasPrv && prv.T == "touch", Thi = hasNxt && nxt.T == "touch" });
                    else if (r.T == "touch")
                    {
                        // A single-point touch beside a kept hit is dropped, since the hit's
                        // touching end already covers it.
                        if (!(r.C0 == r.C1 && ((hasPrv && prv.T == "hit" && prv.Clip.W) || (hasNxt && nxt.T == "hit" && nxt.Clip.W))))
                            dc.Add(tpl with { Kind = "touch", Lo = r.Clip.L, Hi = r.Clip.H });
                    }
                    else dc.Add(tpl with { Kind = "unk", Lo = r.Clip.L, Hi = r.Clip.H, Rlo = r.Lo, Rhi = r.Hi, Olo = r.Pc0, Ohi = r.Pc1, Why = r.T == "u0" ? null : why + PictureFrameParameterResolver.Phrase(r.T == "ut" ? "dev.touch" : "dev.hit") });
                }
            }
            return dc;
        }

        internal static PictureFramePath Run(PictureFrameModel model, PictureFrameEvaluator.Ctx? c)
        {
            ArgumentNullException.ThrowIfNull(model);
            var rr = model.References;
            // The deviation is used only when Pm is enabled, valid and has w, h and t.
            double dev = rr.Pm.Use && rr.Pm.Ok && rr.Pm["w"] != null && rr.Pm["h"] != null && rr.Pm["t"] != null ? rr.Pm.Dev : 0;
            PictureFramePath p;
            if (dev > E)
            {
                var lo = Core(model, "lo");
                var hi = Core(model, "hi");
                double w = rr.Pm["w"]!.Value, h = rr.Pm["h"]!.Value, t = rr.Pm["t"]!.Value;
                string why = PictureFrameParameterResolver.Phrase("dev.why",
                    F3(dev), F3(w - dev), F3(w + dev), F3(h - dev), F3(h + dev), F3(t - dev), F3(t + dev));
                // The lower run becomes the result. Steps missing from the upper run keep their
                // lower events unchanged.
                p = lo; p.PmE = dev; p.PmWhy = why;
                foreach (var (n, s) in lo.Steps)
                {
                    if (!hi.Steps.TryGetValue(n, out var f2)) continue;
                    s.Ev = MergeDeviation(s.Ev, f2.Ev, why, s.T0, s.T1);
                    if (s.Ev.Any(x => x.Kind == "unk" && x.Why != null))
                        s.Notes = s.Notes.Concat(new[] { new PictureFrameNote("unk", PictureFrameParameterResolver.Phrase("note.devLoc", why), true) }).ToList();
                }
            }
            else p = Core(model);
            foreach (var (k, s) in p.Steps)
            {
                // Each step is labelled even without a context; the rest of the loop only reports.
                StepLabel(s);
                if (c == null) continue;
                var hit = s.Ev.Where(x => x.Kind is "hit").ToList();
                var touch = s.Ev.Where(x => x.Kind is "touch" && !x.Exp).ToList();
                // Hits are reported unless all of them are Persist. The message names the first
                // two, and the ".2" variant adds the total when there are more.
                if (hit is { Count: > 0 } && !s.PersistOnly)
                {
                    string msg = string.Join("；", hit.Take(2).Select(x => PictureFrameParameterResolver.Phrase(k == "use" ? "path.hitUse" : "path.hitItem", x.A, x.B, F3(x.Lo), F3(x.Hi))));
                    c.Add("error", "pathHit", null, "mount", "proc", hit.Count > 2 ? ".2" : "", hit.Count > 2 ? new object?[] { ProcName(k), s.Label, msg, hit.Count } : new object?[] { ProcName(k), s.Label, msg }, "", k);
                }
                else if (touch.Count > 0 && !touch.All(x => x.Persist))
                    c.Add("warn", "pathTouch", null, "mount", "proc", "", new object?[] { ProcName(k), touch[0].A, touch[0].B }, "", k);
                var unk = s.Ev.Where(x => x.Kind is "unk" && x.Why != null).ToList();
                if (unk is { Count: > 0 })
                {
                    string? rawWhy = unk[0].Why;
                    string hitSuffix = PictureFrameParameterResolver.Phrase("dev.hit");
                    string touchSuffix = PictureFrameParameterResolver.Phrase("dev.touch");
                    // Removes the hit or touch suffix from the first reason, recovering the base
                    // deviation text added in MergeDeviation.
                    if (rawWhy!.EndsWith(hitSuffix, StringComparison.Ordinal)) rawWhy = rawWhy[..^hitSuffix.Length];
                    else if (rawWhy.EndsWith(touchSuffix, StringComparison.Ordinal)) rawWhy = rawWhy[..^touchSuffix.Length];
                    bool anyHit = unk.Any(x => x.Why!.EndsWith(hitSuffix, StringComparison.Ordinal));
                    string pairsMsg = string.Join("；", unk.Select(x => PictureFrameParameterResolver.Phrase("path.pair", x.A, x.B)).Distinct().Take(2));
                    // The ".2" variant is chosen when no unknown came from a hit difference.
                    c.Add("info", "pathUnk", "pm.e", "mount", "pm", anyHit ? "" : ".2", new object?[] { ProcName(k), pairsMsg, rawWhy! }, "", k);
                }
            }
            if (c != null)
                foreach (var g in p.Guard) if (!g.Blocked) c.Add("error", "guardOpen", "kp.c", "mount", "keep", "", new object?[] { g.Name });
            return p;
        }

        /// <summary>
        /// State precedence: a hit, then an unknown event or an "unk" note, then an "off" note,
        /// then an unexpected touch, and otherwise "ok". EndHit marks hits already in contact at
        /// zero travel, and MidHit marks hits that start later.
        /// </summary>
        internal static void StepLabel(PictureFrameStep s)
        {
            var h2 = s.Ev.Where(x => x.Kind == "hit").ToList();
            var u2 = s.Ev.Where(x => x.Kind == "unk").ToList();
            var t2 = s.Ev.Where(x => x.Kind is "touch" && !x.Exp).ToList();
            bool endHit = h2.Any(Stop1);
            // A hit whose RL or RH lies at zero counts as a touch there unless its Tlo/Thi is
            // false.
            bool midTouch = s.Ev.Any(x => x.Kind is "touch" && !x.Exp && x.Lo <= E && x.Hi >= -E)
                || h2.Any(x => x.Rlo.HasValue && (Math.Abs(x.RL) <= E && x.Tlo != false || Math.Abs(x.RH) <= E && x.Thi != false));
            bool midUnk = u2.Any(x => (x.Olo ? x.RL < -E : x.RL <= E) && (x.Ohi ? x.RH > E : x.RH >= -E));
            s.State = h2.Count > 0 ? "hit" : u2.Count > 0 || s.Notes.Any(n => n.State == "unk") ? "unk" : s.Notes.Any(n => n.State == "off") ? "off" : t2.Count > 0 ? "touch" : "ok";
            s.EndHit = endHit;
            s.MidHit = h2.Count > 0 && h2.Any(x => !Stop1(x));
            string bearing = PictureFrameParameterResolver.Phrase("obj.slotTop");
            // Names of expected contacts, stripped and deduplicated, with the slot top placed
            // first; at most three go into the label.
            var expT = s.Ev.Where(x => x.Exp).Select(x => x.B == bearing ? bearing : StripName(x.B)).Distinct().OrderBy(x => x == bearing ? 0 : 1).ToList();
            var persistOnly = h2.Count > 0 && h2.All(x => x.Persist);
            s.PersistOnly = persistOnly;
            // When every hit is Persist, the label names the standing condition and the first two
            // pairs instead of a travel hit.
            if (persistOnly)
            {
                string bOrS = h2[0].Pw ?? PictureFrameParameterResolver.Phrase("pw.members");
                s.Label = PictureFrameParameterResolver.Phrase("lbl.persist", bOrS,
                    string.Join("；", h2.Select(x => PictureFrameParameterResolver.Phrase("path.pair", x.A, x.B)).Distinct().Take(2)));
                return;
            }
            if (s.K == "use")
            {
                s.Label = h2.Count > 0 ? PictureFrameParameterResolver.Phrase("lbl.useHit")
                    : s.State == "touch" ? PictureFrameParameterResolver.Phrase("lbl.useTouch")
                    : s.State == "unk" ? PictureFrameParameterResolver.Phrase("lbl.useUnk")
                    : PictureFrameParameterResolver.Phrase("lbl.useOk") + (expT.Count > 0 ? PictureFrameParameterResolver.Phrase("lbl.useExp", string.Join("、", expT.Take(3))) : "");
                return;
            }
            if (h2.Count > 0)
            {
                s.Label = endHit ? PictureFrameParameterResolver.Phrase(s.MidHit ? "lbl.midEndHit" : "lbl.endHit")
                    : PictureFrameParameterResolver.Phrase(midTouch ? "lbl.midTouch" : midUnk ? "lbl.midUnk" : "lbl.midClear");
            }
            else
                s.Label = s.State == "touch" ? PictureFrameParameterResolver.Phrase("lbl.touch") : s.State == "unk" ? PictureFrameParameterResolver.Phrase("lbl.unk") : s.State == "off" ? PictureFrameParameterResolver.Phrase("lbl.off") : PictureFrameParameterResolver.Phrase("lbl.ok") + (expT.Count > 0 ? PictureFrameParameterResolver.Phrase("lbl.okExp", string.Join("、", expT.Take(3))) : "");
        }

        /// <summary>
        /// Cuts the name at '·' and then at the full-width '（'.
        /// </summary>
        static string StripName(string n) { int i = n.IndexOf('·'); if (i >= 0) n = n.Substring(0, i); int j = n.IndexOf('（'); return j >= 0 ? n.Substring(0, j) : n; }

        // ---------------- positions 0..100 ----------------

        public static PictureFrameSeq StepOf(PictureFramePath path, double t)
        {
            ArgumentNullException.ThrowIfNull(path);
            // Shared ends resolve to the earlier step, so t 10 falls in nutIn and not photoIn. A t
            // outside every step falls back to the last step.
            return path.Seq.FirstOrDefault(q => t >= q.T0 && t <= q.T1) ?? path.Seq[^1];
        }

        public static (string K, double S, PictureFrameSeq Q, PictureFrameStep? R) SAt(PictureFramePath path, double t)
        {
            ArgumentNullException.ThrowIfNull(path);
            var q = StepOf(path, t);
            if (!path.Steps.TryGetValue(q.K, out var r)) return (q.K, 0, q, null);
            // Travel is interpolated linearly from SA to SB. For example, t 15 in photoIn 10–20
            // with SA 0 and SB −40 gives u 0.5 and s −20. The 1e-9 floor guards a zero-length
            // step.
            double u = (t - q.T0) / Math.Max(1e-9, q.T1 - q.T0);
            return (q.K, r.SA + (r.SB - r.SA) * u, q, r);
        }

        public static PictureFramePathAt At(PictureFrameModel model, double t)
        {
            ArgumentNullException.ThrowIfNull(model);
            var path = model.Path;
            if (path == null) return new PictureFramePathAt("none", "", 0, Array.Empty<PictureFramePathItem>(), "", null);
            var a = SAt(path, t);
            var st = a.R;
            if (st == null) return new PictureFramePathAt("none", a.K, 0, Array.Empty<PictureFramePathItem>(), a.Q.Text, null);
            double s = a.S;
            var items = new List<PictureFramePathItem>();
            foreach (var x in st.Ev)
            {
                // An event is active when s lies within its Lo..Hi and, for hits and unknowns,
                // inside RL..RH, with ends open where Olo/Ohi say so.
                bool h = x.Kind switch
                {
                    "touch" => s >= x.Lo - E && s <= x.Hi + E,
                    "hit" => s >= x.Lo - E && s <= x.Hi + E && s > x.RL + E && s < x.RH - E,
                    "unk" => s >= x.Lo - E && s <= x.Hi + E && (x.Olo ? s > x.RL + E : s >= x.RL - E) && (x.Ohi ? s < x.RH - E : s <= x.RH + E),
                    _ => false
                };
                if (h) items.Add(new PictureFramePathItem(x, x.Kind, false));
            }
            // A hit whose end lands on s is added again as a touch flagged true, unless Tlo/Thi is
            // false.
            foreach (var x in st.Ev.Where(x => x.Kind == "hit" && s >= x.Lo - E && s <= x.Hi + E && (Math.Abs(s - x.RL) <= E && x.Tlo != false || Math.Abs(s - x.RH) <= E && x.Thi != false)))
                items.Add(new PictureFramePathItem(x, "touch", true));
            // Overall state order: hit, unknown, unexpected touch, a non-local "off" or "unk" note
            // (partial), and otherwise clear.
            return new PictureFramePathAt(items.Any(x => x.Now == "hit") ? "hit" : items.Any(x => x.Now == "unk") ? "unk" : items.Any(x => x.Now == "touch" && !x.Event.Exp) ? "touch" : st.Notes.Any(n => (n.State == "off" || n.State == "unk") && !n.Loc) ? "partial" : "clear", a.K, s, items, a.Q.Text, st);
        }

        public static PictureFramePathView View(PictureFrameModel model)
        {
            ArgumentNullException.ThrowIfNull(model);
            var path = model.Path;
            if (path == null) return new PictureFramePathView("none", new Dictionary<string, (string, string, string)>(), PictureFrameParameterResolver.Phrase("pv.none"), 0, 0, 0, "—", "");
            var m = new Dictionary<string, (string, string, string)>(StringComparer.Ordinal);
            // Each step maps to its state, its label followed by any notes, and its bare label.
            foreach (var (k, s) in path.Steps) m[k] = (s.State, s.Notes.Count > 0 ? s.Label + "；" + string.Join("；", s.Notes.Select(n => n.Why)) : s.Label, s.Label);
            var all = path.Steps.Values.ToList();
            int hit = all.Count(s => s.State == "hit"), unk = all.Count(s => s.State == "unk"), off = all.Count(s => s.State == "off"), touch = all.Count(s => s.State == "touch");
            // "unk" overall applies only when every step is unknown; a mix with other steps gives
            // "partial".
            string overall = hit > 0 ? "hit" : unk > 0 && unk == all.Count ? "unk" : unk > 0 || off > 0 ? "partial" : touch > 0 ? "touch" : "ok";
            string msg = hit > 0
                ? string.Join("；", all.Where(s => s.State == "hit").Select(s => PictureFrameParameterResolver.Phrase("pv.hitItem", ProcName(s.K), s.Label))) + (unk + off > 0 ? "；" + PictureFrameParameterResolver.Phrase("pv.more", unk + off) : "")
                : overall == "ok" ? PictureFrameParameterResolver.Phrase("pv.ok", all.Count)
                : overall == "touch" ? PictureFrameParameterResolver.Phrase("pv.touch", string.Join("、", all.Where(s => s.State == "touch").Select(s => ProcName(s.K))))
                : PictureFrameParameterResolver.Phrase("pv.partial", string.Join("、", all.Where(s => s.State == "unk" || s.State == "off").Select(s => PictureFrameParameterResolver.Phrase(s.State == "unk" ? "pv.unkItem" : "pv.offItem", ProcName(s.K)))));
            string pvhint = hit > 0
                ? PictureFrameParameterResolver.Phrase("pv.hintHit", hit)
                : overall == "ok" ? PictureFrameParameterResolver.Phrase("pv.hintOk")
                : overall == "touch" ? PictureFrameParameterResolver.Phrase("pv.hintTouch")
                : PictureFrameParameterResolver.Phrase("pv.hintPartial");
            return new PictureFramePathView(overall, m, msg, hit, unk, off, pvhint, unk + off > 0 ? PictureFrameParameterResolver.Phrase("pv.lim") : "");
        }

        // ---------------- device pose ----------------

        public static IReadOnlyDictionary<string, (double dY, double dX, double dZ, bool Hidden)> Pose(PictureFrameModel model, double t)
        {
            ArgumentNullException.ThrowIfNull(model);
            var m = new Dictionary<string, (double, double, double, bool)>(StringComparer.Ordinal);
            var path = model.Path;
            if (path == null || model.Dims == null) return m;
            var m0 = model.Dims;
            var a = SAt(path, t);
            m["photo"] = Move("photoIn", "photoOut", 1, 0);
            m["back"] = Move("backIn", "backOut", 1, 1);
            m["keep"] = Move("keepIn", "keepOut", 1, 2);
            m["screw"] = Move("screwIn", "screwOut", 1, 3);
            string nut = P("nutIn");
            // The nut parks in slot 4 before nutIn, moves along the third component during it, and
            // stays at zero after, since no out step exists for it.
            m["nut"] = nut == "before" ? Carrier(4) : nut == "during" ? (0, 0, a.S, false) : (0, 0, 0, false);
            m["mount"] = (0, 0, 0, false); m["wall"] = (0, 0, 0, false);
            if (m0.Desk)
            {
                string ipIn = P("mountIn"), opOut = P("mountOut");
                // The desk mount stays hidden at the start travel of mountIn until mountIn begins
                // and again after mountOut ends.
                double y = path.Steps["mountIn"].SA;
                m["mount"] = ipIn == "before" || opOut == "after" ? (0, y, 0, true) : ipIn == "during" || opOut == "during" ? (0, a.S, 0, false) : (0, 0, 0, false);
            }
            else
            {
                double y4 = path.Steps["wallTo"].SA, y5 = path.Steps["wallDown"].SA;
                double yTo4 = y4, yDown = y5;
                string p1 = P("wallTo"), p3 = P("wallDown"), p6 = P("wallUp"), p7 = P("wallOff");
                // The first matching phase wins. Before wallTo, and after wallOff, the wall sits
                // at the start travels of wallTo and wallDown. In between, each step moves only
                // its own component by s.
                if (p1 == "during") { yTo4 = a.S; yDown = y5; }
                else if (p1 == "after" && p3 == "during") { yTo4 = 0; yDown = a.S; }
                else if (p3 == "after" && p6 == "before") { yTo4 = 0; yDown = 0; }
                else if (p6 == "during") { yTo4 = 0; yDown = a.S; }
                else if (p7 == "during") { yTo4 = a.S; yDown = y5; }
                else if (p7 == "after") { yTo4 = y4; yDown = y5; }
                m["wall"] = (0, yDown, yTo4, false);
            }
            return m;

            string P(string k) // state relative to t
            {
                var q = path.Seq.FirstOrDefault(q2 => q2.K == k);
                if (q != null) return t < q.T0 ? "before" : t > q.T1 ? "after" : "during";
                return "n";
            }
            (double, double, double, bool) Carrier(int n) => (m0.Wo / 2 + 18.0 + n * 14, 0, 0, true);
            (double, double, double, bool) Move(string inK, string outK, int ax, int n)
            {
                string ip = P(inK), op = P(outK);
                if (ip == "before") return Carrier(n);
                // s comes from the current step, so during either the in step or the out step the
                // part follows that step's travel.
                if (ip == "during" || op == "during") return ax == 1 ? (0, a.S, 0, false) : (0, 0, a.S, false);
                if (op == "after") return Carrier(n);
                return (0, 0, 0, false);
            }
        }
    }
}
