/*
 * Code-behind handlers that route the design page's dialogs, buttons, viewport picks and context
 * menus into the workspace's CadEditor view model. CAD output runs in two steps: an export or send
 * button only prepares a preview for an intent, and the preview's confirm handler then picks a
 * path by that intent and confirms. Mobile copies follow the same prepare, confirm, save and close
 * path. The back-to-hub button passes through several gates in order. It shares
 * _returnToHubAfterScribbleDiscard with the scribble discard dialog handlers, which consume and
 * clear it. ConfigureAwait(true) keeps each continuation on the UI thread that touches the
 * controls.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls;
using System.Diagnostics;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using Avalonia.Automation;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Returns at once when there is no workspace or the project cannot be exported. A cancellation
    /// ends silently; any other error is shown under the save error title.
    /// </summary>
    private async void CompatibilityCopy_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var workspace = Workspace;
        if (workspace is null || !workspace.CadEditor.CanExportMobileProject)
        {
            return;
        }

        try
        {
            await workspace.CadEditor.PrepareMobileProjectAsync().ConfigureAwait(true);
            // The dialog flag is set only after preparation has finished, so the dialog never
            // opens on an unprepared preview.
            workspace.CadEditor.IsCompatibilityCopyDialogOpen = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Save"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void SourceCopy_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var workspace = Workspace;
        if (workspace is null || !workspace.CadEditor.CanExportMobileSourceProject)
        {
            return;
        }

        try
        {
            // The same flow as CompatibilityCopy_OnClick, except preserveSource is true. Both open
            // the same dialog flag.
            await workspace.CadEditor.PrepareMobileProjectAsync(preserveSource: true).ConfigureAwait(true);
            workspace.CadEditor.IsCompatibilityCopyDialogOpen = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Save"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void CompatibilityCopy_OnClosed(object? sender, RoutedEventArgs eventArgs) => Workspace?.CadEditor.CloseMobileProjectPreview();

    private async void CompatibilityCopy_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var workspace = Workspace;
        // When TryConfirmMobileProjectPreview returns false, nothing else runs, not even the
        // closing in finally.
        if (workspace is null || !workspace.CadEditor.TryConfirmMobileProjectPreview())
        {
            return;
        }

        try
        {
            var file = await StorageProvider!.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = UiText("Project.Mobile.Export"),
                SuggestedFileName = SuggestSaveFileName(DesktopMultiItemOutput.SafeFileStem(workspace.CadEditor.EditorTitle) + "-mobile", "selritia"),
                DefaultExtension = "selritia",
                FileTypeChoices = new[] { new FilePickerFileType(UiText("FilePicker.Type.CadProject")) { Patterns = new[] { "*.selritia" }, MimeTypes = new[] { "application/json" } } },
            }).ConfigureAwait(true);
            // A cancelled picker or an item with no local path gives no path, so nothing is saved,
            // but finally still closes the preview.
            if (file?.TryGetLocalPath() is { } path)
            {
                await workspace.CadEditor.SaveMobileProjectAsync(path).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Save"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
        finally
        {
            // Once confirmation succeeded, the preview is closed on every outcome: saved,
            // cancelled or failed.
            workspace.CadEditor.CloseMobileProjectPreview();
        }
    }

    private async void SendCadToSliceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace is null || !workspace.CadEditor.CanUseManufacturingOutput)
        {
            return;
        }

        try
        {
            // Only the preview is prepared here. Sending happens in CadOutputPreview_OnConfirmed.
            // Every exception is shown under the check error title.
            await workspace.CadEditor.PrepareCadOutputPreviewAsync(CadOutputIntent.SendToSlice).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Check"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void CadOutputPreview_OnClosed(object? sender, RoutedEventArgs eventArgs)
        => Workspace?.CadEditor.CloseCadOutputPreview();

    private void DeleteDesignItemDialog_OnClosed(object? sender, RoutedEventArgs eventArgs)
        => Workspace?.CadEditor.CancelDeleteDesignItem();

    private void AddItemTargetDialog_OnClosed(object? sender, RoutedEventArgs eventArgs)
        => Workspace?.CadEditor.CancelAddItemTarget();

    private async void AddItemTargetDialog_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }
        try
        {
            await viewModel.CadEditor.ConfirmAddItemTargetAsync().ConfigureAwait(true);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Check"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void DeleteDesignItemDialog_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }
        try
        {
            await viewModel.CadEditor.ConfirmDeleteDesignItemAsync().ConfigureAwait(true);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Check"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void CadOutputPreview_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CadEditor.CanConfirmCadOutputPreview)
        {
            return;
        }

        try
        {
            // For SendToSlice the picker is skipped and the path is null by design. For an export
            // intent, null means the picker was cancelled, and the handler returns with the
            // preview still open.
            var outputPath = await PickCadExportPathAsync(viewModel.CadEditor.CurrentCadOutputIntent).ConfigureAwait(true);
            if (viewModel.CadEditor.CurrentCadOutputIntent != CadOutputIntent.SendToSlice && outputPath is null)
            {
                return;
            }

            await viewModel.CadEditor.ConfirmCadOutputPreviewAsync(outputPath).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!viewModel.CadEditor.IsCadOutputPreviewOpen)
        {
        }
        catch (Exception error)
        {
            Trace.TraceError("CAD output confirmation failed: {0}", error);
            await ShowErrorAsync(UiText("Dialog.Error.Output"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Returns null for SendToSlice. Otherwise it opens a save picker set up for the intent's
    /// format and returns the chosen local path, or null when the user cancels or the item has no
    /// local path.
    /// </summary>
    private async Task<string?> PickCadExportPathAsync(CadOutputIntent intent)
    {
        if (intent == CadOutputIntent.SendToSlice)
        {
            return null;
        }

        // "BrinelorDesign" is the fallback stem when there is no workspace.
        var stem = DesktopMultiItemOutput.SafeFileStem(Workspace?.CadEditor.EditorTitle ?? "BrinelorDesign");
        var options = intent switch
        {
            CadOutputIntent.ExportStl => new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.ExportCadStl"),
                SuggestedFileName = DesktopMultiItemOutput.SafeFileName(stem, ".stl"),
                DefaultExtension = "stl",
                FileTypeChoices = new[] { new FilePickerFileType(UiText("FilePicker.Type.StlModel")) { Patterns = new[] { "*.stl" }, MimeTypes = new[] { "model/stl", "application/sla" } } },
            },
            CadOutputIntent.ExportObj => new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.ExportCadObj"),
                SuggestedFileName = DesktopMultiItemOutput.SafeFileName(stem, ".obj"),
                DefaultExtension = "obj",
                FileTypeChoices = new[] { new FilePickerFileType(UiText("FilePicker.Type.ObjModel")) { Patterns = new[] { "*.obj" } } },
            },
            CadOutputIntent.ExportGlb => new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.ExportCadGlb"),
                SuggestedFileName = DesktopMultiItemOutput.SafeFileName(stem, ".glb"),
                DefaultExtension = "glb",
                FileTypeChoices = new[] { new FilePickerFileType("glTF Binary") { Patterns = new[] { "*.glb" } } },
            },
            CadOutputIntent.Export3mf => new FilePickerSaveOptions
            {
                Title = UiText("Design.File.Export3mf"),
                SuggestedFileName = SuggestSaveFileName(stem, "3mf"),
                DefaultExtension = "3mf",
                FileTypeChoices = new[] { new FilePickerFileType("3MF") { Patterns = new[] { "*.3mf" }, MimeTypes = new[] { "model/3mf" } } },
            },
            _ => throw new ArgumentOutOfRangeException(nameof(intent)),
        };
        var file = await StorageProvider!.SaveFilePickerAsync(options).ConfigureAwait(true);
        return file?.TryGetLocalPath();
    }

    private void CadPreview_OnTopologySelected(object? sender, CadTopologySelectionEventArgs eventArgs)
        => Workspace?.CadEditor.ToggleTopologySelection(eventArgs.Binding);

    private void CadPreview_OnBrepEdgePicked(object? sender, BrepEdgePickedEventArgs eventArgs)
        => Workspace?.CadEditor.ToggleBrepEdge(eventArgs.Selection.ObjectId, eventArgs.Selection.SourceFingerprint, eventArgs.Selection.Key);

    private void CadPreview_OnBrepFacePicked(object? sender, BrepFacePickedEventArgs eventArgs)
        => Workspace?.CadEditor.PickBrepFace(eventArgs.Face.ObjectId, eventArgs.Face.SourceFingerprint, eventArgs.Face.Key);

    private void CadPreview_OnAssemblyAnchorPicked(object? sender, AssemblyAnchorPickedEventArgs eventArgs)
        => Workspace?.CadEditor.SelectAssemblyMateAnchor(eventArgs.Id);

    /// <summary>
    /// Only a completed workplane gesture that carries a normal, with a workspace present, applies
    /// a workplane. Position and normal are copied component by component into CadVector3 values.
    /// </summary>
    private void CadPreview_OnSurfacePaint(object? sender, WorkspaceSurfacePaintEventArgs eventArgs)
    {
        if (eventArgs.Mode != WorkspaceGizmoMode.Workplane
            || eventArgs.Phase != WorkspaceGizmoGesturePhase.Completed
            || eventArgs.Normal is not { } workplaneNormal
            || Workspace is not { } viewModel)
        {
            return;
        }

        viewModel.CadEditor.ApplyWorkplane(
            new CadVector3(
                eventArgs.Position.X,
                eventArgs.Position.Y,
                eventArgs.Position.Z),
            new CadVector3(
                workplaneNormal.X,
                workplaneNormal.Y,
                workplaneNormal.Z));
    }

    /// <summary>
    /// The item has no bound command. Its enabled state is CanApplyBoolean as read when the menu is
    /// built. A click first selects the operation, then runs ApplyCadBooleanCommand only if that
    /// command can execute with the new selection.
    /// </summary>
    private void AddBooleanContextMenuItem(PpContextMenu menu, CadEditorViewModel editor, BooleanOperationKind operation, string header, string automationId)
    {
        var item = CreateContextMenuItem(
            header,
            command: null,
            isEnabled: editor.CanApplyBoolean,
            commandParameter: null,
            automationId);
        item.Click += (_, _) =>
        {
            editor.SelectBooleanOperation(operation);
            if (editor.ApplyCadBooleanCommand.CanExecute(null))
            {
                editor.ApplyCadBooleanCommand.Execute(null);
            }
        };
        menu.Items.Add(item);
    }

    private void AddContextMenuItem(
        PpContextMenu menu,
        string header,
        System.Windows.Input.ICommand? command,
        bool isEnabled,
        object? commandParameter = null,
        string automationId = "")
    {
        menu.Items.Add(CreateContextMenuItem(header, command, isEnabled, commandParameter, automationId));
    }

    private PpContextMenuItem CreateContextMenuItem(
        string header,
        System.Windows.Input.ICommand? command = null,
        bool isEnabled = true,
        object? commandParameter = null,
        string automationId = "")
    {
        var item = new PpContextMenuItem { Theme = ResolveTheme("Pp.Theme.ContextMenu.Item"), Header = header, Command = command, CommandParameter = commandParameter, IsEnabled = isEnabled };
        // Only these seven automation ids show a shortcut gesture, taken from the current
        // EditorShortcutPolicy; any other id shows none.
        item.InputGesture = automationId switch
        {
            "CadFileSave" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.Save),
            "CadContextDuplicate" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.Duplicate),
            "CadContextCopy" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.Copy),
            "CadContextPaste" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.Paste),
            "CadContextDelete" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.Delete),
            "CadContextSelectAll" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.SelectAll),
            "CadContextDrop" => EditorShortcutPolicy.Current.Gesture(EditorShortcut.DropToPlate),
            _ => null,
        };
        // An ordinal, case-sensitive match, so any id containing "Delete", such as
        // "CadContextDelete", gets the danger class.
        if (automationId.Contains("Delete", StringComparison.Ordinal))
        {
            item.Classes.Add("danger");
        }

        AutomationProperties.SetName(item, header);
        AutomationProperties.SetAutomationId(item, automationId);
        // Disabled items get a help text, so assistive tools can say why the action is
        // unavailable.
        if (!isEnabled)
        {
            AutomationProperties.SetHelpText(item, UiText("Common.DisabledActionHint"));
        }

        return item;
    }

    private void AddContextMenuSeparator(PpContextMenu menu)
    {
        menu.Items.Add(new PpContextMenuSeparator { Theme = ResolveTheme("Pp.Theme.ContextMenu.Separator") });
    }

    /// <summary>
    /// Looks the theme up for the page's current theme variant. Unlike FindStaticResource, a
    /// missing key or a value that is not a ControlTheme throws InvalidOperationException naming
    /// the key.
    /// </summary>
    private Avalonia.Styling.ControlTheme ResolveTheme(string key)
        => Application.Current?.Resources.TryGetResource(key, ActualThemeVariant, out var value) == true
            && value is Avalonia.Styling.ControlTheme theme
                ? theme
                : throw new InvalidOperationException("设计系统主题未注册：" + key);

    private void CadPreview_OnObjectSelected(object? sender, WorkspaceObjectSelectedEventArgs eventArgs)
    {
        if (Workspace is { } viewModel)
        {
            // The selection is handed over as an action, so ExecuteOrDeferInspectorSelection
            // decides when it runs. A toggle click maps to Toggle, any other click to Replace.
            ExecuteOrDeferInspectorSelection(() => viewModel.CadEditor.SelectViewportObject(
                eventArgs.ObjectId,
                eventArgs.ToggleSelection ? WorkspaceSelectionMode.Toggle : WorkspaceSelectionMode.Replace,
                eventArgs.HitPoint));
        }
    }

    private void CadBackToDesignHubButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is { } viewModel)
        {
            // A scribble draft comes first. The flag tells the discard dialog's confirm handler to
            // go on to the hub, and the exit request returns here without navigating.
            if (viewModel.CadEditor.HasScribbleDraft)
            {
                _returnToHubAfterScribbleDiscard = true;
                viewModel.CadEditor.RequestExitScribbleCommand.Execute(null);
                return;
            }
            // The napkin ring and bookmark interceptors each get a callback that runs this whole
            // handler again, so every later gate is checked afresh once the batch is resolved.
            if (viewModel.CadEditor.InterceptForNapkinRingBatch(
                    CadEditorViewModel.NkrT("Design.NapkinRing.Target.BackHome"), true,
                    () => CadBackToDesignHubButton_OnClick(sender, eventArgs)))
            {
                return;
            }
            if (viewModel.CadEditor.InterceptForBookmarkBatch(
                    CadEditorViewModel.BmkT("Design.Bookmark.Target.BackHome"), true,
                    () => CadBackToDesignHubButton_OnClick(sender, eventArgs)))
            {
                return;
            }

            // Unsaved edits or pending template changes open the dialog with its error text
            // cleared, and navigation then waits for the dialog's confirm or discard.
            if (viewModel.CadEditor.IsDirty || viewModel.CadEditor.HasPendingTemplateChanges)
            {
                UnsavedReturnDialog.ErrorText = string.Empty;
                UnsavedReturnDialog.IsOpen = true;
                return;
            }

            viewModel.ShowDesignHubCommand.Execute(null);
        }
    }

    private async void UnsavedReturnDialog_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        // IsLoading blocks a second click while a save or discard is running; it is set before the
        // first await and cleared in finally.
        if (viewModel is null || UnsavedReturnDialog.IsLoading)
        {
            return;
        }

        UnsavedReturnDialog.IsLoading = true;
        UnsavedReturnDialog.ErrorText = string.Empty;
        var saved = false;
        try
        {
            saved = await SaveCadProjectAsync(saveAs: false).ConfigureAwait(true);
            // The hub is shown only after a successful save. A false result leaves the dialog
            // open, and a cancellation does so without an error text.
            if (saved)
            {
                await viewModel.ShowDesignHubCommand.ExecuteAsync(null).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            saved = false;
        }
        catch (Exception error)
        {
            saved = false;
            // The error is shown inside the dialog, not in a separate error box, and the dialog
            // stays open.
            UnsavedReturnDialog.ErrorText = DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts());
        }
        finally
        {
            UnsavedReturnDialog.IsLoading = false;
        }

        if (!saved)
        {
            return;
        }

        UnsavedReturnDialog.Close();
    }

    private async void UnsavedReturnDiscard_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || UnsavedReturnDialog.IsLoading)
        {
            return;
        }

        UnsavedReturnDialog.IsLoading = true;
        UnsavedReturnDialog.ErrorText = string.Empty;
        var discarded = false;
        try
        {
            // An active template preview or open template settings are cancelled first, before the
            // design is replaced with a new one and its unsaved changes are discarded.
            if (viewModel.CadEditor.IsTemplatePreviewActive || viewModel.CadEditor.IsTemplateSettingsOpen)
            {
                await viewModel.CancelSelectedTemplatePreviewAsync().ConfigureAwait(true);
            }
            await viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true).ConfigureAwait(true);
            await viewModel.ShowDesignHubCommand.ExecuteAsync(null).ConfigureAwait(true);
            discarded = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            UnsavedReturnDialog.ErrorText = DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts());
        }
        finally
        {
            UnsavedReturnDialog.IsLoading = false;
        }

        // Any failure or cancellation keeps the dialog open; it closes only after all three steps
        // have finished.
        if (!discarded)
        {
            return;
        }

        UnsavedReturnDialog.Close();
    }

    private void ScribbleDiscardDialog_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }

        viewModel.CadEditor.ConfirmDiscardScribbleCommand.Execute(null);
        // The canvas is cleared after the discard command has run.
        CadScribbleCanvas.LoadDocument(null);
        // The hub is shown only when the back button started this discard. The flag is then
        // cleared, so a discard started elsewhere never navigates.
        if (_returnToHubAfterScribbleDiscard)
        {
            viewModel.ShowDesignHubCommand.Execute(null);
        }
        _returnToHubAfterScribbleDiscard = false;
    }

    private void ScribbleDiscardDialog_OnClosed(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null)
        {
            viewModel.CadEditor.CancelDiscardScribbleCommand.Execute(null);
        }
        // Closing without confirming cancels the discard and clears the flag, so a later discard
        // does not navigate to the hub by surprise.
        _returnToHubAfterScribbleDiscard = false;
    }

    private async void ExportCadObjButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CadEditor.CanUseManufacturingOutput)
        {
            return;
        }

        try
        {
            // As with the other export buttons, only the preview is prepared here; the save picker
            // opens when the preview is confirmed.
            await viewModel.CadEditor.PrepareCadOutputPreviewAsync(CadOutputIntent.ExportObj).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Export"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void ExportCadGlbButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CadEditor.CanUseManufacturingOutput)
        {
            return;
        }

        try
        {
            await viewModel.CadEditor.PrepareCadOutputPreviewAsync(CadOutputIntent.ExportGlb).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Export"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void ExportCad3mfButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CadEditor.CanUseManufacturingOutput)
        {
            return;
        }

        try
        {
            await viewModel.CadEditor.PrepareCadOutputPreviewAsync(CadOutputIntent.Export3mf).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Export"), DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void DesignArchive_OnClose(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is null)
        {
            return;
        }
        Workspace.CadEditor.CloseDesignArchiveCommand.Execute(null);
    }

    private void DesignArchive_OnCapture(object? sender, RoutedEventArgs eventArgs)
    {
        var command = Workspace?.CadEditor.CaptureDesignCheckpointCommand;
        // The capture runs only when there is a workspace and its command reports it can execute.
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }
}
