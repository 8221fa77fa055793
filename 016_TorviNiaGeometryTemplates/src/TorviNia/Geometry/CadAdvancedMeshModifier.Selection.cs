using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    // A stored binding matches a candidate whose anchor lies within this box-normalized
    // distance and whose direction is within about 8°.
    private const double AnchorTolerance = .05;
    private const double DirectionCosine = .99;

    /// <summary>
    /// The faces and edges of a closed convex local mesh as selection candidates: faces first
    /// (outline, outward normal), then edges (two end points, direction with its first non-zero
    /// component positive). Anchors are centres normalized to the mesh's bounding box.
    /// </summary>
    public static IReadOnlyList<CadTopologySelectionCandidate> InspectConvexSelections(
        CadMeshData localMesh, Guid sourceObjectId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        localMesh.Validate(cancellationToken);
        var body = ExtractConvex(localMesh, cancellationToken);
        var extent = body.Max - body.Min;
        CadVector3 Anchor(P3 p) => new(
            extent.X > 1e-12 ? (p.X - body.Min.X) / extent.X : .5,
            extent.Y > 1e-12 ? (p.Y - body.Min.Y) / extent.Y : .5,
            extent.Z > 1e-12 ? (p.Z - body.Min.Z) / extent.Z : .5);
        var result = new List<CadTopologySelectionCandidate>();
        foreach (var face in body.Faces.OrderBy(face => face.Id))
        {
            var centre = face.Points.Aggregate(new P3(0, 0, 0), (sum, p) => sum + p) / face.Points.Count;
            result.Add(new(new CadTopologySelectionBinding(sourceObjectId, CadTopologyElementKind.Face, Anchor(centre),
                body.Planes[face.Id].N.Cad), face.Points.Select(p => p.Cad).ToArray()));
        }
        foreach (var (_, _, a, b) in Edges(body.Faces, body.Tolerance))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var direction = (b - a).Unit;
            var leading = Math.Abs(direction.X) > 1e-9 ? direction.X : Math.Abs(direction.Y) > 1e-9 ? direction.Y : direction.Z;
            if (leading < 0) direction = -direction;
            result.Add(new(new CadTopologySelectionBinding(sourceObjectId, CadTopologyElementKind.Edge, Anchor((a + b) * .5),
                direction.Cad), [a.Cad, b.Cad]));
        }
        return result;
    }

    /// <summary>
    /// Finds the candidate a stored binding refers to: same source and kind, anchor and
    /// direction within tolerance. Throws CAD_TOPOLOGY_WRONG_SOURCE, CAD_TOPOLOGY_BINDING_LOST
    /// (no match) or CAD_TOPOLOGY_AMBIGUOUS_BINDING (more than one match).
    /// </summary>
    public static CadTopologySelectionCandidate RebindSelection(
        CadTopologySelectionBinding binding, IReadOnlyList<CadTopologySelectionCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(candidates);
        binding.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        if (candidates.Count > 0 && candidates.All(candidate => candidate.Binding.SourceObjectId != binding.SourceObjectId))
            throw new InvalidDataException("CAD_TOPOLOGY_WRONG_SOURCE");
        var anchor = P3.From(binding.NormalizedAnchor); var direction = P3.From(binding.Direction);
        var matches = candidates.Where(candidate =>
        {
            var other = candidate.Binding;
            if (other.SourceObjectId != binding.SourceObjectId || other.Kind != binding.Kind) return false;
            var cosine = P3.Dot(P3.From(other.Direction), direction);
            // Edge directions carry no orientation; face normals do.
            if (binding.Kind == CadTopologyElementKind.Edge) cosine = Math.Abs(cosine);
            return cosine >= DirectionCosine && (P3.From(other.NormalizedAnchor) - anchor).Length <= AnchorTolerance;
        }).ToArray();
        return matches.Length switch
        {
            0 => throw new InvalidDataException("CAD_TOPOLOGY_BINDING_LOST"),
            1 => matches[0],
            _ => throw new InvalidDataException("CAD_TOPOLOGY_AMBIGUOUS_BINDING")
        };
    }
}
