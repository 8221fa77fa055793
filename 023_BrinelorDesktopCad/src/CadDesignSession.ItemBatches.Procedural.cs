/*
 * Deletes a generated item that comes from a single template feature node. Guards on the generated
 * object and on downstream nodes run first. The item is then removed from the procedural base
 * document, its direct edits and presentation entries are dropped, the node is removed from the
 * program and the program is re-evaluated. The result is committed only if Document is still the
 * same reference, the item is not locked, and every other object and group serializes exactly as
 * in the source.
 */
namespace Brinelor.Desktop.Cad;

using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

public sealed partial class CadDesignSession
{
    private async Task DeleteProceduralItemAsync(Guid itemId, CadFeatureNode node, CadProceduralState state, CadDocument source,
        CancellationToken cancellationToken)
    {
        // This is the id that evaluation gives the node's template output. The guard requires
        // exactly one source object with that id and none in the base document.
        string generatedId = CadProceduralGraph.ObjectId(state.Program.Id, node.Id, $"template_{node.Id}");
        // Any node that names this node as its input, or lists it among its inputs, would lose
        // that input, so the deletion is refused. The deletion is also refused if a group with the
        // generated group name exists.
        if (source.Objects.Count(o => o.ProceduralId == generatedId) != 1 ||
            state.BaseDocument.Objects.Any(o => o.ProceduralId == generatedId) ||
            source.Groups.Any(g => g.Name == CadProceduralEvaluation.GeneratedGroupName) ||
            state.Program.Nodes.Any(n => n.InputNodeId == node.Id || n.Inputs.Any(i => i.NodeId == node.Id)))
        {
            throw new InvalidOperationException("姓名牌物品已有其它内容或下游依赖，不能只删除实例。");
        }
        CadDocument sourceBase = source;
        var baseAssembly = sourceBase.Assembly;
        // For each assembly connection that touches the item, the id at the other end is
        // collected. If any of those ids belongs to a locked item, the deletion is refused.
        // Otherwise the item is unregistered, with references removed, on the local sourceBase
        // only.
        if (baseAssembly?.Occurrences.Any(o => o.ItemId == itemId) == true)
        {
            var linked = sourceBase.Assembly.Connections
                .Where(c => c.FirstOccurrenceId == itemId || c.SecondOccurrenceId == itemId)
                .Select(c => c.FirstOccurrenceId == itemId ? c.SecondOccurrenceId : c.FirstOccurrenceId)
                .ToHashSet();
            if (Items.Any(x => linked.Contains(x.Id) && x.IsLocked)) throw new InvalidOperationException("删除会改动已锁定物品的装配关系，请先解锁或解除连接。");
            sourceBase = CadAssemblyService.Unregister(sourceBase, itemId, true);
        }
        CadDesignItem[] items = Items.Where(x => x.Id != itemId).ToArray();
        // A document keeps at least one item, so removing the last one leaves a new printed item
        // at identity pose.
        if (items.Length == 0) items = [new CadDesignItem(Guid.NewGuid(), NextItemName(), CadPartPurpose.Printed, CadRigidPose.Identity)];
        // The base document drops the assembly and the selection for evaluation. At commit time,
        // the assembly from sourceBase and the source DesignData are put back.
        CadDocument reducedBase = state.BaseDocument with
        {
            Items = items, ActiveItemId = PreserveActiveItem(source, items),
            Assembly = null, SelectedObjectIds = new HashSet<Guid>()
        };
        var reducedState = state with
        {
            DirectEdits = state.DirectEdits?.Where(edit => edit.ItemId != itemId).ToArray(),
            Presentation = state.Presentation is null ? null : state.Presentation with
            {
                Objects = state.Presentation.Objects.Where(entry => entry.ItemId != itemId).ToArray()
            }
        };
        CadProceduralProgram reducedProgram = state.Program with
        {
            Nodes = state.Program.Nodes.Where(n => n.Id != node.Id).ToArray()
        };
        // 评估器持有独立释放作用域，只包围重新评估的异步区间。
        await using var evaluationWorkers = new DesktopCadGeometryWorker.EvaluationScope(null, null);
        // 评估先完成，最后才对同一源快照做唯一提交；其它物品的源与逻辑组必须逐字不变。
        var executors = evaluationWorkers.Executors;
        CadProceduralEvaluation evaluation = await CadProceduralEvaluator.EvaluateAsync(
            reducedBase, reducedProgram, reducedState,
            executors.Boolean is null ? null : new CadOperationBooleanExecutor(executors.Boolean),
            executors.Profile is null ? null : new CadOperationProfileExecutor(executors.Profile),
            state.EnvironmentFingerprint, executors.Advanced, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // These checks run after the await. If another commit replaced Document, or the item
        // became locked in the meantime, the evaluated result is refused.
        if (!ReferenceEquals(source, Document) ||
            Document.Items?.SingleOrDefault(x => x.Id == itemId)?.IsLocked == true)
            throw new InvalidOperationException("删除生成期间工程或锁定状态已改变，整笔拒绝。");
        CadDocument raw = evaluation.Document;
        var nextObjectIds = raw.Objects.Select(x => x.Id).ToHashSet();
        // The object ids and group ids of the evaluated document are compared as sets against
        // those of the source, with source objects whose Id equals itemId left out. Any difference
        // throws.
        if (!nextObjectIds.SetEquals(source.Objects.Where(x => x.Id != itemId).Select(x => x.Id)) ||
            !raw.Groups.Select(x => x.Id).ToHashSet().SetEquals(source.Groups.Select(x => x.Id)))
            throw new InvalidOperationException("删除姓名牌改变了其它对象或逻辑组身份，整笔拒绝。");
        foreach (var original in source.Objects.Where(x => x.Id != itemId))
        {
            var current = raw.Objects.SingleOrDefault(x => x.Id == original.Id);
            // Objects are compared by their JSON text, so any property that serializes differently
            // makes the strings unequal and refuses the whole deletion.
            if (current is null ||
                JsonSerializer.Serialize(original) != JsonSerializer.Serialize(current))
                throw new InvalidOperationException("删除姓名牌改变了其它物品的源，整笔拒绝。");
        }
        foreach (var original in source.Groups)
        {
            var current = raw.Groups.SingleOrDefault(x => x.Id == original.Id);
            if (current is null ||
                JsonSerializer.Serialize(original) != JsonSerializer.Serialize(current))
                throw new InvalidOperationException("删除姓名牌改变了其它物品的逻辑组，整笔拒绝。");
        }
        Commit(raw with { Assembly = sourceBase.Assembly, DesignData = source.DesignData }, changeSource: "human");
    }
}
