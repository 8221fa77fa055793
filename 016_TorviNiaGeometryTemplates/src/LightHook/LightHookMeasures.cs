using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LightHook;

/// <summary>
/// Ray-cast thickness and width measures over a generated part — the mesh
/// side of every wall/depth check `LightHookModel` defines.
///
/// No mesh library is worth the dependency for this: every wall, ring,
/// bridge and bar measure is one ray against triangle soup.
/// </summary>
public static class LightHookMeasures
{
    /// <summary>
    /// Every crossing along the ray, nearest first.
    /// </summary>
    public static IReadOnlyList<double> Cast(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        List<double> crossings = new List<double>();
        int[] idx = mesh.TriangleIndices;
        // Each group of three indices is one triangle; a trailing one or two indices would index
        // past the array, so the list is expected to hold whole triangles.
        for (int t = 0; t < idx.Length; t += 3)
        {
            CadVector3 a = mesh.Vertices[idx[t]].Position;
            CadVector3 b = mesh.Vertices[idx[t + 1]].Position;
            CadVector3 c = mesh.Vertices[idx[t + 2]].Position;
            double e1x = b.X - a.X;
            double e1y = b.Y - a.Y;
            double e1z = b.Z - a.Z;
            double e2x = c.X - a.X;
            double e2y = c.Y - a.Y;
            double e2z = c.Z - a.Z;
            double hx = direction.Y * e2z - direction.Z * e2y;
            double hy = direction.Z * e2x - direction.X * e2z;
            double hz = direction.X * e2y - direction.Y * e2x;
            double det = e1x * hx + e1y * hy + e1z * hz;
            // A ray parallel to the triangle's plane has a near-zero determinant and cannot cross
            // it, so the triangle is skipped rather than divided by.
            if (Math.Abs(det) < 1e-14)
            {
                continue;
            }

            double det1 = 1.0 / det;
            double sx = origin.X - a.X;
            double sy = origin.Y - a.Y;
            double sz = origin.Z - a.Z;
            double u = (sx * hx + sy * hy + sz * hz) * det1;
            // The 1e-9 slack on both sides lets a ray through a shared edge hit both neighbours;
            // Inside collapses such pairs afterwards.
            if (u < -1e-9 || u > 1.000000001)
            {
                continue;
            }

            double qx = sy * e1z - sz * e1y;
            double qy = sz * e1x - sx * e1z;
            double qz = sx * e1y - sy * e1x;
            double v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * det1;
            if (v < -1e-9 || u + v > 1.000000001)
            {
                continue;
            }

            // Only crossings strictly ahead of the origin count, so a point lying on a face does
            // not report a zero-length hit.
            double tt = (e2x * qx + e2y * qy + e2z * qz) * det1;
            if (tt > 1e-9)
            {
                crossings.Add(tt);
            }
        }

        // Callers read index 0 as the nearest crossing, so the list must stay sorted ascending.
        crossings.Sort();
        return crossings;
    }

    /// <summary>The first crossing along, or null over a hole.</summary>
    public static double? First(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        var list = Cast(mesh, origin, direction);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// The material span through a point along an axis: a crossing at
    /// each end, summed — null where the ray misses the material (a
    /// hole the ray rides, or empty space).
    /// </summary>
    public static double? Span(CadMeshData mesh, CadVector3 center, CadVector3 direction)
    {
        var forward = Cast(mesh, center, direction);
        var backward = Cast(mesh, center, new CadVector3(-direction.X, -direction.Y, -direction.Z));
        // Both directions must hit; one hit alone means the point sits outside the material or in
        // an open bore, and null is returned.
        return forward.Count > 0 && backward.Count > 0 ? forward[0] + backward[0] : null;
    }

    /// <summary>
    /// True odd-even parity. Grazing crossings are collapsed; the ray is
    /// skewed so no vertex or edge is grazed on purpose.
    /// </summary>
    public static bool Inside(CadMeshData mesh, CadVector3 point)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The three components differ slightly so the ray runs off every axis and diagonal; it is
        // normalised next so crossing distances stay in mesh units.
        CadVector3 direction = new CadVector3(0.5773502691896258, 0.5774502691896258,
            0.5771502691896259);
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y +
            direction.Z * direction.Z);
        direction = new CadVector3(direction.X / length, direction.Y / length,
            direction.Z / length);
        var crossings = Cast(mesh, point, direction);
        int count = 0;
        double last = double.NegativeInfinity;
        foreach (double crossing in crossings)
        {
            // Crossings closer than 1e-7 are one grazing hit reported by two triangles and count
            // once, keeping the parity honest.
            if (crossing - last > 1e-7)
            {
                ++count;
            }

            last = crossing;
        }

        return count % 2 == 1;
    }

    /// <summary>
    /// The mouth's free bore: the first crossing along the mouth's width
    /// axis from just off the plate, plus that start offset.
    /// </summary>
    public static double? Opening(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The mouth height is the middle of the gap between the bend radius plus U and the tip
        // round Rt above ZC.
        double mouthZ = m.ZC + (m.Rb + m.U - m.Rt) / 2.0;
        // The ray starts 0.01 off the plate so it does not hit the plate face itself.
        double? first = First(mesh, new CadVector3(0, m.YF + 0.01, mouthZ), new CadVector3(0, 1, 0));
        const double Nose = 0.01;
        // The start offset is added back so the result runs from the plate face, not from the ray
        // origin.
        return first is null ? null : first.Value + Nose;
    }

    /// <summary>Along the wall at the tip's middle.</summary>
    public static double? TipThickness(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        double mouthZ = m.ZC + (m.Rb + m.U - m.Rt) / 2.0;
        return Span(mesh, new CadVector3(0, m.YF + m.O + m.T / 2.0, mouthZ), new CadVector3(0, 1, 0));
    }

    /// <summary>
    /// Across the arm along an even run.
    /// </summary>
    public static double? ArmThickness(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The run point is at least 0.2 past the root round Rr, so the ray does not land in the
        // root fillet on a short arm.
        double runY = m.YF + Math.Max(m.Rr + 0.2, (m.Rr + m.O - m.Rb) / 2.0);
        return Span(mesh, new CadVector3(0, runY, m.ZC - m.T / 2.0), new CadVector3(0, 0, 1));
    }

    /// <summary>Radially across the bend at its 45 degree point.</summary>
    public static double? BendThickness(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        double cy = m.YF + m.O - m.Rb;
        double cz = m.ZC + m.Rb;
        double mid = m.Rb + m.T / 2.0;
        double sq = Math.Sqrt(0.5);
        // The point sits at the wall's mid radius on the 45 degree line from the bend centre; the
        // ray runs along that radius, so the span is the radial wall.
        return Span(mesh, new CadVector3(0, cy + mid * sq, cz - mid * sq),
            new CadVector3(0, sq, -sq));
    }

    /// <summary>Across the tip along X.</summary>
    public static double? HookWidth(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        double mouthZ = m.ZC + (m.Rb + m.U - m.Rt) / 2.0;
        return Span(mesh, new CadVector3(0, m.YF + m.O + m.T / 2.0, mouthZ), new CadVector3(1, 0, 0));
    }

    /// <summary>
    /// The tip's top: a downward ray through the middle of the wall,
    /// started well above it.
    /// </summary>
    public static double? TipTop(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Starting 50 above the top keeps the ray origin clear of the tip and any fillet on it, so
        // the first crossing is the top face.
        const double ClearOfFillet = 50.0;
        double top = m.ZC + m.U + ClearOfFillet;
        double? first = First(mesh, new CadVector3(0, m.YF + m.O + m.T / 2.0, top), new CadVector3(0, 0, -1));
        return first is null ? null : top - first.Value;
    }

    /// <summary>
    /// The hook's front clear of its plate: the foremost vertex outside
    /// the hook's own box. Null for a slide, or for a mesh without
    /// vertices there.
    /// </summary>
    public static double? PlateFront(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(mesh);
        if (m.Style == "S03")
        {
            return null;
        }

        // The hook's box is widened by 1 on each side so vertices on its own surface are not taken
        // as the plate front.
        double half = m.B / 2.0 + 1.0;
        double low = m.RootZ.Item1 - 1.0;
        double high = Math.Max(m.ZC + m.U, m.RootZ.Item2) + 1.0;
        double best = double.NegativeInfinity;
        foreach (CadMeshVertex vertex in mesh.Vertices)
        {
            CadVector3 p = vertex.Position;
            bool bumper = Math.Abs(p.X) <= half && p.Z >= low && p.Z <= high;
            if (!bumper && p.Y > best)
            {
                best = p.Y;
            }
        }

        // Negative infinity stays only when every vertex lies inside the hook's box.
        return double.IsFinite(best) ? best : null;
    }

    /// <summary>
    /// One bore's diameter: a span along the line through its centre.
    /// Null for any style but S02.
    /// </summary>
    public static double? HoleDiameter(LightHookModel m, CadMeshData mesh, int index)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Style != "S02")
        {
            return null;
        }

        // The index is not checked against HoleX, so it must be a valid bore index for this model.
        return Span(mesh, new CadVector3(m.HoleX[index], (m.YB + m.YF) / 2.0, m.HoleZ), new CadVector3(1, 0, 0));
    }

    /// <summary>
    /// The mouth opening of an S03 slide: a span through the slot, read
    /// one corner round below the bridge.
    /// </summary>
    public static double? Slot(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Style != "S03")
        {
            return null;
        }

        // The read height drops at least 1, or the slot corner round plus 0.5, below the bridge so
        // the span misses the rounded corner.
        double zRead = m.Zb - Math.Max(1.0, m.SlotRound + 0.5);
        return Span(mesh, new CadVector3(0, m.YIn - m.SlotWidth / 2.0, zRead), new CadVector3(0, 1, 0));
    }

    /// <summary>A span across the bridge along Z.</summary>
    public static double? Bridge(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Style != "S03")
        {
            return null;
        }

        return Span(mesh, new CadVector3(0, m.YIn - m.SlotWidth / 2.0, m.Zb + m.BridgeThickness / 2.0), new CadVector3(0, 0, 1));
    }

    /// <summary>
    /// The return's drop from the bridge: first crossing down along the
    /// through line.
    /// </summary>
    public static double? ReturnDepth(LightHookModel m, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Style != "S03")
        {
            return null;
        }

        double y = m.YIn - m.SlotWidth - m.ReturnThickness / 2.0;
        // The ray starts 0.01 below the bridge underside, and that offset is added back to measure
        // from the bridge.
        double? hit = First(mesh, new CadVector3(0, y, m.Zb - 0.01), new CadVector3(0, 0, -1));
        return hit is null ? null : hit.Value + 0.01;
    }
}
