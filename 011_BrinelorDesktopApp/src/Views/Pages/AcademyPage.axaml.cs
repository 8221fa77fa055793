/*
 * Builds AcademyPage's entire visual tree in code instead of markup. PopulateLayout places three
 * views in the one cell of a root grid: a scrolling overview, a catalog list and an article detail
 * card. Each view has its own boolean visibility binding on the view model. Three card templates
 * are registered as deferred page resources before any item list looks them up by key. Small
 * helpers resolve values in different ways: static lookups read the page, then the application,
 * once at build time; dynamic lookups follow resource changes; localized text comes from
 * LocExtension through the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    /// <summary>
    /// Builds every control and binding for the page in one pass, and the order of the steps
    /// matters. The three deferred templates are added before the item lists call SetStaticResource
    /// with their keys. FindStaticResource runs at call time, so a template added later would not
    /// be found, and that list's ItemTemplate would be set to null. The service provider is passed
    /// down so SetLocalized and the item-panel factories can resolve localized text.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, AcademyPage page)
    {
        if (page.Resources is ResourceDictionary resources)
        {
            // Reserves room for the three AddDeferred entries below, so the dictionary does not
            // resize while they are added.
            resources.EnsureCapacity(resources.Count + 3);
        }

        // Foreground, font family and font size are set once on the page and inherited by
        // descendant text. They are dynamic bindings, so a theme or resource swap restyles the
        // whole page without rebuilding it.
        BindDynamicResource(page, TemplatedControl.ForegroundProperty, "Pp.Brush.Text.Primary");
        BindDynamicResource(page, TemplatedControl.FontFamilyProperty, "Pp.Font.App");
        BindDynamicResource(page, TemplatedControl.FontSizeProperty, "Pp.FontSize.Body");
        // This path resolves against the page's own DataContext. Every control under rootGrid
        // resolves against that DataContext's ViewModel property instead, because of the
        // DataContext binding set on the root grid below.
        BindPath(page, Visual.IsVisibleProperty, "IsPageVisible");

        var pageResources = (ResourceDictionary)page.Resources;
        // The factory runs only when the key is first resolved, not now. The lambda captures
        // serviceProvider so the template can localize its text. The resource-dictionary argument
        // passed in is ignored.
        pageResources.AddDeferred("AcademyCourseCardTemplate", _ => CreateCourseCardTemplate(serviceProvider));
        pageResources.AddDeferred("AcademyStemLevelCardTemplate", _ => CreateStemLevelCardTemplate(serviceProvider));
        pageResources.AddDeferred("AcademyManualCardTemplate", _ => CreateManualCardTemplate(serviceProvider));

        // The grid has no row or column definitions, so the overview, catalog and article views
        // all occupy the same cell and overlap. Only their IsVisible bindings decide which of them
        // can be seen.
        var rootGrid = new Grid();
        page.Content = rootGrid;
        // A DataContext binding is evaluated against the parent's DataContext. For example, with
        // page.DataContext = X, rootGrid.DataContext becomes X.ViewModel, and every path used
        // below ("ReloadCommand", "StemLevels", and so on) is looked up on that object.
        BindPath(rootGrid, StyledElement.DataContextProperty, "ViewModel");
        BindDynamicResource(rootGrid, Panel.BackgroundProperty, "Pp.Brush.Neutral.AppBackground");

        // Overview
        var overviewScrollViewer = new PpOverlayScrollViewer();
        rootGrid.Children.Add(overviewScrollViewer);
        // The theme is read once at build time. If the key is missing or is not a ControlTheme,
        // the `as` cast yields null, and the control gets no theme.
        ApplyTheme(page, overviewScrollViewer, "Pp.Theme.OverlayScrollViewer.Default");
        BindPath(overviewScrollViewer, Visual.IsVisibleProperty, "IsCatalogListVisible");
        AutomationProperties.SetAutomationId(overviewScrollViewer, "AcademyOverview");

        var overviewPanel = new StackPanel();
        overviewScrollViewer.Content = overviewPanel;
        BindDynamicResource(overviewPanel, Layoutable.MarginProperty, "Pp.Thickness.Page");
        BindDynamicResource(overviewPanel, StackPanel.SpacingProperty, "Pp.Space.24");
        // A static resource value is copied in once and does not follow later resource changes.
        // This differs from the margin and spacing above, which are bound dynamically.
        SetStaticResource(page, overviewPanel, Layoutable.MaxWidthProperty, "Pp.ContentMaxWidth.Wide");

        // "*,Auto" gives the page header all the width that is left, and the reload button in
        // column 1 only as much as its content needs.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        overviewPanel.Children.Add(headerGrid);
        BindDynamicResource(headerGrid, Grid.ColumnSpacingProperty, "Pp.Space.16");

        var pageHeader = new PpPageHeader();
        headerGrid.Children.Add(pageHeader);
        ApplyTheme(page, pageHeader, "Pp.Theme.PageHeader.Default");
        SetLocalized(serviceProvider, pageHeader, PpPageHeader.TitleProperty, "Navigation.Academy");
        SetLocalized(serviceProvider, pageHeader, PpPageHeader.SubtitleProperty, "Academy.CourseSubtitle");

        var reloadButton = new PpButton();
        headerGrid.Children.Add(reloadButton);
        Grid.SetColumn(reloadButton, 1);
        ApplyTheme(page, reloadButton, "Pp.Theme.Button.Soft");
        BindDynamicResource(reloadButton, PpButton.IconSourceProperty, "Pp.Icon.Action.Refresh");
        BindPath(reloadButton, Button.CommandProperty, "ReloadCommand");
        // The "!" prefix negates the bound value, so the button is disabled while IsLoading is
        // true and enabled when it is false.
        BindPath(reloadButton, InputElement.IsEnabledProperty, "!IsLoading");
        SetLocalized(serviceProvider, reloadButton, ContentControl.ContentProperty, "Academy.Reload");
        reloadButton.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(reloadButton, "AcademyReloadButton");

        // The banner's action button runs OpenCatalogCommand. Its text and title are localized,
        // while its minimum height comes from a static resource.
        var heroBanner = new HomeHeroBanner();
        overviewPanel.Children.Add(heroBanner);
        ApplyTheme(page, heroBanner, "Pp.Theme.HomeHeroBanner.Default");
        SetStaticResource(page, heroBanner, Layoutable.MinHeightProperty, "Pp.Banner.AcademyHeight");
        SetLocalized(serviceProvider, heroBanner, HomeHeroBanner.TitleProperty, "Academy.BannerTitle");
        SetLocalized(serviceProvider, heroBanner, HomeHeroBanner.SubtitleProperty, "Academy.BannerSubtitle");
        SetLocalized(serviceProvider, heroBanner, HomeHeroBanner.ActionTextProperty, "Academy.StartLearning");
        BindPath(heroBanner, HomeHeroBanner.ActionCommandProperty, "OpenCatalogCommand");
        // This is a plain property assignment, not a binding, so the id is fixed once when the
        // page is built.
        heroBanner.ActionAutomationId = "AcademyStartLearningButton";
        AutomationProperties.SetAutomationId(heroBanner, "AcademyBanner");

        // Learning paths
        var learningPathsPanel = new StackPanel();
        overviewPanel.Children.Add(learningPathsPanel);
        BindDynamicResource(learningPathsPanel, StackPanel.SpacingProperty, "Pp.Space.12");

        // "Auto,*" sizes the section title to its text and gives the wrapping online-status line
        // the remaining width.
        var learningPathsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        learningPathsPanel.Children.Add(learningPathsHeader);
        BindDynamicResource(learningPathsHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var learningPathsTitle = new TextBlock();
        learningPathsHeader.Children.Add(learningPathsTitle);
        ApplyTheme(page, learningPathsTitle, "Pp.TextTheme.Subtitle");
        SetLocalized(serviceProvider, learningPathsTitle, TextBlock.TextProperty, "Academy.LearningPaths");
        learningPathsTitle.VerticalAlignment = VerticalAlignment.Center;

        var onlineStatusText = new TextBlock();
        learningPathsHeader.Children.Add(onlineStatusText);
        Grid.SetColumn(onlineStatusText, 1);
        ApplyTheme(page, onlineStatusText, "Pp.TextTheme.Meta");
        // OnlineStatusText is the only view-model-driven text in this header. The title next to it
        // is a localized constant.
        BindPath(onlineStatusText, TextBlock.TextProperty, "OnlineStatusText");
        BindDynamicResource(onlineStatusText, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
        onlineStatusText.TextWrapping = TextWrapping.Wrap;
        onlineStatusText.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(onlineStatusText, "AcademyOnlineStatus");

        // The column counts are fixed in code: 2 compact, 4 regular and 4 reference. The width
        // thresholds that choose between them are read once from static resources and do not
        // follow later changes.
        var cardPanel = new PpResponsiveCardPanel();
        learningPathsPanel.Children.Add(cardPanel);
        cardPanel.CompactColumns = 2;
        cardPanel.RegularColumns = 4;
        cardPanel.ReferenceColumns = 4;
        SetStaticResource(page, cardPanel, PpResponsiveCardPanel.RegularThresholdProperty, "Pp.Grid.RegularThreshold");
        SetStaticResource(page, cardPanel, PpResponsiveCardPanel.ReferenceThresholdProperty, "Pp.Grid.ReferenceThreshold");
        BindDynamicResource(cardPanel, PpResponsiveCardPanel.ColumnGapProperty, "Pp.Space.16");
        BindDynamicResource(cardPanel, PpResponsiveCardPanel.RowGapProperty, "Pp.Space.12");
        // Item height is zeroed and AutoItemHeight is turned on, so no fixed card height is set
        // here.
        cardPanel.ItemHeight = 0d;
        cardPanel.AutoItemHeight = true;

        // All four quick-action cards bind the same CatalogCommand and differ only by their
        // CommandParameter string ("beginner", "video", "stem", "manual"). The section "All"
        // buttons further down reuse three of these strings. Renaming one means changing it here,
        // there, and in whatever handles CatalogCommand.
        var beginnerCard = new QuickActionCard();
        cardPanel.Children.Add(beginnerCard);
        ApplyTheme(page, beginnerCard, "Pp.Theme.QuickActionCard.Default");
        SetLocalized(serviceProvider, beginnerCard, QuickActionCard.TitleProperty, "Academy.BeginnerVideos");
        BindPath(beginnerCard, QuickActionCard.SubtitleProperty, "BeginnerVideosSubtitle");
        BindDynamicResource(beginnerCard, QuickActionCard.IconSourceProperty, "Pp.Icon.Academy.Video");
        BindPath(beginnerCard, PpBusinessNavigationCard.CommandProperty, "CatalogCommand");
        // This parameter is a constant string, not a binding, so it is the literal value the
        // command receives when the card is activated.
        beginnerCard.CommandParameter = "beginner";
        AutomationProperties.SetAutomationId(beginnerCard, "AcademyBeginnerAllButton");

        var deviceVideoCard = new QuickActionCard();
        cardPanel.Children.Add(deviceVideoCard);
        ApplyTheme(page, deviceVideoCard, "Pp.Theme.QuickActionCard.Default");
        SetLocalized(serviceProvider, deviceVideoCard, QuickActionCard.TitleProperty, "Academy.DeviceTutorialVideos");
        BindPath(deviceVideoCard, QuickActionCard.SubtitleProperty, "DeviceVideosSubtitle");
        BindDynamicResource(deviceVideoCard, QuickActionCard.IconSourceProperty, "Pp.Icon.Navigation.Device");
        BindPath(deviceVideoCard, PpBusinessNavigationCard.CommandProperty, "CatalogCommand");
        deviceVideoCard.CommandParameter = "video";
        AutomationProperties.SetAutomationId(deviceVideoCard, "AcademyDeviceVideoButton");

        var stemCard = new QuickActionCard();
        cardPanel.Children.Add(stemCard);
        ApplyTheme(page, stemCard, "Pp.Theme.QuickActionCard.Default");
        SetLocalized(serviceProvider, stemCard, QuickActionCard.TitleProperty, "Academy.StemTitle");
        BindPath(stemCard, QuickActionCard.SubtitleProperty, "StemSubtitle");
        BindDynamicResource(stemCard, QuickActionCard.IconSourceProperty, "Pp.Icon.Academy.Stem");
        BindPath(stemCard, PpBusinessNavigationCard.CommandProperty, "CatalogCommand");
        stemCard.CommandParameter = "stem";
        AutomationProperties.SetAutomationId(stemCard, "AcademyStemButton");

        var manualCard = new QuickActionCard();
        cardPanel.Children.Add(manualCard);
        ApplyTheme(page, manualCard, "Pp.Theme.QuickActionCard.Default");
        SetLocalized(serviceProvider, manualCard, QuickActionCard.TitleProperty, "Academy.Manual");
        BindPath(manualCard, QuickActionCard.SubtitleProperty, "ManualSubtitle");
        BindDynamicResource(manualCard, QuickActionCard.IconSourceProperty, "Pp.Icon.Academy.Manual");
        BindPath(manualCard, PpBusinessNavigationCard.CommandProperty, "CatalogCommand");
        manualCard.CommandParameter = "manual";
        AutomationProperties.SetAutomationId(manualCard, "AcademyManualButton");

        // This notice uses the same localized message as the catalog's empty notice but its own
        // visibility flag, IsCatalogEmptyVisible. That lets the overview and catalog empty states
        // be shown independently.
        var overviewEmptyNotice = new PpInlineNotice();
        learningPathsPanel.Children.Add(overviewEmptyNotice);
        ApplyTheme(page, overviewEmptyNotice, "Pp.Theme.InlineNotice.Default");
        overviewEmptyNotice.Kind = PpNoticeKind.Info;
        SetLocalized(serviceProvider, overviewEmptyNotice, PpInlineNotice.MessageProperty, "Academy.CatalogEmptyHint");
        BindPath(overviewEmptyNotice, Visual.IsVisibleProperty, "IsCatalogEmptyVisible");
        AutomationProperties.SetAutomationId(overviewEmptyNotice, "AcademyOverviewEmpty");

        // Beginner section
        var beginnerSection = new StackPanel();
        overviewPanel.Children.Add(beginnerSection);
        BindDynamicResource(beginnerSection, StackPanel.SpacingProperty, "Pp.Space.12");
        // The whole beginner section, including its header and "All" button, is hidden when
        // IsBeginnerSectionVisible is false.
        BindPath(beginnerSection, Visual.IsVisibleProperty, "IsBeginnerSectionVisible");
        AutomationProperties.SetAutomationId(beginnerSection, "AcademyV32BeginnerSection");

        var beginnerHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        beginnerSection.Children.Add(beginnerHeader);
        BindDynamicResource(beginnerHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var beginnerTitle = new TextBlock();
        beginnerHeader.Children.Add(beginnerTitle);
        ApplyTheme(page, beginnerTitle, "Pp.TextTheme.Subtitle");
        SetLocalized(serviceProvider, beginnerTitle, TextBlock.TextProperty, "Academy.BeginnerVideos");
        beginnerTitle.VerticalAlignment = VerticalAlignment.Center;

        var beginnerAllButton = new PpButton();
        beginnerHeader.Children.Add(beginnerAllButton);
        Grid.SetColumn(beginnerAllButton, 1);
        ApplyTheme(page, beginnerAllButton, "Pp.Theme.Button.Ghost");
        BindPath(beginnerAllButton, Button.CommandProperty, "CatalogCommand");
        // This sends "beginner", the same parameter as the beginner quick-action card, so both
        // controls reach the same catalog filter.
        beginnerAllButton.CommandParameter = "beginner";
        SetLocalized(serviceProvider, beginnerAllButton, ContentControl.ContentProperty, "Common.All");
        AutomationProperties.SetAutomationId(beginnerAllButton, "AcademyBeginnerSectionAllButton");

        var beginnerPreview = new ItemsControl();
        beginnerSection.Children.Add(beginnerPreview);
        // The preview lists BeginnerCourses. The catalog lists further down bind CatalogCourses
        // instead, but they reuse the same course card template.
        BindPath(beginnerPreview, ItemsControl.ItemsSourceProperty, "BeginnerCourses");
        // This works only because the key was registered with AddDeferred at the start of the
        // method. The lookup resolves the deferred entry into an actual template.
        SetStaticResource(page, beginnerPreview, ItemsControl.ItemTemplateProperty, "AcademyCourseCardTemplate");
        AutomationProperties.SetAutomationId(beginnerPreview, "AcademyBeginnerPreview");
        // ItemsPanel takes a factory, not a panel instance. The lambda builds a fresh panel
        // whenever the items presenter needs one, capturing serviceProvider for it.
        beginnerPreview.ItemsPanel = new FuncTemplate<Panel?>(() => CreateBeginnerPreviewPanel(serviceProvider));

        // STEM section
        var stemSection = new StackPanel();
        overviewPanel.Children.Add(stemSection);
        BindDynamicResource(stemSection, StackPanel.SpacingProperty, "Pp.Space.12");
        // The section shows only while IsStemLevelsVisible is true. Its level list shares the
        // StemLevels source with the catalog's level list below.
        BindPath(stemSection, Visual.IsVisibleProperty, "IsStemLevelsVisible");
        AutomationProperties.SetAutomationId(stemSection, "AcademyStemSection");

        var stemHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stemSection.Children.Add(stemHeader);
        BindDynamicResource(stemHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var stemTitle = new TextBlock();
        stemHeader.Children.Add(stemTitle);
        ApplyTheme(page, stemTitle, "Pp.TextTheme.Subtitle");
        SetLocalized(serviceProvider, stemTitle, TextBlock.TextProperty, "Academy.StemTitle");
        stemTitle.VerticalAlignment = VerticalAlignment.Center;

        var stemAllButton = new PpButton();
        stemHeader.Children.Add(stemAllButton);
        Grid.SetColumn(stemAllButton, 1);
        ApplyTheme(page, stemAllButton, "Pp.Theme.Button.Ghost");
        BindPath(stemAllButton, Button.CommandProperty, "CatalogCommand");
        stemAllButton.CommandParameter = "stem";
        SetLocalized(serviceProvider, stemAllButton, ContentControl.ContentProperty, "Common.All");
        AutomationProperties.SetAutomationId(stemAllButton, "AcademyStemSectionAllButton");

        var overviewStemLevels = new ItemsControl();
        stemSection.Children.Add(overviewStemLevels);
        // StemLevels feeds both this overview list and the catalog list further down. Both use the
        // same level card template but different item-panel factories.
        BindPath(overviewStemLevels, ItemsControl.ItemsSourceProperty, "StemLevels");
        SetStaticResource(page, overviewStemLevels, ItemsControl.ItemTemplateProperty, "AcademyStemLevelCardTemplate");
        AutomationProperties.SetAutomationId(overviewStemLevels, "AcademyOverviewStemLevels");
        overviewStemLevels.ItemsPanel = new FuncTemplate<Panel?>(() => CreateOverviewStemLevelsPanel(serviceProvider));

        // Manual section
        var manualSection = new StackPanel();
        overviewPanel.Children.Add(manualSection);
        BindDynamicResource(manualSection, StackPanel.SpacingProperty, "Pp.Space.12");
        // The manual section follows the same header-plus-list pattern as the beginner and STEM
        // sections, gated by IsManualVisible.
        BindPath(manualSection, Visual.IsVisibleProperty, "IsManualVisible");
        AutomationProperties.SetAutomationId(manualSection, "AcademyV32ManualSection");

        var manualHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        manualSection.Children.Add(manualHeader);
        BindDynamicResource(manualHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var manualTitle = new TextBlock();
        manualHeader.Children.Add(manualTitle);
        ApplyTheme(page, manualTitle, "Pp.TextTheme.Subtitle");
        SetLocalized(serviceProvider, manualTitle, TextBlock.TextProperty, "Academy.Manual");
        manualTitle.VerticalAlignment = VerticalAlignment.Center;

        var manualAllButton = new PpButton();
        manualHeader.Children.Add(manualAllButton);
        Grid.SetColumn(manualAllButton, 1);
        ApplyTheme(page, manualAllButton, "Pp.Theme.Button.Ghost");
        BindPath(manualAllButton, Button.CommandProperty, "CatalogCommand");
        manualAllButton.CommandParameter = "manual";
        SetLocalized(serviceProvider, manualAllButton, ContentControl.ContentProperty, "Common.All");
        AutomationProperties.SetAutomationId(manualAllButton, "AcademyManualSectionAllButton");

        var overviewManuals = new ItemsControl();
        manualSection.Children.Add(overviewManuals);
        // ManualCourses is a separate source from CatalogCourses. The manual template is shared
        // with the catalog's manual list.
        BindPath(overviewManuals, ItemsControl.ItemsSourceProperty, "ManualCourses");
        SetStaticResource(page, overviewManuals, ItemsControl.ItemTemplateProperty, "AcademyManualCardTemplate");
        overviewManuals.ItemsPanel = new FuncTemplate<Panel?>(() => CreateOverviewManualsPanel(serviceProvider));

        // Catalog
        var catalogGrid = new Grid();
        rootGrid.Children.Add(catalogGrid);
        BindDynamicResource(catalogGrid, Layoutable.MarginProperty, "Pp.Thickness.Page");
        SetStaticResource(page, catalogGrid, Layoutable.MaxWidthProperty, "Pp.ContentMaxWidth.Wide");
        // Row 0 ("Auto") holds the header at its natural height. Row 1 ("*") gives the scrolling
        // results all the remaining height.
        catalogGrid.RowDefinitions = new RowDefinitions("Auto,*");
        BindDynamicResource(catalogGrid, Grid.RowSpacingProperty, "Pp.Space.16");
        BindPath(catalogGrid, Visual.IsVisibleProperty, "IsCatalogReviewVisible");
        AutomationProperties.SetAutomationId(catalogGrid, "AcademyCatalog");

        // The three columns hold the back button, the title block that stretches between them, and
        // the reload button, left to right.
        var catalogHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        catalogGrid.Children.Add(catalogHeader);
        BindDynamicResource(catalogHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var catalogBackButton = new PpButton();
        catalogHeader.Children.Add(catalogBackButton);
        ApplyTheme(page, catalogBackButton, "Pp.Theme.Button.Soft");
        BindDynamicResource(catalogBackButton, PpButton.IconSourceProperty, "Pp.Icon.Action.Back");
        // The catalog's back button runs ClearDetailCommand. The article view's back button below
        // runs CloseArticleCommand instead.
        BindPath(catalogBackButton, Button.CommandProperty, "ClearDetailCommand");
        catalogBackButton.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(catalogBackButton, "AcademyCatalogBackButton");
        SetLocalized(serviceProvider, catalogBackButton, ContentControl.ContentProperty, "Common.Back");

        var catalogTitlePanel = new StackPanel();
        catalogHeader.Children.Add(catalogTitlePanel);
        Grid.SetColumn(catalogTitlePanel, 1);
        BindDynamicResource(catalogTitlePanel, StackPanel.SpacingProperty, "Pp.Space.2");
        catalogTitlePanel.VerticalAlignment = VerticalAlignment.Center;

        var catalogTitle = new TextBlock();
        catalogTitlePanel.Children.Add(catalogTitle);
        ApplyTheme(page, catalogTitle, "Pp.TextTheme.H2");
        BindPath(catalogTitle, TextBlock.TextProperty, "SelectedCourseTitle");
        // Long titles are cut with an ellipsis instead of wrapping, so the header keeps a single
        // line and its height stays stable.
        catalogTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(catalogTitle, "AcademyCatalogDetail");

        var catalogSubtitle = new TextBlock();
        catalogTitlePanel.Children.Add(catalogSubtitle);
        ApplyTheme(page, catalogSubtitle, "Pp.TextTheme.Meta");
        BindPath(catalogSubtitle, TextBlock.TextProperty, "SelectedCourseSubtitle");
        BindDynamicResource(catalogSubtitle, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
        catalogSubtitle.TextTrimming = TextTrimming.CharacterEllipsis;

        var catalogReloadButton = new PpButton();
        catalogHeader.Children.Add(catalogReloadButton);
        Grid.SetColumn(catalogReloadButton, 2);
        ApplyTheme(page, catalogReloadButton, "Pp.Theme.Button.Soft");
        BindDynamicResource(catalogReloadButton, PpButton.IconSourceProperty, "Pp.Icon.Action.Refresh");
        BindPath(catalogReloadButton, Button.CommandProperty, "ReloadCommand");
        // Like the overview reload button, this one binds the same ReloadCommand and is disabled
        // while IsLoading is true.
        BindPath(catalogReloadButton, InputElement.IsEnabledProperty, "!IsLoading");
        SetLocalized(serviceProvider, catalogReloadButton, ContentControl.ContentProperty, "Academy.Reload");
        catalogReloadButton.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(catalogReloadButton, "AcademyCatalogReloadButton");

        var catalogScrollViewer = new PpOverlayScrollViewer();
        catalogGrid.Children.Add(catalogScrollViewer);
        Grid.SetRow(catalogScrollViewer, 1);
        ApplyTheme(page, catalogScrollViewer, "Pp.Theme.OverlayScrollViewer.Default");

        var catalogPanel = new StackPanel();
        catalogScrollViewer.Content = catalogPanel;
        BindDynamicResource(catalogPanel, StackPanel.SpacingProperty, "Pp.Space.16");

        var catalogEmptyNotice = new PpInlineNotice();
        catalogPanel.Children.Add(catalogEmptyNotice);
        ApplyTheme(page, catalogEmptyNotice, "Pp.Theme.InlineNotice.Default");
        catalogEmptyNotice.Kind = PpNoticeKind.Info;
        SetLocalized(serviceProvider, catalogEmptyNotice, PpInlineNotice.MessageProperty, "Academy.CatalogEmptyHint");
        // This notice's visibility comes from IsCatalogResultsEmptyVisible, not from the
        // overview's IsCatalogEmptyVisible flag.
        BindPath(catalogEmptyNotice, Visual.IsVisibleProperty, "IsCatalogResultsEmptyVisible");
        AutomationProperties.SetAutomationId(catalogEmptyNotice, "AcademyCatalogEmpty");

        var catalogStemLevels = new ItemsControl();
        catalogPanel.Children.Add(catalogStemLevels);
        BindPath(catalogStemLevels, ItemsControl.ItemsSourceProperty, "StemLevels");
        SetStaticResource(page, catalogStemLevels, ItemsControl.ItemTemplateProperty, "AcademyStemLevelCardTemplate");
        // This level list has its own visibility flag, so the catalog can show or hide STEM levels
        // independently of the course and manual lists below it.
        BindPath(catalogStemLevels, Visual.IsVisibleProperty, "IsCatalogStemLevelsVisible");
        AutomationProperties.SetAutomationId(catalogStemLevels, "AcademyStemLevels");
        catalogStemLevels.ItemsPanel = new FuncTemplate<Panel?>(() => CreateCatalogStemLevelsPanel(serviceProvider));

        // This list and catalogManuals bind the same CatalogCourses source but render it with
        // different templates. IsCatalogCoursesVisible and IsCatalogManualsVisible choose whether
        // the results appear as course cards or as manual cards.
        var catalogCourses = new ItemsControl();
        catalogPanel.Children.Add(catalogCourses);
        BindPath(catalogCourses, ItemsControl.ItemsSourceProperty, "CatalogCourses");
        SetStaticResource(page, catalogCourses, ItemsControl.ItemTemplateProperty, "AcademyCourseCardTemplate");
        BindPath(catalogCourses, Visual.IsVisibleProperty, "IsCatalogCoursesVisible");
        AutomationProperties.SetAutomationId(catalogCourses, "AcademyCourses");
        catalogCourses.ItemsPanel = new FuncTemplate<Panel?>(() => CreateCatalogCoursesPanel(serviceProvider));

        var catalogManuals = new ItemsControl();
        catalogPanel.Children.Add(catalogManuals);
        BindPath(catalogManuals, ItemsControl.ItemsSourceProperty, "CatalogCourses");
        SetStaticResource(page, catalogManuals, ItemsControl.ItemTemplateProperty, "AcademyManualCardTemplate");
        BindPath(catalogManuals, Visual.IsVisibleProperty, "IsCatalogManualsVisible");
        AutomationProperties.SetAutomationId(catalogManuals, "AcademyManuals");
        catalogManuals.ItemsPanel = new FuncTemplate<Panel?>(() => CreateCatalogManualsPanel(serviceProvider));

        // Article detail
        var articleCard = new PpCard();
        rootGrid.Children.Add(articleCard);
        ApplyTheme(page, articleCard, "Pp.Theme.Card.Default");
        // The card kind is fixed as Static in code; it is not bound.
        articleCard.Kind = PpCardKind.Static;
        BindDynamicResource(articleCard, Layoutable.MarginProperty, "Pp.Thickness.Page");
        BindDynamicResource(articleCard, TemplatedControl.PaddingProperty, "Pp.Thickness.Page");
        BindPath(articleCard, Visual.IsVisibleProperty, "IsArticleDetailVisible");
        AutomationProperties.SetAutomationId(articleCard, "AcademyArticleDetail");

        var articleGrid = new Grid();
        articleCard.Content = articleGrid;
        // As in the catalog view, row 0 ("Auto") holds the header and row 1 ("*") holds the
        // scrolling article body.
        articleGrid.RowDefinitions = new RowDefinitions("Auto,*");
        BindDynamicResource(articleGrid, Grid.RowSpacingProperty, "Pp.Space.16");

        var articleHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        articleGrid.Children.Add(articleHeader);
        BindDynamicResource(articleHeader, Grid.ColumnSpacingProperty, "Pp.Space.12");

        var articleBackButton = new PpButton();
        articleHeader.Children.Add(articleBackButton);
        ApplyTheme(page, articleBackButton, "Pp.Theme.Button.Ghost");
        BindDynamicResource(articleBackButton, PpButton.IconSourceProperty, "Pp.Icon.Action.Back");
        BindPath(articleBackButton, Button.CommandProperty, "CloseArticleCommand");
        AutomationProperties.SetAutomationId(articleBackButton, "AcademyBackButton");
        SetLocalized(serviceProvider, articleBackButton, ContentControl.ContentProperty, "Academy.Back");

        var articleTitlePanel = new StackPanel();
        articleHeader.Children.Add(articleTitlePanel);
        Grid.SetColumn(articleTitlePanel, 1);

        var articleBadge = new PpBadge();
        articleTitlePanel.Children.Add(articleBadge);
        ApplyTheme(page, articleBadge, "Pp.Theme.Badge.Default");
        articleBadge.Tone = PpSemanticTone.Brand;
        // All article fields are read through SelectedArticle. Changing the selected article on
        // the view model refreshes the badge, title, meta line, summary and body together.
        BindPath(articleBadge, ContentControl.ContentProperty, "SelectedArticle.Category");
        articleBadge.HorizontalAlignment = HorizontalAlignment.Left;

        var articleTitle = new TextBlock();
        articleTitlePanel.Children.Add(articleTitle);
        ApplyTheme(page, articleTitle, "Pp.TextTheme.H2");
        BindPath(articleTitle, TextBlock.TextProperty, "SelectedArticle.Title");
        articleTitle.TextWrapping = TextWrapping.Wrap;

        var articleMeta = new TextBlock();
        articleTitlePanel.Children.Add(articleMeta);
        ApplyTheme(page, articleMeta, "Pp.TextTheme.Meta");
        BindPath(articleMeta, TextBlock.TextProperty, "SelectedArticle.Subtitle");
        BindDynamicResource(articleMeta, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");

        var articleScrollViewer = new PpOverlayScrollViewer();
        articleGrid.Children.Add(articleScrollViewer);
        Grid.SetRow(articleScrollViewer, 1);
        ApplyTheme(page, articleScrollViewer, "Pp.Theme.OverlayScrollViewer.Default");

        var articlePanel = new StackPanel();
        articleScrollViewer.Content = articlePanel;
        BindDynamicResource(articlePanel, StackPanel.SpacingProperty, "Pp.Space.16");
        // The article text is capped at the Pp.ContentMaxWidth.Article width, read once, and
        // aligned left, so wide windows leave empty space to the right instead of stretching the
        // lines.
        SetStaticResource(page, articlePanel, Layoutable.MaxWidthProperty, "Pp.ContentMaxWidth.Article");
        articlePanel.HorizontalAlignment = HorizontalAlignment.Left;

        var articleSummaryNotice = new PpInlineNotice();
        articlePanel.Children.Add(articleSummaryNotice);
        ApplyTheme(page, articleSummaryNotice, "Pp.Theme.InlineNotice.Default");
        articleSummaryNotice.Kind = PpNoticeKind.Info;
        BindPath(articleSummaryNotice, PpInlineNotice.MessageProperty, "SelectedArticle.Summary");

        var stepsTitle = new TextBlock();
        articlePanel.Children.Add(stepsTitle);
        ApplyTheme(page, stepsTitle, "Pp.TextTheme.H3");
        // The steps heading and the safety warning have no visibility binding. They appear
        // whenever the article card itself is visible, whatever the selected article holds.
        SetLocalized(serviceProvider, stepsTitle, TextBlock.TextProperty, "Academy.Steps");

        var articleBody = new TextBlock();
        articlePanel.Children.Add(articleBody);
        ApplyTheme(page, articleBody, "Pp.TextTheme.Body");
        // The body shows SelectedArticle.Chapters as a single wrapping text block, not as an item
        // list.
        BindPath(articleBody, TextBlock.TextProperty, "SelectedArticle.Chapters");
        articleBody.TextWrapping = TextWrapping.Wrap;

        var safetyNotice = new PpInlineNotice();
        articlePanel.Children.Add(safetyNotice);
        ApplyTheme(page, safetyNotice, "Pp.Theme.InlineNotice.Default");
        // This is the only Warning-kind notice on the page. All the other notices use Info.
        safetyNotice.Kind = PpNoticeKind.Warning;
        SetLocalized(serviceProvider, safetyNotice, PpInlineNotice.MessageProperty, "Academy.Safety");

        // A new name scope is attached to the page only after the whole tree is built, and it is
        // completed immediately. No names are registered into it in this method.
        var nameScope = new NameScope();
        NameScope.SetNameScope(page, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Looks up a resource once, at the moment of the call. It checks the page and its resource
    /// chain first, then falls back to the current application using the application's active theme
    /// variant. The fallback covers calls made while the page is not yet attached to a tree. It
    /// returns null when neither lookup finds the key.
    /// </summary>
    private static object? FindStaticResource(AcademyPage page, string key)
    {
        if (page.TryFindResource(key, out var value))
        {
            return value;
        }

        // Application.Current can be null, for example when no application is running. The pattern
        // match then skips the fallback, and the method returns null.
        if (Application.Current is { } application
            && application.TryGetResource(key, application.ActualThemeVariant, out value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The `as` cast means a missing key and a key holding a non-theme value have the same outcome:
    /// Theme is set to null.
    /// </summary>
    private static void ApplyTheme(AcademyPage page, StyledElement target, string key)
        => target.Theme = FindStaticResource(page, key) as ControlTheme;

    /// <summary>
    /// Writes a one-time copy of the resource value, including null when the key is not found, so
    /// later resource changes are not picked up. Use BindDynamicResource instead where the value
    /// has to track theme switches.
    /// </summary>
    private static void SetStaticResource(AcademyPage page, AvaloniaObject target, AvaloniaProperty property, string key)
        => target.SetValue(property, FindStaticResource(page, key));

    /// <summary>
    /// The observable follows the key through the control's resource chain and pushes each new
    /// value. Theme or resource swaps therefore update the property live. The helper takes a
    /// Control because the lookup needs the control's place in the tree.
    /// </summary>
    private static void BindDynamicResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// The binding resolves against the target's DataContext. Paths may be dotted
    /// ("SelectedArticle.Title") or prefixed with "!" to negate a boolean ("!IsLoading").
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        => target.Bind(property, new Binding(path));

    /// <summary>
    /// Resolves a localization key through LocExtension using the page's service provider. A
    /// binding result is bound so the text can update later. Any other result is written once as a
    /// plain value.
    /// </summary>
    private static void SetLocalized(IServiceProvider serviceProvider, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
