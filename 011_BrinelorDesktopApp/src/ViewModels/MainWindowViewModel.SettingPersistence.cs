/*
 * Handles edits to slicing settings in three scopes (a height-range modifier, the selected object,
 * or the global profile), persists the current parameter set for each printer profile, and hosts
 * smaller workspace helpers. OnSettingEdited keeps invalid input as drafts, writes valid values
 * either to the workspace service or to the global override dictionary, and then refreshes the
 * summary, the filter, the stale-artifact notice and Orca applicability. Parameter snapshots are
 * cached under a key built from the engine and the profile directory. They are restored with a
 * flag that suppresses re-saving, and are saved through one chained task so the writes run in
 * queue order. Application settings and slicer selections go through their own queue and
 * semaphore, and the file also covers serial port refresh, guarded workspace and plate operations,
 * and the cut-plane preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Editing;
using System;
using TorviNia.Core.Geometry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AvalonColor = Avalonia.Media.Color;
using AvalonPoint = Avalonia.Point;
using AvalonVector = Avalonia.Vector;
using AvalonWindow = Avalonia.Controls.Window;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using PriraFen.Modeling;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Update.Core;
using System.Net.Http.Headers;
using TorviNia.Importing;
using Brinelor.Desktop.Accounts;
using PriraFen.Core.Printers.Legacy.Belraren;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Scopes are checked in a fixed order: modifier first, then object, then global. Invalid
    /// values are kept as drafts by native key so the typed text survives. Valid values set or
    /// remove an override depending on IsOverridden. Only the global branch queues persistence and
    /// refreshes applicability.
    /// </summary>
    private void OnSettingEdited(EditableEngineSetting setting)
    {
        if (IsModifierSettingsScope)
        {
            // Modifier scope with no modifier selected drops the edit, reports an error and falls
            // back to the global scope.
            if (SelectedWorkspaceModifier is null)
            {
                SetLocalizedStatus("Workspace.Status.HeightModifierMissing", true);
                ShowGlobalSettingsScope();
                return;
            }

            // An invalid modifier edit leaves the stored modifier override untouched, so the last
            // valid value keeps applying.
            if (!setting.IsValid)
            {
                _invalidModifierSettingKeys.Add(setting.NativeKey);
                _invalidModifierSettingDrafts[setting.NativeKey] = setting.OverrideValue;
            }
            else
            {
                // A valid value clears any earlier invalid state for this key before the override
                // is written or removed.
                _invalidModifierSettingKeys.Remove(setting.NativeKey);
                _invalidModifierSettingDrafts.Remove(setting.NativeKey);
                if (setting.IsOverridden)
                    _workspaceService.SetModifierSlicingOverride(
                        SelectedWorkspaceModifier.Id,
                        setting.NativeKey,
                        setting.OverrideValue);
                else
                    _workspaceService.RemoveModifierSlicingOverride(
                        SelectedWorkspaceModifier.Id,
                        setting.NativeKey);
                // The snapshot refresh follows only a real change to the workspace model; invalid
                // drafts never reach it.
                RefreshWorkspaceSnapshot();
            }

            // These steps run for valid and invalid edits alike, so the summary's invalid count
            // stays current.
            UpdateOverrideSummary();
            RefreshSettingFilterAfterEdit();
            MarkArtifactStale(DesktopDisplayMessage.Resource(
                "Artifact.Stale.HeightSettingChanged",
                setting.NativeKey));
            NotifyParameterPresetState();
            return;
        }

        // Mirrors the modifier branch, but the service applies the override to the current
        // selection without an id.
        if (IsObjectSettingsScope)
        {
            if (!setting.IsValid)
            {
                _invalidObjectSettingKeys.Add(setting.NativeKey);
                _invalidObjectSettingDrafts[setting.NativeKey] = setting.OverrideValue;
            }
            else
            {
                _invalidObjectSettingKeys.Remove(setting.NativeKey);
                _invalidObjectSettingDrafts.Remove(setting.NativeKey);
                if (setting.IsOverridden)
                    _workspaceService.SetSelectedSlicingOverride(
                        setting.NativeKey,
                        setting.OverrideValue);
                else
                    _workspaceService.RemoveSelectedSlicingOverride(setting.NativeKey);
                RefreshWorkspaceSnapshot();
            }

            UpdateOverrideSummary();
            RefreshSettingFilterAfterEdit();
            MarkArtifactStale(DesktopDisplayMessage.Resource(
                "Artifact.Stale.ObjectSettingChanged", setting.NativeKey));
            NotifyParameterPresetState();
            return;
        }

        // Unlike the other scopes, a global invalid edit also removes the existing override, so
        // the key holds no stale value in _settingOverrides.
        if (!setting.IsValid)
        {
            _invalidSettingKeys.Add(setting.NativeKey);
            _invalidSettingDrafts[setting.NativeKey] = setting.OverrideValue;
            _settingOverrides.Remove(setting.NativeKey);
        }
        else
        {
            _invalidSettingKeys.Remove(setting.NativeKey);
            _invalidSettingDrafts.Remove(setting.NativeKey);
            if (setting.IsOverridden)
            {
                _settingOverrides[setting.NativeKey] = setting.OverrideValue;
            }
            else
            {
                _settingOverrides.Remove(setting.NativeKey);
            }
        }

        // An explicit brim_type edit clears the saved brim type before the simplified toggles are
        // resynchronised from the overrides.
        if (string.Equals(setting.NativeKey, "brim_type", StringComparison.Ordinal))
            _brimTypeBeforeSimplifiedOff = null;
        SynchronizeSimplifiedTogglesFromOverrides();

        UpdateOverrideSummary();
        // Only keys in the dual-extrusion compiler's key set rebuild that editor.
        if (CuraDualExtrusionSettingsCompiler.NativeKeys.Contains(setting.NativeKey))
        {
            RefreshDualExtrusionEditor();
        }

        // These keys change the prime tower's size, position or flush, so the preview is notified.
        if (setting.NativeKey is "enable_prime_tower" or "prime_tower_width"
                                  or "wipe_tower_x" or "wipe_tower_y" or "flush_multiplier")
        {
            NotifyPrimeTowerPreviewChanged();
        }

        // A full filter rebuild runs for layer_height and support_top_z_distance, and for any key
        // ending in "_speed" (for example "outer_wall_speed") when the selected quality has job
        // constraints. Other edits take the lighter refresh.
        if (setting.NativeKey is "layer_height" or "support_top_z_distance" ||
            (SelectedQuality?.JobConstraints is not null &&
             setting.NativeKey.EndsWith("_speed", StringComparison.Ordinal)))
            ApplySettingFilter();
        else
            RefreshSettingFilterAfterEdit();
        MarkArtifactStale(DesktopDisplayMessage.Resource(
            "Artifact.Stale.AdvancedSettingChanged", setting.NativeKey));
        NotifyParameterPresetState();
        // QueueCurrentParameterPersistence also refuses while any global invalid key remains, so
        // one bad field blocks saving all edits.
        if (setting.IsValid)
            QueueCurrentParameterPersistence();
        // Runs last, after the override dictionaries hold the new value.
        RefreshSettingApplicability();
    }

    /// <summary>
    ///     Current UI-projected Orca values for applicability dependency checks.
    /// </summary>
    private Dictionary<string, string> BuildEffectiveOrcaSettingValues()
    {
        // Later loops overwrite earlier ones, giving this precedence: unit reference settings,
        // resolved settings, global overrides, Orca printer overrides, Orca filament overrides,
        // then the current scope's overrides. Suppose layer_height resolves to 0.2 and the global
        // override is 0.16; the result is 0.16 unless the current scope's overrides supply another
        // value. Keys are compared case-sensitively.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var setting in _resolvedUnitReferenceSettings)
        {
            values[setting.NativeKey] = setting.Value;
        }

        foreach (var setting in _resolvedSettings)
        {
            values[setting.NativeKey] = setting.Value;
        }

        foreach (var (key, value) in _settingOverrides)
        {
            values[key] = value;
        }

        foreach (var (key, value) in _orcaPrinterOverrides)
        {
            values[key] = value;
        }

        foreach (var (key, value) in _orcaFilamentOverrides)
        {
            values[key] = value;
        }

        foreach (var (key, value) in GetCurrentSettingOverrides())
        {
            values[key] = value;
        }

        return values;
    }

    /// <summary>
    ///     Evaluates Orca dependency metadata; other engines treat every setting as applicable.
    /// </summary>
    private void RefreshSettingApplicability()
    {
        // With no printer or a non-Orca engine, every setting is marked applicable and unit
        // context is not updated.
        if (SelectedPrinter?.Engine != SlicerEngineKind.Orca)
        {
            foreach (var setting in Settings)
            {
                setting.SetApplicability(OrcaSettingApplicability.Applicable);
            }

            return;
        }

        // The value map is built once and shared by the unit-context update and the dependency
        // evaluation for every setting.
        var effectiveValues = BuildEffectiveOrcaSettingValues();
        foreach (var setting in Settings)
        {
            setting.UpdateUnitContext(effectiveValues);
            setting.SetApplicability(
                OrcaSettingApplicabilityEvaluator.Evaluate(setting.NativeKey, effectiveValues));
        }
    }

    private void RefreshSettingFilterAfterEdit()
    {
        // In modified-only mode an edit can add a setting to the visible set or remove one from
        // it, so the whole filter is reapplied. Otherwise only the filter metadata is recomputed.
        if (ShowModifiedSettingsOnly)
        {
            ApplySettingFilter();
            return;
        }

        var filter = BuildSettingFilterResult();
        UpdateSettingFilterMetadata(filter);
    }

    private void UpdateOverrideSummary()
    {
        // The derived defaults and dependent texts are refreshed before the summary, because they
        // read the same override state.
        RefreshMotionDefaults();
        RefreshRaftDefaults();
        NotifyProcessJobLimitsChanged();
        OnPropertyChanged(nameof(SimpleRaftStatusText));
        OnPropertyChanged(nameof(HeightColorChangeConflictText));
        OnPropertyChanged(nameof(HeightColorChangeRaftNote));
        OnPropertyChanged(nameof(PreviewPauseLayers));

        // The invalid-variant resource is used only when the invalid count is above zero. For
        // example, 3 global overrides with 1 invalid key formats
        // "Parameter.Override.GlobalInvalid" with (3, 1).
        if (IsModifierSettingsScope)
        {
            var invalidCount = _invalidModifierSettingKeys.Count;
            var overrideCount = SelectedWorkspaceModifier?.SlicingOverrides.Count ?? 0;
            // Falls back to the localized height-range label when no modifier or no name is
            // available.
            var modifierName = SelectedWorkspaceModifier?.Name ?? Texts["Parameter.Override.HeightRange"];
            ProfessionalOverrideSummary = invalidCount == 0
                ? Texts.Format("Parameter.Override.Modifier", modifierName, overrideCount)
                : Texts.Format("Parameter.Override.ModifierInvalid", modifierName, overrideCount, invalidCount);
            return;
        }

        if (IsObjectSettingsScope)
        {
            var invalidCount = _invalidObjectSettingKeys.Count;
            // The object count comes from the display snapshot's selected object and is 0 when
            // nothing is selected.
            var overrideCount = GetCurrentDisplaySnapshot().SelectedObject?.SlicingOverrides.Count ?? 0;
            ProfessionalOverrideSummary = invalidCount == 0
                ? Texts.Format("Parameter.Override.Object", overrideCount)
                : Texts.Format("Parameter.Override.ObjectInvalid", overrideCount, invalidCount);
            return;
        }

        var globalInvalidCount = _invalidSettingKeys.Count;
        ProfessionalOverrideSummary = globalInvalidCount == 0
            ? Texts.Format("Slice.Workspace.OverrideCount", _settingOverrides.Count)
            : Texts.Format(
                "Parameter.Override.GlobalInvalid",
                _settingOverrides.Count,
                globalInvalidCount);
    }

    private void RefreshSerialPorts()
    {
        RefreshSerialPorts(SerialPortDiscovery.GetAvailablePorts(), true);
    }

    private void RefreshSerialPorts(
        IReadOnlyList<SerialPortCandidate> candidates,
        bool updateCatalog)
    {
        // The name is captured before the list is cleared so the selection can be matched against
        // the new candidates.
        var selectedPortName = SelectedSerialPort?.PortName;
        SerialPorts.Clear();
        foreach (var candidate in candidates)
        {
            SerialPorts.Add(candidate);
        }

        // Keeps the previous port if a candidate matches it case-insensitively, otherwise takes
        // the first port, or null for an empty list.
        SelectedSerialPort = SerialPorts.FirstOrDefault(port =>
                                 string.Equals(
                                     port.PortName,
                                     selectedPortName,
                                     StringComparison.OrdinalIgnoreCase)) ??
                             SerialPorts.FirstOrDefault();
        // The printer manager's USB candidates change only when the caller asks for it and a
        // device catalog exists.
        if (updateCatalog && _printerManager.DeviceCatalog is not null)
        {
            _printerManager.UpdateUsbCandidates(SerialPorts.ToArray());
        }

        // A locked legacy RepRap USB target whose endpoint is no longer listed loses its
        // connection confirmation. This method never sets the confirmation back to true.
        if (LockedPrintTarget?.Selection is
            {
                Protocol: BelrarenProtocolKind.LegacyRepRapUsb
            } usb &&
            !candidates.Any(port =>
                string.Equals(port.PortName, usb.Endpoint, StringComparison.OrdinalIgnoreCase)))
        {
            IsPrinterConnectionConfirmed = false;
        }
    }

    private static string GetBundledDemoModelPath()
    {
        // Resolved under the application base directory; a missing file throws
        // FileNotFoundException instead of returning a path.
        var assetModelPath = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "demo-cylinder.stl");
        if (File.Exists(assetModelPath))
        {
            return assetModelPath;
        }

        throw new FileNotFoundException(
            "Bundled slicing demo is unavailable.",
            assetModelPath);
    }

    private static string CreatePrinterSelectionId(PrinterProfileOption printer)
    {
        // For an Orca printer in directory "X" this gives "Orca|X"; it identifies the selection
        // saved in application settings.
        return $"{printer.Engine}|{printer.ProfileDirectoryName}";
    }

    private static string CreateCurrentParameterScope(PrinterProfileOption printer)
    {
        // Uses a NUL separator, giving "Orca\0X". It must stay identical to the key built when the
        // archive is loaded, or restored states will not be found.
        return $"{printer.Engine}\0{printer.ProfileDirectoryName}";
    }

    private async Task RestoreCurrentParameterArchiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The cache is replaced entirely; if two states share a scope, the later one wins.
            var states = await _currentParameterStore.LoadAsync(cancellationToken);
            _currentParameterStateCache.Clear();
            foreach (var state in states)
            {
                var scope = $"{state.Engine}\0{state.PrinterProfileDirectoryName}";
                _currentParameterStateCache[scope] = state;
            }

            // Set before restoring, because RestoreCurrentParameterState returns early while the
            // flag is false.
            _currentParameterStatesLoaded = true;
            RestoreCurrentParameterState(SelectedPrinter);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates and leaves the loaded flag as it was.
            throw;
        }
        catch (Exception exception)
        {
            // A failed load still marks states as loaded, so later edits can be persisted over the
            // unreadable archive.
            _currentParameterStatesLoaded = true;
            Trace.TraceError($"Current parameter archive load failed: {exception}");
            SetParameterPresetStatus("Preset.Runtime.ArchiveReadFailed");
        }
    }

    private void RestoreCurrentParameterState(PrinterProfileOption? printer)
    {
        // Returns silently when the archive is not loaded, there is no printer or installation, or
        // no state exists for this printer's scope.
        if (!_currentParameterStatesLoaded ||
            printer is null ||
            _installation is null ||
            !_currentParameterStateCache.TryGetValue(
                CreateCurrentParameterScope(printer),
                out var state))
        {
            return;
        }

        try
        {
            // The lookups and compilations that can throw run before any selection or override
            // dictionary is changed. A missing quality becomes an InvalidOperationException
            // handled below.
            var material = ResolveArchivedMaterialProfile(
                                   Materials,
                                   state.MaterialProfile,
                                   state.BaseMaterialProfile,
                                   "当前参数存档");
            var quality = FindCompatibleQuality(state.QualityProfile) ??
                          throw new InvalidOperationException(
                              $"质量 Profile 已不存在：{state.QualityProfile}");
            var settings = LoadResolvedSettings(
                printer,
                material.EffectiveProfileId,
                quality.Id);
            // Stored overrides are compiled against the freshly resolved settings; the count of
            // the compiled result is what the status reports.
            var overrides = _settingOverrideCompiler.Compile(settings, state.Overrides);

            IReadOnlyDictionary<string, string> printerOverrides =
                new Dictionary<string, string>(StringComparer.Ordinal);
            IReadOnlyDictionary<string, string> filamentOverrides =
                new Dictionary<string, string>(StringComparer.Ordinal);
            // Printer and filament overrides exist only for Orca. Other engines restore empty
            // dictionaries, which clears any existing ones.
            if (printer.Engine == SlicerEngineKind.Orca)
            {
                var profileDirectory = ResolvePrinterProfileDirectory(
                    _installation.OrcaProfilesDirectory,
                    printer);
                var printerMetadata = _settingCatalog.LoadOrcaPrinter(
                    profileDirectory,
                    printer.Printer);
                printerOverrides = _settingOverrideCompiler.Compile(
                    printerMetadata,
                    state.PrinterOverrides);
                var filamentMetadata = _settingCatalog.LoadOrcaFilament(
                    profileDirectory,
                    material.EffectiveProfileId);
                filamentOverrides = _settingOverrideCompiler.Compile(
                    filamentMetadata,
                    state.FilamentOverrides);
            }

            // The restoring flag covers the whole restore so property changes don't queue
            // persistence. The selection flag covers only the two assignments. Both are reset in
            // finally blocks.
            _restoringCurrentParameters = true;
            _refreshingProfileSelection = true;
            try
            {
                SelectedMaterial = material;
                SelectedQuality = quality;
            }
            finally
            {
                _refreshingProfileSelection = false;
            }

            _resolvedSettings = settings;
            ReplaceOverrides(_settingOverrides, overrides);
            ReplaceOverrides(_orcaPrinterOverrides, printerOverrides);
            ReplaceOverrides(_orcaFilamentOverrides, filamentOverrides);
            // Only the global invalid state is cleared; modifier and object drafts are kept.
            _invalidSettingKeys.Clear();
            _invalidSettingDrafts.Clear();
            _brimTypeBeforeSimplifiedOff = null;
            SynchronizeSimplifiedTogglesFromOverrides();
            // The archived infill, support and brim values are passed along with the compiled
            // overrides after the toggles are synced from those overrides.
            RestoreSimplifiedTogglesWithoutKeys(
                overrides,
                (state.InfillPercent, state.SupportEnabled, state.BrimEnabled));
            // A bed-type refresh failure is not fatal; it is logged, the restore continues, and
            // the status uses the bed-warning variant.
            var bedTypeCapabilityKnown = false;
            try
            {
                RefreshOrcaBedTypes();
                bedTypeCapabilityKnown = true;
            }
            catch (Exception exception)
            {
                Trace.TraceWarning(
                    $"Restored parameters without bed-temperature metadata: {exception}");
            }
            ApplyWorkspaceBuildVolume(
                ResolveBuildVolumeForPrinter(printer, settings),
                printer.DisplayName);
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            RefreshDualExtrusionEditor();
            SetParameterPresetStatus(
                bedTypeCapabilityKnown
                    ? "Preset.Runtime.Restored"
                    : "Preset.Runtime.RestoredWithBedWarning",
                printer.DisplayName!,
                overrides.Count + printerOverrides.Count + filamentOverrides.Count);
        }
        catch (Exception exception)
        {
            // Any exception in the restore, including one raised after fields were already
            // assigned, is logged and reported as an incompatible archive.
            Trace.TraceError($"Current parameter archive is incompatible: {exception}");
            SetParameterPresetStatus(
                "Preset.Runtime.ArchiveIncompatible",
                printer.DisplayName!);
        }
        finally
        {
            _restoringCurrentParameters = false;
        }
    }

    private static void ReplaceOverrides(
        Dictionary<string, string> target,
        IReadOnlyDictionary<string, string> source)
    {
        // Clears and refills in place, so the target keeps its own ordinal comparer.
        target.Clear();
        foreach (var (key, value) in source)
        {
            target[key] = value;
        }
    }

    private void QueueCurrentParameterPersistence(PrinterProfileOption? printer = null)
    {
        printer ??= SelectedPrinter;
        // No snapshot is taken before the archive is loaded, during a restore, with a missing
        // selection, or while any global invalid key exists.
        if (!_currentParameterStatesLoaded ||
            _restoringCurrentParameters ||
            printer is null ||
            SelectedMaterial is null ||
            SelectedQuality is null ||
            _invalidSettingKeys.Count > 0)
        {
            return;
        }

        // The override dictionaries are copied, so later edits don't change a snapshot that is
        // still waiting to be saved. The base material id is stored only for user configurations.
        var state = new CurrentSlicerParameterState(
            printer.Engine,
            printer.ProfileDirectoryName,
            SelectedMaterial.Id,
            SelectedQuality.Id,
            InfillPercent,
            SupportEnabled,
            BrimEnabled,
            new Dictionary<string, string>(_settingOverrides, StringComparer.Ordinal),
            new Dictionary<string, string>(_orcaPrinterOverrides, StringComparer.Ordinal),
            new Dictionary<string, string>(_orcaFilamentOverrides, StringComparer.Ordinal),
            DateTimeOffset.UtcNow,
            SelectedMaterial.IsUserConfiguration
                ? SelectedMaterial.EffectiveProfileId
                : null);
        // The cache is updated immediately, so a restore sees the newest state even before the
        // write finishes.
        _currentParameterStateCache[CreateCurrentParameterScope(printer)] = state;
        lock (_currentParameterPersistenceSync)
        {
            // Under the lock, each save is chained after the previous tail on the default
            // scheduler and runs whatever the earlier save's outcome. Unwrap makes the tail
            // complete when the save itself ends, so writes run one at a time in queue order.
            _currentParameterPersistenceTail = _currentParameterPersistenceTail
                .ContinueWith(
                    _ => PersistCurrentParameterStateAsync(state),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default)
                .Unwrap();
        }
    }

    /// <summary>
    ///     Waits until every queued parameter snapshot has either been persisted or
    ///     reported its failure.
    /// </summary>
    public async Task FlushCurrentParameterPersistenceAsync()
    {
        // Queues a final snapshot first, subject to the usual guards, then awaits the tail read
        // under the lock. Saves queued after that read are not awaited.
        QueueCurrentParameterPersistence();
        Task tail;
        lock (_currentParameterPersistenceSync)
        {
            tail = _currentParameterPersistenceTail;
        }

        await tail.ConfigureAwait(false);
    }

    /// <summary>
    ///     Waits for the queued application settings and language settings writes to finish.
    /// </summary>
    public Task FlushApplicationSettingsPersistenceAsync()
    {
        // Both flushes start before either is awaited.
        var global = _applicationSettingsSaveQueue.FlushAsync();
        return Task.WhenAll(global, LanguageSettings.FlushAsync());
    }

    private void QueueImmediateApplicationSettingsPersistence()
    {
        // Skips the save when immediate persistence is not allowed yet or is suppressed.
        if (!_canPersistImmediateApplicationSettings ||
            _suppressImmediateApplicationSettingsPersistence)
        {
            return;
        }

        var queuedSave = _applicationSettingsSaveQueue.QueueAsync(
            new ImmediateApplicationSettings(
                AutoSaveSlicingProjects,
                AutoOpenRecentSlicingProject,
                RenderingMode,
                InvertViewportHorizontalRotation,
                InvertViewportVerticalRotation,
                InvertViewportWheelZoom));
        // The save task is observed separately so its outcome reaches the status line without
        // blocking the caller.
        _ = ObserveImmediateApplicationSettingsPersistenceAsync(queuedSave);
    }

    /// <summary>
    ///     Applies the viewport input inversion preferences and queues them for saving.
    /// </summary>
    private void ApplyViewportInputPreferencesAndPersist()
    {
        DesktopViewportInputPolicy.Configure(
            InvertViewportHorizontalRotation,
            InvertViewportVerticalRotation,
            InvertViewportWheelZoom);
        QueueImmediateApplicationSettingsPersistence();
    }

    private async Task ObserveImmediateApplicationSettingsPersistenceAsync(
        Task saveTask)
    {
        try
        {
            await saveTask.ConfigureAwait(false);
            // The await above uses ConfigureAwait(false), so status updates are marshalled back to
            // the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SetApplicationSettingsStatus(DesktopDisplayMessage.Resource(
                    "Settings.Application.Status.ChangesSaved"));
                RefreshDesktopDiagnostics();
            });
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                ArgumentException or InvalidOperationException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                SetApplicationSettingsStatus(DesktopDisplayMessage.Resource(
                    "Settings.Application.Status.ChangesSaveFailed")));
        }
    }

    private async Task PersistCurrentParameterStateAsync(
        CurrentSlicerParameterState state)
    {
        try
        {
            // Failures other than cancellation are logged and reported but not rethrown, so the
            // persistence chain keeps running.
            await _currentParameterStore.SaveAsync(state);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceError($"Current parameter auto-save failed: {exception}");
            await Dispatcher.UIThread.InvokeAsync(() =>
                SetParameterPresetStatus("Preset.Runtime.AutoSaveFailed"));
        }
    }

    private void QueueSlicerSelectionPersistence()
    {
        // Saves only when selection persistence is allowed and all four selections exist. The
        // stored bed type comes from _v4BedTypeId, not from SelectedOrcaBedType.
        if (!_canPersistSlicerSelection ||
            SelectedPrinter is null ||
            SelectedMaterial is null ||
            SelectedQuality is null ||
            SelectedOrcaBedType is null)
        {
            return;
        }

        // The values are captured synchronously so the save uses this moment's selection even if
        // it changes during the await.
        var printerId = CreatePrinterSelectionId(SelectedPrinter);
        var materialId = SelectedMaterial.Id;
        var qualityId = SelectedQuality.Id;
        var bedTypeId = _v4BedTypeId;
        _ = PersistSlicerSelectionAsync(printerId, materialId, qualityId, bedTypeId);
    }

    private async Task PersistSlicerSelectionAsync(
        string printerId,
        string materialId,
        string qualityId,
        string bedTypeId)
    {
        // The semaphore serialises the read-modify-write updates so concurrent selection saves
        // don't interleave; it is released in finally.
        await _settingsSelectionGate.WaitAsync();
        try
        {
            await _applicationSettingsStore.UpdateAsync(settings => settings with
            {
                LastPrinterProfileId = printerId,
                LastMaterialProfileId = materialId,
                LastQualityProfileId = qualityId,
                LastOrcaBedTypeId = bedTypeId
            });
            SetApplicationSettingsStatus(DesktopDisplayMessage.Resource(
                "Settings.Application.Status.SlicerSaved"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetApplicationSettingsStatus(DesktopDisplayMessage.Resource(
                "Settings.Application.Status.SlicerSaveFailed"));
        }
        finally
        {
            _settingsSelectionGate.Release();
        }
    }

    private void ApplyWorkspaceOperation(
        Action operation,
        string statusKey,
        params object[] arguments)
    {
        // Ignored while busy; a workspace without active plate objects gets a status message
        // instead of running the operation.
        if (IsBusy) return;
        if (!_workspaceService.HasActivePlateObjects)
        {
            SetLocalizedStatus("Workspace.Operation.ModelRequired", false);
            return;
        }

        try
        {
            operation();
            // After a successful operation the workspace is no longer the bundled demo, and any
            // measurement is dropped because the geometry may have moved.
            _isBundledDemoWorkspace = false;
            WorkspaceMeasurement = null;
            RefreshWorkspaceSnapshot();
            var message = DesktopDisplayMessage.Resource(statusKey, arguments);
            // One message marks the slice artifact stale and also becomes the status text.
            MarkArtifactStale(message);
            SetStatusMessage(message, false);
        }
        catch (Exception exception)
        {
            SetLocalizedStatus(
                "Notification.Failure.ModelOperation",
                true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    /// <summary>
    /// Same flow as ApplyWorkspaceOperation, but with no model requirement, and the demo flag is
    /// left unchanged.
    /// </summary>
    private void ApplyPlateOperation(
        Action operation,
        string statusKey,
        params object[] arguments)
    {
        if (IsBusy) return;
        try
        {
            operation();
            WorkspaceMeasurement = null;
            RefreshWorkspaceSnapshot();
            var message = DesktopDisplayMessage.Resource(statusKey, arguments);
            MarkArtifactStale(message);
            SetStatusMessage(message, false);
        }
        catch (Exception exception)
        {
            SetLocalizedStatus(
                "Notification.Failure.PlateOperation",
                true,
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    private void UpdateCutPlanePreviewFromEditor(bool recalculateLimits)
    {
        // The guard skips updates raised while the editor's own fields are being set, and does
        // nothing when the editor is closed.
        if (_updatingCutPlaneEditor || !IsCutPlaneEditorOpen) return;
        var snapshot = WorkspaceSnapshot;
        // The editor closes unless exactly one object is selected and it is the object the editor
        // was opened for.
        if (snapshot?.SelectedObjectId is not { } selectedId ||
            snapshot.SelectedObjectIds.Count != 1 ||
            selectedId != _cutPlaneObjectId)
        {
            CloseCutPlaneEditor();
            return;
        }

        var mesh = snapshot.RenderMeshes.FirstOrDefault(
            item => item.ObjectId == selectedId);
        if (mesh is null)
        {
            CloseCutPlaneEditor();
            return;
        }

        try
        {
            var normal = CreateCutPlaneNormal(
                CutPlaneRotationX,
                CutPlaneRotationY);
            var source = mesh.SourceBounds;
            // The anchor is the centre of the mesh's source bounds; X from 0 to 20 gives 10.
            var anchor = new Vector3(
                (float)((source.MinX + source.MaxX) / 2),
                (float)((source.MinY + source.MaxY) / 2),
                (float)((source.MinZ + source.MaxZ) / 2));
            if (recalculateLimits)
            {
                // Offset limits are recomputed only when asked, because they depend on the anchor
                // and normal, not on the offset itself.
                RecalculateCutPlaneOffsetLimits(mesh, anchor, normal);
            }
            // With neither side kept there is nothing to preview, so the preview is cleared.
            if (!CutPlaneKeepNegativeSide && !CutPlaneKeepPositiveSide)
            {
                WorkspaceCutPlanePreview = null;
                SetCutPlaneStatus("Cut.Status.KeepOneSide");
                return;
            }

            // Connectors and dovetail grooves join both halves, so both sides must be kept.
            if ((WorkspaceCutConnectors.Count > 0 || IsDovetailCutMode) &&
                (!CutPlaneKeepNegativeSide || !CutPlaneKeepPositiveSide))
            {
                WorkspaceCutPlanePreview = null;
                SetCutPlaneStatus(IsDovetailCutMode
                    ? "Cut.Status.KeepBothDovetail" : "Cut.Status.KeepBothConnector");
                return;
            }

            // The plane is moved along its normal. Anchor (10, 5, 15), normal (0, 0, 1) and offset
            // 3 give a centre of (10, 5, 18).
            var center = anchor + normal * (float)CutPlaneOffset;
            var cutPlane = new WorkspaceCutPlane(
                new WorkspacePoint3(center.X, center.Y, center.Z),
                new WorkspacePoint3(normal.X, normal.Y, normal.Z),
                CutPlaneKeepNegativeSide,
                CutPlaneKeepPositiveSide);
            WorkspaceCutPlanePreview = _workspaceService.CreateCutPlanePreview(
                cutPlane,
                WorkspaceCutConnectors.ToArray(),
                IsDovetailCutMode ? CreateCutGrooveFromEditor() : null);
            SetCutPlaneStatus(BuildCutPlaneStatusMessage(cutPlane));
        }
        catch (Exception exception)
        {
            // Any failure while building the preview clears it, logs the error and shows the
            // invalid status.
            WorkspaceCutPlanePreview = null;
            Trace.TraceError("Cut-plane preview failed: {0}", exception);
            SetCutPlaneStatus("Cut.Status.Invalid");
        }
    }
}
