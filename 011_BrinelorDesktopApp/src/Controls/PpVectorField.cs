/*
 * Holds three nullable components, a unit label and mixed and linked flags as styled properties;
 * the class only stores them and has no logic that relates them.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A fixed three-component vector editor for size, position, and normal inputs.</summary>
public sealed class PpVectorField : TemplatedControl
{
    /// <summary>
    /// X, Y and Z bind two-way by default and may be null, which leaves that component without a
    /// value.
    /// </summary>
    public static readonly StyledProperty<double?> XProperty =
        AvaloniaProperty.Register<PpVectorField, double?>(nameof(X), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double?> YProperty =
        AvaloniaProperty.Register<PpVectorField, double?>(nameof(Y), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double?> ZProperty =
        AvaloniaProperty.Register<PpVectorField, double?>(nameof(Z), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Unit defaults to an empty string, not null.
    /// </summary>
    public static readonly StyledProperty<string> UnitProperty =
        AvaloniaProperty.Register<PpVectorField, string>(nameof(Unit), string.Empty);

    /// <summary>
    /// IsMixed uses the default one-way binding mode; IsLinked binds two-way, so changes made on
    /// the control reach the bound source.
    /// </summary>
    public static readonly StyledProperty<bool> IsMixedProperty =
        AvaloniaProperty.Register<PpVectorField, bool>(nameof(IsMixed));

    public static readonly StyledProperty<bool> IsLinkedProperty =
        AvaloniaProperty.Register<PpVectorField, bool>(nameof(IsLinked), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public double? X { get => GetValue(XProperty); set => SetValue(XProperty, value); }
    public double? Y { get => GetValue(YProperty); set => SetValue(YProperty, value); }
    public double? Z { get => GetValue(ZProperty); set => SetValue(ZProperty, value); }
    public string Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    public bool IsMixed { get => GetValue(IsMixedProperty); set => SetValue(IsMixedProperty, value); }
    public bool IsLinked { get => GetValue(IsLinkedProperty); set => SetValue(IsLinkedProperty, value); }
}
