/*
 * Builds lid outlines for a lidded box on top of desk-tray outlines, and checks when an inward
 * clearance would collapse them. Create hands rounded rectangles, squares, circles and ellipses to
 * DeskTrayOutline.Create. For any other shape name it solves a heart chain and wraps its six
 * segments in a custom outline whose segments are rebuilt for each clearance. Ring, FineRing and
 * Bounds forward to that outline. FrontAt walks its segments to find the lowest section point at a
 * station, and Validity reports the limit a clearance breaks for the stored shape.
 */
using System;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates
{
    /// Why an ideal with no wall is invalid — named, so the refusal names the cause.
    public sealed record LiddedBoxCollapse(string Code, double Value);

    /// A lid outline over a desk-tray outline: rounded rectangle, square, circle, ellipse
    /// or a heart chain of arcs and lines.
    public sealed class LiddedBoxOutline
    {
        /// <summary>
        /// Every ring, bound and segment query goes through this outline; for the heart it is the
        /// custom outline built from HeartSegments.
        /// </summary>
        private readonly DeskTrayOutline _base;

        /// <summary>
        /// Private, so instances come only from Create, which has already built and checked the
        /// geometry.
        /// </summary>
        private LiddedBoxOutline(
            string shape, double width, double depth, double corner,
            DeskTrayOutline outline, HeartChain? heart)
        {
            Shape = shape;
            Width = width;
            Depth = depth;
            Corner = corner;
            _base = outline;
            Heart = heart;
        }

        public string Shape { get; }

        public double Width { get; }

        public double Depth { get; }

        /// <summary>
        /// Taken from the built rrect outline rather than the requested radius, and 0 for circle,
        /// ellipse and heart.
        /// </summary>
        public double Corner { get; }

        /// The heart chain geometry; null for every other shape.
        public HeartChain? Heart { get; }

        /// Ellipse only: min(a,b)²/max(a,b); infinity for every other shape.
        public double CurvatureMinimum
            => Shape == "ellipse" ? Math.Pow(Math.Min(Width, Depth) / 2, 2.0) / (Math.Max(Width, Depth) / 2) : double.PositiveInfinity;

        /// Accepts rrect, square, circle, ellipse and, for any other shape name, the heart.
        public static LiddedBoxOutline? Create(string shape, double w, double d, double r, out string? reason)
        {
            // Stays null on success; a failing branch leaves whatever DeskTrayOutline.Create or
            // HeartFor set.
            reason = null;
            switch (shape)
            {
                case "rrect":
                // A square goes through the rrect path with w for both sides, so d is ignored.
                case "square":
                    if (shape == "square") { d = w; }
                    DeskTrayOutline? rr = DeskTrayOutline.Create("rrect", w, d, 0, r, 0, 0, 0, out reason);
                    return rr is null ? null : new LiddedBoxOutline(shape, w, d, rr.Corner, rr, null);
                case "circle":
                    // A circle uses w as the diameter on both axes, so d is ignored and Depth
                    // equals Width.
                    DeskTrayOutline? c = DeskTrayOutline.Create("circle", w, w, 0, 0, 0, 0, 0, out reason);
                    return c is null ? null : new LiddedBoxOutline(shape, w, w, 0, c, null);
                case "ellipse":
                    DeskTrayOutline? e = DeskTrayOutline.Create("ellipse", w, d, 0, 0, 0, 0, 0, out reason);
                    return e is null ? null : new LiddedBoxOutline(shape, w, d, 0, e, null);
                // Any unrecognised name falls through to here, and Shape is stored as "heart"
                // whatever name was passed.
                default:
                    HeartChain? heart = HeartFor(w, d, out reason);
                    if (heart is null)
                    {
                        return null;
                    }
                    // The lambda rebuilds the heart segments for the clearance the outline is
                    // queried at, so each offset comes from the heart geometry itself.
                    return new LiddedBoxOutline(
                        "heart", w, d, 0,
                        DeskTrayOutline.Custom("heart", w, d, n => HeartSegments(heart, n)),
                        heart);
            }
        }

        public CadVector2[] Ring(double n) => _base.Ring(n);

        public CadVector2[] FineRing(double n) => _base.FineRing(n);

        public DeskTrayBounds Bounds(double n) => _base.Bounds(n);

        /// Lowest y of the section at station x; null when the station misses.
        public double? FrontAt(double x, double n = 0)
        {
            // best keeps the minimum y over all segment crossings and stays null if no segment
            // spans x.
            double? best = null;
            void Take(double h) { if (best is null || h < best!.Value) { best = h; } }
            foreach (DeskTrayOutline.Segment seg in _base.SegmentsAt(n))
            {
                switch (seg.Kind)
                {
                    case 'A':
                        // Both circle crossings at x are tested, and only those whose angle lies
                        // within the arc's sweep count.
                        double de = x - seg.C.X;
                        if (seg.R <= 0 || Math.Abs(de) > seg.R) { continue; }
                        double sq = Math.Sqrt(Math.Max(0.0, seg.R * seg.R - de * de));
                        foreach (double candidate in new[] { seg.C.Y - sq, seg.C.Y + sq })
                        {
                            if (OnArc(Math.Atan2(candidate - seg.C.Y, de), seg.A0, seg.A1))
                            {
                                Take(candidate);
                            }
                        }
                        break;
                    case 'L':
                        double a = Math.Min(seg.A.X, seg.B.X), b = Math.Max(seg.A.X, seg.B.X);
                        if (x < a - 1e-12 || x > b + 1e-12) { continue; }
                        // A vertical line covers a whole y range at x, so its lower end is taken.
                        if (Math.Abs(seg.B.X - seg.A.X) < 1e-12)
                        {
                            Take(Math.Min(seg.A.Y, seg.B.Y));
                            continue;
                        }
                        double g = (x - seg.A.X) / (seg.B.X - seg.A.X);
                        Take(seg.A.Y + (seg.B.Y - seg.A.Y) * g);
                        break;
                    default:
                        // Other segments are treated as the lower half of an ellipse moved in by
                        // seg.N. The bisection assumes x grows from the left end at −π to the
                        // right end at 0, and 100 halvings shrink the π interval far below double
                        // precision.
                        double yLow = -Math.PI, yHigh = 0;
                        double xLow = AtAngleH(yLow, seg.Ea, seg.Eb, seg.N).Item1;
                        double xHigh = AtAngleH(yHigh, seg.Ea, seg.Eb, seg.N).Item1;
                        if (x < xLow - 1e-12 || x > xHigh + 1e-12) { continue; }
                        for (int i = 0; i < 100; i++)
                        {
                            double middle = (yLow + yHigh) / 2;
                            (double mx, _) = AtAngleH(middle, seg.Ea, seg.Eb, seg.N);
                            if (mx < x) { yLow = middle; } else { yHigh = middle; }
                        }
                        (_, double y) = AtAngleH((yLow + yHigh) / 2, seg.Ea, seg.Eb, seg.N);
                        Take(y);
                        break;
                }
            }
            return best;
        }

        /// <summary>
        /// Tries the angle shifted by −3 to +3 whole turns, because Atan2 returns (−π, π] while
        /// sweeps can pass 2π. With Phi = −0.5, the tip arc spans 3.64 to 5.78, which a negative
        /// angle reaches after one turn up.
        /// </summary>
        private static bool OnArc(double angle, double a0, double a1)
        {
            double lo = Math.Min(a0, a1), hi = Math.Max(a0, a1);
            for (int turn = -3; turn <= 3; turn++)
            {
                double shifted = angle + 2 * Math.PI * turn;
                if (shifted >= lo - 1e-12 && shifted <= hi + 1e-12)
                {
                    return true;
                }
            }
            return false;
        }

        /// The lid membership for the drawn clearance n; null when the outline stays valid.
        public LiddedBoxCollapse? Validity(double n)
        {
            // Each case compares the clearance with the tightest feature of its shape, with a
            // small margin.
            switch (Shape)
            {
                case "rrect":
                case "square":
                    // For 80 by 60, collapse starts at n = 29.95, where the inset walls would
                    // meet.
                    if (n >= Math.Min(Width, Depth) / 2 - 0.05)
                    {
                        return new LiddedBoxCollapse("span", 0);
                    }
                    break;
                case "circle":
                    if (Width / 2 - n <= 0.05)
                    {
                        return new LiddedBoxCollapse("span", 0);
                    }
                    break;
                case "ellipse":
                    // This is the ellipse's smallest radius of curvature: for 100 by 60 it is
                    // 30²/50 = 18, so n from 17.7 collapses.
                    double curvatureMinimum = CurvatureMinimum;
                    if (n >= curvatureMinimum - 0.3)
                    {
                        return new LiddedBoxCollapse("ellipse", curvatureMinimum);
                    }
                    break;
                default:
                    HeartChain g = Heart!;
                    // The lobe radius shrinks to R−n while the notch radius grows to Rn+n. Only a
                    // negative clearance large enough to drive the notch radius to zero collapses
                    // the notch.
                    if (g.R - n <= 0.05)
                    {
                        return new LiddedBoxCollapse("lobe", g.R);
                    }
                    if (n < 0 && -n >= g.Rn)
                    {
                        return new LiddedBoxCollapse("notch", g.Rn);
                    }
                    // The right side line must still run along the up-right direction
                    // perpendicular to the normal; if its offset endpoints meet or cross, the side
                    // has vanished.
                    DeskTrayOutline.Segment[] offset = HeartSegments(g, n);
                    var upward = new CadVector2(-g.Normal.Y, g.Normal.X);
                    if (((offset[0].B.X - offset[0].A.X) * upward.X
                        + (offset[0].B.Y - offset[0].A.Y) * upward.Y) <= 1e-6)
                    {
                        return new LiddedBoxCollapse("side", 0);
                    }
                    break;
            }
            return null;
        }

        /// Heart chain: half-disc R=0.285·w, centre offset C=0.5·w−R, tip radius 0.07·w,
        /// notch radius 0.06·w; the side normal points down and to the right.
        private static HeartChain? HeartFor(double w, double d, out string? reason)
        {
            reason = null;
            // For w = 100 this gives R = 28.5, C = 21.5, tip radius 7 and notch radius 6. With d =
            // 90, the lobe centre sits at y 16.5 and the tip centre at −38.
            double r = 0.285 * w, a = 0.5 * w - r, rn = 0.07 * w, b = 0.06 * w;
            double yTop = d / 2 - r, yB = -d / 2 + rn;
            double dx = a, dy = yTop - yB;
            double far = Math.Sqrt(dx * dx + dy * dy);
            // The side line is an outer tangent of the lobe circle and the tip circle; no such
            // tangent exists when the tip circle lies inside the lobe circle.
            if (far <= r - rn + 1e-6)
            {
                reason = "tangent";
                return null;
            }
            double baseAngle = Math.Atan2(dy, dx);
            // The tangent's normal lies at baseAngle ± acos((rn−r)/far) from the line between
            // centres; the candidate pointing down and to the right is kept.
            double half = Math.Acos(Math.Clamp((rn - r) / far, -1, 1));
            double direction = 0;
            bool found = false;
            foreach (double candidate in new[] { baseAngle + half, baseAngle - half })
            {
                double normalized = Math.Atan2(Math.Sin(candidate), Math.Cos(candidate));
                if (Math.Cos(normalized) > 0 && Math.Sin(normalized) < 0)
                {
                    direction = normalized;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                reason = "direction";
                return null;
            }
            var normal = new CadVector2(Math.Cos(direction), Math.Sin(direction));
            // h is the line's offset along the normal, so the line touches the lobe circle at
            // distance R from its centre.
            double h = normal.X * a + normal.Y * yTop + r;
            if ((r + b) * (r + b) - a * a <= 0)
            {
                reason = "notch";
                return null;
            }
            // The notch centre sits on the y axis at distance R plus notch radius from the lobe
            // centre, touching it from outside. In the example, √(34.5²−21.5²) ≈ 26.98 gives Yn ≈
            // 43.48, and Psi is the angle from the right lobe centre to that point.
            double yn = yTop + Math.Sqrt((r + b) * (r + b) - a * a);
            double psi = Math.Atan2(yn - yTop, -a);
            return new HeartChain(r, a, yTop, normal, h, yn, psi, direction, rn, b);
        }

        private static DeskTrayOutline.Segment[] HeartSegments(HeartChain g, double n)
        {
            // The normal mirrored across the y axis, for the left side line.
            var normal = new CadVector2(-g.Normal.X, g.Normal.Y);
            // The tip radius shrinks with clearance but not below 0.05, or below Rt itself if Rt
            // is smaller.
            double rt = Math.Max(g.Rt - n, Math.Min(0.05, g.Rt));
            double s = n + rt;
            // The tip centre lies on the y axis where its circle touches the side line moved in by
            // n, that is where normal·centre = H − n − rt.
            var joint = new CadVector2(0, (g.H - s) / g.Normal.Y);
            // Lobes shrink and the notch grows as the outline moves inward; rd is kept positive.
            double ru = g.R - n, rd = Math.Max(g.Rn + n, 1e-6);
            // The six segments run right side line, right lobe arc, notch arc, left lobe arc, left
            // side line, tip arc. Validity relies on the first one being the right side line.
            return new[]
            {
                DeskTrayOutline.LineSegment(
                    new CadVector2(joint.X + rt * g.Normal.X, joint.Y + rt * g.Normal.Y),
                    new CadVector2(g.C + ru * g.Normal.X, g.Yc + ru * g.Normal.Y)),
                DeskTrayOutline.ArcSegment(new CadVector2(g.C, g.Yc), ru, g.Phi, g.Psi),
                DeskTrayOutline.ArcSegment(new CadVector2(0, g.Yn), rd, g.Psi - Math.PI, -g.Psi),
                DeskTrayOutline.ArcSegment(new CadVector2(-g.C, g.Yc), ru, Math.PI - g.Psi, Math.PI - g.Phi),
                DeskTrayOutline.LineSegment(
                    new CadVector2(-g.C + ru * normal.X, g.Yc + ru * normal.Y),
                    new CadVector2(joint.X + rt * normal.X, joint.Y + rt * normal.Y)),
                DeskTrayOutline.ArcSegment(joint, rt, Math.PI - g.Phi, 2 * Math.PI + g.Phi),
            };
        }

        /// <summary>
        /// Gives the point at angle th on an ellipse with semi-axes ea and eb, moved inward by n
        /// along its unit normal, which is proportional to (eb·cos, ea·sin).
        /// </summary>
        private static (double, double) AtAngleH(double th, double ea, double eb, double n)
        {
            double c = Math.Cos(th), s = Math.Sin(th);
            double ax = eb * c, ay = ea * s;
            double len = Math.Sqrt(ax * ax + ay * ay);
            return (ea * c - n * ax / len, eb * s - n * ay / len);
        }

        /// The heart shape description: half-disc radius R with centre (±C, Yc), the side normal
        /// with its angle Phi, the notch centre Yn with angle Psi, tip radius Rt and notch radius Rn.
        public sealed record HeartChain(
            double R, double C, double Yc, CadVector2 Normal,
            double H, double Yn, double Psi, double Phi, double Rt, double Rn);
    }
}
