/*
 * Backs a dialog for editing a profile's engine settings as a draft of key-to-value overrides,
 * with category browsing, search and switching between saved configurations. Definitions and
 * incoming overrides are first stripped of settings that OrcaFilamentBedTemperature hides for the
 * compatible printer, then categories are built and the first one is selected, which rebuilds the
 * visible Settings list. Each edit flows back through OnSettingChanged into the shared draft
 * dictionary, and applicability is re-evaluated against the combined values. Picking another
 * configuration replaces the whole draft. Programmatic selection sets a guard flag so that it does
 * not trigger that replacement.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public partial class OrcaProfileSettingsDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<EngineSettingDefinition> _definitions;
    /// <summary>
    /// The working set of overrides, keyed ordinally by native key; every result, summary count and
    /// applicability check reads from it.
    /// </summary>
    private readonly Dictionary<string, string> _draftOverrides;
    private readonly IReadOnlyDictionary<string, string> _baseOverrides;
    private readonly IReadOnlyDictionary<string, string> _applicabilityContext;
    /// <summary>
    /// Set while SelectedConfiguration is assigned from code, so OnSelectedConfigurationChanged
    /// only refreshes state and does not replace the draft.
    /// </summary>
    private bool _isChangingConfiguration;
    /// <summary>
    /// Stable category id used to filter Settings when no search is active; null when there are no
    /// definitions.
    /// </summary>
    private string? _selectedCategoryName;
    private readonly string _title;
    private readonly string? _titleResourceKey;

    [ObservableProperty]
    private string _profileName;

    [ObservableProperty]
    private SettingCategoryOption? _selectedCategory;
    [ObservableProperty]
    private OrcaProfileConfigurationOption? _selectedConfiguration;
    private IDesktopLocalizationService Texts { get; set; }

    public NumericDraftRegistry NumericEdits { get; } = new();

    public ObservableCollection<EditableEngineSetting> Settings { get; } = new();

    public ObservableCollection<SettingCategoryOption> Categories { get; } = new();

    public ObservableCollection<OrcaProfileConfigurationOption> Configurations { get; } = new();

    public OrcaProfileSettingsDialogViewModel(
        string title,
        string profileName,
        OrcaSettingDomain domain,
        IReadOnlyList<EngineSettingDefinition> definitions,
        IReadOnlyDictionary<string, string> existingOverrides,
        string? compatiblePrinter = null,
        IReadOnlyList<OrcaUserProfileConfiguration>? configurations = null,
        Guid? selectedConfigurationId = null,
        IReadOnlyDictionary<string, string>? applicabilityContext = null,
        IDesktopLocalizationService? texts = null,
        string? titleResourceKey = null)
    {
        // When no texts service is passed, one is resolved here; RefreshLocalizedText can swap it
        // later.
        Texts = texts ?? ControlLanguageSubscription.ResolveTexts();
        _title = title;
        _titleResourceKey = titleResourceKey;
        BaseProfile = profileName;
        // A blank printer falls back to the profile name; this value decides which settings are
        // hidden and which saved configurations are offered.
        CompatiblePrinter = string.IsNullOrWhiteSpace(compatiblePrinter)
            ? profileName
            : compatiblePrinter;
        _profileName = profileName;
        Domain = domain;
        _definitions = definitions
            .Where(definition =>
                !OrcaFilamentBedTemperature.IsHiddenSetting(
                    definition.NativeKey,
                    CompatiblePrinter))
            .ToArray();
        _draftOverrides = existingOverrides
            .Where(pair =>
                !OrcaFilamentBedTemperature.IsHiddenSetting(
                    pair.Key,
                    CompatiblePrinter))
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal);
        // Opened on the built-in option, its overrides are what switching back to it restores;
        // opened on a saved configuration, the built-in option is the bare baseline.
        _baseOverrides = selectedConfigurationId is null
            ? new Dictionary<string, string>(_draftOverrides, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        _applicabilityContext = applicabilityContext is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(applicabilityContext, StringComparer.Ordinal);

        // Categories must exist before selecting the first one, because that selection runs
        // SelectCategory and fills Settings; with no definitions the selection stays null and
        // Settings stays empty.
        BuildCategories();
        SelectedCategory = Categories.FirstOrDefault();
        SetConfigurations(configurations ?? Array.Empty<OrcaUserProfileConfiguration>(), selectedConfigurationId);
    }

    public string Title => _titleResourceKey is null ? _title : Texts[_titleResourceKey];
    public string BaseProfile { get; }
    public string CompatiblePrinter { get; }
    public OrcaSettingDomain Domain { get; }

    public IReadOnlyList<EngineSettingDefinition> Definitions => _definitions;

    /// <summary>
    /// Counts all non-hidden definitions and current overrides, not only the visible ones.
    /// </summary>
    public string Summary => Texts.Format("ParameterDialog.Summary", _definitions.Count, _draftOverrides.Count);

    public string SelectedCategoryTitle => _selectedCategoryName is null
        ? Texts["ParameterGroup.All"]
        : ParameterDisplayText.Group(_selectedCategoryName, Texts);

    public string VisibleCountText => Texts.Format("ParameterDialog.VisibleCount", Settings.Count);

    internal void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        Texts = texts;
        foreach (var category in Categories)
            category.RefreshLocalizedText(texts);
        foreach (var setting in Settings)
            setting.RefreshLocalizedText(texts);
        // A dialog may be constructed with English fallback. When its parent
        // language changes while it remains open, bindings must be re-read.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(SelectedCategoryTitle));
        OnPropertyChanged(nameof(VisibleCountText));
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Only visible settings are checked, so invalid values in a category that is currently
    /// filtered out are not counted.
    /// </summary>
    public bool HasInvalidSettings => Settings.Any(setting => !setting.IsValid);

    /// <summary>
    /// The built-in option has no Configuration, so it can never be saved over, only applied.
    /// </summary>
    public bool CanSaveSelectedConfiguration =>
        GetSelectedUserConfiguration() is not null
        && !HasInvalidSettings;

    partial void OnSearchTextChanged(string value)
    {
        // Any change rebuilds the list; text that is only whitespace trims to empty and falls back
        // to category browsing.
        RefreshSettings();
    }

    partial void OnSelectedCategoryChanged(SettingCategoryOption? value)
    {
        if (value is not null)
            SelectCategory(value);
    }

    partial void OnSelectedConfigurationChanged(OrcaProfileConfigurationOption? value)
    {
        // 换配置会让数值列表重建；订阅必须同步摘掉。
        NumericEdits.CancelAll();
        OnPropertyChanged(nameof(CanSaveSelectedConfiguration));
        // Even when guarded, the pending numeric edits were cancelled and the save state was
        // re-announced above.
        if (_isChangingConfiguration || value is null)
            return;

        ReplaceDraft(
            value.Name,
            value.Configuration?.Overrides ?? _baseOverrides,
            value.Configuration?.Id);
    }

    public void SelectCategory(SettingCategoryOption category)
    {
        ArgumentNullException.ThrowIfNull(category);

        // Setting the property re-enters this method through OnSelectedCategoryChanged with the
        // same reference, so the real work runs once, on that second pass.
        if (!ReferenceEquals(SelectedCategory, category))
        {
            SelectedCategory = category;
            return;
        }

        _selectedCategoryName = category.Name;

        foreach (var item in Categories)
            item.IsSelected = ReferenceEquals(item, category);

        RefreshSettings();
    }

    public IReadOnlyDictionary<string, string> CreateResult()
    {
        if (HasInvalidSettings)
            throw new InvalidOperationException("仍有无效参数值，不能应用。");

        // A copy is returned so that later edits in the dialog do not change a result that was
        // already handed out.
        return new Dictionary<string, string>(_draftOverrides, StringComparer.Ordinal);
    }

    public OrcaProfileSettingsDialogResult CreateDialogResult() =>
        new(CreateResult(), GetSelectedUserConfiguration());

    public OrcaUserProfileConfigurationDraft CreateConfigurationDraft(string name) =>
        new(
            name,
            Domain,
            BaseProfile,
            CompatiblePrinter,
            CreateResult());

    public OrcaUserProfileConfiguration? GetSelectedUserConfiguration() =>
        SelectedConfiguration?.Configuration;

    public void ReplaceDraft(
        string name,
        IReadOnlyDictionary<string, string> overrides,
        Guid? selectedId)
    {
        // Overrides for hidden settings are dropped here in the same way as in the constructor.
        _draftOverrides.Clear();
        foreach (var (key, value) in overrides)
        {
            if (OrcaFilamentBedTemperature.IsHiddenSetting(key, CompatiblePrinter))
                continue;

            _draftOverrides[key] = value;
        }

        ProfileName = name;
        // Categories are recreated so that their modified counts match the new draft. The new
        // first category is a different object, so selecting it refreshes Settings.
        Categories.Clear();
        BuildCategories();
        SelectedCategory = Categories.FirstOrDefault();

        _isChangingConfiguration = true;
        try
        {
            // Unlike SetConfigurations, an id that is not found leaves no configuration selected,
            // which also makes CanSaveSelectedConfiguration false.
            SelectedConfiguration = selectedId is null
                ? Configurations.FirstOrDefault(option => option.IsBuiltIn)
                : Configurations.FirstOrDefault(option =>
                    option.Configuration?.Id == selectedId.Value);
        }
        finally
        {
            _isChangingConfiguration = false;
        }

        // Runs again after the guarded selection so the list and the save flags reflect the final
        // state.
        RefreshSettings();
        OnPropertyChanged(nameof(CanSaveSelectedConfiguration));
    }

    public void SetConfigurations(
        IReadOnlyList<OrcaUserProfileConfiguration> configurations,
        Guid? selectedId)
    {
        // The built-in option is always first, at index 0. Only configurations with the same
        // domain, base profile and printer follow, with case-insensitive matching, sorted by name
        // in the current culture.
        Configurations.Clear();
        Configurations.Add(new OrcaProfileConfigurationOption(BaseProfile, null));
        foreach (var configuration in configurations
            .Where(item =>
                item.Domain == Domain
                && string.Equals(item.BaseProfile, BaseProfile, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.CompatiblePrinter, CompatiblePrinter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Configurations.Add(new OrcaProfileConfigurationOption(configuration.Name, configuration));
        }

        _isChangingConfiguration = true;
        try
        {
            // An unknown or missing id falls back to the built-in option. The guard keeps this
            // from overwriting the draft that the constructor already loaded.
            SelectedConfiguration = selectedId is null
                ? Configurations[0]
                : Configurations.FirstOrDefault(option =>
                    option.Configuration?.Id == selectedId.Value) ?? Configurations[0];
        }
        finally
        {
            _isChangingConfiguration = false;
        }

        OnPropertyChanged(nameof(CanSaveSelectedConfiguration));
    }

    private void RefreshSettings()
    {
        // A non-empty search looks across all categories; an empty search shows only the selected
        // category.
        var search = SearchText.Trim();

        Settings.Clear();

        // Draw the workbench in Orca's own category sequence.
        var categoryOrder = _definitions
            .Select(definition => definition.StableCategoryId)
            .Distinct(StringComparer.Ordinal)
            .Select((category, index) => (category, index))
            .ToDictionary(item => item.category, item => item.index, StringComparer.Ordinal);

        foreach (var setting in _definitions
            .Where(definition =>
                (search.Length > 0 || string.Equals(
                    definition.StableCategoryId,
                    _selectedCategoryName,
                    StringComparison.Ordinal))
                && (search.Length == 0
                || definition.NativeKey.Contains(search, StringComparison.OrdinalIgnoreCase)
                || definition.Label.Contains(search, StringComparison.OrdinalIgnoreCase)
                || definition.Category.Contains(search, StringComparison.OrdinalIgnoreCase)
                || definition.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
                || ParameterDisplayText.SearchText(definition, Texts).Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase)))
            .Select(definition =>
            {
                // When there is no override, initialValue stays null.
                _draftOverrides.TryGetValue(definition.NativeKey, out var initialValue);
                var printerIdDefinition = _definitions.FirstOrDefault(d => d.NativeKey == "printer_extruder_id");
                // Counts the comma-separated entries in printer_extruder_id, for example "0,1"
                // gives 2; without that definition the count is 1. It is passed to
                // ConfigureNumericChoices.
                var count = printerIdDefinition is not null ? printerIdDefinition.Value.Count(c => c == ',') + 1 : 1;
                return new EditableEngineSetting(
                    definition,
                    initialValue,
                    OnSettingChanged,
                    Texts).ConfigureNumericChoices(count, Array.Empty<int>(), _definitions);
            })
            .OrderBy(setting => categoryOrder[setting.Category])
            .ThenBy(setting => setting.SectionOrder)
            .ThenBy(setting => setting.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Settings.Add(setting);
        }

        // Applicability runs before section marking and notifications so that the new rows show
        // correct enablement right away.
        RefreshApplicability();
        MarkSectionStarts(Settings);

        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(SelectedCategoryTitle));
        OnPropertyChanged(nameof(VisibleCountText));
        OnPropertyChanged(nameof(HasInvalidSettings));
        OnPropertyChanged(nameof(CanSaveSelectedConfiguration));
    }

    private void OnSettingChanged(EditableEngineSetting setting)
    {
        // An invalid edit leaves the draft untouched, keeping the last valid value, while
        // HasInvalidSettings blocks CreateResult.
        if (setting.IsValid && setting.IsOverridden)
        {
            _draftOverrides[setting.NativeKey] = setting.OverrideValue;
        }
        else if (setting.IsValid)
        {
            // A valid value that is no longer overridden is removed, so it drops out of the result
            // and the summary.
            _draftOverrides.Remove(setting.NativeKey);
        }

        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasInvalidSettings));
        OnPropertyChanged(nameof(CanSaveSelectedConfiguration));
        // Category modified counts are not updated here; only BuildCategories recomputes them.
        RefreshApplicability();
    }

    private void RefreshApplicability()
    {
        // Values are layered so that later ones win: context first, then definition defaults, then
        // draft overrides. For example, context x=a, default x=b and override x=c evaluate as c.
        var effectiveValues = new Dictionary<string, string>(
            _applicabilityContext,
            StringComparer.Ordinal);
        foreach (var definition in _definitions)
            effectiveValues[definition.NativeKey] = definition.Value;
        foreach (var (key, value) in _draftOverrides)
            effectiveValues[key] = value;

        foreach (var setting in Settings)
        {
            setting.UpdateUnitContext(effectiveValues);
            setting.SetApplicability(
                OrcaSettingApplicabilityEvaluator.Evaluate(setting.NativeKey, effectiveValues));
        }
    }

    private void BuildCategories()
    {
        var categories = _definitions
            .Select(definition => definition.StableCategoryId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Resets the filter category to the first one; this method appends to Categories without
        // clearing it, so callers clear it first.
        _selectedCategoryName = categories.FirstOrDefault();

        foreach (var category in categories)
        {
            var total = _definitions.Count(definition =>
                string.Equals(
                    definition.StableCategoryId,
                    category,
                    StringComparison.Ordinal));
            // Counts only override keys that belong to a definition in this category; overrides
            // with no matching definition are not counted anywhere.
            var modified = _draftOverrides.Keys.Count(key =>
                _definitions.Any(definition =>
                    string.Equals(
                        definition.NativeKey,
                        key,
                        StringComparison.Ordinal)
                    && string.Equals(
                        definition.StableCategoryId,
                        category,
                        StringComparison.Ordinal)));

            Categories.Add(new SettingCategoryOption(
                category,
                total,
                modified,
                string.Equals(category, _selectedCategoryName, StringComparison.Ordinal),
                Texts));
        }
    }

    private static void MarkSectionStarts(IEnumerable<EditableEngineSetting> settings)
    {
        string? previousSection = null;
        foreach (var setting in settings)
        {
            // Relies on the sort order already applied, so each contiguous run of one section name
            // is flagged at its first item. The first item counts as a start only if its
            // SectionName is not null.
            var isStart = !string.Equals(
                previousSection,
                setting.SectionName,
                StringComparison.Ordinal);
            setting.SetSectionStart(isStart);
            previousSection = setting.SectionName;
        }
    }
}
