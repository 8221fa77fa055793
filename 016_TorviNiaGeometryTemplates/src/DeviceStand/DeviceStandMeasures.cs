/*
 * Measures finished meshes by casting rays against their triangles and by summing face normals.
 * Cast is the core: it returns sorted, de-duplicated hit distances along a ray. SlotClearance,
 * JointSlot and JointSlotWidth add the nearest hits of two opposite rays from one point to get the
 * open span across it. FirstFromBelow and FirstFromAbove give the first surface z on a vertical
 * line. SupportAngle recovers the tilt of the faces that look along the support normal, and Bounds
 * gives the axis-aligned box.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DeviceStand;

public static class DeviceStandMeasures
{
    /// <summary>
    /// Möller–Trumbore ray/triangle test over every triangle, returning distances from origin in
    /// ascending order.
    /// </summary>
    public static IReadOnlyList<double> Cast(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        // Normalising the direction makes the returned distances true lengths rather than
        // multiples of the direction.
        double ux = direction.X / length, uy = direction.Y / length, uz = direction.Z / length;
        List<double> distances = [];
        int[] indices = mesh.TriangleIndices;
        for (int index = 0; index < indices.Length; index += 3)
        {
            CadVector3 a = mesh.Vertices[indices[index]].Position;
            CadVector3 b = mesh.Vertices[indices[index + 1]].Position;
            CadVector3 c = mesh.Vertices[indices[index + 2]].Position;
            double ax = b.X - a.X, ay = b.Y - a.Y, az = b.Z - a.Z;
            double bx = c.X - a.X, by = c.Y - a.Y, bz = c.Z - a.Z;
            double px = uy * bz - uz * by, py = uz * bx - ux * bz, pz = ux * by - uy * bx;
            double det = ax * px + ay * py + az * pz;
            // A near-zero determinant means the ray runs parallel to the triangle's plane, so the
            // triangle is skipped.
            if (Math.Abs(det) < 1e-14) continue;
            double inverse = 1 / det;
            double tx = origin.X - a.X, ty = origin.Y - a.Y, tz = origin.Z - a.Z;
            double u = (tx * px + ty * py + tz * pz) * inverse;
            // The small tolerance on the barycentric bounds keeps hits that land exactly on a
            // shared edge. The duplicates this creates are merged below.
            if (u < -1e-9 || u > 1 + 1e-9) continue;
            double qx = ty * az - tz * ay, qy = tz * ax - tx * az, qz = tx * ay - ty * ax;
            double v = (ux * qx + uy * qy + uz * qz) * inverse;
            if (v < -1e-9 || u + v > 1 + 1e-9) continue;
            double distance = (bx * qx + by * qy + bz * qz) * inverse;
            // Only hits strictly ahead of the origin count.
            if (distance > 1e-9) distances.Add(distance);
        }
        distances.Sort();
        List<double> unique = [];
        foreach (double d in distances)
            if (unique.Count == 0 || d - unique[^1] > 1e-6) unique.Add(d);
        return unique;
    }

    public static DeviceStandEnvelope Bounds(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // An empty mesh returns MaxValue for the lower bounds and MinValue for the upper ones.
        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
        foreach (var vertex in mesh.Vertices)
        {
            CadVector3 p = vertex.Position;
            x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
            y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
            z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
        }
        return new(x0, x1, y0, y1, z0, z1);
    }

    public static double? SlotClearance(DeviceStandModel model, CadMeshData mesh, double x)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        double lip = model.Parts.FirstOrDefault(p => p.Tag == "lip")?.Rect?.S1 ?? 0;
        // Returns null when no lip part or no positive lip width S1 exists.
        if (lip <= 0) return null;
        CadVector2 device = model.SupportPoint(model.G / 2, lip / 2);
        CadVector3 origin = new(x, device.X, device.Y);
        // (−Sin, Cos) is the support's n direction in y/z. The sum of the nearest hits either way
        // is the distance between the surfaces bracketing the point, measured perpendicular to the
        // support.
        var below = Cast(mesh, origin, new(0, -model.Sin, model.Cos));
        var above = Cast(mesh, origin, new(0, model.Sin, -model.Cos));
        return below.Count == 0 || above.Count == 0 ? null : below[0] + above[0];
    }

    public static double? SupportAngle(DeviceStandModel model, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        double sx = -model.Sin, sy = model.Cos;
        double sum = 0, total = 0, weight = 0;
        int[] indices = mesh.TriangleIndices;
        for (int index = 0; index < indices.Length; index += 3)
        {
            CadVector3 a = mesh.Vertices[indices[index]].Position;
            CadVector3 b = mesh.Vertices[indices[index + 1]].Position;
            CadVector3 c = mesh.Vertices[indices[index + 2]].Position;
            double ax = b.X - a.X, ay = b.Y - a.Y, az = b.Z - a.Z;
            double bx = c.X - a.X, by = c.Y - a.Y, bz = c.Z - a.Z;
            double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1e-12) continue;
            // Keeps triangles whose unit normal is within 5° of the support n direction, with
            // almost no x component. The test uses the normal's sign, so the winding order
            // matters.
            if ((ny * sx + nz * sy) / length < Math.Cos(5 * Math.PI / 180) || Math.Abs(nx / length) > .01) continue;
            // The raw cross product has length twice the triangle area, so summing it weights each
            // face by area.
            sum += ny; total += nz; weight += length;
        }
        // A normal (−sin θ, cos θ) gives atan2(sin θ, cos θ) = θ in degrees. For example, faces
        // tilted 20° give 20. It returns null if no face qualified.
        return weight <= 0 ? null : Math.Atan2(-sum, total) * 180 / Math.PI;
    }

    public static double? FirstFromBelow(CadMeshData mesh, double x, double y, double below = -10)
    {
        var hits = Cast(mesh, new(x, y, below), new(0, 0, 1));
        // The start z plus the first hit distance gives the z of the lowest surface above the
        // start height.
        return hits.Count == 0 ? null : below + hits[0];
    }

    public static double? FirstFromAbove(CadMeshData mesh, double x, double y, double above = 1000)
    {
        var hits = Cast(mesh, new(x, y, above), new(0, 0, -1));
        // The start z minus the first hit distance gives the z of the highest surface below the
        // start height.
        return hits.Count == 0 ? null : above - hits[0];
    }

    public static double? JointSlot(DeviceStandModel model, CadMeshData mesh, double x)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        if (model.Joint is not { } joint) return null;
        // The probe point sits half of Lins back along D2 from the pivot and half of SlotNormal
        // out along N2.
        double h = -joint.Lins / 2, t = joint.SlotNormal / 2;
        CadVector2 center = new(
            joint.Pivot.X + joint.D2.X * h + joint.N2.X * t,
            joint.Pivot.Y + joint.D2.Y * h + joint.N2.Y * t);
        CadVector3 origin = new(x, center.X, center.Y);
        var below = Cast(mesh, origin, new(0, joint.N2.X, joint.N2.Y));
        var above = Cast(mesh, origin, new(0, -joint.N2.X, -joint.N2.Y));
        return below.Count == 0 || above.Count == 0 ? null : below[0] + above[0];
    }

    public static double? JointSlotWidth(DeviceStandModel model, CadMeshData mesh, int slot)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        if (model.Joint is not { } joint) return null;
        DeviceStandSegment segment = joint.Slots[slot];
        double h = -joint.Lins / 2, t = joint.SlotNormal / 2;
        CadVector2 center = new(
            joint.Pivot.X + joint.D2.X * h + joint.N2.X * t,
            joint.Pivot.Y + joint.D2.Y * h + joint.N2.Y * t);
        // x is the midpoint of the chosen slot segment. The rays run along ±x, so the sum is the
        // slot's width in x at the probe point.
        CadVector3 origin = new((segment.X0 + segment.X1) / 2, center.X, center.Y);
        var right = Cast(mesh, origin, new(1, 0, 0));
        var left = Cast(mesh, origin, new(-1, 0, 0));
        return right.Count == 0 || left.Count == 0 ? null : right[0] + left[0];
    }
}
