/*
 * Handles the Design page's template, project-file and tree interactions: starting and applying
 * template previews, starting, opening and saving CAD projects, exporting STL, and opening context
 * menus for the viewport, object tree and Brep nodes. Most handlers read the page's Workspace
 * view-model first and return quietly when it is absent. They then pass the real work to that
 * view-model or its CadEditor, and most of them show exceptions in a localized error dialog. The
 * new, recent and open actions ask whether to discard unsaved CAD changes before loading. A right
 * press on a Brep row is stored in _brepNodeRightPress, so a context request that arrives within
 * 500 ms opens that node's menu.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Raised either by a template parameter dialog or by the page itself. The sender decides which
    /// numeric editors must commit, and whether the loading state and NewItem insert mode are
    /// applied.
    /// </summary>
    private async void CreateSelectedDesignTemplate_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // Pending numeric text is committed inside the dialog when the sender is one, otherwise
        // across the whole page. A failed commit aborts, so the template is never started from
        // values that were never committed.
        if (!NumericEditorScope.TryCommit((Control?)(sender as PpTemplateParameterDialog) ?? this))
        {
            return;
        }

        if (Workspace is not { } viewModel
            || viewModel.SelectedDesignTemplate is not { } template)
        {
            return;
        }

        var dialog = sender as PpTemplateParameterDialog;
        if (dialog is not null)
        {
            // IsLoading is set before the await and cleared in the finally block. This resets the
            // dialog's busy state after success, cancellation and error alike.
            dialog.IsLoading = true;
        }
        try
        {
            if (dialog is not null)
            {
                // Only the dialog path forces NewItem insert mode. A click on the page keeps
                // whatever insert mode is currently selected.
                viewModel.CadEditor.SelectTemplateInsertMode(CadTemplateInsertMode.NewItem);
            }
            await viewModel.StartTemplateCadDesignAsync(template);
            // The parameters panel is hidden only after the design starts successfully. On
            // cancellation or error it stays visible with the values still entered.
            viewModel.IsDesignTemplateParametersVisible = false;
        }
        catch (OperationCanceledException)
        {
            // A newer parameter change superseded this attempt.
        }
        catch (Exception exception)
        {
            // The exception is formatted with the texts of the currently resolved UI language
            // before being shown under the create title.
            await ShowErrorAsync(
                UiText("Dialog.Error.Create"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
        finally
        {
            if (dialog is not null)
            {
                dialog.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Hooked to the template numeric editors. It flags the CadEditor's template preview as stale
    /// only when the sender is a PpNumericEditor holding uncommitted text.
    /// </summary>
    private void TemplateNumeric_OnDraftChanged(object? sender, EventArgs eventArgs)
    {
        // Only raw edits revoke the preview. Programmatic preset/reset writes
        // carry the base context and must never invalidate their own preview.
        if (sender is PpNumericEditor
            {
                HasUncommittedText: true
            })
        {
            Workspace?.CadEditor.MarkTemplatePreviewStale();
        }
    }

    private async void ApplyTemplatePreview_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // Every pending numeric edit on the page is committed first. If the commit fails, nothing
        // is applied.
        if (!NumericEditorScope.TryCommit(this))
        {
            return;
        }

        if (Workspace is not { } viewModel)
        {
            return;
        }

        try
        {
            // Only the SelectedParts insert mode asks the user to confirm applying over unsaved
            // CAD changes. A declined prompt returns without applying, and other modes apply
            // directly.
            if (viewModel.CadEditor.SelectedTemplateInsertModeOption.Mode
                    == CadTemplateInsertMode.SelectedParts
                && !await ConfirmApplyTemplateOverUnsavedCadChangesAsync(viewModel))
            {
                return;
            }
            await viewModel.ApplySelectedTemplatePreviewAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Apply"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void StopModelingTaskWaiting_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // The null-conditional call makes the click do nothing when there is no workspace.
        Workspace?.StopModelingTaskWaiting();
    }

    private async void ResumeModelingTask_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        // Cancellation is swallowed silently, while any other failure is shown. The cancellation
        // clause has to stay ahead of the general Exception clause.
        try
        { await viewModel.ResumeMostRecentModelingTaskAsync(); }
        catch (OperationCanceledException)
        {
            // Superseded; nothing to surface.
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Resume"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void CancelTemplatePreview_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        // Unlike the create and resume handlers, this one has no separate cancellation clause. An
        // OperationCanceledException here is shown as an error dialog.
        try
        { await viewModel.CancelSelectedTemplatePreviewAsync(); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Cancel"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void StartNewCadDesignButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // The short-circuit skips the discard prompt when there is no workspace. Declining the
        // prompt leaves the current design untouched.
        if (Workspace is not { } viewModel
            || !await ConfirmDiscardUnsavedCadChangesAsync(viewModel))
        {
            return;
        }

        try { await viewModel.StartNewCadDesignAsync(true); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.NewProject"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void RecentCadDesign_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // The recent-design entry comes from the clicked control's DataContext. A click from a
        // control not bound to a RecentCadDesignProject is ignored before any prompt appears.
        if (Workspace is not { } viewModel
            || sender is not Control { DataContext: RecentCadDesignProject design }
            || !await ConfirmDiscardUnsavedCadChangesAsync(viewModel))
        {
            return;
        }

        // discardUnsavedChanges is passed as true only after the user has confirmed the discard
        // above.
        try { await viewModel.OpenRecentCadDesignAsync(design, discardUnsavedChanges: true); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void OpenCadProjectButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        IStorageProvider storageProvider = StorageProvider;

        // Allows a single selection, with one filter for the zipped selritiax format and one for
        // the JSON selritia format.
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.OpenCadProject"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("Project.Type.Desktop"))
                {
                    Patterns = ["*.selritiax"],
                    MimeTypes = ["application/zip"]
                },
                new FilePickerFileType(UiText("Project.Type.Legacy"))
                {
                    Patterns = ["*.selritia"],
                    MimeTypes = ["application/json"]
                }
            ]
        });

        // The discard prompt comes after the picker. Dismissing the picker, or picking a file with
        // no local path, therefore never asks about unsaved changes.
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path
            || !await ConfirmDiscardUnsavedCadChangesAsync(viewModel))
        {
            return;
        }

        try { await viewModel.OpenCadProjectAsync(path, true); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void SaveCadProjectButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // The bool result is discarded here. Errors are still shown, because showErrorDialog keeps
        // its default of true inside SaveCadProjectAsync.
        await SaveCadProjectAsync(saveAs: false);
    }

    private async void SaveCadProjectAs_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        await SaveCadProjectAsync(saveAs: true);
    }

    /// <summary>
    /// Saves through the caller's storage provider and this page's own
    /// workspace view-model, without showing an error dialog.
    /// </summary>
    internal Task<bool> SaveForWindowCloseAsync(
        IStorageProvider storageProvider,
        Func<long, CancellationToken, Task<bool>>? confirmLarge)
    {
        // With showErrorDialog false, the exception filter below no longer matches, so failures
        // other than cancellation propagate to the window-close caller. The caller's storage
        // provider is used for the picker whenever a path must be chosen.
        return SaveCadProjectAsync(
            saveAs: false,
            showErrorDialog: false,
            ownerStorage: storageProvider,
            confirmLarge: confirmLarge);
    }

    /// <summary>
    /// Builds the save dialog's suggested file name. On macOS the picker
    /// receives the name without the extension; Windows/Linux keep the full
    /// name with its extension.
    /// </summary>
    internal static string SuggestSaveFileName(string baseName, string extension)
    {
        // The extension is passed with its leading dot, so the full name ends in dot plus
        // extension. This is exactly the suffix the macOS branch slices back off.
        string full = DesktopMultiItemOutput.SafeFileName(baseName, "." + extension);
        if (!OperatingSystem.IsMacOS())
        {
            return full;
        }

        // The slice drops extension.Length + 1 characters, the dot plus the extension. For
        // example, "Part.selritiax" with "selritiax" (8 characters) loses 9 characters and becomes
        // "Part".
        return full[..^(extension.Length + 1)];
    }

    /// <summary>
    /// Returns true only when the view-model's compressed save reports success. Every early exit, a
    /// dismissed picker and a cancellation return false.
    /// </summary>
    private async Task<bool> SaveCadProjectAsync(
        bool saveAs,
        bool showErrorDialog = true,
        IStorageProvider? ownerStorage = null,
        Func<long, CancellationToken, Task<bool>>? confirmLarge = null)
    {
        // With no workspace, or when CanSaveProject is false, false is returned before any gate or
        // picker is shown.
        if (Workspace is not { } viewModel || !viewModel.CadEditor.CanSaveProject)
        {
            return false;
        }

        // The Napkin Ring and bookmark gates run before the save file picker.
        if (!await viewModel.CadEditor.PassNapkinRingBatchGateAsync(
                CadEditorViewModel.NkrT("Design.NapkinRing.Target.Save"),
                true)
            || !await viewModel.CadEditor.PassBookmarkBatchGateAsync(
                    CadEditorViewModel.BmkT("Design.Bookmark.Target.Save"),
                    true)
            || !await viewModel.CadEditor.PassNapkinRingSaveGateAsync(
                    UiText(saveAs ? "Preset.SaveAs" : "Design.File.SaveSelritia"))
            || !await viewModel.CadEditor.PassBookmarkSaveGateAsync(
                    UiText(saveAs ? "Preset.SaveAs" : "Design.File.SaveSelritia")))
        {
            // Reached when any gate refuses. The || chain stops at the first refusal, so the gates
            // after it are never asked.
            return false;
        }

        // The template intent is captured here, before the picker awaits, and checked by
        // ValidateTemplateSaveIntent just before writing. A validation exception is handled
        // exactly like a save failure.
        TemplateSaveIntent templateSaveIntent =
            viewModel.CadEditor.CaptureTemplateSaveIntent();
        // A null path forces the picker. Save As always prompts, as does a project that
        // RequiresDesktopMigration or has no ProjectPath yet. Otherwise the current ProjectPath is
        // reused silently.
        string? path = saveAs || viewModel.CadEditor.RequiresDesktopMigration
            ? null
            : viewModel.CadEditor.ProjectPath;
        if (path is null)
        {
            // The window-close path supplies its own storage provider. Otherwise the page's
            // StorageProvider opens the picker.
            IStorageProvider storage = ownerStorage ?? StorageProvider;
            // The picker starts in the folder of the current project file when one exists. A
            // never-saved project, or a path without a directory part, gives no start location.
            IStorageFolder? suggestedFolder = viewModel.CadEditor.ProjectPath is { } currentPath
                && System.IO.Path.GetDirectoryName(currentPath) is { } currentDirectory
                ? await storage.TryGetFolderFromPathAsync(currentDirectory)
                : null;
            // The suggested name is the editor title reduced to a safe stem plus the selritiax
            // extension. On macOS, SuggestSaveFileName trims the extension back off.
            IStorageFile? file = await storage.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = UiText("FilePicker.SaveCadProject"),
                    SuggestedFileName = SuggestSaveFileName(
                        DesktopMultiItemOutput.SafeFileStem(
                            viewModel.CadEditor.EditorTitle),
                        "selritiax"),
                    DefaultExtension = "selritiax",
                    SuggestedStartLocation = suggestedFolder,
                    FileTypeChoices =
                    [
                        new FilePickerFileType(UiText("FilePicker.Type.CadProject"))
                        {
                            Patterns = ["*.selritiax"],
                            MimeTypes = ["application/zip"]
                        }
                    ]
                });
            // A dismissed picker, or a file without a local path, leaves path null, which the next
            // check turns into false.
            path = file?.TryGetLocalPath();
        }

        if (path is null)
        {
            return false;
        }

        try
        {
            viewModel.CadEditor.ValidateTemplateSaveIntent(templateSaveIntent);
            // A large-project confirmation from the caller replaces the page's own
            // ConfirmLargeProjectAsync when one is supplied. The view-model's bool is returned
            // unchanged.
            return await viewModel.SaveCompressedCadProjectAsync(
                path,
                confirmLarge ?? ConfirmLargeProjectAsync);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false without a dialog, whatever showErrorDialog is set to.
            return false;
        }
        catch (Exception exception) when (showErrorDialog)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Save"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
            return false;
        }
    }

    private async void ExportCadStlButton_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        // Without a workspace, or when manufacturing output cannot be used, the click does
        // nothing.
        if (Workspace is not { } viewModel
            || !viewModel.CadEditor.CanUseManufacturingOutput)
        {
            return;
        }

        try
        {
            // This handler writes no file. It asks the editor to prepare an output preview with
            // the ExportStl intent.
            await viewModel.CadEditor.PrepareCadOutputPreviewAsync(
                CadOutputIntent.ExportStl);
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

    private void CadPreview_OnContextMenuRequested(
        object? sender,
        WorkspaceContextMenuRequestedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel
            || sender is not Control anchor)
        {
            return;
        }

        CadEditorViewModel editor = viewModel.CadEditor;
        // Outside the assembly editor, a right click on an object selects it first. If that
        // selection lands on a design item, the design-item menu opens instead of the CAD menu.
        if (!editor.IsAssemblyEditor && eventArgs.ObjectId is { } objectId)
        {
            editor.SelectViewportObject(objectId);
            if (editor.IsDesignItemSelected)
            {
                ShowDesignItemContextMenu(anchor, editor);
                return;
            }
            // If the clicked object did not end up in the selection, no menu is shown at all.
            if (!editor.SelectedObjectIds.Contains(objectId))
            {
                return;
            }
        }

        // Reached in the assembly editor, for a click on empty space, or when the clicked object
        // is selected. The viewport never passes a group id.
        ShowCadContextMenu(
            anchor,
            editor,
            eventArgs.ObjectId, null);
    }

    private void CadObjectTree_OnItemContextRequested(
        object? sender,
        PpSelectionListItemContextRequestedEventArgs eventArgs)
    {
        if (eventArgs.Item is not CadObjectTreeItem item
            || Workspace is not { } viewModel)
        {
            return;
        }

        // A recent right press on a BREP node opens that node's menu on the
        // canonical formal-object tree row.
        if (_brepNodeRightPress is { } brepPress
            && Environment.TickCount64 - brepPress.ShowTick < 500)
        {
            // The recorded press is consumed as soon as it is checked, even when it resolves to
            // nothing, so it cannot redirect a later request.
            _brepNodeRightPress = null;
            if (ResolveBrepTreeNode(
                    viewModel.CadEditor,
                    brepPress.ObjectId,
                    brepPress.NodeId) is { } brepPair)
            {
                ShowBrepTreeNodeMenu(brepPair.Container, brepPair.Node);
                return;
            }
        }
        // Also cleared when the press is older than 500 ms, so a stale record never carries over.
        _brepNodeRightPress = null;

        Visual source = eventArgs.Source as Visual ?? this;
        // Without a usable recorded press, the request source's visual ancestry is searched. The
        // nearest control bound to a CadBrepTreeNode opens the Brep menu instead of the object
        // menu.
        if (source.GetSelfAndVisualAncestors()
                .OfType<Control>()
                .FirstOrDefault(candidate =>
                    candidate.DataContext is CadBrepTreeNode) is
            { } brepContainer
            && brepContainer.DataContext is CadBrepTreeNode brepNode)
        {
            ShowBrepTreeNodeMenu(brepContainer, brepNode);
            return;
        }

        // The sender anchors the menu when it is a Control. Otherwise the event's own anchor is
        // used, and the rectangle below is translated into that control's coordinates.
        Control anchor = sender as Control ?? eventArgs.Anchor;

        // The menu is placed relative to the invoking row's bounds.
        Rect? menuAnchorRectangle = eventArgs.Anchor
            .TranslatePoint(new Avalonia.Point(0, 0), anchor) is { } anchorOrigin
                ? new Rect(anchorOrigin, eventArgs.Anchor.Bounds.Size)
                : null;

        Guid? objectId = item.ObjectId;
        Guid? groupId = item.GroupId;
        if (item.IsItem && item.ItemId is { } itemId)
        {
            // Right-click on an owned item selects it and opens its item menu.
            viewModel.CadEditor.SelectDesignItem(itemId);
            ShowDesignItemContextMenu(anchor, viewModel.CadEditor, menuAnchorRectangle);
            return;
        }
        // Right-clicking a group selects the whole group. When the row carries no object id, the
        // first selected object is used as the menu's object id.
        if (groupId is { } sceneGroupId)
        {
            viewModel.CadEditor.SelectGroup(sceneGroupId);
            objectId ??= viewModel.CadEditor.SelectedObjectIds.FirstOrDefault();
        }
        else if (objectId is { } sceneObjectId)
        {
            // An object that is already selected only becomes the primary one, which keeps an
            // existing multi-selection. An unselected object goes through SelectObject instead.
            if (viewModel.CadEditor.SelectedObjectIds.Contains(sceneObjectId))
            {
                viewModel.CadEditor.SetPrimarySelectedObject(sceneObjectId);
            }
            else
            {
                viewModel.CadEditor.SelectObject(sceneObjectId);
            }
        }

        ShowCadContextMenu(
            anchor,
            viewModel.CadEditor,
            objectId,
            groupId,
            eventArgs.IsKeyboardInvocation,
            menuAnchorRectangle);
    }

    private void ToggleCadGroupExpandedButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Only rows bound to a CadObjectTreeItem that has a GroupId toggle anything. All other
        // clicks are ignored.
        if (sender is Control { DataContext: CadObjectTreeItem { GroupId: { } groupId } }
            && Workspace is { } viewModel)
        {
            viewModel.CadEditor.ToggleCadGroupExpanded(groupId);
        }
    }

    /// <summary>
    /// Records a right press on a Brep-node row together with the node's
    /// identity and the press time, so the following context request can open
    /// that node's menu.
    /// </summary>
    private void BrepTreeNode_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs eventArgs)
    {
        // Only a right-button press is recorded. Any other press returns early and leaves the
        // previous record as it was.
        if (eventArgs.GetCurrentPoint(this).Properties.PointerUpdateKind
                != Avalonia.Input.PointerUpdateKind.RightButtonPressed
            || eventArgs.Source is not Visual source)
        {
            return;
        }

        // The nearest ancestor bound to a CadBrepTreeNode supplies the object id, node id and
        // current tick. A right press outside any Brep row sets the record to null.
        _brepNodeRightPress = source.GetSelfAndVisualAncestors()
            .OfType<Control>()
            .FirstOrDefault(candidate => candidate.DataContext is CadBrepTreeNode) is
                { DataContext: CadBrepTreeNode pressedNode }
            ? (pressedNode.ObjectId, pressedNode.NodeId, Environment.TickCount64)
            : null;
    }

    /// <summary>
    /// Resolves a recorded Brep-node press back to its owning object and the
    /// canonical formal-keyed object row plus that exact node, independent of
    /// which tree instance raised the request.
    /// </summary>
    private (CadBrepTreeNode Node, Control Container)? ResolveBrepTreeNode(
        CadEditorViewModel editor,
        Guid objectId,
        string nodeId)
    {
        // An object id missing from ObjectTreeItems yields null. The caller then falls through to
        // its visual-ancestry search.
        CadObjectTreeItem? objectItem = editor.ObjectTreeItems.FirstOrDefault(
            item => item.ObjectId == objectId);
        if (objectItem is null)
        {
            return null;
        }

        // First throws InvalidOperationException when the node id is not among the object's
        // BrepNodes.
        CadBrepTreeNode node = objectItem.BrepNodes.First(
            candidate => candidate.NodeId == nodeId);
        // The row is always looked up in CadFormalObjectTree, whichever tree raised the event.
        // ContainerFromItem returns a nullable control.
        Control? container = CadFormalObjectTree.ContainerFromItem(objectItem);
        Control? nodeContainer = container?.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(candidate =>
                candidate.DataContext is CadBrepTreeNode candidateNode
                && candidateNode.NodeId == nodeId);
        // The anchor falls back from the exact node row, to the object row, to the formal tree
        // itself. A control is therefore always returned alongside the node.
        return (node, nodeContainer ?? container ?? CadFormalObjectTree);
    }

    /// <summary>
    /// Opens the context menu of a Brep node at the pointer, with Edit, Rebind
    /// and an unavailable Locate entry.
    /// </summary>
    private void ShowBrepTreeNodeMenu(Control source, CadBrepTreeNode node)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        CadEditorViewModel editor = viewModel.CadEditor;
        // The menu uses the workbench context-menu theme and opens at the pointer position rather
        // than against the row.
        PpContextMenu menu = new()
        {
            Theme = ResolveTheme("Pp.Theme.ContextMenu.Workbench"),
            Placement = PlacementMode.Pointer
        };
        AutomationProperties.SetAutomationId(menu, "Design.BrepTree.ContextMenu");
        AutomationProperties.SetName(menu, node.Title);

        AddContextMenuItem(
            menu, UiText("Brep.Tool.EditFeature"),
            editor.EditBrepTreeNodeCommand, true, node, "Design.BrepTree.Context.Edit");
        AddContextMenuItem(
            menu, UiText("Brep.Tree.Rebind"),
            editor.RebindBrepTreeNodeCommand, node.CanRebind, node, "Design.BrepTree.Context.Rebind");
        // Locate is given the edit command with false, where Edit passes true and Rebind passes
        // node.CanRebind.
        AddContextMenuItem(
            menu, UiText("Brep.Tree.Locate"),
            editor.EditBrepTreeNodeCommand, false, node, "Design.BrepTree.Context.Locate");
        // The last item is taken as the Locate entry just added. It receives a tooltip and
        // automation help text with the same unavailable message.
        if (menu.Items[menu.ItemCount - 1] is Control locate)
        {
            PpToolTip.SetTip(locate, UiText("Brep.Tree.LocateUnavailable"));
            AutomationProperties.SetHelpText(locate, UiText("Brep.Tree.LocateUnavailable"));
        }

        // The menu is assigned to the source control before opening, replacing any ContextMenu
        // that control already had.
        source.ContextMenu = menu;
        menu.Open(source);
    }
}
