/*
 * Opens the device stand template editor, either from a preset or for an existing part-set
 * instance, optionally focused on one member role. Both public entry points feed one core routine:
 * it turns away a blocked instance, reuses an open session for the same instance, asks the active
 * template to give way and leaves assembly mode. It then resets the stand fields, maps item ids by
 * role and picks a focus role, opens a fresh edit session and builds the settings panel. Finally
 * it restores the stored result or rebuilds, and SelectDeviceStandTab opens a tab by id.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public partial class CadEditorViewModel
{
    /// <summary>
    /// A preset start passes no instance and no role.
    /// </summary>
    public Task StartDeviceStandAsync(string preset, CancellationToken token = default) =>
        StartDeviceStandCoreAsync(DeviceStandTemplateDefinition.CreatePreset(preset), null, null, token);

    public Task EditDeviceStandAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default) =>
        StartDeviceStandCoreAsync(null, instance, role, token);

    private async Task StartDeviceStandCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        // An existing instance whose block reason contains the checked marker text is not opened;
        // only the status bar reports it, with the reason and the fixed code.
        if (existing != null && _session.GetPartSetBlockReason(existing.InstanceId) is { } reason && reason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Reopening the stand already being edited only moves focus to the requested role.
        if (_standEdit != null && _standPanel != null && existing?.InstanceId == _standEdit.InstanceId)
        {
            FocusDeviceStandRole(role, true);
            return;
        }
        if (!await LeaveActiveTemplateAsync(
            CadTexts[existing == null
                ? "Template.Host.Target.NewDeviceStand"
                : "Template.Host.Target.EditDeviceStand"]))
        {
            return;
        }
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.DeviceStand"]), false);
                return;
            }
            // If the editor still reports assembly mode after the switch, the switch was refused
            // and the start stops.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }
        // Cancellation is checked once, after the previous template gave way and before any stand
        // state is reset; later steps here do not use the token.
        token.ThrowIfCancellationRequested();
        // Values come from a new ordinal copy of the existing parameters, else the initial
        // dictionary as passed, else the F09-A preset.
        var values = existing?.Parameters.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal)
            ?? initial
            ?? DeviceStandTemplateDefinition.CreatePreset("F09-A");
        _standBlocked = null;
        _standNote = null;
        _standFailure = null;
        _standMembersNote = null;
        _standName = existing?.SuiteName
            ?? _session.NextPartSetName(CadTexts["Template.DefaultName.DeviceStand"]);
        _standOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _standResultVersion = existing?.ResultVersion ?? 1;
        // Item ids are keyed by output role, and ToDictionary throws if two outputs share a role;
        // a new stand starts with an empty map.
        _standItemIds = existing?.Outputs
                .ToDictionary(
                    o => o.Role,
                    o => o.ItemId,
                    StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // The requested role is focused only if the instance already has an output for it;
        // otherwise, including every new stand, focus goes to the first resolved member, and the
        // index throws when there are none.
        _standFocusRole = role != null && _standItemIds.ContainsKey(role)
            ? role
            : DeviceStandParameterResolver.Members(values)[0];
        // A separate copy of the starting values is kept as the prior input, so later edits to
        // values cannot alter it.
        _standPriorInput = values.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal);
        // The default tab comes from the requested role even when that role was not accepted for
        // focus.
        string tab = DeviceStandSettingsPresentation.DefaultTab(role);
        _standLastFieldGroup = DeviceStandTabGroup(tab);
        // Each start increments _standGeneration, so the session carries a higher number than any
        // earlier stand session; an existing instance keeps its id.
        _standEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_standGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing == null)
        {
            _session.RegisterAutomaticTemplateName(
                _standEdit.InstanceId,
                _standName,
                CadTexts["Template.DefaultName.DeviceStand"]);
        }
        _standObservedDocument = _session.Document;
        _standResult = existing;
        ResetDeviceStandView();
        // Resolution needs no extra state here, unlike the tray's region, and ArgumentFallback is
        // supplied for arguments.
        var panel = new TemplateSettingsViewModel(
            DeviceStandTemplateDefinition.Definition,
            DeviceStandSettingsPresentation.Definition,
            values,
            DeviceStandParameterResolver.Resolve)
        {
            Title = CadTexts["Template.Title.DeviceStand"],
            IsApplied = existing != null,
            ShowsIssueSummary = false,
            ArgumentFallback = DeviceStandArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildDeviceStandAsync(null)),
            ApplyCommand = new RelayCommand(ApplyDeviceStand),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardDeviceStandDraft),
            CancelCommand = new RelayCommand(CloseDeviceStand),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishDeviceStandAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _standFinishRequest++;
                if (_standPanel != null)
                {
                    _standPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateDeviceStandAsync),
            CorrectCommand = new RelayCommand<string>(CorrectDeviceStand)
        };
        TemplateSettings = panel;
        _standPanel = panel;
        _session.TemplateOutputEligibility =
            () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDeviceStandChoices(panel);
        panel.FieldChanged += DeviceStandFieldChanged;
        panel.DraftChanged += DeviceStandDraftChanged;
        panel.EditEnded += DeviceStandEditEnded;
        panel.PropertyChanged += DeviceStandPanelPropertyChanged;
        SelectDeviceStandTab(tab);
        OnPropertyChanged(nameof(IsDeviceStandOpen));
        if (existing != null)
        {
            // The stored instance is accepted without rebuilding: a ticket for its stored
            // fingerprint is issued, the instance accepted with both capabilities true, then
            // marked committed.
            var ticket = _standEdit!.BeginBuild(existing.InputFingerprint).Ticket!;
            _standEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(true, true));
            _standEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored",
                existing.SuiteName,
                existing.ResultVersion);
            RefreshDeviceStandPanel();
            UpdateDeviceStandEligibility();
        }
        else
        {
            // A new stand has no stored result, so it is built from the values.
            await RebuildDeviceStandAsync(null);
        }
        RefreshViewportDimensions();
    }

    // Opens the role's tab (SelectDoorSignTab form); an unknown tab id falls back to the first visible tab.
    private void SelectDeviceStandTab(string? tab)
    {
        // Works on whichever panel is current; with none open it does nothing.
        var panel = TemplateSettings;
        if (panel is null) return;
        // Layout is refreshed first so the visible tabs are current before the lookup; First
        // throws when no tab is visible.
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == tab) ?? panel.VisibleTabs.First();
        RefreshDeviceStandPanel();
    }
}
