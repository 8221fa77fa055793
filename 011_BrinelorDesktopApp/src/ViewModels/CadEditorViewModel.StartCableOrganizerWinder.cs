/*
 * Opens a template editing session for a cable organizer part set or a cable winder part set,
 * either for a new instance or for an existing one. Both methods run the same sequence. They
 * refuse a blocked existing instance and skip one already open. They leave the active template and
 * assembly editing, seed parameter values, and reset their own per-session fields (the _clip
 * fields for the organizer, the _wind fields for the winder). They then create an edit session and
 * a settings panel wired to commands and events. An existing result is adopted as already
 * committed; a new instance gets a first rebuild. Both methods replace TemplateSettings and the
 * session's TemplateOutputEligibility delegate, so only the most recently started editor owns
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When existing is null a new organizer is started from initial, or from the F10-A preset when
    /// initial is also null; otherwise the given instance is edited.
    /// </summary>
    private async Task StartCableOrganizerCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blocked = _session.GetPartSetBlockReason(existing.InstanceId);
            // The start is refused only when the block reason contains this exact substring
            // (ordinal match); any other block reason falls through and the editor still opens.
            if (blocked is not null &&
                blocked.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked, "B-LOCKED-MEMBER")));
                return;
            }
        }
        // Reopening the instance that already has an open session and panel does nothing; for a
        // new organizer existing?.InstanceId is null, the lifted comparison is false, and the
        // start always continues.
        if (_clipEdit is not null &&
            _clipPanel is not null &&
            existing?.InstanceId == _clipEdit.InstanceId)
            return;
        // If leaving the current template is declined, the method returns before any organizer
        // state is touched.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewCableOrganizer"
                : "Template.Host.Target.EditCableOrganizer"]))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy", CadTexts["Template.Title.CableOrganizer"]));
                return;
            }
            // If assembly editing is still active after assigning the second mode option, the
            // start is abandoned.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // Cancellation is checked after all awaits and before the first field assignment, so a
        // cancelled start leaves the _clip fields as they were.
        token.ThrowIfCancellationRequested();
        // An existing instance's parameters are copied into a new ordinal-keyed dictionary; new
        // ones are renumbered from the session's next route id.
        var initialValues = existing?.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal) ??
            CableOrganizerRoutes.Renumber(
                initial ?? CableOrganizerTemplateDefinition.CreatePreset("F10-A"),
                _session.NextCableOrganizerRouteId);
        // Messages from a previous organizer session are cleared so they cannot show in this one.
        _clipBlocked = null;
        _clipNote = null;
        _clipRefusal = null;
        _clipFailure = null;
        _clipMembersNote = null;
        _clipName = existing?.SuiteName ??
            _session.NextPartSetName(CadTexts["Template.DefaultName.CableOrganizer"]);
        _clipOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // New instances start at result version 1 and get a fresh item id; existing ones keep the
        // id of their body output, or a new Guid if that output is absent.
        _clipResultVersion = existing?.ResultVersion ?? 1;
        _clipItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        _clipSlot = 1;
        // A separate dictionary from initialValues (entries are copied shallowly), holding the
        // starting input.
        _clipPriorInput = initialValues.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _clipLastFieldGroup = CableOrganizerTabGroup("cable");
        // The generation is incremented before use, so each session gets a number one higher than
        // the last, e.g. 3 becomes 4.
        _clipEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId,
            ++_clipGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // Only new instances register an automatic name; existing ones keep their suite name.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_clipEdit.InstanceId,
                _clipName, CadTexts["Template.DefaultName.CableOrganizer"]);
        _clipObservedDocument = _session.Document;
        _clipResult = existing;
        ResetCableOrganizerView();
        var panel = new TemplateSettingsViewModel(
            CableOrganizerTemplateDefinition.Definition,
            CableOrganizerSettingsPresentation.Definition,
            initialValues,
            values => CableOrganizerParameterResolver.Resolve(values, _clipSlot))
        {
            Title = CadTexts["Template.Title.CableOrganizer"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = CableOrganizerArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildCableOrganizerAsync()),
            ApplyCommand = new RelayCommand(ApplyCableOrganizer),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardCableOrganizerDraft),
            CancelCommand = new RelayCommand(CloseCableOrganizer),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishCableOrganizerAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Bumps the finish-request counter and hides the discard-draft prompt.
                _clipFinishRequest++;
                if (_clipPanel is not null) _clipPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateCableOrganizerAsync),
            CorrectCommand = new RelayCommand<string>(CorrectCableOrganizer),
            PendingStatusText = () => !CableOrganizerCountPending
                ? null
                : CadTexts.Format("CableOrganizer.Host.CountStatus", CableOrganizerCountReason())
        };
        TemplateSettings = panel;
        // _clipPanel must be set for the reopen check at the top of the method to match.
        _clipPanel = panel;
        // With no active template edit, output is treated as allowed.
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += CableOrganizerFieldChanged;
        panel.DraftChanged += CableOrganizerDraftChanged;
        panel.EditEnded += CableOrganizerEditEnded;
        panel.PropertyChanged += CableOrganizerPanelPropertyChanged;
        panel.RefreshLayout();
        // Layout is refreshed first so VisibleTabs is current; First() throws if no tab is
        // visible.
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsCableOrganizerOpen));
        OnPropertyChanged(nameof(CableOrganizerSlot));
        if (existing is not null)
        {
            // The stored fingerprint opens a build ticket, and the existing instance is accepted
            // and confirmed as committed, so the session starts clean without a rebuild.
            var ticket = _clipEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _clipEdit.TryAccept(ticket, existing, true,
                new TemplateResultCapabilities(true, true));
            _clipEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshCableOrganizerPanel();
            UpdateCableOrganizerEligibility();
        }
        else
        {
            // A new organizer has no result yet, so a first rebuild produces one.
            await RebuildCableOrganizerAsync();
        }
        // Runs on both paths, after the result is restored or rebuilt.
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Same sequence as the organizer start, using the _wind fields, the F11-A preset and the
    /// winder's own commands and handlers.
    /// </summary>
    private async Task StartCableWinderCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blocked = _session.GetPartSetBlockReason(existing.InstanceId);
            // As with the organizer, only a reason containing this substring stops the start.
            if (blocked is not null && blocked.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked, "B-LOCKED-MEMBER")));
                return;
            }
        }
        // A new winder (existing null) never matches here, so it always continues.
        if (_windEdit is not null && _windPanel is not null &&
            existing?.InstanceId == _windEdit.InstanceId) return;
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewCableWinder"
                : "Template.Host.Target.EditCableWinder"])) return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy", CadTexts["Template.Title.CableWinder"]));
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            // Abandons the start if assembly editing did not end after the mode assignment.
            if (IsAssemblyEditor) return;
        }
        token.ThrowIfCancellationRequested();
        // New winders are renumbered by the template definition using the session's next clip id.
        var initialValues = existing?.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal) ??
            CableWinderTemplateDefinition.Renumber(
                initial ?? CableWinderTemplateDefinition.CreatePreset("F11-A"),
                _session.NextCableWinderClipId);
        _windBlocked = null;
        _windNote = null;
        _windRefusal = null;
        _windLastAppliedNote = null;
        _windFailure = null;
        _windMembersNote = null;
        // Unlike the organizer, the fixes list and the last model are also cleared.
        _windFixes = null;
        _windLastModel = null;
        _windName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.CableWinder"]);
        _windOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _windResultVersion = existing?.ResultVersion ?? 1;
        _windItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        // The cable end starts at A; the resolver lambda below reads _windEnd on each call.
        _windEnd = "A";
        _windPriorInput = initialValues.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _windLastFieldGroup = CableWinderTabGroup("cable");
        // Pre-increment gives each winder session a generation one higher than the previous one.
        _windEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId,
            ++_windGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_windEdit.InstanceId,
                _windName, CadTexts["Template.DefaultName.CableWinder"]);
        _windObservedDocument = _session.Document;
        _windResult = existing;
        ResetCableWinderView();
        var panel = new TemplateSettingsViewModel(
            CableWinderTemplateDefinition.Definition,
            CableWinderSettingsPresentation.Definition,
            initialValues,
            values => CableWinderParameterResolver.ResolveQuick(values, _windEnd))
        {
            Title = CadTexts["Template.Title.CableWinder"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = CableWinderArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildCableWinderAsync()),
            ApplyCommand = new RelayCommand(ApplyCableWinder),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardCableWinderDraft),
            CancelCommand = new RelayCommand(CloseCableWinder),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishCableWinderAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _windFinishRequest++;
                if (_windPanel is not null) _windPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateCableWinderAsync),
            CorrectCommand = new RelayCommand<string>(CorrectCableWinder)
        };
        TemplateSettings = panel;
        _windPanel = panel;
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += CableWinderFieldChanged;
        panel.DraftChanged += CableWinderDraftChanged;
        panel.EditEnded += CableWinderEditEnded;
        panel.PropertyChanged += CableWinderPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        // Style choices are filled after layout and tab selection.
        FillCableWinderStyleChoices(panel);
        OnPropertyChanged(nameof(IsCableWinderOpen));
        OnPropertyChanged(nameof(CableWinderEnd));
        if (existing is not null)
        {
            // Adopts the existing instance as the committed result under its stored fingerprint.
            var ticket = _windEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _windEdit.TryAccept(ticket, existing, true,
                new TemplateResultCapabilities(true, true));
            _windEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshCableWinderPanel();
            UpdateCableWinderEligibility();
        }
        else await RebuildCableWinderAsync();
        // Runs after either the restore or the rebuild.
        RefreshViewportDimensions();
    }
}
