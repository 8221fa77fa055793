/*
 * Builds planar ellipse regions for a napkin ring and measures how a plaque shape joins them,
 * returning the metrics as a NapkinRingRootResult. The outer region is the ellipse grown by the
 * wall, the inner one is grown by the fillet, and the core is the bare ellipse. Analyze derives
 * overlap areas, connectivity, witness-window areas and bore intrusion from these regions, then
 * reduces them to a connection code. It uses NeckWidth to find the widest strip that still links
 * the origin to the plaque core's pole. It repeats that measurement after subtracting engraved
 * content.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

public static class NapkinRingRoot
{
    /// <summary>
    /// NeckWidth counts a width as connecting if either that width or this much more connects the
    /// two points.
    /// </summary>
    public const double NeighbourStep = 0.007;

    public static NapkinRingRootResult Analyze(NapkinRingRootInput input, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        NapkinRingPlaqueShape shape = input.Plaque;
        NapkinRingPlaqueInput accepted = shape.Input;
        // A negative fillet is clamped to zero, so the inner region is never smaller than the bare
        // ellipse.
        double a = input.A, b = input.B, wall = input.Wall, fillet = Math.Max(0, input.Fillet), thickness = input.PlaqueThickness;
        double ringOuter = b + wall;
        double y0 = accepted.Y0;
        int n = input.PointCount ?? NapkinRingEllipse.PointCount(a, b, wall + fillet);
        var outer = NapkinRingPlanar.EllipseRegion(a, b, wall, n);
        var inner = NapkinRingPlanar.EllipseRegion(a, b, fillet, n);
        var core = NapkinRingPlanar.EllipseRegion(a, b, 0, n);
        // The ring is the material between the fillet offset and the wall offset; hit_area is the
        // plaque's overlap with that band only.
        var ring = CookieCutter.CookieCutterPlanar.Difference(outer, inner);
        var plaque = shape.Plaque;
        var union = CookieCutter.CookieCutterPlanar.Union(outer, plaque);
        // A count of 1 means the plaque and the outer ellipse form one connected piece.
        int union_pieces = CookieCutter.CookieCutterPlanar.Pieces(union).Count;
        double hit_area = CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(plaque, ring));
        var window = shape.Witness;
        // Without a witness area the probe is empty and all three witness areas are reported as 0.
        var probe = window.HasArea ? NapkinRingPlanar.Region(NapkinRingPlanar.Rect(window)) : new Clipper2Lib.Paths64();
        double witness_hit = window.HasArea ? CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(probe, CookieCutter.CookieCutterPlanar.Intersect(plaque, ring))) : 0;
        double witness_plaque = window.HasArea ? CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(probe, plaque)) : 0;
        double witness_ring = window.HasArea ? CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(probe, CookieCutter.CookieCutterPlanar.Difference(outer, core))) : 0;
        // The core and root count as joined if they share more than 1e-6 of area, or if they
        // merely touch so that their union is one piece.
        bool core_ok = CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(shape.Core, shape.Root)) > 1e-6 || CookieCutter.CookieCutterPlanar.Pieces(CookieCutter.CookieCutterPlanar.Union(shape.Core, shape.Root)).Count == 1;
        var native = CookieCutter.CookieCutterPlanar.Pieces(shape.Core);
        var pole = NapkinRingPlaque.Pole(shape.Core, 0.1);
        // Cap example: a pole radius of 3 with ringOuter 5 gives 2*3-0.2 = 5.8. A missing pole
        // uses radius 1, giving 1.8 when ringOuter is at least 1. The result never drops below
        // 0.1.
        double cap = Math.Max(0.1, 2 * Math.Min(pole?.Radius ?? 1, ringOuter) - 0.2);
        token.ThrowIfCancellationRequested();
        // Tests run in order: a negative overlap gives 2. No hit with zero overlap gives 1. Any
        // other missing hit or a split union gives 3. A disconnected core gives 4. Otherwise the
        // code is 0.
        int code = accepted.Overlap < -1e-7 ? 2 : hit_area <= 1e-6 && Math.Abs(accepted.Overlap) <= 1e-7 ? 1 : hit_area <= 1e-6 || union_pieces != 1 ? 3 : !core_ok ? 4 : 0;
        // The neck width is measured only when every condition for code 0 holds and a pole exists;
        // otherwise it is 0.
        double design = hit_area > 1e-6 && union_pieces == 1 && core_ok && pole != null ? NeckWidth(union, (0, 0), (pole.Value.X, pole.Value.Y), cap, token) : 0;

        var bore_hit = CookieCutter.CookieCutterPlanar.Intersect(plaque, inner);
        double bore_hit_area = CookieCutter.CookieCutterPlanar.Area(bore_hit);
        bool hit_design_bore = false;
        (double, double)? bore_hit_at = null;
        if (bore_hit_area > 1e-6)
        {
            hit_design_bore = CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(plaque, core)) > 1e-6;
            // Only the first piece of the bore intrusion is located, by the centroid of its outer
            // boundary.
            var first = CookieCutter.CookieCutterPlanar.Pieces(bore_hit)[0];
            bore_hit_at = NapkinRingPlanar.Centroid([.. first.Outer.Select(p => (p.X, p.Y))]);
        }
        double residual_root = thickness;
        double? content_neck = null;
        if (input.Engraved && input.Content.Count > 0)
        {
            // Engraving counts against the root when the content meets the root grown by 0.01; the
            // residual is then thickness minus engrave depth.
            if (CookieCutter.CookieCutterPlanar.Area(CookieCutter.CookieCutterPlanar.Intersect(input.Content, CookieCutter.CookieCutterPlanar.Offset(shape.Root, 0.01))) > 1e-6)
                residual_root = thickness - input.EngraveDepth;
            if (design > 0 && pole != null)
            {
                // The band reaches at least 0.5 above the ring's outer radius, plus 0.5 margin.
                // With y0 2, root height 3 and ringOuter 4, the top is max(5, 4.5) + 0.5 = 5.5.
                double top = Math.Max(y0 + accepted.RootHeight, ringOuter + 0.5) + 0.5;
                var band = NapkinRingPlanar.Region(NapkinRingPlanar.Rect(new NapkinRingRect(-accepted.Width, accepted.Width, y0 - 1, top)));
                var cut = CookieCutter.CookieCutterPlanar.Intersect(input.Content, band);
                // Content that does not reach the band leaves the neck equal to the design width.
                content_neck = CookieCutter.CookieCutterPlanar.Area(cut) > 1e-6 ? NeckWidth(CookieCutter.CookieCutterPlanar.Difference(union, cut), (0, 0), (pole.Value.X, pole.Value.Y), cap, token) : design;
            }
        }

        // Volumes are area times plaque thickness. The flag is set when a positive design width
        // reached the cap within 1e-9.
        return new NapkinRingRootResult((NapkinRingRootConnection)code, design, design >= cap - 1e-9 && design > 0, cap, hit_area, hit_area * thickness, window, witness_hit, witness_hit * thickness, content_neck)
        {
            WitnessPlaqueArea = witness_plaque,
            WitnessRingArea = witness_ring,
            Pole = pole,
            CorePieces = native.Count,
            UnionPieces = union_pieces,
            BoreHitArea = bore_hit_area > 1e-6 ? bore_hit_area : 0,
            BoreHitDesignBore = hit_design_bore,
            BoreHitAt = bore_hit_at,
            ResidualRoot = residual_root,
            PointCount = n,
            RootMinUsed = input.RootMin,
            RootWidthUsed = accepted.RootWidth
        };
    }

    /// <summary>
    /// Returns the widest strip width, up to max, for which the region shrunk by half that width
    /// still holds both points inside one piece; widths below 0.04 give 0.
    /// </summary>
    public static double NeckWidth(Clipper2Lib.Paths64 region, (double X, double Y) from, (double X, double Y) to, double max, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(region); var clean = NapkinRingPlanar.Clean(region);
        var start = new CookieCutterPoint(from.X, from.Y); var end = new CookieCutterPoint(to.X, to.Y);
        // Each trial insets the cleaned region by w/2 and succeeds only if some piece has both
        // points strictly inside.
        bool One(double w) { token.ThrowIfCancellationRequested(); foreach (var p in CookieCutter.CookieCutterPlanar.Pieces(CookieCutter.CookieCutterPlanar.Offset(clean, -w / 2))) if (CookieCutter.CookieCutterPlanar.Locate(p.Region, start) == CookieCutter.CookieCutterPointLocation.Inside && CookieCutter.CookieCutterPlanar.Locate(p.Region, end) == CookieCutter.CookieCutterPointLocation.Inside) return true; return false; }
        bool Con(double w) => One(w) || One(w + NeighbourStep);
        // Returns 0 when even 0.04 fails and max when max already connects; otherwise it bisects
        // between them.
        if (!Con(0.04)) return 0; if (Con(max)) return max; double lo = 0.04, hi = max;
        // The loop stops after 9 halvings or once the bracket is at most 0.04. With max 5.8, the
        // 5.76 bracket shrinks to 0.0225 after eight steps. It returns lo, the largest width shown
        // to connect.
        for (int i = 0; i < 9 && hi - lo > 0.04; i++) { double m = (lo + hi) / 2; if (Con(m)) lo = m; else hi = m; }
        return lo;
    }
}
