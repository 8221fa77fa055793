/*
 * Builds each clip loop as a set of circles and rectangle corner points, then places the strap
 * head of a loop and lists what lies in that spot. Build picks a layout by Style ("S01", "S02", or
 * else a plant loop plus a stake loop). It turns axis references into circles through Env and
 * passes the objects to L. L wraps them in a hull and derives wrap angles, contacts and strap
 * lengths. When a reference yields no circle, the loop gets null objects and keeps Env's reasons,
 * and HeadHits does nothing while the loop's Head is null.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// クリップのループを型ごとに組み立てる。
/// </summary>
public static class PlantClipLoops
{
    /// <summary>長方形の四隅を点として返す。</summary>
    static IEnumerable<PlantClipHullObject> Points(double x0, double x1, double y0, double y1) => new[]
    {
        new PlantClipHullObject(x0, y0, 0, "pt0"), new PlantClipHullObject(x1, y0, 0, "pt1"),
        new PlantClipHullObject(x1, y1, 0, "pt2"), new PlantClipHullObject(x0, y1, 0, "pt3"),
    };

    /// <summary>一つの参照から受けを求める。求まらない時は理由を返す。</summary>
    static (PlantClipLoopEnv? Env, string Deci, string Dissa) Env(PlantClipAxisReference r, (double A, double B) zb, string id)
    {
        var k = r.Kind;
        // Each failure returns a null env with a long reason (Deci) and a short one (Dissa), which
        // L keeps as Why and WhyShort.
        if (!r.Use) return (null, PlantClipParameterResolver.Phrase("env.off." + k), PlantClipParameterResolver.Phrase("env.off." + k));
        // C must be a pair; its first value becomes the circle's x and its second its y.
        if (r.C is not (var cx, var cr)) return (null, PlantClipParameterResolver.Phrase("env.pos." + k), PlantClipParameterResolver.Phrase("env.pos." + k));
        var segs = r.Segments(zb.A, zb.B);
        var zt = PlantClipReferences.ZText(zb.A, zb.B);
        // Only a reference covering the whole z band yields a circle; "none" and partial cover get
        // different wording, and the "Unk" suffix is used when the reference's Known flag is
        // false.
        if (segs.Cover != "full")
        {
            var unk = r.Known ? "" : "Unk";
            var deci = segs.Cover == "none" ? PlantClipParameterResolver.Phrase("env.none" + unk + "." + k, zt)
                : PlantClipParameterResolver.Phrase("env.part" + unk + "." + k, zt, PlantClipReferences.IntervalsText(segs.Segments.Select(q => (q.Z0, q.Z1))),
                    PlantClipReferences.IntervalsText(segs.Unknown));
            return (null, deci, PlantClipParameterResolver.Phrase("envS." + segs.Cover + "." + k));
        }
        // Even with full cover, an unresolved segment spec stops the circle.
        if (segs.UnknownSpec is { } spec)
            return (null, PlantClipParameterResolver.Phrase("env.spec." + k + "." + spec.Why, zt),
                PlantClipParameterResolver.Phrase("envS.spec." + k + "." + spec.Why));
        // The circle takes the largest segment radius so it encloses every segment; segments
        // within 1e-9 of it are the touching ones, and Mixed marks that some are smaller. E.g.
        // radii 5, 5, 3 give rmax 5, two hits, Mixed true.
        var rmax = segs.Segments.Max(q => q.R);
        var hit = segs.Segments.Where(q => q.R >= rmax - 1e-9).ToList();
        var mixed = segs.Segments.Any(q => q.R < rmax - 1e-9);
        var names = string.Join("、", hit.Select(q => PlantClipReferences.SegmentText(q, k)));
        return (new PlantClipLoopEnv(k, new PlantClipHullObject(cx, cr, rmax, id), segs, hit, mixed, names), "", "");
    }

    /// <summary>
    /// Null objs marks a loop that could not be built: its Why texts are kept, and hull, wraps,
    /// contacts and lengths stay empty, NaN or null.
    /// </summary>
    static PlantClipLoop L(string id, string nameKey, IReadOnlyList<string>? slots, IReadOnlyList<PlantClipHullObject>? objs,
        string why, string whyShort, Dictionary<string, PlantClipLoopEnv> env, IReadOnlyList<string> wraps, double wall,
        string enc, string head, (double A, double B) zb, PlantClipStrap st)
    {
        var hull = objs == null ? null : PlantClipHull.Of(objs);
        var wrap = new Dictionary<string, double>(StringComparer.Ordinal);
        // WrapOn gives radians; each object kind is stored in degrees.
        if (hull != null) foreach (var kk in new[] { "stake", "plant", "design", "ring" })
                wrap[kk] = hull.WrapOn(kk) * 180 / Math.PI;
        // A reference counts as a contact only if the hull wraps its kind by more than 1e-6
        // degrees; kinds missing from wrap read as 0 and drop out.
        var cexp = hull == null ? [] : env
            .Where(e => wrap.GetValueOrDefault(e.Key) > 1e-6)
            .Select(e => (kind: e.Key, label: e.Value.Text, mixed: e.Value.Mixed, span: e.Value.Target.R)).ToList();
        // Loop length is hull perimeter plus π·T, and needs a known strap; the needed length adds
        // Lb and Lt and stays null if either is missing. E.g. perimeter 100 and T 2 give about
        // 106.28.
        double? lc = hull == null || !st.Known ? null : hull.Perimeter + Math.PI * st.T;
        double? lneed = lc is { } g && st.Lb is { } b && st.Lt is { } t ? g + b + t : null;
        return new PlantClipLoop
        {
            Id = id, NameKey = nameKey, Slots = slots, Objects = objs,
            Why = objs == null ? why : "", WhyShort = objs == null ? whyShort : "",
            Env = env, Wraps = wraps, Wall = wall, EnclosesKey = enc, HeadAt = head, Zb = zb,
            Hull = hull, Cauchy = hull == null ? double.NaN : PlantClipHull.Cauchy(hull.Objects, 8000),
            Wrap = wrap, Contact = cexp, Lc = lc, Lneed = lneed
        };
    }

    /// <summary>
    /// 型ごとにループを組み立てる。
    /// </summary>
    public static List<PlantClipLoop> Build(PlantClipShape m, PlantClipReferences refs)
    {
        var st = refs.Strap;
        // With a known strap the z band is st.B wide around m.B/2, e.g. B 20 and strap B 6 give
        // (7, 13); otherwise the shape's own ZA..ZB is used.
        var zb = st.Known ? (m.B / 2 - st.B / 2, m.B / 2 + st.B / 2) : (m.ZA, m.ZB);
        var list = new List<PlantClipLoop>();
        // A missing H counts as 0, so rectangles then run right up to the slot positions.
        var h = m.H ?? 0;

        if (m.Style == "S01")
        {
            var a = m.Slots[0]; var b = m.Slots[1];
            // The hold loop uses a ring at the origin plus a rectangle reaching half of H short of
            // the first slot, ±Hh high; it uses no reference, so it always gets objects.
            list.Add(L("hold", "loop.hold", new[] { "B" },
                [new PlantClipHullObject(0, 0, m.Ro!.Value, "ring"),
                 .. Points(0, a.X - h / 2, -m.Hh, m.Hh)],
                "", "", new(),
                [], a.X - h / 2, "enc.hold", "left", zb, st));

            // Without a stake circle the stake loop gets null objects and Env's reasons.
            var (env, deci, dissa) = Env(refs.Stake, zb, "stake");
            list.Add(L("stake", "loop.stake1", new[] { "A" },
                env == null ? null :
                [.. Points(b.X + h / 2, m.Xe, -m.Hh, m.Hh), env.Target],
                deci, dissa,
                env == null ? new() : new() { ["stake"] = env },
                ["stake"], b.X + h / 2, "enc.stake1", "right", zb, st));
            return list;
        }
        if (m.Style == "S02")
        {
            var R = m.Ro!.Value; var Rp = m.Rpo!.Value;
            var outer = new List<PlantClipHullObject> { new(0, 0, R, "ring") };
            outer.AddRange(Points(0, m.P, -m.Wb / 2, m.Wb / 2));
            string deci = "", dissa = "";
            var env = new Dictionary<string, PlantClipLoopEnv>(StringComparer.Ordinal);
            if (m.Window)
            {
                var (e, d1, d2) = Env(refs.Stake, zb, "stake");
                deci = d1; dissa = d2;
                var wins = new List<PlantClipHullObject>();
                // Window variant: 19 points every 10° from 90° to 270° on radius Rp about (P, 0),
                // the half with x ≤ P, so the hull follows that arc rather than the whole circle.
                for (var d = 90; d <= 270; d += 10)
                    wins.Add(new PlantClipHullObject(m.P + Rp * Math.Cos(d * Math.PI / 180),
                        Rp * Math.Sin(d * Math.PI / 180), 0, "win" + d));

                IReadOnlyList<PlantClipHullObject>? objs = e == null ? null : [.. outer, .. wins, e.Target];
                if (e == null)
                {
                    // A stake failure is reworded as a window reason, and an empty reason stays
                    // empty.
                    deci = d1.Length > 0 ? PlantClipParameterResolver.Phrase("env.window", d1) : "";
                    dissa = d2;
                }
                else env["stake"] = e;
                list.Add(L("both", m.Window ? "loop.bothWin" : "loop.bothClosed", [], objs,
                    deci, dissa, env,
                    m.Window ? new[] { "stake" } : [], 0, m.Window ? "enc.bothWin" : "enc.bothClosed",
                    "bottom", zb, st));
            }
            else
            {
                // Closed variant adds the whole second circle and needs no reference.
                var outerC = new List<PlantClipHullObject>();
                outerC.AddRange(outer);
                outerC.Add(new PlantClipHullObject(m.P, 0, Rp, "sring"));
                list.Add(L("both", "loop.bothClosed", [], outerC,
                    "", "", env, [], 0, "enc.bothClosed", "bottom", zb, st));
            }
            return list;
        }

        var x = m.Slots[0]; var y = m.Slots[1];
        // Only a "contact" strap ties the plant loop to the plant reference; otherwise a circle of
        // radius Rc at the origin is used.
        var plantC = st.PlantLoop == "contact";
        PlantClipHullObject? target;
        string deciP = "", dissaP = "";
        var env2 = new Dictionary<string, PlantClipLoopEnv>(StringComparer.Ordinal);
        if (plantC)
        {
            var (e, d1, d2) = Env(refs.Plant, zb, "plant");
            target = e?.Target;
            if (e == null) { deciP = d1.Length > 0 ? PlantClipParameterResolver.Phrase("env.contact", d1) : PlantClipParameterResolver.Phrase("env.contactNeed"); dissaP = d2; }
            else env2["plant"] = e;
        }
        else target = new PlantClipHullObject(0, 0, m.Rc, "design");

        // Plant rectangle runs from XL to half of H short of slot x, and from -Hs up to 0.
        list.Add(L("plant", plantC ? "loop.plantContact" : "loop.plantLoose", ["P"],
            target == null ? null :
            [.. Points(m.XL, x.X - h / 2, -m.Hs, 0), target],
            deciP, dissaP,
            env2,
            plantC ? new[] { "plant" } : [], x.X - h / 2, plantC ? "enc.plantContact" : "enc.plantLoose", "bottomL", zb, st));

        // The stake loop mirrors this to the right of slot y, up to XR.
        var (e3, d3, d4) = Env(refs.Stake, zb, "stake");
        list.Add(L("stake", "loop.stake3", ["S"],
            e3 == null ? null :
            [.. Points(y.X + h / 2, m.XR, -m.Hs, 0), e3.Target],
            d3, d4,
            e3 == null ? new() : new() { ["stake"] = e3 },
            ["stake"], y.X + h / 2, "enc.stake3", "bottomR", zb, st));
        return list;
    }

    /// <summary>
    /// 受けの箱。ループの頭が置かれる所。
    /// </summary>
    public static PlantClipHeadBox? HeadBox(PlantClipLoop l, PlantClipStrap st, PlantClipShape m)
    {
        if (l.Hull == null || !st.Known) return null;
        // Bounds is read as the x range a0..a1 and the y range c..d of the hull outline.
        var (a0, a1, c, d) = PlanterPlanar.Bounds(l.Hull.Polyline());
        (double X, double Y) c0, o;
        // Left and right heads sit at mid-height of that side facing outward; any other HeadAt
        // puts the head under the bottom edge facing -y.
        if (l.HeadAt == "left") { c0 = (a0, (c + d) / 2); o = (-1, 0); }
        else if (l.HeadAt == "right") { c0 = (a1, (c + d) / 2); o = (1, 0); }
        else
        {
            // bottomL and bottomR centre between the wall and XL or XR rather than on the hull's
            // middle.
            var cx = l.HeadAt == "bottomL" ? (m.XL + l.Wall) / 2
                : l.HeadAt == "bottomR" ? (l.Wall + m.XR) / 2
                : (a0 + a1) / 2;
            c0 = (cx, c); o = (0, -1);
        }
        // The box spans T to T + Hh out from the edge, centred T + Hh/2 out. E.g. T 2, Hh 4 and
        // left edge 10 give centre x 6 and x range 4 to 8.
        var n0 = st.T; var n1 = st.T + st.Hh;
        var cc = (c0.X + o.X * (n0 + n1) / 2, c0.Y + o.Y * (n0 + n1) / 2);
        // Hh lies along the facing direction and Hl across it, so the x and y half-widths swap
        // between side and bottom heads.
        var along = Math.Abs(o.X) > .5 ? st.Hh / 2 : st.Hl / 2;
        var across = Math.Abs(o.X) > .5 ? st.Hl / 2 : st.Hh / 2;
        var rect = (cc.Item1 - along, cc.Item1 + along, cc.Item2 - across, cc.Item2 + across);
        // The box's z range is Hw wide, centred on m.B/2.
        return new(cc, o, rect, (m.B / 2 - st.Hw / 2, m.B / 2 + st.Hw / 2));
    }

    /// <summary>受けの箱に入った参照を名で記す(どれが何か)。</summary>
    public static void HeadHits(PlantClipLoop l, PlantClipReferences refs, PlantClipShape m, string style)
    {
        var b = l.Head;
        if (b == null) return;
        var rect = b.Rect;
        // A circle counts when SdRect for its centre against the box is below its radius by more
        // than 1e-7.
        bool Inside((double X, double Y) c, double r) => PlantClipIdeal.SdRect(c.X, c.Y, rect.Item1, rect.Item2, rect.Item3, rect.Item4) < r - 1e-7;
        foreach (var r in new[] { refs.Plant, refs.Stake })
        {
            if (!r.Use || r.C is not { } c) continue;
            // Segments are taken over the box's z range, not the loop's band.
            var segs = r.Segments(b.Z.Zmin, b.Z.Zmax);
            var hit = segs.Segments.Where(q => Inside(c, q.R)).ToList();

            var nm = PlantClipParameterResolver.Phrase("ref." + r.Kind);
            // Base segments are named by the reference itself, others by their own name key.
            if (hit.Count > 0) l.HeadHits.Add(string.Join("、", hit.Select(q => PlantClipParameterResolver.Phrase("seg.text",
                q.Part == "base" ? nm : PlantClipParameterResolver.Phrase(q.NameKey(r.Kind)),
                PlantClipParameterResolver.R(q.D), PlantClipReferences.ZText(q.Z0, q.Z1)))));
            else if ((segs.Cover != "full" || segs.UnknownSpec != null) && l.Wraps.Contains(r.Kind))
                l.HeadUnknown.Add(segs.UnknownSpec != null
                    ? PlantClipParameterResolver.Phrase("hu.spec." + r.Kind + "." + segs.UnknownSpec.Why, PlantClipReferences.ZText(b.Z.Zmin, b.Z.Zmax))
                    : PlantClipParameterResolver.Phrase("hu.part." + r.Kind,
                        PlantClipReferences.ZText(b.Z.Zmin, b.Z.Zmax), PlantClipReferences.IntervalsText(segs.Segments.Select(q => (q.Z0, q.Z1)))));
        }
        // The obstacle counts when its z span overlaps the box's and it overlaps the rect in both
        // axes by more than 1e-7.
        if (refs.Obstacle.Box is { } ob
            && PlantClipReferences.Overlaps((ob.ZMin, ob.ZMax), b.Z.Zmin, b.Z.Zmax)
            && ob.Min < rect.Item2 - 1e-7 && ob.Max > rect.Item1 + 1e-7 && ob.YMin < rect.Item4 - 1e-7 && ob.YMax > rect.Item3 + 1e-7)
            l.HeadHits.Add(PlantClipParameterResolver.Phrase("ref.ob"));
        // The box becomes one planar region with its area, and each member whose full rings
        // overlap it adds its role name.
        var boxP = new List<PlanterRegion> { new(PlanterPlanar.Rect(rect.Item1, rect.Item3, rect.Item2, rect.Item4), [], (rect.Item2 - rect.Item1) * (rect.Item4 - rect.Item3)) };
        foreach (var mem in m.Members)
            if (PlantClipPlanar.Overlap(m.Rings(mem, "full"), boxP))
                l.HeadHits.Add(PlantClipTemplateDefinition.RoleName(mem, style));
    }
}
