using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The slicing page of the started app, as a user reaches it.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class SlicingPageTests(HeadlessApp app)
{
    [Fact]
    public void OpenedModel_IsListedOnThePage_AndSliceIsEnabled() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        // The start's sign-in dialog is closed, as a user closes it, so the pages show.
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
        SlicingPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<SlicingPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        var model = Path.Combine(Directory.CreateDirectory(app.Root).FullName, "opened-part.stl");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl"), model, overwrite: true);

        RunUntilDone(viewModel.ImportModelsAsync([model]));

        RunUntil(() =>
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            return page!.GetVisualDescendants().OfType<Button>().Any(button =>
                AutomationProperties.GetAutomationId(button) == "SliceObjectSelectButton"
                && Equals(button.Content, "opened-part")
                && button.IsEffectivelyVisible);
        });
        var slice = page!.GetVisualDescendants().OfType<Button>().Single(button => button.Command == viewModel.SliceCommand);
        Assert.True(slice.IsEffectivelyVisible && slice.IsEffectivelyEnabled);
    });

    [Fact]
    public void LayerHeightTyped_KeepsEveryKeystroke() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
        // The layer_height row's number box, as the page shows it.
        TextBox? box = null;
        RunUntil(() => (box = app.Window.GetVisualDescendants().OfType<SlicingPage>().Where(p => p.IsEffectivelyVisible)
            .SelectMany(p => p.GetVisualDescendants()).OfType<TextBox>().FirstOrDefault(b => b.IsEffectivelyVisible
                && b.DataContext is EditableEngineSetting { NativeKey: "layer_height" })) is not null);

        box!.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        foreach (var key in "0.16")
            app.Window.KeyTextInput(key.ToString());
        app.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(0.16m, viewModel.Settings.Single(setting => setting.NativeKey == "layer_height").ExactNumericValue);
    });
}
