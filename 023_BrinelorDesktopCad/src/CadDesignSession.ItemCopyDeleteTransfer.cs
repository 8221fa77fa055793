/*
 * Provides item-level edits on the design session. It copies a plain item together with its
 * objects, groups and B-rep sources, deletes a plain or generated item, and moves a root group or
 * a set of objects into another item. It also reports which owner restricts manufacturing for a
 * selection. Each edit reads Document once as its source and validates locks, group structure and
 * assembly links against it. It then builds the next document with with-expressions and ends in at
 * most one Commit, so every refusal throws before the document changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public CadDesignItem CopyItem(Guid itemId)
    {
        EnsureNoCommandCandidate();
        // Procedural and assembly documents are refused, because this path rewrites only items,
        // objects, groups and B-rep sources.
        var source = Document; if (source.Procedural is not null || source.Assembly is not null) throw new InvalidOperationException("生成或装配物品请使用对应的完整复制入口。");
        var item = Items.Single(x => x.Id == itemId); var objectIds = source.Objects.Where(x => x.ItemId == itemId).Select(x => x.Id).ToHashSet(); var groups = source.Groups.Where(x => x.MemberObjectIds.Any(objectIds.Contains)).ToArray();
        // A group can be copied only if all its members belong to the item and its parent, if it
        // has one, is copied too. This keeps every lookup into ids defined.
        if (groups.Any(x => x.MemberObjectIds.Any(id => !objectIds.Contains(id)) || x.ParentGroupId is { } parent && groups.All(g => g.Id != parent))) throw new InvalidOperationException("物品包含跨件或不完整逻辑组，不能复制。");
        // Every object and group gets a fresh Guid. For example, objects A and B with group G{A,
        // B} become A2, B2 and G2{A2, B2}, and a parent group is remapped the same way. The copy
        // starts unlocked, with its assembly pose marked uninitialized.
        var ids = objectIds.Concat(groups.Select(x => x.Id)).ToDictionary(x => x, _ => Guid.NewGuid()); var copiedItem = item with { Id = Guid.NewGuid(), Name = item.Name + _documentNames().CopySuffix, IsLocked = false, AssemblyPoseInitialized = false };
        // The originals stay in place. The copies are appended and become the active item and the
        // selection, and each B-rep source of the item is copied onto its new object id.
        var next = source with { Items = Items.Append(copiedItem).ToArray(), ActiveItemId = copiedItem.Id, Objects = source.Objects.Concat(source.Objects.Where(x => objectIds.Contains(x.Id)).Select(x => x with { Id = ids[x.Id], ItemId = copiedItem.Id })).ToArray(), Groups = source.Groups.Concat(groups.Select(x => x with { Id = ids[x.Id], ParentGroupId = x.ParentGroupId is { } parent ? ids[parent] : null, MemberObjectIds = x.MemberObjectIds.Select(id => ids[id]).ToArray() })).ToArray(), SelectedObjectIds = objectIds.Select(id => ids[id]).ToHashSet(), Brep = source.Brep is null ? null : source.Brep with { Sources = source.Brep.Sources.Concat(source.Brep.Sources.Where(x => x.ItemId == itemId).Select(x => CadBrepIdentity.Copy(x, source.ProjectId, copiedItem.Id, ids[x.ObjectId]))).ToArray() } };
        Commit(next); return copiedItem;
    }
    public void DeleteItem(Guid itemId)
    {
        EnsureNoCommandCandidate();
        CadDocument next = Document;
        if (next.Procedural is not null) throw new InvalidOperationException("生成物品具有模板或特征来源，请先解除依赖。");
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能删除。");
        // The neighbours are the other ends of every connection in which the item is the parent or
        // the child. A locked neighbour refuses the deletion; otherwise the item is unregistered,
        // with references removed, from the working copy.
        if (next.Assembly?.Occurrences.Any(x => x.Id == itemId) == true)
        {
            var connected = next.Assembly.Connections.Where(x => x.ParentId == itemId || x.ChildId == itemId).Select(x => x.ParentId == itemId ? x.ChildId : x.ParentId).ToHashSet();
            if (Items.Any(x => connected.Contains(x.Id) && x.IsLocked)) throw new InvalidOperationException("删除会改动已锁定物品的装配关系，请先解锁或解除连接。");
            next = CadAssemblyService.Unregister(next, itemId, removeReferences: true);
        }
        var removed = next.Objects.Where(x => x.ItemId == itemId).Select(x => x.Id).ToHashSet();
        // A group that holds members both inside and outside the item is refused. After this
        // check, every group that touches the item lies wholly inside it and is removed.
        if (next.Groups.Any(x => x.MemberObjectIds.Any(removed.Contains) && x.MemberObjectIds.Any(id => !removed.Contains(id)))) throw new InvalidOperationException("逻辑组跨物品引用，不能删除部分成员。");
        var removedGroups = next.Groups.Where(x => x.MemberObjectIds.Any(removed.Contains)).Select(x => x.Id).ToHashSet();
        // A kept group whose parent is removed is refused. For example, if G1 is removed while its
        // child G2 holds only members of another item, the deletion throws.
        if (next.Groups.Any(x => !removedGroups.Contains(x.Id) && x.ParentGroupId is { } parent && removedGroups.Contains(parent))) throw new InvalidOperationException("其它组依赖所删物品，不能删除。");
        var items = Items.Where(x => x.Id != itemId).ToArray();
        if (items.Length == 0) items = [new CadDesignItem(Guid.NewGuid(), NextItemName([]), TorviNia.Core.Models.CadPartPurpose.Printed, CadRigidPose.Identity)];
        Commit(next with { Items = items, ActiveItemId = PreserveActiveItem(next, items),
            Brep = RemoveBrepSources(next.Brep, removed), Objects = next.Objects.Where(x => !removed.Contains(x.Id)).ToArray(), Groups = next.Groups.Where(x => !removedGroups.Contains(x.Id)).ToArray(), SelectedObjectIds = new HashSet<Guid>() });
    }
    // Deletes one generated item: the program nodes whose outputs are the item's objects go, the
    // program is re-evaluated on a base document without the item (the form DeleteInternalTwinBlockAsync
    // uses). The first body of this method stands in CadDesignSession.Procedural.cs (left out).
    public async Task DeleteProceduralItemAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        EnsureNoCommandCandidate();
        var source = Document;
        if (source.Procedural is not { } state) throw new InvalidOperationException("当前文档不包含生成物品依赖。");
        if (Items.Single(item => item.Id == itemId).IsLocked) throw new InvalidOperationException("锁定生成物品不能删除。");
        if (Items.Count <= 1) throw new InvalidOperationException("文档必须至少保留一个物品。");
        // Owned objects are collected from both the live document and the procedural base
        // document.
        var owned = source.Objects.Concat(state.BaseDocument.Objects).Where(obj => obj.ItemId == itemId).Select(obj => obj.Id).ToHashSet();
        var affected = CadProceduralItemOwnership.AffectedObjects(state);
        // A feature counts as private when the set of objects it affects overlaps the owned set.
        // For example, a feature F1 that affects {o1}, where o1 is owned, is private.
        var privateIds = affected.Where(pair => pair.Value.Overlaps(owned)).Select(pair => pair.Key).ToHashSet();
        if (privateIds.Count == 0) throw new InvalidOperationException("指定物品没有生成物品特征。");
        // A feature outside the private set that depends on a private feature, or a private feature
        // that also changes other items, would be left dangling: refused, naming those features.
        var sharedInputIds = state.Program.Nodes.Where(node => !privateIds.Contains(node.Id) && node.Dependencies.Any(privateIds.Contains)).Select(node => node.Id)
            .Concat(privateIds.Where(id => !affected[id].IsSubsetOf(owned))).ToArray();
        // For example, a private feature F2 that affects {o1, o9}, where o9 belongs to another
        // item, is not a subset of owned. F2 is listed here and the deletion throws.
        if (sharedInputIds.Length > 0) throw new InvalidOperationException($"模板共享依赖仍被外部特征引用：{string.Join(", ", sharedInputIds)}。");
        var remainingItems = Items.Where(item => item.Id != itemId).ToArray();
        // The private nodes are dropped from the program. The base document loses the owned
        // objects and every group that has an owned member, and the program is then replayed on
        // that base.
        var program = state.Program with { Nodes = state.Program.Nodes.Where(node => !privateIds.Contains(node.Id)).ToArray() };
        var baseline = state.BaseDocument with { Items = remainingItems, ActiveItemId = PreserveActiveItem(source, remainingItems), SelectedObjectIds = new HashSet<Guid>(),
            Objects = state.BaseDocument.Objects.Where(obj => !owned.Contains(obj.Id)).ToArray(),
            Groups = state.BaseDocument.Groups.Where(group => !group.MemberObjectIds.Any(owned.Contains)).ToArray() };
        await using var worker = new DesktopCadGeometryWorker.EvaluationScope(null, null);
        var executors = worker.Executors;
        // Each executor is wrapped so that this method's cancellation token reaches the boolean
        // and profile work.
        var evaluated = await CadProceduralEvaluator.EvaluateAsync(baseline, program, state,
            executors.Boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => executors.Boolean(editor, operation, ids, cancellationToken)),
            executors.Profile is null ? null : new CadOperationProfileExecutor((profile, name, role, transform) => executors.Profile(profile, name, role, transform, cancellationToken)),
            state.EnvironmentFingerprint, executors.Advanced, cancellationToken: cancellationToken);
        // A failed or cancelled replay, or a document changed meanwhile, leaves the document unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(source, Document)) throw new InvalidOperationException("删除生成期间工程已改变。");
        // Only the assembly of the unregistered copy is kept. The evaluated document supplies
        // everything else, with DesignData taken back from the source.
        var assembly = source.Assembly?.Occurrences.Any(part => part.Id == itemId) == true ? CadAssemblyService.Unregister(source, itemId, true).Assembly : source.Assembly;
        Commit(evaluated.Document with { Assembly = assembly, DesignData = source.DesignData }, null, "human", null, null, false);
    }
    public void TransferGroupToItem(Guid groupId, Guid targetItemId)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate();
        var source = Document;
        var group = source.Groups.Single(item => item.Id == groupId);
        if (group.ParentGroupId is not null) throw new InvalidOperationException("内层组不能脱离根组单独转移。");
        var subtree = new HashSet<Guid> { groupId };
        // Descendants are collected level by level. Each pass adds the groups whose parent is
        // already collected and stops once a pass finds nothing new, reaching at most sixteen
        // levels below the root.
        for (var pass = 0; pass < 16; pass++)
        {
            var nextGroups = source.Groups.Where(item => item.ParentGroupId is { } parentId && subtree.Contains(parentId)).Select(item => item.Id).ToArray();
            if (nextGroups.All(subtree.Contains)) break;
            subtree.UnionWith(nextGroups);
        }
        // Only the root group's own members move. Every subtree group must hold members drawn only
        // from that set, no group outside the subtree may share a member, and no subtree group or
        // member object may be locked.
        var members = group.MemberObjectIds.ToHashSet();
        if (members.Count == 0
            || source.Groups.Any(item => !subtree.Contains(item.Id) && item.MemberObjectIds.Any(members.Contains))
            || source.Groups.Any(item => subtree.Contains(item.Id) && (item.IsLocked || item.MemberObjectIds.Any(id => !members.Contains(id))))
            || source.Objects.Any(item => members.Contains(item.Id) && item.IsLocked)) throw new InvalidOperationException("根组缺少完整成员、仍被外部组引用或包含锁定内容。");
        var next = PrepareItemTransfer(source, members, targetItemId, false);
        Commit(next, changeSource: "human", transferredObjectIds: members);
    }
    public async Task<Guid> TransferContentToItemAsync(IEnumerable<Guid> objectIds, Guid? targetItemId, CancellationToken cancellationToken = default)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate();
        var source = Document; ArgumentNullException.ThrowIfNull(objectIds);
        var members = objectIds.ToHashSet();
        // Duplicate ids collapse in the set. An empty set, or an id that is not in the document,
        // is an argument error.
        if (members.Count == 0 || !members.IsSubsetOf(source.Objects.Select(item => item.Id))) throw new ArgumentException("转移对象必须属于当前文档。", nameof(objectIds));
        if (source.Objects.Any(item => members.Contains(item.Id) && item.IsLocked)) throw new InvalidOperationException("锁定对象不能转移。");
        // This checks the lock state of items that hold the moved objects.
        if (Document.Items?.Any(item => item.IsLocked && Document.Objects.Any(o => o.ItemId == item.Id && members.Contains(o.Id))) == true) throw new InvalidOperationException("包含锁定物体的物品不能接收转移。");
        // With no target, a new manufactured part at identity pose receives the content (as TransferObjectsToItemAsync does).
        var newItem = targetItemId is null ? new CadDesignItem(Guid.NewGuid(), NextItemName(source.Items ?? []), CadPartPurpose.Printed, CadRigidPose.Identity) : null;
        var next = PrepareItemTransfer(newItem is null ? source : source with { Items = source.Items!.Append(newItem).ToArray() }, members, targetItemId ?? newItem!.Id, true);
        // The result is the one item that holds any moved object. Single throws if the moved
        // objects end up in more than one item, or in none.
        var newItemId = next.Items.Single(item => next.Objects.Any(o => o.ItemId == item.Id && members.Contains(o.Id))).Id;
        if (newItemId != (targetItemId ?? Guid.Empty)) Commit(next, changeSource: "human", transferredObjectIds: members);
        return newItemId;
    }

    public (string Name, IReadOnlyList<string> Restrictions)? ManufacturingRestrictedOwner(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        var document = Document;
        var selectedIds = objectIds.ToArray();
        // A frozen-template owner takes precedence and returns its restrictions, or an empty list
        // if it has no frozen template.
        var restricted = CadFrozenRestrictionException.RestrictedOwner(document, selectedIds);
        if (restricted is not null) return (restricted.Name, restricted.FrozenTemplate?.ManufacturingRestrictions ?? Array.Empty<string>());
        var selected = selectedIds.ToHashSet();
        // Objects without an item are ignored. The bushing, split-collar and engineering checks
        // then run in that order, and the first non-null result is returned, or null if none
        // matches.
        var itemIds = document.Objects.Where(item => selected.Contains(item.Id) && item.ItemId.HasValue).Select(item => item.ItemId!.Value).ToHashSet();
        return BushingRestrictedInstanceOwner(itemIds)
            ?? SplitCollarRestrictedInstanceOwner(itemIds)
            ?? EngineeringRestrictedInstanceOwner(itemIds);
    }

    private (string Name, IReadOnlyList<string> Restrictions)? EngineeringRestrictedInstanceOwner(IReadOnlySet<Guid> itemIds)
    {
        // Only part sets whose template passes the engineering size policy count. The first output
        // in part-set order that belongs to a selected item wins. It is named after that item, or
        // after the output if the item is absent.
        foreach (var instance in PartSets.Where(instance => EngineeringSizePolicy.AppliesTo(instance.Instance.TemplateId)))
        {
            var output = instance.Instance.Outputs.FirstOrDefault(candidate => itemIds.Contains(candidate.ItemId));
            if (output is not null) return (Items.FirstOrDefault(item => item.Id == output.ItemId)?.Name ?? output.Name, Array.Empty<string>());
        }
        return null;
    }
}
