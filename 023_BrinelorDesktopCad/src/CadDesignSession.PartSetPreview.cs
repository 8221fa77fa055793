/*
 * Builds a preview document that inserts or re-applies a part-set template instance, without
 * replacing the session's current document. After guard checks, it works out which member items
 * are kept, removed, renamed or added, and where new ones go in the item list. It then replaces or
 * appends the instance's feature node in the procedural program and re-evaluates that program
 * against a base document, using geometry executors from a worker scope. The result is discarded
 * if the session's document changed during the await. Otherwise the candidate selects the
 * instance's outputs and is recorded in _templateCandidateSources against the document it was
 * built from.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Cameras;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Importing;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>The name callers use for PreviewPartSetAsync (same candidate, same checks).</summary>
    public Task<CadDocument> PreparePartSetAsync(CadPartSetTemplateInstance instance, CancellationToken token = default, bool followAutoNames = false)
        => PreviewPartSetAsync(instance, followAutoNames, token);

    public async Task<CadDocument> PreviewPartSetAsync(
        CadPartSetTemplateInstance instance,
        bool followAutoNames,
        CancellationToken token)
    {
        EnsureWritable();
        // These guards run before Document is read, so a blocked session fails before any state is
        // captured.
        EnsureNoCommandCandidate(includePartSetTemplate: true);
        var currentProgram = Document.Procedural;
        if (currentProgram is not null) CadProceduralEvaluator.EnsureEditable(currentProgram, Document);
        instance.Validate();
        var source = Document;
        var oldProgram = source.Procedural;
        // With no procedural program yet, an empty one with a fresh id is started, so a first
        // insert simply appends a node.
        var previousProgram = oldProgram?.Program ?? new CadProceduralProgram(Guid.NewGuid(), [], new Dictionary<string, double>(), []);
        var previousNode = previousProgram.Nodes.FirstOrDefault(node => node.PartSetTemplate?.InstanceId == instance.InstanceId);
        // Reusing the id of the node that holds the same InstanceId makes re-applying replace that
        // node instead of adding a second one.
        var nodeId = previousNode?.Id ?? $"partset_{instance.InstanceId:N}";
        var currentItems = (source.Items ?? throw new InvalidOperationException("工程尚未建立物品身份。")).ToList();
        var newIds = instance.Outputs.Select(o => o.ItemId).ToHashSet();
        var oldIds = previousNode?.PartSetTemplate?.Outputs.Select(o => o.ItemId).ToHashSet() ?? [];
        if (previousNode?.PartSetTemplate is not null)
        {
            // The block check applies only when re-applying an existing instance.
            var blockReason = GetPartSetBlockReason(instance.InstanceId);
            if (blockReason is not null) throw new PartSetBlockedException("B-LOCKED-MEMBER", blockReason);
        }
        // A new output id may match an existing item only if that item already belonged to this
        // instance; any other match is a conflict.
        if (newIds.Overlaps(currentItems.Where(i => !oldIds.Contains(i.Id)).Select(i => i.Id)))
            throw new InvalidOperationException("成套模板成员身份与已有物品冲突。");
        // For example, old members {A,B,C} and new outputs {A,C,D} give removed {B}.
        var removed = oldIds.Except(newIds).ToHashSet();
        // For these two templates on re-apply, new members go where the first old member sat; -1
        // means no such anchor.
        var splitCollarInsertIndex = previousNode?.PartSetTemplate is not null
            && instance.TemplateId is "craft.emboss-tool" or "engineering-parts.split-collar"
            ? currentItems.FindIndex(i => oldIds.Contains(i.Id))
            : -1;
        var assembly = source.Assembly;
        if (removed.Count > 0)
        {
            // The assembly returned here is the one later put back on the candidate.
            assembly = EnsureMembersRemovable(source, previousProgram, previousNode, removed);
            currentItems.RemoveAll(i => removed.Contains(i.Id));
        }
        // Only items whose name still equals the old auto name follow a renamed output, so names
        // the user changed are kept.
        if (followAutoNames && previousNode?.PartSetTemplate is { } oldInstance)
            for (var index = 0; index < currentItems.Count; index++)
            {
                var oldOutput = oldInstance.Outputs.FirstOrDefault(o => o.ItemId == currentItems[index].Id);
                var nextOutput = instance.Outputs.FirstOrDefault(o => o.ItemId == currentItems[index].Id);
                if (oldOutput is not null && nextOutput is not null && currentItems[index].Name == oldOutput.Name && oldOutput.Name != nextOutput.Name)
                    currentItems[index] = currentItems[index] with { Name = nextOutput.Name };
            }
        // Only outputs without a matching item get a new printed item at the identity pose.
        foreach (var output in instance.Outputs.Where(o => currentItems.All(i => i.Id != o.ItemId)))
        {
            var item = new CadDesignItem(output.ItemId, output.Name, CadPartPurpose.Printed, CadRigidPose.Identity);
            // The post-increment keeps new items in output order. For example, with the first old
            // member at index 2, two new items land at 2 and 3. Math.Min keeps the index within
            // the list.
            if (splitCollarInsertIndex >= 0) currentItems.Insert(Math.Min(splitCollarInsertIndex++, currentItems.Count), item);
            else if (previousNode?.PartSetTemplate is not null && instance.TemplateId is
                "decor.photo-plaque"
                or "craft.cookie-cutter-stamp"
                or "craft.hand-stamp"
                or "craft.stencil"
                or "kitchen-bath.napkin-ring"
                or "decor.bookmark"
                or "engineering-parts.bearing-housing")
            {
                // New members go after the last remaining old member, or at the end if none
                // remain.
                var previousBaseIndex = currentItems.FindLastIndex(i => oldIds.Contains(i.Id));
                if (previousBaseIndex >= 0) currentItems.Insert(previousBaseIndex + 1, item);
                else currentItems.Add(item);
            }
            else currentItems.Add(item);
        }
        var node = new CadFeatureNode(nodeId, instance.SuiteName, [], []) { PartSetTemplate = instance };
        // Replacing the node in place keeps its position among the other nodes.
        previousProgram = previousProgram with { Nodes = previousNode is null ? [.. previousProgram.Nodes, node] : [.. previousProgram.Nodes.Select(n => n.Id == nodeId ? node : n)] };
        // Evaluation starts from the previous program's base document when one exists. Assembly is
        // cleared here and restored on the candidate below.
        var baseDocument = (oldProgram?.BaseDocument ?? source) with
        {
            Items = currentItems.ToArray(),
            ActiveItemId = PreserveActiveItem(source, currentItems),
            Assembly = null
        };
        // When a picture frame that had a photo output is re-applied, the replaced node's caches
        // are left out of the program passed to evaluation.
        if (oldProgram is not null && previousNode?.PartSetTemplate is { } previousTemplate && instance.TemplateId == "decor.picture-frame" && previousTemplate.Outputs.Any(output => output.Role == "photo"))
        {
            // The copy drops the replaced node's caches (its photo assets) so they are rebuilt for
            // the new instance, while the old program stays unchanged.
            var retainedProgram = oldProgram with { Caches = [.. oldProgram.Caches.Where(cache => cache.NodeId != previousNode.Id)] };
            oldProgram = retainedProgram;
        }
        await using var executor = new DesktopCadGeometryWorker.EvaluationScope();
        var boolean = executor.Executors.Boolean;
        // Each wrapper passes the token into every boolean or profile call. It is null when the
        // worker scope offers no such executor.
        var booleanExecutor = boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => boolean(editor, operation, ids, token));
        var profile = executor.Executors.Profile;
        var profileExecutor = profile is null ? null : new CadOperationProfileExecutor((profileDefinition, name, role, transform) => profile(profileDefinition, name, role, transform, token));
        var advanced = executor.Executors.Advanced;
        var evaluation = await CadProceduralEvaluator.EvaluateAsync(baseDocument, previousProgram, oldProgram, booleanExecutor,
            profileExecutor, oldProgram?.EnvironmentFingerprint ?? "cad-managed-v1", advanced, cancellationToken: token);
        token.ThrowIfCancellationRequested();
        // Any replacement of Document during the await makes this result stale.
        if (!ReferenceEquals(source, Document)) throw new InvalidOperationException("工程已经改变，本次整套结果已作废。");
        var newIdSet = instance.Outputs.Select(o => o.ItemId).ToHashSet();
        var candidate = evaluation.Document with
        {
            DesignData = source.DesignData,
            Assembly = assembly
        };
        // The instance's output items come back selected.
        candidate = candidate.WithSelection(newIdSet);
        _templateCandidateSources.Add(candidate, source);
        return candidate;
    }
}
