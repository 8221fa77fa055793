/*
 * Builds and queries the J-shaped hook of a light hook model in its Y–Z cross-section. CheckHook
 * copies the h.* values into the model and reports conflicting sizes. BuildHookParts turns
 * HookGeometry's outline and pieces into parts extruded along x, adds an optional cradle fillet
 * and gusset, and stores the outline on m.HookProfile. Pocket derives, relative to (YF, ZC), the
 * lines that bound the space on the arm, and SideTip, SidePlate, MinimumCenter and RestOf use them
 * to place an item. PrismDistance, Box2 and HookDistance give signed distances to the extruded
 * solids.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>
    /// Traces one ring: from (y0, zi) along the arm's upper face, round the inner bend about (cy,
    /// cz), up the upright's inner side yi, over the tip, down the outer side yo, round the outer
    /// bend and back along the underside zo. Pocket covers the same area with simpler pieces: the
    /// straight arm, six bend slices, the upright rectangle and the tip cap.
    /// </summary>
    public static (CadVector2[] Outline, IReadOnlyList<CadVector2[]> Pocket) JProfile(
        double yi,
        double yo,
        double zi,
        double zo,
        double cy,
        double cz,
        double top,
        double rt,
        double y0)
    {
        // The inner bend radius is clamped at zero and the outer one is not. With HookGeometry's
        // arguments, cy+cb equals yi, so the bend meets the upright.
        var cb = Math.Max(0.0, cz - zi);
        var cbo = cz - zo;
        // Caps the tip radius just under half the upright width so the two tip quarter arcs never
        // overlap; e.g. yi=10, yo=14, rt=3 gives rt≈2.
        rt = Math.Max(0.0, Math.Min(rt, (yo - yi) / 2.0 - 1.0E-06));
        const int sideSegments = 8;
        const int tipSegments = 6;
        var outer = new List<CadVector2> { new(y0, zi) };
        // The straight arm run is added only when the bend centre lies past y0.
        if (cy > y0 + Eps)
        {
            outer.Add(new(cy, zi));
        }

        if (cb > Eps)
        {
            // Quarter arc from the bottom (−π/2) to the right (0), ending at (cy+cb, cz) on the
            // upright's inner side.
            outer.AddRange(LightHookPolygons.Arc(cy, cz, cb, -Math.PI / 2, 0, sideSegments));
        }
        else
        {
            // With no inner radius the bend becomes a sharp corner at (yi, zi).
            outer.Add(new(yi, zi));
        }

        if (rt > Eps)
        {
            // The left arc runs from the inner side (π) to the apex (π/2), and the right arc from
            // the apex to the outer side (0).
            outer.AddRange(LightHookPolygons.Arc(yi + rt, top - rt, rt, Math.PI, Math.PI / 2, tipSegments));
            outer.AddRange(LightHookPolygons.Arc(yo - rt, top - rt, rt, Math.PI / 2, 0, tipSegments));
        }
        else
        {
            outer.Add(new(yi, top));
            outer.Add(new(yo, top));
        }

        // The outer bend runs back from the outer side (0) down to the underside (−π/2), using two
        // more segments than the inner bend.
        outer.AddRange(LightHookPolygons.Arc(cy, cz, cbo, 0, -Math.PI / 2, sideSegments + 2));
        outer.Add(new(y0, zo));
        var outline = LightHookPolygons.CounterClockwise(LightHookPolygons.Clean(outer));

        var pocket = new List<CadVector2[]>();
        if (cy > y0 + Eps)
        {
            // Full-thickness rectangle of the straight arm between y0 and cy.
            pocket.Add(new CadVector2[] { new(y0, zo), new(cy, zo), new(cy, zi), new(y0, zi) });
        }

        // Both arcs have 6 segments and the loop reads points 0 to 6 of each, so point j of each
        // arc lies on the same ray from (cy, cz) and each slice is a quad. The 1e-6 radius floor
        // avoids a zero-radius arc; when cb is that small the slices are triangles fanned from the
        // centre.
        var innerArc = LightHookPolygons.Arc(cy, cz, Math.Max(cb, 1e-6), -Math.PI / 2, 0, 6);
        var outerArc = LightHookPolygons.Arc(cy, cz, cbo, -Math.PI / 2, 0, 6);
        for (var j = 0; j < 6; j++)
        {
            pocket.Add(cb > Eps
                ? new CadVector2[] { innerArc[j], outerArc[j], outerArc[j + 1], innerArc[j + 1] }
                : new CadVector2[] { new(cy, cz), outerArc[j], outerArc[j + 1] });
        }

        // The upright rectangle runs from the bend-centre height to where the tip rounding starts.
        // It is skipped when the tip arcs reach down to cz.
        if (top - rt > cz + Eps)
        {
            pocket.Add(new CadVector2[] { new(yi, cz), new(yo, cz), new(yo, top - rt), new(yi, top - rt) });
        }

        if (rt > Eps)
        {
            // The two tip arcs are joined, and the polygon closes along the chord at top−rt.
            pocket.Add(LightHookPolygons.Clean(
                LightHookPolygons.Arc(yi + rt, top - rt, rt, Math.PI, Math.PI / 2, tipSegments)
                    .Concat(LightHookPolygons.Arc(yo - rt, top - rt, rt, Math.PI / 2, 0, tipSegments))).ToArray());
        }

        // Each piece is turned counterclockwise, and pieces whose area is not above Eps are
        // dropped.
        IReadOnlyList<CadVector2[]> pocketPaths =
        [
            .. pocket
                .Select(LightHookPolygons.CounterClockwise)
                .Where(q => Math.Abs(LightHookPolygons.Area(q)) > Eps),
        ];
        return (outline, pocketPaths);
    }

    public static (CadVector2[] Outline, IReadOnlyList<CadVector2[]> Pocket)
        HookGeometry(LightHookModel m, double s = 0)
    {
        // Puts the arm's upper face at ZC and the upright's inner face at YF+O. s moves every face
        // inward and shrinks the tip radius by s; e.g. T=4 and s=0.5 leave arm and upright 3
        // thick. The profile starts 0.3 before YF.
        var y0 = m.O - m.Rb;
        return JProfile(
            m.YF + m.O + s,
            m.YF + m.O + m.T - s,
            m.ZC - s,
            m.ZC - m.T + s,
            m.YF + y0,
            m.ZC + m.Rb,
            m.ZC + m.U - s,
            Math.Max(0, m.Rt - s),
            m.YF - 0.3);
    }

    /// <summary>
    /// Runs every check without returning early, so all conflicts are reported together, each tied
    /// to a parameter and a FixGen key. Returns !w.Any.
    /// </summary>
    private static bool CheckHook(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel m,
        Collector w)
    {
        m.B = N(values, "h.b");
        m.T = N(values, "h.t");
        m.O = N(values, "h.o");
        m.U = N(values, "h.u");
        m.Rb = N(values, "h.rb");
        m.Rr = N(values, "h.rr");
        m.Rk = N(values, "h.rk");
        m.Re = N(values, "h.re");
        m.Rt = N(values, "h.rt");
        // The 1e-9 tolerance lets a thickness of exactly 2.0 pass despite rounding.
        if (m.T < 2.0 - 1e-9)
        {
            w.Error(
                "C-LHK-HOOK-THIN",
                Phrase("C-LHK-HOOK-THIN", R(m.T, 2), R(2.0, 2)),
                "h.t",
                new LightHookIssueContext(FixGen: "hookThin"));
        }

        // Edge rounding acts across both width B and thickness T, so it is limited by half the
        // smaller one.
        var innerHalfWidth = Math.Min(m.B, m.T) / 2;
        if (m.Re > innerHalfWidth + Eps)
        {
            w.Error(
                "C-LHK-EDGE-R",
                Phrase("C-LHK-EDGE-R", R(m.Re, 2), R(innerHalfWidth, 2)),
                "h.re",
                new LightHookIssueContext(FixGen: "edgeR"));
        }

        if (m.Rt > m.T / 2 + Eps)
        {
            w.Error(
                "C-LHK-TIP-R",
                Phrase("C-LHK-TIP-R", R(m.Rt, 2), R(m.T / 2, 2)),
                "h.rt",
                new LightHookIssueContext(FixGen: "tipR"));
        }

        // m.Flat comes from the model and is not computed here. The error is tied to h.rb, with
        // h.rr and h.o as related fields.
        if (m.Flat < -1e-9)
        {
            w.Error(
                "C-LHK-CRADLE-NONE",
                Phrase("C-LHK-CRADLE-NONE", R(m.Rr, 2), R(m.Rb, 2), R(m.O, 2)),
                "h.rb",
                new LightHookIssueContext(["h.rr", "h.o"], FixGen: "cradleNone"));
        }

        // The tip must clear the bend radius, plus the usable tip radius, plus a 0.5 margin; e.g.
        // Rb=3, Rt=1, T=2.5 give needed=4.5, so U=4 is an error.
        var needed = m.Rb + Math.Min(m.Rt, m.T / 2) + 0.5;
        if (m.U < needed - Eps)
        {
            w.Error(
                "C-LHK-TIP-LOW",
                Phrase("C-LHK-TIP-LOW", R(m.U, 2), R(m.Rb, 2), R(needed, 2)),
                "h.u",
                new LightHookIssueContext(FixGen: "tipLow"));
        }

        return !w.Any;
    }

    private static void BuildHookParts(LightHookModel m)
    {
        // Uses s=0 and stores the outline on m.HookProfile, which HookDistance reads.
        var (outline, pocket) = HookGeometry(m);
        m.HookProfile = outline;
        // Fillet and gusset profiles start 0.3 behind the face at YF, so they overlap the face and
        // do not just touch it.
        var stockFaceEps = 0.3;
        // Half-width of fillet and gusset, inset by the edge round so they stay within the rounded
        // hook edges. The 0.001 floor keeps the width positive when Re ≥ B/2.
        var dw = Math.Max(m.B / 2 - m.Re, 0.001);
        var baseY = m.YF;
        var topZ = m.ZC;
        // EdgeRound uses the same clamp to [0, min(B/2, T/2)] as HookDistance. Each pocket polygon
        // becomes a prism over the full width B.
        m.Parts.Add(new LightHookPart
        {
            Tag = "hook",
            Axis = 'x',
            Outline = outline,
            A0 = -m.B / 2,
            A1 = m.B / 2,
            EdgeRound = Math.Max(0, Math.Min(m.Re, Math.Min(m.B / 2, m.T / 2))),
            Pieces = pocket.Select(q => LightHookSolid.Prism(
                LightHookSolidKind.Xp, q, -m.B / 2, m.B / 2)).ToList(),
        });

        if (m.Rr > Eps)
        {
            // Profile from below the arm top at the face, out to YF+Rr, up to the arm top, then a
            // concave quarter arc centred (YF+Rr, ZC+Rr) up to (YF, ZC+Rr), closed behind the
            // face.
            List<CadVector2> cradlePencil =
            [
                new(baseY - stockFaceEps, topZ - stockFaceEps),
                new(baseY + m.Rr, topZ - stockFaceEps),
                new(baseY + m.Rr, topZ),
            ];
            cradlePencil.AddRange(LightHookPolygons.Arc(
                baseY + m.Rr,
                topZ + m.Rr,
                m.Rr,
                3 * Math.PI / 2,
                Math.PI,
                8));
            cradlePencil.Add(new(baseY - stockFaceEps, topZ + m.Rr));
            // A right triangle in the inner corner whose legs reach 0.29·Rr past the face and
            // above the arm top.
            CadVector2[] cornerPlate =
            [
                new(baseY - stockFaceEps, topZ - stockFaceEps),
                new(baseY + m.Rr * 0.29, topZ - stockFaceEps),
                new(baseY - stockFaceEps, topZ + m.Rr * 0.29),
            ];
            m.Parts.Add(new LightHookPart
            {
                Tag = "fillet",
                Axis = 'x',
                Outline = LightHookPolygons.CounterClockwise(LightHookPolygons.Clean(cradlePencil)),
                A0 = -dw,
                A1 = dw,
                Pieces =
                [
                    LightHookSolid.Prism(
                        LightHookSolidKind.Xp,
                        LightHookPolygons.CounterClockwise(cornerPlate),
                        -m.B / 2 + m.Re,
                        m.B / 2 - m.Re),
                ],
            });
        }

        if (m.Rk > Eps)
        {
            // Triangle under the arm: one leg runs Rk along the underside at ZC−T, the other Rk
            // down the face, with 0.3 of overlap into both.
            var gb = LightHookPolygons.CounterClockwise(
            [
                new(baseY - stockFaceEps, topZ - m.T + stockFaceEps),
                new(baseY + m.Rk, topZ - m.T + stockFaceEps),
                new(baseY - stockFaceEps, topZ - m.T - m.Rk),
            ]);
            m.Parts.Add(new LightHookPart
            {
                Tag = "gusset",
                Axis = 'x',
                Outline = gb,
                A0 = -dw,
                A1 = dw,
                Pieces =
                [
                    LightHookSolid.Prism(
                        LightHookSolidKind.Xp,
                        gb,
                        -m.B / 2 + m.Re,
                        m.B / 2 - m.Re),
                ],
            });
        }
    }

    public static LightHookPocket Pocket(LightHookModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Cached through PocketCache with the model object itself as key. Coordinates are
        // relative: the face is y=0 and the arm top is z=0.
        return PocketCache.GetValue(m, h =>
        {
            var o = h.O;
            var rb0 = h.Rb;
            var rr0 = h.Rr;
            var u0 = h.U;
            // Same tip-radius clamp as JProfile.
            var rt0 = Math.Max(0, Math.Min(h.Rt, h.T / 2 - 1e-6));
            var e0 = o - rb0;
            // The plate line starts on the face 60 above the tip height u0.
            var pr = new List<CadVector2> { new(0, u0 + 60) };
            if (rr0 > Eps)
            {
                // Centred (rr0, rr0), the arc goes from (rr0, 0) to (0, rr0); reversed, it carries
                // the plate line down the face onto the arm top.
                var ra = LightHookPolygons.Arc(
                    rr0,
                    rr0,
                    rr0,
                    3 * Math.PI / 2,
                    Math.PI,
                    8); ra.Reverse(); pr.AddRange(ra);
            }
            else pr.Add(new(0, 0));
            var mi = new List<CadVector2> { new(e0, 0) };
            // The inner line climbs the bend from (e0, 0) to (O, rb0), then the inner face y=O,
            // then the tip arc up to its apex at height u0.
            if (rb0 > Eps) mi.AddRange(LightHookPolygons.Arc(
                e0,
                rb0,
                rb0,
                -Math.PI / 2,
                0,
                8));
            else mi.Add(new(o, 0));
            mi.Add(new(o, u0 - rt0));
            if (rt0 > Eps) mi.AddRange(LightHookPolygons.Arc(
                o + rt0,
                u0 - rt0,
                rt0,
                Math.PI,
                Math.PI / 2,
                6));
            else mi.Add(new(o, u0));
            // The flat arm top, from the fillet's end to where the bend starts (e0 = O−Rb).
            var ty = new List<CadVector2> { new(rr0, 0), new(e0, 0) };
            var segs = new List<(CadVector2, CadVector2)>();
            var sa = new SegmentScope { segs = segs };
            void AppendMap(IReadOnlyList<CadVector2> l, List<(CadVector2, CadVector2)> _) => AddSegments(l, ref sa);
            // Segments get the plate line without its high face point, then the tray, then the
            // inner line.
            AppendMap(pr.Skip(1).ToList(), segs);
            AppendMap(ty, segs);
            AppendMap(mi, segs);
            return new LightHookPocket(pr, ty, mi, segs);
        });
    }

    /// <summary>
    /// Returns the x (y) at which the polyline crosses height z, taking the largest or smallest
    /// over all crossing segments, or null if none spans z. For example, (0,0)–(2,4) at z=1 gives
    /// 0.5. A level segment at z yields its outer endpoint.
    /// </summary>
    private static double? YAtLine(IReadOnlyList<CadVector2> l, double z, bool pickMax)
    {
        double? best = null;
        for (var i = 0; i < l.Count - 1; i++)
        {
            var a = l[i];
            var b = l[i + 1];
            var z0 = Math.Min(a.Y, b.Y);
            var z1 = Math.Max(a.Y, b.Y);
            if (z < z0 - 1e-12 || z > z1 + 1e-12) continue;
            var v = Math.Abs(b.Y - a.Y) < 1e-12
                ? (pickMax ? Math.Max(a.X, b.X) : Math.Min(a.X, b.X))
                : a.X + (b.X - a.X) * (z - a.Y) / (b.Y - a.Y);
            if (best is null ||
                (pickMax && v > best.Value) ||
                (!pickMax && v < best.Value)) best = v;
        }

        return best;
    }

    public static double SideTip(LightHookModel m, double z)
    {
        // Above the tip nothing blocks, so this gives +∞. Otherwise it is the nearest TipLine y at
        // z, or −∞ if no segment spans z.
        if (z > m.U + Eps) return double.PositiveInfinity;
        return YAtLine(Pocket(m).TipLine, z, false) ?? double.NegativeInfinity;
    }

    public static (double Height, string Face) SidePlate(LightHookModel m, double z)
    {
        // Starts from how far the plate line projects at z, or 0. A head in span whose radius
        // covers z replaces this when it is taller, and a null Height counts as 0.
        var plate = YAtLine(Pocket(m).PlateLine, z, true) ?? 0;
        var face = plate > Eps ? Phrase("face.fillet") : m.FaceName;
        foreach (var h in m.Heads)
        {
            if (!h.InSpan || h.R is not { } r) continue;
            if (!(Math.Abs(z - h.ZLocal) <= r + Eps)) continue;
            var height = h.Height.GetValueOrDefault();
            if (height > plate) { plate = height; face = Phrase("face.head"); }
        }
        return (plate, face);
    }

    /// <summary>
    /// Lowest centre height for a shape centred at y that keeps it above every pocket segment, or
    /// −∞ if no segment constrains it.
    /// </summary>
    public static double MinimumCenter(LightHookModel m, LightHookShape shape, double y)
    {
        var seg = Pocket(m).Segments;
        double h = double.NegativeInfinity;
        if (shape.Kind == "circ")
        {
            var rc = shape.R;
            foreach (var (a, b) in seg)
            {
                // An endpoint within rc horizontally lifts the circle to rest on that point.
                foreach (var p in new[] { a, b })
                {
                    var d = y - p.X;
                    if (Math.Abs(d) < rc)
                        h = Math.Max(h, p.Y + Math.Sqrt(rc * rc - d * d));
                }

                // For a non-vertical segment z=s·y+bb, the centre of a tangent circle lies
                // rc·√(1+s²) above the line. This counts only when the tangent point y2 lies
                // within the segment; e.g. s=0, rc=2 gives line height + 2.
                var dx = b.X - a.X;
                var dz = b.Y - a.Y;
                if (Math.Abs(dx) > 1e-12)
                {
                    var s = dz / dx;
                    var bb = a.Y - s * a.X;
                    var r = Math.Sqrt(1 + s * s);
                    var y2 = y + rc * s / r;
                    if (y2 >= Math.Min(a.X, b.X) - 1e-12 && y2 <= Math.Max(a.X, b.X) + 1e-12)
                        h = Math.Max(h, s * y + bb + rc * r);
                }
            }

            return h;
        }

        // For a width shape, each segment is clipped to [y−hw, y+hw] and its higher clipped end is
        // taken. A linear segment peaks at an end, and a vertical one gives its top. The centre
        // sits T/2 above that.
        var hw = shape.W / 2;

        foreach (var (a, b) in seg)
        {
            double ZAt(double yy) => Math.Abs(b.X - a.X) < 1e-12
                ? Math.Max(a.Y, b.Y)
                : a.Y + (b.Y - a.Y) * (yy - a.X) / (b.X - a.X);
            var lo = Math.Max(Math.Min(a.X, b.X), y - hw);
            var hi = Math.Min(Math.Max(a.X, b.X), y + hw);
            if (hi < lo - 1e-12) continue;
            h = Math.Max(h, Math.Max(ZAt(lo), ZAt(hi)));
        }

        return h + shape.T / 2;
    }

    public static LightHookRest? RestOf(LightHookModel m, LightHookShape shape)
    {
        // k is the shape's half-extent. lo is the largest centre y that keeps it off the inner
        // face y=O; e.g. O=20, R=5 scans 5 to 15.
        var k = shape.Kind == "circ" ? shape.R : shape.W / 2;
        var lo = m.O - k;
        if (lo < k - Eps) return null;
        double? best = null;
        double? bz = null;
        // Steps of 0.02. A new position wins only if it is lower by more than 1e-7, so ties keep
        // the position nearer the face. Infinite results are skipped.
        for (var v = k; v <= lo + Eps; v += 0.02)
        {
            var min = MinimumCenter(m, shape, v);
            if (!double.IsFinite(min)) continue;
            if (bz is not null && min >= bz.Value - 1e-7) continue;
            best = v;
            bz = min;
        }

        if (best is null || bz is null) return null;
        var always = best.Value;
        var mind = bz.Value;
        var half = shape.HalfHeight;
        // Flat means the shape's bottom is within 1e-4 of the arm top. Near is the gap to the
        // face, and Lo/Hi are the scan bounds.
        return new LightHookRest
        {
            Yc = always,
            Zc = mind,
            Bottom = mind - half,
            Top = mind + half,
            Flat = Math.Abs(mind - half) < 1e-4,
            Near = always - k,
            Lo = k,
            Hi = lo,
        };
    }

    internal static string ItemName(string kind) => Phrase("item." + kind);

    /// <summary>
    /// Projects p onto the plane across the axis. The outline term is negated and hole terms are
    /// not, so under the max each hole is cut out of the outline's region. That result is then
    /// combined with the slab [A0, A1] along the axis.
    /// </summary>
    private static double PrismDistance(LightHookPart part, CadVector3 p)
    {
        var along = part.Axis == 'x' ? p.X : part.Axis == 'y' ? p.Y : p.Z;
        var q = part.Axis == 'x' ? new CadVector2(p.Y, p.Z)
              : part.Axis == 'y' ? new CadVector2(p.X, p.Z)
              : new CadVector2(p.X, p.Y);
        var cs = -LightHookPolygons.SignedDistance(q, part.Outline);
        foreach (var hole in part.Holes)
            cs = Math.Max(cs, LightHookPolygons.SignedDistance(q, hole));
        return Box2(Math.Max(part.A0 - along, along - part.A1), cs);
    }

    /// <summary>
    /// Joins two signed distances into that of their intersection: outside in both gives the
    /// Euclidean corner distance (3, 4 gives 5), inside gives the larger one (−1, −2 gives −1).
    /// </summary>
    private static double Box2(double a, double b)
    {
        var x = Math.Max(a, 0);
        var z = Math.Max(b, 0);
        return Math.Sqrt(x * x + z * z) + Math.Min(Math.Max(a, b), 0);
    }

    /// <summary>
    /// Needs m.HookProfile from BuildHookParts. Both the width and the profile are shrunk by er and
    /// the result is grown back by er, which rounds the edges; e.g. B=10, T=4, Re=3 gives er=2.
    /// </summary>
    public static double HookDistance(LightHookModel m, CadVector3 p)
    {
        var er = Math.Max(0, Math.Min(m.Re, Math.Min(m.B / 2, m.T / 2)));
        var cs = -LightHookPolygons.SignedDistance(new CadVector2(p.Y, p.Z), m.HookProfile);
        var dx = Math.Abs(p.X) - (m.B / 2 - er);
        var dz = cs + er;
        return Box2(dx, dz) - er;
    }
}
