/*
 * Runs the later part of a headphone stand part-set edit: committing a built result to the
 * session, going back to the committed version, the finish flow, parameter corrections and closing
 * the editor. Much of the shared state lives in `_hph*` fields. `_hphUpdating` is held around
 * draft discards so that panel callbacks are not recorded as edits. `_hphFinishRequest` and
 * reference checks on `_hphEdit` and `_hphPanel` let awaited work see that the editor was closed
 * or replaced in the meantime. `CloseHeadphoneStand` tears down every one of these fields, unhooks
 * the panel's events and then disposes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Commits with `_hphCommitting` held. The edit identity is reused from the ticket only when
    /// the sorted output role lists match. For example, roles {arm, base} before and {base} after
    /// count as an identity replacement and get a fresh Guid. The session receives a callback that
    /// re-reads `CanUseCurrentResult` from whatever edit is open when it runs.
    /// </summary>
    private void CommitHeadphoneStand(
        CadPartSetTemplateInstance result,
        CadDocument document,
        TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        _hphCommitting = true;
        try
        {
            var identityReplacement = previous is not null &&
                !previous.Outputs.Select(static o => o.Role).Order(StringComparer.Ordinal)
                    .SequenceEqual(result.Outputs.Select(static o => o.Role).Order(StringComparer.Ordinal), StringComparer.Ordinal);
            _session.CommitPartSet(result, document, identityReplacement ? Guid.NewGuid() : ticket.EditIdentity,
                () => _hphEdit?.CanUseCurrentResult == true);
            _hphEdit!.ConfirmCommitted(result);
            _hphResultVersion = result.ResultVersion;
            // A first commit has no earlier instance to compare with, so no members note is kept.
            _hphMembersNote = previous is null ? null : HeadphoneStandMembersNote(previous, result);
        }
        finally
        {
            // Runs even when the commit throws, so the observed document always tracks the session
            // and the flag is never left set.
            _hphObservedDocument = _session.Document;
            _hphCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Returns a deferred note; texts are looked up only when the returned function is invoked.
    /// Each current output yields a New, Same or Changed part. Each role present only before yields
    /// a Retired part. Example: before {base, arm}, after {base, hook} gives base Same/Changed,
    /// hook New, arm Retired, joined with the separator resource.
    /// </summary>
    internal static Func<string> HeadphoneStandMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        var styleAfter = HeadphoneStandParameterResolver.E(after.Parameters, "style");
        // Retired roles are named with the old style, since they no longer exist under the new
        // one.
        var styleBefore = HeadphoneStandParameterResolver.E(before.Parameters, "style");
        foreach (var output in after.Outputs)
        {
            var previous = before.Outputs.FirstOrDefault(o => o.Role == output.Role);
            var role = output.Role;
            // An output with no revision is reported as revision 1.
            var revision = output.Revision ?? 1;
            // Geometry fingerprints decide when both sides have one; otherwise the mesh
            // fingerprints are compared, so two null mesh fingerprints count as the same.
            var same = previous is not null && (previous.GeometryFingerprint is { } previousGeometry &&
                output.GeometryFingerprint is { } outputGeometry
                    ? previousGeometry == outputGeometry
                    : previous.MeshFingerprint == output.MeshFingerprint);
            var key = previous is null ? "HeadphoneStand.Host.Member.New"
                : same ? "HeadphoneStand.Host.Member.Same" : "HeadphoneStand.Host.Member.Changed";
            parts.Add(() => UiTexts.Format(key, HeadphoneStandRoleName(role, styleAfter), revision));
        }

        foreach (var output in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        {
            var role = output.Role;
            parts.Add(() => UiTexts.Format("HeadphoneStand.Host.Member.Retired",
                HeadphoneStandRoleName(role, styleBefore)));
        }

        return () => string.Join(UiTexts["HeadphoneStand.Host.MemberSeparator"], parts.Select(p => p()));
    }

    /// <summary>请求失效时同步放弃尚未提交的编辑序列化；已开始提交的那一步无法被抢占。</summary>
    private void DropHeadphoneStandPendingSteps()
    {
        _hphQueueGeneration++;
        _hphQueuedSteps.Clear();
        _hphStepQueue = null;
        _hphLastStepStructural = false;
        // Keys are copied before clearing so the panel's drafts can still be discarded afterwards.
        var draftFields = _hphDeferredDrafts.Keys.ToArray();
        _hphDeferredDrafts.Clear();
        if (draftFields.Length == 0 || _hphPanel is not { } panel) { return; }
        // Without this flag, discarding the panel draft could be registered again by the fallback
        // commit.
        _hphUpdating = true; // 丢弃草稿不能被兜底提交重新登记
        try { foreach (var field in draftFields) { panel.DiscardDraft(field); } }
        finally { _hphUpdating = false; }
    }

    /// <summary>同一实例内回到当前文档已接受的版本并世代化请求。完成闸
    /// 需要复用这一原子行为；不要临时拼接 Reload 与草稿清理。</summary>
    public void RevertHeadphoneStandToCommitted()
    {
        // No-op when nothing has been committed or the panel is closed; pending steps are dropped
        // before the reload so none of them runs against the restored values.
        if (_hphEdit?.Committed is not { } committed || _hphPanel is null) { return; }
        DropHeadphoneStandPendingSteps();
        ReloadHeadphoneStandFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void DiscardHeadphoneStandDraft()
    {
        // With no committed version there is nothing to go back to, so discarding closes the
        // editor instead.
        if (_hphEdit?.Committed is not null) { RevertHeadphoneStandToCommitted(); return; }
        CloseHeadphoneStand();
    }

    /// <summary>
    /// Resets the open edit to an already built instance without rebuilding. Parameters are written
    /// back first, then every draft error is resolved. A build ticket for the instance's input
    /// fingerprint is then opened and immediately satisfied with the instance itself and confirmed
    /// as committed. This makes the edit treat it as both current and committed.
    /// </summary>
    private void ReloadHeadphoneStandFrom(
        CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_hphEdit is not { } edit || _hphPanel is not { } panel) { return; }
        _hphDelay?.Cancel();
        edit.Invalidate();
        SetHeadphoneStandValues(instance.Parameters);
        _hphUpdating = true;
        try
        {
            // Keys are snapshotted because the loop body resolves the very entries being
            // enumerated.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            { edit.ResolveDraft(field); panel.DiscardDraft(field); }
        }
        finally { _hphUpdating = false; }
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _hphResult = instance;
        _hphResultVersion = instance.ResultVersion;
        _hphItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // The focus role survives only if the reloaded outputs still contain it; otherwise it
        // falls back to the first output, which relies on the instance having at least one output.
        if (!_hphItemIds.ContainsKey(_hphFocusRole))
        { _hphFocusRole = instance.Outputs[0].Role; OnPropertyChanged(nameof(HeadphoneStandFocusRole)); }
        _hphCandidate = null; _hphTicket = null; _hphBlocked = null;
        // The prior input becomes the values just written back, so later steps compare against the
        // reloaded state.
        _hphFailure = null; _hphPriorInput = HeadphoneStandValues(); NormalizeHeadphoneStandView(instance);
        FillHeadphoneStandStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateHeadphoneStandEligibility();
        RefreshHeadphoneStandPanel();
        RefreshViewportDimensions();
    }

    // 副本是快照；面板仍绑定原实例，输出块和锁钩必须按画面实例判定，否则提交完成
    // 之后原实例的规划完成会让副本显示 Generated。
    private string? HeadphoneStandReadinessReason(Guid instanceId)
    {
        // Only the instance bound to the panel reports a reason; other instances and outputtable
        // edits return null.
        if (_hphEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) { return null; }
        return CadTexts.Format("Template.Host.NotReadyReason", _hphName);
    }

    private async Task<bool> ConfirmHeadphoneStandDraftBeforeHistoryAsync(bool undo)
    {
        // Returns true, meaning the history step may proceed, whenever there is no applied but
        // unoutputtable edit with a committed version.
        if (_hphEdit is not { } edit || !edit.IsApplied || edit.CanOutput
            || edit.Committed is not { } committed || _hphPanel is null) { return true; }
        var action = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.HeadphoneStand",
            _hphName, committed.ResultVersion, undo);
        // Any answer other than the two discard actions cancels the undo or redo. It is also
        // cancelled if a different edit was opened while the dialog was awaited.
        if (!(action == "discard-undo" || action == "discard-redo") || !ReferenceEquals(edit, _hphEdit)) { return false; }
        RevertHeadphoneStandToCommitted();
        return true;
    }

    private async Task DuplicateHeadphoneStandAsync()
    {
        // Only a committed, outputtable result can be copied; the copy gets the next free default
        // name and opens with the current focus role.
        if (_hphEdit is not { } edit || !edit.CanOutput || edit.Committed is not { } committed) { return; }
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.HeadphoneStand"]), CancellationToken.None);
            await EditHeadphoneStandAsync(copy, _hphFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("HeadphoneStand.Host.Copied", copy.SuiteName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        { _hphPanel?.SetFailureStatus(exception, false); }
    }

    private async Task FinishHeadphoneStandAsync()
    {
        if (_hphEdit is not { } edit || _hphPanel is not { } panel) { return; }
        Task? step;
        // The queue field is re-read after each await because new steps can be queued meanwhile;
        // replacing the edit or panel abandons the finish.
        while ((step = _hphStepQueue) is not null && !step.IsCompleted)
        {
            await step;
            if (!ReferenceEquals(edit, _hphEdit) || !ReferenceEquals(panel, _hphPanel)) { return; }
        }
        if (edit.DraftErrors.Count > 0)
        {
            HeadphoneStandLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Closing the editor also increments `_hphFinishRequest`, so a close or a newer finish
        // during the rebuild makes the check below return. An edit that bumps the revision has the
        // same effect.
        var request = ++_hphFinishRequest;
        var revision = edit.Revision;
        panel.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) { await RebuildHeadphoneStandAsync(null); } }
        finally { panel.CancelErrorLocation(); }
        if (request != _hphFinishRequest || !ReferenceEquals(edit, _hphEdit) || edit.Revision != revision) { return; }
        if (!edit.CanUseCurrentResult) { return; } // 失败与驳回：面板仍开着，问题栏说明了原因
        if (!edit.IsApplied) { ApplyHeadphoneStand(); }
        // The editor closes only when the result is outputtable. The note is captured first
        // because `CloseHeadphoneStand` clears `_hphMembersNote`.
        if (edit.CanOutput)
        {
            var note = _hphMembersNote;
            CloseHeadphoneStand();
            if (note is not null) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(note())); }
        }
    }

    private void HeadphoneStandLocate(string field)
    {
        // Suffixed field keys are mapped to their base field; fields the panel does not show are
        // ignored.
        field = HeadphoneStandTemplateDefinition.BaseOf(field);
        if (_hphPanel is not { } panel || !panel.Fields.ContainsKey(field)) { return; }
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshHeadphoneStandPanel();
    }

    private void CorrectHeadphoneStand(string? action)
    {
        if (action is null || _hphPanel is not { } panel || _hphEdit is not { } edit) { return; }
        try
        {
            // The values before the click are kept both to find which fields actually changed and
            // to pass to the step as its prior input.
            var clickBefore = HeadphoneStandValues();
            var corrected = HeadphoneStandCorrect(clickBefore, action);
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _hphUpdating = true;
            try
            {
                // Draft errors are cleared only for base fields whose value changed, so unrelated
                // drafts survive the correction.
                foreach (var field in changed.Select(HeadphoneStandTemplateDefinition.BaseOf).Distinct()
                    .Where(edit.DraftErrors.ContainsKey))
                { edit.ResolveDraft(field); panel.DiscardDraft(field); }
            }
            finally { _hphUpdating = false; }
            SetHeadphoneStandValues(corrected);
            HeadphoneStandStepChanged(
                "correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        { panel.SetFailureStatus(exception, false); }
    }

    internal static Dictionary<string, TemplateParameterValue> HeadphoneStandCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string action)
    {
        // Action format is "set:" followed by ";"-separated key=value pairs, e.g.
        // "set:a=12.5;b=true". Empty entries are skipped, and the value keeps everything after the
        // first "=". The input dictionary is copied and left unchanged.
        if (!action.StartsWith("set:", StringComparison.Ordinal)) { throw new NotSupportedException("未知的修正动作。"); }
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = assignment.Split('=', 2);
            // A key must already exist, since its current value's type decides how the text is
            // parsed.
            if (pair.Length != 2 || !corrected.TryGetValue(pair[0], out var current))
            { throw new FormatException("修正动作格式无效。"); }
            TemplateParameterValue next = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(
                    double.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(pair[1]),
                TemplateBooleanValue => new TemplateBooleanValue(pair[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            corrected[pair[0]] = next;
            // Setting an optional parameter also sets its companion flag to true, marking it as
            // explicitly chosen.
            if (HeadphoneStandTemplateDefinition.OptionalKeys.Contains(pair[0]))
            { corrected[HeadphoneStandTemplateDefinition.SetId(pair[0])] = new TemplateBooleanValue(true); }
        }
        return corrected;
    }

    private void CloseHeadphoneStand()
    {
        if (_hphEdit is not null) { _session.ForgetAutomaticTemplateName(_hphEdit.InstanceId); }
        // Invalidates any finish still awaiting a rebuild.
        _hphFinishRequest++;
        _hphFailure = null;
        _hphQueuedSteps.Clear();
        _hphStepQueue = null;
        _hphDeferredDrafts.Clear();
        _hphLastStepStructural = false;
        _hphDelay?.Cancel();
        _hphDelay?.Dispose();
        _hphDelay = null;
        _hphEvalCancel?.Cancel();
        _hphEvalCancel = null;
        _hphEvalKey = null;
        _hphFixCancel?.Cancel();
        _hphFixCancel = null;
        _hphConfirmSerial++; // 已派出的确认一律作废
        _hphConfirming = false;
        // The dialog is cancelled only when a confirmation is still running; the serial bump above
        // already voids its result.
        if (_hphConfirmTask is { IsCompleted: false }) { DeskPlateDialog.Cancel(); }
        _hphConfirmTask = null;
        _hphEdit?.Dispose();
        _hphEdit = null;
        if (_hphPanel is { } panel)
        {
            // Handlers are removed before the panel is disposed so its teardown cannot call back
            // into this view model.
            panel.FieldChanged -= HeadphoneStandFieldChanged;
            panel.DraftChanged -= HeadphoneStandDraftChanged;
            panel.EditEnded -= HeadphoneStandEditEnded;
            panel.PropertyChanged -= HeadphoneStandPanelPropertyChanged;
            panel.Dispose();
        }

        // 只空出自己的位置
        if (ReferenceEquals(TemplateSettings, _hphPanel)) { TemplateSettings = null; }
        _hphPanel = null;
        _hphCandidate = null;
        _hphTicket = null;
        _hphResult = null;
        _hphPriorInput = null;
        _hphMembersNote = null;
        _hphLastModel = null;
        _hphFixes = null;
        ResetHeadphoneStandView();
        _session.TemplateOutputEligibility = null;
        // 取消时必须丢弃可能已经解析出的候选
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsHeadphoneStandOpen));
        OnPropertyChanged(nameof(HeadphoneStandFocusRole));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Refreshes output gates after the edit state changes. When an edit is open but cannot output,
    /// the output epoch is replaced, which cancels the previous token. An open output preview then
    /// goes stale unless the selected items pass the draft check.
    /// </summary>
    private void UpdateHeadphoneStandEligibility()
    {
        // The comparison to false skips this branch when no edit is open.
        if (_hphEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var produces = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    // If the check does not throw, the selection is allowed and the preview stays
                    // valid; with no selected items the preview is always marked stale.
                    try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet()); produces = false; }
                    catch (InvalidOperationException) { }
                }
                if (produces)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_hphPanel is { } panel && _hphEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var previewFinish = panel.CanFinishAfterBuild(edit);
            // Finish stays enabled while a build is pending if the panel reports it can finish
            // after that build.
            panel.CanFinish = panel.CanApply || previewFinish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsHeadphoneStandOpen));
    }

    private TemplateOutputBlock? HeadphoneStandOutputBlock(Guid itemId)
    {
        // Blocks only items belonging to this edit, found either in the session's stored instance
        // or in the item ids loaded into the editor.
        if (_hphEdit is not { CanOutput: false } edit || _hphPanel is null) { return null; }
        var template = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if ((template is null || !template.Outputs.Any(o => o.ItemId == itemId))
            && !_hphItemIds.ContainsValue(itemId)) { return null; }
        var title = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _hphName;
        string cause; bool field = false;
        var errors = edit.DraftErrors.ToArray();
        // Causes are checked in priority order: nothing saved, then draft errors, then a recorded
        // failure while invalid, then building or not generated.
        if (edit.Committed is null || template is null)
        { cause = CadTexts["HeadphoneStand.Host.OutputNoSaved"]; }
        else if (errors.Length > 0)
        { cause = TemplateDraftCauses(_hphPanel, errors); field = errors[0].Key is not null; }
        else if (edit.State == TemplateEditState.Invalid && _hphFailure is { } failure)
        { cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
            CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_hphPanel, failure.Field),
                TemplateTrimSentence(failure.Why()))); field = failure.Field is not null; }
        else { cause = CadTexts[edit.State == TemplateEditState.Building
            ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"]; }
        return TemplateOutputBlockFor(itemId, title, "HeadphoneStand", edit.Committed?.ResultVersion,
            cause, cause, field);
    }

    private bool LocateHeadphoneStandOutputProblem(Guid itemId)
    {
        if (_hphEdit is not { } edit || _hphPanel is null) { return false; }
        // A missing item yields the default pair with a null key, which returns false.
        var role = _hphItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
        if (role is null) { return false; }
        FocusHeadphoneStandRole(role);
        // Draft errors take precedence; the failure field is used only when the edit is in the
        // Invalid state.
        var field = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _hphFailure?.Field : null);
        if (field is not null) { HeadphoneStandLocate(field); }
        return true;
    }
}
