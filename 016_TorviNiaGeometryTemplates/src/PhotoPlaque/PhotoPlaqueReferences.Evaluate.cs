/*
 * Checks a built photo plaque assembly against four reference objects and adds what it finds to
 * the caller's issue collection. Evaluate gathers the world vertices of all members and derives
 * the plan hull and the lowest footprint. It then runs the desk support check, the installation
 * space check, and BoxRel for the obstacle and the light, returning all four relations with the
 * hull. A reference is evaluated only when it is on, its dimensions are known and no key under its
 * prefix is in refBad; otherwise it yields an info issue and an unknown relation.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static partial class PhotoPlaqueReferences
{
    /// <summary>
    /// Tolerance of the BoxRel depth tests: a depth beyond plus or minus Eps counts as penetration
    /// or clearance, and anything within it counts as touching.
    /// </summary>
    const double Eps = 1e-7;

    /// <summary>
    /// Static relations of the built assembly with the desk (support), the installation space
    /// (containment), the known obstacle and the light placeholder, each over its whole error range.
    /// A reference that is on but has unknown or invalid dimensions is reported as unknown, never
    /// checked with old or default sizes.
    /// </summary>
    public static PhotoPlaqueRefsResult Evaluate(PhotoPlaqueAssembly g,
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyCollection<string> refBad,
        ICollection<PhotoPlaqueRelationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(g); ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(refBad); ArgumentNullException.ThrowIfNull(issues);
        // World vertices of every member: the plan hull (X, Z) and the footprint (lowest vertices).
        var pts = new List<(double X, double Y, double Z)>();
        // Vertices are read as X, Y, Z triples with the member offset added; the loop condition
        // drops a trailing incomplete triple.
        foreach (var mb in g.Members)
            for (int i = 0; i + 2 < mb.Mesh.V.Length; i += 3)
                pts.Add((mb.Mesh.V[i] + mb.Offset.X, mb.Mesh.V[i + 1] + mb.Offset.Y, mb.Mesh.V[i + 2] + mb.Offset.Z));
        // With no vertices, both bounds are 0, so the assembly height used by the space check is
        // 0.
        double y0 = pts.Count > 0 ? pts.Min(p => p.Y) : 0, y1 = pts.Count > 0 ? pts.Max(p => p.Y) : 0;
        var hull = PhotoPlaqueSupport.Hull(pts.Select(p => new PhotoPlaqueVec2(p.X, p.Z)));
        // The footprint takes only vertices within 1e-9 of the lowest Y, projected onto the X-Z
        // plane.
        var foot = PhotoPlaqueSupport.Hull(pts.Where(p => p.Y <= y0 + 1e-9).Select(p => new PhotoPlaqueVec2(p.X, p.Z)));
        double num(string k) => N(values, k);
        // The dot in the prefix matters: a bad "dk.W" blocks the desk, but a key like "dkx.W" does
        // not.
        bool ready(string k) => RefDims(values, k) && !refBad.Any(q => q.StartsWith(k + ".", StringComparison.Ordinal));
        string footName = PhotoPlaqueTemplateDefinition.RoleName(g.Support?.Role ?? "panel");

        // Desk support.
        bool deskUnknown = false;
        // Starts as an unknown support over the footprint and stays that way when the desk is off.
        var desk = UnknownSupport(foot);
        if (RefOn(values, "dk"))
        {
            if (!ready("dk"))
            {
                deskUnknown = true;
                issues.Add(new("info", "supUnk", Phrase("supUnk"), "dk.src", "mnt", "desk"));
            }
            else
            {
                var dk = new PhotoPlaqueDesk(num("dk.W"), num("dk.D"), num("dk.x"), num("dk.z"), num("dk.ex"), num("dk.ez"), num("dk.er"));
                string qs = LoadSource(values);
                PhotoPlaqueVec2? q = null; double qe = 0;
                // "model" uses the volume-weighted centroid of members that have one, with offsets
                // applied: volumes 2 and 1 at x 0 and 3 give x 1. A total volume of zero leaves
                // the load point null.
                if (qs == "model")
                {
                    double v = 0, cx = 0, cz = 0;
                    foreach (var mb in g.Members)
                        if (mb.Check.Centroid is { } c) { v += mb.Check.Volume; cx += mb.Check.Volume * (c.X + mb.Offset.X); cz += mb.Check.Volume * (c.Z + mb.Offset.Z); }
                    if (v > 0) q = new PhotoPlaqueVec2(cx / v, cz / v);
                }
                else if (qs == "decl" && !refBad.Any(k => k.StartsWith("q.", StringComparison.Ordinal)))
                {
                    // A declared load point is used only when no "q." key is bad, and its error
                    // comes from q.e. Any other source leaves the load point null with zero error.
                    q = new PhotoPlaqueVec2(num("q.x"), num("q.z")); qe = num("q.e");
                }
                desk = PhotoPlaqueSupport.Evaluate(foot, dk, q, qe) with { QSource = qs, Convex = true };
                // An exact margin is shown as a single value, a range as its lower and upper
                // bounds, and no range as an empty string.
                string mr = desk.MarginRange is { } r ? (r.Exact ? G(desk.Margin) : GI(r.MinLB, r.MaxUB)) : "";
                switch (desk.St)
                {
                    case "none":
                        // With no load point the ".2" variant is used. Its phrase names the
                        // footprint role and whether the desk overlap class was "hit".
                        issues.Add(new("error", q is null ? "supNone.2" : "supNone", Phrase(q is null ? "supNone.2" : "supNone", footName,
                            Phrase(desk.OverlapClass == "hit" ? "desk.apart" : "desk.edgeOnly")), "dk.x", "mnt", "desk"));
                        break;
                    case "out": issues.Add(new("error", "supOut", Phrase("supOut", mr), "q.src", "mnt", "load")); break;
                    case "edge": issues.Add(new("warn", "supEdge", Phrase("supEdge"), "q.src", "mnt", "load")); break;
                    case "geomOnly": issues.Add(new("info", "supQunk", Phrase("supQunk"), "q.src", "mnt", "load")); break;
                    case "unconf":
                        issues.Add(q is null
                            ? new("warn", "supUnconf.2", Phrase("supUnconf.2"), "dk.x", "mnt", "desk")
                            : new("warn", "supUnconf", Phrase("supUnconf", mr), "dk.x", "mnt", "desk"));
                        break;
                }
            }
        }

        // Installation space: the assembly must stay inside the space box wherever it lies within
        // its errors (position, rotation and size); the cavity is not material.
        var space = new PhotoPlaqueSpaceRel("unk", double.NaN, NoRange, Phrase("why.spUnknown"));
        if (RefOn(values, "sp"))
        {
            if (!ready("sp"))
            {
                // Tells apart dimensions that are known but flagged invalid (".2") from dimensions
                // that are unknown.
                bool known = RefDims(values, "sp");
                space = space with { Why = Phrase(known ? "why.spInvalid" : "why.spUnknown") };
                issues.Add(new("info", known ? "spUnk.2" : "spUnk", Phrase(known ? "spUnk.2" : "spUnk"), "sp.src", "mnt", "space"));
            }
            else
            {
                // Height of the assembly from its lowest to its highest vertex.
                double h = y1 - y0;
                double W = num("sp.W"), H = num("sp.H"), D = num("sp.D"), sx = num("sp.x"), sz = num("sp.z");
                double er = num("sp.er") * PhotoPlaqueSupport.Rad, reach = PhotoPlaqueSupport.Hypot(W, D) / 2 + 200;
                // Six symmetric error dimensions in the order x, z, rotation, width, depth,
                // height; Margin reads e by the same index, so the two orders must match.
                PhotoPlaqueRangeDim[] dims = [new(-num("sp.ex"), num("sp.ex"), 1), new(-num("sp.ez"), num("sp.ez"), 1),
                    new(-er, er, reach), new(-num("sp.eW"), num("sp.eW"), 0.5), new(-num("sp.eD"), num("sp.eD"), 0.5),
                    new(-num("sp.eH"), num("sp.eH"), 1)];
                // The smaller of the vertical headroom and the signed depth of each hull point
                // inside the moved, rotated space rectangle. With H 300 and h 250, the headroom is
                // 50 before hull points are considered; a negative result means something lies
                // outside.
                double Margin(double[] e)
                {
                    var rect = PhotoPlaqueSupport.RotatedRect(sx + e[0], sz + e[1], W + e[3], D + e[4], e[2]);
                    double m = H + e[5] - h;
                    foreach (var p in hull) m = Math.Min(m, PhotoPlaqueSupport.SignedDepth(p, rect));
                    return m;
                }
                var r = CertRange(Margin, dims, 900, 0, false);
                string cl = RangeClass(r);
                // The nominal margin is Margin with all six errors at zero.
                double nom = Margin(new double[6]);
                space = new PhotoPlaqueSpaceRel(cl, nom, r, null);
                // Classes not listed here add no issue.
                switch (cl)
                {
                    case "hit": issues.Add(new("error", "spOut", Phrase("spOut", GI(r.MinLB, r.MaxUB)), "sp.W", "mnt", "space")); break;
                    case "touch" or "contact": issues.Add(new("info", "spTouch", Phrase("spTouch"), "sp.W", "mnt", "space")); break;
                    case "mixed": issues.Add(new("warn", "spUnconf", Phrase("spUnconf", Witness(r.WMin), Witness(r.WMax)), "sp.W", "mnt", "space")); break;
                    case "undecided": issues.Add(new("warn", "spUnconf.2", Phrase("spUnconf.2", r.N.ToString(System.Globalization.CultureInfo.InvariantCulture)), "sp.W", "mnt", "space")); break;
                }
            }
        }

        // The obstacle has a separate error per axis; the light applies its single lt.e to all
        // three axes.
        var obstacle = BoxRel(g, values, refBad, issues, "ob", "obs", [num("ob.ex"), num("ob.ey"), num("ob.ez")]);
        var light = BoxRel(g, values, refBad, issues, "lt", "light", [num("lt.e"), num("lt.e"), num("lt.e")]);
        return new PhotoPlaqueRefsResult(hull, space, obstacle, light, desk, deskUnknown);
    }

    static readonly PhotoPlaqueRange NoRange = new(double.NaN, double.NaN, double.NaN, double.NaN, [], [], 0, false, false);

    static PhotoPlaqueSupportResult UnknownSupport(IReadOnlyList<PhotoPlaqueVec2> foot) =>
        new(foot, PhotoPlaqueFit.PolyArea(foot), [], [], 0, NoRange, "unk", null, null, NoRange, "unk", "unk");

    static string Witness(IReadOnlyList<double> w) =>
        "(" + string.Join(", ", w.Select(v => R(v, 3))) + ")";

    /// <summary>
    /// Obstacle or light box against the assembly at rest: the nominal, grown (every place it may
    /// be) and shrunk (where it is wherever it lies) penetration depths into the panel and the
    /// support parts, plus the solid-cover proof at zero lift.
    /// </summary>
    static PhotoPlaqueRefRel BoxRel(PhotoPlaqueAssembly g, IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyCollection<string> refBad, ICollection<PhotoPlaqueRelationIssue> issues, string k, string group, double[] err)
    {
        // A reference that is off returns an unknown relation and adds no issue.
        if (!RefOn(values, k)) return PhotoPlaqueRefRel.Unknown(Phrase("sw.ref.missing"));
        bool known = SourceKnown(Source(values, k)) && new[] { "w", "h", "d" }.All(q => Known(values, k + "." + q));
        bool bad = refBad.Any(q => q.StartsWith(k + ".", StringComparison.Ordinal));
        if (!known || bad)
        {
            // The code is the prefix plus "Unk", with ".2" when the dimensions are known but a key
            // is bad, so the obstacle gives "obUnk" or "obUnk.2".
            issues.Add(new("info", k + "Unk" + (known ? ".2" : ""), Phrase(k + "Unk" + (known ? ".2" : "")), k + ".src", "mnt", group));
            return PhotoPlaqueRefRel.Unknown(Phrase(known ? "why.refInvalid" : "why.refUnknown"));
        }
        double n(string q) => N(values, k + "." + q);
        // The box is centred on x, y, z with full sizes w, h, d: x 100 and w 20 give 90 to 110.
        var box = new PhotoPlaqueBox(n("x") - n("w") / 2, n("x") + n("w") / 2, n("y") - n("h") / 2, n("y") + n("h") / 2,
            n("z") - n("d") / 2, n("z") + n("d") / 2);
        var m = g.Model;
        (double S, string? Who) Depth(PhotoPlaqueBox? b)
        {
            // Grow or Shrink may return null, which is reported as a NaN depth with no part named.
            if (b is null) return (double.NaN, null);
            // The box is moved into the seat frame for the panel pieces; support parts are
            // compared in their own boxes, and the deepest result keeps its description.
            var d = PhotoPlaqueFit.DepthBox(g.Pieces, PhotoPlaqueFit.ToLocal(b, m.Seat));
            (double S, string? Who) best = (d.S, d.Who.Length > 0 ? Phrase("who.panelPiece", d.Who) : Phrase("who.panel"));
            foreach (var pt in g.SupportBoxes?.Parts ?? [])
            {
                double s = BoxDepth(pt.Box, b);
                if (s > best.S) best = (s, Phrase("obj.part", PhotoPlaqueTemplateDefinition.RoleName(g.SupportBoxes!.Role), pt.Name));
            }
            return best;
        }
        var nom = Depth(box);
        var grow = Depth(Grow(box, err[0], err[1], err[2]));
        // The grown box covers every place the reference may be, and the shrunk box covers where
        // it is wherever it lies.
        var shrink = Depth(Shrink(box, err[0], err[1], err[2]));
        // The cover proof runs only when some error is positive. The box counts as covered when an
        // interval strictly spans zero.
        var cover = err.Any(e => e > 0) ? CoverDelta(SolidBoxes(g.Pieces), box, err, m.Seat) : null;
        bool covered = cover is not null && cover.Intervals.Any(i => i.Lo < -1e-12 && i.Hi > 1e-12);
        string st; string? who;
        // Checked in order: a positive shrunk depth or a cover proof gives hit, a positive grown
        // depth gives poss, and a grown depth within tolerance gives touch or possTouch. For
        // example, shrink -0.5 with grow 1e-7 gives possTouch; anything else is clear.
        if (shrink.S > Eps) { st = "hit"; who = shrink.Who; }
        else if (covered) { st = "hit"; who = Phrase("who.cover", string.Join("、", cover!.Used)); }
        else if (grow.S > Eps) { st = "poss"; who = grow.Who; }
        else if (grow.S >= -Eps) { st = shrink.S >= -Eps ? "touch" : "possTouch"; who = grow.Who; }
        else { st = "clear"; who = null; }
        // Only hit and poss add issues; touch states appear only in the returned relation.
        if (st == "hit") issues.Add(new("error", k + "Hit", Phrase(k + "Hit", who ?? ""), k + ".x", "mnt", group));
        else if (st == "poss") issues.Add(new("warn", k + "Poss", Phrase(k + "Poss"), k + ".x", "mnt", group));
        return new PhotoPlaqueRefRel(st, nom.S, grow.S, shrink.S, covered ? cover!.Used : null, who, err);
    }

    /// <summary>Deepest point of box a inside box b (distance to b's nearest face; negative outside).</summary>
    static double BoxDepth(PhotoPlaqueBox a, PhotoPlaqueBox b)
    {
        // Clamps b's centre into a's interval and measures the distance to b's nearer face. With a
        // from 0 to 10 and b from 8 to 20, the centre 14 clamps to 10 and gives 2; with a from 0
        // to 5, it gives -3.
        static double Ax(double a0, double a1, double b0, double b1)
        {
            double x = Math.Clamp((b0 + b1) / 2, a0, a1);
            return Math.Min(x - b0, b1 - x);
        }
        // The minimum over the three axes, so the depth is positive only when the boxes overlap on
        // every axis.
        return Math.Min(Ax(a.X0, a.X1, b.X0, b.X1), Math.Min(Ax(a.Y0, a.Y1, b.Y0, b.Y1), Ax(a.Z0, a.Z1, b.Z0, b.Z1)));
    }
}
