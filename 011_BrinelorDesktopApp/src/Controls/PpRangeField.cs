/*
 * Holds a nullable start and end value with two-way binding, plus bounds and a unit label. When
 * Start or End changes, class handlers check the range again, raise IsRangeValid and switch the
 * :error pseudo-class on or off, so styles can mark an inverted range.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>An ordered numeric range with independent bound fields.</summary>
public sealed class PpRangeField : TemplatedControl
{
    public static readonly StyledProperty<double?> StartProperty =
        AvaloniaProperty.Register<PpRangeField, double?>(nameof(Start), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double?> EndProperty =
        AvaloniaProperty.Register<PpRangeField, double?>(nameof(End), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Minimum and Maximum default to the full double range, and this class does not apply them to
    /// Start or End.
    /// </summary>
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<PpRangeField, double>(nameof(Minimum), double.MinValue);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PpRangeField, double>(nameof(Maximum), double.MaxValue);

    public static readonly StyledProperty<string> UnitProperty =
        AvaloniaProperty.Register<PpRangeField, string>(nameof(Unit), string.Empty);

    public static readonly DirectProperty<PpRangeField, bool> IsRangeValidProperty =
        AvaloniaProperty.RegisterDirect<PpRangeField, bool>(nameof(IsRangeValid), value => value.IsRangeValid);

    static PpRangeField()
    {
        StartProperty.Changed.AddClassHandler<PpRangeField>((field, _) => field.ValidateRange());
        EndProperty.Changed.AddClassHandler<PpRangeField>((field, _) => field.ValidateRange());
    }

    public double? Start { get => GetValue(StartProperty); set => SetValue(StartProperty, value); }
    public double? End { get => GetValue(EndProperty); set => SetValue(EndProperty, value); }
    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    /// <summary>
    /// A missing bound counts as valid; Start 5 with End 3 is invalid, and a NaN bound fails the
    /// comparison, so it also reads as invalid.
    /// </summary>
    public bool IsRangeValid => Start is null || End is null || Start <= End;

    private void ValidateRange()
    {
        // The previous result is not stored, so the old value passed here is taken as the opposite
        // of the current one.
        RaisePropertyChanged(IsRangeValidProperty, oldValue: !IsRangeValid, newValue: IsRangeValid);
        PseudoClasses.Set(":error", !IsRangeValid);
    }
}
