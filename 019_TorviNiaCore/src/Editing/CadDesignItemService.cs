/*
 * Assigns every CAD object in a document to a design item and keeps that assignment consistent
 * across edits. Legacy documents without items are migrated. Without an assembly, every object
 * goes into one implicit container item. With an assembly, each occurrence becomes its own item,
 * and the procedural base document and feature caches are rewritten with the same owners. Edits
 * pass through BindNewObjects, which keeps existing objects with their prior owner, places new
 * objects in the active or only item, and then checks that locked items are unchanged. Validate
 * enforces the ownership invariants after migration and binding.
 */
using System.IO;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Editing;

public static class CadDesignItemService
{
    /// <summary>
    /// Only legal on a document with no items, no objects and no assembly. It adds one printed item
    /// at the identity pose and makes it the active item.
    /// </summary>
    public static CadDocument CreateEmpty(CadDocument source)
    {
        if (source.Items is not null || source.Objects.Count > 0 || source.Assembly is not null)
            throw new InvalidOperationException("默认空物品只适用于新空工程。");
        var item = new CadDesignItem(Guid.NewGuid(), "物品1", CadPartPurpose.Printed, CadRigidPose.Identity);
        return source with { Items = [item], ActiveItemId = item.Id };
    }

    public static CadDocument MigrateLegacy(CadDocument source)
    {
        // Documents that already carry items are only validated and returned unchanged.
        if (source.Items is not null) { Validate(source); return source; }
        List<CadDesignItem> items;
        Dictionary<Guid, Guid> owners;
        if (source.Assembly is null)
        {
            // With no assembly, every object is owned by one item flagged as a legacy implicit
            // container, so WithoutImplicitLegacyContainer can later recognise and remove it.
            var item = new CadDesignItem(Guid.NewGuid(), "物品1", CadPartPurpose.Printed, CadRigidPose.Identity) { LegacyImplicitContainer = true };
            var migrated = source with
            {
                Items = [item],
                ActiveItemId = item.Id,
                Objects = source.Objects.Select(x => x with { ItemId = item.Id }).ToArray()
            };
            migrated = AttachProceduralBase(source, migrated);
            Validate(migrated);
            return migrated;
        }

        // Each occurrence becomes an item that reuses the occurrence id, which Validate later
        // requires. Both the item's pose and its source frame come from the definition's source
        // frame.
        CadAssemblyService.Validate(source);
        var assembly = source.Assembly;
        items = assembly.Occurrences
            .Select(occurrence =>
            {
                var definition = assembly.Definitions.Single(x => x.Id == occurrence.DefinitionId);
                return new CadDesignItem(occurrence.Id, definition.Name, occurrence.Purpose, definition.SourceFrame)
                { SourceFrame = definition.SourceFrame, AssemblyPoseInitialized = true };
            })
            .ToList();
        // The owners map goes from object id to item id and is seeded from each definition's
        // output ids. Add throws if two occurrences list the same output.
        owners = [];
        foreach (var occurrence in assembly.Occurrences)
        foreach (var output in assembly.Definitions.Single(x => x.Id == occurrence.DefinitionId).OutputIds)
            owners.Add(output, occurrence.Id);
        // A group pulls its unowned members into the single item that already owns some of its
        // members. Example: group {A, B, C} with A owned by occurrence P gives assigned = [P], so
        // B and C also go to P. A group touching two occurrences throws.
        foreach (var group in source.Groups)
        {
            var assigned = group.MemberObjectIds.Where(owners.ContainsKey).Select(id => owners[id]).Distinct().ToArray();
            if (assigned.Length > 1) throw new InvalidDataException("旧装配的逻辑组跨越多个零件，无法无损迁移。");
            if (assigned.Length == 1)
                foreach (var id in group.MemberObjectIds)
                {
                    if (owners.TryGetValue(id, out var previous) && previous != assigned[0])
                        throw new InvalidDataException("旧装配包含冲突的组归属。");
                    owners[id] = assigned[0];
                }
        }

        // Objects that are still unowned, or a document with no occurrences at all, get one extra
        // printed item at the identity pose. Its name depends on which of the two cases applies.
        var orphans = source.Objects.Select(x => x.Id).Where(id => !owners.ContainsKey(id)).ToArray();
        if (orphans.Length > 0 || items.Count == 0)
        {
            var extra = new CadDesignItem(Guid.NewGuid(), items.Count == 0 ? "物品1" : "未登记内容", CadPartPurpose.Printed, CadRigidPose.Identity);
            items.Add(extra);
            foreach (var id in orphans) owners.Add(id, extra.Id);
        }

        // The active item is set only when exactly one item exists. owners[x.Id] cannot miss here,
        // because every orphan was added to owners above.
        var result = source with
        {
            Items = items.ToArray(),
            ActiveItemId = items.Count == 1 ? items[0].Id : null,
            Objects = source.Objects.Select(x => x with { ItemId = owners[x.Id] }).ToArray()
        };
        result = AttachProceduralBase(source, result);
        Validate(result);
        return result;
    }

    /// <summary>
    /// Reverses the implicit container, but only when there is no Brep, no assembly and exactly one
    /// item. That item must be flagged, equal to the default it was created as apart from its id,
    /// and own every object. The procedural base document is unwrapped recursively.
    /// </summary>
    internal static CadDocument WithoutImplicitLegacyContainer(CadDocument document)
    {
        if (document.Brep is not null || document.Assembly is not null || document.Items is not { Count: 1 }) return document;
        var item = document.Items[0];
        // Record equality compares every property, so a renamed, repurposed or moved item is kept
        // as a real item.
        if (!item.LegacyImplicitContainer ||
            item != new CadDesignItem(item.Id, "物品1", CadPartPurpose.Printed, CadRigidPose.Identity) { LegacyImplicitContainer = true } ||
            document.Objects.Any(x => x.ItemId != item.Id)) return document;
        return document with
        {
            Items = null,
            ActiveItemId = null,
            Objects = document.Objects.Select(x => x with { ItemId = null }).ToArray(),
            Procedural = document.Procedural is null ? null : document.Procedural with
            {
                BaseDocument = WithoutImplicitLegacyContainer(document.Procedural.BaseDocument)
            }
        };
    }

    /// <summary>
    /// before is the document prior to the edit, and candidate is the edited result. Documents that
    /// had no items pass through without any binding.
    /// </summary>
    public static CadDocument BindNewObjects(CadDocument before, CadDocument candidate,
        IReadOnlySet<Guid>? transferredObjectIds = null)
    {
        if (before.Items is null) return candidate;
        var prior = before.Objects.ToDictionary(x => x.Id, x => x.ItemId);
        // If the candidate dropped its item list, the prior list is used.
        var itemSet = candidate.Items ?? before.Items;
        var valid = itemSet.Select(x => x.Id).ToHashSet();
        // New objects default to the candidate's active item, then the prior active item, then the
        // only item if exactly one exists.
        var target = candidate.ActiveItemId ?? before.ActiveItemId ?? (itemSet.Count == 1 ? itemSet[0].Id : null);
        var objects = candidate.Objects.Select(x =>
        {
            // An existing object is forced back to its previous owner unless its id is in
            // transferredObjectIds. A transferred object must instead carry an explicit owner that
            // exists in the item set.
            if (prior.TryGetValue(x.Id, out var priorItem))
            {
                if (transferredObjectIds?.Contains(x.Id) == true)
                {
                    if (x.ItemId is not { } explicitOwner || !valid.Contains(explicitOwner))
                        throw new InvalidOperationException("转移对象缺少有效目标物品。");
                    return x;
                }
                return x.ItemId == priorItem ? x : x with { ItemId = priorItem };
            }
            // A new object keeps its explicit owner or takes the default target, and that owner
            // must be in the item set.
            var owner = x.ItemId ?? target;
            if (owner is null || !valid.Contains(owner.Value))
                throw new InvalidOperationException("新对象缺少明确且有效的物品目标。");
            return x.ItemId == owner ? x : x with { ItemId = owner };
        }).ToArray();
        // If no object was rewritten, the candidate's original list instance is kept rather than
        // the copy. The same reference check is repeated below for base objects and caches.
        var objectWrapper = objects.Zip(candidate.Objects).All(pair => ReferenceEquals(pair.First, pair.Second));
        IReadOnlyList<CadObject> finalObjects = objectWrapper ? candidate.Objects : objects;
        // A candidate without items keeps the prior active id; otherwise the candidate's own value
        // is used, even when it is null.
        var finalActiveItemId = candidate.Items is null ? before.ActiveItemId : candidate.ActiveItemId;
        var finalProcedural = candidate.Procedural;
        if (finalProcedural is not null)
        {
            // The item list counts as changed only when the program has output ownership and the
            // JSON hash of the items differs from the base document's items. In that case the
            // state is checked against the contract first and the cache inputs are rebuilt at the
            // end.
            var baseChanged = finalProcedural.Program.OutputOwnership is not null &&
                CadProceduralGraph.HashJson(finalProcedural.BaseDocument.Items) != CadProceduralGraph.HashJson(itemSet);
            if (baseChanged)
                CadProjectV5Contract.ValidateState(finalProcedural, candidate);
            var currentOwners = objects.ToDictionary(x => x.Id, x => x.ItemId);
            var baseObjects = finalProcedural.BaseDocument.Objects.Select(x =>
            {
                // A base object's owner comes from the current objects first, then from its own
                // ItemId, then from the default target. The result must exist in the item set.
                var owner = currentOwners.GetValueOrDefault(x.Id) ?? x.ItemId ?? target;
                if (owner is null || !itemSet.Any(item => item.Id == owner.Value))
                    throw new InvalidOperationException("程序基文档缺少明确的物品归属。");
                if (x.ItemId != owner) return x with { ItemId = owner };
                return x;
            }).ToArray();
            var baseObjectWrapper = baseObjects.Zip(finalProcedural.BaseDocument.Objects)
                .All(pair => ReferenceEquals(pair.First, pair.Second));
            IReadOnlyList<CadObject> finalBaseObjects = baseObjectWrapper ? finalProcedural.BaseDocument.Objects : baseObjects;
            var cacheObjects = finalProcedural.Caches.Select(cache =>
            {
                // Cached changed objects are corrected only when their id still exists among the
                // current objects; any other cached object is left as it is.
                var corrected = cache.ChangedObjects.Select(x =>
                {
                    if (!currentOwners.TryGetValue(x.Id, out var owner) || x.ItemId == owner) return x;
                    return x with { ItemId = owner };
                }).ToArray();
                var cacheWrapper = corrected.Zip(cache.ChangedObjects).All(pair => ReferenceEquals(pair.First, pair.Second));
                return cacheWrapper ? cache : cache with { ChangedObjects = corrected };
            }).ToArray();
            var cacheWrapperChanged = cacheObjects.Zip(finalProcedural.Caches).All(pair => ReferenceEquals(pair.First, pair.Second));
            IReadOnlyList<CadFeatureCache> finalCaches = cacheWrapperChanged ? finalProcedural.Caches : cacheObjects;
            finalProcedural = finalProcedural with
            {
                BaseDocument = finalProcedural.BaseDocument with
                {
                    Objects = finalBaseObjects,
                    Items = itemSet,
                    ActiveItemId = finalActiveItemId
                },
                Caches = finalCaches
            };
            // 只有身份契约确实变化时重新封装缓存；未变化的状态保持原缓存输入契约。
            if (baseChanged)
                finalProcedural = CadProceduralCacheInputs.ForRuntime(finalProcedural, true);
        }
        var result = candidate with
        {
            Items = itemSet,
            ActiveItemId = finalActiveItemId,
            Objects = finalObjects,
            Procedural = finalProcedural
        };
        // Locked items are checked against the final result, after all owner corrections have been
        // applied.
        ValidateLockedItems(before, result);
        return result;
    }

    /// <summary>
    /// Ignoring IsLocked and AssemblyPoseInitialized, each item locked in before must still exist
    /// and be otherwise equal. This means unlocking an item, or changing its pose-initialised flag,
    /// does not throw here.
    /// </summary>
    public static void ValidateLockedItems(CadDocument before, CadDocument bound)
    {
        if (before.Items is null) return;
        var boundItems = bound.Items ?? (IReadOnlyList<CadDesignItem>)[];
        foreach (var locked in before.Items.Where(x => x.IsLocked))
        {
            if ((boundItems.SingleOrDefault(x => x.Id == locked.Id) ?? throw new InvalidOperationException("锁定物品不能删除。")) with
                { IsLocked = true, AssemblyPoseInitialized = locked.AssemblyPoseInitialized } != locked)
                throw new InvalidOperationException("锁定物品不能修改属性或摆放。");
            // Owned objects are sorted by id and compared as JSON, so reordering them passes but
            // any field change throws.
            var before_objects = before.Objects.Where(x => x.ItemId == locked.Id).OrderBy(x => x.Id).ToArray();
            var after_objects = bound.Objects.Where(x => x.ItemId == locked.Id).OrderBy(x => x.Id).ToArray();
            if (!JsonSerializer.Serialize(before_objects).Equals(JsonSerializer.Serialize(after_objects), StringComparison.Ordinal))
                throw new InvalidOperationException("锁定物品的源对象不能改变。");
            var previousIds = before_objects.Select(x => x.Id).ToHashSet();
            var nextIds = after_objects.Select(x => x.Id).ToHashSet();
            // Groups that touch the item's objects are compared in the same way, sorted by id.
            var beforeGroups = before.Groups.Where(x => x.MemberObjectIds.Any(previousIds.Contains)).OrderBy(x => x.Id).ToArray();
            var afterGroups = bound.Groups.Where(x => x.MemberObjectIds.Any(nextIds.Contains)).OrderBy(x => x.Id).ToArray();
            if (!JsonSerializer.Serialize(beforeGroups).Equals(JsonSerializer.Serialize(afterGroups), StringComparison.Ordinal))
                throw new InvalidOperationException("锁定物品的逻辑组不能改变。");
            var beforeOccurrence = before.Assembly?.Occurrences.SingleOrDefault(x => x.Id == locked.Id);
            var afterOccurrence = bound.Assembly?.Occurrences.SingleOrDefault(x => x.Id == locked.Id);
            // This applies only when the locked item was an assembly occurrence; the occurrence,
            // its evaluated placement and its connections must all match. If the bound document
            // has no assembly, afterOccurrence is null and the check throws before Evaluate is
            // reached.
            if (beforeOccurrence is not null &&
                (beforeOccurrence != afterOccurrence ||
                 CadAssemblyPlacement.Evaluate(before.Assembly!)[locked.Id] != CadAssemblyPlacement.Evaluate(bound.Assembly!)[locked.Id] ||
                 JsonSerializer.Serialize(before.Assembly!.Connections.Where(x => x.ParentId == locked.Id || x.ChildId == locked.Id)) !=
                 JsonSerializer.Serialize(bound.Assembly!.Connections.Where(x => x.ParentId == locked.Id || x.ChildId == locked.Id))))
                throw new InvalidOperationException("锁定物品的装配摆放或连接不能改变。");
        }
    }

    public static void Validate(CadDocument document)
    {
        // Documents without items are not checked.
        if (document.Items is null) return;
        var items = document.Items;
        // The item rules are: at most 1000 items, names that are non-blank and at most 200
        // characters, a defined purpose, non-null edit pose and source frame, and unique non-empty
        // ids.
        if (items.Count > 1000 || items.Any(x => x is null || x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name) ||
            x.Name.Length > 200 || !Enum.IsDefined(x.Purpose) || x.EditPose is null || x.SourceFrame is null) ||
            items.Select(x => x.Id).Distinct().Count() != items.Count)
            throw new InvalidDataException("物品身份、名称、用途或数量无效。");
        foreach (var item in items)
        {
            item.EditPose.Validate();
            item.SourceFrame.Validate();
            item.Auxiliary?.Validate();
            item.PrintPose?.Validate();
        }
        var ids = items.Select(x => x.Id).ToHashSet();
        if (document.ActiveItemId is { } active && !ids.Contains(active)) throw new InvalidDataException("活动物品已不存在。");
        // Every object must be owned by an existing item. ToDictionary below also throws on
        // duplicate object ids.
        if (document.Objects.Any(x => x.ItemId is not { } id || !ids.Contains(id)))
            throw new InvalidDataException("对象缺少有效物品归属。");
        var owners = document.Objects.ToDictionary(x => x.Id, x => x.ItemId!.Value);
        if (document.Procedural is { } procedural)
        {
            // The base document must list the same item ids in the same order, and each of its
            // objects must be owned by one of those items.
            if (procedural.BaseDocument.Items is null ||
                !procedural.BaseDocument.Items.Select(static x => x.Id).SequenceEqual(items.Select(static x => x.Id)) ||
                procedural.BaseDocument.Objects.Any(x => x.ItemId is not { } id || !ids.Contains(id)))
                throw new InvalidDataException("程序基文档与物品身份不一致。");
            foreach (var node in procedural.Program.Nodes.Where(static x => x.MultiTemplate is not null))
            {
                node.MultiTemplate!.Validate();
                foreach (var output in node.MultiTemplate.Outputs)
                {
                    // The stable id is derived from the program, the node and the output key. Any
                    // object with that id, in the document or in a cache, must belong to the
                    // output's item.
                    var stable = CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id,
                        $"template_{node.Id}_{output.Key}");
                    if (!ids.Contains(output.ItemId) ||
                        document.Objects.Any(x => x.Id == stable && x.ItemId != output.ItemId) ||
                        procedural.Caches.SelectMany(static x => x.ChangedObjects)
                            .Any(x => x.Id == stable && x.ItemId != output.ItemId))
                        throw new InvalidDataException("多输出模板稳定键与实际物品归属不一致。");
                }
            }
            foreach (var node in procedural.Program.Nodes.Where(static x => x.PartSetTemplate is not null))
            {
                node.PartSetTemplate!.Validate();
                foreach (var output in node.PartSetTemplate.Outputs)
                {
                    var stable = CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id,
                        CadProceduralEvaluator.PartSetReference(node.Id, output.Role));
                    // A part-set output that names a missing item is tolerated only when its
                    // member object is absent everywhere.
                    if (!ids.Contains(output.ItemId) &&
                        PartSetMemberAbsent(node.PartSetTemplate, stable, document, procedural))
                        continue;
                    if (!ids.Contains(output.ItemId) ||
                        document.Objects.Any(x => x.Id == stable && x.ItemId != output.ItemId) ||
                        procedural.Caches.SelectMany(static x => x.ChangedObjects)
                            .Any(x => x.Id == stable && x.ItemId != output.ItemId))
                        throw new InvalidDataException("成套模板成员角色与实际物品归属不一致。");
                }
            }
        }
        foreach (var group in document.Groups)
        {
            var owners_for_group = group.MemberObjectIds.Where(owners.ContainsKey).Select(id => owners[id]).Distinct();
            // A group may span at most one item.
            if (owners_for_group.Skip(1).Any()) throw new InvalidDataException("逻辑组不能跨越多个物品。");
        }
        if (document.Assembly is { } assembly)
            foreach (var occurrence in assembly.Occurrences)
            {
                // Each occurrence needs an item with the same id, and that item must own every
                // output of the occurrence's definition.
                var item = items.SingleOrDefault(x => x.Id == occurrence.Id) ?? throw new InvalidDataException("装配实例缺少同一物品身份。");
                if (assembly.Definitions.Single(x => x.Id == occurrence.DefinitionId).OutputIds.Any(id => !owners.TryGetValue(id, out var owner) || owner != item.Id))
                    throw new InvalidDataException("装配输出与物品归属不一致。");
            }
    }

    public static bool PartSetMemberAbsent(CadPartSetTemplateInstance instance, Guid objectId,
        CadDocument document, CadProceduralState procedural)
    {
        // Returns true only for the "decor.picture-frame" template, and only when the object id
        // appears nowhere in the document, the base document or any cache.
        return instance.TemplateId == "decor.picture-frame" &&
            document.Objects.All(x => x.Id != objectId) &&
            procedural.BaseDocument.Objects.All(x => x.Id != objectId) &&
            procedural.Caches.All(cache => cache.ChangedObjects.All(x => x.Id != objectId));
    }

    /// <summary>
    /// Copies the migrated owners into the procedural base document and the caches. Objects unknown
    /// to the migrated document fall back to the sole item; if there is none, the migration throws.
    /// The state is validated against the original document before the rewrite and against the
    /// migrated one after the cache inputs are rebuilt.
    /// </summary>
    private static CadDocument AttachProceduralBase(CadDocument original, CadDocument migrated)
    {
        var procedural = original.Procedural;
        if (procedural is null) return migrated;
        CadProjectV5Contract.ValidateState(procedural, original);
        var known = migrated.Objects.ToDictionary(x => x.Id, x => x.ItemId);
        var sole = migrated.Items is { Count: 1 } ? migrated.Items[0].Id : (Guid?)null;
        var baseObjects = procedural.BaseDocument.Objects.Select(x =>
            x with { ItemId = known.GetValueOrDefault(x.Id) ?? sole ??
                throw new InvalidDataException("旧程序基文档存在无法无损归属的对象。") }).ToArray();
        Func<CadObject, CadObject> normalize = x =>
            x with { ItemId = known.GetValueOrDefault(x.Id) ?? sole ??
                throw new InvalidDataException("旧程序缓存存在无法无损归属的对象。") };
        var caches = procedural.Caches.Select(cache =>
            cache with { ChangedObjects = cache.ChangedObjects.Select(normalize).ToArray() }).ToArray();
        procedural = procedural with
        {
            BaseDocument = procedural.BaseDocument with
            {
                Objects = baseObjects,
                Items = migrated.Items,
                ActiveItemId = migrated.ActiveItemId
            },
            Caches = caches
        };
        procedural = CadProceduralCacheInputs.ForRuntime(procedural, true);
        CadProjectV5Contract.ValidateState(procedural, migrated);
        return migrated with { Procedural = procedural };
    }
}
