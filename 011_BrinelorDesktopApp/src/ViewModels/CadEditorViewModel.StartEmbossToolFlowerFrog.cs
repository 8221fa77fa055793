/*
 * Opens a template editing session for one of two part-set kinds: emboss tool or flower frog. Each
 * entry point works either from scratch or from an existing instance. Both first refuse read-only
 * instances, skip work when that instance is already open, ask the active template to leave, and
 * force the editor out of assembly mode. They then build the parameter dictionary, clear leftover
 * per-session state, and create a fresh TemplateEditSession under a bumped generation counter.
 * Next they wire a TemplateSettingsViewModel panel to this view model's commands and handlers. An
 * existing instance is restored as already committed without a rebuild, while a new one is rebuilt
 * at once; both paths finish by refreshing viewport dimensions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Importing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CadEditor 编辑会话 ViewModel：承载建模状态与领域逻辑。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Starts an emboss tool session. Pass existing to edit that instance, or null to create one;
    /// initial is used only when creating.
    /// </summary>
    private async Task StartEmbossToolCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        // 编辑他人零件必须在改变模板会话前返回；不能先进入 A'。
        if (existing is not null)
        {
            var blocked = _session.GetPartSetBlockReason(existing.InstanceId);
            // Only a block reason containing the read-only marker stops the edit here; any other
            // non-null reason lets the session open.
            if (blocked is not null && blocked.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                    PartSetBlockText(blocked, "B-LOCKED-MEMBER")));
                return;
            }
        }

        // Only an edit of the instance already open returns early. For a new request,
        // existing?.InstanceId is null, which never equals a Guid, so the session always proceeds
        // even if another new session is open.
        if (_emtEdit is not null && _emtPanel is not null &&
            existing?.InstanceId == _emtEdit.InstanceId) return;

        // If the active template refuses to leave, nothing has changed yet and the method returns.
        // The target label differs between create and edit.
        if (!await LeaveActiveTemplateAsync(EmtT(existing is null
                    ? "Design.EmbossTool.Target.New"
                    : "Design.EmbossTool.Target.Edit")))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    EmtT("Design.EmbossTool.Title")));
                return;
            }
            // Switches to the second editor mode. IsAssemblyEditor is checked again because the
            // switch may not take effect, and the session must not open inside the assembly
            // editor.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }

        // The last cancellation check before the session state is overwritten; once the reset
        // below starts there is no further check.
        token.ThrowIfCancellationRequested();
        // New instances start from preset P01. Existing ones use an ordinal-keyed copy, so panel
        // edits never touch existing.Parameters.
        Dictionary<string, TemplateParameterValue> current = existing is null
            ? EmbossToolTemplateDefinition.CreatePreset("P01")
            : existing.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
        // initial replaces the preset only when creating; for an existing instance it is ignored.
        if (existing is null && initial is not null)
            current = initial;
        EmbossToolTemplateDefinition.FillMissingSources(current);
        // 上一次创建/编辑残留的冻结态必须整体清掉，否则按“错误/阻塞”渲染这一次会话。
        _emtBlocked = null;
        _emtNote = null;
        _emtSwitchDraftNote = null;
        _emtFailure = null;
        _emtMembersNote = null;
        _emtFixes = null;
        _emtLastModel = null;
        _emtDiagnostic = null;

        // A new instance gets the session's next part-set name built from the default name. Origin
        // falls back to the platform origin and result version to 1.
        _emtName = existing?.SuiteName ?? _session.NextPartSetName(
            EmtT("Design.EmbossTool.DefaultName"));
        _emtOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _emtResultVersion = existing?.ResultVersion ?? 1;
        // Maps each output role to its item id. When creating, the map is empty, so new ids are
        // issued on build.
        _emtItemIds = existing?.Outputs.ToDictionary(
                o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        _emtLastFieldGroup = "shape";
        // The generation increments on every start, so each session instance carries a distinct
        // number.
        _emtEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_emtGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        // Automatic names are registered only for new instances; an edited instance keeps its
        // stored suite name.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(
                _emtEdit.InstanceId, _emtName!, EmtT("Design.EmbossTool.DefaultName"));
        // Records which document this session was opened against.
        _emtObservedDocument = _session.Document;
        _emtResult = existing;
        LoadEmbossToolResources(existing, false);
        ResetEmbossToolView();
        // A separate copy of the starting parameters, taken before the panel receives current.
        _emtPriorInput = current.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The panel's commands route back to the emboss tool handlers. IsApplied reflects whether
        // a stored result already exists.
        TemplateSettingsViewModel panel = new(
            EmbossToolTemplateDefinition.Definition,
            EmbossToolSettingsPresentation.Definition,
            current, EmbossToolResolveQuick)
        {
            Title = EmtT("Design.EmbossTool.Title"),
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = EmbossToolArgument,
            RebuildCommand = new AsyncRelayCommand(
                () => RebuildEmbossToolAsync()),
            ApplyCommand = new AsyncRelayCommand(
                ApplyEmbossToolAfterLifecycleAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardEmbossToolDraft),
            CancelCommand = new RelayCommand(CloseEmbossTool),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishEmbossToolAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continue editing bumps the finish-request counter and hides the discard-draft
                // prompt.
                _emtFinishRequest++;
                if (_emtPanel is { } continueEditingPanel)
                    continueEditingPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateEmbossToolAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectEmbossTool)
        };
        // Per-field issue text is installed before the first RefreshResolution, so that resolution
        // already uses it.
        foreach (TemplateSettingsFieldViewModel field in panel.Fields.Values)
            field.IssueText = EmbossToolFieldIssueText;
        panel.RefreshResolution();
        TemplateSettings = panel;
        _emtPanel = panel;
        // Output requires the active edit to allow output and no emboss output to be pending. With
        // no active edit, only the pending flag decides.
        _session.TemplateOutputEligibility = () =>
            (ActiveTemplateEdit?.CanOutput ?? true) && !EmbossToolOutputPending;
        // Handlers are attached only after the panel is stored in _emtPanel and TemplateSettings.
        panel.FieldChanged += EmbossToolFieldChanged;
        panel.DraftChanged += EmbossToolDraftChanged;
        panel.EditEnded += EmbossToolEditEnded;
        panel.PropertyChanged += EmbossToolPanelPropertyChanged;
        panel.RefreshLayout();
        // First() requires RefreshLayout to have produced at least one visible tab.
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsEmbossToolOpen));
        if (existing is not null)
        {
            // Restores without a rebuild. A build is begun with the stored input fingerprint, and
            // the stored instance is accepted as its result and confirmed as committed, so the
            // session starts matching the document.
            var ticket = _emtEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _emtEdit.TryAccept(
                ticket, existing, true, new TemplateResultCapabilities(true, true));
            _emtEdit.ConfirmCommitted(existing);
            EmtStatus(panel, "Template.Host.Restored",
                existing.SuiteName, existing.ResultVersion);
            RefreshEmbossToolPanel();
            UpdateEmbossToolEligibility();
        }
        else
        {
            // A new instance has no stored result, so geometry is built immediately from the
            // preset or the initial parameters.
            await RebuildEmbossToolAsync();
        }
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Starts a flower frog session with the same sequence as the emboss tool. It differs in taking
    /// an optional role to focus, using preset F24-A and CadTexts labels, loading no resources, and
    /// gating output only on CanOutput.
    /// </summary>
    private async Task StartFlowerFrogCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blocked = _session.GetPartSetBlockReason(existing.InstanceId);
            if (blocked is not null && blocked.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                    PartSetBlockText(blocked, "B-LOCKED-MEMBER")));
                return;
            }
        }

        if (_ffgEdit is not null && _ffgPanel is not null &&
            existing?.InstanceId == _ffgEdit.InstanceId)
        {
            // When this instance is already open, only the requested role is focused.
            if (role is not null)
                FocusFlowerFrogRole(role);
            return;
        }
        if (!await LeaveActiveTemplateAsync(
                CadTexts[existing is null
                    ? "Template.Host.Target.NewFlowerFrog"
                    : "Template.Host.Target.EditFlowerFrog"]))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.FlowerFrog"]));
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // The last cancellation check before this session's state is reset.
        token.ThrowIfCancellationRequested();
        Dictionary<string, TemplateParameterValue> current = existing is null
            ? FlowerFrogTemplateDefinition.CreatePreset("F24-A")
            : existing.Parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (existing is null && initial is not null)
            current = initial;
        FlowerFrogTemplateDefinition.FillMissingSources(current);
        _ffgBlocked = null;
        _ffgNote = null;
        _ffgSwitchDraftNote = null;
        _ffgFailure = null;
        _ffgMembersNote = null;
        _ffgFixes = null;
        _ffgLastModel = null;
        _ffgDiagnostic = null;

        _ffgName = existing?.SuiteName ?? _session.NextPartSetName(
            CadTexts["Template.DefaultName.FlowerFrog"]);
        _ffgOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _ffgResultVersion = existing?.ResultVersion ?? 1;
        _ffgItemIds = existing?.Outputs.ToDictionary(
                o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // The focus role must be one of the instance's output roles, otherwise "body" is used.
        // Example: role "leg" with ids only for "body" and "ring" gives "body". A new instance has
        // no ids, so it always focuses "body".
        _ffgFocusRole = role is not null &&
            _ffgItemIds.ContainsKey(role)
            ? role : "body";
        _ffgLastFieldGroup = "overall";
        // The flower frog generation counter is separate from the emboss tool counter.
        _ffgEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_ffgGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(
                _ffgEdit.InstanceId, _ffgName, CadTexts["Template.DefaultName.FlowerFrog"]);
        _ffgObservedDocument = _session.Document;
        _ffgResult = existing;
        ResetFlowerFrogView();
        // Starting parameters are copied before the panel receives current.
        _ffgPriorInput = current.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        TemplateSettingsViewModel panel = new(
            FlowerFrogTemplateDefinition.Definition,
            FlowerFrogSettingsPresentation.Definition,
            current, FlowerFrogResolveQuick)
        {
            Title = CadTexts["Template.Title.FlowerFrog"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = FlowerFrogArgument,
            RebuildCommand = new AsyncRelayCommand(
                () => RebuildFlowerFrogAsync()),
            ApplyCommand = new RelayCommand(ApplyFlowerFrog),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardFlowerFrogDraft),
            CancelCommand = new RelayCommand(CloseFlowerFrog),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishFlowerFrogAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _ffgFinishRequest++;
                if (_ffgPanel is { } continueEditingPanel)
                    continueEditingPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateFlowerFrogAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectFlowerFrog)
        };
        foreach (TemplateSettingsFieldViewModel field in panel.Fields.Values)
            field.IssueText = FlowerFrogFieldIssueText;
        panel.RefreshResolution();
        TemplateSettings = panel;
        _ffgPanel = panel;
        // Unlike the emboss tool, no pending-output flag is checked; with no active edit, output
        // is allowed.
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += FlowerFrogFieldChanged;
        panel.DraftChanged += FlowerFrogDraftChanged;
        panel.EditEnded += FlowerFrogEditEnded;
        panel.PropertyChanged += FlowerFrogPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsFlowerFrogOpen));
        if (existing is not null)
        {
            // Restores the stored result as committed with its fingerprint, avoiding a rebuild.
            var ticket = _ffgEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _ffgEdit.TryAccept(
                ticket, existing, true, new TemplateResultCapabilities(true, true));
            _ffgEdit.ConfirmCommitted(existing);
            // The restored status is set directly on the panel, naming the suite and its result
            // version.
            panel.SetStatusResource(
                "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshFlowerFrogPanel();
            UpdateFlowerFrogEligibility();
        }
        else
        {
            // New instances are built immediately.
            await RebuildFlowerFrogAsync();
        }
        RefreshViewportDimensions();
    }
}
