using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LightHook;

/// <summary>
/// Which way to print: one candidate pose, its downward-facing area, its
/// frame and the parts that area falls on.
/// </summary>
public sealed record LightHookPoseCandidate(
    string Id,
    double Area,
    CadRigidPose Frame,
    IReadOnlyList<string> Parts)
{
    /// <summary>
    /// An overhang this large needs support.
    /// </summary>
    public bool NeedsSupport => Area >= 5.0;
}

public static class LightHookPrintPose
{
    /// <summary>
    /// The area tolerance below which a surface counts as dust.
    /// </summary>
    public const double NoiseArea = 0.01;

    /// <summary>
    /// The distance above a candidate's lowest vertex within which a
    /// downward-facing surface reads as resting on the bed plate.
    /// </summary>
    public const double BedDistance = 0.05;

    /// <summary>
    /// Every candidate pose: its downward area and the parts that area
    /// falls on.
    /// </summary>
    public static IReadOnlyList<LightHookPoseCandidate> Candidates(LightHookModel model, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var candidates = new List<LightHookPoseCandidate>();
        foreach (string id in LightHookTemplateDefinition.PoseCandidates(model.Style))
        {
            CadVector3 down = LightHookTemplateDefinition.PoseDown(id);
            var overhang = Overhang(model, mesh, down);
            candidates.Add(new LightHookPoseCandidate(id, overhang.Item1,
                LightHookTemplateDefinition.PoseFrame(down), overhang.Item2));
        }

        return candidates;
    }

    /// <summary>
    /// The first candidate without support, else the least overhang,
    /// ties to the earlier.
    /// </summary>
    public static LightHookPoseCandidate Choose(LightHookModel model, CadMeshData mesh)
    {
        var candidates = Candidates(model, mesh);
        // Candidate order from the template definition is the preference order; the first without
        // support wins outright.
        var supportFree = candidates.FirstOrDefault(c => !c.NeedsSupport);
        if (supportFree is not null)
        {
            return supportFree;
        }

        var best = candidates[0];
        foreach (var candidate in candidates.Skip(1))
        {
            // The 1e-9 margin means a later candidate must be clearly smaller, so near-equal areas
            // keep the earlier one.
            if (candidate.Area < best.Area - 1e-9)
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// The downward-facing area clear of the bed, and the parts that area
    /// falls on, largest share first; a face inside no part's bounds
    /// counts to body.
    /// </summary>
    public static (double, IReadOnlyList<string>) Overhang(LightHookModel model, CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Height grows along down, so the largest height is the lowest point of the part in that
        // pose, which is the bed level.
        double bedLevel = mesh.Vertices.Max(v => Height(v.Position, down));
        // Only faces whose normal lies within 45 degrees of down count as overhang; steeper faces
        // print without support.
        double limit = Math.Sqrt(0.5);
        double total = 0;
        var byPart = new Dictionary<string, double>(StringComparer.Ordinal);
        var members = model.Parts.Select(p => (p.Tag, LightHookSolid.BoundsOf(p.Pieces))).ToList();
        int[] idx = mesh.TriangleIndices;
        for (int t = 0; t < idx.Length; t += 3)
        {
            CadVector3 a = mesh.Vertices[idx[t]].Position;
            CadVector3 b = mesh.Vertices[idx[t + 1]].Position;
            CadVector3 c = mesh.Vertices[idx[t + 2]].Position;
            double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
            double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
            double nx = e1y * e2z - e1z * e2y;
            double ny = e1z * e2x - e1x * e2z;
            double nz = e1x * e2y - e1y * e2x;
            double mag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A degenerate triangle has a near-zero normal and cannot be normalised, so it is
            // skipped.
            if (mag < 1e-12 || (nx * down.X + ny * down.Y + nz * down.Z) / mag <= limit + 1e-9)
            {
                continue;
            }

            double area = mag / 2.0;
            if (area < NoiseArea)
            {
                continue;
            }

            var centroid = new CadVector3((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
            // Faces within BedDistance of the lowest point are taken as standing on the bed.
            if (Height(centroid, down) >= bedLevel - BedDistance)
            {
                // Resting on the bed plate, not an overhang
                continue;
            }

            total += area;
            // The first part whose bounds contain the centroid takes the area, so overlapping
            // bounds go to the part listed first.
            var tag = members.FirstOrDefault(m => Contains(m.Item2, centroid)).Tag ?? "body";
            byPart[tag] = byPart.GetValueOrDefault(tag) + area;
        }

        return (total, new List<string>(byPart.OrderByDescending(p => p.Value).Select(p => p.Key)));
    }

    private static bool Contains(double[] bounds, CadVector3 p)
    {
        // The bounds are widened by NoiseArea, used here as a distance, so a centroid on a part's
        // face still counts to it.
        return p.X >= bounds[0] - NoiseArea && p.X <= bounds[1] + NoiseArea && p.Y >= bounds[2] - NoiseArea &&
            p.Y <= bounds[3] + NoiseArea && p.Z >= bounds[4] - NoiseArea && p.Z <= bounds[5] + NoiseArea;
    }

    private static double Height(CadVector3 p, CadVector3 down)
    {
        return p.X * down.X + p.Y * down.Y + p.Z * down.Z;
    }
}
