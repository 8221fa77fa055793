/*
 * Builds the slicing page around a SlicingViewModel. The constructors set that view model as the
 * DataContext, hook up localization and the shared shell chrome, load the XAML, and then keep the
 * object-profile button in step with the view model's ObjectProfileChanged event. The shell title
 * and narrow navigation label come from localized lookups, with fallbacks. Private builders create
 * list rows, color swatches and item panels whose spacing, sizes and brushes are bound to theme
 * resource keys rather than fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Localization;
using Brinelor.Desktop.App.Content;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Design;
using Brinelor.Desktop.App.Shell;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Slicing.Pipeline;
using Brinelor.Desktop.Slicing.Profiles;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// The parameterless constructor takes the view model from the app services and hands it to the
    /// main constructor.
    /// </summary>
    public SlicingPage()
        : this(PpSlicingAppServices.GetViewModel())
    {
    }

    public SlicingPage(SlicingViewModel viewModel)
    {
        // A null view model throws here, before any subscription or chrome setup runs.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _localizationSubscription = new ContentPageLocalizationSubscription(this);
        // ApplyLocalizedPageChrome is given to the shell as a callback and is also run once
        // straight away, so the chrome is set before InitializeComponent loads the XAML.
        _contentPageShell = ContentLocalizedContentPageShell.NewSharedGrid(this, ApplyLocalizedPageChrome);
        ApplyLocalizedPageChrome();
        InitializeComponent();

        // Subscribing first and then syncing makes the button show the current selection instead
        // of waiting for the first change.
        viewModel.ObjectProfileChanged += OnObjectProfileChanged;
        SyncObjectProfileButtonFromSelected();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Attaches the profile handler to whichever SlicingViewModel becomes the DataContext; any
        // other DataContext is ignored.
        if (DataContext is SlicingViewModel vm)
            vm.ObjectProfileChanged += OnObjectProfileChanged;
    }

    /// <summary>
    /// Uses the localized title for "slicing-page" and falls back to the base title when that
    /// lookup returns null.
    /// </summary>
    public override string MeasureShellTitle() =>
        PpBuildComponents.ContentPageChromeShellMeasureTitle("slicing-page") ?? base.MeasureShellTitle();

    /// <summary>
    /// Tries the localized nav label, then the shell's derived label, then the base value, taking
    /// the first one that is not null.
    /// </summary>
    public override string? MeasureNavigationNarrowLabel =>
        PpBuildComponents.Nav("slicing-page") ??
        ContentLocalizedContentPageShell.MeasureNavNarrowPascalShellLabel(this) ??
        base.MeasureNavigationNarrowLabel;

    /// <summary>
    /// The row has a star-sized text column and an auto-sized badge column, so long names are cut
    /// off with an ellipsis instead of pushing the badge out of view.
    /// </summary>
    private Control BuildListItemRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
        };
        // Resource observables keep spacing in step when the theme's resources change.
        row.Bind(Grid.ColumnSpacingProperty, row.GetResourceObservable("Pp.Space.8"));

        var texts = new StackPanel();
        texts.Bind(StackPanel.SpacingProperty, texts.GetResourceObservable("Pp.Space.2"));
        row.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Name, Summary and BadgeText are read from the row's inherited DataContext item.
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            Theme = this.FindResource("Pp.TextTheme.Micro") as ControlTheme,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Summary"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Pp.Brush.Text.Secondary"));
        texts.Children.Add(subtitle);

        var badge = new PpBadge
        {
            Theme = this.FindResource("Pp.Theme.Badge.Default") as ControlTheme,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, 1);
        badge.Bind(ContentControl.ContentProperty, new Binding("BadgeText"));
        row.Children.Add(badge);

        return row;
    }

    private static Control BuildHorizontalItemsPanel()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));
        return panel;
    }

    private Control BuildColorSwatch()
    {
        var swatch = new Border();
        swatch.Bind(Layoutable.WidthProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
        swatch.Bind(Layoutable.HeightProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
        swatch.Bind(Border.CornerRadiusProperty, swatch.GetResourceObservable("Pp.Radius.4"));
        swatch.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
        swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("Pp.Brush.Neutral.BorderCard"));
        // Sets the hairline border only when that resource resolves to a Thickness; otherwise the
        // default thickness stays.
        if (this.FindResource("Pp.Border.Hairline") is Thickness hairline)
            swatch.BorderThickness = hairline;
        return swatch;
    }

    /// <summary>
    /// Vertical counterpart of the horizontal panel, using the same Pp.Space.4 spacing.
    /// </summary>
    private static Control BuildVerticalItemsPanel()
    {
        var panel = new StackPanel();
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));
        return panel;
    }
}
