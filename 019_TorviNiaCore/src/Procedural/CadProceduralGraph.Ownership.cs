/*
 * Works out which document item owns the output of each procedural feature, so that a rerun can be
 * aimed at the same item. AffectedObjects replays the feature caches in order over the base
 * document and gathers, for each node, every object id the node read, targeted, changed or
 * removed. PreviousOwners maps those ids to item ids for an earlier state. ExecutionSource then
 * uses that owner, or the single source object of a new node, to set the active item before the
 * node runs.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadProceduralItemOwnership
{
    /// <summary>
    /// Caches are walked in list order. Each cache's group removals, group changes and references
    /// are applied only after its entry is built, so a later node sees groups and names as earlier
    /// nodes left them. Caches whose node is no longer in the program are skipped, and two caches
    /// with the same node id make Add throw.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<Guid>> AffectedObjects(
        CadProceduralState state)
    {
        var nodesById = state.Program.Nodes.ToDictionary(
            node => node.Id,
            StringComparer.Ordinal);
        var parameters = CadProceduralGraph.ResolveParameters(state.Program);
        var references = state.BaseDocument.Objects.ToDictionary(
            item => CadNativeDraft.ReferenceFor(item.Id),
            item => item.Id);
        var groups = state.BaseDocument.Groups.ToDictionary(group => group.Id);
        var affected = new Dictionary<string, IReadOnlySet<Guid>>(StringComparer.Ordinal);
        foreach (var cache in state.Caches)
        {
            if (!nodesById.TryGetValue(cache.NodeId, out var node))
            {
                continue;
            }

            var compiled = CadProceduralGraph.Compile(node, state.Program, parameters);
            // A target name found in neither the running reference map nor this cache's references
            // resolves to Guid.Empty, and the final filter drops it.
            var operationTargets = compiled.Operations
                .SelectMany(operation => operation.TargetRefs)
                .Select(reference => references.TryGetValue(reference, out var id)
                    ? id
                    : cache.References.GetValueOrDefault(reference));
            affected.Add(
                node.Id,
                operationTargets.Concat(node.SourceObjectIds ?? [])
                    .Concat(cache.RemovedObjectIds)
                    .Concat(cache.ChangedObjects.Select(item => item.Id))
                    .Concat(cache.ChangedGroups.Where(group =>
                        !groups.TryGetValue(group.Id, out var previous) ||
                        !GroupsEqual(previous, group))
                        .SelectMany(group => group.MemberObjectIds
                            .Concat(groups.GetValueOrDefault(group.Id)?.MemberObjectIds ??
                                Array.Empty<Guid>())))
                    .Concat(cache.RemovedGroupIds.SelectMany(id =>
                        groups.GetValueOrDefault(id)?.MemberObjectIds ??
                        Array.Empty<Guid>()))
                    .Where(id => id != Guid.Empty)
                    .ToHashSet());
            foreach (var identifier in cache.RemovedGroupIds)
            {
                groups.Remove(identifier);
            }

            foreach (var group in cache.ChangedGroups)
            {
                groups[group.Id] = group;
            }

            foreach (var reference in cache.References)
            {
                references[reference.Key] = reference.Value;
            }
        }

        return affected;
    }

    /// <summary>
    /// Copying the right member list into left lets record equality compare every other field.
    /// SequenceEqual then compares the members in order, so the same ids in a different order count
    /// as a change.
    /// </summary>
    internal static bool GroupsEqual(CadGroup left, CadGroup right)
    {
        var normalized = left with { MemberObjectIds = right.MemberObjectIds };
        return normalized == right &&
            left.MemberObjectIds.SequenceEqual(right.MemberObjectIds);
    }

    internal static IReadOnlyDictionary<string, Guid> PreviousOwners(
        CadProceduralState? previous,
        Guid programId)
    {
        var owners = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Returns an empty map when there is no previous state, when that state belongs to another
        // program, or when its document has no items.
        if (previous is null || previous.Program.Id != programId ||
            previous.BaseDocument.Items is null)
        {
            return owners;
        }

        var nodesById = previous.Program.Nodes.ToDictionary(
            node => node.Id,
            StringComparer.Ordinal);
        var affected = AffectedObjects(previous);
        var live = previous.BaseDocument.Objects.ToDictionary(item => item.Id);
        foreach (var cache in previous.Caches)
        {
            if (!nodesById.TryGetValue(cache.NodeId, out var node))
            {
                continue;
            }

            var outputs = cache.ChangedObjects.ToDictionary(item => item.Id);
            // Each affected id is looked up first among objects as they stand after the earlier
            // caches, then among this cache's outputs, and ids with no item are dropped. For
            // example, ids from items A, A and B give two candidates and throw, while ids only
            // from A record A as owner.
            var candidates = affected[node.Id].Select(id =>
                    live.GetValueOrDefault(id)?.ItemId ??
                    outputs.GetValueOrDefault(id)?.ItemId)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToArray();
            if (node.MultiTemplate is null && node.PartSetTemplate is null)
            {
                if (candidates is [var owner])
                {
                    owners.Add(node.Id, owner);
                }
                else if (candidates.Length > 1)
                {
                    throw new InvalidDataException("已有生成特征的输入输出跨越多个物品。");
                }
            }

            // This cache is replayed onto the live objects only after its candidates are taken, so
            // each node is judged against the document as it was before that node ran.
            foreach (var identifier in cache.RemovedObjectIds)
            {
                live.Remove(identifier);
            }

            foreach (var item in cache.ChangedObjects)
            {
                live[item.Id] = item;
            }
        }

        return owners;
    }

    internal static CadDocument ExecutionSource(
        CadDocument current,
        CadFeatureNode node,
        IReadOnlyDictionary<string, Guid> previousOwners,
        CadProceduralState? previous)
    {
        if (current.Items is null || node.MultiTemplate is not null ||
            node.PartSetTemplate is not null)
        {
            return current;
        }

        var owner = previousOwners.TryGetValue(node.Id, out var existing)
            ? (Guid?)existing
            : null;
        // A node with no recorded owner but exactly one source object takes that object's item. If
        // the object already existed in the previous base document, it throws instead.
        if (owner is null && node.SourceObjectIds is { Count: 1 } sources)
        {
            var sourceId = sources[0];
            if (previous?.BaseDocument.Objects.Any(item => item.Id == sourceId) == true)
            {
                throw new InvalidDataException("新的导入放置节点不能接管已有源对象。");
            }

            owner = current.GetRequiredObject(sourceId).ItemId;
        }

        if (owner is null)
        {
            return current;
        }

        if (current.Items.All(item => item.Id != owner.Value))
        {
            throw new InvalidDataException("已有生成特征所属物品已不存在。");
        }

        return current.ActiveItemId == owner ? current : current with { ActiveItemId = owner };
    }
}
