using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableWinder;

/// <summary>
/// A scored way to print a solid: the pose's id, its overhang area and the frame that turns the solid into that pose.
/// </summary>
public sealed record CableWinderPoseCandidate(string Id, double Area, CadRigidPose Frame)
{
    /// <summary>
    /// 5.0 is the overhang area below which Choose takes a pose outright.
    /// </summary>
    public bool Minor => Area < 5.0;
}

public static class CableWinderPrintPose
{
    public const double NoiseArea = 0.01;
    public const double BedDistance = 0.05;

    /// <summary>The downward direction and the frame for a pose id; any id but <c>side-down</c> prints as modelled.</summary>
    public static (CadVector3 Down, CadRigidPose Frame) Pose(string id)
    {
        // The side-down frame is built from the unit axes (1,0,0), (0,0,1) and (0,-1,0), matching
        // a down direction of -Y. Each pose's frame and down vector must be kept in step.
        return id switch
        {
            "side-down" => (new CadVector3(0, -1, 0), new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0))),
            _ => (new CadVector3(0, 0, -1), CadRigidPose.Identity),
        };
    }

    public static IReadOnlyList<CableWinderPoseCandidate> Candidates(bool flat, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var scored = new List<CableWinderPoseCandidate>();
        // A flat part is scored in base-down only.
        foreach (string id in flat ? new[] { "base-down" } : new[] { "base-down", "side-down" })
        {
            (CadVector3 down, CadRigidPose frame) = Pose(id);
            scored.Add(new CableWinderPoseCandidate(id, Overhang(mesh, down), frame));
        }
        return scored;
    }

    /// <summary>The first candidate with minor overhang, else the one with the least overhang area.</summary>
    public static CableWinderPoseCandidate Choose(IReadOnlyList<CableWinderPoseCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Candidates are checked in list order, so base-down wins whenever it is minor. Otherwise
        // areas must differ by more than 1e-9 to displace an earlier pick. An empty list throws.
        return candidates.FirstOrDefault(c => c.Minor)
            ?? candidates.Skip(1).Aggregate(candidates[0], (b, c) => c.Area < b.Area - 1e-9 ? c : b);
    }

    /// <summary>
    /// Area of faces turned more than 45° toward <paramref name="down"/>, leaving out specks below <see cref="NoiseArea"/>
    /// and faces within <see cref="BedDistance"/> of the bed.
    /// </summary>
    public static double Overhang(CadMeshData mesh, CadVector3 down)
    {
        double Along(CadVector3 p) => (p.X * down.X) + (p.Y * down.Y) + (p.Z * down.Z);

        ArgumentNullException.ThrowIfNull(mesh);
        // The bed is the vertex farthest along down. With no vertices, Max throws.
        double top = mesh.Vertices.Max(v => Along(v.Position));
        double cos45 = Math.Sqrt(0.5);
        double area = 0.0;
        int[] ix = mesh.TriangleIndices;
        for (int i = 0; i < ix.Length; i += 3)
        {
            CadVector3 a = mesh.Vertices[ix[i]].Position, b = mesh.Vertices[ix[i + 1]].Position, c = mesh.Vertices[ix[i + 2]].Position;
            double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z, fx = c.X - a.X, fy = c.Y - a.Y, fz = c.Z - a.Z;
            double nx = (ey * fz) - (ez * fy), ny = (ez * fx) - (ex * fz), nz = (ex * fy) - (ey * fx);
            double nl = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            // Cross-product normals follow the triangle winding, so this expects outward-facing
            // counter-clockwise triangles. A normal whose cosine with down is at or below √½ is
            // not steeper than 45° and is skipped.
            if (nl < 1e-12 || ((nx * down.X) + (ny * down.Y) + (nz * down.Z)) / nl <= cos45 + 1e-9) continue;
            double tri = nl / 2.0;
            if (tri < NoiseArea) continue;
            var cen = new CadVector3((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
            // Faces whose centroid is within BedDistance of the bed rest on the plate and are not
            // counted as overhang.
            if (Along(cen) >= top - BedDistance) continue;
            area += tri;
        }
        return area;
    }
}
