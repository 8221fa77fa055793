using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A page's heading: Title over a secondary Subtitle.</summary>
public class PpPageHeader : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<PpPageHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<PpPageHeader, string?>(nameof(Subtitle));

    public PpPageHeader()
    {
        var title = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = this[!TitleProperty] };
        var subtitle = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = this[!SubtitleProperty] };
        Content = new StackPanel { Spacing = 4, Children = { title, subtitle } };
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
}

/// <summary>The heading of a parameter section: Title, and CountText at the right.</summary>
public class PpParameterSectionHeader : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<PpParameterSectionHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> CountTextProperty =
        AvaloniaProperty.Register<PpParameterSectionHeader, string?>(nameof(CountText));

    public PpParameterSectionHeader()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = this[!TitleProperty] };
        var count = new TextBlock { Opacity = 0.7, [!TextBlock.TextProperty] = this[!CountTextProperty] };
        Grid.SetColumn(count, 1);
        Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { title, count } };
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? CountText { get => GetValue(CountTextProperty); set => SetValue(CountTextProperty, value); }
}

/// <summary>A setting row: Title and Description at the left, the editor (ValueContent) at the right.</summary>
public class PpQuickSettingRow : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<PpQuickSettingRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<PpQuickSettingRow, string?>(nameof(Description));

    public static readonly StyledProperty<object?> ValueContentProperty =
        AvaloniaProperty.Register<PpQuickSettingRow, object?>(nameof(ValueContent));

    public PpQuickSettingRow()
    {
        var title = new TextBlock { [!TextBlock.TextProperty] = this[!TitleProperty] };
        var description = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = this[!DescriptionProperty] };
        var value = new ContentControl { VerticalAlignment = VerticalAlignment.Center, [!ContentControl.ContentProperty] = this[!ValueContentProperty] };
        Grid.SetColumn(value, 1);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Children = { new StackPanel { Spacing = 2, Children = { title, description } }, value },
        };
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

    public object? ValueContent { get => GetValue(ValueContentProperty); set => SetValue(ValueContentProperty, value); }
}
