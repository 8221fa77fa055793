/*
 * Wraps CAD advanced input fields and input-asset slots as observable items for data binding. Each
 * item keeps one piece of raw state, either text or a selected choice, and derives typed views
 * from it, such as an exact decimal, three vector components and localized labels and choices.
 * User edits call a shared change callback. RefreshLanguage rebuilds the localized choices and
 * restores the previous selection by value, and a flag keeps that restore from firing the
 * callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadAdvancedParameterItem : ObservableObject
{
    /// <summary>
    /// Invoked on every Text change and on selection changes that do not come from a language
    /// refresh.
    /// </summary>
    private readonly Action _changed;
    private Brinelor.Desktop.Localization.IDesktopLocalizationService _texts;
    private bool _refreshingLanguage;
    private readonly string _automationPrefix;
    public CadAdvancedParameterItem(Brinelor.Desktop.Cad.CadAdvancedInputField field, Brinelor.Desktop.Localization.IDesktopLocalizationService texts, Action changed, string automationPrefix = "Design.Advanced.Parameter.")
    {
        Field = field;
        _texts = texts;
        _changed = changed;
        // Assigned to the backing field, so construction raises no property change and does not
        // call the callback.
        _text = field.DefaultValue;
        _automationPrefix = automationPrefix;
        Choices = (field.Choices ?? Array.Empty<string>()).Select(value => new NativeChoice<string>(value, texts["Advanced.Choice." + value])).ToArray();
        // Matched by value against the default; null when no choice equals it.
        _selectedChoice = Choices.FirstOrDefault(item => item.Value == field.DefaultValue);
    }
    public Brinelor.Desktop.Cad.CadAdvancedInputField Field { get; }
    public string Label => _texts["Advanced.Field." + Field.Id];
    public string Unit => Field.Unit;
    public bool IsNonScalar => IsChoice;
    /// <summary>
    /// The hint appears only for contour fields and pathPoints; every other field gets null.
    /// </summary>
    public string? InputHelp => Field.Id.EndsWith(".contours", StringComparison.Ordinal) || Field.Id == "pathPoints" ? _texts["Advanced.InputHint"] : null;
    public string AutomationId => _automationPrefix + Field.Id;
    public string InputAutomationId => AutomationId + ".Input";
    public bool IsChoice => Choices.Count > 0;
    /// <summary>
    /// The "levels" field is numeric but is edited through presets, so it is excluded here.
    /// </summary>
    public bool IsNumeric => Field.IsNumeric && !IsNumericPreset;
    public bool IsText => !Field.IsNumeric && !IsChoice && !IsVector;
    public bool IsVector => Field.Id is "axisOrigin" or "axisDirection" or "pathOrigin" || Field.Id.EndsWith(".origin", StringComparison.Ordinal) || Field.Id.EndsWith(".xAxis", StringComparison.Ordinal) || Field.Id.EndsWith(".yAxis", StringComparison.Ordinal);
    public decimal? VectorX { get => VectorPart(0); set => SetVectorPart(0, value); }
    public decimal? VectorY { get => VectorPart(1); set => SetVectorPart(1, value); }
    public decimal? VectorZ { get => VectorPart(2); set => SetVectorPart(2, value); }
    public string VectorXInputId => AutomationId + ".X.Input";
    public string VectorYInputId => AutomationId + ".Y.Input";
    public string VectorZInputId => AutomationId + ".Z.Input";
    /// <summary>
    /// Only text with exactly three comma-separated parts yields components: "1,2,3" gives 2 for
    /// index 1, while "1,2" gives null for all three.
    /// </summary>
    private decimal? VectorPart(int index)
    {
        var parts = Text.Split(',');
        return parts.Length == 3 ? EditableEngineSetting.ParseExact(parts[index]) : null;
    }
    /// <summary>
    /// Null or unchanged values are ignored, and malformed text is never turned into a vector.
    /// Writing Text goes through OnTextChanged, which re-raises all three components.
    /// </summary>
    private void SetVectorPart(int index, decimal? value)
    {
        if (!value.HasValue || value == VectorPart(index)) return;
        var parts = Text.Split(',');
        if (parts.Length != 3) return;
        parts[index] = EditableEngineSetting.FormatExact(value.Value);
        Text = string.Join(',', parts);
    }
    public bool IsNumericPreset => Field.IsNumeric && Field.Id == "levels";
    public IReadOnlyList<Brinelor.Desktop.App.Controls.NumericPreset> NumericPresets => IsNumericPreset
        ? new[] { new Brinelor.Desktop.App.Controls.NumericPreset("1", 1m, "1", true), new Brinelor.Desktop.App.Controls.NumericPreset("2", 2m, "2", true), new Brinelor.Desktop.App.Controls.NumericPreset("3", 3m, "3", true), new Brinelor.Desktop.App.Controls.NumericPreset("4", 4m, "4", true) }
        : Array.Empty<Brinelor.Desktop.App.Controls.NumericPreset>();
    /// <summary>
    /// The setter skips null and equal values, so re-formatting a value that is already shown does
    /// not rewrite Text or call the callback.
    /// </summary>
    public decimal? ExactValue { get => EditableEngineSetting.ParseExact(Text); set { if (value is { } v && v != ExactValue) Text = EditableEngineSetting.FormatExact(v); } }
    /// <summary>
    /// Integer fields show 0 decimals with step 1; all others show 3 decimals with step 0.01.
    /// </summary>
    public int NumericDecimalPlaces => Field.IsInteger ? 0 : 3;
    public double NumericStep => Field.IsInteger ? 1 : 0.01;
    public IReadOnlyList<NativeChoice<string>> Choices { get; private set; }
    public void RefreshLanguage(Brinelor.Desktop.Localization.IDesktopLocalizationService texts)
    {
        _texts = texts;
        OnPropertyChanged(nameof(InputHelp));
        var selected = SelectedChoice?.Value;
        // The rebuilt choices are new instances, so SelectedChoice changes even when its value
        // does not; the flag stops that from counting as an edit.
        _refreshingLanguage = true;
        try
        {
            Choices = (Field.Choices ?? Array.Empty<string>()).Select(value => new NativeChoice<string>(value, texts["Advanced.Choice." + value])).ToArray();
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Choices));
            // Matched by Value rather than by reference, because the old instances were replaced.
            SelectedChoice = Choices.FirstOrDefault(item => item.Value == selected);
        }
        finally { _refreshingLanguage = false; }
    }
    /// <summary>
    /// Choice fields report the selected value, or an empty string when nothing is selected; all
    /// other fields report the raw text.
    /// </summary>
    public string Value => IsChoice ? SelectedChoice?.Value ?? "" : Text;
    [ObservableProperty] private string? _text; [ObservableProperty] private NativeChoice<string>? _selectedChoice; [ObservableProperty] private bool _isVisible = true;
    partial void OnTextChanged(string? value)
    {
        OnPropertyChanged(nameof(ExactValue));
        if (IsVector)
        {
            OnPropertyChanged(nameof(VectorX));
            OnPropertyChanged(nameof(VectorY));
            OnPropertyChanged(nameof(VectorZ));
        }
        _changed();
    }
    partial void OnSelectedChoiceChanged(NativeChoice<string>? value) { if (!_refreshingLanguage) _changed(); }
}

public sealed partial class CadAdvancedAssetSlot : ObservableObject
{
    private readonly Action _changed; private bool _refreshingLanguage;
    public CadAdvancedAssetSlot(string slot, IReadOnlyList<TorviNia.Core.Procedural.CadProceduralInputAsset> assets, Brinelor.Desktop.Localization.IDesktopLocalizationService texts, Action changed)
    { Slot = slot; Assets = assets; _changed = changed; RefreshLanguage(texts); _selected = Choices[0]; }
    public string Slot { get; } public IReadOnlyList<TorviNia.Core.Procedural.CadProceduralInputAsset> Assets { get; }
    public string AutomationId => "Design.Advanced.Source." + Slot;
    public string Label { get; private set; } = ""; public IReadOnlyList<NativeChoice<Guid?>> Choices { get; private set; } = Array.Empty<NativeChoice<Guid?>>();
    [ObservableProperty] private NativeChoice<Guid?> _selected;
    /// <summary>
    /// SingleOrDefault throws if two assets share the selected Id.
    /// </summary>
    public TorviNia.Core.Procedural.CadProceduralInputAsset? Asset => Assets.SingleOrDefault(item => item.Id == Selected?.Value);
    public void RefreshLanguage(Brinelor.Desktop.Localization.IDesktopLocalizationService texts)
    {
        var selected = Selected?.Value;
        Label = texts[Slot == "path" ? "Advanced.Field.pathKind" : "Advanced.Field." + Slot + ".shape"] + " · " + texts["Feature.Inputs"];
        // The first entry, with a null value, means numeric input. Each asset is shown as its
        // name, the first 8 hex digits of its Id and its revision.
        Choices = new[] { new NativeChoice<Guid?>(null, texts["Advanced.Input.Numeric"]) }.Concat(Assets.Select(asset => new NativeChoice<Guid?>(asset.Id, asset.Name + " · " + asset.Id.ToString("N")[..8] + " · v" + asset.Revision))).ToArray();
        _refreshingLanguage = true;
        // Single needs exactly one choice carrying the previous value; a null selection matches
        // the numeric entry.
        try { OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(Choices)); Selected = Choices.Single(item => Nullable.Equals(item.Value, selected)); }
        finally { _refreshingLanguage = false; }
    }
    /// <summary>
    /// Only user selections reach the callback; the reselection made during a language refresh is
    /// suppressed.
    /// </summary>
    partial void OnSelectedChanged(NativeChoice<Guid?> value) { if (!_refreshingLanguage) _changed(); }
}
