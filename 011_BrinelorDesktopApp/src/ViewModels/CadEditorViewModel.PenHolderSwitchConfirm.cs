/*
 * Handles one click on a pen-holder setting. The step first decides whether it must wait behind
 * earlier clicks. Then, depending on the kind of field, it asks the resolver for the dependent
 * values and shows a confirmation or refusal where needed. Finally it writes the values and
 * schedules a build. On an applied edit, clicks are chained through _penStepQueue so they finish
 * in click order, and each holds its own step on the edit session until its finally block releases
 * it. After every await the step checks that the edit, the panel and the queue generation are
 * unchanged and that no newer click on the same field is queued; if either check fails, it stops.
 * AskPenHolderAsync and EndPenHolderConfirm number each dialog, so only the end of the latest
 * dialog clears the confirming state and may schedule a build.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;


namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
    : ObservableObject
{

    /// <summary>
    /// Cancelled by AskPenHolderAsync each time a confirmation dialog opens.
    /// </summary>
    private System.Threading.CancellationTokenSource? _penDelay;

    /// <summary>
    /// Shared by all fields and raised once per click, so every hold name is unique: with the
    /// counter at 2, a click on "shape" holds "shape#3".
    /// </summary>
    private long _penHoldSerial;

    /// <summary>
    /// The dialog task currently open. EndPenHolderConfirm clears it only when the ending dialog is
    /// still the latest one.
    /// </summary>
    private System.Threading.Tasks.Task<string>? _penConfirmTask;

    /// <summary>
    /// Status note for the step, kept as a function so that its text is looked up from CadTexts
    /// when it is called, not when it is stored.
    /// </summary>
    private Func<string>? _penNote;

    /// <summary>
    /// Snapshot of all pen-holder values after the last step that wrote or restored values. Each
    /// step replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> _penBefore = [];

    /// <summary>
    /// Entries for steps that are still running, in click order. PenHolderHasNewer finds a step by
    /// its token and looks at the entries after it. Each step removes its own entry in its finally
    /// block.
    /// </summary>
    private readonly List<(object Token, string Field, TorviNia.Core.Templates.TemplateParameterValue Before, TorviNia.Core.Templates.TemplateParameterValue Value)> _penQueuedSteps = [];


    /// <summary>
    /// The outer try/finally releases the queue entry, the completion source and the hold on every
    /// exit, including the early returns after refusals and stale checks.
    /// </summary>
    private async Task HandlePenHolderFieldCoreAsync(string field)
    {
        // Nothing runs while the values are being updated by code, or when no edit session or
        // panel is open.
        if (_penUpdating || _penEdit is not { } edit || _penPanel is not { } vm)
        {
            return;
        }

        var values = PenHolderValues();
        // The field values from before this click. They are compared with the clicked values to
        // decide whether the step is queued, and they are restored when the step is refused or
        // declined.
        var before = PenHolderInputBeforeClick(values);
        _penLastFieldGroup = PenHolderFieldGroup(field);
        var structural = IsPenHolderStructuralField(field);
        // A click is queued only on an applied edit, only when the field is structural or a step
        // is already pending, and only when the clicked value differs from the earlier one. For
        // example, changing a field from A to B queues the step, but clicking it back to its
        // earlier value does not.
        var queued = edit.IsApplied &&
                     (structural || PenHolderStepPending(edit, before)) &&
                     before.TryGetValue(field, out var committedValue) &&
                     !Equals(
                         committedValue,
                         values[field]);
        // Keeps the previous tail of the queue before this step replaces it.
        // PenHolderStepStillCurrent awaits it, so the steps finish in click order.
        var earlier = queued ? _penStepQueue : null;
        // Continuations run asynchronously, so the TrySetResult in the finally block does not run
        // the next step's continuation inline inside this step's cleanup.
        var done = queued
            ? new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously)
            : null;

        // Each click owns its own pen hold. The loop task only preserves order;
        // blocking it with a hold would stop later changes from starting.
        var token = new object();
        var hold = field + "#" + (++_penHoldSerial);
        // Taken at the click. If _penQueueGeneration differs later, every check in this step fails
        // and the step writes nothing.
        var generation = _penQueueGeneration;
        if (done != null)
        {
            // This step becomes the new tail, and the next queued click will await done.Task.
            _penStepQueue = done.Task;
            // Stores the earlier and clicked values under a fresh token, so PenHolderHasNewer can
            // see which entries came after this one.
            _penQueuedSteps.Add((
                token,
                field,
                before[field],
                values[field]));
            edit.HoldStep(hold);
        }

        // Commit a pending batch only once the earlier queue has finished.
        var priorCommit = queued &&
                          (earlier == null || earlier.IsCompleted) &&
                          NeedsPenHolderPriorCommit(edit, before)
            ? RebuildPenHolderAsync(before)
            : null;
        var registered = false;
        try
        {

        // When PenHolderSwitchMayConfirm accepts the field, this early wait is skipped. The cases
        // below then run their stale check after the dialog, so the dialog can open while earlier
        // steps are still running.
        if (!PenHolderSwitchMayConfirm(field)
            && !await PenHolderStepStillCurrent(edit, vm, hold, generation))
        {
            return;
        }

        // Collects only the fields whose resolved value differs from what is shown, compared with
        // ordinal keys.
        var updates = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            StringComparer.Ordinal);
        // Every case applies only to an applied edit. For other fields, or on an edit that is not
        // applied, no case matches and the step goes straight to saving the snapshot and
        // scheduling a build.
        switch (field)
        {
            case "basis" when edit.IsApplied:
            {
                var to = PenHolderParameterResolver.E(values, "basis");
                // The model keeps the earlier refKind when the click changed it; see
                // PenHolderModelInput.
                var model = PenHolderModelInput(values, before);
                var evaluated = PenHolderParameterResolver.Evaluate(model);
                // An invalid model is refused with its first issue before any basis switch is
                // tried.
                if (!evaluated.IsValid)
                {
                    var conflict = evaluated.Issues[0];
                    await RefusePenHolderStepAsync(
                        vm,
                        field,
                        before,
                        () =>
                        {
                            return CadTexts.Format("PenHolder.ConflictBeforeFeature", conflict.Message);
                        });
                    return;
                }
                // A non-null refusal code picks the key of the error text, and both placeholders
                // get the same basis name.
                var basisRefusal =
                    PenHolderParameterResolver.SwitchBasisRefusal(model, to);
                if (basisRefusal is not null)
                {
                    var basisName = PenHolderBasisName(to);
                    await RefusePenHolderStepAsync(
                        vm,
                        field,
                        before,
                        () =>
                        {
                            return TextCatalog.FormatRequired(
                                CadTexts,
                                "TemplateEditor.Component.Error." +
                                    basisRefusal,
                                new Dictionary<string, string>(
                                    StringComparer.Ordinal)
                                {
                                    ["unusable"] = basisName,
                                    ["selected"] = basisName
                                });
                        });
                    return;
                }
                // Only resolved fields that differ from the shown values are added to updates.
                foreach (var (switchedField, value) in
                         PenHolderParameterResolver.SwitchBasis(model, to))
                {
                    if (!Equals(values[switchedField], value))
                    {
                        updates[switchedField] = value;
                    }
                }
                _penNote = () => CadTexts["PenHolder.SaveClickedBasisFeature"];

                break;
            }
            case "struct" when edit.IsApplied:
            {
                var from = PenHolderParameterResolver.E(before, "struct");
                var to = PenHolderParameterResolver.E(values, "struct");
                var change = PenHolderParameterResolver.SwitchStructure(
                    PenHolderModelInput(values, before),
                    to);
                // A structure change always asks for confirmation. Shape, count and row changes
                // ask only when the switch reports NeedsConfirmation.
                var confirmed = await ConfirmPenHolderSwitchAsync(
                        "Structure",
                        change,
                        PenHolderStructureName(from),
                        PenHolderStructureName(to));
                // The confirmation could have arrived after navigation.
                if (!await PenHolderStepStillCurrent(edit, vm, hold, generation))
                {
                    return;
                }
                // On a decline the field goes back to its earlier value, unless a newer click on
                // the same field now owns it.
                if (!confirmed)
                {
                    if (!PenHolderHasNewer(field, token))
                    {
                        RestorePenHolderField(field, before);
                    }
                    return;
                }
                // Even after a confirmation, a newer queued click on this field takes over, so
                // this step ends without writing anything.
                if (PenHolderHasNewer(field, token))
                {
                    return;
                }

                _penNote = () => CadTexts["PenHolder.SaveClickedStructureFeature"];

                break;
            }
            case "shape" when edit.IsApplied:
            {
                var from = PenHolderParameterResolver.E(before, "shape");
                var to = PenHolderParameterResolver.E(values, "shape");
                var change = PenHolderParameterResolver.SwitchShape(
                    PenHolderModelInput(values, before),
                    to);
                // The || skips the dialog entirely when no confirmation is needed.
                var confirmed = !change.NeedsConfirmation
                    || await ConfirmPenHolderSwitchAsync(
                        "Shape",
                        change,
                        PenHolderShapeName(from),
                        PenHolderShapeName(to));
                if (!await PenHolderStepStillCurrent(edit, vm, hold, generation))
                {
                    return;
                }
                if (!confirmed)
                {
                    if (!PenHolderHasNewer(field, token))
                    {
                        RestorePenHolderField(field, before);
                    }
                    return;
                }
                if (PenHolderHasNewer(field, token))
                {
                    return;
                }

                // The note reuses the first three arguments of the switch's second line.
                var size = change.Lines[1];
                _penNote = () => string.Format(
                    CultureInfo.CurrentCulture,
                    CadTexts["PenHolder.SaveClickedShapeWithSize"],
                    size.Args[0],
                    size.Args[1],
                    size.Args[2]);

                break;
            }
            case "s3.nF" or "s3.nB" or "s4.nB" or "s2.n" when edit.IsApplied:
            {
                // The resolver gets the clicked count of this field; any dependent values it
                // reports are not written here.
                var change = PenHolderParameterResolver.SwitchCount(
                    PenHolderModelInput(values, before),
                    field,
                    PenHolderParameterResolver.E(values, field));
                var confirmed = !change.NeedsConfirmation
                    || await ConfirmPenHolderSwitchAsync(
                        "Count",
                        change,
                        PenHolderParameterResolver.E(before, field),
                        PenHolderParameterResolver.E(values, field));
                if (!await PenHolderStepStillCurrent(edit, vm, hold, generation))
                {
                    return;
                }
                if (!confirmed)
                {
                    if (!PenHolderHasNewer(field, token))
                    {
                        RestorePenHolderField(field, before);
                    }
                    return;
                }
                if (PenHolderHasNewer(field, token))
                {
                    return;
                }
                // The truncation note is set only when no dialog was shown but the resolver still
                // reported a count-back line.
                if (!change.NeedsConfirmation
                    && change.Lines.FirstOrDefault(
                        l => l.Code == "count-back") is not null)
                {
                    _penNote = () => CadTexts["PenHolder.SaveClickedCountBackTruncation"];
                }

                break;
            }
            case "s2.hm" or "s3.hmF" or "s3.hmB" or "s4.hmB" when edit.IsApplied:
            {
                // Back-row fields pass 'B' and all others pass 'A'. For example, "s4.hmB" gives
                // 'B' and "s3.hmF" gives 'A'.
                var suffix = field is "s3.hmB" or "s4.hmB" ? 'B' : 'A';
                var change = PenHolderParameterResolver.SwitchRowMode(
                    PenHolderModelInput(values, before),
                    suffix,
                    PenHolderParameterResolver.E(values, field),
                    _penRegion);
                // When the resolver offers alternative values, the user picks between two keys.
                // "restore" applies change.Values and "start" applies the alternative values.
                if (change.Alternative is { } restored)
                {
                    var choice = await AskPenHolderAsync(
                        CadTexts["PenHolder.RowEach.Title"],
                        CadTexts.Format(
                            "PenHolder.RowEach.Body",
                            new object[] { _penName }),
                        confirmKey: "restore",
                        confirmText: CadTexts["PenHolder.RowEach.Restore"],
                        options:
                        [
                            ("start",
                             CadTexts.Format(
                                 "PenHolder.RowEach.Start",
                                 new object[] { change.Lines[0].Args[1] }),
                             "soft")
                        ],
                        details: PenHolderSwitchDetails("RowEach", change));
                    if (!await PenHolderStepStillCurrent(edit, vm, hold, generation))
                    {
                        return;
                    }
                    // Any answer other than the two keys counts as a decline. A newer click on the
                    // field also ends the step, and then the field is not restored.
                    if (choice is not ("restore" or "start") ||
                        PenHolderHasNewer(field, token))
                    {
                        if (!PenHolderHasNewer(field, token))
                        {
                            RestorePenHolderField(field, before);
                        }
                        return;
                    }

                    foreach (var (switchedField, value) in
                             choice == "start" ? restored : change.Values)
                    {
                        if (!Equals(values[switchedField], value))
                        {
                            updates[switchedField] = value;
                        }
                    }

                    break;
                }
                // The row dialog gets empty from and to texts because ConfirmPenHolderSwitchAsync
                // builds the RowSame body from the pen name only.
                var confirmed = !change.NeedsConfirmation
                    || await ConfirmPenHolderSwitchAsync(
                        "RowSame",
                        change,
                        "",
                        "");
                if (!await PenHolderStepStillCurrent(edit, vm, hold, generation))
                {
                    return;
                }
                if (!confirmed)
                {
                    if (!PenHolderHasNewer(field, token))
                    {
                        RestorePenHolderField(field, before);
                    }
                    return;
                }
                if (PenHolderHasNewer(field, token))
                {
                    return;
                }
                foreach (var (switchedField, value) in change.Values)
                {
                    if (!Equals(values[switchedField], value))
                    {
                        updates[switchedField] = value;
                    }
                }
                // The restart note is set only when no dialog was shown.
                if (!change.NeedsConfirmation)
                {
                    _penNote = () => CadTexts["PenHolder.SaveClickedRestartFeature"];
                }

                break;
            }
            case "s3.dm" or "s4.dm" when edit.IsApplied:
            {
                var depth = PenHolderParameterResolver.SwitchDepthMode(
                    PenHolderModelInput(values, before),
                    PenHolderParameterResolver.E(values, field));
                // A null Values means the depth switch is refused. The reason defaults to
                // "changed" and picks the key of the hold text.
                if (depth.Values is not { } depthUpdates)
                {
                    // The first two characters name the section. For "s3.dm" this gives "s3", and
                    // the text uses the "Field.s3.h" label; for "s4" it uses "Field.s4.d".
                    var code = field.Substring(0, 2);
                    var reasonCode = depth.Reason ?? "changed";
                    // The arguments are copied to an array here because the refusal text is built
                    // later, when the lambda runs.
                    var args = depth.Args.ToArray();
                    await RefusePenHolderStepAsync(
                        vm,
                        field,
                        before,
                        () =>
                        {
                            var last = CadTexts["Field." + code +
                                                (code == "s4" ? ".d" : ".h")];
                            var clearance = CadTexts["Field." + code + ".pd"];
                            var top = CadTexts["Field." + code + ".dl"];
                            return TextCatalog.FormatRequired(
                                CadTexts,
                                "PenHolder.Element.Hold." + reasonCode,
                                new Dictionary<string, string>(StringComparer.Ordinal)
                                {
                                    ["last"] = last,
                                    ["clearance"] = clearance,
                                    ["dimension"] = last,
                                    ["limit"] = last,
                                    ["top"] = top,
                                    ["args0"] = args.ElementAtOrDefault(0) ?? "",
                                    ["args1"] = args.ElementAtOrDefault(1) ?? "",
                                    ["reason"] = args.ElementAtOrDefault(0) ?? ""
                                });
                        });
                    return;
                }
                // Only the two depth fields of the same section are taken from the result. For
                // example, "s4.dm" gives "s4.pd" and "s4.dl".
                foreach (var switchedField in
                         new[] { field.Substring(0, 3) + "pd", field.Substring(0, 3) + "dl" })
                {
                    if (!Equals(values[switchedField], depthUpdates[switchedField]))
                    {
                        updates[switchedField] = depthUpdates[switchedField];
                    }
                }
                _penNote = () => CadTexts["PenHolder.SaveClickedDepthFeature"];

                break;
            }
            // For lock toggles, the cell is the text after the last dot, so "x.lkOn.c2" gives
            // "c2". Only switching a lock on asks the resolver; switching it off adds no updates.
            case var _ when edit.IsApplied && field.Contains(".lkOn.", StringComparison.Ordinal):
            {
                var cell = field[(field.LastIndexOf('.') + 1)..];
                if (PenHolderParameterResolver.B(values, field))
                {
                    var model = PenHolderModelInput(values, before);
                    var change = PenHolderParameterResolver.SwitchLock(model, cell, true);
                    // A null change means the lock cannot be set. The refusal text is chosen by
                    // the cell and the committed-or-clicked structure.
                    if (change is null)
                    {
                        await RefusePenHolderStepAsync(
                            vm,
                            field,
                            before,
                            () => CadTexts[PenHolderHoldKey(
                                cell,
                                PenHolderParameterResolver.E(
                                    model,
                                    "struct"))]);
                        return;
                    }
                    // The resolved value goes into the matching ".lk." field, not into the clicked
                    // ".lkOn." field.
                    var switchedField = field.Replace(
                        ".lkOn.", ".lk.", StringComparison.Ordinal);
                    if (!Equals(values[switchedField], change[switchedField]))
                    {
                        updates[switchedField] = change[switchedField];
                    }
                }

                break;
            }
        }
        // The final check, before anything is written, covers navigation and newer clicks that
        // happened during any await in the cases above.
        if (!await PenHolderStepStillCurrent(edit, vm, hold, generation) ||
            PenHolderHasNewer(field, token))
        {
            return;
        }
        if (updates.Count > 0)
        {
            SetPenHolderValues(updates);
        }
        // The values are read again after writing, so the stored snapshot and the kept context
        // match what is now shown.
        var switchValues = PenHolderValues();
        KeepPenHolderContext(switchValues);
        _penBefore = switchValues;

        vm.RefreshResolution();

        // Only fields ending in ".mode" or ".text" refresh the font fields.
        if (field.EndsWith(".mode", StringComparison.Ordinal) ||
            field.EndsWith(".text", StringComparison.Ordinal))
        {
            RefreshPenHolderFontFields(vm);
        }

        SchedulePenHolderBuild();
        }
        finally
        {
            // Removes only this step's entry, matched by token, so later steps no longer count it
            // as an earlier click.
            _penQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            // Completes this step's slot in the queue on every exit, so the next queued step can
            // go on even when this one returned early.
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Earlier steps and the prior commit finish first; the step then goes on only while its
        // edit, panel and queue generation are still the current ones.
        async Task<bool> PenHolderStepStillCurrent(TemplateEditSession<CadPartSetTemplateInstance> stepEdit,
            TemplateSettingsViewModel stepVm, string stepHold, long stepGeneration)
        {
            // ConfigureAwait(true) resumes on the captured context, so the reads of the view-model
            // fields below happen there.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return ReferenceEquals(stepEdit, _penEdit) && ReferenceEquals(stepVm, _penPanel)
                && stepGeneration == _penQueueGeneration;
        }

        // A click queued after this one on the same field owns that field now.
        bool PenHolderHasNewer(string stepField, object stepToken) =>
            _penQueuedSteps.SkipWhile(step => !ReferenceEquals(step.Token, stepToken)).Skip(1)
                .Any(step => step.Field == stepField);
    }


    /// <summary>
    /// Shows a refusal: it restores the field and uses the same reason as both the panel status and
    /// the note.
    /// </summary>
    private async Task RefusePenHolderStepAsync(
        TemplateSettingsViewModel vm,
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
        Func<string> reason)
    {
        // Task.Yield makes the rest run as a later continuation, not inside the caller's
        // synchronous part. The panel check then drops the refusal if the panel was replaced.
        await Task.Yield();
        if (!ReferenceEquals(vm, _penPanel))
        {
            return;
        }
        RestorePenHolderField(field, before);
        vm.SetLocalizedStatus(reason);
        _penNote = reason;
    }


    private void RestorePenHolderField(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        // Revert only the refused field. Other host refreshes may have
        // changed other drafts while the confirmation was open.
        if (_penEdit is not { } edit)
        {
            return;
        }
        SetPenHolderValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        {
            [field] = before[field]
        });
        // The draft of the restored field is resolved, and then the snapshot is taken again so
        // _penBefore includes the restored value.
        edit.ResolveDraft(field);
        _penBefore = PenHolderValues();
        SchedulePenHolderBuild();
    }


    /// <summary>
    /// If the clicked refKind differs from the earlier one, this returns a copy of the clicked
    /// values with the earlier refKind, so the resolvers see every other click against the earlier
    /// reference kind. For example, earlier refKind A and clicked B give a copy with A. Otherwise,
    /// or when committed is null, it returns values itself.
    /// </summary>
    private static IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        PenHolderModelInput(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? committed)
    {
        return committed != null &&
               committed.TryGetValue("refKind", out var committedKind) &&
               values.TryGetValue("refKind", out var clickedKind) &&
               !Equals(committedKind, clickedKind)
            ? new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(values, StringComparer.Ordinal)
            {
                ["refKind"] = committedKind
            }
            : values;
    }


    /// <summary>
    /// Opens a pen-holder dialog and returns the key the user chose. The finally block ends the
    /// confirmation state even when the dialog throws.
    /// </summary>
    private async Task<string> AskPenHolderAsync(
        string title,
        string body,
        string? confirmKey,
        string? confirmText,
        IEnumerable<(string Key, string Text, string Tone)> options,
        IEnumerable<DeskPlateLine>? details = null)
    {
        // Each dialog gets a new number, so the end of an older dialog cannot clear the state of a
        // newer one.
        var serial = ++_penConfirmSerial;
        _penConfirming = true;
        _penDelay?.Cancel();
        var ask = _penConfirmTask =
            DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, null, true, null);
        try
        {
            return await ask;
        }
        finally
        {
            EndPenHolderConfirm(serial);
        }
    }


    /// <summary>
    /// Runs when a dialog ends. If a newer dialog has opened since, for example dialog 4 ending
    /// after dialog 5 opened, nothing is reset.
    /// </summary>
    private void EndPenHolderConfirm(long serial)
    {
        if (serial != _penConfirmSerial)
        {
            return;
        }

        _penConfirming = false;
        _penConfirmTask = null;
        var edit = _penEdit;
        // A build is scheduled only when an edit and a panel exist, there are no draft errors or
        // deferred drafts, the queue is idle, and the edit is in Draft or Stale state.
        var rebuild = edit != null && _penPanel != null && edit.DraftErrors.Count == 0 &&
                      _penDeferredDrafts.Count == 0 && !PenHolderQueueBusy &&
                      edit.State is
                          TorviNia.Core.Templates.TemplateEditState.Draft or
                          TorviNia.Core.Templates.TemplateEditState.Stale;
        if (rebuild)
        {
            SchedulePenHolderBuild();
        }
    }


    /// <summary>
    /// Makes one detail row per change line. The label comes from "PenHolder.Host.Change." plus the
    /// code, and the id is built from kind, index and code. For kind "Shape", index 1 and code x,
    /// the id is "Design.PenHolder.ShapeChange.1.x".
    /// </summary>
    private List<DeskPlateLine> PenHolderSwitchDetails(
        string kind,
        TorviNia.Core.Templates.PenHolderSwitch change)
    {
        return change.Lines
            .Select((line, index) => new DeskPlateLine(
                CadTexts["PenHolder.Host.Change." + line.Code],
                PenHolderSwitchLineText(line),
                $"Design.PenHolder.{kind}Change.{index}.{line.Code}"))
            .ToList();
    }


    /// <summary>
    /// Builds the title, body and confirm text from the kind, so every kind needs its own keys in
    /// the catalog. There are no extra options, and only the answer "switch" counts as a
    /// confirmation.
    /// </summary>
    private async Task<bool> ConfirmPenHolderSwitchAsync(
        string kind,
        TorviNia.Core.Templates.PenHolderSwitch change,
        string from,
        string to)
    {
        var title = CadTexts["PenHolder." + kind + "Change.Title"];
        // The RowSame body gets only the pen name. The other kinds also show the from and to
        // names.
        var body = kind == "RowSame"
            ? CadTexts.Format(
                "PenHolder.RowSameChange.Body",
                new object[] { _penName })
            : CadTexts.Format(
                "PenHolder." + kind + "Change.Body",
                new object[] { _penName, from, to });
        var choice = await AskPenHolderAsync(
            title,
            body,
            "switch",
            CadTexts["PenHolder." + kind + "Change.Confirm"],
            [],
            PenHolderSwitchDetails(kind, change));
        return choice == "switch";
    }
}
