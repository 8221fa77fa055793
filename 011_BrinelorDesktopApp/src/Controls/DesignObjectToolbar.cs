/*
 * A toolbar content control for design objects that adds header and footer slots beside its main
 * Content. Both slots are plain styled properties, so a control template decides where, or
 * whether, they appear.
 */
namespace Brinelor.Desktop.App.Controls;

using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

public sealed class DesignObjectToolbar : ContentControl
{
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<DesignObjectToolbar, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<DesignObjectToolbar, object?>(nameof(FooterContent));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }
}
