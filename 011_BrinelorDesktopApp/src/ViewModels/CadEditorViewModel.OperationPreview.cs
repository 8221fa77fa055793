/*
 * Runs one operation as a manual command preview. It sets the manual operation state, reuses or
 * begins the session's command draft, previews with the captured inputs, then refreshes the tree
 * and the viewport. _suppressSessionPreviewRefresh and IsBusy stay set for the whole run and are
 * always reset in finally. A run that never reached ready also clears the operation and the
 * uncommitted draft there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// This overload keeps capturedInputs required and leaves camera fit and the rollback snapshot
    /// unset.
    /// </summary>
    private Task PreviewOperationAsync(
        CadOperation operation,
        IReadOnlyList<Guid>? targets,
        CancellationToken cancellationToken,
        IReadOnlyList<CadProceduralInputAsset> capturedInputs) =>
        PreviewOperationAsync(operation, targets, cancellationToken, fitPreview: null, rollbackSnapshot: null, capturedInputs);

    /// <summary>
    /// Previews one quick operation as the current manual command: the open command draft is
    /// reused, otherwise one is begun for the operation's command with the given targets (null:
    /// the command's own default). A failed preview puts back the rollback snapshot and reports
    /// the failure as a status; cancellation is passed on to the caller.
    /// </summary>
    private async Task PreviewOperationAsync(
        CadOperation operation,
        IReadOnlyList<Guid>? targets = null,
        CancellationToken cancellationToken = default,
        bool? fitPreview = null,
        ModelWorkspaceSnapshot? rollbackSnapshot = null,
        IReadOnlyList<CadProceduralInputAsset>? capturedInputs = null)
    {
        // ownedDraft is assigned whether the draft was reused or begun here, so the cleanup in
        // finally covers both cases.
        CadCommandDraft? ownedDraft = null;
        var ready = false;
        _suppressSessionPreviewRefresh = true;
        try
        {
            _manualOperation = operation;
            // The import fragments and the input signature are cleared, so nothing from an earlier
            // manual command carries into this one.
            _manualImportFragment = null;
            _manualImportBatchFragments = null;
            _manualInputSignature = null;
            // targets is used only when no draft is open; an open draft is reused without it.
            var draft = _session.CommandDraft ?? _session.BeginCommand(CadCommandRegistry.For(operation).Id, targets);
            ownedDraft = draft;
            draft.ContinueEditing();
            IsBusy = true;
            NotifyManualCommandState();
            var receipt = await draft.PreviewWithCapturedInputsAsync(operation, capturedInputs ?? [], cancellationToken);
            // A failed receipt is thrown as its own exception. It reaches the status and rollback
            // path only if it is one of the four caught types.
            if (!receipt.Succeeded) throw receipt.ToException();
            _manualInputSignature = CurrentManualInputSignature();
            RefreshObjectTree();
            // The camera fit is requested only when fitPreview is true; both null and false skip
            // it.
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: fitPreview == true);
            ready = true;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Modeling.Status.PreviewReady"));
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
            or ArgumentException or IOException)
        {
            // The rollback snapshot is put back with IsInteractionPreview false. Without a
            // snapshot the current preview stays. Cancellation is not caught here and goes to the
            // caller after finally runs.
            if (rollbackSnapshot is not null) PreviewSnapshot = rollbackSnapshot with { IsInteractionPreview = false };
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception)));
        }
        finally
        {
            // ready is set only after the refresh. A failure or cancellation at any earlier await
            // therefore clears the operation and awaits the draft cleanup.
            if (!ready)
            {
                _manualOperation = null;
                await ClearUncommittedHandCommandAsync(ownedDraft);
            }
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
            NotifyManualCommandState();
        }
    }
}
