/*
 * Wraps one slicer engine setting definition and its override text for editing, and shows it
 * through whichever editor suits its type and current value: switch, choice list, numeric spinner,
 * preset list, nullable number or boolean, array rows, multiline text, bed shape or plain text.
 * Every editor writes through EditorValue into OverrideValue, whose change hook rebuilds array
 * rows, revalidates, raises notifications for all derived properties and then calls the owner's
 * callback. A definition whose base value is a one-element JSON array is edited as a scalar and
 * wrapped again on write. After construction the owner can call ConfigureNumericChoices to add
 * presets, SetApplicability, UpdateUnitContext to supply the reference for absolute/percent
 * conversion, and RefreshLocalizedText when the language changes. Section name and sort order come
 * from the setting's domain, category and fragments of its native key.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public partial class EditableEngineSetting : ObservableObject
{
    /// <summary>
    /// Keys whose presets, in ConfigureNumericChoices, are the supplied filament ids with 0 placed
    /// first; the match is ordinal, so case matters.
    /// </summary>
    private static readonly HashSet<string> FilamentIdentityKeys = new(StringComparer.Ordinal)
    {
        "bottom_surface_filament_id", "inner_wall_filament_id", "internal_solid_filament_id", "outer_wall_filament_id",
        "sparse_infill_filament_id", "support_filament", "support_interface_filament", "top_surface_filament_id",
        "wipe_tower_filament"
    };
    /// <summary>
    /// Array keys whose rows are marked numeric when RebuildArrayItems creates them.
    /// </summary>
    private static readonly HashSet<string> NumericArrayKeys = new(StringComparer.Ordinal)
    {
        "wiping_volumes_extruders", "machine_max_acceleration_e", "machine_max_acceleration_extruding",
        "machine_max_acceleration_retracting", "machine_max_acceleration_travel", "machine_max_acceleration_x",
        "machine_max_acceleration_y", "machine_max_acceleration_z", "machine_max_jerk_e", "machine_max_jerk_x",
        "machine_max_jerk_y", "machine_max_jerk_z", "machine_max_speed_e", "machine_max_speed_x",
        "machine_max_speed_y", "machine_max_speed_z", "machine_min_extruding_rate", "machine_min_travel_rate"
    };
    /// <summary>
    /// Owner callback; it runs last in OnOverrideValueChanged, after validation and all
    /// notifications.
    /// </summary>
    private readonly Action<EditableEngineSetting> _changed;
    /// <summary>
    /// Fixed at construction from the definition's base value, not the override: true when that
    /// value is a JSON array of exactly one string, number or boolean, which makes EditorValue
    /// unwrap and rewrap the single element.
    /// </summary>
    private readonly bool _isSingleValueArray;
    public ObservableCollection<EditableEngineArrayItem> ArrayItems { get; } = [];
    /// <summary>
    /// Stored value in native form; for a single-value array it holds JSON text such as ["0.2"].
    /// The generated setter calls OnOverrideValueChanged.
    /// </summary>
    [ObservableProperty] private string _overrideValue;
    [ObservableProperty] private string _validationMessage = string.Empty;
    public bool IsApplicable { get; private set; } = true;
    /// <summary>
    /// Raw reason taken from SetApplicability; it is localized only when DisabledReason is read.
    /// </summary>
    private string _disabledReasonSource = string.Empty;
    private IReadOnlyList<NumericPreset> _numericPresets = [];
    private readonly IReadOnlyList<EngineSettingChoiceOption> _choiceOptions;
    private readonly IReadOnlyList<EngineSettingChoiceOption> _nullableNumberModes;
    private readonly IReadOnlyList<EngineSettingChoiceOption> _nullableBooleanOptions;
    private IDesktopLocalizationService _texts;
    /// <summary>
    /// Set while OnArrayItemChanged writes OverrideValue, so the change hook keeps the row objects
    /// that produced the value instead of rebuilding them.
    /// </summary>
    private bool _updatingOverrideFromArray;
    /// <summary>
    /// Validation is kept as key plus arguments rather than text, so RefreshValidationMessage can
    /// format it again after a language change.
    /// </summary>
    private string? _validationResourceKey;
    private object?[] _validationResourceArguments = [];
    /// <summary>
    /// Reference magnitude for absolute/percent conversion, set by UpdateUnitContext; null or
    /// non-positive disables ConvertedNumber.
    /// </summary>
    private decimal? _unitReference;
    /// <summary>
    /// Lazily built by UnitModes; set back to null on a language change so new labels are created.
    /// </summary>
    private IReadOnlyList<EngineSettingChoiceOption>? _unitModes;
    public EngineSettingDefinition Definition { get; }
    public string NativeKey => Definition.NativeKey;
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Definition.Label) ? NativeKey : Definition.Label;
    public string LocalizedDisplayName => ParameterDisplayText.Label(Definition, _texts);
    public string LocalizedDescription => ParameterDisplayText.Description(Definition, _texts);
    /// <summary>
    /// Option display names are refreshed in place on the existing option objects, so bound
    /// collections keep the same instances. Clearing _unitModes before raising UnitModes makes the
    /// getter build the list again with the new texts, and the validation message is formatted
    /// again from its stored key.
    /// </summary>
    internal void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        _texts = texts;
        _unitModes = null;
        OnPropertyChanged(nameof(UnitModes));
        RefreshUnitPresentation();
        foreach (var option in _choiceOptions)
            option.RefreshDisplayName(option.Value == "nil"
                ? InheritanceText
                : ParameterDisplayText.Choice(Definition, option.Value, texts));
        foreach (var option in _nullableNumberModes)
            option.RefreshDisplayName(texts[option.Value == "nil"
                ? "ParameterEditor.Inherit" : "ParameterEditor.Custom"]);
        foreach (var option in _nullableBooleanOptions)
            option.RefreshDisplayName(option.Value == "nil"
                ? InheritanceText : texts[option.Value == "1"
                    ? "ParameterEditor.On" : "ParameterEditor.Off"]);
        // Each row label is computed again with the same count, so normal/quiet and nozzle
        // numbering stay consistent.
        for (var i = 0; i < ArrayItems.Count; i++)
            ArrayItems[i].RefreshLabel(ResolveArrayItemLabel(NativeKey, i, ArrayItems.Count));
        OnPropertyChanged(nameof(LocalizedDisplayName));
        OnPropertyChanged(nameof(LocalizedDescription));
        OnPropertyChanged(nameof(UnitText));
        OnPropertyChanged(nameof(InheritanceText));
        OnPropertyChanged(nameof(DisabledReason));
        OnPropertyChanged(nameof(TextEditorWatermark));
        OnPropertyChanged(nameof(DifferenceText));
        RefreshValidationMessage();
    }
    /// <summary>
    /// True when a non-blank label differs from the native key ignoring case; a label equal to the
    /// key in another case counts as the same name.
    /// </summary>
    public bool HasSeparateNativeKey =>
        !string.IsNullOrWhiteSpace(Definition.Label) && !string.Equals(Definition.Label, NativeKey, StringComparison.OrdinalIgnoreCase);
    public string BaseValue => Definition.Value;
    public string Category => Definition.StableCategoryId;
    public string Source => Definition.Source;
    public string MetadataSummary => Definition.MetadataSummary;
    public string Description => Definition.Description;
    public string SectionName => ResolveSectionName(Definition);
    public int SectionOrder => ResolveSectionOrder(Definition, SectionName);
    public bool IsSectionStart { get; private set; }
    /// <summary>
    /// Tested on the scalar value, so a single-value array holding "1" on a key such as enable_x
    /// counts as boolean; nullable booleans have their own editor.
    /// </summary>
    public bool IsBooleanEditor => !IsNullableBooleanEditor && IsBooleanDefinition(Definition, GetScalarValue(OverrideValue));
    public bool IsNullableNumberEditor => Definition.ValueType == "nullable-number";
    public bool IsNullableBooleanEditor => Definition.ValueType == "nullable-bool";
    public bool IsMultilineEditor => Definition.ValueType is "gcode" or "object" or "multiline";
    /// <summary>
    /// Single-value arrays are edited as scalars and printable_area has its own editor, so neither
    /// gets array rows.
    /// </summary>
    public bool IsArrayEditor => Definition.ValueType == "array" && !_isSingleValueArray && !IsBedShapeEditor;
    public bool IsBedShapeEditor =>
        Definition.Domain == OrcaSettingDomain.Printer
        && string.Equals(NativeKey, "printable_area", StringComparison.OrdinalIgnoreCase);
    public bool IsExpandedEditor => IsMultilineEditor || IsArrayEditor || IsBedShapeEditor;
    /// <summary>
    /// Yields to numeric presets, so a definition with both allowed values and presets shows the
    /// preset editor.
    /// </summary>
    public bool IsChoiceEditor => !IsNumericPreset && Definition.AllowedValues is { Count: > 0 };
    public IReadOnlyList<string> Choices => Definition.AllowedValues ?? [];
    public IReadOnlyList<EngineSettingChoiceOption> ChoiceOptions => _choiceOptions;
    /// <summary>
    /// Also requires the current value to parse as a finite number, so a numeric-typed setting
    /// holding text such as "auto" falls through to the text editor.
    /// </summary>
    public bool IsNumericEditor => !IsChoiceEditor && !IsNumericPreset && !IsBooleanEditor && !IsNullableNumberEditor && !IsNullableBooleanEditor
        && !IsMultilineEditor && !IsArrayEditor
        && Definition.ValueType is "int" or "float" or "number" or "number-string" or "percent" or "float-or-percent"
        && TryParseNumeric(EditorValue, out _);
    /// <summary>
    /// Fallback editor, chosen when none of the other editor flags applies.
    /// </summary>
    public bool IsTextEditor => !IsBooleanEditor && !IsNumericPreset && !IsNullableNumberEditor && !IsNullableBooleanEditor
        && !IsMultilineEditor && !IsArrayEditor && !IsChoiceEditor && !IsNumericEditor && !IsBedShapeEditor;
    /// <summary>
    /// Only two keys get an example hint; every other key shows the generic prompt.
    /// </summary>
    public string TextEditorWatermark => NativeKey switch
    {
        "solid_infill_rotate_template" => _texts.Format("ParameterEditor.Example", "0,45,90"),
        "extra_solid_infills" => _texts.Format("ParameterEditor.Example", "5,10"),
        _ => _texts["ParameterEditor.EnterValue"],
    };
    /// <summary>
    /// Double view for the numeric spinner; unparseable text reads as null.
    /// </summary>
    public double? NumericValue
    {
        get => TryParseNumeric(EditorValue, out var value) ? value : null;
        set
        {
            // Null, NaN and infinities are ignored so the stored text is left as is.
            if (value is null || !double.IsFinite(value.Value))
                return;
            // Up to eight decimals in invariant culture, rounded: 0.123456789 becomes
            // "0.12345679".
            var number = value.Value.ToString("0.########", CultureInfo.InvariantCulture);
            // A percent sign is kept for percent types, and for float-or-percent only when the
            // current value already ends with one.
            var percent = Definition.ValueType == "percent" || (Definition.ValueType == "float-or-percent" && EditorValue.EndsWith('%'));
            EditorValue = percent ? number + "%" : number;
        }
    }
    /// <summary>
    /// Shows the effective value on Custom and the inherited value on Inherit.
    /// </summary>
    public double? NullableNumericValue
    {
        // The setter is ignored in Inherit mode, so moving a disabled spinner cannot replace
        // "nil".
        get => TryParseNumeric(IsNullableNumberCustom ? EditorValue : Definition.InheritedValue ?? string.Empty, out var value) ? value : null;
        set
        {
            if (!IsNullableNumberCustom || value is null || !double.IsFinite(value.Value))
                return;
            EditorValue = value.Value.ToString("0.########", CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Integer settings show no decimals; all others show four.
    /// </summary>
    public int NumericDecimalPlaces => Definition.ValueType == "int" ? 0 : 4;
    public double NumericStep => EngineNumericStepPolicy.Resolve(NativeKey, Definition.ValueType, Definition.Unit, IsPercentMode);
    /// <summary>
    /// A missing or non-numeric definition bound falls back to ±1e9, which also marks "no real
    /// minimum" for ResolveInitialNullableNumberValue.
    /// </summary>
    public double NumericMinimum => ParseBoundary(Definition.MinimumValue, -1_000_000_000d);
    public double NumericMaximum => ParseBoundary(Definition.MaximumValue, 1_000_000_000d);
    public string SelectedChoice
    {
        get => EditorValue;
        set { if (value is not null) EditorValue = value; }
    }
    public EngineSettingChoiceOption SelectedChoiceOption
    {
        // Ordinal match on EditorValue; a value not among the options yields null. The setter
        // ignores null, so a cleared selection does not blank the value.
        get => ChoiceOptions.FirstOrDefault(option => string.Equals(option.Value, EditorValue, StringComparison.Ordinal));
        set { if (value is not null) EditorValue = value.Value; }
    }
    public IReadOnlyList<EngineSettingChoiceOption> NullableNumberModes => _nullableNumberModes;
    public EngineSettingChoiceOption SelectedNullableNumberMode
    {
        // Index 0 is Inherit and 1 is Custom, in the order the constructor builds them. Choosing
        // Custom while already custom keeps the current number; coming from "nil" seeds it with
        // ResolveInitialNullableNumberValue.
        get => NullableNumberModes[IsNullableNumberCustom ? 1 : 0];
        set
        {
            if (value.Value == "nil")
                EditorValue = "nil";
            else if (!IsNullableNumberCustom)
                EditorValue = ResolveInitialNullableNumberValue();
        }
    }
    /// <summary>
    /// Any value other than the literal "nil", including empty text, counts as Custom.
    /// </summary>
    public bool IsNullableNumberCustom => IsNullableNumberEditor && !string.Equals(EditorValue, "nil", StringComparison.Ordinal);
    public IReadOnlyList<EngineSettingChoiceOption> NullableBooleanOptions => _nullableBooleanOptions;
    public EngineSettingChoiceOption SelectedNullableBooleanOption
    {
        get
        {
            // JSON booleans are normalized to "1"/"0" to match the option values; anything
            // unmatched falls back to the first option, the inherit "nil" entry.
            var normalized = EditorValue switch { "true" => "1", "false" => "0", _ => EditorValue };
            return NullableBooleanOptions.FirstOrDefault(option => option.Value == normalized)
                ?? NullableBooleanOptions[0];
        }
        set => EditorValue = value.Value;
    }
    public string InheritanceText => ParameterDisplayText.Inheritance(Definition, _texts);
    /// <summary>Mirrors Orca's unit cell; fixed unit otherwise.</summary>
    public string UnitText
        => !IsDualUnit ? ParameterDisplayText.Unit(Definition, _texts)
        : IsPercentMode ? "%" : AbsoluteUnit;
    /// <summary>
    /// Scalar view of OverrideValue that every typed editor uses. For a single-value array ["5"] it
    /// reads "5"; writing "6" stores ["6"], always as a JSON string element, even when the original
    /// element was a number.
    /// </summary>
    public string EditorValue
    {
        get => GetScalarValue(OverrideValue);
        set => OverrideValue = WrapScalarValue(value);
    }
    public bool BooleanValue
    {
        get => ParseBoolean(GetScalarValue(OverrideValue));
        // "true"/"false" only for an unwrapped bool type; bool-int, inferred booleans and
        // single-value arrays use "1"/"0". Reading accepts "1" or any case of "true".
        set => EditorValue = UsesJsonBoolean() ? (value ? "true" : "false") : (value ? "1" : "0");
    }
    public string AutomationId => "ExpertSetting_" + NativeKey;
    public string NullableModeAutomationId => AutomationId + "_Mode";
    public string NullableValueAutomationId => AutomationId + "_Value";
    public string LabelAutomationId => "ExpertSettingLabel_" + NativeKey;
    public string RowAutomationId => "ExpertSettingRow_" + NativeKey;
    /// <summary>
    /// Plain ordinal text comparison, so "0.20" against a base of "0.2" counts as overridden.
    /// </summary>
    public bool IsOverridden => !string.Equals(OverrideValue, BaseValue, StringComparison.Ordinal);
    public string DifferenceText => _texts.Format("ParameterEditor.Difference", BaseValue, OverrideValue);
    public bool IsValid => ValidationMessage.Length == 0;
    public string DisabledReason => ParameterDisplayText.DisabledReason(_disabledReasonSource, _texts);

    /// <summary>
    /// Returns early when nothing changed, avoiding redundant notifications; unit switching and
    /// converted text depend on IsApplicable, so they are raised too.
    /// </summary>
    public void SetApplicability(OrcaSettingApplicability applicability)
    {
        ArgumentNullException.ThrowIfNull(applicability);
        if (IsApplicable == applicability.IsApplicable
            && string.Equals(_disabledReasonSource, applicability.DisabledReason, StringComparison.Ordinal))
            return;
        IsApplicable = applicability.IsApplicable;
        _disabledReasonSource = applicability.DisabledReason;
        OnPropertyChanged(nameof(IsApplicable));
        OnPropertyChanged(nameof(DisabledReason));
        OnPropertyChanged(nameof(CanSwitchUnit));
        OnPropertyChanged(nameof(ConvertedValueText));
    }

    /// <summary>
    /// Order matters here: _texts must be set before building options because InheritanceText reads
    /// it, and _isSingleValueArray must be known before rows are built. Assigning the
    /// _overrideValue field directly skips the change hook, so the owner callback does not fire
    /// during construction and rows and validation are run explicitly.
    /// </summary>
    public EditableEngineSetting(EngineSettingDefinition definition, string? existingOverride,
        Action<EditableEngineSetting> changed, IDesktopLocalizationService? texts = null)
    {
        Definition = definition;
        _texts = texts ?? ControlLanguageSubscription.ResolveTexts();
        _changed = changed;
        _isSingleValueArray = TryReadSingleArrayValue(definition.Value, out _);
        _choiceOptions = [.. (definition.AllowedValues ?? []).Select(value =>
            new EngineSettingChoiceOption(value, value == "nil"
                ? InheritanceText : ParameterDisplayText.Choice(definition, value, _texts)))];
        _nullableNumberModes =
        [
            new EngineSettingChoiceOption("nil", _texts["ParameterEditor.Inherit"]),
            new EngineSettingChoiceOption("custom", _texts["ParameterEditor.Custom"])
        ];
        _nullableBooleanOptions =
        [
            new EngineSettingChoiceOption("nil", InheritanceText),
            new EngineSettingChoiceOption("1", _texts["ParameterEditor.On"]),
            new EngineSettingChoiceOption("0", _texts["ParameterEditor.Off"])
        ];
        _overrideValue = existingOverride ?? definition.Value;
        RebuildArrayItems();
        Validate();
    }

    /// <summary>
    /// Goes through the property so the full change hook runs and the owner is notified.
    /// </summary>
    [RelayCommand] private void Reset() => OverrideValue = BaseValue;

    public void SetSectionStart(bool value)
    {
        if (IsSectionStart == value) return;
        IsSectionStart = value;
        OnPropertyChanged(nameof(IsSectionStart));
    }

    /// <summary>
    /// The engine validator reports problems as ArgumentException. Failures that carry a resource
    /// key and arguments keep them, other ArgumentExceptions map to a generic message naming the
    /// key, and other exception types propagate.
    /// </summary>
    private void Validate()
    {
        _validationResourceKey = null;
        _validationResourceArguments = [];
        try
        { SlicerSettingOverrideCompiler.ValidateValue(Definition, OverrideValue); }
        catch (ArgumentException exception) when (exception is ISlicerSettingValidationFailure failure)
        {
            _validationResourceKey = failure.ResourceKey;
            _validationResourceArguments = [.. failure.ResourceArguments];
        }
        catch (ArgumentException)
        { _validationResourceKey = "ParameterEditor.Validation.InvalidValue"; _validationResourceArguments = [NativeKey]; }
        // Runs after engine validation and replaces its message, so a value outside fixed presets
        // is reported even when the engine accepts it.
        if (!HasValidNumericSelection)
        {
            _validationResourceKey = "NumericEditor.InvalidatedValue";
            _validationResourceArguments = [];
        }
        RefreshValidationMessage();
    }
    private void RefreshValidationMessage()
    {
        if (_validationResourceKey is null)
        { ValidationMessage = string.Empty; return; }
        // Works on a copy so the stored arguments keep raw type names and can be localized again
        // after a language change.
        var arguments = _validationResourceArguments.ToArray();
        // Index of the argument holding a value-type name for keys that have one: position 1 for
        // the literal and JSON keys and position 2 for array item keys; it is replaced by its
        // localized name, and indices beyond the argument list are skipped.
        var typeArgumentIndex = _validationResourceKey switch
        {
            "ParameterEditor.Validation.NumericLiteral" or "ParameterEditor.Validation.JsonType"
                or "ParameterEditor.Validation.InvalidJson" => 1,
            "ParameterEditor.Validation.ArrayItemType" or "ParameterEditor.Validation.ArrayItemNumber" => 2,
            _ => -1,
        };
        if (typeArgumentIndex >= 0 && typeArgumentIndex < arguments.Length)
            arguments[typeArgumentIndex] = ParameterDisplayText.ValueType(arguments[typeArgumentIndex]?.ToString() ?? string.Empty, _texts);
        ValidationMessage = _texts.Format(_validationResourceKey, arguments);
    }

    /// <summary>
    /// Clears first, so non-array, single-value, bed-shape or unparseable values leave no rows.
    /// Because it runs on each external value change, row objects are replaced each time. During
    /// construction the presets are still empty; ConfigureNumericChoices pushes them to the
    /// existing rows later.
    /// </summary>
    private void RebuildArrayItems()
    {
        ArrayItems.Clear();
        if (Definition.ValueType != "array" || _isSingleValueArray || IsBedShapeEditor)
            return;
        try
        {
            using var document = JsonDocument.Parse(OverrideValue);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return;
            var count = document.RootElement.GetArrayLength();
            var index = 0;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Strings are unwrapped; numbers, booleans and nested JSON keep their raw text,
                // and the row is told whether the element was quoted.
                var value = item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.GetRawText();
                var row = new EditableEngineArrayItem(
                    ResolveArrayItemLabel(NativeKey, index, count), value, $"{AutomationId}_Item_{index + 1}", OnArrayItemChanged,
                    NumericArrayKeys.Contains(NativeKey), NumericMinimum, NumericMaximum,
                    item.ValueKind == JsonValueKind.String,
                    EngineNumericStepPolicy.Resolve(NativeKey, Definition.ValueType, Definition.Unit, false));
                row.SetNumericPresets(_fixedNumericChoices ? _numericPresets : []);
                ArrayItems.Add(row);
                index++;
            }
        }
        catch (JsonException)
        { }
    }
    /// <summary>
    /// Joins each row's serialized value with commas into a JSON array; for example rows 1 and 2
    /// give "[1,2]". The finally block clears the flag even when the change hook throws.
    /// </summary>
    private void OnArrayItemChanged()
    {
        _updatingOverrideFromArray = true;
        try { OverrideValue = "[" + string.Join(",", ArrayItems.Select(item => item.SerializedValue)) + "]"; }
        finally { _updatingOverrideFromArray = false; }
    }
    /// <summary>
    /// Checks run in order, so a two-element machine_ array gets normal/quiet labels even if its
    /// key also contains "extruder". Otherwise extruder or nozzle keys number items from 1,
    /// filament_ keys get filament labels, and the rest get generic item numbers.
    /// </summary>
    private string ResolveArrayItemLabel(string key, int index, int count)
    {
        if (count == 2 && key.StartsWith("machine_", StringComparison.OrdinalIgnoreCase))
            return _texts[index == 0 ? "ParameterEditor.NormalMode" : "Common.QuietMode"];
        if (key.Contains("extruder", StringComparison.OrdinalIgnoreCase)
            || key.Contains("nozzle", StringComparison.OrdinalIgnoreCase))
            return _texts.Format("ParameterEditor.NozzleItem", index + 1);
        if (key.StartsWith("filament_", StringComparison.OrdinalIgnoreCase))
            return _texts.Format("ParameterEditor.FilamentItem", index + 1);
        return _texts.Format("ParameterEditor.ArrayItem", index + 1);
    }
    private string WrapScalarValue(string value)
    {
        return _isSingleValueArray ? JsonSerializer.Serialize(new[] { value }) : value;
    }
    /// <summary>
    /// When the flag is set but the current text is no longer a one-element array, the text is
    /// returned unchanged.
    /// </summary>
    private string GetScalarValue(string value)
    {
        return _isSingleValueArray && TryReadSingleArrayValue(value, out var scalar) ? scalar : value;
    }
    private bool UsesJsonBoolean()
    {
        return !_isSingleValueArray && Definition.ValueType == "bool";
    }
    private static bool ParseBoolean(string value)
    {
        return value == "1" || (bool.TryParse(value, out var parsed) && parsed);
    }
    /// <summary>
    /// Trims whitespace and any trailing percent signs, then parses in invariant culture: "50%"
    /// gives 50 and " 1e3 " gives 1000. Thousands separators are rejected, and "Infinity" parses
    /// but fails the finiteness check.
    /// </summary>
    private static bool TryParseNumeric(string value, out double result)
    {
        return double.TryParse(value.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
               && double.IsFinite(result);
    }
    private static double ParseBoundary(string? value, double fallback)
    {
        return value is not null && TryParseNumeric(value, out var parsed) ? parsed : fallback;
    }
    /// <summary>
    /// Prefers the inherited number; otherwise the definition minimum when it is a real bound above
    /// the ±1e9 fallback; otherwise "0". With no inherited value and minimum "0.1", the result is
    /// "0.1".
    /// </summary>
    private string ResolveInitialNullableNumberValue()
    {
        if (Definition.InheritedValue is not null && TryParseNumeric(Definition.InheritedValue, out var inherited))
            return inherited.ToString("0.########", CultureInfo.InvariantCulture);
        var minimum = NumericMinimum;
        return double.IsFinite(minimum) && minimum > -1_000_000_000d
            ? minimum.ToString("0.########", CultureInfo.InvariantCulture) : "0";
    }
    /// <summary>
    /// Explicit bool types win. Otherwise the value must look boolean and the key must match a
    /// naming pattern: enable_arc_fitting holding "1" is boolean, while wall_loops holding "1" is
    /// not.
    /// </summary>
    private static bool IsBooleanDefinition(EngineSettingDefinition definition, string scalar)
    {
        if (definition.ValueType is "bool" or "bool-int")
            return true;
        if (scalar is not ("0" or "1" or "true" or "false"))
            return false;
        var key = definition.NativeKey;
        return key.StartsWith("enable_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("use_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("has_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("activate_", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith("_enabled", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith("_enable", StringComparison.OrdinalIgnoreCase)
            || key.Contains("support_control", StringComparison.OrdinalIgnoreCase)
            || key.Contains("auxiliary_fan", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns true only for a one-element array whose element is a string, number or boolean. For
    /// an object, null or nested array element it returns false although scalar is still filled;
    /// non-JSON text also returns false.
    /// </summary>
    private static bool TryReadSingleArrayValue(string value, out string scalar)
    {
        scalar = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind == JsonValueKind.Array
                && document.RootElement.GetArrayLength() == 1)
            {
                var item = document.RootElement[0];
                scalar = item.ValueKind == JsonValueKind.String
                    ? item.GetString() ?? string.Empty
                    : item.GetRawText();
                return item.ValueKind is JsonValueKind.String or JsonValueKind.Number
                    or JsonValueKind.True or JsonValueKind.False;
            }
        }
        catch (JsonException)
        {
        }
        return false;
    }
    /// <summary>
    /// Any domain other than Printer or Filament is treated as process.
    /// </summary>
    private static string ResolveSectionName(EngineSettingDefinition definition)
    {
        var key = definition.NativeKey;
        return definition.Domain switch
        {
            OrcaSettingDomain.Printer => ResolvePrinterSection(definition.CategoryId, definition.StableCategoryId, key),
            OrcaSettingDomain.Filament => ResolveFilamentSection(definition.CategoryId, definition.StableCategoryId, key),
            _ => ResolveProcessSection(definition.CategoryId, definition.StableCategoryId, key)
        };
    }
    /// <summary>
    /// Position in the domain's list; unlisted names sort after all listed ones, so an unknown
    /// printer or filament section gets 9 and an unknown process section gets 22.
    /// </summary>
    private static int ResolveSectionOrder(EngineSettingDefinition definition, string sectionName)
    {
        var expertSectionOrder = new[]
        {
            "section.layer-height", "section.line-width", "section.seam", "section.precision",
            "section.ironing", "section.wall-generator", "section.walls-surfaces", "section.walls",
            "section.top-bottom", "section.infill", "section.first-layer-speed", "section.other-layer-speed",
            "section.overhang-speed", "section.bridging", "section.travel-speed", "section.acceleration",
            "section.jerk-xy", "section.support", "section.tree-support", "section.brim", "section.raft", "section.skirt"
        };
        var filamentSectionOrder = new[]
        {
            "section.basic-information", "section.flow-pressure-advance", "section.print-temperature",
            "section.bed-temperature", "section.chamber-temperature", "filament.cooling", "section.advanced",
            "filament.multi-material", "filament.overrides"
        };
        var printerSectionOrder = new[]
        {
            "section.print-space", "section.extruder-clearance", "section.adaptive-bed-mesh",
            "section.cooling-fans", "section.accessories", "section.advanced",
            "section.extruder-basic", "section.retraction", "section.z-hop"
        };
        var sectionOrder = definition.Domain switch
        {
            OrcaSettingDomain.Printer => printerSectionOrder,
            OrcaSettingDomain.Filament => filamentSectionOrder,
            _ => expertSectionOrder
        };
        var index = Array.IndexOf(sectionOrder, sectionName);
        return index < 0 ? sectionOrder.Length : index;
    }
    /// <summary>
    /// The first matching fragment wins, as a case-insensitive substring: auxiliary_fan contains
    /// "fan", so it lands in cooling fans before the accessories check. Other categories return the
    /// stable category id.
    /// </summary>
    private static string ResolvePrinterSection(string? categoryId, string? fallbackSectionId, string key)
    {
        if (categoryId == "printer.basic-information")
        {
            if (ContainsAny(key, "printable", "bed_exclude", "bed_custom", "best_object", "z_offset")) return "section.print-space";
            if (ContainsAny(key, "fan", "cooling")) return "section.cooling-fans";
            if (ContainsAny(key, "clearance")) return "section.extruder-clearance";
            if (ContainsAny(key, "adaptive_bed", "bed_mesh")) return "section.adaptive-bed-mesh";
            if (ContainsAny(key, "auxiliary", "filtration", "chamber", "nozzle_type", "nozzle_hrc")) return "section.accessories";
            return "section.advanced";
        }
        if (categoryId == "printer.extruder")
        {
            if (ContainsAny(key, "retract", "wipe")) return "section.retraction";
            if (ContainsAny(key, "z_hop")) return "section.z-hop";
            return "section.extruder-basic";
        }
        return fallbackSectionId!;
    }
    /// <summary>
    /// Bed and chamber checks come before the generic "temperature" check, so chamber_temperature
    /// goes to the chamber section rather than print temperature.
    /// </summary>
    private static string ResolveFilamentSection(string? categoryId, string? fallbackSectionId, string key)
    {
        if (categoryId == "filament.basic" && ContainsAny(key, "flow_ratio", "pressure_advance")) return "section.flow-pressure-advance";
        if (categoryId == "filament.basic" && ContainsAny(key, "bed_temperature")) return "section.bed-temperature";
        if (categoryId == "filament.basic" && ContainsAny(key, "chamber")) return "section.chamber-temperature";
        if (categoryId == "filament.basic" && ContainsAny(key, "temperature")) return "section.print-temperature";
        if (categoryId == "filament.basic") return "section.basic-information";
        return fallbackSectionId!;
    }
    /// <summary>
    /// Checks run in order within each category: under speed, initial_layer_travel_speed is a
    /// first-layer speed because "initial_layer" comes before "travel", and travel_acceleration
    /// goes to travel speed before the acceleration check.
    /// </summary>
    private static string ResolveProcessSection(string? categoryId, string? fallbackSectionId, string key)
    {
        if (categoryId == "process.quality")
        {
            if (ContainsAny(key, "layer_height")) return "section.layer-height";
            if (ContainsAny(key, "line_width")) return "section.line-width";
            if (ContainsAny(key, "seam")) return "section.seam";
            if (ContainsAny(key, "precision", "resolution", "compensation", "arc_fitting")) return "section.precision";
            if (ContainsAny(key, "ironing")) return "section.ironing";
            if (ContainsAny(key, "wall_generator")) return "section.wall-generator";
            return "section.walls-surfaces";
        }
        if (categoryId == "process.strength")
        {
            if (ContainsAny(key, "top", "bottom")) return "section.top-bottom";
            if (ContainsAny(key, "infill", "fill_pattern")) return "section.infill";
            return "section.walls";
        }
        if (categoryId == "process.speed")
        {
            if (ContainsAny(key, "initial_layer")) return "section.first-layer-speed";
            if (ContainsAny(key, "overhang")) return "section.overhang-speed";
            if (ContainsAny(key, "bridge")) return "section.bridging";
            if (ContainsAny(key, "travel")) return "section.travel-speed";
            if (ContainsAny(key, "acceleration")) return "section.acceleration";
            if (ContainsAny(key, "jerk")) return "section.jerk-xy";
            return "section.other-layer-speed";
        }
        if (categoryId == "process.support")
        {
            if (ContainsAny(key, "brim")) return "section.brim";
            if (ContainsAny(key, "raft")) return "section.raft";
            if (ContainsAny(key, "skirt")) return "section.skirt";
            if (ContainsAny(key, "tree")) return "section.tree-support";
            return "section.support";
        }
        return fallbackSectionId!;
    }
    /// <summary>
    /// Case-insensitive substring test against each fragment, true on the first hit.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<NumericPreset> NumericPresets => _numericPresets;

    /// <summary>
    /// Fixed choices or suggestion lists both use the preset editor, except for array settings,
    /// where the presets go to each row instead.
    /// </summary>
    public bool IsNumericPreset => (_fixedNumericChoices || _numericPresets.Count > 0) && !IsArrayEditor;

    /// <summary>
    /// Suggestion lists such as wall loops or layer height still accept typed values; fixed lists
    /// do not.
    /// </summary>
    public bool AllowNumericCustom => !_fixedNumericChoices;

    public string NumericPresetSource => Definition.Source;
    /// <summary>
    /// Checks that the current numeric value is still selectable.
    /// </summary>
    public bool HasValidNumericSelection
    {
        get
        {
            // Exact decimal comparison against enabled presets only, so the disabled fallback
            // presets never make a value valid. For arrays every row must match, and an empty row
            // list passes.
            if (!_fixedNumericChoices)
                return true;
            if (IsArrayEditor)
                return ArrayItems.All(item => item.ExactValue is { } number && _numericPresets.Any(
                    p => p.IsEnabled && p.Value == number));
            return ExactNumericValue is { } value && _numericPresets.Any(p => p.IsEnabled && p.Value == value);
        }
    }

    private bool _fixedNumericChoices;
    /// <summary>
    /// The fixed flag is set first and cleared for suggestion cases and unmatched keys. With
    /// extruderCount 2, optional_extruder yields 0, 1, -1 and printer_extruder_id yields 1, 2; a
    /// negative count gives an empty range. Unmatched keys return before any notification. Returns
    /// this so it can be chained after the constructor.
    /// </summary>
    public EditableEngineSetting ConfigureNumericChoices(int extruderCount, IReadOnlyList<int> filamentIds,
        IReadOnlyList<EngineSettingDefinition> definitions)
    {
        var options = Array.Empty<decimal>().AsEnumerable();
        _fixedNumericChoices = true;
        if (Definition.ValueType is "extruder" or "optional_extruder")
            options = Enumerable.Range(0, Math.Max(0, extruderCount)).Select(i => (decimal)i)
                .Concat(Definition.ValueType == "optional_extruder" ? [-1m] : Array.Empty<decimal>());
        else if (FilamentIdentityKeys.Contains(NativeKey))
            options = filamentIds.Select(i => (decimal)i).Prepend(0m);
        else if (NativeKey is "printer_extruder_id" or "master_extruder_id" or "print_extruder_id")
            options = Enumerable.Range(1, Math.Max(0, extruderCount)).Select(i => (decimal)i);
        else if (NativeKey is "nozzle_diameter" or "machine_extruder_cooling_fan_number")
            options = definitions.Where(d => d.NativeKey == NativeKey)
                .SelectMany(d => NativeNumbers(d.Value));
        else if (NativeKey is "wall_loops" or "wall_line_count")
        {
            options = [2m, 3m, 4m, 5m];
            _fixedNumericChoices = false;
        }
        else if (NativeKey == "layer_height" && Definition.ShowInSimplified)
        {
            options = NativeNumbers(Definition.Value);
            _fixedNumericChoices = false;
        }
        else
        {
            _fixedNumericChoices = false;
            return this;
        }
        // Duplicates are dropped and values outside the numeric bounds removed: with minimum "1",
        // extruder values 0, 1, 2 leave 1 and 2.
        _numericPresets = [.. options.Distinct().Where(v => (double)v >= NumericMinimum && (double)v <= NumericMaximum)
            .Select(v => new NumericPreset(FormatExact(v), v, FormatExact(v), true, null))];
        // If a fixed list filters down to nothing, the definition's own numbers are shown as
        // disabled presets, which never pass HasValidNumericSelection.
        if (_fixedNumericChoices && _numericPresets.Count == 0)
            _numericPresets = [.. NativeNumbers(Definition.Value).Select(v => new NumericPreset(FormatExact(v), v, FormatExact(v), false, null))];
        foreach (var item in ArrayItems)
            item.SetNumericPresets(_fixedNumericChoices ? _numericPresets : []);
        OnPropertyChanged(nameof(NumericPresets));
        OnPropertyChanged(nameof(IsNumericPreset));
        OnPropertyChanged(nameof(IsNumericEditor));
        OnPropertyChanged(nameof(IsChoiceEditor));
        OnPropertyChanged(nameof(IsTextEditor));
        // Validation runs again because the fixed-choice check now has presets to compare against.
        Validate();
        OnPropertyChanged(nameof(IsValid));
        return this;
    }
    /// <summary>
    /// A plain number gives one value, a JSON array gives each element that parses (strings
    /// unwrapped), and anything else gives nothing: "0.4" gives [0.4], ["0.4","0.6"] gives [0.4,
    /// 0.6], and "abc" gives [].
    /// </summary>
    private static IEnumerable<decimal> NativeNumbers(string text)
    {
        if (ParseExact(text) is { } value) return [value];
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? [.. document.RootElement.EnumerateArray().Select(v =>
                    ParseExact(v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText())).OfType<decimal>()]
                : [];
        }
        catch (JsonException) { return []; }
    }
    /// <summary>
    /// Decimal counterpart used by presets, avoiding double rounding. The setter skips equal
    /// values, so "0.20" stays as typed when 0.2 is selected, and keeps a percent sign for percent
    /// types or when the value already ends in one.
    /// </summary>
    public decimal? ExactNumericValue
    {
        get => ParseExact(EditorValue);
        set
        {
            if (value is null || value == ExactNumericValue) return;
            var percent = Definition.ValueType == "percent" || EditorValue.EndsWith('%');
            EditorValue = FormatExact(value.Value) + (percent ? "%" : "");
        }
    }
    public decimal? ExactNullableNumericValue
    {
        get => ParseExact(IsNullableNumberCustom ? EditorValue : Definition.InheritedValue ?? "");
        // Ignored in Inherit mode and when the number already equals the current one.
        set { if (IsNullableNumberCustom && value is { } number && number != ExactNullableNumericValue) EditorValue = FormatExact(number); }
    }
    /// <summary>
    /// Same trimming as TryParseNumeric, parsed as decimal; values outside the decimal range such
    /// as "1e30" give null.
    /// </summary>
    internal static decimal? ParseExact(string text)
        => decimal.TryParse(text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// Up to 28 fractional digits without trailing zeros, in invariant culture: 0.20m becomes
    /// "0.2".
    /// </summary>
    internal static string FormatExact(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>One value, split like Orca's unit cell into scalar and relative-percent modes.</summary>
    public bool IsDualUnit => Definition.ValueType == "float-or-percent"
        && !IsArrayEditor && Definition.Unit.EndsWith(" / %", StringComparison.Ordinal);
    /// <summary>
    /// Trailing whitespace is ignored; this reads the text and applies to any setting, not only
    /// dual-unit ones.
    /// </summary>
    public bool IsPercentMode => EditorValue.TrimEnd().EndsWith('%');
    /// <summary>
    /// Text before " / %": a unit of "mm / %" gives "mm".
    /// </summary>
    public string AbsoluteUnit => Definition.Unit.Split(" / %")[0];
    /// <summary>Changes the numeric editor's native context without changing the combined editor value.</summary>
    public string NumericUnitContextKey => NativeKey + ":" + IsPercentMode;
    /// <summary>
    /// Index 0 is absolute and 1 is percent; SelectedUnitMode relies on this order.
    /// small_perimeter_speed gets a different label for the percent option.
    /// </summary>
    public IReadOnlyList<EngineSettingChoiceOption> UnitModes => _unitModes ??=
    [
        new EngineSettingChoiceOption("absolute", _texts["ParameterEditor.AbsoluteMode"]),
        new EngineSettingChoiceOption("percent", _texts[NativeKey == "small_perimeter_speed"
            ? "ParameterEditor.RelativeOuterWall" : "ParameterEditor.PercentMode"])
    ];
    /// <summary>Converts the value to the other unit mode, rounded to eight decimals.</summary>
    private decimal? ConvertedNumber
    {
        get
        {
            // Null when the setting is not dual-unit, there is no positive reference, or the value
            // is not a number; an absolute zero on line-width, overhang or acceleration keys also
            // gives null.
            if (!IsDualUnit || _unitReference is not > 0 || ExactNumericValue is not { } number)
                return null;
            if (!IsPercentMode && number == 0 && (NativeKey.EndsWith("line_width", StringComparison.Ordinal)
                || NativeKey.StartsWith("overhang_", StringComparison.Ordinal)
                || NativeKey.Contains("acceleration", StringComparison.Ordinal)))
                return null;
            try
            {
                // With reference 0.4, "50%" converts to 50 × 0.4 / 100 = 0.2, and absolute 0.2
                // converts to 0.2 / 0.4 × 100 = 50; decimal overflow gives null.
                return decimal.Round(IsPercentMode ? number * _unitReference.Value / 100m : number / _unitReference.Value * 100m,
                    8, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                return null;
            }
        }
    }
    public EngineSettingChoiceOption SelectedUnitMode
    {
        get => UnitModes[IsPercentMode ? 1 : 0];
        set
        {
            // Ignores null or unknown modes, reselecting the current mode, and settings that
            // cannot switch. With reference 0.4, choosing percent on "0.2" writes "50%".
            if (!IsDualUnit || value?.Value is not ("absolute" or "percent")
                || (value.Value == "percent") == IsPercentMode || !CanSwitchUnit || ConvertedNumber is not { } converted)
                return;
            EditorValue = FormatExact(converted) + (value.Value == "percent" ? "%" : "");
        }
    }
    /// <summary>The unit can be switched while the setting applies and the value converts to the other unit.</summary>
    public bool CanSwitchUnit => IsDualUnit && IsApplicable && ConvertedNumber is not null;
    public string UnitModeAutomationId => AutomationId + "_UnitMode";
    public string ConvertedValueAutomationId => AutomationId + "_ConvertedValue";
    /// <summary>
    /// Text appears only in percent mode with a valid value and a conversion, formatted in the
    /// current culture, unlike stored values. Absolute mode with a conversion shows nothing; an
    /// invalid value or missing conversion shows a message chosen by whether a reference key exists
    /// for the setting.
    /// </summary>
    public string ConvertedValueText => IsDualUnit
        ? IsValid && ConvertedNumber is { } number
        ? IsPercentMode ? _texts.Format("ParameterEditor.ConvertedValue",
            number.ToString("0.########", CultureInfo.CurrentCulture), AbsoluteUnit, _unitReference!.Value.ToString("0.########", CultureInfo.CurrentCulture)) : string.Empty
        : _texts[OrcaUnitConversion.ReferenceKey(NativeKey) is null ? "ParameterEditor.ConversionDynamic" : "ParameterEditor.ConversionUnavailable"]
        : string.Empty;

    /// <summary>Refreshes reference and availability with the current values.</summary>
    public void UpdateUnitContext(IReadOnlyDictionary<string, string> values)
    {
        // The reference is looked up in the supplied value map. Only the conversion-dependent
        // properties are raised, since the stored value does not change.
        _unitReference = OrcaUnitConversion.ResolveReference(NativeKey, values);
        OnPropertyChanged(nameof(CanSwitchUnit));
        OnPropertyChanged(nameof(ConvertedValueText));
    }
    /// <summary>
    /// Raises everything that depends on percent mode or unit text; it runs after each value change
    /// and after a language change.
    /// </summary>
    private void RefreshUnitPresentation()
    {
        OnPropertyChanged(nameof(UnitText));
        OnPropertyChanged(nameof(NumericUnitContextKey));
        OnPropertyChanged(nameof(IsPercentMode));
        OnPropertyChanged(nameof(NumericStep));
        OnPropertyChanged(nameof(SelectedUnitMode));
        OnPropertyChanged(nameof(CanSwitchUnit));
        OnPropertyChanged(nameof(ConvertedValueText));
    }

    /// <summary>
    /// Rows are rebuilt before Validate because the array preset check reads ArrayItems, and
    /// validation comes before the notifications so IsValid and ConvertedValueText reflect the new
    /// message. Editor-kind flags are raised again because the boolean and numeric editors depend
    /// on the value, and the owner callback runs last, once state is consistent.
    /// </summary>
    partial void OnOverrideValueChanged(string value)
    {
        if (!_updatingOverrideFromArray)
            RebuildArrayItems();
        Validate();
        OnPropertyChanged(nameof(EditorValue));
        RefreshUnitPresentation();
        OnPropertyChanged(nameof(BooleanValue));
        OnPropertyChanged(nameof(NumericValue));
        OnPropertyChanged(nameof(ExactNumericValue));
        OnPropertyChanged(nameof(ExactNullableNumericValue));
        OnPropertyChanged(nameof(NullableNumericValue));
        OnPropertyChanged(nameof(SelectedChoice));
        OnPropertyChanged(nameof(SelectedChoiceOption));
        OnPropertyChanged(nameof(SelectedNullableNumberMode));
        OnPropertyChanged(nameof(IsNullableNumberCustom));
        OnPropertyChanged(nameof(SelectedNullableBooleanOption));
        OnPropertyChanged(nameof(IsBooleanEditor));
        OnPropertyChanged(nameof(IsNullableNumberEditor));
        OnPropertyChanged(nameof(IsNullableBooleanEditor));
        OnPropertyChanged(nameof(IsChoiceEditor));
        OnPropertyChanged(nameof(IsArrayEditor));
        OnPropertyChanged(nameof(IsNumericEditor));
        OnPropertyChanged(nameof(IsTextEditor));
        OnPropertyChanged(nameof(IsOverridden));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(DifferenceText));
        _changed(this);
    }
}
