/*
 * Runs the picture-frame template editing session held in `_pfrEdit` (session state) and
 * `_pfrPanel` (settings panel); most entry points do nothing unless both are set.
 * `ReloadPictureFrameFrom` resets the whole session to a generated instance. Revert, history-jump
 * confirmation and document synchronization all funnel into it, and `ClosePictureFrame` tears
 * everything down. The finish, duplicate and confirmation flows are asynchronous. After every
 * await they re-check that `_pfrEdit`/`_pfrPanel` are still the same objects, and that request
 * counters or revisions are unchanged, so a replaced or closed session is never written to. Output
 * gating reads `CanOutput` and `CanUseCurrentResult` from the session and republishes them as
 * panel flags and bindable properties.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

// 相框模板的编辑会话：从已生成结果重载、历史跳转前确认草稿、另存为、完成、修正、关闭，
// 以及文档事实变化后的会话校准。
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Needs both a committed instance and an open panel. Pending steps are dropped first so queued
    /// edits cannot land on top of the reloaded values.
    /// </summary>
    public void RevertPictureFrameToCommitted()
    {
        var edit = _pfrEdit;
        if (edit?.Committed is not { } instance || _pfrPanel is null)
        {
            return;
        }

        DropPictureFramePendingSteps();
        ReloadPictureFrameFrom(instance, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>
    /// Used when the user abandons the draft. Reverting keeps the session open on its last
    /// generated result, while closing is the only option once nothing was ever committed.
    /// </summary>
    private void DiscardPictureFrameDraft()
    {
        // 有已生成结果时回到该结果；会话身份都不存在了，就只关闭当前面板。
        if (_pfrEdit is { Committed: not null })
        {
            RevertPictureFrameToCommitted();
            return;
        }

        ClosePictureFrame();
    }

    // 从一份已生成的实例重新装载编辑会话：参数、草稿、结果与面板状态一并复位到该实例。
    private void ReloadPictureFrameFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        // Both the session and the panel must still exist. If either was closed meanwhile,
        // reloading is skipped entirely.
        if (_pfrEdit is not { } edit || _pfrPanel is not { } vm)
        {
            return;
        }

        // Stops any pending delayed work before the parameters are overwritten, so it cannot fire
        // against the reloaded values.
        _pfrDelay?.Cancel();
        // 重建之前先作废进行中的生成，免得它在之后落回、把面板翻回旧状态。
        edit.Invalidate();
        SetPictureFrameValues(instance.Parameters);
        // The flag is raised around the draft discards and always lowered in finally, so an
        // exception cannot leave it stuck on.
        _pfrUpdating = true;
        try
        {
            // 残留的旧草稿是过期输入，一并丢弃。
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                vm.DiscardDraft(field);
            }
        }
        finally
        {
            _pfrUpdating = false;
        }

        // 结果号沿用实例自己的。
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket!;
        edit.TryAccept(ticket, instance,
            true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _pfrResult = instance;
        _pfrResultVersion = instance.ResultVersion;
        // Rebuilds the role-to-item map with ordinal keys. If the focused role is absent from the
        // new outputs, focus falls back to "frame" and the binding is notified.
        _pfrItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        if (!_pfrItemIds.ContainsKey(_pfrFocusRole))
        {
            _pfrFocusRole = "frame";
            OnPropertyChanged(nameof(PictureFrameFocusRole));
        }
        // Clears every transient build, failure and migration-wait field, because they described
        // the state before the reload.
        _pfrCandidate = null;
        _pfrTicket = null;
        _pfrBlocked = null;
        _pfrFailure = null;
        _pfrDiagnostic = null;
        _pfrAwait = null;
        // The reloaded values become the baseline that the next recorded step is compared against.
        _pfrPriorInput = PictureFrameValues();
        NormalizePictureFrameView(instance);
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        UpdatePictureFrameEligibility();
        RefreshPictureFramePanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Returns null (no blocking reason) when there is no session, when the id belongs to another
    /// instance, or when this session can already output.
    /// </summary>
    private string? PictureFrameReadinessReason(Guid instanceId)
    {
        if (_pfrEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return null;
        }

        // 当前会话的相框尚不能输出：给出指向模板的原因。
        return CadTexts.Format("Template.Host.NotReadyReason", _pfrName);
    }

    // 草稿即将随历史跳转被丢弃之前先问一句。返回 false 表示留下草稿、跳转不进行。
    private async Task<bool> ConfirmPictureFrameDraftBeforeHistoryAsync(bool undo)
    {
        // The dialog is shown only when an applied session cannot output and has a committed
        // result. In every other case the history jump simply proceeds.
        var edit = _pfrEdit;
        if (edit is not { IsApplied: true, CanOutput: false } || edit.Committed is not { } instance || _pfrPanel is null)
        {
            return true;
        }

        var answer = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.PictureFrame", _pfrName, instance.ResultVersion, undo);
        // Only the two discard answers let the jump continue. Any other answer, or a session
        // replaced while the dialog was open, keeps the draft and cancels the jump. The answer is
        // not checked against the undo direction.
        if (answer is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _pfrEdit))
        {
            return false;
        }

        RevertPictureFrameToCommitted();
        return true;
    }

    // 另存为：把当前相框复制成一套新的，名字交给会话起，随后编辑新的那份。
    private async Task DuplicatePictureFrameAsync()
    {
        // Duplicating requires an outputable session with a committed instance, so the copy is
        // always made from a generated result.
        if (_pfrEdit is not { CanOutput: true } || _pfrEdit.Committed is not { } instance)
        {
            return;
        }

        try
        {
            // The session copies the part set under the next free default name. Editing then
            // switches to the copy while keeping the current focus role. Only the two listed
            // exception types are turned into a panel failure status.
            var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.PictureFrame"]));
            await EditPictureFrameAsync(copy, _pfrFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("PictureFrame.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _pfrPanel?.SetFailureStatus(ex);
        }
    }

    // 完成编辑：等步骤队列落地，处理草稿、必要时重新生成、确认迁移、应用并补全缺失成员，最后关闭会话。
    private async Task FinishPictureFrameAsync()
    {
        if (_pfrEdit is not { } edit || _pfrPanel is not { } vm)
        {
            return;
        }

        // 先等队列尾部，让每一步都已落地；等待期间会话被替换就不再往下走。
        while (_pfrStepQueue is { IsCompleted: false } step && ReferenceEquals(edit, _pfrEdit) && ReferenceEquals(vm, _pfrPanel))
        {
            // `_pfrStepQueue` is re-read on each pass because a step that finishes may leave a
            // newer tail behind it.
            await step;
        }

        if (!ReferenceEquals(edit, _pfrEdit) || !ReferenceEquals(vm, _pfrPanel))
        {
            return;
        }

        // 仍有草稿时定位到第一条，留在编辑面板。
        if (edit.DraftErrors.Count > 0)
        {
            PictureFrameLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // 在第一次 await 之前分配请求号，之后的关闭或新的完成请求会使它失效。
        var request = ++_pfrFinishRequest;
        // The revision is captured together with the request number. Any edit made during the
        // rebuild changes it, and finishing then stops at the next check.
        var revision = edit.Revision;

        // The rebuild is bracketed by `RequestErrorLocation`/`CancelErrorLocation`, and the
        // finally guarantees the request is withdrawn even if the rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            // 当前结果不可用时先重新生成。
            if (!edit.CanUseCurrentResult)
            {
                await RebuildPictureFrameAsync();
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }

        if (request != _pfrFinishRequest || !ReferenceEquals(edit, _pfrEdit) || edit.Revision != revision)
        {
            return;
        }

        if (!edit.CanUseCurrentResult)
        {
            return; // 已写入字段批注，留在编辑面板，与生成失败同一交互
        }

        // 当前候选还在等迁移确认时先请用户确认。
        if (edit.IsApplied
            && _pfrAwait is { } pending && ReferenceEquals(edit.Candidate, pending.Instance)
            && (!await ConfirmPictureFrameMigrationAsync("edit", pending.Typed, false)
                || !ReferenceEquals(edit, _pfrEdit) || !edit.CanOutput))
        {
            return; // 等待确认期间可能换了画内容，这里不代为完成
        }

        // 首次应用则先把候选物化出去。
        if (!edit.IsApplied)
        {
            ApplyPictureFrame();
        }

        // Member completion runs only for an applied, outputable, committed session whose document
        // lacks at least one suite member.
        if (edit.IsApplied && edit.CanOutput && edit.Committed is { } incomplete
            && CadDesignSession.PictureFrameMembers(_session.Document, incomplete) is { Missing: { Count: > 0 } } lacking)
        {
            // 文档里缺了套件成员时就地补全；取得结果时文档若已变化就不写回。
            var priorDocument = _session.Document;
            var prepared = await _session.PreparePartSetAsync(incomplete, default, false);
            if (!ReferenceEquals(edit, _pfrEdit) || !ReferenceEquals(priorDocument, _session.Document) || edit.Revision != revision)
            {
                return;
            }

            // The commit is guarded by a predicate that is evaluated later and checks that the
            // current session can still use its result.
            _session.CommitPartSet(incomplete, prepared, Guid.NewGuid(), () => _pfrEdit?.CanUseCurrentResult == true);
            var style = PictureFrameStyleOf(incomplete);
            var restored = string.Join(CadTexts["Template.Host.ListSeparator"],
                lacking.Missing.Select(r => PictureFrameRoleName(r, style)));
            // 说明文在关闭会话后作为状态显示。
            _pfrMembersNote = () => CadTexts.Format("PictureFrame.Host.MembersRestored", incomplete.SuiteName, restored);
        }

        // 可输出时关闭会话；有待处理的身份迁移时提示迁移，否则显示成员补全说明。
        if (edit.CanOutput)
        {
            // Both values are read before `ClosePictureFrame`, which nulls `_pfrEdit` and
            // `_pfrMembersNote`. The migration notice takes precedence over the members note.
            var migrationHold = edit.Committed is { } committed && PictureFrameNeedsMigration(PictureFrameIdentityOf(committed));
            var membersNote = _pfrMembersNote;
            ClosePictureFrame();
            if (migrationHold)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("PictureFrame.Identity.UnchangedPending"));
            }
            else if (membersNote is not null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(membersNote()));
            }
        }
    }

    /// <summary>
    /// The field is normalized to its base field first. Unknown fields, or a closed panel, make the
    /// locate a no-op.
    /// </summary>
    private void PictureFrameLocate(string field)
    {
        // 字段先归到基础字段，再在面板上定位。
        field = PictureFrameTemplateDefinition.BaseOf(field);
        if (_pfrPanel is not { } vm || !vm.Fields.ContainsKey(field))
        {
            return;
        }

        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshPictureFramePanel();
    }

    // 执行一条修正动作：被修正改掉的字段上的草稿随之丢弃，再写入修正后的参数并记为一步。
    private void CorrectPictureFrame(string? action)
    {
        if (action is null || _pfrPanel is not { } vm || _pfrEdit is not { } edit)
        {
            return;
        }

        try
        {
            var clickBefore = PictureFrameValues();
            var corrected = PictureFrameCorrect(clickBefore, action);
            var changed = corrected.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k]))
                .ToArray();

            _pfrUpdating = true;
            try
            {
                // 只丢弃被修正改掉的字段上的草稿。
                foreach (var field in changed.Select(PictureFrameTemplateDefinition.BaseOf).Distinct()
                             .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    vm.DiscardDraft(field);
                }
            }
            finally
            {
                _pfrUpdating = false;
            }

            SetPictureFrameValues(corrected);
            // The whole correction is recorded as one "correction" step, with the pre-click values
            // as its starting point.
            PictureFrameStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Only parse and validation exceptions are shown as panel status. Since they are
            // thrown before `SetPictureFrameValues`, the parameters stay unchanged.
            vm.SetFailureStatus(ex);
        }
    }

    /// <summary>
    /// The action has the form "set:" followed by semicolon-separated key=value pairs. Each key
    /// must already exist, and the new value keeps the current value's type. For example,
    /// "set:width=120.5;mode=wide" yields a number 120.5 and an enum "wide".
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> PictureFrameCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }

        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Empty segments are skipped, so "set:" alone returns an unchanged copy. Splitting at the
        // first '=' only lets a value itself contain '='.
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var current))
            {
                throw new FormatException("修正动作格式无效。");
            }

            // Numbers and integers are parsed with the invariant culture, so "1.5" works under any
            // UI locale. A boolean becomes true only for the exact text "true"; any other text
            // yields false.
            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(
                    double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(
                    int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == true.ToString().ToLowerInvariant()),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // Setting an optional field also turns on its companion set flag, so the corrected
            // value actually takes effect.
            if (PictureFrameTemplateDefinition.IsOptional(parts[0]))
            {
                corrected[PictureFrameTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
            }
        }

        return corrected;
    }

    // 关闭会话：作废挂起的异步工作，解除面板订阅并复位全部会话状态。
    private void ClosePictureFrame()
    {
        // The automatic name is forgotten while the instance id is still available, before
        // `_pfrEdit` is cleared below.
        if (_pfrEdit is { } closing)
        {
            _session.ForgetAutomaticTemplateName(closing.InstanceId);
        }

        _pfrFinishRequest++; // 作废可能正挂着的完成检查
        _pfrFailure = null;
        _pfrQueuedSteps.Clear();
        _pfrStepQueue = null;
        _pfrDeferredDrafts.Clear();
        _pfrLastStepStructural = false;
        _pfrDelay?.Cancel();
        _pfrDelay?.Dispose();
        _pfrDelay = null;
        _pfrEvalCancel?.Cancel();
        _pfrEvalCancel = null;
        _pfrEvalKey = null;
        _pfrFixCancel?.Cancel();
        _pfrFixCancel = null;
        // Bumping the serial invalidates any confirmation still in flight.
        _pfrConfirmSerial++;
        _pfrConfirming = false;
        if (_pfrConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel(); // 进行中的确认窗口随相框会话退场
        }
        _pfrConfirmTask = null;
        _pfrEdit?.Dispose();
        _pfrEdit = null;
        // Panel events are unsubscribed before the panel is disposed, so the handlers cannot run
        // on a disposed panel.
        if (_pfrPanel is { } oldVm)
        {
            oldVm.FieldChanged -= PictureFrameFieldChanged;
            oldVm.DraftChanged -= PictureFrameDraftChanged;
            oldVm.EditEnded -= PictureFrameEditEnded;
            oldVm.PropertyChanged -= PictureFramePanelPropertyChanged;
            oldVm.Dispose();
        }
        // `TemplateSettings` is cleared only if it still shows this panel, so a different
        // template's settings are left alone.
        if (ReferenceEquals(TemplateSettings, _pfrPanel))
        {
            TemplateSettings = null;
        }
        _pfrPanel = null;
        _pfrCandidate = null;
        _pfrTicket = null;
        _pfrResult = null;
        _pfrPriorInput = null;
        _pfrMembersNote = null;
        _pfrLastModel = null;
        _pfrFixes = null;
        _pfrDiagnostic = null;
        _pfrAwait = null;
        ResetPictureFrameView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsPictureFrameOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    // 会话不能输出时作废进行中的输出，并在预览包含受阻条目时把预览标为过期；随后刷新面板按钮与门禁属性。
    private void UpdatePictureFrameEligibility()
    {
        // The output epoch is replaced with a fresh token source, which cancels any output work
        // tied to the old token.
        if (_pfrEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // 预览里的条目都不受模板草稿影响时保留预览。
                var blocked = true;
                // The preview stays valid only when it has items and the draft check passes. An
                // empty list, or an `InvalidOperationException` from the check, marks it stale and
                // disables confirmation.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet()); blocked = false; }
                    catch (InvalidOperationException) { }
                }
                if (blocked)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }

        if (_pfrPanel is { } vm && _pfrEdit is { } edit)
        {
            // Finish is offered either when the current result is usable or when the panel reports
            // it can finish after a build. The label switches between "complete edit" and "apply
            // and end".
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            var finishable = vm.CanFinishAfterBuild(edit);
            vm.CanFinish = vm.CanApply || finishable;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPictureFrameOpen));
    }

    // 输出受阻条目块：原因按草稿、生成失败、生成中/未生成的顺序归一。
    private TemplateOutputBlock? PictureFrameOutputBlock(Guid itemId)
    {
        // There is no block when there is no session, the session can output, or the panel is
        // closed.
        if (_pfrEdit is not { } edit || edit.CanOutput || _pfrPanel is null)
        {
            return null;
        }

        var project = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // The item counts as the frame's if it is among the document instance's outputs or the
        // session's own role map.
        if (!(project is not null && project.Outputs.Any(o => o.ItemId == itemId) || _pfrItemIds.ContainsValue(itemId)))
        {
            return null;
        }
        var heading = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _pfrName;
        string cause;
        var action = false;
        var drafts = edit.DraftErrors.ToArray();
        // Causes are checked in order: no saved instance, then drafts, then a recorded generation
        // failure, and otherwise building or not generated. The action flag is set only when there
        // is a field to locate.
        if (edit.Committed is null || project is null)
        {
            cause = CadTexts["PictureFrame.Host.OutputNoSaved"];
        }
        else if (drafts.Length > 0)
        {
            cause = TemplateDraftCauses(_pfrPanel, drafts);
            action = drafts[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _pfrFailure is { } failure)
        {
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_pfrPanel, failure.field), TemplateTrimSentence(failure.lines())));
            action = failure.field is not null;
        }
        else
        {
            cause = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        }
        return TemplateOutputBlockFor(itemId, heading, "PictureFrame",
            edit.Committed?.ResultVersion, cause, cause, action);
    }

    // 定位输出受阻条目的问题：先看草稿，再看生成失败的字段。
    private bool LocatePictureFrameOutputProblem(Guid itemId)
    {
        // Returns true for any item owned by the session, even when there is no draft or failure
        // field to jump to.
        var edit = _pfrEdit;
        if (edit is null || _pfrPanel is null || !_pfrItemIds.ContainsValue(itemId))
        {
            return false;
        }

        if (edit.DraftErrors.Keys.FirstOrDefault() is { } error)
        {
            PictureFrameLocate(error);
        }
        else if (edit.State == TemplateEditState.Invalid && _pfrFailure is { } failure
            && failure.field is { } field)
        {
            PictureFrameLocate(field);
        }
        return true;
    }

    // 文档事实（撤销/重做、删除）变化后校准会话：项目切换、模板条目消失或结果变化都在这里处理。
    private void SynchronizePictureFrameSession()
    {
        // Nothing runs while a commit is in progress or when no session is open.
        if (_pfrCommitting || _pfrEdit is not { } edit || _pfrPanel is null)
        {
            return;
        }

        var documentNow = _session.Document;
        // A different project means the session no longer belongs to this document, so it is
        // closed outright.
        if (documentNow.ProjectId != edit.ProjectId)
        {
            ClosePictureFrame();
            return;
        }

        if (ReferenceEquals(documentNow, _pfrObservedDocument))
        {
            return;
        }

        // 对象、程序化数据和条目都没变时只刷新视口尺寸。
        var previous = _pfrObservedDocument;
        // The observed document is updated before the comparisons, so the same document is not
        // processed twice.
        _pfrObservedDocument = documentNow;
        if (previous is not null && ReferenceEquals(previous.Objects, documentNow.Objects)
            && ReferenceEquals(previous.Procedural, documentNow.Procedural)
            && ReferenceEquals(previous.Items, documentNow.Items))
        {
            RefreshViewportDimensions();
            return;
        }

        // 按会话的实例 id 在当前文档里重新定位实例。
        var project = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied session is re-anchored without awaiting, and only when its instance is
        // missing from the document.
        if (!edit.IsApplied)
        {
            // 尚未应用的会话：模板条目被摘除就重锚预览，存在就不动。
            if (project is null)
            {
                _ = ReanchorPictureFramePreviewAsync(edit);
            }
            return;
        }

        if (project is null)
        {
            // 模板条目已从文档里删除：关闭会话并说明。
            var pending = !edit.CanOutput;
            ClosePictureFrame();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending ? CadTexts["PictureFrame.Host.RemovedPending"] : CadTexts["PictureFrame.Host.Removed"]));
            return;
        }

        // Matching fingerprint and result version mean the document holds the same result. Only
        // the display is refreshed, and drafts survive.
        if (edit.Committed is { } original && project.InputFingerprint == original.InputFingerprint
            && project.ResultVersion == original.ResultVersion)
        {
            // 结果未变，只刷新展示，不动会话。
            UpdatePictureFrameEligibility();
            RefreshPictureFramePanel();
            RefreshViewportDimensions();
            return;
        }

        // 结果变化：放掉未完成的步骤，从文档里的新实例重新装载。
        var dropDraft = !edit.CanOutput;
        DropPictureFramePendingSteps();
        ReloadPictureFrameFrom(project, dropDraft ? "PictureFrame.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }
}
