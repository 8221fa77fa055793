/*
 * Handles manual edits on the photo plaque panel: field changes, the dimension-switch
 * confirmation, linking and unlinking evidence records, raw text drafts and delayed rebuilds. On
 * an applied session with a pending step, a field change is queued. It chains onto _plqStepQueue
 * through a TaskCompletionSource, lists its changed values in _plqQueuedSteps and holds the
 * session step until its finally block releases it. After each await, the code checks that the
 * session, panel and queue generation captured at the start are still current, and stops quietly
 * if they are not. Raw drafts that arrive while a step is pending are parked in _plqDeferredDrafts
 * and replayed once the queue and commit are idle. Builds wait 400 ms and restart whenever another
 * build is scheduled.
 */
using System.Globalization;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>One manual change of a photo plaque field.</summary>
    private async System.Threading.Tasks.Task HandlePhotoPlaqueFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Session and panel are captured once, and PhotoPlaqueSynchronizationSucceeded compares
        // the live fields against them after every await.
        var edit = _plqEdit;
        var vm = _plqPanel;
        if (_plqUpdating || edit is null || vm is null) return;

        var values = PhotoPlaqueValues();
        // A snapshot supplied by the caller is copied, so later changes to the caller's dictionary
        // do not reach this step.
        var before = clickBefore is null
            ? PhotoPlaqueInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        // The draft and the field group use the base field, while the change test below compares
        // the full field key.
        var draftField = PhotoPlaqueTemplateDefinition.BaseOf(field);
        _plqLastFieldGroup = PhotoPlaqueFieldGroup(draftField, _plqLastFieldGroup);
        var structural = IsPhotoPlaqueStructuralField(field);
        // Only an applied panel queues, and only when the field really changed
        // (multi fields always count as a change).
        var queued = edit.IsApplied
            && (structural || PhotoPlaqueStepPending(edit, before))
            && (IsPhotoPlaqueMultiField(field)
                || (before.TryGetValue(field, out var old) && !Equals(old, values[field])));

        // earlier is the previous tail of the queue; WaitStepAsync awaits it before this call does
        // its work.
        var earlier = queued ? _plqStepQueue : null;
        // RunContinuationsAsynchronously keeps the next queued call from resuming inline inside
        // TrySetResult in this call's finally block.
        var done = queued
            ? new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        // A fresh object gives this call an identity, so the finally block removes only its own
        // entry from _plqQueuedSteps.
        var token = new object();
        // unchecked lets the serial wrap instead of throwing; the hold name is, for example,
        // "mode#7".
        var hold = field + "#" + unchecked(++_plqHoldSerial);
        var generation = _plqQueueGeneration;
        if (queued)
        {
            // The tail is replaced before any await, so a call that starts while this one waits
            // queues behind it.
            _plqStepQueue = done!.Task;
            var (changed, rawValues) = PhotoPlaqueStepChanges(field, before, values);
            if (changed.Count > 0)
            {
                // Only a step with at least one changed value is recorded.
                _plqQueuedSteps.Add((token, field, changed, rawValues));
            }

            edit.HoldStep(hold);
        }

        // A commit of the pre-click input starts only when this call is first in line, meaning no
        // earlier step exists or it has completed. WaitStepAsync awaits that commit.
        var priorCommit = queued
            && (earlier is null || earlier.IsCompleted)
            && NeedsPhotoPlaquePriorCommit(edit, before)
            ? RebuildPhotoPlaqueAsync(before)
            : null;
        var registered = false;

        try
        {
            // Fields that may show a confirmation skip this early wait; the switch case waits
            // after its dialog closes instead.
            if (!PhotoPlaqueSwitchMayConfirm(field) && !await WaitStepAsync()) return;
            Func<string>? draftNote = null;
            switch (field)
            {
                case "mode" or "mt" or "im.fit" or "im.keep":
                    // Passing false checks only the session and the generation, so a replaced
                    // panel does not stop the plan from being computed.
                    if (!PhotoPlaqueSynchronizationSucceeded(false)) break;
                    var priorDimensions = PhotoPlaqueDimensionValues();
                    // ChoiceText gives an enum value's text, "true" or "false" for a boolean, and
                    // "" otherwise.
                    var from = ChoiceText(priorDimensions, field);
                    var to = ChoiceText(values, field);
                    var plan = await PhotoPlaqueSwitchPlanAsync(priorDimensions, field, to);
                    // If the check fails, the && short-circuits: no dialog is shown and confirmed
                    // is false. Only the "confirm" key counts as a yes.
                    var confirmed = PhotoPlaqueSynchronizationSucceeded() && await AskPhotoPlaqueAsync(
                        PhotoPlaqueArgumentText(plan.Title),
                        CadTexts.Format("PhotoPlaque.DimensionChange.Body", _plqName),
                        "confirm",
                        CadTexts.Format(
                            "PhotoPlaque.DimensionChange.Confirm",
                            PhotoPlaqueDimensionName(field, to)),
                        Array.Empty<(string, string, string)>(),
                        plan.Lines.Select((line, index) => PhotoPlaqueDetailLine(line, index == 0)).ToArray(),
                        confirmEnabled: true) == "confirm";
                    // The dialog can stay open for a while, so the predecessors and the step are
                    // checked only after it closes.
                    if (!await WaitStepAsync()) return;
                    if (!confirmed)
                    {
                        // On cancel, the field is set back to its pre-click value, but only if the
                        // session and panel are still the same.
                        if (PhotoPlaqueSynchronizationSucceeded())
                            await RestorePhotoPlaqueFieldAsync(field, before);
                        return;
                    }
                    if (!PhotoPlaqueSynchronizationSucceeded()) return;
                    InvalidatePhotoPlaqueImport();
                    // A successful plan leaves a lasting note. Otherwise the draft note is kept
                    // and shown after the panel refresh below.
                    if (plan.Ok)
                    {
                        _plqNote = () => CadTexts["PhotoPlaque.DimensionChange.Noted"];
                    }
                    else
                    {
                        draftNote = () => CadTexts["PhotoPlaque.Fix.Draft"];
                    }
                    break;
                case "dk.use" or "sp.use" or "ob.use" or "lt.use":
                    // The note is built from the new selection.
                    if (!PhotoPlaqueSynchronizationSucceeded(false)) break;
                    // The lines are derived from the new value of the toggle, read from values
                    // rather than from before.
                    var lines = TorviNia.Core.Templates.PhotoPlaqueParameterResolver.UseSwitchLines(
                        field,
                        TorviNia.Core.Templates.PhotoPlaqueParameterResolver.B(values, field));
                    _plqNote = () => CadTexts.Format("PhotoPlaque.UseSwitch.Requires", string.Join(' ', lines));
                    break;
            }

            // This is the final gate. Every path that reaches the refresh has waited for its
            // predecessors and still holds the step.
            if (!await WaitStepAsync() || !PhotoPlaqueSynchronizationSucceeded()) return;
            _plqPriorInput = PhotoPlaqueValues();
            vm.RefreshResolution();
            RefreshPhotoPlaquePanel();
            SchedulePhotoPlaqueBuild();
            // The draft note is entered after the refresh that resets the status.
            if (draftNote is not null)
            {
                // The note is keyed by the hash of the exact input it was made for.
                _plqSwitchDraftNote = (CadTemplateInstance.Hash(PhotoPlaqueValues()), draftNote);
                if (!vm.Resolution.IsValid)
                    vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // The finally block runs on every return, including the early ones. It completes this
            // call's queue slot, which lets the next queued call proceed, and releases the hold.
            _plqQueuedSteps.RemoveAll(item => ReferenceEquals(item.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Waiting on the predecessors happens once per call (Bookmark form); later calls only
        // recheck that the step still holds.
        async System.Threading.Tasks.Task<bool> WaitStepAsync()
        {
            // registered is set before the awaits, so a repeated call cannot await the
            // predecessors a second time.
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return PhotoPlaqueSynchronizationSucceeded();
        }

        // The step still holds while the session and panel are the same and the queue generation
        // has not moved on; without the panel check only the session and generation count.
        // The dimensions a switch changes away from are those of the input before the click.
        Dictionary<string, TemplateParameterValue> PhotoPlaqueDimensionValues()
            => new(before, StringComparer.Ordinal);

        // The plan's first line carries the caption; the rest follow under it.
        DeskPlateLine PhotoPlaqueDetailLine(string line, bool first)
            => new(first ? CadTexts["PhotoPlaque.DimensionChange.Line"] : "", PhotoPlaqueArgumentText(line),
                "Design.PhotoPlaque.DimensionChange.Line" + (first ? ".First" : ""));

        // For example, once _plqQueueGeneration moves past the captured value, every later check
        // fails and the call returns without touching the panel.
        bool PhotoPlaqueSynchronizationSucceeded(bool panel = true)
            => ReferenceEquals(_plqEdit, edit) && (!panel || ReferenceEquals(_plqPanel, vm))
                && _plqQueueGeneration == generation;
    }

    /// <summary>
    /// A missing key reads as null and falls through to "".
    /// </summary>
    private static string ChoiceText(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string field) => values.GetValueOrDefault(field) switch
        {
            TemplateEnumValue enumValue => enumValue.Value,
            TemplateBooleanValue flag => flag.Value ? "true" : "false",
            _ => "",
        };

    private async System.Threading.Tasks.Task RestorePhotoPlaqueFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Task.Yield makes the restore run as a separate continuation rather than synchronously
        // inside the caller.
        await System.Threading.Tasks.Task.Yield();
        RestorePhotoPlaqueField(field, before);
    }

    /// <summary>
    /// Writes back the single field from before and resolves its draft. If the applied committed
    /// state can be restored unchanged, only eligibility and the panel are refreshed; otherwise a
    /// build is scheduled.
    /// </summary>
    private void RestorePhotoPlaqueField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _plqEdit;
        if (edit is null || _plqPanel is null || !before.TryGetValue(field, out var value)) return;
        SetPhotoPlaqueValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(PhotoPlaqueTemplateDefinition.BaseOf(field));
        _plqPriorInput = PhotoPlaqueValues();
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PhotoPlaqueValues(), edit.Committed?.Parameters))
        {
            UpdatePhotoPlaqueEligibility();
            RefreshPhotoPlaquePanel();
        }
        else
        {
            SchedulePhotoPlaqueBuild();
        }
    }

    /// <summary>The panel's own confirmation dialog. A pending delayed build is
    /// cancelled while it is up.</summary>
    private async System.Threading.Tasks.Task<string> AskPhotoPlaqueAsync(
        string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Label, string Key, string? Value)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true,
        string? cancel = null, IEnumerable<DeskPlateImage>? images = null)
    {
        // Each dialog takes a new serial, so when dialogs overlap only the latest one clears the
        // confirming state.
        var serial = unchecked(++_plqConfirmSerial);
        _plqConfirming = true;
        // The delayed build is cancelled so that no rebuild runs while the dialog is open;
        // EndPhotoPlaqueConfirm reschedules it if needed.
        _plqDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options,
            details, cancel, confirmEnabled, images);
        _plqConfirmTask = task;
        try { return await task; }
        finally { EndPhotoPlaqueConfirm(serial); }
    }

    /// <summary>
    /// Ends the confirming state for the latest dialog. When no draft errors, deferred drafts or
    /// queued steps remain and the session is in Draft or Stale, it restores the committed result
    /// or schedules a build. Otherwise it only refreshes the panel.
    /// </summary>
    private void EndPhotoPlaqueConfirm(long serial)
    {
        // Only the most recent confirmation ends the state.
        if (serial != _plqConfirmSerial) return;
        _plqConfirming = false;
        _plqConfirmTask = null;
        var edit = _plqEdit;
        if (edit is null || _plqPanel is not { } panel) return;
        // Only when nothing is pending is the model restored or rebuilt;
        // otherwise the panel is only refreshed.
        if (edit.DraftErrors.Count == 0 && _plqDeferredDrafts.Count == 0 && !PhotoPlaqueQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PhotoPlaqueValues(), edit.Committed?.Parameters))
            {
                // The restored committed state needs no build, so the building flag is cleared and
                // the status names the committed result version.
                panel.IsBuilding = false;
                panel.SetStatusResource("PhotoPlaque.Host.SameInput",
                    edit.Committed.ResultVersion);
                UpdatePhotoPlaqueEligibility();
                RefreshPhotoPlaquePanel();
                return;
            }
            SchedulePhotoPlaqueBuild();
        }
        else RefreshPhotoPlaquePanel();
    }

    public async System.Threading.Tasks.Task ChangePhotoPlaquePresetAsync(string presetId)
    {
        // 011 has no operation queue (no Enqueue*OperationAsync in any part): the preset change runs directly.
        InvalidatePhotoPlaqueImport();
        // The import is invalidated before the preset is applied, so the preset does not combine
        // with import data from before.
        await HandlePhotoPlaquePresetCoreAsync(presetId);
    }

    private async Task<PhotoPlaqueSwitchPlan> PhotoPlaqueSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string key, string to)
    {
        var device = PhotoPlaqueCurrentDevice();
        // The input is prepared without cancellation, and the switch plan is then computed on the
        // thread pool.
        var inputs = await PhotoPlaqueInputsAsync(prior, CancellationToken.None);
        // A pure pass over the prepared input, off the UI thread.
        return await Task.Run(() => PhotoPlaqueFixes.DimensionSwitch(
            prior, key, to, inputs.Source, device));
    }

    /// <summary>
    /// Builds a string such as "inst=&lt;8 hex&gt;;panel=&lt;8 hex&gt;;panelfp=&lt;16
    /// chars&gt;;at=&lt;UTC to the second&gt;". Roles are sorted ordinally, so the same set of
    /// items always gives the same order. With no session, "inst=" stays empty.
    /// </summary>
    private string PhotoPlaqueLinkInfo() =>
        $"inst={_plqEdit?.InstanceId.ToString("N")[..8]}" +
        string.Concat(_plqItemIds.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => $";{p.Key}={p.Value.ToString("N")[..8]}" + $";{p.Key}fp={PhotoPlaqueItemFingerprint(p.Key)}")) +
        ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // The committed output's geometry fingerprint for a role, cut to 16 digits (HandStampRoleFingerprint form).
    private string PhotoPlaqueItemFingerprint(string role)
    {
        var f = _plqEdit?.Committed?.Output(role)?.GeometryFingerprint;
        // A fingerprint shorter than 16 characters, or a missing one, yields "".
        return f is { Length: >= 16 } ? f[..16] : "";
    }

    /// <summary>
    /// Returns a field whose draft is in error first, then a deferred one, and null when neither
    /// exists.
    /// </summary>
    private string? PhotoPlaquePendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault()
            // A deferred draft sits outside the session until its wait ends.
            ?? _plqDeferredDrafts.Keys.FirstOrDefault();

    // The fingerprints of the committed panel and part, or null unless the
    // committed instance needs migration.
    private (string Panel, string Part)? PhotoPlaqueOfficialGeometry()
    {
        var committed = _plqEdit?.Committed;
        if (committed is null || !PhotoPlaqueNeedsMigration(PhotoPlaqueIdentityOf(committed))) return null;
        // The part is the first output whose role is not "panel"; either fingerprint may be null.
        return (committed.Output("panel")?.GeometryFingerprint,
            committed.Outputs.FirstOrDefault(o => o.Role != "panel")?.GeometryFingerprint);
    }

    /// <summary>The working-set model, or null when no input can be prepared.</summary>
    private PhotoPlaqueResult? PhotoPlaqueCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The evaluation goes through caches keyed on the prepared input and the current device.
        var inputs = PhotoPlaqueInputsCached(values);
        return inputs is null ? null : PhotoPlaqueEvaluator.TryCached(inputs, PhotoPlaqueCurrentDevice());
    }

    /// <summary>Relinking replaces the stored record with the one computed from
    /// the current model.</summary>
    public void RelinkPhotoPlaqueRecord(string kind)
    {
        // An unknown evidence kind, or a missing session or panel, returns without a status
        // message.
        if (_plqEdit is not { } edit || _plqPanel is not { } vm
            || !PhotoPlaqueTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        // While any draft is in error, the model would not match the text shown in the panel, so
        // relinking is refused.
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PhotoPlaque.Host.EvidenceDraft"]);
            return;
        }
        var values = PhotoPlaqueValues();
        var model = PhotoPlaqueCurrentModel(values);
        // A null result, from a missing model or from the resolver, means there is nothing to
        // relink and leaves the values untouched.
        var updated = model is null ? null : PhotoPlaqueParameterResolver.RecordRelink(values,
            model.Facts, kind, PhotoPlaqueLinkInfo(), null, PhotoPlaqueOfficialGeometry(), model.CheckSummary);
        if (updated is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["PhotoPlaque.Host.EvidenceRelinkNone"]);
            return;
        }
        SetPhotoPlaqueValues(updated);
        vm.RefreshResolution();
        _plqNote = () => CadTexts["PhotoPlaque.Host.EvidenceRelinked"];
        // The values from before the update are passed, so the step records what the relink
        // changed.
        PhotoPlaqueStepChanged("evidence", values);
    }

    public void LinkPhotoPlaqueRecord(string kind)
    {
        if (_plqEdit is not { } edit || _plqPanel is not { } vm
            || !PhotoPlaqueTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PhotoPlaque.Host.EvidenceDraft"]);
            return;
        }
        var values = PhotoPlaqueValues();
        var model = PhotoPlaqueCurrentModel(values);
        var updated = model is null ? null : PhotoPlaqueParameterResolver.RecordLink(values,
            model.Facts, kind, PhotoPlaqueLinkInfo(), null, PhotoPlaqueOfficialGeometry(), model.CheckSummary);
        if (updated is null)
        {
            // No geometry on hand: never a saved record without a fingerprint.
            vm.SetLocalizedStatus(() => CadTexts["PhotoPlaque.Host.EvidenceNoGeometry"]);
            return;
        }
        SetPhotoPlaqueValues(updated);
        vm.RefreshResolution();
        // The note's text key depends on the evidence kind, for example "PhotoPlaque.Host.Linked."
        // followed by the kind.
        _plqNote = () => CadTexts["PhotoPlaque.Host.Linked." + kind];
        PhotoPlaqueStepChanged("evidence", values);
    }

    public void UnlinkPhotoPlaqueRecord(string kind)
    {
        if (_plqEdit is not { } edit || _plqPanel is not { } vm
            || !PhotoPlaqueTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var before = PhotoPlaqueValues();
        // An already unlinked kind returns early, so no empty step is recorded.
        if (PhotoPlaqueParameterResolver.E(before, kind + ".st") == "none") return;
        SetPhotoPlaqueValues(PhotoPlaqueParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _plqNote = () => CadTexts["PhotoPlaque.Host.EvidenceUnlinked"];
        PhotoPlaqueStepChanged("evidence", before);
    }

    /// <summary>
    /// With Raw set, the field's text becomes a draft. It is applied now, parked while a step is
    /// pending, or updated if already parked. Without Raw, a parked draft is dropped or an existing
    /// draft error is resolved. Every path refreshes eligibility, the panel and the object tree.
    /// </summary>
    private void PhotoPlaqueDraftChanged(object? sender, (string Field, bool Raw, string Text) draft)
    {
        if (_plqUpdating || _plqEdit is not { } edit) return;
        if (draft.Raw)
        {
            if (_plqDeferredDrafts.ContainsKey(draft.Field))
            {
                _plqDeferredDrafts[draft.Field] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && PhotoPlaqueStepPending(edit, PhotoPlaqueValues()))
            {
                _plqDeferredDrafts[draft.Field] = draft.Text;
                DeferPhotoPlaqueDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Text);
                _plqDelay?.Cancel();
                // The pending build was cancelled, so the building indicator is cleared and does
                // not wait for a build that will not come.
                if (_plqPanel is { } rawPanel) rawPanel.IsBuilding = false;
                ShowPhotoPlaqueLastValidForRawInput(edit);
            }
        }
        else if (!_plqDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, PhotoPlaqueValues(), edit.Committed?.Parameters))
                SchedulePhotoPlaqueBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Polls every 25 ms until neither a queued step nor a commit is running. The caller does not
    /// await this task. The parked text is not applied if the session was replaced, if the field
    /// already has a draft error, or if a non-raw event removed the entry in the meantime.
    /// </summary>
    private async System.Threading.Tasks.Task DeferPhotoPlaqueDraftAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        string field)
    {
        while (PhotoPlaqueQueueBusy || _plqCommitting) await System.Threading.Tasks.Task.Delay(25);
        if (!ReferenceEquals(edit, _plqEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_plqDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _plqDelay?.Cancel();
        ShowPhotoPlaqueLastValidForRawInput(edit);
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// A raw draft leaves the model on the last valid input; the diagnostic is
    /// dropped and the dimensions and the preview follow.
    /// </summary>
    private void ShowPhotoPlaqueLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // A call for a session that has since been replaced changes nothing.
        if (edit != _plqEdit) return;
        DropPhotoPlaqueDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropPhotoPlaqueDiagnosticForRawInput()
    {
        if (_plqDiagnostic is null || _plqEdit is not { } edit) return;
        _plqDiagnostic = null;
        // The view falls back in this order: the instance observed in the preview document, then
        // the last result, then the committed instance.
        NormalizePhotoPlaqueView(PhotoPlaqueObservedInstance(_session.PreviewDocument)
            ?? _plqResult ?? edit.Committed);
    }

    private void PhotoPlaqueEditEnded(object? sender, EventArgs args)
    {
        if (_plqEdit is not { } edit) return;
        // The rebuild is started but not awaited, so EndEdit runs while it is still in progress.
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            RebuildPhotoPlaqueAsync(null);
        }
        edit.EndEdit();
    }

    private void SchedulePhotoPlaqueBuild()
    {
        // The previous token is cancelled and disposed, so only the newest schedule can reach the
        // rebuild.
        _plqDelay?.Cancel();
        _plqDelay?.Dispose();
        _plqDelay = new CancellationTokenSource();
        _plqPanel?.RefreshResolution();
        // The status reads as waiting when the resolution is valid, and as keeping the conflict
        // otherwise.
        _plqPanel?.SetStatusResource(_plqPanel.Resolution.IsValid
            ? "Template.Host.Waiting.PhotoPlaque"
            : "Template.Host.ConflictKept");
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
        _ = DelayedPhotoPlaqueBuildAsync(_plqDelay.Token);
    }

    private async System.Threading.Tasks.Task DelayedPhotoPlaqueBuildAsync(CancellationToken token)
    {
        try
        {
            // This is the delay before a rebuild. For example, two schedules 100 ms apart cancel
            // the first wait, and the rebuild runs 400 ms after the second. The catch filter
            // swallows only the cancellation of this token.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(400), token);
            await RebuildPhotoPlaqueAsync(null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

}
