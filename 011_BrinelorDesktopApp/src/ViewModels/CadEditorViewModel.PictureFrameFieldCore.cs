using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The picture frame's field handler (the HandleCableWinderFieldCoreAsync / HandlePlanterFieldCoreAsync form),
    // restored in plain C# from its decompiled closure pieces, which stay left out of the build (CadEditorViewModel.PhotoPlaqueImageScopes.cs
    // StyleChangeScope: IsStale/FieldChanged/StyleLine/IsOwnEntry; CadEditorViewModel.PictureFrameScopes.cs StyleChangeScope.RegisterAsync,
    // StyleSwitchScope.SwitchedText/SwitchedDraftText, ClauseListScope.LinesText).
    private async Task HandlePictureFrameFieldCoreAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        if (_pfrUpdating || _pfrEdit is not { } edit || _pfrPanel is not { } vm) return;
        var values = PictureFrameValues();
        var before = clickBefore is null
            ? new Dictionary<string, TemplateParameterValue>(PictureFrameInputBeforeClick(values), StringComparer.Ordinal)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = PictureFrameTemplateDefinition.BaseOf(field);
        var structural = IsPictureFrameStructuralField(field);
        var token = new object();
        // One hold name per step event, so a repeat never releases an earlier hold.
        var hold = field + "#" + ++_pfrHoldSerial;
        var generation = _pfrQueueGeneration;
        var registered = false;
        _pfrLastFieldGroup = PictureFrameFieldGroup(draftField, _pfrLastFieldGroup);
        // A step is queued only on an applied edit that is structural or already has a pending step,
        // and only for a multi-field or a field whose value actually moved.
        var queued = edit.IsApplied && (structural || PictureFrameStepPending(edit, before))
            && (IsPictureFrameMultiField(field) || FieldChanged());
        var earlier = queued ? _pfrStepQueue : null;
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        if (done is not null)
        {
            // This step becomes the queue's tail before anything awaits.
            _pfrStepQueue = done.Task;
            var (changedBefore, changedAfter) = PictureFrameStepChanges(field, before, values);
            if (changedBefore.Count > 0) _pfrQueuedSteps.Add((token, field, changedBefore, changedAfter));
            edit.HoldStep(hold);
        }
        // The earlier input is committed first only when no earlier step is still running.
        Task? priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsPictureFramePriorCommit(edit, before) ? RebuildPictureFrameAsync(before) : null;
        try
        {
            Func<string>? draftNote = null;
            if (PictureFrameSwitchMayConfirm(field) && edit.IsApplied && FieldChanged())
            {
                var from = PictureFrameParameterResolver.Style(before);
                var to = PictureFrameTemplateDefinition.StyleOf(PictureFrameParameterResolver.Use(values));
                var plan = await PictureFrameSwitchPlanAsync(before, to);
                // A step queued while the plan was computed skips the card, which counts as declined.
                var confirmed = !IsStale() && await AskPictureFrameAsync(PictureFrameArgumentText(plan.Title),
                    CadTexts.Format("PictureFrame.StyleChange.Body", _pfrName), "confirm", CadTexts["PictureFrame.StyleChange.Confirm"],
                    [], plan.Lines.Select((line, i) => new DeskPlateLine(CadTexts["PictureFrame.StyleChange.Line"],
                        PictureFrameArgumentText(line), "Design.PictureFrame.StyleChange.Line." + i))) == "confirm";
                if (!await RegisterAsync()) return;
                if (!confirmed)
                {
                    if (!IsStale()) await RestorePictureFrameFieldAsync(field, before);
                    return;
                }
                if (IsStale()) return;
                if (plan.Ok)
                    _pfrNote = () => CadTexts.Format("PictureFrame.Host.StyleSwitched", PictureFrameStyleName(from), PictureFrameStyleName(to));
                else
                    // At most the first two problems are listed in the draft text.
                    draftNote = () => CadTexts.Format("PictureFrame.Host.StyleSwitchedDraft", PictureFrameStyleName(to),
                        string.Join(CadTexts["PictureFrame.Arg.ClauseSeparator"], plan.Problems.Take(2).Select(PictureFrameArgumentText)));
            }
            else
            {
                if (!await RegisterAsync()) return;
                if (PictureFrameParameterResolver.UseSwitchKeys.Contains(field) && FieldChanged()
                    && values.GetValueOrDefault(field) is TemplateBooleanValue switchedOn)
                {
                    var lines = PictureFrameParameterResolver.UseSwitchLines(field, switchedOn.Value);
                    _pfrNote = () => string.Join(CadTexts["PictureFrame.Arg.ClauseSeparator"], lines.Select(PictureFrameArgumentText));
                }
            }
            if (IsStale()) return;
            _pfrPriorInput = PictureFrameValues();
            vm.RefreshResolution();
            RefreshPictureFramePanel();
            SchedulePictureFrameBuild();
            if (draftNote is not null)
            {
                // Keyed by the input's hash, so it shows only while that exact input stays current.
                _pfrSwitchDraftNote = (CadTemplateInstance.Hash(PictureFrameValues()), draftNote);
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Every exit drops this step's queued moves, completes its task and releases its hold.
            _pfrQueuedSteps.RemoveAll(step => step.Token == token);
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // A step is stale once the edit session, panel or queue generation has moved on.
        bool IsStale() => !ReferenceEquals(edit, _pfrEdit) || !ReferenceEquals(vm, _pfrPanel) || generation != _pfrQueueGeneration;

        bool FieldChanged() => before.TryGetValue(field, out var old) && values.TryGetValue(field, out var now) && !Equals(old, now);

        // Registers the queued step once the earlier commits have settled; false when the edit went stale meanwhile.
        async Task<bool> RegisterAsync()
        {
            // Registration runs at most once per step.
            if (registered) return true;
            if (queued)
            {
                // Strictly step-by-step: wait for the earlier in-flight commit before this rebuild.
                if (priorCommit is not null)
                {
                    var prior = priorCommit;
                    priorCommit = null;
                    await prior;
                    if (IsStale()) return false;
                }
                if (earlier is not null && !earlier.IsCompleted)
                {
                    var pendingEarlier = earlier;
                    earlier = null;
                    await pendingEarlier;
                    if (IsStale()) return false;
                }
                var current = PictureFrameValues();
                // Steps from the newest down to this one write their earlier values, so this
                // step's own values win (-1 = left the queue: replay every queued step).
                var pending = _pfrQueuedSteps.FindIndex(step => step.Token == token);
                for (var k = _pfrQueuedSteps.Count - 1; k >= Math.Max(pending, 0); k--)
                    foreach (var (key, value) in _pfrQueuedSteps[k].Item3)
                        current[key] = value;
                // A single-field step that left the queue puts its field back to its value before the edit.
                if (pending < 0 && !IsPictureFrameMultiField(field) && before.TryGetValue(field, out var beforeValue))
                    current[field] = beforeValue;
                if (!(pending < 0 && IsPictureFrameMultiField(field)) && NeedsPictureFramePriorCommit(edit, current))
                {
                    await RebuildPictureFrameAsync(current, null);
                    if (IsStale()) return false;
                }
                values = PictureFrameValues();
            }
            registered = true;
            // The draft value is cleared first and then resolved, so the resolve works on an empty draft.
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            // Step settled: close the edit unit so the stack's next push opens a fresh window.
            if (structural) edit.EndEdit();
            _pfrLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }
    }
}
