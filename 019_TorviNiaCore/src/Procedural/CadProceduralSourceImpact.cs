/*
 * Finds which procedural nodes depend on a given set of document objects. It first checks that
 * every id exists in the document. It then builds string aliases for those objects: the
 * output-binding keys that map to them, plus their native references. It also collects the program
 * inputs that are sourced from them. Nodes are then walked in graph order. A node is marked when
 * its blocks or compiled operations target an alias, when it reads one of those inputs, or when it
 * depends on a node already marked.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadProceduralSourceImpact
{
    public static IReadOnlyList<string> AffectedNodes(CadDocument document, IReadOnlyList<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(objectIds);
        // More than 1000 ids, or any id missing from the document objects, is rejected as stale
        // input. An empty list passes and leads to an empty result.
        if (objectIds.Count > 1000 || objectIds.Any(id => document.Objects.All(item => item.Id != id)))
        {
            throw new InvalidDataException("CAD_COMMAND_INPUT_STALE");
        }

        var state = document.Procedural;
        // A document without procedural state has no nodes that could be affected.
        if (state is null)
        {
            return [];
        }

        CadProceduralEvaluator.EnsureEditable(state, document);
        var ids = objectIds.ToHashSet();
        var aliases = state.OutputBindings.Where(pair => ids.Contains(pair.Value)).Select(pair => pair.Key)
            .Concat(ids.Select(CadNativeDraft.ReferenceFor)).ToHashSet(StringComparer.Ordinal);
        var explicitlyReferencedInputs = state.Program.Inputs
            .Where(asset => asset.SourceObjectId is { } id && ids.Contains(id))
            .Select(asset => asset.Id).ToHashSet();
        // The dependency test at the end of the loop only sees nodes marked earlier. Propagation
        // therefore relies on a node's dependencies coming before it in this order.
        var ordered = CadProceduralGraph.Order(state.Program);
        var affected = new HashSet<string>(StringComparer.Ordinal);
        var valueOverrides = CadProceduralGraph.ResolveParameters(state.Program);
        foreach (var node in ordered)
        {
            // The blocks are round-tripped through JSON so that References can search any nesting
            // for TargetRefs arrays without knowing the block types.
            using var blocks = JsonDocument.Parse(JsonSerializer.Serialize(node.Blocks));
            var compiled = CadProceduralGraph.Compile(node, state.Program, valueOverrides);
            if (References(blocks.RootElement, aliases) ||
                compiled.Operations.Any(operation => operation.TargetRefs.Any(aliases.Contains)) ||
                CadProceduralInputs.ReferencedAssetIds(node).Overlaps(explicitlyReferencedInputs) ||
                node.Dependencies.Any(affected.Contains))
            {
                affected.Add(node.Id);
            }
        }

        // Filtering the ordered list, rather than returning the set, keeps the result in graph
        // order.
        return ordered.Where(node => affected.Contains(node.Id)).Select(node => node.Id).ToArray();
    }

    /// <summary>
    /// Recurses through arrays and objects. A property named exactly TargetRefs that holds a string
    /// matching an alias counts as a reference. Non-string entries are ignored, and every other
    /// property value is searched deeper.
    /// </summary>
    private static bool References(JsonElement element, IReadOnlySet<string> aliases)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            return element.EnumerateArray().Any(item => References(item, aliases));
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (property.Name == "TargetRefs" &&
                property.Value.ValueKind == JsonValueKind.Array &&
                property.Value.EnumerateArray().Any(item =>
                    item.ValueKind == JsonValueKind.String && aliases.Contains(item.GetString() ?? "")))
            {
                return true;
            }

            if (References(property.Value, aliases))
            {
                return true;
            }
        }

        return false;
    }
}
