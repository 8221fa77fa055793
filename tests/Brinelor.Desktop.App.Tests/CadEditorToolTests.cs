/*
 * Drives the design page of the shared headless app with mouse clicks. Each test starts a new
 * empty design in the professional editor and adds shapes from the library through the review
 * panel. It then checks the editor view model after a feature edit, an inspector edit, a custom
 * shape, item mirroring and resizing, or view strip toggles. Controls are found by Name or
 * automation id through Named. Click waits until a control is visible, enabled and laid out before
 * pressing its centre. Waits use the RunUntil helpers imported from AppStartTests, since UI and
 * editor work finish on later dispatcher passes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The design editor's feature editor and custom shapes, driven through the page.</summary>
public sealed class CadEditorToolTests(HeadlessApp app)
{
    [Fact]
    public void FeatureTree_BoxNodeOpened_TypedSizeIsPreviewedAndApplied_AnOutOfRangeOneRefused() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        // The box's tree row shows its feature; a click opens it in the feature editor.
        PpButton? node = null;
        // A tree row is the button whose automation id equals its entry's AutomationId; the loop
        // repeats until the tree has produced one.
        RunUntil(() => (node = page.GetVisualDescendants().OfType<PpButton>().FirstOrDefault(button =>
            button.DataContext is CadFeatureTreeEntry entry && AutomationProperties.GetAutomationId(button) == entry.AutomationId)) is not null);
        Click(node!);
        RunUntil(() => Named<PpFloatingPanel>(page, "CadFeaturePanel").IsEffectivelyVisible);
        PpNumericEditor? size = null;
        // The sizeX parameter's editor is waited for among visible numeric editors, since the
        // panel fills after it opens.
        RunUntil(() => (size = page.GetVisualDescendants().OfType<PpNumericEditor>().FirstOrDefault(field =>
            field.IsEffectivelyVisible && field.DataContext is CadFeatureParameterItem { Definition.Name: "sizeX" })) is not null);

        // -5 is expected to be refused: preview sets an error text and leaves nothing to apply.
        size!.DraftText = "-5";
        Click(Named<PpButton>(page, "CadFeaturePreview"));
        Assert.False(string.IsNullOrEmpty(size.ErrorText));
        Assert.False(editor.CanApplyManualCommand);
        // 30 is then accepted, and the preview makes Apply available.
        size.DraftText = "30";
        Click(Named<PpButton>(page, "CadFeaturePreview"));
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadFeatureApply"));

        RunUntil(() => !editor.IsFeatureEditorOpen && !editor.IsManualCommandActive);
        // The single box's X size is compared with 30 to 3 decimal places.
        Assert.Equal(30, Assert.Single(editor.Objects).Transform.Size.X, 3);
    });

    [Fact]
    public void CustomShape_SavedFromTheObjectMenu_IsInsertedAsANewItem() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        var tree = Named<PpSelectionList>(page, "CadFormalObjectTree");
        // The first row tied to an object rather than an item; the right click opens the tree's
        // context menu for it.
        var row = tree.GetVisualDescendants().OfType<ListBoxItem>().First(item => item.DataContext is CadObjectTreeItem { ObjectId: not null });
        Click(row, button: MouseButton.Right);
        var save = Assert.IsType<PpContextMenu>(tree.ContextMenu).Items.OfType<PpContextMenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "CadContextSaveMyShape");
        Click(save);
        // The wait ends once a custom shape is selected, which the insert button below works on.
        RunUntil(() => editor.SelectedCustomShape is not null);

        Click(Named<PpButton>(page, "CadShowMyShapes"));
        Click(Named<PpButton>(page, "CadCustomShapeInsertAsNewItem"));
        RunUntil(() => !editor.IsBusy && editor.Objects.Count == 2);
        // The inserted copy is the saved box, in an item of its own.
        Assert.Equal(editor.Objects[0].Transform.Size, editor.Objects[1].Transform.Size);
        Assert.NotEqual(editor.Objects[0].ItemId, editor.Objects[1].ItemId);
        // Switches the library back to the standard shapes, where AddShape looks for its buttons.
        Click(Named<PpButton>(page, "CadShowShapes"));
    });

    [Fact]
    public void ProfessionalInspector_TypedBoxSize_IsAppliedThroughTheReviewPanel() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        // The item's row, then the box's title line in the tree: the inspector shows the box.
        var tree = Named<PpSelectionList>(page, "CadFormalObjectTree");
        Click(tree.GetVisualDescendants().OfType<ListBoxItem>().First(row => row.DataContext is CadObjectTreeItem { IsItem: true }));
        var box = Assert.Single(editor.Objects).Name;
        Click(tree.GetVisualDescendants().OfType<TextBlock>().First(text => text.DataContext is CadObjectTreeItem { ObjectId: not null } && text.Text == box));
        var size = Named<PpNumericEditor>(page, "CadInspectorSizeX");
        // A newly added box is 30 wide in X, so this waits until the inspector shows it.
        RunUntil(() => size.Value == 30);

        size.DraftText = "40";
        // Committing the draft makes a pending change that is confirmed with Apply in the review
        // panel.
        Assert.True(size.TryCommit());
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        Assert.Equal(40, Assert.Single(editor.Objects).Transform.Size.X, 3);
    });

    [Fact]
    public void ProfessionalInspector_ShapeJustAdded_ShowsItsNameAndSize() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        // Nothing selected before: the added box becomes the selection, and the inspector shows it at once.
        AddShape(page, editor, "basic.box");
        Assert.Equal(Assert.Single(editor.Objects).Name, page.GetVisualDescendants().OfType<PpTextField>()
            .Single(field => field.InputAutomationId == "CadInspectorName").Text);
        Assert.Equal(30, Named<PpNumericEditor>(page, "CadInspectorSizeX").Value);
    });

    [Fact]
    public void DesignItem_CreatedFromTheEmptySpaceMenu_IsMirroredAndResizedAfterConversion() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        // A right click on the empty viewport (off its middle, where the start hint is): New item, then a box into it.
        var viewport = page.GetVisualDescendants().OfType<ModelWorkspacePreviewControl>().First(control => control.IsEffectivelyVisible);
        // TranslatePoint maps a point one sixth across and two thirds down the viewport into the
        // window coordinates the mouse events take.
        var empty = viewport.TranslatePoint(new Point(viewport.Bounds.Width / 6, viewport.Bounds.Height * 2 / 3), app.Window)!.Value;
        app.Window.MouseDown(empty, MouseButton.Right);
        app.Window.MouseUp(empty, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Click(Assert.IsType<PpContextMenu>(viewport.ContextMenu).Items.OfType<PpContextMenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "CadContextNewItem"));
        // The new item becomes the selected design item, and the box added next lands in it.
        var itemId = Assert.IsType<Guid>(editor.SelectedDesignItemId);
        AddShape(page, editor, "basic.box");
        Assert.Equal(itemId, Assert.Single(editor.Objects).ItemId);
        // Shapes come as a feature program; File → Convert to simple meshes allows direct edits.
        editor.RequestSimpleConversionCommand.Execute(null);
        // Conversion asks for confirmation in ModeDowngradeDialog; its confirm button carries it
        // out.
        Click(app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "ModeDowngradeDialog")
            .GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton"));
        RunUntil(() => editor.IsSimpleEditor && !editor.IsBusy);
        // Option 1 is the professional mode, as the wait for IsProfessionalEditor confirms.
        editor.SelectedEditorMode = editor.EditorModeOptions[1];
        RunUntil(() => editor.IsProfessionalEditor && !editor.IsBusy);

        var tree = Named<PpSelectionList>(page, "CadFormalObjectTree");
        // Looked up afresh on each call, so each click finds the row as the tree stands then.
        Control ItemRow() => tree.GetVisualDescendants().OfType<ListBoxItem>().First(row => row.DataContext is CadObjectTreeItem { IsItem: true } treeItem && treeItem.ItemId == itemId);
        Click(ItemRow());
        // The X mirror button is the one bound to MirrorDesignItemCommand with the parameter X.
        var mirrorX = page.GetVisualDescendants().OfType<PpButton>().Single(button => Equals(button.CommandParameter, "X") && button.Command == editor.MirrorDesignItemCommand);
        Click(mirrorX);
        // && binds before ||, so the wait ends on either a finished negative X mirror or an error
        // text; the next line fails in the error case.
        RunUntil(() => !editor.IsDesignItemGeometryBusy && Assert.Single(editor.Objects).Transform.MirrorScale.X < 0 || editor.DesignItemGeometryError.Length > 0);
        Assert.Equal("", editor.DesignItemGeometryError);

        Click(ItemRow());
        var sizeX = Named<PpNumericEditor>(page, "CadItemSizeX");
        // Waits for the item panel to show the box's 30 and allow geometry edits.
        RunUntil(() => sizeX.Value == 30 && editor.CanEditDesignItemGeometry);
        sizeX.DraftText = "45";
        Assert.True(sizeX.TryCommit());
        Click(Named<PpButton>(page, "CadItemResize"));
        // An X above 44 marks the resize as done. The exact 45 is checked below, and the mirror
        // must survive the resize.
        RunUntil(() => !editor.IsDesignItemGeometryBusy && Assert.Single(editor.Objects).Transform.Size.X > 44 || editor.DesignItemGeometryError.Length > 0);
        Assert.Equal("", editor.DesignItemGeometryError);
        Assert.Equal(45, Assert.Single(editor.Objects).Transform.Size.X, 3);
        Assert.True(Assert.Single(editor.Objects).Transform.MirrorScale.X < 0);
    });

    [Fact]
    public void ViewStrip_ReferenceDetailsShowTheSummary_AndLibraryFoldsItsLists() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        // The button tells the page that the summary's visibility may have changed, and the summary shows.
        var toldShow = false;
        // Records whether a change notice for ShowReferenceDetails was raised.
        editor.PropertyChanged += (_, change) => toldShow |= change.PropertyName == nameof(editor.ShowReferenceDetails);
        // Details already open are closed first, so the click below always opens them; the flag is
        // reset in between.
        if (editor.IsReferenceDetailsExpanded) Click(Named<PpButton>(page, "CadViewReferenceDetails"));
        toldShow = false;
        Click(Named<PpButton>(page, "CadViewReferenceDetails"));
        Assert.True(toldShow);
        Assert.True(page.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == editor.DesignReferenceSummary).IsEffectivelyVisible);

        // The shape library starts visible; CadLibraryToggle hides it and CadShowShapes brings it
        // back.
        var shapes = page.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "NativeShapeLibrary");
        Assert.True(shapes.IsEffectivelyVisible);
        Click(Named<PpButton>(page, "CadLibraryToggle"));
        Assert.False(shapes.IsEffectivelyVisible);
        Click(Named<PpButton>(page, "CadShowShapes"));
        Assert.True(shapes.IsEffectivelyVisible);
    });

    // A new empty design (File → New, Discard) in the professional editor, as DesignPageTests starts it.
    private (DesignPage Page, CadEditorViewModel Editor) StartEmptyProfessionalDesign(MainWindowViewModel viewModel)
    {
        // Waits for the window to stop being busy and closes a login dialog that may still be
        // open, so the design page can be reached.
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        // Null-conditional calls dismiss template settings only when the editor shows them.
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        // Discarding unsaved changes keeps a design left by an earlier test from stopping the new
        // one.
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        var editor = viewModel.CadEditor;
        editor.SelectedEditorMode = editor.EditorModeOptions[1];
        DesignPage? page = null;
        // Waits for a visible design page together with the mode switch finishing.
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null
            && editor.IsProfessionalEditor && !editor.IsBusy);
        return (page!, editor);
    }

    // A shape from the shape library, scrolled into view and applied from the review panel.
    private void AddShape(DesignPage page, CadEditorViewModel editor, string definitionId)
    {
        // The count before adding, so the wait can require exactly one more object.
        var count = editor.Objects.Count;
        var shape = page.GetVisualDescendants().OfType<PpButton>().First(button => button.DataContext is CadShapeOption { DefinitionId: var id } && id == definitionId);
        // Scrolled into view so it has the bounds Click needs.
        shape.BringIntoView();
        Click(shape);
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));
        RunUntil(() => !editor.IsManualCommandActive && editor.Objects.Count == count + 1);
    }

    /// <summary>
    /// Matches either Name or automation id; Single fails when none or several controls match.
    /// </summary>
    private static T Named<T>(DesignPage page, string name) where T : Control =>
        page.GetVisualDescendants().OfType<T>().Single(control => control.Name == name || AutomationProperties.GetAutomationId(control) == name);

    // A click at the middle of the control, as the pointer gives it.
    private void Click(Control control, RawInputModifiers modifiers = RawInputModifiers.None, MouseButton button = MouseButton.Left)
    {
        // Waits for a visible, enabled control with nonzero width, so the point below lands on it.
        RunUntil(() => control.IsEffectivelyVisible && control.IsEffectivelyEnabled && control.Bounds.Width > 0);
        // The control's centre mapped into window coordinates; a press and release on the same
        // point make one click.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), app.Window)!.Value;
        app.Window.MouseDown(point, button, modifiers);
        app.Window.MouseUp(point, button, modifiers);
        Dispatcher.UIThread.RunJobs();
    }
}
