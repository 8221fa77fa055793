/*
 * Content row for a setting that carries an override toggle and the inherited value text. It has
 * no logic of its own; its style decides how these are shown.
 */
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpOverrideSettingRow : ContentControl
{
    /// <summary>
    /// Off by default and two-way, so toggling it in the template updates the bound setting.
    /// </summary>
    public static readonly StyledProperty<bool> IsOverrideEnabledProperty =
        AvaloniaProperty.Register<PpOverrideSettingRow, bool>(nameof(IsOverrideEnabled), false, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string> InheritedValueProperty =
        AvaloniaProperty.Register<PpOverrideSettingRow, string>(nameof(InheritedValue), string.Empty);

    public bool IsOverrideEnabled
    {
        get => GetValue(IsOverrideEnabledProperty);
        set => SetValue(IsOverrideEnabledProperty, value);
    }

    public string InheritedValue
    {
        get => GetValue(InheritedValueProperty);
        set => SetValue(InheritedValueProperty, value);
    }
}
