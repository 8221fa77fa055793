/*
 * Handles the device-stand template edit session after its inputs change, up to commit, revert,
 * duplicate and finish. Draft events from the panel either update the edit session, wait as
 * deferred drafts while queued steps run, or clear a draft error; other paths schedule a debounced
 * rebuild that later edits cancel. A candidate document is prepared against the session's current
 * document, retrying if that document is swapped mid-preparation, and is then committed through
 * the session with an edit identity that changes only when the set of output roles changes.
 * Revert, discard and correction rewrite values while `_standUpdating` is set, so panel events
 * raised by those writes do not feed back into the draft handler. Async paths compare
 * `_standEdit`/`_standPanel` by reference after each await and drop their work if a newer session
 * has taken over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Candidate document prepared for the current result. `ApplyDeviceStand` needs it together
    /// with `_standTicket`, and `ReloadDeviceStandFrom` clears both.
    /// </summary>
    private CadDocument? _standCandidate;
    private TemplateBuildTicket? _standTicket;
    /// <summary>
    /// Cancellation source for the pending debounced build. Each schedule cancels and disposes the
    /// previous one, so only the latest build runs.
    /// </summary>
    private CancellationTokenSource? _standDelay;
    /// <summary>
    /// Task for the queued steps. `FinishDeviceStandAsync` awaits it until it completes, and
    /// `DropDeviceStandPendingSteps` sets it to null.
    /// </summary>
    private Task? _standStepQueue;
    private bool _standLastStepStructural;
    /// <summary>
    /// True only while `CommitDeviceStand` runs; a finally block resets it.
    /// </summary>
    private bool _standCommitting;
    /// <summary>
    /// Document the session held after the last commit attempt, recorded even when the commit
    /// threw.
    /// </summary>
    private CadDocument? _standObservedDocument;
    /// <summary>
    /// Last failure as a resource key, a lazily formatted detail and a trace; reset to null on
    /// reload.
    /// </summary>
    private (string Resource, Func<string> Detail, IReadOnlyList<string> Trace)? _standFailure;
    /// <summary>
    /// Snapshot of the input values, taken after a reload has written them.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _standPriorInput;
    /// <summary>
    /// Lazily formatted member-change note from the last commit. It is null when that commit had no
    /// previous result, and `FinishDeviceStandAsync` shows it after closing.
    /// </summary>
    private Func<string>? _standMembersNote;

    private void DeviceStandDraftChanged(object? sender, (string Field, bool Valid, string Raw) draft)
    {
        // Programmatic panel writes in this class set `_standUpdating`, so those echoes stop here.
        if (_standUpdating || _standEdit is not { } edit)
        {
            return;
        }
        if (draft.Valid)
        {
            // When the field is already deferred, only its stored raw value is replaced and no
            // second deferral task starts, so the latest value is the one sent later.
            if (_standDeferredDrafts.ContainsKey(draft.Field))
            {
                // 这份草稿已经在补发路上：它仍是唯一待保留值
                _standDeferredDrafts[draft.Field] = draft.Raw;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && DeviceStandStepPending(edit, DeviceStandValues()))
            {
                // 还有步骤没跑完：草稿先暂存，稍后补发
                _standDeferredDrafts[draft.Field] = draft.Raw;
                // Fire-and-forget; the handler returns without waiting for the deferred send.
                _ = DeferDeviceStandDraftAsync(edit, draft.Field);
            }
            else
            {
                // Applying the draft directly also cancels any debounced build still waiting and
                // clears the panel's building flag.
                edit.ChangeDraft(draft.Field, draft.Raw);
                _standDelay?.Cancel();
                if (_standPanel is { } panel)
                {
                    panel.IsBuilding = false;
                }
            }
        }
        else if (!_standDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            // 未提交失败的尝试可以安全清除
            edit.ResolveDraft(draft.Field);
            // 值与已提交结果一致时直接恢复，否则重新排一次重建
            if (!RestoreCommittedIfUnchanged(edit, DeviceStandValues(), edit.Committed?.Parameters))
            {
                ScheduleDeviceStandBuild();
            }
        }
        // Eligibility and the panel are refreshed on every path past the guard.
        UpdateDeviceStandEligibility();
        RefreshDeviceStandPanel();
    }

    // 离开字段：没有草稿错误时补发一次重建，再结束编辑
    private void DeviceStandEditEnded(object? sender, EventArgs args)
    {
        if (_standEdit is not { } edit)
        {
            return;
        }
        // A rebuild starts only in the Draft or Stale state with no draft errors. `EndEdit` runs
        // without awaiting that rebuild.
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            _ = RebuildDeviceStandAsync();
        }
        edit.EndEdit();
    }

    /// <summary>
    /// Debounce: cancel and dispose the previous delay, then start a fresh one. The status shows
    /// waiting when the resolution is valid, otherwise that the conflict is kept.
    /// </summary>
    private void ScheduleDeviceStandBuild()
    {
        _standDelay?.Cancel();
        _standDelay?.Dispose();
        _standDelay = new CancellationTokenSource();
        _standPanel?.RefreshResolution();
        _standPanel?.SetStatusResource(_standPanel.Resolution.IsValid
            ? "Template.Host.Waiting.DeviceStand"
            : "Template.Host.ConflictKept");
        UpdateDeviceStandEligibility();
        RefreshDeviceStandPanel();
        _ = DelayedDeviceStandBuildAsync(_standDelay.Token);
    }

    private async Task DelayedDeviceStandBuildAsync(CancellationToken token)
    {
        // Cancellation is swallowed only when this token was cancelled. Any other
        // `OperationCanceledException` escapes into the discarded task.
        try
        {
            // A new schedule within these 400 ms cancels this build before it starts.
            await Task.Delay(400, token);
            await RebuildDeviceStandAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    // 已应用、无草稿错误，且输入与已提交结果不同并能解析时，需要补一次提交
    private static bool NeedsDeviceStandPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // Example: with the session applied, no draft errors, and a prior that differs from the
        // committed parameters but still resolves, this returns true. An unresolvable prior
        // returns false.
        return edit.IsApplied && edit.DraftErrors.Count == 0
            && edit.Committed is { } committed
            && !DeviceStandSameInput(prior, committed)
            && DeviceStandParameterResolver.Resolve(prior).IsValid;
    }

    private static bool DeviceStandSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
    {
        // Equal counts plus a per-key match mean the same keys and values, in any order. Example:
        // {a:1,b:2} against committed {a:1,b:2,c:3} fails on count.
        return values.Count == committed.Parameters.Count
            && values.All(p => committed.Parameters.TryGetValue(p.Key, out var v) && Equals(p.Value, v));
    }

    // 准备候选期间文档被换掉时重试，最多三次；之后按当时的源文档交出
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareDeviceStandCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Attempt 0 plus at most three retries. On attempt 3 the result is returned even if the
        // document changed, paired with the source read before that call. An
        // `InvalidOperationException` is retried only when the document changed, attempts remain
        // and the token is not cancelled; otherwise it propagates.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                if (!ReferenceEquals(source, _session.Document) && attempt < 3)
                {
                    continue;
                }
                return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document)
                && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    // 按当前文档重新准备预览候选并替换预览
    private async Task ReanchorDeviceStandPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Needs an existing result, a candidate and a usable current result; otherwise there is
        // nothing to re-anchor.
        if (_standResult is not { } result || _standCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            // Uncancellable, so only the reference checks below discard a stale preparation.
            var prepared = await PrepareDeviceStandCandidateAsync(result, CancellationToken.None);
            if (!ReferenceEquals(edit, _standEdit) || edit.IsApplied
                || !ReferenceEquals(prepared.Source, _session.Document) || !ReferenceEquals(result, _standResult))
            {
                // 在准备期间换会话、放弃或应用已经接班
                return;
            }
            _standCandidate = prepared.Candidate;
            _session.ShowPartSetPreview(result, prepared.Candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failure is shown only if this edit is still the current one.
            if (ReferenceEquals(edit, _standEdit))
            {
                _standPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    private void ApplyDeviceStand()
    {
        if (_standCandidate is null || _standTicket is null || _standEdit is not { } edit)
        {
            return;
        }
        // 提交先读 RequireCurrentResult 校验候选身份一致，再落定会话状态。
        var result = edit.RequireCurrentResult(false);
        // With no previous result, the ticket's edit identity is kept and no members note is
        // produced.
        CommitDeviceStand(result, _standCandidate, _standTicket, null);
        _standPanel!.IsApplied = true;
        edit.EndEdit();
        // Selects the output whose role matches the focus role, falling back to the first output.
        SelectDesignItems([result.Outputs.FirstOrDefault(o => o.Role == _standFocusRole)?.ItemId
            ?? result.Outputs[0].ItemId]);
        UpdateDeviceStandEligibility();
        RefreshDeviceStandPanel();
        RefreshViewportDimensions();
    }

    // 分件角色集合与上一份提交不同时用新的编辑身份，否则沿用票据的编辑身份
    private void CommitDeviceStand(
        CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // The finally block records the observed document and resets the flag even if
        // `CommitPartSet` throws. `RefreshDeskPlateItemCard` runs only on success.
        _standCommitting = true;
        try
        {
            // Roles are compared as ordinally sorted sequences, so a reorder is not a family
            // change. Example: {leg, top} against {top, leg} is the same; against {top} it is
            // changed, and a fresh Guid is used.
            var familyChanged = previous is not null && !previous.Outputs
                .Select(o => o.Role).Order(StringComparer.Ordinal)
                .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal),
                    StringComparer.Ordinal);
            // 通过会话的授权回调提交
            _session.CommitPartSet(result, document,
                familyChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _standEdit?.CanUseCurrentResult ?? false);
            _standEdit!.ConfirmCommitted(result);
            _standResultVersion = result.ResultVersion;
            _standMembersNote = previous is null ? null : DeviceStandMembersNote(previous, result);
        }
        finally
        {
            _standObservedDocument = _session.Document;
            _standCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    // 两次结果之间的成员差异（新增/相同/改变/移除）与配合是否变化，合成一条提示文本
    internal static Func<string>? DeviceStandMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Each part is a deferred formatter, so localized text is resolved only when the returned
        // function is called.
        var parts = new List<Func<string>>();
        foreach (var now in after.Outputs)
        {
            var prior = before.Outputs.FirstOrDefault(o => o.Role == now.Role);
            var role = now.Role;
            // A missing revision is shown as 1.
            var revision = now.Revision ?? 1;
            // Geometry fingerprints decide when both sides have one; otherwise mesh fingerprints
            // are compared. Example: geometry A vs A gives Same, and with no geometry on one side,
            // mesh X vs Y gives Changed.
            var same = prior is not null && prior.GeometryFingerprint is { } prior0 && now.GeometryFingerprint is { } now0
                ? prior0 == now0
                : prior?.MeshFingerprint == now.MeshFingerprint;
            var key = prior is null ? "DeviceStand.Host.Member.New"
                : same ? "DeviceStand.Host.Member.Same" : "DeviceStand.Host.Member.Changed";
            // `role` and `revision` are per-iteration locals, so each closure keeps its own
            // values.
            parts.Add(() => UiTexts.Format(key, DeviceStandRoleName(role), revision));
        }
        // 新结果里已不存在的角色记为移除
        foreach (var prior in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        {
            var role = prior.Role;
            parts.Add(() => UiTexts.Format("DeviceStand.Host.Member.Retired", DeviceStandRoleName(role)));
        }
        var fitBefore = DeviceStandParameterResolver.FitFingerprint(before.Parameters);
        var fitAfter = DeviceStandParameterResolver.FitFingerprint(after.Parameters);
        // The fit line appears only when both parameter sets yield a fit fingerprint.
        Func<string>? fit = fitBefore is not null && fitAfter is not null
            ? () => UiTexts[fitBefore == fitAfter ? "DeviceStand.Host.FitSame" : "DeviceStand.Host.FitChanged"]
            : null;
        return () =>
        {
            var separator = UiTexts["DeviceStand.Host.MemberSeparator"];
            // Order: members in the new result's order, then retired roles, then the fit line,
            // joined by the localized separator.
            return string.Join(separator, parts.Select(p => p()).Concat(
                fit is not null ? new[] { fit() } : Array.Empty<string>()));
        };
    }

    // 步骤还没跑的队列跟着作废并清空草稿
    private void DropDeviceStandPendingSteps()
    {
        // The generation is incremented before the queue is cleared and its task is dropped.
        _standQueueGeneration++;
        _standQueuedSteps.Clear();
        _standStepQueue = null;
        _standLastStepStructural = false;
        var drafts = _standDeferredDrafts.Keys.ToArray();
        _standDeferredDrafts.Clear();
        if (drafts.Length == 0 || _standPanel is not { } panel)
        {
            return;
        }
        // Suppresses `DeviceStandDraftChanged` while the panel discards each deferred field.
        _standUpdating = true;
        try
        {
            foreach (var field in drafts)
            {
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _standUpdating = false;
        }
    }

    // 放弃排队的步骤，退回已提交的值
    public void RevertDeviceStandToCommitted()
    {
        // Requires a committed result and an open panel.
        if (_standEdit is not { Committed: { } committed } || _standPanel is null)
        {
            return;
        }
        DropDeviceStandPendingSteps();
        ReloadDeviceStandFrom(committed, "Template.Host.DraftDiscarded");
    }

    // "放弃草稿"：已有提交则退回提交值，仍无提交则退出编辑（调参栏不留空壳）
    private void DiscardDeviceStandDraft()
    {
        if (_standEdit is { Committed: not null })
        {
            RevertDeviceStandToCommitted();
            return;
        }
        CloseDeviceStand();
    }

    /// <summary>
    /// Rebuilds session state from a given instance without regenerating it. It cancels the pending
    /// build, writes the values, clears draft errors silently, then runs a build cycle keyed to the
    /// instance's fingerprint. That cycle accepts and confirms the instance as both current and
    /// committed.
    /// </summary>
    private void ReloadDeviceStandFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_standEdit is not { } edit || _standPanel is not { } panel)
        {
            return;
        }
        _standDelay?.Cancel();
        edit.Invalidate();
        SetDeviceStandValues(instance.Parameters);
        _standUpdating = true;
        try
        {
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.NotifyDraft(field, false, null);
            }
        }
        finally
        {
            _standUpdating = false;
        }
        // `Item1` is the ticket; the rest of the tuple is unused here.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _standResult = instance;
        _standResultVersion = instance.ResultVersion;
        _standItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focus role is missing from the instance, focus moves to the first output and the
        // bound property is notified.
        if (!_standItemIds.ContainsKey(_standFocusRole))
        {
            _standFocusRole = instance.Outputs[0].Role;
            OnPropertyChanged(nameof(DeviceStandFocusRole));
        }
        // Clearing the candidate and ticket makes `ApplyDeviceStand` a no-op until a new build
        // prepares them.
        _standCandidate = null;
        _standTicket = null;
        _standBlocked = null;
        _standFailure = null;
        _standPriorInput = DeviceStandValues();
        NormalizeDeviceStandView(instance);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateDeviceStandEligibility();
        RefreshDeviceStandPanel();
        RefreshViewportDimensions();
    }

    // 正在编辑的实例还不能输出时给出具体原因
    private string? DeviceStandReadinessReason(Guid instanceId)
    {
        // Only for the edit whose instance id matches and that cannot output yet; otherwise null.
        return _standEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _standName)
            : null;
    }

    // 撤销/重做要跨出有未提交草稿的编辑会话时先问清：
    // 放弃草稿继续撤销/重做，或留在编辑中处理草稿——取消时历史计数原封不动。
    private async Task<bool> ConfirmDeviceStandDraftBeforeHistoryAsync(bool undo)
    {
        // True lets history proceed at once: no edit, not applied, already able to output, nothing
        // committed, or no panel.
        if (_standEdit is not { } edit || !edit.IsApplied || edit.CanOutput
            || edit.Committed is not { } committed || _standPanel is null)
        {
            return true;
        }
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.DeviceStand", _standName, committed.ResultVersion, undo);
        // Only a discard choice reverts, and only if the same edit is still current after the
        // dialog. Any other choice returns false, so history is left alone.
        if ((choice is "discard-undo" or "discard-redo") && ReferenceEquals(edit, _standEdit))
        {
            RevertDeviceStandToCommitted();
            return true;
        }
        return false;
    }

    // 复制：按已提交结果复制出新实例，并转去编辑副本
    private async Task DuplicateDeviceStandAsync()
    {
        if (_standEdit is not { CanOutput: true, Committed: { } committed })
        {
            return;
        }
        try
        {
            // The copy's name comes from the session's next free name for the default device-stand
            // prefix.
            var name = _session.NextPartSetName(CadTexts["Template.DefaultName.DeviceStand"]);
            var copy = await _session.CopyPartSetAsync(committed.InstanceId, name);
            // Editing switches to the copy before the copied status is shown.
            await EditDeviceStandAsync(copy, _standFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeviceStand.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _standPanel?.SetFailureStatus(ex);
        }
    }

    // 完成：等排队的步骤跑完，有草稿错误就定位；必要时补一次重建，应用后退出编辑
    private async Task FinishDeviceStandAsync()
    {
        if (_standEdit is not { } edit || _standPanel is not { } panel)
        {
            return;
        }
        // The loop re-reads the queue because it may be replaced while awaiting, and it stops once
        // the edit or panel is swapped.
        while (_standStepQueue is { IsCompleted: false } queued
            && ReferenceEquals(edit, _standEdit) && ReferenceEquals(panel, _standPanel))
        {
            await queued;
        }
        if (!ReferenceEquals(edit, _standEdit) || !ReferenceEquals(panel, _standPanel))
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            // 草稿里的越界不能静默丢失：定位到出错的字段
            DeviceStandLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // A later Finish call increments the counter, so this call exits after its await. The
        // revision snapshot detects edits made during the rebuild.
        var request = ++_standFinishRequest;
        var revision = edit.Revision;
        // Error location is requested only around the rebuild and cancelled in finally, even if
        // the rebuild throws.
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildDeviceStandAsync();
            }
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        if (request != _standFinishRequest)
        {
            return;
        }
        if (!ReferenceEquals(edit, _standEdit) || edit.Revision != revision)
        {
            return;
        }
        // A rebuild that failed leaves the result unusable, so nothing is applied.
        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        if (!edit.IsApplied)
        {
            ApplyDeviceStand();
        }
        if (edit.CanOutput)
        {
            // The note is read before `CloseDeviceStand` and shown after it.
            var note = _standMembersNote;
            CloseDeviceStand();
            if (note is not null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()), false);
            }
        }
    }

    // 定位出错字段：刷新解析结果后在面板上定位该字段
    private void DeviceStandLocate(string field)
    {
        // Ignores fields the panel does not show.
        if (_standPanel is not { } panel || !panel.Fields.ContainsKey(field))
        {
            return;
        }
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshDeviceStandPanel();
    }

    // 按解析器给出的修正写回输入；被修正字段上挂着的草稿错误一并清除
    private void CorrectDeviceStand(string? action)
    {
        if (action is null || _standPanel is not { } panel || _standEdit is not { } edit)
        {
            return;
        }
        try
        {
            var corrected = DeviceStandParameterResolver.Correct(DeviceStandValues(), action);
            // Field names are taken from the text after the first ':', split on ';', each cut
            // before '='. Example: "x:struct=3;width" gives [struct, width]; an action without ':'
            // names no fields.
            var auto = action.Contains(':')
                ? action[(action.IndexOf(':') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Contains('=') ? a[..a.IndexOf('=')] : a).ToArray()
                : Array.Empty<string>();
            _standUpdating = true;
            try
            {
                // Only named fields that carry a draft error are resolved and re-notified.
                foreach (var field in auto.Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    panel.NotifyDraft(field, false, null);
                }
            }
            finally
            {
                _standUpdating = false;
            }
            // 结构值被修正时先写其余值，再单独写结构值并按结构变更处理
            var altitudeCorrected = auto.Contains("struct") && DeviceStandParameterResolver.E(corrected, "struct")
                != DeviceStandParameterResolver.E(DeviceStandValues(), "struct");
            if (altitudeCorrected)
            {
                // Everything except "struct" is written first, then "struct" alone, and the change
                // is reported under "struct".
                var rest = new Dictionary<string, TemplateParameterValue>(
                    corrected.Where(p => p.Key != "struct"), StringComparer.Ordinal);
                SetDeviceStandValues(rest);
                SetDeviceStandValues(
                    new Dictionary<string, TemplateParameterValue> { ["struct"] = corrected["struct"] });
                DeviceStandFieldChanged(this, "struct");
                return;
            }
            // Otherwise the whole corrected set is written and reported as "correction".
            SetDeviceStandValues(corrected);
            DeviceStandFieldChanged(this, "correction");
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException
            or InvalidOperationException or ArgumentException)
        {
            // Only these exception types are shown on the panel; others propagate.
            panel.SetFailureStatus(ex);
        }
    }

}
