using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableOrganizer;

/// <summary>One labelled build-direction candidate (the declared model's <see cref="CableOrganizerTemplateDefinition.PoseCandidates"/>).</summary>
/// <param name="Area">Total unsupported-overhang area (mm²).</param>
/// <param name="Parts">Bit i set ⇔ part i of <see cref="CableOrganizerPrintPose.PartKeys"/> has overhang.</param>
public sealed record CableOrganizerPoseCandidate(string Id, double Area, int Parts, CadRigidPose Frame)
{
    /// <summary>Minor overhang (&lt; 5 mm²).</summary>
    public bool Minor => Area < 5.0;
}

/// <summary>The pose choice of the declared CableOrganizer model: enumerate <see cref="CableOrganizerTemplateDefinition.PoseCandidates"/>, keep the first candidate if its overhang is minor, else the one with the least overhang area.</summary>
public static class CableOrganizerPrintPose
{
    /// <summary>Overhang faces smaller than this (mm²) are ignored.</summary>
    public const double NoiseArea = 0.01;

    /// <summary>Faces whose centroid lies within this distance of the bed (the lowest point along the build direction) rest on it and are not overhangs.</summary>
    public const double BedDistance = 0.05;

    private const double Tolerance = 1e-6;

    /// <summary>The build direction and frame of a print-pose candidate.</summary>
    public static (CadVector3 NormalAxis, CadRigidPose Frame) Pose(string id) => id switch
    {
        "end-down" => (new CadVector3(0, -1, 0), new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0))),
        _ => (new CadVector3(0, 0, -1), CadRigidPose.Identity),
    };

    /// <summary>The print-orientation candidates with their overhang measures.</summary>
    public static IReadOnlyList<CableOrganizerPoseCandidate> Candidates(CableOrganizerModel model, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var candidates = new List<CableOrganizerPoseCandidate>();
        candidates.AddRange(CableOrganizerTemplateDefinition.PoseCandidates.Select(id =>
        {
            var (down, frame) = Pose(id);
            var (area, parts) = Overhang(model, mesh, down);
            return new CableOrganizerPoseCandidate(id, area, parts, frame);
        }));
        return candidates.AsReadOnly();
    }

    /// <summary>The print-pose choice: the first candidate if minor (&lt;5 mm²), else the one with the least area.</summary>
    public static CableOrganizerPoseCandidate Choose(IReadOnlyList<CableOrganizerPoseCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // A minor first candidate wins outright even when a later one has less overhang, so
        // PoseCandidates order acts as a preference; an empty list throws here.
        if (candidates[0].Minor) return candidates[0];
        var best = candidates[0];
        foreach (var c in candidates.Skip(1))
        {
            // Only a drop of more than 1e-9 mm² replaces the best, so near-ties keep the earlier
            // candidate.
            if (c.Area < best.Area - 1e-9) best = c;
        }

        return best;
    }

    /// <summary>Faces whose normal tips more than 45° toward the build direction <paramref name="down"/> and that do not rest on the bed.</summary>
    public static (double Area, int Parts) Overhang(CableOrganizerModel model, CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // The bed is the vertex lying farthest along the build direction; with down = (0,0,-1) it
        // is the lowest Z, since Along gives -Z.
        double bed = mesh.Vertices.Max(v => Along(v.Position));
        double cos45 = Math.Sqrt(0.5);
        double area = 0;
        var parts = 0;
        var indices = mesh.TriangleIndices;
        for (var i = 0; i < indices.Length; i += 3)
        {
            var p0 = mesh.Vertices[indices[i]].Position;
            var p1 = mesh.Vertices[indices[i + 1]].Position;
            var p2 = mesh.Vertices[indices[i + 2]].Position;
            var ex = p1.X - p0.X;
            var ey = p1.Y - p0.Y;
            var ez = p1.Z - p0.Z;
            var fx = p2.X - p0.X;
            var fy = p2.Y - p0.Y;
            var fz = p2.Z - p0.Z;
            var nx = ey * fz - ez * fy;
            var ny = ez * fx - ex * fz;
            var nz = ex * fy - ey * fx;
            var nlen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Skips degenerate triangles and faces tipped 45° or less from down; a face pointing
            // straight down gives 1, above cos45 ≈ 0.7071, and counts.
            if (nlen < 1e-12 || (nx * down.X + ny * down.Y + nz * down.Z) / nlen <= cos45 + 1e-9) continue;
            // The cross-product length is twice the triangle area, so it serves as both normal
            // scale and area.
            var faceArea = nlen / 2;
            if (faceArea < NoiseArea) continue;
            var centroid = new CadVector3((p0.X + p1.X + p2.X) / 3, (p0.Y + p1.Y + p2.Y) / 3, (p0.Z + p1.Z + p2.Z) / 3);
            // Faces whose centroid is within BedDistance of the bed rest on the bed and are not
            // overhangs.
            if (Along(centroid) >= bed - BedDistance) continue;
            area += faceArea;
            // Each overhang face sets the bit at the PartKeys index of its part, so a part seen
            // more than once sets the same bit and Parts records presence, not a count.
            parts |= 1 << PartKeys.ToList().IndexOf(Part(model, centroid));
        }

        return (area, parts);

        double Along(CadVector3 p) => p.X * down.X + p.Y * down.Y + p.Z * down.Z;
    }

    /// <summary>The piece an overhang centroid lies on (strict span/role order).</summary>
    private static string Part(CableOrganizerModel model, CadVector3 p)
    {
        // Ears exist only on screw models, outside the block half-width and no higher than the ear
        // thickness; this test comes first, so those centroids are never given to routes.
        if (model.IsScrew && Math.Abs(p.X) > model.BlockHalf + Tolerance && p.Z <= model.EarThickness + Tolerance)
        {
            if (model.MountX is double mountX &&
                Math.Sqrt((Math.Abs(p.X) - mountX) * (Math.Abs(p.X) - mountX) + p.Y * p.Y) <= model.MountHole / 2 + BedDistance) return "mountHole";
            return "ear";
        }

        foreach (var route in model.Routes)
        {
            var s = route.Section;
            // Above ZUp a route claims the centroid as wall up to H minus Re and as flare above
            // that; the first matching route wins.
            if (Math.Abs(p.X - route.X) <= s.A + s.Re + Tolerance && p.Z > s.ZUp + Tolerance)
                return p.Z <= model.H - s.Re + Tolerance ? "wall" : "flare";
            if (Math.Abs(p.X - route.X) <= s.R + Tolerance && p.Z >= model.Tb - Tolerance && p.Z <= s.ZUp + Tolerance)
                return "bore";
        }

        // A corner must lie inside the rounded outline and in the region where both X and Y fall
        // within Rb of the edges.
        if (model.Rb > 0 && CableOrganizerParameterResolver.RoundedRectInside(p.X, p.Y, -model.W / 2, model.W / 2, -model.Dp / 2, model.Dp / 2, model.Rb) < 0.1 &&
            Math.Abs(p.X) > model.W / 2 - model.Rb - Tolerance && Math.Abs(p.Y) > model.Dp / 2 - model.Rb - Tolerance)
            return "corner";

        return "other";
    }

    /// <summary>The part names, in bit order of <see cref="CableOrganizerPoseCandidate.Parts"/>.</summary>
    public static IReadOnlyList<string> PartKeys { get; } = ["bore", "wall", "flare", "corner", "ear", "mountHole", "other"];
}
