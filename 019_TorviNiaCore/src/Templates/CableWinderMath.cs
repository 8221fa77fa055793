/*
 * Provides pure geometry helpers: 2D and 3D vector arithmetic on the CadVector records, arc
 * sampling bounded by chord sagitta, polygon tests and cleanup, point and segment distances, a
 * two-arc ramp solver, and closest points between 3D segments. The methods keep no state.
 * CableWinderClips uses ArcPoints, Dist, SegmentDistance, SegmentSegment and PolylineDistance to
 * build keyhole outlines and measure clearances.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class CableWinderMath {
    // ---------------------------------------------------------------- plain-record vector arithmetic
    public static CadVector2 Add(CadVector2 a, CadVector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static CadVector2 Sub(CadVector2 a, CadVector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static CadVector2 Mul(CadVector2 a, double k) => new(a.X * k, a.Y * k);
    public static double Dist(CadVector2 a, CadVector2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    /// <summary>
    /// A zero vector comes back unchanged instead of dividing by zero.
    /// </summary>
    public static CadVector2 Norm(CadVector2 v) { double L = Math.Sqrt(v.X * v.X + v.Y * v.Y); if (L == 0) L = 1; return new(v.X / L, v.Y / L); }
    /// <summary>
    /// Rotates by +90°: (1, 0) becomes (0, 1).
    /// </summary>
    public static CadVector2 Left(CadVector2 h) => new(-h.Y, h.X);
    // 3D.
    public static CadVector3 Add(CadVector3 a, CadVector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static CadVector3 Sub(CadVector3 a, CadVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CadVector3 Mul(CadVector3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static double Dot(CadVector3 a, CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double Dist(CadVector3 a, CadVector3 b) { double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z; return Math.Sqrt(dx * dx + dy * dy + dz * dz); }
    public static CadVector3 Norm(CadVector3 a) { double L = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z); if (L == 0) L = 1; return new(a.X / L, a.Y / L, a.Z / L); }
    public static double PolylineLength(IReadOnlyList<CadVector3> points) { ArgumentNullException.ThrowIfNull(points); double L = 0; for (int i = 1; i < points.Count; i++) L += Dist(points[i], points[i - 1]); return L; }
    /// <summary>
    /// Floor rounds toward −∞, so Frac(−0.25) = 0.75.
    /// </summary>
    public static double Frac(double x) => x - Math.Floor(x);
    // Hermite smoothstep.
    public static double Smooth(double x) => x <= 0 ? 0 : x >= 1 ? 1 : x * x * (3 - 2 * x);

    // chord-sagitta discretised arc; 'keep' forces exact angles (analytic keyhole vertices)
    public static List<CadVector2> ArcPoints(double cx, double cy, double r, double t0, double t1, IReadOnlyList<double> keep, double sag) {
        // dt is the step whose chord deviates from the arc by sag, since r(1 − cos(dt/2)) = sag,
        // capped at π/30. Example: r = 2, sag = 0.01 gives about 0.2 rad, so the 6° cap applies;
        // when r ≤ sag, only the cap applies.
        double dt = Math.Min(Math.PI / 30, r > sag ? 2 * Math.Acos(1 - sag / r) : Math.PI);
        // At least one step is taken, so a zero sweep still returns two identical points.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(t1 - t0) / dt));
        var ts = new List<double>(n + 2);
        for (int k = 0; k <= n; k++) ts.Add(t0 + (t1 - t0) * k / n);
        // A keep angle is added only if it lies strictly between t0 and t1 (the product is
        // negative) and is not already sampled.
        if (keep != null) foreach (double t in keep) if ((t - t0) * (t - t1) < 0 && !ts.Any(u => Math.Abs(u - t) < 1e-9)) ts.Add(t);
        // Sorting follows the sweep direction, so arcs with t1 < t0 stay in travel order.
        ts.Sort((u, v) => t1 > t0 ? u.CompareTo(v) : v.CompareTo(u));
        return ts.Select(t => new CadVector2(cx + r * Math.Cos(t), cy + r * Math.Sin(t))).ToList();
    }

    // even-odd ray-crossing point-in-polygon (either orientation)
    public static bool Inside(CadVector2 pt, IReadOnlyList<CadVector2> poly) {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
            var pi = poly[i]; var pj = poly[j];
            // The division only runs when the edge straddles pt.Y, so its Y span is never zero.
            if ((pi.Y > pt.Y) != (pj.Y > pt.Y) && pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
        }
        return inside;
    }

    // signed area via the shoelace formula (CCW positive)
    public static double Area(IReadOnlyList<CadVector2> poly) {
        double a = 0;
        // The modulo adds the closing edge from the last vertex back to the first.
        for (int i = 0; i < poly.Count; i++) { var p = poly[i]; var q = poly[(i + 1) % poly.Count]; a += p.X * q.Y - q.X * p.Y; }
        return a / 2;
    }

    // exact distance from a point to a 2D segment [a,b] (zero-length segments allowed)
    public static double SegmentDistance(CadVector2 p, CadVector2 a, CadVector2 b) {
        double dx = b.X - a.X, dy = b.Y - a.Y, d2 = dx * dx + dy * dy;
        // t is the projection of p onto a→b, clamped to the segment; a zero-length segment
        // measures from a.
        double t = d2 != 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2 : 0;
        t = Math.Max(0, Math.Min(1, t));
        double cx = p.X - a.X - t * dx, cy = p.Y - a.Y - t * dy;
        return Math.Sqrt(cx * cx + cy * cy);
    }
    // smallest endpoint-to-segment distance between two 2D segments
    public static double SegmentSegment(CadVector2 a0, CadVector2 a1, CadVector2 b0, CadVector2 b1) =>
        Math.Min(Math.Min(SegmentDistance(a0, b0, b1), SegmentDistance(a1, b0, b1)),
                 Math.Min(SegmentDistance(b0, a0, a1), SegmentDistance(b1, a0, a1)));
    // distance from a point to a polyline's nearest segment
    public static double PolylineDistance(CadVector2 pt, IReadOnlyList<CadVector2> line) {
        double d = double.PositiveInfinity;
        // An open polyline with no closing edge; fewer than two points give +∞.
        for (int i = 0; i < line.Count - 1; i++) d = Math.Min(d, SegmentDistance(pt, line[i], line[i + 1]));
        return d;
    }

    public static List<CadVector2> Clean(IReadOnlyList<CadVector2> poly) {
        // dedupe consecutive vertices + drop a duplicated closing vertex
        var o = new List<CadVector2>(poly.Count);
        foreach (var p in poly) if (o.Count == 0 || Dist(p, o[^1]) > 1e-9) o.Add(p);
        while (o.Count > 1 && Dist(o[0], o[^1]) <= 1e-9) o.RemoveAt(o.Count - 1);
        return o;
    }

    // Arc ramp over run l with rise h: (radius S, angle, developed length, excess over l).
    public static (double S, double Ang, double Dev, double Riser) SRamp(double l, double h) {
        // The ramp is two opposite arcs of radius S, each turning by Ang, with run 2S·sin Ang = l
        // and rise l·tan(Ang/2) = h. Example: l = h = 10 gives Ang = π/2, S = 5, Dev = 5π ≈ 15.71
        // and Riser ≈ 5.71.
        if (h <= 1e-12) return (double.PositiveInfinity, 0, l, 0); double Ang = 2 * Math.Atan(h / l), S = l / 2 / Math.Sin(Ang), Dev = 2 * S * Ang;
        return (S, Ang, Dev, Dev - l);
    }

    // Closest distance between two closed segments in 3D with clamped parameters.
    // Returns (distance, midpoint of the closest point pair).
    public static (double D, CadVector3 Mid) SegmentDistance3(CadVector3 p1, CadVector3 q1, CadVector3 p2, CadVector3 q2) {
        static double Cl(double x) => Math.Max(0, Math.Min(1, x));
        var d1 = Sub(q1, p1); var d2 = Sub(q2, p2); var w = Sub(p1, p2);
        double a = Dot(d1, d1), e = Dot(d2, d2), c = Dot(d2, w);
        double sc, tc;
        // Degenerate segments of squared length ≤ 1e-14 are treated as points, and only the other
        // parameter is solved.
        if (a <= 1e-14 && e <= 1e-14) { sc = 0; tc = 0; }
        else if (a <= 1e-14) { sc = 0; tc = Cl(c / e); }
        else {
            double f = Dot(d1, w);
            if (e <= 1e-14) { tc = 0; sc = Cl(-f / a); }
            else {
                double b = Dot(d1, d2), den = a * e - b * b;
                sc = den > 1e-14 ? Cl((b * c - f * e) / den) : 0; // parallel: pick s=0 (deterministic)
                // tc follows from sc; if tc falls outside [0, 1], it is clamped and sc is
                // recomputed against that endpoint.
                tc = (b * sc + c) / e;
                if (tc < 0) { tc = 0; sc = Cl(-f / a); } else if (tc > 1) { tc = 1; sc = Cl((b - f) / a); }
            }
        }
        var pc = Add(p1, Mul(d1, sc)); var qc = Add(p2, Mul(d2, tc));
        // Mid is the midpoint between the two closest points.
        return (Dist(pc, qc), new((pc.X + qc.X) / 2, (pc.Y + qc.Y) / 2, (pc.Z + qc.Z) / 2));
    }
}
