/*
 * Creates or updates a procedural feature node that produces one or two template output items
 * ("piece-a", optionally "piece-b") from a parameter set, then re-evaluates the procedural program
 * and commits the result. Before changing anything, the method checks editability, the output
 * count, item locks and dependencies on outputs that would be dropped, and it returns early when
 * the input fingerprint is unchanged. Evaluation runs inside a geometry worker scope, and
 * afterwards the document is compared with the snapshot taken at the start so that a concurrent
 * change aborts the commit. When cloning, new items copy the source template's items, and assembly
 * poses of the source items are carried over.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<Guid> GenerateMultiOutputTemplateAsync(
        CadMultiOutputTemplateInstance clone,
        Guid? instanceId,
        IReadOnlyDictionary<string, double> parameters,
        CancellationToken cancellationToken)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(true);
        cancellationToken.ThrowIfCancellationRequested();
        var source = Document;
        var procedural = source.Procedural;
        // Without procedural data an empty program with a fresh id is used, so the new node
        // becomes its only node.
        var program = procedural?.Program ?? new CadProceduralProgram(Guid.NewGuid(), [], new Dictionary<string, double>(), []);
        var id = instanceId ?? Guid.NewGuid();
        // SingleOrDefault throws if more than one node carries the same instance id.
        var oldNode = program.Nodes.SingleOrDefault(n => n.MultiTemplate?.InstanceId == id);
        // A supplied id must name an existing instance, while a null id always creates a new one.
        if (instanceId is not null && oldNode is null)
        {
            throw new InvalidOperationException("多输出模板实例已不存在。");
        }

        var old = oldNode?.MultiTemplate;
        // Whole-set cloning requires every output of the source instance to still map to an item
        // in the document.
        if (clone is not null && clone.Outputs.Any(o => source.Items.All(i => i.Id != o.ItemId)))
        {
            throw new InvalidOperationException("源模板包含缺失的输出，不能整套复制。");
        }

        // The count is a double, so only exactly 1 or 2 pass; a missing key or a value such as 1.5
        // throws.
        if (!parameters.TryGetValue("output-count", out var count) || count is not (1 or 2))
        {
            throw new InvalidDataException("双块输出数量必须为1或2。");
        }

        var roles = count == 1 ? new[] { "piece-a" } : new[] { "piece-a", "piece-b" };
        var oldIds =
            old?.Outputs.ToDictionary(x => x.Key, x => x.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        var ids = roles.ToDictionary(x => x, _ => Guid.NewGuid(), StringComparer.Ordinal);
        var value = CadMultiOutputTemplateInstance.Create(id, parameters, ids);
        // An unchanged fingerprint returns the same id without touching the document.
        if (old?.InputFingerprint == value.InputFingerprint)
        {
            return id;
        }

        // The items of the old instance's outputs are the ones an update rewrites, so any lock on
        // them rejects the whole update.
        var affected = oldIds.Values.ToHashSet();
        foreach (var item in source.Items?.Where(i => affected.Contains(i.Id)) ?? [])
        {
            if (item.IsLocked)
            {
                throw new InvalidOperationException($"物品 {item.Name} 已锁定，整套模板更新被拒绝。");
            }
        }

        // Shrinking from two outputs to one removes the "piece-b" item, while growing from one to
        // two removes nothing.
        var removed = oldIds.Where(x => !ids.ContainsKey(x.Key)).Select(x => x.Value).ToHashSet();
        if (removed.Count > 0)
        {
            var removedObjects = source.Objects.Where(x => removed.Contains(x.ItemId ?? Guid.Empty)).Select(x => x.Id).ToHashSet();
            if (source.Groups.Any(x => x.MemberObjectIds.Any(removedObjects.Contains))
                || program.Nodes.Any(n => !ReferenceEquals(n, oldNode) && n.SourceObjectIds?.Any(removed.Contains) == true))
            {
                throw new InvalidOperationException("删减输出已有用户属性、逻辑组或下游依赖，不能静默删除。");
            }

            // Occurrence ids are compared with the removed item ids.
            if (source.Assembly?.Occurrences.Any(x => removed.Contains(x.Id)) == true)
            {
                throw new InvalidOperationException("删减的模板输出仍有装配身份，请先处理关系。");
            }

            // User objects of the base document owned by a removed item also block removal, as do
            // direct edits touching its objects.
            if ((procedural is not null
                    && procedural.DirectEdits?.Any(edit => removedObjects.Contains(edit.ObjectId)) == true)
                || procedural?.BaseDocument.Objects.Any(x => x.ItemId is Guid owner && removed.Contains(owner)) == true)
            {
                throw new InvalidOperationException("删减的输出存在用户修改或其它内容，不能静默删除。");
            }
        }

        // Removed items are dropped from the item list that evaluation starts from; a document
        // without items throws.
        var baseItems = source.Items?.Where(i => !removed.Contains(i.Id)).ToList() ?? throw new InvalidOperationException("工程尚未建立物品身份。");
        // Only roles absent from the old instance get a new item, so items of retained roles stay
        // in the list as they are.
        foreach (var output in value.Outputs.Where(x => !oldIds.ContainsKey(x.Key)))
        {
            // A clone copies the source item of the same role, unlocked and with the copy suffix
            // appended, and otherwise a printed item named after its role is created at the
            // identity pose.
            var template = clone is null
                ? null
                : source.Items.Single(i => i.Id == clone.Outputs.Single(x => x.Key == output.Key).ItemId);
            baseItems.Add(template is not null
                    ? template with { Id = output.ItemId, Name = template.Name + _documentNames().CopySuffix, IsLocked = false }
                    : new CadDesignItem(output.ItemId, output.Key, CadPartPurpose.Printed, CadRigidPose.Identity));
        }

        // On update the node id is kept, and the occurrence ids built below derive from it; a new
        // node gets "multi_" plus the instance id as 32 hex digits.
        var nodeId = oldNode?.Id ?? "multi_" + id.ToString("N");
        var node = new CadFeatureNode(nodeId, "内部双块", [], []) { MultiTemplate = value };
        // Replacing the node by reference keeps its position among the program's nodes.
        program = program with { Nodes = oldNode is null ? [.. program.Nodes, node] : [.. program.Nodes.Select(n => ReferenceEquals(n, oldNode) ? node : n)] };
        // The assembly is cleared for evaluation and restored from the source document afterwards.
        var baseDocument = (procedural?.BaseDocument ?? source) with
        {
            Items = baseItems.ToArray(),
            ActiveItemId = PreserveActiveItem(source, baseItems),
            Assembly = null
        };
        await using (var scope = new DesktopCadGeometryWorker.EvaluationScope(null, null))
        {
            var executors = scope.Executors;
            // Each wrapper passes the cancellation token through to the worker's executor, and a
            // missing executor stays null.
            var boolean = executors.Boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => executors.Boolean(editor, operation, ids, cancellationToken));
            var profile = executors.Profile is null ? null : new CadOperationProfileExecutor((profile, name, role, transform) => executors.Profile(profile, name, role, transform, cancellationToken));
            var evaluation = await CadProceduralEvaluator.EvaluateAsync(
                        baseDocument,
                        program,
                        procedural,
                        boolean,
                        profile,
                        environmentFingerprint: procedural?.EnvironmentFingerprint ?? "cad-managed-v1",
                        advancedExecutor: executors.Advanced,
                        cancellationToken: cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The reference check detects any document replacement during the await, and the
            // evaluation is discarded in that case.
            if (!ReferenceEquals(source, Document))
            {
                throw new InvalidOperationException("模板生成期间工程已改变。");
            }

            // Locks are checked again because an item may have been locked while evaluation ran.
            foreach (var item in Document.Items?.Where(i => affected.Contains(i.Id)) ?? [])
            {
                if (item.IsLocked)
                {
                    throw new InvalidOperationException("生成期间受影响物品已锁定，整套拒绝。");
                }
            }

            var result = evaluation.Document with
            {
                DesignData = source.DesignData,
                Assembly = source.Assembly,
            };
            if (clone is not null && source.Assembly is { } assembly)
            {
                var placements = CadAssemblyPlacement.Evaluate(assembly);
                foreach (var output in value.Outputs)
                {
                    var source1 = clone.Outputs.Single(x => x.Key == output.Key);
                    // Source items that have no placement in the assembly get no occurrence for
                    // their copy.
                    if (!placements.TryGetValue(source1.ItemId, out var pose))
                    {
                        continue;
                    }

                    var occurrence = CadProceduralGraph.ObjectId(program.Id, nodeId, "template_" + nodeId + "_" + output.Key);
                    var item = result.Items.Single(i => i.Id == output.ItemId);
                    result = CadAssemblyService.Register(result, [occurrence], item.Name, item.Purpose);
                    result = result with
                    {
                        Assembly = result.Assembly! with
                        {
                            // After registration, the occurrence whose id equals the output item
                            // id takes over the source item's pose.
                            Occurrences = [.. result.Assembly.Occurrences.Select(o => o.Id == output.ItemId ? o with { Pose = pose } : o)],
                        },
                    };
                }
            }

            // The commit is labelled "human" for clones and "template" otherwise.
            Commit(result, null, clone is null ? "template" : "human");
        }

        return id;
    }
}
