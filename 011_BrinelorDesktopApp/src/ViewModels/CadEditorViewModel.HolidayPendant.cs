/*
 * Hosts the holiday pendant template inside the CAD editor: it suggests a cord hole, links,
 * relinks and unlinks evidence records, routes panel draft edits, runs a 0.4 second debounced
 * rebuild, prepares the preview candidate document and commits it. State is shared through fields
 * such as _hpdEdit, _hpdPanel, _hpdCandidate, _hpdTicket, _hpdDeferredDrafts and _hpdDelay. After
 * every await, the captured edit session, panel, document or result is compared by reference with
 * the current one, and the work is dropped if any was swapped. ApplyHolidayPendant only works once
 * both a candidate document and a build ticket are held.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 節日吊飾模板的宿主端：穿繩孔建議、紀錄連結與取消、草稿變更、延遲重建、
/// 預覽候選文件與套用提交。
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Candidate document for the preview. ApplyHolidayPendant commits it, and
    /// ReanchorHolidayPendantPreviewAsync replaces it only when one already exists.
    /// </summary>
    private CadDocument? _hpdCandidate;
    /// <summary>
    /// Ticket whose EditIdentity is reused at commit, unless the style changed or the instance was
    /// promoted.
    /// </summary>
    private TemplateBuildTicket? _hpdTicket;

    /// <summary>依目前參數試算穿繩孔建議，由使用者確認後才寫回參數。</summary>
    public async Task SuggestHolidayPendantHoleAsync()
    {
        // Edit session and panel are captured here so the checks after each await can tell whether
        // either was replaced meanwhile.
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm) return;
        // 部分值還是非法輸入就不給建議。
        if (HolidayPendantPendingInput(edit) is { } pending)
        {
            // A field that is still invalid or deferred blocks the suggestion; that first field is
            // handed to HolidayPendantLocate instead.
            HolidayPendantLocate(pending);
            return;
        }
        // Snapshot taken before any change, so HolidayPendantStepChanged can record the step
        // relative to these values.
        var before = HolidayPendantValues();
        var device = HolidayPendantCurrentDevice();
        DeskPlateLine[] lines;
        HolidayPendantHoleSuggestion plan;
        try
        {
            var inputs = await HolidayPendantInputsAsync(before, CancellationToken.None);
            // 試算本身是純資料重算，放背景執行緒。
            plan = await Task.Run(() => HolidayPendantFixes.SuggestHole(inputs, device: device));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Only InvalidOperationException and ArgumentException become a failure status; any
            // other exception propagates to the caller.
            vm.SetFailureStatus(exception);
            return;
        }
        // 等待期間編輯或面板已換就放棄。
        if (!ReferenceEquals(edit, _hpdEdit) || !ReferenceEquals(vm, _hpdPanel)) return;
        // If a draft became pending during the awaits, only a status saying whether the plan was
        // computable is shown, and no dialog opens.
        if (!NoPendingInput())
        {
            vm.SetLocalizedStatus(() => CadTexts[plan.Ok ? "HolidayPendant.Suggest.Status.Computed" : "HolidayPendant.Suggest.Status.Cannot"]);
            return;
        }
        // 一律先給預覽再讓使用者決定
        lines = plan.Lines.Select((line, index) => new DeskPlateLine(
            index == 0 ? CadTexts["HolidayPendant.Suggest.Title"] : null, line, "Design.HolidayPendant.Suggest.Line." + index)).ToArray();
        // The plan's lines are shown first; only the first line carries the title, and each line
        // has its own key ending in its index. A plan that is not Ok is still shown, but with the
        // "cannot" body text.
        var action = await AskHolidayPendantAsync(
            CadTexts["HolidayPendant.Suggest.Title"],
            CadTexts[plan.Ok ? "HolidayPendant.Suggest.Body" : "HolidayPendant.Suggest.Cannot"],
            "confirm", CadTexts["HolidayPendant.Suggest.Confirm"], [], lines, plan.Ok);
        // Values are written only when the user picked "confirm", the plan is Ok, and neither
        // session nor panel changed while the dialog was open.
        if (action != "confirm" || !plan.Ok
            || !ReferenceEquals(edit, _hpdEdit) || !ReferenceEquals(vm, _hpdPanel))
        {
            return;
        }
        // 再確認一次。
        if (!NoPendingInput())
        {
            // Input became pending while the dialog was open, so plan.Changes are not written.
            vm.SetLocalizedStatus(() => CadTexts["HolidayPendant.Suggest.Status.Applied"]);
            return;
        }
        // Order matters: values first, then the note, then the step change measured against the
        // snapshot.
        SetHolidayPendantValues(plan.Changes);
        _hpdNote = () => CadTexts["HolidayPendant.Suggest.Applied"];
        HolidayPendantStepChanged("suggest", before);

        // Uses the captured edit, not _hpdEdit, so it checks the session this suggestion started
        // with.
        bool NoPendingInput() => HolidayPendantPendingInput(edit) is null;
    }

    /// <summary>第一個仍不合法或尚待套用的草稿欄位；沒有則為 <c>null</c>。</summary>
    private string? HolidayPendantPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault()
            ?? _hpdDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>需要遷移的舊件才回傳已提交本體的幾何指紋，否則為 <c>null</c>。</summary>
    private string? HolidayPendantOfficialGeometry()
    {
        // Returns null when nothing is committed, when the committed identity needs no migration,
        // or when there is no "body" output.
        var current = _hpdEdit?.Committed;
        if (current is null
            || !HolidayPendantNeedsMigration(HolidayPendantIdentityOf(current)))
            return null;
        var output = current.Output("body");
        return output?.GeometryFingerprint;
    }

    /// <summary>
    /// Null when the cached inputs cannot be resolved or HolidayPendantEvaluator.TryCached yields
    /// no model.
    /// </summary>
    private HolidayPendantModel? HolidayPendantCurrentModel(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => HolidayPendantInputsCached(values) is { } inputs
            ? HolidayPendantEvaluator.TryCached(inputs, HolidayPendantCurrentDevice())
            : null;

    public void LinkHolidayPendantRecord(string kind)
    {
        // The kind must be one of EvidenceKinds; linking is refused while any draft field has an
        // error.
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm
            || !HolidayPendantTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["HolidayPendant.Host.EvidenceDraft"]);
            return;
        }
        var before = HolidayPendantValues();
        var current = HolidayPendantCurrentModel(before);
        // The current model's facts and check summary feed the resolver; a missing model or a null
        // resolver result both end in the "no geometry" status.
        var values = current is not null
            ? HolidayPendantParameterResolver.RecordLink(before, current.Facts, kind,
                                                         HolidayPendantLinkInfo(),
                                                         official: HolidayPendantOfficialGeometry(),
                                                         summary: current.CheckSummary)
            : null;
        if (values is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["HolidayPendant.Host.EvidenceNoGeometry"]);
            return;
        }
        SetHolidayPendantValues(values);
        // Resolution is refreshed before the step is recorded, so the panel reflects the new
        // record values.
        vm.RefreshResolution();
        _hpdNote = () => CadTexts[$"HolidayPendant.Host.Linked.{kind}"];
        HolidayPendantStepChanged("evidence", before);
    }

    public void RelinkHolidayPendantRecord(string kind)
    {
        // Same flow as linking, but uses RecordRelink; a null result means there was nothing to
        // relink.
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm
            || !HolidayPendantTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["HolidayPendant.Host.EvidenceDraft"]);
            return;
        }
        var before = HolidayPendantValues();
        var current = HolidayPendantCurrentModel(before);
        var values = current is not null
            ? HolidayPendantParameterResolver.RecordRelink(before, current.Facts, kind,
                                                           HolidayPendantLinkInfo(),
                                                           official: HolidayPendantOfficialGeometry(),
                                                           summary: current.CheckSummary)
            : null;
        if (values is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["HolidayPendant.Host.EvidenceRelinkNone"]);
            return;
        }
        SetHolidayPendantValues(values);
        vm.RefreshResolution();
        _hpdNote = () => CadTexts["HolidayPendant.Host.EvidenceRelinked"];
        HolidayPendantStepChanged("evidence", before);
    }

    /// <summary>取消本節紀錄。</summary>
    public void UnlinkHolidayPendantRecord(string kind)
    {
        // Unlike linking, unlinking does not check draft errors.
        if (_hpdEdit is null || _hpdPanel is not { } vm
            || !HolidayPendantTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var before = HolidayPendantValues();
        // Already "none" for this kind means a no-op, so no step is recorded.
        if (HolidayPendantParameterResolver.E(before, kind + ".st") == "none") return;
        // RecordUnlink receives only the kind, so the new values do not depend on the snapshot.
        SetHolidayPendantValues(HolidayPendantParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _hpdNote = () => CadTexts["HolidayPendant.Host.EvidenceUnlinked"];
        HolidayPendantStepChanged("evidence", before);
    }

    // ------------------------------------------------------------------
    // 編輯生命周期
    // ------------------------------------------------------------------

    private void HolidayPendantDraftChanged(object? sender, (string Field, bool IsValid, string Value) draft)
    {
        // _hpdUpdating is set while this class changes the panel itself, so those echoed draft
        // events are ignored here.
        if (_hpdUpdating || _hpdEdit is not { } edit) return;
        if (draft.IsValid)
        {
            // A field that is already deferred just has its queued value overwritten by later
            // valid input.
            if (_hpdDeferredDrafts.ContainsKey(draft.Field))
            {
                _hpdDeferredDrafts[draft.Field] = draft.Value;
            }
            else if (edit.IsApplied
                && !edit.DraftErrors.ContainsKey(draft.Field)
                && HolidayPendantStepPending(edit, HolidayPendantValues()))
            {
                // A valid edit is deferred when the edit is applied, the field has no error and a
                // step is still pending; the deferral runs fire-and-forget.
                _hpdDeferredDrafts[draft.Field] = draft.Value;
                _ = DeferHolidayPendantDraftAsync(edit, draft.Field);
            }
            else
            {
                // Otherwise the value goes straight into the session; the debounce is cancelled
                // and the building flag cleared, because a raw draft does not build.
                edit.ChangeDraft(draft.Field, draft.Value);
                _hpdDelay?.Cancel();
                if (_hpdPanel is { } vm) vm.IsBuilding = false;
                ShowHolidayPendantLastValidForRawInput(edit);
            }
        }
        else if (_hpdDeferredDrafts.Remove(draft.Field)) { /* 未落版本，忽略 */ }
        else if (edit.DraftErrors.ContainsKey(draft.Field))
        {
            // Reached for an invalid value on a field that already has a draft error and is not
            // deferred. A debounced build is scheduled unless RestoreCommittedIfUnchanged returns
            // true.
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, HolidayPendantValues(),
                                             edit.Committed?.Parameters))
            {
                ScheduleHolidayPendantBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // These refreshes run for every unguarded event, including the ignored deferred case.
        UpdateHolidayPendantEligibility();
        RefreshHolidayPendantPanel();
        RefreshObjectTree();
    }

    private void ShowHolidayPendantLastValidForRawInput(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Ignores an edit session that is no longer current.
        if (!ReferenceEquals(edit, _hpdEdit)) return;
        DropHolidayPendantDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropHolidayPendantDiagnosticForRawInput()
    {
        // Only acts while a diagnostic is shown. The view is normalised to the observed preview
        // instance, else the last result, else the committed one.
        if (_hpdDiagnostic is null || _hpdEdit is null) return;
        _hpdDiagnostic = null;
        NormalizeHolidayPendantView(HolidayPendantObservedInstance(_session.PreviewDocument)
                                    ?? _hpdResult ?? _hpdEdit.Committed);
    }

    private void HolidayPendantEditEnded(object? sender, EventArgs args)
    {
        if (_hpdEdit is not { } edit) return;
        // A rebuild starts only when there are no draft errors and the state is Draft or Stale;
        // EndEdit runs afterwards regardless.
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildHolidayPendantAsync();
        edit.EndEdit();
    }

    /// <summary>排一次 0.4 秒防抖建置。</summary>
    private void ScheduleHolidayPendantBuild()
    {
        // The previous source is cancelled and disposed, so only the latest schedule can reach the
        // rebuild.
        _hpdDelay?.Cancel();
        _hpdDelay?.Dispose();
        _hpdDelay = new CancellationTokenSource();
        _hpdPanel?.RefreshResolution();
        // The status shows waiting when the resolution is valid, otherwise that the conflict was
        // kept.
        _hpdPanel?.SetStatusResource(_hpdPanel.Resolution.IsValid
            ? "Template.Host.Waiting.HolidayPendant" : "Template.Host.ConflictKept");
        UpdateHolidayPendantEligibility();
        RefreshHolidayPendantPanel();
        // The token is captured now; a later schedule cancels it through _hpdDelay.
        _ = DelayedHolidayPendantBuildAsync(_hpdDelay.Token);
    }

    private async Task DelayedHolidayPendantBuildAsync(CancellationToken token)
    {
        try
        {
            // A cancellation that happens while waiting is swallowed only when this token
            // requested it; other exceptions propagate.
            await Task.Delay(400, token);
            await RebuildHolidayPendantAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Decides whether the prior values must be committed first.
    /// </summary>
    private bool NeedsHolidayPendantPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // This requires an applied edit, no draft errors and a committed instance.
        if (!edit.IsApplied || edit.DraftErrors.Count > 0
            || edit.Committed is not { } committed) return false;
        // A model that cannot be built (null) still counts as needing a commit; only a model known
        // to be invalid does not.
        if (HolidayPendantSameInput(prior, committed)) return false;
        // 現狀若已無效就不必先提交。
        return HolidayPendantCurrentModel(prior) is not { IsValid: false };
    }

    /// <summary>
    /// Exact parameter equality: same count and every key with an equal value. For example,
    /// {a:1,b:2} against committed {a:1,b:3} gives false.
    /// </summary>
    private static bool HolidayPendantSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count && values.All(
            p => committed.Parameters.TryGetValue(p.Key, out var v) && Equals(p.Value, v));

    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareHolidayPendantCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // The document is captured before each preparation. If it changed meanwhile, the loop
        // retries, for at most four attempts (0 to 3); attempt 3 returns even on a changed
        // document, so callers recheck source.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                // InvalidOperationException is swallowed only when the document changed, attempts
                // remain and the token is not cancelled; otherwise it propagates.
                var candidate = await _session.PreparePartSetAsync(result, token);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document)
                && attempt < 3 && !token.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// 重新備妥預覽候選文件；期間編輯、文件或結果已變就放棄。
    /// </summary>
    private async Task ReanchorHolidayPendantPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Runs only when there is a result, an existing candidate, and the edit can still use its
        // current result.
        if (_hpdResult is not { } result || _hpdCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (source, candidate) = await PrepareHolidayPendantCandidateAsync(result, CancellationToken.None);
            // The new candidate is discarded if the edit was swapped or applied, the document
            // changed, or the result was replaced during preparation.
            if (!ReferenceEquals(edit, _hpdEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _hpdResult)) return;
            _hpdCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // A failure is reported only if the same edit is still current.
            if (ReferenceEquals(edit, _hpdEdit)) _hpdPanel?.SetFailureStatus(exception, true);
        }
    }

    private void ApplyHolidayPendant()
    {
        // Requires a candidate, a ticket and an edit.
        if (_hpdCandidate is not { } candidate || _hpdTicket is not { } ticket || _hpdEdit is not { } edit)
            return;
        var result = edit.RequireCurrentResult(false);
        CommitHolidayPendant(result, candidate, ticket);
        // The order is commit, mark applied, end the edit, then select items.
        _hpdPanel!.IsApplied = true;
        edit.EndEdit();
        // Falls back to the first output's item when the focus role output is missing or has no
        // ItemId.
        SelectDesignItems([result.Output(_hpdFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateHolidayPendantEligibility();
        RefreshHolidayPendantPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Set to true for the duration of CommitHolidayPendant and reset in its finally block.
    /// </summary>
    private bool _hpdCommitting;
    /// <summary>
    /// Document observed right after a commit, recorded even when the commit throws.
    /// </summary>
    private CadDocument? _hpdObservedDocument;
    // 套用後要補的掛件變動說明。
    private Func<string>? _hpdMembersNote;

    private void CommitHolidayPendant(
        CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous = null)
    {
        _hpdCommitting = true;
        try
        {
            // Both flags require a previous instance. When either is set, a fresh Guid replaces
            // the ticket's EditIdentity.
            var styleChanged = previous is not null
                && HolidayPendantParameterResolver.Style(previous.Parameters)
                != HolidayPendantParameterResolver.Style(result.Parameters);
            // Promotion means the generator version changed or the "id.log" parameter differs; two
            // missing values compare equal.
            var promoted = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            // The delegate is handed to CommitPartSet and reads _hpdEdit when that method calls
            // it.
            _session.CommitPartSet(result, document,
                styleChanged || promoted ? Guid.NewGuid() : ticket.EditIdentity,
                () => _hpdEdit?.CanUseCurrentResult == true);
            _hpdEdit!.ConfirmCommitted(result);
            _hpdResultVersion = result.ResultVersion;
            // A member change note is produced only when a previous instance is given.
            _hpdMembersNote = previous is null ? null : HolidayPendantMembersNote(previous, result);
        }
        finally
        {
            _hpdObservedDocument = _session.Document;
            _hpdCommitting = false;
        }
        // Reached only when the commit did not throw.
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// 說明一次套用實際新增、變更、僅換識別或退役了哪幾件掛件。
    /// </summary>
    internal static Func<string> HolidayPendantMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Retired roles are named with the old style, so both styles are resolved.
        var style = HolidayPendantParameterResolver.Style(after.Parameters);
        var oldStyle = HolidayPendantParameterResolver.Style(before.Parameters);
        var parts = new List<Func<string>>();
        // Added when the role is new. Changed when geometry fingerprints differ, or mesh
        // fingerprints differ when either geometry fingerprint is missing. IdentityOnly when the
        // geometry is equal but the revision rose; a null revision counts as 1, so null to 2 gives
        // IdentityOnly with version 2.
        foreach (var o in after.Outputs)
        {
            var oldOutput = before.Output(o.Role);
            var role = HolidayPendantRoleName(o.Role, style);
            var version = o.Revision ?? 1;
            if (oldOutput is null)
                parts.Add(() => UiTexts.Format("HolidayPendant.Host.Member.Added", role, version));
            else if (!(oldOutput.GeometryFingerprint is { } previous && o.GeometryFingerprint is { } current
                    ? previous == current : oldOutput.MeshFingerprint == o.MeshFingerprint))
                parts.Add(() => UiTexts.Format("HolidayPendant.Host.Member.Changed", role, version));
            else if (version > (oldOutput.Revision ?? 1))
                parts.Add(() => UiTexts.Format("HolidayPendant.Host.Member.IdentityOnly", role, version));
        }
        // Roles present before but absent after are reported as retired.
        foreach (var o in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var oldRole = HolidayPendantRoleName(o.Role, oldStyle);
            parts.Add(() => UiTexts.Format("HolidayPendant.Host.Member.Retired", oldRole));
        }
        // The texts are formatted each time the returned function runs, so they use the current
        // language. With no parts, the pinned result version is reported as unchanged.
        var pinned = after.ResultVersion;
        return () => parts.Count == 0
            ? UiTexts.Format("HolidayPendant.Host.Member.Same", pinned)
            : string.Join(UiTexts["HolidayPendant.Arg.ClauseSeparator"], parts.Select(p => p()));
    }

    private void DropHolidayPendantPendingSteps()
    {
        // Clears queued steps and deferred drafts.
        ++_hpdQueueGeneration;
        _hpdQueuedSteps.Clear();
        _hpdStepQueue = null;
        _hpdLastStepStructural = false;
        // Keys are copied before Clear so the panel can be told which fields to discard.
        var keys = _hpdDeferredDrafts.Keys.ToArray();
        _hpdDeferredDrafts.Clear();
        if (keys.Length > 0 && _hpdPanel is { } vm)
        {
            // _hpdUpdating makes HolidayPendantDraftChanged ignore the events that DiscardDraft
            // raises.
            _hpdUpdating = true;
            try { foreach (var key in keys) vm.DiscardDraft(key); }
            finally { _hpdUpdating = false; }
        }
    }

    /// <summary>重置為目前的提交。</summary>
    public void RevertHolidayPendantToCommitted()
    {
        // Needs a committed instance and a panel; pending work is dropped before the fields reload
        // from the commit.
        if (_hpdEdit is not { Committed: { } committed } || _hpdPanel is null) return;
        DropHolidayPendantPendingSteps();
        ReloadHolidayPendantFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardHolidayPendantDraft()
    {
        // A committed instance is reverted to; a template that was never committed is closed
        // instead.
        if (_hpdEdit is { Committed: not null })
        {
            RevertHolidayPendantToCommitted();
            return;
        }
        CloseHolidayPendant();
    }
}
