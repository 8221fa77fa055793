/*
 * Immutable records describing an assembly: part definitions, plus placed occurrences that each
 * refer to a definition by id and carry a pose, a purpose and a grounded flag. Connections,
 * anchors, print layouts, explosion steps and views are optional extras.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Models
{
    public sealed record CadPartOccurrence(
        Guid Id,
        Guid DefinitionId,
        CadPartPurpose Purpose,
        CadRigidPose Pose,
        bool IsGrounded = false);

    public sealed record CadAssembly(
        int Version,
        IReadOnlyList<CadPartDefinition> Definitions,
        IReadOnlyList<CadPartOccurrence> Occurrences)
    {
        /// <summary>
        /// These init-only lists start as empty arrays, so an assembly built from the constructor
        /// alone exposes no null collections.
        /// </summary>
        public IReadOnlyList<CadFixedConnection> Connections { get; init; } = Array.Empty<CadFixedConnection>();

        public IReadOnlyList<CadAssemblyAnchor> Anchors { get; init; } = Array.Empty<CadAssemblyAnchor>();

        public IReadOnlyList<CadAssemblyPrintLayout> PrintLayouts { get; init; } = Array.Empty<CadAssemblyPrintLayout>();

        public IReadOnlyList<CadExplosionStep> ExplosionSteps { get; init; } = Array.Empty<CadExplosionStep>();

        public IReadOnlyList<CadAssemblyView> Views { get; init; } = Array.Empty<CadAssemblyView>();

        /// <summary>
        /// One shared instance: version 1, no definitions or occurrences.
        /// </summary>
        public static CadAssembly Empty { get; } = new(
            1,
            Array.Empty<CadPartDefinition>(),
            Array.Empty<CadPartOccurrence>());
    }
}
