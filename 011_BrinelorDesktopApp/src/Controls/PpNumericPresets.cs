using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Picks a numeric value from a list of presets. A disabled preset, or one outside
/// Minimum..Maximum, cannot be chosen. With AllowCustom the box is editable and a typed number in
/// range becomes the value too. PresetSource names where the presets come from.
/// </summary>
public class PpNumericPresets : ComboBox
{
    public static readonly StyledProperty<decimal?> ValueProperty =
        AvaloniaProperty.Register<PpNumericPresets, decimal?>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<IReadOnlyList<NumericPreset>?> PresetsProperty =
        AvaloniaProperty.Register<PpNumericPresets, IReadOnlyList<NumericPreset>?>(nameof(Presets));

    public static readonly StyledProperty<decimal> MinimumProperty =
        AvaloniaProperty.Register<PpNumericPresets, decimal>(nameof(Minimum), decimal.MinValue);

    public static readonly StyledProperty<decimal> MaximumProperty =
        AvaloniaProperty.Register<PpNumericPresets, decimal>(nameof(Maximum), decimal.MaxValue);

    public static readonly StyledProperty<bool> AllowCustomProperty =
        AvaloniaProperty.Register<PpNumericPresets, bool>(nameof(AllowCustom), true);

    public static readonly StyledProperty<string?> PresetSourceProperty =
        AvaloniaProperty.Register<PpNumericPresets, string?>(nameof(PresetSource));

    private bool _synchronizing;
    private bool _typing;

    static PpNumericPresets()
    {
        PresetsProperty.Changed.AddClassHandler<PpNumericPresets>((box, _) =>
        {
            box._synchronizing = true;
            try { box.ItemsSource = box.Presets; }
            finally { box._synchronizing = false; }
            box.SelectCurrent();
        });
        ValueProperty.Changed.AddClassHandler<PpNumericPresets>((box, _) => box.SelectCurrent());
        AllowCustomProperty.Changed.AddClassHandler<PpNumericPresets>((box, change) => box.IsEditable = change.GetNewValue<bool>());
        SelectedItemProperty.Changed.AddClassHandler<PpNumericPresets>((box, _) => box.Choose());
        TextProperty.Changed.AddClassHandler<PpNumericPresets>((box, _) => box.TypeCustom());
    }

    public PpNumericPresets()
    {
        IsEditable = AllowCustom;
    }

    public event EventHandler? DraftChanged;
    public event EventHandler? CommitEdit;

    public decimal? Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public IReadOnlyList<NumericPreset>? Presets { get => GetValue(PresetsProperty); set => SetValue(PresetsProperty, value); }
    public decimal Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public decimal Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public bool AllowCustom { get => GetValue(AllowCustomProperty); set => SetValue(AllowCustomProperty, value); }
    public string? PresetSource { get => GetValue(PresetSourceProperty); set => SetValue(PresetSourceProperty, value); }

    protected override Type StyleKeyOverride => typeof(ComboBox);

    public bool CanChoose(NumericPreset preset) => preset.IsEnabled && preset.Value >= Minimum && preset.Value <= Maximum;

    private void SelectCurrent()
    {
        _synchronizing = true;
        try
        {
            SelectedItem = Presets?.FirstOrDefault(preset => preset.Value == Value);
            // Text being typed is left as the user wrote it.
            if (SelectedItem is null && AllowCustom && !_typing)
                Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }
        finally { _synchronizing = false; }
    }

    private void Choose()
    {
        if (_synchronizing || SelectedItem is not NumericPreset preset) return;
        // A preset that cannot be chosen puts the selection back on the current value.
        if (!CanChoose(preset)) { SelectCurrent(); return; }
        Commit(preset.Value);
    }

    private void TypeCustom()
    {
        if (_synchronizing || !AllowCustom || SelectedItem is not null) return;
        DraftChanged?.Invoke(this, EventArgs.Empty);
        if (decimal.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) &&
            number >= Minimum && number <= Maximum)
        {
            _typing = true;
            try { Commit(number); }
            finally { _typing = false; }
        }
    }

    private void Commit(decimal value)
    {
        if (Value == value) return;
        Value = value;
        DraftChanged?.Invoke(this, EventArgs.Empty);
        CommitEdit?.Invoke(this, EventArgs.Empty);
    }
}
