/*
 * Picks a print orientation for one toothbrush-rack part by measuring the overhang area each
 * candidate orientation leaves. Pose maps a candidate id to a direction toward the bed and a rigid
 * pose. Candidates scores every id the template definition lists for the role and form. Choose
 * returns the first candidate that does not need support, or else the one with the least overhang.
 * Overhang sums the steep, downward-facing triangles that do not rest on the bed and attributes
 * their area to part tags.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ToothbrushRack;

public static class ToothbrushRackPrintPose
{
    /// <summary>
    /// Triangles smaller than this area are ignored, and Contains reuses the same value as a length
    /// margin around part bounds.
    /// </summary>
    public const double NoiseArea = 0.01;
    /// <summary>
    /// A face whose centroid lies within this distance of the bed plane counts as resting on the
    /// bed.
    /// </summary>
    public const double BedDistance = 0.05;

    /// <summary>
    /// Any unknown id falls back to printing with -Z down and no rotation.
    /// </summary>
    public static (CadVector3 Down, CadRigidPose Pose) Pose(string id) => id switch
    {
        "front-down" => (new(0, -1, 0), new(CadVector3.Zero, new(1, 0, 0), new(0, 0, 1), new(0, -1, 0))),
        "side-down" => (new(1, 0, 0), new(CadVector3.Zero, new(0, 0, -1), new(0, 1, 0), new(1, 0, 0))),
        "top-down" => (new(0, 0, 1), new(CadVector3.Zero, new(1, 0, 0), new(0, -1, 0), new(0, 0, -1))),
        _ => (new(0, 0, -1), CadRigidPose.Identity),
    };

    public static IReadOnlyList<ToothbrushRackPoseCandidate> Candidates(ToothbrushRackModel model, string role, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var values = new List<ToothbrushRackPoseCandidate>();
        foreach (var id in ToothbrushRackTemplateDefinition.PoseCandidates(role, model.Form))
        {
            var (down, pose) = Pose(id);
            var (area, roles) = Overhang(model, role, mesh, down);
            values.Add(new(id, area, pose, roles));
        }
        return values;
    }

    public static ToothbrushRackPoseCandidate Choose(ToothbrushRackModel model, string role, CadMeshData mesh)
    {
        var candidates = Candidates(model, role, mesh);
        // The first candidate in listed order that needs no support is returned, whatever its
        // area.
        var zero = candidates.FirstOrDefault(c => !c.NeedsSupport);
        if (zero is not null) return zero;
        // Otherwise the smallest area wins, and a later candidate must be smaller by more than
        // 1e-9, so ties keep the earlier one. An empty list makes this index throw.
        var best = candidates[0];
        foreach (var candidate in candidates.Skip(1)) if (candidate.Area < best.Area - 1e-9) best = candidate;
        return best;
    }

    public static (double OverhangArea, IReadOnlyList<string> Roles) Overhang(ToothbrushRackModel model, string role, CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        static double Dot(CadVector3 p, CadVector3 d) => p.X * d.X + p.Y * d.Y + p.Z * d.Z;
        // Down points toward the bed, so the largest projection marks the bed plane.
        var top = mesh.Vertices.Max(v => Dot(v.Position, down));
        // sqrt(0.5) is cos 45°, so a face counts when its unit normal lies within 45° of down: a
        // face pointing straight down (dot 1) counts, but one at exactly 45° does not.
        var threshold = Math.Sqrt(0.5);
        double total = 0;
        var byRole = new Dictionary<string, double>(StringComparer.Ordinal);
        var partBounds = model.MemberParts(role).Select(p => (p.Tag, ToothbrushRackSolid.BoundsOf(p.Pieces))).ToList();
        for (var i = 0; i < mesh.TriangleIndices.Length; i += 3)
        {
            var a = mesh.Vertices[mesh.TriangleIndices[i]].Position;
            var b = mesh.Vertices[mesh.TriangleIndices[i + 1]].Position;
            var c = mesh.Vertices[mesh.TriangleIndices[i + 2]].Position;
            var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
            var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
            // This cross product of two edges follows the vertex winding, and its length is twice
            // the triangle's area.
            var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
            var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1e-12 || (nx * down.X + ny * down.Y + nz * down.Z) / length <= threshold + 1e-9) continue;
            var area = length / 2;
            if (area < NoiseArea) continue;
            var centroid = new CadVector3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            if (Dot(centroid, down) >= top - BedDistance) continue;
            total += area;
            // The area goes to the first part whose bounds, widened by NoiseArea, contain the
            // centroid, or to the role itself when no part does.
            var roleName = partBounds.FirstOrDefault(p => Contains(p.Item2, centroid)).Tag ?? role;
            byRole[roleName] = byRole.GetValueOrDefault(roleName) + area;
        }
        // Roles are listed from the largest overhang area to the smallest.
        return (total, [.. byRole.OrderByDescending(p => p.Value).Select(p => p.Key)]);
    }

    /// <summary>
    /// b holds the minimum and maximum for each axis, in X, Y, Z order.
    /// </summary>
    private static bool Contains(double[] b, CadVector3 p) => p.X >= b[0] - NoiseArea && p.X <= b[1] + NoiseArea && p.Y >= b[2] - NoiseArea && p.Y <= b[3] + NoiseArea && p.Z >= b[4] - NoiseArea && p.Z <= b[5] + NoiseArea;
}
