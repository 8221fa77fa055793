using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>
/// One candidate placement of the part on the print bed.
/// </summary>
public sealed record SpongeRackPoseCandidate(
    string Id,
    double Area,
    CadRigidPose Frame,
    IReadOnlyList<string> Parts)
{
    /// <summary>
    /// An area of exactly 5 already needs support.
    /// </summary>
    public bool NeedsSupport => Area >= 5;
}
