/*
 * Headless tests of design templates. Each one starts a fresh design in the app's shared window,
 * starts a template style and waits for the settings panel to finish building. It then applies
 * with Done, applies from the header, changes a field, or inspects status and summary text.
 * ExportStl drives the export preview and its confirm to a temp file, then reads the file back as
 * a topology report that shows whether the mesh is watertight. Tests that leave the panel open
 * cancel it in finally, so the next test starts without one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Exporting;
using TorviNia.Core.Templates;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>Templates started on the design page into a new design, finished with Done and exported.</summary>
public sealed class TemplateItemTests(HeadlessApp app)
{
    [Theory]
    [InlineData(BuiltInLocalTemplateProvider.HolidayPendantId)]
    [InlineData(BuiltInLocalTemplateProvider.HandStampId)]
    [InlineData(BuiltInLocalTemplateProvider.StorageLabelId)]
    public void FirstStyle_Builds_DoneExportsAClosedStl(string templateId) => app.Run(() =>
    {
        var viewModel = NewDesign();
        // The first entry of StyleOptions is the template's first style.
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(templateId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(viewModel.CadEditor.TemplateSettings);
        // Done is invoked only after the build has ended and CanFinish holds.
        RunUntil(() => !settings.IsBuilding && settings.CanFinish);

        // The command is cast to IAsyncRelayCommand so its ExecuteAsync task can be waited on.
        RunUntilDone(((IAsyncRelayCommand)settings.ApplyAndCloseCommand!).ExecuteAsync(null));

        // A null TemplateSettings shows that Done closed the panel.
        Assert.Null(viewModel.CadEditor.TemplateSettings);
        Assert.True(ExportStl(viewModel.CadEditor).IsWatertight);
    });

    // The ribbed pen holder's ribs stand on its wall, the charging stand's channel cuts its ledge,
    // the spool's clip mouths keep their rounded flanges open, the cross winder's rounded notch
    // floors keep clear of its clips and the square planter's base is capped.
    [Theory]
    [InlineData(BuiltInLocalTemplateProvider.PenHolderId, "f07-e")]
    [InlineData(BuiltInLocalTemplateProvider.DeviceStandId, "f09-b")]
    [InlineData(BuiltInLocalTemplateProvider.CableWinderId, "f11-c")]
    [InlineData(BuiltInLocalTemplateProvider.CableWinderId, "f11-d")]
    [InlineData(BuiltInLocalTemplateProvider.PlanterId, "f22-c")]
    public void Style_Builds_DoneExportsAClosedStl(string templateId, string style) => app.Run(() =>
    {
        var viewModel = NewDesign();
        // A style's option id is the template id, a dot and the style code, for example the pen
        // holder's id followed by ".f07-e". Single fails if that id is absent or repeated.
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(templateId).Single(option => option.Id == templateId + "." + style)));
        var settings = Assert.IsType<TemplateSettingsViewModel>(viewModel.CadEditor.TemplateSettings);
        RunUntil(() => !settings.IsBuilding && settings.CanFinish);

        RunUntilDone(((IAsyncRelayCommand)settings.ApplyAndCloseCommand!).ExecuteAsync(null));

        Assert.Null(viewModel.CadEditor.TemplateSettings);
        Assert.True(ExportStl(viewModel.CadEditor).IsWatertight);
    });

    [Fact]
    public void PatternCoaster_FirstStyle_StatusTellsAValidPreview() => app.Run(() =>
    {
        var viewModel = NewDesign();
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.PatternCoasterId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(viewModel.CadEditor.TemplateSettings);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish);

            // The expected status is the PatternCoaster preview-valid text formatted with 1, taken
            // from the texts the app resolves, so the assert holds in any language.
            Assert.Equal(Brinelor.Desktop.App.Services.ControlLanguageSubscription.ResolveTexts().Format("Template.Host.PreviewValid.PatternCoaster", 1), settings.DisplayStatus);
        }
        finally
        {
            // Cancelling in finally discards the unapplied template, so later tests on the shared
            // window start without a panel.
            settings.CancelCommand?.Execute(null);
        }
    });

    // The style cards' warm-up refills them once when it ends; that refill starts no other warm-up,
    // so the cards stay as they are afterwards.
    [Theory]
    [InlineData(BuiltInLocalTemplateProvider.PlanterId)]
    [InlineData(BuiltInLocalTemplateProvider.PlantClipId)]
    public void FirstStyle_StyleThumbnailWarmUpEnds(string templateId) => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(templateId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(editor.TemplateSettings);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish);
            // The template's background work is awaited before the style cards are read, so the
            // warm-up has ended.
            RunUntilDone(templateId == BuiltInLocalTemplateProvider.PlanterId ? editor.WaitPlanterBackgroundAsync() : editor.WaitPlantClipBackgroundAsync());
            var style = settings.Fields["style"];
            var cards = style.GraphicOptions;
            Assert.Contains(cards, card => card.Geometry is not null);

            // One more second of dispatcher work follows. Assert.Same then requires the very same
            // GraphicOptions collection, which proves no further refill replaced it.
            var until = DateTime.UtcNow.AddSeconds(1);
            RunUntil(() => DateTime.UtcNow >= until);

            Assert.Same(cards, style.GraphicOptions);
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    // The header's Apply commits the pot and its tray and keeps the panel open: the view still shows both.
    [Fact]
    public void Planter_FirstStyle_AppliedFromTheHeader_StaysInTheView() => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.PlanterId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(editor.TemplateSettings);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish);

            // The header's Apply is used instead of Done, and the panel must remain the same
            // instance afterwards.
            RunUntilDone(viewModel.ApplySelectedTemplatePreviewAsync());

            Assert.Same(settings, editor.TemplateSettings);
            // The object ids of the editor and of the preview snapshot are sorted and compared, so
            // both the pot and its tray are still in the view whatever their order.
            Assert.Equal(editor.Objects.Select(o => o.Id).Order(), editor.PreviewSnapshot!.Objects.Select(o => o.Id).Order());
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    // After the header's Apply, a field moved by a step rebuilds the applied set, which lands in the design
    // with the new value as its second version, and Done closes the panel.
    [Theory]
    [InlineData(BuiltInLocalTemplateProvider.DeviceStandId, "dW")]
    [InlineData(BuiltInLocalTemplateProvider.SoapDishId, "s.L")]
    [InlineData(BuiltInLocalTemplateProvider.ToothbrushRackId, "n")]
    [InlineData(BuiltInLocalTemplateProvider.BagClipId, "bag.w")]
    [InlineData(BuiltInLocalTemplateProvider.PlantLabelId, "h.W")]
    [InlineData(BuiltInLocalTemplateProvider.PictureFrameId, "ph.w")]
    [InlineData(BuiltInLocalTemplateProvider.PatternCoasterId, "b.D")]
    [InlineData(BuiltInLocalTemplateProvider.CookieCutterId, "o.L")]
    [InlineData(BuiltInLocalTemplateProvider.EmbossToolId, "o.W")]
    public void FirstStyle_AppliedFromTheHeader_FieldChangeRebuilds_DoneCloses(string templateId, string field) => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(templateId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(editor.TemplateSettings);
        // These builds get a larger bound on RunUntil (120, and 90 below) than the other calls
        // pass.
        RunUntil(() => !settings.IsBuilding && settings.CanFinish, 120);
        RunUntilDone(viewModel.ApplySelectedTemplatePreviewAsync());
        var parameter = settings.Fields[field].Parameter;
        // The field is moved up by one step from its current value; for example, 80 with a step of
        // 1 becomes 81.
        var moved = parameter.NumericValue + parameter.Step;

        parameter.NumericValue = moved;

        // The value is read back from the single part set's instance as a number or an integer;
        // any other kind yields NaN, which never equals moved. The wait therefore ends only on the
        // matching value with the build over.
        RunUntil(() => Assert.Single(editor.Session.PartSets).Instance.Parameters[field] switch
        {
            TemplateNumberValue number => number.Value,
            TemplateIntegerValue count => count.Value,
            _ => double.NaN,
        } == moved && !settings.IsBuilding, 90);
        // ResultVersion 2 means the field change produced the applied set's second result after
        // the header's Apply.
        Assert.Equal(2, editor.Session.PartSets[0].Instance.ResultVersion);
        RunUntilDone(((IAsyncRelayCommand)settings.ApplyAndCloseCommand!).ExecuteAsync(null));
        Assert.Null(editor.TemplateSettings);
    });

    // A charging stand measured wider than 90 is told to be over the default size, not within it.
    [Fact]
    public void DeviceStand_WiderThan90_SummaryTellsOverTheDefault() => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.DeviceStandId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(editor.TemplateSettings);
        try
        {
            RunUntil(() => !settings.IsBuilding && settings.CanFinish, 120);
            RunUntilDone(viewModel.ApplySelectedTemplatePreviewAsync());
            var stand = Assert.Single(editor.Session.PartSets).Instance;
            // The with-expression copies the instance with a fresh measurement dictionary in which
            // env.x is 120, above 90, so the original instance's measurements stay unchanged.
            var wide = stand with { Measurements = new Dictionary<string, double>(stand.Measurements) { ["env.x"] = 120 } };

            // Only the summary line with this automation id is checked; Single fails if it is
            // absent or repeated.
            var verdict = editor.DeviceStandSummaryLines(wide).Single(line => line.AutomationId == "Design.DeviceStand.Summary.Default");

            // The expected text is the DefaultOver wording, filled with 90 as
            // DeviceStandParameterResolver.F formats it.
            Assert.Equal(Brinelor.Desktop.App.Services.ControlLanguageSubscription.ResolveTexts().Format("PenHolder.Panel.Judge.DefaultOver", DeviceStandParameterResolver.F(90)), verdict.Value);
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    // A landed preview comes to the view in two refreshes, two snapshots of the same geometry; the second arrives
    // while the view still builds the first's triangles, and that build serves it.
    [Fact]
    public void StorageBox_PreviewShownAgainDuringTheViewsBuild_IsDrawn() => app.Run(() =>
    {
        var viewModel = NewDesign();
        RunUntilDone(viewModel.StartTemplateStyleAsync(DesignTemplateCatalogService.StyleOptions(BuiltInLocalTemplateProvider.StorageBoxId)[0]));
        var settings = Assert.IsType<TemplateSettingsViewModel>(viewModel.CadEditor.TemplateSettings);
        try
        {
            // The wait also requires render meshes in the preview snapshot, because the control's
            // build below needs geometry.
            RunUntil(() => !settings.IsBuilding && settings.CanFinish && viewModel.CadEditor.PreviewSnapshot is { RenderMeshes.Count: > 0 });
            var first = viewModel.CadEditor.PreviewSnapshot!;
            var preview = new ModelWorkspacePreviewControl { Snapshot = first };
            preview.Measure(new Size(900, 500));
            preview.Arrange(new Rect(0, 0, 900, 500));

            // The build starts on the first snapshot. Before it finishes, the control's Snapshot
            // is replaced by a copy made with "with { }", a distinct record with the same content.
            var building = preview.EnsureSoftwareGeometryAsync(first);
            preview.Snapshot = first with { };
            RunUntilDone(building);

            // The surface must be found for the copy, which shows that the build begun for the
            // first snapshot also serves the second.
            Assert.True(preview.TryGetSoftwareSurface(preview.Snapshot, out _, out _));
        }
        finally
        {
            settings.CancelCommand?.Execute(null);
        }
    });

    [Fact]
    public void SecondNameTag_NewItemChosenOnTheTemplateList_GoesToItsOwnItemBesideTheFirst() => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        // Both name tags are started with NewItem, so each must land in an item of its own.
        StartNameTag(viewModel, editor.TemplateInsertModeOptions.Single(option => option.Mode == CadTemplateInsertMode.NewItem));
        StartNameTag(viewModel, editor.TemplateInsertModeOptions.Single(option => option.Mode == CadTemplateInsertMode.NewItem));

        // The last two objects are the two name tags just added.
        var (first, second) = (editor.Objects[^2], editor.Objects[^1]);
        Assert.NotEqual(first.ItemId, second.ItemId);
        // Their transform bounds must not overlap: one lies wholly before the other on Y or on X.
        // For example, X 0–40 and X 45–85 pass.
        Assert.True(first.Transform.MaximumY <= second.Transform.MinimumY || second.Transform.MaximumY <= first.Transform.MinimumY
            || first.Transform.MaximumX <= second.Transform.MinimumX || second.Transform.MaximumX <= first.Transform.MinimumX);
    });

    [Fact]
    public void TwoNameTagsInOneItem_ExportAClosedStl() => app.Run(() =>
    {
        var viewModel = NewDesign();
        var editor = viewModel.CadEditor;
        StartNameTag(viewModel, editor.TemplateInsertModeOptions.Single(option => option.Mode == CadTemplateInsertMode.NewItem));
        // The second tag is added with AddToCurrent, so it joins the first tag's item, as the
        // item-id check confirms.
        StartNameTag(viewModel, editor.TemplateInsertModeOptions.Single(option => option.Mode == CadTemplateInsertMode.AddToCurrent));
        Assert.Equal(editor.Objects[^2].ItemId, editor.Objects[^1].ItemId);

        var stl = ExportStl(editor);
        Assert.True(stl.IsWatertight);
        // The merged export must form a single connected component, so the two tags in one item
        // come out joined.
        Assert.Equal(1, stl.ConnectedComponentCount);
    });

    // A stencil output fact stored with an empty size, as one for an item without a prepared mesh is
    // written, is read back with the project's output history.
    [Fact]
    public void StencilOutputHistory_RecordWithEmptySize_IsReadBack() => app.Run(() =>
    {
        var editor = NewDesign().CadEditor;
        var instance = Guid.NewGuid();
        // The record is written straight into the project extension under StencilOutputsKey, with
        // an empty "s" array. Reading back must yield exactly one output under the instance's key.
        editor.Session.SetProjectExtension(CadEditorViewModel.StencilOutputsKey, System.Text.Json.JsonSerializer.SerializeToElement(
            new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = new Dictionary<string, object>
                {
                    [instance.ToString("N")] = new[]
                    {
                        new Dictionary<string, object>
                        {
                            ["i"] = Guid.NewGuid().ToString("N"), ["iv"] = 1, ["v"] = 1, ["g"] = 0, ["s"] = Array.Empty<double>()
                        }
                    }
                }
            }));

        Assert.Single(editor.ReadStencilOutputs()[instance]);
    });

    private MainWindowViewModel NewDesign()
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("design"));
        // Any open template panel is cancelled and unsaved changes are discarded, so every test
        // begins on an empty design.
        viewModel.CadEditor.TemplateSettings?.CancelCommand?.Execute(null);
        RunUntilDone(viewModel.StartNewCadDesignAsync(discardUnsavedChanges: true));
        return viewModel;
    }

    // Back on the design hub, the insert choice is made in the box under the template list, then the
    // name tag's first style is started from its button and finished with Done.
    private void StartNameTag(MainWindowViewModel viewModel, CadTemplateInsertModeOption insertMode)
    {
        // The design hub is shown again, so the template list and its insert-mode box are on the
        // page.
        RunUntilDone(viewModel.ShowDesignHubCommand.ExecuteAsync(null));
        DesignPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<DesignPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        PpSelectBox? choice = null;
        // The insert-mode box is the visible PpSelectBox whose ItemsSource is the editor's
        // TemplateInsertModeOptions collection itself, matched by reference.
        RunUntil(() => (choice = page!.GetVisualDescendants().OfType<PpSelectBox>().FirstOrDefault(box =>
            box.IsEffectivelyVisible && ReferenceEquals(box.ItemsSource, viewModel.CadEditor.TemplateInsertModeOptions))) is not null);
        RunUntil(() => choice!.IsEnabled);
        // Setting SelectedItem on the box must reach the view model's selected insert mode, which
        // the following Same assert checks.
        choice.SelectedItem = insertMode;
        Assert.Same(insertMode, viewModel.CadEditor.SelectedTemplateInsertModeOption);

        // The name tag's template button is found by its DataContext and clicked by raising the
        // Click routed event, so its position on screen does not matter.
        page!.GetVisualDescendants().OfType<PpButton>().First(button =>
                button.DataContext is DesignTemplateDefinition { Id: BuiltInLocalTemplateProvider.NameplateId })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PpButton? style = null;
        // The style button is a visible, unnamed PpButton inside the PpDialogHost named
        // TemplateStylePicker, and the first match is taken.
        RunUntil(() => (style = page!.GetVisualDescendants().OfType<PpButton>().FirstOrDefault(button =>
            button.IsEffectivelyVisible && button.Name is null
            && button.FindAncestorOfType<PpDialogHost>()?.Name == "TemplateStylePicker")) is not null);
        style!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        TemplateSettingsViewModel? settings = null;
        RunUntil(() => (settings = viewModel.CadEditor.TemplateSettings) is { IsBuilding: false, CanFinish: true });
        RunUntilDone(((IAsyncRelayCommand)settings!.ApplyAndCloseCommand!).ExecuteAsync(null));
    }

    // File → Export STL: the output check with its items in one file, then its confirm with the
    // chosen path; the file as read back.
    private static StlMeshTopologyReport ExportStl(CadEditorViewModel editor)
    {
        // The setter records a choice only when the mode changes, and an earlier output may have left
        // "merged" picked for one item; so the other mode is passed through first.
        editor.SelectedCadItemStlMode = editor.CadItemStlModes.First(mode => mode.Key != "merged");
        editor.SelectedCadItemStlMode = editor.CadItemStlModes.Single(mode => mode.Key == "merged");
        // The STL output preview is prepared and must allow confirming; if it does not, its error
        // text and mesh detail go into the failure message.
        RunUntilDone(editor.PrepareCadOutputPreviewAsync(CadOutputIntent.ExportStl));
        RunUntil(() => !editor.IsCadOutputPreviewLoading);
        Assert.True(editor.CanConfirmCadOutputPreview, editor.CadOutputPreviewErrorText + " " + editor.CadOutputMeshDetail);
        // A fresh temp file name is used for each export, and the file is deleted in finally
        // whether or not reading it back succeeds.
        var path = Path.Combine(Path.GetTempPath(), $"template-item-{Guid.NewGuid():N}.stl");
        try
        {
            RunUntilDone(editor.ConfirmCadOutputPreviewAsync(path));
            // The written file is imported with the desktop triangle limit and passed to
            // AnalyzeReadOnly, so the report describes the file as it was exported.
            return StlMeshAdvancedRepair.AnalyzeReadOnly(
                StlMeshImporter.Import(File.ReadAllBytes(path), StlMeshImporter.DesktopMaximumTriangleCount));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
