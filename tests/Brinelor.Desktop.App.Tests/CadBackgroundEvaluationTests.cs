using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using CadAiDirtyReason = TorviNia.HostContracts.CadAiDirtyReason;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>Template panels' background evaluations as the design around them changes.</summary>
public sealed class CadBackgroundEvaluationTests(HeadlessApp app)
{
    // The bearing housing is applied and its panel stays open; its fit profiles are attached again,
    // which starts a fresh evaluation, and the same project is opened anew while that runs. The
    // panel still gets a model evaluated for the project as it is now.
    [Fact]
    public void BearingHousing_ProjectReopenedDuringEvaluation_PanelStillGetsANewModel() => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        RunUntilDone(editor.StartBearingHousingAsync("A"));
        var settings = Assert.IsType<TemplateSettingsViewModel>(editor.TemplateSettings);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish, 120);
            RunUntilDone(viewModel.ApplySelectedTemplatePreviewAsync());
            RunUntilDone(editor.WaitBearingHousingBackgroundAsync());
            var before = Assert.IsType<TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation>(editor.BearingHousingLastEvaluation);

            editor.AttachBearingFitProfiles(editor.BearingHousingFitSource!);
            editor.Session.OpenAiCandidate(editor.Session.CreateProjectSnapshot(), true,
                new CadAiProjectLink("design", null, CadAiDirtyReason.None, null, null), "reopened");
            RunUntilDone(editor.WaitBearingHousingBackgroundAsync());

            Assert.Same(settings, editor.TemplateSettings);
            Assert.NotSame(before, editor.BearingHousingLastEvaluation);
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    private MainWindowViewModel NewDesign()
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        return viewModel;
    }
}
