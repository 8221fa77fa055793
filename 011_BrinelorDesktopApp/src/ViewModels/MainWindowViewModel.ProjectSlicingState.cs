/*
 * Saves and restores a project's slicing state as a flat dictionary of "slicer.*" and "cad.*"
 * string keys. It also derives build volumes from slicer setting definitions and keeps the CAD
 * editor's preview, material slots and reference profile list in step with the selected printer.
 * Restoring runs in a fixed order: printer first, then material and quality, then overrides
 * validated against the newly resolved settings, then the simplified toggles, then Orca printer
 * and filament overrides. The remaining helpers sync the seam anchor and height range editors from
 * the workspace snapshot and decide whether a ready slice artifact can be reused.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Merges the boxes of all selected objects by taking the smallest min corner and largest max
    /// corner per axis; boxes with X 0–10 and 5–20 give X 0–20. Returns false with default bounds
    /// when there is no snapshot or nothing is selected.
    /// </summary>
    private bool TryGetSelectedWorkspaceBounds(out ModelBounds bounds)
    {
        bounds = default;
        var snapshot = WorkspaceSnapshot;
        if (snapshot is null)
        {
            return false;
        }

        var selected = snapshot.Objects
            .Where(item => snapshot.SelectedObjectIds.Contains(item.Id))
            .ToArray();
        if (selected.Length == 0)
        {
            return false;
        }

        bounds = new ModelBounds(
            selected.Min(item => item.Bounds.MinX),
            selected.Min(item => item.Bounds.MinY),
            selected.Min(item => item.Bounds.MinZ),
            selected.Max(item => item.Bounds.MaxX),
            selected.Max(item => item.Bounds.MaxY),
            selected.Max(item => item.Bounds.MaxZ));
        return true;
    }

    /// <summary>
    /// Uses the first stored anchor for the selected object; with no anchor it falls back to the XY
    /// centre of the object's bounds, so MinX 10 and MaxX 30 give X 20.
    /// </summary>
    private void SyncSeamAnchorEditor(ModelWorkspaceObject selected)
    {
        var anchor = WorkspaceSnapshot?.SeamAnchors.FirstOrDefault(item => item.ParentObjectId == selected.Id);
        SeamAnchorX = anchor?.X ?? ((selected.Bounds.MinX + selected.Bounds.MaxX) / 2);
        SeamAnchorY = anchor?.Y ?? ((selected.Bounds.MinY + selected.Bounds.MaxY) / 2);
    }

    /// <summary>
    /// Expresses the range as offsets from the target's bottom. The target is the modifier's parent
    /// when a modifier is given, otherwise the selected object.
    /// </summary>
    private void SyncHeightRangeEditor(WorkspaceModifierSnapshot? modifier)
    {
        var target = modifier is null
            ? SelectedWorkspaceObject
            : WorkspaceSnapshot?.Objects.FirstOrDefault(item => item.Id == modifier.ParentObjectId);
        // With no resolvable target the editor falls back to a fixed 0–10 mm range.
        if (target is null)
        {
            HeightRangeStartMm = 0;
            HeightRangeEndMm = 10;
            return;
        }

        // Converts the modifier's absolute Z span into offsets kept within 0..parent height, with
        // the end never below the start. A parent at Z 5–25 (height 20) and a modifier at Z 3–12
        // give start max(0, −2) = 0 and end clamp(7, 0, 20) = 7.
        if (modifier is not null && modifier.Role == WorkspaceMeshRole.ParameterModifier)
        {
            HeightRangeStartMm = Math.Min(
                Math.Max(0, modifier.Bounds.MinZ - target.Bounds.MinZ),
                target.Bounds.Height);
            HeightRangeEndMm = Math.Clamp(
                modifier.Bounds.MaxZ - target.Bounds.MinZ,
                HeightRangeStartMm,
                target.Bounds.Height);
            return;
        }

        // Reached with no modifier or a modifier of another role. It uses the lowest 10 mm,
        // shortened for objects under 10 mm tall.
        HeightRangeStartMm = 0;
        HeightRangeEndMm = Math.Min(10, target.Bounds.Height);
    }

    /// <summary>
    /// Values are written with the invariant culture, and infill uses the "R" round-trip format, so
    /// RestoreProjectSlicingState parses them back unchanged in any locale. Printer, material and
    /// quality keys appear only when a selection exists.
    /// </summary>
    private IReadOnlyDictionary<string, string> CreateProjectSlicingState()
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        properties["slicer.infillPercent"] = InfillPercent.ToString("R", CultureInfo.InvariantCulture);
        properties["slicer.supportEnabled"] = SupportEnabled.ToString(CultureInfo.InvariantCulture);
        properties["slicer.brimEnabled"] = BrimEnabled.ToString(CultureInfo.InvariantCulture);
        if (SelectedPrinter is not null)
        {
            properties["slicer.engine"] = SelectedPrinter.Engine.ToString();
            properties["slicer.profile"] = SelectedPrinter.ProfileDirectoryName;
        }

        if (SelectedMaterial is not null)
        {
            properties["slicer.material"] = SelectedMaterial.Id;
        }

        if (SelectedQuality is not null)
        {
            properties["slicer.quality"] = SelectedQuality.Id;
        }

        // Process overrides share the "slicer.setting." prefix, which the restore strips before
        // checking each key against the resolved settings.
        foreach (var (key, value) in _settingOverrides)
        {
            properties["slicer.setting." + key] = value;
        }

        // This runs after the override loop, so the chosen build plate replaces any curr_bed_type
        // override written above.
        if (IsV4BuildPlateSelectionVisible)
        {
            properties["slicer.setting.curr_bed_type"] = _v4BedTypeId;
        }

        foreach (var (key, value) in _orcaPrinterOverrides)
        {
            properties["slicer.printerSetting." + key] = value;
        }

        foreach (var (key, value) in _orcaFilamentOverrides)
        {
            properties["slicer.filamentSetting." + key] = value;
        }

        // The helpers add their own CAD slice source and height colour change entries to the same
        // dictionary.
        SaveCadSliceSource(properties);
        if (_cadWorkspaceTaskName is not null)
        {
            properties["cad.taskName"] = _cadWorkspaceTaskName;
        }

        SaveHeightColorChange(properties);
        return properties;
    }

    /// <summary>
    /// Printer selection must come first because the material list, qualities and resolved settings
    /// used to validate overrides below depend on it.
    /// </summary>
    private void RestoreProjectSlicingState(IReadOnlyDictionary<string, string> properties)
    {
        RestoreHeightColorChange(properties);
        // Clearing before reapplying keeps entries from the previously loaded state from surviving
        // when the project lacks them.
        _cadColorChangeHints.Clear();
        _settingOverrides.Clear();
        _invalidSettingKeys.Clear();
        _invalidSettingDrafts.Clear();
        if (properties.TryGetValue("slicer.profile", out var profile))
        {
            // Matches the profile directory case-insensitively, and the engine only narrows the
            // match when it was saved. If nothing matches, the current printer, material and
            // quality stay selected.
            var printer = Printers.FirstOrDefault(item =>
                string.Equals(item.ProfileDirectoryName, profile, StringComparison.OrdinalIgnoreCase) &&
                (!properties.TryGetValue("slicer.engine", out var engine) ||
                    string.Equals(item.Engine.ToString(), engine, StringComparison.OrdinalIgnoreCase)));
            if (printer is not null)
            {
                SelectedPrinter = printer;
                // _refreshingProfileSelection stays true only around the material and quality
                // assignments and is reset before the single RefreshProfileSettings(true) call.
                _refreshingProfileSelection = true;
                if (properties.TryGetValue("slicer.material", out var material))
                {
                    // An unknown saved ID keeps the current material instead of clearing it;
                    // quality below works the same way.
                    SelectedMaterial = Materials.FirstOrDefault(item =>
                        string.Equals(item.Id, material, StringComparison.OrdinalIgnoreCase)) ?? SelectedMaterial;
                }

                if (properties.TryGetValue("slicer.quality", out var quality))
                {
                    SelectedQuality = FindCompatibleQuality(quality) ?? SelectedQuality;
                }

                _refreshingProfileSelection = false;
                RefreshProfileSettings(true);
            }
        }

        // First throws if the resolved bed type is not one of OrcaBedTypes.
        if (IsV4BuildPlateSelectionVisible)
        {
            var bed = OrcaFilamentBedTemperature.ResolveBedType(
                SelectedPrinter?.Printer,
                properties.GetValueOrDefault("slicer.setting.curr_bed_type"));
            SelectedOrcaBedType = OrcaBedTypes.First(option => option.Id == bed);
        }

        // The current toggles are written into the overrides first, then saved process values are
        // validated against the resolved settings keyed by native key. ToDictionary throws on a
        // duplicate NativeKey.
        WriteAllSimplifiedTogglesToOverrides();
        var processSettings = _resolvedSettings.ToDictionary(
            setting => setting.NativeKey,
            StringComparer.Ordinal);
        var restoredProcessValues = new Dictionary<string, string>(StringComparer.Ordinal);
        // A saved value is kept only if its key exists in the current settings and ValidateValue
        // accepts it, and an ArgumentException silently drops that entry. A valid value equal to
        // the default removes the override, and any other valid value becomes one.
        // restoredProcessValues records every valid value, defaults included, for the toggle
        // restore below.
        foreach (var (key, value) in properties.Where(item => item.Key.StartsWith("slicer.setting.", StringComparison.Ordinal)))
        {
            var name = key["slicer.setting.".Length..];
            if (processSettings.TryGetValue(name, out var definition))
            {
                try
                {
                    SlicerSettingOverrideCompiler.ValidateValue(definition, value);
                    restoredProcessValues[name] = value;
                    if (!string.Equals(value, definition.Value, StringComparison.Ordinal))
                    {
                        _settingOverrides[name] = value;
                    }
                    else
                    {
                        _settingOverrides.Remove(name);
                    }
                }
                catch (ArgumentException)
                {
                }
            }
        }

        _brimTypeBeforeSimplifiedOff = null;
        SynchronizeSimplifiedTogglesFromOverrides();
        // Starts from toggles derived from the overrides and replaces each one whose saved value
        // parses. An infill value outside 0–100, such as "150", keeps the derived value.
        var visibleSimplifiedState = (InfillPercent, SupportEnabled, BrimEnabled);
        if (properties.TryGetValue("slicer.infillPercent", out var infillValue) &&
            double.TryParse(infillValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var infill) &&
            infill is >= 0 and <= 100)
        {
            visibleSimplifiedState.InfillPercent = infill;
        }

        if (properties.TryGetValue("slicer.supportEnabled", out var supportValue) &&
            bool.TryParse(supportValue, out var support))
        {
            visibleSimplifiedState.SupportEnabled = support;
        }

        if (properties.TryGetValue("slicer.brimEnabled", out var brimValue) &&
            bool.TryParse(brimValue, out var brim))
        {
            visibleSimplifiedState.BrimEnabled = brim;
        }
        RestoreSimplifiedTogglesWithoutKeys(restoredProcessValues, visibleSimplifiedState);
        ApplySettingFilter();
        UpdateOverrideSummary();

        // Orca printer and filament overrides are validated against defaults loaded from the
        // printer's profile directory. This requires an Orca printer, a selected material and an
        // installation.
        if (SelectedPrinter?.Engine == SlicerEngineKind.Orca &&
            SelectedMaterial is not null &&
            _installation is not null)
        {
            var printerProfileDirectory = ResolvePrinterProfileDirectory(
                _installation.OrcaProfilesDirectory,
                SelectedPrinter);
            var orcaPrinterDefaults = _settingCatalog.LoadOrcaPrinter(printerProfileDirectory, SelectedPrinter.Printer);
            RestoreProjectOverrides(
                properties,
                "slicer.printerSetting.",
                orcaPrinterDefaults,
                _orcaPrinterOverrides);
            var orcaFilamentDefaults = _settingCatalog.LoadOrcaFilament(
                printerProfileDirectory,
                SelectedMaterial.EffectiveProfileId);
            RestoreProjectOverrides(
                properties,
                "slicer.filamentSetting.",
                orcaFilamentDefaults,
                _orcaFilamentOverrides);
        }

        // Queues persistence once every restored value is in place.
        QueueCurrentParameterPersistence();
    }

    /// <summary>
    /// Rebuilds target from scratch. A saved key such as "slicer.printerSetting.nozzle_diameter"
    /// becomes "nozzle_diameter" and is kept only if a definition exists, validation passes and the
    /// value differs from the default. Unknown keys, invalid values and defaults are dropped.
    /// </summary>
    private static void RestoreProjectOverrides(
        IReadOnlyDictionary<string, string> properties,
        string prefix,
        IReadOnlyList<EngineSettingDefinition> definitions,
        Dictionary<string, string> target)
    {
        var lookup = definitions.ToDictionary(setting => setting.NativeKey, StringComparer.Ordinal);
        target.Clear();
        foreach (var (key, value) in properties.Where(
            item => item.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var name = key[prefix.Length..];
            if (!lookup.TryGetValue(name, out var definition))
            {
                continue;
            }

            try
            {
                SlicerSettingOverrideCompiler.ValidateValue(definition, value);
                if (!string.Equals(value, definition.Value, StringComparison.Ordinal))
                {
                    target[name] = value;
                }
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// After the volume reaches the workspace service and the CAD preview, material slots and
    /// reference profiles are refreshed because both depend on the selected printer.
    /// </summary>
    private void ApplyWorkspaceBuildVolume(BuildVolume buildVolume, string printerDisplayName)
    {
        _workspaceService.SetBuildVolume(buildVolume);
        var printerSelectionId = SelectedPrinter is null ? null : CreatePrinterSelectionId(SelectedPrinter);
        CadEditor.ConfigurePreviewEnvironment(buildVolume, printerDisplayName, false, printerSelectionId);
        SyncCadAccentFilaments();
        RefreshCadReferenceProfiles();
    }

    private void SyncCadAccentFilaments()
    {
        // Pause support is enabled exactly when HeightColorChangeCapabilities returns a non-null
        // result for the printer.
        CadEditor.ConfigureSliceMaterialSlots(CadAccentSlotCount);
        CadEditor.ConfigureSlicePause(
            HeightColorChangeCapabilities.For(SelectedPrinter) is not null);
    }

    /// <summary>
    /// Orca printers get at least one slot even if they report zero. Other engines, or no printer,
    /// always use one slot.
    /// </summary>
    private int CadAccentSlotCount =>
        SelectedPrinter is { Engine: SlicerEngineKind.Orca } printer
            ? Math.Max(1, printer.MaterialSlotCount)
            : 1;

    /// <summary>
    /// Builds one option per printer, and only the selected printer contributes its resolved
    /// process settings. An IO, data or argument failure for one printer adds a disabled
    /// "dimensions unavailable" entry instead of aborting the list. Does nothing without an
    /// installation.
    /// </summary>
    private void RefreshCadReferenceProfiles()
    {
        if (_installation is null)
        {
            return;
        }

        var options = new List<CadReferenceWorkspaceOption>();
        foreach (var printer in Printers)
        {
            try
            {
                var settings = printer == SelectedPrinter ? _resolvedSettings : [];
                var volume = ResolveBuildVolumeForPrinter(printer, settings);
                var profileDirectory = CreatePrinterSelectionId(printer);
                // The last string joins the directory and round-trip dimensions invariantly, so it
                // changes whenever any dimension changes.
                options.Add(new CadReferenceWorkspaceOption(
                    "profile-" + profileDirectory,
                    CadReferenceWorkspaceMode.PrinterProfile,
                    printer.DisplayName,
                    volume.Width,
                    volume.Depth,
                    volume.Height,
                    profileDirectory,
                    FormattableString.Invariant($"{profileDirectory}|{volume.Width:R}|{volume.Depth:R}|{volume.Height:R}"),
                    true));
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or ArgumentException)
            {
                options.Add(new CadReferenceWorkspaceOption(
                    "profile-" + CreatePrinterSelectionId(printer),
                    CadReferenceWorkspaceMode.PrinterProfile,
                    Texts.Format("Cad.Reference.DimensionsUnavailable", printer.DisplayName),
                    null,
                    null,
                    null,
                    CreatePrinterSelectionId(printer),
                    null,
                    false));
            }
        }

        CadEditor.ConfigureReferenceProfiles(options);
    }

    private void CadEditor_OnReferencePreferenceChanged(object? sender, CadReferencePreferenceChangedEventArgs eventArgs)
    {
        // The returned task is discarded; the async method reports failures through the settings
        // status instead of throwing here.
        _ = PersistCadReferencePreferenceAsync(eventArgs.ReferenceWorkspace);
    }

    private async Task PersistCadReferencePreferenceAsync(CadReferenceWorkspaceSnapshot referenceWorkspace)
    {
        // The gate serializes this write with other settings updates and is always released in
        // finally.
        await _settingsSelectionGate.WaitAsync();
        try
        {
            // Any mode not listed maps to Generic.
            var mode = referenceWorkspace.Mode switch
            {
                CadReferenceWorkspaceMode.FollowSlicingTarget => DesktopCadReferenceModePreference.FollowSlicingTarget,
                CadReferenceWorkspaceMode.PrinterProfile => DesktopCadReferenceModePreference.PrinterProfile,
                CadReferenceWorkspaceMode.Custom => DesktopCadReferenceModePreference.Custom,
                _ => DesktopCadReferenceModePreference.Generic,
            };
            // Only printer-profile and custom modes keep dimensions; the other modes store nulls.
            var persistDimensions = mode is DesktopCadReferenceModePreference.PrinterProfile or
                DesktopCadReferenceModePreference.Custom;
            await _applicationSettingsStore.UpdateAsync(settings => settings with
            {
                LastCadReferenceMode = mode,
                LastCadReferenceWidth = persistDimensions ? referenceWorkspace.Width : null,
                LastCadReferenceDepth = persistDimensions ? referenceWorkspace.Depth : null,
                LastCadReferenceHeight = persistDimensions ? referenceWorkspace.Height : null,
            });
            SetApplicationSettingsStatus(DesktopDisplayMessage.Resource("Settings.Application.Status.ReferenceSaved"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetApplicationSettingsStatus(DesktopDisplayMessage.Resource("Settings.Application.Status.ReferenceSaveFailed"));
        }
        finally
        {
            _settingsSelectionGate.Release();
        }
    }

    /// <summary>
    /// Non-Orca printers, or a missing installation, use process settings alone. For Orca, printer
    /// settings are appended after process settings, and because ResolveBuildVolume keeps the last
    /// value per key, printer values win on shared keys.
    /// </summary>
    private BuildVolume ResolveBuildVolumeForPrinter(
        PrinterProfileOption printer,
        IReadOnlyList<EngineSettingDefinition> processSettings)
    {
        if (printer.Engine != SlicerEngineKind.Orca || _installation is null)
        {
            return ResolveBuildVolume(processSettings);
        }

        var profileDirectory = ResolvePrinterProfileDirectory(
            _installation.OrcaProfilesDirectory,
            printer);
        var printerSettings = _settingCatalog.LoadOrcaPrinter(profileDirectory, printer.Printer);
        return ResolveBuildVolume([.. processSettings, .. printerSettings]);
    }

    /// <summary>
    /// Keys are matched case-insensitively, and later duplicates overwrite earlier ones. Height
    /// takes the first positive of three keys, else the default. A bed shape is consulted only when
    /// width or depth is missing, and then replaces both.
    /// </summary>
    internal static BuildVolume ResolveBuildVolume(IReadOnlyList<EngineSettingDefinition> settings)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var setting in settings)
        {
            values[setting.NativeKey] = setting.Value;
        }

        var height = TryReadPositive(values, "machine_height")
            ?? TryReadPositive(values, "max_print_height")
            ?? TryReadPositive(values, "printable_height")
            ?? BuildVolume.Default.Height;
        var width = TryReadPositive(values, "machine_width");
        var depth = TryReadPositive(values, "machine_depth");
        // bed_shape takes precedence over printable_area when both exist.
        var bedShape = values.GetValueOrDefault("bed_shape") ?? values.GetValueOrDefault("printable_area");
        if (!width.HasValue || !depth.HasValue)
        {
            if (bedShape is not null && TryParseBedShape(bedShape, out var shapeWidth, out var shapeDepth))
            {
                width = shapeWidth;
                depth = shapeDepth;
            }
        }

        return new BuildVolume(
            width ?? BuildVolume.Default.Width,
            depth ?? BuildVolume.Default.Depth,
            height);
    }

    /// <summary>
    /// Surrounding double quotes are stripped, and only finite positive numbers count, so "\"220\""
    /// gives 220 while "0" or "Infinity" gives null.
    /// </summary>
    private static double? TryReadPositive(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var raw)
            && double.TryParse(raw.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
            && value > 0
                ? value
                : null;
    }

    /// <summary>
    /// Parses point lists like 0x0,220x0,220x220,0x220 after trimming brackets, splitting each
    /// point at its first "x". Width is max X minus min X, so the example gives 220 by 220. Any
    /// malformed point, an empty list or a zero-size span returns false.
    /// </summary>
    private static bool TryParseBedShape(string value, out double width, out double depth)
    {
        var points = new List<(double X, double Y)>();
        foreach (var rawPoint in value.Trim().Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trimmed = rawPoint.Trim().Trim('"');
            var separator = trimmed.IndexOf("x", StringComparison.OrdinalIgnoreCase);
            if (separator <= 0
                || !double.TryParse(trimmed[..separator], CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(trimmed[(separator + 1)..], CultureInfo.InvariantCulture, out var y))
            {
                width = 0;
                depth = 0;
                return false;
            }

            points.Add((x, y));
        }

        width = points.Count == 0 ? 0 : points.Max(point => point.X) - points.Min(point => point.X);
        depth = points.Count == 0 ? 0 : points.Max(point => point.Y) - points.Min(point => point.Y);
        return width > 0 && depth > 0;
    }

    /// <summary>
    /// Requires a recorded input stamp that still matches the current slice inputs.
    /// </summary>
    private bool ReadyArtifactMatchesCurrentInputs()
    {
        return _readyArtifactInputStamp is not null && SliceInputsMatchCurrent(_readyArtifactInputStamp, true);
    }

    /// <summary>
    /// Reuse needs a manifest, a ready and non-stale artifact, and inputs unchanged since it was
    /// produced.
    /// </summary>
    private bool HasReusableReadyArtifact()
    {
        return _lastSliceResult?.ArtifactManifest is not null
            && IsArtifactReady
            && !IsArtifactStale
            && ReadyArtifactMatchesCurrentInputs();
    }

    /// <summary>
    /// Wraps the raw reason as a display message and delegates to the overload.
    /// </summary>
    private void ClearArtifactUnlessReusable(string reason)
    {
        ClearArtifactUnlessReusable(DesktopDisplayMessage.Raw(reason));
    }
}
