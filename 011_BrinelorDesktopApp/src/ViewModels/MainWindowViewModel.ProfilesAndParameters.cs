/*
 * Rebuilds the material, quality and parameter-preset choices for the selected printer, and keeps
 * the simplified infill, support and brim toggles in step with the slicer settings.
 * RefreshProfileOptions loads the printer's catalog and merges in user filament configurations. It
 * then reselects material and quality while _refreshingProfileSelection is set, and afterwards
 * reloads overrides and settings. RebuildFilamentSlots derives per-slot options from Materials,
 * and a material change on slot 1 feeds back into SelectedMaterial. Effective values are layered
 * as unit reference settings, then resolved settings, then _settingOverrides, and simplified
 * toggles are written to and read back from that layered view.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Does nothing until both an installation and a printer exist; any failure while loading is
    /// reported as a localized failure status instead of propagating.
    /// </summary>
    private void RefreshProfileOptions()
    {
        if (_installation is null || SelectedPrinter is null)
        {
            return;
        }

        try
        {
            // Priority is pending selection, then restored id, then the current material's id; it
            // is read before Materials is cleared and SelectedMaterial reassigned, so the current
            // choice survives the rebuild.
            var requestedMaterialId = _pendingMaterialProfileSelectionId
                ?? _restoredMaterialProfileId
                ?? SelectedMaterial?.Id;
            var printerProfileDirectory = ResolvePrinterProfileDirectory(
                _installation.OrcaProfilesDirectory,
                SelectedPrinter);
            // A printer without a Printer profile throws inside the argument list, and the catch
            // below reports it as a profile-options read failure.
            var catalog = _profileCatalog.LoadOrca(
                printerProfileDirectory,
                SelectedPrinter.Printer ?? throw new InvalidOperationException("Orca 机型缺少 Printer Profile。"));
            // The flag stays set while collections are cleared and selections reassigned; it is
            // reset on success and again in the catch, so an exception cannot leave it set.
            _refreshingProfileSelection = true;
            Materials.Clear();
            foreach (var material in catalog.Materials)
            {
                Materials.Add(material);
            }
            // User filament configurations are appended after catalog materials, only when
            // CompatiblePrinter matches the printer case-insensitively, sorted by name; a
            // configuration whose BaseProfile is not in the catalog is skipped.
            foreach (var configuration in _userProfileConfigurations
                .Where(item => item.Domain == OrcaSettingDomain.Filament
                    && string.Equals(item.CompatiblePrinter, SelectedPrinter.Printer, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var baseMaterial = catalog.Materials.FirstOrDefault(item =>
                    string.Equals(item.Id, configuration.BaseProfile, StringComparison.OrdinalIgnoreCase));
                if (baseMaterial is not null)
                {
                    Materials.Add(CreateUserMaterialOption(configuration, baseMaterial));
                }
            }
            Qualities.Clear();
            foreach (var quality in catalog.Qualities)
            {
                Qualities.Add(quality);
            }
            // If neither the requested id nor the printer's default material is present,
            // SelectedMaterial becomes null.
            SelectedMaterial = ResolvePreferredMaterial(
                Materials,
                requestedMaterialId,
                SelectedPrinter.Material);
            // Quality fallback is restored id, then the printer's default quality, then the first
            // entry; the result is null only when Qualities is empty.
            var resolvedQuality = (_restoredQualityProfileId is null ? null : FindCompatibleQuality(_restoredQualityProfileId))
                ?? FindCompatibleQuality(SelectedPrinter.Quality)
                ?? Qualities.FirstOrDefault();
            SelectedQuality = resolvedQuality;
            _refreshingProfileSelection = false;
            // Catalog materials and a null selection carry no user overrides, so the filament
            // overrides are reset to an empty ordinal dictionary in those cases.
            ReplaceOverrides(
                _orcaFilamentOverrides,
                SelectedMaterial?.UserOverrides ?? new Dictionary<string, string>(StringComparer.Ordinal));
            RefreshProfileSettings(true);
        }
        catch (Exception exception)
        {
            _refreshingProfileSelection = false;
            SetLocalizedStatus(
                "Notification.Failure.ProfileOptionsRead",
                isFailure: true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    /// <summary>
    /// Case-insensitive lookup: the requested id wins, else the default id, else null. For example,
    /// a requested "user:…" id whose configuration was deleted falls through to the printer's
    /// default material.
    /// </summary>
    internal static SlicerPresetOption? ResolvePreferredMaterial(
        IEnumerable<SlicerPresetOption> materials,
        string? requestedMaterialId,
        string defaultMaterialId)
        => materials.FirstOrDefault(option =>
               string.Equals(option.Id, requestedMaterialId, StringComparison.OrdinalIgnoreCase))
           ?? materials.FirstOrDefault(option =>
               string.Equals(option.Id, defaultMaterialId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The id is "user:" plus the configuration Guid in N format (32 hex digits, no hyphens);
    /// accent and base id come from the base material, and the overrides are copied into a new
    /// ordinal dictionary so the option and the configuration do not share one instance.
    /// </summary>
    private SlicerPresetOption CreateUserMaterialOption(
        OrcaUserProfileConfiguration configuration,
        SlicerPresetOption baseMaterial)
        => new(
            "user:" + configuration.Id.ToString("N"),
            configuration.Name,
            Texts.Format("Profile.Material.UserBasedOn", baseMaterial.DisplayName),
            baseMaterial.AccentHex,
            baseMaterial.Id,
            configuration.Id,
            new Dictionary<string, string>(configuration.Overrides, StringComparer.Ordinal));

    /// <summary>
    /// Handlers are detached from the old slots before the collection is cleared, so discarded slot
    /// objects no longer raise events into this view model.
    /// </summary>
    private void RebuildFilamentSlots()
    {
        foreach (var slot in FilamentSlots)
        {
            slot.PropertyChanged -= OnFilamentSlotPropertyChanged;
        }

        FilamentMaterialProfiles.Clear();
        // Options come from catalog materials only, with composite materials expanded into their
        // FilamentSlotProfiles and duplicates removed by Id; each option is keyed by
        // EffectiveProfileId.
        foreach (var material in Materials
            .Where(candidate => !candidate.IsUserConfiguration)
            .SelectMany(candidate => candidate.FilamentSlotProfiles ?? [candidate])
            .DistinctBy(candidate => candidate.Id))
        {
            FilamentMaterialProfiles.Add(new FilamentMaterialProfileOption(
                material.EffectiveProfileId,
                material.DisplayName));
        }
        FilamentSlots.Clear();
        PaintableFilamentSlots.Clear();
        // Clamped to 1..8, which matches the eight default colours, so defaultSlotHex[index] stays
        // in range; with no printer there is one slot.
        var slotCount = Math.Clamp(SelectedPrinter?.MaterialSlotCount ?? 1, 1, 8);
        // If no profile option matches the primary id, the loop below never runs and no slots are
        // created.
        var primaryId = SelectedMaterial?.FilamentSlotProfiles?.FirstOrDefault()?.Id
            ?? SelectedMaterial?.EffectiveProfileId;
        var primary = FilamentMaterialProfiles.FirstOrDefault(option =>
            string.Equals(option.Id, primaryId, StringComparison.OrdinalIgnoreCase));
        string[] defaultSlotHex = ["#18A999", "#111827", "#F59E0B", "#EF4444", "#8B5CF6", "#3B82F6", "#22C55E", "#FFFFFF"];
        for (var index = 0; primary is not null && index < slotCount; index++)
        {
            var composite = SelectedMaterial?.FilamentSlotProfiles;
            // For a composite material, slot i takes its i-th profile, and later slots take the
            // primary. For example, two composite profiles on a four-slot printer give slots 1 and
            // 2 their own profiles and slots 3 and 4 the primary.
            var slotMaterial = composite is not null && index < composite.Count
                ? FilamentMaterialProfiles.Single(option => option.Id == composite[index].Id)
                : primary;
            var slot = new FilamentSlotOption(
                index + 1,
                defaultSlotHex[index],
                slotMaterial,
                FilamentMaterialProfiles.ToArray(),
                Texts.Format("Slice.FilamentSlot", index + 1))
            {
                IsSelected = index == 0,
            };
            slot.PropertyChanged += OnFilamentSlotPropertyChanged;
            FilamentSlots.Add(slot);
            // Only slots numbered 2 and up are offered as paintable and remap sources.
            if (slot.SlotNumber > 1)
            {
                PaintableFilamentSlots.Add(slot);
            }
        }

        // Selections reset to the first entries, then every property derived from the slots is
        // re-announced.
        SelectedFilamentSlot = FilamentSlots.FirstOrDefault();
        SelectedRemapSourceSlot = PaintableFilamentSlots.FirstOrDefault();
        OnPropertyChanged(nameof(IsMultiMaterialPrinter));
        OnPropertyChanged(nameof(FilamentPanelTitle));
        OnPropertyChanged(nameof(FilamentPanelHint));
        RefreshColorParts();
        OnPropertyChanged(nameof(SelectedMaterialSlotNumber));
        OnPropertyChanged(nameof(SelectedMaterialSlotText));
        OnPropertyChanged(nameof(FilamentColorPalette));
        OnPropertyChanged(nameof(PreviewLayerColors));
        SyncCadAccentFilaments();
        NotifyPrimeTowerPreviewChanged();
    }

    private void OnFilamentSlotPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A selection change only moves SelectedFilamentSlot; it does not mark the artifact stale
        // or touch persistence.
        if (args.PropertyName == nameof(FilamentSlotOption.IsSelected))
        {
            if (sender is FilamentSlotOption { IsSelected: true } selected)
            {
                SelectedFilamentSlot = selected;
            }

            return;
        }

        if (args.PropertyName is not nameof(FilamentSlotOption.ColorHex) and not nameof(FilamentSlotOption.Material))
        {
            return;
        }
        // Changes raised while a slot synchronizes its base material are ignored, so they do not
        // mark the artifact stale.
        if (sender is FilamentSlotOption { IsSynchronizingBaseMaterial: true })
        {
            return;
        }

        if (sender is FilamentSlotOption changedSlot)
        {
            SelectedFilamentSlot = changedSlot;
        }

        // Any colour or material change invalidates the current slicing artifact.
        MarkArtifactStale(
            DesktopDisplayMessage.Resource("Artifact.Stale.MaterialSlotsChanged"),
            true);
        OnPropertyChanged(nameof(SelectedMaterialSlotText));
        OnPropertyChanged(nameof(FilamentColorPalette));
        OnPropertyChanged(nameof(PreviewLayerColors));
        SyncCadAccentFilaments();
        NotifyPrimeTowerPreviewChanged();

        // First-slot material is part of the slicer selection and must follow
        // the same persisted flow as printer/material/quality switches. We do
        // not trigger slicing here; explicitly starting Slice stays in control.
        if (sender is FilamentSlotOption { SlotNumber: 1 } slot
            && Materials.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, slot.Material.Id, StringComparison.OrdinalIgnoreCase)) is { } slotMaterial
            && !ReferenceEquals(slotMaterial, SelectedMaterial))
        {
            // The switch happens only when slot 1's material matches an entry in Materials by id
            // and differs from the current selection. The flag is set around the assignment, and
            // finally resets it even if the setter throws; settings refresh and persistence then
            // run explicitly.
            _refreshingProfileSelection = true;
            try
            {
                SelectedMaterial = slotMaterial;
            }
            finally
            {
                _refreshingProfileSelection = false;
            }

            RefreshProfileSettings(false);
            QueueSlicerSelectionPersistence();
            QueueCurrentParameterPersistence();
        }
    }

    /// <summary>
    /// Captures are taken in slot order and only for multi-material printers; single-material
    /// printers yield null.
    /// </summary>
    private IReadOnlyList<string>? CaptureFilamentProfiles()
        => IsMultiMaterialPrinter
            ? FilamentSlots.Select(slot => slot.Material.Id).ToArray()
            : null;

    private IReadOnlyList<string>? CaptureFilamentColors()
        => IsMultiMaterialPrinter
            ? FilamentSlots.Select(slot => slot.ColorHex).ToArray()
            : null;

    /// <summary>
    /// If loading fails for any reason other than cancellation, the cache is emptied and the
    /// options are rebuilt, so only system presets remain. A cancellation propagates and leaves the
    /// cache as it was.
    /// </summary>
    private async Task RefreshParameterPresetsAsync(
        CancellationToken cancellationToken,
        Guid? selectedId = null)
    {
        try
        {
            var presets = await _parameterPresetStore.LoadAsync(cancellationToken);
            _parameterPresetCache.Clear();
            _parameterPresetCache.AddRange(presets);
            RefreshParameterPresetOptions(selectedId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _parameterPresetCache.Clear();
            RefreshParameterPresetOptions();
            Trace.TraceError($"Parameter preset load failed: {exception}");
            SetParameterPresetStatus("Preset.Runtime.ReadFailed");
        }
    }

    private void RefreshParameterPresetOptions(Guid? selectedId = null)
    {
        // The key is compared by ordinal equality with option keys below, so it must use the same
        // form as those keys.
        var currentKey = selectedId is { } requested
            ? "custom:" + requested.ToString("N")
            : SelectedParameterPresetOption?.Key;
        ParameterPresets.Clear();
        AvailableParameterPresets.Clear();
        // System presets come from each quality, followed by custom presets that match the
        // printer's engine and, case-insensitively, its profile directory name; with no printer
        // both lists stay empty.
        if (SelectedPrinter is not null)
        {
            foreach (var quality in Qualities)
            {
                AvailableParameterPresets.Add(ParameterPresetOption.FromSystem(
                    quality,
                    SelectedPrinter.Engine.ToString(),
                    Texts));
            }

            foreach (var preset in _parameterPresetCache.Where(preset =>
                         preset.Engine == SelectedPrinter.Engine &&
                         string.Equals(
                             preset.PrinterProfileDirectoryName,
                             SelectedPrinter.ProfileDirectoryName,
                             StringComparison.OrdinalIgnoreCase)))
            {
                ParameterPresets.Add(preset);
                AvailableParameterPresets.Add(ParameterPresetOption.FromCustom(preset, Texts));
            }
        }

        OnPropertyChanged(nameof(HasAvailableParameterPresets));
        // Selection falls back from key match, to the system option for the selected quality, to
        // the first option, and is null when no options exist.
        SelectedParameterPresetOption = AvailableParameterPresets.FirstOrDefault(option =>
                string.Equals(option.Key, currentKey, StringComparison.Ordinal))
            ?? AvailableParameterPresets.FirstOrDefault(option =>
                option.SystemQuality is not null
                && string.Equals(
                    option.SystemQuality.Id,
                    SelectedQuality?.Id,
                    StringComparison.OrdinalIgnoreCase))
            ?? AvailableParameterPresets.FirstOrDefault();
        // The active key is kept while it is still offered; otherwise it is re-derived with the
        // same quality-then-first fallback, and becomes null when nothing is available.
        if (_activeParameterPresetKey is null
            || !AvailableParameterPresets.Any(option =>
                string.Equals(option.Key, _activeParameterPresetKey, StringComparison.Ordinal)))
        {
            _activeParameterPresetKey = AvailableParameterPresets.FirstOrDefault(option =>
                    option.SystemQuality is not null
                    && string.Equals(
                        option.SystemQuality.Id,
                        SelectedQuality?.Id,
                        StringComparison.OrdinalIgnoreCase))?.Key
                ?? AvailableParameterPresets.FirstOrDefault()?.Key;
            OnPropertyChanged(nameof(ActiveParameterPresetKey));
        }
        RestoreMainParameterPresetSelection();
        // With no options at all, the preset and its name are cleared and a "none available"
        // status is shown.
        if (SelectedParameterPresetOption is null)
        {
            SelectedParameterPreset = null;
            ParameterPresetName = string.Empty;
            SetParameterPresetStatus("Preset.Runtime.NoneAvailable");
        }
        NotifyParameterPresetState();
    }

    private void SetActiveParameterPreset(string key)
    {
        _activeParameterPresetKey = key;
        OnPropertyChanged(nameof(ActiveParameterPresetKey));
        RestoreMainParameterPresetSelection();
    }

    private void NotifyParameterPresetState()
    {
        OnPropertyChanged(nameof(CanSaveParameterPreset));
        OnPropertyChanged(nameof(CanApplyParameterPreset));
        OnPropertyChanged(nameof(CanDeleteParameterPreset));
        OnPropertyChanged(nameof(CanImportParameterPreset));
        OnPropertyChanged(nameof(CanExportParameterPreset));
    }

    /// <summary>
    /// Each value is read from the effective settings by native key and falls back per key to
    /// CreateX40Default, so a profile lacking only prime_tower_size still keeps its own other
    /// values.
    /// </summary>
    private void RefreshDualExtrusionEditor()
    {
        var fallback = CuraDualExtrusionSettings.CreateX40Default();
        DualPrimeTowerEnabled = GetEffectiveBoolean("prime_tower_enable", fallback.PrimeTowerEnabled);
        DualPrimeTowerSize = GetEffectiveDouble("prime_tower_size", fallback.PrimeTowerSize);
        DualPrimeTowerMinimumVolume = GetEffectiveDouble("prime_tower_min_volume", fallback.PrimeTowerMinimumVolume);
        DualPrimeTowerPositionX = GetEffectiveDouble("prime_tower_position_x", fallback.PrimeTowerPositionX);
        DualPrimeTowerPositionY = GetEffectiveDouble("prime_tower_position_y", fallback.PrimeTowerPositionY);
        DualPrimeTowerWipeEnabled = GetEffectiveBoolean("prime_tower_wipe_enabled", fallback.WipeInactiveNozzle);
        DualPrimeTowerBrimEnabled = GetEffectiveBoolean("prime_tower_brim_enable", fallback.PrimeTowerBrimEnabled);
        DualOozeShieldEnabled = GetEffectiveBoolean("ooze_shield_enabled", fallback.OozeShieldEnabled);
        DualSwitchRetractionAmount = GetEffectiveDouble("switch_extruder_retraction_amount", fallback.SwitchRetractionAmount);
        SetDualExtrusionStatus(SupportsCuraDualExtrusion
            ? "Slice.DualExtrusion.Ready"
            : "Slice.DualExtrusion.Unsupported");
        NotifyPrimeTowerPreviewChanged();
    }

    /// <summary>
    /// A missing value gives the fallback. "true" in any case or "1" gives true, and any other
    /// present string, such as "yes" or "0", gives false.
    /// </summary>
    private bool GetEffectiveBoolean(string nativeKey, bool fallback)
    {
        var raw = GetEffectiveSettingValue(nativeKey);
        return raw is null
            ? fallback
            : raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1";
    }

    /// <summary>
    /// Missing, non-numeric, NaN or infinite values give the fallback; invariant culture makes
    /// "0.4" parse regardless of UI locale.
    /// </summary>
    private double GetEffectiveDouble(string nativeKey, double fallback)
        => double.TryParse(
               GetEffectiveSettingValue(nativeKey),
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out var value) && double.IsFinite(value)
            ? value
            : fallback;

    /// <summary>
    /// An override wins over the resolved setting; otherwise the first resolved entry with an
    /// ordinally equal key is used, and null means neither exists.
    /// </summary>
    private string? GetEffectiveSettingValue(string nativeKey)
        => _settingOverrides.TryGetValue(nativeKey, out var value)
            ? value
            : _resolvedSettings
                .FirstOrDefault(setting => string.Equals(setting.NativeKey, nativeKey, StringComparison.Ordinal))
                ?.Value;

    /// <summary>
    /// Compares the current toggles with what the resolved profile alone implies, ignoring
    /// overrides, with a 0.0001 tolerance on infill. ToDictionary throws if two resolved settings
    /// share a NativeKey.
    /// </summary>
    private bool HasSimplifiedSettingChanges()
    {
        if (SelectedPrinter is null || _resolvedSettings.Count == 0)
        {
            return false;
        }

        var values = _resolvedSettings.ToDictionary(
            static setting => setting.NativeKey,
            static setting => setting.Value,
            StringComparer.Ordinal);
        var requested = ReadSimplifiedSettings(
            SelectedPrinter.Engine,
            values,
            (InfillPercent, SupportEnabled, BrimEnabled));
        return Math.Abs(requested.Infill - InfillPercent) > 0.0001
            || requested.Support != SupportEnabled
            || requested.Brim != BrimEnabled;
    }

    /// <summary>
    /// The current toggle values are passed alongside the values to ReadSimplifiedSettings, and the
    /// three properties are then assigned from its result.
    /// </summary>
    private void ApplySimplifiedSettings(
        SlicerEngineKind engine,
        IReadOnlyDictionary<string, string> values)
    {
        var settings = ReadSimplifiedSettings(
            engine,
            values,
            (InfillPercent, SupportEnabled, BrimEnabled));
        InfillPercent = settings.Infill;
        SupportEnabled = settings.Support;
        BrimEnabled = settings.Brim;
    }

    /// <summary>
    /// Later layers overwrite earlier ones. For example, brim_width 3 in unit reference settings, 5
    /// when resolved and 8 as an override yields 8.
    /// </summary>
    private Dictionary<string, string> BuildEffectiveGlobalSettingValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var source in _resolvedUnitReferenceSettings)
        {
            values[source.NativeKey] = source.Value;
        }
        foreach (var source in _resolvedSettings)
        {
            values[source.NativeKey] = source.Value;
        }
        foreach (var (key, value) in _settingOverrides)
        {
            values[key] = value;
        }

        return values;
    }

    /// <summary>
    /// Returns an empty string when absent; the bool result separates a missing setting from one
    /// whose value is empty.
    /// </summary>
    private bool TryGetResolvedSettingValue(string key, out string value)
    {
        var setting = _resolvedSettings.FirstOrDefault(candidate =>
            string.Equals(candidate.NativeKey, key, StringComparison.Ordinal));
        value = setting?.Value ?? string.Empty;
        return setting is not null;
    }

    /// <summary>
    /// Only sparse_infill_density is compared numerically, so "15%" equals "15" and "15.0"; every
    /// other key, or an unparsable density, uses exact ordinal comparison.
    /// </summary>
    private static bool SimplifiedSettingValuesEqual(string key, string left, string right)
    {
        if (key == "sparse_infill_density"
            && TryParseSimplifiedNumber(left, out var leftNumber)
            && TryParseSimplifiedNumber(right, out var rightNumber))
        {
            return Math.Abs(leftNumber - rightNumber) < 0.0001;
        }

        return string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whitespace is trimmed first, then every trailing '%' is removed, so " 20%% " parses as 20.
    /// </summary>
    private static bool TryParseSimplifiedNumber(string raw, out double value)
        => double.TryParse(
               raw.Trim().TrimEnd('%'),
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out value)
           && double.IsFinite(value);

    private void SynchronizeSimplifiedTogglesFromOverrides()
    {
        if (SelectedPrinter is null || _resolvedSettings.Count == 0)
        {
            return;
        }

        // While this flag is set, WriteSimplifiedToggleAfterChange returns early, so reading
        // values back into the toggles does not write them out as overrides again.
        _synchronizingSimplifiedToggles = true;
        try
        {
            ApplySimplifiedSettings(
                SelectedPrinter.Engine,
                BuildEffectiveGlobalSettingValues());
        }
        finally
        {
            _synchronizingSimplifiedToggles = false;
        }
    }

    /// <summary>
    /// Stops during synchronization, with no printer, or when no override actually changed.
    /// Professional mode on global scope reapplies the full filter; other modes use the lighter
    /// post-edit refresh.
    /// </summary>
    private void WriteSimplifiedToggleAfterChange(SimplifiedToggle toggle)
    {
        if (_synchronizingSimplifiedToggles
            || SelectedPrinter is null
            || !WriteSimplifiedToggleToOverrides(toggle))
        {
            return;
        }

        UpdateOverrideSummary();
        if (IsProfessionalMode && IsGlobalSettingsScope)
        {
            ApplySettingFilter();
        }
        else
        {
            RefreshSettingFilterAfterEdit();
        }

        NotifyParameterPresetState();
        RefreshSettingApplicability();
    }

    /// <summary>
    /// Only Orca printers with resolved settings are handled; any other case reports no change.
    /// </summary>
    private bool WriteSimplifiedToggleToOverrides(SimplifiedToggle toggle)
    {
        if (SelectedPrinter?.Engine != SlicerEngineKind.Orca || _resolvedSettings.Count == 0)
        {
            return false;
        }

        // A single simplified toggle may touch up to two Orca keys. Update
        // them together and let the shared override merge store the minimal
        // delta against the resolved source.
        var updates = new List<(string Key, string Value)>(2);
        switch (toggle)
        {
            case SimplifiedToggle.Infill:
                // Infill is written as an invariant number plus "%", so 20 becomes "20%"; support
                // is written as "1" or "0".
                updates.Add(("sparse_infill_density", InfillPercent.ToString(CultureInfo.InvariantCulture) + "%"));
                break;
            case SimplifiedToggle.Support:
                updates.Add(("enable_support", SupportEnabled ? "1" : "0"));
                break;
            case SimplifiedToggle.Brim:
                // “无附着” is represented by Orca's no_brim. Turning the single
                // simplified switch off remembers the previous real brim_type
                // before writing that override. Turning it back on restores
                // the remembered type, or Orca's ordinary auto_brim default
                // for an absent/no_brim profile value.
                var effectiveValues = BuildEffectiveGlobalSettingValues();
                // A brim counts as active when brim_type is present, not blank and not "no_brim",
                // so "outer_only" is active while missing, blank or "no_brim" is not.
                var rawBrimType = effectiveValues.TryGetValue("brim_type", out var brimTypeValue)
                    ? brimTypeValue
                    : null;
                var brimActiveBeforeChange = !string.IsNullOrWhiteSpace(rawBrimType)
                    && !string.Equals(rawBrimType, "no_brim", StringComparison.OrdinalIgnoreCase);
                if (BrimEnabled)
                {
                    if (!brimActiveBeforeChange)
                    {
                        updates.Add(("brim_type", ResolveBrimTypeToRestore()));
                    }
                    // The simplified model has no width control, so a toggle
                    // turned back on must restore a non-zero width as well as
                    // switching away from no_brim.
                    if (!effectiveValues.TryGetValue("brim_width", out var width)
                        || !TryParseSimplifiedNumber(width, out var widthValue)
                        || widthValue <= 0d)
                    {
                        // The width falls back to "5" when missing, unparsable or not positive; an
                        // existing positive width is left alone.
                        updates.Add(("brim_width", "5"));
                    }
                    // Clearing the remembered type after turning the brim on means a later off/on
                    // cycle remembers afresh.
                    _brimTypeBeforeSimplifiedOff = null;
                }
                else
                {
                    // Only a real brim type is remembered, so switching off an already-off brim
                    // keeps the earlier remembered value.
                    if (brimActiveBeforeChange)
                    {
                        _brimTypeBeforeSimplifiedOff = rawBrimType;
                    }
                    updates.Add(("brim_type", "no_brim"));
                }
                break;
        }

        var changed = false;
        foreach (var (key, value) in updates)
        {
            // The non-short-circuit |= applies every update even after one has already reported a
            // change.
            changed |= SetGlobalOverrideRelativeToProfile(key, value);
        }

        return changed;
    }

    /// <summary>
    /// Priority is the type remembered at switch-off, then the resolved profile's own type unless
    /// it is no_brim, then "auto_brim". Overrides are deliberately not consulted here.
    /// </summary>
    private string ResolveBrimTypeToRestore()
    {
        if (!string.IsNullOrWhiteSpace(_brimTypeBeforeSimplifiedOff))
        {
            return _brimTypeBeforeSimplifiedOff;
        }

        return TryGetResolvedSettingValue("brim_type", out var current)
            && !string.IsNullOrWhiteSpace(current)
            && !string.Equals(current, "no_brim", StringComparison.OrdinalIgnoreCase)
                ? current
                : "auto_brim";
    }
}
