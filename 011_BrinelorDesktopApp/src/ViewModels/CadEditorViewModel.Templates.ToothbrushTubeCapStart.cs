/*
 * Opens the settings panel for a toothbrush rack or a tube cap part-set template, either for a new
 * instance or to edit an existing one. Each method first checks whether it may open at all: the
 * instance's block reason, whether the same instance is already open, leaving any active template,
 * and leaving assembly editing. It then seeds parameter values, clears the per-template state
 * fields and starts a fresh edit session with a new generation number. Next it builds a
 * TemplateSettingsViewModel wired to that template's commands and event handlers. Finally it
 * either restores the stored result as already committed or runs a first rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Returns early without opening when the instance is blocked, already open, the current
    /// template cannot be left, or assembly mode cannot be left; role names the member to focus,
    /// and applies only if that member already has an output.
    /// </summary>
    async Task StartToothbrushRackCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var business = _session.GetPartSetBlockReason(existing.InstanceId);
            // The == true comparison lets a null block reason fall through, so only a reason
            // containing the marker text stops the edit.
            if (business?.Contains("只读", StringComparison.Ordinal) == true)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(business, "B-LOCKED-MEMBER")));
                return;
            }
        }

        // Reopening the instance already in the panel keeps all current state and only moves focus
        // to the requested role.
        if (_tbrEdit is not null && _tbrPanel is not null && existing?.InstanceId == _tbrEdit.InstanceId)
        {
            if (role is not null)
            {
                FocusToothbrushRackRole(role);
            }

            return;
        }

        // The label tells the active template what is replacing it; a false result means the
        // switch was refused, so nothing here has changed yet.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewToothbrushRack"
                : "Template.Host.Target.EditToothbrushRack"]))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.ToothbrushRack"]));
                return;
            }

            // The setter may refuse the switch, which is why IsAssemblyEditor is read again
            // immediately afterwards.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Cancellation is checked only here, after the awaited steps and before any field is
        // changed; nothing past this point observes the token.
        token.ThrowIfCancellationRequested();
        // Precedence is existing parameters (copied into a new ordinal-keyed dictionary), then the
        // caller's initial dictionary as the same reference, then the named preset; editValues
        // aliases this one dictionary.
        var values = existing?.Parameters.ToDictionary(
                         p => p.Key,
                         p => p.Value,
                         StringComparer.Ordinal)
                     ?? initial
                     ?? ToothbrushRackTemplateDefinition.CreatePreset("F15-C");
        var editValues = values;

        // Clears messages and the cached model from any earlier session of this template, so the
        // new panel starts without stale state.
        _tbrBlocked = null;
        _tbrNote = null;
        _tbrFailure = null;
        _tbrMembersNote = null;
        _tbrFixes = null;
        _tbrLastModel = null;
        _tbrDiagnostic = null;
        _tbrName = existing?.SuiteName
                   ?? _session.NextPartSetName(CadTexts["Template.DefaultName.ToothbrushRack"]);
        _tbrOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _tbrResultVersion = existing?.ResultVersion ?? 1;
        // For a new rack this map is empty, so the focus check below always falls back to the
        // style's first member.
        _tbrItemIds = existing?.Outputs.ToDictionary(
                          o => o.Role,
                          o => o.ItemId,
                          StringComparer.Ordinal)
                      ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Example: with a new instance and role "x", ContainsKey fails, so the focus becomes
        // Members(style)[0]; the ! asserts that the style value resolves.
        _tbrFocusRole = role is not null && _tbrItemIds.ContainsKey(role)
            ? role
            : ToothbrushRackTemplateDefinition.Members(
                ToothbrushRackParameterResolver.E(editValues, "style")!)[0];
        _tbrPosition = ToothbrushRackParameterResolver.CurrentPosition(editValues, null);
        // A separate copy, so later edits the panel makes to editValues leave this snapshot
        // unchanged.
        _tbrPriorInput = editValues.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        _tbrLastFieldGroup = ToothbrushRackTabGroup("brush");
        // Incrementing the generation before construction gives every start a distinct number; the
        // instance id of an existing part set is kept.
        _tbrEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_tbrGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        // Only new instances are registered for automatic naming.
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(
                _tbrEdit.InstanceId,
                _tbrName,
                CadTexts["Template.DefaultName.ToothbrushRack"]);
        }

        _tbrObservedDocument = _session.Document;
        _tbrResult = existing;
        ResetToothbrushRackView();

        // The quick-resolve lambda reads the _tbrPosition field on every call, not the value it
        // has at this moment.
        var panel = new TemplateSettingsViewModel(
            ToothbrushRackTemplateDefinition.Definition,
            ToothbrushRackSettingsPresentation.Definition,
            editValues,
            v => ToothbrushRackParameterResolver.ResolveQuick(v, _tbrPosition))
        {
            Title = CadTexts["Template.Title.ToothbrushRack"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = ToothbrushRackArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildToothbrushRackAsync()),
            ApplyCommand = new RelayCommand(ApplyToothbrushRack),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardToothbrushRackDraft),
            CancelCommand = new RelayCommand(CloseToothbrushRack),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishToothbrushRackAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit counts a new finish request and hides the discard-draft
                // prompt.
                _tbrFinishRequest++;
                if (_tbrPanel is not null)
                {
                    _tbrPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateToothbrushRackAsync),
            CorrectCommand = new RelayCommand<string>(CorrectToothbrushRack)
        };
        TemplateSettings = panel;
        // The early-return check above relies on _tbrPanel being set together with
        // TemplateSettings.
        _tbrPanel = panel;
        // Evaluated lazily on each query; when no template edit is active, output is allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        // Handlers are attached after the initializer, so its property assignments do not reach
        // them, while RefreshLayout and the tab selection below do.
        panel.FieldChanged += ToothbrushRackFieldChanged;
        panel.DraftChanged += ToothbrushRackDraftChanged;
        panel.EditEnded += ToothbrushRackEditEnded;
        panel.PropertyChanged += ToothbrushRackPanelPropertyChanged;
        panel.RefreshLayout();
        // First() throws if the layout leaves no visible tab.
        panel.SelectedTab = panel.VisibleTabs.First();
        FillToothbrushRackStyleChoices(panel);
        RefreshToothbrushRackGroupLabels(panel);
        OnPropertyChanged(nameof(IsToothbrushRackOpen));
        OnPropertyChanged(nameof(ToothbrushRackFocusRole));
        OnPropertyChanged(nameof(ToothbrushRackPosition));
        if (existing is not null)
        {
            // The stored fingerprint is used to begin a build, and the stored instance is accepted
            // and confirmed as committed, so the session treats it as current without regenerating
            // geometry.
            var ticket = _tbrEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _tbrEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(true, true));
            _tbrEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored",
                existing.SuiteName,
                existing.ResultVersion);
            RefreshToothbrushRackPanel();
            UpdateToothbrushRackEligibility();
        }
        else
        {
            // A new instance has no result yet, so the first build runs here, before the viewport
            // dimensions are refreshed.
            await RebuildToothbrushRackAsync();
        }

        RefreshViewportDimensions();
    }

    /// <summary>
    /// Follows the same sequence as the rack start, but takes no role and produces a single body
    /// output.
    /// </summary>
    async Task StartTubeCapCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var business = _session.GetPartSetBlockReason(existing.InstanceId);
            if (business?.Contains("只读", StringComparison.Ordinal) == true)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(business, "B-LOCKED-MEMBER")));
                return;
            }
        }

        // Reopening the same tube cap does nothing, because there is no role to refocus.
        if (_tcapEdit is not null && _tcapPanel is not null && existing?.InstanceId == _tcapEdit.InstanceId)
        {
            return;
        }

        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewTubeCap"
                : "Template.Host.Target.EditTubeCap"]))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.TubeCap"]));
                return;
            }

            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        token.ThrowIfCancellationRequested();
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
                     ?? initial
                     ?? TubeCapTemplateDefinition.CreatePreset("F19-A");
        // Missing sources are filled before editValues and the snapshot are taken, so both contain
        // the filled entries.
        TubeCapTemplateDefinition.FillMissingSources(values);
        var editValues = values;
        _tcapBlocked = null;
        _tcapNote = null;
        _tcapFailure = null;
        _tcapBodyNote = null;
        _tcapFixes = null;
        _tcapLastModel = null;
        _tcapDiagnostic = null;
        _tcapName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.TubeCap"]);
        _tcapOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _tcapResultVersion = existing?.ResultVersion ?? 1;
        // An existing instance without a body output also gets a fresh id.
        _tcapItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        _tcapPriorInput = editValues.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _tcapLastFieldGroup = TubeCapTabGroup("shape");
        _tcapEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_tcapGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(
                _tcapEdit.InstanceId,
                _tcapName,
                CadTexts["Template.DefaultName.TubeCap"]);
        }

        _tcapObservedDocument = _session.Document;
        _tcapResult = existing;
        ResetTubeCapView();
        // The resolver is passed as a method group and takes no position, unlike the rack's
        // closure.
        var panel = new TemplateSettingsViewModel(
            TubeCapTemplateDefinition.Definition,
            TubeCapSettingsPresentation.Definition,
            editValues,
            TubeCapParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.TubeCap"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = TubeCapArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildTubeCapAsync()),
            ApplyCommand = new RelayCommand(ApplyTubeCap),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardTubeCapDraft),
            CancelCommand = new RelayCommand(CloseTubeCap),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishTubeCapAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _tcapFinishRequest++;
                if (_tcapPanel is not null)
                {
                    _tcapPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateTubeCapAsync),
            CorrectCommand = new RelayCommand<string>(CorrectTubeCap)
        };
        TemplateSettings = panel;
        _tcapPanel = panel;
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += TubeCapFieldChanged;
        panel.DraftChanged += TubeCapDraftChanged;
        panel.EditEnded += TubeCapEditEnded;
        panel.PropertyChanged += TubeCapPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        FillTubeCapStyleChoices(panel);
        // Only the open state is announced; tube caps have no focus role or position properties.
        OnPropertyChanged(nameof(IsTubeCapOpen));
        if (existing is not null)
        {
            // The restore path matches the rack's: the stored result is marked committed without a
            // rebuild.
            var ticket = _tcapEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _tcapEdit.TryAccept(ticket,
                existing,
                true,
                new TemplateResultCapabilities(true, true));
            _tcapEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshTubeCapPanel();
            UpdateTubeCapEligibility();
        }
        else
        {
            // The first build of a new cap completes before the viewport dimensions are refreshed.
            await RebuildTubeCapAsync();
        }

        RefreshViewportDimensions();
    }
}
