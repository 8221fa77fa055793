/*
 * Builds the mount part of a light hook model: the style picks the board path or the plate path.
 * The plate path checks plate, screw-hole, screw-head, tool and tape parameters against fixed
 * thresholds, stores the derived geometry and conflicts on the model, and reports each problem
 * through the collector as an error, warning or info. BuildPlate must store the plate size, corner
 * radius, z offset and root z range on the model first, because BuildHoles, HookProjectionDistance
 * and BuildTape read those values back. PlatePieces cuts the holed plate into prisms, HeadSeat
 * estimates under-head contact area by sampling, and SeatOf samples two rounded profiles to find
 * the largest gap between them.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>
    /// Gives the distance from (x, z) to an axis-aligned rectangle centred on x = 0. Its half-width
    /// comes from the model, its lower z edge is RootZ.Item1 and its upper z edge is ZC + U. It
    /// returns 0 inside. Example: half-width 3, z range 2..8, point (10, 5) gives a = 7 and b = 0,
    /// so the distance is 7. RootZ and ZC must already be set, which BuildPlate does before
    /// BuildHoles runs.
    /// </summary>
    private static double HookProjectionDistance(LightHookModel m, double x, double z)
    {
        // Horizontal overshoot past the rectangle's side. The Max with 0 makes points within the
        // width contribute nothing.
        double a = Math.Max(0.0, Math.Abs(x) - m.B / 2.0);
        // Vertical overshoot below the lower edge or above the upper edge. At most one of the two
        // differences can be positive for a non-empty range.
        double b = Math.Max(0.0, Math.Max(m.RootZ.Item1 - z,
            z - (m.ZC + m.U)));
        return Math.Sqrt(a * a + b * b);
    }

    private static void BuildMount(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel m,
        Collector w)
    {
        // The face label is set here for both paths, so the board and plate builders do not need
        // to set it.
        m.FaceName = Phrase(m.Style == "S03"
            ? "face.flap"
            : "face.plate");
        if (m.Style == "S03")
        {
            BuildBoard(values, m, w);
        }
        else
        {
            BuildPlate(values, m, w);
        }
    }

    /// <summary>
    /// Reads the plate parameters, stores them on the model and validates them. It then builds the
    /// outline and, for S02, the screw holes. It cuts the plate into pieces, puts the plate first
    /// in the part list, and for S01 goes on to the tape.
    /// </summary>
    private static void BuildPlate(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel m,
        Collector w)
    {
        string style = m.Style;
        double pw = N(values, "p.w");
        double ph = N(values, "p.h");
        double pt = N(values, "p.t");
        double prc = N(values, "p.rc");
        // Tape is only ever enabled for style S01, so the tape thickness is 0 for every other
        // style.
        bool tape = style == "S01" && B(values, "tp.use");
        double tt = tape ? N(values, "tp.t") : 0.0;
        // The plate slab runs along y from the tape thickness to that value plus the plate
        // thickness. Without tape it starts at 0.
        double yb = tt;
        double yf = yb + pt;
        double zc = N(values, "h.z");
        m.PlateWidth = pw;
        m.PlateHeight = ph;
        m.PlateThickness = pt;
        m.PlateCorner = prc;
        m.YB = yb;
        m.YF = yf;
        m.ZC = zc;
        m.TapeOffset = tt;
        m.TapeUse = tape;
        // The Eps tolerance keeps a value equal to the 1.6 limit, after rounding, from being
        // flagged.
        if (pt < 1.6 - Eps)
        {
            w.Error("C-LHK-WALL-THIN",
                Phrase("C-LHK-WALL-THIN", R(pt, 2),
                    R(1.6, 2)),
                "p.t", new LightHookIssueContext(null, "wallThin"));
        }

        // The corner radius may not exceed half the shorter plate side. Example: a 40 x 60 plate
        // allows a radius of up to 20.
        if (prc > Math.Min(pw, ph) / 2 + Eps)
        {
            w.Error("C-LHK-EDGE-R",
                Phrase("C-LHK-EDGE-R.2", R(prc, 2),
                    R(Math.Min(pw, ph) / 2, 2)),
                "p.rc", new LightHookIssueContext(null, "edgeR"));
        }

        if (m.B > pw + Eps)
        {
            w.Error("C-LHK-HOOK-WIDE",
                Phrase("C-LHK-HOOK-WIDE", R(m.B, 2), R(pw, 2)),
                "h.b", new LightHookIssueContext(["p.w"], "hookWide"));
        }

        // The root z range reaches below the hook centre height by two model values and above it
        // by one. The range must stay within the plate height 0..ph, with a small tolerance at
        // both ends.
        double rootBottom = zc - m.T - m.Rk;
        double rootTop = zc + m.Rr;
        // This is stored before BuildHoles runs, because HookProjectionDistance reads it.
        m.RootZ = (rootBottom, rootTop);
        if (rootBottom < -1e-9 || rootTop > ph + Eps)
        {
            w.Error("C-LHK-ROOT-OFF",
                Phrase("C-LHK-ROOT-OFF", R(rootBottom, 1), R(rootTop, 1), R(ph, 1)), "h.z",
                new LightHookIssueContext(["h.rk"], "rootOff"));
        }

        // A rounded rectangle centred at (0, ph/2), so the plate spans x from -pw/2 to pw/2 and z
        // from 0 to ph.
        var outline = LightHookPolygons.RoundedRectangle(pw / 2, ph / 2, prc, 0.0, ph / 2);
        // BuildTape later clips the tape against this stored outline, so it must be assigned
        // before BuildTape is called.
        m.PlateOutline = outline;
        var holes = new List<CadVector2[]>();
        if (style == "S02")
        {
            BuildHoles(values, m, w, holes);
        }

        // Only the holes' bounding boxes go to PlatePieces. Grid cells that overlap a box are
        // dropped rather than cut to the circle.
        var rawPlatePieces = PlatePieces(
            outline,
            holes.Select(h => LightHookPolygons.Bounds(h)).ToList(), yb, yf);
        var plate = new LightHookPart
        {
            Tag = "plate",
            Axis = 'y',
            Outline = outline,
            Holes = holes,
            A0 = yb,
            A1 = yf,
            Pieces = rawPlatePieces
        };
        // Inserting at index 0 keeps the plate ahead of any parts already in the model's list.
        m.Parts.Insert(0, plate);
        if (style == "S01")
        {
            BuildTape(values, m, w);
        }
    }

    /// <summary>
    /// Works out the positions of the two screw holes and checks them for web width, plate-edge
    /// margin and root clearance. It adds the hole circles to the list it is given. When the
    /// optional head and tool diameters are given, it checks seating, overlap and access; when they
    /// are missing, it records info items instead.
    /// </summary>
    private static void BuildHoles(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel m, Collector w, List<CadVector2[]> holes)
    {
        double pw = m.PlateWidth;
        double ph = m.PlateHeight;
        double prc = m.PlateCorner;
        double hd = N(values, "s.d");
        double hz = N(values, "s.z");
        // With the edge basis, the pitch is derived from the plate width and an edge inset.
        // Otherwise it is read directly, and edgeKey names whichever parameter the reports should
        // point at.
        bool edge = E(values, "s.by") == "edge";
        m.HoleBasis = edge ? "edge" : "fixed";
        string edgeKey = edge
            ? "s.e"
            : "s.p";
        // Example: a plate width of 60 with an inset of 10 gives a pitch of 40.
        double pitch = edge
            ? pw - 2.0 * N(values, "s.e")
            : N(values, "s.p");
        m.HoleDiameter = hd;
        m.HolePitch = pitch;
        m.HoleZ = hz;
        // The negated comparison also catches a NaN pitch. Processing continues after the error.
        if (edge && !(pitch > 0.0))
        {
            w.Error("C-LHK-HOLE-DERIVE",
                Phrase("C-LHK-HOLE-DERIVE", R(pw, 2), R(N(values, "s.e"), 2), R(pitch, 2)),
                "s.e");
        }

        // The holes sit symmetrically about x = 0. A pitch of 40 puts them at -20 and 20.
        double[] holeX = [-pitch / 2, pitch / 2];
        m.HoleX = holeX;
        // This is the material left between the two holes. A pitch of 40 with diameter 5 leaves
        // 35.
        double web = pitch - hd;
        m.HoleWeb = web;
        if (web < 2.0 - Eps)
        {
            m.Conflicts.Add(new LightHookConflict("holeWeb"));
            // A negative web means the holes overlap, a web of about zero means they touch, and
            // anything else is thin but positive. Each case uses its own message.
            string webMessage = web < -1e-9
                ? Phrase("C-LHK-HOLE-WEB.2",
                    R(pitch, 2), R(hd, 2))
                : web <= Eps
                    ? Phrase("C-LHK-HOLE-WEB.3",
                        R(pitch, 2))
                    : Phrase("C-LHK-HOLE-WEB", R(web, 2),
                        R(2.0, 2));
            w.Error("C-LHK-HOLE-WEB", webMessage,
                edgeKey,
                new LightHookIssueContext(["s.d"], "holeWeb"));
        }

        double[] edgeMargin = new double[2];
        double[] rootMargin = new double[2];
        for (int i = 0; i < 2; i++)
        {
            // The hole centre is shifted into coordinates centred on the plate before the signed
            // distance is taken. Subtracting the hole radius gives the clearance from the hole's
            // rim to the plate edge. The message variant changes once that clearance goes
            // negative.
            double margin = LightHookPolygons.SignedDistanceRoundedRectangle(holeX[i],
                hz - ph / 2, pw / 2, ph / 2, prc) - hd / 2;
            edgeMargin[i] = margin;
            if (margin < 2.0 - Eps)
            {
                m.Conflicts.Add(new LightHookConflict("holeEdge"));
                string msg = Phrase(margin < 0
                        ? "C-LHK-HOLE-EDGE"
                        : "C-LHK-HOLE-EDGE.2",
                    SideName(i), R(margin, 2), R(2.0, 2));
                w.Error("C-LHK-HOLE-EDGE", msg, "s.z",
                    new LightHookIssueContext([edgeKey], "holeEdge"));
            }
        }

        for (int i = 0; i < 2; i++)
        {
            // This is the clearance between the hole's rim and the hook-root rectangle. A negative
            // value means the hole cuts into it, and the message then reports the overlap as a
            // positive amount.
            double margin = HookProjectionDistance(m, holeX[i], hz) - hd / 2;
            rootMargin[i] = margin;
            if (margin < 0.8 - Eps)
            {
                m.Conflicts.Add(new LightHookConflict("holeRoot"));
                string msg = margin < 0
                    ? Phrase("C-LHK-HOLE-ROOT.2", SideName(i), R(-margin, 2))
                    : Phrase("C-LHK-HOLE-ROOT", SideName(i), R(margin, 2), R(0.8, 2));
                w.Error("C-LHK-HOLE-ROOT", msg, "s.z",
                    new LightHookIssueContext([edgeKey], "holeRoot"));
            }
        }

        m.HoleEdge = edgeMargin;
        m.HoleRoot = rootMargin;
        // The circles are turned clockwise, the opposite winding from the counter-clockwise solids
        // that PlatePieces makes.
        foreach (double x in holeX)
        {
            holes.Add(LightHookPolygons.Clockwise(
                LightHookPolygons.Circle(x, hz, hd / 2, EvaluationCacheCapacity)));
        }

        double? headD = Opt(values, "s.hd");
        double? headH = Opt(values, "s.hh");
        double? toolD = Opt(values, "s.td");
        m.HeadDiameter = headD;
        m.HeadHeight = headH;
        m.ToolDiameter = toolD;
        for (int i = 0; i < 2; i++)
        {
            // A null headD gives a null radius through lifted nullable division, so a head entry
            // is added for each hole even when the diameter is unknown.
            m.Heads.Add(new LightHookHead(i, holeX[i], hz, headD / 2.0, headH,
                hz - m.ZC));
        }

        if (headD.HasValue)
        {
            double hdv = headD.Value;
            // A head no wider than the hole leaves no bearing ring. A ring narrower than 0.5 per
            // side is only a warning.
            if (hdv <= hd + Eps)
            {
                m.Conflicts.Add(new LightHookConflict("head"));
                m.FinalKeys.Add("seat");
                w.Error("C-LHK-HEAD-NO-SEAT",
                    Phrase("C-LHK-HEAD-NO-SEAT", R(hdv, 2), R(hd, 2)),
                    "s.hd", new LightHookIssueContext(["s.d"], "headNoSeat", "seat"));
            }
            else if ((hdv - hd) / 2 < 0.5 - Eps)
            {
                w.Warn("N-LHK-HEAD-SEAT-THIN",
                    Phrase("N-LHK-HEAD-SEAT-THIN", R((hdv - hd) / 2, 2),
                        R(0.5, 2)),
                    "s.hd");
            }

            // One seat is computed per hole, with the hole's index passed in so that HeadSeat
            // ignores that hole when it looks for other holes.
            m.Seats = [
                ..holeX.Select((x, i)
                    => HeadSeat(m, x, hz, hd, hdv, holeX, i))
            ];
            for (int i = 0; i < 2; i++)
            {
                var s = m.Seats[i];
                // The warning fires only when the seat's Area is more than 0.5 below its Ring
                // while still being non-zero. That is, part of the head lies off the plate or over
                // the other hole, but not all of it.
                if (s.Area < s.Ring - 0.5 && s.Area > 1e-6 && hdv > hd)
                {
                    w.Warn("N-LHK-HEAD-OVER-EDGE",
                        Phrase("N-LHK-HEAD-OVER-EDGE", SideName(i), R(s.Area, 1),
                            R(s.Ring, 1)), "s.hd");
                }
            }

            // Heads placed centre to centre at the pitch collide when the pitch is below one head
            // diameter. The 0.005 slack keeps values equal after rounding from being flagged.
            if (pitch < hdv - 0.005)
            {
                m.Conflicts.Add(new LightHookConflict("heads"));
                m.FinalKeys.Add("heads");
                w.Error("C-LHK-HEADS-OVERLAP",
                    Phrase("C-LHK-HEADS-OVERLAP", R(hdv, 2), R(pitch, 2)),
                    edgeKey,
                    new LightHookIssueContext(["s.hd"], "headsOverlap", "heads"));
            }

            for (int i = 0; i < 2; i++)
            {
                // The head collides with the hook root when the root rectangle comes nearer the
                // hole centre than the head radius.
                if (HookProjectionDistance(m, holeX[i], hz) < hdv / 2 - 0.005)
                {
                    m.Conflicts.Add(new LightHookConflict("headHook"));
                    m.FinalKeys.Add("headHook");
                    w.Error("C-LHK-HEAD-HOOK",
                        Phrase("C-LHK-HEAD-HOOK", SideName(i), R(hdv, 2)),
                        "s.z", new LightHookIssueContext([edgeKey], null, "headHook"));
                }
            }
        }
        else
        {
            w.Info("N-LHK-HEAD-UNKNOWN",
                Phrase("N-LHK-HEAD-UNKNOWN"),
                "s.hd");
        }

        if (toolD.HasValue)
        {
            double tdv = toolD.Value;
            for (int i = 0; i < 2; i++)
            {
                // The same centre-to-root distance is compared with the tool radius. Each blocked
                // side gets its own final key, "tool0" or "tool1".
                double margin = HookProjectionDistance(m, holeX[i], hz);
                if (margin < tdv / 2 - 0.005)
                {
                    m.Conflicts.Add(new LightHookConflict("tool"));
                    m.FinalKeys.Add("tool" + i);
                    w.Error("C-LHK-TOOL-BLOCKED",
                        Phrase("C-LHK-TOOL-BLOCKED",
                            R(tdv, 2), SideName(i), R(margin, 2),
                            R(tdv / 2, 2)),
                        "s.td",
                        new LightHookIssueContext([edgeKey, "s.z"], "toolBlocked",
                            "tool" + i));
                }
            }
        }
        else
        {
            w.Info("N-LHK-TOOL-UNKNOWN",
                Phrase("N-LHK-TOOL-UNKNOWN"),
                "s.td");
        }
    }

    /// <summary>
    /// Estimates the under-head bearing area as the annulus between radius d/2 and radius hd/2,
    /// split into 40 rings by 144 angles. Each sample stands for the polar area element rw·r·dθ. A
    /// sample counts only if it lies on the plate and outside every other hole.
    /// </summary>
    private static LightHookSeat HeadSeat(LightHookModel m, double x, double zs,
        double d, double hd, double[] holeX, int index)
    {
        const int mesh = 40;
        double ph = m.PlateHeight;
        double pw = m.PlateWidth;
        double prc = m.PlateCorner;
        double rs = d / 2;
        double rh = hd / 2;
        double rw = (rh - rs) / mesh;
        double ring = 0.0;
        for (int i = 0; i < mesh; i++)
        {
            double r = rs + (i + 0.5) * rw;
            // The area of one cell is the ring width times the arc length r·2π/144. Example: d = 4
            // and hd = 8 give rw = 0.05, and the cells add up to about the exact 12π ≈ 37.7.
            double dt = rw * r * 2 * Math.PI / 144;
            for (int j = 0; j < 144; j++)
            {
                double th = (j + 0.5) * 2 * Math.PI / 144;
                double px = x + r * Math.Cos(th);
                double pz = zs + r * Math.Sin(th);
                // A negative signed distance is treated as off the plate, so that sample adds
                // nothing.
                if (LightHookPolygons.SignedDistanceRoundedRectangle(px, pz - ph / 2,
                        pw / 2, ph / 2, prc) < 0)
                {
                    continue;
                }

                bool hole = false;
                for (int k = 0; k < holeX.Length; k++)
                {
                    // Every other hole is assumed to share the centre height zs, which holds here
                    // because both holes use the same z.
                    if (k != index && Math.Sqrt((px - holeX[k]) * (px - holeX[k]) +
                                                (pz - zs) * (pz - zs)) < d / 2)
                    {
                        hole = true;
                        break;
                    }
                }

                if (!hole)
                {
                    ring += dt;
                }
            }
        }

        double full = Math.PI * rh * rh;
        // The seat is returned with the sampled contact, the full head disc area, and the ideal
        // annulus π(hd² − d²)/4, clamped to at least 0 when the head is smaller than the hole.
        return new LightHookSeat(ring, full, Math.Max(0.0,
            Math.PI * (hd * hd - d * d) / 4));
    }

    /// <summary>
    /// Validates the tape shape and measures how far the tape sticks out past the plate. It stores
    /// a tape record with the full and clipped areas and an overhang summary. In every case it ends
    /// with an info item about the bond.
    /// </summary>
    private static void BuildTape(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel m, Collector w)
    {
        double pw = m.PlateWidth;
        double ph = m.PlateHeight;
        double prc = m.PlateCorner;
        if (m.TapeUse)
        {
            double tw = N(values, "tp.w");
            double th = N(values, "tp.h");
            double trc = N(values, "tp.rc");
            // The tape corner radius is limited to half its shorter side. When it is too large, no
            // geometry is built and only the conflict is stored.
            double max = Math.Min(tw, th) / 2;
            if (trc > max + Eps)
            {
                m.Conflicts.Add(new LightHookConflict("tape"));
                m.TapeConflict = new LightHookTapeConflict(tw, th, trc,
                    max);
                w.Error("C-LHK-TAPE-SHAPE",
                    Phrase("C-LHK-TAPE-SHAPE", R(trc, 2), R(max, 2), R(tw, 2), R(th, 2)),
                    "tp.rc", new LightHookIssueContext(["tp.w", "tp.h"], "tapeShape"));
            }
            else
            {
                double tx = N(values, "tp.x");
                // The tape z offset is measured from the plate's centre height, ph/2.
                double tz = ph / 2 + N(values, "tp.z");
                var tape = LightHookPolygons.RoundedRectangle(tw / 2, th / 2, trc, tx, tz);
                double betweenMargin = 0.0;
                // betweenMargin becomes the deepest that any tape outline vertex lies outside the
                // plate, and stays 0 when every vertex is inside.
                foreach (var c in tape)
                {
                    double d = LightHookPolygons.SignedDistanceRoundedRectangle(c.X,
                        c.Y - ph / 2, pw / 2, ph / 2, prc);
                    if (d < -1e-6)
                    {
                        betweenMargin = Math.Max(betweenMargin, -d);
                    }
                }

                var cornerMargins = new List<(string Name, double Margin)>();
                foreach (var (sx, sy, name) in new[]
                         {
                             (-1, -1, "corner.lb"), (1, -1, "corner.rb"),
                             (1, 1, "corner.rt"), (-1, 1, "corner.lt")
                         })
                {
                    // This is the point at 45° on each rounded tape corner: the arc centre sits
                    // trc inside the side, and the arc point lies trc·√0.5 out from it.
                    double cx = tx + sx * (tw / 2 - trc * (1 - Math.Sqrt(0.5)));
                    double cz = tz + sy * (th / 2 - trc * (1 - Math.Sqrt(0.5)));
                    double d = LightHookPolygons.SignedDistanceRoundedRectangle(cx,
                        cz - ph / 2, pw / 2, ph / 2, prc);
                    if (d < -1e-6)
                    {
                        cornerMargins.Add((name, -d));
                    }
                }

                var edgeMargins = new List<(string Name, double Margin)>();
                foreach (var (name, sx) in new[] { ("edge.left", -1), ("edge.right", 1) })
                {
                    double dx = LightHookPolygons.SignedDistanceRoundedRectangle(
                        tx + sx * tw / 2, tz - ph / 2, pw / 2, ph / 2, prc);
                    // A side midpoint is not reported when a corner on the same side is already
                    // outside, to avoid reporting the same overhang twice. The top and bottom
                    // midpoints are not filtered this way.
                    bool covered = cornerMargins.Any(c => c.Name ==
                                                          (sx < 0
                                                              ? "corner.lb"
                                                              : "corner.rb") ||
                                                          c.Name ==
                                                          (sx < 0
                                                              ? "corner.lt"
                                                              : "corner.rt"));
                    if (dx < -1e-6 && !covered)
                    {
                        edgeMargins.Add((name, -dx));
                    }
                }

                foreach (var (name, sz) in new[] { ("edge.bottom", -1), ("edge.top", 1) })
                {
                    double dz = LightHookPolygons.SignedDistanceRoundedRectangle(tx,
                        tz + sz * th / 2 - ph / 2, pw / 2, ph / 2, prc);
                    if (dz < -1e-6)
                    {
                        edgeMargins.Add((name, -dz));
                    }
                }

                var parts = new List<string>();
                // When all four corners overhang by the same rounded amount and no edge does, the
                // report is one combined phrase instead of one phrase per corner.
                if (cornerMargins.Count == 4 &&
                    edgeMargins.Count == 0 && cornerMargins.Select(c => R(c.Margin, 2)).Distinct().Count() == 1)
                {
                    parts.Add(Phrase(
                        "tape.corners4", R(cornerMargins[0].Margin, 2)));
                }
                else
                {
                    parts.AddRange(cornerMargins.Select(c
                        => Phrase("tape.corner", Phrase(c.Name),
                            R(c.Margin, 2))));
                    parts.AddRange(edgeMargins.Select(c
                        => Phrase("tape.edge", Phrase(c.Name), R(c.Margin, 2))));
                }

                var clipped = LightHookPolygons.ClipConvex(tape, m.PlateOutline);
                // Fewer than three clipped vertices means no overlap, so the clipped area counts
                // as 0.
                double clippedArea = clipped.Length >= 3
                    ? Math.Abs(LightHookPolygons.Area(clipped))
                    : 0.0;
                double fullArea = Math.Abs(LightHookPolygons.Area(tape));
                m.Tape = new LightHookTape(tw, th, m.TapeOffset, trc, tx, tz, tape,
                    fullArea, clippedArea, parts, betweenMargin);
                if (betweenMargin > 0.001)
                {
                    m.Conflicts.Add(new LightHookConflict("tape"));
                    // Without any named corner or edge, the message falls back to the deepest
                    // vertex overhang.
                    string worst = parts.Count > 0
                        ? string.Join("、", parts)
                        : Phrase("tape.worst", R(betweenMargin, 2));
                    w.Error("C-LHK-TAPE-OUT",
                        Phrase(
                            "C-LHK-TAPE-OUT", worst, R(prc, 2), R(clippedArea, 1),
                            R(fullArea, 1)),
                        "tp.w",
                        new LightHookIssueContext(["tp.h", "tp.x", "tp.z", "p.rc"],
                            "tapeOut"));
                }
            }
        }
        else
        {
            w.Info("N-LHK-TAPE-OFF",
                Phrase("N-LHK-TAPE-OFF"),
                "tp.w");
        }

        // This info item is added whether or not tape is used or valid.
        w.Info("N-LHK-BOND-UNVERIFIED",
            Phrase("N-LHK-BOND-UNVERIFIED"),
            "tp.w");
    }

    /// <summary>
    /// Splits a holed outline into convex prisms. The x and z edges of the outline's bounds and of
    /// every hole box become grid lines. Each grid cell that does not overlap a hole box is clipped
    /// to the outline and extruded from y0 to y1. Example: bounds x -30..30 with one box at 18..22
    /// give three columns.
    /// </summary>
    public static IReadOnlyList<LightHookSolid> PlatePieces(
        IReadOnlyList<CadVector2> outline,
        IReadOnlyList<(double XMin, double XMax, double ZMin, double ZMax)> holeBoxes,
        double y0, double y1)
    {
        var bounds = LightHookPolygons.Bounds(outline);
        var xs = new List<double> { bounds.Item1, bounds.Item2 };
        var zs = new List<double> { bounds.Item3, bounds.Item4 };
        foreach (var h in holeBoxes)
        {
            xs.Add(h.XMin);
            xs.Add(h.XMax);
            zs.Add(h.ZMin);
            zs.Add(h.ZMax);
        }

        // Distinct removes only exact duplicates. Nearly equal lines produce thin cells, which the
        // epsilon check below then skips.
        double[] xb = xs.Distinct().Order().ToArray();
        double[] zb = zs.Distinct().Order().ToArray();
        var solids = new List<LightHookSolid>();
        const double epsilon = 1e-6;

        for (int i = 0; i < xb.Length - 1; i++)
        {
            for (int j = 0; j < zb.Length - 1; j++)
            {
                double x0 = xb[i];
                double x1 = xb[i + 1];
                double z0 = zb[j];
                double z1 = zb[j + 1];
                if (x1 - x0 < epsilon || z1 - z0 < epsilon)
                {
                    continue;
                }

                // Each test is shrunk by Eps, so a cell that only touches a hole box at its edge
                // is kept.
                bool inHole = holeBoxes.Any(q => x0 < q.XMax - Eps &&
                                                 x1 > q.XMin + Eps &&
                                                 z0 < q.ZMax - Eps &&
                                                 z1 > q.ZMin + Eps);
                if (inHole)
                {
                    continue;
                }

                var inter = LightHookPolygons.ClipConvex(
                    [
                        new CadVector2(x0, z0), new CadVector2(x1, z0),
                        new CadVector2(x1, z1), new CadVector2(x0, z1)
                    ], outline);
                // Cells that clip to nothing or to a sliver are discarded. The rest are turned
                // counter-clockwise for the prism.
                if (inter.Length >= 3 && Math.Abs(LightHookPolygons.Area(inter)) > 1e-6)
                {
                    solids.Add(LightHookSolid.Prism(
                        LightHookSolidKind.Yp, LightHookPolygons.CounterClockwise(inter),
                        y0, y1));
                }
            }
        }

        return solids;
    }

    /// <summary>
    /// Samples 801 y positions across [-t - e0, e0] and keeps only those inside [yIn - g, yIn]. At
    /// each one it subtracts the Top profile from the Board profile and takes the largest
    /// difference as the thickness, remembering where it occurred. A flat seat length is reported
    /// only when that thickness is about zero.
    /// </summary>
    public static LightHookBoardSeat SeatOf(double yIn, double g, double ri,
        double t, double rt, double e0)
    {
        double yb = yIn - g;
        double y0 = -t - e0;
        double y1 = e0;
        // The Top profile is 0 except near the ends of [yb, yIn], where it drops along a circle of
        // radius ri. When both end zones cover a point, the lower-end arc is the one used.
        double Top(double y)
        {
            double top = 0.0;
            if (ri > 1e-9)
            {
                if (y > yIn - ri)
                {
                    top = -ri + Math.Sqrt(Math.Max(0, ri * ri -
                                                      (y - (yIn - ri)) *
                                                      (y - (yIn - ri))));
                }

                if (y < yb + ri)
                {
                    top = -ri + Math.Sqrt(Math.Max(0, ri * ri -
                                                      (y - (yb + ri)) *
                                                      (y - (yb + ri))));
                }
            }

            return top;
        }

        double Board(double y)
        {
            // The Board profile does the same at the ends of [y0, y1], with its radius capped at
            // half that span so the two arcs cannot cross.
            double rtv = Math.Min(rt, (y1 - y0) / 2);
            if (rtv > 1e-9)
            {
                if (y > y1 - rtv)
                {
                    return -rtv + Math.Sqrt(Math.Max(0, rtv * rtv -
                                                        (y - (y1 - rtv)) *
                                                        (y - (y1 - rtv))));
                }

                if (y < y0 + rtv)
                {
                    return -rtv + Math.Sqrt(Math.Max(0, rtv * rtv -
                                                        (y - (y0 + rtv)) *
                                                        (y - (y0 + rtv))));
                }
            }

            return 0.0;
        }

        double thickness = double.NegativeInfinity;
        double? worstY = null;
        for (int i = 0; i <= 800; i++)
        {
            double y = y0 + (y1 - y0) * i / 800.0;
            if (y > yIn + 1e-9 || y < yb - 1e-9)
            {
                continue;
            }

            double value = Board(y) - Top(y);
            // The 1e-12 margin keeps the first sample of a near tie, so worstY does not drift
            // across equal values.
            if (value > thickness + 1e-12)
            {
                thickness = value;
                worstY = y;
            }
        }

        // When no sample falls inside [yb, yIn], the thickness is still negative infinity and is
        // reset to 0.
        if (!double.IsFinite(thickness))
        {
            thickness = 0.0;
        }

        double rtm = Math.Min(rt, (y1 - y0) / 2);
        double rim = ri > 1e-9
            ? ri
            : 0.0;
        // Example: with both radii 0, y0 = -3, y1 = 1, yIn = 0 and g = 2, the seat is min(1, 0) −
        // max(-3, -2) = 2.
        double seat = Math.Abs(thickness) < 1e-6
            ? Math.Max(0, Math.Min(y1 - rtm, yIn - rim) - Math.Max(y0 + rtm, yb + rim))
            : 0.0;
        // The side is "front" when the worst sample lies above the middle of [y0, y1]. Otherwise,
        // including when there was no sample, it is "back".
        return new LightHookBoardSeat(Math.Max(0, thickness), seat,
            worstY.HasValue && worstY.Value > (y0 + y1) / 2
                ? "front"
                : "back");
    }
}
