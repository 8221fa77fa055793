namespace TorviNia.Core.Procedural;

using TorviNia.Core.Operations;

/// <summary>Identifies the external appearance mesh versions used by a procedural program.</summary>
public static class CadProceduralAppearanceMeshes
{
    /// <summary>Returns whether the closed node graph uses an external appearance mesh.</summary>
    public static bool IsPresent(CadProceduralProgram program) => RequiredVersions(program).Count != 0;

    /// <summary>Returns the exact mesh versions owned by the closed node graph.</summary>
    public static IReadOnlySet<int> RequiredVersions(CadProceduralProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        var versions = new HashSet<int>();
        // Seed with every node's top-level blocks; nested bodies are pushed as they are reached,
        // so depth costs no recursion.
        var pending = new Stack<CadCodeBlock>(program.Nodes.SelectMany(node => node.Blocks));
        var visited = new HashSet<CadCodeBlock>(ReferenceEqualityComparer.Instance);
        while (pending.TryPop(out var block))
        {
            // Visited is by reference, so a block instance reachable twice is counted once and a
            // shared or cyclic reference cannot loop forever.
            if (!visited.Add(block)) continue;
            if (block is CadCodeOperationBlock operation &&
                operation.Template?.AdvancedGeometry?.Kind == CadAdvancedGeometryKind.AppearanceMesh)
            {
                // A mesh with no version record counts as version 1.
                versions.Add(operation.Template.AdvancedGeometry.AppearanceMesh?.Version ?? 1);
            }
            if (block is CadCodeRepeatBlock repeat)
            {
                foreach (var child in repeat.Body) pending.Push(child);
            }
            else if (block is CadCodeIfBlock conditional)
            {
                foreach (var child in conditional.Then) pending.Push(child);
                foreach (var child in conditional.Else) pending.Push(child);
            }
        }
        // An empty set means no appearance mesh, which is what IsPresent tests.
        return versions;
    }
}
