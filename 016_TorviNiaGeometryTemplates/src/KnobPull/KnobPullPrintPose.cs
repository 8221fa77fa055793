using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.KnobPull;

/// <summary>
/// One candidate print pose for a pull.
/// </summary>
/// <remarks>
/// <see cref="KnobPullTemplateDefinition.PoseFrame"/> is the procedural rotation; this
/// class is that rotation together with the cost of using it, so the candidates can be
/// scored and compared.
/// </remarks>
public sealed record KnobPullPoseCandidate(
    string Id,
    double Area,
    CadRigidPose Frame,
    IReadOnlyList<string> Parts)
{
    /// <summary>
    /// Whether the overhang is large enough to need support: 5.0 mm² or more.
    /// </summary>
    public bool NeedsSupport => Area >= 5.0;
}

/// <summary>
/// Chooses the print pose for a pull.
/// </summary>
public static class KnobPullPrintPose
{
    /// <summary>Below this an overhang triangle is treated as coplanar noise.</summary>
    public const double NoiseArea = 0.01;

    /// <summary>
    /// How close to the lowest point on the part (along the down direction) a face may
    /// reach and still be left unreported.
    /// </summary>
    public const double BedDistance = 0.05;

    /// <summary>
    /// Every catalogued pose, in catalogue order, each with its overhang and the regions
    /// that overhang lies in.
    /// </summary>
    public static IReadOnlyList<KnobPullPoseCandidate> Candidates(
        KnobPullModel model,
        CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var result = new List<KnobPullPoseCandidate>();
        foreach (var pose in KnobPullTemplateDefinition.PoseCandidates(model.Style))
        {
            var down = KnobPullTemplateDefinition.PoseDown(pose);
            var (area, parts) = Overhang(model, mesh, down);
            result.Add(new KnobPullPoseCandidate(
                pose,
                area,
                KnobPullTemplateDefinition.PoseFrame(down),
                parts));
        }
        return result;
    }

    /// <summary>
    /// The first candidate that needs no supports, else the cheapest of those that need
    /// some. Walking the list and keeping the first best is what keeps a tie on the
    /// catalogue's own preference order.
    /// </summary>
    public static KnobPullPoseCandidate Choose(KnobPullModel model, CadMeshData mesh)
    {
        var candidates = Candidates(model, mesh);
        // Both a tie and a gain of less than 1e-9 keep the earlier candidate. If the catalogue is
        // empty, candidates[0] throws.
        return candidates.FirstOrDefault(c => !c.NeedsSupport)
            ?? candidates.Skip(1).Aggregate(candidates[0], (best, c) => c.Area < best.Area - 1e-9 ? c : best);
    }

    /// <summary>
    /// The area of the faces that point down under the given down direction, away from
    /// the bed, and the regions it lies in, biggest first.
    /// </summary>
    public static (double Area, IReadOnlyList<string> Parts) Overhang(
        KnobPullModel model,
        CadMeshData mesh,
        CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // The largest projection onto down is the lowest point, which is taken as the bed plane.
        var worst = mesh.Vertices.Max(v => v.Position.X * down.X + v.Position.Y * down.Y + v.Position.Z * down.Z);
        // A face counts when its normal is within 45° of down (cos 45° ≈ 0.7071). The 1e-9 margin
        // leaves a face at exactly 45° unreported.
        var floor = Math.Sqrt(0.5);
        var tol = floor + 1e-9;
        double area = 0;
        var byRegion = new Dictionary<string, double>(StringComparer.Ordinal);
        var tri = mesh.TriangleIndices;
        for (var t = 0; t < tri.Length; t += 3)
        {
            var a = mesh.Vertices[tri[t]].Position;
            var b = mesh.Vertices[tri[t + 1]].Position;
            var c = mesh.Vertices[tri[t + 2]].Position;
            var ex = b.X - a.X; var ey = b.Y - a.Y; var ez = b.Z - a.Z;
            var fx = c.X - a.X; var fy = c.Y - a.Y; var fz = c.Z - a.Z;
            var nx = ey * fz - ez * fy; var ny = ez * fx - ex * fz; var nz = ex * fy - ey * fx;
            var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles have no normal and are skipped.
            if (len < 1e-12) continue;
            if ((nx * down.X + ny * down.Y + nz * down.Z) / len <= tol) continue;
            // The cross product's length is twice the triangle's area.
            var tri_area = len / 2;
            if (tri_area < NoiseArea) continue;
            var centroid = new CadVector3(
                (a.X + b.X + c.X) / 3,
                (a.Y + b.Y + c.Y) / 3,
                (a.Z + b.Z + c.Z) / 3);
            // A face whose centroid lies within 0.05 of the bed rests on the bed and is not
            // counted as overhang.
            if (centroid.X * down.X + centroid.Y * down.Y + centroid.Z * down.Z >= worst - BedDistance) continue;
            area += tri_area;
            var region = KnobPullParameterResolver.RegionAt(model, centroid);
            // Areas are summed per region so the regions can be ranked by overhang.
            byRegion[region] = byRegion.GetValueOrDefault(region) + tri_area;
        }

        // Biggest first.
        IReadOnlyList<string> parts = [.. byRegion
            .OrderByDescending(p => p.Value)
            .Select(p => p.Key)];
        return (area, parts);
    }
}
