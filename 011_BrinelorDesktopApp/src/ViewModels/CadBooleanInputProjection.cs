/*
 * Replays the document's procedural program in dependency order to map each cutter object id to
 * the ids of the subtraction nodes that use it, ignoring minuends and results. Reference strings
 * are seeded from base objects, and after each cached node that cache's removed ids and new
 * references are applied so later nodes resolve against the updated state. Only enabled version-1
 * nodes are compiled. Nodes with no cache are skipped outright, and missing or read-only state
 * yields an empty dictionary.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Recomputes graph-owned subtraction inputs without mutating project state.</summary>
public static class CadBooleanInputProjection
{
    /// <summary>Builds the ids of subtracting feature nodes keyed by cutter object id; no current geometry is inferred.</summary>
    public static IReadOnlyDictionary<Guid, IReadOnlyList<string>> Build(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        CadProceduralState? state = document.Procedural;
        if (state is null || state.ReadOnlyReason is not null)
        {
            return new Dictionary<Guid, IReadOnlyList<string>>();
        }

        Dictionary<Guid, HashSet<string>> ownersByObjectId = [];
        Dictionary<string, Guid> referencesByString = state.BaseDocument.Objects.ToDictionary(
            item => CadNativeDraft.ReferenceFor(item.Id),
            item => item.Id);
        // A node with several caches uses the last one in list order.
        Dictionary<string, CadFeatureCache> latestCachesByNode = state.Caches
            .GroupBy(item => item.NodeId)
            .ToDictionary(group => group.Key, group => group.Last());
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

                // Disabled or other-version nodes record no cutters yet still apply their cache
                // below.
                if (node.Enabled && node.OperatorVersion == 1)
                {
                    foreach (CadOperation operation in CadProceduralGraph.Compile(
                        node,
                        state.Program,
                        parameters).Operations)
                    {
                        if (operation.Kind is not CadOperationKind.Boolean
                            || operation.BooleanOperation is not BooleanOperationKind.Subtract)
                        {
                            continue;
                        }
                        // Skip(1) drops the minuend; with targets [a, b, c] and c unresolved, only
                        // b is recorded.
                        foreach (string cutter in operation.TargetRefs.Skip(1))
                        {
                            if (referencesByString.TryGetValue(cutter, out Guid objectId))
                            {
                                if (!ownersByObjectId.TryGetValue(objectId, out HashSet<string>? owners))
                                {
                                    // A set means a node subtracting the same cutter twice is
                                    // listed once for it.
                                    ownersByObjectId[objectId] = owners = [];
                                }
                                owners.Add(node.Id);
                            }
                        }
                    }
                }

                // Every reference string pointing at a removed object is dropped before the
                // cache's references overwrite the map.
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
            // Partial results are discarded when resolution, ordering or compilation throws one of
            // these.
            return new Dictionary<Guid, IReadOnlyList<string>>();
        }

        // Ordinal sorting makes each list independent of set order; owners {"n2", "N1"} become
        // ["N1", "n2"] because uppercase letters sort first.
        return ownersByObjectId.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.Order(StringComparer.Ordinal).ToArray());
    }
}
