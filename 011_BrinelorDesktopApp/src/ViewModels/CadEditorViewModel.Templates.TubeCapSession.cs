/*
 * Manages the tube-cap template edit: linking, relinking and unlinking evidence records, routing
 * field drafts, debouncing rebuilds, preparing a candidate document, committing results and
 * reverting to the committed instance. The state shared across these methods is `_tcapEdit` (the
 * edit session) and `_tcapPanel`, plus `_tcapDeferredDrafts`, `_tcapDelay` and the `_tcapUpdating`
 * reentrancy flag. Every record operation follows the same order: capture the values first,
 * replace them through `SetTubeCapValues`, refresh the panel resolution, set `_tcapNote`, then
 * pass the captured values to `TubeCapStepChanged`. Field edits either wait in
 * `_tcapDeferredDrafts` or reach the edit session, which ends in `ScheduleTubeCapBuild`'s 400 ms
 * debounced `RebuildTubeCapAsync`.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Finishes a confirmation. When the edit still holds a clean Draft or Stale state, it either
    /// restores the committed result or schedules a build, and otherwise just refreshes the panel.
    /// </summary>
    private void EndTubeCapConfirm(long serial)
    {
        // Only the latest serial is honoured, so a late, superseded confirmation changes nothing.
        if (serial != _tcapConfirmSerial)
        {
            return;
        }

        _tcapConfirming = false;
        _tcapConfirmTask = null;
        if (_tcapEdit is not { } edit || _tcapPanel is not { } panel)
        {
            return;
        }
        // Pending means a buildable draft: no draft errors, no deferred drafts, an idle step
        // queue, and a state of Draft or Stale.
        bool stillPending = edit.DraftErrors.Count == 0
            && _tcapDeferredDrafts.Count == 0
            && !TubeCapQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (stillPending)
        {
            // If `RestoreCommittedIfUnchanged` succeeds for the current values, nothing needs
            // building, so the panel shows the committed result version instead of waiting.
            if (edit.IsApplied
                && RestoreCommittedIfUnchanged(edit, TubeCapValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                panel.SetStatusResource("TubeCap.Host.SameInput", edit.Committed.ResultVersion);
                UpdateTubeCapEligibility();
            }
            else
            {
                ScheduleTubeCapBuild();
                // Returning here skips `RefreshTubeCapPanel`, because `ScheduleTubeCapBuild`
                // already refreshes the panel.
                return;
            }
        }
        RefreshTubeCapPanel();
    }

    /// <summary>
    /// Builds link text from the first 8 of the 32 hex digits in the item id ("N" format has no
    /// hyphens) plus a UTC timestamp formatted with invariant culture, so the text does not vary by
    /// locale.
    /// </summary>
    private string TubeCapLinkInfo()
    {
        return "body=" + _tcapItemId.ToString("N")[..8]
            + ";at=" + System.DateTimeOffset.UtcNow.ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds a use-record link to the parameter values. It refuses while any field has a draft
    /// error, and reports a no-geometry status when the resolver returns null.
    /// </summary>
    public void LinkTubeCapUseRecord()
    {
        if (_tcapEdit is not { } edit || _tcapPanel is not { } panel)
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceDraft"]);
            return;
        }
        var before = TubeCapValues();
        var linked = TubeCapParameterResolver.UseRecordLink(before, TubeCapLinkInfo());
        if (linked is null)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceNoGeometry"]);
            return;
        }
        SetTubeCapValues(linked);
        panel.RefreshResolution();
        _tcapNote = () => CadTexts["TubeCap.Host.EvidenceLinked"];
        TubeCapStepChanged("evidence", before);
    }

    /// <summary>
    /// Links a trial item's fit values as evidence. The trial must come from this edit's instance
    /// and from the tube-end-cap template.
    /// </summary>
    public void LinkTubeCapTrialRecord(System.Guid trialItemId)
    {
        if (_tcapEdit is not { } edit || _tcapPanel is not { } panel)
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceDraft"]);
            return;
        }
        // Null-propagation covers a missing item list, no matching id and a missing `Auxiliary`;
        // each of these leaves `trial` null, so the next check rejects it.
        var trial = _session.Document.Items?
            .FirstOrDefault(i => i.Id == trialItemId)?.Auxiliary;
        if (trial?.FitValues is null
            || trial.SourceInstanceId != edit.InstanceId
            || trial.SourceTemplateId != "home-hardware.tube-end-cap")
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.TrialNotOwn"]);
            return;
        }
        var before = TubeCapValues();
        var linked = TubeCapParameterResolver.TrialRecordLink(
            before, trialItemId, trial.FitValues, TubeCapLinkInfo());
        if (linked is null)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.TrialSnapshotBroken"]);
            return;
        }
        SetTubeCapValues(linked);
        panel.RefreshResolution();
        _tcapNote = () => CadTexts["TubeCap.Host.TrialRecordLinked"];
        TubeCapStepChanged("evidence", before);
    }

    /// <summary>
    /// Re-links an existing "ft" or "ev" record with fresh link text. Any other kind is ignored.
    /// </summary>
    public void RelinkTubeCapRecord(string kind)
    {
        if (_tcapEdit is not { } edit || _tcapPanel is not { } panel
            || kind is not ("ft" or "ev"))
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceDraft"]);
            return;
        }
        var before = TubeCapValues();
        System.Collections.Generic.IReadOnlyDictionary<string, double> trialFit = null;
        // For "ft", the stored "ft.trial" text is parsed as an N-format Guid. If parsing fails or
        // no item matches, `trialFit` stays null and is passed on as null.
        if (kind == "ft"
            && System.Guid.TryParseExact(TubeCapParameterResolver.T(before, "ft.trial"), "N",
                out var trialId))
        {
            trialFit = _session.Document.Items?
                .FirstOrDefault(i => i.Id == trialId)?.Auxiliary?.FitValues;
        }
        var relinked = TubeCapParameterResolver.RecordRelink(
            before, kind, TubeCapLinkInfo(), trialFit);
        if (relinked is null)
        {
            panel.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceRelinkNone"]);
            return;
        }
        SetTubeCapValues(relinked);
        panel.RefreshResolution();
        _tcapNote = () => CadTexts["TubeCap.Host.EvidenceRelinked"];
        TubeCapStepChanged("evidence", before);
    }

    /// <summary>
    /// Unlike the link methods, this does not check for draft errors.
    /// </summary>
    public void UnlinkTubeCapRecord(string kind)
    {
        if (_tcapEdit is null || _tcapPanel is not { } panel || kind is not ("ft" or "ev"))
        {
            return;
        }
        var before = TubeCapValues();
        // If the record state is already "none", no step is reported, so unlinking twice adds no
        // history.
        if (TubeCapParameterResolver.E(before, kind + ".st") == "none")
        {
            return;
        }
        SetTubeCapValues(TubeCapParameterResolver.RecordUnlink(kind));
        panel.RefreshResolution();
        _tcapNote = () => CadTexts["TubeCap.Host.EvidenceUnlinked"];
        TubeCapStepChanged("evidence", before);
    }

    /// <summary>
    /// Routes panel draft events. Text drafts are deferred while a step is pending, otherwise
    /// handed to the edit session; non-text events resolve a field's draft error.
    /// </summary>
    private void TubeCapDraftChanged(object sender, (string Field, bool IsText, string Draft) draft)
    {
        // `_tcapUpdating` is set while drafts are discarded by the code itself, so the events
        // those discards raise are ignored here.
        if (_tcapUpdating || _tcapEdit is not { } edit)
        {
            return;
        }
        if (draft.IsText)
        {
            // A field that is already deferred keeps only its newest text.
            if (_tcapDeferredDrafts.ContainsKey(draft.Field))
            {
                _tcapDeferredDrafts[draft.Field] = draft.Draft;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && TubeCapStepPending(edit, TubeCapValues()))
            {
                _tcapDeferredDrafts[draft.Field] = draft.Draft;
                DeferTubeCapDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Draft);
                // Raw input cancels any debounced build, because the values it would build are now
                // out of date.
                _tcapDelay?.Cancel();
                if (_tcapPanel is not null)
                {
                    _tcapPanel.IsBuilding = false;
                }
                ShowTubeCapLastValidForRawInput(edit);
            }
        }
        else if (!_tcapDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // The draft is resolved; a build is scheduled only if the values do not restore the
            // committed result.
            if (!RestoreCommittedIfUnchanged(edit, TubeCapValues(), edit.Committed?.Parameters))
            {
                ScheduleTubeCapBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }

        UpdateTubeCapEligibility();
        RefreshTubeCapPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Shows the last valid geometry after raw input, but only while this edit is still the active
    /// session.
    /// </summary>
    private void ShowTubeCapLastValidForRawInput(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _tcapEdit))
        {
            return;
        }
        DropTubeCapDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Clears the diagnostic and normalizes the view from the best available instance: the one
    /// observed in the preview document, then the last result, then the committed instance.
    /// </summary>
    private void DropTubeCapDiagnosticForRawInput()
    {
        if (_tcapDiagnostic is null || _tcapEdit is null)
        {
            return;
        }

        _tcapDiagnostic = null;
        NormalizeTubeCapView(TubeCapObservedInstance(_session.PreviewDocument)
            ?? _tcapResult ?? _tcapEdit.Committed);
    }

    /// <summary>
    /// When an edit ends with a clean Draft or Stale state, a rebuild starts without being awaited,
    /// and then the session's edit ends.
    /// </summary>
    private void TubeCapEditEnded(object sender, System.EventArgs args)
    {
        if (_tcapEdit is not { } edit)
        {
            return;
        }
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            RebuildTubeCapAsync();
        }
        edit.EndEdit();
    }

    /// <summary>
    /// Debounces builds. Each call cancels and disposes the previous token source, so rapid edits
    /// within 400 ms produce one rebuild. The status says waiting when the resolution is valid, and
    /// conflict-kept otherwise.
    /// </summary>
    private void ScheduleTubeCapBuild()
    {
        _tcapDelay?.Cancel();
        _tcapDelay?.Dispose();
        _tcapDelay = new CancellationTokenSource();
        _tcapPanel?.RefreshResolution();
        _tcapPanel?.SetStatusResource(
            _tcapPanel?.Resolution.IsValid == true
                ? "Template.Host.Waiting.TubeCap" : "Template.Host.ConflictKept");
        UpdateTubeCapEligibility();
        RefreshTubeCapPanel();
        _ = DelayedTubeCapBuildAsync(_tcapDelay.Token);
    }

    /// <summary>
    /// Only a cancellation from its own token is swallowed; any other exception from the rebuild
    /// propagates.
    /// </summary>
    private async Task DelayedTubeCapBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildTubeCapAsync();
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// True only for an applied edit with no draft errors and a committed instance whose prior
    /// input differs from that instance and still evaluates as valid.
    /// </summary>
    private static bool NeedsTubeCapPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
        {
            return false;
        }

        // The tube cap stores no derived field pair (its derived fit is computed when evaluated),
        // so the prior input is compared as it is.
        var syncedPrior = prior;
        return !TubeCapSameInput(syncedPrior, committed)
            && TubeCapParameterResolver.EvaluateCached(
                syncedPrior, System.Threading.CancellationToken.None).IsValid;
    }

    /// <summary>
    /// The count check together with the per-key `Equals` gives exact equality. For example, five
    /// entries against five committed entries with one differing value yields false.
    /// </summary>
    private static bool TubeCapSameInput(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
    {
        return values.Count == committed.Parameters.Count
            && values.All(p => committed.Parameters.TryGetValue(p.Key, out var existing)
                && object.Equals(p.Value, existing));
    }

    /// <summary>
    /// Prepares a candidate, retrying while the session document is replaced during preparation.
    /// Attempts 0–2 retry on a change, and attempt 3 returns regardless, so preparation runs at
    /// most four times.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareTubeCapCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        int attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (System.InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document) && attempt < 3
                    && !token.IsCancellationRequested)
            {
            }
            attempt++;
        }
    }

    /// <summary>
    /// Re-prepares the preview candidate against the current document. The result is dropped if the
    /// edit, the document or `_tcapResult` changed, or the edit was applied, during the await.
    /// </summary>
    private async Task ReanchorTubeCapPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _tcapResult;
        if (result is null || _tcapCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }

        try
        {
            var (source, candidate) = await PrepareTubeCapCandidateAsync(
                result, System.Threading.CancellationToken.None);
            if (!ReferenceEquals(edit, _tcapEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _tcapResult))
            {
                return;
            }
            _tcapCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (System.Exception ex)
            when (ex is System.InvalidOperationException or System.IO.InvalidDataException)
        {
            // Failures are reported only while the same edit is still active.
            if (ReferenceEquals(edit, _tcapEdit))
            {
                _tcapPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    /// <summary>
    /// Commits the prepared candidate, marks the panel applied, ends the edit and selects the first
    /// output's item. It does nothing without a candidate, a ticket and an edit.
    /// </summary>
    private void ApplyTubeCap()
    {
        if (_tcapCandidate is null || _tcapTicket is null || _tcapEdit is null)
        {
            return;
        }

        var result = _tcapEdit.RequireCurrentResult(false);
        CommitTubeCap(result, _tcapCandidate, _tcapTicket, null);
        _tcapPanel.IsApplied = true;
        _tcapEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateTubeCapEligibility();
        RefreshTubeCapPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// `_tcapCommitting` is raised for the duration of the commit. The `finally` block records the
    /// observed document and lowers the flag even if the commit throws.
    /// </summary>
    private void CommitTubeCap(
        CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance previous)
    {
        _tcapCommitting = true;
        try
        {
            // A new edit identity is minted when the style changes or the lineage changes
            // (generator version, migration log entry count, or the "id.log" value). Otherwise the
            // ticket's identity is kept, and a first commit with no previous result always keeps
            // it.
            bool styleChanged = previous is not null
                && TubeCapParameterResolver.E(previous.Parameters, "style")
                    != TubeCapParameterResolver.E(result.Parameters, "style");
            bool lineageChanged = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || TubeCapParameterResolver.MigrationLog(previous.Parameters).Item1.Count
                        != TubeCapParameterResolver.MigrationLog(result.Parameters).Item1.Count
                    || !object.Equals(
                        System.Collections.Generic.CollectionExtensions.GetValueOrDefault(previous.Parameters, "id.log"),
                        System.Collections.Generic.CollectionExtensions.GetValueOrDefault(result.Parameters, "id.log")));
            _session.CommitPartSet(
                result, document,
                styleChanged || lineageChanged ? System.Guid.NewGuid() : ticket.EditIdentity,
                () => _tcapEdit?.CanUseCurrentResult ?? false);
            _tcapEdit.ConfirmCommitted(result);
            _tcapResultVersion = result.ResultVersion;
            // A body note exists only when there is a previous result to compare against.
            _tcapBodyNote = previous is null ? null : TubeCapBodyNote(previous, result);
        }
        finally
        {
            _tcapObservedDocument = _session.Document;
            _tcapCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Compares body outputs by geometry fingerprint when both have one, and by mesh fingerprint
    /// otherwise. The values are captured now, but the text is formatted only when the returned
    /// function runs.
    /// </summary>
    internal static System.Func<string> TubeCapBodyNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var oldBody = before.Output("body");
        var newBody = after.Output("body");
        bool same = oldBody is not null && newBody is not null
            && (oldBody.GeometryFingerprint != null && newBody.GeometryFingerprint != null
                ? oldBody.GeometryFingerprint == newBody.GeometryFingerprint
                : oldBody.MeshFingerprint == newBody.MeshFingerprint);
        int revision = newBody?.Revision ?? 1;
        int version = after.ResultVersion;
        // Same geometry with a higher revision counts as an identity-only change. For example, an
        // old revision of null (treated as 1) and a new revision of 2 with equal fingerprints
        // gives IdentityOnly with revision 2.
        bool identityOnly = same && oldBody is not null
            && revision > (oldBody.Revision ?? 1);
        string role = TubeCapStyleOf(after);
        return () => identityOnly
            ? UiTexts.Format("TubeCap.Host.Body.IdentityOnly", TubeCapRoleName(role), revision)
            : same
            ? UiTexts.Format("TubeCap.Host.Body.Same", version)
            : UiTexts.Format("TubeCap.Host.Body.Changed", TubeCapRoleName(role), revision);
    }

    /// <summary>
    /// Drops queued steps and deferred drafts and increments `_tcapQueueGeneration`. The deferred
    /// keys are copied before clearing so their panel drafts can still be discarded.
    /// </summary>
    private void DropTubeCapPendingSteps()
    {
        _tcapQueueGeneration++;
        _tcapQueuedSteps.Clear();
        _tcapStepQueue = null;
        _tcapLastStepStructural = false;
        var pending = _tcapDeferredDrafts.Keys.ToArray();
        _tcapDeferredDrafts.Clear();
        if (pending.Length == 0 || _tcapPanel is not { } panel)
        {
            return;
        }
        // Discards run under `_tcapUpdating`, so `TubeCapDraftChanged` ignores the events they
        // raise.
        _tcapUpdating = true;
        try
        {
            foreach (string field in pending)
            {
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _tcapUpdating = false;
        }
    }

    /// <summary>
    /// Requires a committed instance and a panel; pending steps are dropped before the reload.
    /// </summary>
    public void RevertTubeCapToCommitted()
    {
        if (_tcapEdit is not { Committed: { } committed } || _tcapPanel is null)
        {
            return;
        }
        DropTubeCapPendingSteps();
        ReloadTubeCapFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>
    /// An edit that never committed has no committed instance, so the tube cap is closed instead.
    /// </summary>
    private void DiscardTubeCapDraft()
    {
        if (_tcapEdit?.Committed is not null)
        {
            RevertTubeCapToCommitted();
        }
        else
        {
            // A first build that never committed has nothing to revert to.
            CloseTubeCap();
        }
    }

    /// <summary>
    /// Resets the edit to a given instance without rebuilding: values are replaced, draft errors
    /// are resolved and discarded, and the instance is accepted and confirmed as the committed
    /// result.
    /// </summary>
    private void ReloadTubeCapFrom(
        CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_tcapEdit is not { } edit || _tcapPanel is not { } panel)
        {
            return;
        }

        _tcapDelay?.Cancel();
        edit.Invalidate();
        SetTubeCapValues(instance.Parameters);
        _tcapUpdating = true;
        try
        {
            foreach (string field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _tcapUpdating = false;
        }

        // A build ticket from the instance's own fingerprint lets `TryAccept` take the instance
        // directly as the current result.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _tcapResult = instance;
        _tcapResultVersion = instance.ResultVersion;
        // Keeps the previous item id when the instance has no body output.
        _tcapItemId = instance.Output("body")?.ItemId ?? _tcapItemId;
        _tcapCandidate = null;
        _tcapTicket = null;
        _tcapBlocked = null;
        _tcapFailure = null;
        _tcapDiagnostic = null;
        _tcapAwait = null;
        // The prior input is taken after `SetTubeCapValues`, so it matches the reloaded values.
        _tcapPriorInput = TubeCapValues();
        NormalizeTubeCapView(instance);
        FillTubeCapStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateTubeCapEligibility();
        RefreshTubeCapPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Returns null when no edit exists, the id belongs to another instance, or output is possible;
    /// otherwise it returns the formatted not-ready reason.
    /// </summary>
    private string TubeCapReadinessReason(System.Guid instanceId)
    {
        var edit = _tcapEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return null;
        }

        return CadTexts.Format("Template.Host.NotReadyReason", _tcapName);
    }

    /// <summary>
    /// Returning true lets an undo or redo proceed. Only an applied edit that cannot output and has
    /// a committed instance triggers the prompt.
    /// </summary>
    private async Task<bool> ConfirmTubeCapDraftBeforeHistoryAsync(bool undo)
    {
        if (_tcapEdit is not { IsApplied: true, CanOutput: false } edit
            || edit.Committed is not { } committed || _tcapPanel is null)
        {
            return true;
        }

        string decision = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.TubeCap", _tcapName,
            committed.ResultVersion, undo);
        // Any answer other than the two discard choices, or a different edit after the prompt,
        // returns false and blocks the history step.
        if ((decision != "discard-undo" && decision != "discard-redo")
            || edit != _tcapEdit)
        {
            return false;
        }
        RevertTubeCapToCommitted();
        return true;
    }
}
