/*
 * A button like the align handle but with only Axis and Label. It holds two string properties that
 * default to empty for templates or handlers to read, and it adds no behavior of its own.
 */
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpViewportMirrorHandle : Button
{
    public PpViewportMirrorHandle() { }

    public static readonly StyledProperty<string> AxisProperty =
        AvaloniaProperty.Register<PpViewportMirrorHandle, string>(nameof(Axis), string.Empty);

    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<PpViewportMirrorHandle, string>(nameof(Label), string.Empty);

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    public string Axis
    {
        get => GetValue(AxisProperty);
        set => SetValue(AxisProperty, value);
    }
}
