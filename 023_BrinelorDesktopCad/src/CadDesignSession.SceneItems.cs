/*
 * Deletes one design item from a procedurally generated document by pruning its part of the
 * generating program, regenerating, and committing only if nothing else in the result changed. The
 * method rejects locked items, sends nameplate-set members down a separate path, and refuses when
 * other program nodes, groups or locked assembly links depend on the item's objects. It then
 * builds a trimmed base document and procedural state and re-evaluates them with native geometry
 * executors. Surviving objects and groups are compared to the originals before commit, and the
 * commit goes ahead only if the session's document is still the same instance read at the start.
 */
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task DeleteSceneItemAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(allowCompatibilityBooleanCandidate: true);
        cancellationToken.ThrowIfCancellationRequested();
        CadDocument source = Document;
        CadProceduralState state = source.Procedural ?? throw new InvalidOperationException("当前工程没有生成程序。");
        // Single throws if itemId is not among Items, so an unknown id fails here before any work.
        if (Items.Single(item => item.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能删除。");
        // Nameplate members are deleted by their own routine, and this method returns without
        // running the general path.
        if (state.Program.Nodes.SingleOrDefault(n => n.NameplateSet != null && n.NameplateSet.PartIds.Contains(itemId)) is { } nameplateSetNode)
        { await DeleteNameplateItemAsync(source, state, itemId, nameplateSetNode, cancellationToken); return; }
        // A part node whose parameter values include this item's Guid treats it as a required kit
        // member, so deleting it alone is refused.
        if (state.Program.Nodes.Any(n => n.Part && n.Parameters.Select(p => p.Value).OfType<Guid>().Contains(itemId)))
            throw new InvalidOperationException("所选物品是模板套件的必需成员：请选择删除整套，或整套转为普通物品后仅删除所选件。");
        // removed holds ids from the current document, baseObjects holds ids from the base
        // document, and owned is the union of both plus objects recorded only in node caches.
        HashSet<Guid> removed = [.. source.Objects.Where(x => CadProceduralItemOwnership.MatchesTarget(x.Id, x.ItemId, itemId)).Select(x => x.Id)];
        HashSet<Guid> baseObjects = [.. state.BaseDocument.Objects.Where(x => CadProceduralItemOwnership.MatchesTarget(x.Id, x.ItemId, itemId)).Select(x => x.Id)];
        HashSet<Guid> owned = [.. source.Objects.Concat(state.BaseDocument.Objects).Concat(state.Caches.SelectMany(cache => cache.ChangedObjects)).Where(value => CadProceduralItemOwnership.MatchesTarget(value.Id, value.ItemId, itemId)).Select(value => value.Id)];
        IReadOnlyDictionary<string, IReadOnlySet<Guid>> affected = CadProceduralItemOwnership.AffectedObjects(state);
        // Every program node whose affected object set touches an owned object is dropped.
        HashSet<string> removedNodes = [.. affected.Where(pair => pair.Value.Overlaps(owned)).Select(pair => pair.Key)];
        // The delete is refused if any node reads from a dropped node through its input, inputs or
        // boolean bodies, or names an owned object as operand or placement target.
        if (affected.Any(pair => !pair.Value.Overlaps(owned) && pair.Value.Any(owned.Contains)) || state.Program.Nodes.Any(n => removedNodes.Contains(n.InputNodeId) || n.Inputs.Any(removedNodes.Contains) || n.BooleanBodies.Any(removedNodes.Contains) || n.OperandObjectIds?.Any(owned.Contains) == true || n.Placement?.ObjectIds.Any(owned.Contains) == true))
            throw new InvalidOperationException("其它物品依赖所删物品的源特征，不能部分删除。");
        CadProceduralProgram program = state.Program with
        {
            Nodes = [.. state.Program.Nodes.Where(node => !removedNodes.Contains(node.Id))],
            OutputOwnership = state.Program.OutputOwnership?.Where(owner => !removedNodes.Contains(owner.NodeId)).ToArray(),
            Inputs = [.. state.Program.Inputs.Where(input => !removedNodes.Contains(input.NodeId))]
        };
        // A group is removed when it belongs to the item or has an owned object as a member; a
        // surviving group that belongs to the item or lists a removed group as a member makes the
        // delete refuse.
        HashSet<Guid> removedGroups = [.. source.Groups.Where(group => group.ItemId == itemId || group.MemberObjectIds.Any(owned.Contains)).Select(group => group.Id)];
        if (source.Groups.Any(group => !removedGroups.Contains(group.Id) && (group.ItemId == itemId || group.MemberObjectIds.Any(removedGroups.Contains))))
            throw new InvalidOperationException("物品逻辑组被其它内容依赖，不能部分删除。");
        CadDocument sourceWithoutItem = source;
        if (source.Assembly?.Occurrences.Any(o => o.ItemId == itemId) == true)
        {
            // linked collects the item on the far end of each assembly connection that touches the
            // deleted item.
            HashSet<Guid> linked = [.. source.Assembly.Connections.Where(c => c.From.ItemId == itemId || c.To.ItemId == itemId).Select(c => c.From.ItemId == itemId ? c.To.ItemId : c.From.ItemId)];
            if (Items.Any(x => linked.Contains(x.Id) && x.IsLocked))
                throw new InvalidOperationException("删除会改动已锁定物品的装配关系，请先解锁或解除连接。");
            // Only the assembly from this unregistered copy is used, and it is carried into the
            // commit below.
            sourceWithoutItem = CadAssemblyService.Unregister(source, itemId, true);
        }
        // Deleting the last item creates a fresh printed item with an identity pose, so the
        // document always keeps at least one item.
        CadDesignItem[] items = [.. Items.Where(x => x.Id != itemId)]; if (items.Length == 0) items = [new(Guid.NewGuid(), NextItemName([]), CadPartPurpose.Printed, CadRigidPose.Identity)];
        // Base objects are dropped by their own id, by base-document membership, or when their
        // owning item id, or their own id if none, is in removed; selection is cleared.
        CadDocument baseWithoutDeletedOutputs = state.BaseDocument with
        {
            Items = items,
            ActiveItemId = PreserveActiveItem(source, items),
            Objects = [.. state.BaseDocument.Objects.Where(x => x.Id != itemId && !baseObjects.Contains(x.Id) && !removed.Contains(x.ItemId ?? x.Id))],
            Groups = [.. state.BaseDocument.Groups.Where(group => !removedGroups.Contains(group.Id))],
            SelectedObjectIds = new HashSet<Guid>()
        };
        // The retained state drops local adoption and strips owned objects from direct edits,
        // output bindings, caches and presentation, so regeneration cannot bring them back.
        CadProceduralState retained = state with
        {
            Program = program,
            LocalAdoption = null,
            DirectEdits = state.DirectEdits?.Where(edit => !owned.Contains(edit.ObjectId)).ToArray(),
            OutputBindings = state.OutputBindings.Where(x => !removedNodes.Contains(x.Key) && !owned.Contains(x.Value))
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            Caches = state.Caches.Where(c => !removedNodes.Contains(c.NodeId)).Select(c => c with { ChangedObjectIds = [.. c.ChangedObjectIds.Where(x => !owned.Contains(x))], ResultObjectIds = [.. c.ResultObjectIds.Where(x => !owned.Contains(x))], MeshBindings = c.MeshBindings.Where(x => !removed.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value), AssetBindings = c.AssetBindings.Where(x => !owned.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value), OperandObjectIds = c.OperandObjectIds?.Where(x => !owned.Contains(x)).ToArray(), ChangedObjects = [.. c.ChangedObjects.Where(x => !owned.Contains(x.Id))] }).ToArray(),
            Presentation = state.Presentation is null ? null : state.Presentation with { Objects = [.. state.Presentation.Objects.Where(x => !owned.Contains(x.Id))], Groups = [.. state.Presentation.Groups.Where(x => !removedGroups.Contains(x.Id))] }
        };
        // The evaluation scope is disposed when the method exits; each executor delegate is
        // adapted only when the scope provides it, and stays null otherwise.
        await using var scope = new DesktopCadGeometryWorker.EvaluationScope(null, null); CadNativeGeometryExecutors executors = scope.Executors;
        var boolean = executors.Boolean; CadOperationBooleanExecutor? booleanExecutor = boolean is null ? null : new((op, document, cancel, _) => boolean(op, document, cancel));
        var profile = executors.Profile; CadOperationProfileExecutor? profileExecutor = profile is null ? null : new((operation, plane, cancel) => profile(operation, plane, cancel));
        var advanced = executors.Advanced;
        CadProceduralEvaluation evaluated = await CadProceduralEvaluator.EvaluateAsync(baseWithoutDeletedOutputs, program, retained, booleanExecutor, profileExecutor, state.EnvironmentFingerprint, advanced, cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The evaluation awaits, so the document may have been replaced or the item locked
        // meanwhile; either case rejects the whole delete.
        if (!ReferenceEquals(source, Document) || Document.Items?.SingleOrDefault(x => x.Id == itemId)?.IsLocked == true)
            throw new InvalidOperationException("删除生成期间工程或锁定状态已改变，整笔拒绝。");
        CadDocument generated = evaluated.Document;
        // Each object the item did not own must come back with an identical JSON serialization, so
        // a regeneration that moved or altered another item's geometry is rejected.
        foreach (CadObject original in source.Objects.Where(x => !owned.Contains(x.Id)))
        {
            CadObject? after = generated.Objects.SingleOrDefault(x => x.Id == original.Id);
            if (after is null || JsonSerializer.Serialize(original) != JsonSerializer.Serialize(after))
                throw new InvalidOperationException("删除会改变其它物品的生成结果，整笔拒绝。");
        }
        foreach (CadGroup original in source.Groups.Where(x => !removedGroups.Contains(x.Id)))
        {
            CadGroup? after = generated.Groups.SingleOrDefault(x => x.Id == original.Id);
            if (after is null || JsonSerializer.Serialize(original) != JsonSerializer.Serialize(after)) throw new InvalidOperationException("删除会改变其它物品的逻辑组，整笔拒绝。");
        }
        // The id sets must match exactly, which catches objects or groups that regeneration added
        // as well as any it lost.
        if (!generated.Objects.Select(x => x.Id).ToHashSet().SetEquals(source.Objects.Where(x => !removed.Contains(x.Id)).Select(x => x.Id)) || !generated.Groups.Select(x => x.Id).ToHashSet().SetEquals(source.Groups.Where(group => !removedGroups.Contains(group.Id)).Select(x => x.Id))) throw new InvalidOperationException("删除后的生成结果改变了其它源身份，整笔拒绝。");
        // The committed result keeps the unregistered assembly and the source's design data.
        Commit(generated with { Assembly = sourceWithoutItem.Assembly, DesignData = source.DesignData }, null, "human", null, null, false);
        return;
    }
}
