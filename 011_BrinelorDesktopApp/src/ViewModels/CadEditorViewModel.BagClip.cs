/*
 * Drives the bag-clip template editor inside the CAD editor view model: reloading the panel from a
 * committed instance, debouncing rebuilds, preparing candidate documents against the live session
 * document, committing them, and finishing, reverting or correcting drafts. Shared fields hold the
 * pending candidate and its ticket, the queued-step task, and counters that let later requests
 * supersede earlier ones. The guard flags `_bgcUpdating` and `_bgcCommitting` are raised while the
 * code itself changes the panel or commits. After each await, async paths re-check that the edit
 * session, panel, document or result is still the same object, and stop quietly if it is not.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>已构建、尚未提交的候选文档。</summary>
    private CadDocument? _bgcCandidate;
    /// <summary>
    /// Build ticket paired with `_bgcCandidate`. ApplyBagClip does nothing unless both are set.
    /// </summary>
    private TemplateBuildTicket? _bgcTicket;
    /// <summary>
    /// Debounce source. Each schedule cancels and disposes the previous one, so only the latest 400
    /// ms wait goes on to a rebuild.
    /// </summary>
    private CancellationTokenSource? _bgcDelay;
    /// <summary>
    /// Task for queued steps. FinishBagClipAsync waits on it, and DropBagClipPendingSteps sets it
    /// to null.
    /// </summary>
    private Task? _bgcStepQueue;
    private bool _bgcLastStepStructural;
    /// <summary>
    /// Incremented whenever pending steps are dropped.
    /// </summary>
    private long _bgcQueueGeneration;
    private bool _bgcUpdating, _bgcCommitting;
    /// <summary>
    /// Incremented by each finish call. A finish that sees a different number after awaiting knows
    /// a later finish has taken over.
    /// </summary>
    private long _bgcFinishRequest;
    /// <summary>
    /// Snapshot of the panel values taken after a reload.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _bgcPriorInput;
    /// <summary>
    /// The session document as it stood at the end of the last commit attempt. It is recorded in a
    /// finally block, so it is set even when the commit throws.
    /// </summary>
    private CadDocument? _bgcObservedDocument;
    private string? _bgcBlocked;
    private (BagClipModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? _bgcDiagnostic;
    /// <summary>
    /// Deferred member summary built at commit time when there was a previous instance. It is shown
    /// as status after Finish closes the panel.
    /// </summary>
    private Func<string>? _bgcMembersNote;
    /// <summary>
    /// Does nothing without a committed instance and a panel. Queued steps are dropped first so
    /// they cannot re-apply over the reloaded values.
    /// </summary>
    public void RevertBagClipToCommitted()
    {
        if (_bgcEdit?.Committed is not { } committed || _bgcPanel is null) return;
        DropBagClipPendingSteps();
        ReloadBagClipFrom(committed, "Template.Host.DraftDiscarded");
    }
    private void DiscardBagClipDraft()
    {
        if (_bgcEdit?.Committed is not null) RevertBagClipToCommitted();
        else CloseBagClip();
    }
    /// <summary>
    /// Rebuilds the edit state from an existing instance without running a build. It cancels the
    /// pending delay, pushes the instance parameters into the panel and clears every draft error.
    /// It then opens a ticket from the instance's own fingerprint and accepts and confirms the
    /// instance, so the session holds exactly that result.
    /// </summary>
    private void ReloadBagClipFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_bgcEdit is not { } edit || _bgcPanel is not { } vm) return;
        _bgcDelay?.Cancel();
        edit.Invalidate();
        SetBagClipValues(instance.Parameters);
        _bgcUpdating = true;
        // The flag stays raised while drafts are discarded, and the finally block lowers it even
        // if a discard throws.
        try { foreach (var field in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(field); vm.DiscardDraft(field); } }
        finally { _bgcUpdating = false; }
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new(true, true)); edit.ConfirmCommitted(instance);
        _bgcResult = instance; _bgcResultVersion = instance.ResultVersion;
        _bgcItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focused role is no longer among the outputs, focus falls back to the first
        // output. For example, focus "lid" with outputs only "base" becomes "base".
        if (!_bgcItemIds.ContainsKey(_bgcFocusRole!))
        {
            _bgcFocusRole = instance.Outputs[0].Role;
            OnPropertyChanged(nameof(BagClipFocusRole));
        }
        _bgcCandidate = null; _bgcTicket = null; _bgcBlocked = null; _bgcFailure = null;
        _bgcDiagnostic = null;
        _bgcPriorInput = BagClipValues();
        NormalizeBagClipView(instance);
        FillBagClipStyleChoices(vm);
        vm.IsApplied = true; vm.IsBuilding = false; vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution(); vm.ClearGenerationIssues();
        UpdateBagClipEligibility(); RefreshBagClipPanel(); RefreshViewportDimensions(); RefreshObjectTree();
    }
    private string? BagClipReadinessReason(Guid instanceId) =>
        _bgcEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _bgcName)
            : null;
    /// <summary>
    /// Returns true when history may proceed: either nothing uncommitted is pending, or the user
    /// chose to discard and the same session is still active, in which case the editor reverts
    /// first. Any other choice, or a session replaced during the prompt, returns false.
    /// </summary>
    private async Task<bool> ConfirmBagClipDraftBeforeHistoryAsync(bool undo)
    {
        if (_bgcEdit is not { IsApplied: true, CanOutput: false } edit ||
            edit.Committed is not { } committed || _bgcPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.BagClip", _bgcName, committed.ResultVersion, undo);
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _bgcEdit)) return false;
        RevertBagClipToCommitted();
        return true;
    }
    /// <summary>
    /// Runs only when the current output is usable. It copies the committed instance under the next
    /// default name and reopens the editor on the copy with the same focus role.
    /// </summary>
    private async Task DuplicateBagClipAsync()
    {
        if (_bgcEdit is not { CanOutput: true } || _bgcEdit.Committed is not { } current) return;
        var session = _session;
        try
        {
            var copy = await session.CopyPartSetAsync(
                current.InstanceId, session.NextPartSetName(
                    CadTexts["Template.DefaultName.BagClip"]));
            await EditBagClipAsync(copy, _bgcFocusRole!);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "BagClip.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _bgcPanel?.SetFailureStatus(ex, false);
        }
    }
    /// <summary>
    /// 「完成」：输出仍可用即收窗；否则复用同一候选，提交后收窗，
    /// 或定位首个缺参/故障项并持续留在面板。
    /// </summary>
    private async Task FinishBagClipAsync()
    {
        if (_bgcEdit is not { } edit || _bgcPanel is not { } vm) return;
        // Re-reads `_bgcStepQueue` after each await because the queue can be replaced while
        // waiting. It stops if the session or panel changed in the meantime.
        for (Task? queued = _bgcStepQueue; queued is not null && !queued.IsCompleted; queued = _bgcStepQueue)
        {
            await queued;
            if (!ReferenceEquals(edit, _bgcEdit) || !ReferenceEquals(vm, _bgcPanel)) return;
        }
        // Pending draft errors block finishing. The first one is located and no build runs.
        if (edit.DraftErrors.Count > 0) { BagClipLocate(edit.DraftErrors.Keys.First()); return; }
        // The request number and revision are captured before any rebuild, so the check below can
        // detect a newer finish or a further edit.
        long request = ++_bgcFinishRequest;
        long revision = edit.Revision;
        // Error location brackets the rebuild, and the finally block cancels it even if the
        // rebuild throws.
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildBagClipAsync(); }
        finally { vm.CancelErrorLocation(); }
        if (request != _bgcFinishRequest || !ReferenceEquals(edit, _bgcEdit) ||
            edit.Revision != revision) return; // 新草稿或新会话已接管
        if (!edit.CanUseCurrentResult) return; // 失败/阻断/缺参的上下文定位都保留
        if (!edit.IsApplied) ApplyBagClip();
        // The note is read before CloseBagClip and formatted only when displayed.
        if (edit.CanOutput) { var note = _bgcMembersNote; CloseBagClip(); if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note())); }
    }
    /// <summary>
    /// True only when the edit is applied, has no draft errors and has a committed instance, and
    /// the prior values, after derived sync, differ from the committed ones yet still evaluate as
    /// valid.
    /// </summary>
    private static bool NeedsBagClipPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } committed) return false;
        var values = BagClipParameterResolver.SyncDerived(prior);
        return !BagClipSameInput(values, committed) && BagClipParameterResolver.EvaluateCached(values).IsValid;
    }
    /// <summary>
    /// For example, {a=1, b=2} against committed {a=1, b=3} is false. Equal counts plus every key
    /// matching means the key sets are identical.
    /// </summary>
    private static bool BagClipSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count &&
        values.All(p => committed.Parameters.TryGetValue(p.Key, out var b) && Equals(p.Value, b));
    private void BagClipEditEnded(object? sender, EventArgs e)
    {
        if (_bgcEdit is not { } edit) return;
        // The rebuild is started without being awaited, so EndEdit runs immediately rather than
        // after the build.
        if (edit.DraftErrors.Count == 0 &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            RebuildBagClipAsync();
        edit.EndEdit();
    }
    private void ScheduleBagClipBuild()
    {
        _bgcDelay?.Cancel(); _bgcDelay?.Dispose(); _bgcDelay = new CancellationTokenSource();
        _bgcPanel?.RefreshResolution();
        // The status depends on whether the resolution is valid, but the delayed build is started
        // either way.
        _bgcPanel?.SetStatusResource(
            _bgcPanel.Resolution.IsValid ? "Template.Host.Waiting.BagClip" : "Template.Host.ConflictKept");
        UpdateBagClipEligibility(); RefreshBagClipPanel();
        DelayedBagClipBuildAsync(_bgcDelay.Token);
    }
    private async Task DelayedBagClipBuildAsync(CancellationToken token)
    {
        // A cancellation is swallowed only when this call's own token was cancelled. Other
        // failures propagate to the unobserved task.
        try { await Task.Delay(400, token); await RebuildBagClipAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Snapshots the live document, prepares the candidate, and retries if the session document was
    /// swapped during preparation. Attempts run from 0 to 3, and attempt 3 returns even if the
    /// document changed. An InvalidOperationException is retried only under the same conditions.
    /// Example: the document is replaced during attempts 0 and 1 but not during attempt 2, so
    /// attempt 2's pair is returned.
    /// </summary>
    private async Task<(CadDocument Live, CadDocument Prepared)> PrepareBagClipCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        for (int attempt = 0; ; attempt++)
        {
            var live = _session.Document;
            try
            {
                var prepared = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(live, _session.Document) || attempt >= 3) return (live, prepared);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(live, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
        }
    }
    /// <summary>
    /// Re-prepares the existing unapplied result against the current document and swaps in the
    /// preview. The work is discarded if the session, document or result changed meanwhile, or if
    /// the edit became applied.
    /// </summary>
    private async Task ReanchorBagClipPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_bgcResult is not { } result || _bgcCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var (live, prepared) = await PrepareBagClipCandidateAsync(result, CancellationToken.None);
            if (!ReferenceEquals(edit, _bgcEdit) || edit.IsApplied ||
                !ReferenceEquals(live, _session.Document) || !ReferenceEquals(result, _bgcResult)) return;
            _bgcCandidate = prepared; _session.ShowPartSetPreview(result, prepared);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(edit, _bgcEdit)) _bgcPanel?.SetFailureStatus(ex, true);
        }
    }
    /// <summary>
    /// Commits with no previous instance, so the new edit identity comes from the ticket. It then
    /// selects the focus role's output, or the first output if that role is missing.
    /// </summary>
    private void ApplyBagClip()
    {
        if (_bgcCandidate is null || _bgcTicket is null || _bgcEdit is not { } edit) return;
        var result = edit.RequireCurrentResult(false);
        CommitBagClip(result, _bgcCandidate, _bgcTicket, null);
        _bgcPanel!.IsApplied = true; edit.EndEdit(); SelectDesignItems([result.Outputs
                .FirstOrDefault(o => o.Role == _bgcFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateBagClipEligibility(); RefreshBagClipPanel(); RefreshViewportDimensions();
    }
    private void CommitBagClip(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        _bgcCommitting = true;
        try {
        // Roles are compared after ordinal sorting, so {base, lid} against {lid, base} counts as
        // unchanged. With no previous instance, both flags stay false.
        bool changedLayout = previous is not null && !previous.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)
            .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal), StringComparer.Ordinal);
        bool changedShape = previous is not null && BagClipParameterResolver.E(previous.Parameters, "style")
            != BagClipParameterResolver.E(result.Parameters, "style");
        // A changed role set or a changed style gets a fresh identity; otherwise the ticket's
        // identity is reused. The callback reports whether the current result is still usable.
        _session.CommitPartSet(result, document,
            changedLayout || changedShape ? Guid.NewGuid() : ticket.EditIdentity, () => _bgcEdit?.CanUseCurrentResult == true);
        _bgcEdit!.ConfirmCommitted(result); _bgcResultVersion = result.ResultVersion;
        _bgcMembersNote = previous is null ? null : BagClipMembersNote(previous, result);
        } finally { _bgcObservedDocument = _session.Document; _bgcCommitting = false; }
        // Runs only if the commit succeeded.
        RefreshDeskPlateItemCard();
    }
    /// <summary>
    /// Builds a lazily formatted summary. Each output of `after` is New if its role is absent from
    /// `before`. Otherwise it is Same when the geometry fingerprints match, or the mesh
    /// fingerprints match if either geometry fingerprint is missing, and Changed if not. Roles
    /// present only in `before` are Retired. For example, before {base, lid} and after {base,
    /// strap} gives base Same or Changed, strap New and lid Retired.
    /// </summary>
    internal static Func<string>? BagClipMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (var o in after.Outputs)
        {
            var old = before.Outputs.FirstOrDefault(x => x.Role == o.Role);
            // A missing revision is reported as 1. The role is copied per iteration so each
            // closure keeps its own value.
            string? role = o.Role; int rev = o.Revision ?? 1;
            bool same = old?.GeometryFingerprint is { } a && o.GeometryFingerprint is { } b
                ? a == b : old?.MeshFingerprint == o.MeshFingerprint;
            string key = old is null ? "BagClip.Host.Member.New" : same ? "BagClip.Host.Member.Same" : "BagClip.Host.Member.Changed";
            parts.Add(() => UiTexts.Format(key, BagClipRoleName(role), rev));
        }
        foreach (var o in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        { string? role = o.Role; parts.Add(() => UiTexts.Format("BagClip.Host.Member.Retired", BagClipRoleName(role))); }
        return () => string.Join(UiTexts["BagClip.Host.MemberSeparator"], parts.Select(p => p()));
    }
    private void DropBagClipPendingSteps()
    {
        // Bumping the generation marks the dropped steps as stale.
        _bgcQueueGeneration++; _bgcQueuedSteps.Clear(); _bgcStepQueue = null; _bgcLastStepStructural = false;
        string[] deferred = _bgcDeferredDrafts.Keys.ToArray(); _bgcDeferredDrafts.Clear();
        if (deferred.Length is 0 || _bgcPanel is not { } vm) return;
        _bgcUpdating = true;
        try { foreach (var field in deferred) vm.DiscardDraft(field); }
        finally { _bgcUpdating = false; }
    }
    private void BagClipLocate(string field)
    {
        field = BagClipTemplateDefinition.BaseOf(field);
        // Field names are reduced to their base name, and fields unknown to the panel are ignored.
        if (_bgcPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        vm.RefreshResolution(); vm.LocateError(field);
        RefreshBagClipPanel();
    }
    private void CorrectBagClip(string? action)
    {
        if (action is null || _bgcPanel is not { } vm || _bgcEdit is not { } edit) return;
        try
        {
            var clickBefore = BagClipValues();
            var corrected = BagClipCorrect(clickBefore, action);
            // Only keys whose value the correction actually changed count. Draft errors are
            // cleared for their base fields before the new values are set.
            string[] changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _bgcUpdating = true;
            try
            {
                foreach (var field in changed.Select(BagClipTemplateDefinition.BaseOf).Where(edit.DraftErrors.ContainsKey).Distinct())
                { edit.ResolveDraft(field); vm.DiscardDraft(field); }
            }
            finally { _bgcUpdating = false; }
            SetBagClipValues(corrected);
            BagClipStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex, false);
        }
    }
    /// <summary>
    /// Parses "set:k=v;k2=v2". Each value is converted by the type of the existing value, using the
    /// invariant culture. For example, "set:a=2.5" with `a` a number yields
    /// TemplateNumberValue(2.5). Boolean values are true only for the exact text "true". An unknown
    /// key or a missing '=' throws FormatException, and "set:" alone returns an unchanged copy.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> BagClipCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未知的修正动作。");
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is limited to two parts, so a value may itself contain '='.
            var parts = assignment.Split('=', 2);
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var current)) throw new FormatException("修正动作格式无效。");
            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Assigning an optional parameter also switches on its companion flag.
            if (BagClipTemplateDefinition.IsOptional(parts[0])) corrected[BagClipTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
        }
        return corrected;
    }
}
