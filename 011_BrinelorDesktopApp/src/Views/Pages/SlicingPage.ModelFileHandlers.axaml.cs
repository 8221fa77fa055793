/*
 * Slicing page code-behind for G-code preview playback, taking in models, projects and G-code
 * files, falling back from the GPU preview to the software preview, editing profiles and saving
 * projects. Playback runs on one reused 50 ms DispatcherTimer. Each tick turns elapsed wall time
 * into whole segments at the view model's rate, carries the fraction in _previewPlaybackRemainder,
 * and moves the layer and move selection until the cursor reports completion. Picker handlers
 * share one shape: resolve Workspace, pick, keep local paths, call the view model, ignore
 * cancellation and show other errors in a dialog.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Dialogs;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage
{
    /// <summary>
    /// The selection rewinds to layer 0, move 0 only when both the layer and the visible move count
    /// have reached their maxima. Play at the very end therefore restarts from the beginning, while
    /// Play part-way through resumes from the current selection.
    /// </summary>
    private void StartPreviewPlayback(MainWindowViewModel viewModel)
    {
        if (!viewModel.CanPlayPreview || viewModel.PreviewDocument is null)
            return;
        var atEnd = viewModel.SelectedLayerIndex >= viewModel.PreviewMaximumLayer &&
                    viewModel.PreviewVisibleMoveCount >= viewModel.PreviewMaximumMove;
        if (atEnd)
        {
            viewModel.SelectedLayerIndex = 0;
            viewModel.SelectedPreviewMoveIndex = 0;
        }

        _previewPlaybackTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        // Removing the handler before adding it keeps exactly one subscription on the reused
        // timer. Without the removal, each start would attach the handler again and the preview
        // would advance several times per tick.
        _previewPlaybackTimer.Tick -= PreviewPlaybackTimer_OnTick;
        _previewPlaybackTimer.Tick += PreviewPlaybackTimer_OnTick;
        // Measuring the first tick from now, with no leftover fraction, keeps time spent stopped
        // from being played back as one burst.
        _previewPlaybackLastTick = DateTimeOffset.UtcNow;
        _previewPlaybackRemainder = 0;
        viewModel.IsPreviewPlaybackRunning = true;
        _previewPlaybackTimer.Start();
        GpuRuntimeDiagnostics.Report(
            $"GCODE_PLAYBACK_STARTED|rate={viewModel.PreviewPlaybackSegmentsPerSecond}");
    }

    /// <summary>
    /// Clears the fraction so that a later start begins from zero. The running flag is cleared on
    /// the given view model, or else on Workspace; if both are null, the null-conditional
    /// assignment is skipped.
    /// </summary>
    private void StopPreviewPlayback(MainWindowViewModel? viewModel = null)
    {
        _previewPlaybackTimer?.Stop();
        _previewPlaybackRemainder = 0;
        (viewModel ?? Workspace)?.IsPreviewPlaybackRunning = false;
    }

    private void PreviewPlaybackTimer_OnTick(object? sender, EventArgs eventArgs)
    {
        var viewModel = Workspace;
        // Playback stops by itself once the page leaves preview mode, the running flag is cleared
        // elsewhere or the document is gone, so a leftover timer never advances a missing
        // document.
        if (viewModel is null || !viewModel.IsPreviewMode ||
            !viewModel.IsPreviewPlaybackRunning || viewModel.PreviewDocument is null)
        {
            StopPreviewPlayback();
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Elapsed time is clamped to 0–0.25 s, so a stalled UI thread adds at most a quarter
        // second of segments and a clock step backwards adds none. Example at 30 segments/s: a 50
        // ms tick gives 1.5, so one segment moves and 0.5 carries over; the next tick gives 1.5 +
        // 0.5 = 2.0, so two move and nothing carries.
        var elapsedSeconds = Math.Clamp(
            (now - _previewPlaybackLastTick).TotalSeconds, 0, 0.25);
        _previewPlaybackLastTick = now;
        var accumulatedSegments = elapsedSeconds *
                                  viewModel.PreviewPlaybackSegmentsPerSecond +
                                  _previewPlaybackRemainder;
        var wholeSegments = (int)Math.Floor(accumulatedSegments);
        _previewPlaybackRemainder = accumulatedSegments - wholeSegments;
        // Below one whole segment nothing moves, but the fraction stays in the remainder and
        // counts on the next tick.
        if (wholeSegments <= 0)
            return;

        var cursor = GCodePreviewPlayback.Advance(
            viewModel.PreviewDocument,
            viewModel.SelectedLayerIndex,
            viewModel.SelectedPreviewMoveIndex,
            wholeSegments);
        viewModel.SelectedLayerIndex = cursor.LayerIndex;
        // The cursor's visible segment count becomes the selected move index, so the selected
        // layer and move follow the playback position.
        viewModel.SelectedPreviewMoveIndex = cursor.VisibleSegmentCount;
        if (!cursor.IsCompleted)
            return;

        var layerCount = viewModel.PreviewDocument.Layers.Count;
        // Adds up the segment counts of every layer; the total is used only in the completion
        // report.
        var visibleSegments = viewModel.PreviewDocument.Layers.Sum(layer => layer.Segments.Count);
        StopPreviewPlayback(viewModel);
        GpuRuntimeDiagnostics.Report(
            $"GCODE_PLAYBACK_COMPLETED|layers={layerCount}|segments={visibleSegments}");
        // The close request fires once: the flag is cleared before posting, and the window close
        // is queued on the UI thread instead of running inside the tick handler.
        if (_closeAfterPreviewPlayback)
        {
            _closeAfterPreviewPlayback = false;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                (TopLevel.GetTopLevel(this) as Window)?.Close());
        }
    }

    /// <summary>
    /// async void wrapper for the add button; the awaited method reports load failures itself.
    /// </summary>
    private async void OpenModelButton_OnClick(object? sender, RoutedEventArgs eventArgs)
        => await PickWorkspaceModelsAsync(replace: false);

    private async void ReplaceModelButton_OnClick(object? sender, RoutedEventArgs eventArgs)
        => await PickWorkspaceModelsAsync(replace: true);

    /// <summary>
    /// Both model buttons end here. With replace, the picked files go to LoadModelsAsync, otherwise
    /// to ImportModelsAsync; apart from that, only the picker title differs.
    /// </summary>
    private async Task PickWorkspaceModelsAsync(bool replace)
    {
        if (Workspace is not { } viewModel) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText(replace ? "FilePicker.ReplaceStl" : "FilePicker.AddStl"),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(UiText("FilePicker.Type.StlModel"))
                {
                    Patterns = new[] { "*.stl" },
                    MimeTypes = new[] { "model/stl", "application/sla" }
                }
            }
        });
        // Picked items without a local file-system path are dropped. A cancelled pick, or one with
        // only non-local items, leaves an empty array, and the method returns before touching the
        // view model.
        string[] paths = files.Select(static file => file.TryGetLocalPath()).Where(static path => path is not null).Select(static path => path!).ToArray();
        if (paths.Length == 0)
            return;
        try
        {
            if (replace)
                await viewModel.LoadModelsAsync(paths);
            else
                await viewModel.ImportModelsAsync(paths);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Load"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Same pick-and-filter steps as the model picker, but the paths go to
    /// ImportLocalLibraryModelsAsync and a failure is shown under the import error title.
    /// </summary>
    private async void ImportLibraryModelButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportLibraryStl"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.StlModel"))
                {
                    Patterns = new[] { "*.stl" },
                    MimeTypes = new[] { "model/stl", "application/sla" }
                }
            ]
        });
        string[] paths = files.Select(static file => file.TryGetLocalPath())
            .Where(static path => path is not null).Select(static path => path!).ToArray();
        if (paths.Length == 0)
            return;
        try
        {
            await viewModel.ImportLocalLibraryModelsAsync(paths);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void OpenProjectButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.Open3mf"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(UiText("FilePicker.Type.Project3mf")) { Patterns = new[] { "*.3mf" }, MimeTypes = new[] { "model/3mf", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml" } }
            }
        });
        // With single selection the first item is the only one; the empty result of a cancelled
        // picker gives null.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            await viewModel.LoadWorkspaceProjectAsync(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Load"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Opening G-code is allowed only while CanStartSlice holds. Here the picker call sits inside
    /// the try, so a failure of the picker itself also reaches the error dialog.
    /// </summary>
    private async void OpenGCodeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var vm = Workspace;
        if (vm is null || !vm.CanStartSlice)
            return;

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = UiText("Slice.OpenGCode"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.GCode"))
                    {
                        Patterns = ["*.gcode", "*.gco"],
                        MimeTypes = ["text/x-gcode", "application/octet-stream"]
                    }
                ]
            });
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path is not null)
                await vm.OpenGCodePreviewAsync(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Load"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Clears the rotation guide first. Then the camera heading and attitude are copied from the
    /// renderer that was showing to the one about to show: from the software view when the GPU has
    /// just become ready, and from the GPU view when it has not.
    /// </summary>
    private void GpuModelWorkspacePreview_OnGpuAvailabilityChanged(
        object? sender,
        EventArgs eventArgs)
    {
        Workspace?.UpdateWorkspaceRotationGuide(null);
        // Keep one continuous camera state across the GPU and software previews so a fallback
        // never snaps the model back to an arbitrary orientation after the first frame.
        if (GpuModelWorkspacePreview.IsGpuReady)
        {
            GpuModelWorkspacePreview.ApplyCameraOrientation(
                SoftwareModelWorkspacePreview.CameraHeading,
                SoftwareModelWorkspacePreview.CameraAttitude);
        }
        else
        {
            SoftwareModelWorkspacePreview.ApplyCameraOrientation(
                GpuModelWorkspacePreview.CameraHeading,
                GpuModelWorkspacePreview.CameraAttitude);
        }
        SynchronizeModelPreviewFallback();
    }

    /// <summary>
    /// The GPU preview is hidden with zero opacity and hit testing turned off, so it keeps its
    /// place in layout; the software preview uses IsVisible instead. Exactly one of the two takes
    /// pointer input at any time.
    /// </summary>
    private void SynchronizeModelPreviewFallback()
    {
        var useSoftwarePreview = !GpuModelWorkspacePreview.IsGpuReady;
        GpuModelWorkspacePreview.Opacity = useSoftwarePreview ? 0 : 1;
        GpuModelWorkspacePreview.IsHitTestVisible = !useSoftwarePreview;
        SoftwareModelWorkspacePreview.IsVisible = useSoftwarePreview;
        SoftwareModelWorkspacePreview.IsHitTestVisible = useSoftwarePreview;
        // Avalonia's custom-drawing cache can preserve a mostly transparent bitmap when
        // SoftwareOnly is kept alive but invisible. Refresh the software model whenever
        // it becomes the active Prepare renderer so primitive preview remains mobile.
        if (useSoftwarePreview)
            SoftwareModelWorkspacePreview.InvalidateVisual();
        // Runs after both previews have their final visibility and hit-test state.
        SynchronizePrepareViewCube();
    }

    /// <summary>
    /// Enter and over both re-check the payload, so the overlay and the offered drop effect always
    /// match the files being dragged at that moment.
    /// </summary>
    private void SlicingWorkspace_OnDragEnter(object? sender, DragEventArgs eventArgs)
        => UpdateModelDragState(eventArgs);

    private void SlicingWorkspace_OnDragOver(object? sender, DragEventArgs eventArgs)
        => UpdateModelDragState(eventArgs);

    private void SlicingWorkspace_OnDragLeave(object? sender, DragEventArgs eventArgs)
    {
        // Leaving the workspace always hides the overlay, whatever was being dragged.
        ModelDropOverlay.IsVisible = false;
        eventArgs.Handled = true;
    }

    private async void SlicingWorkspace_OnDrop(object? sender, DragEventArgs eventArgs)
    {
        // Despite the helper's name, its filter also admits .3mf. The overlay is hidden and the
        // drop effect set before any awaited work starts.
        string[] droppedFiles = GetDroppedStlPaths(eventArgs.DataTransfer);
        ModelDropOverlay.IsVisible = false;
        eventArgs.DragEffects = droppedFiles.Length == 0
            ? DragDropEffects.None
            : DragDropEffects.Copy;
        eventArgs.Handled = true;

        if (droppedFiles.Length == 0 || Workspace is not { } workspace)
            return;

        // Only a drop of exactly one .3mf file opens a project. Any larger drop, even one
        // containing .3mf files, goes to ImportModelsAsync as a whole.
        try
        {
            // A single 3MF opens as a project, as Home's picker opens it; models are imported.
            if (droppedFiles is [var project] && Path.GetExtension(project).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
                await workspace.LoadWorkspaceProjectAsync(project);
            else
                await workspace.ImportModelsAsync(droppedFiles);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void UpdateModelDragState(DragEventArgs eventArgs)
    {
        // The overlay shows only when at least one path passes the .stl/.3mf filter; otherwise the
        // effect is None, which refuses the drop.
        var droppedFiles = GetDroppedStlPaths(eventArgs.DataTransfer);
        eventArgs.DragEffects = droppedFiles.Length == 0
            ? DragDropEffects.None
            : DragDropEffects.Copy;
        ModelDropOverlay.IsVisible = droppedFiles.Length > 0;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Keeps local paths that end in .stl or .3mf in any letter case, turns them into full paths,
    /// and removes duplicates without regard to case. For example, "a.STL" and "A.stl" in one
    /// folder become a single entry. A null file list gives an empty array.
    /// </summary>
    private static string[] GetDroppedStlPaths(IDataTransfer dataTransfer)
    {
        try
        {
            return dataTransfer.TryGetFiles()?
                .Select(static item => item.TryGetLocalPath())
                .Where(static path =>
                    path is not null
                    && (Path.GetExtension(path).Equals(".stl", StringComparison.OrdinalIgnoreCase)
                        || Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase)))
                .Select(static path => Path.GetFullPath(path!))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                ?? [];
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            // Never let a storage-provider edge case crash the desktop UI thread.
            return [];
        }
    }

    private async void PrinterSettingsButton_OnClick(object? sender, RoutedEventArgs eventArgs)
        => await ShowOrcaProfileSettingsAsync(OrcaSettingDomain.Printer);

    private async void FilamentSettingsButton_OnClick(object? sender, RoutedEventArgs eventArgs)
        => await ShowOrcaProfileSettingsAsync(OrcaSettingDomain.Filament);

    /// <summary>
    /// Needs a workspace that allows profile editing and a hosting Window to own the dialog;
    /// without either it returns and shows no message.
    /// </summary>
    private async Task ShowOrcaProfileSettingsAsync(OrcaSettingDomain domain)
    {
        if (Workspace is not { } viewModel || !viewModel.CanEditOrcaProfiles ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        try
        {
            var (settings, overrides) = viewModel.CreateOrcaProfileEditSession(domain);
            // The printer domain names the selected printer, and the filament domain names the
            // material's effective profile id. A missing selection becomes an empty string rather
            // than null.
            var profileName = domain == OrcaSettingDomain.Printer
                ? viewModel.SelectedPrinter?.Printer ?? string.Empty
                : viewModel.SelectedMaterial?.EffectiveProfileId ?? string.Empty;
            var compatiblePrinter = viewModel.SelectedPrinter?.Printer ?? string.Empty;
            var titleKey = domain == OrcaSettingDomain.Printer ? "ParameterDialog.PrinterTitle" : "ParameterDialog.FilamentTitle";
            var title = viewModel.Texts[titleKey];
            var configurationStore = new OrcaUserProfileConfigurationStore();
            // User configurations are loaded from a new store before the dialog opens. Only the
            // filament domain passes a user configuration id; the printer domain passes null.
            var content = new OrcaProfileSettingsDialogViewModel(
                title, profileName, domain, settings, overrides,
                compatiblePrinter, await configurationStore.LoadAsync(),
                domain == OrcaSettingDomain.Filament ? viewModel.SelectedMaterial?.UserConfigurationId : null,
                viewModel.CreateOrcaApplicabilityContext(), viewModel.Texts,
                titleResourceKey: titleKey);
            var result = await new OrcaProfileSettingsDialog(content, configurationStore).ShowDialog<OrcaProfileSettingsDialogResult?>(owner);
            // Configurations are reloaded after the dialog closes, whether or not it returns a
            // result, because the dialog was given the same store. Overrides are applied only when
            // a result comes back.
            viewModel.RefreshOrcaUserProfileConfigurations(await configurationStore.LoadAsync());
            if (result is not null)
                viewModel.ApplyOrcaProfileConfiguration(domain, result.Overrides, result.Configuration);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Apply"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void SaveProjectButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Saving requires CanPrepareModel. The suggested name loses its extension, and
        // DefaultExtension adds .3mf back.
        if (Workspace is not { } viewModel || !viewModel.CanPrepareModel)
            return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText("FilePicker.Save3mf"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(viewModel.SuggestedWorkspaceProjectFileName),
            DefaultExtension = "3mf",
            FileTypeChoices = new[] { new FilePickerFileType(UiText("FilePicker.Type.Project3mf")) { Patterns = new[] { "*.3mf" }, MimeTypes = new[] { "model/3mf", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml" } } }
        });
        var path = file?.TryGetLocalPath();
        // A cancelled picker, or an item without a local path, ends here and nothing is saved.
        if (path is null)
            return;
        try
        {
            await viewModel.SaveWorkspaceProjectAsync(path);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Save"),
                DesktopErrorPresentation.Format(ex, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// On macOS the extension is removed, for example "part.gcode" becomes "part"; on other
    /// platforms the name is kept as given.
    /// </summary>
    internal static string SuggestGCodeSaveFileName(string fileName)
        => OperatingSystem.IsMacOS() ? Path.GetFileNameWithoutExtension(fileName) : fileName;

}
