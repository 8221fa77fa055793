/*
 * Checks a toothbrush rack's parameters and builds its layout model, as either holes in a guide
 * plate (one or two rows) or a strip of cells split by dividers. Frame drives the process: it
 * fills the model with levels, active ids and slots, checks each slot's handle data, then calls
 * LayoutHoles or LayoutCells for point positions and outer size. It then checks wall, bar and
 * plate thickness and sets each slot's Orient before running the Check methods in a fixed order on
 * a shared Ctx. CheckHoles and CheckCells read m.Slots by point id, so Frame must fill it before
 * they run. Frame returns null, and the later checks do not run, when handle errors or a bad outer
 * size stop it.
 */
namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// Returns the context for later steps, or null when it stops early; errors that are not fatal
    /// go to w and the run continues.
    /// </summary>
    static Ctx? Frame(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w)
    {
        var l = LevelsOf(values);
        m.Levels = l;
        var ids = ActiveIds(values);
        m.Ids = ids;
        int n = ids.Count;
        string F = l.Form;
        // "per" equal to "same" is only carried forward into both contexts; it is not read again
        // here.
        bool same = E(values, "per") == "same";
        // Cells mode allows at most four brushes; holes mode has no upper count check here.
        if (F == "cells" && n > 4)
            w.Error("C-TBR-COUNT-MAX", Phrase("C-TBR-COUNT-MAX", n), "n", new(FixGen: "countMax"));
        if (F == "holes" && E(values, "lay") == "two" && n < 2)
            w.Error("C-TBR-ROWS-NEED-TWO", Phrase("C-TBR-ROWS-NEED-TWO", n), "n", new(FixGen: "rowsNeedTwo"));
        // Every slot is built before any check runs, and m.Slots is keyed by slot id so the later
        // Check methods can find slots by point id.
        var slots = ids.Select(id => SlotOf(values, id, PositionLabel(values, id), l)).ToList();
        foreach (var s in slots) m.Slots[s.Id] = s;

        // A temporary context with an empty layout, used only by Once and Who in the slot loop;
        // the full context P is built after layout.
        var ctx = new Ctx { L = l, Slots = slots, Lay = new() { Kind = F, Points = [] }, Same = same, N = n, F = F, Two = l.Two };

        for (int i = 0; i < slots.Count; i++)
        {
            // Slots for which ctx.Once(i) is false get no per-slot messages.
            if (!ctx.Once(i)) continue;
            var s = slots[i];
            // Turns a short key into that slot's scoped field name, so each message points at the
            // field for that brush.
            string N(string key) => ToothbrushRackTemplateDefinition.BrushId(s.Scope, key);
            string who = Who(ctx, s);
            if (s.Use)
            {
                // Handle error codes are mapped to messages; any code not matched above the
                // default falls into the tail-segment-order message.
                foreach (var se in s.Handle.Errors)
                {
                    switch (se.Code)
                    {
                        case "segPair": w.Error("C-TBR-SEG-PAIR", Phrase("C-TBR-SEG-PAIR", who, se.Index), N("z" + se.Index), new(Also: [N("d" + se.Index)], Position: s.Id)); break;
                        case "segOrder": w.Error("C-TBR-SEG-ORDER", Phrase("C-TBR-SEG-ORDER", who, se.Index, R(se.B, 2), R(se.A, 2)), N("z" + se.Index), new(Position: s.Id)); break;
                        case "tailSegPair": w.Error("C-TBR-TAIL-SEG-PAIR", Phrase("C-TBR-TAIL-SEG-PAIR", who), N("zL"), new(Also: [N("dL")], Position: s.Id)); break;
                        default: w.Error("C-TBR-TAIL-SEG-ORDER", Phrase("C-TBR-TAIL-SEG-ORDER", who, R(se.A, 2), R(se.B, 2)), N("zL"), new(Also: [N("cov")], Position: s.Id)); break;
                    }
                }
                // The tail diameter is compared with the second segment's diameter only when that
                // segment exists and its diameter is finite; the 'Also' field depends on whether
                // the handle has a rectangular section.
                if (s.Handle.Tail is { } tp && s.Handle.Segments.Count > 1 && double.IsFinite(s.Handle.Segments[1].Diameter) && tp.Item2 > s.Handle.Segments[1].Diameter + Eps)
                    w.Error("C-TBR-TAIL-SEG-BIG", Phrase("C-TBR-TAIL-SEG-BIG", who, R(tp.Item2, 2), R(s.Handle.Segments[1].Diameter, 2)), N("dL"), new(Also: [N(s.Handle.Rect != null ? "ra" : "dP")], Position: s.Id));
                // The corner radius may be at most half the shorter side, e.g. a 12 x 8 section
                // allows a radius up to 4.
                if (s.Handle.Rect is { } sec && sec.Corner > Math.Min(sec.A, sec.B) / 2 + Eps)
                    w.Error("C-TBR-SEC-CORNER", Phrase("C-TBR-SEC-CORNER", who, R(sec.Corner, 2), R(Math.Min(sec.A, sec.B) / 2, 2)), N("rr"), new(FixGen: "measOff", Position: s.Id));
                if (s.MeasureMode != "seg" && double.IsFinite(s.Need.Diameter) && s.Guide.Diameter > s.Need.Diameter + Eps)
                    w.Error("C-TBR-GUIDE-BIG", Phrase("C-TBR-GUIDE-BIG", who, R(s.Guide.Diameter, 2), R(s.Need.Diameter, 2)), N("dG"), new(Also: [N("dP")], Position: s.Id));
                // tailMax is the largest handle diameter found between 0 and 0.5 by MaxOver; a
                // non-finite value skips the check.
                double tailMax = MaxOver(s.Handle, 0, 0.5).Diameter;
                if (double.IsFinite(tailMax) && s.TailContact > tailMax + Eps)
                    w.Error("C-TBR-TAIL-BIG", Phrase("C-TBR-TAIL-BIG", who, R(s.TailContact, 2), R(tailMax, 2)), N("dT"), new(Position: s.Id));
            }
            else
            {
                w.Info("N-TBR-MEAS-OFF", Phrase("N-TBR-MEAS-OFF", who), N("dP"), s.Id);
            }
            // A slot that is neither measured nor manual has nothing to size its hole from; the
            // message text differs for holes and cells.
            if (!s.Manual && !s.Use)
                w.Error("C-TBR-HOLE-NEED-MEASURE", Phrase(F == "holes" ? "C-TBR-HOLE-NEED-MEASURE" : "C-TBR-HOLE-NEED-MEASURE.2", who), N("dd"), new(FixGen: "holeNeedMeasure", Position: s.Id));
        }

        // Stops before layout only if the collector reports something and at least one slot has
        // handle segment errors.
        if (w.Any && slots.Any(s => s.Handle.Errors.Count > 0))
            return null;

        // Both layout methods return W and D; a NaN or negative result is caught just below.
        var lay = F == "holes" ? LayoutHoles(values, slots) : LayoutCells(values, slots);
        m.Layout = lay;
        var W = lay.W; var D = lay.D;
        m.W = W; m.D = D;
        double hw = W / 2, hd = D / 2;
        m.Hw = hw; m.Hd = hd;
        // An empty or unusable layout leads here, e.g. no finite Dtop makes MaxTop negative
        // infinity, so W is not finite.
        if (!double.IsFinite(W) || !double.IsFinite(D) || W <= 0 || D <= 0)
        {
            w.Error("C-TBR-CALC-NAN", Phrase("C-TBR-CALC-NAN", R(W, 2), R(D, 2)), F == "holes" ? "h.ex" : "W", null);
            return null;
        }

        bool byOuter = E(values, "layBy") == "outer";
        // In outer mode the pitch is derived from W, so a pitch that is not positive (or NaN)
        // means the holes do not fit.
        if (F == "holes" && byOuter && lay.Columns > 1 && !(lay.Pitch > 0))
            w.Error("C-TBR-LAY-NO-ROOM", Phrase("C-TBR-LAY-NO-ROOM", R(W, 2), lay.Columns, R(lay.Pitch, 2)), "W", new(FixGen: "layNoRoom"));
        if (F == "holes" && lay.Two && byOuter && !(lay.RowPitch > 0))
            w.Error("C-TBR-LAY-NO-ROOM", Phrase("C-TBR-LAY-NO-ROOM.2", R(D, 2), R(lay.RowPitch, 2)), "D", new(FixGen: "layNoRoom"));
        // When W and D are derived (holes by pitch, or cells sized each), they are checked against
        // the parameter maxima, since the user did not enter them directly.
        if ((F == "holes" && !byOuter || F == "cells" && E(values, "c.by") == "each") &&
            (W > Max("W") + Eps || D > Max("D") + Eps))
            w.Error("C-TBR-DIM-DERIVED", Phrase("C-TBR-DIM-DERIVED", R(W, 2), R(D, 2)), F == "holes" ? "h.px" : "W", null);

        double r = N(values, "r"), tw = N(values, "tw"), H = N(values, "H"), tB = N(values, "tB");
        m.H = H; m.R = r; m.Tw = tw; m.Tb = tB;
        m.ZRest = l.ZRest; m.ZBase = l.ZBase;
        // The corner radius may not exceed the smaller half-dimension, e.g. W 60 and D 40 allow r
        // up to 20.
        if (r > Math.Min(hw, hd) + Eps)
            w.Error("C-TBR-R-BIG", Phrase("C-TBR-R-BIG", R(r, 2), R(Math.Min(hw, hd), 2)), "r", new(FixGen: "rBig"));
        if (tw < 1.6 - 1e-9) w.Error("C-TBR-WALL-THIN", Phrase("C-TBR-WALL-THIN", R(tw, 2), R(1.6, 2)), "tw");
        double bc = N(values, "t.bc"), hl = N(values, "t.hl"), rw = N(values, "t.rw"), sw = N(values, "d.sw");
        m.Bar = bc; m.RingHeight = hl; m.RingWall = rw;
        if (bc < 1.6 - 1e-9) w.Error("C-TBR-BAR-THIN", Phrase("C-TBR-BAR-THIN", R(bc, 2), R(1.6, 2)), "t.bc");
        if (rw < 1.6 - 1e-9) w.Error("C-TBR-RING-THIN", Phrase("C-TBR-RING-THIN", R(rw, 2), R(1.6, 2)), "t.rw");
        if (!l.Two && N(values, "hFt") < 2 - 1e-9)
            w.Error("C-TBR-DRAIN-BLOCKED", Phrase("C-TBR-DRAIN-BLOCKED", R(N(values, "hFt"), 2), R(2, 2)), "hFt", new(FixGen: "drainBlocked"));
        if (F == "holes")
        {
            if (l.Guide < 2.4 - 1e-9) w.Error("C-TBR-PLATE-THIN", Phrase("C-TBR-PLATE-THIN", R(l.Guide, 2), R(2.4, 2)), "h.tg");
            // The guide plate bottom must sit at least 1 above the rest height plus ring height.
            if (l.ZGuideBottom < l.ZRest + hl + 1 - Eps)
                w.Error("C-TBR-GUIDE-LOW", Phrase("C-TBR-GUIDE-LOW", R(l.ZGuideBottom, 2), R(l.ZRest + hl, 2)), "H", new(FixGen: "guideLow"));
        }
        else
        {
            if (N(values, "c.td") < 1.6 - 1e-9) w.Error("C-TBR-DIV-THIN", Phrase("C-TBR-DIV-THIN", R(N(values, "c.td"), 2), R(1.6, 2)), "c.td");
            if (l.ZRest + N(values, "c.lf") > H + Eps)
                w.Error("C-TBR-LIP-HIGH", Phrase("C-TBR-LIP-HIGH", R(l.ZRest + N(values, "c.lf"), 2), R(H, 2)), "c.lf");
        }

        // P holds the final layout and dimensions; all six Check methods below read from it.
        var P = new Ctx { L = l, Slots = slots, Lay = lay, Hw = hw, Hd = hd, R = r, Tw = tw, H = H, Tb = tB, ZRest = l.ZRest, ZBase = l.ZBase, Bc = bc, Hl = hl, Rw = rw, Sw = sw, Same = same, Two = l.Two, N = n, F = F, Rack = l.Two ? "rack" : "body" };
        foreach (var s in slots)
        {
            var sec = s.Handle.Rect;
            // Slots without a rectangular section get 'n' and skip the fit test.
            if (sec == null) { s.Orient = 'n'; continue; }
            ToothbrushRackPoint? pin = null;
            // Only cells look up a point; in holes mode pin stays null and the slot gets 'r'.
            if (F != "holes") pin = P.Pt(s.Id);
            if (pin == null) { s.Orient = 'r'; continue; }
            // 0.3 of clearance is added to each section size before it is compared with the cell.
            double cl = 0.3;
            double cw = pin.CellWidth, hmax = lay.NetDepth;
            // Tests in order: section Diameter fits both limits gives 'r'; A along depth and B
            // along width gives 'y'; A along width and B along depth gives 'x'; otherwise 'y'.
            // Example: cw 20, depth 14, A 15, B 10, Diameter 18: 18.3 > 14, 15.3 > 14, then 15.3
            // <= 20 and 10.3 <= 14 gives 'x'.
            s.Orient = sec.Diameter + cl <= Math.Min(cw, hmax) + Eps ? 'r'
                : sec.A + cl <= hmax + Eps && sec.B + cl <= cw + Eps ? 'y'
                : sec.A + cl <= cw + Eps && sec.B + cl <= hmax + Eps ? 'x' : 'y';
        }
        // Each Check method returns at once or skips its mode-specific part when P.F does not
        // match, so the order only decides the order of messages and conflicts.
        CheckHoles(values, m, w, P);
        CheckCells(values, m, w, P);
        CheckTail(values, m, w, P);
        CheckPass(values, m, w, P);
        CheckLean(values, m, w, P);
        CheckHeads(values, m, w, P);
        return P;
    }

    /// <summary>
    /// Places hole centres around the origin and returns the outer size, either taken from W and D
    /// ("outer") or derived from pitches and margins.
    /// </summary>
    static ToothbrushRackLayout LayoutHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, List<ToothbrushRackSlot> slots)
    {
        int n = slots.Count;
        // Two rows need at least two slots; with one slot "two" falls back to a single row.
        bool two = E(values, "lay") == "two" && !(n < 2);
        // The back row gets the larger half, e.g. n = 5 gives back 3 and front 2; the column count
        // follows the back row.
        int back = two ? (n + 1) / 2 : n, front = two ? n - back : 0, cols = back;
        var zig = two && (n % 2 == 1);
        // The largest finite top diameter sizes every pitch and margin; it is negative infinity
        // when no slot has a finite Dtop.
        double mxTop = slots.Count == 0 ? double.NegativeInfinity : slots.Max(s => double.IsFinite(s.Dtop) ? s.Dtop : double.NegativeInfinity);
        double px, Y;
        double W, D;
        if (E(values, "layBy") == "outer")
        {
            double MX = N(values, "h.ex"), MY = N(values, "h.ey"), WO = N(values, "W"), DO = N(values, "D");
            // Example: W 100, margin 8, largest top diameter 20 and 3 columns give a pitch of (100
            // - 16 - 20) / 2 = 32; one column gives NaN.
            px = cols > 1 ? (WO - 2 * MX - mxTop) / (cols - 1) : double.NaN;
            Y = two ? (DO - 2 * MY - mxTop) : double.NaN;
            W = WO; D = DO;
        }
        else
        {
            px = N(values, "h.px");
            Y = two ? N(values, "h.py") : double.NaN;
            // The reverse of the outer formula: 3 columns at pitch 32, top diameter 20 and margin
            // 8 give W = 64 + 20 + 16 = 100.
            W = (cols - 1) * (cols > 1 ? px : 0) + mxTop + 2 * N(values, "h.ex");
            D = (two ? Y : 0) + mxTop + 2 * N(values, "h.ey");
        }
        // Centres a row of count points on x = 0: for count 3, -px, 0, px; for count 2, -px/2 and
        // px/2, which offsets an odd front row in the gaps of the back row.
        double X(int i, int count) => cols <= 1 ? 0 : (i - (count - 1) / 2.0) * px;
        var pts = new List<ToothbrushRackPoint>();
        if (!two)
        {
            for (int c = 0; c < n; c++)
                pts.Add(new ToothbrushRackPoint { Id = slots[c].Id, X = X(c, n), Y = 0, Row = "single", Column = c });
        }
        else
        {
            // The first front slots go to the front row at -Y/2 and the rest to the back row at
            // +Y/2.
            for (int c = 0; c < front; c++)
                pts.Add(new ToothbrushRackPoint { Id = slots[c].Id, X = X(c, front), Y = -Y / 2, Row = "front", Column = c });
            for (int c = 0; c < back; c++)
                pts.Add(new ToothbrushRackPoint { Id = slots[front + c].Id, X = X(c, back), Y = Y / 2, Row = "back", Column = c });
        }
        return new() { Kind = "holes", Points = pts, Columns = cols, Rows = two ? 2 : 1, Two = two, Staggered = zig, Front = front, Back = back, Pitch = px, RowPitch = Y, W = W, D = D, MarginX = N(values, "h.ex"), MarginY = N(values, "h.ey"), MaxTop = mxTop };
    }

    /// <summary>
    /// Lays cells left to right between the side walls, with dividers between cells, and returns
    /// the bounds of each cell and the centre of each divider.
    /// </summary>
    static ToothbrushRackLayout LayoutCells(IReadOnlyDictionary<string, TemplateParameterValue> values, List<ToothbrushRackSlot> slots)
    {
        int n = slots.Count;
        double tw = N(values, "tw"), div = N(values, "c.td");
        double W; double[] widths;
        if (E(values, "c.by") == "each")
        {
            widths = [.. slots.Select(s => N(values, ToothbrushRackTemplateDefinition.BrushId(s.Scope, "cw")))];
            // In "each" mode W is derived: the sum of the cell widths, two walls and n - 1
            // dividers.
            W = widths.Sum() + 2 * tw + Math.Max(0, n - 1) * div;
        }
        else
        {
            W = N(values, "W");
            // Example: W 100, wall 2, 3 cells, divider 1.6 give (100 - 4 - 3.2) / 3 = 30.93 per
            // cell; Max(1, n) avoids dividing by zero when there are no slots.
            double cell = (W - 2 * tw - Math.Max(0, n - 1) * div) / Math.Max(1, n);
            widths = [.. slots.Select(_ => cell)];
        }
        double D = N(values, "D");
        double hmax = D - 2 * tw;
        // left is the inner face of the left wall; for W 100 and wall 2 it starts at -48, so the
        // first cell of 30.93 spans -48 to -17.07.
        double left = -W / 2 + tw;
        var pts = new List<ToothbrushRackPoint>();
        var dividers = new List<double>();
        for (int i = 0; i < n; i++)
        {
            pts.Add(new ToothbrushRackPoint { Id = slots[i].Id, X = left + widths[i] / 2, Y = 0, Row = "cell", Column = i, CellWidth = widths[i], X0 = left, X1 = left + widths[i] });
            left += widths[i];
            // The divider centre is halfway across the divider, e.g. -17.07 + 0.8 = -16.27, and
            // the next cell starts after the full divider.
            if (i < n - 1) { dividers.Add(left + div / 2); left += div; }
        }
        return new() { Kind = "cells", Points = pts, Columns = n, W = W, D = D, NetDepth = hmax, Widths = widths, Dividers = dividers, Divider = div };
    }

    /// <summary>
    /// Checks hole clearance to the plate edge and side walls, then the web between every pair of
    /// points; the tail-spacing check also runs in cells mode.
    /// </summary>
    static void CheckHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        var pts = c.Lay.Points;
        if (c.F == "holes")
        {
            foreach (var p in pts)
            {
                var sl = m.Slots[p.Id];
                double dh = sl.Dtop / 2;
                // The distance from the centre to the rounded outline, minus the hole radius, is
                // stored as Edge; values below 2 are flagged.
                double sd = ToothbrushRackPolygons.SignedDistanceRounded(p.X, p.Y, c.Hw, c.Hd, c.R) - dh;
                p.Edge = sd;
                if (sd < 2 - 1e-9)
                {
                    m.Conflicts.Add(new("guide"));
                    // The field blamed is the margin on the side the point is nearer in proportion
                    // to the half-size, e.g. y 15 of 20 against x 20 of 50 blames h.ey.
                    w.Error("C-TBR-HOLE-EDGE", Phrase("C-TBR-HOLE-EDGE", sl.Label, R(sl.Dtop, 2), R(sd, 2), R(2, 2)),
                        Math.Abs(p.Y) / c.Hd > Math.Abs(p.X) / c.Hw ? "h.ey" : "h.ex",
                        new(FixGen: "holeEdge", Position: p.Id));
                }
                // The clearance in x from the hole's outer side to the inner wall face, e.g. 50 -
                // 2 - (32 + 10) = 6.
                double wall = c.Hw - c.Tw - (Math.Abs(p.X) + dh);
                p.WallGap = wall;
                if (wall < 2 - 1e-9)
                {
                    m.Conflicts.Add(new("wall"));
                    w.Error("C-TBR-HOLE-WALL", Phrase("C-TBR-HOLE-WALL", sl.Label, R(wall, 2), R(2, 2)), "h.ex", new(FixGen: "holeEdge", Position: p.Id));
                }
            }
        }
        // Each unordered pair is checked once; in cells mode all points have y 0, so d is the gap
        // between centres along x.
        for (int i = 0; i < pts.Count; i++)
        {
            for (int j = i + 1; j < pts.Count; j++)
            {
                var a = pts[i]; var b = pts[j];
                var sa = m.Slots[a.Id]; var sb = m.Slots[b.Id];
                double d = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                string anchor = PairField(values, c, a, b, a.Id);
                bool bad = false;
                if (c.F == "holes")
                {
                    // The centre distance minus both top radii gives the web; every pair is
                    // recorded in Webs, with a flag for pairs in different rows.
                    double gap = (sa.Dtop + sb.Dtop) / 2;
                    double sep = d - gap;
                    m.Webs.Add((a.Id, b.Id, d, sep, a.Row != b.Row));
                    if (sep < 2 - 1e-9)
                    {
                        bad = true;
                        m.Conflicts.Add(new("guide", Holes: [a.Id, b.Id]));
                        // The message depends on the web: holes overlap, holes just touch (within
                        // 1e-6), or the web is thinner than 2.
                        string msg = sep < -1e-6 ? Phrase("C-TBR-HOLE-WEB", sa.Label, sb.Label, R(d, 2), R(gap, 2), R(2, 2))
                            : Math.Abs(sep) <= 1e-6 ? Phrase("C-TBR-HOLE-WEB.2", sa.Label, sb.Label, R(d, 2), R(2, 2))
                            : Phrase("C-TBR-HOLE-WEB.3", sa.Label, sb.Label, R(sep, 2), R(2, 2));
                        w.Error("C-TBR-HOLE-WEB", msg, anchor, new(null, "holeWeb", null, [a.Id, b.Id], double.NaN, false));
                    }
                }
                // The tail spacing uses Dt; it is not reported again when the same pair already
                // has a guide web error.
                double tgap = d - (sa.Dt + sb.Dt) / 2;
                if (tgap < 2 - 1e-9 && !bad)
                {
                    m.Conflicts.Add(new("base"));
                    w.Error("C-TBR-TAIL-WEB", Phrase("C-TBR-TAIL-WEB", sa.Label, sb.Label, R(tgap, 2), R(2, 2)),
                        c.F == "holes" ? anchor : "c.td", new(null, c.F == "holes" ? "holeWeb" : null, null, [a.Id, b.Id], double.NaN, false));
                }
            }
        }
    }

    /// <summary>
    /// In cells mode, checks that each cell is wide and deep enough for its tail ring.
    /// </summary>
    static void CheckCells(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        if (c.F != "cells") return;
        double hmax = c.Lay.NetDepth;
        bool each = E(values, "c.by") == "each";
        if (hmax <= 0) w.Error("C-TBR-INNER-NEG", Phrase("C-TBR-INNER-NEG", R(c.Lay.D, 2)), "D");
        foreach (var p in c.Lay.Points)
        {
            var sl = m.Slots[p.Id];
            // A ring needs Dt plus a ring wall on each side, e.g. Dt 12 and wall 1.6 need 15.2 in
            // both width and depth.
            double fit = sl.Dt + 2 * c.Rw;
            string where = each ? BrushKey(values, p.Id, "cw") : "W";
            if (!(p.CellWidth > 0)) w.Error("C-TBR-CELL-NARROW", Phrase("C-TBR-CELL-NARROW.3", sl.Label, R(p.CellWidth, 2), c.N), where, new(FixGen: "cellNarrow", Position: p.Id));
            else if (fit > Math.Min(p.CellWidth, hmax) + Eps)
            {
                // A tip-specific message is used only for measured, non-manual slots whose lowest
                // point is known and is wider than the tail contact diameter.
                bool tip = sl.Use && !sl.Manual && sl.Low.At != null && sl.Low.Diameter > sl.TailContact + Eps;
                m.Conflicts.Add(new("ring", p.Id));
                string msg = !tip ? Phrase("C-TBR-RING-FIT.3", sl.Label, R(fit, 2), R(p.CellWidth, 2), R(hmax, 2))
                    : Phrase(sl.MeasureMode == "seg" ? "C-TBR-RING-FIT.2" : "C-TBR-RING-FIT", sl.Label, R(fit, 2), R(p.CellWidth, 2), R(hmax, 2), SegmentText(sl.Low.At));
                w.Error("C-TBR-RING-FIT", msg, where, new(FixGen: "cellNarrow", Position: p.Id));
            }
        }
    }
}
