/*
 * Defines a navigation card for one recent project, with styled properties for its thumbnail,
 * name, fallback initial, accent brush, two metadata lines and cloud and invalid flags. A static
 * constructor turns three of these properties into pseudo-classes, so styles can react to them
 * without extra bindings. The remaining properties are plain values for the template to read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed class RecentProjectItem : PpBusinessNavigationCard
{
    public static readonly StyledProperty<IImage?> ThumbnailProperty =
        AvaloniaProperty.Register<RecentProjectItem, IImage?>(nameof(Thumbnail));

    public static readonly StyledProperty<string> ProjectNameProperty =
        AvaloniaProperty.Register<RecentProjectItem, string>(nameof(ProjectName), string.Empty);

    /// <summary>
    /// Defaults to a diamond glyph when no initial is supplied.
    /// </summary>
    public static readonly StyledProperty<string> InitialProperty =
        AvaloniaProperty.Register<RecentProjectItem, string>(nameof(Initial), "◇");

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<RecentProjectItem, IBrush?>(nameof(AccentBrush), Brushes.LightBlue);

    public static readonly StyledProperty<string> MetadataProperty =
        AvaloniaProperty.Register<RecentProjectItem, string>(nameof(Metadata), string.Empty);

    public static readonly StyledProperty<string> SecondaryMetadataProperty =
        AvaloniaProperty.Register<RecentProjectItem, string>(nameof(SecondaryMetadata), string.Empty);

    public static readonly StyledProperty<bool> IsCloudProperty =
        AvaloniaProperty.Register<RecentProjectItem, bool>(nameof(IsCloud));

    public static readonly StyledProperty<bool> IsInvalidProperty =
        AvaloniaProperty.Register<RecentProjectItem, bool>(nameof(IsInvalid));

    /// <summary>
    /// Class handlers run for every instance on each property change, so the pseudo-classes follow
    /// values that bindings or styles set later, not just at construction.
    /// </summary>
    static RecentProjectItem()
    {
        // :preview is set only while an image is assigned, and setting Thumbnail back to null
        // clears it.
        ThumbnailProperty.Changed.AddClassHandler<RecentProjectItem>((item, value) =>
            item.PseudoClasses.Set(":preview", value.GetNewValue<IImage?>() is not null));
        // :cloud and :invalid mirror their bool values; because the defaults are false and the
        // handlers fire only on change, a new item starts with neither.
        IsCloudProperty.Changed.AddClassHandler<RecentProjectItem>((item, value) =>
            item.PseudoClasses.Set(":cloud", value.GetNewValue<bool>()));
        IsInvalidProperty.Changed.AddClassHandler<RecentProjectItem>((item, value) =>
            item.PseudoClasses.Set(":invalid", value.GetNewValue<bool>()));
    }

    /// <summary>
    /// These CLR wrappers only route through GetValue and SetValue, so setting them in code or in
    /// XAML triggers the same change handlers.
    /// </summary>
    public IImage? Thumbnail
    {
        get => GetValue(ThumbnailProperty);
        set => SetValue(ThumbnailProperty, value);
    }

    public string ProjectName
    {
        get => GetValue(ProjectNameProperty);
        set => SetValue(ProjectNameProperty, value);
    }

    public string Initial
    {
        get => GetValue(InitialProperty);
        set => SetValue(InitialProperty, value);
    }

    public IBrush? AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public string Metadata
    {
        get => GetValue(MetadataProperty);
        set => SetValue(MetadataProperty, value);
    }

    public string SecondaryMetadata
    {
        get => GetValue(SecondaryMetadataProperty);
        set => SetValue(SecondaryMetadataProperty, value);
    }

    public bool IsCloud
    {
        get => GetValue(IsCloudProperty);
        set => SetValue(IsCloudProperty, value);
    }

    public bool IsInvalid
    {
        get => GetValue(IsInvalidProperty);
        set => SetValue(IsInvalidProperty, value);
    }
}
