/*
 * Drives the cable organizer edit from panel drafts to a committed part set. Panel draft events
 * either change the edit session, wait as deferred drafts while a queued step is pending, or
 * resolve back to earlier values; valid changes schedule a rebuild after a 400 ms delay. A build
 * result is prepared against the current document, shown as a preview, then committed on Apply or
 * Done. The methods share the `_clip*` fields. Serial counters for dialogs and finish requests let
 * code that resumes after an await see that the organizer was closed, reopened or asked again in
 * the meantime.
 */
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Puts one field back to its value in `before`, then either restores the committed result or
    /// schedules a rebuild. It does nothing without an open edit and panel, or when `before` lacks
    /// the field.
    /// </summary>
    private void RestoreCableOrganizerField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _clipEdit; if (edit is null || _clipPanel is null || !before.TryGetValue(field, out var old)) return;
        var snapshot = new Dictionary<string, TemplateParameterValue> { [field] = old };
        // For field "n", also copies back every entry whose slot lies beyond the route count of
        // `before`. With two routes in `before`, keys of slot 3 and higher are restored as well.
        if (field == "n") foreach (var (key, value) in before.Where(p => CableOrganizerParameterResolver.SlotOf(p.Key) > CableOrganizerRoutes.Count(before))) snapshot[key] = value;
        SetCableOrganizerValues(snapshot); edit.ResolveDraft(field);
        // `_clipPriorInput` is reset to the restored values first. If the edit is applied and
        // `RestoreCommittedIfUnchanged` returns true, the panel only refreshes and no build is
        // scheduled.
        _clipPriorInput = CableOrganizerValues(); if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, CableOrganizerValues(), edit.Committed?.Parameters)) { UpdateCableOrganizerEligibility(); RefreshCableOrganizerPanel(); return; }
        ScheduleCableOrganizerBuild();
    }
    private async Task<string?> AskCableOrganizerAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Key, string Resource, string C)> options, IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
    {
        // Each dialog gets a new serial, and any delayed build is cancelled so none starts while
        // the question is open.
        var serial = ++_clipConfirmSerial; _clipConfirming = true; _clipDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _clipConfirmTask = task;
        // The finally block runs whether the dialog returns, throws or is cancelled, so the
        // confirming state is always ended for this serial.
        try { return await task; } finally { EndCableOrganizerConfirm(serial); }
    }
    private void EndCableOrganizerConfirm(long serial)
    {
        // A newer dialog or `CloseCableOrganizer` has bumped the serial, so this older completion
        // must not clear the state.
        if (serial != _clipConfirmSerial) return;
        _clipConfirming = false; _clipConfirmTask = null;
        if (_clipEdit is not { } edit || _clipPanel is not { } vm) return;
        // The `or` pattern applies only to `State`. Settling happens only when no draft errors or
        // deferred drafts remain and the step queue is idle.
        if (edit.DraftErrors.Count == 0 && _clipDeferredDrafts.Count == 0 && !CableOrganizerQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Invalid)
        {
            // When the input matches the committed result again, the status reports it as
            // unchanged instead of building. Otherwise a build is scheduled, which refreshes the
            // panel itself, hence the early return.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, CableOrganizerValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("CableOrganizer.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateCableOrganizerEligibility();
            }
            else { ScheduleCableOrganizerBuild(); return; }
        }
        RefreshCableOrganizerPanel();
    }
    private void CableOrganizerDraftChanged(object? sender, (string Field, bool Valid, string Value) draft)
    {
        // `_clipUpdating` is set while this class discards panel drafts itself, so those echoes
        // are ignored here.
        if (_clipUpdating || _clipEdit is not { } edit) return;
        if (draft.Valid) {
            // A field that is already deferred only gets its newest value. It stays deferred until
            // `DeferCableOrganizerDraftAsync` handles it.
            if (_clipDeferredDrafts.ContainsKey(draft.Field)) _clipDeferredDrafts[draft.Field] = draft.Value;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && CableOrganizerStepPending(edit, CableOrganizerValues())) {
                // On an applied edit with a step still pending, a valid draft is held back instead
                // of being written into the session. The deferral runs without being awaited.
                _clipDeferredDrafts[draft.Field] = draft.Value; _ = DeferCableOrganizerDraftAsync(edit, draft.Field);
            }
            else { edit.ChangeDraft(draft.Field, draft.Value); _clipDelay?.Cancel(); if (_clipPanel is not null) _clipPanel.IsBuilding = false; }
        } else if (!_clipDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field)) {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, CableOrganizerValues(), edit.Committed?.Parameters)) ScheduleCableOrganizerBuild();
        }
        UpdateCableOrganizerEligibility(); RefreshCableOrganizerPanel(); RefreshObjectTree();
    }
    private void CableOrganizerEditEnded(object? sender, EventArgs args)
    {
        var edit = _clipEdit;
        if (edit is null) return;
        // The rebuild starts, not awaited, before `EndEdit`, and only when no draft error blocks
        // it.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Invalid) _ = RebuildCableOrganizerAsync();
        edit.EndEdit();
    }
    private void ScheduleCableOrganizerBuild()
    {
        // Debounce: each call cancels and disposes the previous delay source, so only the most
        // recent schedule reaches `RebuildCableOrganizerAsync`.
        _clipDelay?.Cancel(); _clipDelay?.Dispose(); _clipDelay = new();
        _clipPanel?.RefreshResolution();
        // Shows a waiting status when the resolved parameters are valid. Otherwise it shows a
        // status saying the conflict is kept.
        _clipPanel?.SetStatusResource(_clipPanel.Resolution.IsValid ? "Template.Host.Waiting.CableOrganizer" : "Template.Host.ConflictKept");
        UpdateCableOrganizerEligibility(); RefreshCableOrganizerPanel(); _ = DelayedCableOrganizerBuildAsync(_clipDelay.Token);
    }
    private async Task DelayedCableOrganizerBuildAsync(CancellationToken token)
    {
        // Cancellation by a newer schedule, a dialog or close is swallowed only when it came from
        // this token. Other exceptions propagate to the unobserved task.
        try { await Task.Delay(400, token); await RebuildCableOrganizerAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// True when the prior input is valid, differs from what is committed, and the applied edit has
    /// no draft errors. That prior state would then still need committing.
    /// </summary>
    private static bool NeedsCableOrganizerPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior
    ) =>
        edit.IsApplied
        && edit.DraftErrors.Count == 0
        && edit.Committed is { } committed
        && !CableOrganizerSameInput(prior, committed)
        && CableOrganizerParameterResolver.Resolve(prior).IsValid;
    private static bool CableOrganizerSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
    {
        // Needs equal counts and equal values for every key. {a:1,b:2} against a committed
        // {a:1,b:2,c:3} is not the same, because the counts differ.
        return values.Count == committed.Parameters.Count
            && values.All(p => committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));
    }
    private async Task<(CadDocument Original, CadDocument Candidate)> PrepareCableOrganizerCandidateAsync(
        CadPartSetTemplateInstance result,
        CancellationToken token)
    {
        // The document is read before each attempt. If it was replaced while the candidate was
        // prepared, the attempt repeats. Attempts 0–3 give at most four tries, and the last result
        // is returned even if the document moved again.
        for (var attempt = 0; ; attempt++)
        {
            var original = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                if (ReferenceEquals(original, _session.Document) || attempt >= 3) return (original, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(original, _session.Document)
                && attempt < 3
                && !token.IsCancellationRequested) { }
        }
    }
    private async Task ReanchorCableOrganizerPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Re-prepares the preview candidate against the current document. This applies only to an
        // unapplied result the edit can still use.
        if (_clipResult is not { } result || _clipCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var (original, candidate) = await PrepareCableOrganizerCandidateAsync(result, default);
            // While the candidate was prepared, the edit or result may have been replaced, the
            // edit applied, or the document changed again. In those cases the new candidate is
            // discarded.
            if (!ReferenceEquals(edit, _clipEdit) || edit.IsApplied || !ReferenceEquals(original, _session.Document)
                || !ReferenceEquals(result, _clipResult))
            {
                return;
            }
            _clipCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(edit, _clipEdit)) _clipPanel?.SetFailureStatus(ex, true);
        }
    }
    private void ApplyCableOrganizer()
    {
        // Apply needs a prepared candidate and ticket, and no pending connector count.
        if (_clipCandidate is null || _clipTicket is null || _clipEdit is null || CableOrganizerCountPending) return;
        var result = _clipEdit.RequireCurrentResult(false);
        // Passes no previous instance, so an Apply from this path leaves no members note.
        CommitCableOrganizer(result, _clipCandidate, _clipTicket, null);
        _clipPanel!.IsApplied = true; _clipEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateCableOrganizerEligibility(); RefreshCableOrganizerPanel(); RefreshViewportDimensions();
    }
    private void CommitCableOrganizer(
        CadPartSetTemplateInstance result,
        CadDocument document,
        TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        // `_clipCommitting` marks the commit as in progress. The finally block records the
        // resulting document as observed even when the commit throws.
        _clipCommitting = true;
        try
        {
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _clipEdit?.CanUseCurrentResult == true);
            _clipEdit!.ConfirmCommitted(result); _clipResultVersion = result.ResultVersion;
            _clipMembersNote = previous is null ? null : CableOrganizerMembersNote(previous, result);
        }
        finally { _clipObservedDocument = _session.Document; _clipCommitting = false; }
        RefreshDeskPlateItemCard();
    }
    internal static Func<string> CableOrganizerMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Only the first output is compared, against the earlier output with the same role.
        var now = after.Outputs[0];
        var old = before.Outputs.FirstOrDefault(o => o.Role == now.Role);
        // Geometry fingerprints are compared when both outputs have one. Otherwise mesh
        // fingerprints are compared. With no earlier output of that role, the result counts as
        // changed.
        var same = old is not null && (
            old.GeometryFingerprint is not null && now.GeometryFingerprint is not null
                ? old.GeometryFingerprint == now.GeometryFingerprint
                : old.MeshFingerprint == now.MeshFingerprint);
        // A missing revision is shown as 1. The text is built only when the returned function is
        // called.
        var revision = now.Revision ?? 1;
        return () => UiTexts.Format(
            same ? "CableOrganizer.Host.Member.Same" : "CableOrganizer.Host.Member.Changed",
            UiTexts["CableOrganizer.Role.body"], revision);
    }
    private void DropCableOrganizerPendingSteps()
    {
        // Bumps the queue generation and empties the queued steps, leaving no step queue.
        _clipQueueGeneration++;
        _clipQueuedSteps.Clear();
        _clipStepQueue = null; _clipLastStepStructural = false;
        // Deferred drafts are also discarded in the panel. `_clipUpdating` keeps the resulting
        // `DraftChanged` events from being handled again.
        var drafts = _clipDeferredDrafts.Keys.ToArray(); _clipDeferredDrafts.Clear();
        if (drafts.Length == 0 || _clipPanel is not { } panel) return;
        _clipUpdating = true;
        try { foreach (var field in drafts) panel.DiscardDraft(field); }
        finally { _clipUpdating = false; }
    }
    /// <summary>Discards the draft — entered values, pending steps and deferred
    /// drafts alike — and reloads the committed result.</summary>
    public void RevertCableOrganizerToCommitted()
    {
        if (_clipEdit is not { } edit || edit.Committed is not { } committed || _clipPanel is null) return;
        DropCableOrganizerPendingSteps();
        ReloadCableOrganizerFrom(committed, "Template.Host.DraftDiscarded");
    }
    private void DiscardCableOrganizerDraft()
    {
        // With a committed result, discarding reverts to it; a proposal that
        // never committed is closed instead.
        if (_clipEdit?.Committed is not null) { RevertCableOrganizerToCommitted(); return; }
        CloseCableOrganizer();
    }
    private void ReloadCableOrganizerFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_clipEdit is not { } edit || _clipPanel is not { } vm) return;
        // Cancels any delayed build and invalidates the session before the committed values are
        // written back.
        _clipDelay?.Cancel(); edit.Invalidate();
        SetCableOrganizerValues(instance.Parameters);
        _clipUpdating = true;
        try { foreach (var field in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(field); vm.DiscardDraft(field); } }
        finally { _clipUpdating = false; }
        // Starts a build keyed by the instance's own input fingerprint and accepts the instance as
        // its result. The session then holds it as current and committed without rebuilding.
        var (ticket, values) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket!, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _clipResult = instance; _clipResultVersion = instance.ResultVersion; _clipCandidate = null; _clipTicket = null;
        _clipBlocked = null; _clipFailure = null; _clipPriorInput = CableOrganizerValues();
        // The slot stays within the instance's route count. Slot 5 with 3 routes becomes 3, and
        // with no routes it becomes 1.
        _clipSlot = Math.Clamp(_clipSlot, 1, Math.Max(1, CableOrganizerRoutes.Count(instance.Parameters)));
        OnPropertyChanged(nameof(CableOrganizerSlot)); NormalizeCableOrganizerView(instance);
        vm.IsApplied = true; vm.IsBuilding = false; vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion); vm.RefreshResolution(); vm.ClearGenerationIssues();
        UpdateCableOrganizerEligibility(); RefreshCableOrganizerPanel(); RefreshViewportDimensions();
    }
    private string? CableOrganizerReadinessReason(Guid instanceId)
    {
        // A reason is returned only for the open edit when it cannot output yet. A pending
        // connector count gets its own reason.
        if (_clipEdit is { } e && e.InstanceId == instanceId && !e.CanOutput)
            return CableOrganizerCountPending ? CableOrganizerCountReason() : CadTexts.Format("Template.Host.NotReadyReason", _clipName);
        return null;
    }
    /// <summary>Before undo or redo steps through an unsettled edit, restores a
    /// pending connector count or asks whether to discard the draft. True when
    /// the history step may proceed.</summary>
    private async Task<bool> ConfirmCableOrganizerDraftBeforeHistoryAsync(bool undo)
    {
        // While the count is pending, undo only restores the count; no discard dialog.
        if (undo && _clipEdit is not null && CableOrganizerCountPending)
        {
            // Returns false, so the undo itself does not run. This undo press is used only to
            // restore the count.
            var raw = CableOrganizerCountText ?? "";
            var count = CableOrganizerRoutes.Count(CableOrganizerValues());
            RestoreCableOrganizerCount(() => CadTexts.Format("CableOrganizer.Host.CountUndone", raw, count));
            return false;
        }
        // History proceeds without asking unless an applied edit with a committed result cannot
        // output and the panel is open.
        if (_clipEdit is not { IsApplied: true, CanOutput: false } edit || edit.Committed is not { } committed || _clipPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.CableOrganizer", _clipName, committed.ResultVersion, undo);
        // Any other choice, or an edit replaced while the dialog was open, blocks the history
        // step.
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _clipEdit)) return false;
        RevertCableOrganizerToCommitted();
        return true;
    }
    /// <summary>Copies the committed part set and edits the copy.</summary>
    private async Task DuplicateCableOrganizerAsync()
    {
        // Only a committed result that can output is copied. The copy gets the next free default
        // name and opens for editing.
        if (_clipEdit is not { CanOutput: true } || _clipEdit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.CableOrganizer"]));
            await EditCableOrganizerAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("CableOrganizer.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { _clipPanel?.SetFailureStatus(ex); }
    }
    /// <summary>Done applies the current result and closes the cable organizer.</summary>
    private async Task FinishCableOrganizerAsync()
    {
        if (_clipEdit is not { } edit || _clipPanel is not { } vm) return;
        // Waits for queued steps. After each await it stops if the organizer was closed or
        // reopened, since close replaces or nulls the edit and panel.
        while (_clipStepQueue is { IsCompleted: false } queued)
        {
            await queued;
            if (!ReferenceEquals(edit, _clipEdit) || !ReferenceEquals(vm, _clipPanel)) return;
        }
        // Any draft error stops Done and moves the panel to the first error.
        if (edit.DraftErrors.Count != 0) { CableOrganizerLocate(edit.DraftErrors.Keys.First()); return; }
        // The request number and revision are captured so the checks after the rebuild can see a
        // newer Done or a close, both of which bump `_clipFinishRequest`. They also catch an edit
        // changed during the rebuild.
        var request = ++_clipFinishRequest; var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildCableOrganizerAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _clipFinishRequest || !ReferenceEquals(edit, _clipEdit) || edit.Revision != revision
            || CableOrganizerCountPending) return;
        if (!edit.CanUseCurrentResult) return;
        if (!edit.IsApplied) ApplyCableOrganizer();
        // The members note is read before closing, because `CloseCableOrganizer` clears it.
        if (edit.CanOutput) { var members = _clipMembersNote; CloseCableOrganizer(); if (members is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(members())); }
    }
    private void CableOrganizerLocate(string field)
    {
        if (_clipPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        var slot = CableOrganizerParameterResolver.SlotOf(field);
        // A slot above zero means the field belongs to a route slot. The panel switches to that
        // slot so the error is visible.
        if (slot > 0 && slot != _clipSlot) { _clipSlot = slot; OnPropertyChanged(nameof(CableOrganizerSlot)); }
        vm.RefreshResolution(); vm.LocateError(field); RefreshCableOrganizerPanel();
    }
    private void CorrectCableOrganizer(string? action)
    {
        if (action is null || _clipPanel is not { } vm || _clipEdit is not { } edit) return;
        try
        {
            var previous = CableOrganizerValues();
            var values = CableOrganizerParameterResolver.Correct(previous, action);
            // Field names are taken after the first ':' and split on ';', each cut at its first
            // '='. The action "fix:len=3;gap" gives ["len", "gap"]; an action without ':' gives
            // none.
            var updates = action.Contains(':', StringComparison.Ordinal)
                ? action[(action.IndexOf(':') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Contains('=', StringComparison.Ordinal) ? a[..a.IndexOf('=')] : a).ToArray()
                : [];
            _clipUpdating = true;
            // Draft errors on the corrected fields are resolved so the corrected values are not
            // shadowed by stale drafts.
            try { foreach (var field in updates.Where(edit.DraftErrors.ContainsKey)) { edit.ResolveDraft(field); vm.DiscardDraft(field); } }
            finally { _clipUpdating = false; }
            SetCableOrganizerValues(values);
            // The correction is passed on as a step, with the values from before it as the prior
            // input.
            CableOrganizerStepChanged("correction", previous);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException) { vm.SetFailureStatus(ex); }
    }
    private void CloseCableOrganizer()
    {
        // Clears the pending confirm and finish state first. Bumping both counters makes any
        // resumed dialog or Done return without acting.
        if (_clipEdit is { } closingEdit) _session.ForgetAutomaticTemplateName(closingEdit.InstanceId);
        _clipFinishRequest++; _clipFailure = null; _clipQueuedSteps.Clear(); _clipStepQueue = null; _clipDeferredDrafts.Clear();
        _clipLastStepStructural = false;
        _clipDelay?.Cancel(); _clipDelay?.Dispose(); _clipDelay = null;
        _clipConfirmSerial++; _clipConfirming = false;
        // A dialog still open for this organizer is closed.
        var confirming = _clipConfirmTask; if (confirming is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _clipConfirmTask = null;
        _clipEdit?.Dispose(); _clipEdit = null;
        // Handlers are removed before the panel is disposed, so it raises no events into a closed
        // organizer.
        if (_clipPanel is { } panel) { panel.FieldChanged -= CableOrganizerFieldChanged; panel.DraftChanged -= CableOrganizerDraftChanged; panel.EditEnded -= CableOrganizerEditEnded; panel.PropertyChanged -= CableOrganizerPanelPropertyChanged; panel.Dispose(); }
        if (ReferenceEquals(TemplateSettings, _clipPanel)) TemplateSettings = null;
        _clipPanel = null; _clipCandidate = null; _clipTicket = null; _clipResult = null; _clipPriorInput = null;
        _clipMembersNote = null;
        _clipRefusal = null; ResetCableOrganizerView();
        // Drops the output eligibility and the template proposal from the session, then notifies
        // every bound property that depends on the organizer.
        _session.TemplateOutputEligibility = null; _session.DiscardTemplateProposal(); OnPropertyChanged(nameof(IsCableOrganizerOpen));
        OnPropertyChanged(nameof(CableOrganizerSlot)); OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput)); RefreshDeskPlateItemCard(); RefreshViewportDimensions(); RefreshObjectTree();
    }

    private async Task<bool> LeaveCableOrganizerAsync(string target)
    {
        // Asks only when the edit cannot output. Continuing to fix returns false and leaving
        // stops; discard closes the organizer.
        if (_clipEdit is { CanOutput: false } edit && _clipPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _clipName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.CableOrganizer", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.CableOrganizer"], body, "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // If the edit changed while the dialog was open, leaving may proceed only when the
            // organizer has meanwhile been closed.
            if (edit != _clipEdit)
                return _clipEdit is null;
            if (choice != "discard")
                return false;
            CloseCableOrganizer();
            return true;
        }
        CloseCableOrganizer();
        return true;
    }
}
