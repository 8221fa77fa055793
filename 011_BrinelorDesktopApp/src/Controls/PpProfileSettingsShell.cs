/*
 * Layout shell for profile settings with four content slots: header, navigation, inspector and
 * footer. The control template places each slot, and the class itself holds no behavior.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpProfileSettingsShell : TemplatedControl
{
    /// <summary>
    /// Each slot defaults to null and accepts any object as its content.
    /// </summary>
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<PpProfileSettingsShell, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<object?> NavigationContentProperty =
        AvaloniaProperty.Register<PpProfileSettingsShell, object?>(nameof(NavigationContent));

    public static readonly StyledProperty<object?> InspectorContentProperty =
        AvaloniaProperty.Register<PpProfileSettingsShell, object?>(nameof(InspectorContent));

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<PpProfileSettingsShell, object?>(nameof(FooterContent));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? NavigationContent
    {
        get => GetValue(NavigationContentProperty);
        set => SetValue(NavigationContentProperty, value);
    }

    public object? InspectorContent
    {
        get => GetValue(InspectorContentProperty);
        set => SetValue(InspectorContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }
}
