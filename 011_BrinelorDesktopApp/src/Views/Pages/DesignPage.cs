/*
 * Connects the page to whichever CAD editor view model the workspace currently exposes. It
 * installs file-picker delegates, view capture and export callbacks, and event handlers on that
 * editor, and removes them again when the editor instance changes. The pickers go through the
 * platform storage provider and return either the bytes or the size, the name and a deferred
 * reader. Layout passes drive dock sizing from resources whose keys take a compact suffix, and
 * they also start GPU setup and any pending camera fit. An AI CAD sub-view-model has its own
 * attach and detach pair, and its window-state listener is added only after the page reaches
 * Loaded priority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Importing.Svg;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Returns null when the picker is cancelled, and otherwise the file's full contents with its
    /// name. The size limit is tested on the buffered length after the whole copy. A file of
    /// exactly 10,485,760 bytes still passes because the test is strictly greater.
    /// </summary>
    private async System.Threading.Tasks.Task<(byte[] Bytes, string FileName)?> PickDoorSignSvgAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.SelectSvgContour"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("SVG") { Patterns = ["*.svg"], MimeTypes = [string.Empty] }]
        });
        var file = files.FirstOrDefault();
        if (file is null) return null;
        await using System.IO.Stream stream = await file.OpenReadAsync();
        using var buffer = new System.IO.MemoryStream();
        await stream.CopyToAsync(buffer);
        if (buffer.Length > 10 * 1024 * 1024) throw new InvalidDataException("SVG 文件超过 10 MB 安全上限。");
        return (buffer.ToArray(), file.Name);
    }

    /// <summary>
    /// Returns the size and name together with a reader closure instead of the bytes, so the caller
    /// can judge the size before reading anything. Each call to the closure reopens the captured
    /// file and reads all of it into a new array.
    /// </summary>
    private async System.Threading.Tasks.Task<(long FileSize, string FileName, Func<System.Threading.Tasks.Task<byte[]>> ReadBytes)?> PickCookieCutterSvgAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("Design.CookieCutter.Import.PickerTitle"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("SVG") { Patterns = ["*.svg"], MimeTypes = [string.Empty] }]
        });
        var file = files.FirstOrDefault();
        if (file is null) return null;
        // A provider that reports no size gives 0, so a size of 0 does not prove the file is
        // empty.
        long size = (long)((await file.GetBasicPropertiesAsync()).Size ?? 0);
        return (size, file.Name, async () =>
        {
            await using System.IO.Stream stream = await file.OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        });
    }

    /// <summary>
    /// Shared by all six 2D tool view models. Posting at Input priority moves the focus change out
    /// of the raising call and onto the UI dispatcher queue.
    /// </summary>
    private void CookieCutter2D_OnFocusRequested(object? sender, EventArgs eventArgs) => Dispatcher.UIThread.Post(
        FocusCookieCutterCanvas, DispatcherPriority.Input);

    /// <summary>
    /// The title is chosen from the first open tool in this order: bookmark, napkin ring, emboss
    /// tool, stencil, then a generic design-image key. Bookmark and napkin ring texts come from
    /// their own view-model lookups rather than UiText. After the dialog, the method returns the
    /// same deferred size, name and reader shape as the cookie-cutter picker.
    /// </summary>
    private async System.Threading.Tasks.Task<(long FileSize, string FileName, Func<System.Threading.Tasks.Task<byte[]>> ReadBytes)?> PickPhotoPlaqueImageAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = _subscribedCadEditor?.IsBookmarkOpen == true ? CadEditorViewModel.BmkT("Design.Bookmark.Trace.Current") : _subscribedCadEditor?.IsNapkinRingOpen == true ? CadEditorViewModel.NkrT("Design.NapkinRing.Trace.Current") : UiText(_subscribedCadEditor?.IsEmbossToolOpen == true ? "Design.EmbossTool.Trace.Current" : _subscribedCadEditor?.IsStencilOpen == true ? "Design.Stencil.Trace.Current" : "FilePicker.SelectDesignImage"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG / JPEG") { Patterns = ["*.png", "*.jpg", "*.jpeg"], MimeTypes = ["image/png", "image/jpeg"] }]
        });
        var file = files.FirstOrDefault();
        if (file is null) return null;
        long size = (long)((await file.GetBasicPropertiesAsync()).Size ?? 0);
        return (size, file.Name, async () =>
        {
            await using System.IO.Stream stream = await file.OpenReadAsync();
            using var buffer = new System.IO.MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        });
    }

    private void CadEditor_OnSelectionChanged(object? sender, EventArgs eventArgs) => SynchronizeCadObjectTreeSelection();

    /// <summary>
    /// The pending action and the defer flag are cleared before the action is invoked, so the
    /// action runs at most once. A deferred selection that the action itself sets is not wiped out.
    /// When the command was not applied, the pending selection is discarded without running.
    /// </summary>
    private void CadEditor_OnManualCommandFinished(bool applied)
    {
        Action? pendingSelection = _pendingInspectorSelectionAction;
        _pendingInspectorSelectionAction = null;
        _deferInspectorSelectionUntilManualFinish = false;
        if (applied && pendingSelection is not null) pendingSelection();
    }

    /// <summary>
    /// Copies the editor's selection into the object tree. The flag stops re-entry when changing
    /// the tree's SelectedItems raises events that lead back here. The method also does nothing
    /// while the editor is pushing its own selection.
    /// </summary>
    private void SynchronizeCadObjectTreeSelection()
    {
        if (_synchronizingCadObjectTreeSelection || Workspace is not { } workspace || workspace.CadEditor.IsSynchronizingSelection) return;
        _synchronizingCadObjectTreeSelection = true;
        try
        {
            // The finally block still resets the flag when this early return is taken.
            if (CadFormalObjectTree.SelectedItems is not { } selected) return;
            selected.Clear();
            foreach (CadObjectTreeItem row in CadObjectTreeSelectionRelay.RowsFor(workspace.CadEditor)) selected.Add(row);
        }
        finally { _synchronizingCadObjectTreeSelection = false; }
    }
    /// <summary>
    /// Runs on every layout pass. It does nothing until the deferred editor content exists, or once
    /// the page is shut down.
    /// </summary>
    private void DesignPage_OnLayoutUpdated(object? sender, EventArgs eventArgs)
    {
        if (!DeferredEditor.IsContentCreated || _isShutdown) return;
        SynchronizeNativeDockLayout();
        if (Workspace?.IsDesignEditorOpen == true) CadGpuPreview.EnsureGpuInitialization();
        // A camera fit that was requested earlier is scheduled from here, once layout has run.
        if (_cadCameraFitPending) ScheduleCadCameraFit();
    }
    private void DesignLibraryTabs_OnTapped(object? sender, TappedEventArgs eventArgs)
    {
        // Only expands the library; a tap on an already expanded library leaves it unchanged.
        if (Workspace?.CadEditor is { IsNativeLibraryExpanded: false } editor) editor.IsNativeLibraryExpanded = true;
    }

    private void SynchronizeNativeDockLayout()
    {
        // Returns before the page has been measured, so breakpoint comparisons never see a width
        // of zero.
        if (Bounds.Width <= 0) return;
        var simple = Workspace?.CadEditor.IsSimpleEditor == true;
        // Acts only when simple mode changes. Entering simple mode forces the library open and
        // swaps the tree row height resource for the simple one.
        if (_simpleLayoutAttached != simple)
        {
            if (simple && Workspace is not null) Workspace.CadEditor.IsNativeLibraryExpanded = true;
            _simpleLayoutAttached = simple;
            NativeTreeContent.Resources["Pp.Native.TreeRowHeight"] = this.FindResource(simple ? "Pp.Simple.ObjectRowHeight" : "Pp.Native.TreeRowHeight");
        }
        // For example, with a breakpoint resource of 1000 and a width of 900, compact is true. The
        // suffix then becomes ".Compact", and lookups read keys such as
        // "Pp.Design.LeftWidth.Compact".
        bool compact = Bounds.Width < (double)this.FindResource("Pp.Native.CompactBreakpoint")!;
        if (Workspace is not null) { Workspace.CadEditor.IsNativeCommandsCompact = compact; Workspace.CadEditor.IsSimpleToolsMinimal = compact; }
        string suffix = compact ? ".Compact" : string.Empty;
        DesignHeaderContext.IsVisible = true; NativeDocumentTitle.MaxWidth = (double)this.FindResource("Pp.Native.DocumentMaxWidth" + suffix)!;
        NativeCommandTabs.Resources["Pp.Native.TabPadding"] = this.FindResource("Pp.Native.TabPadding" + suffix);
        SynchronizeProfessionalToolbar(compact);
        NativeLeftDock.Width = (double)this.FindResource("Pp.Design.LeftWidth" + suffix)!; NativeRightDock.Width = (double)this.FindResource("Pp.Design.RightWidth" + suffix)!;
        NativeObjectTreePanel.RowSpacing = (double)this.FindResource("Pp.Space.4")!;
        bool libraryExpanded = Workspace?.CadEditor.IsNativeLibraryExpanded == true;
        // Row 0 takes the remaining height. Row 1 gets the fixed library height only while the
        // library is expanded and sizes to its content otherwise.
        NativeLeftDock.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star); NativeLeftDock.RowDefinitions[1].Height = libraryExpanded ? new GridLength((double)this.FindResource("Pp.Design.LibraryHeight" + suffix)!) : GridLength.Auto;
        double dockRatio = (double)this.FindResource("Pp.Design.DockRatio" + suffix)!;
        NativeRightDock.RowDefinitions[3].Height = GridLength.Auto;
        // Each floating panel is capped at the editor body height times the dock ratio, clamped at
        // 0. For example, a body 800 high with a ratio of 0.5 caps each panel at 400.
        foreach (PpFloatingPanel panel in (ReadOnlySpan<PpFloatingPanel>)[CadBooleanPanel, CadArrayPanel, CadCommandReviewPanel]) panel.MaxHeight = Math.Max(0, NativeEditorBody.Bounds.Height * dockRatio);
        CadFeaturePanel.MaxHeight = Math.Max(0, NativeRightDock.Bounds.Height);
        bool previewExpanded = Workspace?.CadEditor.IsBatchImportPending == true;
        // While a batch import is pending, the review panel moves up to row 2, spans two rows and
        // aligns to the top. Otherwise it sits stretched in row 3.
        Grid.SetRow(CadCommandReviewPanel, previewExpanded ? 2 : 3); Grid.SetRowSpan(CadCommandReviewPanel, previewExpanded ? 2 : 1); CadCommandReviewPanel.VerticalAlignment = previewExpanded ? VerticalAlignment.Top : VerticalAlignment.Stretch;
    }
    /// <summary>
    /// Does nothing when the workspace still exposes the same editor instance. Otherwise the old
    /// editor is unhooked, pending choices are cancelled, and the old editor's callbacks are set to
    /// null. Only then is the new editor stored and wired.
    /// </summary>
    private void SynchronizeCadEditorSubscription()
    {
        if (!DeferredEditor.IsContentCreated || _isShutdown) return;
        CadEditorViewModel? editor = Workspace?.CadEditor;
        if (ReferenceEquals(_subscribedCadEditor, editor)) return;

        if (_subscribedCadEditor is not null)
        {
            _subscribedCadEditor.PropertyChanged -= CadEditor_OnPresentationChanged;
            _subscribedCadEditor.PreviewCameraFitRequested -= CadEditor_OnPreviewCameraFitRequested;
            _subscribedCadEditor.DeskPlateViewRequested -= CadEditor_OnDeskPlateViewRequested;
            _subscribedCadEditor.ViewportFocusRequested -= CadEditor_OnViewportFocusRequested;
            _subscribedCadEditor.SelectionChanged -= CadEditor_OnSelectionChanged;
            _subscribedCadEditor.ManualCommandFinished -= CadEditor_OnManualCommandFinished;
            _subscribedCadEditor.AiCadViewAngleRequested -= CadEditor_OnAiCadViewAngleRequested;
            _subscribedCadEditor.CookieCutter2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.HandStamp2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.Stencil2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.EmbossTool2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.NapkinRing2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.Bookmark2D.FocusRequested -= CookieCutter2D_OnFocusRequested;
            DetachAiCad();
        }

        // Both choices are cancelled on every switch, including the first one when no editor was
        // subscribed yet.
        CancelLooseHoleOutputChoice();
        CancelLargeProjectChoice();
        if (_subscribedCadEditor is not null)
        {
            _subscribedCadEditor.ConfirmLooseHoleOutputAsync = null;
            _subscribedCadEditor.PickSvgFileAsync = null; _subscribedCadEditor.PickTemplateImageFileAsync = null;
            _subscribedCadEditor.PickCookieCutterSvgFileAsync = null;
            _subscribedCadEditor.PickHandStampSvgFileAsync = null;
            _subscribedCadEditor.PickStencilSvgFileAsync = null;
            _subscribedCadEditor.PickEmbossToolSvgFileAsync = null;
            _subscribedCadEditor.PickNapkinRingSvgFileAsync = null;
            _subscribedCadEditor.PickBookmarkSvgFileAsync = null;
            _subscribedCadEditor.CaptureAssemblyView = null;
            _subscribedCadEditor.RestoreAssemblyView = null;
            _subscribedCadEditor.ExportAssemblyImages = null;
        }
        _subscribedCadEditor = editor;
        // The cached save shortcut command is dropped so that it is not reused against the new
        // editor.
        _saveShortcutCommand = null;
        _lastNativeCommandCardOpen = editor?.IsNativeCommandCardOpen == true;
        // The context is emptied and then seeded with the new editor's current values of four
        // properties; it stays empty when there is no editor.
        _feedbackContext.Clear(); if (editor is not null) { _feedbackContext[nameof(CadEditorViewModel.IsTemplateSettingsOpen)] = editor.IsTemplateSettingsOpen; _feedbackContext[nameof(CadEditorViewModel.IsTemplatePreviewActive)] = editor.IsTemplatePreviewActive; _feedbackContext[nameof(CadEditorViewModel.IsEditingAssemblySource)] = editor.IsEditingAssemblySource; _feedbackContext[nameof(CadEditorViewModel.SelectedEditorMode)] = editor.SelectedEditorMode; }
        if (_subscribedCadEditor is not null)
        {
            _subscribedCadEditor.ConfirmLooseHoleOutputAsync = ConfirmLooseHoleOutputAsync;
            _subscribedCadEditor.PickSvgFileAsync = PickDoorSignSvgAsync; _subscribedCadEditor.PickTemplateImageFileAsync = PickPhotoPlaqueImageAsync;
            _subscribedCadEditor.PickCookieCutterSvgFileAsync = PickCookieCutterSvgAsync;
            // Five of the six 2D tool SVG pickers share the deferred-reader picker. Only the
            // door-sign SVG path uses the picker that returns bytes directly.
            _subscribedCadEditor.PickHandStampSvgFileAsync = PickCookieCutterSvgAsync;
            _subscribedCadEditor.PickStencilSvgFileAsync = PickCookieCutterSvgAsync;
            _subscribedCadEditor.PickEmbossToolSvgFileAsync = PickCookieCutterSvgAsync;
            _subscribedCadEditor.PickNapkinRingSvgFileAsync = PickCookieCutterSvgAsync;
            _subscribedCadEditor.PickBookmarkSvgFileAsync = PickCookieCutterSvgAsync;
            _subscribedCadEditor.CookieCutter2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.HandStamp2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.Stencil2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.EmbossTool2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.NapkinRing2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.Bookmark2D.FocusRequested += CookieCutter2D_OnFocusRequested;
            _subscribedCadEditor.CaptureAssemblyView = CadGpuPreview.CaptureAssemblyView;
            _subscribedCadEditor.RestoreAssemblyView = CadGpuPreview.RestoreAssemblyView;
            _subscribedCadEditor.ExportAssemblyImages = ExportAssemblyImagesAsync;
            _subscribedCadEditor.PreviewCameraFitRequested += CadEditor_OnPreviewCameraFitRequested;
            _subscribedCadEditor.DeskPlateViewRequested += CadEditor_OnDeskPlateViewRequested;
            _subscribedCadEditor.ViewportFocusRequested += CadEditor_OnViewportFocusRequested;
            _subscribedCadEditor.PropertyChanged += CadEditor_OnPresentationChanged;
            _subscribedCadEditor.SelectionChanged += CadEditor_OnSelectionChanged;
            _subscribedCadEditor.ManualCommandFinished += CadEditor_OnManualCommandFinished;
            _subscribedCadEditor.AiCadViewAngleRequested += CadEditor_OnAiCadViewAngleRequested;
            AttachAiCad(_subscribedCadEditor.AiCad);
            // The tree is matched to the editor's selection now and once more when the dispatcher
            // reaches Loaded priority, after work already queued ahead of it.
            SynchronizeCadObjectTreeSelection();
            Dispatcher.UIThread.Post(SynchronizeCadObjectTreeSelection, DispatcherPriority.Loaded);
            CadScribbleCanvas.LoadDocument(_subscribedCadEditor.CurrentScribbleDocument);
            // Camera fit for the newly loaded editor.
            RequestCadCameraFit();
        }
    }

    private void CadEditor_OnAiCadViewAngleRequested(object? sender, EventArgs eventArgs)
    {
        // Advances through the heading table and wraps at its length. For example, with four
        // headings, index 3 goes to 0. The pitch stays fixed at -25, and both previews get the
        // same direction before the view cube is synchronized.
        _aiCadViewIndex = (_aiCadViewIndex + 1) % AiCadViewHeadings.Length;
        var direction = new PreviewViewDirection("aicad", System.Numerics.Vector3.Zero, AiCadViewHeadings[_aiCadViewIndex], -25);
        CadGpuPreview.ShowViewCubeDirection(direction); CadSoftwarePreview.ShowViewCubeDirection(direction); SynchronizeCadViewCube();
    }

    private void AttachAiCad(AiCadWorkspaceViewModel? aiCad)
    {
        // Detaching first means at most one AI CAD view model is subscribed at any time.
        DetachAiCad();
        if (aiCad is null) return;
        _subscribedAiCad = aiCad;
        aiCad.LoginRequested += AiCad_OnLoginRequested;
        aiCad.DockRequested += AiCad_OnDockRequested;
        if (aiCad.EditorTarget is CadEditorAiCadTarget target)
            target.OpenProjectFileAsync = (path, token) => Workspace?.OpenCadProjectAsync(path, false, token) ?? System.Threading.Tasks.Task.CompletedTask;
        Dispatcher.UIThread.Post(() =>
        {
            // The posted callback checks that this view model is still the current one, because a
            // detach or another attach may have run before the callback. It also hooks nothing
            // when the page is not hosted in a Window.
            if (!ReferenceEquals(_subscribedAiCad, aiCad) || TopLevel.GetTopLevel(this) is not Window window) return;
            _aiCadWindow = window;
            window.PropertyChanged += AiCadWindow_OnPropertyChanged;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Undoes what AttachAiCad set up. The fields are cleared even when nothing was attached, so it
    /// can be called repeatedly.
    /// </summary>
    private void DetachAiCad()
    {
        var aiCad = _subscribedAiCad;
        if (aiCad is not null)
        {
            aiCad.LoginRequested -= AiCad_OnLoginRequested;
            aiCad.DockRequested -= AiCad_OnDockRequested;
            if (aiCad.EditorTarget is CadEditorAiCadTarget target)
                target.OpenProjectFileAsync = null;
        }
        if (_aiCadWindow is not null) _aiCadWindow.PropertyChanged -= AiCadWindow_OnPropertyChanged;
        _subscribedAiCad = null;
        _aiCadWindow = null;
    }

    private void AiCadWindow_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.Property != Window.WindowStateProperty || sender is not Window window) return;
        // Only a minimized window counts as inactive; normal, maximized and full-screen states all
        // report active.
        _subscribedAiCad?.SetWindowActive(window.WindowState != WindowState.Minimized);
    }

    private void AiCad_OnLoginRequested(object? sender, EventArgs eventArgs)
    {
        if (Workspace is not null) Workspace.OpenLoginDialogCommand.Execute(null);
    }

    private void AiCad_OnDockRequested(object? sender, EventArgs eventArgs)
    {
        if (Workspace?.CadEditor is { } editor) editor.IsAiCadDockOpen = true;
    }
    private void CadEditor_OnDeskPlateViewRequested(object? sender, TemplateFaceView request)
    {
        // The request's normal and up vectors are in CAD coordinates and are converted to Y-up
        // before the view direction is built.
        PreviewViewDirection direction = PreviewViewCubeMath.CreateViewDirection(
            TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(request.Normal),
            TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(request.Up));
        CadGpuPreview.ShowViewCubeDirection(direction);
        CadSoftwarePreview.ShowViewCubeDirection(direction);
        SynchronizeCadViewCube();
    }

    private void CadEditor_OnViewportFocusRequested(object? sender, ViewportFocusRequest request)
    {
        // The optional face view is applied first. The focus call then frames the requested
        // objects in both the GPU and the software preview.
        if (request.View is { } view) CadEditor_OnDeskPlateViewRequested(sender, view);
        CadGpuPreview.FocusObjects(request.ObjectIds);
        CadSoftwarePreview.FocusObjects(request.ObjectIds);
    }

    private void CadEditor_OnPreviewCameraFitRequested(object? sender, EventArgs eventArgs) => RequestCadCameraFit();

}
