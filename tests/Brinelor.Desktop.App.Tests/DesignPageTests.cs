using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using CommunityToolkit.Mvvm.Input;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The design page of the started app, as a user reaches it.</summary>
public sealed class DesignPageTests(HeadlessApp app)
{
    [Fact]
    public void Template_StyleChosen_OpensTheEditorWithTheDesign() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        RunUntilDone(viewModel.ShowDesignHubCommand.ExecuteAsync(null));
        DesignPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        // The tube cap's family: its generation needs no font.
        var template = page!.GetVisualDescendants().OfType<PpButton>().First(button =>
            button.DataContext is DesignTemplateDefinition definition && BuiltInLocalTemplateProvider.TubeCapStart(definition.Id) is not null);

        template.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PpButton? style = null;
        RunUntil(() => (style = page.GetVisualDescendants().OfType<PpButton>().FirstOrDefault(button =>
            button.IsEffectivelyVisible && button.Name is null
            && button.FindAncestorOfType<PpDialogHost>()?.Name == "TemplateStylePicker")) is not null);
        style!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        ModelWorkspacePreviewControl? preview = null;
        RunUntil(() =>
        {
            Dispatcher.UIThread.RunJobs();
            preview = page.GetVisualDescendants().OfType<ModelWorkspacePreviewControl>()
                .FirstOrDefault(control => control.Name == "CadSoftwarePreview");
            return preview?.Snapshot is { RenderMeshes.Count: > 0 };
        });
        Assert.True(viewModel.IsDesignEditorOpen);
        Assert.False(viewModel.IsTemplateStylePickerOpen);
        Assert.True(preview!.FindAncestorOfType<PpDeferredContent>()!.IsEffectivelyVisible);
    });

    [Fact]
    public void NameTag_WidthTyped_DesignFollows_OutOfRangeRefused() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.NameplateId)[0]));
        PpNumericEditor? width = null;
        ModelWorkspacePreviewControl? preview = null;
        double Width() => preview!.Snapshot!.Objects.Sum(o => o.Bounds.MaxX - o.Bounds.MinX);
        RunUntil(() =>
        {
            width = app.Window.GetVisualDescendants().OfType<PpNumericEditor>().FirstOrDefault(editor =>
                editor.IsEffectivelyVisible && editor.DataContext is TemplateSettingsFieldViewModel { Parameter.Id: "width" });
            preview = app.Window.GetVisualDescendants().OfType<ModelWorkspacePreviewControl>().FirstOrDefault(control => control.Name == "CadSoftwarePreview");
            return width is not null && preview?.Snapshot is { Objects.Count: > 0 } && viewModel.CadEditor.TemplateSettings?.IsBuilding == false;
        });
        var before = Width();

        width!.DraftText = "90";
        RunUntil(() => Width() > before + 19);
        width.DraftText = "200";

        Assert.False(width.TryCommit());
        Assert.False(string.IsNullOrEmpty(width.ErrorText));
        Assert.Equal(90, viewModel.CadEditor.TemplateSettings!.Fields["width"].Parameter.NumericValue);
        viewModel.CadEditor.TemplateSettings.CancelCommand?.Execute(null);
    });

    [Fact]
    public void AiCadLibrary_MessageSet_IsShownWhileTheListIsNotEmpty() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        var library = viewModel.CadEditor.AiCad!.Library;
        library.IsOpen = true;
        // A refusal such as Open's, with the list not (yet) empty.
        library.Message = "refused";
        try
        {
            Assert.False(library.IsEmpty);
            RunUntil(() => app.Window.GetVisualDescendants().OfType<Brinelor.Desktop.App.Views.Components.AiCadLibraryDialog>()
                .SelectMany(dialog => dialog.GetVisualDescendants().OfType<TextBlock>()).Any(text => text.Text == "refused" && text.IsEffectivelyVisible));
        }
        finally
        {
            library.Message = string.Empty;
            library.IsOpen = false;
        }
    });

    [Fact]
    public void ConvertAction_OpensItsDialog_ConfirmConvertsAndTheDesignSavesAgain() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var editor = StartNameTagDesign(viewModel);
        RunUntil(() => editor.CanRequestSimpleConversion);
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "ModeDowngradeDialog");

        editor.RequestSimpleConversionCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(dialog.IsOpen && !editor.CanSaveProject);
        dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        RunUntil(() => !dialog.IsOpen || editor.ModeChoiceError.Length > 0);
        Assert.Equal("", editor.ModeChoiceError);
        Assert.True(editor.IsSimpleEditor && editor.CanSaveProject);
    });

    [Fact]
    public void SendToSlicing_TypedTaskName_ShowsOnTheSlicePage() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var editor = StartNameTagDesign(viewModel);
        RunUntil(() => editor.CanUseManufacturingOutput);
        var dialog = app.Window.GetVisualDescendants().OfType<PpDialogHost>().Single(host => host.Name == "CadOutputPreviewDialog");
        RunUntilDone(editor.PrepareCadOutputPreviewAsync(CadOutputIntent.SendToSlice));
        RunUntil(() => editor.CanConfirmNamedCadOutputPreview);

        dialog.GetVisualDescendants().OfType<PpTextField>().Single().Text = "pettag-slice";
        dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        SlicingPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<SlicingPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null
            && page.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "pettag-slice" && text.IsEffectivelyVisible));
        Assert.Equal("pettag-slice", viewModel.SliceWorkspaceTitle);
    });

    // A name tag started from its first style in a new project (File → New, Discard: a style started
    // in an open design is added to it) and finished with its settings' Done.
    private static CadEditorViewModel StartNameTagDesign(MainWindowViewModel viewModel)
    {
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.NameplateId)[0]));
        var editor = viewModel.CadEditor;
        RunUntil(() => editor.TemplateSettings?.IsBuilding == false);
        RunUntilDone(((IAsyncRelayCommand)editor.TemplateSettings!.ApplyAndCloseCommand!).ExecuteAsync(null));
        return editor;
    }
}
