/*
 * Handles edits to stencil template fields, plus the confirm-then-apply flows for switching a
 * preset or a library graphic. A field edit that changes an applied template is chained onto a
 * step queue. Each such edit waits for the queued task before it, records its undo and redo
 * deltas, and holds a named step on the edit session; a finally block releases all three. Switch
 * fields may open a confirmation dialog, and after every await the code rechecks the queue
 * generation and the edit session identity, giving up if either changed. Preset and graphic
 * changes build a plan on a worker thread, confirm it, and apply it only if the input still
 * matches what the plan was built from.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Incremented for each field edit so each hold name is unique even when the same field is
    /// edited again before the earlier hold is released, e.g. "pp.cut#3" then "pp.cut#4".
    /// </summary>
    long _stcHoldSerial;
    (string Hash, Func<string> Text)? _stcSwitchDraftNote;

    /// <summary>
    /// A caller may pass the input as it was before the click; otherwise it is derived from the
    /// current values.
    /// </summary>
    async Task HandleStencilFieldCoreAsync(
    string field,
    IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Ignored while values are being written programmatically, or when there is no edit
        // session or panel.
        if (_stcUpdating || _stcEdit is not { } edit || _stcPanel is not { } vm)
            return;
        var values = StencilValues();
        var before = clickBefore is null
            ? StencilInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = StencilTemplateDefinition.BaseOf(field);
        _stcLastFieldGroup = StencilFieldGroup(draftField, _stcLastFieldGroup);
        var structural = IsStencilStructuralField(field);
        // Queued only when the edit is applied, the field is structural or a step is already
        // pending, and the field is multi-valued or its value really changed; a single-valued
        // field absent from the before input is not queued.
        var queued = edit.IsApplied
            && (structural || StencilStepPending(edit, before))
            && (IsStencilMultiField(field)
                || (before.TryGetValue(field, out var was)
                    && !Equals(was, values[field])));
        // Captures the queue tail before this call replaces it, so calls form a chain in which
        // each awaits only the one before it.
        var earlier = queued ? _stcStepQueue : null;
        var done = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        // A fresh object compares only by reference, so the finally block removes exactly this
        // call's queued entry.
        var token = new object();
        var hold = field + '#' + ++_stcHoldSerial;
        // Snapshot compared after every await; a reset of the queue while suspended makes the call
        // stop.
        var generation = _stcQueueGeneration;
        if (done is not null)
        {
            // Published before any await so a call made while this one is suspended chains after
            // it.
            _stcStepQueue = done.Task;
            var (undoDelta, redoDelta) = StencilStepChanges(field, before, values);
            // An empty undo delta records no entry, but the hold is still taken.
            if (undoDelta.Count > 0)
                _stcQueuedSteps.Add((token, field, undoDelta, redoDelta));
            edit.HoldStep(hold);
        }
        // A rebuild of the before input starts only when this call heads the queue, meaning the
        // earlier task is absent or finished, and the session needs its prior state committed;
        // otherwise the wait skips the commit.
        var priorCommit = queued && (earlier?.IsCompleted ?? true)
            && NeedsStencilPriorCommit(edit, before)
            ? RebuildStencilAsync(before)
            : null;
        var registered = false;
        try
        {
            // Fields that cannot raise a dialog wait up front; switch fields wait after the
            // dialog, so the user is asked without waiting on the build.
            if (!StencilSwitchMayConfirm(field)
                && !await WaitForStencilStepAsync(priorCommit))
                return;
            Func<string>? draftNote = null;
            if (StencilSwitchMayConfirm(field) && StencilFieldSwitched(field, before, values))
            {
                var prior = StripePropsForSwitch();
                var to = StencilSwitchValue(values, field);
                var plan = await StencilSwitchPlanAsync(prior, field, to);
                // If the queue already changed, the short-circuit skips the dialog and the switch
                // counts as declined.
                var confirmed = !StencilQueueChanged(generation, edit)
                    && await AskStencilAsync(StencilArgumentText(plan.Title),
                        CadTexts.Format("Design.Stencil.Switch.Body", _stcName),
                        "confirm", CadTexts.Format("Design.Stencil.Switch.Confirm",
                            StencilSwitchName(field, to)),
                        [], [.. plan.Lines.Select((line, i) => new DeskPlateLine(
                            CadTexts["Design.Stencil.Switch.Line"], StencilArgumentText(line),
                            "Design.Stencil.Switch.Line." + i))]) == "confirm";
                // The earlier step and prior commit must finish before anything is applied; a
                // generation change here returns without restoring the field.
                if (!await WaitForStencilStepAsync(priorCommit))
                    return;
                if (!confirmed)
                {
                    // The field is restored on decline only if the queue and session are
                    // unchanged, so the restore cannot write into a replaced state.
                    if (!StencilQueueChanged(generation, edit))
                        await RestoreStencilFieldAsync(field, before);
                    return;
                }
                if (StencilQueueChanged(generation, edit))
                    return;
                if (field is "o.src" or "i.src")
                    InvalidateStencilImport();
                // Only these keys are copied from the plan's draft into the values; other draft
                // keys are dropped.
                var props = plan.Draft
                    .Where(p => p.Key is "pp.cut" or "pp.cover" or "pp.mode"
                        or "pp.hole" or "pp.od" or "pp.depth" or "pp.bevel"
                        or "pp.mirror" or "pp.seam" or "pp.frame"
                        or "pp.size" or "pp.text" or "pp.graphic")
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                if (props.Count > 0)
                    SetStencilValues(props);
                var from = StencilSwitchValue(prior, field);
                // On success the note is set at once. A failure note is kept local and published
                // only after the final checks pass, falling back to the generic invalid text when
                // the plan has no lines.
                if (plan.Ok)
                    _stcNote = () => CadTexts.Format("Design.Stencil.Host.PartAdded",
                        StencilSwitchName(field, from), StencilSwitchName(field, to));
                else
                    draftNote = () => StencilArgumentText(plan.Lines.Count == 0
                        ? CadTexts["Design.Stencil.Pieces.Invalid"]
                        : plan.Lines[0]);
            }
            else if (field is "pp.use" or "ob.use" or "pn.use" or "pa.use" or "tr.use")
            {
                // Only the resolver's first line is shown in the note.
                if (StencilFieldSwitched(field, before, values))
                {
                    var (values2, lines) = StencilParameterResolver.UseSwitch(
                        field, StencilParameterResolver.Flag(values, field));
                    _stcNote = () => CadTexts.Format(
                        "Design.Stencil.Host.TrayChosen", StencilArgumentText(lines[0]));
                }
            }
            // Covers both branches; for fields that already waited, the awaited tasks are complete
            // and the generation is simply read again.
            if (!await WaitForStencilStepAsync(priorCommit) || StencilQueueChanged(generation, edit))
                return;
            // The current input becomes the prior input, the resolution is refreshed before the
            // panel, and only then is a build scheduled.
            _stcPriorInput = StencilValues();
            vm.RefreshResolution();
            RefreshStencilPanel();
            ScheduleStencilBuild();
            if (draftNote is not null)
            {
                // The hash ties the note to exactly this input; it is appended to the status now
                // only when the resolution is invalid.
                _stcSwitchDraftNote = (
                    CadTemplateInstance.Hash(StencilValues()), draftNote);
                if (!vm.Resolution.IsValid)
                    vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every return path, so the queue entry, the queue task and the hold never
            // outlive the call; completing the task lets the next chained call go on.
            _stcQueuedSteps.RemoveAll(item => ReferenceEquals(item.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier step and then the prior commit finish first; the edit goes on only while
        // its queue generation still holds.
        async Task<bool> WaitForStencilStepAsync(Task? commit)
        {
            // ConfigureAwait(true) resumes on the captured context, which matters because fields
            // and the view model are touched afterwards.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (commit is not null) await commit.ConfigureAwait(true);
            return generation == _stcQueueGeneration;
        }

        // The queue was reset, or the edit replaced, while this edit was suspended.
        bool StencilQueueChanged(long stepGeneration, TemplateEditSession<CadPartSetTemplateInstance> stepEdit) =>
            stepGeneration != _stcQueueGeneration || !ReferenceEquals(stepEdit, _stcEdit);

        // The input the switch is judged against, copied so later writes do not alter it (the
        // sibling Planter IdentityPrior form).
        Dictionary<string, TemplateParameterValue> StripePropsForSwitch() => new(before, StringComparer.Ordinal);
    }

    /// <summary>
    /// Falls back to the raw piece when it has no argument text.
    /// </summary>
    static string StencilArgumentText(string piece) => StencilArgument(piece) ?? piece;
    private string StencilIssueText(StencilIssue issue)
    {
        // Uses the panel's localizer when a panel exists.
        Func<string, string> localize = _stcPanel is { } panel ? panel.LocalizeArgument : StencilArgumentText;
        return Brinelor.Desktop.App.Services.TemplateSharedText.Resolve(issue.NativeCode, issue.Message, localize);
    }

    /// <summary>The record's state label, with the reasons it is not current when full.</summary>
    internal static string StencilEvidenceText(StencilEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The lookup key is built from "rec.", the kind and the state, and the resolver's plain
        // record label is passed with it.
        var label = StencilResolve(StencilParameterResolver.ResourceKey("rec." + evidence.Kind + "." + evidence.State),
            StencilParameterResolver.RecordLabel(evidence, false));
        var why = full ? StencilParameterResolver.RecordWhy(evidence) : "";
        // When full is false, the reason text is empty and only the label is returned.
        return why.Length > 0 ? UiTexts.Format("Design.Stencil.Evidence.LabelWhy", label, StencilArgumentText(why)) : label;
    }

    /// <summary>
    /// Maps a field to its switch text, e.g. a boolean true gives "true"; a missing field or any
    /// other value type gives "".
    /// </summary>
    static string StencilSwitchValue(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
        => !values.TryGetValue(field, out var value)
            ? ""
            : value switch
            {
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => t.Value,
                _ => ""
            };

    async Task RestoreStencilFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yielding lets the caller's current synchronous work finish before the field is written
        // back.
        await Task.Yield();
        RestoreStencilField(field, before);
    }

    void RestoreStencilField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_stcEdit is not { } edit || _stcPanel is null
            || !before.TryGetValue(field, out var value))
            return;
        // Only this one field is written back, and then the draft for its base field is resolved.
        SetStencilValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(StencilTemplateDefinition.BaseOf(field));
        _stcPriorInput = StencilValues();
        // If the restored input equals the committed parameters, the committed result is
        // reinstated without a build; otherwise a build is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(
            edit, StencilValues(), edit.Committed?.Parameters))
        {
            UpdateStencilEligibility();
            RefreshStencilPanel();
        }
        else
        {
            ScheduleStencilBuild();
        }
    }

    async Task<string?> AskStencilAsync(
        string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Label, string Key, string? Glyph)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true,
        string? cancel = null)
    {
        // A newer dialog bumps the serial, so when an older dialog ends its cleanup is ignored.
        var serial = ++_stcConfirmSerial;
        _stcConfirming = true;
        // Cancels any pending delayed work while the dialog is open.
        _stcDelay?.Cancel();
        var dialog = DeskPlateDialog.AskAsync(title, body, confirmKey,
            confirmText, options, details, cancel,
            confirmEnabled);
        _stcConfirmTask = dialog;
        try
        {
            return await dialog;
        }
        finally
        {
            // Clears the confirming state even if the dialog throws.
            EndStencilConfirm(serial);
        }
    }

    void EndStencilConfirm(long serial)
    {
        if (serial != _stcConfirmSerial)
            return;
        _stcConfirming = false;
        _stcConfirmTask = null;
        if (_stcEdit is not { } edit || _stcPanel is null)
            return;
        // Acts only when there are no draft errors or deferred drafts, the queue is idle and the
        // edit is in Draft or Stale state.
        if (edit.DraftErrors.Count == 0 && _stcDeferredDrafts.Count == 0
            && !StencilQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && RestoreCommittedIfUnchanged(
                    edit, StencilValues(), edit.Committed?.Parameters))
            {
                _stcPanel.IsBuilding = false;
                _stcPanel.SetStatusResource("Design.Stencil.Host.SameInput",
                    edit.Committed!.ResultVersion);
                UpdateStencilEligibility();
            }
            else
            {
                // Returns early, so the panel refresh below is skipped on this path.
                ScheduleStencilBuild();
                return;
            }
        }
        RefreshStencilPanel();
    }

    /// <summary>
    /// Перемикає Stencil на інший пресет після підтвердження змін.
    /// </summary>
    public async Task ChangeStencilPresetAsync(string presetId)
    {
        if (_stcEdit is not { } edit || _stcPanel is not { } vm
            || !StencilTemplateDefinition.PresetIds.Contains(presetId))
            return;
        // A pending input is located for the user instead of switching.
        var waiting = StencilPendingInput(edit);
        if (waiting is not null)
        {
            StencilLocate(waiting);
            return;
        }
        // The edit session is rechecked after the gate, since it may have been replaced while
        // awaiting.
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Preset"])
            || edit != _stcEdit)
            return;
        var before = StencilValues();
        // The plan is built off the UI thread from a snapshot of the values.
        var plan = await Task.Run(() => StencilParameterResolver
            .PresetSwitch(before, presetId, IsStencilImportPending,
                Stencil2DIsOpen, StencilSwitchEvaluate));
        if (edit != _stcEdit || vm != _stcPanel)
            return;
        // Compared in canonical form; an unchanged result shows a status and opens no dialog.
        if (StencilParameterResolver.Canonical(plan.Draft)
            == StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Same"]);
            return;
        }
        if (await AskStencilAsync(StencilArgumentText(plan.Title),
                CadTexts.Format("Design.Stencil.Preset.Body", _stcName),
                "confirm", CadTexts.Format("Design.Stencil.Preset.Confirm",
                    StencilPresetName(presetId)),
                [], [.. plan.Lines.Select((line, i) => new DeskPlateLine(
                    CadTexts["Design.Stencil.Preset.Line"],
                    StencilArgumentText(line), "Design.Stencil.Preset.Line." + i))])
            != "confirm" || edit != _stcEdit || vm != _stcPanel)
            return;
        // After confirmation the input must still equal the snapshot; otherwise the plan is stale
        // and is discarded with a status.
        if (StencilPendingInput(edit) is not null
            || StencilParameterResolver.Canonical(StencilValues())
            != StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Stale"]);
            return;
        }
        InvalidateStencilImport();
        SetStencilValues(plan.Draft);
        vm.RefreshResolution();
        _stcNote = () => CadTexts.Format("Design.Stencil.Host.PresetChanged", StencilPresetName(presetId));
        // Records the step under the "preset" label with the input from before the switch.
        StencilStepChanged("preset", before);
    }

    /// <summary>
    /// Обирає бібліотечну графіку Stencil після підтвердження змін.
    /// </summary>
    public async Task ChangeStencilGraphicAsync(string graphicKey)
    {
        if (_stcEdit is not { } edit || _stcPanel is not { } vm
            || StencilTemplateDefinition.Graphic(graphicKey) is null)
            return;
        var waiting = StencilPendingInput(edit);
        if (waiting is not null)
        {
            StencilLocate(waiting);
            return;
        }
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Graphic"])
            || edit != _stcEdit) return;
        var before = StencilValues();
        // The basis forces a library source and turns the image on, so the dimension switch builds
        // on those values.
        var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true)
        };
        var adopter = StencilGraphics.Adopter(null);
        var plan = await Task.Run(() => StencilParameterResolver.DimensionSwitch(
            basis, "i.lib", graphicKey, StencilSwitchEvaluate, adopter));
        if (edit != _stcEdit || vm != _stcPanel)
            return;
        if (StencilParameterResolver.Canonical(plan.Draft)
            == StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Graphic.Same"]);
            return;
        }
        // Implied switches are prepended: the source switch first, then the on switch in front of
        // it, giving the order on, source, plan lines.
        IReadOnlyList<string> displayedLines = [.. plan.Lines];
        if (StencilParameterResolver.ArtSource(before) != "lib")
            displayedLines = [StencilParameterResolver.DimensionSwitch(
                before, "i.src", "lib").Title, .. displayedLines];
        if (!StencilParameterResolver.ArtOn(before))
            displayedLines = [StencilParameterResolver.DimensionSwitch(
                before, "i.on", "true").Title, .. displayedLines];
        if (await AskStencilAsync(StencilArgumentText(plan.Title),
                CadTexts.Format("Design.Stencil.Graphic.Body", _stcName),
                "confirm", CadTexts.Format("Design.Stencil.Graphic.Confirm",
                    StencilGraphicName(graphicKey)),
                [], [.. displayedLines.Select((line, i) => new DeskPlateLine(
                    CadTexts["Design.Stencil.Switch.Line"],
                    StencilArgumentText(line), "Design.Stencil.Graphic.Line." + i))])
            != "confirm" || edit != _stcEdit || vm != _stcPanel)
            return;
        if (StencilPendingInput(edit) is not null
            || StencilParameterResolver.Canonical(StencilValues())
            != StencilParameterResolver.Canonical(before))
        {
            // Reuses the preset's stale text.
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Stale"]);
            return;
        }
        InvalidateStencilImport();
        SetStencilValues(plan.Draft);
        vm.RefreshResolution();
        _stcNote = () => CadTexts.Format("Design.Stencil.Host.GraphicChanged", StencilGraphicName(graphicKey));
        StencilStepChanged("graphic", before);
    }
}
