/*
 * Scores each listed print orientation of a member part by how much downward-facing area it leaves
 * unsupported, then picks one. Candidates keeps the order given by the template definition. Choose
 * returns the first candidate below the support threshold; if none qualifies, it returns the one
 * with the least area, and earlier candidates win near-ties. Overhang credits each counted
 * triangle to the first member part whose widened bounding box holds its centroid, or to the role
 * name if none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BagClip;

public sealed record BagClipPoseCandidate(
    string Id,
    double Area,
    CadRigidPose Frame,
    IReadOnlyList<string> Parts)
{
    public bool NeedsSupport => Area >= 5;
}

public static class BagClipPrintPose
{
    /// <summary>
    /// This value is both the smallest triangle area that counts and the margin added to every side
    /// of a part's bounds.
    /// </summary>
    public const double NoiseArea = 0.01;
    /// <summary>
    /// Triangles whose centroid lies within this distance of the lowest point along down are
    /// treated as resting on the bed.
    /// </summary>
    public const double BedDistance = 0.05;

    public static IReadOnlyList<BagClipPoseCandidate> Candidates(BagClipModel model, string role, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        List<BagClipPoseCandidate> candidates = [];
        foreach (string id in BagClipTemplateDefinition.PoseCandidates(role))
        {
            CadVector3 down = BagClipTemplateDefinition.PoseDown(role, id);
            (double area, IReadOnlyList<string> parts) = Overhang(model, role, mesh, down);
            candidates.Add(new(id, area, BagClipTemplateDefinition.PoseFrame(down), parts));
        }
        return candidates;
    }

    public static BagClipPoseCandidate Choose(BagClipModel model, string role, CadMeshData mesh)
    {
        IReadOnlyList<BagClipPoseCandidate> candidates = Candidates(model, role, mesh);
        // The first candidate in definition order that is under the threshold wins outright, even
        // if another has less area.
        BagClipPoseCandidate? supportFree = candidates.FirstOrDefault(c => !c.NeedsSupport);
        if (supportFree is not null)
        {
            return supportFree;
        }
        // An empty candidate list makes this index throw.
        BagClipPoseCandidate best = candidates[0];
        foreach (BagClipPoseCandidate candidate in candidates.Skip(1))
        {
            if (candidate.Area < best.Area - 1.0E-9)
            {
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>Area of the triangles that face down steeper than 45° when printed with
    /// <paramref name="down"/> towards the bed, leaving out slivers and faces lying on the bed,
    /// together with the member parts ordered by their share of that area.</summary>
    public static (double Area, IReadOnlyList<string> Parts) Overhang(
        BagClipModel model, string role, CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Down points towards the bed, so the largest projection is the lowest point of the part
        // as printed.
        double top = mesh.Vertices.Max(v => Dot(v.Position, down));
        // This is cos 45°. A normal pointing straight down scores 1 and counts, while one 60° from
        // down scores 0.5 and is skipped. The normal comes from the vertex order (b−a)×(c−a).
        double maximumOverhangAngle = Math.Sqrt(.5);
        double total = 0;
        Dictionary<string, double> byPart = new(StringComparer.Ordinal);
        var contributions = model.MemberParts(role)
            .Select(p => (p.Tag, Bounds: BagClipParameterResolver.PartBounds([p])))
            .ToList();
        int[] tri = mesh.TriangleIndices;
        for (int i = 0; i < tri.Length; i += 3)
        {
            CadVector3 a = mesh.Vertices[tri[i]].Position;
            CadVector3 b = mesh.Vertices[tri[i + 1]].Position;
            CadVector3 c = mesh.Vertices[tri[i + 2]].Position;
            double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z;
            double fx = c.X - a.X, fy = c.Y - a.Y, fz = c.Z - a.Z;
            double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1E-12 || (nx * down.X + ny * down.Y + nz * down.Z) / length <= maximumOverhangAngle + 1E-9)
            {
                continue;
            }
            // The cross-product length is twice the triangle's area.
            double area = length / 2;
            if (area < NoiseArea)
            {
                continue;
            }
            var centroid = new CadVector3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            if (Dot(centroid, down) >= top - BedDistance)
            {
                continue; // lies on the bed and needs no support
            }
            total += area;
            // When no box holds the centroid, FirstOrDefault yields a default tuple with a null
            // Tag, and the role is used instead.
            string owner = contributions.FirstOrDefault(p => Contains(p.Bounds, centroid)).Tag ?? role;
            byPart[owner] = byPart.GetValueOrDefault(owner) + area;
        }
        return (total, [.. byPart.OrderByDescending(p => p.Value).Select(p => p.Key)]);
    }

    private static double Dot(CadVector3 p, CadVector3 d) => p.X * d.X + p.Y * d.Y + p.Z * d.Z;

    /// <summary>
    /// b is read as minX, maxX, minY, maxY, minZ, maxZ.
    /// </summary>
    private static bool Contains(double[] b, CadVector3 p) =>
        p.X >= b[0] - NoiseArea && p.X <= b[1] + NoiseArea
        && p.Y >= b[2] - NoiseArea && p.Y <= b[3] + NoiseArea
        && p.Z >= b[4] - NoiseArea && p.Z <= b[5] + NoiseArea;
}
