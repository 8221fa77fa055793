/*
 * Holds view-model items for editing engine settings: one array entry with an optional numeric
 * range, step and preset list, and one selectable option whose display name can be relabeled. Both
 * raise property-change notifications so bound controls refresh, and the array entry also invokes
 * its owner's callback whenever its value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class EditableEngineArrayItem : ObservableObject
{
    private readonly Action _changed;
    private string _value;
    private readonly double _absoluteStep;
    private readonly bool _isString;

    public IReadOnlyList<NumericPreset> NumericPresets { get; private set; } = [];

    public EditableEngineArrayItem(string label, string value, string automationId, Action changed, bool isNumeric = false, double minimum = -1e9, double maximum = 1e9, bool isString = true, double step = .01)
    { Label = label; _value = value; AutomationId = automationId; _changed = changed; IsNumeric = isNumeric; Minimum = minimum; Maximum = maximum; _isString = isString; _absoluteStep = step; }

    /// <summary>
    /// A value ending in '%', such as "50%", steps by 1; any other value uses the step given at
    /// construction.
    /// </summary>
    public double NumericStep => Value.TrimEnd().EndsWith('%') ? 1 : _absoluteStep;

    /// <summary>
    /// String items are JSON-encoded, so they come out quoted and escaped; other items pass through
    /// unchanged.
    /// </summary>
    internal string SerializedValue => _isString ? System.Text.Json.JsonSerializer.Serialize(Value) : Value;

    public bool IsNumeric { get; }

    public bool IsText => !IsNumeric && !IsPreset;

    public bool IsPreset => NumericPresets.Count > 0;

    internal void SetNumericPresets(IReadOnlyList<NumericPreset> presets)
    {
        NumericPresets = presets;
        OnPropertyChanged(nameof(NumericPresets));
        // IsPreset and IsText are derived from the preset count, so they must be re-announced too.
        OnPropertyChanged(nameof(IsPreset));
        OnPropertyChanged(nameof(IsText));
    }

    public double Minimum { get; }

    public double Maximum { get; }

    public decimal? ExactValue
    {
        get => EditableEngineSetting.ParseExact(Value);
        // A trailing '%' on the current value is kept on the new text; null or equal values write
        // nothing, which avoids a spurious change callback.
        set { if (value.HasValue && value != ExactValue) Value = EditableEngineSetting.FormatExact(value.Value) + (Value.EndsWith('%') ? "%" : ""); }
    }

    public string Label { get; private set; }

    internal void RefreshLabel(string label)
    {
        if (Label == label) return;
        Label = label;
        OnPropertyChanged(nameof(Label));
    }

    public string AutomationId { get; }

    public string Value
    {
        get => _value;
        // Dependent properties are announced and the owner notified only when the text really
        // differs.
        set { if (SetProperty(ref _value, value)) { OnPropertyChanged(nameof(ExactValue)); OnPropertyChanged(nameof(NumericStep)); _changed(); } }
    }
}

public sealed record EngineSettingChoiceOption(string Value, string DisplayName) : INotifyPropertyChanged
{
    /// <summary>
    /// Replaces the positional property with a privately settable one initialized from the same
    /// argument, so the name can be refreshed.
    /// </summary>
    public string DisplayName { get; private set; } = DisplayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshDisplayName(string name)
    {
        if (DisplayName == name) return;
        DisplayName = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }

    public override string ToString() => DisplayName;
}
