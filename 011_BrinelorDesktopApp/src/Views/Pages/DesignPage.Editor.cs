/*
 * Builds and opens the popup menus of the design page's CAD editor: the right-click menu for an
 * object, a group or empty space, the file menu, and the reference-platform menu, plus the
 * handlers that import a mobile project and recover a project. ShowCadContextMenu creates a themed
 * PpContextMenu and PopulateCadContextMenu fills it, first making the clicked object part of the
 * selection so the selection commands act on it. Items are mostly bound to CadEditorViewModel
 * commands, and each gets an enabled flag computed while the menu is built, so every open reflects
 * the editor's state at that moment. A second click on the file or reference button closes the
 * menu kept in its field instead of building a new one. Import and recover pick a file, confirm
 * that unsaved changes may be discarded, then load through the editor and show any error except
 * cancellation.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Opens a freshly built context menu on the given control. Keyboard invocation drops the menu
    /// from the bottom-left of placementRect, while a mouse invocation opens it at the pointer.
    /// </summary>
    private void ShowCadContextMenu(
        Control source,
        CadEditorViewModel editor,
        Guid? requestedObjectId,
        Guid? requestedGroupId,
        bool isKeyboardInvocation = false,
        Avalonia.Rect? placementRect = null)
    {
        // The simple editor and the workbench editor use different menu themes.
        var menu = new PpContextMenu
        {
            Theme = ResolveTheme(editor.IsSimpleEditor
                ? "Pp.Theme.ContextMenu.SimpleObject"
                : "Pp.Theme.ContextMenu.Workbench"),
            Placement = isKeyboardInvocation ? PlacementMode.BottomEdgeAlignedLeft : PlacementMode.Pointer,
            PlacementRect = placementRect
        };
        // The items must be filled in before Open, because the menu is shown as it stands when
        // opened.
        PopulateCadContextMenu(menu, editor, requestedObjectId, requestedGroupId);
        // Setting source.ContextMenu replaces whatever menu that control carried before.
        source.ContextMenu = menu;
        menu.Open(source);
    }

    /// <summary>
    /// Picks one of four menus in priority order: a simple-editor object with no group gets the
    /// short simple menu; any group id gets the group menu; an object id gets the full object menu;
    /// with neither id, the empty-space menu. When both ids are given, the group menu wins. Each
    /// branch returns, so only one set of items is ever added.
    /// </summary>
    private void PopulateCadContextMenu(
        PpContextMenu menu,
        CadEditorViewModel editor,
        Guid? requestedObjectId,
        Guid? requestedGroupId)
    {
        // Clearing first lets a menu that already has items be refilled without duplicating them.
        menu.Items.Clear();
        // ??= keeps a theme the caller already set and only supplies the workbench theme when none
        // is set.
        menu.Theme ??= ResolveTheme("Pp.Theme.ContextMenu.Workbench");
        // With neither id, requestedGroupId is null, so the empty-space menu also takes the object
        // menu's accessible name.
        AutomationProperties.SetName(
            menu,
            requestedGroupId.HasValue
                ? UiText("Design.Context.GroupMenuName")
                : UiText("Design.Context.ObjectMenuName"));
        AutomationProperties.SetAutomationId(menu, "CadObjectContextMenu");

        // Only the simple editor takes this path, and only for an object clicked outside any
        // group.
        if (editor.IsSimpleEditor && requestedObjectId is { } objectId && requestedGroupId is null)
        {
            // If the clicked object is already selected, it becomes the primary object instead of
            // being passed to SelectObject, so the existing selection is not reselected. For
            // example, with A and B selected, right-clicking B makes B primary.
            if (editor.SelectedObjectIds.Contains(objectId))
                editor.SetPrimarySelectedObject(objectId);
            else
                editor.SelectObject(objectId);
            PopulateSimpleObjectMenu(menu, editor);
            return;
        }

        // Only the presence of the group id matters here. The id itself is passed to none of the
        // items, which act on the editor's current selection and active group.
        if (requestedGroupId is not null)
        {
            var renameGroup = CreateContextMenuItem(
                UiText("Design.Context.RenameGroup"),
                isEnabled: editor.HasActiveGroup && editor.CanEditSelection,
                automationId: "CadContextRenameGroup");
            // Rename runs through a click handler rather than a command. Its task is discarded, so
            // the handler returns at once.
            renameGroup.Click += (_, _) =>
            {
                _ = RequestRenameCadItemAsync();
            };
            menu.Items.Add(renameGroup);
            // The simple editor offers enter, arrange, duplicate and delete for a group. The
            // professional editor offers duplicate, lock and ungroup instead.
            if (editor.IsSimpleEditor)
            {
                AddContextMenuItem(menu, UiText("Design.Simple.EnterGroup"), editor.EnterSimpleGroupCommand, editor.CanEditSelection, automationId: "CadContextEnterGroup");
                AddContextMenuSeparator(menu);
                // Drop and center depend on CanArrangeSelection, while the editing items depend on
                // CanEditSelection.
                AddContextMenuItem(menu, UiText("Slicing.Context.DropToBed"), editor.DropCadSelectionToPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextDrop");
                AddContextMenuItem(menu, UiText("Slice.Center"), editor.CenterCadSelectionOnPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextCenter");
                AddContextMenuSeparator(menu);
                AddContextMenuItem(menu, UiText("Design.Ungroup"), editor.UngroupCadSelectionCommand, editor.CanUngroupSelection, automationId: "CadContextUngroupActiveGroup");
                AddContextMenuItem(menu, UiText("Design.DuplicateGroup"), editor.DuplicateCadGroupCommand, editor.CanEditSelection, automationId: "CadContextDuplicateGroup");
                AddContextMenuItem(menu, UiText("Common.Delete"), editor.DeleteCadObjectCommand, editor.CanEditSelection, automationId: "CadContextDelete");
            }
            else
            {
                // In the professional menu these two items are enabled by the existence of an
                // active group rather than by CanEditSelection.
                AddContextMenuItem(menu, UiText("Design.DuplicateGroup"), editor.DuplicateCadGroupCommand, editor.HasActiveGroup, automationId: "CadContextDuplicateGroup");
                // The header text comes from the editor as it stands when the menu is built, so it
                // matches the group's current lock state.
                AddContextMenuItem(menu, editor.GroupLockActionText, editor.ToggleCadGroupLockCommand, editor.HasActiveGroup, automationId: "CadContextToggleGroupLock");
                AddContextMenuSeparator(menu);
                AddContextMenuItem(menu, UiText("Design.Ungroup"), editor.UngroupCadSelectionCommand, editor.CanUngroupSelection, automationId: "CadContextUngroupActiveGroup");
            }
            return;
        }

        // The full object menu selects the clicked object by the same rule as the simple branch,
        // then lists transform, arrange, state, copy, align, grouping, boolean and delete items.
        if (requestedObjectId is { } shapeId)
        {
            if (editor.SelectedObjectIds.Contains(shapeId))
                editor.SetPrimarySelectedObject(shapeId);
            else
                editor.SelectObject(shapeId);
            AddContextMenuItem(menu, UiText("Common.Move"), editor.UseCadMoveToolCommand, editor.CanTransformSelection, automationId: "CadContextMove");
            AddContextMenuItem(menu, UiText("Common.Rotate"), editor.UseCadRotateToolCommand, editor.CanTransformSelection, automationId: "CadContextRotate");
            AddContextMenuItem(menu, UiText("Common.Scale"), editor.UseCadScaleToolCommand, editor.CanTransformSelection, automationId: "CadContextScale");
            AddContextMenuSeparator(menu);
            AddContextMenuItem(menu, UiText("Design.Context.CenterOnPlatform"), editor.CenterCadSelectionOnPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextCenter");
            AddContextMenuItem(menu, UiText("Slicing.Context.DropToBed"), editor.DropCadSelectionToPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextDrop");
            AddContextMenuItem(menu, UiText("Design.SnapBelow"), editor.SnapCadSelectionBelowCommand, editor.CanEditSelection, automationId: "CadContextSnapBelow");
            AddContextMenuSeparator(menu);
            // Visibility and lock headers are also read from the editor at build time, and each
            // has its own enable flag.
            AddContextMenuItem(menu, editor.VisibilityActionText, editor.ToggleCadVisibilityCommand, editor.CanToggleSelectedVisibility, automationId: "CadContextVisibility");
            AddContextMenuItem(menu, editor.LockActionText, editor.ToggleCadLockCommand, editor.CanToggleSelectedLock, automationId: "CadContextLock");
            AddContextMenuItem(menu, UiText("Common.Duplicate"), editor.DuplicateCadObjectCommand, editor.CanEditSelection, automationId: "CadContextDuplicate");
            AddContextMenuItem(menu, UiText("Design.RepeatTransform"), editor.RepeatCadTransformCommand, editor.CanEditSelection, automationId: "CadContextRepeat");
            AddContextMenuItem(menu, UiText("Design.DuplicateRepeat"), editor.DuplicateAndRepeatCadTransformCommand, editor.CanEditSelection, automationId: "CadContextDuplicateRepeat");
            // The three mirror items share one command. The fifth argument, "X", "Y" or "Z", is
            // passed to it as the axis, and the last argument is the automation id.
            AddContextMenuItem(menu, UiText("Design.MirrorX"), editor.MirrorCadSelectionCommand, editor.CanEditSelection, "X", "CadContextMirrorX");
            AddContextMenuItem(menu, UiText("Design.MirrorY"), editor.MirrorCadSelectionCommand, editor.CanEditSelection, "Y", "CadContextMirrorY");
            AddContextMenuItem(menu, UiText("Design.MirrorZ"), editor.MirrorCadSelectionCommand, editor.CanEditSelection, "Z", "CadContextMirrorZ");
            AddContextMenuItem(menu, UiText("Design.SaveAsMyShape"), editor.SaveCadSelectionAsCustomShapeCommand, editor.CanSaveCustomShape, automationId: "CadContextSaveMyShape");
            AddContextMenuItem(menu, UiText("Design.Context.EditTemplateInstance"), editor.EditTemplateInstanceCommand, editor.CanEditTemplateInstance, automationId: "CadContextEditTemplateInstance");
            // Alignment of a multi-selection along each axis: to the selection's bounds, or to the
            // primary object ("axis:position", as TryParseAlignment reads it).
            if (editor.IsMultiSelection)
            {
                AddContextMenuSeparator(menu);
                // Three axes times three positions give nine items. For example, axis Y with
                // position Maximum gives the text key Design.Align.Y.Maximum, the parameter
                // "Y:Maximum" and the automation id CadContextAlign.Y.Maximum.
                foreach (var axis in new[] { "X", "Y", "Z" })
                    foreach (var position in new[] { "Minimum", "Center", "Maximum" })
                        AddContextMenuItem(menu, UiText($"Design.Align.{axis}.{position}"), editor.AlignCadSelectionCommand, editor.CanEditSelection, $"{axis}:{position}", $"CadContextAlign.{axis}.{position}");
                // Aligning to the primary object always passes Center as the position, giving
                // three more items: X:Center, Y:Center and Z:Center.
                foreach (var axis in new[] { "X", "Y", "Z" })
                    AddContextMenuItem(menu, UiText($"Design.AlignToPrimary.{axis}"), editor.AlignCadToPrimaryCommand, editor.CanEditSelection, $"{axis}:Center", $"CadContextAlignToPrimary.{axis}");
            }
            AddContextMenuSeparator(menu);
            AddContextMenuItem(menu, UiText("Design.Group"), editor.GroupCadSelectionCommand, editor.CanGroupSelection, automationId: "CadContextGroup");
            AddContextMenuItem(menu, UiText("Design.Ungroup"), editor.UngroupCadSelectionCommand, editor.CanUngroupSelection, automationId: "CadContextUngroup");
            // Boolean operations need at least two selected objects, so with one object the
            // section and its separator are left out. AddBooleanContextMenuItem receives the
            // editor to set up each item.
            if (editor.SelectionCount >= 2)
            {
                AddContextMenuSeparator(menu);
                AddBooleanContextMenuItem(menu, editor, BooleanOperationKind.Union, UiText("Design.Context.BooleanUnion"), "CadContextBooleanUnion");
                AddBooleanContextMenuItem(menu, editor, BooleanOperationKind.Subtract, UiText("Design.Context.BooleanSubtract"), "CadContextBooleanSubtract");
                AddBooleanContextMenuItem(menu, editor, BooleanOperationKind.Intersect, UiText("Design.Context.BooleanIntersect"), "CadContextBooleanIntersect");
            }
            AddContextMenuSeparator(menu);
            AddContextMenuItem(menu, UiText("Common.Delete"), editor.DeleteCadObjectCommand, editor.CanEditSelection, automationId: "CadContextDelete");
            return;
        }

        // Paste needs both something to paste and permission to add an ordinary shape.
        AddContextMenuItem(menu, UiText("Design.Clipboard.Paste"), editor.PasteCadSelectionCommand, editor.CanPasteCadSelection && editor.CanAddOrdinaryShape, automationId: "CadContextPaste");
        AddContextMenuItem(menu, UiText("Common.SelectAll"), editor.SelectAllCadObjectsCommand, editor.CanSelectActiveDocument, automationId: "CadContextSelectAll");
        if (editor.IsSimpleEditor)
        {
            AddContextMenuSeparator(menu);
            // The add items share AddCadShapeCommand and pass a shape key as the parameter:
            // basic.box, basic.cylinder or basic.text.
            AddContextMenuItem(menu, UiText("Design.Simple.AddBox"), editor.AddCadShapeCommand, editor.CanAddOrdinaryShape, "basic.box", "CadContextAddBox");
            AddContextMenuItem(menu, UiText("Design.Simple.AddCylinder"), editor.AddCadShapeCommand, editor.CanAddOrdinaryShape, "basic.cylinder", "CadContextAddCylinder");
            AddContextMenuItem(menu, UiText("Design.Simple.AddText"), editor.AddCadShapeCommand, editor.CanAddOrdinaryShape, "basic.text", "CadContextAddText");
            AddContextMenuSeparator(menu);
            AddContextMenuItem(menu, UiText("Design.Simple.ShowAll"), editor.ShowAllCadObjectsCommand, editor.CanEditActiveDocument, automationId: "CadContextShowAll");
            AddContextMenuItem(menu, UiText("Design.Simple.SelectLooseHoles"), editor.SelectSimpleLooseHolesCommand, editor.CanSelectActiveDocument, automationId: "CadContextSelectLooseHoles");
        }
        else
        {
            AddContextMenuItem(menu, UiText("Design.Context.SetWorkplane"), editor.UseCadWorkplaneToolCommand, editor.CanEditActiveDocument, automationId: "CadContextWorkplane");
            AddContextMenuItem(menu, UiText("Design.ResetWorkplane"), editor.ResetCadWorkplaneCommand, editor.CanEditActiveDocument, automationId: "CadContextResetWorkplane");
            // The select tool and the dimensions toggle are always enabled, whatever the document
            // state.
            AddContextMenuItem(menu, UiText("Common.Select"), editor.UseCadSelectToolCommand, true, automationId: "CadContextSelectTool");
            AddContextMenuItem(menu, UiText("Design.View.Dimensions"), editor.ToggleViewportDimensionsCommand, true, automationId: "CadContextDimensions");
            AddContextMenuSeparator(menu);
            AddContextMenuItem(menu, UiText("Design.Item.New"), editor.CreateDesignItemCommand, editor.CanModifyFormalDocument, automationId: "CadContextNewItem");
            AddContextMenuItem(menu, UiText("Design.Item.EndEdit"), editor.EndDesignItemEditCommand, editor.HasActiveDesignItemContext, automationId: "CadContextEndItemEdit");
            // Fit is a plain click handler. Workspace is checked again when it is clicked, since
            // the menu may be used after the page has lost its workspace.
            var fitButton = CreateContextMenuItem(UiText("Common.FitAll"), automationId: "CadContextFit");
            fitButton.Click += (_, _) =>
            {
                if (Workspace is not null) FitCadCameraAndSynchronizeCube();
            };
            menu.Items.Add(fitButton);
        }
    }

    /// <summary>
    /// Fills the short simple-editor object menu. It expects the caller to have already selected
    /// the clicked object, because every item acts on the selection.
    /// </summary>
    private void PopulateSimpleObjectMenu(PpContextMenu menu, CadEditorViewModel editor)
    {
        AddContextMenuItem(menu, UiText("Design.Clipboard.Copy"), editor.CopyCadSelectionCommand, editor.CanCopyCadSelection, automationId: "CadContextCopy");
        AddContextMenuItem(menu, UiText("Common.Move"), editor.UseCadMoveToolCommand, editor.CanTransformSelection, automationId: "CadContextMove");
        AddContextMenuItem(menu, UiText("Common.Rotate"), editor.UseCadRotateToolCommand, editor.CanTransformSelection, automationId: "CadContextRotate");
        AddContextMenuItem(menu, UiText("Common.Scale"), editor.UseCadScaleToolCommand, editor.CanTransformSelection, automationId: "CadContextScale");
        AddContextMenuSeparator(menu);
        AddContextMenuItem(menu, UiText("Slicing.Context.DropToBed"), editor.DropCadSelectionToPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextDrop");
        AddContextMenuItem(menu, UiText("Slice.Center"), editor.CenterCadSelectionOnPlatformCommand, editor.CanArrangeSelection, automationId: "CadContextCenter");
        AddContextMenuSeparator(menu);
        // Solid and hole share one command, with the role name passed as the parameter.
        AddContextMenuItem(menu, UiText("Design.MakeSolid"), editor.SetCadSelectionRoleCommand, editor.CanEditSelection, "Solid", "CadContextSolid");
        AddContextMenuItem(menu, UiText("Design.MakeHole"), editor.SetCadSelectionRoleCommand, editor.CanEditSelection, "Hole", "CadContextHole");
        AddContextMenuSeparator(menu);
        AddContextMenuItem(menu, UiText("Design.Group"), editor.GroupCadSelectionCommand, editor.CanGroupSelection, automationId: "CadContextGroup");
        // Align also needs a multi-selection, so it is disabled when only one object is selected.
        AddContextMenuItem(menu, UiText("Design.Align"), editor.ToggleAlignInteractionCommand, editor.CanArrangeSelection && editor.IsMultiSelection, automationId: "CadContextAlign");
        AddContextMenuItem(menu, UiText("Slice.Mirror"), editor.ToggleMirrorInteractionCommand, editor.CanTransformSelection, automationId: "CadContextMirror");
        AddContextMenuSeparator(menu);
        AddContextMenuItem(menu, UiText("Common.Duplicate"), editor.DuplicateCadObjectCommand, editor.CanEditSelection, automationId: "CadContextDuplicate");
        AddContextMenuItem(menu, UiText("Design.SaveAsMyShape"), editor.SaveCadSelectionAsCustomShapeCommand, editor.CanSaveCustomShape, automationId: "CadContextSaveMyShape");
        AddContextMenuItem(menu, UiText("Design.Context.EditTemplateInstance"), editor.EditTemplateInstanceCommand, editor.CanEditTemplateInstance, automationId: "CadContextEditTemplateInstance");
        AddContextMenuItem(menu, editor.VisibilityActionText, editor.ToggleCadVisibilityCommand, editor.CanToggleSelectedVisibility, automationId: "CadContextVisibility");
        AddContextMenuItem(menu, UiText("Common.Delete"), editor.DeleteCadObjectCommand, editor.CanEditSelection, automationId: "CadContextDelete");
    }

    /// <summary>
    /// Does nothing unless the sender is a Control and a workspace is present.
    /// </summary>
    private void CadFileMenuButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (sender is not Control source || Workspace is not { } viewModel)
            return;
        // A click while the file menu is open closes it instead of opening a second one.
        if (_fileContextMenu?.IsOpen == true)
        {
            _fileContextMenu.Close();
            return;
        }

        // The menu opens below the button, aligned to its right edge, and asks the window manager
        // for no shadow.
        var menu = new PpContextMenu
        {
            Theme = ResolveTheme(viewModel.CadEditor.IsSimpleEditor
                ? "Pp.Theme.ContextMenu.SimpleFile"
                : "Pp.Theme.ContextMenu.File"),
            Placement = PlacementMode.BottomEdgeAlignedRight,
            WindowManagerAddShadowHint = false
        };
        // The menu is kept in the field before it opens so the next click can find and close it.
        _fileContextMenu = menu;
        AutomationProperties.SetName(menu, UiText("Design.Context.FileMenuName"));
        AutomationProperties.SetAutomationId(menu, "CadFileContextMenu");

        // New and Open are always enabled. Save and Save As follow CanSaveProject.
        AddFileMenuItem(menu, UiText("Design.File.New"), "CadFileNew", StartNewCadDesignButton_OnClick, true);
        AddFileMenuItem(menu, UiText("Design.File.OpenSelritia"), "CadFileOpen", OpenCadProjectButton_OnClick, true);
        AddFileMenuItem(menu, UiText("Design.File.SaveSelritia"), "CadFileSave", SaveCadProjectButton_OnClick, viewModel.CadEditor.CanSaveProject);
        AddFileMenuItem(menu, UiText("Preset.SaveAs"), "CadFileSaveAs", SaveCadProjectAs_OnClick, viewModel.CadEditor.CanSaveProject);
        AddContextMenuSeparator(menu);
        AddFileMenuItem(menu, UiText("Project.Mobile.Import"), "CadFileImportMobile", ImportMobileProject_OnClick, true);
        // Importing a 3MF adds shapes, so it uses the same CanAddOrdinaryShape flag as paste and
        // add.
        AddFileMenuItem(menu, UiText("FilePicker.Import3mf"), "CadFileImport3mf", ImportCadThreeMf_OnClick, viewModel.CadEditor.CanAddOrdinaryShape);
        AddContextMenuSeparator(menu);
        AddFileMenuItem(menu, UiText("Design.File.ExportStl"), "CadFileExportStl", ExportCadStlButton_OnClick, viewModel.CadEditor.CanUseManufacturingOutput);
        // OBJ and GLB export appear only in the professional editor. STL and 3MF appear in both
        // editors, and all four exports are gated by CanUseManufacturingOutput.
        if (viewModel.CadEditor.IsProfessionalEditor)
            AddFileMenuItem(menu, UiText("Design.File.ExportObj"), "CadFileExportObj", ExportCadObjButton_OnClick, viewModel.CadEditor.CanUseManufacturingOutput);
        AddFileMenuItem(menu, UiText("Design.File.Export3mf"), "CadFileExport3mf", ExportCad3mfButton_OnClick, viewModel.CadEditor.CanUseManufacturingOutput);
        if (viewModel.CadEditor.IsProfessionalEditor)
            AddFileMenuItem(menu, UiText("Design.File.ExportGlb"), "CadFileExportGlb", ExportCadGlbButton_OnClick, viewModel.CadEditor.CanUseManufacturingOutput);
        AddContextMenuSeparator(menu);
        AddFileMenuItem(menu, viewModel.CadEditor.MobileSourceCopyMenuText, "CadFileSourceCopy", SourceCopy_OnClick, viewModel.CadEditor.CanExportMobileSourceProject);
        AddFileMenuItem(menu, UiText("Project.Mobile.LegacyExport"), "CadFileCompatibilityCopy", CompatibilityCopy_OnClick, viewModel.CadEditor.CanExportMobileProject);
        // Items without a click method of their own run an editor command with a null parameter
        // from a lambda.
        AddFileMenuItem(menu, UiText("Design.Mode.ConvertAction"), "CadFileConvertToMeshes", (_, _) => viewModel.CadEditor.RequestSimpleConversionCommand.Execute(null), viewModel.CadEditor.CanRequestSimpleConversion);
        AddContextMenuSeparator(menu);
        // The design record command is awaited through ExecuteAsync inside an async lambda, since
        // the handler delegate returns void.
        AddFileMenuItem(menu, UiText("Project.DesignRecord"), "CadFileDesignRecord", async (_, _) => await viewModel.CadEditor.OpenDesignArchiveCommand.ExecuteAsync(null), true);
        AddFileMenuItem(menu, UiText("Project.Recover"), "CadFileRecover", RecoverProject_OnClick, true);
        AddFileMenuItem(menu, UiText("Design.Record.Title"), "CadFileRecordEditor", (_, _) => viewModel.CadEditor.OpenRecordEditorCommand.Execute(null), viewModel.CadEditor.CanEditActiveDocument);
        if (viewModel.CadEditor.IsProfessionalEditor)
            AddFileMenuItem(menu, UiText("Design.Dsl.Title"), "CadFileDesignDsl", (_, _) => viewModel.CadEditor.OpenDesignDslCommand.Execute(null), viewModel.CadEditor.CanOpenDesignDsl);
        // Coordinate migration is added only when the editor allows it, rather than shown
        // disabled.
        if (viewModel.CadEditor.CanMigrateLegacyCoordinates)
            AddFileMenuItem(menu, UiText("Design.Coordinates.Migrate"), "CadFileCoordinateMigration", (_, _) => viewModel.CadEditor.OpenCoordinateMigrationCommand.Execute(null), true);
        // A document whose stored coordinates could be read either way asks which reading holds.
        if (viewModel.CadEditor.RequiresLegacyCoordinateInterpretation)
        {
            // Either answer changes the document, so both need CanModifyFormalDocument.
            AddFileMenuItem(menu, UiText("Cad.Coordinates.UseCentered"), "CadFileUseCenteredCoordinates", (_, _) => viewModel.CadEditor.UseCenteredCoordinatesCommand.Execute(null), viewModel.CadEditor.CanModifyFormalDocument);
            AddFileMenuItem(menu, UiText("Cad.Coordinates.Positive"), "CadFileUseLegacyCoordinates", (_, _) => viewModel.CadEditor.UseLegacyPositiveCoordinatesCommand.Execute(null), viewModel.CadEditor.CanModifyFormalDocument);
        }
        // The switch to professional mode is offered only outside the professional editor.
        if (!viewModel.CadEditor.IsProfessionalEditor)
        {
            AddContextMenuSeparator(menu);
            // The item sets SelectedEditorMode to the second entry of EditorModeOptions, and it is
            // enabled by CanSwitchEditorMode.
            AddFileMenuItem(menu, UiText("Design.Mode.Professional"), "Design.Simple.File.Professional", (_, _) => viewModel.CadEditor.SelectedEditorMode = viewModel.CadEditor.EditorModeOptions[1], viewModel.CadEditor.CanSwitchEditorMode);
        }

        source.ContextMenu = menu;
        menu.Open(source);
    }

    /// <summary>
    /// Builds the reference-platform menu with the same toggle rule as the file menu, using its own
    /// field.
    /// </summary>
    private void CadReferenceMenuButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (sender is not Control source || Workspace is not { } viewModel)
            return;
        if (_referenceContextMenu?.IsOpen == true)
        {
            _referenceContextMenu.Close();
            return;
        }

        var editor = viewModel.CadEditor;
        var menu = new PpContextMenu
        {
            Theme = ResolveTheme("Pp.Theme.ContextMenu.WorkbenchFit"),
            Placement = PlacementMode.BottomEdgeAlignedRight,
            WindowManagerAddShadowHint = false
        };
        _referenceContextMenu = menu;
        AutomationProperties.SetName(menu, UiText("Design.DesignReferencePlatform"));
        AutomationProperties.SetAutomationId(menu, "CadReferenceContextMenu");

        // The first two items are disabled rows with empty handlers. They only show the current
        // design reference and the slicing target.
        AddFileMenuItem(menu, editor.DesignReferenceSummary, "CadReferenceMenu.Current", (_, _) => { }, false);
        AddFileMenuItem(menu, editor.SlicingTargetSummary, "CadReferenceMenu.Target", (_, _) => { }, false);
        // The sync item appears only when the design reference and the slicing target differ.
        if (editor.HasReferenceMismatch)
            AddFileMenuItem(menu, UiText("Design.SyncReferenceName"), "CadReferenceMenu.Sync", (_, _) => editor.SyncReferenceToSlicingTargetCommand.Execute(null), editor.CanModifyFormalDocument);

        // Every option shares this flag, read once before the loop.
        var enabled = editor.CanModifyFormalDocument;
        string? previousGroup = null;
        // The loop runs over an array copy of the options, taken now.
        foreach (var option in editor.ReferenceWorkspaceOptions.ToArray())
        {
            // Options are grouped as printer profiles, custom options with a width (standard
            // sizes), and everything else, which gets the empty key and no header.
            var group = option.Mode switch
            {
                CadReferenceWorkspaceMode.PrinterProfile => "Design.ReferenceMenu.Printers",
                CadReferenceWorkspaceMode.Custom when option.Width is not null => "Design.ReferenceMenu.StandardSizes",
                _ => ""
            };
            // A separator, and a header when one exists, is added each time the group key changes.
            // Because previousGroup starts as null, the first option always gets a separator. For
            // example, the options printer P1, printer P2, a 100-wide custom option and a custom
            // option without width give: separator, Printers header, P1, P2, separator, Standard
            // sizes header, the 100-wide option, separator, the last option. If groups alternate,
            // their headers repeat.
            if (group != previousGroup)
            {
                AddContextMenuSeparator(menu);
                if (group.Length > 0)
                    AddFileMenuItem(menu, UiText(group), $"CadReferenceMenu.Group.{option.Mode}", (_, _) => { }, false);
                previousGroup = group;
            }

            // The active option is found by object identity, not equality, and gets a check-mark
            // prefix.
            var active = ReferenceEquals(option, editor.SelectedReferenceWorkspaceOption);
            AddFileMenuItem(
                menu,
                (active ? "✓ " : "") + editor.ReferenceOptionLabel(option),
                "CadReferenceMenu." + option.StableKey,
                (_, _) => editor.SelectedReferenceWorkspaceOption = option,
                enabled && option.IsAvailable);
        }

        source.ContextMenu = menu;
        menu.Open(source);
    }

    /// <summary>
    /// Unlike the command-bound items, this helper wires a click handler directly and takes the
    /// enabled state as a plain flag.
    /// </summary>
    private void AddFileMenuItem(
        PpContextMenu menu,
        string header,
        string automationId,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> clickHandler,
        bool isEnabled)
    {
        var item = CreateContextMenuItem(header, isEnabled: isEnabled, automationId: automationId);
        item.Click += clickHandler;
        menu.Items.Add(item);
    }

    /// <summary>
    /// Imports a legacy mobile project as a copy. The picker allows one file of the legacy type
    /// only.
    /// </summary>
    private async void ImportMobileProject_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
            return;
        var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("Project.Mobile.Import"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(UiText("Project.Type.Legacy")) { Patterns = ["*.selritia"] }]
        });
        // The path is null when the picker is cancelled or the chosen item has no local path.
        var path = selected.FirstOrDefault()?.TryGetLocalPath();
        // The discard prompt comes only after a file is chosen, so cancelling the picker never
        // asks about unsaved changes.
        if (path is null || !await ConfirmDiscardUnsavedCadChangesAsync(viewModel))
            return;
        try
        {
            // importCopy: true tells the loader to treat the file as an import copy.
            await viewModel.CadEditor.LoadProjectAsync(path, importCopy: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is formatted with the texts of the current UI language and shown
            // in an error dialog.
            await ShowErrorAsync(UiText("Dialog.Error.Open"), Services.DesktopErrorPresentation.Format(exception, Services.ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Lets the user reopen a project, starting the picker in the recovery store's folder.
    /// </summary>
    private async void RecoverProject_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
            return;
        // When that folder cannot be resolved, the result is null and the picker opens at its
        // default location.
        var recoveryDirectory = await StorageProvider.TryGetFolderFromPathAsync(new DesktopProjectRecoveryStore().DirectoryPath);
        var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("Project.Recover"),
            AllowMultiple = false,
            SuggestedStartLocation = recoveryDirectory,
            FileTypeFilter = [new FilePickerFileType(UiText("FilePicker.Type.CadProject")) { Patterns = ["*.selritiax", "*.selritia"] }]
        });
        var path = selected.FirstOrDefault()?.TryGetLocalPath();
        if (path is null || !await ConfirmDiscardUnsavedCadChangesAsync(viewModel))
            return;
        try
        {
            // recover: true loads the file in recovery mode. Errors are handled as in the import.
            await viewModel.CadEditor.LoadProjectAsync(path, recover: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Open"), Services.DesktopErrorPresentation.Format(exception, Services.ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
