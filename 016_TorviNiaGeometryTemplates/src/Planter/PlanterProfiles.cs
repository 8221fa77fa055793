/*
 * Turns a template's parameter values into pot and tray profiles. Pot reads the style, cone chain
 * and sizes, then lays out feet and drain holes and packs everything into one PlanterPotProfile.
 * Tray either sizes a free-standing tray from its own parameters or, when given a pot, fits the
 * tray around the pot's outer outline plus a gap. Both methods read numbers through a local N
 * helper bound to the same dictionary.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public static class PlanterProfiles
{
    /// <summary>
    /// A fixture ring replaces the generated feet; otherwise round pots get fn feet on a circle and
    /// square pots get four corner feet. Unused foot and grid fields stay at zero or NaN.
    /// </summary>
    public static PlanterPotProfile Pot(IReadOnlyDictionary<string, TemplateParameterValue> values, int rule, PlanterTestFixture? fixture = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = PlanterParameterResolver.Style(values);
        var chain = PlanterParameterResolver.ConeChain(values);
        var depth = N("p.H");
        var wall = N("p.t");
        var bottom = N("p.tb");
        var footOffset = N("f.e");
        var footOn = PlanterParameterResolver.FootOn(values);
        // The length, width and corner values are read only for "S03"; other styles leave them at
        // 0, so lo and wo equal twice the wall.
        var length = style == "S03" ? N("p.L") : 0;
        var width = style == "S03" ? N("p.W") : 0;
        var corner = style == "S03" ? N("p.R") : 0;
        var lo = length + 2 * wall;
        var wo = width + 2 * wall;
        var feet = new List<PlanterFoot>();
        var fa = 0.0; var fb = 0.0; var fin = 0.0; var fc = 0.0; int fn = 0;
        var footCenterRadius = double.NaN; var footCenterX = double.NaN; var footCenterY = double.NaN;
        PlanterRingFoot? ring = null;
        if (footOn)
        {
            fa = N("f.a"); fb = N("f.b"); fin = N("f.in"); fc = N("f.c");
            if (fixture?.Ring is { } fixtureRing) ring = fixtureRing;
            else if (chain is not null)
            {
                fn = (int)Math.Round(N("f.n"));
                var offset = N("f.a0") * Math.PI / 180;
                // Feet sit fin inside the outer radius at height 0; for example, a bottom radius
                // of 60 and fin = 8 put their centres on radius 52.
                footCenterRadius = chain.OuterRadiusAt(0) - fin;
                for (var index = 0; index < fn; index++)
                {
                    // The feet are evenly spaced from the start angle: fn = 4 with f.a0 = 0 puts
                    // them at 0°, 90°, 180° and 270°. Each foot's u axis points outward and its v
                    // axis along the tangent.
                    var th = offset + Math.PI * 2 * index / fn;
                    var radial = (Math.Cos(th), Math.Sin(th));
                    (double X, double Y) tangent = (-Math.Sin(th), Math.Cos(th));
                    feet.Add(Foot(index, (footCenterRadius * radial.Item1, footCenterRadius * radial.Item2), radial, tangent, th, fa, fb, fc));
                }
            }
            else
            {
                // Corner feet sit fin inside each outer half-size; lo = 106 and fin = 8 give X =
                // 45. Their axes stay aligned with x and y.
                footCenterX = lo / 2 - fin;
                footCenterY = wo / 2 - fin;
                var i = 0;
                // The corner order is (+,+), (−,+), (−,−), (+,−), so the foot indices run
                // counter-clockwise.
                foreach (var s in new[] { (1.0, 1.0), (-1.0, 1.0), (-1.0, -1.0), (1.0, -1.0) }) feet.Add(Foot(i++, (s.Item1 * footCenterX, s.Item2 * footCenterY), (1, 0), (0, 1), 0, fa, fb, fc));
            }
        }
        var drainOn = PlanterParameterResolver.DrainOn(values);
        var holes = new List<PlanterHole>();
        var hr = 0.0; int n = 0, nx = 0, ny = 0; var R = 0.0; var pxv = 0.0; var pyv = 0.0;
        int segments = rule == 7 ? 12 : 24;
        // Each hole's index is the current hole count, and it uses whatever hr holds at the moment
        // of the call, so hr has to be set before the first add.
        void add(double x, double y, string name) => holes.Add(new(holes.Count, name, (x, y), hr, PlanterPlanar.Circle(x, y, hr, segments)));
        if (drainOn) { hr = N("d.dh") / 2;
            // Round pots always get a centre hole first, so ring holes take indices from 1.
            if (chain is not null) { add(0, 0, PlanterParameterResolver.Phrase("hole.center"));
                // Ring holes are evenly spaced on radius Rr; for example, N = 6 and a0 = 0 put
                // them 60° apart starting on the +x axis.
                if (PlanterParameterResolver.E(values, "d.pr") == "ring") { n = (int)Math.Round(N("d.N")); R = N("d.Rr"); var th0 = N("d.a0") * Math.PI / 180; for (var i = 0; i < n; i++) { var th = th0 + Math.PI * 2 * i / n; var x = R * Math.Cos(th); var y = R * Math.Sin(th); add(x, y, PlanterParameterResolver.Phrase("hole.ring", (i + 1).ToString(CultureInfo.InvariantCulture))); } } }
            else if (PlanterParameterResolver.E(values, "d.ps") == "grid") { nx = (int)Math.Round(N("d.nx")); ny = (int)Math.Round(N("d.ny")); pxv = N("d.px"); pyv = N("d.py"); for (var j = 0; j < ny; j++) for (var i = 0; i < nx; i++) add((i - (nx - 1) / 2.0) * pxv, (j - (ny - 1) / 2.0) * pyv, PlanterParameterResolver.Phrase("hole.grid", (j + 1).ToString(CultureInfo.InvariantCulture), (i + 1).ToString(CultureInfo.InvariantCulture))); }
            else add(0, 0, PlanterParameterResolver.Phrase("hole.center")); }
        return new() { Style = style, Rule = rule, Depth = depth, Wall = wall, Bottom = bottom, Chain = chain, L = length, W = width, R = corner, FootOn = footOn, E = footOffset, Fa = fa, Fb = fb, Fin = fin, Fc = fc, Fn = fn, FootCenterRadius = footCenterRadius, FootCenterX = footCenterX, FootCenterY = footCenterY, Feet = feet, Ring = ring, DrainOn = drainOn, HoleRadius = hr, Holes = holes, RingCount = n, RingRadius = R, Nx = nx, Ny = ny, Px = pxv, Py = pyv };
        double N(string k) => PlanterParameterResolver.N(values, k);
    }
    /// <summary>
    /// Builds the full a × b outline and a second one inset by the chamfer on each side. The
    /// corners follow the same order as FootRect in the pot profile.
    /// </summary>
    private static PlanterFoot Foot(int index, (double X, double Y) c, (double X, double Y) u, (double X, double Y) v, double th, double a, double b, double chamfer)
    {
        return new(index, PlanterParameterResolver.Phrase("foot.n", (index + 1).ToString(CultureInfo.InvariantCulture)), c, u, v, th,
            Shift(a / 2, b / 2), Shift(a / 2 - chamfer, b / 2 - chamfer));
        List<(double X, double Y)> Shift(double ha, double hb)
            => new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(s => (c.X + s.Item1 * ha * u.X + s.Item2 * hb * v.X, c.Y + s.Item1 * ha * u.Y + s.Item2 * hb * v.Y)).ToList();
    }
    public static PlanterTrayProfile Tray(IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterPotProfile? pot)
    {
        ArgumentNullException.ThrowIfNull(values);
        var height = N("t.Ht"); var wall = N("t.w"); var bt = N("t.tt");
        if (pot is null)
        {
            // Without a pot, the tray is a circle of diameter t.D unless rounded-rectangle mode is
            // on; the outer outline adds one wall to each radius.
            if (!PlanterParameterResolver.TrayRoundedRect(values)) { var ri = N("t.D") / 2; return new() { Ht = height, Wall = wall, Bottom = bt, Shape = "round", Ri = ri, Ro = ri + wall, Inner = PlanterPlanar.Circle(0, 0, ri, 96), Outer = PlanterPlanar.Circle(0, 0, ri + wall, 96) }; }
            var hx = N("t.L") / 2; var hy = N("t.W") / 2; var r = N("t.R");
            return new() { Ht = height, Wall = wall, Bottom = bt, Shape = "rrect", L = hx * 2, W = hy * 2, R = r, Rout = r + wall, Inner = PlanterPlanar.RoundRect(hx, hy, r, 0, 0), Outer = PlanterPlanar.RoundRect(hx + wall, hy + wall, r + wall, 0, 0) };
        }
        // Subtracting the foot offset from the tray height gives the rim height in pot
        // coordinates; Ht = 40 and E = 5 give zr = 35.
        var gap = N("t.g"); var zr = height - pot.E;
        if (pot.Round)
        {
            // The pot radius is sampled at the rim height clamped to the range 0 to Top; with E =
            // 50 and Ht = 40, zr = −10, so the radius is taken at 0 and Below becomes true.
            var zm = Math.Max(0, Math.Min(zr, pot.Top)); var rp = pot.OuterRadiusAt(zm); var ri = rp + gap;
            // The inner outline is null when the inner radius does not exceed 1e-9.
            return new() { Ht = height, Wall = wall, Bottom = bt, Shape = "round", G = gap, ZRim = zr, ZMax = zm, RPot = rp, Below = zr <= 0, Ri = ri, Ro = ri + wall, Inner = ri > 1e-9 ? PlanterPlanar.Circle(0, 0, ri, 96) : null, Outer = PlanterPlanar.Circle(0, 0, ri + wall, 96) };
        }
        var pxp = pot.Lo / 2 + gap; var byp = pot.Wo / 2 + gap; var rpool = pot.Ro + gap;
        // A negative gap can make the corner radius negative; R keeps the raw value, but the
        // outlines and Rout clamp it at zero. Inner is null unless both half-sizes exceed 1e-9.
        return new() { Ht = height, Wall = wall, Bottom = bt, Shape = "rrect", G = gap, ZRim = zr, ZMax = Math.Max(0, Math.Min(zr, pot.Top)), Below = zr <= 0, L = 2 * pxp, W = 2 * byp, R = rpool, Rout = Math.Max(0, rpool) + wall, Inner = pxp > 1e-9 && byp > 1e-9 ? PlanterPlanar.RoundRect(pxp, byp, Math.Max(0, rpool), 0, 0) : null, Outer = PlanterPlanar.RoundRect(pxp + wall, byp + wall, Math.Max(0, rpool) + wall, 0, 0) };
        double N(string k) => PlanterParameterResolver.N(values, k);
    }
}
