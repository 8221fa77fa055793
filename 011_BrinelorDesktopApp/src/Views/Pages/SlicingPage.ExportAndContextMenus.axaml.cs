/*
 * Handles the slicing page's user actions: G-code export through a save picker, parameter preset
 * dialogs, import, export and quality-profile switching, pointer and gesture events from the
 * workspace previews, workspace object list clicks, numeric transform editing, and the context
 * menus for workspace objects and the layer slider. Most handlers read Workspace once, return
 * quietly when it is null, and hand all state changes to the view model. The page itself only
 * shows pickers, dialogs and menus. Failures become dialogs or editor error text, using the
 * language texts resolved when they occur, while cancellations end without an error message. Each
 * context menu is built fresh per request from CreateContextMenuItem and
 * CreateContextMenuSeparator, set as the target's ContextMenu and opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Runs in four stages: the save picker, path normalisation, the export itself, then a result
    /// dialog. Each failing stage shows its own failure dialog and returns, so the success dialog
    /// appears only when ExportGCodeAsync completes without throwing.
    /// </summary>
    private async void ExportGCodeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        // With no workspace, or with export not currently allowed, the click does nothing and
        // shows no dialog.
        if (viewModel is null || !viewModel.CanExportGCode)
        {
            return;
        }

        var suggestedFileName = viewModel.SuggestedGCodeExportFileName;
        IStorageFile? file;
        try
        {
            // The suggested name goes through SuggestGCodeSaveFileName first. Both .gcode and .gco
            // files are offered, with .gcode as the default extension.
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.ExportGCode"),
                SuggestedFileName = SuggestGCodeSaveFileName(suggestedFileName),
                DefaultExtension = "gcode",
                FileTypeChoices =
                [
                    new FilePickerFileType("G-code")
                    {
                        Patterns = ["*.gcode", "*.gco"],
                        MimeTypes = ["text/x-gcode", "text/plain"]
                    }
                ]
            });
        }
        catch (Exception exception)
        {
            // Only a picker failure is reported to the view model, tagged "save-picker". Later
            // failures are only shown to the user.
            viewModel.ReportGCodeExportFailure(exception, "save-picker");
            // No path was chosen yet, so the dialog shows the suggested name with a "no save path"
            // message where the path would be.
            await DesktopPageDialogs.ShowGCodeExportResultAsync(
                this,
                false,
                suggestedFileName,
                UiText("Dialog.Message.NoSavePath"),
                GCodeExportFailurePresentation.CreateDetails(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
            return;
        }

        // A dismissed picker gives a null file, and a storage item with no local file-system path
        // gives a null path. Both end the click silently.
        var path = file?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }

        string userVisiblePath;
        string userVisibleName;
        try
        {
            // The full path is used both for the export and for the result dialogs, so what the
            // user sees matches the file written. A malformed path makes GetFullPath or
            // GetFileName throw ArgumentException or NotSupportedException, and the dialog then
            // shows the raw picker path.
            userVisiblePath = Path.GetFullPath(path);
            userVisibleName = Path.GetFileName(userVisiblePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            await DesktopPageDialogs.ShowGCodeExportResultAsync(
                this,
                false,
                suggestedFileName,
                path,
                GCodeExportFailurePresentation.CreateDetails(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
            return;
        }

        try
        {
            // The export receives the normalised full path, not the raw picker path.
            await viewModel.ExportGCodeAsync(userVisiblePath);
        }
        catch (OperationCanceledException)
        {
            // A cancelled export ends with no result dialog at all.
            return;
        }
        catch (Exception exception)
        {
            // From here on, failure dialogs show the chosen file's name and full path instead of
            // the suggested name.
            await DesktopPageDialogs.ShowGCodeExportResultAsync(
                this,
                false,
                userVisibleName,
                userVisiblePath,
                GCodeExportFailurePresentation.CreateDetails(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
            return;
        }

        await DesktopPageDialogs.ShowGCodeExportResultAsync(this, true, userVisibleName, userVisiblePath);
    }

    /// <summary>
    /// The preset dialog needs an owning Window. If the page's top level is not a Window, nothing
    /// opens. The dialog gets this page's import and export methods as callbacks, so their pickers
    /// run from this page's StorageProvider.
    /// </summary>
    private async void ParameterPresetButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || TopLevel.GetTopLevel(this) is not Window ownerWindow)
        {
            return;
        }

        var dialog = new Views.Dialogs.ParameterPresetDialog(
            viewModel,
            ImportParameterPresetAsync,
            ExportParameterPresetAsync);
        await dialog.ShowDialog(ownerWindow);
    }

    /// <summary>
    /// Acts only when the ComboBox holds a ParameterPresetOption whose key differs, by ordinal
    /// comparison, from the active preset key. Choosing the preset that is already active does
    /// nothing.
    /// </summary>
    private async void QualityProfileSelector_OnSelectionChanged(
        object? sender,
        SelectionChangedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null
            && sender is ComboBox { SelectedItem: ParameterPresetOption option }
            && !string.Equals(
                option.Key,
                viewModel.ActiveParameterPresetKey,
                StringComparison.Ordinal)
            && TopLevel.GetTopLevel(this) is Window ownerWindow)
        {
            try
            {
                // The selection is prepared before asking for confirmation. Every path except a
                // confirmed apply calls RestoreMainParameterPresetSelection: a declined dialog, a
                // cancellation and any other exception.
                viewModel.PrepareMainParameterPresetSelection(option);
                if (!await Views.Dialogs.ParameterPresetDialog.ConfirmAndApplySelectedAsync(
                        ownerWindow,
                        viewModel))
                {
                    viewModel.RestoreMainParameterPresetSelection();
                }
            }
            catch (OperationCanceledException)
            {
                viewModel.RestoreMainParameterPresetSelection();
            }
            catch (Exception exception)
            {
                viewModel.RestoreMainParameterPresetSelection();
                // The failure is reported as "quality-profile-selection" after the selection is
                // restored. An error dialog then embeds the formatted exception in the
                // preset-switch message.
                viewModel.ReportUserInterfaceFailure(
                    exception,
                    "quality-profile-selection");
                await ShowErrorAsync(
                    UiText("Dialog.Error.Apply"),
                    UiFormat(
                        "Dialog.Message.PresetSwitchFailed",
                        DesktopErrorPresentation.Format(
                            exception,
                            ControlLanguageSubscription.ResolveTexts())));
            }
        }
    }

    /// <summary>
    /// Passed to the preset dialog as its import callback. Returns at once when there is no
    /// workspace or import is not allowed. Offers .json process files and .polopreset files, both
    /// listed as JSON.
    /// </summary>
    private async Task ImportParameterPresetAsync()
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CanImportParameterPreset)
        {
            return;
        }

        var storageProvider = StorageProvider;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportPreset"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.OrcaProcessJson"))
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"]
                },
                new FilePickerFileType(UiText("FilePicker.Type.LegacyPreset"))
                {
                    Patterns = ["*.polopreset"],
                    MimeTypes = ["application/json"]
                }
            ]
        });
        // A dismissed picker returns an empty list, so FirstOrDefault yields null. A file with no
        // local path also yields null, and both end without a message.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }

        try
        {
            // A cancelled import is ignored. Any other exception is shown in an import error
            // dialog.
            await viewModel.ImportParameterPresetAsync(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Passed to the preset dialog as its export callback. Needs a workspace that allows export and
    /// has a selected preset.
    /// </summary>
    private async Task ExportParameterPresetAsync()
    {
        var viewModel = Workspace;
        if (viewModel is null
            || !viewModel.CanExportParameterPreset
            || viewModel.SelectedParameterPreset is not { } selectedPreset)
        {
            return;
        }

        // A preset whose engine is Orca exports as .json, any other as .polopreset. That one
        // choice sets the suggested name's extension, the default extension, the picker title, the
        // file type label and the single pattern. For example, an Orca preset gets
        // SafeFileName(name, ".json") and the pattern "*.json".
        var isNativeOrcaProcess = selectedPreset.Engine == SlicerEngineKind.Orca;
        var extension = isNativeOrcaProcess ? "json" : "polopreset";
        var suggestedName = DesktopMultiItemOutput.SafeFileName(selectedPreset.Name, $".{extension}");
        var storageProvider = StorageProvider;

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = isNativeOrcaProcess
                ? UiText("FilePicker.ExportOrcaPreset")
                : UiText("FilePicker.ExportPreset"),
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices =
            [
                new FilePickerFileType(isNativeOrcaProcess
                    ? UiText("FilePicker.Type.OrcaProcessJson")
                    : UiText("FilePicker.Type.LegacyPreset"))
                {
                    Patterns = [$"*.{extension}"],
                    MimeTypes = ["application/json"]
                }
            ]
        });
        var path = file?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }

        try
        {
            // As with import, a cancellation ends quietly and any other exception opens an export
            // error dialog.
            await viewModel.ExportParameterPresetAsync(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Export"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }


    /// <summary>
    /// Forwards the chosen gizmo axis to the view model. Nothing happens when there is no
    /// workspace.
    /// </summary>
    private void ModelWorkspacePreview_OnGizmoAxisSelected(
        object? sender,
        WorkspaceGizmoAxisSelectedEventArgs eventArgs)
    {
        Workspace?.SelectWorkspaceTransformAxis(eventArgs.Axis);
    }

    private void ModelWorkspacePreview_OnRotationGuideChanged(
        object? sender,
        WorkspaceRotationGuideEventArgs eventArgs)
    {
        // Both previews raise rotation-guide events. The GPU preview's events are used only while
        // IsGpuReady is true, and the software preview's only while it is false, so only one
        // source updates the guide at a time.
        if ((sender == GpuModelWorkspacePreview && GpuModelWorkspacePreview.IsGpuReady)
            || (sender == SoftwareModelWorkspacePreview && !GpuModelWorkspacePreview.IsGpuReady))
        {
            Workspace?.UpdateWorkspaceRotationGuide(eventArgs);
        }
    }

    private void ModelWorkspacePreview_OnSurfacePaint(
        object? sender,
        WorkspaceSurfacePaintEventArgs eventArgs)
    {
        // The measure tool's click completes at once; its picked point starts or ends the
        // measurement.
        if (eventArgs is { Mode: Brinelor.Desktop.Workspace.WorkspaceGizmoMode.Measure, Phase: WorkspaceGizmoGesturePhase.Completed })
        {
            // The measurement point is recorded, then control falls through. Measure is not one of
            // the paint modes below, so it leaves at the early return.
            Workspace?.SelectMeasurementPoint(eventArgs.ObjectId, eventArgs.Position);
        }

        // A paint tool's stroke (supports, seam, colour, eraser): the press begins it, each move paints
        // the point under the pointer, the release commits it and a cancelled gesture drops it.
        if (Workspace is not { } viewModel
            || eventArgs.Mode is not (Brinelor.Desktop.Workspace.WorkspaceGizmoMode.SupportEnforcerPaint
                or Brinelor.Desktop.Workspace.WorkspaceGizmoMode.SupportBlockerPaint
                or Brinelor.Desktop.Workspace.WorkspaceGizmoMode.SeamPaint
                or Brinelor.Desktop.Workspace.WorkspaceGizmoMode.MaterialPaint
                or Brinelor.Desktop.Workspace.WorkspaceGizmoMode.ErasePaint))
        {
            // Every mode other than the five paint modes ends here, and so does a missing
            // workspace.
            return;
        }

        switch (eventArgs.Phase)
        {
            case WorkspaceGizmoGesturePhase.Started:
                // Only the start of a stroke passes the object id. Later updates pass mode,
                // position, brush radius and triangle index, but no object.
                viewModel.BeginSurfacePaint(eventArgs.ObjectId, eventArgs.Mode, eventArgs.Position, eventArgs.BrushRadius, eventArgs.TriangleIndex);
                break;
            case WorkspaceGizmoGesturePhase.Updated:
                viewModel.UpdateSurfacePaint(eventArgs.Mode, eventArgs.Position, eventArgs.BrushRadius, eventArgs.TriangleIndex);
                break;
            case WorkspaceGizmoGesturePhase.Completed:
                viewModel.CommitSurfacePaint();
                break;
            case WorkspaceGizmoGesturePhase.Cancelled:
                viewModel.CancelSurfacePaint();
                break;
        }
    }

    /// <summary>
    /// Builds one of two menus, chosen by whether an object lies under the pointer. Paste and
    /// Select All are added to both. Needs a Control sender and a workspace that currently allows
    /// object shortcuts.
    /// </summary>
    private void ModelWorkspacePreview_OnContextMenuRequested(
        object? sender,
        WorkspaceContextMenuRequestedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null
            || sender is not Control placementTarget
            || !viewModel.CanUseWorkspaceObjectShortcuts)
        {
            return;
        }

        var items = new List<object>();
        if (eventArgs.ObjectId is { } objectId)
        {
            // Right-clicking an unselected object first replaces the selection with it, so the
            // menu's commands act on that object. An object that is already selected keeps any
            // multi-selection. The "!= true" test also treats a null snapshot as not selected.
            if (viewModel.WorkspaceSnapshot?.SelectedObjectIds.Contains(objectId) != true)
            {
                viewModel.SelectWorkspaceObject(objectId, Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Replace);
            }

            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.Center"),
                viewModel.CenterModelCommand,
                automationId: "SliceContext.Center"));
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.DropToBed"),
                viewModel.DropModelToBedCommand,
                automationId: "SliceContext.Drop"));
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.AutoLayFlat"),
                viewModel.AutoLayFlatModelCommand,
                automationId: "SliceContext.AutoLayFlat"));
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.LayOnFace"),
                viewModel.UseLayOnFaceToolCommand,
                automationId: "SliceContext.LayOnFace"));
            items.Add(CreateContextMenuSeparator());
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.AddInstance"),
                viewModel.IncreaseWorkspaceInstanceCommand,
                automationId: "SliceContext.AddInstance"));
            // Remove Instance is enabled according to CanDecreaseWorkspaceInstance at the moment
            // the menu opens. Items built without an isEnabled argument start enabled.
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.RemoveInstance"),
                viewModel.DecreaseWorkspaceInstanceCommand,
                viewModel.CanDecreaseWorkspaceInstance,
                automationId: "SliceContext.RemoveInstance"));
            // The three mirror items share one command and differ only by the axis parameter: "X",
            // "Y" or "Z".
            items.Add(CreateContextMenuItem(
                UiText("Design.MirrorX"),
                viewModel.MirrorModelCommand,
                commandParameter: "X",
                automationId: "SliceContext.MirrorX"));
            items.Add(CreateContextMenuItem(
                UiText("Design.MirrorY"),
                viewModel.MirrorModelCommand,
                commandParameter: "Y",
                automationId: "SliceContext.MirrorY"));
            items.Add(CreateContextMenuItem(
                UiText("Design.MirrorZ"),
                viewModel.MirrorModelCommand,
                commandParameter: "Z",
                automationId: "SliceContext.MirrorZ"));
            // Rename has no command. Its Click handler captures this object's id and awaits the
            // rename prompt.
            var renameItem = CreateContextMenuItem(
                UiText("Common.Rename"),
                null,
                automationId: "SliceContext.Rename");
            renameItem.Click += async (_, _) =>
                await PromptRenameWorkspaceObjectAsync(objectId);
            items.Add(renameItem);
            items.Add(CreateContextMenuSeparator());
            items.Add(CreateContextMenuItem(
                UiText("Design.Clipboard.Copy"),
                viewModel.CopyWorkspaceSelectionCommand,
                viewModel.CanCopyWorkspaceSelection,
                automationId: "SliceContext.Copy",
                shortcut: EditorShortcut.Copy));
            items.Add(CreateContextMenuItem(
                UiText("Common.Delete"),
                viewModel.DeleteModelCommand,
                viewModel.CanDeleteWorkspaceObjects,
                automationId: "SliceContext.Delete",
                shortcut: EditorShortcut.Delete));
        }
        else
        {
            // With no object under the pointer, the import item reuses the page's open-model click
            // handler, and its header gets a trailing ellipsis.
            var importItem = CreateContextMenuItem(
                $"{UiText("Design.ImportModel")}…",
                null,
                automationId: "SliceContext.Import");
            importItem.Click += OpenModelButton_OnClick;
            items.Add(importItem);
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.AutoArrangeAll"),
                viewModel.AutoArrangeModelsCommand,
                viewModel.CanAutoArrangeWorkspace,
                automationId: "SliceContext.Arrange"));
            var fitItem = CreateContextMenuItem(
                UiText("Common.FitAll"),
                null,
                automationId: "SliceContext.Fit");
            // Fit All reuses the camera-fit button's click handler instead of a command.
            fitItem.Click += PrepareCameraFitButton_OnClick;
            items.Add(fitItem);
            items.Add(CreateContextMenuSeparator());
            items.Add(CreateContextMenuItem(
                UiText("Slicing.Context.AdvancedSettings"),
                viewModel.ToggleWorkspaceAdvancedInspectorCommand,
                automationId: "SliceContext.Advanced"));
        }

        // Paste and Select All come after either branch, so both menus end with them.
        items.Add(CreateContextMenuItem(
            UiText("Design.Clipboard.Paste"),
            viewModel.PasteWorkspaceSelectionCommand,
            viewModel.CanPasteWorkspaceSelection,
            automationId: "SliceContext.Paste",
            shortcut: EditorShortcut.Paste));
        items.Add(CreateContextMenuItem(
            UiText("Common.SelectAll"),
            viewModel.SelectAllWorkspaceObjectsCommand,
            automationId: "SliceContext.SelectAll",
            shortcut: EditorShortcut.SelectAll));

        // The menu is rebuilt on every request. If the theme resource is missing, the cast of a
        // null result leaves Theme null.
        var menu = new PpContextMenu
        {
            ItemsSource = items,
            Theme = (Avalonia.Styling.ControlTheme?)this.FindResource("Pp.Theme.ContextMenu.Workbench")
        };
        Avalonia.Automation.AutomationProperties.SetAutomationId(menu, "SliceObjectContextMenu");
        Avalonia.Automation.AutomationProperties.SetName(menu, UiText("Design.Context.ObjectMenuName"));
        // The new menu replaces any earlier menu assigned to the target before it opens there.
        placementTarget.ContextMenu = menu;
        menu.Open(placementTarget);
    }

    /// <summary>
    /// Offers one add-or-remove pause item for a layer. Needs height colour change to be available,
    /// a preview document with more than one layer, and a Control sender.
    /// </summary>
    private void PreviewLayerSlider_OnContextRequested(object? sender, ContextRequestedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel?.IsHeightColorChangeAvailable != true
            || viewModel.PreviewDocument is not { } previewDocument
            || previewDocument.Layers is not { Count: > 1 }
            || sender is not Control placementTarget)
        {
            return;
        }

        // Takes the layer under the pointer when the sender is a PpLayerRangeSlider, otherwise the
        // rounded selected layer, and clamps it to the valid index range. For example, with 10
        // layers and SelectedLayerIndex 12.6, rounding gives 13 and clamping gives 9.
        var layerFromPointer = (sender as PpLayerRangeSlider)?.LayerAtPointer(eventArgs);
        var visibleLayer = Math.Clamp(
            layerFromPointer ?? (int)Math.Round(viewModel.SelectedLayerIndex),
            0,
            viewModel.PreviewDocument.Layers.Count - 1);
        // The height shown is the Z of the layer just below the chosen one, and layer 0 shows 0.
        // For example, visibleLayer 3 shows Layers[2].Z.
        var height = visibleLayer >= 1 && visibleLayer - 1 < viewModel.PreviewDocument.Layers.Count
            ? viewModel.PreviewDocument.Layers[visibleLayer - 1].Z
            : 0;
        // If a pause already exists at this layer the item removes it, otherwise it adds one.
        // Labels show the 1-based layer number (visibleLayer + 1), while the command parameter
        // stays the 0-based index. Only the add label also shows the height.
        var pauseAction = viewModel.HasPauseAtPreviewLayer(visibleLayer)
            ? CreateContextMenuItem(
                UiFormat("Slice.HeightChange.RemoveAtLayer", visibleLayer + 1),
                viewModel.RemovePauseAtPreviewLayerCommand,
                viewModel.CanEditHeightColorChange,
                visibleLayer,
                automationId: "SliceLayerContext.RemovePause")
            : CreateContextMenuItem(
                UiFormat("Slice.HeightChange.AddAtLayer", visibleLayer + 1, height),
                viewModel.AddPauseAtPreviewLayerCommand,
                viewModel.CanAddPauseAtPreviewLayer(visibleLayer),
                visibleLayer,
                automationId: "SliceLayerContext.AddPause");
        // The single-item menu is placed against the slider's left edge, aligned to the top of the
        // placement area.
        var menu = new PpContextMenu
        {
            ItemsSource = new System.Collections.Generic.List<object> { pauseAction },
            Theme = (Avalonia.Styling.ControlTheme?)this.FindResource("Pp.Theme.ContextMenu.WorkbenchFit"),
            PlacementTarget = placementTarget,
            Placement = PlacementMode.LeftEdgeAlignedTop
        };
        // When the pointer position is known, the placement area becomes a 1-pixel strip across
        // the slider's width. Its Y is the pointer's, clamped to the slider's height, so the menu
        // opens level with the click. Otherwise the default placement area is kept.
        if (eventArgs.TryGetPosition(placementTarget, out var position))
        {
            menu.PlacementRect = new Avalonia.Rect(
                0,
                Math.Clamp(position.Y, 0, placementTarget.Bounds.Height),
                placementTarget.Bounds.Width,
                1);
        }

        Avalonia.Automation.AutomationProperties.SetAutomationId(menu, "SliceLayerContextMenu");
        Avalonia.Automation.AutomationProperties.SetName(menu, UiText("Slice.HeightChange.Title"));
        placementTarget.ContextMenu = menu;
        menu.Open(placementTarget);
        // Marking the event handled stops it from routing any further once this menu is open.
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Builds one themed menu item. The header also serves as the accessible name. A shortcut other
    /// than None is turned into the gesture shown on the item, using the current shortcut policy.
    /// Items given no automation id get "SliceContext.Action".
    /// </summary>
    private PpContextMenuItem CreateContextMenuItem(
        string header,
        System.Windows.Input.ICommand? command,
        bool isEnabled = true,
        object? commandParameter = null,
        string automationId = "SliceContext.Action",
        EditorShortcut shortcut = EditorShortcut.None)
    {
        var item = new PpContextMenuItem
        {
            Theme = (Avalonia.Styling.ControlTheme?)this.FindResource("Pp.Theme.ContextMenu.Item")
        };
        item.Header = header;
        item.Command = command;
        item.CommandParameter = commandParameter;
        item.IsEnabled = isEnabled;
        item.InputGesture = shortcut == EditorShortcut.None
            ? null
            : EditorShortcutPolicy.Current.Gesture(shortcut);
        Avalonia.Automation.AutomationProperties.SetAutomationId(item, automationId);
        Avalonia.Automation.AutomationProperties.SetName(item, header);
        return item;
    }

    private PpContextMenuSeparator CreateContextMenuSeparator() =>
        new()
        {
            Theme = (Avalonia.Styling.ControlTheme?)this.FindResource("Pp.Theme.ContextMenu.Separator")
        };

    /// <summary>
    /// A click that asks to toggle adds or removes the object from the selection. A plain click
    /// replaces the selection with it.
    /// </summary>
    private void ModelWorkspacePreview_OnObjectSelected(
        object? sender,
        WorkspaceObjectSelectedEventArgs eventArgs)
    {
        Workspace?.SelectWorkspaceObject(
            eventArgs.ObjectId,
            eventArgs.ToggleSelection
                ? Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Toggle
                : Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Replace);
    }

    private void ModelWorkspacePreview_OnObjectsBoxSelected(
        object? sender,
        WorkspaceObjectsBoxSelectedEventArgs eventArgs)
    {
        // A box selection hands its whole set of object ids to the view model in one call.
        Workspace?.SelectWorkspaceObjects(eventArgs.ObjectIds);
    }

    /// <summary>
    /// Reacts only to a CheckBox whose Tag holds an object id. A checked box after the click adds
    /// the object to the selection. An unchecked or null state uses Toggle instead. The event is
    /// then marked handled.
    /// </summary>
    private void WorkspaceObjectSelectionCheckBox_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel
            || sender is not CheckBox
            {
                Tag: Guid objectId,
                IsChecked: var isVisible
            })
        {
            return;
        }

        viewModel.SelectWorkspaceObject(
            objectId,
            isVisible == true
                ? Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Add
                : Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Toggle);
        eventArgs.Handled = true;
    }

    private void WorkspaceObjectRow_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel || sender is not Button { Tag: Guid objectId })
        {
            return;
        }

        // A plain row click makes the row's object the primary one, then marks the event handled.
        viewModel.SetPrimaryWorkspaceObject(objectId);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Shift plus a left press on an object row toggles that object's selection. The row is the
    /// source itself if it is a Button, else its nearest Button ancestor. Only buttons with one of
    /// the two listed automation ids qualify, and a matching press is marked handled.
    /// </summary>
    private void WorkspaceObjectRow_OnPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        var source = eventArgs.Source as Control;
        var row = source as Button
            ?? source?.FindAncestorOfType<Button>();
        if (eventArgs.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && row is { Tag: Guid objectId }
            && Avalonia.Automation.AutomationProperties.GetAutomationId(row) is
                "SliceObjectSelectButton" or "WorkspaceObjectPrimarySelectButton"
            && eventArgs.GetCurrentPoint(row).Properties.IsLeftButtonPressed
            && Workspace is { } viewModel)
        {
            viewModel.SelectWorkspaceObject(
                objectId,
                Brinelor.Desktop.Workspace.WorkspaceSelectionMode.Toggle);
            eventArgs.Handled = true;
        }
    }

    private void TransformNumeric_OnCommitted(object? sender, EventArgs eventArgs)
    {
        // The command applies the live preview, which is then cleared even when the command cannot
        // execute, so a preview never lingers after commit.
        if (Workspace is { } viewModel
            && viewModel.ApplyExactTransformCommand.CanExecute(null))
        {
            // CanExecute and Execute both get a null parameter.
            viewModel.ApplyExactTransformCommand.Execute(null);
        }
        Workspace?.ClearNumericWorkspacePreview();
    }

    /// <summary>
    /// Cancelling the edit drops the live preview without applying anything.
    /// </summary>
    private void TransformNumeric_OnCanceled(object? sender, EventArgs e)
    {
        Workspace?.ClearNumericWorkspacePreview();
    }

    /// <summary>
    /// Gives a live preview while a numeric transform field is edited. The editor's Tag names the
    /// transform property being previewed.
    /// </summary>
    private void TransformNumeric_OnDraftChanged(object? sender, EventArgs e)
    {
        if (Workspace is not { } viewModel
            || sender is not PpNumericEditor numericEditor
            || numericEditor.Tag is not string propertyName)
        {
            return;
        }

        // With no uncommitted text, an unreadable draft or an empty value, the preview is cleared
        // instead.
        if (!numericEditor.HasUncommittedText
            || !numericEditor.Session.TryRead(out var reading)
            || reading.Value is null)
        {
            viewModel.ClearNumericWorkspacePreview();
            return;
        }

        try
        {
            // The draft value is converted to double for the preview.
            viewModel.PreviewNumericWorkspaceTransform(propertyName, (double)reading.Value.Value);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Invalid-operation and argument errors clear the preview and show the formatted
            // message on the editor itself. Any other exception is not caught here.
            viewModel.ClearNumericWorkspacePreview();
            numericEditor.ErrorText = DesktopErrorPresentation.Format(
                exception,
                ControlLanguageSubscription.ResolveTexts());
        }
    }

    private void ModelWorkspacePreview_OnSelectionClearRequested(object? sender, EventArgs eventArgs)
    {
        // Forwards the preview's request to clear the selection. Nothing happens when there is no
        // workspace.
        Workspace?.ClearWorkspaceSelection();
    }
}
