/*
 * Drives the started app's design page through headless Avalonia, the way a user reaches it. Each
 * test waits until the shared MainWindowViewModel is no longer busy, closes the login dialog if it
 * is showing, and navigates to "design". It then acts through clicks, key presses, draft text in
 * numeric editors or view-model commands, and waits for the visible result with RunUntil and
 * RunUntilDone from AppStartTests. All tests share one app and window, so each one clears what
 * earlier tests may have left: it cancels template settings, starts a new design that discards
 * unsaved changes, or closes dialogs and signs out in a finally block. Private helpers start an
 * empty professional design, add a library shape through the review panel, find controls by name
 * or automation id, and click a control at its center.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Avalonia.Automation;
using CommunityToolkit.Mvvm.Input;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The design page of the started app, as a user reaches it.</summary>
public sealed class DesignPageTests(HeadlessApp app)
{
    /// <summary>
    /// Reaches the editor by the template path. A click on a tube-cap template button opens the
    /// style picker, and a click on a visible style button there starts the design. The test then
    /// waits until the preview shows meshes. It checks that the editor is open, the picker is
    /// closed and the deferred area around the preview is visible.
    /// </summary>
    [Fact]
    public void Template_StyleChosen_OpensTheEditorWithTheDesign() => app.Run(() =>
    {
        // Assert.IsType fails the test unless the window's DataContext is a MainWindowViewModel,
        // and returns it typed.
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        // Navigation starts only once startup work reports it is no longer busy.
        RunUntil(() => !viewModel.IsBusy);
        // The dialog is closed only when it is showing, so the test runs the same whether or not
        // startup opened it.
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        // The hub is shown after navigating, so the template list is what the page displays.
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        RunUntilDone(viewModel.ShowDesignHubCommand.ExecuteAsync(null));
        DesignPage? page = null;
        // The assignment inside the condition keeps the first effectively visible DesignPage, so
        // page is set once RunUntil returns.
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        // The tube cap's family: its generation needs no font.
        var template = page!.GetVisualDescendants().OfType<PpButton>().First(button =>
            button.DataContext is DesignTemplateDefinition definition && BuiltInLocalTemplateProvider.TubeCapStart(definition.Id) is not null);

        // Raising Button.ClickEvent runs the button's click handling without pointer input or a
        // layout position.
        template.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PpButton? style = null;
        // Style buttons are recognised by sitting inside the PpDialogHost named
        // TemplateStylePicker. The null Name filter leaves out that host's named buttons.
        RunUntil(() => (style = page.GetVisualDescendants().OfType<PpButton>().FirstOrDefault(button =>
            button.IsEffectivelyVisible && button.Name is null
            && button.FindAncestorOfType<PpDialogHost>()?.Name == "TemplateStylePicker")) is not null);
        // The first matching style is chosen, so the test does not depend on how many styles the
        // family offers.
        style!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        ModelWorkspacePreviewControl? preview = null;
        RunUntil(() =>
        {
            // Queued dispatcher work runs on every poll, so deferred content and the preview can
            // be created between checks.
            Dispatcher.UIThread.RunJobs();
            preview = page.GetVisualDescendants().OfType<ModelWorkspacePreviewControl>()
                .FirstOrDefault(control => control.Name == "CadSoftwarePreview");
            // A null preview, a null snapshot or zero render meshes keeps the wait going. At least
            // one mesh means the generated design reached the preview.
            return preview?.Snapshot is { RenderMeshes.Count: > 0 };
        });
        Assert.True(viewModel.IsDesignEditorOpen);
        Assert.False(viewModel.IsTemplateStylePickerOpen);
        // The preview lives inside a PpDeferredContent. That wrapper being effectively visible
        // shows the editor area is on screen and not only created.
        Assert.True(preview!.FindAncestorOfType<PpDeferredContent>()!.IsEffectivelyVisible);
    });

    /// <summary>
    /// Checks that a PpDeferredContent with LoadWhenInViewport creates its content as soon as it is
    /// shown inside a window, with no scroll event.
    /// </summary>
    [Fact]
    public void DeferredContent_LoadWhenInViewport_CreatesItsContentWithoutAScroll() => app.Run(() =>
    {
        // The template only returns an empty TextBlock, because the check is IsContentCreated and
        // not what the content holds.
        var deferred = new PpDeferredContent
        {
            LoadWhenInViewport = true,
            ContentTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock()),
        };
        // A 200 by 200 window holds the control entirely, so it is in the viewport from its first
        // layout.
        var window = new Window { Width = 200, Height = 200, Content = deferred };
        try
        {
            window.Show();
            RunUntil(() => deferred.IsContentCreated, 5);
        }
        finally
        {
            // Closing in finally keeps a failed wait from leaving an extra window in the shared
            // app.
            window.Close();
        }
    });

    /// <summary>
    /// Typing a width into the name tag's settings reshapes the design without a commit. A value
    /// out of range is refused, and the parameter keeps the last accepted value.
    /// </summary>
    [Fact]
    public void NameTag_WidthTyped_DesignFollows_OutOfRangeRefused() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        // Settings left open by an earlier test are cancelled. The null-conditional calls make
        // this do nothing when none are open.
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        // Starts the first style option of the nameplate template.
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.NameplateId)[0]));
        PpNumericEditor? width = null;
        ModelWorkspacePreviewControl? preview = null;
        // Sums each object's own X extent in the preview snapshot, not the overall bounds. For
        // example, objects 40 and 30 wide give 70.
        double Width() => preview!.Snapshot!.Objects.Sum(o => o.Bounds.MaxX - o.Bounds.MinX);
        RunUntil(() =>
        {
            width = app.Window.GetVisualDescendants().OfType<PpNumericEditor>().FirstOrDefault(editor =>
                editor.IsEffectivelyVisible && editor.DataContext is TemplateSettingsFieldViewModel { Parameter.Id: "width" });
            preview = app.Window.GetVisualDescendants().OfType<ModelWorkspacePreviewControl>().FirstOrDefault(control => control.Name == "CadSoftwarePreview");
            // The wait needs the width field visible, objects in the preview and the settings no
            // longer building, so before is measured on a finished design.
            return width is not null && preview?.Snapshot is { Objects.Count: > 0 } && viewModel.CadEditor.TemplateSettings?.IsBuilding == false;
        });
        // Width() reads preview and its snapshot with the null-forgiving operator, so it is called
        // only after the wait has found both.
        var before = Width();

        // Setting DraftText alone must move the design; nothing is committed here, and the wait
        // needs the summed width to grow by more than 19.
        width!.DraftText = "90";
        RunUntil(() => Width() > before + 19);
        // 200 is the out-of-range case the test name refers to. It stays a draft until TryCommit
        // is called below.
        width.DraftText = "200";

        // TryCommit returns false, the editor shows an error text, and the stored parameter stays
        // at 90, the last value the design followed.
        Assert.False(width.TryCommit());
        Assert.False(string.IsNullOrEmpty(width.ErrorText));
        Assert.Equal(90, viewModel.CadEditor.TemplateSettings!.Fields["width"].Parameter.NumericValue);
        // Cancelling leaves no settings open for the next test.
        viewModel.CadEditor.TemplateSettings.CancelCommand?.Execute(null);
    });

    /// <summary>
    /// Checks that the library dialog shows its message even while its list has entries, so a
    /// message is not tied to the empty state.
    /// </summary>
    [Fact]
    public void AiCadLibrary_MessageSet_IsShownWhileTheListIsNotEmpty() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        var library = viewModel.CadEditor.AiCad!.Library;
        // Opening the library through the view model brings up the AiCadLibraryDialog without any
        // click.
        library.IsOpen = true;
        // A refusal such as Open's, with the list not (yet) empty.
        library.Message = "refused";
        try
        {
            // Confirms the list is not empty, which is the case this test is about.
            Assert.False(library.IsEmpty);
            // The message counts as shown only as an effectively visible TextBlock with exactly
            // that text inside an AiCadLibraryDialog.
            RunUntil(() => app.Window.GetVisualDescendants().OfType<Brinelor.Desktop.App.Views.Components.AiCadLibraryDialog>()
                .SelectMany(dialog => dialog.GetVisualDescendants().OfType<TextBlock>()).Any(text => text.Text == "refused" && text.IsEffectivelyVisible));
        }
        finally
        {
            // Resets both properties so later tests start with a closed library and no message.
            library.Message = string.Empty;
            library.IsOpen = false;
        }
    });

    /// <summary>
    /// Signs in, writes a failed design record into the account's local folder, opens it through
    /// the AI CAD workspace, and waits for its title in the design dock.
    /// </summary>
    [Fact]
    public void AiCadDesign_OpenedThroughThePage_ShowsItsTitleInTheDock() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        var aiCad = viewModel.CadEditor.AiCad!;
        PpTabsUnderline? tabs = null;
        try
        {
            // Uses the account credentials from AccountLibraryTests. The assertion below stops the
            // test if sign-in did not authenticate.
            viewModel.DesktopLoginEmail = AccountLibraryTests.CloudStandIn.Email;
            viewModel.DesktopLoginPassword = AccountLibraryTests.CloudStandIn.Password;
            RunUntilDone(viewModel.SignInDesktopAccountCommand.ExecuteAsync(null));
            Assert.True(viewModel.IsDesktopAccountAuthenticated);
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
            // A design record of the signed-in account, as the library's Open leaves it (the workspace's own folder and form).
            var account = ((IAiCadDesignService)typeof(AiCadWorkspaceViewModel)
                .GetField("_service", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(aiCad)!).AccountScope;
            // The folder is LocalApplicationData plus a fixed path and the lowercase hex SHA-256
            // of the UTF-8 account scope, so each account has its own folder. CreateDirectory
            // returns it whether or not it already exists.
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Brinelor Desktop Global", "AI", "unified", "CAD", "unified-workspace",
                Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account)))));
            // The file name is this id plus .json, and the record's id field repeats the same
            // value.
            const string id = "ops-cccccccc00004eee8fff000000000001";
            // The $$ raw string keeps single braces as JSON and puts the interpolations in double
            // braces. The record's interaction state is failed, and its lists and cursors are
            // empty.
            File.WriteAllText(Path.Combine(folder.FullName, id + ".json"), $$"""
                {"id":"{{id}}","account":"{{account}}","original":"Bottle opener","title":"Bottle opener","session":null,
                 "interaction":{"id":"cccccccc-0000-4eee-8fff-000000000001","sessionId":"33333333-4444-4555-8666-777777777777","state":"failed","reply":null,"errorCode":null,"planId":null,"sessionVersion":0,"graph":null},
                 "previousGenerations":[],"eventCursors":{},"messages":[],"receiptDeliveries":[],"cloudAcceptances":[],"updated":"2026-12-13T10:00:00+00:00"}
                """);
            // Single fails if no design page, or more than one, is effectively visible.
            var page = app.Window.GetVisualDescendants().OfType<DesignPage>().Single(p => p.IsEffectivelyVisible);
            // The dock tabs are found by automation id, so the finally block can put the first tab
            // back.
            tabs = page.GetVisualDescendants().OfType<PpTabsUnderline>().Single(control => AutomationProperties.GetAutomationId(control) == "DesignDockTabs");

            // Opening a design brings up the AI CAD dock itself, with the editor not (yet) open.
            RunUntilDone(aiCad.OpenDesignAsync(id));

            // The title is matched by automation id, by the record's title text and by visibility.
            RunUntil(() => page.GetVisualDescendants().OfType<TextBlock>().Any(text =>
                AutomationProperties.GetAutomationId(text) == "AiCadDesignTitle" && text.Text == "Bottle opener" && text.IsEffectivelyVisible));
        }
        finally
        {
            // Restores the shared app: first dock tab, guide closed, signed out, login dialog
            // closed. tabs is null only when the test failed before finding it.
            if (tabs is not null) tabs.SelectedItem = viewModel.CadEditor.DockTabs[0];
            aiCad.CloseGuideCommand.Execute(null);
            RunUntilDone(viewModel.SignOutDesktopAccountCommand.ExecuteAsync(null));
            viewModel.CloseLoginDialogCommand.Execute(null);
        }
    });

    /// <summary>
    /// Opens a failed design in the same way and checks that its enabled primary button runs
    /// Revise, which opens the revise sheet.
    /// </summary>
    [Fact]
    public void AiCadDesign_IncompleteOpenedThroughThePage_OffersReviseThatOpensItsSheet() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        var aiCad = viewModel.CadEditor.AiCad!;
        PpTabsUnderline? tabs = null;
        try
        {
            viewModel.DesktopLoginEmail = AccountLibraryTests.CloudStandIn.Email;
            viewModel.DesktopLoginPassword = AccountLibraryTests.CloudStandIn.Password;
            RunUntilDone(viewModel.SignInDesktopAccountCommand.ExecuteAsync(null));
            // Sign-in is not asserted here; the record and the button wait below depend on it.
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
            // A design whose turn failed (Incomplete), whose only allowed command is Revise.
            var account = ((IAiCadDesignService)typeof(AiCadWorkspaceViewModel)
                .GetField("_service", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(aiCad)!).AccountScope;
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Brinelor Desktop Global", "AI", "unified", "CAD", "unified-workspace",
                Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account)))));
            // A different id from the title test keeps the two records apart in the same folder.
            const string id = "ops-cccccccc00004eee8fff000000000002";
            File.WriteAllText(Path.Combine(folder.FullName, id + ".json"), $$"""
                {"id":"{{id}}","account":"{{account}}","original":"Hook","title":"Hook","session":null,
                 "interaction":{"id":"cccccccc-0000-4eee-8fff-000000000002","sessionId":"33333333-4444-4555-8666-777777777778","state":"failed","reply":null,"errorCode":null,"planId":null,"sessionVersion":0,"graph":null},
                 "previousGenerations":[],"eventCursors":{},"messages":[],"receiptDeliveries":[],"cloudAcceptances":[],"updated":"2026-12-13T10:00:00+00:00"}
                """);
            var page = app.Window.GetVisualDescendants().OfType<DesignPage>().Single(p => p.IsEffectivelyVisible);
            tabs = page.GetVisualDescendants().OfType<PpTabsUnderline>().Single(control => AutomationProperties.GetAutomationId(control) == "DesignDockTabs");

            RunUntilDone(aiCad.OpenDesignAsync(id));
            // The primary button is looked for only after the second dock tab is selected.
            tabs.SelectedItem = viewModel.CadEditor.DockTabs[1];
            Button? revise = null;
            // The wait needs the button visible and enabled, so it is not run while the design is
            // still loading.
            RunUntil(() => (revise = page.GetVisualDescendants().OfType<Button>().FirstOrDefault(button =>
                AutomationProperties.GetAutomationId(button) == "AiCadDesignPrimaryButton" && button.IsEffectivelyVisible && button.IsEnabled)) is not null);
            // The button's command runs directly with its own parameter, which is the same command
            // a click would run.
            revise!.Command!.Execute(revise.CommandParameter);

            Assert.True(aiCad.Design.IsReviseOpen);
        }
        finally
        {
            // Sheets are closed first, then the same restore as in the title test follows.
            aiCad.Design.CloseSheetsCommand.Execute(null);
            if (tabs is not null) tabs.SelectedItem = viewModel.CadEditor.DockTabs[0];
            aiCad.CloseGuideCommand.Execute(null);
            RunUntilDone(viewModel.SignOutDesktopAccountCommand.ExecuteAsync(null));
            viewModel.CloseLoginDialogCommand.Execute(null);
        }
    });

    /// <summary>
    /// Requests the conversion to the simple editor, confirms it in the ModeDowngradeDialog, and
    /// checks that the design can be saved again.
    /// </summary>
    [Fact]
    public void ConvertAction_OpensItsDialog_ConfirmConvertsAndTheDesignSavesAgain() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var editor = StartNameTagDesign(viewModel);
        // The conversion command is used only once the editor allows it.
        RunUntil(() => editor.CanRequestSimpleConversion);
        // The dialog host is found before the request, so the same instance is checked as open.
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "ModeDowngradeDialog");

        editor.RequestSimpleConversionCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // While the dialog is open, saving the project is blocked.
        Assert.True(dialog.IsOpen && !editor.CanSaveProject);
        dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The wait ends when the dialog closes or when an error text appears. A failed conversion
        // then fails the next assertion instead of running out the wait.
        RunUntil(() => !dialog.IsOpen || editor.ModeChoiceError.Length > 0);
        Assert.Equal("", editor.ModeChoiceError);
        Assert.True(editor.IsSimpleEditor && editor.CanSaveProject);
    });

    /// <summary>
    /// Sends the name tag to slicing under a typed task name and checks that the name is shown on
    /// the slicing page and in SliceWorkspaceTitle.
    /// </summary>
    [Fact]
    public void SendToSlicing_TypedTaskName_ShowsOnTheSlicePage() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var editor = StartNameTagDesign(viewModel);
        // Output is prepared only once manufacturing output is allowed for the design.
        RunUntil(() => editor.CanUseManufacturingOutput);
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "CadOutputPreviewDialog");
        // Prepares the output preview with the SendToSlice intent. The dialog can be confirmed
        // only after a name is accepted.
        RunUntilDone(editor.PrepareCadOutputPreviewAsync(CadOutputIntent.SendToSlice));
        RunUntil(() => editor.CanConfirmNamedCadOutputPreview);

        // The dialog has exactly one text field; Single fails otherwise.
        dialog.GetVisualDescendants().OfType<PpTextField>().Single().Text = "pettag-slice";
        dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        SlicingPage? page = null;
        // Both the slicing page and the typed name must be effectively visible.
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<SlicingPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null
            && page.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "pettag-slice" && text.IsEffectivelyVisible));
        Assert.Equal("pettag-slice", viewModel.SliceWorkspaceTitle);
    });

    /// <summary>
    /// Ctrl+D drafts a copy of the selected box in the review panel. Apply keeps it, giving two
    /// objects, and the design can be saved.
    /// </summary>
    [Fact]
    public void Duplicate_DraftedEdit_IsKeptWithTheReviewPanelsApply() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");

        // Sends D with Control through the QWERTY key mapping to the whole window.
        app.Window.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control);
        RunUntil(() => editor.CanApplyManualCommand);
        // The duplicate is only a draft at this point: the review panel is showing, and no object
        // has been added yet.
        Assert.True(Named<PpFloatingPanel>(page, "CadCommandReviewPanel").IsEffectivelyVisible);
        Click(Named<PpButton>(page, "CadManualApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        // The box and its copy.
        Assert.Equal(2, editor.Objects.Count);
        Assert.True(editor.CanSaveProject);
    });

    /// <summary>
    /// Deletes the cylinder through the review panel, saves the design to a file, reopens it and
    /// checks that only the box is left.
    /// </summary>
    [Fact]
    public void Delete_AppliedShape_DesignSavesAndReopensWithoutIt() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        AddShape(page, editor, "basic.cylinder");
        // The box's id is kept to compare with the reopened project.
        var box = editor.Objects[0].Id;

        // The cylinder just added is the selection.
        app.Window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        // Delete also drafts a command, so it needs Apply before the object goes.
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));
        RunUntil(() => !editor.IsManualCommandActive);
        // app.Root is the test's working folder for the saved file.
        var path = Path.Combine(app.Root, "deleted.selritiax");
        // The second argument is a callback that always returns a completed true task.
        var saved = viewModel.SaveCompressedCadProjectAsync(path, (_, _) => Task.FromResult(true));
        RunUntilDone(saved);
        Assert.True(saved.Result);
        // Reopening with discardUnsavedChanges loads from the file, so the check below reads the
        // saved project and not the editor's live objects.
        RunUntilDone(viewModel.OpenCadProjectAsync(path, discardUnsavedChanges: true));

        RunUntil(() => !editor.IsBusy);
        // Assert.Single fails unless exactly one object remains, and that object must carry the
        // box's id.
        Assert.Equal(box, Assert.Single(editor.Objects).Id);
    });

    /// <summary>
    /// Subtracts a sphere from a box through the boolean panel, checking on the way that Escape
    /// closes the panel. The result must be one closed mesh.
    /// </summary>
    [Fact]
    public void Boolean_BoxLessSphere_GivesOneClosedBody_AndEscapeClosesItsPanel() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        AddShape(page, editor, "basic.sphere");
        // The two object rows of the tree (their title lines; the features are listed under them): a click, then a Ctrl+click.
        var tree = Named<PpSelectionList>(page, "CadFormalObjectTree");
        // Titles follow the order of editor.Objects, so the box comes first and the sphere second.
        var titles = editor.Objects.Select(item => item.Name).ToArray();
        // Row picks the tree item of an object (a non-null ObjectId skips feature rows) with that
        // title, then its title TextBlock, so the click lands on the title line.
        TextBlock Row(string title) => tree.GetVisualDescendants().OfType<ListBoxItem>()
            .First(row => row.DataContext is CadObjectTreeItem { ObjectId: not null } item && item.Title == title)
            .GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == title);
        // A plain click and then a Ctrl+click select both objects.
        Click(Row(titles[0]));
        Click(Row(titles[1]), RawInputModifiers.Control);
        Assert.Equal(2, editor.SelectionCount);
        var panel = Named<PpFloatingPanel>(page, "CadBooleanPanel");
        Click(Named<PpButton>(page, "CadBooleanPanelButton"));
        RunUntil(() => panel.IsEffectivelyVisible);

        // Escape is raised as a KeyDown on the panel itself. The check follows without a wait, so
        // closing must happen within the handler.
        panel.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(editor.IsBooleanPanelOpen || panel.IsVisible);
        Click(Named<PpButton>(page, "CadBooleanPanelButton"));
        RunUntil(() => panel.IsEffectivelyVisible);
        // The panel's only select box gets the Subtract option from the editor's own list.
        panel.GetVisualDescendants().OfType<PpSelectBox>().Single().SelectedItem = editor.BooleanOperationOptions
            .Single(option => option.Operation == TorviNia.Core.Models.BooleanOperationKind.Subtract);
        Click(Named<PpButton>(page, "CadBooleanApply"));
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        // Closed: every edge (its two end points) is shared by exactly two triangles.
        var body = Assert.Single(editor.Objects).MeshData!;
        // A corner is keyed by its exact coordinates, in round-trip invariant format. Vertices
        // that repeat a position in the buffer therefore count as one point.
        string Point(int index) => body.Vertices[body.TriangleIndices[index]].Position is var p
            ? FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}") : "";
        var edges = Enumerable.Range(0, body.TriangleIndices.Length).Select(index =>
        {
            // The other end is the next corner of the same triangle. index - index % 3 is the
            // triangle's first slot, and (index + 1) % 3 wraps, so index 4 pairs with 5 and index
            // 5 with 3.
            var (a, b) = (Point(index), Point(index - index % 3 + (index + 1) % 3));
            // Ordinal ordering makes the key independent of direction, so a|b and b|a fall into
            // one group.
            return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        }).GroupBy(edge => edge);
        // Every undirected edge must be used by exactly two triangles.
        Assert.All(edges, edge => Assert.Equal(2, edge.Count()));
    });

    /// <summary>
    /// Sets count 3 and spacing 20 in the array panel, previews the array and applies it from the
    /// panel's own Apply button.
    /// </summary>
    [Fact]
    public void LinearArray_ThreeAt20mm_IsPreviewedAndAppliedFromItsPanel() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        Click(Named<PpButton>(page, "CadArrayPanelButton"));
        // The fields are set only once the array panel is effectively visible.
        RunUntil(() => Named<PpFloatingPanel>(page, "CadArrayPanel").IsEffectivelyVisible);

        Named<PpNumericEditor>(page, "CadArrayCount").DraftText = "3";
        Named<PpNumericEditor>(page, "CadArraySpacing").DraftText = "20";
        // Preview drafts the command; Apply stays unavailable until it has.
        Click(Named<PpButton>(page, "CadArrayPreview"));
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadArrayApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        // X positions sorted must be 0, 20 and 40: the box plus two copies 20 apart.
        Assert.Equal([0d, 20d, 40d], editor.Objects.Select(item => item.Transform.Position.X).Order());
    });

    /// <summary>
    /// Picks Shell in the advanced command panel. A distance of 2000 is refused with an error and
    /// no drafted command; a distance of 2 is previewed and applied.
    /// </summary>
    [Fact]
    public void AdvancedShell_TypedDistance_IsPreviewedAndApplied_AnOutOfRangeOneRefused() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        Click(Named<PpButton>(page, "CadAdvancedCommandButton"));
        RunUntil(() => Named<PpFloatingPanel>(page, "CadCommandReviewPanel").IsEffectivelyVisible);
        // The command is chosen by its enum value from the editor's own options.
        Named<PpSelectBox>(page, "CadAdvancedCommand").SelectedItem = editor.AdvancedCommands
            .Single(command => command.Value == TorviNia.Core.Operations.CadAdvancedGeometryKind.Shell);
        PpNumericEditor? distance = null;
        // The distance field is found by its data context's field id once the Shell choice has
        // built it.
        RunUntil(() => (distance = page.GetVisualDescendants().OfType<PpNumericEditor>().FirstOrDefault(editor =>
            editor.IsEffectivelyVisible && editor.DataContext is CadAdvancedParameterItem { Field.Id: "distance" })) is not null);

        // 2000 is the out-of-range case. Preview is refused at once, with no wait: an error text
        // shows and no command is drafted.
        distance!.DraftText = "2000";
        Click(Named<PpButton>(page, "CadManualPreview"));
        Assert.False(string.IsNullOrEmpty(distance.ErrorText));
        Assert.False(editor.IsManualCommandActive);
        // The same editor takes the accepted value, and Preview is pressed again.
        distance.DraftText = "2";
        Click(Named<PpButton>(page, "CadManualPreview"));
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        // The shelled box: its five outer faces, five inner ones and the rim.
        Assert.Equal(28 * 3, Assert.Single(editor.Objects).MeshData!.TriangleIndices.Length);
    });

    /// <summary>
    /// Builds a Revolve with no shape added. An angle of 5000 is refused, and 180 is previewed and
    /// applied, giving a 20 deep body.
    /// </summary>
    [Fact]
    public void AdvancedRevolve_TypedAngle_IsPreviewedAndApplied_AnOutOfRangeOneRefused() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        Click(Named<PpButton>(page, "CadAdvancedCommandButton"));
        RunUntil(() => Named<PpFloatingPanel>(page, "CadCommandReviewPanel").IsEffectivelyVisible);
        Named<PpSelectBox>(page, "CadAdvancedCommand").SelectedItem = editor.AdvancedCommands
            .Single(command => command.Value == TorviNia.Core.Operations.CadAdvancedGeometryKind.Revolve);
        PpNumericEditor? angle = null;
        RunUntil(() => (angle = page.GetVisualDescendants().OfType<PpNumericEditor>().FirstOrDefault(editor =>
            editor.IsEffectivelyVisible && editor.DataContext is CadAdvancedParameterItem { Field.Id: "angle" })) is not null);
        // The box is reached in the card, as a click reaches it.
        angle!.BringIntoView();
        // Click waits until the editor is visible, enabled and laid out, then clicks its center.
        Click(angle);

        // 5000 is refused in the same way as the shell distance: an error text shows and no
        // command is drafted.
        angle.DraftText = "5000";
        Click(Named<PpButton>(page, "CadManualPreview"));
        Assert.False(string.IsNullOrEmpty(angle.ErrorText));
        Assert.False(editor.IsManualCommandActive);
        angle.DraftText = "180";
        Click(Named<PpButton>(page, "CadManualPreview"));
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));

        RunUntil(() => !editor.IsManualCommandActive);
        // The 10 mm square 10 to 20 mm off the axis, turned half way: 40 mm across, 20 mm deep.
        Assert.Equal(20, Assert.Single(editor.Objects).Transform.Size.Y, 1);
    });

    /// <summary>
    /// Raises the box 20 above the bed, then opens the STL output preview. The dialog must show a
    /// warning summary, a warning-toned floating badge and the floating detail text.
    /// </summary>
    [Fact]
    public void OutputDialog_FloatingBox_ShowsTheWarningAndTheFloatingCheck() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        // The box just added is the inspector's; raised 20 mm, it floats above the bed.
        var z = Named<PpNumericEditor>(page, "CadInspectorPositionZ");
        // The inspector's Z editor takes 20. Unlike the width test, it is committed here, and
        // TryCommit must accept it.
        z.DraftText = "20";
        Assert.True(z.TryCommit());
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));
        RunUntil(() => !editor.IsManualCommandActive && editor.CanUseManufacturingOutput);

        // Prepares the preview with the ExportStl intent and waits until it is no longer loading.
        RunUntilDone(editor.PrepareCadOutputPreviewAsync(CadOutputIntent.ExportStl));
        RunUntil(() => !editor.IsCadOutputPreviewLoading);
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "CadOutputPreviewDialog");
        // Runs pending layout and binding work, so the dialog's notice, badge and text are in the
        // visual tree before the search.
        Dispatcher.UIThread.RunJobs();
        var summary = dialog.GetVisualDescendants().OfType<PpInlineNotice>().Single(notice => AutomationProperties.GetAutomationId(notice) == "CadOutputWarningSummary");
        Assert.True(summary.IsEffectivelyVisible && !string.IsNullOrEmpty(summary.Message));
        var floating = dialog.GetVisualDescendants().OfType<PpBadge>().Single(badge => AutomationProperties.GetAutomationId(badge) == "CadOutputFloatingStatus");
        Assert.Equal(PpSemanticTone.Warning, floating.Tone);
        // The detail text must begin with the floating warning's key string.
        Assert.StartsWith("Cad.Output.Check.FloatingWarning", dialog.GetVisualDescendants().OfType<TextBlock>()
            .Single(text => AutomationProperties.GetAutomationId(text) == "CadOutputFloatingDetail").Text);
        // Closes the preview so later tests do not find it open.
        editor.IsCadOutputPreviewOpen = false;
    });

    /// <summary>
    /// With an unsaved box, New in the hub asks first. Cancel keeps the box in the closed editor,
    /// and Secondary opens an empty design with no unsaved changes.
    /// </summary>
    [Fact]
    public void Hub_NewDesignButton_AsksOverUnsavedChanges_ThenOpensAnEmptyDesign() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        AddShape(page, editor, "basic.box");
        // The hub with the box unsaved, as the editor's own ways back leave it.
        RunUntilDone(viewModel.ShowDesignHubCommand.ExecuteAsync(null));
        var newDesign = Named<PpButton>(page, "DesignHubNewCad");
        // Prompt waits for a top-level window with automation id DesktopDialog among the app
        // lifetime's windows.
        Window Prompt()
        {
            Window? dialog = null;
            RunUntil(() => (dialog = app.Lifetime.Windows.FirstOrDefault(w => AutomationProperties.GetAutomationId(w) == "DesktopDialog")) is not null);
            return dialog!;
        }
        // Answer clicks the dialog button whose automation id is DesktopDialog. followed by the
        // choice.
        void Answer(Window dialog, string choice) => dialog.GetVisualDescendants().OfType<PpButton>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "DesktopDialog." + choice).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Click(newDesign);
        Answer(Prompt(), "Cancel");
        // Waits for the prompt to close before checking that nothing changed.
        RunUntil(() => !app.Lifetime.Windows.Any(w => AutomationProperties.GetAutomationId(w) == "DesktopDialog"));
        Assert.False(viewModel.IsDesignEditorOpen);
        Assert.Single(editor.Objects);

        Click(newDesign);
        // The wait below shows that Secondary opens the empty design.
        Answer(Prompt(), "Secondary");
        RunUntil(() => viewModel.IsDesignEditorOpen && editor.Objects.Count == 0 && !viewModel.DesignHasUnsavedChanges);
        // The DeferredEditor wrapper must be effectively visible, not just the view model's flag.
        Assert.True(page.GetVisualDescendants().OfType<PpDeferredContent>().Single(c => c.Name == "DeferredEditor").IsEffectivelyVisible);
    });

    /// <summary>
    /// Adds the library's last shape, which needs the list scrolled into view before its click
    /// lands.
    /// </summary>
    [Fact]
    public void Library_LastShape_ScrollsIntoView_AndIsAddedClearOfTheAiCadStrip() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartEmptyProfessionalDesign(viewModel);
        // The last button of NativeShapeLibrary; its data context must be a CadShapeOption, or
        // IsType fails.
        var last = Named<ItemsControl>(page, "NativeShapeLibrary").GetVisualDescendants().OfType<PpButton>().Last();

        AddShape(page, editor, Assert.IsType<CadShapeOption>(last.DataContext).DefinitionId);
    });

    // A new empty design (File → New, Discard) in the professional editor, as File → Design.Mode.Professional sets it.
    private (DesignPage Page, CadEditorViewModel Editor) StartEmptyProfessionalDesign(MainWindowViewModel viewModel)
    {
        // Same start as the tests: wait until not busy, close the login dialog if shown, navigate
        // to design.
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        // Open template settings are cancelled before a new design starts.
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        var editor = viewModel.CadEditor;
        // The second mode option is the one the wait below checks as IsProfessionalEditor.
        editor.SelectedEditorMode = editor.EditorModeOptions[1];
        DesignPage? page = null;
        // Returns only when a design page is visible, the professional editor is active and the
        // editor is idle.
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null
            && editor.IsProfessionalEditor && !editor.IsBusy);
        return (page!, editor);
    }

    // A shape from the shape library, scrolled into view and applied from the review panel.
    private void AddShape(DesignPage page, CadEditorViewModel editor, string definitionId)
    {
        // The count is taken first, so the wait below knows when the new object has arrived.
        var count = editor.Objects.Count;
        // First fails if no library button carries this definition id.
        var shape = page.GetVisualDescendants().OfType<PpButton>().First(button => button.DataContext is CadShapeOption { DefinitionId: var id } && id == definitionId);
        // Scrolls the library so that Click finds the button laid out and reachable.
        shape.BringIntoView();
        Click(shape);
        RunUntil(() => editor.CanApplyManualCommand);
        Click(Named<PpButton>(page, "CadManualApply"));
        // Waits for the command to end and the count to grow by one, so the next step sees the
        // shape applied.
        RunUntil(() => !editor.IsManualCommandActive && editor.Objects.Count == count + 1);
    }

    /// <summary>
    /// Matches a control's Name or its automation id. Single fails on no match or on several.
    /// </summary>
    private static T Named<T>(DesignPage page, string name) where T : Control =>
        page.GetVisualDescendants().OfType<T>().Single(control => control.Name == name || AutomationProperties.GetAutomationId(control) == name);

    // A left click at the middle of the control, as the pointer gives it.
    private void Click(Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // The center is computed from Bounds, so the control must be visible, enabled and laid out
        // with a nonzero width.
        RunUntil(() => control.IsEffectivelyVisible && control.IsEffectivelyEnabled && control.Bounds.Width > 0);
        // TranslatePoint maps the center to window coordinates. .Value expects the control to be
        // in the window's visual tree.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), app.Window)!.Value;
        // Down and up at one point with the same modifiers make a click; Control gives a
        // Ctrl+click.
        app.Window.MouseDown(point, MouseButton.Left, modifiers);
        app.Window.MouseUp(point, MouseButton.Left, modifiers);
        // Runs the jobs the click queued before the caller checks the result.
        Dispatcher.UIThread.RunJobs();
    }

    // A name tag started from its first style in a new project (File → New, Discard: a style started
    // in an open design is added to it) and finished with its settings' Done.
    private static CadEditorViewModel StartNameTagDesign(MainWindowViewModel viewModel)
    {
        // Same start as the tests: wait until not busy, close the login dialog if shown, navigate
        // to design.
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        // A new project discarding unsaved changes, so the style is not added to whatever design
        // is open.
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.NameplateId)[0]));
        var editor = viewModel.CadEditor;
        // Done is sent only once the settings have finished building.
        RunUntil(() => editor.TemplateSettings?.IsBuilding == false);
        // The cast to IAsyncRelayCommand lets the helper wait for ExecuteAsync. A command of
        // another type fails the cast.
        RunUntilDone(((IAsyncRelayCommand)editor.TemplateSettings!.ApplyAndCloseCommand!).ExecuteAsync(null));
        return editor;
    }
}
