using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// Section measurements of one position's nut pocket against its outline: residual wall
    /// around the nut seat, channel wall, the side-entry exits and their edge angle, the nut's fit
    /// and free rotation at the seat, the nut bearing on the step below it, and the board contact
    /// of the end face.
    /// </summary>
    private static KnobPullPocketMetrics PocketMetrics(KnobPullModel m, KnobPullPosition ps)
    {
        var pk = m.Pocket;
        var outer = ps.Outer;
        var phi = ps.Phi;
        var (ux, uy) = (Math.Cos(phi), Math.Sin(phi));
        var h = pk.We / 2;
        CadVector2 Local(double a, double b) => new(a * ux - b * uy, a * uy + b * ux);

        // Residual wall: the void boundary (hex, entry strip, channel) within the nut seat, that is
        // up to the hex corner along the entry, measured to the outline. The strip beyond the seat
        // runs out through the outline by design; its exit is judged by the edge angle.
        var seat = pk.Wp / KnobPullPolygons.Sqrt3;
        var residual = double.PositiveInfinity;
        var residualAt = new CadVector2(0, 0);
        void Wall(CadVector2 p)
        {
            var d = outer.SignedDistance(p.X, p.Y);
            if (d < residual) { residual = d; residualAt = p; }
        }

        const int samples = 2880;
        for (var k = 0; k < samples; k++)
        {
            var th = phi + k * 2 * Math.PI / samples;
            var r = VoidRadius(pk, phi, th);
            if (r >= 1e8 || r * Math.Cos(th - phi) > seat + Eps) continue;
            Wall(new CadVector2(r * Math.Cos(th), r * Math.Sin(th)));
        }

        foreach (var s in new[] { 1.0, -1.0 })
        {
            // The strip wall where the seat ends, when it lies on the void boundary.
            var p = Local(seat, s * h);
            if (Math.Abs(Math.Sqrt(p.X * p.X + p.Y * p.Y) - VoidRadius(pk, phi, Math.Atan2(p.Y, p.X))) < 1e-6) Wall(p);
        }

        var channel = outer.SignedDistance(0, 0) - pk.Dc / 2;

        // Exits: where each strip wall leaves the outline. The edge angle is the solid angle there
        // between the wall (pointing back inward) and the outline tangent turning away from the
        // strip.
        var exits = new List<CadVector2>();
        double? edge = null;
        foreach (var s in new[] { 1.0, -1.0 })
        {
            var start = Local(0, s * h);
            if (outer.SignedDistance(start.X, start.Y) <= 0) continue;
            double lo = 0, hi = outer.Ray(phi) + Math.Abs(h) + outer.Hw + outer.Hd + outer.R + 1;
            for (var i = 0; i < 60; i++)
            {
                var mid = (lo + hi) / 2;
                var q = Local(mid, s * h);
                if (outer.SignedDistance(q.X, q.Y) > 0) lo = mid; else hi = mid;
            }

            var e = Local((lo + hi) / 2, s * h);
            exits.Add(e);
            const double step = 1e-5;
            var nx = outer.SignedDistance(e.X + step, e.Y) - outer.SignedDistance(e.X - step, e.Y);
            var ny = outer.SignedDistance(e.X, e.Y + step) - outer.SignedDistance(e.X, e.Y - step);
            var len = Math.Sqrt(nx * nx + ny * ny);
            if (len <= 0) continue;
            var (tx, ty) = (-ny / len, nx / len);
            // Turn the tangent away from the strip (towards +s across it).
            if (tx * -uy * s + ty * ux * s < 0) (tx, ty) = (-tx, -ty);
            var angle = Math.Acos(Math.Clamp(-(tx * ux + ty * uy), -1, 1)) * 180 / Math.PI;
            edge = edge is { } prev ? Math.Min(prev, angle) : angle;
        }

        // Nut at its seat: it fits when the centred nut does not cut into solid material, and its
        // free rotation is how far it turns before a corner bites (30° is fully free).
        bool? fits = null;
        double? rotation = null;
        KnobPullBearing? bearing = null;
        if (m.Nut is { } nut)
        {
            fits = NutAt(m, ps, 0).Item1 <= 0.005;
            if (fits == true)
            {
                double free = 0, blocked = double.NaN;
                for (var a = 0.5; a <= 30 + Eps; a += 0.5)
                {
                    if (NutTurn(m, ps, a) > 0.005) { blocked = a; break; }
                    free = a;
                }

                if (!double.IsNaN(blocked))
                    for (var i = 0; i < 30; i++)
                    {
                        var mid = (free + blocked) / 2;
                        if (NutTurn(m, ps, mid) > 0.005) blocked = mid; else free = mid;
                    }

                rotation = free;
            }

            // Bearing: the nut face on the step below the pocket, which is the outline less the
            // channel. With the bearing-face diameter known the face is exact; otherwise the full
            // hex gives the high estimate and the inscribed circle the low one.
            var face = KnobPullPolygons.ClipConvex(KnobPullPolygons.Hex(nut.Sf, phi, nut.EEffective), outer.Polygon());
            var faceArea = Math.Abs(KnobPullPolygons.Area(face));
            var dw = nut.Nb ?? nut.Sf;
            var model = KnobPullPolygons.PolyCircleArea(face, dw / 2);
            var chan = KnobPullPolygons.PolyCircleArea(face, Math.Min(pk.Dc, dw) / 2);
            var low = Math.Max(0, model - chan);
            var high = nut.Nb is null ? Math.Max(0, faceArea - KnobPullPolygons.PolyCircleArea(face, pk.Dc / 2)) : low;
            var nominal = model - KnobPullPolygons.PolyCircleArea(face, Math.Min(nut.D, dw) / 2);
            bearing = new KnobPullBearing(high, low, nominal, nut.Nb is not null);
        }

        // Board contact: the end face (outline less channel) minus what lies over the board hole,
        // which sits at -Dx from the position.
        var poly = outer.Polygon();
        var outerArea = Math.Abs(KnobPullPolygons.Area(poly));
        var full = outerArea - KnobPullPolygons.PolyCircleArea(poly, pk.Dc / 2);
        var contact = full;
        if (ps.Hole is { } hole && hole.R > 0)
        {
            var hx = -ps.Dx;
            contact = full - KnobPullPolygons.PolyCircleArea(KnobPullPolygons.Move(poly, -hx, 0), hole.R)
                      + KnobPullPolygons.PolyLensArea(poly, pk.Dc / 2, 0, hole.R, hx);
        }

        return new KnobPullPocketMetrics
        {
            Residual = residual,
            ResidualAt = residualAt,
            Channel = channel,
            EdgeAngle = edge,
            Rotation = rotation,
            Fits = fits,
            ExitPoints = exits,
            Bearing = bearing,
            Board = new KnobPullBoardContact(Math.Max(0, contact), full, ps.Hole is null, Math.Abs(ps.Dx)),
            OuterArea = outerArea,
        };
    }

    /// <summary>
    /// Depth that the centred nut, turned by deg degrees from its seat, cuts into solid material;
    /// its perimeter is probed the same way as in NutAt.
    /// </summary>
    private static double NutTurn(KnobPullModel m, KnobPullPosition ps, double deg)
    {
        var hex = KnobPullPolygons.Hex(m.Nut.Sf, ps.Phi + deg * Math.PI / 180, m.Nut.E);
        var pen = 0.0;
        for (var i = 0; i < hex.Length; i++)
        {
            var from = hex[i];
            var to = hex[(i + 1) % hex.Length];
            for (var k = 0; k < 8; k++)
            {
                var p = new CadVector2(from.X + (to.X - from.X) * k / 8.0, from.Y + (to.Y - from.Y) * k / 8.0);
                var rad = Math.Sqrt(p.X * p.X + p.Y * p.Y);
                var th = Math.Atan2(p.Y, p.X);
                var inner = VoidRadius(m.Pocket, ps.Phi, th);
                var outer = ps.Outer.Ray(th);
                if (rad > inner + Eps && rad < outer - Eps)
                    pen = Math.Max(pen, Math.Min(rad - inner, outer - rad));
            }
        }

        return pen;
    }
}
