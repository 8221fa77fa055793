/*
 * Handles one change to a plant-clip field. It decides whether the step must wait behind an
 * earlier one, commits it exactly once through the local CommitAsync, and runs the switch logic
 * for style, mode and use fields. It then refreshes the panel and starts a rebuild. Queued steps
 * are chained through _pclStepQueue, and each one completes its TaskCompletionSource in finally so
 * the next can go on. _pclQueuedSteps holds the before-values of unfinished steps, so a later
 * commit can rebuild the input it starts from. Every await is followed by a Superseded check
 * against the captured edit, panel and queue generation.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// One plant-clip field step, in the HandlePlanterFieldCoreAsync form of CadEditorViewModel.PlanterDraftBuild.cs, with the step
    /// commit of the left-out closure class CadEditorViewModel.PlantClipScopes.cs (PlantClipCommitScope.CommitQueuedStepAsync):
    /// a step on an applied design is queued behind the earlier one; a style switch asks first
    /// with 016 PlantClipFixes.StyleSwitch, a mode switch applies 019 ModeSwitch, a use toggle
    /// notes its lines; then the panel refreshes and the clip rebuilds.
    /// </summary>
    private async Task HandlePlantClipFieldCoreAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Nothing happens while values are being set programmatically, or without an open edit and
        // panel.
        if (_pclUpdating || _pclEdit is not { } edit || _pclPanel is not { } vm) return;
        var values = PlantClipValues();
        // A given clickBefore is copied with an ordinal comparer; otherwise the pre-click input is
        // derived from the current values.
        var before = clickBefore is null
            ? PlantClipInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = PlantClipTemplateDefinition.BaseOf(field);
        _pclLastFieldGroup = PlantClipFieldGroup(draftField, _pclLastFieldGroup);
        var structural = IsPlantClipStructuralField(field);
        // A step queues only on an applied design that is structural or has a pending step, and
        // only if it is a multi-field or the clicked field's value really changed.
        var queued = edit.IsApplied && (structural || PlantClipStepPending(edit, before))
            && (IsPlantClipMultiField(field) || before.TryGetValue(field, out var clicked) && values.TryGetValue(field, out var now) && !Equals(clicked, now));
        var earlier = queued ? _pclStepQueue : null;
        // Continuations run asynchronously, so completing this source in finally never runs the
        // next step inline.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        var token = new object();
        // Example: the seventh hold for "style" is "style#7"; the serial keeps repeated clicks on
        // one field apart.
        var hold = field + "#" + ++_pclHoldSerial;
        var generation = _pclQueueGeneration;
        if (done is not null)
        {
            // The queue tail becomes this step's task, so the next queued step awaits it.
            _pclStepQueue = done.Task;
            var (oldStep, newStep) = PlantClipStepChanges(field, before, values);
            // A step is recorded only when it has old values to restore.
            if (oldStep.Count > 0) _pclQueuedSteps.Add((token, field, oldStep, newStep));
            edit.HoldStep(hold);
        }
        // The prior rebuild starts at once only when no earlier step is still running and
        // NeedsPlantClipPriorCommit says the before-input must be applied first.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsPlantClipPriorCommit(edit, before)
            ? RebuildPlantClipAsync(before)
            : null;
        var registered = false;
        try
        {
            // Fields whose switch may ask for confirmation commit after the dialog; every other
            // field commits here, and a failed commit returns with finally still running.
            if (!PlantClipSwitchMayConfirm(field) && !await CommitAsync()) return;
            Func<string>? draftNote = null;
            switch (field)
            {
                case "style":
                {
                    var prior = Restored();
                    var to = PlantClipParameterResolver.E(values, "style");
                    var device = PlantClipCurrentDevice();
                    // The plan is computed on the thread pool from the restored pre-click input.
                    var plan = await Task.Run(() => PlantClipFixes.StyleSwitch(prior, to, device));
                    // A superseded step skips the dialog and counts as not confirmed.
                    var confirmed = !Superseded() && await AskPlantClipAsync(PlantClipArgumentText(plan.Title),
                        CadTexts.Format("PlantClip.Host.SwitchBody", _pclName), "confirm", PlantClipChoiceName("style", to), [],
                        plan.Lines.Select((line, i) => new DeskPlateLine(CadTexts["PlantClip.StyleChange.Line"], PlantClipArgumentText(line),
                            "Design.PlantClip.StyleChange.Line." + i)).ToArray()) == "confirm";
                    if (!await CommitAsync()) return;
                    if (!confirmed)
                    {
                        // A decline puts the old value back only if this step still owns the edit.
                        if (!Superseded()) RestorePlantClipField(field, before);
                        return;
                    }
                    // A plan with problems is still applied, but with a draft note naming at most
                    // two problems.
                    if (plan.Ok) _pclNote = () => CadTexts.Format("PlantClip.Host.StyleSwitched", PlantClipChoiceName("style", to));
                    else draftNote = () => CadTexts.Format("PlantClip.Host.StyleSwitchedDraft", PlantClipChoiceName("style", to),
                        string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], plan.Problems.Take(2).Select(PlantClipArgumentText)));
                    break;
                }
                case "m.src":
                {
                    var plan = PlantClipParameterResolver.ModeSwitch(Restored(), PlantClipParameterResolver.E(values, "m.src"));
                    if (!await CommitAsync()) return;
                    string Lines() => string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], plan.Lines.Select(PlantClipArgumentText));
                    if (!plan.Ok)
                    {
                        // A refused mode switch restores the field and shows the plan's lines as
                        // the status.
                        RestorePlantClipField(field, before);
                        vm.SetLocalizedStatus(Lines);
                        return;
                    }
                    if (plan.Changes.Count > 0) SetPlantClipValues(plan.Changes);
                    _pclNote = Lines;
                    break;
                }
                case "r.use" or "k.use" or "t.use" or "s.win" or "ob.use":
                {
                    var lines = PlantClipParameterResolver.UseSwitchLines(values, field, PlantClipParameterResolver.B(values, field));
                    _pclNote = () => string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], lines.Select(PlantClipArgumentText));
                    break;
                }
            }
            // This commit does nothing if the step already committed; a superseded step stops
            // before refreshing.
            if (!await CommitAsync() || Superseded()) return;
            _pclPriorInput = PlantClipValues();
            if (field == "style") FillPlantClipStyleChoices(vm);
            vm.RefreshResolution();
            RefreshPlantClipPanel();
            // The rebuild is not awaited, so this step finishes and releases the queue without
            // waiting for it.
            _ = RebuildPlantClipAsync();
            if (draftNote is not null)
            {
                // Keyed to the exact input, so the note shows only while that input stays current.
                _pclSwitchDraftNote = (CadTemplateInstance.Hash(PlantClipValues()), draftNote);
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Removing the entry and completing the source always happen, even on early return, so
            // later steps never wait forever; the hold is released here only if CommitAsync never
            // ran.
            _pclQueuedSteps.RemoveAll(s => ReferenceEquals(s.Token, token));
            done?.TrySetResult();
            if (!registered) edit.ReleaseStep(hold);
        }

        bool Superseded() => edit != _pclEdit || vm != _pclPanel || generation != _pclQueueGeneration;

        // The clicked value put back over the current values: the input the switch plans from.
        Dictionary<string, TemplateParameterValue> Restored()
        {
            var restored = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            if (before.TryGetValue(field, out var value)) restored[field] = value;
            return restored;
        }

        // Commits this step once (CadEditorViewModel.PlantClipScopes.cs CommitQueuedStepAsync): a queued step first waits for the
        // prior commit and the earlier step, rebuilding the input it starts from when needed; then
        // the draft field is resolved, a structural step ends the edit and the hold is released.
        async Task<bool> CommitAsync()
        {
            // Commit runs once; later calls return true at once.
            if (registered) return true;
            if (queued)
            {
                if (priorCommit is { } prior)
                {
                    // Each wait is cleared before awaiting, so a second call would not await it
                    // again.
                    priorCommit = null;
                    await prior;
                    if (Superseded()) return false;
                }
                if (earlier is { IsCompleted: false } pending)
                {
                    earlier = null;
                    await pending;
                    if (Superseded()) return false;
                }
                // Starting from the current values, the old values of this step and all later
                // queued steps are laid over them from last to first. Example: with entries 0 to 2
                // and this step at 1, entry 2 is laid first and then entry 1, so the earliest
                // step's values win.
                var restored = PlantClipValues();
                var index = _pclQueuedSteps.FindIndex(s => ReferenceEquals(s.Token, token));
                for (var i = _pclQueuedSteps.Count - 1; i >= Math.Max(index, 0); i--)
                    foreach (var (key, value) in _pclQueuedSteps[i].Item3)
                        restored[key] = value;
                // A step no longer in the list falls back to the clicked value, except for
                // multi-fields.
                if (index < 0 && !IsPlantClipMultiField(field) && before.TryGetValue(field, out var previous))
                    restored[field] = previous;
                if ((index >= 0 || !IsPlantClipMultiField(field)) && NeedsPlantClipPriorCommit(edit, restored))
                {
                    await RebuildPlantClipAsync(restored, null);
                    if (Superseded()) return false;
                }
                // Values are re-read so the switch code below plans from the state the queue
                // produced.
                values = PlantClipValues();
            }
            // The step counts as registered before the draft is resolved, so finally will not
            // release the hold twice.
            registered = true;
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            if (structural) edit.EndEdit();
            _pclLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }
    }

    /// <summary>A declined or refused switch puts the clicked field's value from before the click back.</summary>
    private void RestorePlantClipField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // A field absent from the before-values is left unchanged.
        if (before.TryGetValue(field, out var old))
            SetPlantClipValues(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = old });
    }
}
