/*
 * Records for a fixed link from a parent id to a child id, holding a relative pose and optional
 * anchor ids and offset, and for named anchor frames tied to one occurrence.
 */
using System;

namespace TorviNia.Core.Models
{
    public sealed record CadFixedConnection(
        Guid Id,
        Guid ParentId,
        Guid ChildId,
        CadRigidPose RelativePose,
        Guid? ParentAnchorId = null,
        Guid? ChildAnchorId = null,
        CadRigidPose? Offset = null)
    {
        public bool OpposedAxes { get; init; }
    }

    public sealed record CadAssemblyAnchor(
        Guid Id,
        Guid OccurrenceId,
        string Name,
        CadRigidPose Frame,
        string Source)
    {
        public bool RequiresReview { get; init; }
    }
}
