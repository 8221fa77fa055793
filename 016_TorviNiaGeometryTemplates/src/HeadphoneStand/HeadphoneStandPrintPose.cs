namespace TorviNia.Geometry.Templates.HeadphoneStand;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;

/// <summary>
/// One print pose a part may be laid onto the bed in: its id, the overhang area it leaves, the
/// rolling that lays it down, and the parts that own that overhang, biggest first.
/// </summary>
public sealed record HeadphoneStandPoseCandidate(
    string Id,
    double Area,
    CadRigidPose Frame,
    IReadOnlyList<string> Parts)
{
    /// <summary>Whether this pose leaves 5 mm² of overhang or more.</summary>
    public bool NeedsSupport => Area >= 5.0;
}

/// <summary>
/// Picks the print pose for a part by scoring the down-facing area each allowed pose would need
/// supported.
/// </summary>
public static class HeadphoneStandPrintPose
{
    /// <summary>The noise allowance: anything smaller is a numerical sliver, not an overhang.</summary>
    public const double NoiseArea = 0.01;

    /// <summary>What lies within this of the bed is the bed's; above it, overhang.</summary>
    public const double BedDistance = 0.05;

    /// <summary>
    /// The down direction, in the part's own build frame (whose +Z is up), and the rolling that lets
    /// it lie on that face.
    /// </summary>
    public static (CadVector3 Down, CadRigidPose Frame) Pose(string id) => id switch
    {
        "side-down" => (new CadVector3(-1, 0, 0), new CadRigidPose(CadVector3.Zero, new CadVector3(0, 0, 1), new CadVector3(0, 1, 0), new CadVector3(-1, 0, 0))),
        "top-down" => (new CadVector3(0, 0, 1), new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, -1))),
        "back-down" => (new CadVector3(0, 1, 0), new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, -1), new CadVector3(0, 1, 0))),
        _ => (new CadVector3(0, 0, -1), CadRigidPose.Identity),
    };

    /// <summary>
    /// Every pose the part's role and style allow it to be laid down on, with the overhang each leaves.
    /// </summary>
    public static IReadOnlyList<HeadphoneStandPoseCandidate> Candidates(
        HeadphoneStandModel model,
        string role,
        CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var candidates = new List<HeadphoneStandPoseCandidate>();
        foreach (var id in HeadphoneStandTemplateDefinition.PoseCandidates(role, model.Style))
        {
            var (down, frame) = Pose(id);
            var (area, parts) = Overhang(model, role, mesh, down);
            candidates.Add(new HeadphoneStandPoseCandidate(id, area, frame, parts));
        }

        return candidates;
    }

    /// <summary>
    /// The pose to print in: the first candidate that needs no support, else the one with the least
    /// overhang (the earlier one on a tie).
    /// </summary>
    public static HeadphoneStandPoseCandidate Choose(
        HeadphoneStandModel model,
        string role,
        CadMeshData mesh)
    {
        var candidates = Candidates(model, role, mesh);
        // Order matters: the first support-free pose wins even when a later one has less overhang.
        var free = candidates.FirstOrDefault(c => !c.NeedsSupport);
        if (free is not null)
        {
            return free;
        }

        // Throws when the role and style allow no pose at all.
        var best = candidates[0];
        foreach (var candidate in candidates.Skip(1))
        {
            // A candidate must beat the best by more than 1e-9, so near-ties keep the earlier
            // pose.
            if (candidate.Area < best.Area - 1e-9)
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// The down-facing area steeper than 45 degrees along <paramref name="down"/>, off the bed, and the
    /// parts that own it: each triangle goes to the first part whose piece bounds hold its centroid, or
    /// to <c>body</c> where none does, ordered by area biggest first.
    /// </summary>
    public static (double Area, IReadOnlyList<string> Parts) Overhang(
        HeadphoneStandModel model,
        string role,
        CadMeshData mesh,
        CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Height is measured along down, so the largest value is the face resting on the bed.
        var bedHeight = mesh.Vertices.Max(v => Height(v.Position));
        // sqrt(0.5) is cos 45 degrees, so a face counts only when its normal lies within 45
        // degrees of straight down.
        var limit = Math.Sqrt(0.5);
        var area = 0.0;
        var owned = new Dictionary<string, double>(StringComparer.Ordinal);
        var parts = model.MemberParts(role).ToList();
        var indices = mesh.TriangleIndices;
        for (var t0 = 0; t0 < indices.Length; t0 += 3)
        {
            var p0 = mesh.Vertices[indices[t0]].Position;
            var p1 = mesh.Vertices[indices[t0 + 1]].Position;
            var p2 = mesh.Vertices[indices[t0 + 2]].Position;
            var e1X = p1.X - p0.X;
            var e1Y = p1.Y - p0.Y;
            var e1Z = p1.Z - p0.Z;
            var e2X = p2.X - p0.X;
            var e2Y = p2.Y - p0.Y;
            var e2Z = p2.Z - p0.Z;
            var nx = e1Y * e2Z - e1Z * e2Y;
            var ny = e1Z * e2X - e1X * e2Z;
            var nz = e1X * e2Y - e1Y * e2X;
            var magnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles have no usable normal and are skipped before the division.
            if (magnitude < 1e-12)
            {
                continue;
            }

            // The normal follows the winding order, so this assumes outward-facing triangles.
            var cosUp = (nx * down.X + ny * down.Y + nz * down.Z) / magnitude;
            if (cosUp <= limit + 1e-9)
            {
                continue;
            }

            // Half the cross product's length is the triangle's area, e.g. a magnitude of 0.3
            // gives 0.15 mm².
            var tri = magnitude / 2.0;
            if (tri < NoiseArea)
            {
                continue;
            }

            var centroid = new CadVector3((p0.X + p1.X + p2.X) / 3.0, (p0.Y + p1.Y + p2.Y) / 3.0, (p0.Z + p1.Z + p2.Z) / 3.0);
            // Faces within BedDistance of the bed rest on it and need no support.
            if (Height(centroid) >= bedHeight - BedDistance)
            {
                continue;
            }

            area += tri;
            // The first matching part wins where bounds overlap; Bounds is read as min and max
            // pairs for X, Y and Z in that order.
            var owner = parts.FirstOrDefault(p => p.Pieces.Any(pc => Contains(pc.Bounds, centroid)))?.Tag ?? "body";
            owned[owner] = owned.GetValueOrDefault(owner) + tri;
        }

        return (area, owned.OrderByDescending(p => p.Value).Select(p => p.Key).ToArray());

        double Height(CadVector3 p) => p.X * down.X + p.Y * down.Y + p.Z * down.Z;
    }

    private static bool Contains(double[] b, CadVector3 p) =>
        p.X >= b[0] - HeadphoneStandPrintPose.NoiseArea && p.X <= b[1] + HeadphoneStandPrintPose.NoiseArea
        && p.Y >= b[2] - HeadphoneStandPrintPose.NoiseArea && p.Y <= b[3] + HeadphoneStandPrintPose.NoiseArea
        && p.Z >= b[4] - HeadphoneStandPrintPose.NoiseArea && p.Z <= b[5] + HeadphoneStandPrintPose.NoiseArea;
}
