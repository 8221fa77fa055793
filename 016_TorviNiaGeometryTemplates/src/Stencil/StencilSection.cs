using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// One material cell: the abscissa interval along the plane's axis and the depth interval of the
/// plate layer it was cut from.
/// </summary>
public sealed record StencilSectionCell(double U0, double U1, double Z0, double Z1);

/// <summary>
/// Clearance is the signed distance at the stroke's first point minus the pen radius at depth Z, so
/// a negative value means the pen reaches past the edge there.
/// </summary>
public sealed record StencilSectionPenRow(double Z, double Radius, double Clearance);

public static class StencilSection
{
    public static IReadOnlyList<string> PlaneIds(StencilEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var m = result.Model;
        // With no bounding box or nothing drawable, no plane is offered, and Plane then returns
        // null for every id.
        if (m?.BoxO is not { } B || !result.Drawable) return [];
        var ids = new List<string> { "xMid", "yMid" };
        if (m.LiveBridges.Any()) ids.Add("br");
        if (m.Holes.Count > 0) ids.Add("hole");
        var plan = result.Relations;
        // The pen plane needs a successful path and profile and at least one stroke, because Plane
        // reads the first stroke.
        if (plan?.Path is { Ok: true } && plan.Profile is { Ok: true } && plan.Strokes is [_, ..]) ids.Add("pen");
        return ids;
    }

    // A plane carries a point on it, its in-plane abscissa axis, and an optional clip.
    // Bridge and Hole name the feature a bridge or hole plane passes through.
    public static StencilSectionPlane? Plane(StencilEvaluation result, string id, string? selected = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Checking against PlaneIds first lets the cases below assume the model, box, bridges,
        // holes and strokes they index are present.
        if (!PlaneIds(result).Contains(id)) return null;
        var m = result.Model!;
        var B = m.BoxO!.Value;
        var O = B.Center;
        switch (id)
        {
            case "br":
                {
                    // The selected bridge if it still exists, else the first one.
                    var live = m.LiveBridges.ToList();
                    var bridge = live.FirstOrDefault(z => z.Id == selected) ?? live[0];
                    var placement = bridge.Placement!.Value;
                    // The axis is the placement direction turned a quarter turn, so a bridge at 0
                    // degrees gives the axis (0, 1).
                    var angle = placement.Angle * Math.PI / 180.0;
                    var ux = -Math.Sin(angle);
                    var uy = Math.Cos(angle);
                    // The clip half-width of 8 limits the cut to the bridge's surroundings instead
                    // of the whole plate.
                    return new StencilSectionPlane(id, bridge.WidthAt, ux, uy, 8,
                            StencilParameterResolver.Phrase("sec.br", bridge.Id, StencilParameterResolver.R(bridge.WidthAt.X, 2), StencilParameterResolver.R(bridge.WidthAt.Y, 2)))
                        { Bridge = bridge.Id };
                }
            case "hole":
                {
                    var hole = m.Holes.FirstOrDefault(z => z.Id == selected) ?? m.Holes[0];
                    // The clip grows with the hole: a 5 wide hole gives 8, and anything under 3.75
                    // keeps the floor of 6.
                    return new StencilSectionPlane(id, hole.Center, 1, 0, Math.Max(6, hole.Diameter * 1.6),
                            StencilParameterResolver.Phrase("sec.hole", hole.Role, StencilParameterResolver.R(hole.Center.Y, 2)))
                        { Hole = hole.Id };
                }
            case "pen":
                {
                    // The plane is normal to the first stroke's direction, through the
                    // stroke's first point.
                    var plan = result.Relations!;
                    var stroke = plan.Strokes[0].Stroke;
                    var on = stroke.First;
                    var next = stroke.Points.Count > 1 ? stroke.Points[1] : on;
                    var dx = next.X - on.X;
                    var dy = next.Y - on.Y;
                    var len = Math.Sqrt(dx * dx + dy * dy);
                    // A single-point stroke gives a zero direction; a length of 1 avoids dividing
                    // by zero and leaves a zero axis.
                    if (len == 0) len = 1;
                    var r = plan.Pen?.Envelope.R ?? 1;
                    // A pen radius of 2 gives a clip of 8; the floor of 5 covers small pens.
                    return new StencilSectionPlane(id, on, -dy / len, dx / len, Math.Max(5, 3 * r + 2),
                            StencilParameterResolver.Phrase("sec.pen", StencilParameterResolver.R(on.X, 2), StencilParameterResolver.R(on.Y, 2)));
                }
            case "yMid":
                return new StencilSectionPlane(id, O, 1, 0, null, StencilParameterResolver.Phrase("sec.yMid", StencilParameterResolver.R(O.Y, 3)));
            default:
                // Any id other than the four above falls through to the x midplane.
                return new StencilSectionPlane("xMid", O, 0, 1, null, StencilParameterResolver.Phrase("sec.xMid", StencilParameterResolver.R(O.X, 3)));
        }
    }

    // A midplane through a coordinate on the named axis. Anything but x or y is
    // refused rather than quietly accepted.
    public static StencilSectionPlane At(char axis, double c)
    {
        if (axis is not ('x' or 'y')) throw new ArgumentOutOfRangeException(nameof(axis));
        return axis == 'x'
            ? new StencilSectionPlane("x", new CookieCutterPoint(c, 0), 0, 1, null, StencilParameterResolver.Phrase("sec.xMid", StencilParameterResolver.R(c, 3)))
            : new StencilSectionPlane("y", new CookieCutterPoint(0, c), 1, 0, null, StencilParameterResolver.Phrase("sec.yMid", StencilParameterResolver.R(c, 3)));
    }

    // Every interval on the line c + u·(ux,uy) that lies inside the region. The region
    // may be concave, so the crossings are taken odd-even. Endpoint coincidence yields
    // extra pairs that degenerate away.
    public static IReadOnlyList<(double A, double B)> LineCut(Paths64 region, CookieCutterPoint c, double ux, double uy)
    {
        ArgumentNullException.ThrowIfNull(region);
        // (nx, ny) is the unit normal of the line when (ux, uy) is a unit vector; sa and sb are
        // the signed sides of each edge's ends.
        var nx = -uy;
        var ny = ux;
        var crossings = new List<double>();
        foreach (var path in region)
        {
            for (var i = 0; i < path.Count; i++)
            {
                var ax = CookieCutterPlanar.U(path[i].X);
                var ay = CookieCutterPlanar.U(path[i].Y);
                // The modulo closes each path by joining its last point back to its first.
                var q = path[(i + 1) % path.Count];
                var bx = CookieCutterPlanar.U(q.X);
                var by = CookieCutterPlanar.U(q.Y);
                var sa = (ax - c.X) * nx + (ay - c.Y) * ny;
                var sb = (bx - c.X) * nx + (by - c.Y) * ny;
                // Counting a zero side as one side only stops a vertex lying on the line from
                // being counted for both its edges.
                if ((sa <= 0) != (sb <= 0))
                {
                    // sa and sb differ in sign here, so sa − sb is never zero.
                    var t = sa / (sa - sb);
                    crossings.Add((ax + (bx - ax) * t - c.X) * ux + (ay + (by - ay) * t - c.Y) * uy);
                }
            }
        }
        crossings.Sort();
        var intervals = new List<(double, double)>();
        // An odd leftover crossing is dropped.
        for (var i = 0; i + 1 < crossings.Count; i += 2)
            if (crossings[i + 1] - crossings[i] > 1e-9) intervals.Add((crossings[i], crossings[i + 1]));
        return intervals;
    }

    // The material cells of a plane, with the depth interval of the plate layer each
    // was cut from.
    public static IReadOnlyList<StencilSectionCell> Cells(StencilEvaluation result, StencilSectionPlane plane)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(plane);
        var m = result.Model;
        if (m is not { HasMaterial: true }) return [];
        var cells = new List<StencilSectionCell>();
        foreach (var layer in m.Layers)
            foreach (var (p, q) in LineCut(layer.Region, plane.Center, plane.Ux, plane.Uy))
            {
                // A null Local leaves p and q unclipped; otherwise the interval is clamped to
                // [−Local, Local].
                var u0 = Math.Max(-plane.Local ?? p, p);
                var u1 = Math.Min(plane.Local ?? q, q);
                if (u1 > u0 + 1e-9) cells.Add(new StencilSectionCell(u0, u1, layer.Z0, layer.Z1));
            }
        return cells;
    }

    // The pen clearance profile on its own row: events at depth 0, at h, and at each
    // known segment boundary between them, with the clearance sd − r at each. Empty
    // where the profile did not fit.
    public static IReadOnlyList<StencilSectionPenRow> PenRows(StencilEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var plan = result.Relations;
        // Without a distance index the signed distance cannot be taken, so no rows are given.
        if (plan is not { Profile.Ok: true, Strokes: [_, ..], Index: { } index }) return [];
        var on = plan.Strokes[0].Stroke.First;
        var sd = index.Sd(on.X, on.Y);
        var h = plan.Position.T;
        // The set keeps events ordered and merges a boundary that equals 0, h, or another
        // boundary.
        var events = new SortedSet<double> { 0, h };
        foreach (var segment in plan.Profile.Segments.Where(static x => !x.Unknown))
        {
            if (segment.U0 >= 0 && segment.U0 <= h) events.Add(segment.U0);
            if (segment.U1 >= 0 && segment.U1 <= h) events.Add(segment.U1);
        }
        var rows = new List<StencilSectionPenRow>();
        foreach (var z in events)
        {
            // Where two segments meet at an event, the later one in the list supplies the radius.
            var seg = plan.Profile.Segments.LastOrDefault(x => !x.Unknown && x.U0 <= z + 1e-12 && z <= x.U1 + 1e-12);
            // Events not covered by any known segment are skipped rather than reported.
            if (seg is null) continue;
            var r = seg.RadiusAt(z);
            rows.Add(new StencilSectionPenRow(z, r, sd - r));
        }
        return rows;
    }
}
