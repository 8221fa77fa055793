/*
 * Drives the light-hook template editor inside the CAD editor view model. Draft edits from the
 * panel are either deferred, recorded as errors, or turned into a rebuild that waits 400 ms after
 * the last change. Built results are prepared against the session document, shown as a preview and
 * committed through the session. Open confirmation dialogs pause pending builds until they close.
 * Reverting reloads the committed instance into the edit session without rebuilding. The methods
 * share the `_lhk` fields, and the `_lhkUpdating` flag mutes `LightHookDraftChanged` while drafts
 * are discarded in code.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Prepared document for the current result; `ApplyLightHook` commits it,
    /// `ReanchorLightHookPreviewAsync` replaces it, and `ReloadLightHookFrom` clears it.
    /// </summary>
    private CadDocument? _lhkCandidate;
    /// <summary>
    /// Build ticket that goes with `_lhkCandidate`; `CommitLightHook` uses its `EditIdentity` as
    /// the commit identity unless the style changed.
    /// </summary>
    private TemplateBuildTicket? _lhkTicket;
    /// <summary>
    /// Debounce source for `DelayedLightHookBuildAsync`; it is cancelled by a new schedule, an
    /// opening dialog, raw draft input and a reload.
    /// </summary>
    private CancellationTokenSource? _lhkDelay;
    /// <summary>
    /// True only while the try block of `CommitLightHook` runs.
    /// </summary>
    private bool _lhkCommitting;
    private bool _lhkConfirming;
    /// <summary>
    /// Incremented by each `AskLightHookAsync` call so that only the newest dialog's completion
    /// resets the confirm state.
    /// </summary>
    private long _lhkConfirmSerial;
    private Task<string>? _lhkConfirmTask;
    /// <summary>
    /// Set to the session document after every commit attempt, including one that throws.
    /// </summary>
    private CadDocument? _lhkObservedDocument;
    private string? _lhkBlocked;
    /// <summary>
    /// Null after a commit with no previous instance; otherwise it is the lazy text from
    /// `LightHookBodyNote`.
    /// </summary>
    private Func<string>? _lhkBodyNote;
    /// <summary>
    /// Cleared both on raw draft input and on reload, which falls the view back to a non-diagnostic
    /// instance.
    /// </summary>
    private (LightHookModel Model, CadMeshData Body, CadRigidPose Truth)? _lhkDiagnostic;

    /// <summary>
    /// Yields the style-change lines in a fixed order: members, kept, dormant, an optional removed
    /// line, enabled, an optional hook base line, an optional size line, result, and a passive line
    /// only for S03. Style codes other than S02 and S03 use the S01 texts.
    /// </summary>
    private IEnumerable<DeskPlateLine> LightHookStyleDetails(
        LightHookStyleChange change)
    {
        yield return new DeskPlateLine(
            CadTexts["LightHook.StyleChange.Members"],
            CadTexts["LightHook.StyleChange.MembersValue"],
            "Design.LightHook.StyleChange.Members");
        yield return new DeskPlateLine(
            CadTexts["LightHook.StyleChange.Kept"],
            CadTexts["LightHook.StyleChange.KeptValue"],
            "Design.LightHook.StyleChange.Kept");
        yield return new DeskPlateLine(
            CadTexts["LightHook.StyleChange.Dormant"],
            CadTexts[change.From switch
            {
                "S02" => "LightHook.StyleChange.DormantS02",
                "S03" => "LightHook.StyleChange.DormantS03",
                _ => "LightHook.StyleChange.DormantS01",
            }], "Design.LightHook.StyleChange.Dormant");
        // Holes take precedence: a change that removes both holes and frame shows only the holes
        // line.
        if (change.RemovesHoles)
            yield return new DeskPlateLine(
                CadTexts["LightHook.StyleChange.Removed"],
                CadTexts["LightHook.StyleChange.RemovedHoles"],
                "Design.LightHook.StyleChange.Removed");
        else if (change.RemovesFrame)
            yield return new DeskPlateLine(
                CadTexts["LightHook.StyleChange.Removed"],
                CadTexts["LightHook.StyleChange.RemovedFrame"],
                "Design.LightHook.StyleChange.Removed");
        yield return new DeskPlateLine(
            CadTexts["LightHook.StyleChange.Enabled"],
            CadTexts[change.To switch
            {
                "S02" => "LightHook.StyleChange.EnabledS02",
                "S03" => "LightHook.StyleChange.EnabledS03",
                _ => "LightHook.StyleChange.EnabledS01",
            }], "Design.LightHook.StyleChange.Enabled");
        // The target base is the edge for S03 and the plate for every other target style.
        if (change.HookBaseChanges)
            yield return new DeskPlateLine(
                CadTexts["LightHook.StyleChange.HookBase"],
                CadTexts[change.To == "S03"
                    ? "LightHook.StyleChange.HookBaseToEdge"
                    : "LightHook.StyleChange.HookBaseToPlate"],
                "Design.LightHook.StyleChange.HookBase");
        // Needs both envelopes; if either is null, the size line is omitted.
        if (change.EnvelopeBefore is { } before &&
            change.EnvelopeAfter is { } after)
            yield return new DeskPlateLine(
                CadTexts["LightHook.StyleChange.Size"],
                CadTexts.Format("LightHook.StyleChange.SizeValue",
                    LhkT3(before), LhkT3(after)),
                "Design.LightHook.StyleChange.Size");
        // An invalid result lists the heads of `FirstIssues`, joined with the localized clause
        // separator.
        yield return new DeskPlateLine(
            CadTexts["LightHook.StyleChange.Result"],
            change.ResultValid
                ? CadTexts["LightHook.StyleChange.ResultValid"]
                : CadTexts.Format("LightHook.StyleChange.ResultDraft",
                    string.Join(CadTexts["LightHook.Arg.ClauseSeparator"],
                        change.FirstIssues.Select(i => LightHookIssueHead(
                            i.Code, i.Message)))),
            "Design.LightHook.StyleChange.Result");
        if (change.To == "S03")
            yield return new DeskPlateLine(
                CadTexts["LightHook.StyleChange.Passive"],
                CadTexts["LightHook.StyleChange.PassiveValue"],
                "Design.LightHook.StyleChange.Passive");
    }

    /// <summary>
    /// An empty code means there is no basis issue, so the text is empty.
    /// </summary>
    private string LightHookBasisText(LightHookBasisChange change) =>
        change.Code.Length > 0
            ? LightHookIssueText(change.Code, change.Message)
            : string.Empty;

    /// <summary>
    /// `Task.Yield` lets the caller's current work finish before the field is restored.
    /// </summary>
    private async Task RestoreLightHookFieldAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestoreLightHookField(field, before);
    }

    /// <summary>
    /// Puts back a single field from the `before` snapshot; a field missing from the snapshot is a
    /// no-op.
    /// </summary>
    private void RestoreLightHookField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _lhkEdit;
        if (edit is null || _lhkPanel is null) return;
        if (!before.TryGetValue(field, out var value)) return;
        SetLightHookValues(new Dictionary<string, TemplateParameterValue>
            { [field] = value });
        // The draft is resolved on the field's base, as given by `BaseOf`, and not on the field
        // itself.
        edit.ResolveDraft(LightHookTemplateDefinition.BaseOf(field));
        _lhkPriorInput = LightHookValues();
        // Restoring the style field needs the choice list rebuilt, because the available choices
        // depend on it.
        if (field == "style" && _lhkPanel is { } panel)
            FillLightHookStyleChoices(panel);
        // When the restored values match the committed parameters, `RestoreCommittedIfUnchanged`
        // handles the state and no rebuild is scheduled.
        if (edit.IsApplied &&
            RestoreCommittedIfUnchanged(edit, LightHookValues(), edit.Committed?.Parameters))
        { UpdateLightHookEligibility();
            RefreshLightHookPanel(); return; }
        ScheduleLightHookBuild();
    }

    private async Task<string> AskLightHookAsync(string title, string body,
        string confirmKey, string confirmText,
        IEnumerable<(string Id, string Label, string Detail)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Cancelling the debounce keeps a build from starting while the dialog is open;
        // `EndLightHookConfirm` reschedules it if needed.
        long serial = ++_lhkConfirmSerial;
        _lhkConfirming = true;
        _lhkDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body,
            confirmKey, confirmText, options, details,
            cancel: cancel, confirmEnabled: confirmEnabled);
        _lhkConfirmTask = task;
        try
        {
            return await task;
        }
        finally { EndLightHookConfirm(serial); }
    }

    private void EndLightHookConfirm(long serial)
    {
        // A newer dialog has started, so this older completion must not clear its state.
        if (serial != _lhkConfirmSerial)
            return;
        _lhkConfirming = false;
        _lhkConfirmTask = null;
        if (_lhkEdit is not { } edit || _lhkPanel is null)
            return;
        // A rebuild resumes only when nothing blocks it: no draft errors, no deferred drafts, an
        // idle step queue, and a Draft or Stale state.
        if (edit.DraftErrors.Count == 0 && _lhkDeferredDrafts.Count == 0 &&
            !LightHookQueueBusy &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // Same input as committed: the status shows the committed version and no build runs.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(
                edit, LightHookValues(), edit.Committed?.Parameters))
            {
                _lhkPanel.IsBuilding = false;
                _lhkPanel.SetStatusResource("LightHook.Host.SameInput",
                    edit.Committed!.ResultVersion);
                UpdateLightHookEligibility();
            }
            else
            {
                ScheduleLightHookBuild();
                // `ScheduleLightHookBuild` already refreshes the panel, so the refresh below is
                // skipped.
                return;
            }
        }
        RefreshLightHookPanel();
    }

    /// <summary>
    /// `EvidenceLink` returns null when there is no geometry to link; the values then stay
    /// untouched and only the status changes.
    /// </summary>
    public void LinkLightHookEvidence()
    {
        if (_lhkEdit is null || _lhkPanel is null) return;
        var before = LightHookValues();
        var links = LightHookParameterResolver.EvidenceLink(before);
        if (links is null)
        {
            _lhkPanel.SetLocalizedStatus(() => CadTexts["LightHook.Host.EvidenceNoGeometry"]);
            return;
        }
        SetLightHookValues(links);
        _lhkPanel.RefreshResolution();
        _lhkNote = () => CadTexts["LightHook.Host.EvidenceLinked"];
        // The pre-link snapshot is passed along as the prior state of the "evidence" step.
        LightHookStepChanged("evidence", before);
    }

    public void UnlinkLightHookEvidence()
    {
        if (_lhkEdit is null || _lhkPanel is null) return;
        var before = LightHookValues();
        // Nothing to unlink when "ev.st" is already "none".
        if (LightHookParameterResolver.E(before, "ev.st") == "none") return;
        SetLightHookValues(LightHookParameterResolver.EvidenceUnlink());
        _lhkPanel.RefreshResolution();
        _lhkNote = () => CadTexts["LightHook.Host.EvidenceUnlinked"];
        LightHookStepChanged("evidence", before);
    }

    /// <summary>
    /// Handles panel draft events and ignores echoes raised while `_lhkUpdating` is set.
    /// </summary>
    private void LightHookDraftChanged(object? sender,
        (string Field, bool Draft, string? Value) draft)
    {
        if (_lhkUpdating || _lhkEdit is not { } edit) return;
        if (draft.Draft)
        {
            // A field that is already deferred only gets its deferred value updated; no second
            // defer task starts.
            if (_lhkDeferredDrafts.ContainsKey(draft.Field))
                _lhkDeferredDrafts[draft.Field] = draft.Value!;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) &&
                     LightHookStepPending(edit, LightHookValues()))
            {
                // On an applied edit with a step still pending, valid raw input waits in
                // `_lhkDeferredDrafts` and is not applied as an error.
                _lhkDeferredDrafts[draft.Field] = draft.Value!;
                _ = DeferLightHookDraftAsync(edit, draft.Field);
            }
            else
            {
                // Recording the draft blocks building, so the debounce is cancelled and the
                // preview falls back to the last valid result.
                edit.ChangeDraft(draft.Field, draft.Value);
                _lhkDelay?.Cancel();
                if (_lhkPanel is not null) _lhkPanel.IsBuilding = false;
                ShowLightHookLastValidForRawInput(edit);
            }
        }
        else if (!_lhkDeferredDrafts.Remove(draft.Field) &&
                 edit.DraftErrors.ContainsKey(draft.Field))
        {
            // Reached only for a field that was not deferred and had a draft error; its now-valid
            // value either restores the committed state or triggers a rebuild.
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, LightHookValues(), edit.Committed?.Parameters))
                ScheduleLightHookBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateLightHookEligibility();
        RefreshLightHookPanel();
        RefreshObjectTree();
    }

    private void ShowLightHookLastValidForRawInput(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Events from a replaced edit session are ignored.
        if (!ReferenceEquals(edit, _lhkEdit))
            return;
        DropLightHookDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropLightHookDiagnosticForRawInput()
    {
        if (_lhkDiagnostic is null || _lhkEdit is not { } edit)
            return;
        _lhkDiagnostic = null;
        // The fallback order is the instance observed in the preview, then the latest result, then
        // the committed instance.
        NormalizeLightHookView(LightHookObservedInstance(
            _session.PreviewDocument) ?? _lhkResult ?? edit.Committed);
    }

    private void LightHookEditEnded(object? sender, EventArgs args)
    {
        // Leaving the editor with clean Draft or Stale input starts an immediate rebuild, skipping
        // the debounce, before the edit is ended.
        if (_lhkEdit is not { } edit) return;
        if (edit.DraftErrors.Count == 0 && edit.State is
                TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildLightHookAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Each call replaces the debounce source. For example, edits 200 ms apart cancel the first
    /// wait, so only one build runs, 400 ms after the last edit.
    /// </summary>
    private void ScheduleLightHookBuild()
    {
        _lhkDelay?.Cancel();
        _lhkDelay?.Dispose();
        _lhkDelay = new CancellationTokenSource();
        _lhkPanel?.RefreshResolution();
        if (_lhkPanel is { } panel)
            panel.SetStatusResource(panel.Resolution.IsValid
                ? "Template.Host.Waiting.LightHook" : "Template.Host.ConflictKept");
        UpdateLightHookEligibility();
        RefreshLightHookPanel();
        _ = DelayedLightHookBuildAsync(_lhkDelay.Token);
    }

    private async Task DelayedLightHookBuildAsync(CancellationToken token)
    {
        try
        {
            // Only cancellation of this token is swallowed; any other exception faults the
            // discarded task.
            await Task.Delay(400, token);
            await RebuildLightHookAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    // Pure prior-input commit truth for confirmation. It cannot surface
    // field errors or mutate transaction state.
    private static bool NeedsLightHookPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // Returns false when the edit is not applied, has draft errors or has no committed
        // instance.
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 ||
            edit.Committed is not { } committed)
            return false;
        // Derived values are synced first, so the comparison and the validity check see the same
        // inputs a build would.
        var draft = LightHookParameterResolver.SyncDerived(prior);
        return !LightHookSameInput(draft, committed) &&
               LightHookParameterResolver.EvaluateCached(draft).IsValid;
    }

    /// <summary>
    /// Matches by count plus per-key `Equals`. For example, `{a:1,b:2}` against committed
    /// `{a:1,b:2,c:3}` fails on count, 2 versus 3.
    /// </summary>
    private static bool LightHookSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count &&
        values.All(p => committed.Parameters.TryGetValue(p.Key, out var value) &&
            Equals(p.Value, value));

    private async Task<(CadDocument Baseline, CadDocument Prepared)> PrepareLightHookCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // The session document can change while the prepare is awaited; the prepare is then
        // retried, up to four calls in total. At `attempts` 3 the result is returned even if the
        // document moved, and an exception is rethrown.
        int attempts = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var prepared = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempts >= 3)
                    return (source, prepared);
            }
            catch (InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document) &&
                      attempts < 3 && !token.IsCancellationRequested)
            {
            }
            attempts++;
        }
    }

    private async Task ReanchorLightHookPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _lhkResult;
        if (result is null || _lhkCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (baseline, candidate) = await PrepareLightHookCandidateAsync(
                result, CancellationToken.None);
            // The prepared preview is dropped if the edit was replaced or applied, the document
            // moved again, or a newer result arrived meanwhile.
            if (!ReferenceEquals(edit, _lhkEdit) || edit.IsApplied ||
                !ReferenceEquals(baseline, _session.Document) ||
                !ReferenceEquals(result, _lhkResult))
                return;
            _lhkCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException)
        {
            // Failures from a stale edit are not shown on the current panel.
            if (ReferenceEquals(edit, _lhkEdit))
                _lhkPanel?.SetFailureStatus(exception, true);
        }
    }

    private void ApplyLightHook()
    {
        // Needs a prepared candidate, its ticket and a live edit; otherwise nothing happens.
        if (_lhkCandidate is not { } candidate || _lhkTicket is not { } ticket || _lhkEdit is not { } edit)
            return;
        var result = edit.RequireCurrentResult(false);
        CommitLightHook(result, candidate, ticket, null);
        _lhkPanel!.IsApplied = true;
        _lhkEdit.EndEdit();
        // The first output is selected after applying.
        SelectDesignItems(new[] { result.Outputs[0].ItemId });
        UpdateLightHookEligibility();
        RefreshLightHookPanel();
        RefreshViewportDimensions();
    }

    private void CommitLightHook(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        _lhkCommitting = true;
        try
        {
            // A style change between `previous` and `result` gets a fresh `Guid` identity rather
            // than the ticket's edit identity.
            bool bakedOperation = previous is not null &&
                LightHookParameterResolver.E(previous.Parameters, "style") !=
                LightHookParameterResolver.E(result.Parameters, "style");
            _session.CommitPartSet(result, document,
                bakedOperation ? Guid.NewGuid() : ticket.EditIdentity,
                () => _lhkEdit?.CanUseCurrentResult ?? false);
            _lhkEdit!.ConfirmCommitted(result);
            _lhkResultVersion = result.ResultVersion;
            _lhkBodyNote = previous is null
                ? null : LightHookBodyNote(previous, result);
        }
        finally
        {
            _lhkObservedDocument = _session.Document;
            _lhkCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Builds a lazily formatted note saying whether the body changed. Geometry fingerprints are
    /// compared when both exist, otherwise mesh fingerprints. A missing body on either side counts
    /// as changed, and the revision defaults to 1.
    /// </summary>
    internal static Func<string>? LightHookBodyNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var beforeBody = before.Output("body");
        var body = after.Output("body");
        bool same = beforeBody is not null && body is not null &&
            (beforeBody.GeometryFingerprint is { } bg &&
             body.GeometryFingerprint is { } ag
                ? bg == ag
                : beforeBody.MeshFingerprint == body.MeshFingerprint);
        int revision = body?.Revision ?? 1;
        return () => UiTexts.Format(same
            ? "LightHook.Host.Body.Same" : "LightHook.Host.Body.Changed", revision);
    }

    private void DropLightHookPendingSteps()
    {
        // Bumps the queue generation and clears queued steps and deferred drafts.
        _lhkQueueGeneration++;
        _lhkQueuedSteps.Clear();
        _lhkStepQueue = null;
        _lhkLastStepStructural = false;
        // The keys are copied before the dictionary is cleared so the panel drafts can still be
        // discarded.
        string[] rejectedDrafts = [.. _lhkDeferredDrafts.Keys];
        _lhkDeferredDrafts.Clear();
        if (rejectedDrafts.Length > 0 && _lhkPanel is not null)
        {
            // `_lhkUpdating` mutes the draft events raised by `DiscardDraft`.
            _lhkUpdating = true;
            try
            {
                foreach (string field in rejectedDrafts)
                    _lhkPanel.DiscardDraft(field);
            }
            finally
            {
                _lhkUpdating = false;
            }
        }
    }

    public void RevertLightHookToCommitted()
    {
        // Requires a committed instance; pending steps are dropped before the committed values are
        // reloaded.
        if (_lhkEdit is not { Committed: { } committed } || _lhkPanel is null)
            return;
        DropLightHookPendingSteps();
        ReloadLightHookFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardLightHookDraft()
    {
        // With no committed instance there is nothing to revert to, so the editor closes instead.
        if (_lhkEdit is { Committed: not null })
        {
            RevertLightHookToCommitted();
            return;
        }
        CloseLightHook();
    }

    /// <summary>
    /// Loads `instance` back as both the accepted and the committed result without building. It
    /// begins a build with the instance's input fingerprint, accepts the instance on that ticket
    /// and confirms it, then resets the candidate, failure and diagnostic state.
    /// </summary>
    private void ReloadLightHookFrom(CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_lhkEdit is not { } edit || _lhkPanel is not { } panel) return;
        _lhkDelay?.Cancel();
        edit.Invalidate();
        var recovery = instance;
        SetLightHookValues(recovery.Parameters);
        _lhkUpdating = true;
        try
        {
            // `ToArray` copies the keys because `ResolveDraft` changes `DraftErrors` during the
            // loop.
            foreach (string field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _lhkUpdating = false;
        }
        var ticket = edit.BeginBuild(recovery.InputFingerprint).Item1;
        edit.TryAccept(ticket, recovery, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(recovery);
        _lhkResult = recovery;
        _lhkResultVersion = recovery.ResultVersion;
        // Keeps the previous item id when the instance has no body output.
        _lhkItemId = recovery.Output("body")?.ItemId ?? _lhkItemId;
        _lhkCandidate = null;
        _lhkTicket = null;
        _lhkBlocked = null;
        _lhkFailure = null;
        _lhkDiagnostic = null;
        _lhkPriorInput = LightHookValues();
        NormalizeLightHookView(recovery);
        FillLightHookStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, recovery.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateLightHookEligibility();
        RefreshLightHookPanel();
        RefreshViewportDimensions();
    }

    private string? LightHookReadinessReason(Guid instanceId)
    {
        // Only the current edit, matched by instance id and unable to output, has a not-ready
        // reason.
        if (_lhkEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
            return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _lhkName);
    }

    /// <summary>
    /// Returns true to let undo or redo proceed. When an applied edit has an unfinished draft, it
    /// asks first and proceeds only on a discard choice while the same edit is still current.
    /// </summary>
    private async Task<bool> ConfirmLightHookDraftBeforeHistoryAsync(bool undo)
    {
        if (_lhkEdit is not { } edit || !edit.IsApplied || edit.CanOutput ||
            edit.Committed is not { } committed || _lhkPanel is null) return true;
        string choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.LightHook",
            _lhkName, committed.ResultVersion, undo);
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _lhkEdit)) return false;
        RevertLightHookToCommitted();
        return true;
    }

    private async Task DuplicateLightHookAsync()
    {
        // Only a committed edit that can output is copied.
        if (_lhkEdit is not { CanOutput: true, Committed: { } committed }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.LightHook"]), CancellationToken.None);
            // The editor switches to the copy, and the status then reports the copy's suite name.
            await EditLightHookAsync(copy, CancellationToken.None);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "LightHook.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        { _lhkPanel?.SetFailureStatus(exception, false); }
    }
}
