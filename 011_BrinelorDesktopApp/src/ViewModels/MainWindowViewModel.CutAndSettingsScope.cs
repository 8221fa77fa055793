using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Cuts the selected geometry with the previewed plane. In dovetail mode a groove is built from
    /// the editor; otherwise null is passed and the status names the joint as a planar cut.
    /// </summary>
    [RelayCommand]
    private void ApplyCutPlane()
    {
        // Reports an error status and does nothing when the cut can't be applied or no preview
        // exists.
        if (!CanApplyCutPlane || WorkspaceCutPlanePreview is not { } preview)
        {
            SetLocalizedStatus("Workspace.Status.PlaneCutInvalid", true);
            return;
        }

        try
        {
            var groove = IsDovetailCutMode ? CreateCutGrooveFromEditor() : null;
            // ToArray hands the service a separate array, so the cut works from the connector list
            // as it stands at this moment.
            var result = _workspaceService.CutSelectedByPlane(preview.Plane, WorkspaceCutConnectors.ToArray(), groove);
            // The count is taken before CloseCutPlaneEditor and the snapshot refresh, so the
            // status reports the connectors that were sent to the cut, whatever closing the editor
            // does to the collection.
            var connectorCount = WorkspaceCutConnectors.Count;
            var jointText = groove is null
                ? Texts["Slice.Cut.Mode.Planar"]
                : FormatCutGroove(groove);
            CloseCutPlaneEditor();
            RefreshWorkspaceSnapshot();
            // The geometry has changed, so any previously built artifact is marked stale before
            // the completion status is shown.
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.CutApplied"));
            SetLocalizedStatus(
                "Slice.Cut.Completed",
                false,
                jointText,
                result.KeptPartCount,
                result.NegativeTriangles,
                result.PositiveTriangles,
                connectorCount,
                result.ConnectorObjectCount);
        }
        catch (Exception ex)
        {
            // If the cut throws, CloseCutPlaneEditor is never reached, so the editor stays open
            // with its plane and connectors, and the exception's message goes into the failure
            // status.
            SetLocalizedStatus("Notification.Failure.PlaneCut", true, DesktopErrorPresentation.CreateMessage(ex));
        }
    }

    /// <summary>
    /// Appends a connector built from the editor fields. The candidate array already holds the new
    /// connector, so the preview is computed before the observable collection or the selection
    /// changes.
    /// </summary>
    [RelayCommand]
    private void AddCutConnector()
    {
        if (!CanAddCutConnector || WorkspaceCutPlanePreview is not { } preview)
        {
            SetLocalizedStatus("Workspace.Status.ValidPlaneRequired");
            return;
        }

        var connector = CreateCutConnectorFromEditor();
        WorkspaceCutConnector[] connectors =
            [
                .. WorkspaceCutConnectors,
                connector
            ];
        try
        {
            EnsureCutConnectorKeepsBothSides();
            // The plane is copied with both sides kept, so the connector preview is built for a
            // cut that keeps both halves.
            var plane = preview.Plane with
            {
                KeepNegativeSide = true,
                KeepPositiveSide = true
            };
            // If this preview throws, WorkspaceCutConnectors, the selection and the current
            // preview all stay as they were.
            var updatedPreview = _workspaceService.CreateCutPlanePreview(plane, connectors);
            WorkspaceCutConnectors.Add(connector);
            SelectedWorkspaceCutConnector = connector;
            WorkspaceCutPlanePreview = updatedPreview;
            SetCutPlaneStatus(BuildCutPlaneStatusMessage(updatedPreview.Plane));
            NotifyCutConnectorState();
            SetLocalizedStatus("Slice.Connector.Added", false, WorkspacePresentation.Format(connector, "Connector", Texts));
        }
        catch (Exception ex)
        {
            // The full exception goes to the trace log, while the user only sees a generic status,
            // unlike ApplyCutPlane, which shows the exception message.
            Trace.TraceError("Cut connector add failed: {0}", ex);
            SetLocalizedStatus("Workspace.Status.ConnectorAddFailed", true);
        }
    }

    /// <summary>
    /// Replaces the whole connector list with the service's suggestion. The suggestion is based on
    /// the current plane, a representative connector from the editor, CutConnectorAutoCount and
    /// CutConnectorAutoEdgeMargin.
    /// </summary>
    [RelayCommand]
    private void AutoPlaceCutConnectors()
    {
        if (!CanAutoPlaceCutConnectors || WorkspaceCutPlanePreview is not { } preview)
        {
            SetLocalizedStatus("Workspace.Status.ValidPlaneRequired");
            return;
        }

        try
        {
            var representative = CreateCutConnectorFromEditor();
            var connectors = _workspaceService.SuggestCutConnectors(
                preview.Plane,
                representative,
                CutConnectorAutoCount,
                CutConnectorAutoEdgeMargin);
            // As in AddCutConnector, the preview is requested for a plane that keeps both sides.
            EnsureCutConnectorKeepsBothSides();
            var plane = preview.Plane with
            {
                KeepNegativeSide = true,
                KeepPositiveSide = true
            };
            var updatedPreview = _workspaceService.CreateCutPlanePreview(plane, connectors);

            // The existing collection instance is cleared and refilled rather than replaced, and
            // only after the preview succeeded, so a throwing suggestion or preview keeps the old
            // connectors.
            WorkspaceCutConnectors.Clear();
            foreach (var connector in connectors)
            {
                WorkspaceCutConnectors.Add(connector);
            }

            // Selects the last suggested connector, for example the fourth of four. LastOrDefault
            // yields null when the suggestion is empty.
            SelectedWorkspaceCutConnector = WorkspaceCutConnectors.LastOrDefault();
            WorkspaceCutPlanePreview = updatedPreview;
            SetCutPlaneStatus(BuildCutPlaneStatusMessage(updatedPreview.Plane));
            NotifyCutConnectorState();
            SetLocalizedStatus("Workspace.Status.ConnectorsPlaced", false, connectors.Count, CutConnectorAutoEdgeMargin);
        }
        catch (Exception ex)
        {
            SetLocalizedStatus("Notification.Failure.ConnectorLayout", true, DesktopErrorPresentation.CreateMessage(ex));
        }
    }

    /// <summary>
    /// Replaces the selected connector with the editor's current values at the same index, so the
    /// connector order is kept. It returns without any status when a guard fails.
    /// </summary>
    [RelayCommand]
    private void UpdateCutConnector()
    {
        if (!CanUpdateCutConnector
            || SelectedWorkspaceCutConnector is not { } existingConnector
            || WorkspaceCutPlanePreview is not { } preview)
        {
            return;
        }

        var index = WorkspaceCutConnectors.IndexOf(existingConnector);
        // IndexOf returns -1 when the selected connector is no longer in the list, so nothing is
        // replaced.
        if (index < 0)
        {
            return;
        }

        var updatedConnector = CreateCutConnectorFromEditor();
        var candidateConnectors = WorkspaceCutConnectors.ToArray();
        candidateConnectors[index] = updatedConnector;
        try
        {
            // Unlike add and auto-place, the preview reuses the plane unchanged, without forcing
            // both sides to be kept.
            var updatedPreview = _workspaceService.CreateCutPlanePreview(preview.Plane, candidateConnectors);
            WorkspaceCutConnectors[index] = updatedConnector;
            SelectedWorkspaceCutConnector = updatedConnector;
            WorkspaceCutPlanePreview = updatedPreview;
            SetCutPlaneStatus(BuildCutPlaneStatusMessage(updatedPreview.Plane));
            NotifyCutConnectorState();
            SetLocalizedStatus("Slice.Connector.Updated", false, WorkspacePresentation.Format(updatedConnector, "Connector", Texts));
        }
        catch (Exception ex)
        {
            Trace.TraceError("Cut connector update failed: {0}", ex);
            SetLocalizedStatus("Workspace.Status.ConnectorUpdateFailed", true);
        }
    }

    /// <summary>
    /// Maps the mode selector to an index: 1 shows professional mode, and any other value,
    /// including -1 or 2, shows simple mode. The getter is derived from IsProfessionalMode, and the
    /// notification makes a binding re-read it after the switch.
    /// </summary>
    public int SliceParameterModeIndex
    {
        get => IsProfessionalMode ? 1 : 0;
        set
        {
            if (value == 1)
            {
                ShowProfessionalMode();
            }
            else
            {
                ShowSimpleMode();
            }

            OnPropertyChanged(nameof(SliceParameterModeIndex));
        }
    }

    /// <summary>
    /// Value 1 asks for object scope and anything else for global scope, so modifier scope can't be
    /// chosen here and reads back as 0. If ShowObjectSettingsScope refuses, the getter still
    /// returns 0, and the notification lets the selector snap back.
    /// </summary>
    public int SliceSettingsScopeIndex
    {
        get => IsObjectSettingsScope ? 1 : 0;
        set
        {
            if (value == 1)
            {
                ShowObjectSettingsScope();
            }
            else
            {
                ShowGlobalSettingsScope();
            }

            OnPropertyChanged(nameof(SliceSettingsScopeIndex));
        }
    }

    /// <summary>
    /// Global scope is always allowed. All three flags are set so that exactly one is true. Unsaved
    /// invalid drafts for object and modifier scope are discarded, while the global invalid keys
    /// are kept.
    /// </summary>
    [RelayCommand]
    private void ShowGlobalSettingsScope()
    {
        IsGlobalSettingsScope = true;
        IsObjectSettingsScope = false;
        IsModifierSettingsScope = false;
        _invalidObjectSettingKeys.Clear();
        _invalidObjectSettingDrafts.Clear();
        _invalidModifierSettingKeys.Clear();
        _invalidModifierSettingDrafts.Clear();
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
        OnPropertyChanged(nameof(CanApplyCuraDualExtrusion));
        OnPropertyChanged(nameof(SettingsScopeHint));
    }

    [RelayCommand]
    private void ShowObjectSettingsScope()
    {
        // When the object panel can't open, only the hint is shown, and the scope flags and drafts
        // stay unchanged.
        if (!CanOpenObjectPanel)
        {
            StatusText = ObjectSettingsScopeHint;
            return;
        }

        IsGlobalSettingsScope = false;
        IsObjectSettingsScope = true;
        IsModifierSettingsScope = false;
        _invalidObjectSettingKeys.Clear();
        _invalidObjectSettingDrafts.Clear();
        _invalidModifierSettingKeys.Clear();
        _invalidModifierSettingDrafts.Clear();
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
        OnPropertyChanged(nameof(CanApplyCuraDualExtrusion));
        OnPropertyChanged(nameof(SettingsScopeHint));
    }

    [RelayCommand]
    private void ShowModifierSettingsScope()
    {
        // When modifier settings can't be used, only the hint is shown and the current scope is
        // kept.
        if (!CanUseModifierSettings)
        {
            StatusText = ModifierSettingsScopeHint;
            return;
        }
        IsGlobalSettingsScope = false;
        IsObjectSettingsScope = false;
        IsModifierSettingsScope = true;
        _invalidObjectSettingKeys.Clear();
        _invalidObjectSettingDrafts.Clear();
        _invalidModifierSettingKeys.Clear();
        _invalidModifierSettingDrafts.Clear();
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
        OnPropertyChanged(nameof(CanApplyCuraDualExtrusion));
        OnPropertyChanged(nameof(SettingsScopeHint));
    }

    /// <summary>
    /// Stores the category by name. Selection marking is by reference, so only the node that is the
    /// same instance as category ends up selected.
    /// </summary>
    public void SelectSettingCategory(SettingCategoryOption category)
    {
        ArgumentNullException.ThrowIfNull(category);
        _selectedSettingCategoryName = category.Name;
        foreach (var node in SettingCategories)
        {
            node.IsSelected = ReferenceEquals(node, category);
        }

        OnPropertyChanged(nameof(HasActiveSettingFilters));
        ApplySettingFilter();
    }

    [RelayCommand]
    private void ClearSettingFilters()
    {
        // The flag is held true while search, the modified-only switch and the category change,
        // and finally resets it even if a setter throws. The filter is then applied once,
        // afterwards.
        _updatingSettingFilters = true;
        try
        {
            SettingSearch = string.Empty;
            ShowModifiedSettingsOnly = false;
            _selectedSettingCategoryName = null;
        }
        finally
        {
            _updatingSettingFilters = false;
        }

        OnPropertyChanged(nameof(HasActiveSettingFilters));
        ApplySettingFilter();
    }

    /// <summary>
    /// Clears overrides only in the active scope: the selected modifier's, the selected object's,
    /// or the global dictionary. Each branch returns early when there are neither overrides nor
    /// invalid keys to clear.
    /// </summary>
    [RelayCommand]
    private void ResetAllSettingOverrides()
    {
        if (IsModifierSettingsScope)
        {
            // With no selected modifier the count falls back to 0, and the null check that follows
            // returns.
            var modifierOverrideCount = SelectedWorkspaceModifier?.SlicingOverrides.Count ?? 0;
            if (SelectedWorkspaceModifier is null
                || (modifierOverrideCount == 0
                    && _invalidModifierSettingKeys.Count == 0))
            {
                return;
            }

            // Modifier and object overrides live in the workspace, so they are cleared through the
            // service and then the snapshot is refreshed. They are not persisted as parameters.
            _workspaceService.ClearModifierSlicingOverrides(SelectedWorkspaceModifier.Id);
            _invalidModifierSettingKeys.Clear();
            _invalidModifierSettingDrafts.Clear();
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.HeightOverridesReset"));
            NotifyParameterPresetState();
            return;
        }

        if (IsObjectSettingsScope)
        {
            var objectSnapshot = GetCurrentDisplaySnapshot();
            var objectOverrideCount = objectSnapshot.SelectedObject?.SlicingOverrides.Count ?? 0;
            if (objectOverrideCount == 0 && _invalidObjectSettingKeys.Count == 0)
            {
                return;
            }

            _workspaceService.ClearSelectedSlicingOverrides();
            _invalidObjectSettingKeys.Clear();
            _invalidObjectSettingDrafts.Clear();
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.ObjectOverridesReset"));
            NotifyParameterPresetState();
            return;
        }

        if (_settingOverrides.Count == 0 && _invalidSettingKeys.Count == 0)
        {
            return;
        }

        _settingOverrides.Clear();
        _invalidSettingKeys.Clear();
        _invalidSettingDrafts.Clear();
        // Cleared together with the overrides, before the simplified toggles are synchronized from
        // the now-empty global dictionary.
        _brimTypeBeforeSimplifiedOff = null;
        SynchronizeSimplifiedTogglesFromOverrides();
        ApplySettingFilter();
        UpdateOverrideSummary();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.AdvancedOverridesReset"));
        NotifyParameterPresetState();
        RefreshDualExtrusionEditor();
        // Only the global branch queues parameter persistence and refreshes the dual-extrusion
        // editor.
        QueueCurrentParameterPersistence();
    }

    /// <summary>
    /// Gathers the dual-extrusion editor values, compiles them using the build volume's width and
    /// depth, and then runs the result through the general compiler against _resolvedSettings.
    /// </summary>
    [RelayCommand]
    private void ApplyCuraDualExtrusion()
    {
        if (!CanApplyCuraDualExtrusion || WorkspaceSnapshot is null)
        {
            SetDualExtrusionStatus("Slice.DualExtrusion.Configure");
            return;
        }

        try
        {
            var settings = new CuraDualExtrusionSettings(
                DualPrimeTowerEnabled,
                DualPrimeTowerSize,
                DualPrimeTowerMinimumVolume,
                DualPrimeTowerPositionX,
                DualPrimeTowerPositionY,
                DualPrimeTowerWipeEnabled,
                DualPrimeTowerBrimEnabled,
                DualOozeShieldEnabled,
                DualSwitchRetractionAmount);
            var generatedOverrides =
                _dualExtrusionSettingsCompiler.Compile(
                    settings,
                    WorkspaceSnapshot.BuildVolume.Width,
                    WorkspaceSnapshot.BuildVolume.Depth);
            var compiled =
                _settingOverrideCompiler.Compile(_resolvedSettings, generatedOverrides);

            // Every native dual-extrusion key is removed from overrides, invalid keys and drafts
            // before the new values are written. A key that the new result omits therefore ends up
            // with no override. Both compiles run first, so if either throws, _settingOverrides is
            // untouched.
            foreach (var key in CuraDualExtrusionSettingsCompiler.NativeKeys)
            {
                _settingOverrides.Remove(key);
                _invalidSettingKeys.Remove(key);
                _invalidSettingDrafts.Remove(key);
            }

            foreach (var (key, value) in compiled)
            {
                // Compiled entries overwrite any existing override with the same key.
                _settingOverrides[key] = value;
            }

            ApplySettingFilter();
            UpdateOverrideSummary();
            NotifyParameterPresetState();
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.PrimeTowerChanged"));
            QueueCurrentParameterPersistence();
            if (DualPrimeTowerEnabled)
            {
                SetDualExtrusionStatus(
                    "Slice.DualExtrusion.Enabled",
                    DualPrimeTowerSize,
                    DualPrimeTowerPositionX,
                    DualPrimeTowerPositionY);
            }
            else
            {
                SetDualExtrusionStatus("Slice.DualExtrusion.Disabled");
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("Dual-extrusion settings are invalid: {0}", exception);
            SetDualExtrusionStatus("Slice.DualExtrusion.Invalid");
        }
    }

    /// <summary>
    /// Removes every native dual-extrusion key from the three global collections. The editor,
    /// filter and status are refreshed regardless of what was removed.
    /// </summary>
    [RelayCommand]
    private void ResetCuraDualExtrusion()
    {
        if (!CanApplyCuraDualExtrusion)
        {
            SetDualExtrusionStatus("Slice.DualExtrusion.Restore");
            return;
        }

        var removed = false;
        foreach (var key in CuraDualExtrusionSettingsCompiler.NativeKeys)
        {
            // removed becomes true if any removal hit. A second press with nothing left keeps it
            // false, so neither staleness nor persistence is triggered.
            removed |= _settingOverrides.Remove(key);
            removed |= _invalidSettingKeys.Remove(key);
            removed |= _invalidSettingDrafts.Remove(key);
        }

        RefreshDualExtrusionEditor();
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
        SetDualExtrusionStatus("Slice.DualExtrusion.Restored");
        if (removed)
        {
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.X40DefaultsRestored"));
            QueueCurrentParameterPersistence();
        }
    }

    public async Task<bool> SaveCurrentParameterPresetAsync(
        string presetName,
        CancellationToken cancellationToken = default)
    {
        // The trimmed name is stored before the check, so CanSaveParameterPreset sees it. A null
        // presetName throws from Trim before IsBusy is set.
        ParameterPresetName = presetName.Trim();
        if (!CanSaveParameterPreset
            || SelectedPrinter is null
            || SelectedMaterial is null
            || SelectedQuality is null)
        {
            // In object or modifier scope the message asks for global scope. Otherwise, including
            // a missing printer, material or quality, it asks for a valid name.
            SetParameterPresetStatus(
                IsObjectSettingsScope || IsModifierSettingsScope
                    ? "Preset.Runtime.GlobalScopeRequired"
                    : "Preset.Runtime.ValidNameRequired");
            return false;
        }

        IsBusy = true;
        try
        {
            // A copy with an ordinal comparer, so the simplified values can be layered on without
            // changing _settingOverrides. A mapper value replaces an override with the same key,
            // so the saved infill follows InfillPercent when both set that key.
            var overrides = new Dictionary<string, string>(_settingOverrides, StringComparer.Ordinal);
            foreach (var (key, value) in SimplifiedSlicerOverrideMapper.Create(
                SelectedPrinter.Engine,
                InfillPercent,
                SupportEnabled,
                BrimEnabled))
            {
                overrides[key] = value;
            }

            // The merged overrides are compiled against _resolvedSettings. The printer and
            // filament override dictionaries are copied, and EffectiveProfileId is passed only for
            // user-configured materials.
            var compiledOverrides = _settingOverrideCompiler.Compile(_resolvedSettings, overrides);
            var persisted = await _parameterPresetStore.SaveAsync(
                new SlicerParameterPresetDraft(
                    ParameterPresetName,
                    SelectedPrinter.Engine,
                    SelectedPrinter.ProfileDirectoryName,
                    SelectedMaterial.Id,
                    SelectedQuality.Id,
                    compiledOverrides,
                    new Dictionary<string, string>(
                        _orcaPrinterOverrides,
                        StringComparer.Ordinal),
                    new Dictionary<string, string>(
                        _orcaFilamentOverrides,
                        StringComparer.Ordinal),
                    SelectedMaterial.IsUserConfiguration
                        ? SelectedMaterial.EffectiveProfileId
                        : null),
                cancellationToken);
            // Reloads the preset list, passing the saved preset's Id.
            await RefreshParameterPresetsAsync(cancellationToken, persisted.Id);
            // Sums the three override counts, with null printer or filament overrides counting 0.
            // For example, 12 overrides, 3 printer overrides and null filament overrides give 15.
            var blockCount = persisted.Overrides.Count
                + (persisted.PrinterOverrides?.Count ?? 0)
                + (persisted.FilamentOverrides?.Count ?? 0);
            SetParameterPresetStatus("Preset.Runtime.Saved", persisted.Name, blockCount);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own status and isn't logged, while other exceptions are traced
            // before the generic failure status.
            SetParameterPresetStatus("Preset.Runtime.SaveCancelled");
            return false;
        }
        catch (Exception exception)
        {
            Trace.TraceError($"Parameter preset save failed: {exception}");
            SetParameterPresetStatus("Preset.Runtime.SaveFailed");
            return false;
        }
        finally
        {
            // Reached on every path once IsBusy was set, including cancellation and failure. The
            // early return above never touches IsBusy.
            IsBusy = false;
        }
    }
}
