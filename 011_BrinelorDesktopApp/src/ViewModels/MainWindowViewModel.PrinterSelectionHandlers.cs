/*
 * Property-change hooks that keep the main window's derived state consistent when the selected
 * printer, the selected material, the calibration busy flag or the typed Wi-Fi SSID changes. A
 * printer switch first queues the outgoing printer's parameters for saving and then, once the new
 * value is set, raises change notifications for every printer-dependent property. It also leaves
 * paint modes or object and modifier scope that the new printer cannot use, and reloads the
 * profile, filament-slot and preset state. A material switch pushes base materials into the
 * filament slots and, outside a profile refresh, reloads the filament overrides.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using PriraFen.Modeling;
using TorviNia.AiClient;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Accounts;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    partial void OnIsPrinterCalibrationBusyChanged(bool value)
    {
        // Every change of the busy flag, in either direction, re-announces the calibration-related
        // state.
        NotifyPrinterCalibrationState();
    }

    partial void OnSelectedPrinterChanging(PrinterProfileOption? oldValue, PrinterProfileOption? newValue)
    {
        // Nothing is saved when there was no previous printer or when the same instance is
        // assigned again; only a real switch saves the outgoing printer's parameters.
        if (oldValue is not null && !ReferenceEquals(oldValue, newValue))
        {
            QueueCurrentParameterPersistence(oldValue);
        }
    }

    partial void OnSelectedPrinterChanged(PrinterProfileOption? value)
    {
        OnPropertyChanged(nameof(CadSliceSourceStatusText));
        // Pending numeric edits are cancelled before any profile data is rebuilt for the new
        // printer.
        _numericEdits?.CancelAll();
        OnPropertyChanged(nameof(ProfileSelectionSummary));
        OnPropertyChanged(nameof(DevicePageTitle));
        // Both override maps are emptied here; the filament map is refilled only by the material
        // handler.
        _orcaPrinterOverrides.Clear();
        _orcaFilamentOverrides.Clear();
        OnPropertyChanged(nameof(CurrentEngineName));
        OnPropertyChanged(nameof(CanEditOrcaProfiles));
        OnPropertyChanged(nameof(IsOrcaPrinterSelected));
        OnPropertyChanged(nameof(IsV4BuildPlateSelectionVisible));
        OnPropertyChanged(nameof(SupportsObjectSettingsScope));
        OnPropertyChanged(nameof(CanOpenObjectPanel));
        OnPropertyChanged(nameof(CanUseObjectSettings));
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(CanUseModifierSettings));
        OnPropertyChanged(nameof(ObjectSettingsScopeHint));
        OnPropertyChanged(nameof(ModifierSettingsScopeHint));
        OnPropertyChanged(nameof(SettingsScopeHint));
        OnPropertyChanged(nameof(CanUseCuraPreparationTools));
        OnPropertyChanged(nameof(CanUseSupportPainting));
        OnPropertyChanged(nameof(CanUseMaterialPaint));
        OnPropertyChanged(nameof(IsMultiMaterialPrinter));
        NotifyHeightColorChangeAvailability();
        OnPropertyChanged(nameof(SupportsCuraDualExtrusion));
        OnPropertyChanged(nameof(CanApplyCuraDualExtrusion));
        OnPropertyChanged(nameof(PreparationCapabilityText));
        // At most one of the two exits runs, so a single status message is shown even if both
        // paint kinds became unavailable.
        if (WorkspaceGizmoMode == WorkspaceGizmoMode.MaterialPaint && !CanUseMaterialPaint)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            SetLocalizedStatus("Slice.Paint.Status.UnsupportedMaterialExited");
        }
        else if (WorkspaceGizmoMode is WorkspaceGizmoMode.SupportEnforcerPaint or WorkspaceGizmoMode.SupportBlockerPaint
                 && !CanUseSupportPainting)
        {
            WorkspaceGizmoMode = WorkspaceGizmoMode.Select;
            SetLocalizedStatus("Slice.Paint.Status.UnsupportedSupportExited");
        }
        // Object and modifier scope stay valid only for Orca. Any other engine, or no printer at
        // all, falls back to global scope.
        if (IsObjectSettingsScope
                && value?.Engine is not SlicerEngineKind.Orca
            || IsModifierSettingsScope && value?.Engine != SlicerEngineKind.Orca)
        {
            // All three flags are set together, so exactly one scope stays active after the
            // fallback.
            IsObjectSettingsScope = false;
            IsModifierSettingsScope = false;
            IsGlobalSettingsScope = true;
            OnPropertyChanged(nameof(SettingsScopeHint));
        }
        // Profile options are refreshed before the new printer's saved state is restored and its
        // filament slots are rebuilt.
        RefreshProfileOptions();
        RestoreCurrentParameterState(value);
        RebuildFilamentSlots();
        RefreshParameterPresetOptions();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.PrinterProfileChanged"), true);
        QueueSlicerSelectionPersistence();
        SchedulePrintPreparationCheck();
    }

    partial void OnSelectedMaterialChanged(SlicerPresetOption? value)
    {
        _numericEdits?.CancelAll();
        OnPropertyChanged(nameof(ProfileSelectionSummary));
        OnPropertyChanged(nameof(CanEditOrcaProfiles));
        var slotProfiles = value?.FilamentSlotProfiles;
        if (slotProfiles is { Count: > 0 })
        {
            // Only the overlap is copied: with 4 slot profiles and 2 slots, slots 0 and 1 are
            // updated and the rest are ignored.
            for (var index = 0; index < Math.Min(slotProfiles.Count, FilamentSlots.Count); index++)
            {
                FilamentSlots[index].SynchronizeBaseMaterial(slotProfiles[index].Id, true);
            }
        }
        else
        {
            // Without per-slot profiles, only slot number 1 receives the effective profile id, and
            // it is passed false instead of true.
            FilamentSlots.FirstOrDefault(slot => slot.SlotNumber == 1)
                ?.SynchronizeBaseMaterial(value?.EffectiveProfileId, false);
        }
        // Selection changes made during a profile refresh, or to no material, update the slots but
        // do not reload overrides, mark artifacts stale or queue saving.
        if (!_refreshingProfileSelection && value is not null)
        {
            // A missing override map becomes an empty ordinal dictionary, so the filament
            // overrides are cleared rather than left over.
            ReplaceOverrides(_orcaFilamentOverrides, value.UserOverrides ?? new Dictionary<string, string>(
                StringComparer.Ordinal));
            RefreshProfileSettings(true);
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.MaterialProfileChanged"), true);
            QueueSlicerSelectionPersistence();
            QueueCurrentParameterPersistence(null);
        }
        // The preparation check is scheduled in every case, including a null material.
        SchedulePrintPreparationCheck();
    }

    partial void OnTina2cWifiSsidChanged(string value)
    {
        NotifyTina2cProvisioningState();
        // A blank SSID updates the provisioning state but leaves the selected network unchanged.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The match is exact and case-sensitive; with duplicate SSIDs the first listed network
        // wins, and with no match the selection stays as it is.
        var matchedNetwork = Tina2cWifiNetworks.FirstOrDefault(network => string.Equals(network.Ssid, value, StringComparison.Ordinal));
        if (matchedNetwork is not null && !ReferenceEquals(matchedNetwork, SelectedTina2cWifiNetwork))
        {
            SelectedTina2cWifiNetwork = matchedNetwork;
        }
    }
}
