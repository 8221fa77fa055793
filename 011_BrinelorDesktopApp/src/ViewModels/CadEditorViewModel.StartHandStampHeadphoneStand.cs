using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using System.Text.Json;
using System.Windows.Input;
using TorviNia.Geometry.Templates.HandStamp;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using System.Runtime;


namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        // Begin a hand stamp construction session (create or reopen-edit), choosing a preset as
        // the base.
        public async Task BeginHandStampAsync(
            Dictionary<string, TemplateParameterValue>? initial = null,
            string? role = null, CadPartSetTemplateInstance? existing = null,
            CancellationToken token = default)
        {
            // Only a reopened instance is checked, and only a block reason containing the marker
            // text stops the call; any other block reason lets the session open.
            if (existing != null)
            {
                string? blockReason = _session.GetPartSetBlockReason(existing.InstanceId);
                if (blockReason != null && blockReason.Contains("只读", StringComparison.Ordinal))
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")));
                    return;
                }
            }

            // When the panel is already open for this same instance, re-entering only moves focus
            // to the requested role and keeps the current session. For a new part, existing is
            // null, so the comparison is false and a fresh session always starts.
            var currentInputEdit = _hstEdit;
            if (currentInputEdit is not null
                && _hstPanel is not null
                && existing?.InstanceId == currentInputEdit.InstanceId)
            {
                if (role is not null)
                    FocusHandStampRole(role);
                return;
            }

            // The label passed in names the target for the leave prompt; a false result aborts
            // before any state is touched.
            if (!await LeaveActiveTemplateAsync(CadTexts[existing == null
                ? "Design.HandStamp.Target.New"
                : "Design.HandStamp.Target.Edit"]))
            {
                return;
            }
            // Selecting EditorModeOptions[1] is expected to leave the assembly editor, and the
            // second check returns when the editor is still in assembly mode after the switch.
            if (IsAssemblyEditor)
            {
                if (!CanSwitchEditorMode)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Template.Host.AssemblyBusy",
                        CadTexts["Design.HandStamp.Title"]));
                    return;
                }
                SelectedEditorMode = EditorModeOptions[1];
                if (IsAssemblyEditor)
                    return;
            }
            // Cancellation is observed only here, after the leave and mode switch have already
            // run; nothing later in the method checks the token.
            token.ThrowIfCancellationRequested();
            // Values come from a copy of the existing parameters, else from initial as passed in
            // without copying, else from preset "P01"; missing sources are then filled in on
            // whichever dictionary was chosen.
            var values = existing?.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal)
                ?? initial
                ?? HandStampTemplateDefinition.CreatePreset("P01");
            HandStampTemplateDefinition.FillMissingSources(values);

            // Notes, failures, fixes and the last model from a previous session are cleared so
            // none of them show up in the new one.
            _hstBlocked = null;
            _hstNote = null;
            _hstSwitchDraftNote = null;
            _hstFailure = null;
            _hstMembersNote = null;
            _hstFixes = null;
            _hstLastModel = null;
            _hstDiagnostic = null;
            _hstName = existing?.SuiteName ?? _session.NextPartSetName(
                CadTexts["Design.HandStamp.DefaultName"]);
            _hstOrigin = existing?.Origin ?? _session.PlatformOrigin;
            // A new part starts at result version 1; a reopened one keeps its stored version.
            _hstResultVersion = existing?.ResultVersion ?? 1;
            // Output item ids are keyed by role with ordinal comparison. The focus role falls back
            // to "body" when the requested role has no output. A new part's map is empty, so it
            // always focuses "body".
            _hstItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId,
                StringComparer.Ordinal) ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
            _hstFocusRole = role != null && _hstItemIds.ContainsKey(role) ? role : "body";
            _hstLastFieldGroup = "outline";
            // The generation field is incremented before use, so each session gets a higher number
            // than the one before it.
            _hstEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
                _session.Document.ProjectId, ++_hstGeneration,
                existing?.InstanceId ?? Guid.NewGuid());
            // Only new instances register an automatic name, tied to the default-name text so the
            // session can tell it was generated.
            if (existing == null)
                _session.RegisterAutomaticTemplateName(
                    _hstEdit.InstanceId, _hstName, CadTexts["Design.HandStamp.DefaultName"]);
            _hstObservedDocument = _session.Document;
            _hstResult = existing;
            LoadHandStampResources(existing, false);
            ResetHandStampView();
            // The prior-input snapshot is a separate dictionary, so later changes made through the
            // panel to values do not alter it.
            _hstPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

            var panel = new TemplateSettingsViewModel(
                HandStampTemplateDefinition.Definition,
                HandStampSettingsPresentation.Definition,
                values,
                HandStampResolveQuick)
            {
                Title = CadTexts["Design.HandStamp.Title"],
                IsApplied = existing != null,
                ShowsIssueSummary = false,
                ArgumentFallback = HandStampArgument,
                RebuildCommand = new AsyncRelayCommand(() => RebuildHandStampAsync(null, null)),
                ApplyCommand = new AsyncRelayCommand(ApplyHandStampAfterLifecycleAsync),
                CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
                DiscardDraftCommand = new RelayCommand(DiscardHandStampDraft),
                CancelCommand = new RelayCommand(CloseHandStamp),
                ApplyAndCloseCommand = new AsyncRelayCommand(FinishHandStampAsync),
                ContinueEditingCommand = new RelayCommand(() =>
                {
                    // Continuing to edit bumps the finish-request counter and hides the
                    // discard-draft prompt; the null check covers a panel that has already been
                    // cleared.
                    _hstFinishRequest++;
                    if (_hstPanel is not null)
                        _hstPanel.ShowDiscardDraft = false;
                }),
                DuplicateCommand = new AsyncRelayCommand(DuplicateHandStampAsync),
                CorrectCommand = new RelayCommand<string>(CorrectHandStamp)
            };
            // Every field gets the issue-text callback before the first RefreshResolution, so the
            // initial resolution already uses it.
            foreach (var field in panel.Fields.Values)
                field.IssueText = HandStampFieldIssueText;
            panel.RefreshResolution();
            TemplateSettings = panel;
            _hstPanel = panel;
            // Output is allowed unless the active edit reports CanOutput as false (a null edit
            // counts as allowed) or hand stamp output is still pending.
            _session.TemplateOutputEligibility = () =>
                ActiveTemplateEdit?.CanOutput != false && !HandStampOutputPending;
            panel.FieldChanged += HandStampFieldChanged;
            panel.DraftChanged += HandStampDraftChanged;
            panel.EditEnded += HandStampEditEnded;
            panel.PropertyChanged += HandStampPanelPropertyChanged;
            panel.RefreshLayout();
            // First() throws if the layout leaves no visible tab.
            panel.SelectedTab = panel.VisibleTabs.First();
            OnPropertyChanged(nameof(IsHandStampOpen));

            // The stored fingerprint opens a build whose result is the existing instance, which is
            // accepted and confirmed as committed. The reopened session therefore starts with no
            // rebuild and no pending changes.
            if (existing != null)
            {
                // Restored state is immediately a clean, applied result.
                var pre = _hstEdit.BeginBuild(existing.InputFingerprint).Item1;
                _hstEdit.TryAccept(pre, existing, true, new TemplateResultCapabilities(true, true));
                _hstEdit.ConfirmCommitted(existing);
                panel.SetStatusResource("Template.Host.Restored", existing.SuiteName,
                    existing.ResultVersion);
                RefreshHandStampPanel();
                UpdateHandStampEligibility();
            }
            else
            {
                // A new part has no result yet, so the first build is awaited before the viewport
                // is refreshed.
                await RebuildHandStampAsync(null, null);
            }
            // Viewport dimensions are refreshed in both branches, after the result is either
            // restored or rebuilt.
            RefreshViewportDimensions();
        }

        // Begin a headphone stand construction session (create or reopen-edit), choosing a preset as
        // the base.
        public async Task BeginHeadphoneStandAsync(
            Dictionary<string, TemplateParameterValue>? initial = null,
            string? role = null, CadPartSetTemplateInstance? existing = null,
            CancellationToken token = default)
        {
            // Same block check as the hand stamp path: only a reason containing the marker text
            // refuses the reopen.
            if (existing != null)
            {
                string? blockReason = _session.GetPartSetBlockReason(existing.InstanceId);
                if (blockReason != null && blockReason.Contains("只读", StringComparison.Ordinal))
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")));
                    return;
                }
            }

            // Re-entering for the instance already being edited only refocuses the requested role.
            var currentInputEdit = _hphEdit;
            if (currentInputEdit is not null
                && _hphPanel is not null
                && existing?.InstanceId == currentInputEdit.InstanceId)
            {
                if (role is not null)
                    FocusHeadphoneStandRole(role);
                return;
            }

            // The prompt label distinguishes creating a headphone stand from editing one.
            if (!await LeaveActiveTemplateAsync(CadTexts[existing == null
                ? "Template.Host.Target.NewHeadphoneStand"
                : "Template.Host.Target.EditHeadphoneStand"]))
            {
                return;
            }
            if (IsAssemblyEditor)
            {
                if (!CanSwitchEditorMode)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Template.Host.AssemblyBusy",
                        CadTexts["Template.Title.HeadphoneStand"]));
                    return;
                }
                // If the editor is still in assembly mode after selecting the second option, the
                // method stops.
                SelectedEditorMode = EditorModeOptions[1];
                if (IsAssemblyEditor)
                    return;
            }
            token.ThrowIfCancellationRequested();
            // Values fall back to preset "F12-B"; unlike the hand stamp path, no missing sources
            // are filled here.
            var values = existing?.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal)
                ?? initial
                ?? HeadphoneStandTemplateDefinition.CreatePreset("F12-B");

            // Resets the per-session notes and models; this path has no switch-draft note or
            // diagnostic to clear.
            _hphBlocked = null;
            _hphNote = null;
            _hphFailure = null;
            _hphMembersNote = null;
            _hphFixes = null;
            _hphLastModel = null;
            _hphName = existing?.SuiteName ?? _session.NextPartSetName(
                CadTexts["Template.DefaultName.HeadphoneStand"]);
            _hphOrigin = existing?.Origin ?? _session.PlatformOrigin;
            _hphResultVersion = existing?.ResultVersion ?? 1;
            _hphItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId,
                StringComparer.Ordinal) ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
            // Falls back to "body" when the requested role has no stored output.
            _hphFocusRole = role != null && _hphItemIds.ContainsKey(role) ? role : "body";
            // The prior-input snapshot is copied before the edit session exists, and it is
            // independent of the panel's dictionary.
            _hphPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // The starting field group comes from HeadphoneStandTabGroup("hp") rather than a fixed
            // group name.
            _hphLastFieldGroup = HeadphoneStandTabGroup("hp");
            _hphEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
                _session.Document.ProjectId, ++_hphGeneration,
                existing?.InstanceId ?? Guid.NewGuid());
            if (existing == null)
                _session.RegisterAutomaticTemplateName(
                    _hphEdit.InstanceId, _hphName, CadTexts["Template.DefaultName.HeadphoneStand"]);
            _hphObservedDocument = _session.Document;
            _hphResult = existing;
            ResetHeadphoneStandView();

            // This panel uses the static resolver and a synchronous apply command; it attaches no
            // field issue text and runs no RefreshResolution.
            var panel = new TemplateSettingsViewModel(
                HeadphoneStandTemplateDefinition.Definition,
                HeadphoneStandSettingsPresentation.Definition,
                values,
                HeadphoneStandParameterResolver.ResolveQuick)
            {
                Title = CadTexts["Template.Title.HeadphoneStand"],
                IsApplied = existing != null,
                ShowsIssueSummary = false,
                ArgumentFallback = HeadphoneStandArgument,
                RebuildCommand = new AsyncRelayCommand(() => RebuildHeadphoneStandAsync(null)),
                ApplyCommand = new RelayCommand(ApplyHeadphoneStand),
                CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
                DiscardDraftCommand = new RelayCommand(DiscardHeadphoneStandDraft),
                CancelCommand = new RelayCommand(CloseHeadphoneStand),
                ApplyAndCloseCommand = new AsyncRelayCommand(FinishHeadphoneStandAsync),
                ContinueEditingCommand = new RelayCommand(() =>
                {
                    _hphFinishRequest++;
                    if (_hphPanel is not null)
                        _hphPanel.ShowDiscardDraft = false;
                }),
                DuplicateCommand = new AsyncRelayCommand(DuplicateHeadphoneStandAsync),
                CorrectCommand = new RelayCommand<string>(CorrectHeadphoneStand)
            };
            TemplateSettings = panel;
            _hphPanel = panel;
            // Eligibility here depends only on CanOutput, with no pending-output check.
            _session.TemplateOutputEligibility = () =>
                ActiveTemplateEdit?.CanOutput != false;
            panel.FieldChanged += HeadphoneStandFieldChanged;
            panel.DraftChanged += HeadphoneStandDraftChanged;
            panel.EditEnded += HeadphoneStandEditEnded;
            panel.PropertyChanged += HeadphoneStandPanelPropertyChanged;
            panel.RefreshLayout();
            panel.SelectedTab = panel.VisibleTabs.First();
            // Style choices are filled after layout and tab selection, once the panel's tabs
            // exist.
            FillHeadphoneStandStyleChoices(panel);
            OnPropertyChanged(nameof(IsHeadphoneStandOpen));
            // Focus role is announced together with the open state so bindings pick up the chosen
            // role.
            OnPropertyChanged(nameof(HeadphoneStandFocusRole));

            // A reopened instance is accepted and confirmed as committed right away, so the
            // session can be exited without rebuilding.
            if (existing != null)
            {
                // Restored state is immediately a clean, applied result → exit allowed.
                var pre = _hphEdit.BeginBuild(existing.InputFingerprint).Item1;
                _hphEdit.TryAccept(pre, existing, true, new TemplateResultCapabilities(true, true));
                _hphEdit.ConfirmCommitted(existing);
                panel.SetStatusResource("Template.Host.Restored", existing.SuiteName,
                    existing.ResultVersion);
                RefreshHeadphoneStandPanel();
                UpdateHeadphoneStandEligibility();
            }
            else
            {
                // A new headphone stand is built once before the viewport is refreshed.
                await RebuildHeadphoneStandAsync(null);
            }
            RefreshViewportDimensions();
        }
    }
}
