/*
 * Opens the sponge-rack and stencil template editors, either for a new part set or for an existing
 * one, through two methods that follow the same sequence. Each one first refuses a part set whose
 * block reason carries the fixed marker, does nothing if that instance is already open, leaves any
 * active template, and switches out of the assembly editor. It then picks starting values, clears
 * and re-seeds its own prefixed state fields, and starts a new edit session with a higher
 * generation number. Next it builds and wires a settings panel. Finally it either replays the
 * stored result of an existing part set into the session or runs a first rebuild for a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Open the sponge-rack template editor, new or for an existing part set.</summary>
    private async Task StartSpongeRackCoreAsync(Dictionary<string, TemplateParameterValue>? initial, CadPartSetTemplateInstance? existing, CancellationToken token)
    {
        // Only existing part sets are checked for a block reason; a new template has nothing to be
        // blocked.
        if (existing is not null)
        {
            var reason = _session.GetPartSetBlockReason(existing.InstanceId);
            // The check is an ordinal substring match on the reason text, so any other non-null
            // reason does not stop the editor from opening here.
            if (reason is not null && reason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        // Re-opening the instance that already has a live session and panel is a no-op. For a new
        // template the nullable id is null, the comparison is false, and opening always goes
        // ahead.
        if (_srkEdit is { } edit && _srkPanel is not null && existing?.InstanceId == edit.InstanceId)
            return;
        // The active template gets a label for the requested target, and a false result aborts
        // before any state changes.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewSpongeRack" : "Template.Host.Target.EditSpongeRack"]))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", new object[] { CadTexts["Template.Title.SpongeRack"] }), false);
                return;
            }
            // Picks the second editor-mode option. If the view model is still in assembly mode
            // afterward, the switch did not happen and opening stops.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
                return;
        }
        // Cancellation is checked only after all the awaited guards and before any field is reset,
        // so a cancelled request leaves the previous editor state untouched.
        token.ThrowIfCancellationRequested();
        // Precedence is: a copy of the existing parameters, then the caller's dictionary (used by
        // reference, not copied), then the preset.
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? SpongeRackTemplateDefinition.CreatePreset("F14-A");

        // Clears the leftovers of any earlier sponge-rack session so its notes, fixes and
        // diagnostics cannot show up in this one.
        _srkBlocked = null;
        _srkNote = null;
        _srkFailure = null;
        _srkBodyNote = null;
        _srkFixes = null;
        _srkLastModel = null;
        _srkDiagnostic = null;
        _srkName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.SpongeRack"]);
        _srkOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _srkResultVersion = existing?.ResultVersion ?? 1;
        // Reuses the item id of the existing "body" output when there is one; otherwise a fresh
        // Guid is generated.
        _srkItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        // Takes a separate snapshot of the starting values, so later edits made through the
        // panel's dictionary do not change it.
        _srkPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _srkLastFieldGroup = SpongeRackTabGroup("sponge");
        // The generation is incremented before the session is created, so each session carries a
        // higher number than the one it replaces.
        _srkEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_srkGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // Only new instances register their generated name as automatic; an existing part set
        // keeps its stored suite name.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_srkEdit.InstanceId, _srkName, CadTexts["Template.DefaultName.SpongeRack"]);
        _srkObservedDocument = _session.Document;
        _srkResult = existing;
        ResetSpongeRackView();

        var panel = new TemplateSettingsViewModel(SpongeRackTemplateDefinition.Definition, SpongeRackSettingsPresentation.Definition, values, SpongeRackParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.SpongeRack"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = SpongeRackArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildSpongeRackAsync(null)),
            ApplyCommand = new RelayCommand(ApplySpongeRack),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardSpongeRackDraft),
            CancelCommand = new RelayCommand(CloseSpongeRack),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishSpongeRackAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit bumps the finish-request counter and hides the discard-draft
                // prompt.
                _srkFinishRequest++;
                if (_srkPanel is not null)
                    _srkPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateSpongeRackAsync),
            CorrectCommand = new RelayCommand<string>(CorrectSpongeRack),
        };
        TemplateSettings = panel;
        _srkPanel = panel;
        // The eligibility delegate is evaluated lazily on each query and reports true when no
        // template edit is active.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += SpongeRackFieldChanged;
        panel.DraftChanged += SpongeRackDraftChanged;
        panel.EditEnded += SpongeRackEditEnded;
        panel.PropertyChanged += SpongeRackPanelPropertyChanged;
        // Layout is refreshed before the first visible tab is chosen, because First throws if no
        // tab is visible.
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        FillSpongeRackStyleChoices(panel);
        RefreshSpongeRackGroupLabels(panel);
        OnPropertyChanged(nameof(IsSpongeRackOpen));

        if (existing is not null)
        {
            // For an existing part set, the stored result is replayed into the session without a
            // rebuild: a build is begun with the saved input fingerprint, the existing instance is
            // accepted for that ticket, and then it is confirmed as committed.
            var ticket = _srkEdit.BeginBuild(existing.InputFingerprint).Item1;
            _srkEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _srkEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", new object[] { existing.SuiteName, existing.ResultVersion });
            RefreshSpongeRackPanel();
            UpdateSpongeRackEligibility();
        }
        else
        {
            // A new sponge rack is built at once, so the panel shows a result without any user
            // action.
            await RebuildSpongeRackAsync(null);
        }
        RefreshViewportDimensions();
    }

    /// <summary>Open the stencil template editor, new or for an existing part set.</summary>
    private async Task StartStencilCoreAsync(Dictionary<string, TemplateParameterValue>? initial, CadPartSetTemplateInstance? existing, CancellationToken token)
    {
        if (existing is not null)
        {
            var reason = _session.GetPartSetBlockReason(existing.InstanceId);
            if (reason is not null && reason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        if (_stcEdit is { } edit && _stcPanel is not null && existing?.InstanceId == edit.InstanceId)
            return;
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Design.Stencil.Target.New" : "Design.Stencil.Target.Edit"]))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", new object[] { CadTexts["Design.Stencil.Title"] }), false);
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
                return;
        }
        token.ThrowIfCancellationRequested();
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? StencilTemplateDefinition.CreatePreset("P01");
        // Runs on whichever dictionary was chosen, including the caller's own initial dictionary,
        // and does so before the prior-input snapshot is taken.
        StencilTemplateDefinition.FillMissingSources(values);

        _stcBlocked = null;
        _stcNote = null;
        _stcSwitchDraftNote = null;
        _stcFailure = null;
        _stcMembersNote = null;
        _stcFixes = null;
        _stcLastModel = null;
        _stcDiagnostic = null;
        _stcName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Design.Stencil.DefaultName"]);
        _stcOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _stcResultVersion = existing?.ResultVersion ?? 1;
        // Keeps one item id per output role. A new stencil starts with an empty map.
        _stcItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        _stcLastFieldGroup = "plate";
        _stcEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_stcGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_stcEdit.InstanceId, _stcName, CadTexts["Design.Stencil.DefaultName"]);
        _stcObservedDocument = _session.Document;
        _stcResult = existing;
        // Resources are loaded before the view is reset, and without the existing result's flag
        // set, which is passed as false.
        LoadStencilResources(existing, false);
        ResetStencilView();
        _stcPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The rebase base and the prior input refer to the same snapshot dictionary.
        _stcRebaseBase = _stcPriorInput;

        var panel = new TemplateSettingsViewModel(StencilTemplateDefinition.Definition, StencilSettingsPresentation.Definition, values, StencilResolveQuick)
        {
            Title = CadTexts["Design.Stencil.Title"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = StencilArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildStencilAsync(null, null)),
            ApplyCommand = new AsyncRelayCommand(ApplyStencilAfterLifecycleAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardStencilDraft),
            CancelCommand = new RelayCommand(CloseStencil),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishStencilAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _stcFinishRequest++;
                if (_stcPanel is not null)
                    _stcPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateStencilAsync),
            CorrectCommand = new RelayCommand<string>(CorrectStencil),
        };
        // Every field gets the stencil issue-text provider before resolution is refreshed, so the
        // first resolution pass already uses it.
        foreach (var field in panel.Fields.Values)
            field.IssueText = StencilFieldIssueText;
        panel.RefreshResolution();
        TemplateSettings = panel;
        _stcPanel = panel;
        // Stencil output is also held back while StencilOutputPending is true, on top of the
        // general edit check.
        _session.TemplateOutputEligibility = () => (ActiveTemplateEdit?.CanOutput ?? true) && !StencilOutputPending;
        panel.FieldChanged += StencilFieldChanged;
        panel.DraftChanged += StencilDraftChanged;
        panel.EditEnded += StencilEditEnded;
        panel.PropertyChanged += StencilPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsStencilOpen));

        if (existing is not null)
        {
            // Same replay as for the sponge rack: begin, accept, then confirm the existing result
            // under this new session.
            var ticket = _stcEdit.BeginBuild(existing.InputFingerprint).Item1;
            _stcEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _stcEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", new object[] { existing.SuiteName, existing.ResultVersion });
            RefreshStencilPanel();
            UpdateStencilEligibility();
        }
        else
        {
            // A new stencil is built immediately, with both rebuild arguments null.
            await RebuildStencilAsync(null, null);
        }
        RefreshViewportDimensions();
    }
}
