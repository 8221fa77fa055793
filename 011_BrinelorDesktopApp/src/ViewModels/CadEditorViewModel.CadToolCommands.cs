/*
 * Runs the CAD editor's tool commands: gizmo mode switching, platform placement, choosing the
 * boolean primary, previewing or cancelling booleans, and sending output to slicing. Placement and
 * boolean commands build a CadOperation and pass it, with the affected object ids, to
 * PreviewOperationAsync, so they start a preview rather than editing the document directly.
 * CancelCurrentCadTool undoes one pending assembly step per call and falls back to select mode.
 * OnSessionChanged moves onto the UI thread, resynchronizes the per-template sessions, then posts
 * a second pass for assembly, recovery and preview refresh unless suppression or a gizmo drag is
 * active.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    [RelayCommand]
    private async Task CenterCadSelectionOnPlatformAsync(CancellationToken cancellationToken)
    {
        // Locked or empty selections get a status hint instead of a placement preview.
        if (!CanArrangeSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"));
            return;
        }
        // Centering sets an absolute position, so it also needs this check. Dropping below does
        // not call it. A refusal returns here without setting any status of its own.
        if (!TryEnsureAbsolutePlacementAllowed())
        {
            return;
        }
        // The ids are materialized once so the same array feeds both the operation and the
        // preview.
        var selectedIds = GetArrangementObjectIds().ToArray();
        var operation = await _session.CreatePlatformPlacementOperationAsync(
            selectedIds,
            center: true,
            _meshCompiler,
            cancellationToken);
        await PreviewOperationAsync(operation, selectedIds, cancellationToken);
    }

    [RelayCommand]
    private async Task DropCadSelectionToPlatformAsync(CancellationToken cancellationToken)
    {
        if (!CanArrangeSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"));
            return;
        }
        var selectedIds = GetArrangementObjectIds().ToArray();
        var operation = await _session.CreatePlatformPlacementOperationAsync(
            selectedIds,
            center: false,
            _meshCompiler,
            cancellationToken);
        await PreviewOperationAsync(operation, selectedIds, cancellationToken);
    }

    [RelayCommand]
    private void UseCadSelectTool()
    {
        GizmoMode = WorkspaceGizmoMode.Select;
    }

    /// <summary>
    /// Returns true when something was cancelled. Pending work is unwound in a fixed order: anchor
    /// draft, mate preview, step draft, pending connect child, then the gizmo mode. Each call
    /// undoes only the first match, so repeated calls peel off one level at a time. It returns
    /// false only when already in Select mode with nothing pending.
    /// </summary>
    public bool CancelCurrentCadTool()
    {
        if (IsAssemblyEditor && HasAssemblyAnchorDraft)
        {
            CancelAssemblyAnchorDraft();
            return true;
        }
        if (IsAssemblyEditor && HasAssemblyMatePreview)
        {
            CancelAssemblyMate();
            return true;
        }
        if (IsAssemblyEditor && HasAssemblyStepDraft)
        {
            // The live gesture is cancelled before its step draft is discarded.
            CancelAssemblyGesture();
            CancelAssemblyStepDraft();
            return true;
        }
        if (IsAssemblyEditor && _assemblyChildToConnect is not null)
        {
            _assemblyChildToConnect = null;
            SetAssemblyHint("Design.Assembly.Ui.Hint.ConnectCancelled");
            return true;
        }
        if (GizmoMode == WorkspaceGizmoMode.Select) return false;
        GizmoMode = WorkspaceGizmoMode.Select;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectionMode"));
        return true;
    }

    [RelayCommand]
    private void UseWorkplaneOriginAsArrayCenter()
    {
        SetArrayCenter(_session.Workplane.Origin);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ArrayCenterAtWorkplane"));
    }

    [RelayCommand] private void UseCadMoveTool() => GizmoMode = WorkspaceGizmoMode.Move;
    [RelayCommand] private void UseCadRotateTool() => GizmoMode = WorkspaceGizmoMode.Rotate;
    [RelayCommand] private void UseCadScaleTool() => GizmoMode = WorkspaceGizmoMode.Scale;
    [RelayCommand]
    private void CycleCadBooleanPrimary()
    {
        // Ids follow document object order, filtered by selection, not the order in which objects
        // were selected.
        var ids = _session.EditableDocument.Objects
            .Where(item => _session.EditableDocument.SelectedObjectIds.Contains(item.Id))
            .Select(item => item.Id)
            .ToArray();
        if (ids.Length < 2) return;
        // When there is no primary, or it is not among the ids, IndexOf gives -1, so the next line
        // selects index 0. Adding ids.Length keeps the sum non-negative. For example, with 3 ids
        // and the primary at index 2, (2+1+3)%3 = 0 wraps back to the first.
        var currentIndex = Array.IndexOf(ids, _primarySelectedObjectId ?? Guid.Empty);
        _primarySelectedObjectId = ids[(currentIndex + 1 + ids.Length) % ids.Length];
        RefreshObjectTree();
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource("Cad.Boolean.Status.PrimarySelected", SelectedObject?.Name ?? string.Empty));
    }

    [RelayCommand]
    private async Task ApplyCadBooleanAsync(CancellationToken commandCancellationToken)
    {
        // Either flag alone is enough to continue.
        if (!CanApplyBoolean && !CanPreviewManualCommand) return;
        // ResultRef takes a fresh GUID in "N" format, 32 hex digits without hyphens, so every
        // boolean preview gets a distinct result reference.
        var operation = new CadOperation
        {
            Id = "boolean",
            Kind = CadOperationKind.Boolean,
            ResultRef = $"boolean_{Guid.NewGuid():N}",
            BooleanOperation = SelectedBooleanOperationOption.Operation
        };
        await PreviewOperationAsync(
            operation,
            GetOrderedSelectedObjectIds(),
            commandCancellationToken);
    }

    [RelayCommand]
    private async Task CancelCadBooleanAsync()
    {
        // Without a draft there is nothing to discard. The flag also blocks a second cancel while
        // one is already running.
        if (_session.CommandDraft is null || IsBooleanCancelling) return;
        IsBooleanCancelling = true;
        SetCadBooleanStage(DesktopDisplayMessage.Resource("Cad.Boolean.Stage.Cancelling"));
        try
        {
            await DiscardManualCommandAsync();
        }
        finally
        {
            // Reset in finally, so a failing discard still leaves cancel usable.
            IsBooleanCancelling = false;
        }
    }

    [RelayCommand]
    private async Task SendCadToSliceAsync(CancellationToken cancellationToken)
    {
        if (!CanUseDocumentOutput)
        {
            // The message tells an unresolved preview apart from having nothing to send.
            var key = IsAnyPreviewActive
                ? "Cad.Output.Status.ResolvePreviewBeforeSend"
                : "Cad.Output.Status.NoObjectToSend";
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(key));
            return;
        }

        try
        {
            await PrepareCadOutputPreviewAsync(CadOutputIntent.SendToSlice, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Output.Status.SendFailed", GetCadFailureDetail(exception)));
        }
    }

    private void OnSessionChanged(object? sender, EventArgs eventArgs)
    {
        // Session events can arrive on any thread, so the handler re-posts itself to the UI thread
        // and handles the event there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnSessionChanged(sender, eventArgs));
            return;
        }
        SynchronizeBrepEditor();
        NotifyExactSelection();
        SynchronizeNameplateSession();
        SynchronizeDeskPlateSession();
        SynchronizeDoorSignSession();
        SynchronizeStorageLabelSession();
        SynchronizeStorageBoxSession();
        SynchronizeDeskTraySession();
        SynchronizePenHolderSession();
        SynchronizeLiddedBoxSession();
        SynchronizeDeviceStandSession();
        SynchronizeCableOrganizerSession();
        SynchronizeCableWinderSession();
        SynchronizeHeadphoneStandSession();
        SynchronizeSoapDishSession();
        SynchronizeSpongeRackSession();
        SynchronizeToothbrushRackSession();
        SynchronizeBagClipSession();
        SynchronizeLightHookSession();
        SynchronizeKnobPullSession();
        SynchronizeTubeCapSession();
        SynchronizeShimWedgeSession();
        SynchronizePlantLabelSession();
        SynchronizePlanterSession();
        SynchronizePlantClipSession();
        SynchronizeFlowerFrogSession();
        SynchronizePictureFrameSession();
        SynchronizeHolidayPendantSession();
        SynchronizePatternCoasterSession();
        SynchronizePhotoPlaqueSession();
        SynchronizeCookieCutterSession();
        SynchronizeHandStampSession();
        SynchronizeStencilSession();
        SynchronizeEmbossToolSession();
        SynchronizeNapkinRingSession();
        SynchronizeBookmarkSession();
        SynchronizeBearingHousingSession();
        SynchronizeBushingSession();
        SynchronizeSplitCollarSession();
        NotifyDesignSourceChanged();
        NotifyAiCadState();
        MarkCadOutputStaleIfOpen();
        // During suppression or an active gizmo drag, the synchronous sync above still runs, but
        // the heavier refresh pass is skipped.
        if (_suppressSessionPreviewRefresh || _isGizmoTransformActive) return;
        // Posting defers this pass until after the current UI work.
        Dispatcher.UIThread.Post(() =>
        {
            SynchronizeAssemblySession();
            ScheduleProjectRecovery();
            // The same condition is checked again because it may have changed before the posted
            // work runs. Assembly sync and recovery scheduling above this check still happen.
            if (_suppressSessionPreviewRefresh || _isGizmoTransformActive) return;
            RestoreModeAfterConversionUndo();
            UpdateReferencePresentation();
            RefreshObjectTree();
            OnPropertyChanged(nameof(HasAssembly));
            // Assembly refresh runs only while the assembly editor is open, whereas HasAssembly is
            // notified every time.
            if (IsAssemblyEditor) RefreshAssembly();
            SchedulePreviewRefresh(false);
        });
    }
}
