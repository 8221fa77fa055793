/*
 * A button holding three string styled properties, Axis, Position and Label, each defaulting to an
 * empty string. They are for styles, templates or handlers to read. The class adds no behavior and
 * does not check what values are set.
 */
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpViewportAlignHandle : Button
{
    public PpViewportAlignHandle() { }

    /// <summary>
    /// As styled properties, these can be set from styles and bound in markup, not only assigned in
    /// code.
    /// </summary>
    public static readonly StyledProperty<string> AxisProperty =
        AvaloniaProperty.Register<PpViewportAlignHandle, string>(nameof(Axis), string.Empty);

    public static readonly StyledProperty<string> PositionProperty =
        AvaloniaProperty.Register<PpViewportAlignHandle, string>(nameof(Position), string.Empty);

    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<PpViewportAlignHandle, string>(nameof(Label), string.Empty);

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

    public string Position
    {
        get => GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }
}
