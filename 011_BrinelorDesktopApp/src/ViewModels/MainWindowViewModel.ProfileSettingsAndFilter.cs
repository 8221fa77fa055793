/*
 * Keeps the main window's slicer parameters in step with the selected printer, material and
 * quality profiles. RefreshProfileSettings is the main entry point: it loads resolved settings
 * through LoadResolvedSettings, writes the simplified infill, support and brim toggles into
 * overrides, refreshes bed types and the build volume, then rebuilds the setting list. The state
 * shared across these methods is _resolvedSettings and the _settingOverrides dictionary, together
 * with its paired invalid-key set and invalid-draft map, which are cleared or removed key by key
 * together. ApplySettingFilter needs _resolvedSettings loaded first and reads overrides from
 * whichever scope is active: global, object or modifier. The internal ...ForTests members only
 * forward to private methods.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Stores value as a global override only when it differs from the resolved profile value, so a
    /// value equal to the profile removes the override. Returns false without touching state when
    /// key is not in the resolved settings. Otherwise returns true when anything changed, including
    /// a cleared invalid mark. Example: profile 15, value 15, an existing override 20 → the
    /// override is removed and the result is true.
    /// </summary>
    private bool SetGlobalOverrideRelativeToProfile(string key, string value)
    {
        if (!TryGetResolvedSettingValue(key, out var profileValue))
        {
            return false;
        }

        // Any edit through this path clears the key's invalid mark and pending draft before
        // comparing, so re-entering the stored value still reports a change when the key had been
        // invalid.
        var removedInvalid = _invalidSettingKeys.Remove(key);
        _invalidSettingDrafts.Remove(key);
        if (SimplifiedSettingValuesEqual(key, profileValue, value))
        {
            return _settingOverrides.Remove(key) || removedInvalid;
        }

        // The same text is already stored, so only the invalid-mark cleanup counts as a change.
        if (_settingOverrides.TryGetValue(key, out var current)
            && string.Equals(current, value, StringComparison.Ordinal))
        {
            return removedInvalid;
        }

        _settingOverrides[key] = value;
        return true;
    }

    private void WriteAllSimplifiedTogglesToOverrides()
    {
        WriteSimplifiedToggleToOverrides(SimplifiedToggle.Infill);
        WriteSimplifiedToggleToOverrides(SimplifiedToggle.Support);
        WriteSimplifiedToggleToOverrides(SimplifiedToggle.Brim);
    }

    /// <summary>
    /// Removes every override that the mapper treats as simplified for the selected engine, along
    /// with its invalid marks, then re-derives the toggles and refreshes the filter, the summary
    /// and the preset state. Does nothing when no printer is selected.
    /// </summary>
    private void ResetSimplifiedTogglesToProfile()
    {
        if (SelectedPrinter is null)
        {
            return;
        }

        var engine = SelectedPrinter.Engine;
        // ToArray snapshots the keys so the loop can remove entries from _settingOverrides without
        // changing the collection it is enumerating.
        var keysToRemove = _settingOverrides.Keys
            .Where(key => SimplifiedSlicerOverrideMapper.IsSimplifiedKey(engine, key))
            .ToArray();
        foreach (var key in keysToRemove)
        {
            _settingOverrides.Remove(key);
            _invalidSettingKeys.Remove(key);
            _invalidSettingDrafts.Remove(key);
        }
        _brimTypeBeforeSimplifiedOff = null;
        SynchronizeSimplifiedTogglesFromOverrides();
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
    }

    /// <summary>
    /// Checks the key names "sparse_infill_density" and "enable_support". Any toggle other than
    /// Infill or Support falls to the brim branch, where either brim key counts.
    /// </summary>
    private static bool HasSimplifiedToggleKey(
        MainWindowViewModel.SimplifiedToggle toggle,
        IReadOnlyDictionary<string, string> overrides) => toggle switch
        {
            MainWindowViewModel.SimplifiedToggle.Infill => overrides.ContainsKey("sparse_infill_density"),
            MainWindowViewModel.SimplifiedToggle.Support => overrides.ContainsKey("enable_support"),
            _ => overrides.ContainsKey("brim_type") || overrides.ContainsKey("brim_width")
        };

    /// <summary>
    /// Sets a saved toggle value only when restoredOverrides has no key for that toggle, so toggles
    /// backed by a restored override keep the value derived from it. Example: the restored
    /// overrides hold only "enable_support" → InfillPercent and BrimEnabled are set from values and
    /// SupportEnabled is left alone.
    /// </summary>
    private void RestoreSimplifiedTogglesWithoutKeys(
        IReadOnlyDictionary<string, string> restoredOverrides,
        (double Infill, bool Support, bool Brim) values)
    {
        if (SelectedPrinter is null)
        {
            return;
        }
        if (!HasSimplifiedToggleKey(MainWindowViewModel.SimplifiedToggle.Infill, restoredOverrides))
            InfillPercent = values.Infill;
        if (!HasSimplifiedToggleKey(MainWindowViewModel.SimplifiedToggle.Support, restoredOverrides))
            SupportEnabled = values.Support;
        if (!HasSimplifiedToggleKey(MainWindowViewModel.SimplifiedToggle.Brim, restoredOverrides))
            BrimEnabled = values.Brim;
    }

    /// <summary>
    /// Test hooks that expose private state and operations without changing their behaviour.
    /// </summary>
    internal IReadOnlyDictionary<string, string> SettingOverridesForTests => _settingOverrides;

    internal IReadOnlyDictionary<string, string> CaptureCurrentSlicingOverridesForTests()
        => CreateCurrentSlicingOverrides(SelectedPrinter ?? throw new InvalidOperationException("No printer is selected."));

    internal void RestoreProjectSlicingStateForTests(
        IReadOnlyDictionary<string, string> properties)
        => RestoreProjectSlicingState(properties);

    internal IReadOnlyDictionary<string, string> CaptureProjectSlicingStateForTests()
        => CreateProjectSlicingState();

    internal Task RestoreCurrentParameterArchiveForTestsAsync(
        CancellationToken cancellationToken = default)
        => RestoreCurrentParameterArchiveAsync(cancellationToken);

    /// <summary>
    /// Reads simplified infill, support and brim state using engine-specific key names, falling
    /// back per value to fallback when a key is missing.
    /// </summary>
    private static (double Infill, bool Support, bool Brim) ReadSimplifiedSettings(
        SlicerEngineKind engine,
        IReadOnlyDictionary<string, string> values,
        (double Infill, bool Support, bool Brim) fallback)
    {
        var infillKey = engine == SlicerEngineKind.Orca ? "sparse_infill_density" : "infill_sparse_density";
        // Example: "15%" trims to "15" and parses to 15; "150" clamps to 100; "abc" fails to parse
        // and yields fallback.Infill.
        var infill = values.TryGetValue(infillKey, out var infillText)
            && double.TryParse(infillText.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedInfill)
                ? Math.Clamp(parsedInfill, 0, 100)
                : fallback.Infill;
        var supportKey = engine == SlicerEngineKind.Orca ? "enable_support" : "support_enable";
        // Only "1", "true" or "True" mean enabled. Any other text that is present, such as "TRUE"
        // or "0", means disabled rather than falling back.
        var support = values.TryGetValue(supportKey, out var supportText)
            ? supportText == "1" || supportText == "true" || supportText == "True"
            : fallback.Support;
        bool brim;
        if (engine == SlicerEngineKind.Orca)
        {
            // A non-blank brim_type other than "no_brim" means a brim unless brim_width parses to
            // 0 or less. Without brim_type, a parsable width decides, and a missing or unparsable
            // width uses the fallback. Example: "outer_only" with width "0" → false; no type with
            // width "5" → true.
            var width = 0d;
            var hasBrimWidth = values.TryGetValue("brim_width", out var brimWidth)
                && double.TryParse(brimWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out width);
            var positiveBrimWidth = hasBrimWidth && width > 0;
            brim = values.TryGetValue("brim_type", out var brimType) && !string.IsNullOrWhiteSpace(brimType)
                ? !string.Equals(brimType, "no_brim", StringComparison.OrdinalIgnoreCase) && (!hasBrimWidth || positiveBrimWidth)
                : hasBrimWidth
                    ? positiveBrimWidth
                    : fallback.Brim;
        }
        else
        {
            // For other engines a brim counts only when adhesion_type equals "brim", ignoring
            // case.
            brim = values.TryGetValue("adhesion_type", out var adhesionType)
                ? string.Equals(adhesionType, "brim", StringComparison.OrdinalIgnoreCase)
                : fallback.Brim;
        }
        return (infill, support, brim);
    }

    /// <summary>
    /// Returns silently unless the installation and all three selections exist. clearOverrides
    /// discards every global override and invalid entry before the reload. Every exception is
    /// reported as a localized failure status, and steps finished before the exception stay in
    /// effect.
    /// </summary>
    private void RefreshProfileSettings(bool clearOverrides)
    {
        if (_installation is null || SelectedPrinter is null || SelectedMaterial is null || SelectedQuality is null)
        {
            return;
        }

        try
        {
            if (clearOverrides)
            {
                _settingOverrides.Clear();
                _invalidSettingKeys.Clear();
                _invalidSettingDrafts.Clear();
            }

            _resolvedSettings = LoadResolvedSettings(SelectedPrinter, SelectedMaterial.EffectiveProfileId, SelectedQuality.Id);
            // Runs after _resolvedSettings is replaced, so the toggles are written against the
            // newly loaded profile.
            WriteAllSimplifiedTogglesToOverrides();
            // An InvalidDataException from the bed type lookup is only traced, so the remaining
            // refresh steps still run. Other exceptions reach the outer catch.
            try
            {
                RefreshOrcaBedTypes();
            }
            catch (InvalidDataException exception)
            {
                Trace.TraceWarning("Profile bed types unavailable: " + exception.Message);
            }
            ApplyWorkspaceBuildVolume(
                ResolveBuildVolumeForPrinter(SelectedPrinter, _resolvedSettings),
                SelectedPrinter.DisplayName);
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            RefreshDualExtrusionEditor();
        }
        catch (Exception exception)
        {
            SetLocalizedStatus(
                "Notification.Failure.ProfileParametersRead",
                isFailure: true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    private void RefreshOrcaBedTypes()
    {
        if (_installation is null || SelectedPrinter?.Engine != SlicerEngineKind.Orca || SelectedMaterial is null)
        {
            return;
        }

        var available = CreateAvailableOrcaBedTypes(
            SelectedMaterial,
            _orcaFilamentOverrides,
            _orcaPrinterOverrides);
        CommitOrcaBedTypes(available);
    }

    /// <summary>
    /// Loads printer and filament settings from the printer's profile directory, asks the resolver
    /// for compatible bed types given both override maps and the heated-bed flag, and wraps each
    /// result while keeping the original in BedTypePresentation. Returns an empty array for
    /// non-Orca engines or a missing installation.
    /// </summary>
    private IReadOnlyList<SlicerPresetOption> CreateAvailableOrcaBedTypes(
        SlicerPresetOption material,
        IReadOnlyDictionary<string, string> filamentOverrides,
        IReadOnlyDictionary<string, string> printerOverrides)
    {
        if (_installation is null || SelectedPrinter?.Engine != SlicerEngineKind.Orca || material is null)
        {
            return Array.Empty<SlicerPresetOption>();
        }
        var profileDirectory = ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, SelectedPrinter);
        var printerSettings = _settingCatalog.LoadOrcaPrinter(profileDirectory, SelectedPrinter.Printer);
        var filamentSettings = _settingCatalog.LoadOrcaFilament(profileDirectory, material.EffectiveProfileId);
        var resolver = new OrcaBedTypeCompatibilityResolver();
        var availableOptions = resolver.ResolveForPrinter(
            SelectedPrinter.Printer,
            material.DisplayName,
            printerSettings,
            printerOverrides,
            filamentSettings,
            filamentOverrides,
            SelectedPrinter.HasHeatedBed);
        return availableOptions
            .Select(option => new SlicerPresetOption(
                option.Id,
                option.DisplayName,
                option.DetailText,
                option.AccentHex)
            {
                BedTypePresentation = option
            })
            .ToArray();
    }

    /// <summary>
    /// An empty list leaves the current OrcaBedTypes and selection untouched. Otherwise the list is
    /// replaced and the entry matching _v4BedTypeId is selected when IsV4BuildPlateSelectionVisible
    /// is true, falling back to the first entry.
    /// </summary>
    private void CommitOrcaBedTypes(IReadOnlyList<SlicerPresetOption> available)
    {
        if (available.Count == 0)
        {
            return;
        }

        OrcaBedTypes.Clear();
        foreach (var option in available)
        {
            OrcaBedTypes.Add(option);
        }
        SelectedOrcaBedType = OrcaBedTypes.FirstOrDefault(option => IsV4BuildPlateSelectionVisible && option.Id == _v4BedTypeId)
            ?? OrcaBedTypes[0];
    }

    /// <summary>
    /// Searches Qualities by id, ignoring case. When no entry matches and an installation and
    /// printer exist, it loads a legacy quality from the printer's profile directory; otherwise it
    /// returns null.
    /// </summary>
    private SlicerPresetOption? FindCompatibleQuality(string id)
    {
        var local = Qualities.FirstOrDefault(option => string.Equals(option.Id, id, StringComparison.OrdinalIgnoreCase));
        if (local is not null || _installation is null || SelectedPrinter is null)
        {
            return local;
        }

        return _profileCatalog.LoadLegacyQuality(
            ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, SelectedPrinter),
            id,
            SelectedPrinter.Printer);
    }

    /// <summary>
    /// Besides returning the resolved settings, this resets the motion-default maps, reloads
    /// _resolvedUnitReferenceSettings, and throws InvalidOperationException when no installation
    /// exists, which RefreshProfileSettings reports. A motion setting is any native key ending in
    /// "_speed" or "_acceleration".
    /// </summary>
    private IReadOnlyList<EngineSettingDefinition> LoadResolvedSettings(
        PrinterProfileOption printer,
        string materialProfile,
        string qualityProfile)
    {
        bool IsMotion(EngineSettingDefinition setting) => setting.NativeKey.EndsWith("_speed", StringComparison.Ordinal)
            || setting.NativeKey.EndsWith("_acceleration", StringComparison.Ordinal);

        if (_installation is null)
        {
            throw new InvalidOperationException("项目本地切片资源尚未就绪。");
        }
        var profileDirectory = ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, printer);
        var resolved = _settingCatalog.LoadOrca(profileDirectory, qualityProfile, materialProfile, printer.Printer);
        // Both maps are reset on every load, so only the one printer matched below gets non-empty
        // motion defaults.
        _normalMotionDefaults = new Dictionary<string, string>();
        _highMotionDefaults = new Dictionary<string, string>();
        if (printer.Printer == "NANJIN Plus V4 0.4 nozzle")
        {
            // The normal defaults come from the plain resolve. The high defaults come from a
            // second resolve with max_print_speed forced to "250", keeping only motion keys.
            // ToDictionary throws if a native key repeats.
            _normalMotionDefaults = resolved.Where(IsMotion).ToDictionary(setting => setting.NativeKey, setting => setting.Value);
            _highMotionDefaults = _settingCatalog.LoadOrca(
                    profileDirectory,
                    qualityProfile,
                    materialProfile,
                    printer.Printer,
                    new Dictionary<string, string> { ["max_print_speed"] = "250" })
                .Where(IsMotion)
                .ToDictionary(setting => setting.NativeKey, setting => setting.Value);
        }
        _resolvedUnitReferenceSettings = _settingCatalog.LoadOrcaPrinter(
            profileDirectory, printer.Printer, qualityProfile, materialProfile);
        return resolved;
    }

    /// <summary>
    /// Motion and raft defaults are refreshed before filtering so the list shows current values.
    /// </summary>
    private void ApplySettingFilter()
    {
        RefreshMotionDefaults();
        RefreshRaftDefaults();
        var result = BuildSettingFilterResult();
        // When the selected category is null or missing from the result and at least one category
        // exists, the first category is chosen and the filter is rebuilt, because the category is
        // part of the criteria. With no categories the selection is cleared.
        if (!(_selectedSettingCategoryName is not null
              && result.Categories.Any(category => category.Name == _selectedSettingCategoryName))
            && result.Categories.Count > 0)
        {
            _selectedSettingCategoryName = result.Categories[0].Name;
            result = BuildSettingFilterResult();
            OnPropertyChanged(nameof(HasActiveSettingFilters));
        }
        else if (result.Categories.Count == 0)
        {
            _selectedSettingCategoryName = null;
        }

        OnPropertyChanged(nameof(IsHeightColorChangeInProfessionalView));

        var currentOverrides = GetCurrentSettingOverrides();
        var invalidDrafts = GetCurrentInvalidSettingDrafts();
        // Maps each StableCategoryId to the position where it first appears, which becomes the
        // primary sort key. Example: categories A, B, A, C → A=0, B=1, C=2.
        var categoryOrder = result.Settings
            .Select(static setting => setting.StableCategoryId)
            .Distinct(StringComparer.Ordinal)
            .Select((category, index) => (category, index))
            .ToDictionary(static item => item.category, static item => item.index, StringComparer.Ordinal);
        Settings.Clear();
        foreach (var setting in result.Settings
                     .Select(setting => new EditableEngineSetting(
                         setting,
                         invalidDrafts.GetValueOrDefault(setting.NativeKey)
                             ?? currentOverrides.GetValueOrDefault(setting.NativeKey),
                         OnSettingEdited,
                         Texts))
                     .OrderBy(setting => categoryOrder[setting.Category])
                     .ThenBy(static setting => setting.SectionOrder)
                     .ThenBy(setting => setting.NativeKey, StringComparer.OrdinalIgnoreCase))
        {
            Settings.Add(setting);
        }

        RefreshSettingApplicability();
        // Section starts are set after sorting: the first setting, and any setting whose
        // SectionName differs from the one before it, starts a section.
        string? previousSection = null;
        foreach (var setting in Settings)
        {
            setting.SetSectionStart(!string.Equals(previousSection, setting.SectionName, StringComparison.Ordinal));
            previousSection = setting.SectionName;
        }
        UpdateSettingFilterMetadata(result);
    }

    /// <summary>
    /// Runs only for the Orca engine once settings are loaded. A layer_height override replaces the
    /// profile value in the lookup the raft resolver reads. Matching settings get new values in
    /// _resolvedSettings itself, so the defaults persist until the next load.
    /// </summary>
    private void RefreshRaftDefaults()
    {
        if (SelectedPrinter is not { Engine: SlicerEngineKind.Orca } || _resolvedSettings.Count == 0)
        {
            return;
        }
        var values = _resolvedSettings.ToDictionary(static setting => setting.NativeKey, static setting => setting.Value, StringComparer.Ordinal);
        if (_settingOverrides.TryGetValue("layer_height", out var layerHeightOverride))
        {
            values["layer_height"] = layerHeightOverride;
        }
        var defaults = OrcaRaftDefaults.Resolve(SelectedPrinter.Printer, _v4BedTypeId, key => values.GetValueOrDefault(key));
        _resolvedSettings = _resolvedSettings.Select(setting => defaults.TryGetValue(setting.NativeKey, out var value) ? setting with { Value = value } : setting).ToArray();
    }

    /// <summary>
    /// Hidden bed temperature settings are excluded. The modified and invalid keys come from the
    /// active scope, and the criteria flag object or modifier scope.
    /// </summary>
    private EngineSettingFilterResult BuildSettingFilterResult()
    {
        return EngineSettingFilter.Apply(
            _resolvedSettings
                .Where(setting => !OrcaFilamentBedTemperature.IsHiddenSetting(setting.NativeKey))
                .ToArray(),
            GetCurrentSettingOverrides().Keys.ToHashSet(StringComparer.Ordinal),
            GetCurrentInvalidSettingKeys(),
            new EngineSettingFilterCriteria(
                SettingSearch,
                _selectedSettingCategoryName,
                ShowModifiedSettingsOnly,
                IsObjectSettingsScope || IsModifierSettingsScope),
            setting => ParameterDisplayText.SearchText(setting, Texts));
    }

    /// <summary>
    /// Modifier scope takes precedence over object scope, which takes precedence over global. A
    /// missing modifier or object yields an empty dictionary rather than null.
    /// </summary>
    private IReadOnlyDictionary<string, string> GetCurrentSettingOverrides()
        => IsModifierSettingsScope
            ? SelectedWorkspaceModifier?.SlicingOverrides
                ?? new Dictionary<string, string>(StringComparer.Ordinal)
            : IsObjectSettingsScope
                ? GetCurrentDisplaySnapshot().SelectedObject?.SlicingOverrides
                    ?? new Dictionary<string, string>(StringComparer.Ordinal)
                : _settingOverrides;

    /// <summary>
    /// Follows the same scope precedence as GetCurrentSettingOverrides, so keys, drafts and
    /// overrides always come from one scope.
    /// </summary>
    private IReadOnlySet<string> GetCurrentInvalidSettingKeys()
        => IsModifierSettingsScope
            ? _invalidModifierSettingKeys
            : IsObjectSettingsScope
                ? _invalidObjectSettingKeys
                : _invalidSettingKeys;

    private IReadOnlyDictionary<string, string> GetCurrentInvalidSettingDrafts()
        => IsModifierSettingsScope
            ? _invalidModifierSettingDrafts
            : IsObjectSettingsScope
                ? _invalidObjectSettingDrafts
                : _invalidSettingDrafts;

    /// <summary>
    /// _updatingSettingFilters stays raised while SettingCategories is rebuilt and is lowered in
    /// finally even if building an option throws. Afterwards the counts are cached and the
    /// dependent properties are notified.
    /// </summary>
    private void UpdateSettingFilterMetadata(EngineSettingFilterResult result)
    {
        _updatingSettingFilters = true;
        try
        {
            SettingCategories.Clear();
            foreach (var category in result.Categories)
            {
                SettingCategories.Add(new SettingCategoryOption(
                    category.Name,
                    category.Count,
                    category.ModifiedCount,
                    string.Equals(category.Name, _selectedSettingCategoryName, StringComparison.Ordinal),
                    Texts));
            }
        }
        finally
        {
            _updatingSettingFilters = false;
        }

        _settingScopeCount = result.ScopeCount;
        _settingModifiedCount = result.ModifiedCount;
        _settingInvalidCount = result.InvalidCount;
        OnPropertyChanged(nameof(SettingCountText));
        OnPropertyChanged(nameof(CanResetSettingOverrides));
        OnPropertyChanged(nameof(HasActiveSettingFilters));
    }
}
