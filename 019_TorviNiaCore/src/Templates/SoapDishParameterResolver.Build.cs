/*
 * Resolves soap-dish parameters into one SoapDishModel, working in the drain frame, with u along
 * the outlet wall and v toward the back. Frame sets sizes, slope, outlet and the rib or grid
 * layout. Build adds the wall rings, floor, ribs or support plate, and spout as parts. CheckSoap,
 * CheckWater and CheckDestination then test fit and water handling, and Finish derives envelopes,
 * the lift plan and status lines from the collected codes. Later steps read fields set by earlier
 * ones, such as UL/UR, SolidBands and Spout, so this order must hold. Every step reports its
 * problems through the shared Collector.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

using static SoapDishTemplateDefinition;

/// <summary>
/// The soap-dish geometry in the drain frame (outlet wall at -v, floor rising toward +v); parts are
/// turned into the use frame by <see cref="SoapDishModel.K"/> quarter turns.
/// </summary>
public static partial class SoapDishParameterResolver
{
    /// <summary>Main sizes, the floor slope, the outlet, the rib or grid layout and their checks.</summary>
    private static void Frame(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        // A local shortcut, so every read here uses the N contract: a missing key or a non-number
        // throws.
        double V(string key) => N(values, key);
        var style = m.Style;
        m.K = TurnsOf(E(values, "dr.dir"));
        var (width, depth) = ResolveDims(values);
        m.W = width; m.D = depth;
        // Only when dimBy is soap are the derived sizes checked against the definition bounds. The
        // error is pinned to ex, with ey listed as related.
        if (E(values, "dimBy") == "soap" && (width > Max("W") + Eps || depth > Max("D") + Eps || width < Min("W") - Eps || depth < Min("D") - Eps))
            w.Error("C-SDH-DIM-DERIVED", Phrase("C-SDH-DIM-DERIVED", R(width, 2), R(depth, 2)), "ex", new(["ey"]));
        (m.Hw, m.Hd) = m.K % 2 == 0 ? (width / 2, depth / 2) : (depth / 2, width / 2);
        m.H = V("H"); m.R = V("r"); m.Tw = V("tw"); m.Tb = V("tb");
        // The corner radius may not exceed the smaller half size, give or take Eps.
        if (m.R > Math.Min(m.Hw, m.Hd) + Eps)
            w.Error("C-SDH-R-BIG", Phrase("C-SDH-R-BIG", R(m.R, 2), R(Math.Min(m.Hw, m.Hd), 2)), "r", new(FixGen: "rBig"));
        if (m.Tw < WallMinimum - Eps) w.Error("C-SDH-WALL-THIN", Phrase("C-SDH-WALL-THIN", R(m.Tw, 2), R(WallMinimum, 2)), "tw");
        if (m.Tb < WallMinimum - Eps) w.Error("C-SDH-FLOOR-THIN", Phrase("C-SDH-FLOOR-THIN", R(m.Tb, 2), R(WallMinimum, 2)), "tb");
        // Inner halves subtract the wall, and the inner radius is clamped at zero. For example, Hw
        // 60 with Tw 2 gives Ihw 58, and R 1.5 with Tw 2 gives Ir 0.
        m.Ihw = m.Hw - m.Tw; m.Ihd = m.Hd - m.Tw; m.Ir = Math.Max(0, m.R - m.Tw);
        // A non-positive inner half ends Frame here; none of the fields below are set.
        if (m.Ihw <= 1e-6 || m.Ihd <= 1e-6)
        {
            w.Error("C-SDH-INNER-NEG", Phrase("C-SDH-INNER-NEG", R(m.Tw, 2), R(2 * m.Ihw, 2), R(2 * m.Ihd, 2)), "tw", new(["W", "D"]));
            return;
        }

        // Soap in the drain frame.
        var (sx, sy) = SoapPose(values);
        (m.SoapU, m.SoapV) = m.K % 2 == 0 ? (sx, sy) : (sy, sx);
        m.SoapT = V("s.T"); m.SoapRadius = V("s.r"); m.SoapOval = E(values, "s.shape") == "oval";
        m.SoapSpan = (m.SoapU / 2, m.SoapV / 2);
        m.SoapOutline = m.SoapPolygon(0, 0);

        // The two-piece tray steps in by the seat width below the support; the floor lies inside it.
        if (m.Two)
        {
            m.SeatWidth = V("t.wl"); m.Clearance = V("t.c");
            // The lower cavity steps in by the seat width: Ihw 58 with t.wl 3 gives Lhw 55, and
            // the radius is clamped at zero.
            m.Lhw = m.Ihw - m.SeatWidth; m.Lhd = m.Ihd - m.SeatWidth; m.Lr = Math.Max(0, m.Ir - m.SeatWidth);
            if (m.Lhw <= 1e-6 || m.Lhd <= 1e-6)
            {
                w.Error("C-SDH-INNER-NEG", Phrase("C-SDH-INNER-NEG.2", R(m.SeatWidth, 2), R(2 * m.Ihw, 2), R(2 * m.Ihd, 2)), "t.wl");
                return;
            }
        }
        else { m.Lhw = m.Ihw; m.Lhd = m.Ihd; m.Lr = m.Ir; }
        // The floor follows the lower cavity, while the soap is bounded by the full inner outline.
        m.CavityOutline = SoapDishPolygons.RoundedRectangle(m.Lhw, m.Lhd, m.Lr);
        m.SoapBoundary = SoapDishPolygons.RoundedRectangle(m.Ihw, m.Ihd, m.Ir);

        m.Slope = SlopeOf(values);
        if (m.Drain)
        {
            // The negated comparison also catches a NaN rise. The error points at dr.dh or dr.a,
            // depending on how the slope was entered.
            if (!(m.Slope.Rise > Eps) || !double.IsFinite(m.Slope.Tan))
                w.Error("C-SDH-FLAT", Phrase("C-SDH-FLAT", R(m.Slope.Angle, 2)), E(values, "dr.by") == "rise" ? "dr.dh" : "dr.a");
            // The outlet sits on the straight part of the outlet wall.
            m.Wo = V("dr.wo"); m.Uo = V("dr.uo");
            // Example: Uo 10 and Wo 20 give UL 0 and UR 20. With Ihw 58 and Ir 8 the straight half
            // is 50, so the outlet fits.
            m.UL = m.Uo - m.Wo / 2; m.UR = m.Uo + m.Wo / 2;
            var straight = m.Ihw - m.Ir;
            if (m.UL < -straight - Eps || m.UR > straight + Eps)
                w.Error("C-SDH-OUTLET-CORNER", Phrase("C-SDH-OUTLET-CORNER", R(m.UL, 2), R(m.UR, 2), R(straight, 2)), "dr.uo", new(["dr.wo"]));
            m.RetentionDepth = V("dr.hs");
            // The sill height is measured from the base, on top of the floor thickness.
            m.ZSill = m.Tb + m.RetentionDepth;
            m.SpoutLength = V("dr.ls");
        }
        // Without a drain the floor is flat at Tb; otherwise its high end is Tb plus the rise.
        m.ZHigh = m.Drain ? m.Tb + m.Slope.Rise : m.Tb;

        if (!m.Two)
        {
            // Ribs run along v from the collector strip at the outlet to the back wall.
            var n = (int)Math.Round(V("rb.n"));
            m.RibWidth = V("rb.b");
            var pitch = V("rb.p");
            m.Ribs = [.. Enumerable.Range(0, n).Select(i => (i - (n - 1) / 2.0) * pitch)];
            // Ribs start rb.g in from the outlet-side inner wall.
            m.RibV0 = -m.Ihd + V("rb.g");
            m.ZRib = m.ZHigh + V("rb.h");
            m.ZSupport = m.ZRib; m.ZTop = m.ZRib;
            // Span runs from outer rib edge to outer rib edge: n 3, pitch 10 and width 2 give 22.
            var span = (n - 1) * pitch + m.RibWidth;
            if (pitch < m.RibWidth + Eps)
                w.Error("C-SDH-RIBS-MERGE", Phrase("C-SDH-RIBS-MERGE", R(pitch, 2), R(m.RibWidth, 2)), "rb.p", new(["rb.b"]));
            // The ribs must fit on the straight part of the inner wall, 2·(Ihw − Ir), plus
            // LengthTolerance.
            if (span > 2 * m.Ihw - 2 * m.Ir + LengthTolerance)
                w.Error("C-SDH-RIBS-OVER", Phrase("C-SDH-RIBS-OVER", n, R(pitch, 2), R(span, 2), R(2 * m.Ihw, 2)), "rb.n", new(["rb.p"], "ribsOver"));
            // This comparison has no Eps slack.
            if (m.RibV0 > m.Ihd - 2 * m.RibWidth)
                w.Error("C-SDH-COLLECT-BIG", Phrase("C-SDH-COLLECT-BIG", R(V("rb.g"), 2), R(2 * m.Ihd, 2)), "rb.g");
            if (m.H < m.ZRib + LipMinimum - Eps)
                w.Error("C-SDH-WALL-LOW", Phrase("C-SDH-WALL-LOW", R(m.H, 2), R(m.ZRib + LipMinimum, 2)), "H", new(FixGen: "raiseWall"));
            // The one-piece body stops here; everything below concerns the two-piece tray.
            return;
        }

        // Two-piece: the support plate rests on the seat step at Zs.
        m.Zs = m.Tb + V("t.hs");
        m.GridThickness = V("g.t");
        m.ZTop = m.Zs + m.GridThickness;
        m.ZSupport = m.ZTop;
        // The plate shrinks by the clearance on every side, with its radius clamped at zero.
        m.Phw = m.Ihw - m.Clearance; m.Phd = m.Ihd - m.Clearance; m.Pr = Math.Max(0, m.Ir - m.Clearance);
        // Example: t.wl 3 and t.c 0.5 leave a 2.5 bearing on the step.
        m.Bearing = m.SeatWidth - m.Clearance;
        // This is how much plate thickness sits inside the wall, capped at H.
        m.LocatingDepth = Math.Min(m.ZTop, m.H) - m.Zs;
        if (m.Bearing < SeatMinimum - Eps)
            w.Error("C-SDH-SEAT-NARROW", Phrase("C-SDH-SEAT-NARROW", R(m.Bearing, 2), R(SeatMinimum, 2)), "t.wl", new(["t.c"]));
        if (m.LocatingDepth < LocateMinimum - Eps)
            w.Error("C-SDH-LOCATE-SHALLOW", Phrase("C-SDH-LOCATE-SHALLOW", R(m.LocatingDepth, 2), R(LocateMinimum, 2)), "H", new(["t.hs"], "raiseWall"));
        // When draining, the seat must sit at least CollectMinimum above the high end of the
        // floor.
        if (m.Drain && m.Zs < m.ZHigh + CollectMinimum - Eps)
            w.Error("C-SDH-SEAT-LOW", Phrase("C-SDH-SEAT-LOW", R(m.Zs, 2), R(m.ZHigh + CollectMinimum, 2)), "t.hs", new(FixGen: "raiseSeat"));
        // For S03, the outlet opening's top (sill plus dr.ho) must not rise above the seat.
        if (m.Style == "S03" && m.ZSill + V("dr.ho") > m.Zs + Eps)
            w.Error("C-SDH-OUTLET-HIGH", Phrase("C-SDH-OUTLET-HIGH", R(m.ZSill + V("dr.ho"), 2), R(m.Zs, 2)), "dr.ho", new(["t.hs"], "raiseSeat"));

        // Slots run along u; the field of n slots and n-1 bars sits between the side margins.
        var count = (int)Math.Round(V("g.n"));
        m.SlotAxis = 'u';
        m.SlotCount = count; m.SlotWidth = V("g.ws"); m.BarWidth = V("g.bw");
        // Example: 5 slots of 4 with bars of 2 give a field of 28, which is compared with 2·Phd
        // minus both g.m margins.
        m.SlotField = count * m.SlotWidth + (count - 1) * m.BarWidth;
        m.SlotAvailable = 2 * m.Phd - 2 * V("g.m");
        m.SlotLength = 2 * m.Phw - 2 * V("g.me");
        if (m.SlotField > m.SlotAvailable + LengthTolerance)
            w.Error("C-SDH-SLOTS-OVER", Phrase("C-SDH-SLOTS-OVER", count, R(m.SlotWidth, 2), R(m.BarWidth, 2), R(m.SlotField, 2), R(m.SlotAvailable, 2)), "g.n", new(["g.ws", "g.bw"], "slotsOver"));
        // Each slot must be at least 0.5 longer than it is wide; this fixed margin has no
        // parameter.
        if (m.SlotLength < m.SlotWidth + .5)
            w.Error("C-SDH-SLOT-SHORT", Phrase("C-SDH-SLOT-SHORT", R(m.SlotLength, 2), R(2 * m.Phw, 2), R(V("g.me"), 2)), "g.me");
        var pitchG = m.SlotWidth + m.BarWidth;
        // Slot centres are spaced slot plus bar and centred on v = 0, the same way the ribs are
        // laid out.
        m.SlotCenters = [.. Enumerable.Range(0, count).Select(i => (i - (count - 1) / 2.0) * pitchG)];

        m.Notch = B(values, "t.notch");
        if (m.Notch)
        {
            m.NotchWidth = V("t.nw"); m.NotchDepth = V("t.nd");
            // The notch bottom never drops below the seat.
            m.ZNotchBottom = Math.Max(m.Zs, m.ZTop - m.NotchDepth);
            // Half the notch width must fit on the straight part of the outer wall, Hw − R.
            if (m.NotchWidth / 2 > m.Hw - m.R + Eps)
                w.Error("C-SDH-NOTCH-CORNER", Phrase("C-SDH-NOTCH-CORNER", R(m.NotchWidth, 2), R(2 * (m.Hw - m.R), 2)), "t.nw");
            if (m.NotchWidth < FingerWidth - Eps)
                w.Warn("N-SDH-NOTCH-NARROW", Phrase("N-SDH-NOTCH-NARROW", R(m.NotchWidth, 2), R(FingerWidth, 2)), "t.nw");
        }
        m.Lip = V("t.lip");
        if (m.Lip > Eps)
        {
            // The lip opening holds the inner halves and radius shrunk by the lip, with the radius
            // clamped at zero.
            m.LipOpening = (m.Ihw - m.Lip, m.Ihd - m.Lip, Math.Max(0, m.Ir - m.Lip));
            // The support must pass the lip opening on its way out.
            if (m.Phw > m.Ihw - m.Lip + Eps || m.Phd > m.Ihd - m.Lip + Eps)
                w.Error("C-SDH-LIP-TRAP", Phrase("C-SDH-LIP-TRAP", R(m.Lip, 2), R(m.Clearance, 2)), "t.lip", new(["t.c"]));
            // The wall must be at least one LipThickness above the plate top.
            if (m.H < m.ZTop + LipThickness - Eps)
                w.Error("C-SDH-LIP-LOW", Phrase("C-SDH-LIP-LOW", R(m.H, 2), R(m.ZTop + LipThickness, 2)), "H", new(FixGen: "raiseWall"));
        }
    }

    /// <summary>Member parts: wall rings (with outlet and notch gaps), floors, ribs or grid, feet, lip and spout.</summary>
    private static void Build(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        string body = m.Two ? TrayRole : BodyRole;
        // Only a draining dish cuts a gap, on face 'f' from UL to UR.
        var outletGap = m.Drain ? new SoapDishRingGap('f', m.UL, m.UR) : null;

        if (!m.Two)
        {
            var wall = new SoapDishRingSpec(m.Hw, m.Hd, m.R, m.Tw, []);
            var gapped = wall with { Gaps = outletGap is null ? [] : [outletGap] };
            // With an outlet and a positive sill, the wall is closed from 0 to ZSill and gapped
            // from there to H; otherwise one ring runs from 0 to H.
            if (outletGap is not null && m.ZSill > Eps) AddRing(m, body, "wall", wall, 0, m.ZSill);
            AddRing(m, body, "wall", outletGap is null ? wall : gapped, outletGap is not null && m.ZSill > Eps ? m.ZSill : 0, m.H);
        }
        else
        {
            // The lower wall is thickened by the seat width, which forms the step the plate rests
            // on.
            var low = new SoapDishRingSpec(m.Hw, m.Hd, m.R, m.Tw + m.SeatWidth, []);
            if (m.Style == "S03" && outletGap is not null)
            {
                // Example: ZSill 3, dr.ho 6 and Zs 12 give a closed ring from 0 to 3, a gap from 3
                // to 9, and a closed ring from 9 to 12.
                var top = m.ZSill + N(values, "dr.ho");
                if (m.ZSill > Eps) AddRing(m, body, "wallLow", low, 0, m.ZSill);
                AddRing(m, body, "wallLow", low with { Gaps = [outletGap] }, m.ZSill, Math.Min(top, m.Zs));
                if (m.Zs > top + Eps) AddRing(m, body, "wallLow", low, top, m.Zs);
            }
            else AddRing(m, body, "wallLow", low, 0, m.Zs);
            var upper = new SoapDishRingSpec(m.Hw, m.Hd, m.R, m.Tw, []);
            // The notch is cut on face 'b', from the notch bottom up to H; below it the wall stays
            // whole.
            if (m.Notch && m.ZNotchBottom < m.H - Eps)
            {
                if (m.ZNotchBottom > m.Zs + Eps) AddRing(m, body, "wall", upper, m.Zs, m.ZNotchBottom);
                AddRing(m, body, "wall", upper with { Gaps = [new SoapDishRingGap('b', -m.NotchWidth / 2, m.NotchWidth / 2)] }, m.ZNotchBottom, m.H);
            }
            else AddRing(m, body, "wall", upper, m.Zs, m.H);
            // The lip is a thicker ring occupying the top LipThickness of the wall.
            if (m.LipOpening is not null)
                AddRing(m, body, "lip", new SoapDishRingSpec(m.Hw, m.Hd, m.R, m.Tw + m.Lip, []), m.H - LipThickness, m.H);
        }

        // The floor fills the cavity outline from the base to the (sloped) floor surface.
        var floor = SoapDishSolid.Slab(m.CavityOutline, (_, _) => 0, (_, v) => m.FloorAt(Math.Max(-m.Lhd, Math.Min(v, m.Lhd))));
        m.Parts.Add(new SoapDishPart { Tag = "floor", Role = body, Axis = 'c', Name = Fragment("part.floor"), Convex = floor, Pieces = [floor] });

        if (!m.Two)
        {
            for (var i = 0; i < m.Ribs.Count; i++)
            {
                var u = m.Ribs[i];
                // Each rib runs from RibV0 to the middle of the back wall, from half the floor
                // thickness up to ZRib, so it starts inside the floor slab.
                var rib = SoapDishSolid.Slab(Rect(u - m.RibWidth / 2, u + m.RibWidth / 2, m.RibV0, m.Ihd + m.Tw / 2), (_, _) => m.Tb / 2, (_, _) => m.ZRib);
                m.Parts.Add(new SoapDishPart { Tag = "rib", Role = body, Axis = 'c', Name = Phrase("part.rib", i + 1), Convex = rib, Pieces = [rib] });
            }
        }
        else BuildSupport(values, m);

        // A spout part is added only when draining with a positive spout length.
        if (m.Drain && m.SpoutLength > Eps) BuildSpout(m, body);
        // This is provisional; Finish recomputes Drawable from the issue codes.
        m.Drawable = m.HasGeometry;
    }

    /// <summary>The slotted support plate and its feet, in world height (the member is moved down by Zs on export).</summary>
    private static void BuildSupport(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m)
    {
        var plate = SoapDishPolygons.RoundedRectangle(m.Phw, m.Phd, m.Pr);
        m.PlateOutline = plate;
        // Slots are stadiums along u at each v centre, wound clockwise because they are holes.
        m.Slots = [.. m.SlotCenters.Select(v => SoapDishPolygons.Clockwise(SoapDishPolygons.Stadium(0, v, m.SlotLength, m.SlotWidth, true, SlotEndSegments)))];
        m.SlotAllowed = SoapDishPolygons.RoundedRectangle(m.SlotLength / 2, m.SlotAvailable / 2, 0);
        // Absolute areas are used, so winding direction does not change the solid area.
        m.PlateSolidArea = Math.Abs(SoapDishPolygons.Area(plate)) - m.Slots.Sum(s => Math.Abs(SoapDishPolygons.Area(s)));

        // Solid bands across v: the margins and the bars between slots; the slot ends are solid end blocks.
        var edges = new List<double> { -m.Phd };
        foreach (var v in m.SlotCenters) { edges.Add(v - m.SlotWidth / 2); edges.Add(v + m.SlotWidth / 2); }
        edges.Add(m.Phd);
        var bands = new List<(double A, double B)>();
        for (var i = 0; i + 1 < edges.Count; i += 2)
            if (edges[i + 1] > edges[i] + Eps) bands.Add((edges[i], edges[i + 1]));
        m.SolidBands = bands;
        var half = m.SlotLength / 2;
        var pieces = new List<SoapDishSolid>();
        foreach (var (a, b) in bands)
        {
            var clip = SoapDishPolygons.ClipConvex(Rect(-m.Phw, m.Phw, a, b), plate);
            // A clip with fewer than three points is dropped.
            if (clip.Length >= 3) pieces.Add(SoapDishSolid.Vertical(clip, m.Zs, m.ZTop));
        }
        // These are the solid end blocks from the plate edge to each slot end, on both u sides.
        foreach (var sign in new[] { -1, 1 })
        {
            var clip = SoapDishPolygons.ClipConvex(Rect(sign < 0 ? -m.Phw : half, sign < 0 ? -half : m.Phw, -m.Phd, m.Phd), plate);
            if (clip.Length >= 3) pieces.Add(SoapDishSolid.Vertical(clip, m.Zs, m.ZTop));
        }
        m.Parts.Add(new SoapDishPart
        {
            Tag = "grid", Role = SupportRole, Axis = 'z', Name = Fragment("part.grid"),
            Outer = SoapDishPolygons.CounterClockwise(plate), Holes = m.Slots, A0 = m.Zs, A1 = m.ZTop, Pieces = pieces
        });

        var layout = E(values, "t.feet");
        var feet = new List<SoapDishFoot>();
        if (layout != "none")
        {
            var r = N(values, "t.fd") / 2;
            var fu = m.Phw - N(values, "t.fi");
            var fv = m.Phd - N(values, "t.fi");
            // center2 puts two feet on the v = 0 line; any other layout except none puts four feet
            // at the corners, inset by t.fi.
            var at = layout == "center2" ? new[] { (-fu, 0.0), (fu, 0.0) } : [(-fu, -fv), (fu, -fv), (fu, fv), (-fu, fv)];
            foreach (var (u, v) in at)
            {
                var polygon = SoapDishPolygons.Circle(u, v, r, FootSegments);
                // A flat foot touches the sloped floor at its highest point.
                var bottom = m.FloorAt(Math.Min(v + r, m.Lhd)) + FootGap;
                // Foot length is Zs minus its bottom, so a floor near the seat yields short feet.
                var foot = new SoapDishFoot(u, v, r, bottom, m.Zs - bottom, polygon, Math.Abs(SoapDishPolygons.Area(polygon)));
                // A foot of 0.2 or less stays in Feet but gets no contact and no part.
                foot.Contact = foot.Length > .2 ? FootContact : 0;
                feet.Add(foot);
                if (foot.Length > .2)
                    m.Parts.Add(new SoapDishPart
                    {
                        Tag = "foot", Role = SupportRole, Axis = 'z', Name = Phrase("part.foot", feet.Count),
                        Outer = SoapDishPolygons.CounterClockwise(polygon), A0 = bottom, A1 = m.Zs + Eps,
                        Pieces = [SoapDishSolid.Vertical(polygon, bottom, m.Zs + Eps)]
                    });
            }
        }
        m.Feet = feet;
        // Positions are rounded to three decimals, so feet that coincide, for example when fu is
        // 0, count once.
        m.FeetDistinct = feet.Select(f => (Math.Round(f.U, 3), Math.Round(f.V, 3))).Distinct().Count();
        // Without feet the support's lowest point is the seat itself.
        m.SupportLow = feet.Count > 0 ? feet.Min(f => f.Bottom) : m.Zs;
    }

    /// <summary>The spout: a floor carried past the outlet wall at the slope, with two side walls; extruded along u.</summary>
    private static void BuildSpout(SoapDishModel m, string role)
    {
        // The side walls sit SpoutSideWall outside each outlet edge.
        var u0 = m.UL - SpoutSideWall;
        var u1 = m.UR + SpoutSideWall;
        var vTip = -m.Hd - m.SpoutLength;
        // The tip drops along the slope, and a non-finite tangent keeps it level. For example,
        // ZSill 3, length 10 and tan 0.05 give a tip at 2.5.
        var zTip = m.ZSill - m.SpoutLength * (double.IsFinite(m.Slope.Tan) ? m.Slope.Tan : 0);
        m.Spout = new SoapDishSpout(u0, u1, vTip, zTip);
        // The spout starts at the middle of the outlet wall.
        var start = -m.Hd + m.Tw / 2;
        // The profile is a (v, z) quadrilateral: its bottom runs from the tip (clamped at 0) to
        // the start at 0, and its top from ZSill + rise to the tip + rise.
        CadVector2[] Profile(double rise) => [new(vTip, Math.Max(0, zTip - m.Tb)), new(start, 0), new(start, m.ZSill + rise), new(vTip, zTip + rise)];
        void Add(string tag, CadVector2[] outer, double a0, double a1) => m.Parts.Add(new SoapDishPart
        {
            Tag = tag, Role = role, Axis = 'x', Name = Fragment("part." + tag),
            Outer = SoapDishPolygons.CounterClockwise(outer), A0 = a0, A1 = a1,
            Pieces = [SoapDishSolid.Prism(SoapDishSolidKind.Xp, SoapDishPolygons.CounterClockwise(outer), a0, a1)]
        });
        Add("spout", Profile(0), m.UL, m.UR);
        // The side pieces reuse the profile raised by SpoutWallRise and fill u0–UL and UR–u1.
        Add("spoutSide", Profile(SpoutWallRise), u0, m.UL);
        Add("spoutSide", Profile(SpoutWallRise), m.UR, u1);
    }

    /// <summary>Soap fit, the rib or bar support under the soap and under the smallest remnant.</summary>
    private static void CheckSoap(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        // A negative margin on either axis means the soap is larger than the cavity.
        m.SoapFree = (m.Ihw - m.SoapU / 2, m.Ihd - m.SoapV / 2);
        m.SoapMargin = Math.Min(m.SoapFree.P, m.SoapFree.L);
        if (m.SoapMargin < -Eps)
            w.Error("C-SDH-SOAP-BIG", Phrase("C-SDH-SOAP-BIG", R(m.SoapU, 2), R(m.SoapV, 2), R(2 * m.Ihw, 2), R(2 * m.Ihd, 2)), "s.L", new(["s.W", "W", "D"]));
        // The test reduces to ZTop > H + SoapT/2.
        if (m.Two && m.ZTop + m.SoapT * .5 > m.H + m.SoapT)
            w.Warn("N-SDH-SOAP-HIGH", Phrase("N-SDH-SOAP-HIGH"), "H");

        SoapDishSupport Under(double half)
        {
            if (!m.Two)
            {
                // A rib counts only if its whole width lies within the soap half span.
                var under = m.Ribs.Where(u => Math.Abs(u) <= half - m.RibWidth / 2 + Eps).ToList();
                // Support needs at least two members; the first value is the outermost supporting
                // position.
                return new SoapDishSupport(under.Count > 0 ? under.Max(Math.Abs) : 0, under.Count, under.Count >= 2);
            }
            // Bars between slots (and the plate margins) that lie under the soap across v.
            var bars = m.SolidBands.Where(b => b.A < half && b.B > -half).ToList();
            var outer = bars.Count > 0 ? bars.Max(b => Math.Min(Math.Abs(b.A), Math.Abs(b.B))) : 0;
            return new SoapDishSupport(outer, bars.Count, bars.Count >= 2);
        }
        // The two-piece tray measures across v with SoapV; the one-piece dish measures across u
        // with SoapU.
        m.Support = Under(m.Two ? m.SoapV / 2 : m.SoapU / 2);
        if (!m.Support.Ok)
            w.Error("C-SDH-SUPPORT", Phrase("C-SDH-SUPPORT", m.Support.Count), m.Two ? "g.ws" : "rb.p", new(FixGen: m.Two ? "slotsOver" : "ribsOver"));
        // The smallest-remnant check runs only when s.wmin is filled and finite.
        if (Known(values, "s.wmin"))
        {
            m.Remnant = Under(N(values, "s.wmin") / 2);
            if (!m.Remnant.Ok)
                w.Warn("N-SDH-REMNANT", Phrase("N-SDH-REMNANT", R(N(values, "s.wmin"), 2), m.Remnant.Count), "s.wmin");
        }
        m.SoapOverNotch = m.Notch && m.SoapV / 2 > m.Phd - m.NotchDepth && m.NotchWidth > 0;
    }

    /// <summary>Drain retention behind the sill, or the collecting tray's overflow, protect and recommended levels.</summary>
    private static void CheckWater(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        if (m.Drain)
        {
            m.RetentionVolume = m.Volume(m.ZSill, true);
            // Any retention above the tolerance is an error unless dr.keep accepts it, in which
            // case it becomes a warning.
            if (m.RetentionDepth > RetentionTolerance)
            {
                if (!B(values, "dr.keep"))
                    w.Error("C-SDH-RETENTION", Phrase("C-SDH-RETENTION", R(m.RetentionDepth, 2), R(m.RetentionVolume / 1000, 3)), "dr.hs", new(["dr.keep"], "sill0"));
                else w.Warn("N-SDH-RETENTION-KEPT", Phrase("N-SDH-RETENTION-KEPT", R(m.RetentionDepth, 2), R(m.RetentionVolume / 1000, 3)), "dr.keep", "sill0");
            }
            if (m.Wo < OutletMinimum - Eps)
                w.Error("C-SDH-OUTLET-NARROW", Phrase("C-SDH-OUTLET-NARROW", R(m.Wo, 2), R(OutletMinimum, 2)), "dr.wo");
            return;
        }

        // Collecting tray: overflow at the rim or the notch bottom, whichever is lower.
        var (overflow, by) = m.Notch && m.ZNotchBottom < m.H ? (m.ZNotchBottom, "notch") : (m.H, "rim");
        var protect = m.Zs - N(values, "w.dry");
        var reserve = overflow - N(values, "w.res");
        // The lower level wins, and a tie goes to reserve. Example: Zs 12 with w.dry 2 gives
        // protect 10, and H 30 with w.res 5 gives reserve 25, so the recommended level is 10, by
        // dry.
        var (recommended, recBy) = reserve <= protect ? (reserve, "reserve") : (protect, "dry");
        var capacity = new SoapDishCapacity(overflow, by, protect, recommended,
            m.Volume(overflow), m.Volume(overflow, true), m.Volume(recommended), m.Volume(protect, true), recBy);
        m.Capacity = capacity;
        // The recommended level must stand more than one CapacityStep above the floor.
        if (recommended <= m.Tb + CapacityStep)
            w.Error("C-SDH-CAP-NONE", Phrase("C-SDH-CAP-NONE", R(recommended, 2), R(m.Tb, 2)), "t.hs", new(["w.dry", "w.res"], "raiseSeat"));
        if (Known(values, "w.tgt"))
        {
            // The target is scaled by 1000 to match the volumes, which are shown divided by 1000.
            capacity.Target = N(values, "w.tgt") * 1000;
            if (capacity.RecommendedVolume < capacity.Target - Eps)
                w.Warn("N-SDH-CAP-SHORT", Phrase("N-SDH-CAP-SHORT", R(capacity.RecommendedVolume / 1000, 1), R(N(values, "w.tgt"), 1)), "w.tgt", "capShort");
        }
        if (Known(values, "w.lv"))
        {
            // The level is entered relative to the floor thickness Tb.
            m.Level = m.Tb + N(values, "w.lv");
            m.LevelVolume = m.Volume(m.Level.Value);
            if (m.Level > recommended + Eps)
                w.Warn("N-SDH-LEVEL-HIGH", Phrase("N-SDH-LEVEL-HIGH", R(N(values, "w.lv"), 2), R(recommended - m.Tb, 2)), "w.lv");
        }
    }

    /// <summary>Where drained water goes: past the counter edge and over its curb, or unknown.</summary>
    private static void CheckDestination(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        if (!m.Drain) return;
        if (E(values, "env.mode") != "edge")
        {
            w.Info("N-SDH-DEST-UNKNOWN", Phrase("N-SDH-DEST-UNKNOWN"), "env.mode");
            return;
        }
        // Without a spout, the outer face of the outlet wall and the sill height stand in for the
        // tip.
        var vTip = m.Spout?.VTip ?? -m.Hd;
        // The counter edge lies env.x beyond the outer wall, in the −v direction.
        var site = new SoapDishSite(-m.Hd - N(values, "env.x"), N(values, "env.h"), N(values, "env.t"), vTip);
        m.Site = site;
        var zTip = m.Spout?.ZTip ?? m.ZSill;
        // A tip short of the edge gives a warning. Otherwise a tip within the curb thickness and
        // not above the curb height is an error.
        if (vTip > site.VEdge - Eps)
            w.Warn("N-SDH-DEST-SHORT", Phrase("N-SDH-DEST-SHORT", R(site.VEdge - vTip, 2)), "dr.ls", "spoutReach");
        else if (site.CurbHeight > Eps && vTip > site.VEdge - site.CurbThickness - Eps && zTip <= site.CurbHeight + Eps)
            w.Error("C-SDH-CURB", Phrase("C-SDH-CURB", R(zTip, 2), R(site.CurbHeight, 2)), "env.h", new(["dr.ls", "dr.hs"]));
        if (m.Spout is { } spout) spout.MaxLength = Max("dr.ls");
    }

    /// <summary>Envelope and member sizes in the use frame, the lift-out plan, the default-90 note and the status lines.</summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel m, Collector w)
    {
        // Bounds are taken in the use frame after ToUse; dz lifts z, and every call here passes 0.
        double[] BoundsOf(IEnumerable<SoapDishSolid> solids, double dz)
        {
            // With no vertices the bounds stay infinite.
            var b = new[] { double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity };
            foreach (var v in solids.SelectMany(s => s.Vertices).Select(m.ToUse))
            {
                b[0] = Math.Min(b[0], v.X); b[1] = Math.Max(b[1], v.X);
                b[2] = Math.Min(b[2], v.Y); b[3] = Math.Max(b[3], v.Y);
                b[4] = Math.Min(b[4], v.Z + dz); b[5] = Math.Max(b[5], v.Z + dz);
            }
            return b;
        }
        if (m.Parts.Count > 0)
        {
            m.Envelope = SoapDishEnvelope.Of(BoundsOf(m.Parts.SelectMany(p => p.Pieces), 0));
            m.EnvelopeSize = m.Envelope.Size;
            m.PlanFull = [m.EnvelopeSize[0], m.EnvelopeSize[1]];
            // EnvelopeDrain uses drain-frame bounds, without turning into the use frame.
            if (m.Drain) m.EnvelopeDrain = SoapDishEnvelope.Of(SoapDishSolid.BoundsOf(m.Parts.SelectMany(p => p.Pieces)));
            foreach (var role in m.Members)
            {
                var env = SoapDishEnvelope.Of(BoundsOf(m.MemberParts(role).SelectMany(p => p.Pieces), 0));
                m.MemberEnvelopes[role] = env;
                m.MemberSizes[role] = env.Size;
            }
            // Default90 requires every size of every member to be within the maximum.
            m.Default90 = m.MemberSizes.Values.All(s => s.All(v => v <= DefaultEnvelopeMaximum + 1e-9));
            w.Info("N-SDH-DEF90", Phrase(m.Default90 ? "N-SDH-DEF90" : "N-SDH-DEF90.2", string.Join("×", m.EnvelopeSize.Select(v => R(v, 1))), R(DefaultEnvelopeMaximum, 0)), "W");
        }
        m.Across = m.SlotAxis == 'u' ? 'v' : 'u';
        // The soap lift never falls below LiftClearance, while the support lift is zero for the
        // one-piece dish.
        var rise = m.H - m.SoapBottom + LiftClearance;
        m.LiftRise = m.Two ? m.H - m.SupportLow + LiftClearance : 0;
        m.Lift = new SoapDishLift(m.H, m.SoapBottom, Math.Max(rise, LiftClearance), m.LiftRise, Math.Max(m.W, m.D) + LiftClearance);
        w.Info("N-SDH-REAL-UNVERIFIED", Phrase("N-SDH-REAL-UNVERIFIED"), "s.L");

        var codes = m.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        // This overrides the value from Build: field or NaN errors make the model undrawable.
        m.Drawable = m.HasGeometry && !codes.Contains("C-FIELD") && !codes.Contains("C-SDH-CALC-NAN");
        var structure = codes.Any(c => c is "C-SDH-INNER-NEG" or "C-SDH-R-BIG" or "C-SDH-WALL-THIN" or "C-SDH-FLOOR-THIN" or "C-SDH-BELOW-BASE" or "C-SDH-SLOTS-OVER" or "C-SDH-SLOT-SHORT" or "C-SDH-RIBS-OVER" or "C-SDH-RIBS-MERGE") ? "blocked" : "ok";
        var support = m.Support is null ? "unknown" : m.Support.Ok ? (m.Remnant is { Ok: false } ? "partial" : "ok") : "blocked";
        var supportWhy = m.Support is { Ok: false } ? "C-SDH-SUPPORT" : m.Remnant is { Ok: false } ? "N-SDH-REMNANT" : "";
        var waterCodes = new[] { "C-SDH-RETENTION", "C-SDH-FLAT", "C-SDH-OUTLET-CORNER", "C-SDH-OUTLET-NARROW", "C-SDH-CAP-NONE", "C-SDH-CURB", "C-SDH-SEAT-LOW", "C-SDH-OUTLET-HIGH" };
        var waterWhy = waterCodes.Where(codes.Contains).ToList();
        string water;
        // Blocking codes win. Next, the first listed warning makes the result partial, and only
        // then does an unknown destination make it unverified.
        if (waterWhy.Count > 0) water = "blocked";
        else if (m.Notes.FirstOrDefault(n => n.Level == "warn" && n.Code is "N-SDH-RETENTION-KEPT" or "N-SDH-CAP-SHORT" or "N-SDH-DEST-SHORT") is { } partial) { water = "partial"; waterWhy.Add(partial.Code); }
        else if (m.Notes.Any(n => n.Code == "N-SDH-DEST-UNKNOWN")) { water = "unverified"; waterWhy.Add("N-SDH-DEST-UNKNOWN"); }
        else water = "ok";
        // Any listed fit code blocks fit and is reported as a reason.
        var fitWhy = new[] { "C-SDH-SOAP-BIG", "C-SDH-SEAT-NARROW", "C-SDH-LOCATE-SHALLOW", "C-SDH-LIP-TRAP", "C-SDH-LIP-LOW", "C-SDH-NOTCH-CORNER", "C-SDH-WALL-LOW" }.Where(codes.Contains).ToList();
        m.Status = new SoapDishStatus(structure, support, supportWhy, water, waterWhy, fitWhy.Count > 0 ? "blocked" : "ok", fitWhy);
    }

    private static void AddRing(SoapDishModel m, string role, string tag, SoapDishRingSpec spec, double a0, double a1)
    {
        // Empty or inverted heights, and NaN, add no ring.
        if (!(a1 > a0 + Eps)) return;
        var ring = SoapDishPolygons.Ring(spec.Hw, spec.Hd, spec.R, spec.T, spec.Gaps);
        var (outer, inner) = SoapDishPolygons.RingPairs(spec.Hw, spec.Hd, spec.R, spec.T);
        m.Parts.Add(new SoapDishPart
        {
            Tag = tag, Role = role, Axis = 'z', Name = Fragment("part." + tag),
            Outer = SoapDishPolygons.CounterClockwise(SoapDishPolygons.Clean(outer)), Holes = [SoapDishPolygons.Clockwise(SoapDishPolygons.Clean(inner))],
            A0 = a0, A1 = a1, RingSpec = spec,
            Pieces = [.. ring.Pieces.Select(p => SoapDishSolid.Vertical(p, a0, a1))]
        });
    }

    /// <summary>
    /// The rectangle is counterclockwise when x0 &lt; x1 and y0 &lt; y1.
    /// </summary>
    private static CadVector2[] Rect(double x0, double x1, double y0, double y1) => [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    /// <summary>
    /// First throws if the parameter is absent, and .Value throws if it has no bound.
    /// </summary>
    private static double Max(string key) => Definition.Parameters.First(p => p.Id == key).Maximum!.Value;
    private static double Min(string key) => Definition.Parameters.First(p => p.Id == key).Minimum!.Value;
}
