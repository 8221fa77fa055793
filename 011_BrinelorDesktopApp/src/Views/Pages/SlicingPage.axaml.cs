/*
 * Code-behind for the slicing page. It rebuilds the recent-file menus, lets a floating editor
 * panel be dragged within clamped bounds, routes keyboard shortcuts, and mirrors camera commands
 * to the GPU and software renderers. The workspace view model is re-read from DataContext on every
 * use, so each handler checks it for null itself. Keyboard handling depends on mode: prepare mode
 * runs editor shortcuts, tool keys and nudges, while preview mode runs playback and layer or move
 * navigation. Both view cubes follow whichever renderer is GPU-ready. Shutdown releases the
 * renderers before detaching the page's event handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// 切片页：负责模型与 gcode 预览，承载全部切片交互。
/// </summary>
public sealed partial class SlicingPage : ContentPage
{
    private DispatcherTimer? _previewPlaybackTimer;
    private DateTimeOffset _previewPlaybackLastTick;
    private double _previewPlaybackRemainder;
    private bool _closeAfterPreviewPlayback;
    /// <summary>
    /// Drag state for the special editor panel. The press handler sets it, the move handler reads
    /// it, and the release handler clears the flag.
    /// </summary>
    private bool _isDraggingSpecialEditor;
    private Point _specialEditorDragStart;
    private Point _specialEditorTranslationStart;
    private bool _refreshingRecentMenu;
    private MainWindowViewModel? _workspacePresentationViewModel;

    /// <summary>
    /// Null when DataContext is not a SlicingPageViewModel or it has no workspace, so every caller
    /// must test the result.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as SlicingPageViewModel)?.Workspace;

    private async void RestoreSlicingDefaults_OnClick(object sender, RoutedEventArgs e)
    {
        // Without a workspace the click does nothing; otherwise the shared dialog helper runs with
        // all set to false.
        var viewModel = Workspace;
        if (viewModel is not null)
        {
            await DesktopPageDialogs.RestoreSlicingDefaultsAsync(this, viewModel, all: false);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the page has no top-level
    /// window yet.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider
        ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    /// <summary>
    /// Looks the key up in the text set for the current control language each time, so the text
    /// follows language changes.
    /// </summary>
    private static string UiText(string key) =>
        Services.ControlLanguageSubscription.ResolveTexts()[key];

    private static string UiFormat(string key, params object?[] arguments) =>
        Services.ControlLanguageSubscription.ResolveTexts().Format(key, arguments);

    /// <summary>
    /// Replaces the menu's children with one entry per file. A click loads the path as a workspace
    /// project when isProject is true, or imports it as a single model otherwise.
    /// </summary>
    private void PopulateRecentFileMenu(
        Controls.PpContextMenuItem parent,
        IEnumerable<(string Name, string Path, string? Parameter)> files,
        bool isProject)
    {
        parent.Items.Clear();
        foreach (var file in files)
        {
            // The enabled state is taken when the menu is built. A null workspace gives null,
            // which is not equal to false, so the entry is disabled.
            var item = CreateContextMenuItem(
                file.Name,
                null,
                Workspace?.IsBusy == false,
                automationId: file.Parameter,
                shortcut: Services.EditorShortcut.None);
            // The full path goes into the help text and the tooltip, while the visible label uses
            // only the name.
            AutomationProperties.SetHelpText(item, file.Path);
            Controls.PpToolTip.SetTip(item, file.Path);
            item.Click += async (_, args) =>
            {
                // The click is marked handled before the early return, so it does not bubble even
                // when nothing is loaded.
                args.Handled = true;
                var viewModel = Workspace;
                // Busy state is checked again at click time, because it can change after the menu
                // was built.
                if (viewModel is null || viewModel.IsBusy)
                {
                    return;
                }

                try
                {
                    if (isProject)
                    {
                        await viewModel.LoadWorkspaceProjectAsync(file.Path);
                    }
                    else
                    {
                        // The model path is wrapped in a one-element collection for the bulk
                        // import call.
                        await viewModel.ImportModelsAsync([file.Path]);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Cancellation is ignored. Any other failure is formatted with the current
                    // language texts and shown in an error dialog owned by this page.
                    await ShowErrorAsync(
                        UiText("Dialog.Error.Load"),
                        Services.DesktopErrorPresentation.Format(exception, Services.ControlLanguageSubscription.ResolveTexts()));
                }
            };
            parent.Items.Add(item);
        }

        // An empty file list leaves one disabled placeholder entry, with a separate automation id
        // for projects and models, so the submenu never opens empty.
        if (parent.Items.Count == 0)
        {
            parent.Items.Add(CreateContextMenuItem(
                UiText("Slice.RecentFiles.Empty"),
                null,
                false,
                automationId: isProject ? "SliceRecentProjectsEmpty" : "SliceRecentModelsEmpty"));
        }
    }

    // ----- Special 编辑框拖拽 -----
    private void WorkspaceSpecialEditorDrag_OnPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Only the left button starts a drag; other buttons leave the event unhandled.
        if (!eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Reuses the panel's translation or installs a new one, so the move handler always finds a
        // TranslateTransform.
        var transform = WorkspaceSpecialEditorExpander.RenderTransform as TranslateTransform
                        ?? new TranslateTransform();
        WorkspaceSpecialEditorExpander.RenderTransform = transform;

        _isDraggingSpecialEditor = true;
        _specialEditorDragStart = eventArgs.GetPosition(this);
        // The pointer position and the existing offset are both saved, so a new drag continues
        // from where the panel was left. It does not jump back to the origin.
        _specialEditorTranslationStart = new Point(transform.X, transform.Y);
        // Capturing the pointer on the drag handle keeps move and release events arriving after
        // the pointer leaves the handle.
        eventArgs.Pointer.Capture(sender as IInputElement);
        eventArgs.Handled = true;
    }

    private void WorkspaceSpecialEditorDrag_OnMoved(object? sender, PointerEventArgs eventArgs)
    {
        if (!_isDraggingSpecialEditor || WorkspaceSpecialEditorExpander.RenderTransform is not TranslateTransform transform)
        {
            return;
        }

        var current = eventArgs.GetPosition(this);
        // The new offset is the starting offset plus the pointer travel. For example, a start
        // offset of (10, 0) with the pointer moving from (100, 100) to (150, 80) gives (60, -20).
        var deltaX = _specialEditorTranslationStart.X + (current.X - _specialEditorDragStart.X);
        var deltaY = _specialEditorTranslationStart.Y + (current.Y - _specialEditorDragStart.Y);

        // 始终允许把面板拖离视线，但必须为最小露头区保留完整快捷按钮。
        var maximumX = Math.Max(40, Bounds.Width - 120);
        // The limits are symmetric around zero and never fall below 40. A page 500 wide allows X
        // from -380 to 380, while a page 100 wide gives max(40, -20), so 40.
        var maximumY = Math.Max(40, Bounds.Height - 100);
        // Example: with a limit of 380, a requested X of 500 is clamped to 380 and a requested X
        // of -420 to -380.
        transform.X = Math.Clamp(deltaX, -maximumX, maximumX);
        transform.Y = Math.Clamp(deltaY, -maximumY, maximumY);
        eventArgs.Handled = true;
    }

    private void WorkspaceSpecialEditorDrag_OnReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        // Release always ends the drag and frees the capture, even if no drag had started.
        _isDraggingSpecialEditor = false;
        eventArgs.Pointer.Capture(null);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Releases the frame presenter, stops playback and shuts down both GPU renderers. It then
    /// detaches every handler the page uses, so the controls stop raising callbacks into it.
    /// </summary>
    internal void Shutdown()
    {
        ReleaseWorkspaceFramePresenter();
        StopPreviewPlayback(null);
        GpuModelWorkspacePreview.Shutdown();
        GpuGCodePreview.Shutdown();
        GpuModelWorkspacePreview.GpuAvailabilityChanged -= GpuModelWorkspacePreview_OnGpuAvailabilityChanged;
        GpuModelWorkspacePreview.CameraOrientationChanged -= ModelWorkspacePreview_OnCameraOrientationChanged;
        GpuModelWorkspacePreview.PreciseToolsRequested -= WorkspacePreview_OnPreciseToolsRequested;
        SoftwareModelWorkspacePreview.PreciseToolsRequested -= WorkspacePreview_OnPreciseToolsRequested;
        SoftwareModelWorkspacePreview.FrameFailed -= WorkspacePreview_OnFrameFailed;
        SoftwareModelWorkspacePreview.CameraOrientationChanged -= ModelWorkspacePreview_OnCameraOrientationChanged;
        PrepareViewCube.ViewRequested -= PrepareViewCube_OnViewRequested;
        GpuGCodePreview.GpuAvailabilityChanged -= GpuGCodePreview_OnGpuAvailabilityChanged;
        GpuGCodePreview.CameraOrientationChanged -= GpuGCodePreview_OnCameraOrientationChanged;
        SoftwareGCodePreview.CameraOrientationChanged -= GpuGCodePreview_OnCameraOrientationChanged;
        PreviewViewCube.ViewRequested -= PreviewViewCube_OnViewRequested;
    }

    /// <summary>
    /// Does nothing when viewModel is null. Errors go to the given owner window, not to this page.
    /// </summary>
    internal async Task TryOpenCommandLinePreviewAsync(MainWindowViewModel? viewModel, Window owner)
    {
        try
        {
            // Cancellation while loading the startup preview is silent; other failures show only
            // the exception message, owned by the main window (this page may not be in it yet).
            if (viewModel is not null)
                await UsePreviewAutomationArguments(viewModel);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await DesktopPageDialogs.ShowErrorAsync(owner, UiText("Dialog.Error.Load"), exception.Message);
        }
    }

    internal void HandleKeyDown(KeyEventArgs eventArgs)
    {
        // Ignores keys that are already handled, keys that arrive while the page is inactive, and
        // keys that arrive when no workspace exists.
        if (eventArgs.Handled || DataContext is not SlicingPageViewModel { IsActive: true } || Workspace is not { } viewModel)
        {
            return;
        }

        // Keys typed into text or local input fields, and keys pressed while a blocking overlay is
        // open, are left to those elements.
        if (Services.EditorShortcutRouter.IsTextOrLocalInput(eventArgs.Source)
            || Services.EditorShortcutRouter.HasBlockingOverlay((Control?)TopLevel.GetTopLevel(this) ?? this))
        {
            return;
        }

        if (viewModel.IsPrepareMode)
        {
            // Shift is read before routing. It only selects a nudge step of 10 instead of 1, for
            // example Shift+Left moves X by -10.
            var duplicateRequested = (eventArgs.KeyModifiers & KeyModifiers.Shift) != 0;
            // The selector offers commands only while object shortcuts are allowed and no
            // transform gesture is active. It also returns null for unmapped shortcuts and for
            // delete, undo or redo whose guard is false.
            if (Services.EditorShortcutRouter.TryExecute(
                eventArgs,
                this,
                shortcut => viewModel.CanUseWorkspaceObjectShortcuts && !GpuModelWorkspacePreview.IsObjectTransformGestureActive
                    ? shortcut switch
                    {
                        Services.EditorShortcut.SelectAll => viewModel.SelectAllWorkspaceObjectsCommand,
                        Services.EditorShortcut.Copy => viewModel.CopyWorkspaceSelectionCommand,
                        Services.EditorShortcut.Paste => viewModel.PasteWorkspaceSelectionCommand,
                        Services.EditorShortcut.Delete when viewModel.CanDeleteWorkspaceObjects => viewModel.DeleteModelCommand,
                        Services.EditorShortcut.Undo when viewModel.CanUndoWorkspace => viewModel.UndoWorkspaceCommand,
                        Services.EditorShortcut.Redo when viewModel.CanRedoWorkspace => viewModel.RedoWorkspaceCommand,
                        _ => null
                    }
                    : null))
            {
                // A shortcut handled by the router ends processing, so tool keys are not also
                // applied.
                return;
            }

            // Escape cancels the current workspace interaction with any modifier held, because it
            // is checked before the modifier filter.
            if (eventArgs.Key == Key.Escape)
            {
                viewModel.CancelCurrentWorkspaceInteraction();
                eventArgs.Handled = true;
                return;
            }

            // Tool and nudge keys respond only with no modifier or with Shift alone, so Ctrl or
            // Alt combinations fall through unhandled.
            if (eventArgs.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
            {
                var distance = duplicateRequested ? 10 : 1;
                switch (eventArgs.Key)
                {
                    case Key.M:
                        viewModel.UseMoveGizmoCommand.Execute(null);
                        eventArgs.Handled = true;
                        break;
                    case Key.R:
                        viewModel.UseRotateGizmoCommand.Execute(null);
                        eventArgs.Handled = true;
                        break;
                    case Key.S:
                        viewModel.UseScaleGizmoCommand.Execute(null);
                        eventArgs.Handled = true;
                        break;
                    case Key.F:
                        // F and Q require CanDuplicateWorkspaceObject and A requires
                        // CanPrepareModel. When the guard is false the key stays unhandled.
                        if (viewModel.CanDuplicateWorkspaceObject)
                        {
                            viewModel.UseLayOnFaceToolCommand.Execute(null);
                            eventArgs.Handled = true;
                        }
                        break;
                    case Key.Q:
                        if (viewModel.CanDuplicateWorkspaceObject)
                        {
                            viewModel.AutoOrientModelCommand.Execute(null);
                            eventArgs.Handled = true;
                        }
                        break;
                    case Key.A:
                        if (viewModel.CanPrepareModel)
                        {
                            viewModel.AutoArrangeModelsCommand.Execute(null);
                            eventArgs.Handled = true;
                        }
                        break;
                    case Key.X:
                    case Key.Y:
                    case Key.Z:
                        // The key name "X", "Y" or "Z" is passed as the command parameter.
                        viewModel.UseTransformAxisCommand.Execute(eventArgs.Key.ToString());
                        eventArgs.Handled = true;
                        break;
                    // Arrow keys nudge only when CanDeleteWorkspaceObjects is true; otherwise no
                    // case matches. Left and Right move along X, Up and Down along Y, and Z is
                    // never changed.
                    case Key.Left when viewModel.CanDeleteWorkspaceObjects:
                        viewModel.NudgeSelectedWorkspaceObject(-distance, 0, 0);
                        eventArgs.Handled = true;
                        break;
                    case Key.Right when viewModel.CanDeleteWorkspaceObjects:
                        viewModel.NudgeSelectedWorkspaceObject(distance, 0, 0);
                        eventArgs.Handled = true;
                        break;
                    case Key.Up when viewModel.CanDeleteWorkspaceObjects:
                        viewModel.NudgeSelectedWorkspaceObject(0, distance, 0);
                        eventArgs.Handled = true;
                        break;
                    case Key.Down when viewModel.CanDeleteWorkspaceObjects:
                        viewModel.NudgeSelectedWorkspaceObject(0, -distance, 0);
                        eventArgs.Handled = true;
                        break;
                }
            }

            // Only handled prepare-mode keys are reported. The method then returns whatever
            // happened, so preview keys never run in prepare mode.
            if (eventArgs.Handled)
            {
                Services.GpuRuntimeDiagnostics.Report($"MODEL_KEYBOARD|key={eventArgs.Key}|modifiers={eventArgs.KeyModifiers}");
            }

            return;
        }

        // Preview navigation takes only unmodified keys, and only in preview mode.
        if (!viewModel.IsPreviewMode || eventArgs.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Every listed key counts as handled; the default case clears the flag so other keys pass
        // on.
        var handled = true;
        switch (eventArgs.Key)
        {
            // Space toggles playback based on the view model's current running state.
            case Key.Space:
                if (viewModel.IsPreviewPlaybackRunning)
                {
                    StopPreviewPlayback(viewModel);
                }
                else
                {
                    StartPreviewPlayback(viewModel);
                }

                break;
            case Key.Home:
                // Each navigation key stops playback before moving the position by hand. Home also
                // resets the minimum visible layer, whereas End leaves it unchanged.
                StopPreviewPlayback(viewModel);
                viewModel.MinimumPreviewLayerIndex = 0;
                viewModel.SelectedLayerIndex = 0;
                viewModel.SelectedPreviewMoveIndex = 0;
                break;
            case Key.End:
                StopPreviewPlayback(viewModel);
                viewModel.SelectedLayerIndex = viewModel.PreviewMaximumLayer;
                viewModel.SelectedPreviewMoveIndex = viewModel.PreviewMaximumMove;
                break;
            case Key.PageUp:
                StopPreviewPlayback(viewModel);
                // The fractional layer index is rounded before stepping and capped at the maximum.
                // For example, 4.6 rounds to 5 and becomes 6.
                viewModel.SelectedLayerIndex = Math.Min(viewModel.PreviewMaximumLayer, Math.Round(viewModel.SelectedLayerIndex) + 1);
                break;
            case Key.PageDown:
                StopPreviewPlayback(viewModel);
                // Floored at zero. For example, 0.3 rounds to 0, becomes -1 and is clamped to 0.
                viewModel.SelectedLayerIndex = Math.Max(0, Math.Round(viewModel.SelectedLayerIndex) - 1);
                break;
            case Key.Left:
                StopPreviewPlayback(viewModel);
                // Left and Right step from the visible move count, not from the selected index.
                // With 7 visible moves, Left selects 6 and Right selects 8, capped at
                // PreviewMaximumMove.
                viewModel.SelectedPreviewMoveIndex = Math.Max(0, viewModel.PreviewVisibleMoveCount - 1);
                break;
            case Key.Right:
                StopPreviewPlayback(viewModel);
                viewModel.SelectedPreviewMoveIndex = Math.Min(viewModel.PreviewMaximumMove, viewModel.PreviewVisibleMoveCount + 1);
                break;
            default:
                handled = false;
                break;
        }

        if (handled)
        {
            eventArgs.Handled = true;
            Services.GpuRuntimeDiagnostics.Report($"GCODE_KEYBOARD|key={eventArgs.Key}");
        }
    }

    /// <summary>
    /// Same toggle as Space, but with no mode or modifier check.
    /// </summary>
    private void PreviewPlaybackButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        if (viewModel.IsPreviewPlaybackRunning)
        {
            StopPreviewPlayback(viewModel);
        }
        else
        {
            StartPreviewPlayback(viewModel);
        }
    }

    private void PreviewCameraIsometricButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Every preview camera button drives both renderers, so both cameras hold the same view
        // whichever one is shown.
        GpuGCodePreview.ShowIsometricView();
        SoftwareGCodePreview.ShowIsometricView();
    }

    private void PreviewCameraTopButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowTopView();
        SoftwareGCodePreview.ShowTopView();
    }

    private void PreviewCameraFrontButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowFrontView();
        SoftwareGCodePreview.ShowFrontView();
    }

    private void PreviewCameraRightButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowRightView();
        SoftwareGCodePreview.ShowRightView();
    }

    private void PreviewCameraLeftButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowLeftView();
        SoftwareGCodePreview.ShowLeftView();
    }

    private void PreviewCameraBackButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowBackView();
        SoftwareGCodePreview.ShowBackView();
    }

    private void PreviewCameraBottomButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.ShowBottomView();
        SoftwareGCodePreview.ShowBottomView();
    }

    private void PreviewCameraFitButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuGCodePreview.FitCamera();
        SoftwareGCodePreview.FitCamera();
    }

    /// <summary>
    /// A camera move or a change in GPU availability both trigger a resync of the renderer
    /// visibility and the cube.
    /// </summary>
    private void GpuGCodePreview_OnCameraOrientationChanged(object? sender, EventArgs eventArgs) =>
        SynchronizePreviewViewCube();

    private void GpuGCodePreview_OnGpuAvailabilityChanged(object? sender, EventArgs eventArgs) =>
        SynchronizePreviewViewCube();

    private void PreviewViewCube_OnViewRequested(object? sender, Controls.PreviewViewCubeRequestedEventArgs eventArgs)
    {
        // The view cube direction is applied to both renderers, like the camera buttons.
        GpuGCodePreview.ShowViewCubeDirection(eventArgs.ViewDirection);
        SoftwareGCodePreview.ShowViewCubeDirection(eventArgs.ViewDirection);
    }

    /// <summary>
    /// Tracks whichever live backend owns presentation.
    /// </summary>
    private void SynchronizePreviewViewCube()
    {
        // The software preview is visible and receives input only while the GPU preview is not
        // ready, so only one renderer takes pointer input.
        SoftwareGCodePreview.IsVisible = !GpuGCodePreview.IsGpuReady;
        SoftwareGCodePreview.IsHitTestVisible = !GpuGCodePreview.IsGpuReady;
        var (heading, attitude) = SelectPreviewViewCubeOrientation(
            GpuGCodePreview.IsGpuReady,
            GpuGCodePreview.CameraHeading,
            GpuGCodePreview.CameraAttitude,
            SoftwareGCodePreview.CameraHeading,
            SoftwareGCodePreview.CameraAttitude);
        PreviewViewCube.UpdateCameraOrientation(heading, attitude);
    }

    /// <summary>
    /// Pure selection, kept static so it can be tested. For example, with isGpuReady false it
    /// returns the software heading and attitude.
    /// </summary>
    internal static (float Heading, float Attitude) SelectPreviewViewCubeOrientation(
        bool isGpuReady,
        float gpuHeading,
        float gpuAttitude,
        float softwareHeading,
        float softwareAttitude) =>
        isGpuReady ? (gpuHeading, gpuAttitude) : (softwareHeading, softwareAttitude);

    private void PrepareCameraIsometricButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowIsometricView();
        SoftwareModelWorkspacePreview.ShowIsometricView();
    }

    private void PrepareCameraTopButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowTopView();
        SoftwareModelWorkspacePreview.ShowTopView();
    }

    private void PrepareCameraFrontButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowFrontView();
        SoftwareModelWorkspacePreview.ShowFrontView();
    }

    private void PrepareCameraRightButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowRightView();
        SoftwareModelWorkspacePreview.ShowRightView();
    }

    private void PrepareCameraLeftButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowLeftView();
        SoftwareModelWorkspacePreview.ShowLeftView();
    }

    private void PrepareCameraBackButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowBackView();
        SoftwareModelWorkspacePreview.ShowBackView();
    }

    private void PrepareCameraBottomButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowBottomView();
        SoftwareModelWorkspacePreview.ShowBottomView();
    }

    private void PrepareCameraFitButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Fit in prepare mode first resets to the isometric view and then fits. The preview Fit
        // keeps the current orientation.
        GpuModelWorkspacePreview.ShowIsometricView();
        SoftwareModelWorkspacePreview.ShowIsometricView();
        GpuModelWorkspacePreview.FitCamera();
        SoftwareModelWorkspacePreview.FitCamera();
    }

    private void PrepareViewCube_OnViewRequested(object? sender, Controls.PreviewViewCubeRequestedEventArgs eventArgs)
    {
        GpuModelWorkspacePreview.ShowViewCubeDirection(eventArgs.ViewDirection);
        SoftwareModelWorkspacePreview.ShowViewCubeDirection(eventArgs.ViewDirection);
    }

    private void ModelWorkspacePreview_OnCameraOrientationChanged(object? sender, EventArgs eventArgs)
    {
        // Track only the renderer currently owning presentation.
        var isGpuPresentationSelected = GpuModelWorkspacePreview.IsGpuReady;
        // Example: while the GPU renderer is ready, a change raised by the software renderer is
        // ignored, and the reverse holds when the GPU is not ready.
        if (isGpuPresentationSelected ? sender != GpuModelWorkspacePreview : sender != SoftwareModelWorkspacePreview)
        {
            return;
        }

        SynchronizePrepareViewCube();
    }

    private void SynchronizePrepareViewCube()
    {
        // Picks values by GPU readiness and casts them to float for the cube. Unlike the preview
        // resync, it does not change renderer visibility.
        var heading = (float)(GpuModelWorkspacePreview.IsGpuReady
            ? GpuModelWorkspacePreview.CameraHeading
            : SoftwareModelWorkspacePreview.CameraHeading);
        var attitude = (float)(GpuModelWorkspacePreview.IsGpuReady
            ? GpuModelWorkspacePreview.CameraAttitude
            : SoftwareModelWorkspacePreview.CameraAttitude);
        PrepareViewCube.UpdateCameraOrientation(heading, attitude);
    }

    /// <summary>
    /// Page-owned error dialog used by the recent-file handlers. The command-line path passes its
    /// own owner window instead.
    /// </summary>
    private System.Threading.Tasks.Task ShowErrorAsync(string title, string message) => DesktopPageDialogs.ShowErrorAsync(this, title, message);
}
