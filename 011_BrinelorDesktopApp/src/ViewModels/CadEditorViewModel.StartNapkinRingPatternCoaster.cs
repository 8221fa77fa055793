/*
 * Both methods open the settings editor for a part set template, one for a napkin ring and one for
 * a pattern coaster, either loading an existing instance or starting a new one. Each runs the same
 * steps in order: refuse instances whose block reason carries the marker text, return early if the
 * same instance is already open, leave the active template, and switch out of assembly mode. Each
 * then builds the input parameters, resets its own per-template fields, starts a new edit session,
 * and wires a settings panel to commands and handlers. Finally it either restores the stored
 * result into the session or runs a first rebuild. The coaster variant adds an output role to
 * focus, and only the napkin ring's output eligibility also waits on NapkinRingOutputPending.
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
    /// When existing is non-null it wins over initial, and initial is only used for a new ring. The
    /// token is checked once, after the previous template has been left and the mode switched, so a
    /// cancel that arrives during the later rebuild does not stop this setup.
    /// </summary>
    private async Task StartNapkinRingCoreAsync(Dictionary<string, TemplateParameterValue>? initial, CadPartSetTemplateInstance? existing, CancellationToken token)
    {
        if (existing != null)
        {
            string? partSetBlockReason = _session.GetPartSetBlockReason(existing.InstanceId);
            // Only a block reason containing this marker text (ordinal match) stops the editor
            // from opening; a null reason or any other reason lets editing continue.
            if (partSetBlockReason != null && partSetBlockReason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(partSetBlockReason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        // Reopening the instance already loaded does nothing and keeps its draft. For a new ring,
        // existing?.InstanceId is null and never equals the session's Guid, so a new ring always
        // goes on.
        if (_nkrEdit != null && _nkrPanel != null && existing?.InstanceId == _nkrEdit.InstanceId)
        {
            return;
        }
        // A false result leaves the previous template in place and abandons this start; the text
        // key only names whether this is an edit or a new ring.
        if (!await LeaveActiveTemplateAsync(NkrT((existing != null) ? "Design.NapkinRing.Target.Edit" : "Design.NapkinRing.Target.New")))
        {
            return;
        }
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", NkrT("Design.NapkinRing.Title")), false);
                return;
            }
            // The mode is re-checked right after the assignment because the setter may leave the
            // editor in assembly mode, and in that case the start is dropped without a status
            // message.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }
        token.ThrowIfCancellationRequested();
        // Precedence: a fresh ordinal-keyed copy of the existing parameters, then the caller's
        // initial dictionary (used without copying), then the "P01" preset.
        Dictionary<string, TemplateParameterValue> input = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? NapkinRingTemplateDefinition.CreatePreset("P01");
        NapkinRingTemplateDefinition.FillMissingSources(input);
        // Clears status, failure and diagnostic state from any earlier napkin ring session so none
        // of it carries into the new panel.
        _nkrBlocked = null;
        _nkrNote = null;
        _nkrSwitchDraftNote = null;
        _nkrFailure = null;
        _nkrMembersNote = null;
        _nkrFixes = null;
        _nkrLastEvaluation = null;
        _nkrDiagnostic = null;
        _nkrName = existing?.SuiteName ?? _session.NextPartSetName(NkrT("Design.NapkinRing.DefaultName"));
        _nkrOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new ring starts at result version 1; an edit keeps the stored version.
        _nkrResultVersion = existing?.ResultVersion ?? 1;
        // Output item ids are keyed by role with ordinal comparison; a new ring starts with an
        // empty map.
        _nkrItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        _nkrLastFieldGroup = "tool";
        _nkrRegion = null;
        // The generation is pre-incremented, so each session gets a number higher than every
        // earlier one; the instance id is reused when editing and is a new Guid otherwise.
        _nkrEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_nkrGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing == null)
        {
            // Only new instances register an automatic name, paired with the default-name text
            // used to produce it.
            _session.RegisterAutomaticTemplateName(_nkrEdit.InstanceId, _nkrName, NkrT("Design.NapkinRing.DefaultName"));
        }
        _nkrObservedDocument = _session.Document;
        _nkrResult = existing;
        LoadNapkinRingResources(existing, keepSession: false);
        ResetNapkinRingView();
        // Prior input is a separate dictionary built from input before the panel receives input.
        _nkrPriorInput = input.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        TemplateSettingsViewModel panel = new TemplateSettingsViewModel(NapkinRingTemplateDefinition.Definition, NapkinRingSettingsPresentation.Definition, input, NapkinRingResolveQuick)
        {
            Title = NkrT("Design.NapkinRing.Title"),
            IsApplied = (existing != null),
            ShowsIssueSummary = false,
            ArgumentFallback = NapkinRingArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildNapkinRingAsync()),
            ApplyCommand = new AsyncRelayCommand(ApplyNapkinRingAfterLifecycleAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardNapkinRingDraft),
            CancelCommand = new RelayCommand(CloseNapkinRing),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishNapkinRingAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Reads _nkrPanel at call time rather than capturing the local panel, so the
                // command acts on whichever panel is current.
                _nkrFinishRequest++;
                TemplateSettingsViewModel? nkrPanel = _nkrPanel;
                if (nkrPanel != null)
                {
                    nkrPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateNapkinRingAsync),
            CorrectCommand = new RelayCommand<string>(CorrectNapkinRing)
        };
        foreach (TemplateSettingsFieldViewModel field in panel.Fields.Values)
        {
            // Every field gets the same issue-text delegate, replacing any set by the panel
            // constructor.
            field.IssueText = NapkinRingFieldIssueText;
        }
        panel.RefreshResolution();
        TemplateSettings = panel;
        _nkrPanel = panel;
        // Output is allowed only when NapkinRingOutputPending is false and either no edit is
        // active or that edit's CanOutput is true; for example, CanOutput true with a pending
        // output gives false.
        _session.TemplateOutputEligibility = () => (ActiveTemplateEdit?.CanOutput ?? true) && !NapkinRingOutputPending;
        panel.FieldChanged += NapkinRingFieldChanged;
        panel.DraftChanged += NapkinRingDraftChanged;
        panel.EditEnded += NapkinRingEditEnded;
        panel.PropertyChanged += NapkinRingPanelPropertyChanged;
        panel.RefreshLayout();
        // First() throws InvalidOperationException if RefreshLayout left no visible tabs, so the
        // presentation must always yield at least one.
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged("IsNapkinRingOpen");
        if (existing != null)
        {
            // An existing instance is not rebuilt: a build is started with its stored fingerprint,
            // and the stored instance is accepted as that build's result and confirmed as
            // committed. Item1 of the returned tuple is the ticket.
            TemplateBuildTicket ticket = _nkrEdit.BeginBuild(existing.InputFingerprint).Item1;
            _nkrEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _nkrEdit.ConfirmCommitted(existing);
            NkrStatus(panel, "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshNapkinRingPanel();
            UpdateNapkinRingEligibility();
        }
        else
        {
            // A new ring has no result yet, so the first build is awaited before the viewport
            // refresh.
            await RebuildNapkinRingAsync();
        }
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Same sequence as the napkin ring start, plus role, which names the output part to focus when
    /// the editor opens or is already open.
    /// </summary>
    private async Task StartPatternCoasterCoreAsync(Dictionary<string, TemplateParameterValue>? initial, CadPartSetTemplateInstance? existing, string? role, CancellationToken token)
    {
        if (existing != null)
        {
            string? partSetBlockReason = _session.GetPartSetBlockReason(existing.InstanceId);
            if (partSetBlockReason != null && partSetBlockReason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(partSetBlockReason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        if (_pcoEdit != null && _pcoPanel != null && existing?.InstanceId == _pcoEdit.InstanceId)
        {
            // When this coaster is already open, the only effect is moving focus to the requested
            // role; a null role changes nothing.
            if (role != null)
            {
                FocusPatternCoasterRole(role);
            }
            return;
        }
        if (!await LeaveActiveTemplateAsync(CadTexts[(existing != null) ? "Template.Host.Target.EditPatternCoaster" : "Template.Host.Target.NewPatternCoaster"]))
        {
            return;
        }
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.PatternCoaster"]), false);
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }
        token.ThrowIfCancellationRequested();
        Dictionary<string, TemplateParameterValue> input = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? PatternCoasterTemplateDefinition.CreatePreset("F27-A");
        PatternCoasterTemplateDefinition.FillMissingSources(input);
        _pcoBlocked = null;
        _pcoNote = null;
        _pcoSwitchDraftNote = null;
        _pcoFailure = null;
        _pcoMembersNote = null;
        _pcoFixes = null;
        _pcoLastModel = null;
        _pcoDiagnostic = null;
        _pcoName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.PatternCoaster"]);
        _pcoOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _pcoResultVersion = existing?.ResultVersion ?? 1;
        _pcoItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Focus falls back to "body" when role is null or not among the stored outputs; for a new
        // coaster the map is empty, so role "rim" would still give "body".
        _pcoFocusRole = ((role != null) && _pcoItemIds.ContainsKey(role)) ? role : "body";
        _pcoLastFieldGroup = "overall";
        // As with the napkin ring, the pre-incremented generation keeps each coaster session
        // distinct from earlier ones.
        _pcoEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_pcoGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing == null)
        {
            _session.RegisterAutomaticTemplateName(_pcoEdit.InstanceId, _pcoName, CadTexts["Template.DefaultName.PatternCoaster"]);
        }
        _pcoObservedDocument = _session.Document;
        _pcoResult = existing;
        LoadPatternCoasterResources(existing);
        ResetPatternCoasterView();
        _pcoPriorInput = input.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        TemplateSettingsViewModel panel = new TemplateSettingsViewModel(PatternCoasterTemplateDefinition.Definition, PatternCoasterSettingsPresentation.Definition, input, PatternCoasterResolveQuick)
        {
            Title = CadTexts["Template.Title.PatternCoaster"],
            IsApplied = (existing != null),
            ShowsIssueSummary = false,
            ArgumentFallback = PatternCoasterArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPatternCoasterAsync()),
            ApplyCommand = new RelayCommand(ApplyPatternCoaster),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPatternCoasterDraft),
            CancelCommand = new RelayCommand(ClosePatternCoaster),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPatternCoasterAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _pcoFinishRequest++;
                TemplateSettingsViewModel? pcoPanel = _pcoPanel;
                if (pcoPanel != null)
                {
                    pcoPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePatternCoasterAsync),
            CorrectCommand = new RelayCommand<string>(CorrectPatternCoaster)
        };
        foreach (TemplateSettingsFieldViewModel field in panel.Fields.Values)
        {
            field.IssueText = PatternCoasterFieldIssueText;
        }
        panel.RefreshResolution();
        TemplateSettings = panel;
        _pcoPanel = panel;
        // Unlike the napkin ring, eligibility depends only on the active edit's CanOutput, and is
        // true when no edit is active.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += PatternCoasterFieldChanged;
        panel.DraftChanged += PatternCoasterDraftChanged;
        panel.EditEnded += PatternCoasterEditEnded;
        panel.PropertyChanged += PatternCoasterPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged("IsPatternCoasterOpen");
        if (existing != null)
        {
            // Restores the stored coaster result into the session with the same begin, accept and
            // confirm order used for the napkin ring.
            TemplateBuildTicket ticket = _pcoEdit.BeginBuild(existing.InputFingerprint).Item1;
            _pcoEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _pcoEdit.ConfirmCommitted(existing);
            // The restored status is set directly on the panel with the suite name and result
            // version as arguments.
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshPatternCoasterPanel();
            UpdatePatternCoasterEligibility();
        }
        else
        {
            await RebuildPatternCoasterAsync();
        }
        // Runs after both the restore path and the rebuild path.
        RefreshViewportDimensions();
    }
}
