/*
 * Adds part-set template instances to a CAD document as new procedural feature nodes, then
 * re-evaluates the document so each instance's output items exist. Both methods take the source's
 * procedural program, or a fresh empty one, and register every output as a printed item at the
 * identity pose. They append one feature node per instance and run CadProceduralEvaluator using
 * executors from a DesktopCadGeometryWorker evaluation scope. The returned document keeps the
 * source's design data and assembly and selects only the new items.
 */
using System.Reflection;
using System.Text.Json;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Vulkan;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using PriraFen.Modeling;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<CadDocument> CreateEditableDocumentAsync(CadDocument source,
        IReadOnlyList<CadPartSetTemplateInstance> instances,
        CancellationToken token)
    {
        // Procedural documents are checked before the program is extended; a plain document skips
        // the check and starts from an empty program with a new id.
        if (source.Procedural is { } procedural)
            CadProceduralEvaluator.EnsureEditable(procedural, source);
        var program = source.Procedural?.Program ?? new CadProceduralProgram(Guid.NewGuid(),
            Array.Empty<CadParameterDefinition>(),
            new Dictionary<string, double>(),
            Array.Empty<CadFeatureNode>());
        // A document without an item list throws; ToList copies the list, so adding outputs never
        // changes source.Items.
        var items = (source.Items ?? throw new InvalidOperationException("工程尚未建立物品身份。")).ToList();
        var itemIds = items.Select(i => i.Id).ToHashSet();
        // Suite ids are added to this ordinal set too, so two instances in one call with the same
        // InstanceId collide on the second.
        var featureIds = program.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var features = new List<CadFeatureNode>(instances.Count);
        foreach (var instance in instances)
        {
            instance.Validate();
            // Format "N" gives the Guid's 32 hex digits without hyphens, making ids like
            // "partset_" plus those digits.
            var suiteId = "partset_" + instance.InstanceId.ToString("N");
            // An instance already held by an existing node, or an id already taken, including by
            // an earlier instance in this call, is rejected.
            if (program.Nodes.Any(n => n.PartSetTemplate?.InstanceId == instance.InstanceId) ||
                !featureIds.Add(suiteId))
                throw new InvalidOperationException("成套模板实例身份与已有实例冲突。");
            foreach (var output in instance.Outputs)
            {
                // Each output ItemId must be new among existing items and every earlier output;
                // throwing here leaves the source untouched because only copies were edited.
                if (!itemIds.Add(output.ItemId))
                    throw new InvalidOperationException("成套模板成员身份与已有物品冲突。");
                items.Add(new CadDesignItem(output.ItemId, output.Name, CadPartPurpose.Printed,
                    CadRigidPose.Identity));
            }
            // The node has no dependencies or code blocks; the template itself travels in
            // PartSetTemplate.
            features.Add(new CadFeatureNode(suiteId, instance.SuiteName,
                    Array.Empty<string>(), Array.Empty<CadCodeBlock>()) with
                { PartSetTemplate = instance });
        }
        program = program with
        { Nodes = [.. program.Nodes, .. features] };
        // Evaluation replays the whole program over the procedural base document when there is
        // one; Assembly is cleared for evaluation and restored from the source afterwards.
        var baseDocument = (source.Procedural?.BaseDocument ?? source) with
        { Items = items.ToArray(), ActiveItemId = PreserveActiveItem(source, items), Assembly = null };
        await using var evaluation = new DesktopCadGeometryWorker.EvaluationScope();
        var execution = evaluation.Executors;
        // Each executor is wrapped so the cancellation token reaches it; a missing executor stays
        // null.
        CadOperationBooleanExecutor? boolean = execution.Boolean is null
            ? null
            : (editor, operation, ids) => execution.Boolean(editor, operation, ids, token);
        CadOperationProfileExecutor? profile = execution.Profile is null
            ? null
            : (profileDefinition, name, role, transform) => execution.Profile(profileDefinition, name, role, transform, token);
        // Documents without procedural state use the fingerprint "cad-managed-v1".
        var result = await CadProceduralEvaluator.EvaluateAsync(baseDocument, program,
            source.Procedural, boolean, profile,
            source.Procedural?.EnvironmentFingerprint ?? "cad-managed-v1",
            execution.Advanced,
            cancellationToken: token).ConfigureAwait(false);
        // The selection is exactly the output item ids of the instances added in this call.
        var selected = features.SelectMany(f => f.PartSetTemplate!.Outputs.Select(o => o.ItemId)).ToHashSet();
        // DesignData and Assembly come from the source, replacing whatever evaluation produced.
        return (result.Document with
        {
            DesignData = source.DesignData,
            Assembly = source.Assembly
        }).WithSelection(selected);
    }

    /// <summary>
    /// Runs the same validation, id checks and evaluation as CreateEditableDocumentAsync, with its
    /// own suite list.
    /// </summary>
    public async Task<CadDocument> CreateSocketInstanceAsync(CadDocument source,
        IReadOnlyList<CadPartSetTemplateInstance> instances, CancellationToken token)
    {
        if (source.Procedural is { } procedural)
            CadProceduralEvaluator.EnsureEditable(procedural, source);
        var program = source.Procedural?.Program ?? new CadProceduralProgram(Guid.NewGuid(),
            Array.Empty<CadParameterDefinition>(), new Dictionary<string, double>(),
            Array.Empty<CadFeatureNode>());
        var items = (source.Items ?? throw new InvalidOperationException("工程尚未建立物品身份。"))
            .ToList();
        var itemIds = items.Select(i => i.Id).ToHashSet();
        var featureIds = program.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Holds only this call's new suite nodes, which later supply the selection.
        var suites = new List<CadFeatureNode>(instances.Count);
        foreach (var instance in instances)
        {
            instance.Validate();
            var suiteId = "partset_" + instance.InstanceId.ToString("N");
            if (program.Nodes.Any(n => n.PartSetTemplate?.InstanceId == instance.InstanceId) ||
                !featureIds.Add(suiteId))
                throw new InvalidOperationException("成套模板实例身份与已有实例冲突。");
            foreach (var output in instance.Outputs)
            {
                if (!itemIds.Add(output.ItemId))
                    throw new InvalidOperationException("成套模板成员身份与已有物品冲突。");
                items.Add(new CadDesignItem(output.ItemId, output.Name, CadPartPurpose.Printed,
                    CadRigidPose.Identity));
            }
            suites.Add(new CadFeatureNode(suiteId, instance.SuiteName,
                    Array.Empty<string>(), Array.Empty<CadCodeBlock>()) with
                { PartSetTemplate = instance });
        }
        // New suites go after all existing nodes, keeping the program's order.
        program = program with
        {
            Nodes = [.. program.Nodes, .. suites]
        };
        var baseDocument = (source.Procedural?.BaseDocument ?? source) with
        {
            Items = items.ToArray(),
            ActiveItemId = PreserveActiveItem(source, items),
            Assembly = null
        };
        // await using disposes the scope after evaluation, even when it throws or is cancelled.
        await using var evaluation = new DesktopCadGeometryWorker.EvaluationScope();
        var execution = evaluation.Executors;
        CadOperationBooleanExecutor? boolean = execution.Boolean is null
            ? null
            : (editor, operation, ids) => execution.Boolean(editor, operation, ids, token);
        CadOperationProfileExecutor? profile = execution.Profile is null
            ? null
            : (profileDefinition, name, role, transform) => execution.Profile(profileDefinition, name, role, transform, token);
        var result = await CadProceduralEvaluator.EvaluateAsync(baseDocument, program,
            source.Procedural, boolean, profile,
            source.Procedural?.EnvironmentFingerprint ?? "cad-managed-v1",
            execution.Advanced, cancellationToken: token).ConfigureAwait(false);
        // Outputs of earlier suites are not selected, only those created here.
        var selected = suites.SelectMany(f => f.PartSetTemplate!.Outputs.Select(o => o.ItemId)).ToHashSet();
        return (result.Document with
        {
            DesignData = source.DesignData,
            Assembly = source.Assembly
        }).WithSelection(selected);
    }
}
