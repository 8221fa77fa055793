using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>
/// Ray-cast measurements over a produced mesh — the shape is asked, never the
/// plan.
/// </summary>
public static class SpongeRackMeasures
{
    /// <summary>Sorted hit distances from <paramref name="origin"/>; <paramref name="direction"/> must be unit.</summary>
    public static IReadOnlyList<double> Cast(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var hits = new List<double>();
        var idx = mesh.TriangleIndices;
        for (var t = 0; t < idx.Length; t += 3)
        {
            var a = mesh.Vertices[idx[t]].Position;
            var b = mesh.Vertices[idx[t + 1]].Position;
            var c = mesh.Vertices[idx[t + 2]].Position;
            var e1x = b.X - a.X; var e1y = b.Y - a.Y; var e1z = b.Z - a.Z;
            var e2x = c.X - a.X; var e2y = c.Y - a.Y; var e2z = c.Z - a.Z;
            var px = direction.Y * e2z - direction.Z * e2y;
            var py = direction.Z * e2x - direction.X * e2z;
            var pz = direction.X * e2y - direction.Y * e2x;
            var det = e1x * px + e1y * py + e1z * pz;
            // A near-zero determinant means the ray runs parallel to the triangle, and dividing by
            // it would blow up.
            if (Math.Abs(det) < 1e-14) continue; // parallel to the face plane
            var inv = 1.0 / det;
            var tx = origin.X - a.X; var ty = origin.Y - a.Y; var tz = origin.Z - a.Z;
            var u = (tx * px + ty * py + tz * pz) * inv;
            // The small tolerance keeps hits on an edge or vertex rather than letting them slip
            // between neighbouring triangles.
            if (u < -1e-9 || u > 1 + 1e-9) continue;
            var qx = ty * e1z - tz * e1y;
            var qy = tz * e1x - tx * e1z;
            var qz = tx * e1y - ty * e1x;
            var v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inv;
            if (v < -1e-9 || u + v > 1 + 1e-9) continue;
            // Only hits strictly ahead of the origin are kept, so a surface through the probe
            // point itself is ignored.
            var distance = (e2x * qx + e2y * qy + e2z * qz) * inv;
            // A ray through an edge shared by two triangles reports twice at the
            // same distance; dedupe is the caller's job.
            if (distance > 1e-9) hits.Add(distance);
        }
        hits.Sort();
        return hits;
    }

    /// <summary>Thickness through a point: the first hits of two opposite rays, summed.</summary>
    private static double? Span(CadMeshData mesh, CadVector3 center, CadVector3 direction)
    {
        var forward = Cast(mesh, center, direction);
        var backward = Cast(mesh, center,
            new(-direction.X, -direction.Y, -direction.Z));
        // Null when either side escapes the mesh, so an opening that is not enclosed in both
        // directions gives no width.
        return forward.Count > 0 && backward.Count > 0
            ? forward[0] + backward[0]
            : null;
    }

    /// <summary>Distance to the first surface along <paramref name="direction"/>.</summary>
    private static double? First(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        var hits = Cast(mesh, origin, direction);
        return hits.Count > 0 ? hits[0] : null;
    }

    /// <summary>
    /// Even-odd point-in-solid by ray parity. A ray through a shared edge can
    /// report twice, so hits within a hairline of each other count once. The ray
    /// is off-axis so no probe rides an edge shared by the model's axis-aligned
    /// faces.
    /// </summary>
    public static bool Inside(CadMeshData mesh, CadVector3 point)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The components differ slightly so the ray is not exactly diagonal; it is normalized
        // below because Cast expects a unit direction.
        var direction = new CadVector3(0.5773502691896258, 0.5774502691896258, 0.5771502691896259);
        var length = Math.Sqrt(
            direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        direction = new(direction.X / length, direction.Y / length, direction.Z / length);
        var hits = Cast(mesh, point, direction);
        var parity = 0;
        var previous = double.NegativeInfinity;
        foreach (var hit in hits)
        {
            // Hits less than 1e-7 apart are the same crossing reported by two triangles and count
            // once.
            if (hit - previous > 1e-7) parity++;
            previous = hit;
        }
        return parity % 2 == 1;
    }

    /// <summary>
    /// One slot's interior spans along X and Y, mid-height between the support
    /// level and the rail underside; none for style S01.
    /// </summary>
    public static (double? XSpan, double? YSpan) Slot(SpongeRackModel m, CadMeshData mesh, int index)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Slot probes need SlotCenters as well; the index is only checked against Slots.Count.
        if (m.Style == "S01" || index < 0 || index >= m.Slots.Count) return (null, null);
        var center = new CadVector3(m.SlotCenters[index], 0, (m.ZRailBottom + m.ZSupport) / 2);
        return (Span(mesh, center, new(1, 0, 0)), Span(mesh, center, new(0, 1, 0)));
    }

    /// <summary>One S01 channel's interior span along X, just below the support level.</summary>
    public static double? Channel(SpongeRackModel m, CadMeshData mesh, int index)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Style != "S01" || index < 0 || index >= m.SlotCenters.Count) return null;
        // 0.3 below the support level, so the probe sits inside the channel rather than on its top
        // face.
        var center = new CadVector3(m.SlotCenters[index], 0, m.ZSupport - 0.3);
        return Span(mesh, center, new(1, 0, 0));
    }

    /// <summary>The outlet's clear width along X, midway between the sill and the rail underside.</summary>
    public static double? OutletWidth(SpongeRackModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Outlet is not { } outlet) return null;
        var probe = new CadVector3(outlet.Offset,
            m.YFront + m.Tw / 2, (m.ZSill + m.ZRailBottom) / 2);
        return Span(mesh, probe, new(1, 0, 0));
    }

    /// <summary>Height of the first surface below the rail underside at the outlet column.</summary>
    public static double? Sill(SpongeRackModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Outlet is not { } outlet) return null;
        // Start 1 above the rail underside, so the first downward hit is the sill top; height is
        // start minus distance.
        var y = m.ZRailBottom + 1;
        var probe = new CadVector3(outlet.Offset, m.YFront + m.Tw / 2, y);
        if (First(mesh, probe, new(0, 0, -1)) is not { } distance) return null;
        return y - distance;
    }

    /// <summary>Height of the spout surface at its tip, probed downward from above the rack and corrected for the slope.</summary>
    public static double? SpoutTip(SpongeRackModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Spout is null || m.Outlet is null) return null;
        var floor = m.H + 5;
        // Offset 0.001 past the tip so the ray lands on the sloped face; the slope over that
        // offset is subtracted, e.g. tan 0.1 lowers it by 0.0001.
        var probe = new CadVector3(m.Outlet.Offset, m.Spout.YTip + 0.001, floor);
        if (First(mesh, probe, new(0, 0, -1)) is not { } distance) return null;
        return floor - distance - 0.001 * m.Slope.Tan;
    }

    /// <summary>Inner clear gap between the hooks at their mid-height.</summary>
    public static double? HookGap(SpongeRackModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Ears is not { Gap: var gap }) return null;
        // An infinite or NaN gap would put the probe at a non-finite Y.
        if (!double.IsFinite(gap)) return null;
        // Uses the second ear X, so Ears.Xs needs at least two entries.
        var probe = new CadVector3(m.Ears.Xs[1], m.Hd + gap / 2, m.Ears.ZE - m.Ears.Depth / 2);
        return Span(mesh, probe, new(0, 1, 0));
    }

    /// <summary>
    /// The front-plate opening at one takeoff as produced in the mesh: its width
    /// along X and its centre.
    /// </summary>
    public static (double? Width, double? CenterX, double? CenterZ) Hole(
        SpongeRackModel m, CadMeshData mesh, int index)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Holes is not { } holes)
            return (null, null, null);
        // The index is not range-checked against holes.Xs.
        var probe = new CadVector3(holes.Xs[index], m.Hd + m.PlateThickness / 2, holes.Z);
        var right = Cast(mesh, probe, new(1, 0, 0));
        var left = Cast(mesh, probe, new(-1, 0, 0));
        var up = Cast(mesh, probe, new(0, 0, 1));
        var down = Cast(mesh, probe, new(0, 0, -1));
        if (right.Count == 0 || left.Count == 0 || up.Count == 0 || down.Count == 0)
            return (null, null, null);
        // Centre is the midpoint of the nearest walls: right 4 and left 3 from the probe gives
        // width 7 and centre probe.X + 0.5.
        return (right[0] + left[0],
            probe.X + (right[0] - left[0]) / 2,
            probe.Z + (up[0] - down[0]) / 2);
    }

    /// <summary>
    /// How far the mesh's vertices between the front and rear planes fall outside
    /// the rounded rectangle <see cref="SpongeRackModel.FrontOutline"/> describes.
    /// Positive means the mesh exceeds the plan; 0 when every vertex stays inside it.
    /// </summary>
    public static double OutlineOverhang(SpongeRackModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(mesh);
        var hw = m.Hw;
        var hd = m.Db / 2;
        var uy = m.Yc;
        // Radius is clamped to half the smaller side, so a corner radius larger than the plate
        // degenerates to a stadium rather than inverting.
        var radius = Math.Max(0, Math.Min(m.R, Math.Min(hw, hd)));
        // Small margins exclude vertices lying exactly on the front and rear planes.
        var front = m.YFront + 1e-6;
        var rear = m.Hd - 1e-6;
        double overhang = 0;
        foreach (var v in mesh.Vertices)
        {
            var p = v.Position;
            if (p.Y <= front || p.Y >= rear) continue;
            var qx = Math.Abs(p.X) - (hw - radius);
            var qy = Math.Abs(p.Y - uy) - (hd - radius);
            var ox = Math.Max(qx, 0);
            var oy = Math.Max(qy, 0);
            // Signed distance to a rounded rectangle: positive outside, negative inside; only
            // positive values raise the maximum, so the result is never below 0.
            var d = Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - radius;
            if (d > overhang) overhang = d;
        }
        return overhang;
    }
}
