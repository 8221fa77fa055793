/*
 * Checks that a selection of items in a CAD document may be written out and returns a scope with a
 * SHA-256 fingerprint of exactly the data that output depends on. Preflight validates the
 * selection, item purposes, saved assembly poses and final root objects. It then gathers the
 * selected objects, their groups, the assembly parent chains and anchors, and a procedural
 * fingerprint into one JSON key. RelevantProceduralFingerprint builds that procedural part, using
 * RelatedFeatureNodeIds to widen the starting nodes to their full dependency closure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>Decides, before acquired model data can become a file.</summary>
public static class DesktopItemOutputEligibility
{
    /// <summary>
    /// Throws on any ineligible selection. The returned scope keeps itemIds in caller order, but
    /// the hash uses items sorted by Id, so passing the same ids in another order gives the same
    /// fingerprint.
    /// </summary>
    public static DesktopItemOutputScope Preflight(
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit,
        DesktopItemOutputUse use = DesktopItemOutputUse.Manufacturing,
        DesktopItemOutputPlacement? placement = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(itemIds);
        // Accepts 1 to 1000 ids. A duplicate such as [a, a] gives a distinct count of 1 against a
        // count of 2 and is rejected.
        if (itemIds.Count == 0 || itemIds.Count > 1000 ||
            itemIds.Distinct().Count() != itemIds.Count)
            throw new ArgumentException("请选择不重复的输出物品。", nameof(itemIds));
        CadDesignItemService.Validate(document);
        var items = document.Items ?? throw new InvalidOperationException("工程尚未建立物品身份。");
        var selected = itemIds.ToHashSet();
        var selectedItems = items.Where(x => selected.Contains(x.Id)).OrderBy(x => x.Id).ToArray();
        // A length mismatch means some requested id matched no item in the document.
        // Enum.IsDefined rejects numeric values cast to DesktopItemOutputUse that name no member.
        if (!Enum.IsDefined(use) || selectedItems.Length != selected.Count ||
            (use == DesktopItemOutputUse.Manufacturing && selectedItems.Any(x => x.Purpose != CadPartPurpose.Printed)))
            throw new InvalidOperationException("制造输出只能选择存在的打印物品。");
        // The comparison with false covers two cases: a null Assembly yields null, which is not
        // false, and an item with no occurrence yields true, so both throw.
        if (poseSource == DesktopItemPoseSource.Assembly && selectedItems.Any(x =>
            !x.AssemblyPoseInitialized || document.Assembly?.Occurrences.All(o => o.Id != x.Id) != false))
            throw new InvalidOperationException("所选物品没有已保存的装配摆放。");
        var roots = CadAssemblyService.OutputRoots(document).ToHashSet();
        var objects = document.Objects.Where(x => selected.Contains(x.ItemId ?? Guid.Empty))
            .OrderBy(x => x.Id).ToArray();
        // Each selected item must own at least one object that is among the assembly output roots.
        if (selectedItems.Any(x => !objects.Any(o => o.ItemId == x.Id && roots.Contains(o.Id))))
            throw new InvalidOperationException("所选物品存在空输出或缺少最终实体。");
        if (document.Procedural is { } editable) CadProceduralEvaluator.EnsureEditable(editable, document);
        var objectIds = objects.Select(x => x.Id).ToHashSet();
        var groups = document.Groups.Where(x => x.MemberObjectIds.Any(objectIds.Contains))
            .OrderBy(x => x.Id).ToArray();
        var assembly = poseSource == DesktopItemPoseSource.Assembly ? document.Assembly : null;
        // Items whose placement is overridden are limited to the selection. Only the remaining
        // items take part in assembly placement.
        var overridden = placement?.OverriddenItems.Where(selected.Contains).ToHashSet()
            ?? new HashSet<Guid>();
        var placementIds = selected.Where(id => overridden.Contains(id) is false).ToHashSet();
        if (assembly is not null)
        {
            CadAssemblyPlacement.Validate(assembly);
            var parent = assembly.Connections.ToDictionary(x => x.ChildId);
            // Iterates over a snapshot because placementIds grows inside the loop. If C hangs from
            // B and B from A, selecting C adds B and then A. ToDictionary throws if one child
            // appears in two connections.
            foreach (var id in placementIds.ToArray())
            {
                var current = id;
                while (parent.TryGetValue(current, out var connection))
                {
                    placementIds.Add(connection.ParentId);
                    current = connection.ParentId;
                }
            }
        }
        var connections = assembly?.Connections.Where(x => placementIds.Contains(x.ChildId))
            .OrderBy(x => x.Id).ToArray();
        // Anchors are collected from both ends of every kept connection, and null anchor ids are
        // dropped.
        var anchorIds = connections?.SelectMany(x => new Guid?[] { x.ParentAnchorId, x.ChildAnchorId })
            .Where(x => x.HasValue).Select(x => x!.Value).ToHashSet() ?? new HashSet<Guid>();
        var relevantProcedure = RelevantProceduralFingerprint(document, objectIds);
        // Names and lock state are blanked so renaming or locking does not change the key.
        // Manufacturing roots always count as visible, so hiding them in the workspace does not
        // change the key either.
        var key = JsonSerializer.SerializeToUtf8Bytes(new
        {
            document.ProjectId,
            items = selectedItems.Select(x => new
            {
                x.Id, x.Purpose, x.SourceFrame,
                pose = poseSource == DesktopItemPoseSource.Edit && !overridden.Contains(x.Id)
                    // When XYZ is discarded a stale manual translation must not stop the
                    // equivalent free-placement export. Keep its orientation and mirrored state.
                    ? placement?.TranslationDiscarded == true
                        ? x.EditPose with { Origin = CadVector3.Zero } : x.EditPose : null
            }),
            objects = objects.Select(x => x with { Name = "", IsLocked = false,
                // Material remains an export fact. Workspace chrome must not invalidate a key.
                IsVisible = (use == DesktopItemOutputUse.Manufacturing && roots.Contains(x.Id)) || x.IsVisible }),
            groups = groups.Select(x => x with { Name = "", IsLocked = false }),
            procedural = relevantProcedure,
            assembly = assembly is null ? null : new
            {
                occurrences = assembly.Occurrences.Where(x => placementIds.Contains(x.Id)).OrderBy(x => x.Id).ToArray(),
                connections,
                anchors = assembly.Anchors.Where(x => anchorIds.Contains(x.Id)).OrderBy(x => x.Id).ToArray()
            },
            poseSource
        });
        // These bytes are appended only when a placement is given. A placement with no overrides
        // therefore still hashes differently from no placement at all.
        if (placement is not null)
            key = [.. key, .. JsonSerializer.SerializeToUtf8Bytes(new
            {
                overriddenItems = overridden.OrderBy(x => x).ToArray(),
                placement.TranslationDiscarded
            })];
        // The fingerprint is the 64-character lowercase hex form of the SHA-256 digest.
        return new DesktopItemOutputScope(document.ProjectId, document.Revision,
            itemIds.ToArray(), poseSource,
            Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant());
    }

    /// <summary>
    /// Returns null when the document has no procedural data or no node affects the selected
    /// objects. It throws when a selected object is neither in the base document nor produced by
    /// any cache.
    /// </summary>
    private static string? RelevantProceduralFingerprint(
        CadDocument document,
        IReadOnlySet<Guid> objectIds)
    {
        var procedural = document.Procedural ?? null;
        if (procedural is null) return null;
        var baseIds = procedural.BaseDocument.Objects.Select(x => x.Id).ToHashSet();
        var produced = procedural.Caches.SelectMany(x => x.ChangedObjects).Select(x => x.Id).ToHashSet();
        if (objectIds.Any(id => !baseIds.Contains(id) && !produced.Contains(id)))
            throw new InvalidDataException("所选输出缺少可证明的程序来源。");
        var outputNodes = RelatedFeatureNodeIds(document, objectIds);
        if (outputNodes.Count == 0) return null;
        foreach (var node in procedural.Program.Nodes.Where(node => outputNodes.Contains(node.Id) &&
                 node.MultiTemplate is not null))
        {
            // SingleOrDefault also throws if two caches share this node id.
            var cache = procedural.Caches.SingleOrDefault(x => x.NodeId == node.Id)
                ?? throw new InvalidDataException($"模板 {node.Name} 缺少完整生成缓存。");
            // A multi-template output counts as complete only when its object exists in the cache
            // and in the document with the same item, and that item exists. One missing output
            // blocks the whole set.
            foreach (var output in node.MultiTemplate.Outputs)
            {
                // The expected object id is derived from the program id, the node id and a name
                // built from the node id and output key.
                var objectId = CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id,
                    "template_" + node.Id + "_" + output.Key);
                if (cache.ChangedObjects.Any(x => x.Id == objectId && x.ItemId == output.ItemId) &&
                    document.Objects.Any(x => x.Id == objectId && x.ItemId == output.ItemId) &&
                    document.Items?.Any(candidate => candidate.Id == output.ItemId) == true)
                    continue;
                throw new InvalidDataException(
                    $"模板 {node.Name} 的输出 {output.Key} 不完整，整套物品禁止输出。");
            }
        }
        // Covers the program id and seed, the related nodes sorted by id, and each related cache's
        // input fingerprint. A change to any of these changes the scope hash.
        return CadTemplateInstance.Hash(new
        {
            procedural.Program.Id,
            procedural.Program.Seed,
            nodes = procedural.Program.Nodes
                .Where(node => outputNodes.Contains(node.Id))
                .OrderBy(x => x.Id).ToArray(),
            featurePlan = procedural.Caches
                .Where(x => outputNodes.Contains(x.NodeId))
                .OrderBy(x => x.NodeId)
                .Select(x => new { x.NodeId, x.InputFingerprint })
                .ToArray()
        });
    }

    /// <summary>
    /// Starts from the nodes whose affected objects intersect objectIds, then adds dependencies
    /// until a full pass adds nothing. For example, if N depends on M and M depends on L, starting
    /// from N eventually adds M and L. Dependency ids are added as strings even if no node has that
    /// id.
    /// </summary>
    public static IReadOnlySet<string> RelatedFeatureNodeIds(CadDocument document,
        IReadOnlySet<Guid> objectIds)
    {
        var procedural = document.Procedural ?? null;
        if (procedural is null) return new HashSet<string>(StringComparer.Ordinal);
        var nodes = CadProceduralItemOwnership.AffectedObjects(procedural)
            .Where(pair => pair.Value.Any(objectIds.Contains))
            .Select(pair => pair.Key)
            .ToHashSet(StringComparer.Ordinal);
        // changed becomes true whenever Add inserts a new id, which forces another pass.
        bool changed;
        do
        {
            changed = false;
            foreach (var node in procedural.Program.Nodes.Where(node => nodes.Contains(node.Id)))
                foreach (var dependency in node.Dependencies) changed |= nodes.Add(dependency);
        } while (changed);
        return nodes;
    }
}
