/*
 * Manages part registration in a CAD document's assembly: selected final solid outputs become a
 * part definition paired with exactly one occurrence, which can later be renamed, re-purposed or
 * unregistered. Every mutator builds a new document with record `with` expressions. Register, Edit
 * and the cascading branch of Unregister pass the result through Validate before returning it.
 * OutputRoots defines a "final output" for all the other methods. RegistrationOutputs checks a
 * selection against those roots and against hole groups, and Validate reuses it with procedural
 * data removed. SynchronizeItemOutputs re-derives each definition's outputs from the roots its
 * item currently owns.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Editing;

public static class CadAssemblyService
{
    /// <summary>
    /// Returns the original document instance unless at least one definition's output set actually
    /// changes, and does nothing when Items or Assembly is null.
    /// </summary>
    public static CadDocument SynchronizeItemOutputs(CadDocument document)
    {
        if (document.Items is null || document.Assembly is not { } assembly) return document;
        // The `!` assumes every root object carries an ItemId. Roots are grouped per item and
        // sorted, so each item maps to an ordered array of its final outputs.
        var roots = OutputRoots(document).GroupBy(id => document.GetRequiredObject(id).ItemId!.Value)
            .ToDictionary(group => group.Key, group => group.Order().ToArray());
        var changed = false;
        var definitions = assembly.Definitions.Select(definition =>
        {
            // Single throws unless exactly one occurrence points at this definition, which is the
            // 1:1 relation that Validate enforces.
            var occurrence = assembly.Occurrences.Single(x => x.DefinitionId == definition.Id);
            // A definition whose occurrence is not itself an item is left unchanged.
            if (document.Items.All(x => x.Id != occurrence.Id)) return definition;
            // An item that no longer owns any root gets an empty array; Validate accepts this
            // through its legacyWhole case.
            var expected = roots.GetValueOrDefault(occurrence.Id) ?? [];
            // The comparison ignores order, so stored [b, a] against expected [a, b] is not a
            // change. Only a difference in membership rewrites the definition.
            if (definition.OutputIds.ToHashSet().SetEquals(expected)) return definition;
            changed = true;
            return definition with { OutputIds = expected };
        }).ToArray();
        return changed
            ? document with { Assembly = assembly with { Definitions = definitions } }
            : document;
    }

    /// <summary>
    /// Object order follows document.Objects. When there is no procedural presentation, the
    /// archived set is empty and every solid counts as a root.
    /// </summary>
    public static IReadOnlyList<Guid> OutputRoots(CadDocument document)
    {
        var archived = document.Procedural?.Presentation?.Objects
            .Where(x => x.IsArchivedInput).Select(x => x.ObjectId).ToHashSet() ?? [];
        return document.Objects.Where(x => x.Role == CadObjectRole.Solid && !archived.Contains(x.Id))
            .Select(x => x.Id).ToArray();
    }

    public static IReadOnlyList<Guid> RegistrationOutputs(CadDocument document, IEnumerable<Guid> selected)
    {
        // EnsureEditable runs only when procedural data exists;
        // RegistrationOutputsWithoutEvaluation nulls Procedural so that validation skips this
        // step.
        if (document.Procedural is { } procedural) CadProceduralEvaluator.EnsureEditable(procedural, document);
        var ids = selected.ToHashSet();
        var roots = OutputRoots(document).ToHashSet();
        // An empty selection, or any id that is not a root (a hole, an archived input or an
        // unknown id), is rejected.
        if (ids.Count == 0 || ids.Any(id => !roots.Contains(id)))
            throw new InvalidOperationException("请选择最终实体输出；孔洞和后台输入不能登记为零件。");
        // The membership map is assumed to map an object id to the group that directly contains
        // it.
        var membership = CadGroupHierarchy.CreateDirectMembership(document);
        // Only groups whose boolean is not disabled act as hosts, so holes in disabled groups
        // impose no constraint.
        var hostIds = document.Groups.Where(x => !x.IsBooleanDisabled).Select(x => x.Id).ToHashSet();
        // Visits each host group that directly contains at least one hole. If group G holds a hole
        // and roots A and B, selecting {A} throws, while {A, B} or a selection without either
        // passes.
        foreach (var group in document.Objects.Where(x =>
            x.Role == CadObjectRole.Hole && membership.ContainsKey(x.Id))
            .Select(x => membership[x.Id]).Where(hostIds.Contains).ToHashSet())
        {
            var members = roots.Where(id => membership.TryGetValue(id, out var owner) && owner == group).ToArray();
            if (members.Any(ids.Contains) && members.Any(id => !ids.Contains(id)))
                throw new InvalidOperationException("选择拆开了共同孔洞求值单元，请选择同组全部最终实体后重新登记。");
        }
        // The result is deduplicated and sorted, so in Register ids[0] is the smallest selected
        // Guid.
        return ids.Order().ToArray();
    }

    /// <summary>
    /// Each output may belong to only one definition. When items exist, the selection either takes
    /// over its whole source item or is split off into a new item.
    /// </summary>
    public static CadDocument Register(CadDocument document, IEnumerable<Guid> selected, string name, CadPartPurpose purpose)
    {
        var ids = RegistrationOutputs(document, selected);
        var assembly = document.Assembly ?? CadAssembly.Empty;
        if (assembly.Definitions.Any(x => x.OutputIds.Intersect(ids).Any()))
            throw new InvalidOperationException("最终输出已经属于另一零件，不能重复登记。");
        // The default source frame is the identity pose moved to the position of the first
        // (lowest-id) output.
        var source = CadRigidPose.Identity with { Origin = document.GetRequiredObject(ids[0]).Transform.Position };
        var occurrenceId = Guid.NewGuid(); var items = document.Items; var objects = document.Objects;
        // Without items, the occurrence keeps a fresh id, the objects stay untouched and the pose
        // is the default source.
        if (items is not null)
        {
            var selectedObjects = ids.ToHashSet();
            // Every group touching the selection is added in full, so holes and other members
            // travel with the outputs. This expanded set affects only item ownership, not the
            // definition's OutputIds.
            foreach (var group in document.Groups.Where(g => g.MemberObjectIds.Any(selectedObjects.Contains)))
                selectedObjects.UnionWith(group.MemberObjectIds);
            var sourceItems = selectedObjects.Select(id => document.GetRequiredObject(id).ItemId).Distinct().ToArray();
            // The list pattern requires exactly one distinct non-null ItemId. Outputs from two
            // items, or an object without an item, throw.
            if (sourceItems is not [{ } sourceId])
                throw new InvalidOperationException("登记的完整输出必须来自同一物品。");
            var item = items.Single(x => x.Id == sourceId);
            var sourceOutputs = OutputRoots(document).Where(id => document.GetRequiredObject(id).ItemId == sourceId).ToHashSet();
            // Covering all of the item's roots pulls in every object of that item, including
            // archived inputs. This makes the whole-item case reachable.
            if (selectedObjects.IsSupersetOf(sourceOutputs))
                selectedObjects.UnionWith(document.Objects.Where(x => x.ItemId == sourceId).Select(x => x.Id));
            var wholeItem = document.Objects.Where(x => x.ItemId == sourceId).All(x => selectedObjects.Contains(x.Id));
            // When the whole item is selected, it becomes the occurrence itself: the occurrence id
            // is the item id, and the item's own SourceFrame becomes the definition's source.
            if (wholeItem) source = item.SourceFrame;
            occurrenceId = wholeItem ? sourceId : Guid.NewGuid();
            // Rebases the item's edit pose from its old source frame onto the new source. In the
            // whole-item case, the old and new frames are the same frame.
            var pose = item.EditPose.Compose(item.SourceFrame.Inverse()).Compose(source);
            // The whole item is updated in place. A partial selection creates a new item that
            // copies the visibility and lock state of its source.
            var registeredItem = wholeItem
                ? item with { Name = name.Trim(), Purpose = purpose, EditPose = pose, SourceFrame = source, AssemblyPoseInitialized = true, AssemblyExcluded = false }
                : new(occurrenceId, name.Trim(), purpose, pose) { SourceFrame = source, IsVisible = item.IsVisible, IsLocked = item.IsLocked, AssemblyPoseInitialized = true, AssemblyExcluded = false };
            items = wholeItem
                ? items.Select(x => x.Id == sourceId ? registeredItem : x).ToArray()
                : items.Append(registeredItem).ToArray();
            // Only a split moves the selected and group-expanded objects to the new item.
            if (!wholeItem) objects = document.Objects.Select(x => selectedObjects.Contains(x.Id) ? x with { ItemId = occurrenceId } : x).ToArray();
        }
        // The definition stores only the validated root ids, not the expanded object set.
        var definition = new CadPartDefinition(Guid.NewGuid(), name.Trim(), ids.ToArray(), source);
        var next = document with
        {
            Assembly = assembly with
            {
                Definitions = assembly.Definitions.Append(definition).ToArray(),
                Occurrences = assembly.Occurrences.Append(new(occurrenceId, definition.Id, purpose,
                    items?.Single(x => x.Id == occurrenceId).EditPose ?? source, false)).ToArray()
            },
            Items = items,
            Objects = objects
        };
        // A document that breaks any assembly rule raises InvalidDataException here instead of
        // being returned.
        Validate(next); return next;
    }

    /// <summary>
    /// The trimmed name is written both to the definition and to the matching item. Purpose goes
    /// both to the occurrence and to the item. Single throws if the occurrence id is unknown.
    /// </summary>
    public static CadDocument Edit(CadDocument document, Guid occurrenceId, string name, CadPartPurpose purpose)
    {
        var assembly = document.Assembly ?? throw new InvalidOperationException("工程尚无零件。");
        var occurrence = assembly.Occurrences.Single(x => x.Id == occurrenceId);
        var next = document with
        {
            Assembly = assembly with
            {
                Definitions = assembly.Definitions.Select(x => x.Id == occurrence.DefinitionId ? x with { Name = name.Trim() } : x).ToArray(),
                Occurrences = assembly.Occurrences.Select(x => x.Id == occurrenceId ? x with { Purpose = purpose } : x).ToArray()
            },
            Items = document.Items?.Select(x => x.Id == occurrenceId ? x with { Name = name.Trim(), Purpose = purpose } : x).ToArray()
        };
        Validate(next); return next;
    }

    public static CadDocument Unregister(
        CadDocument document, Guid occurrenceId, bool removeReferences = false)
    {
        var assembly = document.Assembly ?? throw new InvalidOperationException("工程尚无零件。");
        // The cascading path removes the part together with every connection, anchor, explosion
        // target and print placement that refers to it.
        if (removeReferences)
        {
            // Poses are evaluated before anything is removed. Each direct child of the removed
            // part is then frozen at its evaluated pose, because its connection to the parent is
            // dropped.
            var poses = CadAssemblyPlacement.Evaluate(assembly);
            var children = assembly.Connections.Where(c => c.ParentId == occurrenceId)
                .Select(c => c.ChildId).ToHashSet();
            var removedPart = assembly.Occurrences.Single(x => x.Id == occurrenceId);
            var next = document with
            {
                Assembly = assembly with
                {
                    Definitions = assembly.Definitions
                        .Where(d => d.Id != removedPart.DefinitionId).ToArray(),
                    Occurrences = assembly.Occurrences
                        .Where(p => p.Id != occurrenceId)
                        .Select(p => children.Contains(p.Id) ? p with { Pose = poses[p.Id] } : p)
                        .ToArray(),
                    Connections = assembly.Connections
                        .Where(c => c.ParentId != occurrenceId && c.ChildId != occurrenceId).ToArray(),
                    Anchors = assembly.Anchors.Where(a => a.OccurrenceId != occurrenceId).ToArray(),
                    ExplosionSteps = assembly.ExplosionSteps.Select(s => s with
                    {
                        Targets = s.Targets.Where(id => id != occurrenceId).ToArray()
                    }).Where(s => s.Targets.Count > 0).ToArray(),
                    PrintLayouts = assembly.PrintLayouts.Select(l => l with
                    {
                        Batches = l.Batches.Select(b => b with
                        {
                            Placements = b.Placements.Where(p => p.OccurrenceId != occurrenceId).ToArray()
                        }).ToArray()
                    }).ToArray()
                },
                Items = document.Items?.Select(x => x.Id == occurrenceId
                    ? x with { AssemblyPoseInitialized = false } : x).ToArray()
            };
            Validate(next);
            return next;
        }
        // Without the cascade, any remaining reference blocks removal. Connections and anchors are
        // checked first, then print layouts, then explosion steps.
        if (assembly.Connections.Any(x => x.ParentId == occurrenceId || x.ChildId == occurrenceId) ||
            assembly.Anchors.Any(x => x.OccurrenceId == occurrenceId))
            throw new InvalidOperationException("零件被连接或锚点引用，请先处理引用后取消登记。");
        if (assembly.PrintLayouts.SelectMany(x => x.Batches).SelectMany(x => x.Placements)
            .Any(x => x.OccurrenceId == occurrenceId))
            throw new InvalidOperationException("零件仍在打印布局中，请先处理打印放置。");
        if (assembly.ExplosionSteps.Any(s => s.Targets.Contains(occurrenceId)))
            throw new InvalidOperationException("零件被展示步骤引用，请先处理引用。");
        var occurrence = assembly.Occurrences.Single(x => x.Id == occurrenceId);
        // This branch returns without calling Validate.
        var result = document with
        {
            Assembly = assembly with
            {
                Definitions = assembly.Definitions.Where(x => x.Id != occurrence.DefinitionId).ToArray(),
                Occurrences = assembly.Occurrences.Where(x => x.Id != occurrenceId).ToArray()
            },
            Items = document.Items?.Select(x => x.Id == occurrenceId
                ? x with { AssemblyPoseInitialized = false } : x).ToArray()
        };
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException at the first violated rule; a document with no assembly passes.
    /// </summary>
    public static void Validate(CadDocument document)
    {
        var assembly = document.Assembly; if (assembly is null) return;
        // The assembly version must be 1, there may be at most 1000 definitions, and the
        // definition and occurrence counts must be equal.
        if (assembly.Version != 1 || assembly.Definitions is null || assembly.Occurrences is null ||
            assembly.Definitions.Count > 1000 || assembly.Definitions.Count != assembly.Occurrences.Count ||
            assembly.Definitions.Any(x => x is null) || assembly.Occurrences.Any(x => x is null))
            throw new InvalidDataException("装配版本、集合或 1:1 实例关系无效。");
        var definitions = assembly.Definitions.Select(x => x.Id).ToHashSet();
        // Ids must be unique and non-empty. With equal counts, distinct DefinitionIds matching the
        // definition count means each definition has exactly one occurrence. Purpose must be a
        // defined enum value.
        if (definitions.Count != assembly.Definitions.Count || definitions.Contains(Guid.Empty) ||
            assembly.Occurrences.Select(x => x.Id).Distinct().Count() != assembly.Occurrences.Count ||
            assembly.Occurrences.Any(x => x.Id == Guid.Empty) ||
            assembly.Occurrences.Select(x => x.DefinitionId).Distinct().Count() != definitions.Count ||
            assembly.Occurrences.Any(x => !definitions.Contains(x.DefinitionId) || !Enum.IsDefined(x.Purpose)))
            throw new InvalidDataException("零件定义或实例身份无效。");
        var roots = OutputRoots(document).ToHashSet(); var claimed = new HashSet<Guid>();
        foreach (var definition in assembly.Definitions)
        {
            // legacyWhole marks a definition whose occurrence is an item that owns no root; only
            // such a definition may list no outputs.
            var legacyWhole = document.Items is not null && assembly.Occurrences.Any(o =>
                o.DefinitionId == definition.Id && document.Items.Any(i => i.Id == o.Id) &&
                !roots.Any(id => document.GetRequiredObject(id).ItemId == o.Id));
            if (string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 200 ||
                definition.OutputIds is null || (definition.OutputIds.Count == 0 && !legacyWhole) ||
                definition.SourceFrame is null) throw new InvalidDataException("零件名称、输出引用或源框架无效。");
            definition.SourceFrame.Validate();
            foreach (var id in definition.OutputIds)
            {
                // The claimed set spans all definitions, so an output that two parts list, or one
                // that is no longer a root, fails.
                if (!roots.Contains(id) || !claimed.Add(id))
                    throw new InvalidDataException("零件最终输出缺失、被消耗或重复拥有；请先处理装配归属。");
            }
            // Re-applies the selection rules, including the hole-group split check, to each stored
            // output set.
            if (definition.OutputIds.Count > 0)
                RegistrationOutputsWithoutEvaluation(document, definition.OutputIds);
        }
        foreach (var occurrence in assembly.Occurrences)
        {
            if (occurrence.Pose is null) throw new InvalidDataException("零件缺少装配姿态。");
            occurrence.Pose.Validate();
        }
        CadAssemblyPlacement.Validate(assembly);
        CadAssemblyExplosion.Validate(assembly);
        if (assembly.PrintLayouts is null || assembly.PrintLayouts.Count > 100 ||
            assembly.PrintLayouts.Any(x => x is null) ||
            assembly.PrintLayouts.Select(x => x.Id).Distinct().Count() != assembly.PrintLayouts.Count)
            throw new InvalidDataException("打印布局集合无效。");
        var occurrences = assembly.Occurrences.Select(x => x.Id).ToHashSet();
        // A size must be finite and within 1 to 1000 inclusive; NaN and infinities fail.
        static bool ValidSize(double value) => double.IsFinite(value) && value is >= 1 and <= 1000;
        foreach (var layout in assembly.PrintLayouts)
        {
            if (layout.Id == Guid.Empty || string.IsNullOrWhiteSpace(layout.Name) ||
                layout.Name.Length > 200 || layout.Batches is null || layout.Batches.Count > 1000 ||
                layout.Batches.Any(x => x is null) ||
                layout.Batches.Select(x => x.Id).Distinct().Count() != layout.Batches.Count)
                throw new InvalidDataException("打印布局身份或批次无效。");
            // Both sets are per layout and span all its batches, so an occurrence can be placed at
            // most once per layout.
            var parts = new HashSet<Guid>(); var placementIds = new HashSet<Guid>();
            foreach (var batch in layout.Batches)
            {
                if (batch.Id == Guid.Empty || string.IsNullOrWhiteSpace(batch.Name) ||
                    batch.Name.Length > 200 || batch.Platform is null || batch.Placements is null ||
                    batch.Placements.Count > 1000)
                    throw new InvalidDataException("打印批次身份、平台或放置集合无效。");
                var platform = batch.Platform;
                // The platform must be bounded before the `!` reads of its width, depth and
                // height.
                if (!platform.IsBounded || !ValidSize(platform.Width!.Value) || !ValidSize(platform.Depth!.Value) ||
                    !ValidSize(platform.Height!.Value)) throw new InvalidDataException("打印平台必须有明确有限的毫米尺寸。");
                foreach (var placement in batch.Placements)
                {
                    if (placement is null || placement.Id == Guid.Empty || !placementIds.Add(placement.Id) ||
                        !parts.Add(placement.OccurrenceId) || !occurrences.Contains(placement.OccurrenceId) ||
                        placement.Pose is null)
                        throw new InvalidDataException("打印放置重复、引用缺失或姿态无效。");
                    placement.Pose.Validate();
                }
            }
        }
    }

    private static void RegistrationOutputsWithoutEvaluation(
        CadDocument document, IReadOnlyList<Guid> ids)
    {
        // Nulling Procedural skips EnsureEditable. Selection errors are rethrown as
        // InvalidDataException, keeping the message and the original exception as inner.
        try { RegistrationOutputs(document with { Procedural = null }, ids); }
        catch (InvalidOperationException error) { throw new InvalidDataException(error.Message, error); }
    }

}
