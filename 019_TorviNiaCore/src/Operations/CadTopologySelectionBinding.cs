/*
 * Records a topology selection on a source object as an element kind, an anchor normalised to the
 * unit cube and a direction. Validate enforces those ranges and a fixed version, and
 * RequiresRebinding recognises the status codes that call for a fresh binding.
 */
using TorviNia.Core.Models;
using System;

namespace TorviNia.Core.Operations;

public sealed record CadTopologySelectionBinding
{
    /// <summary>
    /// Version is always set to 1, so a copy made with another Version fails Validate.
    /// </summary>
    public CadTopologySelectionBinding(Guid SourceObjectId, CadTopologyElementKind Kind, CadVector3 NormalizedAnchor, CadVector3 Direction) { this.SourceObjectId = SourceObjectId; this.Kind = Kind; this.NormalizedAnchor = NormalizedAnchor; this.Direction = Direction; Version = 1; }
    public Guid SourceObjectId { get; init; }
    public CadTopologyElementKind Kind { get; init; }
    public CadVector3 NormalizedAnchor { get; init; }
    public CadVector3 Direction { get; init; }
    public int Version { get; init; }
    /// <summary>
    /// Matches four codes exactly and case-sensitively. Any other string, including null, returns
    /// false.
    /// </summary>
    public static bool RequiresRebinding(string status) => status is "CAD_TOPOLOGY_BINDING_LOST" or "CAD_TOPOLOGY_AMBIGUOUS_BINDING" or "CAD_TOPOLOGY_WRONG_SOURCE" or "TOPOLOGY_REBIND_REQUIRED";
    public void Validate()
    {
        // Each anchor component may lie in [0,1] with 1e-4 slack. The direction's squared length
        // must be within 1e-3 of 1, so (0,0,1.0004), whose square is about 1.0008, passes.
        if (Version != 1 || SourceObjectId == Guid.Empty || !Enum.IsDefined(Kind) || !Finite(NormalizedAnchor) || !Finite(Direction) || NormalizedAnchor.X < -1e-4 || NormalizedAnchor.X > 1.0001 || NormalizedAnchor.Y < -1e-4 || NormalizedAnchor.Y > 1.0001 || NormalizedAnchor.Z < -1e-4 || NormalizedAnchor.Z > 1.0001 || Math.Abs(Direction.X * Direction.X + Direction.Y * Direction.Y + Direction.Z * Direction.Z - 1d) > 1e-3) throw new InvalidDataException("CAD_TOPOLOGY_INVALID_BINDING");
    }
    private static bool Finite(CadVector3 point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
}
