/*
 * Builds, entirely in code, the visual for one template choice in a list, holding two alternative
 * layouts that switch on the item's IsWide value. BuildTemplateChoice places both layouts in one
 * grid and calls CreateThumbnail and CreateCheckBadge for each, so every thumbnail and badge
 * exists twice and only one copy is visible. Item data arrives through reflection bindings against
 * the DataContext, while selection is read from the enclosing ListBoxItem. Spacing, sizes and
 * brushes are bound by resource key as live observables, whereas themes and the corner radius are
 * looked up once.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class TemplateSettingsPanel : UserControl
{
    /// <summary>
    /// Walks up to the nearest ListBoxItem ancestor, so selection-driven visuals only work when the
    /// built control sits inside a ListBoxItem container.
    /// </summary>
    private const string ListBoxItemSelectedPath = "$parent[ListBoxItem].IsSelected";

    /// <summary>
    /// Both layouts share column 0 and are made visible by opposite values of IsWide, so exactly
    /// one shows at a time; column 1 holds only the narrow badge.
    /// </summary>
    private Control BuildTemplateChoice()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        BindResource(root, Grid.ColumnSpacingProperty, "Pp.Space.2");
        // Bound from the item so each choice carries its own automation id rather than a shared
        // one.
        root.Bind(AutomationProperties.AutomationIdProperty, CreateBinding("AutomationId"));

        // Narrow layout: thumbnail above a centred label.
        var narrowHost = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(narrowHost, StackPanel.SpacingProperty, "Pp.Space.4");
        // The leading "!" negates the bound value, making this host the complement of the wide
        // one.
        narrowHost.Bind(IsVisibleProperty, CreateBinding("!IsWide"));
        narrowHost.Children.Add(CreateThumbnail());

        var narrowLabel = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.TemplateChoice"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Narrow labels allow three wrapped lines before trimming with an ellipsis, against two in
        // the wide layout where the description adds height.
        narrowLabel.Bind(TextBlock.TextProperty, CreateBinding("Label"));
        narrowHost.Children.Add(narrowLabel);
        root.Children.Add(narrowHost);

        // Wide layout: thumbnail with its badge beside label and description.
        var wideHost = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(wideHost, Grid.ColumnSpacingProperty, "Pp.Space.6");
        wideHost.Bind(IsVisibleProperty, CreateBinding("IsWide"));

        var thumbnailHost = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        thumbnailHost.Children.Add(CreateThumbnail());

        var wideBadge = CreateCheckBadge();
        // The badge keeps the Top alignment from CreateCheckBadge, so inside this Panel it
        // overlaps the thumbnail's top-right corner.
        wideBadge.HorizontalAlignment = HorizontalAlignment.Right;
        wideBadge.Bind(IsVisibleProperty, CreateBinding(ListBoxItemSelectedPath));
        thumbnailHost.Children.Add(wideBadge);
        wideHost.Children.Add(thumbnailHost);

        var textHost = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textHost, 1);
        BindResource(textHost, StackPanel.SpacingProperty, "Pp.Space.2");

        var wideLabel = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.TemplateChoice"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        wideLabel.Bind(TextBlock.TextProperty, CreateBinding("Label"));
        textHost.Children.Add(wideLabel);

        var description = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.TemplateHint"),
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, CreateBinding("Description"));
        textHost.Children.Add(description);
        wideHost.Children.Add(textHost);
        root.Children.Add(wideHost);

        // Narrow layout badge in the second column.
        var narrowBadge = CreateCheckBadge();
        Grid.SetColumn(narrowBadge, 1);
        // Requires both inputs to be true: selected and not wide. Without the IsWide term a
        // selected wide item would show this badge next to the overlay badge.
        narrowBadge.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                CreateBinding(ListBoxItemSelectedPath),
                CreateBinding("!IsWide")
            }
        });
        root.Children.Add(narrowBadge);

        return root;
    }

    private PpTemplateThumbnail CreateThumbnail()
    {
        var thumbnail = new PpTemplateThumbnail
        {
            Theme = FindTheme("Pp.Theme.TemplateThumbnail.Default")
        };
        thumbnail.Bind(PpTemplateThumbnail.GeometryProperty, CreateBinding("Geometry"));
        thumbnail.Bind(PpTemplateThumbnail.BandGeometryProperty, CreateBinding("BandGeometry"));
        thumbnail.Bind(PpTemplateThumbnail.IsSolidProperty, CreateBinding("IsSolid"));
        // Selection comes from the item container, not from the DataContext, so the thumbnail
        // follows the list's own selection.
        thumbnail.Bind(PpTemplateThumbnail.IsSelectedProperty, CreateBinding(ListBoxItemSelectedPath));
        return thumbnail;
    }

    private Border CreateCheckBadge()
    {
        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(badge, WidthProperty, "Pp.Icon.XS");
        BindResource(badge, HeightProperty, "Pp.Icon.XS");
        // One-time lookup: if the key is missing or not a CornerRadius, the border keeps its
        // default corners and later resource changes are not picked up.
        if (this.FindResource("Pp.Radius.Full") is CornerRadius radius)
            badge.CornerRadius = radius;
        BindResource(badge, Border.BackgroundProperty, "Pp.Brush.Brand.Primary");

        var icon = new PpIcon
        {
            IsDecorative = true
        };
        BindResource(icon, MarginProperty, "Pp.Thickness.Inset2");
        BindResource(icon, SvgIcon.SourceProperty, "Pp.Icon.Action.Check");
        BindResource(icon, SvgIcon.ForegroundProperty, "Pp.Brush.Text.OnPrimary");
        badge.Child = icon;

        return badge;
    }

    /// <summary>
    /// Paths are resolved by reflection against the item's DataContext at run time, so a misspelt
    /// name fails only as a binding error. A binding made in code has no XAML type resolver, so the one
    /// type a path names ($parent[ListBoxItem]) is resolved here.
    /// </summary>
    private static ReflectionBinding CreateBinding(string path) => new ReflectionBinding { Path = path, TypeResolver = (_, _) => typeof(ListBoxItem) };

    /// <summary>
    /// Yields null when the key is missing or holds something other than a ControlTheme, leaving
    /// the control on its default theme.
    /// </summary>
    private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable pushes the resource's current value and again whenever it changes, so the
        // property tracks resource updates instead of copying one value.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
