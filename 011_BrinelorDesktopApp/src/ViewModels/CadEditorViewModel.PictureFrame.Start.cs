/*
 * Opens the picture frame template editor, either for a new part set or for an existing stored
 * instance. After the guards for read-only members, an already-open instance, leaving the active
 * template and leaving assembly editing, it clears the _pfr state and records the starting
 * role-to-item map. It then creates a TemplateEditSession with a new generation and a
 * TemplateSettingsViewModel panel whose commands and event handlers route back to the PictureFrame
 * members. An existing instance is restored as an accepted, committed result, while a new one is
 * built at once through RebuildPictureFrameAsync.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Geometry = TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
private async Task StartPictureFrameCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        System.Threading.CancellationToken token)
    {
        if (existing is not null)
        {
            var memberBlock = _session.GetPartSetBlockReason(existing.InstanceId);
            // A null reason compares unequal to true, so only a reason containing this marker text
            // blocks the edit; other reasons do not stop it.
            if (memberBlock?.Contains("只读", StringComparison.Ordinal) == true)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(memberBlock,
                    "B-LOCKED-MEMBER")), false);
                return;
            }
        }

        // Reopening the instance that is already being edited keeps the session and draft and at
        // most moves focus; a new frame never matches, because a null id differs from any Guid.
        if (_pfrEdit is not null && _pfrPanel is not null &&
            existing?.InstanceId == _pfrEdit.InstanceId)
        {
            if (role is not null)
            {
                FocusPictureFrameRole(role);
            }

            return;
        }

        // If the active template refuses to leave, the start ends here with the _pfr state
        // untouched.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
                ? "Template.Host.Target.NewPictureFrame"
                : "Template.Host.Target.EditPictureFrame"]))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.PictureFrame"]), false);
                return;
            }

            // The second check returns if the assembly editor stays active after the mode option
            // is set.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // After this point the token is not checked again, so a started setup runs through to the
        // end.
        token.ThrowIfCancellationRequested();
        // 恢复捕获的参数原样；缺字段才补默认。
        Dictionary<string, TemplateParameterValue> input = existing?.Parameters.ToDictionary(
                                                               p => p.Key, p => p.Value, StringComparer.Ordinal)
                                                           ?? initial
                                                           ?? PictureFrameTemplateDefinition.CreatePreset(
                                                               "F25-A");
        // Missing sources are filled in place on whichever dictionary was chosen, which is the
        // caller's own initial dictionary when there is no stored instance or copy.
        PictureFrameTemplateDefinition.FillMissingSources(input);
        // Leftover notes, fixes and the last model from an earlier frame session are cleared.
        _pfrBlocked = null;
        _pfrNote = null;
        _pfrSwitchDraftNote = null;
        _pfrFailure = null;
        _pfrMembersNote = null;
        _pfrFixes = null;
        _pfrLastModel = null;
        _pfrDiagnostic = null;
        _pfrName = existing?.SuiteName ?? _session.NextPartSetName(
            CadTexts["Template.DefaultName.PictureFrame"]);
        _pfrOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _pfrResultVersion = existing?.ResultVersion ?? 1;
        // Duplicate roles among the outputs would make ToDictionary throw; for a new frame the map
        // starts empty.
        _pfrItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
                      ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // A separate copy of the item ids is kept as they were at start, so later changes to
        // _pfrItemIds do not alter it.
        _pfrStartIds = new Dictionary<string, Guid>(_pfrItemIds, StringComparer.Ordinal);
        // A role without an item id, for instance any role on a new frame, falls back to focusing
        // "frame".
        _pfrFocusRole = role is not null && _pfrItemIds.ContainsKey(role) ? role : "frame";
        _pfrLastFieldGroup = "overall";
        // Pre-incrementing _pfrGeneration gives this session a higher number than any earlier one,
        // and a new frame gets a fresh Guid as its instance id.
        _pfrEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_pfrGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // The generated default name is registered as automatic only for a new frame.
            _session.RegisterAutomaticTemplateName(
                _pfrEdit.InstanceId,
                _pfrName,
                CadTexts["Template.DefaultName.PictureFrame"]);
        }

        _pfrObservedDocument = _session.Document;
        _pfrResult = existing;
        ResetPictureFrameView();
        // The prior input copy is taken after defaults are filled and is independent of the
        // dictionary given to the panel.
        _pfrPriorInput = input.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(
                PictureFrameTemplateDefinition.Definition,
                PictureFrameSettingsPresentation.Definition,
                input,
                PictureFrameResolveQuick)
        {
            Title = CadTexts["Template.Title.PictureFrame"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = PictureFrameArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPictureFrameAsync(null, null)),
            ApplyCommand = new RelayCommand(ApplyPictureFrame),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPictureFrameDraft),
            CancelCommand = new RelayCommand(ClosePictureFrame),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPictureFrameAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit increments the finish request counter and hides the
                // discard-draft prompt on the open panel.
                _pfrFinishRequest++;
                if (_pfrPanel is { } pending)
                {
                    pending.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePictureFrameAsync),
            CorrectCommand = new RelayCommand<string>(CorrectPictureFrame)
        };
        foreach (var field in panel.Fields.Values)
        {
            field.IssueText = PictureFrameFieldIssueText;
        }

        // The panel is resolved and published before its handlers are attached; RefreshLayout and
        // the tab selection come after, so their change events reach the handlers.
        panel.RefreshResolution();
        TemplateSettings = panel;
        _pfrPanel = panel;
        // With no active template edit, output is allowed; otherwise the active edit's CanOutput
        // decides.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += PictureFrameFieldChanged;
        panel.DraftChanged += PictureFrameDraftChanged;
        panel.EditEnded += PictureFrameEditEnded;
        panel.PropertyChanged += PictureFramePanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsPictureFrameOpen));

        if (existing is not null)
        {
            // The stored fingerprint opens a build whose ticket accepts the stored instance, which
            // is then confirmed as committed, so restoring needs no rebuild.
            var acceptedTicket = _pfrEdit.BeginBuild(existing.InputFingerprint).Item1;
            _pfrEdit.TryAccept(acceptedTicket, existing, true,
                new TemplateResultCapabilities(true, true));
            _pfrEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName,
                existing.ResultVersion);
            RefreshPictureFramePanel();
            UpdatePictureFrameEligibility();
        }
        else
        {
            // A new frame is built before the method returns, so the panel opens with a first
            // result or its failure state.
            await RebuildPictureFrameAsync(null, null);
        }

        // The viewport dimensions are refreshed after either path has set the result.
        RefreshViewportDimensions();
    }
}
