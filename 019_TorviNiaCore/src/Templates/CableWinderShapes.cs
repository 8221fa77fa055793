/*
 * Builds the closed 2D outline and derived dimensions of a cable-winder part for one of four style
 * families, reading each parameter by name through a caller-supplied lookup. Build first checks
 * the family's design rules and records one issue per breached rule. If any issue was recorded it
 * returns the shape with only its dimensions set. Otherwise the nested Builder traces the outline
 * counterclockwise as vertices, turning arcs into sag-limited points. A final pass turns each
 * vertex tagged with a site name into a segment record with tangent, normal and midpoint. The S04
 * drum style gets dimensions only and never an outline or sites.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Canonical closed outlines of the four CW families, built from the sample dimension workbook
/// (§C.1–C.4). All coordinates are in the part's local frame. Arcs are emitted as
/// sag-compliant point sequences; every vertex carries a named construction feature
/// (e.g. <c>f.s2.corner</c>) and outline sites are recorded for anchoring downstream geometry.
/// </summary>
public static class CableWinderShapes
{
    /// <summary>Maximum chord→circle deviation of the outline arcs.</summary>
    private const double OutlineSag = 0.02;

    /// <summary>Integer 0/90/180/270° rotation of a point (the S03 four-fold pose).</summary>
    private static CadVector2 Rot(CadVector2 q, int k)
    {
        // Rounding makes the quarter-turn cosine and sine exactly 0 or ±1, so rotated points carry
        // no floating-point drift; for k = 1, c = 0 and s = 1, mapping (x, y) to (-y, x).
        double c = Math.Round(Math.Cos(k * Math.PI / 2));
        double s = Math.Round(Math.Sin(k * Math.PI / 2));
        return new CadVector2((q.X * c) - (q.Y * s), (q.X * s) + (q.Y * c));
    }

    /// <summary>
    /// Any style string other than S01, S02 or S03 falls to the S04 branch. The order argument is
    /// only used by S03, where anything other than "YX" becomes "XY".
    /// </summary>
    public static CableWinderShape Build(string style, Func<string, double> get, string order = "XY")
    {
        // Two-decimal formatting for derived values in issue messages.
        string R2(double v) => CableWinderParameterResolver.R(v, 2);
        ArgumentNullException.ThrowIfNull(get);
        var shape = new CableWinderShape { Style = style };
        string styleKey = CableWinderTemplateDefinition.StyleKey(style);
        // Records an issue whose field and any related fields are prefixed with the style key;
        // with no related fields the related list is null rather than empty.
        void Trs(string code, string field, string message, params string[] also) =>
            shape.Issues.Add(new CableWinderShapeIssue(code, styleKey + "." + field,
                message, also.Length > 0 ? Array.ConvertAll(also, a => styleKey + "." + a) : null));

        switch (style)
        {
            case "S01": // gourde / hourglass
                double L1 = get("L");
                double We1 = get("We");
                double T1 = get("T");
                double Le = get("Le");
                double Ww = get("Ww");
                double rw = get("rw");
                double rr = get("rr");
                double rc = get("rc");
                double a1 = L1 / 2, e1 = We1 / 2, w1 = Ww / 2;
                // xi1 is the half-length of the waist, the x at which each ear begins; e.g. L = 40
                // and Le = 12 give a1 = 20 and xi1 = 8, so the waist spans 16.
                double xi1 = a1 - Le;
                // Design-rule verdicts of the family, one issue per breach.
                if (Ww >= We1 - 1e-9)
                {
                    // The 1e-9 tolerances here and below let a value exactly at its limit pass,
                    // while the waist must stay strictly narrower than the ears.
                    Trs("C-WIND-S1-EAR", "We", fzn("C-WIND-S1-EAR", fzl(Ww), fzl(We1)), "Ww");
                }

                if (2 * xi1 < 4)
                {
                    Trs("C-WIND-S1-WAIST", "Le", fzn("C-WIND-S1-WAIST", R2(2 * xi1), fzl(L1), fzl(Le)), "L");
                }

                if (rw > Math.Min(T1, Ww) / 2 + 1e-9)
                {
                    Trs("C-WIND-S1-RW", "rw", fzn("C-WIND-S1-RW", fzl(rw), R2(Math.Min(T1, Ww) / 2)));
                }

                // The root round must fit both the ear length and the inward ear step, and two
                // root rounds must leave at least 4 of straight waist between them.
                if (rr > Math.Min(Le, e1 - w1) + 1e-9 || (2 * rr) > (2 * xi1) - 4)
                {
                    Trs("C-WIND-S1-RR", "rr", fzn("C-WIND-S1-RR", fzl(rr)));
                }

                if (rc > Math.Min(Le, e1) - 0.5 + 1e-9)
                {
                    Trs("C-WIND-S1-RC", "rc", fzn("C-WIND-S1-RC", fzl(rc)));
                }

                // Only reported while the waist is still narrower than the ears, so it does not
                // repeat the C-WIND-S1-EAR verdict.
                if ((e1 - w1) < 2 - 1e-9 && Ww < We1)
                {
                    // A short inward ear floors at 2.
                    Trs("C-WIND-S1-EAR-LOW", "We", fzn("C-WIND-S1-EAR-LOW", R2(e1 - w1), fzl(2)));
                }

                shape.T = T1;
                shape.Envelope = new[] { L1, We1, T1 };
                shape.A2 = a1;
                shape.E2 = e1;
                shape.W2 = w1;
                shape.Xi = xi1;
                shape.Rw = rw;
                shape.Rr = rr;
                shape.Le = Le;
                shape.L = L1;
                shape.We = We1;
                shape.Ww = Ww;
                // On any breach the outline is not traced, so the shape is returned without a loop
                // or sites.
                if (shape.Issues.Count > 0)
                {
                    return shape;
                }

                var b1 = new Builder();
                // Tracing starts on the lower left ear edge just past the corner round and runs
                // counterclockwise; the notch dips inward from y = -e1 to the waist at y = -w1
                // between the two root arcs.
                b1.Line(-a1 + rc, -e1, "f.s1.earLB", "sideLB");
                b1.Line(-xi1, -e1, "f.s1.earLIn");
                b1.Arc(-xi1 + rr, -w1 - rr, rr, Math.PI, Math.PI / 2, "f.s1.rootL");
                // The rw value rides on the waist vertex as its radius, not as an emitted arc.
                b1.Line(-xi1 + rr, -w1, "f.s1.waistLow", null, rw);
                b1.Arc(xi1 - rr, -w1 - rr, rr, Math.PI / 2, 0, "f.s1.rootR");
                b1.Line(xi1, -w1 - rr, "f.s1.earRIn");
                b1.Line(xi1, -e1, "f.s1.earRB", "sideRB");
                // The two right-hand corner arcs share one feature name, as do the two left-hand
                // ones.
                b1.Arc(a1 - rc, -e1 + rc, rc, -Math.PI / 2, 0, "f.s1.cornerR");
                b1.Line(a1, -e1 + rc, "f.s1.endR", "endR");
                b1.Arc(a1 - rc, e1 - rc, rc, 0, Math.PI / 2, "f.s1.cornerR");
                b1.Line(a1 - rc, e1, "f.s1.earRT", "sideRT");
                b1.Line(xi1, e1, "f.s1.earRIn");
                b1.Arc(xi1 - rr, w1 + rr, rr, 0, -Math.PI / 2, "f.s1.rootR");
                b1.Line(xi1 - rr, w1, "f.s1.waistUp", null, rw);
                b1.Arc(-xi1 + rr, w1 + rr, rr, -Math.PI / 2, -Math.PI, "f.s1.rootL");
                b1.Line(-xi1, w1 + rr, "f.s1.earLIn");
                b1.Line(-xi1, e1, "f.s1.earLT", "sideLT");
                b1.Arc(-a1 + rc, e1 - rc, rc, Math.PI / 2, Math.PI, "f.s1.cornerL");
                b1.Line(-a1, e1 - rc, "f.s1.endL", "endL");
                b1.Arc(-a1 + rc, -e1 + rc, rc, Math.PI, 3 * Math.PI / 2, "f.s1.cornerL");
                shape.Loop = b1.V;
                break;

            case "S02": // cuvette (C.1.1)
                double L2 = get("L");
                double W2 = get("W");
                double t2 = get("t");
                double nd2 = get("nd");
                double nw2 = get("nw");
                double rf2 = get("rf");
                double rxy = get("rxy");
                double rn2 = get("rn");
                double a2 = L2 / 2, b2 = W2 / 2, nh2 = nw2 / 2;
                // Every clearance and radius rule of the family as a named issue per breach.
                if (((b2 - nh2) < 2 - 1e-9) || (nh2 + rn2 > b2 - rxy + 1e-9))
                {
                    // The prongs either side of the end notch must be at least 2 wide, and the
                    // notch half-width plus its mouth round must clear the corner round.
                    Trs("C-WIND-S2-PRONG", "nw", fzn("C-WIND-S2-PRONG", fzl(nw2), R2(b2 - nh2), fzl(2)), "W");
                }

                // The straight length left between the two notch bottoms must be at least 10 and
                // at least 2·rf + 4; e.g. L = 30, nd = 8, rf = 2 gives 14 against max(10, 8) = 10,
                // which passes.
                if ((L2 - (2 * nd2)) < Math.Max(10, (2 * rf2) + 4))
                {
                    Trs("C-WIND-S2-NOTCH", "nd", fzn("C-WIND-S2-NOTCH", fzl(nd2), R2(L2 - (2 * nd2))), "L");
                }

                if (rf2 > t2 / 2 + 1e-9)
                {
                    Trs("C-WIND-S2-RF", "rf", fzn("C-WIND-S2-RF", fzl(rf2), fzl(t2), R2(t2 / 2)), "t");
                }

                // Reported only when the corner round breaks both limits at once.
                if (rxy > Math.Min(a2, b2) - 0.5 && rxy > b2 - nh2 - rn2)
                {
                    Trs("C-WIND-S2-RXY", "rxy", fzn("C-WIND-S2-RXY", fzl(rxy)));
                }

                if (rn2 > nd2 - 0.5 + 1e-9)
                {
                    Trs("C-WIND-S2-RN", "rn", fzn("C-WIND-S2-RN", fzl(rn2)));
                }

                shape.T = t2;
                shape.Envelope = new[] { L2, W2, t2 };
                shape.A2 = a2;
                shape.B2 = b2;
                shape.Nh = nh2;
                shape.Nd = nd2;
                shape.Rf = rf2;
                shape.Lb = L2 - (2 * nd2);
                shape.L = L2;
                shape.Wd = W2;
                if (shape.Issues.Count > 0)
                {
                    return shape;
                }

                var b2b = new Builder();
                // The lower and upper edges are each split at x = 0 into two vertices, so each
                // half carries its own site.
                b2b.Line(-a2 + rxy, -b2, "f.s2.lower", "bl");
                b2b.Line(0, -b2, "f.s2.lower", "br");
                b2b.Arc(a2 - rxy, -b2 + rxy, rxy, -Math.PI / 2, 0, "f.s2.corner");
                b2b.Line(a2, -b2 + rxy, "f.s2.endR");
                b2b.Arc(a2 - rn2, -nh2 - rn2, rn2, 0, Math.PI / 2, "f.s2.mouthR");
                b2b.Line(a2 - rn2, -nh2, "f.s2.wallR");
                // Each notch bottom is a sharp pair of vertices carrying rf as their radius,
                // rather than an emitted arc.
                b2b.Line(a2 - nd2, -nh2, "f.s2.bottomR", null, rf2);
                b2b.Line(a2 - nd2, nh2, "f.s2.wallR");
                b2b.Arc(a2 - rn2, nh2 + rn2, rn2, -Math.PI / 2, 0, "f.s2.mouthR");
                b2b.Line(a2, nh2 + rn2, "f.s2.endR");
                b2b.Arc(a2 - rxy, b2 - rxy, rxy, 0, Math.PI / 2, "f.s2.corner");
                b2b.Line(a2 - rxy, b2, "f.s2.upper", "tr");
                b2b.Line(0, b2, "f.s2.upper", "tl");
                b2b.Arc(-a2 + rxy, b2 - rxy, rxy, Math.PI / 2, Math.PI, "f.s2.corner");
                b2b.Line(-a2, b2 - rxy, "f.s2.endL");
                b2b.Arc(-a2 + rn2, nh2 + rn2, rn2, Math.PI, 3 * Math.PI / 2, "f.s2.mouthL");
                b2b.Line(-a2 + rn2, nh2, "f.s2.wallL");
                b2b.Line(-a2 + nd2, nh2, "f.s2.bottomL", null, rf2);
                b2b.Line(-a2 + nd2, -nh2, "f.s2.wallL");
                b2b.Arc(-a2 + rn2, -nh2 - rn2, rn2, Math.PI / 2, Math.PI, "f.s2.mouthL");
                b2b.Line(-a2, -nh2 - rn2, "f.s2.endL");
                b2b.Arc(-a2 + rxy, -b2 + rxy, rxy, Math.PI, 3 * Math.PI / 2, "f.s2.corner");
                shape.Loop = b2b.V;
                break;

            case "S03": // X/Y crenelated, 4-fold (§C.3)
                double L3 = get("L");
                double Wa = get("Wa");
                double T3 = get("T");
                double nd3 = get("nd");
                double nw3 = get("nw");
                double rt = get("rt");
                double rh = get("rh");
                double lr = get("lr");
                double rn3 = get("rn");
                double hh = L3 / 2, ww3 = Wa / 2, nh3 = nw3 / 2;
                if (((ww3 - nh3) < 2 - 1e-9) || (nh3 + rn3 > ww3 - rn3 + 1e-9))
                {
                    Trs("C-WIND-S3-PRONG", "nw", fzn("C-WIND-S3-PRONG", fzl(nw3), R2(ww3 - nh3), fzl(2)), "Wa");
                }

                // The notch bottom must stay at least 2 beyond the root round between arms; e.g. L
                // = 60, Wa = 20, nd = 10, rh = 3 give 20 against 10 + 3 + 2 = 15, which passes.
                if ((hh - nd3) < ww3 + rh + 2)
                {
                    Trs("C-WIND-S3-ARM", "nd", fzn("C-WIND-S3-ARM", fzl(nd3), fzl(Wa), R2(hh - nd3)), "L", "Wa");
                }

                if (rt > T3 / 2 + 1e-9)
                {
                    Trs("C-WIND-S3-RT", "rt", fzn("C-WIND-S3-RT", fzl(rt), R2(T3 / 2)), "T");
                }

                if (rn3 > nd3 - 0.5 + 1e-9)
                {
                    Trs("C-WIND-S3-RN", "rn", fzn("C-WIND-S3-RN", fzl(rn3)));
                }

                shape.T = T3;
                // The four-fold part is square in plan, so both in-plane envelope extents are L.
                shape.Envelope = new[] { L3, L3, T3 };
                shape.A2 = hh;
                shape.H2 = ww3;
                shape.Nh = nh3;
                shape.Nd = nd3;
                shape.Rt = rt;
                shape.Lr = lr;
                shape.Ls = L3 - (2 * nd3);
                shape.L = L3;
                shape.Wa = Wa;
                shape.Order = order == "YX" ? "YX" : "XY";
                if (shape.Issues.Count > 0)
                {
                    return shape;
                }

                var b3 = new Builder();
                // One row per quarter turn, in rotation order (+X, +Y, -X, -Y): the site names of
                // the arm's two sides, then the feature prefix.
                string[][] faces =
                {
                    new[] { "xpB", "xpT", "xp" }, new[] { "ypR", "ypL", "yp" },
                    new[] { "xnT", "xnB", "xn" }, new[] { "ynL", "ynR", "yn" },
                };

                for (int k = 0; k < 4; k++)
                {
                    // A for loop has a single variable k, so each Map lambda captures its own copy
                    // to keep the quarter turn used for that pass.
                    int kk = k;
                    b3.Map = q => Rot(q, kk);
                    string p = "f.s3." + faces[k][2] + ".";
                    // One arm is traced along +X in the local frame and Map rotates every emitted
                    // point, so the same coordinates give all four arms.
                    b3.Line(ww3 + rh, -ww3, p + "side", faces[k][0]);
                    b3.Arc(hh - rn3, -ww3 + rn3, rn3, -Math.PI / 2, 0, p + "corner");
                    b3.Line(hh, -ww3 + rn3, p + "end");
                    b3.Arc(hh - rn3, -nh3 - rn3, rn3, 0, Math.PI / 2, p + "mouth");
                    b3.Line(hh - rn3, -nh3, p + "wall");
                    b3.Line(hh - nd3, -nh3, p + "bottom", null, rt);
                    b3.Line(hh - nd3, nh3, p + "wall");
                    b3.Arc(hh - rn3, nh3 + rn3, rn3, -Math.PI / 2, 0, p + "mouth");
                    b3.Line(hh, nh3 + rn3, p + "end");
                    b3.Arc(hh - rn3, ww3 - rn3, rn3, 0, Math.PI / 2, p + "corner");
                    b3.Line(hh - rn3, ww3, p + "side", faces[k][1]);
                    // The concave root arc between this arm and the next ends where the next
                    // pass's first side line begins, which closes the loop after the fourth pass.
                    b3.Arc(ww3 + rh, ww3 + rh, rh, -Math.PI / 2, -Math.PI, "f.s3.root");
                }

                shape.Loop = b3.V;
                break;

            default: // S04 drum stop
                    double Df = get("Df");
                double Dd = get("Dd");
                double Win = get("Win");
                double tf = get("tf");
                double frr = get("rr");
                // The drum must be strictly smaller than the flanges.
                if (Dd >= Df - 1e-9)
                {
                    Trs("C-WIND-S4-DRUM", "Dd", fzn("C-WIND-S4-DRUM", fzl(Dd), fzl(Df)), "Df");
                }

                // The flange round may not exceed half the flange thickness.
                if (frr > tf / 2 + 1e-9)
                {
                    Trs("C-WIND-S4-RR", "rr", fzn("C-WIND-S4-RR", fzl(frr), R2(tf / 2)), "tf");
                }

                // Overall thickness is the window plus both flanges; e.g. Win = 10 and tf = 3 give
                // 16.
                shape.T = Win + (2 * tf);
                shape.Envelope = new[] { Df, Df, Win + (2 * tf) };
                shape.FlangeR = Df / 2;
                shape.DrumR = Dd / 2;
                shape.Win = Win;
                shape.Tf = tf;
                shape.FlangeRound = frr;
                // No outline is traced for this family, so the site pass below is skipped.
                return shape;
        }

        var loop = shape.Loop;
        // Each site covers the segment from its vertex to the next one, and the modulo wraps the
        // last vertex onto the first.
        for (int i = 0; i < loop.Count; i++)
        {
            if (loop[i].Site is not { } site)
            {
                continue;
            }

            CadVector2 p0 = loop[i].P;
            CadVector2 p1 = loop[(i + 1) % loop.Count].P;
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            CadVector2 t = new CadVector2(dx / len, dy / len);
            // The axis n is whichever of x or y the segment runs mainly along, while (-t.Y, t.X)
            // below is the tangent turned a quarter turn counterclockwise; e.g. an edge from (-10,
            // -5) to (0, -5) gives t = (1, 0), n = (1, 0) and normal (0, 1).
            CadVector2 n = Math.Abs(t.X) > 0.5 ? new CadVector2(1, 0) : new CadVector2(0, 1);
            // Sites are keyed by name, so a later vertex with the same site would replace an
            // earlier one.
            shape.Sites[site] = new CableWinderSite(site, p0, p1, len, t,
                new CadVector2(-t.Y, t.X), new CadVector2((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2),
                n, loop[i].Feature);
        }

        return shape;
    }

    // Formatting helpers for the shared issue messages.
    internal static string fzl(double v) => CableWinderParameterResolver.F(v);
    internal static string fzn(string key, params object[] args) =>
        CableWinderParameterResolver.Phrase(key, args);
    /// <summary>Outline tracer for the family loops.</summary>
    private sealed class Builder
    {
        /// <summary>
        /// Vertices are appended in tracing order, and the loop is closed implicitly from the last
        /// vertex back to the first.
        /// </summary>
        public List<CableWinderVertex> V { get; } = new();

        /// <summary>
        /// Identity by default; S03 replaces it with a quarter-turn rotation before each arm is
        /// traced.
        /// </summary>
        public Func<CadVector2, CadVector2> Map { get; set; } = q => q;

        /// <summary>
        /// The radius r is stored on the vertex as given and defaults to 0 for a sharp vertex.
        /// </summary>
        public void Line(double x, double y, string feature, string? site = null, double r = 0) =>
            V.Add(new CableWinderVertex(this.Map(new CadVector2(x, y)), r, feature, site));

        /// <remarks>
        /// Emits the arc's points except the last one, which the next element supplies.
        /// </remarks>
        public void Arc(double cx, double cy, double r, double a0, double a1, string feature)
        {
            // A zero radius emits nothing, leaving a sharp corner at the point supplied by the
            // next element.
            if (r < 1e-9)
            {
                return;
            }

            // Angles run from a0 to a1, so the tracing direction decides the arc's sweep.
            var pts = CableWinderMath.ArcPoints(cx, cy, r, a0, a1, null, OutlineSag);
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Arc points get radius 0, and only the first point of each arc is at a tangent
                // point; e.g. the S01 lower right corner ends at (a1, -e1 + rc), which the
                // following Line adds.
                this.V.Add(new CableWinderVertex(this.Map(pts[i]), 0, feature));
            }
        }
    }
}
