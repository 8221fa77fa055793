using System.Numerics;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // UI-thread steps of PreviewActualNumericTransformAsync (518), as the closures of 484
    // (NumericPreviewApply, NumericPreviewFailure, NumericPreviewScope) hold them.

    private void ApplyActualNumericPreview(CadDocument document, CadObject item, long generation, ModelWorkspaceSnapshot? baseline, CadTransform before, CadTransform next)
    {
        // Any mismatch means a newer edit (CancelActualNumericPreview bumps the generation), a
        // different document, a different baseline or a changed selection has replaced this
        // request, so the late result is dropped rather than overwriting a fresher preview.
        if (generation != _actualNumericPreviewGeneration || !ReferenceEquals(document, _session.Document) || !ReferenceEquals(document, _numericPreviewDocument) || !ReferenceEquals(baseline, _numericPreviewBaseline) || SelectedObject?.Id != item.Id || baseline is null) return;
        // A singular starting matrix has no inverse, so no preview is shown.
        if (!Matrix4x4.Invert(before.CreateMatrix(), out var inverse)) return;
        // inverse(before) * next takes a baseline point back to object space and places it by the
        // new transform.
        PreviewSnapshot = _numericPreviewLast = WorkspaceInteractionSnapshotTransformer.Apply(baseline, new Dictionary<Guid, Matrix4x4> { [item.Id] = inverse * next.CreateMatrix() });
    }

    private void ReportActualNumericPreviewFailure(CadDocument document, CadObject item, long generation, Exception error)
    {
        // A failure from an older generation is ignored, so a stale error cannot replace the
        // status of the edit now in progress.
        if (generation == _actualNumericPreviewGeneration) SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.InvalidProperties", GetCadFailureDetail(error)), false);
    }

    private void FinishActualNumericPreview(long generation, CancellationTokenSource cancellation)
    {
        // Clears the field only when it still points at this request's source, so finishing a
        // superseded preview never drops a newer one that is still running.
        if (_actualNumericPreviewCancellation == cancellation)
            _actualNumericPreviewCancellation = null;
        cancellation.Dispose();
    }
}
