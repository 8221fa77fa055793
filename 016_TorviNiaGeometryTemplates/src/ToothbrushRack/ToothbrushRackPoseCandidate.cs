/*
 * Holds a named pose candidate's area, frame and parts; an area of 5.0 or more means it needs
 * support.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.ToothbrushRack
{
    public sealed record ToothbrushRackPoseCandidate(
        string Id,
        double Area,
        CadRigidPose Frame,
        IReadOnlyList<string> Parts)
    {
        public bool NeedsSupport => Area >= 5.0;
    }
}
