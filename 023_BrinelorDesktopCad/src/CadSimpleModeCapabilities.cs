/*
 * Lists the feature nodes of a document's procedural program that simple mode cannot handle, so
 * they can be flagged as professional features. A node is listed when the whole program is flagged
 * (it has a read-only reason or its version is not 1), or when the node uses an operator version
 * other than 1 or any block that is not simple.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>简单模式下相应专业功能的提示。</summary>
public static class CadSimpleModeCapabilities
{
    public static IReadOnlyList<CadFeatureNode> GetProfessionalFeatures(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var state = document.Procedural;
        // A document with no procedural state has nothing to flag, so the result is an empty list
        // rather than null.
        if (state is null)
        {
            return [];
        }

        // The first two conditions do not depend on the node, so a read-only reason or a program
        // version other than 1 returns every node.
        return state.Program.Nodes.Where(node =>
                state.ReadOnlyReason is not null ||
                state.Program.Version != 1 ||
                node.OperatorVersion != 1 ||
                node.Blocks.Any(block => !IsSimpleBlock(block)))
            .ToArray();
    }

    /// <summary>
    /// Only operation blocks can qualify, so any other block kind marks the node. Boolean
    /// operations pass only as unions, which means a difference or intersection node is flagged.
    /// </summary>
    private static bool IsSimpleBlock(CadCodeBlock block)
    {
        return block is CadCodeOperationBlock operation && operation.Template.Kind switch
        {
            CadOperationKind.Cylinder or CadOperationKind.Box or CadOperationKind.Sphere or
            CadOperationKind.HalfPipeCylinderSegment or CadOperationKind.HalfPipeArcCylinderSegment or
            CadOperationKind.NegativeBox or CadOperationKind.NegativeSphere or CadOperationKind.NegativeCylinder or
            CadOperationKind.Move or CadOperationKind.Rotate or CadOperationKind.Mirror or
            CadOperationKind.CreateGridArray or CadOperationKind.CreateCircularArray or CadOperationKind.FreeArray or
            CadOperationKind.Keycap or CadOperationKind.KeycapSoleLipSubtractor or
            CadOperationKind.SwitchCavity or CadOperationKind.SwitchMount or CadOperationKind.BottomMount or
            CadOperationKind.BottomHoles or CadOperationKind.SideHoles or CadOperationKind.TopHoles
                => true,
            CadOperationKind.Boolean
                => operation.Template.BooleanOperation == BooleanOperationKind.Union,
            _ => false
        };
    }
}
