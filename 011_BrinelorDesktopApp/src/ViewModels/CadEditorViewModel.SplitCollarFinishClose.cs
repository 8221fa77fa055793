/*
 * Ends a split-collar template edit. It handles finishing (waiting for queued steps, checking
 * drafts and lock blocks, rebuilding, confirming migration, applying and closing), applying
 * correction actions, tearing down every piece of session state, recomputing output eligibility,
 * explaining why an item cannot be output, and resynchronizing when the document changes. The
 * state shared through the _scl fields can be cleared by CloseSplitCollar at any await. So async
 * paths capture the edit and panel first and compare them with ReferenceEquals afterwards, and
 * _sclFinishRequest marks older finish attempts as stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>完成/保存当前编辑；先等排队中的步骤跑完，必要时重建后再应用。</summary>
    private async Task FinishSplitCollarAsync()
    {
        // Captures the edit and panel so the checks after each await can tell whether the session
        // was closed or replaced meanwhile.
        if (_sclEdit is not { } edit || _sclPanel is not { } vm) return;
        // Loops rather than awaiting once, because by the time one queued step completes another
        // may have been queued in _sclStepQueue.
        while (_sclStepQueue is { IsCompleted: false } active)
        {
            await active;
            if (!ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel)) return;
        }
        // Finishing is refused while any field has a draft error; the user is taken to the first
        // such field instead.
        if (edit.DraftErrors.Count > 0)
        {
            SplitCollarLocate(edit.DraftErrors.Keys.First());
            return;
        }
        var values = SplitCollarValues();
        // For an already applied edit whose current values differ from the committed output, the
        // session is asked whether those values are locked; if so the block is stored, shown and
        // the panel refreshed without finishing.
        if (edit.IsApplied
            && edit.Committed is { } outputBeforeQueue
            && !SplitCollarSameInput(values, outputBeforeQueue)
            && _session.GetSplitCollarLockBlock(
                edit.InstanceId, SplitCollarParameterResolver.PrintMembers(values)) is { } blockBeforeFinish)
        {
            _sclLockBlock = blockBeforeFinish;
            await ShowSplitCollarLockBlockAsync(blockBeforeFinish, SplitCollarLockTrigger.Finish);
            RefreshSplitCollarPanel();
            return;
        }
        // Tags this attempt; a later finish or CloseSplitCollar increments the counter, so the
        // check after the rebuild drops this attempt.
        var request = ++_sclFinishRequest;
        var revision = edit.Revision;
        // Error location is only wanted during the rebuild; the finally cancels it even if the
        // rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
                await RebuildSplitCollarAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // Bails out if another finish started, the session changed, or the user edited (revision
        // moved) while the rebuild ran.
        if (request != _sclFinishRequest
            || !ReferenceEquals(edit, _sclEdit)
            || edit.Revision != revision) return;
        // The rebuild did not produce a usable result and a lock block is recorded, so that block
        // is shown as the reason.
        if (!edit.CanUseCurrentResult && _sclLockBlock is { } block)
        {
            await ShowSplitCollarLockBlockAsync(block, SplitCollarLockTrigger.Finish);
            return;
        }
        if (!edit.CanUseCurrentResult) return;
        // When the applied edit's candidate is the instance a pending migration waits on, the user
        // must confirm it; a refusal, a replaced session or blocked output after the dialog all
        // stop the finish.
        if (edit.IsApplied
            && _sclAwait is { } finishAwait
            && ReferenceEquals(edit.Candidate, finishAwait.C.Instance)
            && (!await ConfirmSplitCollarMigrationAsync("edit", finishAwait.A)
                || !ReferenceEquals(edit, _sclEdit)
                || !edit.CanOutput))
            return;
        // An unapplied edit first refreshes its preview candidate; failure or a replaced session
        // ends here.
        if (!edit.IsApplied
            && (!await RefreshSplitCollarPreviewCandidateAsync(edit) || !ReferenceEquals(edit, _sclEdit)))
            return;
        if (!edit.IsApplied)
            ApplySplitCollar();
        // Applying can still leave output blocked, in which case the editor stays open.
        if (!edit.CanOutput)
            return;
        // Read before CloseSplitCollar, which clears _sclMembersNote and disposes the edit.
        var note = _sclMembersNote;
        var characterChanged = edit.Committed is { } committedAtDone
            && SplitCollarNeedsMigration(SplitCollarIdentityOf(committedAtDone));
        CloseSplitCollar();
        // An identity change takes precedence over the members note; only one status message is
        // set.
        if (characterChanged)
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(
                SclT("Design.SplitCollar.Identity.UnchangedPending")), true);
        else if (note is not null)
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(note()), true);
    }

    /// <summary>点诊断跳到所指的参数。</summary>
    private void SplitCollarLocate(string field)
    {
        // Unknown field ids are ignored.
        if (_sclPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        // In the radial view this field lives in the dim/bore group, so that group is revealed
        // instead of locating by tab.
        if (field == "bore.diameterDelta" && SplitCollarRadialView)
        {
            RevealSplitCollarGroup("dim", "bore");
            RefreshSplitCollarPanel();
            return;
        }
        // Remembered so a tab switch caused by LocateError can be detected.
        var priorTab = vm.SelectedTab;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshSplitCollarPanel();
        if (!ReferenceEquals(priorTab, vm.SelectedTab))
        {
            // Focus is posted at ContextIdle so it runs after higher-priority dispatcher work for
            // the newly selected tab; the posted action re-checks that the panel and field still
            // exist.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(vm, _sclPanel) || !vm.Fields.ContainsKey(field)) return;
                // Clearing first makes the following assignment a change even if this field was
                // already focused.
                vm.FocusedFieldId = null;
                vm.FocusedFieldId = field;
            }, Avalonia.Threading.DispatcherPriority.ContextIdle);
        }
    }

    /// <summary>
    /// 修正按钮：把方案里的问题参数直接改成建议值，先丢掉这些参数的草稿，
    /// 再记一步修正操作。修正前的点击值由步骤带出。
    /// </summary>
    private void CorrectSplitCollar(string action)
    {
        if (action is null || _sclPanel is not { } vm || _sclEdit is not { } edit) return;
        try
        {
            var clickBefore = SplitCollarValues();
            var corrected = SplitCollarCorrect(clickBefore, action);
            // Only keys whose corrected value differs (by Equals) from the clicked values count as
            // changed.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // The flag is raised while drafts are discarded and always reset in the finally.
            _sclUpdating = true;
            try
            {
                // Only changed fields that carry a draft error lose their draft; drafts of other
                // fields stay.
                foreach (var field in changed.Where(edit.DraftErrors.ContainsKey).Distinct().ToArray())
                {
                    edit.ResolveDraft(field);
                    DiscardSplitCollarFieldDraft(vm, field);
                }
            }
            finally { _sclUpdating = false; }
            SetSplitCollarValues(corrected);
            // The step carries the pre-click values, so the correction is recorded as a single
            // step.
            SplitCollarStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or NotSupportedException)
        {
            // Parse and lookup failures from the correction are reported on the panel instead of
            // propagating.
            vm.SetFailureStatus(ex, false);
        }
    }

    /// <summary>修正动作 "set:k=v;k=v"；v 按参数类型读取。</summary>
    internal static Dictionary<string, TemplateParameterValue> SplitCollarCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // Only the "set:" form is supported; any other prefix throws NotSupportedException.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        // Starts from a copy of all values, so keys not named in the action keep their values.
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Drops the four-character "set:" prefix; empty entries are skipped, so "set:a=1;" has one
        // pair.
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any further '=' inside the value.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) throw new FormatException("修正动作格式无效。");
            // The kind comes from the template definition; an id not defined there throws
            // FormatException.
            var kind = (SplitCollarTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == kv[0])
                ?? throw new FormatException("修正动作参数无效。")).Kind;
            // Numbers are parsed with the invariant culture, so "2.5" is 2.5 in any locale. A
            // boolean is true only for the exact text "true", so "True" becomes false. Text is
            // URI-unescaped, so "a%3Bb" yields "a;b".
            corrected[kv[0]] = kind switch
            {
                TemplateParameterKind.Number => new TemplateNumberValue(
                    double.Parse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateParameterKind.Enum => new TemplateEnumValue(kv[1]),
                TemplateParameterKind.Boolean => new TemplateBooleanValue(kv[1] == "true"),
                TemplateParameterKind.Text => new TemplateTextValue(Uri.UnescapeDataString(kv[1])),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
        }
        return corrected;
    }

    /// <summary>关掉编辑：成品、视图与预览一并退回，页签回到系统设置。</summary>
    private void CloseSplitCollar()
    {
        // Done before _sclEdit is cleared, since the instance id comes from it.
        if (_sclEdit is not null)
            _session.ForgetAutomaticTemplateName(_sclEdit.InstanceId);
        // Incrementing invalidates any in-flight FinishSplitCollarAsync at its request check.
        _sclFinishRequest++;
        _sclFailure = null;
        _sclQueuedSteps.Clear();
        _sclStepQueue = null;
        _sclDeferredDrafts.Clear();
        _sclLastStepStructural = false;
        // Cancelled before disposal so anything waiting on the delay token sees cancellation.
        _sclDelay?.Cancel();
        _sclDelay?.Dispose();
        _sclDelay = null;
        _sclEvalCancel?.Cancel();
        _sclEvalCancel = null;
        _sclEvalKey = null;
        _sclFixCancel?.Cancel();
        _sclFixCancel = null;
        // Bumping the serial marks pending confirmations stale; a dialog still running is
        // cancelled.
        _sclConfirmSerial++;
        _sclConfirming = false;
        if (_sclConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _sclConfirmTask = null;
        EndSplitCollarLockSession();
        // The edit is disposed only after the lock session has ended.
        _sclEdit?.Dispose();
        _sclEdit = null;
        _sclEditSession = Guid.Empty;
        if (_sclPanel is { } closingVm)
        {
            // Handlers are detached before disposal so the closing panel raises nothing into this
            // view model.
            closingVm.FieldChanged -= SplitCollarFieldChanged;
            closingVm.DraftChanged -= SplitCollarDraftChanged;
            closingVm.EditEnded -= SplitCollarEditEnded;
            closingVm.PropertyChanged -= SplitCollarPanelPropertyChanged;
            closingVm.Dispose();
        }
        // TemplateSettings is cleared only if it still shows this panel.
        if (ReferenceEquals(TemplateSettings, _sclPanel)) TemplateSettings = null;
        _sclPanel = null; _sclCandidate = null; _sclTicket = null; _sclResult = null;
        _sclPriorInput = null; _sclMembersNote = null; _sclLockBlock = null; _sclBlocked = null;
        _sclLastEvaluation = null; _sclFixes = null; _sclDiagnostic = null; _sclAwait = null;
        // Collections are recreated with ordinal comparers rather than set to null.
        _sclExtras = new(StringComparer.Ordinal); _sclVersionBase = null;
        _sclMembers = null; _sclItemIds = new(StringComparer.Ordinal);
        _sclSelectedRole = null; _sclRegion = null; _sclRadialRaw = null; _sclRadialNumber = null;
        ResetSplitCollarView();
        // Session-level eligibility and any template proposal are dropped too.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Bindings that depend on the open state and output availability are notified.
        OnPropertyChanged(nameof(IsSplitCollarOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes output availability and the panel buttons after the edit's state changes, then
    /// notifies the dependent properties.
    /// </summary>
    private void UpdateSplitCollarEligibility()
    {
        if (_sclEdit is { CanOutput: false })
        {
            // 配方阻塞时一切输出失效（含铭牌），未确认的按钮输出退出。
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            // Cancelling and replacing the source invalidates nameplate outputs started with the
            // previous token.
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The preview is marked stale and confirmation disabled unless items exist and
                // EnsureSelectedTemplateDraftAllowed accepts them without throwing
                // InvalidOperationException.
                var nonDrafted = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        nonDrafted = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (nonDrafted)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_sclPanel is { } vm)
        {
            var edit = _sclEdit;
            if (edit is not null)
            {
                vm.CanApply = edit.CanUseCurrentResult;
                vm.CanDuplicate = edit.CanOutput;
                // 完成既覆盖"结果可用"，也覆盖"改回原来的值"：离开时现算真伪。
                var canFinishWithoutApply = vm.CanFinishAfterBuild(edit) || vm.CanFinishAfterCorrection(edit);
                // Finish stays enabled when apply is possible or either no-apply condition holds.
                vm.CanFinish = vm.CanApply || canFinishWithoutApply;
                // Applied edits show the complete-edit label; unapplied ones show apply-and-end.
                vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
                RefreshSplitCollarFooter(vm);
                vm.RefreshDisplayStatus();
            }
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsSplitCollarOpen));
        OnPropertyChanged(nameof(IsSplitCollarSaved));
    }

    /// <summary>构件是否属于正在编辑的构件集（已保存的输出或本次会话生成的构件）。</summary>
    private bool IsSplitCollarSessionMember(Guid itemId)
    {
        // With no edit open, nothing is a member.
        if (_sclEdit is not { } edit) return false;
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Members are the saved outputs of the edited instance plus items generated in this
        // session (values of _sclItemIds).
        return instance?.Outputs.Any(output => output.ItemId == itemId) == true
            || _sclItemIds.ContainsValue(itemId);
    }

    /// <summary>圆环编辑中的构件的输出否决说明；可以输出时为 null。</summary>
    internal TemplateOutputBlock? SplitCollarOutputBlock(Guid itemId)
    {
        // Null means no veto: no edit, no panel, or output currently allowed.
        if (_sclEdit is not { } edit || _sclPanel is null || edit.CanOutput) return null;
        if (!IsSplitCollarSessionMember(itemId)) return null;
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Falls back to the edit's name when the item is not in the session items.
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _sclName;
        string cause;
        var placeFirst = false;
        var draftErrors = edit.DraftErrors.Select(d => new KeyValuePair<string, string>(d.Key, d.Value)).ToArray();
        // Causes are checked in order: nothing committed, draft errors, lock block, failure, then
        // building or not generated.
        if (edit.Committed is null || instance is null)
            // 尚未做完的第一次编辑：没有任何版本可输出。
            cause = SclT("Design.SplitCollar.Host.OutputNoSaved");
        else if (draftErrors.Length > 0)
        {
            // 不绕圈地报"有未应用改动"，说出哪里和怎样的问题。
            cause = TemplateDraftCauses(_sclPanel, draftErrors);
            placeFirst = true;
        }
        else if (_sclLockBlock is { } block)
            // 被锁块拒绝的改动按锁块说明原样报出。
            cause = SplitCollarLockMessageText(block);
        else if (edit.State == TemplateEditState.Invalid && _sclFailure is (var field, var trigger, _))
        {
            // The failure is reported with its field's place and the trimmed trigger text.
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_sclPanel, field), TemplateTrimSentence(trigger())));
            // The place leads the summary only when the failure names a field.
            placeFirst = field is not null;
        }
        else
            cause = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        // The same cause serves as both summary cause and detail.
        return SplitCollarOutputBlockFor(itemId, name, edit.Committed?.ResultVersion, cause, cause, placeFirst);
    }

    internal TemplateOutputBlock SplitCollarOutputBlockFor(
        Guid itemId, string itemName, int? keptVersion, string cause, string detail, bool placeFirst)
    {
        // The item name forms the place used in both summary and detail.
        var place = CadTexts.Format("Template.Host.Place.Field", itemName);
        // With a kept version the tail names it; otherwise an empty string fills that slot.
        var tail = CadTexts.Format("Template.Host.OutputBlock.Tail",
            keptVersion is { } v ? SclF("Design.SplitCollar.OutputBlock.TailKept", v) : "");
        return new TemplateOutputBlock(itemId,
            CadTexts.Format(placeFirst ? "Template.Host.OutputBlock.SummaryPlace" : "Template.Host.OutputBlock.Summary",
                place, TemplateTrimSentence(cause)),
            SclF("Design.SplitCollar.OutputBlock.Head", place) + detail + tail);
    }

    /// <summary>选中构件，再定位到诊断指的字段所在的选项卡与那一行。</summary>
    internal bool LocateSplitCollarOutputProblem(Guid itemId)
    {
        // Only items generated in this session can be located; saved outputs return false.
        if (_sclEdit is not { } edit || _sclPanel is null || !_sclItemIds.ContainsValue(itemId)) return false;
        // Reverse lookup by item id; the first matching role is used.
        var role = _sclItemIds.First(p => p.Value == itemId).Key;
        SelectSplitCollarMember(role);
        // Prefers an error for this role or for no role, otherwise the first output gate entry.
        var issue = _sclLastEvaluation?.Errors.FirstOrDefault(i => i.Role is null || i.Role == role)
            ?? _sclLastEvaluation?.OutputGate.FirstOrDefault();
        // Field priority: first draft error, then the failure's Message when the state is Invalid,
        // then the field of the issue.
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _sclFailure?.Message : null)
            ?? (issue is null ? null : SplitCollarIssueField(issue));
        if (field is not null) SplitCollarLocate(field);
        // Returns true even when no field was found; the member is still selected.
        return true;
    }

    /// <summary>
    /// 文档变化后同步编辑会话：换了项目或构件集被移除则关闭编辑，
    /// 文档里的实例与已提交版本不同则丢弃待处理步骤并重新载入。
    /// </summary>
    private void SynchronizeSplitCollarSession()
    {
        // Ignored while committing, since the document change comes from this editor itself.
        if (_sclCommitting || _sclEdit is not { } edit || _sclPanel is null) return;
        var doc = _session.Document;
        // A different project closes the editor outright.
        if (doc.ProjectId != edit.ProjectId) { CloseSplitCollar(); return; }
        // The same document object has already been handled.
        if (ReferenceEquals(doc, _sclObservedDocument)) return;
        var priorDocument = _sclObservedDocument;
        _sclObservedDocument = doc;
        var shape = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Unchanged objects, procedural data and items mean the notification came from tooling or
        // placement, so only dimensions are refreshed.
        if (priorDocument is not null && ReferenceEquals(priorDocument.Objects, doc.Objects)
            && ReferenceEquals(priorDocument.Procedural, doc.Procedural)
            && ReferenceEquals(priorDocument.Items, doc.Items))
        {
            // 只是工具或定位造成的文档通知不能动编辑真值。
            RefreshViewportDimensions();
            return;
        }
        if (!edit.IsApplied)
        {
            // 未应用的预览在文档里找不到实例时重新锚定。
            if (shape is null) _ = ReanchorSplitCollarPreviewAsync(edit);
            // Unapplied edits are not reloaded from the document.
            return;
        }
        if (shape is null)
        {
            // Read before closing, because CloseSplitCollar disposes the edit.
            var remainedUnsaved = !edit.CanOutput;
            CloseSplitCollar();
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(remainedUnsaved
                ? SclT("Design.SplitCollar.Host.RemovedPending")
                : SclT("Design.SplitCollar.Host.Removed")), true);
            return;
        }
        // The document still matches the committed version, so only the lock block and the display
        // are refreshed.
        if (edit.Committed is { } committedAfterSync
            && shape.InputFingerprint == committedAfterSync.InputFingerprint
            && shape.ResultVersion == committedAfterSync.ResultVersion)
        {
            // 当前值已不再被锁定时清掉锁块。
            if (_sclLockBlock is not null
                && _session.GetSplitCollarLockBlock(edit.InstanceId,
                    SplitCollarParameterResolver.PrintMembers(SplitCollarValues())) is null)
                _sclLockBlock = null;
            UpdateSplitCollarEligibility();
            RefreshSplitCollarPanel();
            RefreshViewportDimensions();
            return;
        }
        // Captured before pending steps are dropped, to pick the status message.
        var draftDropped = !edit.CanOutput;
        DropSplitCollarPendingSteps();
        // 版本不连续或参数另起一步时，以文档中的实例为新的版本基准。
        var priorVersion = _sclVersionBase;
        // Example: with a base of version 4, a shape at version 5 keeps the base, while 3 or 6
        // makes the shape the new base.
        if (priorVersion is null || priorVersion.InstanceId != shape.InstanceId
            || shape.ResultVersion < priorVersion.ResultVersion
            || shape.ResultVersion > priorVersion.ResultVersion + 1
            || SplitCollarSeparateStep(priorVersion.Parameters, shape.Parameters))
            _sclVersionBase = shape;
        // Reloads the editor from the document's instance with a message saying whether a draft
        // was lost.
        ReloadSplitCollarFrom(shape, draftDropped ? "Design.SplitCollar.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }
}
