/*
 * Runs the knob-pull template editor inside the CAD editor view model: draft changes trigger
 * debounced rebuilds, results become a preview candidate prepared against the current page, and
 * applying commits that candidate as one undoable edit. Other paths revert to or reload from the
 * committed instance, apply structured corrections, leave the editor on selection changes, or
 * close it. The methods share state through the _kpl fields, mainly the edit session _kplEdit, the
 * settings panel _kplPanel, the last result, the candidate document and its build ticket. Async
 * paths recheck after each await that the edit, panel or request counter are still the ones they
 * started with, so a closed or replaced editor is not written to. _kplUpdating is held true while
 * drafts are discarded programmatically and is reset in finally blocks.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Badge = Brinelor.Desktop.App.Services.DesktopDisplayMessage;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;
using TorviNia.AiClient;
using TorviNia.HostContracts;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Acts only when a diagnostic is shown and an edit is open; after clearing it, the view is
    /// renormalized from the instance observed in the preview document, else the last result, else
    /// the committed instance.
    /// </summary>
    private void DropKnobPullDiagnosticForRawInput()
    {
        if (_kplDiagnostic is null || _kplEdit is null) return;
        _kplDiagnostic = null;
        NormalizeKnobPullView(KnobPullObservedInstance(_session.PreviewDocument) ?? _kplResult ?? _kplEdit.Committed);
    }

    // 编辑结束：标定草稿若已是合法的新参数，就在这里补一次求解；否则直接收尾。
    private void KnobPullEditEnded(object? sender, EventArgs args)
    {
        var edit = _kplEdit;
        if (edit is null) return;
        // A rebuild starts only for an error-free Draft or Stale session; it is not awaited, so
        // EndEdit below runs whether or not a rebuild was started.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            _ = RebuildKnobPullAsync();
        }
        edit.EndEdit();
    }

    // 同一可见标定界面在草稿变化后统一使用 400 ms 防抖；值本身保留不应用。
    private void ScheduleKnobPullBuild()
    {
        // Each call cancels and disposes the previous token, so only the latest schedule survives;
        // edits at 0, 150 and 300 ms give a single build about 700 ms after the first.
        _kplDelay?.Cancel();
        _kplDelay?.Dispose();
        _kplDelay = new CancellationTokenSource();
        _kplPanel?.RefreshResolution();
        if (_kplPanel is { } status)
        {
            // A valid resolution shows the waiting status, otherwise the conflict-kept status.
            status.SetStatusResource(
                status.Resolution.IsValid ? "Template.Host.Waiting.KnobPull" : "Template.Host.ConflictKept");
        }
        UpdateKnobPullEligibility();
        RefreshKnobPullPanel();
        _ = DelayedKnobPullBuildAsync(_kplDelay.Token);
    }

    private async Task DelayedKnobPullBuildAsync(CancellationToken token)
    {
        try
        {
            // The token only guards the delay; once the 400 ms pass, the rebuild runs without it,
            // so a later Cancel does not stop it. The catch filter swallows only cancellations of
            // this token.
            await Task.Delay(400, token);
            await RebuildKnobPullAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 更新的草稿或显式操作已经接管状态。
        }
    }

    // 对最近一次成功生成的旧参数做派生项归一化；只有与已提交输入不同且能求解时才需要补提交。
    private static bool NeedsKnobPullPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // No prior commit is needed unless the edit is applied, has no draft errors and has a
        // committed instance.
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
        {
            return false;
        }
        // If the normalized prior values equal the committed parameters the answer is false; if
        // they differ, it is true only when they evaluate as valid.
        var normalized = KnobPullParameterResolver.SyncDerived(prior);
        return !KnobPullSameInput(normalized, committed)
            && KnobPullParameterResolver.EvaluateCached(normalized).IsValid;
    }

    /// <summary>
    /// Equal counts plus every key found in the committed parameters with an equal value means both
    /// dictionaries hold the same keys and values.
    /// </summary>
    private static bool KnobPullSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count
        && values.All(p => committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareKnobPullCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Retries while the page document changes under preparation: attempts 0 to 3 give at most
        // four calls, and the fourth returns its result even if the document moved again. Source
        // is the snapshot read before each attempt.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var prepared = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, prepared);
            }
            catch (InvalidOperationException)
            when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
                // 生成线程读到的是页面文档快照；页面又被编辑时由本线程吸收更新的基准。
            }
        }
    }

    /// <summary>
    /// Needs a result, an existing candidate and a session whose current result is still usable;
    /// otherwise the preview is left as it is.
    /// </summary>
    private async Task ReanchorKnobPullPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _kplResult;
        if (result is null || _kplCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var prepared = await PrepareKnobPullCandidateAsync(result, CancellationToken.None);
            // After the await, the new candidate is dropped if the edit was replaced or applied,
            // the page document changed again, or a newer result arrived.
            if (!ReferenceEquals(edit, _kplEdit) || edit.IsApplied || !ReferenceEquals(prepared.Source, _session.Document)
                || !ReferenceEquals(result, _kplResult)) return;
            _kplCandidate = prepared.Candidate;
            _session.ShowPartSetPreview(result, prepared.Candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only while this edit is still the open one.
            if (ReferenceEquals(edit, _kplEdit)) _kplPanel?.SetFailureStatus(exception, true);
        }
    }

    // 「应用」：把候选替换为正式的一步编辑（一个 Undo/Redo），标定保持继续编辑。
    // 仅在复核通过的未失效结果上可用；应用不等于可制造，导出仍由 CanOutput 与复核把控。
    private void ApplyKnobPull()
    {
        if (_kplCandidate is null || _kplTicket is null || _kplEdit is null) return;
        // The result comes from the session, not from _kplResult, and is committed with the stored
        // candidate and ticket.
        var result = _kplEdit.RequireCurrentResult(false);
        // With no previous instance the ticket's edit identity is always used and the body note is
        // cleared.
        CommitKnobPull(result, _kplCandidate, _kplTicket, null);
        _kplPanel!.IsApplied = true;
        _kplEdit.EndEdit();
        // Selects the item of the result's first output after applying.
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateKnobPullEligibility();
        RefreshKnobPullPanel();
        RefreshViewportDimensions();
    }

    private void CommitKnobPull(
        CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // _kplCommitting stays true for the whole commit; the finally block records the session
        // document as observed and lowers the flag even if the commit throws.
        _kplCommitting = true;
        try
        {
            // A style change between the previous and the new result gives the commit a fresh Guid
            // instead of the ticket's edit identity; the predicate passed along reports whether
            // the open edit's current result is still usable.
            var newStyle = previous is not null
                && KnobPullParameterResolver.E(previous.Parameters, "style")
                    != KnobPullParameterResolver.E(result.Parameters, "style");
            _session.CommitPartSet(result, document, newStyle ? Guid.NewGuid() : ticket.EditIdentity,
                () => _kplEdit?.CanUseCurrentResult == true);
            _kplEdit!.ConfirmCommitted(result);
            _kplResultVersion = result.ResultVersion;
            _kplBodyNote = previous is null ? null : KnobPullBodyNote(previous, result);
        }
        finally
        {
            _kplObservedDocument = _session.Document;
            _kplCommitting = false;
        }
        // Runs only after a successful commit, since an exception leaves the method in the finally
        // block.
        RefreshDeskPlateItemCard();
    }

    // 身体几何未变时说明仍是同一次生成并报出结果版本；身体确有改动时报出样式与修订号。
    internal static Func<string>? KnobPullBodyNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var old = before.Output("body");
        var now = after.Output("body");
        // Geometry fingerprints are compared when both outputs have one, mesh fingerprints
        // otherwise; a missing body on either side counts as changed.
        var same = old is not null && now is not null
            && (old.GeometryFingerprint is not null && now.GeometryFingerprint is not null
                ? old.GeometryFingerprint == now.GeometryFingerprint
                : old.MeshFingerprint == now.MeshFingerprint);
        // Without a new body output the revision defaults to 1.
        var revision = now?.Revision ?? 1;
        var version = after.ResultVersion;
        var style = KnobPullStyleOf(after);
        // Values are captured now but the text is formatted only when the returned function is
        // called, for example after the editor has closed.
        return () => same
            ? UiTexts.Format("KnobPull.Host.Body.Same", version)
            : UiTexts.Format("KnobPull.Host.Body.Changed", KnobPullRoleName(style), revision);
    }

    // 丢弃排队中的编辑步骤与延后的草稿。
    private void DropKnobPullPendingSteps()
    {
        // Bumps the queue generation counter before clearing the queued steps and the active step
        // task.
        _kplQueueGeneration++;
        _kplQueuedSteps.Clear();
        _kplStepQueue = null;
        _kplLastStepStructural = false;
        // Draft keys are copied first because the dictionary is cleared before the panel discards
        // them one by one under _kplUpdating.
        var drafts = _kplDeferredDrafts.Keys.ToArray();
        _kplDeferredDrafts.Clear();
        if (drafts.Length == 0 || _kplPanel is not { } panel) return;
        _kplUpdating = true;
        try
        {
            foreach (var field in drafts) panel.DiscardDraft(field);
        }
        finally
        {
            _kplUpdating = false;
        }
    }

    // 丢弃草稿，回到最近一次已提交的标定。
    public void RevertKnobPullToCommitted()
    {
        // Needs both a committed instance and an open panel; pending steps are dropped before
        // reloading so none run over the reloaded values.
        if (_kplEdit?.Committed is not { } committed || _kplPanel is null) return;
        DropKnobPullPendingSteps();
        ReloadKnobPullFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardKnobPullDraft()
    {
        // With nothing committed there is no state to revert to, so discarding closes the editor.
        if (_kplEdit?.Committed is not null) { RevertKnobPullToCommitted(); return; }
        CloseKnobPull();
    }

    // 用一个已提交实例重建标定界面的全部本地状态（从头开始 / 复制后 / 丢弃草稿）。
    private void ReloadKnobPullFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        var edit = _kplEdit;
        var panel = _kplPanel;
        if (edit is null || panel is null) return;
        // Cancels a pending debounced build so it cannot rebuild over the reloaded values.
        _kplDelay?.Cancel();
        edit.Invalidate();
        SetKnobPullValues(instance.Parameters);
        _kplUpdating = true;
        try
        {
            // Draft error keys are snapshotted because each ResolveDraft call works on that
            // collection.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _kplUpdating = false;
        }
        // The instance is begun, accepted as checked and confirmed as committed directly, so the
        // session treats it as built and committed without a new solve.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, checksPassed: true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _kplResult = instance;
        _kplResultVersion = instance.ResultVersion;
        _kplItemId = instance.Output("body")?.ItemId ?? _kplItemId;
        // Candidate, ticket, block, failure and diagnostic all belong to the discarded draft and
        // are cleared.
        _kplCandidate = null; _kplTicket = null; _kplBlocked = null;
        _kplFailure = null; _kplDiagnostic = null;
        // The prior input is taken from the values just set, i.e. the reloaded parameters.
        _kplPriorInput = KnobPullValues();
        NormalizeKnobPullView(instance);
        FillKnobPullStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateKnobPullEligibility();
        RefreshKnobPullPanel();
        RefreshViewportDimensions();
    }

    private string? KnobPullReadinessReason(Guid instanceId)
    {
        var edit = _kplEdit;
        // A reason is given only when the open edit belongs to this instance and cannot output;
        // otherwise null.
        return edit is not null && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _kplName) : null;
    }

    // 撤销 / 重做前，先询问是否丢弃标定尚未完成的草稿。
    private async Task<bool> ConfirmKnobPullDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _kplEdit;
        // No prompt is needed (true) without an edit or panel, before applying, when output is
        // already possible, or when nothing is committed.
        if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed
            || _kplPanel is null) return true;
        var title = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.KnobPull", _kplName, committed.ResultVersion, undo);
        // Any answer other than a discard choice, or an editor replaced during the dialog, returns
        // false so the history step does not run.
        if (title is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _kplEdit)) return false;
        RevertKnobPullToCommitted();
        return true;
    }

    private async Task DuplicateKnobPullAsync()
    {
        var edit = _kplEdit;
        // Duplicates only a committed instance whose edit can output; the editor then switches to
        // the copy.
        if (edit is not { CanOutput: true } || edit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(
                committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.KnobPull"]));
            await EditKnobPullAsync(copy);
            SetCadDisplayStatus(Badge.Resource("KnobPull.Host.Copied", copy.SuiteName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            _kplPanel?.SetFailureStatus(exception, false);
        }
    }

    // 完成：等排队的步骤结束，必要时补一次生成并应用；可输出时关闭标定并报出身体说明。
    private async Task FinishKnobPullAsync()
    {
        var edit = _kplEdit;
        var panel = _kplPanel;
        if (edit is null || panel is null) return;
        // Loops because a new step task may replace the awaited one; after each await, a replaced
        // edit or panel ends the finish.
        while (_kplStepQueue is { } active && !active.IsCompleted)
        {
            await active;
            if (!ReferenceEquals(edit, _kplEdit) || !ReferenceEquals(panel, _kplPanel))
            {
                return;
            }
        }
        // Remaining draft errors stop the finish and point at the first of them instead.
        if (edit.DraftErrors.Count > 0)
        {
            KnobPullLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // CloseKnobPull and later finishes increment _kplFinishRequest, so a close, another finish
        // or a new revision during the rebuild makes this call return without applying.
        var request = ++_kplFinishRequest;
        var revision = edit.Revision;
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildKnobPullAsync();
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        if (request != _kplFinishRequest || !ReferenceEquals(edit, _kplEdit)
            || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // Applies first when still unapplied; the editor closes only when the result can be
        // output.
        if (!edit.IsApplied) ApplyKnobPull();
        if (!edit.CanOutput) return;
        // The note is read before closing because CloseKnobPull clears _kplBodyNote.
        var note = _kplBodyNote;
        CloseKnobPull();
        if (note is not null) SetCadDisplayStatus(Badge.Raw(note()));
    }

    // 把一条诊断映射到它检查的输入；像完成这样的应用阶段问题没有可定位的输入，只保留说明。
    private void KnobPullLocate(string? field)
    {
        // Diagnostics may name a derived field; only its base name is looked up, and names the
        // panel does not show are ignored.
        field = KnobPullTemplateDefinition.BaseOf(field);
        if (_kplPanel is not { } panel || !panel.Fields.ContainsKey(field!)) return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshKnobPullPanel();
    }

    // 点击"修正"：按诊断附带的结构化动作改草稿参数。本函数只做精确文本解析，不调用模型；
    // 是否通过由求解与复核说了算。
    private void CorrectKnobPull(string? action)
    {
        if (action is null || _kplPanel is not { } panel || _kplEdit is not { } edit) return;
        try
        {
            var clickBefore = KnobPullValues();
            var corrected = KnobPullCorrect(clickBefore, action);
            // 修正是一次明确的编辑：先清掉被改字段上的草稿，再作为编辑步骤记录。
            var changed = corrected.Keys
                .Where(k => !object.Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _kplUpdating = true;
            try
            {
                // Only base fields that both changed and carry a draft error have their drafts
                // resolved, each once.
                foreach (var field in changed.Select(KnobPullTemplateDefinition.BaseOf)
                    .Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _kplUpdating = false;
            }
            SetKnobPullValues(corrected);
            // The correction is recorded as a step with the values from before the click as its
            // starting point.
            KnobPullStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException
            or InvalidOperationException or ArgumentException)
        {
            // Parsing errors from KnobPullCorrect are raised before any draft or value is touched.
            panel.SetFailureStatus(exception, false);
        }
    }

    // 只解释受限的修正动作，未知动作拒绝；绝不 Eval/脚本化，也绝不绕过解析器静默生成。
    internal static Dictionary<string, TemplateParameterValue> KnobPullCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string? action)
    {
        // Only actions like "set:a=2.5;b=3" are accepted; anything else throws.
        if (!action!.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Empty segments are skipped, so a trailing ';' is harmless.
        foreach (var assignment in action["set:".Length..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' keeps any later '=' in the value; an unknown key throws,
            // so an action cannot add parameters.
            var parts = assignment.Split('=', 2);
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var current))
            {
                throw new FormatException("修正动作格式无效。");
            }
            // The new value keeps the current value's type; numbers parse with the invariant
            // culture, and a boolean is true only for the exact text "true".
            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1],
                    NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // Setting an optional parameter also turns on its companion flag named by SetId.
            if (KnobPullTemplateDefinition.IsOptional(parts[0]))
            {
                corrected[KnobPullTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
            }
        }
        // Derived parameters are resynchronized after all assignments.
        return KnobPullParameterResolver.SyncDerived(corrected);
    }

    /// <summary>
    /// Returns true when the selection may change now.
    /// </summary>
    private bool TryLeaveKnobPullForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_kplEdit is not { } edit) return true;
        // Selecting only the knob's own body keeps the edit open.
        if (itemIds.Count > 0 && itemIds.All(id => id == _kplItemId)) return true;
        // An unapplied preview blocks switching to other items.
        if (!edit.IsApplied)
        {
            _kplPanel!.SetStatusResource("KnobPull.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseKnobPull();
            return true;
        }
        // A pending unfinished draft refuses the switch now and asks asynchronously; a discard
        // answer then closes and selects.
        _ = AskLeaveKnobPullAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveKnobPullAsync(Guid[] targetItems)
    {
        // "continue" is the default choice; only "discard" goes on.
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.KnobPull"],
            CadTexts["KnobPull.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (choice != "discard") return;
        CloseKnobPull();
        // The targets are reselected only if every one of them still exists in the session,
        // otherwise the selection is cleared.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private void CloseKnobPull()
    {
        if (_kplEdit is not null) _session.ForgetAutomaticTemplateName(_kplEdit.InstanceId);
        // Bumping the finish request makes an in-flight finish stop after its rebuild.
        _kplFinishRequest++;
        _kplFailure = null;
        _kplQueuedSteps.Clear();
        _kplStepQueue = null;
        _kplDeferredDrafts.Clear();
        _kplLastStepStructural = false;
        _kplDelay?.Cancel();
        _kplDelay?.Dispose();
        _kplDelay = null;
        _kplEvalCancel?.Cancel();
        _kplEvalCancel = null;
        _kplEvalKey = null;
        _kplFixCancel?.Cancel();
        _kplFixCancel = null;
        // The confirm serial is bumped and an open confirmation dialog is cancelled before the
        // edit session is disposed.
        _kplConfirmSerial++;
        _kplConfirming = false;
        if (_kplConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _kplConfirmTask = null;
        _kplEdit?.Dispose();
        _kplEdit = null;
        if (_kplPanel is { } panel)
        {
            // Handlers are detached before disposal so the disposed panel cannot call back into
            // this view model.
            panel.FieldChanged -= KnobPullFieldChanged;
            panel.DraftChanged -= KnobPullDraftChanged;
            panel.EditEnded -= KnobPullEditEnded;
            panel.PropertyChanged -= KnobPullPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only when it still shows this panel.
        if (ReferenceEquals(TemplateSettings, _kplPanel)) TemplateSettings = null;
        _kplPanel = null;
        _kplCandidate = null;
        _kplTicket = null;
        _kplResult = null;
        _kplPriorInput = null;
        _kplBodyNote = null;
        _kplLastModel = null;
        _kplFixes = null;
        _kplDiagnostic = null;
        ResetKnobPullView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsKnobPullOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void UpdateKnobPullEligibility()
    {
        // Runs only for an open edit that cannot output; a null edit skips this block. The output
        // epoch token is replaced so work tied to the old one is cancelled.
        if (_kplEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var staleAllowed = true;
                try
                {
                    // With selected output items the check may keep the preview; if it throws
                    // InvalidOperationException, or there are no items, the preview is marked
                    // stale and cannot be confirmed.
                    if (_cadOutputItemIds?.Length > 0)
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        staleAllowed = false;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                if (staleAllowed)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_kplPanel is { } panel && _kplEdit is { } edit)
        {
            // Finish is enabled when the current result can be applied or the panel allows
            // finishing after a build.
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var needsDraftFinish = panel.CanFinishAfterBuild(edit);
            panel.CanFinish = panel.CanApply || needsDraftFinish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        // These notifications are raised whether or not an edit is open.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsKnobPullOpen));
    }
}
