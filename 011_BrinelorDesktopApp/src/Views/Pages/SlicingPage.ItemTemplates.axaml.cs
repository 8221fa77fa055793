/*
 * Builds three item templates for the slicing page's lists in code: a colour swatch with a name,
 * one bold line of text, and a job row with an icon, a title, a subtitle and a status. Each
 * template property creates its FuncDataTemplate the first time it is read and caches it in a
 * backing field, so later reads return the same instance. The builder methods ignore the arguments
 * they are given, and item data reaches the controls only through bindings. Theme values arrive
 * either through resource observables that follow resource changes or through one-time lookups
 * with FindStaticResource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
  /// <summary>
  /// Each field stays null until its matching property is first read.
  /// </summary>
  private IDataTemplate? _swatchItemTemplate;
  private IDataTemplate? _plainTextItemTemplate;
  private IDataTemplate? _jobRowItemTemplate;

  internal IDataTemplate SwatchItemTemplate =>
    _swatchItemTemplate ??= new FuncDataTemplate<object>((_, _) => BuildSwatchItem());

  internal IDataTemplate PlainTextItemTemplate =>
    _plainTextItemTemplate ??= new FuncDataTemplate<object>((_, _) => BuildPlainTextItem());

  internal IDataTemplate JobRowItemTemplate =>
    _jobRowItemTemplate ??= new FuncDataTemplate<object>((_, _) => BuildJobRowItem());

  /// <summary>
  /// Returns null when the key is not found, so callers match the result by type and keep the
  /// control's default value when the lookup fails.
  /// </summary>
  private object? FindStaticResource(string key) =>
    this.TryFindResource(key, out var value) ? value : null;

  private Control BuildSwatchItem()
  {
    var panel = new StackPanel { Orientation = Orientation.Horizontal };
    panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.6"));

    var swatch = new Border { VerticalAlignment = VerticalAlignment.Center };
    swatch.Bind(Layoutable.WidthProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
    swatch.Bind(Layoutable.HeightProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
    // Read once at build time, so a later change to this resource does not reach swatches already
    // built, unlike the observed width, height and border brush.
    if (FindStaticResource("Pp.Radius.4") is CornerRadius radius)
      swatch.CornerRadius = radius;
    // SwatchBrush and DisplayName are resolved against the item that becomes the control's
    // DataContext.
    swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
    swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("Pp.Brush.Neutral.BorderCard"));
    if (FindStaticResource("Pp.Border.Hairline") is Thickness hairline)
      swatch.BorderThickness = hairline;
    panel.Children.Add(swatch);

    var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
    panel.Children.Add(label);

    return panel;
  }

  private Control BuildPlainTextItem()
  {
    var text = new TextBlock
    {
      FontWeight = FontWeight.SemiBold,
      TextTrimming = TextTrimming.CharacterEllipsis
    };
    // A binding with no path targets the item itself, which suits lists whose items are plain
    // values such as strings.
    text.Bind(TextBlock.TextProperty, new Binding());
    return text;
  }

  private Control BuildJobRowItem()
  {
    // The first column holds the fixed icon frame, the middle column takes the remaining width so
    // long titles trim, and the last column fits the status.
    var grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
      ColumnSpacing = 9
    };
    // AutomationName gives assistive technology one name for the whole row.
    grid.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

    var iconFrame = new Border
    {
      Width = 30,
      Height = 30,
      CornerRadius = new CornerRadius(8)
    };
    iconFrame.Bind(Border.BackgroundProperty, iconFrame.GetResourceObservable("Pp.Brush.Brand.Surface"));

    var icon = new PpIcon
    {
      Width = 17,
      Height = 17,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    // Every row shows the same slicing glyph, and only the texts and the status come from the
    // item.
    icon.Bind(SvgIcon.SourceProperty, icon.GetResourceObservable("Pp.Icon.Navigation.Slicing"));
    icon.Bind(SvgIcon.ForegroundProperty, icon.GetResourceObservable("Pp.Brush.Brand.Primary"));
    iconFrame.Child = icon;
    grid.Children.Add(iconFrame);

    var texts = new StackPanel { Spacing = 2 };
    Grid.SetColumn(texts, 1);

    var title = new TextBlock
    {
      FontWeight = FontWeight.SemiBold,
      TextTrimming = TextTrimming.CharacterEllipsis
    };
    title.Bind(TextBlock.TextProperty, new Binding("Title"));
    texts.Children.Add(title);

    var subtitle = new TextBlock
    {
      FontSize = 10,
      TextTrimming = TextTrimming.CharacterEllipsis
    };
    subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
    subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Pp.Brush.Text.Secondary"));
    texts.Children.Add(subtitle);

    grid.Children.Add(texts);

    var status = new TextBlock
    {
      FontSize = 10,
      VerticalAlignment = VerticalAlignment.Center
    };
    // Placed in the last column so the status stays right-aligned beside the trimmed texts.
    Grid.SetColumn(status, 2);
    status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
    status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("Pp.Brush.Brand.Primary"));
    grid.Children.Add(status);

    return grid;
  }
}
