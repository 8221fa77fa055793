/*
 * Builds a new document with a template fragment inserted; the source document is never modified.
 * ReplaceCurrent returns the fragment itself as a whole new document under one fresh item. NewItem
 * with a part set of several objects gives each object its own item. Otherwise the fragment goes
 * into one item: for NewItem this is a reused initial item or a new one, and for other modes it is
 * the active item, whose contents ReplaceItem deletes first. Except for ReplaceCurrent, objects
 * are bound to their item, transformed through its source frame, and re-evaluated as a fragment
 * insertion.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<CadDocument> InsertTemplateInstanceAsync(
        CadDocument source,
        CadTemplateInsertMode mode,
        CadDocument fragment,
        bool partSet,
        CancellationToken token)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        if (source.Procedural is { } sourceProcedural)
        {
            // This check also applies to ReplaceCurrent, even though that mode discards the
            // source.
            CadProceduralEvaluator.EnsureEditable(sourceProcedural, source);
        }
        var target = source;
        CadDesignItem item;
        if (mode == CadTemplateInsertMode.ReplaceCurrent)
        {
            // Items may be null, hence the `== true`. Lock state on any item, object or group
            // blocks a whole-document replacement.
            if (source.Items?.Any(static x => x.IsLocked) == true ||
                source.Objects.Any(static x => x.IsLocked) ||
                source.Groups.Any(static x => x.IsLocked))
            {
                throw new InvalidOperationException("整工程替换包含锁定内容，请先明确解除锁定。");
            }
            // The name is computed against an empty list because the replacement keeps none of the
            // source's items.
            item = new(Guid.NewGuid(), NextItemName(Array.Empty<CadDesignItem>()), CadPartPurpose.Printed, CadRigidPose.Identity);
            // The replacement keeps the source's project id, drops any assembly and is returned
            // without re-evaluation.
            var replacement = fragment with
            {
                ProjectId = source.ProjectId,
                Items = [item],
                ActiveItemId = item.Id,
                Objects = fragment.Objects.Select(x => x with { ItemId = item.Id }).ToArray(),
                Assembly = null
            };
            return replacement;
        }
        // `&` binds tighter than `&&`, so this reads as (NewItem and partSet) and more than one
        // object. A single object falls through to the one-item path below.
        if (mode == CadTemplateInsertMode.NewItem & partSet && fragment.Objects.Count > 1)
        {
            var items = (source.Items ?? []).ToList();
            var initial = GetUnusedInitialTemplateItem(source);
            var partItems = new CadDesignItem[fragment.Objects.Count];
            for (var i = 0; i < partItems.Length; i++)
            {
                // Unnamed objects get a name computed from the list as it grows, including parts
                // added earlier in this loop.
                var itemName = string.IsNullOrWhiteSpace(fragment.Objects[i].Name) ? NextItemName(items) : fragment.Objects[i].Name.Trim();
                // Only object 0 may reuse the unused initial item, and it is replaced at its
                // existing index. For example, with three objects, object 0 renames the initial
                // item and objects 1 and 2 get appended items.
                if (i == 0 && initial is not null)
                {
                    partItems[i] = initial with { Name = itemName };
                    items[items.FindIndex(x => x.Id == initial.Id)] = partItems[i];
                }
                else
                {
                    partItems[i] = new CadDesignItem(Guid.NewGuid(), itemName, CadPartPurpose.Printed, CadRigidPose.Identity);
                    items.Add(partItems[i]);
                }
            }
            target = target with { Items = items.ToArray(), ActiveItemId = partItems[0].Id };
            if (target.Procedural is { } targetProcedural)
            {
                // The procedural base document's item list and active id are kept in step with the
                // document's.
                target = target with { Procedural = targetProcedural with { BaseDocument = targetProcedural.BaseDocument with { Items = target.Items, ActiveItemId = target.ActiveItemId } } };
            }
            fragment = fragment with
            {
                Objects = fragment.Objects.Select((x, index) => x with
                {
                    ItemId = partItems[index].Id,
                    Transform = DesktopItemProjection.Transform(x.Transform, partItems[index].SourceFrame)
                }).ToArray()
            };
            return await ReevaluateFragmentInsertionAsync(CadEditor.CreateFragmentInsertion(target, fragment), token);
        }
        if (mode == CadTemplateInsertMode.NewItem)
        {
            var initial = GetUnusedInitialTemplateItem(source);
            if (initial is not null)
            {
                item = initial;
                // Reusing the initial item changes only the active id; the item list stays as it
                // is.
                target = source with { ActiveItemId = item.Id };
            }
            else
            {
                item = new(Guid.NewGuid(), NextItemName(source.Items ?? []), CadPartPurpose.Printed, CadRigidPose.Identity);
                target = source with { Items = (source.Items ?? []).Append(item).ToArray(), ActiveItemId = item.Id };
            }
        }
        else
        {
            // SingleOrDefault also throws if two items share the active id.
            item = source.Items?.SingleOrDefault(x => x.Id == source.ActiveItemId) ?? throw new InvalidOperationException("请先明确进入一个物品，或选择新建物品。");
            if (item.IsLocked || source.Objects.Any(x => x.ItemId == item.Id && x.IsLocked)) throw new InvalidOperationException("目标物品包含锁定内容，不能插入或替换模板。");
            var oldIds = source.Objects.Where(x => x.ItemId == item.Id).Select(x => x.Id).ToHashSet();
            // Refuses when any feature node tied to the item's current objects is a template node.
            if (DesktopItemOutputEligibility.RelatedFeatureNodeIds(source, oldIds) is var replacementRelated
                && source.Procedural?.Program.Nodes.Any(x => replacementRelated.Contains(x.Id) && x.IsTemplateNode) == true)
                throw new InvalidOperationException("目标物品由模板控制，请选择新建物品或修改原模板参数。");
            if (mode == CadTemplateInsertMode.ReplaceItem)
            {
                var scope = CreateItemBatchSession(source);
                if (source.Procedural is null)
                    scope.DeleteItem(item.Id);
                else await scope.DeleteProceduralItemAsync(item.Id, token);
                // The deletion result supplies the objects, but the source's items, assembly and
                // active id are restored, so the item stays and only its contents go.
                target = scope.Document with
                {
                    Items = source.Items,
                    ActiveItemId = item.Id,
                    Assembly = source.Assembly
                };
            }
        }
        if (target.Procedural is { } procedural)
        {
            target = target with { Procedural = procedural with { BaseDocument = procedural.BaseDocument with { Items = target.Items, ActiveItemId = target.ActiveItemId } } };
        }
        // In Insert mode the item's existing objects remain and the fragment is added alongside
        // them.
        fragment = fragment with
        {
            Objects = fragment.Objects.Select(x => x with
            {
                ItemId = item.Id,
                Transform = DesktopItemProjection.Transform(x.Transform, item.SourceFrame)
            }).ToArray()
        };
        return await ReevaluateFragmentInsertionAsync(CadEditor.CreateFragmentInsertion(target, fragment), token);
    }
}
