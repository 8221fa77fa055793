/*
 * Handles the planter template editor inside the CAD view model: field edits, style and element
 * switches, record links, typed draft entries and the rebuilds they lead to. Field changes that
 * arrive while an applied planter still has work pending are chained as steps. Each step waits for
 * the previous step's task and an optional prior commit, and holds the edit by a unique name. A
 * step gives up once the queue generation, the edit or a later queued step overtakes it. Debounced
 * builds share one cancellation source that each new schedule replaces, and confirmation dialogs
 * cancel a waiting build and reschedule it when the newest one closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Processes one field change from the panel. clickBefore, when given, is the input as it stood
    /// before the click; it is copied into a new dictionary, so the caller's instance is not
    /// shared.
    /// </summary>
    private async Task HandlePlanterFieldCoreAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Nothing happens while _plnUpdating is set or while no planter edit and panel are open.
        if (_plnUpdating || _plnEdit == null || _plnPanel == null) return;
        var edit = _plnEdit;
        var vm = _plnPanel;
        var values = PlanterValues();
        var before = clickBefore == null
            ? PlanterInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        // One hold name per step event, so a repeat never releases an earlier hold. Completion
        // lives in the finally below, which also covers the early exits.
        var draftField = PlanterTemplateDefinition.BaseOf(field);
        _plnLastFieldGroup = PlanterFieldGroup(draftField, _plnLastFieldGroup);
        var structural = IsPlanterStructuralField(field);
        // A change is chained as a step only on an applied planter, only when the field is
        // structural or a step is already pending, and only when the field is a multi-field or its
        // value really differs from the before input. Re-selecting the same value runs unqueued.
        var queued = edit.IsApplied && (structural || PlanterStepPending(edit, before))
            && (IsPlanterMultiField(field) || before.TryGetValue(field, out var previous) && !Equals(previous, values[field]));
        // The previous step's task is captured before this step replaces it, so the steps form a
        // chain in which each awaits the one before.
        var earlier = queued ? _plnStepQueue : null;
        // RunContinuationsAsynchronously keeps the next step's continuation from running inline
        // inside TrySetResult in the finally block.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // The token identifies this step's entry in _plnQueuedSteps, both for PlanterQueuedAfter
        // and for removal in the finally.
        var token = new object();
        var hold = field + "#" + ++_plnHoldSerial;
        // A snapshot of the queue generation: any later change to _plnQueueGeneration stops this
        // step at its next check.
        var generation = _plnQueueGeneration;
        if (done != null)
        {
            _plnStepQueue = done.Task;
            var (moves, others) = PlanterStepChanges(field, before, values);
            // Only steps with moves enter _plnQueuedSteps, so a step without moves never counts as
            // overtaking earlier ones.
            if (moves.Count > 0) _plnQueuedSteps.Add((token, field, moves, others));
            edit.HoldStep(hold);
        }
        // A commit of the before input starts only when nothing is ahead in the queue and the
        // committed version differs from that input. It is started before any await, and
        // AsyncSettled waits for it.
        var priorCommit = queued && (earlier == null || earlier.IsCompleted)
            && NeedsPlanterPriorCommit(edit, before) ? RebuildPlanterAsync(before) : null;
        var registered = false;
        try
        {
        // Fields whose switch may ask for confirmation skip this wait and settle after the card
        // instead; all other fields wait here first.
        if (!PlanterSwitchMayConfirm(field)
            && !await AsyncSettled(earlier)) return;
        Func<string>? draftNote = null;
        if (field == "style" && PlanterHasPresets())
        {
            var to = PlanterParameterResolver.E(values, "style");
            var prior = IdentityPrior();
            var plan = await PlanterSwitchPlanAsync(prior, to);
            // The card is skipped when a later step has already overtaken this one, and only the
            // "confirm" key counts as confirmed.
            var confirmed = !PlanterQueuedAfter(generation) && await AskPlanterAsync(
                PlanterArgumentText(plan.Title), CadTexts.Format("Planter.StyleChange.Body", _plnName),
                "confirm", CadTexts.Format("Planter.StyleChange.Confirm", PlanterChoiceName("style", to)),
                Array.Empty<(string Text, string Key, string Kind)>(),
                plan.Lines.Select((text, i) => new DeskPlateLine($"{i + 1}", PlanterArgumentText(text), "Design.Planter.StyleChange.Line" + i)).ToArray()) == "confirm";
            // Wait again after the card, because earlier steps may have kept running while the
            // user decided.
            if (!await AsyncSettled(earlier)) return;
            // On cancel the field goes back to its before value, unless a later step owns the
            // field by now.
            if (!confirmed) { if (!PlanterQueuedAfter(generation)) await RestorePlanterFieldAsync(field, before); return; }
            // A queued choice or preset that ran during the card already chose its own identity:
            // writing this choice now would silently undo it. The card's cancel path behaves the same way.
            if (PlanterQueuedAfter(generation)) return;
            if (plan.Ok) _plnNote = () => CadTexts.Format("Planter.Host.SwitchedTo." + to, CadTexts.Format("Planter.Host.Piece.pot", _plnName));
            else draftNote = () => CadTexts.Format("Planter.Host.SwitchBlockedState", PlanterChoiceName("style", to));
            // Focus follows the tray. Switching to S04 focuses "tray", and leaving S04 while
            // "tray" is focused moves focus to "pot"; e.g. S04 to any other style with focus
            // "tray" gives "pot", while other switches keep the focus.
            _plnFocusRole = to == "S04" ? "tray" : _plnFocusRole == "tray" && PlanterParameterResolver.E(prior, "style") == "S04" ? "pot" : _plnFocusRole;
            OnPropertyChanged(nameof(PlanterFocusRole));
        }
        else if (PlanterHasPresets() && field is "w.use" or "r.use" or "d.on")
        {
            var (_, lines) = PlanterParameterResolver.UseSwitch(field, PlanterParameterResolver.B(values, field));
            // The element note names the toggled element and lists the pieces UseSwitch reports as
            // kept, joined with " + ".
            _plnNote = () => CadTexts.Format("Planter.Host.UseElement", CadTexts.Format("Planter.Host." + (PlanterParameterResolver.B(values, field) ? "Element.On" : "Element.Off"), CadTexts["Planter.Host.UseName." + field]),
                CadTexts.Format("Planter.Host.UseKept", string.Join(" + ", lines.Select(l => CadTexts["Planter.Host.Piece." + l]))));
        }
        // This is the last check before writing: the step stops if the queue was reset or a later
        // step overtook it.
        if (!await AsyncSettled(earlier) || PlanterQueuedAfter(generation)) return;
        _plnPriorInput = PlanterValues();
        if (field == "style") FillPlanterStyleChoices(vm);
        vm.RefreshResolution();
        RefreshPlanterPanel();
        SchedulePlanterBuild();
        if (draftNote != null)
        {
            // The blocked-switch note is stored with a hash of the input it was raised for, and it
            // is shown at once only while the resolution is invalid.
            _plnSwitchDraftNote = (CadTemplateInstance.Hash(PlanterValues()), draftNote);
            if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
        }
        }
        finally
        {
            // The finally runs on every exit, including the early returns. The step leaves the
            // queue list, wakes the next step and releases its own hold, so a cancelled or
            // overtaken step does not block the chain.
            _plnQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier step and the prior commit finish first; the step goes on only while its
        // queue generation still holds.
        async Task<bool> AsyncSettled(Task? prior)
        {
            // ConfigureAwait(true) resumes on the captured context, so view-model state keeps
            // being touched from the same context as before the await.
            if (prior != null) await prior.ConfigureAwait(true);
            if (priorCommit != null) await priorCommit.ConfigureAwait(true);
            return generation == _plnQueueGeneration;
        }

        // A queue reset, a replaced edit or a step queued after this one overtakes it.
        bool PlanterQueuedAfter(long stepGeneration) =>
            stepGeneration != _plnQueueGeneration || edit != _plnEdit
            || _plnQueuedSteps.SkipWhile(step => !ReferenceEquals(step.Token, token)).Skip(1).Any();

        // The input the click is judged against, copied so later writes do not alter it.
        Dictionary<string, TemplateParameterValue> IdentityPrior() => new(before, StringComparer.Ordinal);

        // Only an applied planter has committed pieces a switch can keep or drop, so only it asks
        // (the sibling BeginCableWinderConfirm form).
        bool PlanterHasPresets() => edit.IsApplied;
    }

    private async Task RestorePlanterFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Task.Yield hands control back to the caller first, so the field is written in a later
        // continuation rather than inline.
        await Task.Yield();
        RestorePlanterField(field, before);
    }

    /// <summary>
    /// Puts a discarded change back at once, from the click's identity. An input equal to the
    /// committed one restores the committed version; anything else schedules a rebuild.
    /// </summary>
    private void RestorePlanterField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _plnEdit;
        // Nothing is restored when the field has no before value.
        if (edit == null || _plnPanel == null || !before.TryGetValue(field, out var v)) return;
        SetPlanterValues(new Dictionary<string, TemplateParameterValue> { [field] = v });
        // The draft is resolved by base name, the same key HandlePlanterFieldCoreAsync derives
        // with BaseOf.
        edit.ResolveDraft(PlanterTemplateDefinition.BaseOf(field));
        _plnPriorInput = PlanterValues();
        if (field == "style" && _plnPanel is { } panel) FillPlanterStyleChoices(panel);
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PlanterValues(), edit.Committed?.Parameters))
        {
            UpdatePlanterEligibility();
            RefreshPlanterPanel();
            return;
        }
        SchedulePlanterBuild();
    }

    /// <summary>
    /// Raises the host's confirmation dialog for a planter choice.
    /// </summary>
    private async Task<string?> AskPlanterAsync(string title, string body, string confirmKey, string? confirmText,
        IEnumerable<(string Text, string Key, string Kind)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        // Each dialog gets a new serial; only the newest one may clear the confirming state, so an
        // older dialog closing late leaves a newer one's state intact.
        var serial = ++_plnConfirmSerial;
        _plnConfirming = true;
        // A waiting debounced build is cancelled while the dialog is open; EndPlanterConfirm
        // schedules a new one when the edit allows it.
        _plnDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText,
            options, details, cancel, confirmEnabled);
        _plnConfirmTask = ask;
        try { return await ask; }
        finally { EndPlanterConfirm(serial); }
    }

    /// <summary>
    /// Ends a planter confirmation. Only the newest confirmation clears the flag; a clean edit
    /// then restores its committed version or schedules a rebuild.
    /// </summary>
    private void EndPlanterConfirm(long serial)
    {
        if (serial != _plnConfirmSerial) return;
        _plnConfirming = false;
        _plnConfirmTask = null;
        if (_plnEdit == null || _plnPanel == null) return;
        // Only a clean, idle edit is settled here: no draft errors, no deferred drafts, an idle
        // queue, and a Draft or Stale state.
        if (_plnEdit.DraftErrors.Count == 0 && _plnDeferredDrafts.Count == 0 && !PlanterQueueBusy
            && _plnEdit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (_plnEdit.IsApplied && RestoreCommittedIfUnchanged(_plnEdit, PlanterValues(), _plnEdit.Committed?.Parameters))
            {
                _plnPanel.IsBuilding = false;
                _plnPanel.SetStatusResource("Planter.Host.SameInput", _plnEdit.Committed!.ResultVersion);
                UpdatePlanterEligibility();
            }
            else { SchedulePlanterBuild(); return; }
        }
        RefreshPlanterPanel();
    }

    /// <summary>
    /// Plans a style switch against the current device, off the UI thread.
    /// </summary>
    private async Task<PlanterStyleSwitch> PlanterSwitchPlanAsync(Dictionary<string, TemplateParameterValue> prior, string to)
    {
        // The device is read on the calling thread; only the StyleSwitch planning runs on the
        // thread pool.
        var device = PlanterCurrentDevice();
        return await Task.Run(() => PlanterSwitches.StyleSwitch(prior, to, device));
    }

    /// <summary>
    /// Identifies this edit's output records: the instance, the part ids with their
    /// geometry fingerprint prefixes, and the time.
    /// </summary>
    private string PlanterLinkInfo()
    {
        string Short(string role)
        {
            var fp = _plnEdit?.Committed?.Output(role)?.GeometryFingerprint;
            // Gives the first 16 characters of the output's fingerprint, or an empty string when
            // it is missing or shorter than 16.
            return fp is { Length: >= 16 } ? fp[..16] : "";
        }
        // With both parts present the result reads "inst=<8 hex>;pot=<8 hex>;potfp=<16
        // chars>;tray=<8 hex>;trayfp=<16 chars>;at=<UTC time>", and a missing part id drops its
        // segments. The "N" GUID format has 32 hex digits without hyphens, of which the first 8
        // are kept.
        return "inst=" + _plnEdit?.InstanceId.ToString("N")[..8]
            + (_plnItemIds.TryGetValue("pot", out var p) ? ";pot=" + p.ToString("N")[..8] + ";potfp=" + Short("pot") : "")
            + (_plnItemIds.TryGetValue("tray", out var t) ? ";tray=" + t.ToString("N")[..8] + ";trayfp=" + Short("tray") : "")
            + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>Migration geometry: the fingerprints of the committed version's outputs.</summary>
    private IReadOnlyDictionary<string, string>? PlanterOfficialGeometry()
    {
        var committed = _plnEdit?.Committed;
        // Returns null unless the committed identity needs migration, and leaves out outputs
        // without a fingerprint.
        if (committed is null || !PlanterNeedsMigration(PlanterIdentityOf(committed))) return null;
        return committed.Outputs.Where(o => o.GeometryFingerprint is not null)
            .ToDictionary(o => o.Role, o => o.GeometryFingerprint!, StringComparer.Ordinal);
    }

    /// <summary>
    /// The planter model of this exact input on the current device.
    /// </summary>
    private PlanterModel? PlanterCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => PlanterEvaluator.TryCached(values, PlanterCurrentDevice());

    /// <summary>
    /// Links a record of the given evidence kind to the current geometry. An unknown kind is
    /// ignored; open draft errors or a missing model leave the input unchanged and set a status.
    /// </summary>
    public void LinkPlanterRecord(string kind)
    {
        if (_plnEdit == null || _plnPanel == null || !PlanterTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (_plnEdit.DraftErrors.Count > 0) { _plnPanel.SetLocalizedStatus(() => CadTexts["Planter.Host.EvidenceDraft"]); return; }
        var values = PlanterValues();
        var model = PlanterCurrentModel(values);
        // RecordLink returns the values to write, or null when nothing can be claimed.
        var claimed = model is null ? null : PlanterParameterResolver.RecordLink(values, model.Facts, kind, PlanterLinkInfo(),
            null, PlanterOfficialGeometry(), model.CheckSummary);
        if (claimed is null) { _plnPanel.SetLocalizedStatus(() => CadTexts["Planter.Host.EvidenceNoGeometry"]); return; }
        SetPlanterValues(claimed);
        _plnPanel.RefreshResolution();
        _plnNote = () => CadTexts["Planter.Host.Linked." + kind];
        // The step is reported with the values from before the write, so it is judged against the
        // pre-link input.
        PlanterStepChanged("evidence", values);
    }
    /// <summary>
    /// Redoes this instance's record of the given kind against the current geometry.
    /// </summary>
    public void RelinkPlanterRecord(string kind)
    {
        if (_plnEdit == null || _plnPanel == null || !PlanterTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (_plnEdit.DraftErrors.Count > 0) { _plnPanel.SetLocalizedStatus(() => CadTexts["Planter.Host.EvidenceDraft"]); return; }
        var values = PlanterValues();
        var model = PlanterCurrentModel(values);
        var claimed = model is null ? null : PlanterParameterResolver.RecordRelink(values, model.Facts, kind, PlanterLinkInfo(),
            null, PlanterOfficialGeometry(), model.CheckSummary);
        // When RecordRelink returns null the input is left unchanged and only a status is shown.
        if (claimed is null) { _plnPanel.SetLocalizedStatus(() => CadTexts["Planter.Host.EvidenceRelinkNone"]); return; }
        SetPlanterValues(claimed);
        _plnPanel.RefreshResolution();
        _plnNote = () => CadTexts["Planter.Host.EvidenceRelinked"];
        PlanterStepChanged("evidence", values);
    }
    public void UnlinkPlanterRecord(string kind)
    {
        // Unlike linking and relinking, unlinking does not check draft errors.
        if (_plnEdit == null || _plnPanel == null || !PlanterTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var before = PlanterValues();
        // This is a no-op when the kind's ".st" value already reads "none".
        if (PlanterParameterResolver.E(before, kind + ".st") == "none") return;
        SetPlanterValues(PlanterParameterResolver.RecordUnlink(kind));
        _plnPanel.RefreshResolution();
        _plnNote = () => CadTexts["Planter.Host.EvidenceUnlinked"];
        PlanterStepChanged("evidence", before);
    }

    /// <summary>
    /// A draft with Queue set carries a typed value to apply or defer. One without it closes that
    /// field's entry, either dropping a deferred value or resolving a draft error.
    /// </summary>
    private void PlanterDraftChanged(object? sender, (string Field, bool Queue, string Value) draft)
    {
        if (_plnUpdating || _plnEdit == null) return;
        var edit = _plnEdit;
        if (draft.Queue)
        {
            // A field already deferred only gets its value updated, since DeferPlanterDraftAsync
            // was started for it earlier.
            if (_plnDeferredDrafts.ContainsKey(draft.Field)) _plnDeferredDrafts[draft.Field] = draft.Value;
            // A typed entry moved during an open task belongs to its own step: it must not be
            // applied now, and the task's coming rebuild must not remove it either.
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && PlanterStepPending(edit, PlanterValues()))
            {
                _plnDeferredDrafts[draft.Field] = draft.Value;
                DeferPlanterDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Value);
                // Applying the raw entry cancels the waiting build, so input that is still being
                // typed is not built.
                _plnDelay?.Cancel();
                if (_plnPanel != null) _plnPanel.IsBuilding = false;
                ShowPlanterLastValidForRawInput(edit);
            }
        }
        else if (!_plnDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, PlanterValues(), edit.Committed?.Parameters)) SchedulePlanterBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdatePlanterEligibility();
        RefreshPlanterPanel();
        RefreshObjectTree();
    }

    private void ShowPlanterLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // An event from an edit that has since been replaced is ignored.
        if (!ReferenceEquals(edit, _plnEdit)) return;
        DropPlanterDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Drops the kept diagnostic so the view returns to the observed, built or committed instance.
    /// </summary>
    private void DropPlanterDiagnosticForRawInput()
    {
        if (_plnDiagnostic == null || _plnEdit == null) return;
        _plnDiagnostic = null;
        // Fallback order is the instance observed in the preview document, then the last build
        // result, then the committed version.
        NormalizePlanterView(PlanterObservedInstance(_session.PreviewDocument) ?? _plnResult ?? _plnEdit.Committed);
    }

    private void PlanterEditEnded(object? sender, EventArgs args)
    {
        if (_plnEdit == null) return;
        // Only a clean Draft or Stale edit is rebuilt; the rebuild is started but not awaited
        // before EndEdit.
        var leftCleanly = _plnEdit.DraftErrors.Count == 0 && _plnEdit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (leftCleanly) _ = RebuildPlanterAsync();
        _plnEdit.EndEdit();
    }

    private void SchedulePlanterBuild()
    {
        _plnDelay?.Cancel();
        _plnDelay?.Dispose();
        // Every call replaces the token, so edits less than 400 ms apart cancel each other's waits
        // and only the last one builds; e.g. calls at 0, 150 and 300 ms build once, at about 700
        // ms.
        _plnDelay = new CancellationTokenSource();
        _plnPanel?.RefreshResolution();
        if (_plnPanel != null) _plnPanel.SetStatusResource(_plnPanel.Resolution.IsValid ? "Template.Host.Waiting.Planter" : "Template.Host.ConflictKept");
        UpdatePlanterEligibility();
        RefreshPlanterPanel();
        _ = DelayedPlanterBuildAsync(_plnDelay.Token);
    }

    private async Task DelayedPlanterBuildAsync(CancellationToken token)
    {
        // The token stops only the wait: once the delay has passed, the rebuild runs without it. A
        // cancelled wait ends quietly.
        try { await Task.Delay(400, token); await RebuildPlanterAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// True when an applied, error-free edit has a committed version whose input differs from prior
    /// and prior's model is valid. A missing model counts as valid.
    /// </summary>
    private bool NeedsPlanterPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
        => edit.IsApplied && edit.DraftErrors.Count == 0 && edit.Committed is { } existing
            && !PlanterSameInput(prior, existing) && (PlanterCurrentModel(prior)?.IsValid ?? true);

    private static bool PlanterSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count && values.All(p => committed.Parameters.TryGetValue(p.Key, out var v) && Equals(p.Value, v));

    /// <summary>
    /// Prepares the part set for a candidate, retrying up to three times when the document
    /// was replaced while the preparation ran.
    /// </summary>
    private async Task<(CadDocument? Source, CadDocument Candidate)> PreparePlanterCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Preparation repeats while the session document changed during the call. Attempts 0 to 2
        // retry, and attempt 3 returns its result even if the document changed again, so at most
        // four preparations run.
        var attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
            attempt++;
        }
    }
}
