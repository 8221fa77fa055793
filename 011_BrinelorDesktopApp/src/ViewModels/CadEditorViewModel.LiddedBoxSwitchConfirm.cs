/*
 * Handles a change to one field of the lidded box settings panel and turns it into a committed
 * parameter update. Steps on an applied session are chained through a TaskCompletionSource queue,
 * each holding the session step until its finally block runs. After every await a step checks the
 * captured queue generation and the panel, and stops if it is no longer current. Usage, shape, lid
 * and vanishing-count switches ask the user through AskLiddedBoxAsync. Blocked switches are
 * restored through RefuseLiddedBoxStepAsync, and accepted ones stage the resolver's follow-on
 * values before a rebuild is scheduled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Increments for each handled field, so each hold gets its own name such as "basis#3" and
    /// ReleaseStep in the finally block releases exactly the hold this call took.
    /// </summary>
    private long _lidHoldSerial;
    /// <summary>
    /// Holds the dialog currently open through AskLiddedBoxAsync; EndLiddedBoxConfirm clears it
    /// only when the finishing dialog is still the newest one.
    /// </summary>
    private Task<string?>? _lidConfirmTask;

    private async Task HandleLiddedBoxFieldCoreAsync(string field)
    {
        var session = _lidEdit;
        var vm = _lidPanel;
        // Changes are ignored while _lidUpdating is set, or when there is no session or panel; the
        // rest of the method relies on both being non-null.
        if (_lidUpdating || session is null || vm is null) return;
        var values = LiddedBoxValues();
        var before = LiddedBoxInputBeforeClick(values);
        _lidLastFieldGroup = LiddedBoxFieldGroup(field);
        var structural = IsLiddedBoxStructuralField(field);
        // A step is queued only on an applied session, and only when the field is structural or a
        // step is already pending. It must also have really changed, unless the field is
        // correction or adopt, which count without a changed value. Unqueued steps get no hold, no
        // queue slot and no prior commit.
        var queued = session.IsApplied && (structural || LiddedBoxStepPending(session, before))
            && (field is "correction" or "adopt" || (before.TryGetValue(field, out var old) && !Equals(old, values[field])));
        // earlier is the queue tail before this step, and this step's own task becomes the new
        // tail, so queued steps resume in click order. RunContinuationsAsynchronously keeps a
        // waiting step from running inline inside TrySetResult.
        var earlier = queued ? _lidStepQueue : null;
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        var token = new object();
        var hold = field + "#" + ++_lidHoldSerial;
        // The generation is captured now; LiddedBoxFieldCurrent compares against it after each
        // await, so a step started under an older generation stops instead of writing.
        var generation = _lidQueueGeneration;
        if (done is not null)
        {
            _lidStepQueue = done.Task;
            // The entry is keyed by the token object, so the finally block removes only this
            // step's entry even when two steps touch the same field.
            if (before.TryGetValue(field, out var priorValue))
                _lidQueuedSteps.Add((token, field, priorValue, values[field]));
            session.HoldStep(hold);
        }
        // The prior commit starts only for the first step of a chain, when no earlier step is
        // still running. It starts before the first await, so it can run while a dialog is open.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsLiddedBoxPriorCommit(session, before) ? RebuildLiddedBoxAsync(before) : null;
        try
        {
            // Fields that may confirm skip this wait, so their dialog opens at once and the wait
            // for earlier steps happens after the answer. Every other field waits here and stops
            // if it is stale.
            if (!LiddedBoxSwitchMayConfirm(field) && !await MakeLiddedBoxReady(session, generation)) return;
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                case "basis":
                    if (!LiddedBoxFieldCurrent(session, generation))
                        break;
                    // The model input is rebuilt from fresh panel values, not the click snapshot,
                    // because earlier steps may have changed them during the wait.
                    var basisTo = LiddedBoxParameterResolver.E(values, "basis");
                    var basisNext = LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters);
                    var basisBlocked = LiddedBoxParameterResolver.Evaluate(basisNext);
                    // An invalid model refuses the switch: the field returns to its value before
                    // the click, and the status shows the first issue's code and its parameter id,
                    // or "-" when the issue has none.
                    if (!basisBlocked.IsValid)
                    {
                        string BlockedReason(TemplateValidationIssue conflict) => CadTexts.Format(
                            "LiddedBox.Host.ChangeBlocked.BasisConflict", conflict.Code,
                            conflict.ParameterId is { Length: > 0 } key ? key : "-");
                        await RefuseLiddedBoxStepAsync(vm, "basis", before,
                            () => BlockedReason(basisBlocked.Issues[0]));
                        return;
                    }
                    var basisRefusal = LiddedBoxParameterResolver.SwitchBasisRefusal(basisNext, basisTo);
                    if (basisRefusal is not null)
                    {
                        // The refusal is [field id, converted value, minimum, maximum, label] of the
                        // first size that leaves its range (LiddedBoxParameterResolver.SwitchBasisRefusal).
                        string BlockedReason(IReadOnlyList<string> refusal) => CadTexts.Format(
                            "LiddedBox.Host.ChangeBlocked.BasisConstrained", refusal[0],
                            refusal.Count > 1 ? string.Join(", ", refusal.Skip(1)) : "-");
                        // Example: a refusal [w, 12, 20, 400, Width] passes "w" and "12, 20, 400,
                        // Width"; a one-entry refusal passes "-" as the second argument.
                        await RefuseLiddedBoxStepAsync(vm, "basis", before,
                            () => BlockedReason(basisRefusal));
                        return;
                    }
                    // Basis switches stage without a dialog; SwitchBasis supplies the converted
                    // values, and staging drops any that already match the panel.
                    StageLiddedBoxUpdates(LiddedBoxParameterResolver.SwitchBasis(basisNext, basisTo), updates);
                    _lidNote = () => CadTexts["LiddedBox.Host.ChangeDone.Basis"];
                    break;
                case "usage":
                    if (!LiddedBoxFieldCurrent(session, generation)) break;
                    var usageFrom = LiddedBoxParameterResolver.E(before, "usage");
                    var usageTo = LiddedBoxParameterResolver.E(values, "usage");
                    var usageChange = LiddedBoxParameterResolver.SwitchUsage(LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters), usageTo);
                    var usageNext = usageChange.Values;
                    string? usageShape = null;
                    bool usageConfirmed;
                    // When the new usage needs another shape, the dialog becomes a shape picker
                    // with the first shape as the confirm button and the rest as soft options. Any
                    // answer outside those shapes, including a dismissed dialog, counts as
                    // declined.
                    if (usageChange.NeedsShape is { Count: > 0 } usageShapes)
                    {
                        var pick = await AskLiddedBoxAsync(
                            CadTexts["LiddedBox.UsageChange.Title"],
                            CadTexts.Format("LiddedBox.UsageChange.NeedShape", _lidName,
                                LiddedBoxChoiceName("shape", LiddedBoxParameterResolver.E(before, "shape"))),
                            usageShapes[0], LiddedBoxChoiceName("shape", usageShapes[0]),
                            usageShapes.Skip(1).Select(s => (s, LiddedBoxChoiceName("shape", s), "soft")),
                            LiddedBoxSwitchDetails("Usage", usageChange));
                        usageConfirmed = pick is not null && usageShapes.Contains(pick);
                        if (usageConfirmed) usageShape = pick;
                    }
                    else
                        usageConfirmed = await ConfirmLiddedBoxSwitchAsync("Usage", usageChange,
                            LiddedBoxChoiceName("usage", usageFrom), LiddedBoxChoiceName("usage", usageTo));
                    // The wait for earlier steps comes after the answer; a declined switch
                    // restores only this field, and only while the step is still current.
                    if (!await MakeLiddedBoxReady(session, generation)) return;
                    if (!usageConfirmed)
                    {
                        if (LiddedBoxFieldCurrent(session, generation)) RestoreLiddedBoxField(field, before);
                        return;
                    }
                    if (!LiddedBoxFieldCurrent(session, generation)) return;
                    // A picked shape is applied on top of the usage result; if that shape in turn
                    // needs a lid, the first offered lid is taken without asking.
                    if (usageShape is not null)
                    {
                        var shaped = LiddedBoxParameterResolver.SwitchShape(usageNext, usageShape);
                        usageNext = shaped.Values;
                        if (shaped.NeedsLid is { Count: > 0 } usageLids)
                            usageNext["lid"] = new TemplateEnumValue(usageLids[0]);
                    }
                    StageLiddedBoxUpdates(usageNext, updates);
                    _lidNote = () => CadTexts["LiddedBox.Host.ChangeDone.Usage"];
                    break;
                case "shape":
                    if (!LiddedBoxFieldCurrent(session, generation)) break;
                    var shapeFrom = LiddedBoxParameterResolver.E(before, "shape");
                    var shapeTo = LiddedBoxParameterResolver.E(values, "shape");
                    var choice = LiddedBoxParameterResolver.SwitchShape(LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters), shapeTo);
                    var shapeNext = choice.Values;
                    bool shapeConfirmed;
                    // A shape that needs another lid turns the dialog into a lid picker, and the
                    // picked lid is written straight into the shape result.
                    if (choice.NeedsLid is { Count: > 0 } needed)
                    {
                        var pick = await AskLiddedBoxAsync(
                            CadTexts["LiddedBox.ShapeChange.Title"],
                            CadTexts.Format("LiddedBox.ShapeChange.NeedLid", _lidName,
                                LiddedBoxChoiceName("shape", shapeTo),
                                LiddedBoxChoiceName("lid", LiddedBoxParameterResolver.E(before, "lid"))),
                            needed[0], LiddedBoxChoiceName("lid", needed[0]),
                            needed.Skip(1).Select(l => (l, LiddedBoxChoiceName("lid", l), "soft")),
                            LiddedBoxSwitchDetails("Shape", choice));
                        shapeConfirmed = pick is not null && needed.Contains(pick);
                        if (shapeConfirmed)
                            shapeNext["lid"] = new TemplateEnumValue(pick);
                    }
                    else
                        shapeConfirmed = await ConfirmLiddedBoxSwitchAsync("Shape", choice, LiddedBoxChoiceName("shape", shapeFrom), LiddedBoxChoiceName("shape", shapeTo));
                    if (!await MakeLiddedBoxReady(session, generation)) return;
                    if (!shapeConfirmed)
                    {
                        if (LiddedBoxFieldCurrent(session, generation)) RestoreLiddedBoxField(field, before);
                        return;
                    }
                    if (!LiddedBoxFieldCurrent(session, generation)) return;
                    StageLiddedBoxUpdates(shapeNext, updates);
                    _lidNote = () => CadTexts["LiddedBox.Host.ChangeDone.Shape"];
                    break;
                case "lid":
                    if (!LiddedBoxFieldCurrent(session, generation)) break;
                    var lidFrom = LiddedBoxParameterResolver.E(before, "lid");
                    var lidTo = LiddedBoxParameterResolver.E(values, "lid");
                    var lidNext = LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters);
                    var lidChange = LiddedBoxParameterResolver.SwitchLid(lidNext, lidTo);
                    var lidBlocked = lidChange.Blocked;
                    // A blocked lid is refused without a dialog, but only after earlier steps and
                    // the prior commit finish; the message receives the resolver's Blocked value.
                    if (lidBlocked is not null)
                    {
                        if (!await MakeLiddedBoxReady(session, generation)) return;
                        await RefuseLiddedBoxStepAsync(vm, "lid", before,
                            () => CadTexts.Format("LiddedBox.Host.ChangeBlocked.Lid", lidBlocked));
                        return;
                    }
                    var lidConfirmed = await ConfirmLiddedBoxSwitchAsync("Lid", lidChange, LiddedBoxChoiceName("lid", lidFrom), LiddedBoxChoiceName("lid", lidTo));
                    if (!await MakeLiddedBoxReady(session, generation)) return;
                    if (!lidConfirmed)
                    {
                        if (LiddedBoxFieldCurrent(session, generation)) RestoreLiddedBoxField(field, before);
                        return;
                    }
                    if (!LiddedBoxFieldCurrent(session, generation)) return;
                    StageLiddedBoxUpdates(lidChange.Values, updates);
                    _lidNote = () => CadTexts["LiddedBox.Host.ChangeDone.Lid"];
                    break;
                case "part.n":
                    if (LiddedBoxFieldCurrent(session, generation))
                    {
                        var countValues = LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters);
                        var countChange = LiddedBoxParameterResolver.SwitchCount(countValues,
                            LiddedBoxParameterResolver.E(values, field));
                        // Only a change with a "count-gone" line asks for confirmation, and its
                        // from and to are the raw value texts. A confirmed count-gone change
                        // stages nothing and sets no note, while a "count-back" line sets the
                        // CountBack note.
                        var countGone = countChange.Lines.Any(l => l.Code == "count-gone");
                        var countRun = !countGone || await ConfirmLiddedBoxSwitchAsync("Count", countChange,
                            LiddedBoxParameterResolver.E(before, field), LiddedBoxParameterResolver.E(values, field));
                        if (!await MakeLiddedBoxReady(session, generation)) return;
                        if (!countRun)
                        {
                            if (LiddedBoxFieldCurrent(session, generation)) RestoreLiddedBoxField(field, before);
                            return;
                        }
                        if (!LiddedBoxFieldCurrent(session, generation)) return;
                        if (countGone) break;
                        var shrunk = countChange.Lines.FirstOrDefault(l => l.Code == "count-back");
                        if (shrunk is not null)
                            _lidNote = () => CadTexts["LiddedBox.Host.ChangeDone.CountBack"];
                    }
                    break;
                default:
                    // Turning on a "part.lkOn.<cell>" switch copies the cell's size into its lock
                    // parameter; turning it off does nothing here. For example, "part.lkOn.c2"
                    // gives cell "c2".
                    if (field.StartsWith("part.lkOn.", StringComparison.Ordinal)
                        && LiddedBoxFieldCurrent(session, generation)
                        && LiddedBoxParameterResolver.B(values, field))
                    {
                        var cell = field[(field.LastIndexOf('.') + 1)..];
                        var candidate = LiddedBoxParameterResolver.Evaluate(LiddedBoxModelInput(LiddedBoxValues(), session.Committed?.Parameters));
                        var newCell = candidate.IsValid ? candidate.Cells.FirstOrDefault(c => c.Id == cell) : null;
                        // If the model is invalid or no longer has that cell, the switch is turned
                        // back and the status names the cell.
                        if (newCell is null)
                        {
                            await RefuseLiddedBoxStepAsync(vm, field, before, () =>
                                CadTexts.Format("LiddedBox.Host.LockBlocked.Wall", cell));
                            return;
                        }
                        var lid = LiddedBoxTemplateDefinition.LockId(cell);
                        // The width is used when part.ax is "x", otherwise the depth; the lock is
                        // staged only when its current value differs.
                        var prior = LiddedBoxParameterResolver.E(values, "part.ax") == "x" ? newCell.Width : newCell.Depth;
                        if (LiddedBoxParameterResolver.N(values, lid) != prior)
                            updates[lid] = new TemplateNumberValue(prior);
                    }
                    break;
            }
            // A last wait covers cases that never awaited, and nothing is written if the step went
            // stale meanwhile.
            if (!await MakeLiddedBoxReady(session, generation) || !LiddedBoxFieldCurrent(session, generation)) return;
            if (updates.Count > 0) SetLiddedBoxValues(updates);
            var admitted = LiddedBoxValues();
            KeepLiddedBoxContext(admitted);
            // The stored prior input includes the staged follow-on values, not only the clicked
            // field.
            _lidPriorInput = admitted;
            vm.RefreshResolution();
            if (field.StartsWith("txt.", StringComparison.Ordinal))
                RefreshLiddedBoxFontFields(vm);
            ScheduleLiddedBoxBuild();
        }
        finally
        {
            // This runs on every path, including refusals, stale returns and exceptions. It drops
            // the queue entry, releases any later step waiting on this one, and releases the hold.
            _lidQueuedSteps.RemoveAll(x => ReferenceEquals(x.Item1, token));
            done?.TrySetResult();
            session.ReleaseStep(hold);
        }

        // Earlier steps and the prior commit finish first; the step then goes on only while it
        // is still current.
        async Task<bool> MakeLiddedBoxReady(TemplateEditSession<CadPartSetTemplateInstance> edit, long stepGeneration)
        {
            // ConfigureAwait(true) resumes on the captured context, so the step continues where it
            // may touch panel and session state.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return LiddedBoxFieldCurrent(edit, stepGeneration);
        }

        bool LiddedBoxFieldCurrent(TemplateEditSession<CadPartSetTemplateInstance> edit, long stepGeneration) =>
            !IsStaleLiddedBoxRequest(edit, vm, stepGeneration);

        // Only values that differ from the panel's current ones are staged.
        void StageLiddedBoxUpdates(IReadOnlyDictionary<string, TemplateParameterValue> next,
            Dictionary<string, TemplateParameterValue> staged)
        {
            // Values are compared with the panel at staging time. For example, if next holds lid X
            // and the panel already shows X, lid is left out of the updates.
            var current = LiddedBoxValues();
            foreach (var (key, value) in next)
            {
                if (!current.TryGetValue(key, out var now) || !Equals(now, value))
                    staged[key] = value;
            }
        }
    }

    private async Task RefuseLiddedBoxStepAsync(TemplateSettingsViewModel vm, string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before, Func<string> reason)
    {
        // Task.Yield lets the current handler return before the field is restored; a panel that
        // was replaced in the meantime is left alone.
        await Task.Yield();
        if (!ReferenceEquals(vm, _lidPanel)) return;
        RestoreLiddedBoxField(field, before);
        // The reason is passed as a function, so the status and _lidNote produce the localized
        // text when they use it.
        vm.SetLocalizedStatus(reason);
        _lidNote = reason;
    }

    private void RestoreLiddedBoxField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var session = _lidEdit;
        // Without a session, or with no prior value for the field, nothing is restored.
        if (session is null || !before.TryGetValue(field, out var prior)) return;
        SetLiddedBoxValues(new Dictionary<string, TemplateParameterValue> { [field] = prior });
        // After the prior value is written back, the session resolves that field's draft and the
        // prior input is refreshed to match the restored panel.
        session.ResolveDraft(field);
        _lidPriorInput = LiddedBoxValues();
        ScheduleLiddedBoxBuild();
    }

    /// The draft values, with the committed ref kind put in when it differs from the drafted one.
    private static IReadOnlyDictionary<string, TemplateParameterValue> LiddedBoxModelInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue>? committed)
    {
        // Example: committed refKind A and drafted refKind B give a copy of the draft holding A.
        // When either side lacks refKind or both match, the draft dictionary itself is returned.
        if (committed is null || !committed.TryGetValue("refKind", out var refs)
            || !values.TryGetValue("refKind", out var drafted) || Equals(refs, drafted))
            return values;
        var input = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        input["refKind"] = refs;
        return input;
    }

    private async Task<string?> AskLiddedBoxAsync(
        string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Token, string Label, string Role)> options,
        IEnumerable<DeskPlateLine>? details = null)
    {
        // Each dialog takes a new serial and cancels any pending _lidDelay. Only the newest serial
        // clears the confirm state, so an older dialog closing late leaves a newer one's flags
        // alone.
        var serial = ++_lidConfirmSerial;
        _lidConfirming = true;
        _lidDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, null, true, null);
        _lidConfirmTask = ask;
        try { return await ask; }
        finally { EndLiddedBoxConfirm(serial); }
    }

    private void EndLiddedBoxConfirm(long serial)
    {
        if (serial != _lidConfirmSerial) return;
        _lidConfirming = false;
        _lidConfirmTask = null;
        // Closing a dialog schedules a build only when the edit has settled: session and panel
        // exist, there are no draft errors or deferred drafts, the queue is idle, and the state is
        // Draft or Stale.
        var settled = _lidEdit is { } v && _lidPanel is not null
            && v.DraftErrors.Count == 0 && _lidDeferredDrafts.Count == 0 && !LiddedBoxQueueBusy
            && v.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (settled) ScheduleLiddedBoxBuild();
    }

    /// Each line's caption and its native value text.
    private List<DeskPlateLine> LiddedBoxSwitchDetails(string kind, LiddedBoxSwitch change)
        => change.Lines.Select((line, index) => new DeskPlateLine(
            CadTexts["LiddedBox.Host.Change." + line.Code], LiddedBoxSwitchLineText(line),
            "Design.LiddedBox." + kind + "Change." + index + "." + line.Code)).ToList();

    private async Task<bool> ConfirmLiddedBoxSwitchAsync(string kind, LiddedBoxSwitch change, string from, string to)
    {
        // Keys come from kind; for example, "Lid" reads "LiddedBox.LidChange.Title". The dialog
        // offers only the "switch" button, so a dismissal or any other answer returns false.
        var title = CadTexts["LiddedBox." + kind + "Change.Title"];
        var body = CadTexts.Format("LiddedBox." + kind + "Change.Body", _lidName, from, to);
        var pick = await AskLiddedBoxAsync(title, body, "switch",
            CadTexts["LiddedBox." + kind + "Change.Confirm"],
            [], LiddedBoxSwitchDetails(kind, change));
        return pick == "switch";
    }

}
