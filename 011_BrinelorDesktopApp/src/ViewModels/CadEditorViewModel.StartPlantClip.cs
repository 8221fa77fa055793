/*
 * Opens the plant-clip template editor, either as a new draft or by restoring a saved instance for
 * editing. Guards run first: a read-only block, reopening the instance already being edited,
 * leaving the active template, and switching out of assembly mode. Only after them is any state
 * touched. The method then chooses parameter values, resets every per-edit _pcl field, and starts
 * an edit session under a new generation. It builds a settings panel wired to this class's
 * commands and handlers. Finally it either marks the saved result as committed or runs a first
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>新建或编辑插入灯主料模板实例。existing 为空时新建；否则恢复已保存结果进入编辑。</summary>
    private async Task StartPlantClipCoreAsync(Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing, string? role, CancellationToken token)
    {
        // Only block reasons whose text contains the read-only marker stop here; other block
        // reasons let editing continue.
        if (existing != null && _session.GetPartSetBlockReason(existing.InstanceId) is string blockReason
            && blockReason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                PartSetBlockText(blockReason, "B-LOCKED-MEMBER")), false);
            // Returning before LeaveActiveTemplateAsync leaves the current template and its draft
            // untouched.
            return;
        }

        // 里程 A：重复选择当前模板或再次打开模板命令，不得创建第二实例。
        // 设计目标是让命令保持幂等，而不是把打开动作变成“另存为实例”。
        if (_pclEdit != null && _pclPanel is not null
            && existing?.InstanceId == _pclEdit.InstanceId)
        {
            // Reopening the instance already under edit only moves focus, so no second session or
            // panel is created.
            if (role is not null)
            {
                FocusPlantClipRole(role);
            }
            return;
        }

        // 里程 A / G：先离开当前模板（含未保存修改的处理），再建立新草稿。
        if (!await LeaveActiveTemplateAsync(CadTexts[existing == null
                ? "Template.Host.Target.NewPlantClip"
                : "Template.Host.Target.EditPlantClip"]))
        {
            // When leaving the current template reports false, the method stops and keeps the
            // current editor as it is.
            return;
        }

        // 装配编辑器中须先切回模板模式；无法切换时提示忙碌。
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.PlantClip"]), false);
                return;
            }

            // The mode setter may refuse the switch, so IsAssemblyEditor is checked again and the
            // method gives up if it is still set.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // 取消后不得覆盖新命令写入的状态。
        token.ThrowIfCancellationRequested();
        // 里程 A / J：编辑值必须来自当前项目引用的模板实例参数快照，而不是最近一次预设。
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? PlantClipTemplateDefinition.CreatePreset("F23-A");
        // When the caller's initial dictionary is chosen, it is filled in place rather than
        // copied.
        PlantClipTemplateDefinition.FillMissingSources(values);
        // 清空上一次编辑遗留的状态。
        _pclBlocked = null; _pclNote = null; _pclSwitchDraftNote = null;
        _pclFailure = null; _pclMembersNote = null;
        _pclFixes = null; _pclLastModel = null;
        _pclDiagnostic = null;
        _pclName = existing?.SuiteName
            ?? _session.NextPartSetName(CadTexts["Template.DefaultName.PlantClip"]);
        _pclOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new instance starts at result version 1.
        _pclResultVersion = existing?.ResultVersion ?? 1;
        _pclItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // 从对象树进入时保持目标主料；未知角色回到主体。
        // 每次打开都构建新会话，避免旧草稿或旧未应用实例继续输出。
        _pclFocusRole = role is not null && _pclItemIds.ContainsKey(role) ? role : "body";
        _pclLastFieldGroup = "overall";
        // build generation 与编辑生命周期同一代，快速构建时只接受最新草稿。
        _pclEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_pclGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        // Only new instances get an automatic name registered; existing ones keep their stored
        // SuiteName.
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(_pclEdit.InstanceId, _pclName,
                CadTexts["Template.DefaultName.PlantClip"]);
        }
        _pclObservedDocument = _session.Document;
        _pclResult = existing;
        ResetPlantClipView();
        // Keeps a separate copy of the input as it stood when editing began.
        _pclPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(
            PlantClipTemplateDefinition.Definition, PlantClipSettingsPresentation.Definition, values,
            PlantClipResolveQuick)
        {
            Title = CadTexts["Template.Title.PlantClip"],
            IsApplied = existing != null,
            ShowsIssueSummary = false,
            ArgumentFallback = PlantClipArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPlantClipAsync()),
            ApplyCommand = new RelayCommand(ApplyPlantClip),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPlantClipDraft),
            CancelCommand = new RelayCommand(ClosePlantClip),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPlantClipAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // 递增完成请求序号（用于废弃已在飞中任务）。
                _pclFinishRequest++;
                // 关闭丢弃确认提示，保留草稿与编辑器。
                if (_pclPanel is { } q) q.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePlantClipAsync),
            CorrectCommand = new RelayCommand<string?>(id => { CorrectPlantClip(id); })
        };
        TemplateSettings = panel; _pclPanel = panel;
        // The session asks this delegate whether template output is allowed; with no active edit
        // it answers true.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += PlantClipFieldChanged;
        panel.DraftChanged += PlantClipDraftChanged;
        panel.EditEnded += PlantClipEditEnded;
        panel.PropertyChanged += PlantClipPanelPropertyChanged;
        panel.RefreshLayout();
        // RefreshLayout runs first so VisibleTabs is populated before the first tab is selected;
        // First throws if no tab is visible.
        panel.SelectedTab = panel.VisibleTabs.First();
        FillPlantClipStyleChoices(panel);
        OnPropertyChanged(nameof(IsPlantClipOpen));
        if (existing is not null)
        {
            // The saved result is accepted under its stored fingerprint and confirmed as
            // committed, so editing resumes from it without a rebuild.
            var ticket = _pclEdit.BeginBuild(existing.InputFingerprint).Item1;
            _pclEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _pclEdit.ConfirmCommitted(existing); panel.SetStatusResource("Template.Host.Restored",
                existing.SuiteName, existing.ResultVersion);
            RefreshPlantClipPanel();
            UpdatePlantClipEligibility();
        }
        else await RebuildPlantClipAsync();
        // Runs after either path, once the panel and result are in place.
        RefreshViewportDimensions();
    }
}
