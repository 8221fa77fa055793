/*
 * Maps each part occurrence of a document's assembly to a world transform and applies those
 * transforms to a workspace snapshot. Apply gets one rigid pose per occurrence, either from the
 * static placement or from the explosion at a given time. It composes that pose with the inverse
 * of the part definition's source frame and gives the same row matrix to every output id of the
 * definition. The result is a non-preview snapshot. ToRowMatrix validates the pose and narrows its
 * doubles to float.
 */
using System.Numerics;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;

namespace Brinelor.Desktop.Cad;

public static class DesktopAssemblyProjection
{
    public static ModelWorkspaceSnapshot Apply(
        CadDocument document,
        ModelWorkspaceSnapshot source,
        double? explosionSeconds = null)
    {
        CadAssembly? assembly = document.Assembly;
        if (assembly is null)
        {
            // A document without an assembly leaves the snapshot untouched, including its preview
            // flag.
            return source;
        }
        IReadOnlyDictionary<Guid, CadRigidPose> placements = explosionSeconds is { } time
            ? CadAssemblyExplosion.Evaluate(assembly, time)
            : CadAssemblyPlacement.Evaluate(assembly);
        var matrices = new Dictionary<Guid, Matrix4x4>();
        foreach (CadPartOccurrence part in assembly.Occurrences)
        {
            // Single throws unless exactly one definition matches the occurrence.
            CadPartDefinition definition = assembly.Definitions.Single(x =>
                x.Id == part.DefinitionId);
            // Undoing the source frame first moves the definition's geometry into its local frame;
            // the placement then puts it in the world.
            CadRigidPose pose = placements[part.Id].Compose(
                definition.SourceFrame.Inverse()
            );
            foreach (Guid id in definition.OutputIds)
            {
                // Add throws if two occurrences share an output id.
                matrices.Add(id, ToRowMatrix(pose));
            }
        }
        return WorkspaceInteractionSnapshotTransformer.Apply(
            source,
            matrices
        ) with { IsInteractionPreview = false };
    }

    public static Matrix4x4 ToRowMatrix(CadRigidPose pose)
    {   // .NET 使用行向量：p' = pR + t，因此旋转基向量按行排列。
        pose.Validate();
        return new Matrix4x4(
            (float)pose.X.X, (float)pose.X.Y, (float)pose.X.Z, 0,
            (float)pose.Y.X, (float)pose.Y.Y, (float)pose.Y.Z, 0,
            (float)pose.Z.X, (float)pose.Z.Y, (float)pose.Z.Z, 0,
            (float)pose.Origin.X, (float)pose.Origin.Y, (float)pose.Origin.Z, 1);
    }
}
