/*
 * Carries bushing template input from raw field drafts to a committed document change. Drafts are
 * recorded or deferred, valid input is debounced into rebuilds, a usable result becomes a preview
 * candidate, and that candidate is committed through the session. The methods share the current
 * edit session, the panel and a set of _bsh fields such as candidate, ticket, result, deferred
 * drafts and step queue. Most methods first check that the edit or panel they captured is still
 * current, because awaits and posted callbacks can outlive an edit. Finishing waits for queued
 * steps, then rebuilds, confirms and commits in that order before closing.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using System.IO;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>孔轴模板宿主。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>字段原始输入变化：有草稿时记录（或在阶跃排队时延后），草稿消除后重建或恢复基线。</summary>
    private void BushingDraftChanged(object? sender, (string Field, bool HasDraft, string Text) draft)
    {
        // _bshUpdating is set while this class rewrites fields itself, so those echoed events are
        // ignored here; with no active edit there is nothing to record.
        if (_bshUpdating || _bshEdit is not { } edit) return;
        if (draft.HasDraft)
        {
            // A field that is already deferred only gets its newest text stored, so the later
            // replay uses the last typed value and no second deferral task starts.
            if (_bshDeferredDrafts.ContainsKey(draft.Field))
                _bshDeferredDrafts[draft.Field] = draft.Text;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && BushingStepPending(edit, BushingValues()))
            {
                // While an applied edit still has a parameter step pending, a fresh draft on an
                // error-free field is parked and handed to DeferBushingDraftAsync instead of being
                // recorded as an error right away.
                _bshDeferredDrafts[draft.Field] = draft.Text;
                _ = DeferBushingDraftAsync(edit, draft.Field);
            }
            else
            {
                // Otherwise the draft is recorded on the edit, the pending debounced build is
                // cancelled so it cannot run on this input, and the view falls back to the last
                // valid result.
                edit.ChangeDraft(draft.Field, draft.Text);
                _bshDelay?.Cancel();
                if (_bshPanel is { } panel) panel.IsBuilding = false;
                ShowBushingLastValidForRawInput(edit);
            }
        }
        else if (!_bshDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            // A cleared draft either drops a parked deferral, where Remove returns true and
            // nothing more happens, or resolves a recorded field error here; a field with neither
            // needs no work.
            edit.ResolveDraft(draft.Field);
            // 输入回到已确认基线时直接恢复，否则重新排队构建。
            if (!(edit.IsApplied && edit.Committed is { } committed
                && BushingSameInput(BushingValues(), committed) && edit.TryRestoreCommitted()))
                ScheduleBushingBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // Eligibility, panel and tree are refreshed on every path, including the deferral
        // branches.
        UpdateBushingEligibility();
        RefreshBushingPanel();
        RefreshObjectTree();
    }

    /// <summary>原始输入无效时收起诊断视图，显示最近一次有效结果。</summary>
    private void ShowBushingLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // A call made for an edit that has since been replaced does nothing.
        if (!Equals(edit, _bshEdit)) return;
        if (_bshDiagnostic is not null)
        {
            // Dropping the diagnostic and normalizing the view moves the viewport from failure
            // diagnostics back to the last valid model.
            _bshDiagnostic = null;
            NormalizeBushingView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// When an edit ends with no field errors while still Draft or Stale, a rebuild is started
    /// without awaiting it before EndEdit runs; with field errors the edit simply ends.
    /// </summary>
    private void BushingEditEnded(object? sender, EventArgs args)
    {
        if (_bshEdit is not { } edit) return;
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildBushingAsync();
        edit.EndEdit();
    }

    /// <summary>防抖排队一次构建。</summary>
    private void ScheduleBushingBuild()
    {
        // Each call cancels and disposes the previous source, so only the last of several quick
        // calls survives the 400 ms wait: calls at 0 ms and 200 ms lead to a single rebuild at
        // about 600 ms.
        _bshDelay?.Cancel();
        _bshDelay?.Dispose();
        _bshDelay = new CancellationTokenSource();
        _bshPanel?.RefreshResolution();
        if (_bshPanel is { } panel)
            BshStatus(panel, panel.Resolution.IsValid ? "Design.Bushing.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateBushingEligibility();
        RefreshBushingPanel();
        RefreshViewportDimensions();
        _ = DelayedBushingBuildAsync(_bshDelay.Token);
    }

    private async Task DelayedBushingBuildAsync(CancellationToken token)
    {
        try
        {
            // Cancellation during the wait ends the task quietly through the filter below; an
            // OperationCanceledException while the token is not cancelled still propagates.
            await Task.Delay(400, token);
            await RebuildBushingAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// True only when an applied, error-free edit with a committed instance has prior input that
    /// differs semantically from it, and that input has no cached evaluation or one that can
    /// complete; an unknown evaluation counts as needing a commit.
    /// </summary>
    private bool NeedsBushingPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed) return false;
        if (BushingSameInput(prior, committed)) return false;
        return BushingCachedEvaluation(prior, null) is not { } evaluation || evaluation.CanComplete;
    }

    /// <summary>
    /// Compares by parameter meaning through the resolver, not by raw dictionary equality.
    /// </summary>
    private static bool BushingSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => BushingParameterResolver.SameSemantics(values, committed.Parameters, null, null);

    /// <summary>
    /// Used after a stale-result commit failure; it acts only if the same edit is current and no
    /// newer revision started since the ticket, then invalidates the result and queues a fresh
    /// debounced build.
    /// </summary>
    private void RetryBushingAfterReload(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateBuildTicket ticket)
    {
        if (!Equals(edit, _bshEdit) || edit.Revision != ticket.Revision) return;
        edit.Invalidate();
        if (_bshPanel is { } panel) panel.IsBuilding = false;
        ScheduleBushingBuild();
    }

    /// <summary>生成诊断用网格与打印坐标系；生成失败返回 null。</summary>
    internal static (CadMeshData Mesh, CadRigidPose Frame)? BushingDiagnosticMesh(BushingEvaluation model, CancellationToken token)
    {
        try
        {
            // The member mesh is moved into its placement and paired with the print frame; only
            // the three listed exception types become null, and any other exception propagates.
            return (DeskPlateGeometryKit.Transform(BushingGenerator.BuildMember(model, token), BushingGenerator.Placement(model)),
                BushingGenerator.PrintFrame(model, null));
        }
        catch (Exception ex) when (ex is BushingGenerationException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Commits while _bshCommitting is set and keeps the ticket's edit identity only for an
    /// ordinary step. A switch-field or fit-profile change, a generator version change or a
    /// confirmed migration passes null instead. With previous null, as from ApplyBushing, only
    /// migrationConfirmed forces a new identity, and a successful commit always resets the version
    /// base.
    /// </summary>
    private void CommitBushingCandidate(BushingCandidate candidate, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous, bool migrationConfirmed = false)
    {
        _bshCommitting = true;
        try
        {
            var instance = candidate.Instance;
            var separateStep = previous is not null && BushingSeparateStep(previous.Parameters, instance.Parameters);
            var generatorChanged = previous is not null && previous.GeneratorVersion != instance.GeneratorVersion;
            var newIdentity = separateStep || generatorChanged || migrationConfirmed;
            Guid? editIdentity = newIdentity ? null : ticket.EditIdentity;
            // The session gets the edit revision, -1 without an edit, and a callback that rechecks
            // CanUseCurrentResult; only a true result updates the edit and the version fields.
            if (_session.CommitBushing(candidate, _bshEdit?.Revision ?? -1,
                () => _bshEdit?.CanUseCurrentResult ?? false, editIdentity))
            {
                _bshEdit!.ConfirmCommitted(instance);
                _bshResultVersion = instance.ResultVersion;
                _bshMembersNote = previous is null ? null : BushingMembersNote(previous, instance);
                if (previous is null || newIdentity) _bshVersionBase = instance;
            }
        }
        finally
        {
            // The observed document is recorded even when the commit returns false or throws; the
            // card refresh after the finally runs only if no exception escaped.
            _bshObservedDocument = _session.Document;
            _bshCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>切换类字段或配合档案变化时须作为独立一步提交。</summary>
    internal static bool BushingSeparateStep(IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after)
        => BushingSwitchFields.Append("fit.j01ProfileRef")
            .Any(k => !Equals(before.GetValueOrDefault(k), after.GetValueOrDefault(k)));

    /// <summary>
    /// Returns the stored base only for an ordinary step on the same instance; no previous
    /// instance, a migration, no stored base, a base with another InstanceId or a separate-step
    /// change all give null.
    /// </summary>
    private CadPartSetTemplateInstance? BushingVersionBaseFor(CadPartSetTemplateInstance? previous,
        IReadOnlyDictionary<string, TemplateParameterValue> values, string? migration)
    {
        if (previous is null || migration is not null || _bshVersionBase is not { } versionBase
            || versionBase.InstanceId != previous.InstanceId) return null;
        return BushingSeparateStep(previous.Parameters, values) ? null : versionBase;
    }

    /// <summary>提交后状态栏的成员说明：几何变化、仅身份变化或未变。</summary>
    internal static Func<string> BushingMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var beforeOutput = before.Output("bushing");
        var afterOutput = after.Output("bushing");
        var version = after.ResultVersion;
        // If either instance lacks a "bushing" output, the note falls back to "same" with the
        // result version.
        if (beforeOutput is null || afterOutput is null)
            return () => BshF("Design.Bushing.Host.Member.Same", version);
        var revision = afterOutput.Revision.GetValueOrDefault(1);
        // Geometry fingerprints are compared when both sides have one, otherwise mesh
        // fingerprints; missing revisions count as 1.
        var sameGeometry = beforeOutput.GeometryFingerprint is { } beforePrint
            && afterOutput.GeometryFingerprint is { } afterPrint
            ? beforePrint == afterPrint
            : beforeOutput.MeshFingerprint == afterOutput.MeshFingerprint;
        var role = BushingRoleName(BushingParameterResolver.Structure(after.Parameters));
        if (!sameGeometry)
            return () => BshF("Design.Bushing.Host.Member.Changed", role, revision);
        // Same geometry with a higher revision reports an identity-only change: before revision
        // null (counted as 1) and after revision 2 gives IdentityOnly with 2. Each note is a Func,
        // so its text is formatted only when called.
        if (revision > beforeOutput.Revision.GetValueOrDefault(1))
            return () => BshF("Design.Bushing.Host.Member.IdentityOnly", role, revision);
        return () => BshF("Design.Bushing.Host.Member.Same", version);
    }

    /// <summary>
    /// Applies from the panel only after a usable result has become a current preview candidate.
    /// </summary>
    private async Task ApplyBushingFromPanelAsync()
    {
        if (!(_bshEdit?.CanUseCurrentResult ?? false)) return;
        if (!await RefreshBushingPreviewCandidateAsync(_bshEdit!)) return;
        ApplyBushing();
    }

    /// <summary>
    /// Returns true at once when the edit is already applied or the stored candidate is still
    /// current, and false when there is no result yet or it is unusable.
    /// </summary>
    internal async Task<bool> RefreshBushingPreviewCandidateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!Equals(edit, _bshEdit)) return false;
        if (edit.IsApplied || (_bshCandidate is not null && _session.IsBushingCandidateCurrent(_bshCandidate))) return true;
        // The result is captured so that a rebuild finishing during the awaits below is detected
        // and the prepared candidate discarded.
        var beforeResult = _bshResult;
        if (beforeResult is null || !edit.CanUseCurrentResult) return false;
        try
        {
            var values = BushingValues();
            var profiles = await BushingProfilesAsync(CancellationToken.None);
            if (!Equals(edit, _bshEdit)) return false;
            var candidate = await _session.PrepareBushingAsync(new BushingUpdate(
                edit.InstanceId, values, edit.Revision)
            {
                SuiteName = _bshName,
                MemberName = BushingMemberName(),
                Origin = _bshOrigin,
                PreviewItemId = _bshItemId,
                FitProfiles = profiles,
                FitService = _bshFitSource.Status
            });
            // Everything is rechecked after preparing; a candidate another call made current
            // meanwhile counts as success, while a changed result, a missing document or a stale
            // candidate gives false.
            if (!Equals(edit, _bshEdit) || edit.IsApplied || !edit.CanUseCurrentResult) return false;
            if (_bshCandidate is not null && _session.IsBushingCandidateCurrent(_bshCandidate)) return true;
            if (!Equals(beforeResult, _bshResult) || candidate.Document is null || !_session.IsBushingCandidateCurrent(candidate))
                return false;
            // The candidate gets its own ticket keyed by the hash of the current values and must
            // be accepted by the edit before it is stored and shown.
            var ticket = edit.BeginBuild(CadTemplateInstance.Hash(values)).Ticket;
            if (!edit.TryAccept(ticket, candidate.Instance, true,
                new TemplateResultCapabilities(true, true))) return false;
            _bshCandidate = candidate;
            _bshResult = candidate.Instance;
            _bshTicket = ticket;
            _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
            return true;
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only on the panel of the edit that started the call.
            if (Equals(edit, _bshEdit)) _bshPanel?.SetFailureStatus(ex, true);
            return false;
        }
    }

    /// <summary>点击“确认”：提交当前候选，一次性改文档。</summary>
    private void ApplyBushing()
    {
        var candidate = _bshCandidate;
        if (candidate is null || _bshTicket is null || _bshEdit is not { } edit) return;
        // The edit's current result must be the very candidate instance by reference; otherwise a
        // newer result exists and nothing is committed.
        if (!ReferenceEquals(edit.RequireCurrentResult(false), candidate.Instance)) return;
        try { CommitBushingCandidate(candidate, _bshTicket, previous: null); }
        catch (BushingStaleResultException)
        {
            // A stale-result exception becomes a queued rebuild instead of propagating.
            RetryBushingAfterReload(edit, _bshTicket);
            return;
        }
        // A commit the session refused leaves the edit unapplied and the panel untouched.
        if (!edit.IsApplied) return;
        // 提交成功：结束编辑并选中新产物。
        _bshPanel!.IsApplied = true;
        edit.EndEdit();
        if (candidate.Instance.Outputs.Count > 0) SelectDesignItems([candidate.Instance.Outputs[0].ItemId]);
        UpdateBushingEligibility();
        RefreshBushingPanel();
        RefreshViewportDimensions();
    }

    /// <summary>丢弃排队中的参数阶跃与延后的字段草稿。</summary>
    private void DropBushingPendingSteps()
    {
        // Advancing the generation, emptying the queue and resetting the structural flag leave no
        // queued step in place.
        _bshQueueGeneration++;
        _bshQueuedSteps.Clear();
        _bshStepQueue = null;
        _bshLastStepStructural = false;
        // Keys are copied before Clear so each deferred field can still have its panel draft
        // discarded afterwards.
        var remaining = _bshDeferredDrafts.Keys.ToArray();
        _bshDeferredDrafts.Clear();
        if (remaining.Length == 0 || _bshPanel is not { } panel) return;
        // 丢弃草稿时抑制字段回推。
        _bshUpdating = true;
        try { foreach (var field in remaining) DiscardBushingFieldDraft(panel, field); }
        finally { _bshUpdating = false; }
    }

    /// <summary>
    /// 继续修改中明确放弃草稿：按已验证基线重载整体，并收掉遗留草稿。
    /// </summary>
    public void RevertBushingToCommitted()
    {
        // Needs both a committed baseline and a panel; pending steps are dropped first so no
        // deferred draft is replayed onto the restored values.
        if (_bshEdit?.Committed is not { } committed || _bshPanel is null) return;
        DropBushingPendingSteps();
        ReloadBushingFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>丢弃草稿；尚无已验证基线时退出整个编辑。</summary>
    private void DiscardBushingDraft()
    {
        if (_bshEdit?.Committed is not null) { RevertBushingToCommitted(); return; }
        CloseBushing();
    }

    /// <summary>按实例重载参数与结果，用于放弃草稿等回到基线的场合。</summary>
    private void ReloadBushingFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_bshEdit is not { } edit || _bshPanel is not { } panel) return;
        // 先取消排队的防抖构建，避免到点后对新基线再重建一遍。
        _bshDelay?.Cancel();
        // Invalidating first keeps the current result from being used while fields are rewritten.
        edit.Invalidate();
        SetBushingWholeValues(instance.Parameters);
        // 抑制回推字段事件。
        _bshUpdating = true;
        try {
            // The loop runs over a snapshot of the keys, so it is unaffected if ResolveDraft
            // changes DraftErrors.
            foreach (var field in edit.DraftErrors.Keys.ToArray()) {
                edit.ResolveDraft(field);
                DiscardBushingFieldDraft(panel, field);
            }
        } finally { _bshUpdating = false; }
        // The baseline is fed back as an accepted build under its own input fingerprint and then
        // confirmed, so the edit holds it as both current result and committed instance.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _bshResult = instance;
        _bshResultVersion = instance.ResultVersion;
        _bshItemId = instance.Output("bushing")?.ItemId ?? _bshItemId;
        // Candidate, failure, diagnostic, migration and lock state are all cleared, and the prior
        // input becomes the reloaded values.
        _bshCandidate = null;
        _bshTicket = null;
        _bshBlocked = null;
        _bshFailure = null;
        _bshDiagnostic = null;
        _bshAwait = null;
        _bshLockBlock = null;
        _bshPriorInput = BushingValues();
        NormalizeBushingView();
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        BshStatus(panel, statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateBushingEligibility();
        RefreshBushingPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Gives a localized not-ready reason only for the instance being edited when it cannot output;
    /// any other instance gets null.
    /// </summary>
    private string? BushingReadinessReason(Guid instanceId)
    {
        if (_bshEdit is not { } edit || edit.InstanceId != instanceId) return null;
        return !edit.CanOutput ? CadTexts.Format("Template.Host.NotReadyReason", _bshName) : null;
    }

    /// <summary>
    /// 撤销/重做前提示未确认草稿：已确认的编辑存在不可输出的草稿时询问是否丢弃。
    /// 返回 false 表示保持原状。
    /// </summary>
    private async Task<bool> ConfirmBushingDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _bshEdit;
        // Returns true, letting history proceed, unless an open panel has an applied edit with a
        // committed baseline that cannot output.
        if (edit is not { IsApplied: true, CanOutput: false, Committed: { } committed } || _bshPanel is null)
            return true;
        StopBushingBuildForAsk(edit);
        var choice = await AskBushingAsync(
            BshT("Design.Bushing.PendingTitle"),
            CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo"
                : "Template.Host.HistoryBody.Redo", _bshName, committed.ResultVersion),
            "continue", CadTexts["Template.Host.ContinueFix"],
            [new(undo ? "discard-undo" : "discard-redo", CadTexts[undo ? "Template.Host.HistoryDiscard.Undo"
                : "Template.Host.HistoryDiscard.Redo"], "danger")]);
        // Any answer other than a discard choice, including closing the dialog, keeps the draft
        // and stops the history step, as does an edit that changed while the dialog was open.
        if (choice is not ("discard-undo" or "discard-redo") || !Equals(edit, _bshEdit)) return false;
        RevertBushingToCommitted();
        return true;
    }

    /// <summary>
    /// 完成：先等待排队的阶跃落定；字段有错即定位，否则按需重建、确认并提交后关闭编辑。
    /// </summary>
    private async Task FinishBushingAsync()
    {
        if (_bshEdit is not { } edit || _bshPanel is not { } panel) return;
        // 先等待排队中的阶跃落定，再判断结果。
        while (_bshStepQueue is { IsCompleted: false } settling
            && Equals(edit, _bshEdit) && ReferenceEquals(panel, _bshPanel))
            await settling;
        if (!Equals(edit, _bshEdit) || !ReferenceEquals(panel, _bshPanel)) return;
        // 字段错误优先：定位到第一处错误字段，留在编辑中等待修复。
        if (edit.DraftErrors.Count > 0) { BushingLocate(edit.DraftErrors.Keys.First()); return; }
        // 已确认实例的输入已变且被锁定：提示锁定原因后结束。
        if (edit.IsApplied && edit.Committed is { } settled && !BushingSameInput(BushingValues(), settled)
            && _session.GetBushingLockBlock(edit.InstanceId) is { } postureBlock)
        {
            _bshLockBlock = postureBlock;
            await ShowBushingLockBlockAsync(postureBlock, BushingLockTrigger.Finish);
            RefreshBushingPanel();
            return;
        }
        // Incrementing the request counter lets a later Finish call supersede this one; a newer
        // request, another edit or a new revision after the rebuild ends this call.
        var request = ++_bshFinishRequest;
        var revision = edit.Revision;
        panel.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildBushingAsync(); }
        finally { panel.CancelErrorLocation(); }
        if (request != _bshFinishRequest || !Equals(edit, _bshEdit)
            || edit.Revision != revision) return;
        // If no usable result came out, a recorded lock block is shown; either way the next check
        // returns.
        if (!edit.CanUseCurrentResult)
        {
            if (_bshLockBlock is { } block) { await ShowBushingLockBlockAsync(block, BushingLockTrigger.Finish); return; }
        }

        if (!edit.CanUseCurrentResult) return;
        // 等待迁移确认的候选须先经用户确认。
        if (edit.IsApplied && _bshAwait is { } awaited
            && ReferenceEquals(edit.Candidate, awaited.Candidate.Instance)
            && (!await MigrateBushingIdentityAsync(awaited.Draft, "edit")
                || !Equals(edit, _bshEdit) || !edit.CanOutput))
            return;
        // 未确认时先准备预览候选，再提交。
        if (!edit.IsApplied && (!await RefreshBushingPreviewCandidateAsync(edit)
            || !Equals(edit, _bshEdit))) return;
        // ApplyBushing can refuse, and CanOutput then decides whether the editor closes.
        if (!edit.IsApplied) ApplyBushing();
        if (edit.CanOutput)
        {
            // 先取出成员说明与已提交实例，再关闭编辑。
            var members = _bshMembersNote;
            var previous = edit.Committed;
            // When the previous committed identity still needs migration, the pending-identity
            // warning replaces the members note.
            var warnOnly = previous is not null
                && BushingNeedsMigration(BushingIdentityOf(previous));
            CloseBushing();
            if (warnOnly)
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(BshT(
                    "Design.Bushing.Identity.UnchangedPending")));
            else if (members is not null)
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(members()));
        }
    }

    /// <summary>定位到该字段：揭示所在分组并聚焦（只定位与揭示，不改参数）。</summary>
    private void BushingLocate(string field)
    {
        // Nothing happens without a panel or for a field the panel does not have.
        if (_bshPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        // 半径视图下孔径公差位于隐藏分组：揭示该分组即可。
        if (field == "bore.diameterDelta" && BushingRadialView)
        {
            RevealBushingGroup("dim", "bore");
            RefreshBushingPanel();
            return;
        }
        var selectedBefore = vm.SelectedTab;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshBushingPanel();
        // 切换了分页时，待界面空闲后再聚焦输入框。
        if (!ReferenceEquals(selectedBefore, vm.SelectedTab))
            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(vm, _bshPanel) || !vm.Fields.ContainsKey(field)) return;
                // Setting null first makes the next assignment a change even when the same field
                // was already focused; the panel and field are rechecked because the post runs
                // later.
                vm.FocusedFieldId = null;
                vm.FocusedFieldId = field;
            }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Synchronous wrapper that returns a completed task for callers expecting a Task.
    /// </summary>
    private Task CorrectBushingLocateAsync(string field)
    {
        BushingLocate(field);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Locates the issue synchronously and returns a completed task.
    /// </summary>
    private Task CorrectBushingIssueAsync(BushingIssue issue)
    {
        LocateBushingIssue(issue);
        return Task.CompletedTask;
    }
}
