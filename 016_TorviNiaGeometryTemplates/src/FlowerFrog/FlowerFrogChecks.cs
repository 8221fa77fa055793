/*
 * Checks a stem pushed through a plate hole against the hole, the ring, the vase neck and an
 * obstacle box, and turns each result into localized text. Segments splits the stem into known and
 * unknown lengths. Stem walks those segments and builds one check item per segment and target,
 * using HoleSection for the hole, WallGap for the ring and vase, and ObstacleAt for the box.
 * State3 grades each gap, the items are folded into one overall state, and each item is reported
 * through the add callback. GapText, GapShort and ObstacleText render an item's distance for
 * display.
 */
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>Kontrole kolizji i dopasowania trzpienia: otwór płyty, pierścień, wazon i przeszkoda.</summary>
public static class FlowerFrogChecks
{
    private const double E = 1e-7;
    /// <summary>
    /// Grades a gap after rounding it with Dec. Below -1e-7 it is "hit", within ±1e-7 it is
    /// "touch", up to 0.01 it is "near", and above that it is "clear". For example, 0.005 gives
    /// "near" and -0.001 gives "hit".
    /// </summary>
    public static string State3(double g) { g = FlowerFrogParameterResolver.Dec(g); return g < 0 - 1e-7 ? "hit" : (Math.Abs(g) <= 1e-7 ? "touch" : g <= 0.01 ? "near" : "clear"); }
    public static string BasisName(string basis) => FlowerFrogParameterResolver.Phrase("basis." + basis);
    /// <summary>Odcinki trzpienia: podstawa 0..L (Ø d), opcjonalny węzeł U0..min(U1, L), nieznany koniec za L i ewentualnie nieznany węzeł.</summary>
    public static IReadOnlyList<FlowerFrogSegment> Segments(FlowerFrogStem stem)
    {
        // A stem whose shape is not known gets no segments, so Stem must handle that case before
        // it calls this.
        if (!stem.Known) return Array.Empty<FlowerFrogSegment>();
        var b = new List<FlowerFrogSegment> { new("base", FlowerFrogParameterResolver.Phrase("seg.base", FlowerFrogParameterResolver.R(stem.D, 3)), 0, stem.L, stem.R, false) };
        var n = stem.Node;
        // A node segment is added only when its state is "known" and it is not flagged bad. It is
        // cut off at the stem length L, and it uses the larger of the node and stem radii, so it
        // is never thinner than the base.
        if (n != null && !n.Bad && stem.NodeState == "known") b.Add(new FlowerFrogSegment("node", FlowerFrogParameterResolver.Phrase("seg.node", FlowerFrogParameterResolver.R(n.Dn, 3), FlowerFrogParameterResolver.R(n.U0, 2), FlowerFrogParameterResolver.R(n.U1, 2)), n.U0, Math.Min(n.U1, stem.L), Math.Max(n.R, stem.R), false));
        // Whatever lies beyond L is unknown and runs to infinity. This segment is always added.
        b.Add(new FlowerFrogSegment("unkL", FlowerFrogParameterResolver.Phrase("seg.unkL", FlowerFrogParameterResolver.R(stem.L, 2)), stem.L, double.PositiveInfinity, null, true));
        // An unknown node state covers the whole known length 0..L, because a node could be
        // anywhere along it.
        if (stem.NodeState == "unk") b.Add(new FlowerFrogSegment("unkN", FlowerFrogParameterResolver.Phrase("seg.unkN"), 0, stem.L, null, true));
        return b;
    }
    /// <summary>
    /// Up to height T−Ch the hole keeps radius R. Above that it widens 1:1, and z is capped at T.
    /// For example, with T=5, Ch=1 and R=3, z=4.5 gives 3.5 and z=6 gives 4.
    /// </summary>
    public static double HoleRadius(FlowerFrogPlate m, FlowerFrogHole h, double z) => z <= m.T - m.Ch ? h.R : h.R + Math.Min(z, m.T) - (m.T - m.Ch);
    public static FlowerFrogHoleSection HoleSection(FlowerFrogPlate m, FlowerFrogHole h, double need, double zb)
    {
        // zb is a height where the plate spans 0..T. A segment starting below the plate is
        // measured at the plate bottom, and one starting above it is measured at the top.
        var zc = Math.Min(Math.Max(zb, 0), m.T);
        double r = HoleRadius(m, h, zc);
        // A face contact is when the segment starts at or above the top and the section there is
        // still narrower than needed. The stem then rests on the top face, so the gap is reported
        // as 0 rather than as a negative overlap.
        var face = zb >= m.T - 1e-7 && (r - need) < 0 - 1e-7;
        double gz = face ? 0 : FlowerFrogParameterResolver.Dec(r - need);
        // "ch" is used only when the chamfer is on and the clamped height lies above where the
        // chamfer starts. Otherwise the section is "st".
        FlowerFrogHoleSection sc = new(gz, FlowerFrogParameterResolver.Dec(zc), r, (m.ChamferOn && zc > m.T - m.Ch + 1e-7) ? "ch" : "st", face);
        return sc;
    }
    /// <summary>
    /// Returns the height at which the hole first reaches radius need, or null if the straight part
    /// already fits. Example with R=3, Ch=1, T=5 and the chamfer on: need=3.4 gives about 4.4. Any
    /// need at or beyond R+Ch gives T.
    /// </summary>
    public static double? HoleZc(FlowerFrogPlate m, FlowerFrogHole h, double need) => need - 1e-7 <= h.R ? null : (m.ChamferOn && need - 1e-7 < h.R + m.Ch ? m.T - m.Ch + (need - 1e-7 - h.R) : m.T);
    /// <summary>Nazwa przekroju otworu: część prosta, faza lub górna ścianka.</summary>
    public static string HoleSectionName(FlowerFrogHole h, FlowerFrogHoleSection sc) => !sc.Face ? (sc.Section == "ch" ? FlowerFrogParameterResolver.Phrase("tgt.holeCh", h.Name, FlowerFrogParameterResolver.R(sc.Z, 3)) : FlowerFrogParameterResolver.Phrase("tgt.holeSt", h.Name)) : FlowerFrogParameterResolver.Phrase("tgt.holeFace", h.Name, FlowerFrogParameterResolver.R(sc.Z, 3));
    public static string Pair(string a, string b) => FlowerFrogParameterResolver.Phrase("pair", a, b);
    /// <summary>
    /// Vertical gap between the span [a0,a1] and the box's Z range. A negative value is an overlap.
    /// For example, [0,10] against Z 12..20 gives 2.
    /// </summary>
    public static double GapZ(double a0, double a1, FlowerFrogBox b) => FlowerFrogParameterResolver.Dec(Math.Max(b.Z0 - a1, a0 - b.Z1));
    public static FlowerFrogObstacleAt ObstacleAt(double? g, double? gS, bool? def, double a0, double a1, FlowerFrogBox b, double e)
    {
        // Only positive parts count toward d, the distance in the horizontal and vertical plane. A
        // missing horizontal gap counts as 0. For example, g=0.3 and h=0.4 give d=0.5.
        double v = Math.Max(g ?? 0, 0), h = GapZ(a0, a1, b), d = FlowerFrogParameterResolver.Dec(Math.Sqrt(v * v + Math.Max(h, 0) * Math.Max(h, 0)));
        // Only a distance beyond e plus tolerance is "clear", and only then is the result marked
        // as checked.
        if (d > e + 1e-7) return new("clear", h, d, true);
        var sh = b.Shrink(e);
        // A "hit" needs a penetration signal: def, or if that is null, gS below −1e-7. A null gS
        // gives false here. It also needs the span to overlap the box, shrunk by e, vertically by
        // more than 1e-7. Every other case within e is "unk".
        return new(def ?? (gS < 0 - 1e-7) ? (sh.Valid && Math.Min(a1, sh.Z1) - Math.Max(a0, sh.Z0) > 1e-7 ? "hit" : "unk") : "unk", h, d, false);
    }
    public static string RelationName(string rel) => rel != null ? FlowerFrogParameterResolver.Phrase("obrel." + rel) : "";
    public static string ObstacleText(FlowerFrogCheckItem r)
    {
        string e = FlowerFrogParameterResolver.R(r.E ?? 0, 3), rel = RelationName(r.Rel);
        // Builds the planar clause. A negative gap is a crossing, naming the relation or else the
        // material, with "mover" as the default. A gap within ±1e-7 is a touch, and anything else
        // is a gap. With no gap, the relation or an overlap phrase is used.
        string c = r.Gap is double g ? (g < 0 - 1e-7 ? FlowerFrogParameterResolver.Phrase(r.Lb ? "obpl.crossLb" : "obpl.cross", rel.Length > 0 ? rel : FlowerFrogParameterResolver.Phrase("obpl.mat", r.Mat ?? FlowerFrogParameterResolver.Phrase("mat.mover")), FlowerFrogParameterResolver.G(-g)) : Math.Abs(g) <= 1e-7 ? FlowerFrogParameterResolver.Phrase("obpl.touch", FlowerFrogParameterResolver.G(g)) : (rel.Length > 0 ? FlowerFrogParameterResolver.Phrase("obpl.relGap", rel, FlowerFrogParameterResolver.G(g)) : FlowerFrogParameterResolver.Phrase("obpl.gap", FlowerFrogParameterResolver.G(g)))) : (rel.Length > 0 ? rel : FlowerFrogParameterResolver.Phrase("obpl.overlap"));
        // When a vertical gap Gz exists, it is appended: a negative value as overlap depth,
        // otherwise as a gap.
        string t = r.Gz is double gz ? FlowerFrogParameterResolver.Phrase("ob.pz", c, gz < 0 ? FlowerFrogParameterResolver.Phrase("obz.ov", FlowerFrogParameterResolver.G(-gz)) : FlowerFrogParameterResolver.Phrase("obz.gap", FlowerFrogParameterResolver.G(gz))) : c;
        return r.State switch
        {
            "hit" => FlowerFrogParameterResolver.Phrase("ob.hit", e, t),
            "unk" => r.D3 > 1e-12 ? FlowerFrogParameterResolver.Phrase("ob.unk", FlowerFrogParameterResolver.G(r.D3), e, t) : FlowerFrogParameterResolver.Phrase("ob.unk0", e, t),
            _ => FlowerFrogParameterResolver.Phrase("ob.clear", FlowerFrogParameterResolver.G(r.D3), e, t)
        };
    }
    /// <summary>Pełny opis odległości/kontaktu; skrót jest w GapShort.</summary>
    public static string GapText(FlowerFrogCheckItem r)
    {
        // Obstacle items with a D3 use the full obstacle wording. Other items fall back to the
        // chamfer section, then the gap, then the area, and finally an empty string.
        if (r.Obj == "ob" && r.D3 is double) return ObstacleText(r);
        if (r.Sec == "ch" && r.Gap is double c) return FlowerFrogParameterResolver.Phrase("g.sec", FlowerFrogParameterResolver.G(c), FlowerFrogParameterResolver.R(r.Zs ?? 0, 3));
        return r.Gap is double g ? FlowerFrogParameterResolver.Phrase("g.gap", FlowerFrogParameterResolver.G(g)) : r.Area is double a ? FlowerFrogParameterResolver.Phrase("g.area", FlowerFrogParameterResolver.R(a, 2)) : "";
    }
    /// <summary>Krótki opis odległości/kontaktu.</summary>
    public static string GapShort(FlowerFrogCheckItem r)
    {
        // A state other than "clear" or "unk" is rendered as a hit.
        if (r.Obj == "ob" && r.D3 is double g) return r.State == "clear" ? FlowerFrogParameterResolver.Phrase("gs.clear", FlowerFrogParameterResolver.G(g)) : (r.State == "unk" ? (g <= 1e-12 ? FlowerFrogParameterResolver.Phrase("gs.unk0") : FlowerFrogParameterResolver.Phrase("gs.unk", FlowerFrogParameterResolver.G(g))) : FlowerFrogParameterResolver.Phrase("gs.hit"));
        if (r.Gap is not double g0) return FlowerFrogParameterResolver.Phrase("gs.unknown");
        return r.Sec == "ch" ? FlowerFrogParameterResolver.Phrase("gs.sec", FlowerFrogParameterResolver.G(g0), FlowerFrogParameterResolver.R(r.Zs ?? 0, 3)) : FlowerFrogParameterResolver.G(g0);
    }
    /// <summary>
    /// add receives severity, code, message, parameter key, group and target, then two nulls. The
    /// returned state is one of "na", "off", "unknown", "hit", "unk", "touch", "near" or "ok".
    /// </summary>
    internal static FlowerFrogStemCheck Stem(FlowerFrogModel model, Action<string, string, string, string, string, string, string, string> add)
    {
        var m = model.Plate; var R = model.References; var stem = R.Stem;
        // The vase is ignored unless it is usable. It is treated as absent from here on.
        var vase = R.Vase.Usable ? R.Vase : null;
        if (!model.Drawable) return new FlowerFrogStemCheck { State = "na" };
        if (!stem.Use) return new FlowerFrogStemCheck { State = "off" };
        if (!stem.Known)
        {
            var wh = stem.Source is "unk" or "unrec" ? FlowerFrogParameterResolver.Phrase("stem.src", FlowerFrogParameterResolver.Phrase("src." + stem.Source)) : FlowerFrogParameterResolver.Phrase("stem.bad");
            return new FlowerFrogStemCheck { State = "unknown", Why = wh };
        }
        var h = FlowerFrogHoles.ByKey(m.Holes, stem.Hole);
        if (h == null)
        {
            string k = stem.Hole; var nsOf = FlowerFrogHoles.NamespaceOf(k);
            // The message depends on the hole key. A namespaced key from another style names both
            // styles. A key from the same style just names the key. A key with no namespace is
            // shown raw, or as "none" when it is empty.
            string wh = nsOf is { } v ? (v.Item1 != m.Style ? FlowerFrogParameterResolver.Phrase("N-FFG-STEM-REF", FlowerFrogHoles.KeyDescription(k), FlowerFrogTemplateDefinition.StyleName(v.Item1), FlowerFrogTemplateDefinition.StyleName(m.Style)) : FlowerFrogParameterResolver.Phrase("N-FFG-STEM-REF.2", FlowerFrogHoles.KeyDescription(k))) : FlowerFrogParameterResolver.Phrase("N-FFG-STEM-REF.3", k.Length == 0 ? FlowerFrogParameterResolver.Phrase("hole.none") : k);
            // A lost hole reference is only a warning, and the check stops here marked
            // ReferenceLost.
            add("warn", "stemRef", wh, "s.hole", "mount", "stem", null, null); return new FlowerFrogStemCheck { State = "unknown", Why = wh, ReferenceLost = true };
        }
        // The stem centre is the hole centre plus the stem offset, and off is the radial length of
        // that offset.
        double cx = h.X + stem.Ox, cy = h.Y + stem.Oy;
        double off = Math.Sqrt(stem.Ox * stem.Ox + stem.Oy * stem.Oy);
        var res = new FlowerFrogStemCheck { State = "ok", Hole = h, Cx = cx, Cy = cy, Dep = stem.Dep };
        var segs = Segments(stem); double Zp = m.T;
        // Covers the segments that begin below the plate top T, i.e. those that enter the hole.
        foreach (var g in segs.Where(g => g.Ua < stem.Dep + Zp + 1e-7))
        {
            if (g.Unknown) { res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, FlowerFrogParameterResolver.Phrase("tgt.hole")), Obj = "hole", Seg = g.Id, State = "unk", Why = g.Id == "unkN" ? FlowerFrogParameterResolver.Phrase("why.unkN") : FlowerFrogParameterResolver.Phrase("why.unkL", FlowerFrogParameterResolver.R(stem.L, 2), FlowerFrogParameterResolver.R(stem.Dep + Zp, 2)) }); continue; }
            // A centre at or beyond the straight radius misses the hole, whatever the segment's
            // size.
            if (off >= h.R - 1e-7) { res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, h.Name), Obj = "hole", Seg = g.Id, State = "hit", Miss = true, Why = FlowerFrogParameterResolver.Phrase("why.miss", FlowerFrogParameterResolver.R(off, 3), FlowerFrogParameterResolver.R(h.R, 3)) }); continue; }
            // need is off plus the radius, the farthest point of the segment from the hole axis.
            // zb is where the segment starts.
            var sc = HoleSection(m, h, off + g.R.Value, -stem.Dep + g.Ua);
            // Signed distance from the centre to a 96-sided polygon of the section, minus the
            // radius, compares against the faceted mesh. Dev records the faceting error, and the
            // state still comes from the exact gap.
            var mdist = (PlanterPlanar.SignedDistance((cx, cy), FlowerFrogShapes.Cavity(h.X, h.Y, sc.R, 96)) - g.R.Value);
            res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, HoleSectionName(h, sc)), Obj = "hole", Seg = g.Id, Gap = sc.Gap, State = State3(sc.Gap), Mesh = mdist, Dev = FlowerFrogShapes.DiscretizationDeviation(sc.R), Sec = sc.Section, Zs = sc.Z, SecR = sc.R, Face = sc.Face });
        }
        var o = R.Obstacle;
        // Only known segments that start below the plate bottom are checked against the ring, vase
        // and obstacle.
        foreach (var g in segs.Where(g0 => !g0.Unknown && g0.Ua < stem.Dep - 1e-7))
        {
            double rr = g.R!.Value;
            if (m.RingOn && m.RingI != null) { var wg0 = FlowerFrogShapes.WallGap(m.RingI, m.RingO, cx, cy, rr); res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, FlowerFrogParameterResolver.Phrase("tgt.ringIn")), Obj = "ring", Seg = g.Id, Gap = wg0.G, State = State3(wg0.G) }); }
            // When the wall check is not On, the stem is off the vase. That is a hit if the gap is
            // below −1e-7, and otherwise "unk" with Off set. If the neck length is null, the vase
            // item stays "unk" whatever its gap.
            if (vase != null) { var wg = FlowerFrogShapes.WallGap(vase.Inner, vase.Outer, cx, cy, rr); if (!wg.On) res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, FlowerFrogParameterResolver.Phrase("tgt.vase")), Obj = "vase", Seg = g.Id, Gap = wg.G, State = wg.G < 0 - 1e-7 ? "hit" : "unk", Off = true, Why = FlowerFrogParameterResolver.Phrase("why.vaseOff", wg.Outs ? FlowerFrogParameterResolver.Phrase("off.out", FlowerFrogParameterResolver.R(wg.G, 3)) : FlowerFrogParameterResolver.Phrase("off.rim"), wg.G < -1e-7 ? FlowerFrogParameterResolver.Phrase("off.hit") : FlowerFrogParameterResolver.Phrase("off.clear")) }); else res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, vase.Lk is double lk ? FlowerFrogParameterResolver.Phrase("tgt.neck", FlowerFrogParameterResolver.R(lk, 1)) : FlowerFrogParameterResolver.Phrase("tgt.neckUnk")), Obj = "vase", Seg = g.Id, Gap = wg.G, State = vase.Lk == null ? "unk" : State3(wg.G), Why = vase.Lk != null ? null : FlowerFrogParameterResolver.Phrase("why.neckUnk") }); }
            if (o.Usable) {
                // a0..a1 is the segment's height span. Ub is capped at 1e6, so the span stays
                // finite.
                var bx = o.Box; double e = o.E; double a0 = -stem.Dep + g.Ua, a1 = -stem.Dep + Math.Min(g.Ub, 1e6);
                // dOut is the clearance of the stem circle from the box. dIn is its clearance from
                // the box shrunk by e, or null when shrinking leaves no valid box.
                double dOut = FlowerFrogParameterResolver.Dec(FlowerFrogShapes.SdBox(bx, cx, cy) - rr); var shc = bx.Shrink(e); double? dIn = shc.Valid ? FlowerFrogShapes.SdBox(shc, cx, cy) - rr : null;
                var ok = ObstacleAt(dOut, dIn, null, a0, a1, bx, e);
                res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, FlowerFrogParameterResolver.Phrase("tgt.ob")), Obj = "ob", Seg = g.Id, Basis = "mesh", Gap = dOut, E = e, State = ok.State, Gz = ok.Gz, D3 = ok.D3, Chk = ok.Checked });
            }
            else if (o.Use) res.Refs.Add(new FlowerFrogCheckItem { Name = Pair(g.Name, FlowerFrogParameterResolver.Phrase("tgt.obBad")), Obj = "ob", Seg = g.Id, Basis = "mesh", State = "unk", Why = FlowerFrogParameterResolver.Phrase("why.obBad") });
        }
        // A stem deeper than the known neck length is flagged "unk". With no usable vase, any
        // depth gives a "below" item, which is "unk" if the vase was enabled and "off" if it was
        // not.
        if (vase != null && vase.Lk is double L) { if (stem.Dep > L + 1e-7) res.Refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("ref.deep", FlowerFrogParameterResolver.R(L, 1), FlowerFrogParameterResolver.R(stem.Dep, 1)), Obj = "deep", State = "unk", Why = FlowerFrogParameterResolver.Phrase("why.deep", FlowerFrogParameterResolver.R(stem.Dep, 1), FlowerFrogParameterResolver.R(L, 1)) }); }
        else if (vase == null && stem.Dep > 1e-7) res.Refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("ref.below"), Obj = "deep", State = R.Vase.Use ? "unk" : "off", Why = FlowerFrogParameterResolver.Phrase(R.Vase.Use ? "why.belowUnk" : "why.belowOff") });
        res.Off = res.Refs.Count(r0 => r0.State == "off"); res.Unknown = res.Refs.Count(r0 => r0.State == "unk");
        // Priority is hit, then any "unk" or "off", then touch, then near, then ok. "clear" items
        // count as ok.
        res.State = res.Refs.Any(r => r.State == "hit") ? "hit" : res.Unknown > 0 || res.Off > 0 ? "unk" : res.Refs.Any(r => r.State == "touch") ? "touch" : res.Refs.Any(r => r.State == "near") ? "near" : "ok";
        // Miss and vase-off hits are reported as aim errors. The parameter key is the stem offset
        // for a miss and the vase position for vase-off.
        foreach (var r in res.Refs.Where(r => r.State == "hit" && (r.Miss || r.Off))) add("error", "stemAim", FlowerFrogParameterResolver.Phrase("C-FFG-STEM-AIM", r.Name, r.Why), r.Miss ? "s.ox" : "v.dx", "mount", r.Miss ? "stem" : "vase", null, null);
        // In a hole hit where Mesh is above 1e-7, the faceted hole would clear, so the message
        // also quotes the mesh distance and the deviation. The parameter key points to the node or
        // stem diameter, the obstacle, or the stem offset.
        foreach (var r in res.Refs.Where(r => r.State == "hit" && !r.Miss && !r.Off)) add("error", "stemHit", r.Obj == "ob" ? FlowerFrogParameterResolver.Phrase("C-FFG-STEM-HIT", r.Name, ObstacleText(r)) : ((r.Obj == "hole" && r.Mesh > 1e-7) ? (r.Sec == "ch" ? FlowerFrogParameterResolver.Phrase("C-FFG-STEM-HIT.5", r.Name, FlowerFrogParameterResolver.G(-r.Gap.Value), FlowerFrogParameterResolver.R(r.Zs ?? 0, 3), FlowerFrogParameterResolver.G(r.Gap.Value), FlowerFrogParameterResolver.G(r.Mesh), FlowerFrogParameterResolver.G(r.Dev)) : FlowerFrogParameterResolver.Phrase("C-FFG-STEM-HIT.4", r.Name, FlowerFrogParameterResolver.G(-r.Gap.Value), FlowerFrogParameterResolver.G(r.Mesh), FlowerFrogParameterResolver.G(r.Dev))) : (r.Sec == "ch" ? FlowerFrogParameterResolver.Phrase("C-FFG-STEM-HIT.3", r.Name, FlowerFrogParameterResolver.G(-r.Gap.Value), FlowerFrogParameterResolver.R(r.Zs ?? 0, 3), FlowerFrogParameterResolver.G(r.Gap.Value)) : FlowerFrogParameterResolver.Phrase("C-FFG-STEM-HIT.2", r.Name, FlowerFrogParameterResolver.G(-(r.Gap ?? 0))))), r.Obj == "hole" ? (r.Seg == "node" ? "s.Dn" : "s.d") : r.Obj == "ob" ? "ob.x0" : "s.ox", "mount", r.Obj == "ob" ? "obst" : "stem", null, null);
        foreach (var r in res.Refs.Where(r => r.State == "touch")) add("warn", "stemTouch", r.Sec == "ch" ? FlowerFrogParameterResolver.Phrase("N-FFG-STEM-TOUCH.2", r.Name, FlowerFrogParameterResolver.R(r.Zs ?? 0, 3)) : FlowerFrogParameterResolver.Phrase("N-FFG-STEM-TOUCH", r.Name), r.Seg == "node" ? "s.u0" : "s.d", "mount", "stem", null, null);
        foreach (var r in res.Refs.Where(r => r.State == "near")) add("warn", "stemNear", FlowerFrogParameterResolver.Phrase(r.Sec == "ch" ? "N-FFG-STEM-NEAR.2" : "N-FFG-STEM-NEAR", r.Name, FlowerFrogParameterResolver.G(r.Gap)), "s.d", "mount", "stem", null, null);
        // A vase-off item that is "unk" is still reported as an aim error, not as info.
        foreach (var r in res.Refs.Where(r => r.State == "unk" && r.Off)) add("error", "stemAim", FlowerFrogParameterResolver.Phrase("C-FFG-STEM-AIM", r.Name, r.Why), "v.dx", "mount", "vase", null, null);
        // The remaining unknown or "off" items become info, with Why or a generated text. The
        // parameter key points to neck length or vase use for depth items, the obstacle band for
        // obstacles, and otherwise the stem.
        foreach (var r in res.Refs.Where(r => r.State is "unk" or "off" && !r.Off)) add("info", "stemUnk", FlowerFrogParameterResolver.Phrase("N-FFG-STEM-UNK", r.Name, r.Why ?? (r.Obj == "ob" ? ObstacleText(r) : FlowerFrogParameterResolver.Phrase("gs.unknown"))), r.Obj == "deep" ? (R.Vase.Use ? "v.Lk" : "v.use") : r.Obj == "ob" ? "ob.e" : "s.nn", "mount", r.Obj == "ob" ? "obst" : r.Obj == "deep" ? "vase" : "stem", null, null);
        return res;
    }
}
