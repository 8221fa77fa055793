/*
 * Drives the shared headless Avalonia window through its main view model to the design page,
 * starts template styles the way the style chooser does, and checks the settings view model and
 * the controls it shows. StartStyle is the common entry: it waits for the window model to go idle,
 * closes a login dialog if one is open, navigates to "design", cancels any template still open and
 * returns the new TemplateSettingsViewModel. Every test that starts a style cancels it in finally,
 * so the next test on the same window does not find it open. Visual checks wait through RunUntil
 * instead of reading the tree right after a change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Components;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>Templates started on the design page the way its style chooser starts them.</summary>
public sealed class TemplateSettingsTests(HeadlessApp app)
{
    [Fact]
    public void StorageBox_SettingsPanelShowsItsCellMap() => app.Run(() =>
    {
        var settings = StartStyle(BuiltInLocalTemplateProvider.StorageBoxId);
        try
        {
            // Single throws if the template has no tab with the id "grid" or has more than one,
            // which fails the test before any waiting.
            settings.SelectedTab = settings.Tabs.Single(tab => tab.Id == "grid");

            RunUntil(() => app.Window.GetVisualDescendants().OfType<TemplateSettingsPanel>().Any(panel =>
                panel.IsEffectivelyVisible && panel.GetVisualDescendants().OfType<StorageBoxCellMapView>().Any()));
        }
        finally
        {
            // CancelCommand may be null, so the null-conditional skips it rather than throwing
            // inside finally and hiding the test's own failure.
            settings.CancelCommand?.Execute(null);
        }
    });

    [Fact]
    public void DoorSign_FillsItsShapeChoicesWithPreviews() => app.Run(() =>
    {
        var settings = StartStyle(BuiltInLocalTemplateProvider.DoorSignId);
        try
        {
            var shape = settings.Fields["shape"];
            // The option values must equal DoorSignTemplateDefinition.Shapes in the same order,
            // and every option must carry a Geometry to draw as its preview.
            Assert.Equal(DoorSignTemplateDefinition.Shapes, shape.GraphicOptions.Select(option => option.Value));
            Assert.All(shape.GraphicOptions, option => Assert.NotNull(option.Geometry));
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    [Fact]
    public void NameTag_PatternClickedInTheFullList_BecomesTheDesignsPattern() => app.Run(() =>
    {
        var settings = StartStyle(BuiltInLocalTemplateProvider.NameplateId);
        try
        {
            settings.SelectedTab = settings.Tabs.Single(tab => tab.Id == "pattern");
            ListBoxItem? star = null;
            // Only a "star" item inside a PpSelectionList bound to the "pattern" field counts, so
            // a "star" in another field's list is never taken; the wait also requires that
            // building has ended.
            RunUntil(() => !settings.IsBuilding && (star = app.Window.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault(item =>
                item.DataContext is TemplateSettingsGraphicOption { Value: "star" }
                && item.FindAncestorOfType<PpSelectionList>()?.DataContext is TemplateSettingsFieldViewModel { Parameter.Id: "pattern" })) is not null);
            // The item may lie outside the visible part of the full list, so it is scrolled in and
            // waited on until its bounds map to a real spot on the window.
            star!.BringIntoView();
            RunUntil(() => star.IsEffectivelyVisible);
            // The click goes to the item's centre in window coordinates: an item 200 by 40 gives
            // the local point (100, 20), which TranslatePoint then moves by the item's offset in
            // the window.
            var point = star.TranslatePoint(new Point(star.Bounds.Width / 2, star.Bounds.Height / 2), app.Window)!.Value;
            var built = false;
            // built turns true only when IsBuilding becomes true, and |= keeps it true afterwards,
            // so the later wait tells a build started by the click apart from the idle state
            // before it.
            settings.PropertyChanged += (_, e) => built |= e.PropertyName == nameof(settings.IsBuilding) && settings.IsBuilding;

            app.Window.MouseDown(point, MouseButton.Left);
            app.Window.MouseUp(point, MouseButton.Left);

            // Waiting for both a started and a finished build means the selected option is read
            // only after the click's rebuild has ended.
            RunUntil(() => built && !settings.IsBuilding);
            Assert.Equal("star", settings.Fields["pattern"].Parameter.SelectedOption);
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    /// <summary>
    /// Each style is started by its own id on the cookie-cutter template and must end building with
    /// CanFinish true.
    /// </summary>
    [Theory]
    [InlineData("craft.cookie-cutter-stamp.f29-b")] // the paw set's files, its inner fills
    [InlineData("craft.cookie-cutter-stamp.f29-c")] // its record blocks and its text
    [InlineData("craft.cookie-cutter-stamp.f29-d")] // the carrot set's files, its inner lines
    public void CookieCutter_StyleBuildsFinishable(string styleId) => app.Run(() =>
    {
        var settings = StartStyle(BuiltInLocalTemplateProvider.CookieCutterId, styleId);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish);
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    [Fact]
    public void TwoColumnChoicePanel_UnderUnboundedWidth_KeepsItsChoicesInsideItsHeight() => app.Run(() =>
    {
        // Measuring with infinite size gives the panel no width limit; with two columns and two
        // children 40 high, each child's bottom must still lie within the panel's desired height.
        var panel = new PpTemplateChoicePanel { MaximumColumns = 2 };
        panel.Children.Add(new Border { Height = 40 });
        panel.Children.Add(new Border { Height = 40 });

        panel.Measure(Size.Infinity);
        panel.Arrange(new Rect(panel.DesiredSize));

        Assert.All(panel.Children, child => Assert.True(child.Bounds.Bottom <= panel.DesiredSize.Height));
    });

    private TemplateSettingsViewModel StartStyle(string templateId, string? styleId = null)
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        RunUntil(() => app.Window.GetVisualDescendants().OfType<DesignPage>().Any(page => page.IsEffectivelyVisible));
        // A template another test left open is closed first, as its own cancel does.
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        // With no styleId the template's first style is taken, otherwise the one whose Id matches;
        // First throws when none matches.
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(templateId).First(style => styleId is null || style.Id == styleId)));
        return Assert.IsType<TemplateSettingsViewModel>(viewModel.CadEditor.TemplateSettings);
    }
}
