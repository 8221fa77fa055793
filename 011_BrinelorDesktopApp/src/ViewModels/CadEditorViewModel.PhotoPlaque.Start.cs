/*
 * Opens the photo plaque template editor, either for a new part set or for an existing stored
 * instance. The method stops early for read-only members, only moves focus if the same instance is
 * already open, asks the active template to leave, and leaves assembly editing when it may. It
 * then clears all _plq state, creates a TemplateEditSession with a new generation, and wires a
 * TemplateSettingsViewModel panel whose commands and events call back into the other PhotoPlaque
 * members. An existing instance is restored as an accepted, committed result without rebuilding,
 * while a new one is built straight away by RebuildPhotoPlaqueAsync.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Geometry = TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
private async Task StartPhotoPlaqueCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        System.Threading.CancellationToken token)
    {
        if (existing is not null)
        {
            var memberBlock = _session.GetPartSetBlockReason(existing.InstanceId);
            // The == true comparison treats a null reason as not blocked, and only a reason
            // containing this marker text stops the start; any other block reason still lets the
            // editor open.
            if (memberBlock?.Contains("只读", StringComparison.Ordinal) == true)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(memberBlock,
                    "B-LOCKED-MEMBER")), false);
                return;
            }
        }

        // A null existing never equals the session's InstanceId, so a request for a new plaque
        // always falls through and opens a fresh session.
        if (_plqEdit is not null && _plqPanel is not null &&
            existing?.InstanceId == _plqEdit.InstanceId)
        {
            if (role is not null)
            {
                FocusPhotoPlaqueRole(role);
            }

            return;
        }

        // A false result means the active template did not leave, and nothing in this editor has
        // been changed yet.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewPhotoPlaque"
                : "Template.Host.Target.EditPhotoPlaque"]))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.PhotoPlaque"]), false);
                return;
            }

            // The second check catches a mode switch that did not take effect, so the panel never
            // opens while assembly editing is still active.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Cancellation is honoured only here, after the leave and the mode switch but before any
        // _plq state is reset.
        token.ThrowIfCancellationRequested();
        // 恢复捕获的参数原样；缺字段才补默认。
        Dictionary<string, TemplateParameterValue> input = existing?.Parameters.ToDictionary(
                                                               p => p.Key, p => p.Value, StringComparer.Ordinal)
                                                           ?? initial
                                                           ?? PhotoPlaqueTemplateDefinition.CreatePreset(
                                                               "F28-A");
        // Stored parameters are copied, so edits never touch the instance's own dictionary, but
        // initial is used as given, so filling missing sources also changes the caller's
        // dictionary.
        PhotoPlaqueTemplateDefinition.FillMissingSources(input);
        // Notes, fixes and diagnostics from an earlier plaque session are dropped so they cannot
        // show against this one.
        _plqBlocked = null;
        _plqNote = null;
        _plqSwitchDraftNote = null;
        _plqFailure = null;
        _plqMembersNote = null;
        _plqFixes = null;
        _plqLastModel = null;
        _plqDiagnostic = null;
        _plqName = existing?.SuiteName ?? _session.NextPartSetName(
            CadTexts["Template.DefaultName.PhotoPlaque"]);
        _plqOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _plqResultVersion = existing?.ResultVersion ?? 1;
        // ToDictionary throws if two outputs share a role; a new plaque starts with an empty map.
        _plqItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
                      ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Example: for a new plaque the map is empty, so any requested role falls back to "panel".
        _plqFocusRole = role is not null && _plqItemIds.ContainsKey(role) ? role : "panel";
        _plqLastFieldGroup = "overall";
        // The generation is incremented before use, so each start gets a number above every
        // earlier session's.
        _plqEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_plqGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // Only new instances register an automatic name; an existing one keeps its stored
            // SuiteName.
            _session.RegisterAutomaticTemplateName(
                _plqEdit.InstanceId,
                _plqName,
                CadTexts["Template.DefaultName.PhotoPlaque"]);
        }

        _plqObservedDocument = _session.Document;
        _plqResult = existing;
        LoadPhotoPlaqueResources(existing);
        ResetPhotoPlaqueView();
        // The prior input is a separate copy taken after defaults are filled, so later panel edits
        // do not change it.
        _plqPriorInput = input.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(
                PhotoPlaqueTemplateDefinition.Definition,
                PhotoPlaqueSettingsPresentation.Definition,
                input,
                PhotoPlaqueResolveQuick)
        {
            Title = CadTexts["Template.Title.PhotoPlaque"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = PhotoPlaqueArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPhotoPlaqueAsync(null, null)),
            ApplyCommand = new RelayCommand(ApplyPhotoPlaque),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPhotoPlaqueDraft),
            CancelCommand = new RelayCommand(ClosePhotoPlaque),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPhotoPlaqueAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit bumps the finish request counter and hides the discard-draft
                // prompt if a panel is open.
                _plqFinishRequest++;
                if (_plqPanel is { } pending)
                {
                    pending.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePhotoPlaqueAsync),
            CorrectCommand = new RelayCommand<string>(CorrectPhotoPlaque)
        };
        foreach (var field in panel.Fields.Values)
        {
            field.IssueText = PhotoPlaqueFieldIssueText;
        }

        // Resolution is refreshed before the panel is published, and before the handlers below are
        // attached.
        panel.RefreshResolution();
        TemplateSettings = panel;
        _plqPanel = panel;
        // Output is allowed when no template edit is active, unless a photo plaque output is still
        // pending.
        _session.TemplateOutputEligibility = () =>
            (ActiveTemplateEdit?.CanOutput ?? true) && !PhotoPlaqueOutputPending;
        panel.FieldChanged += PhotoPlaqueFieldChanged;
        panel.DraftChanged += PhotoPlaqueDraftChanged;
        panel.EditEnded += PhotoPlaqueEditEnded;
        panel.PropertyChanged += PhotoPlaquePanelPropertyChanged;
        // RefreshLayout and the tab selection run after subscribing, so any PropertyChanged they
        // raise reaches PhotoPlaquePanelPropertyChanged; First throws if no tab is visible.
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsPhotoPlaqueOpen));

        if (existing is not null)
        {
            // Starting a build with the stored fingerprint and accepting and confirming the stored
            // instance makes the session begin from the saved result instead of a rebuild.
            var acceptedTicket = _plqEdit.BeginBuild(existing.InputFingerprint).Item1;
            _plqEdit.TryAccept(acceptedTicket, existing, true,
                new TemplateResultCapabilities(true, true));
            _plqEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName,
                existing.ResultVersion);
            RefreshPhotoPlaquePanel();
            UpdatePhotoPlaqueEligibility();
        }
        else
        {
            // Awaiting the first build means the method completes only after a new plaque has its
            // initial result.
            await RebuildPhotoPlaqueAsync(null, null);
        }

        // Viewport dimensions are refreshed on both the restore and the rebuild path.
        RefreshViewportDimensions();
    }
}
