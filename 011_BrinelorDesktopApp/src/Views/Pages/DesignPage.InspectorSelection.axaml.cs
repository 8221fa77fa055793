/*
 * Handles the design page's CAD interactions: importing size-capped batches of GLB files, passing
 * viewport and object-tree selection into the editor view model, driving gizmo gestures, and
 * showing feedback when a disabled action is pressed. Every selection change goes through
 * ExecuteOrDeferInspectorSelection. While the inspector holds unapplied edits, that method stores
 * the change in _pendingInspectorSelectionAction instead of running it. The dirty-dialog handlers
 * then either run that stored action (discard), keep it (apply), or drop it (close). Named editor
 * controls are looked up inside DeferredEditor on first use and cached. A large-project prompt is
 * awaited through a TaskCompletionSource that the dialog buttons complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Lets the user pick several .glb files and reads them all into memory before calling
    /// ImportGlbBatchAsync once. If any limit fails, nothing reaches the editor. Every failure,
    /// including a limit violation or a read error, ends up in the same error dialog.
    /// </summary>
    private async void ImportCadGlbButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is null)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportGlb"),
            AllowMultiple = true,
            FileTypeFilter =
                [new FilePickerFileType("glTF Binary") { Patterns = ["*.glb"] }]
        });

        // A cancelled picker returns an empty list, which ends the handler quietly without showing
        // an error.
        if (files.Count is 0)
        {
            return;
        }

        try
        {
            // The count check sits inside the try block so that exceeding 64 files is reported
            // through the error dialog rather than escaping the async void handler.
            if (files.Count > 64)
            {
                throw new InvalidDataException("GLB 批量导入最多 64 个文件。");
            }

            var inputs = new List<(string FileName, byte[] Content)>(files.Count);
            long totalBytes = 0L;
            foreach (var file in files)
            {
                var content = await ReadStorageFileAsync(
                    file,
                    50 * 1024 * 1024);
                totalBytes += content.Length;
                // The running total is checked after each file is read. For example, five 45 MiB
                // files pass individually, but the fifth raises the total to 225 MiB and aborts
                // the whole batch.
                if (totalBytes > 200L * 1024 * 1024)
                {
                    throw new InvalidDataException("GLB 批量导入总量超过 200 MiB。");
                }

                inputs.Add((file.Name, content));
            }
            await Workspace.CadEditor.ImportGlbBatchAsync(inputs);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Import"),
                Services.DesktopErrorPresentation.Format(error, Services.ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Copies the stream in 64 KiB chunks and checks the limit before writing each chunk. A file of
    /// exactly maximumBytes is accepted, and one byte more throws. The message divides by 1024
    /// twice with integer division, so 50 * 1024 * 1024 prints as 50.
    /// </summary>
    private static async Task<byte[]> ReadStorageFileAsync(
        IStorageFile file,
        int maximumBytes)
    {
        await using var source = await file.OpenReadAsync();
        await using var destination = new MemoryStream();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            int count = await source.ReadAsync(buffer);
            // A zero-byte read marks the end of the stream, so the bytes collected so far are the
            // whole file.
            if (count is 0)
            {
                return destination.ToArray();
            }

            if (destination.Length + count > maximumBytes)
            {
                throw new InvalidDataException($"{file.Name} 超过 {maximumBytes / 1024 / 1024} MB 安全上限。");
            }

            await destination.WriteAsync(buffer.AsMemory(0, count));
        }
    }

    private async void RenameCadCustomShapeButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is null)
        {
            return;
        }

        // The selected custom shape is renamed through the page's rename dialog (RenameShape_Click).
        RenameShape_Click(sender, eventArgs);
    }

    /// <summary>
    /// The lambda captures the event's ObjectIds. If the selection is deferred behind the inspector
    /// dialog, the same boxed objects are selected later.
    /// </summary>
    private void CadPreview_OnObjectsBoxSelected(
        object? sender,
        WorkspaceObjectsBoxSelectedEventArgs eventArgs)
    {
        ExecuteOrDeferInspectorSelection(() => Workspace?.CadEditor.SelectViewportObjects(eventArgs.ObjectIds));
    }

    private void CadCustomReference_OnConfirmed(
        object? sender,
        RoutedEventArgs eventArgs) =>
        Workspace?.CadEditor.ConfirmCustomReference();

    private void CadCustomReference_OnClosed(
        object? sender,
        RoutedEventArgs eventArgs) =>
        Workspace?.CadEditor.CloseCustomReferenceDialog();

    private void CadCoordinateMigration_OnConfirmed(
        object? sender,
        RoutedEventArgs eventArgs) =>
        Workspace?.CadEditor.ConfirmCoordinateMigration();

    private void CadCoordinateMigration_OnClosed(
        object? sender,
        RoutedEventArgs eventArgs) =>
        Workspace?.CadEditor.CloseCoordinateMigrationDialog();

    /// <summary>
    /// Clearing counts as a selection change, so it is held back while the inspector has unapplied
    /// edits, just like selecting.
    /// </summary>
    private void CadPreview_OnSelectionClearRequested(
        object? sender,
        EventArgs eventArgs) =>
        ExecuteOrDeferInspectorSelection(() => Workspace?.CadEditor.ClearSelection());

    private void CadItemRow_OnDoubleTapped(
        object? sender,
        TappedEventArgs eventArgs)
    {
        // Only rows that represent an item with a non-null ItemId react. The tap is marked handled
        // even when the edit command is deferred rather than run.
        if (sender is Control { DataContext: CadObjectTreeItem { IsItem: true, ItemId: { } id } } &&
            Workspace is { } workspace)
        {
            ExecuteOrDeferInspectorSelection(
                () => workspace.CadEditor.EditDesignItemCommand.Execute(id));
            eventArgs.Handled = true;
        }
    }

    private void CadObjectTree_OnSelectionChanged(
        object? sender,
        SelectionChangedEventArgs eventArgs)
    {
        // Ignores selection changes that the page or editor causes while pushing selection into
        // the tree. The "is not false" test also returns when Workspace is null, which is why
        // Workspace.CadEditor can be dereferenced below.
        if (_synchronizingCadObjectTreeSelection ||
            Workspace?.CadEditor.IsSynchronizingSelection is not false)
        {
            return;
        }

        // The relay is created once and reused. It receives delegates for reading the editor,
        // reading the tree selection, applying it, and re-synchronizing the tree.
        _cadTreeSelectionRelay ??= new CadObjectTreeSelectionRelay(
            () => Workspace?.CadEditor,
            CurrentCadObjectTreeSelection,
            ApplyCadObjectTreeSelection,
            _ => SynchronizeCadObjectTreeSelection(),
            null);
        _cadTreeSelectionRelay.Request(
            Workspace.CadEditor,
            CurrentCadObjectTreeSelection(),
            CadFormalObjectTree.SelectedItem as CadObjectTreeItem);
    }

    /// <summary>
    /// Returns an empty array when the list has no SelectedItems collection, so callers never get
    /// null.
    /// </summary>
    private IReadOnlyList<CadObjectTreeItem> CurrentCadObjectTreeSelection() =>
        CadFormalObjectTree.SelectedItems?.OfType<CadObjectTreeItem>().ToArray()
        ?? [];

    private void ApplyCadObjectTreeSelection(
        CadEditorViewModel editor,
        IReadOnlyList<CadObjectTreeItem> selected,
        CadObjectTreeItem? primary)
    {
        // The primary object is set only for multi-selections whose primary tree item carries an
        // ObjectId. A single selection needs no separate primary.
        ExecuteOrDeferInspectorSelection(() =>
        {
            editor.SelectTreeItems(selected);
            if (selected.Count > 1 &&
                primary?.ObjectId is { } primaryId)
            {
                editor.SetPrimarySelectedObject(primaryId);
            }
        });

        // If the guard just stored the action instead of running it, the tree is re-synchronized
        // while the selection waits for the user's decision in the inspector dialog.
        if (_pendingInspectorSelectionAction is not null)
        {
            SynchronizeCadObjectTreeSelection();
        }
    }

    /// <summary>
    /// Runs the action immediately when there is no Workspace or the editor allows the change. Only
    /// one deferred action is kept, so a newer deferred request replaces an older one.
    /// </summary>
    private void ExecuteOrDeferInspectorSelection(Action action)
    {
        if (Workspace?.CadEditor.RequestInspectorSelectionChange() is false)
        {
            // Apply or retain the authored inspector edit before changing the
            // design selection. An invalid field therefore cannot be replaced
            // by the clicked object before the user chooses how to resolve it.
            _pendingInspectorSelectionAction = action;
            return;
        }

        action();
    }

    private async void InspectorDirtyDialog_OnApply(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // TryCommitInspectorInputs runs before the apply command, so field text is pushed into the
        // editor before the edit is validated and applied.
        if (Workspace is null || !TryCommitInspectorInputs())
        {
            // Keep the dialog open for an incomplete field so the user stays
            // in the failing editor and can correct it or discard explicitly.
            return;
        }

        await Workspace.CadEditor.ApplyCadInspectorCommand.ExecuteAsync(null);
        if (!Workspace.CadEditor.IsInspectorCommand)
        {
            // The preflight rejected the pending edit, so the inspector
            // remains dirty. Keep the modal open for explicit correction.
            return;
        }

        // The flag is set before the dialog is closed. If closing raises
        // InspectorDirtyDialog_OnClosed, that handler returns early, leaving the pending selection
        // action stored instead of cancelling it.
        _deferInspectorSelectionUntilManualFinish = true;
        Workspace.CadEditor.IsInspectorDiscardDialogOpen = false;
    }

    private void InspectorDirtyDialog_Discard_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        // The changes are discarded first, so the inspector is clean when the stored action asks
        // the guard again. The field is cleared before invoking, so the action runs once, and any
        // action it defers anew is not wiped afterwards.
        viewModel.CadEditor.DiscardInspectorChangesCommand.Execute(null);
        var action = _pendingInspectorSelectionAction;
        _pendingInspectorSelectionAction = null;
        action?.Invoke();
    }

    private void InspectorDirtyDialog_OnClosed(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // After a successful apply, closing the dialog keeps the pending action and skips the
        // cancel-and-resync path below.
        if (_deferInspectorSelectionUntilManualFinish)
        {
            return;
        }

        // Any other close is a cancel: the stored selection is dropped and the tree is
        // re-synchronized with the editor.
        Workspace?.CadEditor.CancelInspectorDiscardCommand.Execute(null);
        _pendingInspectorSelectionAction = null;
        SynchronizeCadObjectTreeSelection();
    }

    private async void CadPreview_OnGizmoGesture(
        object? sender,
        WorkspaceGizmoGestureEventArgs eventArgs)
    {
        if (Workspace is null)
        {
            return;
        }

        // The Started phase fills values back into the event args for the preview control. Updated
        // streams deltas, and Completed or Cancelled ends the transform in the editor.
        switch (eventArgs.Phase)
        {
            case WorkspaceGizmoGesturePhase.Started:
                // Accepted reports whether the editor began a transform for this object. A
                // scale-factor resolver is attached only for an accepted scale gesture.
                eventArgs.Accepted = Workspace.CadEditor.BeginGizmoTransform(
                    eventArgs.ObjectId);
                eventArgs.UseUniformScale = Workspace.CadEditor.GizmoUsesUniformScale;
                if (eventArgs.Mode == WorkspaceGizmoMode.Scale && eventArgs.Accepted)
                {
                    eventArgs.ResolveScaleFactor =
                        Workspace.CadEditor.CreateGizmoScaleFactorResolver(
                            eventArgs.TransformAxis);
                }

                break;
            case WorkspaceGizmoGesturePhase.Updated:
                Workspace.CadEditor.UpdateGizmoTransform(
                    eventArgs.Mode,
                    eventArgs.TransformAxis,
                    eventArgs.PrimaryDelta,
                    eventArgs.SecondaryDelta);
                break;
            case WorkspaceGizmoGesturePhase.Completed:
                // The commit is awaited inside an async void handler, so the preview control does
                // not wait for it to finish.
                await Workspace.CadEditor.CommitGizmoTransformAsync();
                break;
            case WorkspaceGizmoGesturePhase.Cancelled:
                Workspace.CadEditor.CancelGizmoTransform();
                break;
        }
    }

    /// <summary>
    /// Returns true when it is fine to leave the current design: there are no unsaved changes, the
    /// user chose Discard, or the user chose Save and the save cleared the unsaved flag. A save
    /// that leaves the flag set, or Cancel, returns false.
    /// </summary>
    private async Task<bool> ConfirmDiscardUnsavedCadChangesAsync(
        MainWindowViewModel viewModel)
    {
        if (!viewModel.DesignHasUnsavedChanges)
        {
            return true;
        }

        var result = await DesktopDialog.ShowAsync(
            this,
            UiText("Designer.Dialog.DiscardTitle"),
            UiText("Designer.Dialog.SwitchProject"),
            [
                new DesktopDialogButton(UiText("Common.Save"), DesktopDialogResult.Primary),
                new DesktopDialogButton(UiText("Common.Discard"), DesktopDialogResult.Secondary),
                new DesktopDialogButton(UiText("Common.Cancel"), DesktopDialogResult.Cancel)
            ]);
        if (result == DesktopDialogResult.Primary)
        {
            await SaveCadProjectAsync(saveAs: false);
            return !viewModel.DesignHasUnsavedChanges;
        }

        return result == DesktopDialogResult.Secondary;
    }

    private async Task<bool> ConfirmApplyTemplateOverUnsavedCadChangesAsync(
        MainWindowViewModel viewModel)
    {
        return true;
    }

    private Task ShowErrorAsync(string title, string message) =>
        DesktopPageDialogs.ShowErrorAsync(this, title, message);

    /// <summary>
    /// Unlike EditorControl, this method neither caches nor throws; it returns null while
    /// DeferredEditor has no child.
    /// </summary>
    internal Control? FindEditorControl(string name) => DeferredEditor.Child?.FindControl<Control>(name);

    /// <summary>
    /// Caches each control by name after the first successful lookup. It throws if the deferred
    /// editor has not created it yet. The cast assumes each name is always requested with the same
    /// control type.
    /// </summary>
    private T EditorControl<T>(string name) where T : Control
    {
        if (_editorControls.TryGetValue(name, out var control))
        {
            return (T)control;
        }

        var resolved = DeferredEditor.Child?.FindControl<T>(name)
            ?? throw new InvalidOperationException("编辑器控件尚未创建：" + name);
        _editorControls.Add(name, resolved);
        return resolved;
    }

    /// <summary>
    /// Each property looks itself up by its own name through nameof. Reading any of them before the
    /// deferred editor exists throws InvalidOperationException.
    /// </summary>
    private TextBlock NativeDocumentTitle => EditorControl<TextBlock>(nameof(NativeDocumentTitle));
    private Border DesignHeaderContext => EditorControl<Border>(nameof(DesignHeaderContext));
    private PpTabsUnderline NativeCommandTabs => EditorControl<PpTabsUnderline>(nameof(NativeCommandTabs));
    private ScrollViewer NativeToolbarScroller => EditorControl<ScrollViewer>(nameof(NativeToolbarScroller));
    private PpButton CadBooleanPanelButton => EditorControl<PpButton>(nameof(CadBooleanPanelButton));
    private PpButton CadArrayPanelButton => EditorControl<PpButton>(nameof(CadArrayPanelButton));
    private Grid NativeEditorBody => EditorControl<Grid>(nameof(NativeEditorBody));
    private Grid NativeLeftDock => EditorControl<Grid>(nameof(NativeLeftDock));
    private Grid NativeTreeContent => EditorControl<Grid>(nameof(NativeTreeContent));
    private Grid NativeObjectTreePanel => EditorControl<Grid>(nameof(NativeObjectTreePanel));
    private PpSelectionList CadFormalObjectTree => EditorControl<PpSelectionList>(nameof(CadFormalObjectTree));
    private ItemsControl NativeShapeLibrary => EditorControl<ItemsControl>(nameof(NativeShapeLibrary));
    private PpSelectionList NativePatternLibrary => EditorControl<PpSelectionList>(nameof(NativePatternLibrary));
    private Grid CadViewportHost => EditorControl<Grid>(nameof(CadViewportHost));
    private ModelWorkspacePreviewControl CadSoftwarePreview => EditorControl<ModelWorkspacePreviewControl>(nameof(CadSoftwarePreview));
    private GpuModelWorkspacePreviewControl CadGpuPreview => EditorControl<GpuModelWorkspacePreviewControl>(nameof(CadGpuPreview));
    private PpButton ScribbleModeStrokeButton => EditorControl<PpButton>(nameof(ScribbleModeStrokeButton));
    private PpButton ScribbleModeContourButton => EditorControl<PpButton>(nameof(ScribbleModeContourButton));
    private PpButton ScribbleFreehandButton => EditorControl<PpButton>(nameof(ScribbleFreehandButton));
    private PpButton ScribbleLineButton => EditorControl<PpButton>(nameof(ScribbleLineButton));
    private PpButton ScribbleEllipseButton => EditorControl<PpButton>(nameof(ScribbleEllipseButton));
    private PpButton ScribbleRectangleButton => EditorControl<PpButton>(nameof(ScribbleRectangleButton));
    private PpButton ScribbleEraserButton => EditorControl<PpButton>(nameof(ScribbleEraserButton));
    private PpScribbleCanvas CadScribbleCanvas => EditorControl<PpScribbleCanvas>(nameof(CadScribbleCanvas));
    private PpCookieCutterCanvas CookieCutterCanvas => EditorControl<PpCookieCutterCanvas>(nameof(CookieCutterCanvas));
    private Border DesignStatusMessage => EditorControl<Border>(nameof(DesignStatusMessage));
    private TextBlock DesignStatusText => EditorControl<TextBlock>(nameof(DesignStatusText));
    private PpViewportProjectionPanel CadViewportProjectionLayer => EditorControl<PpViewportProjectionPanel>(nameof(CadViewportProjectionLayer));
    private PreviewViewCubeControl CadViewCube => EditorControl<PreviewViewCubeControl>(nameof(CadViewCube));
    private Grid NativeRightDock => EditorControl<Grid>(nameof(NativeRightDock));
    private Views.Components.SimpleDesignInspector SimpleInspector => EditorControl<Views.Components.SimpleDesignInspector>(nameof(SimpleInspector));
    private ObjectInspectorPanel CadObjectInspectorPanel => EditorControl<ObjectInspectorPanel>(nameof(CadObjectInspectorPanel));
    private PpTextField CadGroupNameField => EditorControl<PpTextField>(nameof(CadGroupNameField));
    private PpFloatingPanel CadBooleanPanel => EditorControl<PpFloatingPanel>(nameof(CadBooleanPanel));
    private PpFloatingPanel CadCommandReviewPanel => EditorControl<PpFloatingPanel>(nameof(CadCommandReviewPanel));
    private PpFloatingPanel CadArrayPanel => EditorControl<PpFloatingPanel>(nameof(CadArrayPanel));
    private PpFloatingPanel CadFeaturePanel => EditorControl<PpFloatingPanel>(nameof(CadFeaturePanel));
    private PpNumericEditor FeatureParameterEditor => EditorControl<PpNumericEditor>(nameof(FeatureParameterEditor));
    private PpNumericEditor CadScribbleWidth => EditorControl<PpNumericEditor>(nameof(CadScribbleWidth));
    private PpNumericEditor CadScribbleHeight => EditorControl<PpNumericEditor>(nameof(CadScribbleHeight));
    private PpNumericEditor CadScribbleThickness => EditorControl<PpNumericEditor>(nameof(CadScribbleThickness));

    private void InitializeDisabledActionFeedback()
    {
        // Registered for the tunnel phase with handledEventsToo, so the page sees a press before
        // its descendants and even if one of them marks it handled.
        AddHandler(
            PointerPressedEvent,
            DesignPage_OnPointerPressedForDisabledAction,
            RoutingStrategies.Tunnel,
            true);
    }

    /// <summary>
    /// Blank messages and a missing or non-TimeSpan hold resource both leave the status unchanged.
    /// Stopping the timer before restarting it gives each new message the full hold duration.
    /// </summary>
    private void ShowDesignFeedback(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        if (this.FindResource("Pp.Duration.ToastHold") is not TimeSpan holdDuration)
        {
            return;
        }

        DesignStatusText.Text = message;
        _designFeedbackTimer.Interval = holdDuration;
        DesignStatusMessage.IsVisible = true;
        _designFeedbackTimer.Stop();
        _designFeedbackTimer.Start();
    }

    private void DesignPage_OnPointerPressedForDisabledAction(
        object? sender,
        PointerPressedEventArgs eventArgs)
    {
        // Only left-button presses count, and only while the design editor is open with a
        // CadEditor available.
        if (Workspace?.CadEditor is not { } editor ||
            !Workspace.IsDesignEditorOpen ||
            !eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var disabledControl = FindDisabledActionAt(eventArgs.GetPosition(this));
        if (disabledControl is null)
        {
            return;
        }

        var automationId =
            AutomationProperties.GetAutomationId(disabledControl) ?? string.Empty;
        var language = Services.ControlLanguageSubscription.ResolveTexts();
        // Checked in order: a formal edit-block reason wins over everything else. Otherwise the
        // message is picked from the control's AutomationId. For example, a disabled
        // "CadUngroupSelection" button with no block reason gets Design.Lock.NeedGroup. An
        // unmatched id yields null, which ShowDesignFeedback ignores.
        var message = editor.HasFormalEditBlockedReason
            ? editor.FormalEditBlockedReason
            : automationId == "Design.Item.Purpose" && editor.DesignItemsLocked
                ? language["Design.Lock.ItemLocked"]
                : automationId == "Design.Simple.Tools.Align"
                    ? language["Design.Lock.NeedMultiple"]
            : automationId is "Design.Simple.Tools.Group" or "CadGroupSelection"
                ? language["Design.Lock.NeedMultiple"]
            : automationId is "Design.Simple.Tools.Ungroup" or "CadUngroupSelection"
                ? language["Design.Lock.NeedGroup"]
            : s_selectionToolPrefixes.Any(prefix => automationId.StartsWith(
                prefix,
                StringComparison.Ordinal))
                    ? editor.DescribeUnavailableAction()
                    : null;
        ShowDesignFeedback(message);
    }

    private Control? FindDisabledActionAt(Point point)
    {
        // The first hit visual that is a Button or PpSegmentedControl, or sits inside one, decides
        // the result. Hit visuals outside both are skipped, and an enabled match stops the search
        // with null.
        foreach (var visual in this.GetVisualsAt(point, candidate => candidate.IsVisible))
        {
            if (visual is not Control hitControl)
            {
                continue;
            }
            Control? sourceControl = hitControl is Button or PpSegmentedControl
                ? hitControl
                : (Control?)hitControl.FindAncestorOfType<Button>() ??
                  hitControl.FindAncestorOfType<PpSegmentedControl>();
            if (sourceControl is Control control)
            {
                return control.IsEffectivelyEnabled ? null : control;
            }
        }
        return null;
    }

    private void DesignItemPurpose_OnSelectionChanged(
        object? sender,
        SelectionChangedEventArgs eventArgs)
    {
        // Does nothing unless the editor allows purpose changes and the selected tab item carries
        // a string Value.
        if (Workspace?.CadEditor is not { CanChangeDesignItemPurpose: true } editor ||
            sender is not PpSelectBox selectBox ||
            selectBox.SelectedItem is not PpTabItem { Value: string purpose })
        {
            return;
        }

        // The command runs only when the picked purpose differs from the editor's current option.
        // This keeps a programmatic reselection from issuing a redundant change.
        if (editor.SelectedDesignItemPurposeOption?.Value as string != purpose)
        {
            editor.SetDesignItemPurposeCommand.Execute(purpose);
        }
        // The refresh runs whether or not a command was executed, so the select box re-reads the
        // editor's option afterwards.
        editor.RefreshDesignItemPurposeSelection();
    }

    private async Task<bool> ConfirmLargeProjectAsync(
        long bytes,
        CancellationToken cancellationToken)
    {
        // The dialog is opened and awaited on the UI thread, so callers on any thread get the
        // user's answer. Asynchronous continuations keep the button handlers that complete the
        // task from running the awaiting caller inline.
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _largeProjectChoice = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the token answers false. The registration is disposed once the answer
            // arrives, so later cancellation has no effect.
            using var cancelled = cancellationToken.Register(() =>
                _largeProjectChoice.TrySetResult(false));
            LargeProjectDialog.Open(
                UiText("DialogHost.LargeProject.Message", Math.Ceiling(bytes / 1024.0 / 1024.0)),
                UiText("DialogHost.LargeProject.Confirm"),
                UiText("Common.Cancel"));
            return await _largeProjectChoice.Task;
        });
    }

    private void LargeProject_OnContinue(object? sender, RoutedEventArgs e)
    {
        // The result is set before closing. If closing raises LargeProject_OnClosed, that
        // handler's TrySetResult(false) fails because the task is already complete, and the true
        // answer stands.
        _largeProjectChoice?.TrySetResult(true);
        LargeProjectDialog.Close();
    }

    /// <summary>
    /// Closing without Continue, or any close after an answer, tries to answer false; only the
    /// first completion takes effect.
    /// </summary>
    private void LargeProject_OnClosed(object? sender, RoutedEventArgs e) =>
        _largeProjectChoice?.TrySetResult(false);
}
