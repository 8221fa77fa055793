/*
 * A focusable toggle with a loading state in which clicks and Space/Enter leave IsChecked
 * unchanged. The loading flag is mirrored to the :loading pseudo-class for styling. It also
 * carries a KnobOffset value that this class itself never reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpToggle : ToggleButton
{
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<PpToggle, bool>(nameof(IsLoading), false);

    public static readonly StyledProperty<double> KnobOffsetProperty =
        AvaloniaProperty.Register<PpToggle, double>(nameof(KnobOffset), 0d);

    /// <summary>
    /// Registered once per type, this handler keeps the pseudo-class in step with every change of
    /// IsLoading, whatever sets it.
    /// </summary>
    static PpToggle() =>
        IsLoadingProperty.Changed.AddClassHandler<PpToggle>((toggle, value) =>
            toggle.PseudoClasses.Set(":loading", value.GetNewValue<bool>()));

    public PpToggle() => Focusable = true;

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public double KnobOffset
    {
        get => GetValue(KnobOffsetProperty);
        set => SetValue(KnobOffsetProperty, value);
    }

    protected override void OnClick()
    {
        if (!IsLoading)
        {
            base.OnClick();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Space or Key.Enter)
        {
            if (!IsLoading)
            {
                // A null (indeterminate) state counts as unchecked, so it becomes true.
                IsChecked = !IsChecked.GetValueOrDefault();
            }
            // Space and Enter are always marked handled and never reach base.OnKeyDown, even while
            // loading.
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }
}
