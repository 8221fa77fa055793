/*
 * Edits a nullable double as text: on commit it parses the trimmed text with the current culture,
 * checks it against Minimum and Maximum, then writes both Value and a reformatted Text. A Value
 * change from outside reformats Text, except while a commit is running: _isSynchronizing marks
 * that window so the commit's own writes do not loop back. Mixed and automatic states blank the
 * text and show a localized watermark. The watermark key is kept so the watermark can be looked up
 * again when localized text refreshes. A small record pairs a preset value with the label shown
 * for it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpNumericField : PpTextField
{
    /// <summary>
    /// When false, a failed commit puts back the text of the last valid value; when true, the
    /// rejected text stays visible for correction.
    /// </summary>
    public static readonly StyledProperty<bool> PreserveInvalidTextProperty =
        AvaloniaProperty.Register<PpNumericField, bool>(nameof(PreserveInvalidText));

    public static readonly StyledProperty<double?> ValueProperty =
        AvaloniaProperty.Register<PpNumericField, double?>(nameof(Value), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<PpNumericField, double>(nameof(Minimum), double.MinValue);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PpNumericField, double>(nameof(Maximum), double.MaxValue);

    public static readonly StyledProperty<int> DecimalPlacesProperty =
        AvaloniaProperty.Register<PpNumericField, int>(nameof(DecimalPlaces), 2);

    public static readonly StyledProperty<double> StepProperty =
        AvaloniaProperty.Register<PpNumericField, double>(nameof(Step), 1d);

    public static readonly StyledProperty<bool> IsMixedProperty =
        AvaloniaProperty.Register<PpNumericField, bool>(nameof(IsMixed));

    public static readonly StyledProperty<bool> AllowsAutomaticProperty =
        AvaloniaProperty.Register<PpNumericField, bool>(nameof(AllowsAutomatic));

    public static readonly StyledProperty<bool> IsAutomaticProperty =
        AvaloniaProperty.Register<PpNumericField, bool>(nameof(IsAutomatic));

    /// <summary>
    /// Text restored after a failed commit; updated on every external Value change and every
    /// successful commit.
    /// </summary>
    private double? _lastValidValue;
    /// <summary>
    /// Set while TryCommit writes Value and Text, so ApplyExternalValue returns early and the text
    /// handler raises no UncommittedTextChanged for the commit's own update.
    /// </summary>
    private bool _isSynchronizing;
    /// <summary>
    /// Watermark key owned by the mixed or automatic state; null once the watermark is set any
    /// other way.
    /// </summary>
    private string? _numericWatermarkKey;
    private bool _isUpdatingNumericWatermark;

    public bool PreserveInvalidText
    {
        get => GetValue(PreserveInvalidTextProperty);
        set => SetValue(PreserveInvalidTextProperty, value);
    }

    static PpNumericField()
    {
        ValueProperty.Changed.AddClassHandler<PpNumericField>(
            (field, change) => field.ApplyExternalValue(change.GetNewValue<double?>()));
        // Compares the text with the formatted Value rather than the raw input, so with Value 2.5
        // the text "2.50" still counts as uncommitted.
        TextProperty.Changed.AddClassHandler<PpNumericField>((field, _) =>
        {
            string expected = field.Value.HasValue ? field.FormatValue(field.Value.Value) : string.Empty;
            if (!field._isSynchronizing && field.Text != expected)
                field.UncommittedTextChanged?.Invoke(field, EventArgs.Empty);
        });
        IsMixedProperty.Changed.AddClassHandler<PpNumericField>((field, change) => field.ApplyMixedState(change.GetNewValue<bool>()));
        IsAutomaticProperty.Changed.AddClassHandler<PpNumericField>((field, change) => field.ApplyAutomaticState(change.GetNewValue<bool>()));
        // A watermark set outside SetNumericWatermark clears the stored key, so a later
        // localization refresh will not overwrite it.
        WatermarkProperty.Changed.AddClassHandler<PpNumericField>((field, _) =>
        {
            if (!field._isUpdatingNumericWatermark)
                field._numericWatermarkKey = null;
        });
    }

    public event EventHandler? UncommittedTextChanged;

    public PpNumericField()
    {
        TextAlignment = Avalonia.Media.TextAlignment.Right;
        IsRequired = true;
        SelectAllOnFocus = true;
    }

    public double? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int DecimalPlaces
    {
        get => GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public double Step
    {
        get => GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public bool IsMixed
    {
        get => GetValue(IsMixedProperty);
        set => SetValue(IsMixedProperty, value);
    }

    public bool AllowsAutomatic
    {
        get => GetValue(AllowsAutomaticProperty);
        set => SetValue(AllowsAutomaticProperty, value);
    }

    public bool IsAutomatic
    {
        get => GetValue(IsAutomaticProperty);
        set => SetValue(IsAutomaticProperty, value);
    }

    /// <summary>
    /// Only the sign of direction matters. Example: Value null, Minimum 5, Maximum 10, Step 0 gives
    /// a fallback step of 1 and a start of Clamp(0, 5, 10) = 5, so a positive nudge sets Value to 6
    /// and clears automatic and mixed.
    /// </summary>
    public void Nudge(int direction)
    {
        if (direction == 0 || !IsEnabled || IsReadOnly)
            return;

        double step = double.IsFinite(Step) && Step > 0 ? Step : 1d;
        double current = Value ?? Math.Clamp(0d, Minimum, Maximum);
        Value = Math.Clamp(current + Math.Sign(direction) * step, Minimum, Maximum);
        IsAutomatic = false;
        IsMixed = false;
    }

    public bool TryCommit()
    {
        string? text = Text?.Trim();
        // Checked before the mixed case, so with both conditions true, empty text switches to
        // automatic and leaves mixed.
        if (AllowsAutomatic && string.IsNullOrEmpty(text))
        {
            IsAutomatic = true;
            IsMixed = false;
            Value = null;
            HasError = false;
            ErrorText = null;
            return true;
        }

        // Empty text in mixed state succeeds without touching Value, keeping the differing values
        // as they are.
        if (IsMixed && string.IsNullOrEmpty(text))
        {
            HasError = false;
            ErrorText = null;
            return true;
        }

        // Example: with Minimum 0 and Maximum 100, the text "150" parses but fails the range
        // check, so HasError is set and the message shows the bounds formatted like values.
        if (string.IsNullOrEmpty(text) ||
            !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed) ||
            !double.IsFinite(parsed) || parsed < Minimum || parsed > Maximum)
        {
            HasError = true;
            SetLocalValidationMessage(
                "Control.NumericRange",
                FormatValue(Minimum),
                FormatValue(Maximum));

            if (!PreserveInvalidText)
                RestoreLastValidValue();

            return false;
        }

        _isSynchronizing = true;
        try
        {
            Value = parsed;
            IsAutomatic = false;
            IsMixed = false;
            _lastValidValue = parsed;
            // Rewrites the input in canonical form, so "3.140" with two decimal places becomes
            // "3.14".
            Text = FormatValue(parsed);
        }
        finally
        {
            _isSynchronizing = false;
        }

        HasError = false;
        ErrorText = null;
        return true;
    }

    protected override bool CommitText() => TryCommit();

    protected override void RefreshLocalizedText()
    {
        base.RefreshLocalizedText();
        // Looks the active mixed or automatic watermark up again in the new language.
        if (_numericWatermarkKey is not null)
            SetNumericWatermark(_numericWatermarkKey);
    }

    private void SetNumericWatermark(string? key)
    {
        _numericWatermarkKey = key;
        _isUpdatingNumericWatermark = true;
        try
        {
            Watermark = key is null ? null : Texts[key];
        }
        finally
        {
            _isUpdatingNumericWatermark = false;
        }
    }

    private void ApplyExternalValue(double? value)
    {
        if (_isSynchronizing)
            return;

        _lastValidValue = value;
        // Null Value shows as empty text, which also becomes the text restored after a failed
        // commit.
        Text = value.HasValue ? FormatValue(value.Value) : string.Empty;
    }

    private void RestoreLastValidValue() =>
        Text = _lastValidValue.HasValue ? FormatValue(_lastValidValue.Value) : string.Empty;

    private void ApplyMixedState(bool isMixed)
    {
        PseudoClasses.Set(":mixed", isMixed);
        // Mixed and automatic both blank the text. When one state turns off, Value is shown again
        // only if the other is not active; otherwise the other state keeps its empty text and
        // watermark.
        if (isMixed)
        {
            SetNumericWatermark("Control.MultipleValues");
            Text = string.Empty;
        }
        else if (!IsAutomatic)
        {
            SetNumericWatermark(null);
            ApplyExternalValue(Value);
        }
    }

    private void ApplyAutomaticState(bool isAutomatic)
    {
        PseudoClasses.Set(":automatic", isAutomatic);
        if (isAutomatic)
        {
            SetNumericWatermark("Control.Automatic");
            Text = string.Empty;
        }
        else if (!IsMixed)
        {
            SetNumericWatermark(null);
            ApplyExternalValue(Value);
        }
    }

    private string FormatValue(double value)
    {
        // Decimal places are clamped to 0..8. The '#' digits drop trailing zeros, so two places
        // formats 3.10 as "3.1", and zero places rounds to a whole number.
        int decimals = Math.Clamp(DecimalPlaces, 0, 8);
        string format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return value.ToString(format, CultureInfo.CurrentCulture);
    }
}

public sealed record NumericPreset(
    string Key,
    decimal Value,
    string Label,
    bool IsEnabled = true,
    string? DisabledReason = null)
{
    /// <summary>
    /// Returning Label lets controls that display items by ToString show the preset's label.
    /// </summary>
    public override string ToString() => Label;
}
