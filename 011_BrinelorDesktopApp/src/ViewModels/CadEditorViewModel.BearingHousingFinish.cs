/*
 * Hosts the bearing-housing template session inside the CAD editor. It covers reloading a
 * committed instance, finishing or closing the edit, applying "set:" corrections, and deciding
 * whether output may go ahead. The methods share the _brh* fields: _brhEdit tracks draft, build
 * and commit state, _brhPanel is the settings panel, and the rest cache tickets, failures, lock
 * blocks, item ids and the last result. Finish waits for queued steps, rebuilds if the current
 * result is unusable, applies if not yet applied, then closes. Close cancels pending work, unhooks
 * panel events and clears the cached fields.
 */
#nullable enable

using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Core.Models;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 平台零件族模板（轴承座）的宿主：持有当前草稿配置与稳定预览，输出/切片只读已提交结果。
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Makes an already committed instance the session's state without running geometry. The
    /// pending delay is cancelled first so a debounced build cannot run on the old values. Drafts
    /// are then discarded with _brhUpdating set, and the finally block clears that flag even if a
    /// discard throws.
    /// </summary>
    private void ReloadBearingHousingFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_brhEdit is not { } edit || _brhPanel is not { } vm) return;
        _brhDelay?.Cancel();
        edit.Invalidate();
        SetBearingHousingWholeValues(instance.Parameters);
        _brhUpdating = true;
        try { foreach (var field in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(field); vm.DiscardDraft(field); } }
        finally { _brhUpdating = false; }
        // A ticket is opened from the instance's own fingerprint and the instance is accepted at
        // once as its result. The edit therefore sees it as built and committed.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _brhResult = instance;
        _brhResultVersion = instance.ResultVersion;
        // Item ids are keyed by output role with ordinal comparison. ToDictionary throws if two
        // outputs share a role.
        _brhItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        _brhCandidate = null;
        _brhTicket = null;
        _brhBlocked = null;
        _brhFailure = null;
        _brhDiagnostic = null;
        _brhAwait = null;
        _brhLockBlock = null;
        // The prior input is taken after the values are written, so later step changes compare
        // against the reloaded state.
        _brhPriorInput = BearingHousingValues();
        NormalizeBearingHousingView();
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        BrhStatus(vm, statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        UpdateBearingHousingEligibility();
        RefreshBearingHousingPanel();
        RefreshViewportDimensions();
    }

    /// <summary>校验包持有线只认<b>数据就绪</b>，轴承座的几何就绪是更强的条件。</summary>
    private string? BearingHousingReadinessReason(Guid instanceId)
    {
        // Null here means no bearing-housing reason applies: either no session or another
        // instance. For this instance, a reason is returned only while the edit cannot output.
        if (_brhEdit is not { } edit || edit.InstanceId != instanceId) return null;
        return edit.CanOutput ? null : CadTexts.Format("Template.Host.NotReadyReason", _brhName);
    }

    /// <summary>撤销/重做前收回未提交草稿：选择继续修正则中止历史操作，确认丢弃则回到已提交结果后继续。</summary>
    private async Task<bool> ConfirmBearingHousingDraftBeforeHistoryAsync(bool undo)
    {
        // Only an applied edit with an unoutputtable draft and a committed result needs a choice.
        // In every other case the undo or redo proceeds by returning true.
        if (_brhEdit is not { IsApplied: true, CanOutput: false } edit || edit.Committed is not { } committed
            || _brhPanel is not { } vm) return true;
        // The build is stopped before asking, so it cannot finish while the dialog is open.
        StopBearingHousingBuildForAsk(edit);
        var choice = await AskBearingHousingAsync(
            BrhT("Design.BearingHousing.PendingTitle"),
            CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo" : "Template.Host.HistoryBody.Redo",
                _brhName, committed.ResultVersion),
            "continue", CadTexts["Template.Host.ContinueFix"],
            [(undo ? "discard-undo" : "discard-redo", CadTexts[undo ? "Template.Host.HistoryDiscard.Undo" : "Template.Host.HistoryDiscard.Redo"], "danger")]);
        // Any answer other than the discard option aborts the history step, including "continue"
        // or closing the dialog. It also aborts if the session was replaced during the await.
        if ((choice is not ("discard-undo" or "discard-redo")) || edit != _brhEdit) return false;
        RevertBearingHousingToCommitted();
        return true;
    }

    /// <summary>收起：已生成结果收起后仍作为文档唯一对象存在，切片/输出照常。</summary>
    private async Task FinishBearingHousingAsync()
    {
        if (_brhEdit is not { } edit || _brhPanel is not { } vm) return;
        // The loop re-checks after each await because finishing one queued step may leave another
        // pending. It exits early if the edit or panel was swapped meanwhile.
        while (_brhStepQueue is { IsCompleted: false } pending)
        {
            await pending;
            if (edit != _brhEdit || vm != _brhPanel) return;
        }
        // Draft errors block finishing. Focus moves to the first key the dictionary yields.
        if (edit.DraftErrors.Count > 0)
        {
            BearingHousingLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The lock is checked only when applied values differ from the committed input. The block
        // is kept in _brhLockBlock so the output block reason can report it.
        if (edit.IsApplied && edit.Committed is { } committedInput
            && !BearingHousingSameInput(BearingHousingValues(), committedInput)
            && _session.GetBearingHousingLockBlock(edit.InstanceId,
                BearingHousingParameterResolver.Members(BearingHousingValues())) is { } editLock)
        {
            _brhLockBlock = editLock;
            await ShowBearingHousingLockBlockAsync(editLock, BearingHousingLockTrigger.Finish);
            RefreshBearingHousingPanel();
            return;
        }
        // CloseBearingHousing increments _brhFinishRequest, so a later finish or a close makes
        // this request stale. The revision snapshot detects edits made during the rebuild.
        var request = ++_brhFinishRequest;
        var revision = edit.Revision;

        // Error location is requested only for the duration of the rebuild. The finally block
        // cancels it even when the rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildBearingHousingAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _brhFinishRequest || edit != _brhEdit || edit.Revision != revision) return;
        // A rebuild that left no usable result because of a lock shows the lock dialog instead of
        // ending silently.
        if (!edit.CanUseCurrentResult && _brhLockBlock is { } blocked)
        {
            await ShowBearingHousingLockBlockAsync(blocked, BearingHousingLockTrigger.Finish);
            return;
        }
        if (!edit.CanUseCurrentResult) return;
        // 沿用路径会把新数值原样写进已签名版本，动之前先取用户同意
        if (edit.IsApplied && _brhAwait is { } awaiting && edit.Candidate == awaiting.Item1.Instance)
        {
            // A refusal, a replaced session, or a result that is no longer outputtable leaves the
            // session open.
            if (!await ConfirmBearingHousingMigrationAsync("edit", awaiting.Item3) || edit != _brhEdit || !edit.CanOutput)
            {
                return;
            }
        }

        // An unapplied edit must refresh its preview candidate successfully before
        // ApplyBearingHousing runs.
        if (!edit.IsApplied && (!await RefreshBearingHousingPreviewCandidateAsync(edit) || edit != _brhEdit)) return;
        if (!edit.IsApplied) ApplyBearingHousing();
        if (edit.CanOutput)
        {
            // The note and the migration flag are read before CloseBearingHousing, which clears
            // _brhMembersNote and disposes the edit.
            var note = _brhMembersNote;
            var migrationPending = edit.Committed is { } doneInput && BearingHousingNeedsMigration(BearingHousingIdentityOf(doneInput));
            CloseBearingHousing();
            // 身份确认待办优先于成员变动提示
            if (migrationPending) SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(BrhT("Design.BearingHousing.Identity.UnchangedPending")), true);
            else if (note != null) SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(note()), true);
        }
    }

    /// <summary>把焦点落到本包字段并切到它所属的分组。</summary>
    private void BearingHousingLocate(string field)
    {
        // The tab is captured before LocateError so a tab switch can be detected.
        if (_brhPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        var tab = vm.SelectedTab;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshBearingHousingPanel();
        // After a tab switch, focus is posted at ContextIdle so the new tab's fields exist.
        // Setting null first forces a change notification even when the same id was already
        // focused.
        if (!ReferenceEquals(tab, vm.SelectedTab))
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The panel may have closed or changed before the posted callback runs.
                if (!ReferenceEquals(vm, _brhPanel) || !vm.Fields.ContainsKey(field)) return;
                vm.FocusedFieldId = null;
                vm.FocusedFieldId = field;
            }, DispatcherPriority.ContextIdle);
        }
    }

    /// <summary>本地修正点回到字段：只切面板与保留焦点，绝不查资料库、不写草稿、不成结果。</summary>
    private Task CorrectBearingHousingLocateAsync(string field)
    {
        BearingHousingLocate(field);
        return Task.CompletedTask;
    }

    private Task CorrectBearingHousingIssueAsync(BearingHousingIssue issue)
    {
        LocateBearingHousingIssue(issue);
        return Task.CompletedTask;
    }

    internal void LocateBearingHousingIssue(BearingHousingIssue issue)
    {
        // A named field that is visible gets field focus. Otherwise the issue's tab and group are
        // revealed instead.
        if (_brhPanel is not { } vm) return;
        var (tabId, groupRef) = issue.Place;
        if (issue.Field is { Length: > 0 } field && vm.Fields.TryGetValue(field, out var fieldVm) && fieldVm.IsVisible)
        {
            BearingHousingLocate(field);
            return;
        }
        RefreshBearingHousingPanel();
        RevealBearingHousingGroup(tabId, groupRef);
    }


    /// <summary>按 <c>set:</c> 修正动作改写参数，清掉受影响字段的草稿错误后作为一步修改提交。</summary>
    private void CorrectBearingHousing(string action)
    {
        // Only parameters whose value actually changed (by Equals) lose their draft errors. The
        // step is recorded against the values from before the click. Parsing or format errors
        // surface as a failure status and leave the values untouched.
        if (action is null || _brhPanel is not { } vm || _brhEdit is not { } edit) return;
        try
        {
            var clickBefore = BearingHousingValues();
            var corrected = BearingHousingCorrect(clickBefore, action);
            var affected = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _brhUpdating = true;
            try
            {
                foreach (var changed in affected.Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(changed);
                    vm.DiscardDraft(changed);
                }
            }
            finally
            {
                _brhUpdating = false;
            }
            SetBearingHousingValues(corrected);
            BearingHousingStepChanged("correction", clickBefore);
            return;
        }
        catch (Exception error) when (error is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(error, false);
        }
    }

    /// <summary>
    /// Returns a copy of values with each "set:" pair applied, and the input dictionary is not
    /// modified. For example, "set:p=2.5;q=true" sets number p to 2.5 (invariant culture) and
    /// boolean q to true. Any boolean text other than exactly "true" gives false. Text values are
    /// URL-unescaped. Unknown ids or prefixes throw, and "set:" alone returns an unchanged copy.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> BearingHousingCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未知的修正动作。");
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // set: 的载荷是 参数ID=值，以 ; 分隔
        foreach (var pair in action["set:".Length..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is limited to two parts, so a value may itself contain '='.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) throw new FormatException("修正动作格式无效。");
            var kind = BearingHousingTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == kv[0])?.Kind
                ?? throw new FormatException("修正动作参数无效。");
            result[kv[0]] = kind switch
            {
                TemplateParameterKind.Number => new TemplateNumberValue(double.Parse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateParameterKind.Enum => new TemplateEnumValue(kv[1]),
                TemplateParameterKind.Boolean => new TemplateBooleanValue(kv[1] == "true"),
                TemplateParameterKind.Text => new TemplateTextValue(Uri.UnescapeDataString(kv[1])),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
        }
        return result;
    }

    /// <summary>
    /// Tears down the whole session. Counters are bumped so in-flight finish or confirmation work
    /// sees itself as stale. Event handlers are removed before the panel is disposed.
    /// </summary>
    private void CloseBearingHousing()
    {
        if (_brhEdit != null) _session.ForgetAutomaticTemplateName(_brhEdit.InstanceId);
        _brhFinishRequest++;
        _brhFailure = null;
        _brhQueuedSteps.Clear();
        _brhStepQueue = null;
        _brhDeferredDrafts.Clear();
        _brhLastStepStructural = false;
        // The delay source is both cancelled and disposed. The evaluation and fix sources are only
        // cancelled before being dropped.
        _brhDelay?.Cancel();
        _brhDelay?.Dispose();
        _brhDelay = null;
        _brhEvalCancel?.Cancel();
        _brhEvalCancel = null;
        _brhEvalKey = null;
        _brhFixCancel?.Cancel();
        _brhFixCancel = null;
        _brhConfirmSerial++;
        _brhConfirming = false;
        // A confirmation dialog still open is cancelled so it cannot act on a closed session.
        if (_brhConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _brhConfirmTask = null;
        EndBearingHousingLockSession();
        _brhEdit?.Dispose();
        _brhEdit = null;
        if (_brhPanel is { } vm)
        {
            vm.FieldChanged -= BearingHousingFieldChanged;
            vm.DraftChanged -= BearingHousingDraftChanged;
            vm.EditEnded -= BearingHousingEditEnded;
            vm.PropertyChanged -= BearingHousingPanelPropertyChanged;
            vm.Dispose();
        }
        // TemplateSettings is cleared only if it still points at this panel, leaving any other
        // template's panel in place.
        if (ReferenceEquals(TemplateSettings, _brhPanel)) TemplateSettings = null;
        _brhPanel = null;
        _brhCandidate = null;
        _brhTicket = null;
        _brhResult = null;
        _brhPriorInput = null;
        _brhMembersNote = null;
        _brhLockBlock = null;
        _brhBlocked = null;
        _brhLastEvaluation = null;
        _brhFixes = null;
        _brhDiagnostic = null;
        _brhAwait = null;
        _brhExtras = new(StringComparer.Ordinal);
        _brhVersionBase = null;
        ResetBearingHousingView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsBearingHousingOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>用草稿资格刷新输出/应用按钮；草稿不可输出时作废输出快照并让待确认的输出预览失效。</summary>
    private void UpdateBearingHousingEligibility()
    {
        if (_brhEdit is { CanOutput: false })
        {
            // 通行资格变化后已排队的草图编号不能再并入输出用的应用快照
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            // An open output preview stays valid only if its selected items still pass
            // EnsureSelectedTemplateDraftAllowed. An empty id list, or an
            // InvalidOperationException from the check, marks the preview stale and disables
            // confirmation.
            if (IsCadOutputPreviewOpen)
            {
                var stale = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        stale = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_brhPanel is { } vm && _brhEdit is { } edit)
        {
            // Apply needs a usable current result. Finish is also allowed when the panel says
            // finishing after the build is possible.
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            var finishOnBuilt = vm.CanFinishAfterBuild(edit);
            vm.CanFinish = vm.CanApply || finishOnBuilt;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            RefreshBearingHousingFooter(vm);
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsBearingHousingOpen));
        OnPropertyChanged(nameof(IsBearingHousingSaved));
    }

    private bool IsBearingHousingSessionMember(Guid itemId)
    {
        if (_brhEdit is not { } edit) return false;
        var committed = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Membership counts either the committed instance's outputs or the session's own item ids,
        // so draft outputs not yet committed also match.
        return committed?.Outputs.Any(o => o.ItemId == itemId) == true || _brhItemIds.ContainsValue(itemId);
    }

    /// <summary>未有通行结果时，会话内成员也不放行；给失败字段、异常与语义修正的本地入口。</summary>
    private TemplateOutputBlock? BearingHousingOutputBlock(Guid itemId)
    {
        // Returns no block when the edit can output or the item is not a session member. Otherwise
        // the reason is chosen in this order: nothing saved, draft errors, lock block, build
        // failure, then building or not generated.
        if (_brhEdit is not { } edit || _brhPanel is null || edit.CanOutput) return null;
        if (!IsBearingHousingSessionMember(itemId)) return null;
        var source = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _brhName;
        string reason;
        var fieldBacked = false;
        var draftErrors = edit.DraftErrors.Select(d => KeyValuePair.Create(d.Key, d.Value)).ToArray();
        if (edit.Committed is null || source is null)
        {
            reason = BrhT("Design.BearingHousing.Host.OutputNoSaved");
        }
        else if (draftErrors.Length > 0)
        {
            reason = TemplateDraftCauses(_brhPanel, draftErrors);
            fieldBacked = true;
        }
        else if (_brhLockBlock is { } lockBlock)
        {
            reason = BearingHousingArgumentText(lockBlock.Message);
        }
        else
        {
            if (edit.State == TemplateEditState.Invalid && _brhFailure is { } failure)
            {
                reason = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_brhPanel, failure.Item1), TemplateTrimSentence(failure.Item2())));
                // Field-backed is set only when the failure names a field, so only then is the
                // block tied to a field.
                fieldBacked = failure.Item1 != null;
            }
            else reason = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        }
        return TemplateOutputBlockFor(itemId, label, "BearingHousing", edit.Committed?.ResultVersion,
            reason, reason, fieldBacked);
    }

    /// <summary>定位输出问题：依次取草稿错误字段、失败字段、首个几何问题所属字段（只切面板，不触发网络）。
    /// 不属于本会话时返回 false 维持通用回退。</summary>
    private bool LocateBearingHousingOutputProblem(Guid itemId)
    {
        // Returns true for any session item even when no field is found, which keeps the generic
        // fallback from running. The field is taken in order from the first draft error, the
        // failure field when invalid, or the first evaluation error's field.
        if (_brhEdit is not { } edit || _brhPanel is null || !_brhItemIds.ContainsValue(itemId)) return false;
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _brhFailure?.Item1 : null)
            ?? (_brhLastEvaluation?.Errors.FirstOrDefault() is { } issue ? BearingHousingIssueField(issue) : null);
        // Discarding the task is harmless because CorrectBearingHousingLocateAsync completes
        // synchronously.
        if (field != null) _ = CorrectBearingHousingLocateAsync(field);
        return true;
    }
}
