// Left out of the build (011_remove.txt): SplitCollarOutputConditionDetail and SplitCollarOutputContextFor, moved unchanged
// from CadEditorViewModel.SplitCollarOutputFits.cs. Unreached: ConditionDetail is called nowhere; OutputContextFor only by CadEditorViewModel.SplitCollarOutputFileNames.cs (left out) and the
// unreached 367 RecordSplitCollarOutputs/SplitCollarOutputConditionNote (CadEditorViewModel.SplitCollarOutputRecords.Unused.cs). It builds SplitCollarOutputContext.Build,
// which 016's SplitCollarOutputContext lacks.
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Gives one item's condition note: an item in a live suite gets its output condition note, an
    /// item found only as a frozen split-collar item gets the frozen note, and any other item gets
    /// null.
    /// </summary>
    internal string? SplitCollarOutputConditionDetail(CadDocument document, Guid itemId)
    {
        // The suite lookup runs first, so an item found in a suite never reaches the frozen
        // lookup, even when its note is empty.
        if (SplitCollarSuiteOf(document, itemId) is { } suite)
        {
            var message = SplitCollarOutputConditionNote(document, suite, itemId);
            // An empty note becomes null, so callers need only one "no detail" check.
            return message is { Length: > 0 }
                ? message
                : null;
        }

        return SplitCollarFrozenItemOf(document, itemId) is { } frozen
            ? SplitCollarFrozenConditionNote(document, frozen)
            : null;
    }

    /// <summary>
    /// Builds one output context for several items of a single part set, all placed in the same
    /// pose mode. If any one item cannot be placed, the whole result is null rather than a partial
    /// context.
    /// </summary>
    internal SplitCollarOutputContext? SplitCollarOutputContextFor(
        CadPartSetTemplateInstance instance,
        IReadOnlyList<Guid> itemIds,
        bool recommended,
        SplitCollarDevice device,
        CadDocument? document = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(itemIds);
        // Uses the saved model when there is one; otherwise it evaluates the instance parameters
        // afresh with Store switched off.
        var evaluation = SplitCollarSavedModel(instance)
            ?? SplitCollarEvaluator.Evaluate(
                SplitCollarInputsFor(instance.Parameters, null) with { Store = false },
                default);
        // An evaluation that cannot be drawn has no meshes to place.
        if (!evaluation.Drawable)
        {
            return null;
        }

        var sources = new List<SplitCollarOutputSource>();
        foreach (var id in itemIds)
        {
            var output = instance.Outputs.FirstOrDefault(o => o.ItemId == id);
            var mesh = output is null ? null : evaluation.Mesh(output.Role);
            // A missing output, a missing mesh or a mesh with no vertices rejects the whole
            // request; the item is not skipped.
            if (output is null || mesh is null || mesh.Vertices is not { Length: > 0 })
            {
                return null;
            }

            // Recommended mode derives the transform from the spec and the role. Edit mode reads
            // the item's edit placement from the given document, or from the session document when
            // none is passed.
            var transform = recommended
                ? SplitCollarOutput.Transform(evaluation.Spec, output.Role, SplitCollarOutputMode.Recommended, null)
                : SplitCollarEditTransformOf(document ?? _session.Document, id, output.Role);
            // A fingerprint stored on the output wins over the evaluation's signature for the
            // role; both can be absent.
            var signature = output.GeometryFingerprint ?? evaluation.Signatures.GetValueOrDefault(output.Role);
            // An output with no revision counts as revision 1.
            sources.Add(new SplitCollarOutputSource(output.Role, mesh, signature, transform, id,
                output.Revision.GetValueOrDefault(1)));
        }

        // This is reached only when itemIds is empty, because every other path either adds a
        // source or returns null.
        if (sources.Count == 0)
        {
            return null;
        }

        return SplitCollarOutputContext.Build(evaluation.Spec, sources, device,
            recommended ? SplitCollarOutputMode.Recommended : SplitCollarOutputMode.Edit,
            instance.InstanceId, instance.ResultVersion);
    }
}
