using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DeviceStand;

/// <summary>One face-down print pose for the stand.</summary>
/// <param name="Id">Pose label.</param>
/// <param name="Area">Overhang area needing support, square millimetres.</param>
/// <param name="Bridge">Unsupported area over an open pocket, square millimetres.</param>
/// <param name="Frame">The rigid motion applied to the solid.</param>
public sealed record DeviceStandPoseCandidate(
    string Id, double Area, double Bridge, CadRigidPose Frame)
{
    /// <summary>At least 5 mm^2 of overhang.</summary>
    public bool NeedsSupport => Area >= 5.0;
}

/// <summary>
/// Chooses the lying-down pose of a stand part by overhang.
/// </summary>
public static class DeviceStandPrintPose
{
    /// <summary>A single triangle overhang below this is discarded as noise.</summary>
    public const double NoiseArea = 0.01;

    /// <summary>Distance from the bed below which a face is disregarded.</summary>
    public const double BedDistance = 0.05;

    /// <summary>Pose candidates for <paramref name="role"/>, with their overhang.</summary>
    public static IReadOnlyList<DeviceStandPoseCandidate> Candidates(
        DeviceStandModel model, string role, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var pockets = model.MemberParts(role)
            .Where(p => p.Kind == DeviceStandSolidKind.Box)
            .SelectMany(p => p.Pockets.Select(k => (k.X, Y: k.Y + model.ShiftY, k.R, Bottom: p.W0, Top: p.W0 + k.S)))
            .ToList();
        var result = new List<DeviceStandPoseCandidate>();
        foreach (var id in DeviceStandTemplateDefinition.PoseCandidates(role))
        {
            var (down, frame) = Pose(model, role, id);
            var (area, bridge) = Overhang(mesh, down, pockets);
            result.Add(new DeviceStandPoseCandidate(id, area, bridge, frame));
        }
        return result;
    }

    /// <summary>The candidate with the least non-bridge overhang.</summary>
    public static DeviceStandPoseCandidate Choose(
        DeviceStandModel model, string role, CadMeshData mesh)
    {
        var candidates = Candidates(model, role, mesh);
        // Throws when the role has no candidates. On ties the earlier candidate wins, because a
        // later one must be smaller by more than 1e-9. Bridge area plays no part in the choice.
        var pick = candidates[0];
        foreach (var candidate in candidates.Skip(1))
        {
            if (candidate.Area < pick.Area - 1e-9)
            {
                pick = candidate;
            }
        }
        return pick;
    }

    /// <summary>
    /// Direction the part falls along after the pose, and its rigid motion.
    /// </summary>
    public static (CadVector3 Down, CadRigidPose Frame) Pose(DeviceStandModel model, string role, string id)
    {
        ArgumentNullException.ThrowIfNull(model);
        var cosv = model.Cos;
        var sinv = model.Sin;
        switch (role)
        {
            // The plate's side-down pose rotates by the model's angle so its edge faces down; this
            // case must come before the general plate case.
            case "plate" when id == "side-down":
                return (new CadVector3(-1, 0, 0), new CadRigidPose(
                    CadVector3.Zero, new CadVector3(0, 0, 1),
                    new CadVector3(-sinv, -cosv, 0), new CadVector3(cosv, -sinv, 0)));
            case "plate":
                return (new CadVector3(0, sinv, -cosv), new CadRigidPose(
                    CadVector3.Zero, new CadVector3(1, 0, 0),
                    new CadVector3(0, cosv, -sinv), new CadVector3(0, sinv, cosv)));
            // Any other role laid on its side falls along negative X.
            case var _ when id == "side-down":
                return (new CadVector3(-1, 0, 0), new CadRigidPose(
                    CadVector3.Zero, new CadVector3(0, 0, 1), new CadVector3(0, 1, 0), new CadVector3(-1, 0, 0)));
            // Roles with no matching case print as modelled, falling along negative Z with no
            // motion.
            default:
                return (new CadVector3(0, 0, -1), CadRigidPose.Identity);
        }
    }

    /// <summary>
    /// Area of the mesh that would need support in print, and the portion of it spanning
    /// <paramref name="pockets"/>. A facet counts when its normal lies within 45 degrees of
    /// <paramref name="down"/>, it does not rest on the bed and it is not noise.
    /// </summary>
    public static (double Area, double Bridge) Overhang(
        CadMeshData mesh, CadVector3 down,
        IReadOnlyList<(double X, double Y, double R, double Bottom, double Top)> pockets)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(pockets);
        double Dot(CadVector3 p) => p.X * down.X + p.Y * down.Y + p.Z * down.Z;
        // The largest projection onto the fall direction is the bed plane after the pose; facets
        // within BedDistance of it rest on the bed.
        var peak = mesh.Vertices.Max(v => Dot(v.Position));
        var threshold = Math.Sqrt(0.5);
        var area = 0.0;
        var bridge = 0.0;
        var triangles = mesh.TriangleIndices;
        for (var index = 0; index < triangles.Length; index += 3)
        {
            var a = mesh.Vertices[triangles[index]].Position;
            var b = mesh.Vertices[triangles[index + 1]].Position;
            var c = mesh.Vertices[triangles[index + 2]].Position;
            var ex = b.X - a.X; var ey = b.Y - a.Y; var ez = b.Z - a.Z;
            var fx = c.X - a.X; var fy = c.Y - a.Y; var fz = c.Z - a.Z;
            var nx = ey * fz - ez * fy;
            var ny = ez * fx - ex * fz;
            var nz = ex * fy - ey * fx;
            var magnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Skips degenerate triangles, then keeps only facets whose unit normal lies within 45
            // degrees of the fall direction; sqrt(0.5) is cos 45°, and the 1e-9 margin drops
            // facets exactly at 45 degrees.
            if (magnitude < 1e-12 || (nx * down.X + ny * down.Y + nz * down.Z) / magnitude <= threshold + 1e-9)
            {
                continue;
            }
            // The cross product length is twice the triangle area, so a 2 by 3 mm right triangle
            // gives 6 and counts as 3 mm^2.
            var facet = magnitude / 2.0;
            if (facet < NoiseArea)
            {
                continue;
            }
            var centroid = new CadVector3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            if (Dot(centroid) >= peak - BedDistance)
            {
                continue;
            }
            // A facet is a bridge when its centroid lies inside a pocket's circle in X and Y, with
            // a 1e-6 tolerance, and at the pocket's top height. Only the pocket top is tested, not
            // Bottom.
            var open = pockets.Any(k =>
                Math.Sqrt((centroid.X - k.X) * (centroid.X - k.X) + (centroid.Y - k.Y) * (centroid.Y - k.Y)) < k.R + 1e-6 &&
                Math.Abs(centroid.Z - k.Top) < 1e-6);
            if (open)
            {
                bridge += facet;
            }
            else
            {
                area += facet;
            }
        }
        return (area, bridge);
    }
}
