/*
 * Applies one field's deferred raw draft to a photo plaque template edit session, but only while
 * that session is still the active _plqEdit. It first waits while reference changes, pending
 * steps, a reference operation or a cancellation request are outstanding. It then takes one of two
 * paths. On the discard path it cancels the formula, restores the panel and drops the completed
 * reference changes. Otherwise it waits for the before-state locks, replaces the model when
 * references changed, and writes the draft text. A retained preview document is disposed on every
 * exit unless a step hands it over and clears it.
 */
using System.Globalization;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

// Another version of the photo plaque's deferred raw draft, written against an edit-session API no part has
// (reference-change acceptance, session cancellation token, preview-session observation, undo backups). The built
// form is DeferPhotoPlaqueDraftAsync in CadEditorViewModel.ProductTemplates.cs (DeferDrafts.cs form). Left out.
public sealed partial class CadEditorViewModel
{
    private async System.Threading.Tasks.Task DeferPhotoPlaqueDraftAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        string field)
    {
        // Holds the preview document taken from the session. The finally block disposes it unless
        // a step takes ownership and sets it back to null.
        TorviNia.Core.Models.CadDocument? retained = null;
        try
        {
            // Each pass re-checks that this edit is still the active _plqEdit. The loop ends when
            // reference changes are refused, or when no step, reference operation or cancellation
            // request is pending.
            while (_plqEdit is { } current && ReferenceEquals(current, edit))
            {
                if (!TryAcceptPhotoPlaqueReferenceChanges(edit)) break;
                if (!PhotoPlaqueStepPending(edit, PhotoPlaqueValues())
                    && !PhotoPlaqueReferenceOperationActive && _plqCancellationRequest is null) break;
                // The wait observes the session's token only when that token can actually be
                // cancelled.
                var waitSlice = edit.CancellationToken.CanBeCanceled
                    ? edit.CancellationToken
                    : CancellationToken.None;
                await PhotoPlaqueReferenceDecisionObserved(waitSlice);
            }

            // A superseded session, or a field with no deferred text left, stops here. The preview
            // document is taken only if it is the one observed under "TemplateEvaluation", and the
            // finally block then disposes it.
            if (_plqEdit is not { } active || !ReferenceEquals(active, edit)
                || !_plqDeferredDrafts.TryGetValue(field, out var text))
            {
                retained = CadPreviewSession.IsObservedDocument("TemplateEvaluation", _session.PreviewDocument)
                    ? _session.TakePreviewOutgoing()
                    : null;
                return;
            }

            // The text is removed before any further await, so a later call for the same field
            // finds nothing to apply.
            _plqDeferredDrafts.Remove(field);
            var cancelled = false;
            if (!cancelled)
            {
                if (!CanDiscardPhotoPlaqueFormula()) return;
                cancelled = DiscardPhotoPlaqueFormula();
                if (cancelled)
                {
                    // Parameter restoration is a real input replacement; its
                    // geometry is not promoted here.
                    await WaitForPhotoPlaqueBeforeStateLocksAsync(CancellationToken.None);
                    // Another edit may have become active during the await, so a stale
                    // continuation stops here.
                    if (_plqEdit is not { } drained || !ReferenceEquals(drained, edit)) return;
                    retained = null;
                    UpdatePhotoPlaqueEditControls();
                }
            }

            if (!cancelled && PhotoPlaqueReferencesChanged)
                HandlePhotoPlaqueReferencesChanged();
            if (cancelled)
            {
                _plqCancellationRequest = null;
                // When nothing can be undone and no preview is retained, BackupUndo's result goes
                // straight to disposal. In every other case null is passed.
                if (!_backup.CanUndo) DisposeAfterDocumentReplacement(retained == null ? BackupUndo() : null);
                DisposeAfterDocumentReplacement(retained);
                FlushPhotoPlaqueDeferredDrafts();
                UpdatePhotoPlaqueEligibility();
                RefreshPhotoPlaquePanel();
                await DiscardCompletedPhotoPlaqueReferenceChanges(edit);
                return;
            }

            // Operations accepted under an older revision finish before calculation.
            await WaitForPhotoPlaqueBeforeStateLocksAsync(CancellationToken.None);
            // This is the same staleness check, repeated after the lock wait.
            if (_plqEdit is not { } applied || !ReferenceEquals(applied, edit)) return;
            var referenceChanged = PhotoPlaqueReferencesChanged;
            if (referenceChanged)
            {
                PhotoPlaqueViewState? viewState = null;
                // View state is read only when the reference changes are applied. If they are not,
                // viewState stays null and the next check returns.
                if (edit.AcceptReferenceChanges().IsApplied)
                {
                    viewState = _plqGuard is null
                        ? PhotoPlaqueViewStateOfCurrentDocument()
                        : await TryReadPhotoPlaqueObjectViewState(edit, _plqGuard);
                    if (viewState is null || _plqEdit is not { } afterViewState || !ReferenceEquals(afterViewState, edit))
                        return;
                }
                // ReplacePhotoPlaqueModel receives the retained document. It is cleared after
                // success, so the finally block does not dispose it again.
                if (viewState is null || !ReplacePhotoPlaqueModel(BackupUndo(), retained, viewState)) return;
                SyncPhotoPlaqueViewControls(viewState);
                retained = null;
            }
            // The draft text is written only after any reference-driven model replacement has
            // finished.
            edit.ChangeDraft(field, text);
            if (referenceChanged)
            {
                RefreshObjectTree();
                RefreshViewportDimensions();
                SchedulePreviewRefresh(true);
            }
            ShowPhotoPlaqueLastValidForRawInput(edit);
        }
        catch (OperationCanceledException) when (edit.CancellationToken.IsCancellationRequested)
        {
            // This handler runs only when this session's own token was cancelled. Other
            // cancellations fall through to the general handler.
            _plqDeferredDrafts.Remove(field);
            CancelPhotoPlaqueEditFromModel();
            DisposeAfterDocumentReplacement(retained);
            retained = null;
        }
        catch (Exception error)
        {
            // The wait owns the deferred text; a late failure never orphans it.
            _plqDeferredDrafts.Remove(field);
            // Failures are reported only while this edit is still the active one.
            if (_plqEdit is { } current && ReferenceEquals(current, edit)) PhotoPlaqueOperationFailed(error);
        }
        finally
        {
            // This runs on every exit, including early returns and both catch paths.
            DisposeAfterDocumentReplacement(retained);
            UpdatePhotoPlaqueEditControls();
        }
    }
}
