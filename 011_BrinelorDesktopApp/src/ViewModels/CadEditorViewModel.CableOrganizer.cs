using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// The cable organizer: a slot's diameter mode, wire entry and mount are switched
// with confirmation, and its wire count grows or shrinks with guarded route
// preservation.
public sealed partial class CadEditorViewModel
{

    // The review text of the last attempted field is remembered until the
    // next one replaces it.
    private Func<string>? _clipNote;
    private Func<string>? _clipRefusal;
    private Dictionary<string, TemplateParameterValue>? _clipPriorInput;
    private Task? _clipStepQueue;
    private bool _clipLastStepStructural;
    // Each queued step holds the edit under a distinct key; serials only ever
    // increase, so a dropped step's key can never be released by a later one.
    private long _clipHoldSerial;
    private bool _clipUpdating;

    private void SetCableOrganizerValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While this flag is set, field-change handlers return at once, so values written here
        // never start a step of their own.
        _clipUpdating = true;
        try
        {
            foreach (var (id, value) in values)
            {
                // Ids the panel has no field for are skipped silently.
                if (!_clipPanel!.Fields.TryGetValue(id, out var field))
                    continue;

                var parameter = field.Parameter;
                switch (value)
                {
                    // Each case writes only when the value differs, so an unchanged field raises
                    // no change notification.
                    case TemplateNumberValue number when parameter.NumericValue != number.Value:
                        parameter.NumericValue = number.Value;
                        break;
                    case TemplateIntegerValue integer when parameter.NumericValue != integer.Value:
                        parameter.NumericValue = integer.Value;
                        break;
                    case TemplateTextValue text when parameter.TextValue != text.Value:
                        parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue choice when parameter.SelectedOption != choice.Value:
                        parameter.SelectedOption = choice.Value;
                        break;
                    case TemplateBooleanValue boolean when parameter.BooleanValue != boolean.Value:
                        parameter.BooleanValue = boolean.Value;
                        break;
                }
            }
        }
        finally
        {
            _clipUpdating = false;
        }

        // Runs after the flag is cleared, and once for the whole batch rather than once per field.
        _clipPanel!.RefreshResolution();
    }

    private void CableOrganizerFieldChanged(object? sender, string field)
    {
        // Programmatic writes, and a panel or edit that is gone, start no step.
        if (_clipUpdating || _clipEdit is null || _clipPanel is null)
            return;

        // A count change that grows the wire count fills the new slots' route
        // values from the values as they stood before the click.
        if (field == "n" && _clipPriorInput is not null)
        {
            var values = CableOrganizerValues();
            // The count before the click, including changes from steps still queued, is compared
            // with the count now shown.
            var before = CableOrganizerInputBeforeClick(values);
            int from = CableOrganizerRoutes.Count(before);
            int to = CableOrganizerRoutes.Count(values);
            if (to > from)
            {
                // New slots go in after the current slot, kept within 1..from. For example,
                // growing from 3 to 5 routes adds 2 slots, and only the route keys of slots 4 and
                // 5 are written back.
                var grown = CableOrganizerRoutes.Insert(
                    before, from, Math.Clamp(_clipSlot, 1, from), to - from, _session.NextCableOrganizerRouteId);
                // A null result leaves the new slots' values as they are.
                if (grown is not null)
                    SetCableOrganizerValues(grown.Where(p => p.Key.StartsWith('r') &&
                        CableOrganizerParameterResolver.SlotOf(p.Key) > from)
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
            }
        }

        // Not awaited. The handler reports the expected exception types itself.
        _ = HandleCableOrganizerFieldChangedAsync(field);
    }

    // A step whose prior values were captured elsewhere is judged against those.
    private void CableOrganizerStepChanged(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_clipUpdating || _clipEdit is null || _clipPanel is null)
            return;

        // The step is judged against the values given by the caller, not against the remembered
        // baseline.
        _ = HandleCableOrganizerFieldChangedAsync(field, before);
    }

    private async Task HandleCableOrganizerFieldChangedAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleCableOrganizerFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become a panel status. Any other exception still faults
            // the discarded task.
            _clipPanel?.SetFailureStatus(ex, false);
        }
    }

    // Fields whose change may ask for confirmation first.
    private static bool CableOrganizerSwitchMayConfirm(string field) => field is
        "dmode" or
        "entry" or
        "mount" or
        "lenMode" or
        "mpos" or
        "n";

    /// <summary>A field whose change reshapes or rebounds the organizer.</summary>
    private static bool IsCableOrganizerStructuralField(string field) => field is
        "dmode" or
        "entry" or
        "mount" or
        "expr" or
        "mpos" or
        "lenMode" or
        "pad.on" or
        "routes" or
        "n" or
        "correction" ||
        field.EndsWith(".conn.on", StringComparison.Ordinal);

    /// <summary>The values as they stood before this click began.</summary>
    private Dictionary<string, TemplateParameterValue> CableOrganizerInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // With no baseline recorded yet, the current values serve as the baseline.
        var baseline = _clipPriorInput ?? values;
        // With nothing queued, the baseline itself is returned, not a copy.
        if (_clipQueuedSteps.Count == 0)
            return baseline;

        // Steps still queued have already changed values that the baseline
        // does not show yet: each one's changes are laid over it in queue order.
        var merged = new Dictionary<string, TemplateParameterValue>(baseline, StringComparer.Ordinal);
        // Later queued steps overwrite earlier ones for the same id, because they are applied in
        // queue order.
        foreach (var (_, _, _, pending) in _clipQueuedSteps)
            foreach (var (id, value) in pending)
                merged[id] = value;
        return merged;
    }

    // The values a step changes, before and after it. A route-count or
    // correction step may change every field, so all of them are compared;
    // any other step records its own field only.
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> Changes) CableOrganizerStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var outputs = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var ids = field is "routes" or "correction" or "n"
            ? (IEnumerable<string>)values.Keys : [field];
        foreach (var id in ids)
        {
            if (before.TryGetValue(id, out var oldValue) &&
                values.TryGetValue(id, out var newValue) &&
                (id == field || !Equals(oldValue, newValue)))
            {
                outputs[id] = oldValue;
                changes[id] = newValue;
            }
        }

        return (outputs, changes);
    }

    private bool CableOrganizerQueueBusy =>
        _clipQueuedSteps.Count > 0 || _clipStepQueue is { IsCompleted: false };

    // A step waits while earlier ones are still queued or running, or when the
    // last step was structural and the edit still needs the values before this
    // step committed first.
    private bool CableOrganizerStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        CableOrganizerQueueBusy || _clipLastStepStructural && NeedsCableOrganizerPriorCommit(edit, before);

    private async Task HandleCableOrganizerFieldCoreAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        if (_clipUpdating || _clipEdit is not { } edit || _clipPanel is not { } vm)
            return;

        // A refusal from an earlier step does not carry over to this one.
        _clipRefusal = null;
        var values = CableOrganizerValues();
        // The caller's values are copied so that later merging cannot change the caller's
        // dictionary.
        var before = clickBefore is not null
            ? new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal)
            : CableOrganizerInputBeforeClick(values);
        _clipLastFieldGroup = CableOrganizerFieldGroup(field, _clipLastFieldGroup);
        bool structural = IsCableOrganizerStructuralField(field);
        // On an applied edit, a structural or waiting step is queued when it
        // reshapes the routes or actually changes its own field.
        bool queued = edit.IsApplied && (structural || CableOrganizerStepPending(edit, before)) &&
            (field is "correction" or "routes" ||
             before.TryGetValue(field, out var oldValue) && !Equals(oldValue, values[field]));
        // The step captures whatever was last in the queue before it replaces the queue tail with
        // its own task.
        var earlier = queued ? _clipStepQueue : null;
        // A step that lands after this one waits for it to end.
        var done = queued ? new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // An identity object, so this step's queue entry can be removed by reference.
        var token = new object();
        // Every queued step holds the edit until it ends.
        var hold = $"{field}#{unchecked(++_clipHoldSerial)}";
        var generation = _clipQueueGeneration;
        if (done is not null)
        {
            _clipStepQueue = done.Task;
            var (outputs, changes) = CableOrganizerStepChanges(field, before, values);
            // A step that changes nothing adds no entry to the queue, but it still holds the edit.
            if (outputs.Count > 0)
                _clipQueuedSteps.Add((token, field, outputs, changes));
            edit.HoldStep(hold);
        }

        // A prior commit with the before-values starts only when no earlier step is still running.
        var priorCommit = queued && earlier is not { IsCompleted: false } &&
            NeedsCableOrganizerPriorCommit(edit, before)
            ? RebuildCableOrganizerAsync(before) : null;

        bool registered = false;
        try
        {
            // Fields that may ask for confirmation wait for login after the dialog instead of
            // before it.
            if (!CableOrganizerSwitchMayConfirm(field) && !await WaitLoggedInAsync())
                return;

            var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                // When the foreground check fails, no case matches and the switch does nothing for
                // this field.
                case "dmode" when CableOrganizerForegroundCurrent():
                {
                    var change = CableOrganizerParameterResolver.SwitchDiameterMode(
                        CableOrganizerValues(),
                        CableOrganizerParameterResolver.E(values, "dmode"));
                    var choice = await AskCableOrganizerDModeAsync(change);
                    if (!await WaitLoggedInAsync())
                        return;

                    // A choice that matches no option, such as a dismissed dialog, counts as no
                    // pick.
                    var picked = change.Options.FirstOrDefault(o => o.Code == choice);
                    // No option picked: the field goes back to its value
                    // before the click.
                    if (picked is null)
                    {
                        // When the queue has gone stale, the restore is skipped so that newer
                        // values are not overwritten.
                        if (!CableOrganizerQueueStale())
                            await RestoreCableOrganizerFieldAsync(field, before);
                        return;
                    }

                    if (CableOrganizerQueueStale())
                        return;

                    CableOrganizerApplyOptionChange(picked.Values, changes);
                    _clipNote = () => CadTexts.Format("CableOrganizer.DiameterMode.ReviewNote",
                        CableOrganizerChoiceName("dmode", picked.Code));
                    break;
                }
                case "entry" when CableOrganizerForegroundCurrent():
                {
                    var oldEntry = CableOrganizerParameterResolver.E(values, "entry");
                    var change = CableOrganizerParameterResolver.SwitchEntry(
                        CableOrganizerValues(), oldEntry);
                    var choice = await AskCableOrganizerAsync(
                        CadTexts.Format("CableOrganizer.EntryChange.Title",
                            CableOrganizerChoiceName("entry", oldEntry)),
                        CadTexts.Format("CableOrganizer.EntryChange.Body", _clipName),
                        "confirm", CadTexts["CableOrganizer.Switch.Confirm"], [],
                        CableOrganizerEntryDetails(change));
                    bool confirmed = choice == "confirm";
                    if (!await WaitLoggedInAsync())
                        return;

                    // Keeping the current setting commits nothing: the field
                    // goes back to its value before the click.
                    if (!confirmed)
                    {
                        if (!CableOrganizerQueueStale())
                            await RestoreCableOrganizerFieldAsync(field, before);
                        return;
                    }

                    if (CableOrganizerQueueStale())
                        return;

                    CableOrganizerApplyOptionChange(change.Values, changes);
                    break;
                }
                case "mount" when CableOrganizerForegroundCurrent():
                {
                    var oldMount = CableOrganizerParameterResolver.E(values, "mount");
                    var change = CableOrganizerParameterResolver.SwitchMount(
                        CableOrganizerValues(), oldMount);
                    var choice = await AskCableOrganizerAsync(
                        CadTexts.Format("CableOrganizer.MountChange.Title",
                            CableOrganizerChoiceName("mount", oldMount)),
                        CadTexts.Format("CableOrganizer.MountChange.Body", _clipName),
                        "confirm", CadTexts["CableOrganizer.Switch.Confirm"], [],
                        CableOrganizerMountDetails(change, CableOrganizerValues()));
                    bool confirmed = choice == "confirm";
                    if (!await WaitLoggedInAsync())
                        return;

                    // Keeping the current setting commits nothing: the field
                    // goes back to its value before the click.
                    if (!confirmed)
                    {
                        if (!CableOrganizerQueueStale())
                            await RestoreCableOrganizerFieldAsync(field, before);
                        return;
                    }

                    if (CableOrganizerQueueStale())
                        return;

                    CableOrganizerApplyOptionChange(change.Values, changes);
                    break;
                }
                case "lenMode" or
                    "mpos"
                    when CableOrganizerForegroundCurrent():
                {
                    // The current value is passed along, so the resolver can switch the basis away
                    // from it.
                    var currentValue = CableOrganizerParameterResolver.E(values, field);
                    var change = CableOrganizerParameterResolver.SwitchBasis(
                        CableOrganizerValues(), field, currentValue);
                    // An invalid draft is refused before any dialog is shown.
                    if (change.DraftInvalid)
                    {
                        await RefuseCableOrganizerStepAsync(vm, field, before,
                            () => CadTexts["CableOrganizer.Basis.InvalidDraft"]);
                        return;
                    }

                    if (change.Blocked)
                    {
                        // The blocked dialog only informs the user: it has no confirm option, and
                        // the step is refused afterwards.
                        await AskCableOrganizerAsync(
                            CadTexts.Format("CableOrganizer.Basis.BlockedTitle",
                                CableOrganizerBasisTitle(field, currentValue)),
                            CableOrganizerBasisBlockedBody(change), "", "", [],
                            CableOrganizerBasisBlockedLines(change),
                            cancel: CadTexts["CableOrganizer.Basis.Close"]);
                        if (CableOrganizerQueueStale())
                            return;

                        await RefuseCableOrganizerStepAsync(vm, field, before,
                            () => CadTexts["CableOrganizer.Basis.Blocked"]);
                        return;
                    }

                    if (!await WaitLoggedInAsync() || CableOrganizerQueueStale())
                        return;

                    CableOrganizerApplyOptionChange(change.Values, changes);
                    _clipNote = () => CadTexts["CableOrganizer.Basis.Applied"];
                    break;
                }
                case "n" when CableOrganizerForegroundCurrent():
                {
                    int oldCount = CableOrganizerRoutes.Count(before);
                    int newCount = CableOrganizerRoutes.Count(values);
                    if (newCount < oldCount)
                    {
                        // For example, going from 5 routes to 3 removes slots 4 and 5.
                        var removed = Enumerable.Range(newCount + 1, oldCount - newCount).ToArray();
                        // Removing slots that hold their own settings asks first (the CadEditorViewModel.BookmarkSvgAdopt.cs route
                        // delete check); a refused request puts the old count back.
                        if (removed.Any(slot => CableOrganizerRoutes.HasOwnSettings(before, slot)) &&
                            !await ConfirmCableOrganizerRouteDeleteAsync(before, removed))
                        {
                            // Login and staleness are rechecked after the dialog, because the
                            // state may have moved while it was open.
                            if (!await WaitLoggedInAsync() || CableOrganizerQueueStale())
                                return;

                            await RestoreCableOrganizerFieldAsync(field, before);
                            return;
                        }

                        if (!await WaitLoggedInAsync() || CableOrganizerQueueStale())
                            return;

                        CableOrganizerApplyOptionChange(
                            CableOrganizerRoutes.Remove(CableOrganizerValues(), removed),
                            changes);
                        // Keeps the selected slot within the smaller count.
                        _clipSlot = Math.Min(_clipSlot, newCount);
                    }
                    else if (!await WaitLoggedInAsync() || CableOrganizerQueueStale())
                        return;

                    _clipNote = () => CadTexts["CableOrganizer.WireCount.Applied"];
                    break;
                }
                case "expr" when CableOrganizerForegroundCurrent():
                    _clipNote = () => CadTexts["CableOrganizer.Expression.Applied"];
                    break;
            }

            // A slot's own diameter or end edit marks that slot as its own
            // under the mixed diameter mode.
            if ((field is "eq.d" ||
                (CableOrganizerParameterResolver.SlotOf(field) > 0 && field.EndsWith(".d", StringComparison.Ordinal)))
                && CableOrganizerForegroundCurrent())
            {
                // The paired id swaps the trailing "d" for "D". For example, "r2.d" pairs with
                // "r2.D", and "eq.d" pairs with "eq.D".
                var parameter = field[..^1] + "D";
                // Under the "dd" expression the paired value keeps its
                // distance from the edited one.
                if (CableOrganizerParameterResolver.E(values, "expr") == "dd")
                    changes[parameter] = new TemplateNumberValue(
                        CableOrganizerParameterResolver.N(values, field) +
                        (CableOrganizerParameterResolver.N(before, parameter) -
                         CableOrganizerParameterResolver.N(before, field)));
                // Own-marking applies only under the mixed mode, and only to numbered slots.
                MarkCableOrganizerOwn(values, field, changes);
            }
            else if (CableOrganizerParameterResolver.SlotOf(field) > 0 &&
                field[3..] is "D" or "wo" or "wn" && CableOrganizerForegroundCurrent())
            {
                MarkCableOrganizerOwn(values, field, changes);
            }

            // Nothing is written when the user is no longer logged in or a newer step has made
            // this one stale.
            if (await WaitLoggedInAsync() && !CableOrganizerQueueStale())
            {
                // The changes are written with notifications suppressed, so they cannot start new
                // steps.
                if (changes.Count > 0)
                    SetCableOrganizerValues(changes);
                // The values now shown become the next click's baseline.
                _clipPriorInput = CableOrganizerValues();
                vm.RefreshResolution();
                RefreshCableOrganizerPanel();
                ScheduleCableOrganizerBuild();
            }
        }
        finally
        {
            // However the step ends, it leaves the queue, lets the steps
            // behind it go on and releases its hold on the edit.
            _clipQueuedSteps.RemoveAll(step => ReferenceEquals(step.Item1, token));
            done?.TrySetResult();
            // The release is unconditional, even for a step that was never queued.
            edit.ReleaseStep(hold);
        }

        // Waiting on the predecessors happens once per call. Later calls only recheck staleness.
        async Task<bool> WaitLoggedInAsync()
        {
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !CableOrganizerQueueStale();
        }

        // The step is stale once the session or panel is replaced or the queue generation moves on.
        bool CableOrganizerQueueStale()
            => !ReferenceEquals(_clipEdit, edit) || !ReferenceEquals(_clipPanel, vm)
                || _clipQueueGeneration != generation;

        // The clicked field really moved from its value before the click.
        bool CableOrganizerForegroundCurrent()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);

        // Every value of the option that differs from the panel's goes into the changes.
        void CableOrganizerApplyOptionChange(IReadOnlyDictionary<string, TemplateParameterValue>? option,
            Dictionary<string, TemplateParameterValue> changes)
        {
            foreach (var (key, value) in option ?? new Dictionary<string, TemplateParameterValue>())
                if (!values.TryGetValue(key, out var current) || !Equals(current, value)) changes[key] = value;
        }
    }

    private static void MarkCableOrganizerOwn(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string field,
        Dictionary<string, TemplateParameterValue> updates)
    {
        int slot = CableOrganizerParameterResolver.SlotOf(field);
        if (slot > 0 && CableOrganizerParameterResolver.E(values, "dmode") == "mixed"
            && !CableOrganizerParameterResolver.B(values, CableOrganizerTemplateDefinition.SlotId(slot, "own")))
            updates[CableOrganizerTemplateDefinition.SlotId(slot, "own")] = new TemplateBooleanValue(true);
    }

    private async Task RefuseCableOrganizerStepAsync(
        TemplateSettingsViewModel vm, string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before, Func<string> reason)
    {
        // Yields before restoring, so the write does not happen inside the notification that
        // started the step.
        await Task.Yield();
        // The panel may have been replaced while waiting. In that case the refusal is dropped and
        // the new panel is left untouched.
        if (!ReferenceEquals(vm, _clipPanel))
            return;

        RestoreCableOrganizerField(field, before);
        vm.SetLocalizedStatus(reason);
        // The reason is kept so that it can be shown again later.
        _clipRefusal = reason;
    }

    private async Task RestoreCableOrganizerFieldAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // The restore must not run inside any change notification.
        await Task.Yield();
        RestoreCableOrganizerField(field, before);
    }
}
