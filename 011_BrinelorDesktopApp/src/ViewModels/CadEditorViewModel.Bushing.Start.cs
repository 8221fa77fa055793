/*
 * Opens the bushing template editor for a new or existing part set, and copies a committed bushing
 * part set. The start method applies its gates before it resets any _bshs field, then rebuilds the
 * per-session state, and runs the seed through the panel-value conversion. It then creates the
 * settings panel, wires its events and the output eligibility, and restores the stored result or
 * rebuilds. Copying checks only the edit's output state and committed result before copying and
 * opening the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD 编辑器的吊轴衬套模板编辑（bushing）：离场判门 → 万能设置面板 → 恢复或重算；面板拥有 <see cref="TemplateEditSession{TOutput}"/>，输出资格实时接到合成入口。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The attribute marks the method Windows-only for the platform-compatibility analyzer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task StartBushingCoreAsync(Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        // The edit is refused only when the lock block reports a read-only project and a part-set
        // block reason also exists. That reason is shown with the B-LOCKED-MEMBER code, with the
        // status flag set to true.
        if (existing is not null)
        {
            var lockBlock = _session.GetBushingLockBlock(existing.InstanceId);
            if (lockBlock is not null && lockBlock.ProjectReadOnly)
            {
                var project = _session.GetPartSetBlockReason(existing.InstanceId);
                if (project is not null)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(BushingArgumentText(project), "B-LOCKED-MEMBER")), true);
                    return;
                }
            }
        }
        // Opening the instance already being edited does nothing. For a new part set the
        // comparison is false, so the request goes on.
        if (_bshEdit is { } session && _bshPanel is not null && existing?.InstanceId == session.InstanceId)
            return;
        if (!await LeaveActiveTemplateAsync(BshT(existing is null ? "Design.Bushing.Target.New" : "Design.Bushing.Target.Edit")))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    BshT("Design.Bushing.Title")), true);
                return;
            }
            // IsAssemblyEditor is checked again after the assignment, so the start stops when the
            // mode did not actually change.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
                return;
        }
        // Cancellation is checked only here, after the awaited gates and before any state reset.
        token.ThrowIfCancellationRequested();

        // Seed precedence: an ordinal copy of the existing parameters, otherwise the initial
        // dictionary, otherwise the P01 preset.
        var seed = existing?.Parameters.ToDictionary(static pair => pair.Key, static pair => pair.Value,
            StringComparer.Ordinal) ?? initial ?? BushingTemplateDefinition.CreatePreset("P01");

        // 全新对话快照（不变式 #2）：上一对话遗留的下落保护、锁阻塞、校验线、诊断全部清空
        _bshBlocked = null;
        _bshLockBlock = null;
        _bshNote = null;
        _bshSwitchDraftNote = null;
        _bshFailure = null;
        _bshMembersNote = null;
        _bshFixes = null;
        _bshLastEvaluation = null;
        _bshDiagnostic = null;
        _bshAwait = null;
        _bshCandidate = null;
        _bshRegion = null;
        _bshName = existing?.SuiteName ?? _session.NextPartSetName(BshT("Design.Bushing.DefaultName"));
        _bshOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _bshResultVersion = existing?.ResultVersion ?? 1;
        // The item id of the "bushing" output is reused. A new part set, or one without that
        // output, gets a fresh Guid.
        _bshItemId = existing?.Output("bushing")?.ItemId ?? Guid.NewGuid();
        _bshLastFieldGroup = "bore";
        _bshEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId,
            ++_bshGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_bshEdit.InstanceId, _bshName,
                BshT("Design.Bushing.DefaultName"));
        _bshObservedDocument = _session.Document;
        _bshResult = existing;
        // The version base is the existing result, or null for a new part set.
        _bshVersionBase = existing;
        ResetBushingView();
        // The delta view is read from the seed's fit.deltaView entry and falls back to the "dia"
        // enum value when that entry is absent.
        _bshStoredDeltaView = seed.GetValueOrDefault("fit.deltaView")
            ?? new TemplateEnumValue("dia");
        _bshRadialRaw = null;
        _bshRadialNumber = null;
        // The prior input is computed from the converted panel values rather than from the raw
        // seed, so it matches what the panel is given.
        var panelValues = BushingPanelValues(seed);
        _bshPriorInput = BushingFromPanel(panelValues);

        var panel = new TemplateSettingsViewModel(BushingTemplateDefinition.Definition,
            BushingSettingsPresentation.Definition, panelValues, BushingResolveQuick)
        {
            Title = BshT("Design.Bushing.Title"), IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = static message => BushingArgument(message),
            RebuildCommand = new AsyncRelayCommand(() => RebuildBushingAsync(null, null)),
            ApplyCommand = new AsyncRelayCommand(ApplyBushingFromPanelAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardBushingDraft),
            CancelCommand = new RelayCommand(CloseBushing),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishBushingAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit increments the finish-request counter and hides the
                // discard-draft prompt.
                _bshFinishRequest++;
                if (_bshPanel is not null) _bshPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateBushingAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectBushing),
        };
        foreach (var entry in panel.Fields.Values)
            entry.IssueText = BushingFieldIssueText;
        panel.RefreshResolution();
        TemplateSettings = panel;
        _bshPanel = panel;
        // Eligibility follows only the active edit's CanOutput at query time, and is true when no
        // edit is active.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += BushingFieldChanged;
        panel.DraftChanged += BushingDraftChanged;
        panel.EditEnded += BushingEditEnded;
        panel.PropertyChanged += BushingPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsBushingOpen));

        // An existing part set is restored by accepting its stored result against its stored
        // fingerprint and marking it committed, with no rebuild.
        if (existing is not null)
        {
            // The null-forgiving operator only quiets the analyzer, because _bshEdit was assigned
            // above. The second tuple element is discarded.
            var (restoreTicket, _) = _bshEdit!.BeginBuild(existing.InputFingerprint);
            _bshEdit.TryAccept(restoreTicket, existing, true, new TemplateResultCapabilities(true, true));
            _bshEdit.ConfirmCommitted(existing);
            BshStatus(panel, "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshBushingPanel();
            UpdateBushingEligibility();
        }
        else
        {
            await RebuildBushingAsync(null, null);
        }
        RefreshViewportDimensions();
    }

    /// <summary>Copies the committed result and edits the copy (CableWinder form).</summary>
    private async Task DuplicateBushingAsync()
    {
        // Copying starts immediately with no lifecycle or batch gate. It needs an edit that can
        // output and a committed result.
        if (_bshEdit is not { CanOutput: true } || _bshEdit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(BshT("Design.Bushing.DefaultName")));
            await EditBushingAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BshF("Design.Bushing.Host.Copied", copy.SuiteName)), false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _bshPanel?.SetFailureStatus(ex, false);
        }
    }
}
