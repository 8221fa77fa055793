/*
 * Handles the design page's file imports and its scribble drawing toolbar. Each import handler
 * opens the platform file picker and returns quietly when the picker is cancelled. It then checks
 * file counts and sizes, reads the files into memory through ReadStorageFileAsync, and passes
 * names and bytes (or, for 3MF, local paths) to the workspace's CAD editor; any failure becomes an
 * error dialog. The scribble handlers keep the canvas and the editor in step: buttons set the
 * canvas mode or tool, canvas events push a fresh document into the editor's draft, and generation
 * may clear the canvas. Library pattern lists add the chosen pattern on a click or on Enter/Space,
 * but ignore selection changes that come just after a navigation key.
 */
#pragma warning disable MVVMTK0034
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Imports one or more 3MF files; it does nothing without a workspace or when the picker
    /// returns an empty list.
    /// </summary>
    private async void ImportCadThreeMf_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.Import3mf"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("3MF")
                {
                    Patterns = ["*.3mf"],
                    MimeTypes = ["model/3mf"]
                }
            ]
        });
        if (files.Count == 0) return;

        try
        {
            // The editor takes paths, not bytes, so every file must have a local path. One file
            // without a path aborts the whole batch before anything is imported, and the exception
            // reaches the error dialog below.
            string[] filePaths = files
                .Select(file => file.TryGetLocalPath() ?? throw new InvalidDataException("请选择本机 3MF 文件。"))
                .ToArray();
            // CancellationToken.None means nothing on this page can cancel a running import.
            await workspace.CadEditor.ImportThreeMfBatchAsync(filePaths, CancellationToken.None);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Toggles a dropdown of import formats under the empty-state button: a click while the menu is
    /// open closes it instead of stacking a new one. Each item reuses the matching import handler
    /// and is enabled only if editor.CanAddOrdinaryShape held when the menu was built.
    /// </summary>
    private void EmptyImportMenu_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Control control || Workspace?.CadEditor is not { } editor) return;
        if (control.ContextMenu is { IsOpen: true } existingMenu)
        {
            existingMenu.Close();
            return;
        }

        var menu = new PpContextMenu
        {
            Theme = ResolveTheme("Pp.Theme.ContextMenu.File"),
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            WindowManagerAddShadowHint = false
        };
        AutomationProperties.SetName(menu, UiText("Design.ImportModel"));
        AutomationProperties.SetAutomationId(menu, "Design.Empty.ImportMenu");
        AddFileMenuItem(menu, UiText("FilePicker.ImportStl"), "Design.Empty.Import.Stl",
            ImportCadStlButton_OnClick, editor.CanAddOrdinaryShape);
        AddFileMenuItem(menu, UiText("FilePicker.Import3mf"), "Design.Empty.Import.ThreeMf",
            ImportCadThreeMf_OnClick, editor.CanAddOrdinaryShape);
        AddFileMenuItem(menu, UiText("FilePicker.SelectObjBundle"), "Design.Empty.Import.Obj",
            ImportCadObjButton_OnClick, editor.CanAddOrdinaryShape);
        AddFileMenuItem(menu, UiText("FilePicker.ImportGlb"), "Design.Empty.Import.Glb",
            ImportCadGlbButton_OnClick, editor.CanAddOrdinaryShape);
        AddFileMenuItem(menu, UiText("FilePicker.ImportSvg"), "Design.Empty.Import.Svg",
            ImportCadSvgButton_OnClick, editor.CanAddOrdinaryShape);
        // Keeping the menu as the control's ContextMenu is what lets the next click find it and
        // check IsOpen.
        control.ContextMenu = menu;
        menu.Open(control);
    }

    private void EmptyLibrary_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not PpButton { CommandParameter: string key }
            || Workspace?.CadEditor is not { } editor) return;

        // Open the requested panel, then reveal it after layout and move focus into it
        // instead of returning to the clicked empty-state button.
        editor.OpenDesignLibraryCommand.Execute(key);
        // DispatcherPriority.Loaded defers the lookup until after layout, so the panel the command
        // just opened is in the logical tree.
        Dispatcher.UIThread.Post(() =>
        {
            // The callback runs later, so it gives up if the page has shut down or a different
            // editor has taken over since the click.
            if (_isShutdown || !ReferenceEquals(Workspace?.CadEditor, editor)) return;
            // The key "Shapes" targets the shape library; any other key falls back to the quick
            // library. Both are found by automation id among the page's logical descendants.
            var targetId = key == "Shapes" ? "CadShapeLibrary" : "Design.Quick.Library";
            var target = this.GetLogicalDescendants().OfType<Control>()
                .FirstOrDefault(control => AutomationProperties.GetAutomationId(control) == targetId);
            if (target is null) return;
            // Focus then goes to the first focusable, visible and enabled descendant in logical
            // order, or to the panel itself when none qualifies.
            target.BringIntoView();
            (target.GetLogicalDescendants().OfType<Control>()
                    .FirstOrDefault(control => control.Focusable && control.IsEffectivelyVisible && control.IsEffectivelyEnabled)
                ?? target).Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Imports STL files as bytes, under three limits: at most 64 files, each read with a 50 MiB
    /// cap, and a running total of at most 200 MiB. For example, five 45 MiB files each pass, but
    /// the fifth brings the total to 225 MiB and aborts the batch, so nothing is imported.
    /// </summary>
    private async void ImportCadStlButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportStl"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.StlModel")) { Patterns = ["*.stl"] }
            ]
        });
        if (files.Count == 0) return;

        try
        {
            if (files.Count > 64) throw new InvalidDataException("STL 批量导入最多 64 个文件。");
            var inputs = new List<(string FileName, byte[] Content)>(files.Count);
            // The running total is a long because 64 files of 50 MiB could sum to 3200 MiB, beyond
            // the int range.
            long totalBytes = 0;
            foreach (var file in files)
            {
                byte[] content = await ReadStorageFileAsync(file, 50 * 1024 * 1024);
                totalBytes += content.Length;
                if (totalBytes > 200L * 1024 * 1024) throw new InvalidDataException("STL 批量导入总量超过 200 MiB。");
                inputs.Add((file.Name, content));
            }
            await workspace.CadEditor.ImportStlBatchAsync(inputs, CancellationToken.None);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Replaces the selected feature's source with one STL or SVG file. The feature's node id is
    /// captured before the picker opens, because the selection or the workspace can change while
    /// the picker and the read are awaited.
    /// </summary>
    private async void ReplaceFeatureSource_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadEditorViewModel? editor = Workspace?.CadEditor;
        if (editor is not { CanReplaceFeatureSource: true }) return;
        string? sourceNode = editor.SelectedFeature?.Node.Id;
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("Feature.Source.Replace"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("Design.ImportModel"))
                {
                    Patterns = ["*.stl", "*.svg"]
                }
            ]
        });
        IStorageFile? file = files.FirstOrDefault();
        if (file is null) return;

        try
        {
            byte[] content = await ReadStorageFileAsync(file, 50 * 1024 * 1024);
            // The content is dropped silently if the editor was replaced, another feature (or
            // none) is now selected, or replacement is no longer allowed.
            if (!ReferenceEquals(Workspace?.CadEditor, editor)
                || editor.SelectedFeature?.Node.Id != sourceNode
                || !editor.CanReplaceFeatureSource) return;
            await editor.ReplaceSelectedFeatureSourceAsync(file.Name, content, CancellationToken.None);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Reacts only to Mode and ActiveTool changes, so the toggle buttons follow the canvas whatever
    /// set those properties.
    /// </summary>
    private void ScribbleCanvas_OnToolPresentationChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == PpScribbleCanvas.ModeProperty || args.Property == PpScribbleCanvas.ActiveToolProperty)
            SynchronizeScribbleToolSelection();
    }

    /// <summary>
    /// Recomputes every button from the canvas state rather than flipping individual buttons, so
    /// the selection shown cannot drift from the canvas.
    /// </summary>
    private void SynchronizeScribbleToolSelection()
    {
        ScribbleModeStrokeButton.IsSelected = CadScribbleCanvas.Mode == CadScribbleMode.Stroke;
        ScribbleModeContourButton.IsSelected = CadScribbleCanvas.Mode == CadScribbleMode.Contour;
        ScribbleFreehandButton.IsSelected = CadScribbleCanvas.ActiveTool == CadScribbleTool.Freehand;
        ScribbleLineButton.IsSelected = CadScribbleCanvas.ActiveTool == CadScribbleTool.Line;
        ScribbleEllipseButton.IsSelected = CadScribbleCanvas.ActiveTool == CadScribbleTool.Ellipse;
        ScribbleRectangleButton.IsSelected = CadScribbleCanvas.ActiveTool == CadScribbleTool.Rectangle;
        ScribbleEraserButton.IsSelected = CadScribbleCanvas.ActiveTool == CadScribbleTool.Eraser;
    }

    /// <summary>
    /// A mode change alters the document, so the draft is pushed to the editor at once; the tool
    /// buttons below only set the tool and push nothing.
    /// </summary>
    private void ScribbleStrokeModeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.Mode = CadScribbleMode.Stroke;
        SynchronizeScribbleDraft();
    }

    private void ScribbleContourModeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.Mode = CadScribbleMode.Contour;
        SynchronizeScribbleDraft();
    }

    /// <summary>
    /// The editor enters draw mode first, so CurrentScribbleDocument is the document to edit; the
    /// canvas then loads it and takes keyboard focus.
    /// </summary>
    private void EnterScribbleDrawModeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;
        workspace.CadEditor.EnterScribbleDrawModeCommand.Execute(null);
        CadScribbleCanvas.LoadDocument(workspace.CadEditor.CurrentScribbleDocument);
        CadScribbleCanvas.Focus();
    }

    private void CadScribbleCanvas_OnDraftChanged(object? sender, EventArgs eventArgs)
    {
        SynchronizeScribbleDraft();
    }

    /// <summary>
    /// Forwards the canvas's IsDrawing flag; every other sync path sends false.
    /// </summary>
    private void CadScribbleCanvas_OnDrawingStateChanged(object? sender, PpScribbleDrawingStateChangedEventArgs eventArgs)
    {
        SynchronizeScribbleDraft(eventArgs.IsDrawing);
    }

    /// <summary>
    /// Snapshots the canvas with CreateDocument and hands it to the editor as the current draft; it
    /// does nothing without a workspace.
    /// </summary>
    private void SynchronizeScribbleDraft(bool isDrawing = false)
    {
        Workspace?.CadEditor.UpdateScribbleDraft(CadScribbleCanvas.CreateDocument(), isDrawing);
    }

    private void ScribbleFreehandButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.ActiveTool = CadScribbleTool.Freehand;
    }

    private void ScribbleLineButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.ActiveTool = CadScribbleTool.Line;
    }

    private void ScribbleEllipseButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.ActiveTool = CadScribbleTool.Ellipse;
    }

    private void ScribbleRectangleButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.ActiveTool = CadScribbleTool.Rectangle;
    }

    private void ScribbleEraserButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.ActiveTool = CadScribbleTool.Eraser;
    }

    private void ScribbleUndoButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.Undo();
    }

    private void ScribbleRedoButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.Redo();
    }

    private void ScribbleClearButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        CadScribbleCanvas.Clear();
    }

    /// <summary>
    /// Pushes the latest canvas state before generating, so strokes not yet reported still count.
    /// Afterwards the canvas is emptied only when the editor no longer holds a draft; a remaining
    /// draft stays on screen.
    /// </summary>
    private async void CreateCadScribbleButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;
        SynchronizeScribbleDraft();
        await workspace.CadEditor.GenerateCurrentScribbleAsync(); if (!workspace.CadEditor.HasScribbleDraft) CadScribbleCanvas.LoadDocument(null);
    }

    /// <summary>
    /// Treats data, argument, arithmetic and invalid-operation errors as expected. Because `is`
    /// matches derived types, ArgumentNullException and OverflowException count too.
    /// </summary>
    internal static bool IsExpectedScribbleCreationException(Exception exception) =>
        exception is InvalidDataException or ArgumentException or ArithmeticException or InvalidOperationException;

    /// <summary>
    /// Imports a single SVG of at most 10 MiB, extruded by the editor's current
    /// SvgExtrusionThickness.
    /// </summary>
    private async void ImportCadSvgButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportSvg"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.Svg")) { Patterns = ["*.svg"] }
            ]
        });
        if (files.FirstOrDefault() is not { } file) return;

        try
        {
            await workspace.CadEditor.ImportSvgAsync(file.Name, await ReadStorageFileAsync(file, 10 * 1024 * 1024),
                workspace.CadEditor.SvgExtrusionThickness);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Stamps the time of the last navigation key in a pattern list, so the selection change that
    /// key causes can be recognised.
    /// </summary>
    private void LibraryPattern_OnPreviewKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key is Key.Tab or Key.Down or Key.Up or Key.Home or Key.End or
            Key.PageDown or Key.PageUp or Key.Left or Key.Right)
            _libraryPatternNavigationAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A selection change within 500 ms of a navigation key counts as keyboard browsing and adds
    /// nothing; any other change, such as a click, adds the pattern.
    /// </summary>
    private void LibraryPattern_OnSelectionChanged(object? sender, SelectionChangedEventArgs eventArgs)
    {
        if (!ShouldActivateLibraryPattern(DateTime.UtcNow, _libraryPatternNavigationAt)) return;
        AddSelectedLibraryPattern(sender);
    }

    /// <summary>
    /// Example: a key at t and a selection at t + 300 ms gives 300 &lt; 500, so nothing is added;
    /// at t + 600 ms the pattern is added.
    /// </summary>
    internal static bool ShouldActivateLibraryPattern(DateTime now, DateTime lastNavigationKey) =>
        (now - lastNavigationKey).TotalMilliseconds >= 500;

    /// <summary>
    /// Enter or Space adds the current pattern explicitly, covering selections the timestamp check
    /// suppressed.
    /// </summary>
    private void LibraryPattern_OnKeyUp(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key is Key.Enter or Key.Space)
            AddSelectedLibraryPattern(sender);
    }

    /// <summary>
    /// Posting defers both steps until the current selection event has finished. Clearing
    /// SelectedItem lets the same pattern be picked again. The SelectionChanged this causes finds
    /// no CadPatternOption and returns here.
    /// </summary>
    private void AddSelectedLibraryPattern(object? sender)
    {
        if (sender is not PpSelectionList { SelectedItem: CadPatternOption option } list
            || Workspace is not { } workspace)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            list.SelectedItem = null;
            workspace.CadEditor.AddLibraryPatternCommand.Execute(option.Id);
        });
    }

    /// <summary>
    /// Imports OBJ bundles: the picker takes .obj files together with their .mtl and texture files.
    /// All of them are read into one dictionary keyed by file name, so the importer can resolve
    /// references by name.
    /// </summary>
    private async void ImportCadObjButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace) return;

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.SelectObjBundle"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.ObjBundle"))
                {
                    Patterns = ["*.obj", "*.mtl", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tga"]
                }
            ]
        });
        if (files.Count == 0) return;

        try
        {
            var objFiles = files.Where(file => string.Equals(Path.GetExtension(file.Name), ".obj",
                StringComparison.OrdinalIgnoreCase)).ToArray();
            // The selection must contain between 1 and 64 .obj main files; a selection of only
            // textures fails here before any file is read.
            if (objFiles.Length is < 1 or > 64)
                throw new InvalidDataException("OBJ 资源包须包含 1—64 个 .obj 主文件。");
            // Keys are case-insensitive, so "a.PNG" and "a.png" collide. A duplicate name aborts
            // the import instead of one file silently replacing the other.
            var resources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            long totalBytes = 0;
            foreach (IStorageFile resource in files)
            {
                byte[] content = await ReadStorageFileAsync(resource, 50 * 1024 * 1024);
                totalBytes += content.Length;
                // Each file is read with a 50 MiB cap, and the whole bundle is capped at 60 MiB.
                if (totalBytes > 60L * 1024 * 1024) throw new InvalidDataException("OBJ 资源包超过 60 MB 安全上限。");
                if (!resources.TryAdd(resource.Name, content))
                    throw new InvalidDataException("OBJ 资源包存在重名文件：" + resource.Name);
            }
            // Only the .obj names are passed as entry files; everything else is reached through
            // the dictionary, and the unit comes from the editor's current OBJ unit option.
            await workspace.CadEditor.ImportObjBatchAsync(
                objFiles.Select(file => file.Name).ToArray(), resources,
                workspace.CadEditor.SelectedObjUnitOption.Unit,
                CancellationToken.None);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
