using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public CadDesignItem CopyItem(Guid itemId)
    {
        EnsureNoCommandCandidate();
        // Generated and assembly documents carry dependencies this shallow copy would not rebuild.
        // They are refused here.
        var source = Document; if (source.Procedural is not null || source.Assembly is not null) throw new InvalidOperationException("生成或装配物品请使用对应的完整复制入口。");
        var item = Items.Single(x => x.Id == itemId); var objectIds = source.Objects.Where(x => x.ItemId == itemId).Select(x => x.Id).ToHashSet(); var groups = source.Groups.Where(x => x.MemberObjectIds.Any(objectIds.Contains)).ToArray();
        // A group is copied only when all its members belong to this item and its parent group is
        // copied too. Otherwise the copied ids would point at objects or groups outside the copy.
        if (groups.Any(x => x.MemberObjectIds.Any(id => !objectIds.Contains(id)) || x.ParentGroupId is { } parent && groups.All(g => g.Id != parent))) throw new InvalidOperationException("物品包含跨件或不完整逻辑组，不能复制。");
        // Each copied object and group gets a fresh id. This map is then used to rewrite member
        // lists, parent links and B-rep sources consistently.
        var ids = objectIds.Concat(groups.Select(x => x.Id)).ToDictionary(x => x, _ => Guid.NewGuid()); var copiedItem = item with { Id = Guid.NewGuid(), Name = item.Name + _documentNames().CopySuffix, IsLocked = false, AssemblyPoseInitialized = false };
        // Originals stay in place and copies are appended. The new item becomes active, and its
        // copied objects become the selection.
        var next = source with { Items = Items.Append(copiedItem).ToArray(), ActiveItemId = copiedItem.Id, Objects = source.Objects.Concat(source.Objects.Where(x => objectIds.Contains(x.Id)).Select(x => x with { Id = ids[x.Id], ItemId = copiedItem.Id })).ToArray(), Groups = source.Groups.Concat(groups.Select(x => x with { Id = ids[x.Id], ParentGroupId = x.ParentGroupId is { } parent ? ids[parent] : null, MemberObjectIds = x.MemberObjectIds.Select(id => ids[id]).ToArray() })).ToArray(), SelectedObjectIds = objectIds.Select(id => ids[id]).ToHashSet(), Brep = source.Brep is null ? null : source.Brep with { Sources = source.Brep.Sources.Concat(source.Brep.Sources.Where(x => x.ItemId == itemId).Select(x => CadBrepIdentity.Copy(x, source.ProjectId, copiedItem.Id, ids[x.ObjectId]))).ToArray() } };
        Commit(next); return copiedItem;
    }
    public void DeleteItem(Guid itemId)
    {
        EnsureNoCommandCandidate();
        CadDocument next = Document;
        if (next.Procedural is not null) throw new InvalidOperationException("生成物品具有模板或特征来源，请先解除依赖。");
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能删除。");
        if (next.Assembly?.Occurrences.Any(x => x.Id == itemId) == true)
        {
            var connected = next.Assembly.Connections.Where(x => x.ParentId == itemId || x.ChildId == itemId).Select(x => x.ParentId == itemId ? x.ChildId : x.ParentId).ToHashSet();
            // Unregistering changes connections on both sides. Deletion is refused when any
            // connected item is locked.
            if (Items.Any(x => connected.Contains(x.Id) && x.IsLocked)) throw new InvalidOperationException("删除会改动已锁定物品的装配关系，请先解锁或解除连接。");
            next = CadAssemblyService.Unregister(next, itemId, removeOccurrence: true);
        }
        var removed = next.Objects.Where(x => x.ItemId == itemId).Select(x => x.Id).ToHashSet();
        // Deleting only part of a group's members would leave a group referring to objects that no
        // longer exist.
        if (next.Groups.Any(x => x.MemberObjectIds.Any(removed.Contains) && x.MemberObjectIds.Any(id => !removed.Contains(id)))) throw new InvalidOperationException("逻辑组跨物品引用，不能删除部分成员。");
        var removedGroups = next.Groups.Where(x => x.MemberObjectIds.Any(removed.Contains)).Select(x => x.Id).ToHashSet();
        // A child group whose parent is being removed would be left orphaned.
        if (next.Groups.Any(x => !removedGroups.Contains(x.Id) && x.ParentGroupId is { } parent && removedGroups.Contains(parent))) throw new InvalidOperationException("其它组依赖所删物品，不能删除。");
        var items = Items.Where(x => x.Id != itemId).ToArray();
        // A document always keeps at least one item. Deleting the last one replaces it with a new
        // empty main-body item.
        if (items.Length == 0) items = [new CadDesignItem(Guid.NewGuid(), NextItemName(), TorviNia.Core.Models.CadPartPurpose.MainBody, CadRigidPose.Identity)];
        Commit(next with { Items = items, ActiveItemId = PreserveActiveItem(next, items),
            Brep = RemoveBrepSources(next.Brep, removed), Objects = next.Objects.Where(x => !removed.Contains(x.Id)).ToArray(), Groups = next.Groups.Where(x => !removedGroups.Contains(x.Id)).ToArray(), SelectedObjectIds = new HashSet<Guid>() });
    }
    public async Task DeleteProceduralItemAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        EnsureNoCommandCandidate();
        var source = Document;
        if (source.Procedural is not { } state) throw new InvalidOperationException("当前文档不包含生成物品依赖。");
        if (source.Items.Single(item => item.Id == itemId).IsLocked) throw new InvalidOperationException("锁定生成物品不能删除。");
        // Unlike DeleteItem, this method never creates a replacement item, so deleting the last
        // item is refused.
        if (Items.Count <= 1) throw new InvalidOperationException("文档必须至少保留一个物品。");
        if (state.Features.FirstOrDefault(feature => feature.ItemId == itemId) is not { } node) throw new InvalidOperationException("指定物品没有生成物品特征。");
        if (IsItemnameplateItem(source, node))
        {
            await DeleteNameplateItemAsync(source, state, itemId, node, cancellationToken);
            return;
        }
        if (IsDragGlasGlassItem(source, node))
        {
            UpdateDragGlasGlassInstance(source, state, itemId, glass: null, cancellationToken);
            return;
        }
        if (IsCircularFlange3DItem(source, node))
        {
            UpdateCircularFlange3DInstance(source, state, itemId, flange: null, cancellationToken);
            return;
        }
        // Bushing hosts and circular-flange hosts route their private features differently. Every
        // other generated item is treated as a circular flange chain here.
        var privateIds = (IsBushingHostItem(source, node) ? BushingRoutedFeatureIds(state, node.Id) : CircularFlangeRoutedFeatureIds(state, node.Id)).ToHashSet();
        if (privateIds.Count == 0) throw new InvalidOperationException("指定物品没有模板私有依赖链。");
        // A feature outside the private set that depends on a private feature would be left
        // dangling. The deletion is refused and those feature ids are listed instead.
        var sharedInputIds = state.Features.Where(feature => feature.Dependencies.Any(privateIds.Contains)).Select(feature => feature.Id).Except(privateIds).ToArray();
        if (sharedInputIds.Length > 0) throw new InvalidOperationException($"模板共享依赖仍被外部特征引用：{string.Join(", ", sharedInputIds)}。");
        // Surviving features are renumbered from 1 in their old order. For example, orders 1, 3
        // and 4 become 1, 2 and 3.
        var kept = state.Features.Where(feature => !privateIds.Contains(feature.Id)).OrderBy(feature => feature.Order).Select((f, i) => f with { Order = i + 1 }).ToArray();
        var remainingObjects = source.Objects.Where(obj => obj.ProceduralFeatureId is not { } gid || !privateIds.Contains(gid)).ToArray();
        var remainingObjectIds = remainingObjects.Select(obj => obj.Id).ToHashSet();
        // Groups are kept by matching their own Id against surviving object ids, so a group
        // survives only when an object with the same Id also survives. Members are then trimmed to
        // surviving objects.
        var remainingGroups = source.Groups.Where(group => remainingObjectIds.Contains(group.Id)).Select(group => group with { MemberObjectIds = group.MemberObjectIds.Where(remainingObjectIds.Contains).ToArray() }).ToArray();
        var remainingItems = source.Items.Where(item => item.Id != itemId).Select(item => item with
        {
            FeatureIds = item.FeatureIds.Where(id => !privateIds.Contains(id)).ToArray(),
            GroupIds = item.GroupIds.Where(id => remainingGroups.Any(group => group.Id == id)).ToArray()
        }).ToArray();
        var newState = new CadProceduralState(state.Version, kept, state.RootFeatureIds.Where(id => !privateIds.Contains(id)).ToArray());
        var request = source.ProceduralTemplateRequest is { } storedRequest ? InstantiationRequest(source, storedRequest, state, store: false) : null;
        // The document is rebuilt from the pruned state before anything is committed. A failed or
        // cancelled replay leaves the document unchanged.
        var revision = await ReplayDocumentAsync(request, newState, remainingItems, remainingObjects, remainingGroups, cancellationToken);
        CommitDeletion();
        return;

        void CommitDeletion() =>
            Commit(Document with
            {
                RevisionId = revision.RevisionId,
                Objects = revision.Objects,
                Items = revision.Items,
                Groups = revision.Groups,
                ProceduralTemplate = revision.ProceduralTemplate,
                ProceduralTemplateRequest = revision.ProceduralTemplateRequest,
                Brep = revision.Brep,
                Mesh = revision.Mesh,
                ManufacturingValidation = revision.ManufacturingValidation,
                ProceduralInvalidation = revision.ProceduralInvalidation,
                Procedural = revision.Procedural,
                ActiveItemId = remainingItems.Select(item => item.Id).Contains(ActiveItemId ?? itemId) ? (ActiveItemId == itemId ? remainingItems[0].Id : ActiveItemId) : remainingItems[0].Id,
            });
    }
    private async Task DeleteNameplateItemAsync(CadDocument source, CadProceduralState state, Guid itemId, CadFeatureNode node, CancellationToken cancellationToken)
    {
        if (source.ProceduralTemplateRequest is not { } stored || NameplateInstance.TryRead(source.ProceduralTemplateRequest) is not { } current) throw new InvalidOperationException("文档缺少铭牌实例化元数据。");
        // This has one entry per text item, in the same order as TextItemIds and Texts. Index i
        // matches across all three arrays.
        var textNodes = current.TextItemIds.Select((id, i) => state.Features.FirstOrDefault(feature => feature.ItemId == id)).ToArray();
        if (textNodes.Any(n => n is null)) throw new InvalidOperationException("铭牌文字特征不完整。");
        if (current.TextItemIds.Length <= 1) throw new InvalidOperationException("铭牌必须至少保留一个文字。");
        // Texts is filtered by the position of each TextItemIds entry, so the two arrays must have
        // equal length.
        var texts = current.Texts.Where((_, i) => current.TextItemIds[i] != itemId).ToArray();
        var parameters = new Dictionary<string, string>(current.Parameters, StringComparer.Ordinal) { ["text_count"] = texts.Length.ToString(CultureInfo.InvariantCulture) };
        // Text parameters are renumbered from 1 with no gaps. Removing text 2 of 3 moves the old
        // text 3 to text_2_*, and text_count becomes 2.
        for (var i = 0; i < texts.Length; i++) { var n = i + 1; parameters[$"text_{n}_content"] = texts[i].Content; parameters[$"text_{n}_rotation"] = texts[i].Rotation.ToString(CultureInfo.InvariantCulture); parameters[$"text_{n}_scale"] = texts[i].Scale.ToString(CultureInfo.InvariantCulture); }
        var ids = current.TextItemIds.Where(id => id != itemId).ToArray();
        // The replay state holds only the features of the remaining texts, and its single root is
        // the grid feature.
        var privateState = new CadProceduralState(state.Version, state.Features.Where(feature => feature != node && textNodes.Any(text => text != node && text!.Id == feature.Id)).OrderBy(feature => feature.Order).Select((feature, i) => feature with { Order = i + 1 }).ToArray(), ["nameplate_text_grid"]);
        var rebuildItems = source.Items.Where(item => item.ProceduralFeatureId == node.Id || ids.Contains(item.ProceduralFeatureId ?? item.Id)).ToArray();
        var remainingItems = source.Items.Where(item => item.Id != itemId).Select(item => item with { FeatureIds = item.FeatureIds.Where(id => id != node.Id).ToArray() }).ToArray();
        var remainingObjects = source.Objects.Where(obj => obj.ProceduralFeatureId != node.Id).ToArray();
        var remainingGroups = source.Groups.Where(group => remainingObjects.Any(obj => obj.Id == group.Id)).Select(group => group with { MemberObjectIds = group.MemberObjectIds.Where(id => remainingObjects.Any(obj => obj.Id == id)).ToArray() }).ToArray();
        var revision = await ReplayDocumentAsync(new InstantiationRequest(NameplateDefinition.TemplateId, NameplateDefinition.TemplateVersion, parameters, BuildNameplateReplayFonts(source, texts.Length)), privateState, remainingItems, remainingObjects, remainingGroups, cancellationToken, rebuildItems);
        // If the deleted text item was active, activation moves to the first item of the rebuilt
        // revision.
        Commit(source with { RevisionId = revision.RevisionId, Objects = revision.Objects, Items = revision.Items, Groups = revision.Groups, ProceduralTemplate = revision.ProceduralTemplate, ProceduralTemplateRequest = revision.ProceduralTemplateRequest, Brep = revision.Brep, Mesh = revision.Mesh, ManufacturingValidation = revision.ManufacturingValidation, ProceduralInvalidation = revision.ProceduralInvalidation, Procedural = revision.Procedural, ActiveItemId = ActiveItemId == itemId ? revision.Items[0].Id : ActiveItemId });
    }
    public void TransferGroupToItem(Guid groupId, Guid targetItemId)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate();
        var source = Document;
        var group = source.Groups.Single(item => item.Id == groupId);
        if (group.ParentGroupId is not null) throw new InvalidOperationException("内层组不能脱离根组单独转移。");
        var subtree = new HashSet<Guid> { groupId };
        // This walk goes down at most 16 levels of nesting. It stops early once a pass adds no new
        // child group.
        for (var pass = 0; pass < 16; pass++)
        {
            var nextGroups = source.Groups.Where(item => item.ParentGroupId is { } parentId && subtree.Contains(parentId)).Select(item => item.Id).ToArray();
            if (nextGroups.All(subtree.Contains)) break;
            subtree.UnionWith(nextGroups);
        }
        var members = group.MemberObjectIds.ToHashSet();
        // A root group moves only with its whole subtree. Every subtree group must be unlocked and
        // hold only the root's members, and no outside group may share those members.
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
        if (members.Count == 0 || !members.IsSubsetOf(source.Objects.Select(item => item.Id))) throw new ArgumentException("转移对象必须属于当前文档。", nameof(objectIds));
        if (source.Objects.Any(item => members.Contains(item.Id) && item.IsLocked)) throw new InvalidOperationException("锁定对象不能转移。");
        var context = await EffectiveLockContextAsync(cancellationToken);
        // This checks the lock state of items that hold the moved objects, using the current
        // document rather than the snapshot taken before the await.
        if (context.IsItemLocked(Document, item => members.Contains(item.Id))) throw new InvalidOperationException("包含锁定物体的物品不能接收转移。");
        var next = PrepareItemTransfer(source, members, targetItemId, true);
        // Exactly one item must own the moved objects after preparation. When no target is given,
        // this is the item created by the transfer.
        var newItemId = next.Items.Single(item => next.Objects.Any(o => o.ItemId == item.Id && members.Contains(o.Id))).Id;
        // Nothing is committed when the owner is the requested target itself. A null target
        // compares against Guid.Empty.
        if (newItemId != (targetItemId ?? Guid.Empty)) Commit(next, changeSource: "human", transferredObjectIds: members);
        return newItemId;
    }

    public (string Name, IReadOnlyList<string> Restrictions)? ManufacturingRestrictedOwner(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        var document = Document;
        var selectedIds = objectIds.ToArray();
        // An owner with a frozen template takes precedence. The instance-based checks run only
        // when no frozen owner is found.
        var restricted = CadFrozenRestrictionException.RestrictedOwner(document, selectedIds);
        if (restricted is not null) return (restricted.Name, restricted.FrozenTemplate?.ManufacturingRestrictions ?? Array.Empty<string>());
        var selected = selectedIds.ToHashSet();
        var itemIds = document.Objects.Where(item => selected.Contains(item.Id) && item.ItemId.HasValue).Select(item => item.ItemId!.Value).ToHashSet();
        // Checks run in order: bushing, then split collar, then engineering. The first owner found
        // is returned.
        return BushingRestrictedInstanceOwner(itemIds)
            ?? SplitCollarRestrictedInstanceOwner(itemIds)
            ?? EngineeringRestrictedInstanceOwner(itemIds);
    }

    private (string Name, IReadOnlyList<string> Restrictions)? EngineeringRestrictedInstanceOwner(IReadOnlySet<Guid> itemIds)
    {
        foreach (var instance in PartSets.Where(instance => EngineeringSizePolicy.AppliesTo(instance.Instance.TemplateId)))
        {
            var output = instance.Instance.Outputs.FirstOrDefault(candidate => itemIds.Contains(candidate.ItemId));
            // The item's current name is preferred, and the output's own name is used when the
            // item no longer exists. Engineering owners report no restriction texts.
            if (output is not null) return (Items.FirstOrDefault(item => item.Id == output.ItemId)?.Name ?? output.Name, Array.Empty<string>());
        }
        return null;
    }
}
