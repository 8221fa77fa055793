/*
 * Builds a cached list of signed-distance materials for a hook model and uses it to measure ring
 * clearance, find where a ring can rest, and check a hung item. The materials are the hook, the
 * fillet, gusset and frame prisms, and then either plate, wall, tape and heads or, for style S03,
 * board shapes. RingClear samples those distances around a ring, and RingRest scans seat heights
 * with RingClear. CheckItem must run its steps in order: it sets ItemKind, Item, each head's
 * InSpan and Rest first, and the pass, ring, retain, lift and body checks read them, with every
 * failure reported through the collector. BodyHitKey tests a body box against fixed parts first
 * and hook pieces last.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>依模型快取各部件的 SDF。</summary>
    public static IReadOnlyList<LightHookMaterial> Materials(LightHookModel m)
    {
        // The model is checked before use as the cache key; the lambda's g is that same model, and
        // the list it builds is what GetValue hands back.
        ArgumentNullException.ThrowIfNull(m);
        return MaterialCache.GetValue(m, g =>
        {
            // The hook entry alone has a null Search box; every other entry gives six bounds,
            // paired as X min/max, Y min/max and Z min/max, with Dist negative inside the
            // material.
            List<LightHookMaterial> items =
            [
                new LightHookMaterial(
                    "hook",
                    Phrase("part.hook"),
                    Unknown: false,
                    Group: "h.b",
                    Search: null,
                    Dist: p => HookDistance(g, p)),
            ];
            // Only parts tagged fillet, gusset or frame become prism materials; the tag picks the
            // group, so frame maps to "h.o", fillet to "h.rr" and gusset to "h.rk".
            foreach (LightHookPart part in g.Parts.Where(q =>
                         q.Tag is "fillet"
                             or "gusset"
                             or "frame"
                     ))
            {
                items.Add(new LightHookMaterial(
                    part.Tag,
                    Phrase($"part.{part.Tag}"),
                    Unknown: false,
                    Group: part.Tag == "frame" ? "h.o" :
                        part.Tag == "fillet" ? "h.rr" : "h.rk",
                    Search: [part.A0, part.A1,
                        LightHookPolygons.Bounds(part.Outline).MinU,
                        LightHookPolygons.Bounds(part.Outline).MaxU,
                        LightHookPolygons.Bounds(part.Outline).MinV,
                        LightHookPolygons.Bounds(part.Outline).MaxV],
                    Dist: p => PrismDistance(part, p)));
            }

            // Any style other than S03 gets plate, wall, optional tape and heads; S03 gets only
            // the board shapes from the else branch.
            if (g.Style != "S03")
            {
                double pw = g.PlateWidth;
                double ph = g.PlateHeight;
                double rc = g.PlateCorner;
                double yB = g.YB;
                // The plate values are copied into locals here, so the plate closure uses the
                // numbers read at build time instead of rereading g.
                double yF = g.YF;
                (double X, double Z, double R)[] holes =
                [
                    .. g.HoleX.Select(x => (
                        x,
                        g.HoleZ,
                        r: g.HoleDiameter / 2.0))
                ];
                // The plate's search box spans X over ±pw/2, Y from yB to yF and Z from 0 to ph.
                items.Add(new LightHookMaterial(
                    "plate",
                    Phrase("part.plate"),
                    false,
                    "h.o",
                    [-pw / 2, pw / 2, yB, yF, 0, ph],
                    p =>
                    {
                        // Negating the rounded-rectangle result gives the negative-inside sign
                        // used by every Dist here; shifting Z by ph/2 centres the rectangle on
                        // 0..ph.
                        double s = -LightHookPolygons.SignedDistanceRoundedRectangle(
                            p.X,
                            p.Z - ph / 2,
                            pw / 2,
                            ph / 2,
                            rc);
                        // Each hole is removed by taking the max with R minus the distance to its
                        // centre: with R = 2, a point 1 from the centre gives 1, so s rises to at
                        // least 1 and the point counts as outside.
                        foreach ((double X, double Z, double R) q in holes)
                            s = Math.Max(
                                s,
                                q.R - Math.Sqrt(
                                    (p.X - q.X) * (p.X - q.X) +
                                    (p.Z - q.Z) * (p.Z - q.Z)));
                        // Box2 receives the Y-slab term, which is negative only between yB and yF,
                        // together with the XZ profile term.
                        return Box2(Math.Max(yB - p.Y, p.Y - yF), s);
                    }));
                // The wall is the half-space Y < 0, so its distance is simply p.Y, and its search
                // box is limited to Y ≤ 0.
                items.Add(new LightHookMaterial(
                    "wall",
                    Phrase("part.wall"),
                    false,
                    "h.o",
                    [-10000, 10000, -10000, 0, -10000, 10000],
                    p => p.Y));
                LightHookTape? tp = g.Tape;
                // Tape is optional; when present it is a slab from Y = 0 to tp.T under a rounded
                // rectangle centred at (tp.X, tp.Z).
                if (tp is not null)
                {
                    items.Add(new LightHookMaterial(
                        "tape",
                        Phrase("part.tape"),
                        false,
                        "h.o",
                        [
                            tp.X - tp.W / 2,
                            tp.X + tp.W / 2,
                            0,
                            tp.T,
                            tp.Z - tp.H / 2,
                            tp.Z + tp.H / 2,
                        ],
                        p =>
                        {
                            double w = -LightHookPolygons.SignedDistanceRoundedRectangle(
                                p.X - tp.X,
                                p.Z - tp.Z,
                                tp.W / 2,
                                tp.H / 2,
                                tp.Rc);
                            return Box2(Math.Max(-p.Y, p.Y - tp.T), w);
                        }));
                }

                foreach (LightHookHead hd in g.Heads)
                {
                    // A head counts as unknown when either its radius or its height is missing;
                    // the fallbacks are half the hole diameter and a height of 4.
                    bool un = hd.R is null || hd.Height is null;
                    double r = hd.R ?? g.HoleDiameter / 2;
                    double hh = hd.Height ?? 4;
                    // The group records which value is missing: "s.hd" when R is null, "s.hh" when
                    // only Height is null, and "s.z" when both are known.
                    string nm = Phrase(un ? "part.headUnknown" : "part.head", SideName(hd.Index));
                    LightHookHead head = hd;
                    items.Add(new LightHookMaterial(
                        "head",
                        nm,
                        Unknown: un,
                        Group: hd.R is null ? "s.hd" : un ? "s.hh" : "s.z",
                        Search: [hd.X - r, hd.X + r, yF, yF + hh, hd.Z - r, hd.Z + r],
                        Dist: p =>
                        {
                            // Radial distance from the head's axis, which runs along Y, minus r:
                            // with r = 3, a point 5 from the axis gives 2.
                            double y = Math.Sqrt(
                                (p.X - head.X) * (p.X - head.X) +
                                (p.Z - head.Z) * (p.Z - head.Z)) - r;
                            // The Y slab runs from the plate front yF to yF + hh.
                            return Box2(Math.Max(yF - p.Y, p.Y - yF - hh), y);
                        }));
                }
            }
            else
            {
                // Board outlines lie in the Y–Z plane and extend across all X (±10000); a shape
                // keyed "slot" is stored under the key "board".
                foreach (LightHookBoardShape sh in BoardShapes(g))
                {
                    (double MinX, double MaxX, double MinY, double MaxY) bb =
                        LightHookPolygons.Bounds(sh.Outline);
                    LightHookBoardShape shape = sh;
                    items.Add(new LightHookMaterial(
                        sh.Key == "slot" ? "board" : sh.Key,
                        sh.Name,
                        sh.Unknown,
                        sh.Field,
                        [-10000, 10000, bb.MinX, bb.MaxX, bb.MinY, bb.MaxY],
                        p => -LightHookPolygons.SignedDistance(
                            new CadVector2(p.Y, p.Z),
                            shape.Outline)));
                }
            }

            // The cast matches the list to the read-only return type of the cache factory.
            return (IReadOnlyList<LightHookMaterial>)items;
        });
    }

    /// <summary>
    /// Measures the ring with inner diameter di and wire diameter dr, centred at c with axis n,
    /// against the filtered materials; Gap is the smallest distance found and Unknown carries the
    /// nearest "near" sample.
    /// </summary>
    public static LightHookRingClearance RingClear(
        LightHookModel m,
        CadVector3 c,
        CadVector3 n,
        double di,
        double dr,
        IReadOnlyCollection<string>? skip = null,
        IReadOnlyCollection<string>? only = null)
    {
        // For example, di = 20 and dr = 4 give wire radius r2 = 2, centreline radius rc = 12 and
        // outer radius ro = 14.
        double r2 = dr / 2, rc = di / 2 + r2, ro = rc + r2;
        // mg is a fixed 1-radian blend angle that builds the second sample point in gAt.
        double mg = 1.0;
        // When only is given it alone decides which materials stay; skip is consulted only when
        // only is null. Every head shares the key "head", so skipping it removes all heads.
        LightHookMaterial[] l = Materials(m)
            .Where(q => !(only is not null ? !only.Contains(q.Key)
                : skip is not null && skip.Contains(q.Key)))
            .ToArray();
        // u2 is perpendicular to n. With n = (0, 1, 0), as RingRest passes, u2 = (0, 0, −1) and w2
        // = (1, 0, 0), so the direction at angle th is (sin th, 0, −cos th).
        var u2 = new CadVector3(0.0, n.Z, -n.Y);
        (LightHookRingClearance? Cur, LightHookRingClearance? Near) gAt(double th)
        {
            var w2 = new CadVector3(n.Y * n.Y + n.Z * n.Z, 0.0, n.X * n.Y);
            double d = u2.X * Math.Cos(th) + w2.X * Math.Sin(th);
            double d2 = u2.Y * Math.Cos(th) + w2.Y * Math.Sin(th);
            double d3 = u2.Z * Math.Cos(th) + w2.Z * Math.Sin(th);
            LightHookRingClearance? min = null;
            LightHookRingClearance? min3 = null;
            foreach (LightHookMaterial p in l)
            {
                // Cur uses the absolute distance at the ring's outermost point along the
                // direction, with no wire radius taken off.
                double min2 = Math.Abs(p.Dist(
                    new CadVector3(c.X + ro * d, c.Y + ro * d2, c.Z + ro * d3)));
                // The second point lies at centreline radius, blended from the current direction
                // and u2 by mg; near subtracts the wire radius from its absolute distance.
                CadVector3 v = new(
                    c.X +
                    rc *
                    (d * Math.Cos(mg) + u2.X * Math.Sin(mg)),
                    c.Y +
                    rc *
                    (d2 * Math.Cos(mg) + u2.Y * Math.Sin(mg)),
                    c.Z +
                    rc * (d3 * Math.Cos(mg) + u2.Z * Math.Sin(mg)));
                double near = Math.Abs(p.Dist(v)) - r2;
                // Each material keeps the lowest value in both trackers, which therefore stay null
                // only when the filtered list is empty.
                if (min is null || min2 < min.Gap)
                    min = new LightHookRingClearance(min2, p.Key, p.Name, "", c, null);
                if (min3 is null || near < min3.Gap)
                    min3 = new LightHookRingClearance(
                        near,
                        p.Key,
                        p.Name,
                        "",
                        c,
                        null);
            }

            return (min, min3);
        }

        // 72 samples space the angles 5° apart; a seed scores +∞ when no material produced a
        // value.
        int steps = 72;
        LightHookRingClearance? best0 = null;
        LightHookRingClearance? n0 = null;
        var seeds = new (double Angle, double Score)[steps];
        for (int k = 0; k < steps; k++)
        {
            double a = (double)k / steps * 2 * Math.PI;
            (LightHookRingClearance? c2, LightHookRingClearance? n2) = gAt(a);
            seeds[k] = (a, c2?.Gap ?? double.PositiveInfinity);
            if (c2 is not null && (best0 is null || c2.Gap < best0.Gap))
                best0 = c2;

            if (n2 is not null && (n0 is null || n2.Gap < n0.Gap))
                n0 = n2;
        }

        if (best0 is not null)
        {
            double step = Math.PI * 2 / steps;
            // The three lowest seeds are refined by golden-section search within ±one step. Each
            // of the 18 rounds keeps 0.618 of the bracket, so a 10° bracket (0.1745 rad) narrows
            // to about 3e-5 rad. Near results come only from the 72 coarse samples.
            foreach ((double Angle, double Score) s in seeds
                         .OrderBy(s => s.Score)
                         .Take(3))
            {
                double lo = s.Angle - step, hi = s.Angle + step;
                for (int k = 0; k < 18; k++)
                {
                    double p = lo + (hi - lo) * 0.382, q = lo + (hi - lo) * 0.618;
                    LightHookRingClearance? pc = gAt(p).Cur;
                    LightHookRingClearance? qc = gAt(q).Cur;
                    if (pc is null || qc is null)
                        break;
                    // Keeping the side with the smaller gap assumes the gap has a single minimum
                    // inside the bracket.
                    if (pc.Gap < qc.Gap)
                        hi = q;
                    else
                        lo = p;
                }

                LightHookRingClearance? r = gAt((lo + hi) / 2).Cur;
                if (r is not null && r.Gap < best0.Gap)
                    best0 = r;
            }
        }

        // With no materials the gap is +∞ and the key and name are empty, so callers comparing
        // against Eps treat it as clear.
        return best0 is not null
            ? best0 with { Unknown = n0 }
            : new LightHookRingClearance(
                double.PositiveInfinity,
                "",
                "",
                "",
                c,
                n0);
    }

    /// <summary>狹長斷面靜置。</summary>
    public static (double Yc, double Top, double Bottom)? RingHang(
        double b,
        double t,
        double re,
        double ri)
    {
        double a = b / 2;
        // The edge radius is clamped to [0, min(b/2, t/2)] so the corner arc centre offset c never
        // goes negative.
        re = Math.Max(0.0, Math.Min(re, Math.Min(a, t / 2)));
        double c = a - re;
        // Returns null when ri − re cannot reach past the corner offset, so the square root below
        // would have no positive room.
        if (ri - re <= c + Eps) return null;
        // The distance from (0, zr) to the arc centre (c, −re) equals ri − re by construction,
        // because c² + (zr + re)² = (ri − re)².
        double zr = -re - Math.Sqrt((ri - re) * (ri - re) - c * c);
        double d2 = -re - zr;
        double ln = Math.Sqrt(c * c + d2 * d2);
        // ln equals ri − re, so the contact is the arc centre pushed out by re along the line from
        // the ring centre.
        return (zr, c + re * c / ln, -re + re * d2 / ln);
    }

    private static (LightHookRest? rest, string code, string msg, double gap)
        RingRest(LightHookModel m, double di, double dr)
    {
        // Here rc is the ring's outer radius (di/2 + dr), unlike in RingClear, where rc is the
        // centreline radius.
        double rz = di / 2, rc = rz + dr;
        (double Yc, double Top, double Bottom)? hang = RingHang(m.B, m.T, m.Re, rz);
        // A missing hang or a section circle more than 0.005 over di rejects the ring with code
        // "narrow" before any scanning.
        if (hang is null ||
            SectionCircle(m.B, m.T, m.Re) > di + 0.005) return (null, "narrow", "", 0.0);
        double zr = hang.Value.Yc;
        // The scan starts at sw and walks Y down toward 0.
        double sw = m.O - m.Rb;
        double? fit = null;

        LightHookRingClearance clearAt(double yc, IReadOnlyCollection<string>? skip) =>
            RingClear(m, new CadVector3(0.0, yc, zr), new CadVector3(0.0, 1.0, 0.0), di, dr, skip);

        // A height is feasible when the ring clears every material except the hook by more than
        // Eps.
        bool feasAt(double yc) => clearAt(yc, ["hook"]).Gap > Eps;

        // Steps of 0.25 from sw, for example 3, 2.75, … down to 0; the first feasible height
        // becomes fit.
        for (double yc = sw; yc >= -Eps; yc -= 0.25)
        {
            if (!feasAt(yc))
                continue;

            fit = yc;
            break;
        }

        // When no height fits, the code is "seat" and the reported name and negated gap come from
        // the check at sw with the hook included.
        if (fit is null)
        {
            LightHookRingClearance dt = clearAt(sw, null);
            return (
                null,
                "seat",
                dt.Name,
                -dt.Gap);
        }

        double hi = fit.Value;
        // Keeps stepping down while heights stay feasible, so hi ends at the lowest feasible grid
        // point of the run that starts at fit.
        for (double yc = fit.Value - 0.25; yc >= -Eps; yc -= 0.25)
        {
            if (!feasAt(yc))
                break;

            hi = yc;
        }

        double lo = Math.Max(0.0, hi - 0.25);
        double refA = hi;
        // When the next lower point is infeasible, 16 bisections find the lowest feasible height
        // to within 0.25 / 2^16 ≈ 3.8e-6; otherwise lo itself is used.
        if (lo < refA && !feasAt(lo))
        {
            for (int k = 0; k < 16; k++)
            {
                double mid = (lo + refA) / 2;
                if (feasAt(mid))
                    refA = mid;
                else
                    lo = mid;
            }
        }
        else
        {
            refA = lo;
        }

        double yc2 = refA;
        LightHookRingClearance grip = clearAt(yc2, ["hook"]);
        // The flag is true only when the very first scan point sw was already feasible; grip's
        // name is the closest non-hook material.
        var rr = new LightHookRingHang(zr, hang.Value.Top, hang.Value.Bottom, fit.Value, sw, fit.Value >= sw - 1e-6, grip.Name);
        // Bottom and Top are the ring centre height plus or minus the outer radius; the hang's Lo
        // is the settled height and Hi is the first fit.
        return (
            new LightHookRest
            {
                Yc = yc2,
                Zc = zr,
                Bottom = zr - rc,
                Top = zr + rc,
                Flat = false,
                Near = grip.Gap,
                Lo = yc2,
                Hi = fit.Value,
                Ring = rr,
            }, "", "", 0.0);
    }

    private static void CheckItem(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel m,
        LightHookParameterResolver.Collector w)
    {
        // These two fields are set even when the item is off, and the early return leaves all
        // later model fields untouched.
        m.ItemUse = B(values, "it.use");
        m.ItemKind = E(values, "it.k");
        if (!m.ItemUse)
        {
            w.Info("N-LHK-ITEM-OFF", Phrase("N-LHK-ITEM-OFF"), "it.dc");
            return;
        }

        string index = m.ItemKind;
        // cordRadius is half the cord diameter, the ring's wire radius, or 0 for a strap.
        double cordRadius = index == "cord"
            ? N(values, "it.dc") / 2
            : index == "ring"
                ? N(values, "it.dr") / 2
                : 0;
        LightHookShape cross;
        double occ;
        string need;
        if (index == "strap")
        {
            cross = new LightHookShape("rect", 0, N(values, "it.ws"), N(values, "it.ts"));
            occ = N(values, "it.ws");
            need = Phrase("item.strapNeed", R(occ, 2));
        }
        else
        {
            cross = new LightHookShape("circ", cordRadius, 0, 0);
            // occ is the width the item needs to pass: the strap width, or the cord or wire
            // diameter.
            occ = 2 * cordRadius;
            need = Phrase(index == "ring" ? "item.ringNeed" : "item.cordNeed", R(occ, 2));
        }

        m.Item = new LightHookItem(index, cross, occ, need);
        // xSpan is the item's half reach in X: the ring's outer radius, or half the section width
        // plus strap thickness or cord radius.
        double xSpan = index == "ring"
            ? N(values, "it.Di") / 2 + N(values, "it.dr")
            : index == "strap"
                ? m.B / 2 + N(values, "it.ts")
                : m.B / 2 + cordRadius;
        foreach (LightHookHead hd in m.Heads)
            hd.InSpan = Math.Abs(hd.X) - (hd.R ?? 0) < xSpan;
        LightHookRest? rest;
        string ringDrop, ringDropName;
        double ringDropGap;
        // Rings take their resting place from RingRest and keep its failure code for the messages
        // below; other kinds use RestOf with the cross-section.
        if (index == "ring")
        {
            (LightHookRest? ringRest, string code, string msg, double dropGap) = RingRest(
                m, N(values, "it.Di"), N(values, "it.dr"));
            rest = ringRest;
            ringDrop = code;
            ringDropName = msg;
            ringDropGap = dropGap;
        }
        else
        {
            rest = RestOf(m, cross);
            ringDrop = "";
            ringDropName = "";
            ringDropGap = 0.0;
        }

        m.Rest = rest;
        if (rest is not null && index != "ring")
        {
            double pMax = 0;
            // 31 heights from rest.Top to U are sampled for the widest plate, and YA is the
            // midpoint of that width and O clamped to [Lo, Hi]: pMax = 2 and O = 6 give 4 before
            // the clamp.
            for (int k = 0; k <= 30; k++)
            {
                double z = rest.Top + (m.U - rest.Top) * k / 30.0;
                pMax = Math.Max(pMax, SidePlate(m, z).Item1);
            }

            rest.YA = Math.Max(
                rest.Lo,
                Math.Min(rest.Hi, (pMax + m.O) / 2));
        }

        // A ring with no rest records its sizes and a conflict, then reports either the section
        // error or the seat error, and both paths stop further checks.
        if (rest is null && index == "ring")
        {
            double di = N(values, "it.Di"), dr = N(values, "it.dr");
            double DC = SectionCircle(m.B, m.T, m.Re);
            m.Ring = new LightHookRing { Di = di, Dr = dr, DC = DC };
            m.Conflicts.Add(new LightHookConflict("ring"));
            if (ringDrop == "narrow")
            {
                m.FinalKeys.Add("ring");
                w.Error(
                    "C-LHK-RING-SECTION",
                    Phrase(
                        "C-LHK-RING-SECTION",
                        R(di, 2),
                        R(m.B, 2),
                        R(m.T, 2),
                        R(m.Re, 2),
                        R(DC, 2)),
                    "h.b",
                    new LightHookIssueContext(
                        ["h.t", "it.Di"],
                        "ringSection",
                        "ring"));
                return;
            }

            m.FinalKeys.Add("ringSeat");
            w.Error(
                "C-LHK-RING-SEAT",
                Phrase("C-LHK-RING-SEAT", ringDropName, R(ringDropGap, 2)),
                "h.o",
                new LightHookIssueContext(
                    ["it.Di", "it.dr"],
                    "ringSeat",
                    "ringSeat"));
            return;
        }

        // For a cord or strap a missing rest means it cannot pass at all, so the check stops here.
        if (rest is null)
        {
            m.Conflicts.Add(new LightHookConflict("pass"));
            m.FinalKeys.Add("pass");
            w.Error(
                "C-LHK-PASS-TIGHT",
                Phrase(
                    "C-LHK-PASS-TIGHT.2",
                    need,
                    R(m.O, 2),
                    m.FaceName),
                "h.o",
                new LightHookIssueContext(
                    [index == "strap" ? "it.ws" : "it.dc"],
                    "passTight",
                    "pass"));
            return;
        }

        double best = double.PositiveInfinity;
        LightHookPass? pass = null;
        // Ring candidates start at 0 and others at rest.Top, both capped at U. The 81 evenly
        // spaced heights are joined by the top and bottom edges of in-span heads with known
        // radius, so those narrow spots are sampled exactly.
        double lo = Math.Min(index == "ring" ? 0 : rest.Top, m.U), hi = m.U;
        var cand = new List<double>();
        for (int k = 0; k <= 80; k++)
            cand.Add(lo + (hi - lo) * k / 80);
        foreach (LightHookHead hd in m.Heads.Where(hh => hh.InSpan && hh.R is not null))
        {
            double r = hd.R!.Value;
            foreach (double z in new[] { hd.ZLocal - r, hd.ZLocal + r })
            {
                if (z >= lo && z <= hi)
                    cand.Add(z);
            }
        }

        foreach (double z in cand)
        {
            double tipWidth = SideTip(m, z);
            (double pw, string pf) = SidePlate(m, z);
            // The gap is the tip width minus the plate width at that height; a new minimum must
            // beat the old one by more than Eps, so near-ties keep the earlier height.
            double gap = tipWidth - pw;
            if (gap < best - Eps)
            {
                best = gap;
                // The height picks the side label: below Rb it is the bend, above U − min(Rt, T/2)
                // the rounded tip, otherwise the tip face.
                string type = z < m.Rb ? Phrase("side.bend") :
                    z > m.U - Math.Min(m.Rt, m.T / 2) ? Phrase("side.tipRound") :
                    Phrase("side.tipFace");
                // headUnknown is set when the face is a head and the first in-span head with known
                // R covering z lacks a height; it is also set when no such head is found.
                bool headUnknown = pf == Phrase("face.head") && (m.Heads.FirstOrDefault(
                    hd => hd.InSpan && hd.R is double r &&
                        Math.Abs(z - hd.ZLocal) <= r + Eps))?.Height is null;
                pass = new LightHookPass(gap, z, type, pf, headUnknown, occ);
            }
        }

        // Pass results are stored and checked only for cords and straps. The error allows 0.005 of
        // overlap, and the warning fires when the margin is under 0.5: occ = 4 and best = 4.3 give
        // a warning.
        if (index != "ring" && pass is not null)
        {
            m.Pass = pass;
            if (best < occ - 0.005)
            {
                m.Conflicts.Add(new LightHookConflict("pass"));
                m.FinalKeys.Add("pass");
                w.Error(
                    "C-LHK-PASS-TIGHT",
                    Phrase(
                        "C-LHK-PASS-TIGHT",
                        R(best, 2),
                        R(pass.Z, 1),
                        pass.Side,
                        pass.Face,
                        need,
                        R(occ - best, 2)),
                    "h.o",
                    new LightHookIssueContext(
                        [index == "strap" ? "it.ws" : "it.dc"],
                        "passTight",
                        "pass"));
            }
            else if (best - occ < 0.499999999)
            {
                w.Warn(
                    "N-LHK-PASS-SNUG",
                    Phrase("N-LHK-PASS-SNUG", R(best, 2), need, R(best - occ, 2), R(0.5, 2)),
                    "h.o");
            }
        }

        if (index == "ring")
        {
            double di = N(values, "it.Di"), dr = N(values, "it.dr");
            double ro = di / 2 + dr;
            double DC = SectionCircle(m.B, m.T, m.Re);
            LightHookRing RING = new LightHookRing { Di = di, Dr = dr, DC = DC, Hang = rest.Ring };
            m.Ring = RING;
            if (DC > di + 0.005)
            {
                m.Conflicts.Add(new LightHookConflict("ring"));
                m.FinalKeys.Add("ring");
                w.Error(
                    "C-LHK-RING-SECTION",
                    Phrase("C-LHK-RING-SECTION.2", R(di, 2), R(m.B, 2), R(m.T, 2), R(m.Re, 2), R(DC, 2)),
                    "h.b",
                    new LightHookIssueContext(
                        ["h.t", "it.Di"],
                        "ringSection",
                        "ring"));
            }

            double gr = double.PositiveInfinity;
            double gz = double.NaN;
            var gf = "";
            // 41 heights from Rb to U are sampled. ag is O + T/2 minus the outer radius and the
            // plate width: O = 20, T = 4, ro = 12 and pw = 9 give 1.
            for (int k = 0; k <= 40; k++)
            {
                double z = m.Rb + (m.U - m.Rb) * k / 40.0;
                (double pw, string pf) = SidePlate(m, z);
                double ag = m.O + m.T / 2 - ro - pw;
                if (ag < gr)
                {
                    gr = ag; gz = z; gf = pf;
                }
            }

            RING.Plate = gr;
            RING.PlateZ = gz;
            RING.PlateFace = gf;
            // A negative gap beyond 0.005 is an overlap of −gr; any gap under 0.5 only warns.
            if (gr < -0.005)
            {
                m.Conflicts.Add(new LightHookConflict("ringPlate"));
                m.FinalKeys.Add("ringPlate");
                w.Error(
                    "C-LHK-RING-PLATE",
                    Phrase("C-LHK-RING-PLATE", gf, R(-gr, 2), R(ro, 2), R(gr + ro, 2)),
                    "h.o",
                    new LightHookIssueContext(
                        ["it.Di", "it.dr"],
                        "ringPlate",
                        "ringPlate"));
            }
            else if (gr < 0.5)
            {
                w.Warn("N-LHK-PASS-SNUG", Phrase("N-LHK-PASS-SNUG.2", gf, R(gr, 2)), "h.o");
            }
        }

        // Retention is how far U rises above the item's top. At or under 0.005 it is an error, and
        // under 2 it is a warning; the 1.999999999 limit tolerates rounding.
        var retain = m.U - rest.Top;
        m.Retain = retain;
        if (retain <= 0.005)
        {
            m.Conflicts.Add(new LightHookConflict("retain"));
            w.Error(
                "C-LHK-NO-RETAIN",
                Phrase("C-LHK-NO-RETAIN", R(rest.Top, 2), R(m.U, 2)),
                "h.u",
                new LightHookIssueContext(null, "noRetain", null));
        }
        else if (retain < 1.999999999)
        {
            w.Warn("N-LHK-RETAIN-LOW", Phrase("N-LHK-RETAIN-LOW", R(retain, 2), R(2, 2)), "h.u");
        }

        double bearWidths = m.BearWidth;
        // Ring contact text shows the hang's Xc, the nearest part and the clearance floored at 0;
        // straps and cords choose their text by whether the rest is flat.
        m.Contact = index == "ring"
            ? Phrase(
                "contact.ring",
                R(rest.Ring!.Xc, 2),
                rest.Ring.NearName,
                R(Math.Max(0, rest.Near), 2))
            : index == "strap"
                ? rest.Flat
                    ? Phrase("contact.strap", R(cross.W, 1), R(bearWidths, 1), R(cross.W * bearWidths, 1))
                    : Phrase("contact.strapRound")
                : rest.Flat
                    ? Phrase("contact.cord", R(bearWidths, 2))
                    : Phrase("contact.cordRound");
        // LiftUp is 2 plus the strap thickness or the cord or wire diameter, so a 5 mm cord gives
        // 7; a given space is compared with a 0.0005 tolerance.
        m.Lift = m.U + 2 - rest.Bottom;
        m.LiftUp = 2 + (index == "strap" ? cross.T : 2 * cordRadius);
        m.ItemSpace = Opt(values, "e.it");
        if (m.ItemSpace is double space)
        {
            if (space < m.LiftUp - 0.0005)
            {
                m.Conflicts.Add(new LightHookConflict("itSpace"));
                m.FinalKeys.Add("itSpace");
                w.Error(
                    "C-LHK-SPACE-LIFT",
                    Phrase("C-LHK-SPACE-LIFT", R(m.LiftUp, 1), R(space, 1), R(m.LiftUp - space, 1)),
                    "e.it",
                    new LightHookIssueContext(null, null, "itSpace"));
            }
        }

        m.Mass = Opt(values, "it.m");
        if (m.Mass is double mass)
            w.Info("N-LHK-MASS-NOTE", Phrase("N-LHK-MASS-NOTE", R(mass, 0)), "it.m");
        // A ring's body hangs from the ring bottom and other items from 0; a known drop lowers the
        // body top by that amount.
        double bodyTop = index == "ring" ? rest.Bottom : 0;
        double? bodyThickness = Opt(values, "it.bt");
        double? bodyDrop = Opt(values, "it.bh");
        double? bodyHeight = Opt(values, "it.bH");
        double? bodyWidth = Opt(values, "it.bw");

        LightHookBody body = new()
        {
            Width = bodyWidth,
            Thickness = bodyThickness,
            Drop = bodyDrop,
            Height = bodyHeight,
            Yc = rest.Yc,
            Top = bodyDrop is { } d0 ? bodyTop - d0 : bodyTop,
        };
        m.Body = body;
        // When the body is known its collision is checked; otherwise each of the four missing
        // inputs is listed in a note, joined with "、".
        if (body.Known)
        {
            body.Hit = BodyHit(m, body);
            if (body.Hit is { } hit)
            {
                m.Conflicts.Add(new LightHookConflict("body"));
                m.FinalKeys.Add("body");
                w.Error(
                    "C-LHK-BODY-HIT",
                    Phrase(m.Style == "S03" ? "C-LHK-BODY-HIT.2" :
                        "C-LHK-BODY-HIT", R(bodyThickness!.Value, 1), hit),
                    "it.bt",
                    new LightHookIssueContext(["h.o", "it.bh"], null, "body"));
            }
        }
        else
        {
            var miss = new List<string>();
            if (bodyWidth is null)
                miss.Add(Phrase("body.bw"));
            if (bodyThickness is null)
                miss.Add(Phrase("body.bt"));
            if (bodyDrop is null)
                miss.Add(Phrase("body.bh"));
            if (bodyHeight is null)
                miss.Add(Phrase("body.bH"));

            w.Info(
                "N-LHK-BODY-UNKNOWN",
                Phrase("N-LHK-BODY-UNKNOWN", string.Join("、", miss)),
                "it.bt");
        }
    }

    /// <summary>
    /// Returns only the display name of the first collision found by BodyHitKey, or null when
    /// nothing is hit.
    /// </summary>
    public static string? BodyHit(LightHookModel m, LightHookBody body, double dy = 0, double dz = 0)
    {
        (string key, string name)? hit = BodyHitKey(m, body, dy, dz);
        return hit?.name;
    }

    public static (string key, string name)? BodyHitKey(
        LightHookModel m,
        LightHookBody body,
        double dy = 0,
        double dz = 0)
    {
        (double L, double R, double B, double T, double H) = body.Box;
        // The body box is placed in front of YF in Y and around ZC in Z, shifted by dy and dz; E
        // is the overlap tolerance for every test.
        double Y = m.YF, zc = m.ZC, E = 0.005;
        double ymin = Y + L + dy, ymax = Y + R + dy;
        double zmin = zc + B + dz, zmax = zc + T + dz;
        // Fixed parts are tested in a set order and the first hit is returned. Non-S03 models test
        // wall, plate and tape; S03 models test the board front, the flap and the near ledge.
        if (m.Style != "S03")
        {
            if (ymin < -E)
                return ("wall", Phrase("part.wall"));

            if (ymin < m.YF - E && zmax > E && zmin < m.PlateHeight - E)
                return ("plate", Phrase("part.plate"));

            LightHookTape? tap = m.Tape;
            if (tap is not null &&
                ymin < tap.T - E &&
                zmax > tap.Z - tap.H / 2 &&
                zmin < tap.Z + tap.H / 2)
                return ("tape", Phrase("part.tape"));
        }
        else
        {
            if (ymin < m.YIn - E && zmin < -E && ymin < -E)
                return ("boardFront", Phrase("part.boardFront"));

            if (ymin < m.YF - E &&
                zmax > m.Zb - m.FlapLength + E &&
                zmin < m.Zb - E)
                return ("flap", Phrase("part.flap"));

            // The ledge test runs only when both ledge values exist, and covers Z from −dep − 3 to
            // −dep.
            if (m.NearLedgeDepth is { } dep &&
                m.NearLedgeOut is { } ly &&
                ymin < ly - E &&
                zmax > -dep - 3 &&
                zmin < -dep)
                return ("ledgeNear", Phrase("part.ledgeNear"));
        }

        // The body becomes a prism with its Y–Z rectangle spanning X from −H to H.
        LightHookSolid b = LightHookSolid.Prism(
            LightHookSolidKind.Xp,
            [
                new CadVector2(ymin, zmin),
                new CadVector2(ymax, zmin),
                new CadVector2(ymax, zmax),
                new CadVector2(ymin, zmax),
            ],
            -H,
            H);
        // Every piece of the hook, gusset and fillet parts is tested last, and any overlap above E
        // is reported as the hook arm.
        foreach (LightHookPart p in m.Parts.Where(
                     q => q.Tag is "hook" or "gusset" or "fillet"))
        foreach (LightHookSolid x in p.Pieces)
        {
            if (LightHookSolid.Hit(x, b) > E)
                return ("hookArm", Phrase("part.hookArm"));
        }

        return null;
    }

    /// <summary>
    /// Index 0 names the left side, and any other index names the right.
    /// </summary>
    private static string SideName(int index) =>
        Phrase(index == 0 ? "side.left" : "side.right");
}
