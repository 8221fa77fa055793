/*
 * Replays a document's procedural feature program in dependency order to recover, per feature
 * node, which objects its subtractions consumed (minuend first, then cutters) and which editable
 * objects they produced. A map from reference strings to object ids is seeded from the base
 * document and, after each node, updated from that node's latest cache, so every node resolves
 * references as they stood after the nodes before it. Object names and visibility come from a
 * merged lookup in which current document objects take precedence. Nodes without a cache are
 * skipped, and missing or read-only procedural state yields an empty dictionary.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Ordered, exact source identities for a subtraction occurrence.</summary>
/// <param name="Inputs">The minuend first; later entries are cutters.</param>
/// <param name="Results">One object id per compiled result reference.</param>
public sealed record CadBooleanFeatureSources(
    IReadOnlyList<CadFeatureInputTreeEntry> Inputs,
    IReadOnlyList<Guid> Results);

/// <summary>Recomputes a deterministic, sanitized input/result tree.</summary>
public static class CadBooleanFeatureProjection
{
    /// <summary>Builds keyed sources from ordered explicit lists only.</summary>
    public static IReadOnlyDictionary<string, CadBooleanFeatureSources> Build(CadDocument document)
    {
        // No procedural state, or a read-only reason on it, means there is nothing to project.
        CadProceduralState? state = document.Procedural;
        if (state is null || state.ReadOnlyReason is not null)
        {
            return new Dictionary<string, CadBooleanFeatureSources>();
        }

        Dictionary<string, CadBooleanFeatureSources> sources = [];
        Dictionary<string, Guid> referencesByString = state.BaseDocument.Objects.ToDictionary(
            item => CadNativeDraft.ReferenceFor(item.Id),
            item => item.Id);
        // When a node has several caches, the last one in list order wins.
        Dictionary<string, CadFeatureCache> latestCachesByNode = state.Caches
            .GroupBy(item => item.NodeId)
            .ToDictionary(group => group.Key, group => group.Last());
        // Objects are merged base, then cache changes, then the current document, and Last() keeps
        // the latest, so an object present in both base and document reports the document's Name
        // and IsVisible.
        Dictionary<Guid, CadObject> objectsById = state.BaseDocument.Objects
            .Concat(state.Caches.SelectMany(cache => cache.ChangedObjects))
            .Concat(document.Objects)
            .GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.Last());
        // An object counts as editable only if it is in the current document.
        HashSet<Guid> editableObjectIds = document.Objects.Select(item => item.Id).ToHashSet();
        try
        {
            IReadOnlyDictionary<string, double> parameters =
                CadProceduralGraph.ResolveParameters(state.Program);
            foreach (CadFeatureNode node in CadProceduralGraph.Order(state.Program))
            {
                if (!latestCachesByNode.TryGetValue(node.Id, out CadFeatureCache? cache))
                {
                    continue;
                }
                List<CadFeatureInputTreeEntry> inputs = [];
                HashSet<Guid> results = [];
                // Disabled nodes and other operator versions add no entries, but their cache still
                // updates the reference map below.
                if (node.Enabled && node.OperatorVersion == 1)
                {
                    foreach (CadOperation operation in CadProceduralGraph.Compile(
                        node,
                        state.Program,
                        parameters).Operations)
                    {
                        bool subtraction = operation.Kind is CadOperationKind.Boolean
                            && operation.BooleanOperation is BooleanOperationKind.Subtract;
                        if (subtraction)
                        {
                            // Index 0 is the minuend and every later index marks a cutter;
                            // unresolved targets are skipped without shifting indices, so targets
                            // [a, b] with a unresolved still record b as a cutter.
                            for (int index = 0; index < operation.TargetRefs.Count; index++)
                            {
                                if (referencesByString.TryGetValue(
                                        operation.TargetRefs[index], out Guid objectId)
                                    && objectsById.TryGetValue(objectId, out CadObject? item))
                                {
                                    // The fifth argument is set when the object is hidden or
                                    // absent from the document; the last is set when it is
                                    // present.
                                    inputs.Add(new(
                                        node.Id,
                                        objectId,
                                        item.Name,
                                        index > 0,
                                        !item.IsVisible || !editableObjectIds.Contains(objectId),
                                        editableObjectIds.Contains(objectId)));
                                }
                            }
                        }
                        // Registering the result reference at once lets later operations in the
                        // same node target it; only subtraction results that are still editable
                        // are kept.
                        if (operation.ResultRef is not null
                            && cache.References.TryGetValue(operation.ResultRef, out Guid result))
                        {
                            referencesByString[operation.ResultRef] = result;
                            if (subtraction && editableObjectIds.Contains(result))
                            {
                                results.Add(result);
                            }
                        }
                    }
                }
                // Nodes that yield neither inputs nor results get no entry.
                if (inputs.Count > 0 || results.Count > 0)
                {
                    sources[node.Id] = new(
                        inputs.DistinctBy(item => (item.ObjectId, item.IsCutter)).ToArray(),
                        results.ToArray());
                }
                // Removals run before the cache's references are added, so a reference the cache
                // re-points to a new object is kept.
                foreach (Guid removed in cache.RemovedObjectIds)
                {
                    foreach (string reference in referencesByString
                        .Where(pair => pair.Value == removed).Select(pair => pair.Key).ToArray())
                    {
                        referencesByString.Remove(reference);
                    }
                }
                foreach (KeyValuePair<string, Guid> pair in cache.References)
                {
                    referencesByString[pair.Key] = pair.Value;
                }
            }
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException
                or ArgumentException or OverflowException)
        {
            // Any of these failures from parameter resolution, ordering or compilation discards
            // partial work and returns an empty dictionary.
            return new Dictionary<string, CadBooleanFeatureSources>();
        }
        return sources;
    }
}
