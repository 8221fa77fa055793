/*
 * Runs one bushing template edit session inside the CAD editor view model. It finds reported
 * issues in the settings panel and applies "set:" correction actions to the panel's values. It
 * keeps output eligibility and blocking messages in step with the edit state, and it resyncs or
 * closes the session when the document changes under it. The edit session in _bshEdit and the
 * panel in _bshPanel are the shared state, and most methods here return early when either is null.
 * Leaving for other items goes through TryLeaveBushingForItems, which may hand off to an async
 * prompt that later finishes or closes the session and then selects the targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Jumps straight to the issue's own field when its id is non-empty, known to the panel and
    /// visible. Otherwise it falls back to the group and field from issue.Place. Does nothing while
    /// no panel is open.
    /// </summary>
    internal void LocateBushingIssue(TorviNia.Geometry.Templates.Bushing.BushingIssue issue)
    {
        var panel = _bshPanel;
        if (panel is null)
        {
            return;
        }

        var (group, field) = issue.Place;
        if (issue.Field is { Length: > 0 } fieldId
            && panel.Fields.TryGetValue(fieldId, out var fieldView)
            && fieldView.IsVisible)
        {
            BushingLocate(fieldId);
            return;
        }

        // Fallback path, taken when the field is hidden, unknown or not named: the panel is
        // refreshed, then the group and field from Place are revealed.
        RefreshBushingPanel();
        RevealBushingGroup(group, field);
    }

    /// <summary>
    /// Applies a correction action to the current panel values and records the result as one
    /// "correction" step. Does nothing when the action is null or no session and panel are open.
    /// Parse errors and unknown parameters from BushingCorrect are shown as a failure status on the
    /// panel instead of being thrown.
    /// </summary>
    private void CorrectBushing(string action)
    {
        if (action is null || _bshPanel is not { } panel || _bshEdit is not { } edit)
        {
            return;
        }

        try
        {
            var clickBefore = BushingValues();
            var corrected = BushingCorrect(clickBefore, action);
            // Only ids whose new value differs by Equals from the snapshot taken before the
            // correction count as changed.
            var changed = corrected.Keys
                .Where(id => !Equals(clickBefore.GetValueOrDefault(id), corrected[id]))
                .ToArray();
            // The flag is held only around the draft cleanup, and finally resets it even if a
            // discard throws.
            _bshUpdating = true;
            try
            {
                // A correction replaces any unparsed draft text on the fields it changes, so those
                // draft errors are resolved and the panel drafts discarded. Unchanged fields keep
                // their drafts.
                foreach (var id in changed.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(id);
                    DiscardBushingFieldDraft(panel, id);
                }
            }
            finally { _bshUpdating = false; }

            // Values are written after the drafts are cleared. The step then records the snapshot
            // from before the correction as its prior state.
            SetBushingValues(corrected);
            BushingStepChanged("correction", clickBefore);
        }
        catch (Exception error) when (error is NotSupportedException or FormatException
            or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(error, false);
        }
    }

    /// <summary>
    /// Parses "set:id=value;id=value" onto a copy of values and returns the copy, leaving the input
    /// untouched. Empty segments are skipped, so "set:" alone returns an unchanged copy. When an id
    /// repeats, the last assignment wins. Example: "set:a=2;a=3" leaves a Number 3 for a, if a is a
    /// Number parameter.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> BushingCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // The prefix check is ordinal and case-sensitive. Callers must pass a non-null action.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }

        // The copy uses an ordinal comparer, matching the ordinal prefix check and the string ==
        // id lookup below.
        var before = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var item in action["set:".Length..].Split(
                     ';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=' only, so a value may itself contain '='. An item with no '='
            // is a format error.
            var kv = item.Split('=', 2);
            if (kv.Length != 2)
            {
                throw new FormatException("修正动作格式无效。");
            }

            // The kind comes from the bushing template definition. An id that is not defined there
            // is a format error.
            var kind = BushingTemplateDefinition.Definition.Parameters
                .FirstOrDefault(p => p.Id == kv[0])?.Kind
                ?? throw new FormatException("修正动作参数无效。");
            // Numbers parse with the invariant culture and float style, so "12.5" parses and
            // "12,5" throws FormatException. Boolean is true only for the exact text "true"; any
            // other text gives false. Text is URI-unescaped, so ';' and '=' can be passed
            // percent-encoded.
            before[kv[0]] = kind switch
            {
                TemplateParameterKind.Number => new TemplateNumberValue(
                    double.Parse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateParameterKind.Enum => new TemplateEnumValue(kv[1]),
                TemplateParameterKind.Boolean => new TemplateBooleanValue(kv[1] == "true"),
                TemplateParameterKind.Text => new TemplateTextValue(Uri.UnescapeDataString(kv[1])),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
        }
        return before;
    }

    /// <summary>
    /// Tears down the whole session. It bumps the finish-request and confirm counters, cancels
    /// pending delay, evaluation and fix work, and cancels an unfinished confirmation dialog. It
    /// then ends the lock session, disposes the edit session and the panel, and clears the
    /// per-session fields. Last, it notifies bindings and refreshes the item card, dimensions and
    /// object tree.
    /// </summary>
    private void CloseBushing()
    {
        if (_bshEdit is { } edit)
        {
            // The automatic template name is forgotten while the instance id is still reachable
            // through _bshEdit.
            _session.ForgetAutomaticTemplateName(edit.InstanceId);
        }
        _bshFinishRequest++;
        _bshFailure = null;
        _bshQueuedSteps.Clear();
        _bshStepQueue = null;
        _bshDeferredDrafts.Clear();
        _bshLastStepStructural = false;
        _bshDelay?.Cancel();
        _bshDelay?.Dispose();
        _bshDelay = null;
        _bshEvalCancel?.Cancel();
        _bshEvalCancel = null;
        _bshEvalKey = null;
        _bshFixCancel?.Cancel();
        _bshFixCancel = null;
        _bshConfirmSerial++;
        _bshConfirming = false;
        // Only an unfinished confirmation dialog is cancelled; a completed task is just dropped.
        if (_bshConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }
        _bshConfirmTask = null;
        EndBushingLockSession();
        _bshEdit?.Dispose();
        _bshEdit = null;
        // Handlers are detached before disposal so the panel stops calling back into this view
        // model.
        if (_bshPanel is { } panel)
        {
            panel.FieldChanged -= BushingFieldChanged;
            panel.DraftChanged -= BushingDraftChanged;
            panel.EditEnded -= BushingEditEnded;
            panel.PropertyChanged -= BushingPanelPropertyChanged;
            panel.Dispose();
        }

        // TemplateSettings is cleared only if it still points at this panel, so another settings
        // object stays in place.
        if (ReferenceEquals(TemplateSettings, _bshPanel))
        {
            TemplateSettings = null;
        }
        _bshPanel = null;
        _bshCandidate = null;
        _bshTicket = null;
        _bshResult = null;
        _bshPriorInput = null;
        _bshMembersNote = null;
        _bshLockBlock = null;
        _bshBlocked = null;
        _bshLastEvaluation = null;
        _bshFixes = null;
        _bshDiagnostic = null;
        _bshAwait = null;
        // Extras get a fresh ordinal dictionary instead of null, so they stay usable after close.
        _bshExtras = new(StringComparer.Ordinal);
        _bshVersionBase = null;
        _bshRadialRaw = null;
        _bshRadialNumber = null;
        ResetBushingView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsBushingOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes what the session allows, updates the panel's buttons and labels, and republishes
    /// the dependent properties.
    /// </summary>
    private void UpdateBushingEligibility()
    {
        // The explicit comparison with false means a closed session (null edit) does not cancel
        // output credentials.
        if (_bshEdit?.CanOutput == false)
        {
            // 输出类凭据立刻作废，不等下一次读取才发现。
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            // A fresh source replaces the cancelled one, so later output work gets an uncancelled
            // epoch.
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var invalidate = true; // 没有输出对象时仍要失效，不能把面板留作已确认。
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        // If no template draft blocks the previewed items, the preview keeps its
                        // confirmed state; an InvalidOperationException leaves invalidate true.
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        invalidate = false;
                    }
                    catch (InvalidOperationException)
                    {
                        // 仍有其他未保存模板草稿；下一次凭据读取会继续拒绝。
                    }
                }
                if (invalidate)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }

        if (_bshPanel is { } panel && _bshEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            // Finish is enabled when the current result can be applied, or when the panel allows
            // finishing after a build or after a correction.
            var saveIsValid = panel.CanFinishAfterBuild(edit)
                || panel.CanFinishAfterCorrection(edit);
            panel.CanFinish = panel.CanApply || saveIsValid;
            panel.FinishLabel = CadTexts[panel.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            RefreshBushingFooter(panel);
            panel.RefreshDisplayStatus();
        }

        // These notifications are raised even with no session open, so bindings re-read the values
        // after close.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsBushingOpen));
        OnPropertyChanged(nameof(IsBushingSaved));
    }

    /// <summary>
    /// 输出阻塞块的所有权判断：只有项 ∈ 正在编辑实例的输出集，
    /// 或就是会话持有的项时才成立。
    /// </summary>
    private bool IsBushingSessionMember(Guid itemId)
    {
        if (_bshEdit is not { } edit)
        {
            return false; // 会话已关闭：旧扫描/凭据请求不再碰失败块或输出块。
        }
        // 用统一输出集位置（Session.PartSets）而非 Committed。
        var members = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)
            ?.Instance.Outputs.Any(o => o.ItemId == itemId) == true;
        return members || itemId == _bshItemId; // 孤儿保底状态仍持有原项所有权
    }

    /// <summary>
    /// 输出引擎的阻塞块：会话活着、未入库且项属于正在编辑的零件集时返回块，
    /// 输出引擎据此失败；已入库时返回 null。
    /// </summary>
    internal TemplateOutputBlock? BushingOutputBlock(Guid itemId)
    {
        // Returns null when there is no session or panel, when the result may already be output,
        // or when the item is not owned by this session.
        if (_bshEdit is not { } edit || _bshPanel is null || edit.CanOutput
            || !IsBushingSessionMember(itemId))
        {
            return null;
        }

        // This is the instance as found in the session's part sets, separate from edit.Committed.
        // Both must exist for any cause other than "nothing saved".
        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var itemName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name
            ?? _bshName; // 项已不在列表时用持有名
        string text;
        var placeFirst = false;
        var inputProblems = edit.DraftErrors.Select(d => KeyValuePair.Create(d.Key, d.Value)).ToArray();
        // Causes follow a fixed priority: nothing saved, then unparsed input drafts, then a lock
        // block, then a build failure while Invalid, else building or not generated. For example,
        // a session with both draft errors and a lock block reports only the drafts.
        if (edit.Committed is null || committed is null)
        {
            text = BshT("Design.Bushing.Host.OutputNoSaved");
        }
        else if (inputProblems.Length is > 0)
        {
            text = TemplateDraftCauses(_bshPanel, inputProblems);
            placeFirst = true; // 原因常不带地点，补「项 · 参数组」
        }
        else if (_bshLockBlock is { } outputBlock)
        {
            text = BushingArgumentText(outputBlock.Message);
        }
        else if (edit.State == TemplateEditState.Invalid && _bshFailure is { } failure)
        {
            text = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_bshPanel, failure.ParameterId),
                    TemplateTrimSentence(failure.TitleKey())));
            placeFirst = failure.ParameterId is not null; // 值问题常不带地点
        }
        else
        {
            text = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }

        // The same text serves as both summary cause and detail. The tail cites the committed
        // result version when there is one.
        return BushingOutputBlockFor(
            itemId, itemName, edit.Committed?.ResultVersion, text, text, placeFirst);
    }

    /// <summary>
    /// 「项 · 状态 · 原因」拼装：头部 + 阻塞原因详情 + 结尾（含保留的版本）。
    /// </summary>
    internal TemplateOutputBlock BushingOutputBlockFor(
        Guid itemId, string itemName, int? keptVersion, string cause, string detail,
        bool placeFirst)
    {
        // The summary trims the cause as a sentence and uses the place-first format when
        // placeFirst is set. The detail puts the untrimmed text between the bushing head and a
        // tail that names the kept version only when one is given; otherwise the tail gets an
        // empty string.
        var place = CadTexts.Format("Template.Host.Place.Field", itemName);
        return new TemplateOutputBlock(itemId,
            CadTexts.Format(
                placeFirst
                    ? "Template.Host.OutputBlock.SummaryPlace"
                    : "Template.Host.OutputBlock.Summary",
                place, TemplateTrimSentence(cause)),
            BshF("Design.Bushing.OutputBlock.Head", place) + detail
            + CadTexts.Format("Template.Host.OutputBlock.Tail",
                keptVersion is { } v
                    ? BshF("Design.Bushing.OutputBlock.TailKept", v) : ""));
    }

    /// <summary>
    /// 输出块的「定位问题」命令：把面板投到失败点——优先输入解析问题，
    /// 其次构建失败、再次检查项；都没有时不定位，绝不挑第一个不相关字段。
    /// </summary>
    internal bool LocateBushingOutputProblem(Guid itemId)
    {
        // Only the item held by this session is handled. Any other id returns false, while true is
        // returned even when no field is found.
        if (_bshEdit is not { } edit || _bshPanel is null || itemId != _bshItemId)
        {
            return false;
        }

        // Field priority: first the draft error field, then the build failure's parameter while
        // Invalid, then the field of the first evaluation error or, if none, the first output gate
        // issue.
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _bshFailure?.ParameterId : null);
        if (field is null
            && (_bshLastEvaluation?.Errors.FirstOrDefault()
                ?? _bshLastEvaluation?.OutputGate.FirstOrDefault()) is { } issue)
        {
            field = BushingIssueField(issue);
        }
        if (field is not null)
        {
            // The locate call is started without awaiting, so this returns before locating
            // completes.
            CorrectBushingLocateAsync(field);
        }
        return true;
    }

    /// <summary>
    /// Reacts to a new document snapshot and is skipped while committing. A project change closes
    /// the session, and the same snapshot does nothing. When objects, procedural data and items
    /// keep their references, only dimensions refresh. Otherwise the instance is looked up and
    /// re-anchored, closed, refreshed or reloaded from the outside change.
    /// </summary>
    private void SynchronizeBushingSession()
    {
        if (_bshCommitting || _bshEdit is not { } edit || _bshPanel is null)
        {
            return;
        }
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            // 会话存活期间整个文档可能被换掉，仅凭实例 ID/位置看不出。
            CloseBushing();
            return;
        }
        if (ReferenceEquals(document, _bshObservedDocument))
        {
            return;
        }
        // The observed document is updated before the branches below, so each snapshot is handled
        // once even when a branch returns early.
        var previousDocument = _bshObservedDocument;
        _bshObservedDocument = document;
        if (previousDocument is not null
            && ReferenceEquals(previousDocument.Objects, document.Objects)
            && ReferenceEquals(previousDocument.Procedural, document.Procedural)
            && ReferenceEquals(previousDocument.Items, document.Items))
        {
            RefreshViewportDimensions(); // 纯显示状态变化
            return;
        }
        var part = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // For an unapplied preview, only a vanished instance matters; it is rebuilt in the
        // background without awaiting, and other changes are ignored.
        if (!edit.IsApplied)
        {
            if (part is null)
            {
                ReanchorBushingPreviewAsync(edit);
            }
            return;
        }
        if (part is null)
        {
            // Whether the removed instance still had unsaved work is read before CloseBushing
            // drops the edit session, because it decides the message.
            var workingCopy = !edit.CanOutput;
            CloseBushing();
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(
                workingCopy
                    ? BshT("Design.Bushing.Host.RemovedPending")
                    : BshT("Design.Bushing.Host.Removed")),
                true);
            return;
        }

        // 输入指纹与版本号都未变：只刷新状态与面板。
        if (edit.Committed is { } committed
            && part.InputFingerprint == committed.InputFingerprint
            && part.ResultVersion == committed.ResultVersion)
        {
            // 实例已不再被锁定时撤掉局部锁块。
            if (_bshLockBlock is not null && _session.GetBushingLockBlock(edit.InstanceId) is null)
            {
                _bshLockBlock = null;
            }
            UpdateBushingEligibility();
            RefreshBushingPanel();
            RefreshViewportDimensions();
            return;
        }

        // 外来改写（撤销 / 历史 / 块实例编辑…）接管字段。
        var engineOnly = !edit.CanOutput;
        DropBushingPendingSteps(); // 还在队里的动作看见外来基线会错过预检门——一起丢
        // 基线不连续（换实例、版本跳变或判定为独立一步）时以当前实例为新基线。
        if (_bshVersionBase is not { } vb || vb.InstanceId != part.InstanceId
            || part.ResultVersion < vb.ResultVersion
            || part.ResultVersion > vb.ResultVersion + 1
            || BushingSeparateStep(vb.Parameters, part.Parameters))
        {
            _bshVersionBase = part;
        }
        ReloadBushingFrom(part, engineOnly
            ? "Design.Bushing.Host.SyncedDraftDropped"
            : "Template.Host.Synced");
    }

    /// <summary>
    /// 会话活着、未应用的预览实例却从统一输出集里消失：按最近一次成功结果
    /// 重建候选并重新显示预览。没有可用结果时什么也不做。
    /// </summary>
    private async Task ReanchorBushingPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // The result reference is captured before any await. If _bshResult changes meanwhile, the
        // rebuild is abandoned after the second await.
        var savedResult = _bshResult;
        if (savedResult is null || _bshCandidate is null || !edit.CanUseCurrentResult)
        {
            return; // 尚未生成过可用结果：保留当前显示，构建失败/改参自会给出自己的块
        }

        try
        {
            var values = BushingValues();
            var profiles = await BushingProfilesAsync(CancellationToken.None);
            if (!ReferenceEquals(edit, _bshEdit))
            {
                return; // 等待期间会话已换——别把过时结果盖上去
            }

            var candidate = await _session.PrepareBushingAsync(new BushingUpdate(
                edit.InstanceId, values, edit.Revision)
            {
                SuiteName = _bshName,
                MemberName = BushingMemberName(),
                Origin = _bshOrigin,
                PreviewItemId = _bshItemId, // 同一项原位接回
                FitProfiles = profiles, FitService = _bshFitSource.Status
            });
            // Everything is rechecked after awaiting: same session, still unapplied, same saved
            // result, and a candidate document present.
            if (!ReferenceEquals(edit, _bshEdit) || edit.IsApplied
                || !ReferenceEquals(savedResult, _bshResult) || candidate.Document is null)
            {
                return; // 会话/面板已换或已恢复
            }

            _bshCandidate = candidate;
            _bshResult = candidate.Instance;
            // A new build ticket is keyed by the hash of the current values. The candidate is
            // accepted with checks passed and both capabilities true, then shown in place of the
            // vanished preview.
            var ticket = edit.BeginBuild(
                TorviNia.Core.Templates.CadTemplateInstance.Hash(values)).Ticket;
            edit.TryAccept(ticket, candidate.Instance, checksPassed: true,
                new TemplateResultCapabilities(true, true));
            _bshTicket = ticket;
            _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
        }
        catch (Exception error) when (
            error is InvalidOperationException or InvalidDataException)
        {
            // 无法无歧义地重建：只在面板上报告，整份文件不受牵连
            if (!ReferenceEquals(edit, _bshEdit))
            {
                return;
            }
            (_bshPanel)?.SetFailureStatus(error, true);
        }
    }

    /// <summary>
    /// 切换到其他项前的离开判断：返回 true 表示可以立即离开；
    /// 需要询问时异步弹出对话并返回 false。
    /// </summary>
    internal bool TryLeaveBushingForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_bshEdit is not { } edit)
        {
            return true;
        }
        // An empty target list counts as leaving. Example: [held item] stays in the session, while
        // [held item, other] goes on to the checks below.
        if (itemIds.Count > 0 && itemIds.All(id => id == _bshItemId))
        {
            return true; // 目标只有会话持有的项：不算离开
        }
        if (!edit.IsApplied)
        {
            BshStatus(_bshPanel, "Design.Bushing.Host.PreviewSwitchBlocked");
            return false; // 未应用的预览不能切走
        }
        if (edit.CanOutput) // 已入库：离开即结束会话
        {
            CloseBushing();
            return true;
        }
        // Not awaited; the dialog's answer later decides whether to close and select the targets.
        AskLeaveBushingAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveBushingAsync(Guid[] targetItems)
    {
        if (_bshEdit is not { } edit)
        {
            return;
        }
        // Discard is always offered, and finish only when BushingCanFinishThenLeave allows it.
        // "continue" is passed separately from this list.
        var options = new List<(string Action, string Label, string Style)>
        {
            ("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")
        };
        if (BushingCanFinishThenLeave(edit))
        {
            // 可以完成时才给「完成并切换」
            options.Add(("finish", BshF("Design.Bushing.Host.FinishAnd",
                BshT("Design.Bushing.Target.Switch")), "soft"));
        }

        // Any running build is invalidated before the prompt is shown.
        StopBushingBuildForAsk(edit);
        var choice = await AskBushingAsync(BshT("Design.Bushing.PendingTitle"),
            BshT("Design.Bushing.Host.SwitchBody"),
            "continue", CadTexts["Template.Host.ContinueFix"], options, null);
        // If the session changed while the dialog was open, the answer is ignored; "continue" or
        // any other answer also leaves the session as it is.
        if (!ReferenceEquals(edit, _bshEdit))
        {
            return;
        }
        if (choice == "finish")
        {
            // If finishing leaves the session open, the selection is not changed.
            await FinishBushingAsync();
            if (_bshEdit is null)
            {
                // 完成后会话已关闭时才切到目标。
                SelectAfterBushingLeave(targetItems);
            }
        }
        else if (choice == "discard")
        {
            CloseBushing();
            SelectAfterBushingLeave(targetItems);
        }
    }

    /// <summary>
    /// Requires an applied session, a valid panel resolution, no draft errors on the edit or
    /// deferred, a state other than Invalid, and no lock block; a missing panel gives false.
    /// </summary>
    private bool BushingCanFinishThenLeave(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!edit.IsApplied)
        {
            return false;
        }
        {
            if (_bshPanel is { } panel
                && panel.Resolution is { IsValid: true } && edit.DraftErrors.Count == 0
                && _bshDeferredDrafts.Count == 0 && edit.State != TemplateEditState.Invalid
                && _bshLockBlock is null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only an in-progress build is stopped: the edit is invalidated and the panel's IsBuilding
    /// flag is cleared.
    /// </summary>
    private void StopBushingBuildForAsk(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building)
        {
            return;
        }
        // 询问期间放弃正在进行的构建
        edit.Invalidate();
        if (_bshPanel is { } panel)
        {
            panel.IsBuilding = false;
        }
    }

    /// <summary>
    /// Targets are selected only if every one still exists in the session items; otherwise,
    /// including an empty list, the selection is cleared. The tree and preview refresh either way.
    /// </summary>
    private void SelectAfterBushingLeave(Guid[] targetItems)
    {
        if (targetItems.Length > 0 && targetItems.All(
                id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }
}
