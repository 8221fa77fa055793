using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Content.DesignTemplates;
using CommunityToolkit.Mvvm.Input;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The design editor's assembly mode, reached through its mode switch.</summary>
public sealed class AssemblyTests(HeadlessApp app)
{
    [Fact]
    public void Step_AddedOnAPart_PlaysThroughAndMovesThePart() => RunThenLeaveAssemblyMode(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartAssemblyWithAPartSelected(viewModel);
        var part = Assert.IsType<AssemblyPartChoice>(editor.SelectedAssemblyPart);
        Click(Named<PpSegmentedControl>(page, "Design.Assembly.Sections").GetVisualDescendants().OfType<ListBoxItem>().Last());
        Click(Named<PpButton>(page, "Design.Assembly.Step.translate-step"));
        page.GetVisualDescendants().OfType<PpTextField>().Single(field => field.InputAutomationId == "Design.Assembly.StepForm.Name.Input").Text = "Lift";
        var duration = Named<PpNumericEditor>(page, "Design.Assembly.StepForm.Duration");
        // Long enough that the pause lands mid-way, as the first frame of playback can take seconds here.
        duration.DraftText = "20";
        Assert.True(duration.TryCommit());
        // The translation fields start at a 30 mm lift: previewed, then confirmed.
        Click(Named<PpButton>(page, "Design.Assembly.Action.Apply"));
        Click(Named<PpButton>(page, "Design.Assembly.StepDraft.Confirm"));
        var step = Assert.Single(editor.AssemblySteps);
        Assert.Equal("Lift", step.Text);
        Assert.Contains(page.GetVisualDescendants().OfType<Control>(), row => row.IsEffectivelyVisible
            && AutomationProperties.GetAutomationId(row) == "Design.Assembly.StepRow." + step.Id.ToString("N"));

        var preview = Named<ModelWorkspacePreviewControl>(page, "CadSoftwarePreview");
        double Top() => preview.Snapshot!.Objects.Where(o => editor.AssemblySourceDocument.Objects.Any(x => x.Id == o.Id && x.ItemId == part.Id)).Max(o => o.Bounds.MaxZ);
        Click(Named<PpButton>(page, "Design.Assembly.Reset"));
        RunUntil(() => editor.AssemblyExplosionTime == 0 && preview.Snapshot is not null);
        var rest = Top();
        Click(Named<PpButton>(page, "Design.Assembly.Play"));
        RunUntil(() => editor.IsAssemblyPlaying && editor.AssemblyExplosionTime > 0);
        Click(Named<PpButton>(page, "Design.Assembly.Pause"));
        var paused = editor.AssemblyExplosionTime;
        Assert.False(editor.IsAssemblyPlaying);
        Assert.InRange(paused, 0.0001, 19.9999);
        Click(Named<PpButton>(page, "Design.Assembly.Play"));
        RunUntil(() => !editor.IsAssemblyPlaying && editor.AssemblyExplosionTime == 20);
        RunUntil(() => Math.Abs(Top() - rest - 30) < 0.01);
    });

    [Fact]
    public void SelectedPart_SentToSlicing_ReachesTheSlicePageAlone() => RunThenLeaveAssemblyMode(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (page, editor) = StartAssemblyWithAPartSelected(viewModel);
        var part = Assert.IsType<AssemblyPartChoice>(editor.SelectedAssemblyPart);
        // A plate that holds only the first-use demo is replaced, any other plate is added to.
        var before = viewModel.WorkspaceObjects.Select(item => item.Id).ToHashSet();
        RunUntil(() => editor.CanOutputAssemblyPart);
        Click(Named<PpButton>(page, "Design.Assembly.Print.Slice"));
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "CadOutputPreviewDialog");
        RunUntil(() => editor.CanConfirmNamedCadOutputPreview);
        // The dialog's item list takes the chosen part and leaves the other items out.
        foreach (var choice in editor.CadOutputItemChoices.Where(choice => choice.CanSelect && choice.IsSelected != (choice.Id == part.Id)).ToArray())
        {
            Click(dialog.GetVisualDescendants().OfType<CheckBox>().Single(box => AutomationProperties.GetAutomationId(box) == choice.AutomationId));
            RunUntil(() => editor.CanConfirmNamedCadOutputPreview);
        }
        Assert.Equal([part.Id], editor.CadOutputItemChoices.Where(choice => choice.IsSelected).Select(choice => choice.Id));
        dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The part's output and the Slice page's load can take a minute on a busy machine.
        RunUntil(() => app.Window.GetVisualDescendants().OfType<SlicingPage>().Any(p => p.IsEffectivelyVisible)
            && viewModel.WorkspaceObjects.Any(item => !before.Contains(item.Id)) && !viewModel.IsBusy, 90);
        Assert.Single(viewModel.WorkspaceObjects, item => !before.Contains(item.Id));
    });

    [Fact]
    public void PrintLayout_RefusedWhileTheEditorIsBusy_LeavesItBusy() => RunThenLeaveAssemblyMode(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var (_, editor) = StartAssemblyWithAPartSelected(viewModel);
        // Another operation holds the editor busy while the layout is asked for.
        editor.IsBusy = true;
        try
        {
            RunUntilDone(editor.CreateAssemblyPrintLayoutCommand.ExecuteAsync(null));
            Assert.NotEqual("", editor.AssemblyError);
            Assert.True(editor.IsBusy);
        }
        finally
        {
            editor.IsBusy = false;
        }
    });

    // The tests share one app, and the editor keeps its mode from design to design: each test here
    // ends, in its own steps, in professional mode (which other tests choose too), so the next test's
    // new design doesn't open in the assembly view.
    private void RunThenLeaveAssemblyMode(Action steps) => app.Run(() =>
    {
        try
        {
            steps();
        }
        finally
        {
            var editor = Assert.IsType<MainWindowViewModel>(app.Window.DataContext).CadEditor;
            editor.SelectedEditorMode = editor.EditorModeOptions[1];
        }
    });

    // A new design of two name tags (two items, so two parts) switched to assembly mode through
    // the editor's mode switch, with the first part chosen in the parts tree.
    private (DesignPage Page, CadEditorViewModel Editor) StartAssemblyWithAPartSelected(MainWindowViewModel viewModel)
    {
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        var editor = viewModel.CadEditor;
        // Two name tags: two items, so two parts.
        for (var i = 0; i < 2; i++)
        {
            RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.NameplateId)[0]));
            RunUntil(() => editor.TemplateSettings?.IsBuilding == false);
            RunUntilDone(((IAsyncRelayCommand)editor.TemplateSettings!.ApplyAndCloseCommand!).ExecuteAsync(null));
        }
        DesignPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null && !editor.IsBusy);

        var modes = Named<PpSegmentedControl>(page!, "CadEditorModeSwitch").GetVisualDescendants().OfType<ListBoxItem>().ToArray();
        // A design left in assembly mode by an earlier test is taken out of it first, so the switch registers the new parts.
        if (editor.IsAssemblyEditor)
            Click(modes[1]);
        Click(modes[^1]);
        RunUntil(() => editor.IsAssemblyEditor && editor.AssemblyParts.Count == 2);
        Click(Named<PpSelectionList>(page!, "Design.Assembly.Parts").GetVisualDescendants().OfType<ListBoxItem>().First());
        return (page!, editor);
    }

    private static T Named<T>(DesignPage page, string name) where T : Control =>
        page.GetVisualDescendants().OfType<T>().Single(control => control.Name == name || AutomationProperties.GetAutomationId(control) == name);

    // A left click at the middle of the control, scrolled into view, as the pointer gives it.
    private void Click(Control control)
    {
        RunUntil(() => control.IsEffectivelyVisible && control.IsEffectivelyEnabled && control.Bounds.Width > 0);
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), app.Window)!.Value;
        app.Window.MouseDown(point, MouseButton.Left);
        app.Window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
