using System.Buffers;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using PriraFen.Modeling;
using PriraFen.Core;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Delay before a scheduled build; a confirmation dialog cancels it so no build starts against
    /// a paused step.
    /// </summary>
    private CancellationTokenSource? _hstDelay;
    /// <summary>
    /// Tail of the queued step chain: each queued step puts its own completion here and waits on
    /// the tail it replaced, so steps run in click order.
    /// </summary>
    private Task? _hstStepQueue;
    private bool _hstLastStepStructural;
    /// <summary>
    /// Makes every hold name unique, e.g. the third hold taken on "shape" is "shape#3", so two
    /// steps on one field never release each other's hold.
    /// </summary>
    private long _hstHoldSerial;
    private bool _hstUpdating;
    // True while a confirmation dialog waits for a choice.
    private bool _hstConfirming;
    /// <summary>
    /// Guards <see cref="EndHandStampConfirm"/> against the awaiting field's
    /// own <c>finally</c> running after a newer ask has started: continuations
    /// are not ordered against synchronous code, and clearing shared state then
    /// would reopen a build that the newer dialog requires to stay closed.
    /// </summary>
    private long _hstConfirmSerial;
    private (string Hash, Func<string> Note)? _hstSwitchDraftNote;
    /// <summary>
    /// Values as last applied by a step; they serve as the before-click baseline when a change
    /// event carries none of its own.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _hstPriorInput;

    internal Task StartHandStampWithValuesAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default) =>
        StartHandStampCoreAsync(values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), null, token);

    /// <summary>
    /// Starts a hand stamp session (new or reopened) through <see cref="BeginHandStampAsync"/>
    /// (CadEditorViewModel.StartHandStampHeadphoneStand.cs), the start core this part builds.
    /// </summary>
    private Task StartHandStampCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token,
        string? role = null) =>
        BeginHandStampAsync(initial, role, existing, token);

    private Dictionary<string, TemplateParameterValue> HandStampValues() =>
        _hstPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private Dictionary<string, string> HandStampRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without a session or panel there are no drafts to keep, so the result is empty.
        if (_hstEdit is not { } edit || _hstPanel is not { } panel)
        {
            return raw;
        }
        // Only fields with draft errors keep their raw text, which is the unparsed input that the
        // typed value cannot hold.
        foreach (var key in edit.DraftErrors.Keys)
        {
            if (panel.Fields.TryGetValue(key, out var row) && row.RawDraftText is { } text)
            {
                raw[key] = text;
            }
        }
        return raw;
    }

    private void SetHandStampValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Suppresses the change handlers while values are written back; the finally block resets
        // the flag even if a setter throws.
        _hstUpdating = true;
        try
        {
        foreach (var (field, value) in values)
        {
            if (!_hstPanel!.Fields.TryGetValue(field, out var row))
            {
                continue;
            }

            var parameter = row.Parameter;
            switch (value)
            {
                case TemplateNumberValue number:
                    // Each setter runs only when the value differs, so unchanged fields raise no
                    // change notifications.
                    if (parameter.NumericValue != number.Value)
                    {
                        parameter.NumericValue = number.Value;
                    }
                    break;
                case TemplateIntegerValue integer:
                    if (parameter.NumericValue != integer.Value)
                    {
                        parameter.NumericValue = integer.Value;
                    }
                    break;
                case TemplateTextValue text:
                    if (parameter.TextValue != text.Value)
                    {
                        parameter.TextValue = text.Value;
                    }
                    break;
                case TemplateEnumValue option:
                    if (parameter.SelectedOption != option.Value)
                    {
                        parameter.SelectedOption = option.Value;
                    }
                    break;
                case TemplateBooleanValue flag:
                    if (parameter.BooleanValue != flag.Value)
                    {
                        parameter.BooleanValue = flag.Value;
                    }
                    break;
            }
        }
        }
        finally
        {
            _hstUpdating = false;
        }
        // Resolution and rebase run after the flag is cleared, so any work they trigger is handled
        // normally.
        _hstPanel!.RefreshResolution();
        RebaseHandStamp2DIfClean();
    }

    private void HandStampFieldChanged(object? sender, string field)
    {
        if (_hstUpdating || _hstEdit == null || _hstPanel == null)
        {
            return;
        }
        // Not awaited; the wrapper turns the listed exception types into a failure status on the
        // panel.
        _ = HandleHandStampFieldChangedAsync(field);
    }

    private void HandStampStepChanged(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_hstUpdating || _hstEdit == null || _hstPanel == null)
        {
            return;
        }
        _ = HandleHandStampFieldChangedAsync(field, before);
    }

    private async Task HandleHandStampFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleHandStampFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _hstPanel?.SetFailureStatus(exception, false);
        }
    }

    private static bool HandStampSwitchMayConfirm(string field) => HandStampSwitchFields.Contains(field);

    /// <summary>
    /// A field whose change may alter the part set's shape itself, so while an
    /// unseen change is pending the whole draft goes into one change.
    /// </summary>
    internal static bool IsHandStampStructuralField(string field) =>
        HandStampSwitchFields.Contains(field) || field switch
        {
            "blank" => true,
            "t1.al" or "t2.al" => true,
            "shape" or "adopt" or "t1.f" or "t2.f" => true,
            "preset" or "ob.use" or "ob.src" => true,
            "hn.use" => true,
            "tr.use" => true,
            "pp.use" or "pp.src" => true,
            // changes the build output toolpath (not a preview), so structural to queue
            "pr.mat" => true,
            "import" or "tr.keep" => true,
            "graphic" or "content" => true,
            "out.pose" => true,
            "evidence" or "correction" => true,
            _ => false
        };

    /// <summary>
    /// A field that a vanished selection can no longer be applied to — one
    /// multi-valued occurrence per field, with its own controller. Switching one of
    /// these off must clear the whole non-applicable selection, not just one entry
    /// and not start over blank.
    /// </summary>
    private static bool IsHandStampMultiField(string field) => field is
        "correction" or "evidence" or
        "preset" or "import" or "graphic" or "content"
        or "shape" or "adopt";

    // What the values read at the switch click were. An earlier queued step
    // resolves their original change before the switch commits, so only the part
    // of the draft that predates the click still belongs to the switch — never the
    // earlier change itself (that would put the same occurrence in two changes:
    // one inside and one outside the holds).
    private Dictionary<string, TemplateParameterValue> HandStampInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Falls back to the current values when no step has applied any yet.
        var click = _hstPriorInput ?? values;
        // With nothing queued, the click baseline stands unchanged.
        if (_hstQueuedSteps.Count == 0)
        {
            return click;
        }
        var live = new Dictionary<string, TemplateParameterValue>(click, StringComparer.Ordinal);
        // Queued steps are laid over the baseline in queue order, so a later step's value for a
        // key wins.
        foreach (var step in _hstQueuedSteps)
        {
            foreach (var (key, value) in step.Values)
            {
                live[key] = value;
            }
        }
        return live;
    }

    // Commit-resolve-rebuild chain state. The host's gate covers the edit and the
    // build of one change; between changes there is a gap where a second change
    // must not slip in. While anything is pending — a step awaiting the host turn,
    // or a structural change waiting for the previous build to finish before its
    // prior commit becomes resolvable — plain fields wait too.
    private bool HandStampQueueBusy =>
        _hstQueuedSteps.Count > 0 || _hstStepQueue is { IsCompleted: false };

    private bool HandStampStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        HandStampQueueBusy ||
        (_hstLastStepStructural && NeedsHandStampPriorCommit(edit, before));

    /// <summary>
    /// Changes that belong to one pending commit — its draft entries with the
    /// values they had before and the values they have now.
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> Before,
                    Dictionary<string, TemplateParameterValue> Values)
        HandStampStepChanges(
            string field,
            IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var changesBefore =
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var changesNow =
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // For an optional base, the base and its set id are recorded together so they never land
        // in separate changes.
        string dependent = HandStampTemplateDefinition.BaseOf(field);
        IEnumerable<string> keys = IsHandStampMultiField(field)
            ? values.Keys
            : HandStampTemplateDefinition.IsOptional(dependent)
                ? [dependent, HandStampTemplateDefinition.SetId(dependent)]
                : [field];
        foreach (var key in keys)
        {
            if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var now) &&
                (key == field || !Equals(old, now)))
            {
                changesBefore[key] = old;
                changesNow[key] = now;
            }
        }
        return (changesBefore, changesNow);
    }

    private async Task HandleHandStampFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // The host that edited this value may have been discarded; the panel
        // rejects a commit from it, so there is nothing to do here.
        if (_hstUpdating || _hstEdit is not { } edit || _hstPanel is not { } vm)
        {
            return;
        }

        var values = HandStampValues();
        var before = clickBefore is null
            ? HandStampInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        string draftField = HandStampTemplateDefinition.BaseOf(field);
        _hstLastFieldGroup = HandStampFieldGroup(draftField, _hstLastFieldGroup);
        bool structural = IsHandStampStructuralField(field);
        // A step is queued only once the session is applied and the change is structural or
        // something is pending, and only if the field's value actually moved, except for
        // multi-valued fields, which always queue.
        bool queued = edit.IsApplied && (structural || HandStampStepPending(edit, before)) &&
            // A multi-valued occurrence waits the same way; the resulting hand is
            // what distinguishes no selection from the occurrence's own default.
            (IsHandStampMultiField(field) ||
                (before.TryGetValue(field, out var was) && !Equals(was, values[field])));
        var earlier = queued ? _hstStepQueue : null;
        // Continuations run asynchronously, so completing this step in the finally block never
        // runs the next step inline inside this frame.
        TaskCompletionSource? done = queued ? new(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        var token = new object();
        var hold = $"{field}#{++_hstHoldSerial}";
        var generation = _hstQueueGeneration;
        if (done != null)
        {
            // The tail is replaced before any await, so a change arriving while this step waits
            // chains behind it.
            _hstStepQueue = done.Task;
            // The step's own change leaves with it, so a busy switch complete
            // over both cannot restore an edit rolled away later.
            var (changesBefore, changesNow) =
                HandStampStepChanges(field, before, values);
            if (changesBefore.Count > 0)
            {
                _hstQueuedSteps.Add((token, field, changesBefore, changesNow));
            }
            // The hold keeps the host from settling this change until the release in the finally
            // block.
            edit.HoldStep(hold);
        }
        // Its input commit (and the last queued step's, which an intervening plain
        // change rebases into) must settle before the preview build so the
        // resulting changes leave at once. It runs outside the holds: inside them
        // the gate would wait for releases that only follow this step.
        Task? priorCommit = queued &&
            (earlier is null || earlier.IsCompleted) &&
            NeedsHandStampPriorCommit(edit, before)
            ? RebuildHandStampAsync(before, null)
            : null;
        bool registered = false;
        try
        {
            // Switch fields skip this wait so their dialog opens immediately; they wait after the
            // answer instead.
            if (!HandStampSwitchMayConfirm(field) &&
                !await WaitForHandStampInputCommitAsync(priorCommit, earlier, edit, token, before))
            {
                return;
            }
            Func<string>? draftNote = null;

            // Leaving a content-bearing selection needs the artist's say-so: the
            // switch means dropping the content, which has to be a decision rather
            // than a side effect.
            if (HandStampSwitchMayConfirm(field) && HandStampSwitchChanged(field, before, values))
            {
                var prior = before;
                var to = HandStampSwitchValue(values, field);
                var plan = await HandStampSwitchPlanAsync(prior, field, to);
                var confirmed = HandStampStale() ||
                    await AskHandStampAsync(
                        HandStampArgumentText(plan.Title),
                        CadTexts.Format("Design.HandStamp.Switch.Body", _hstName),
                        "confirm",
                        CadTexts.Format("Design.HandStamp.Switch.Confirm", HandStampSwitchName(field, to)),
                        [],
                        [.. plan.Lines.Select(HandStampDecisionLine)]) == "confirm";
                // The wait comes after the dialog for both answers, so a decline or a confirm is
                // only acted on once earlier commits have settled.
                if (!await WaitForHandStampInputCommitAsync(priorCommit, earlier, edit, token, before))
                {
                    return;
                }
                if (!confirmed)
                {
                    // The step's build can still be running when the dialog is
                    // declined, so the restore settles behind it.
                    if (!HandStampStale())
                    {
                        await RestoreHandStampFieldAsync(field, before);
                    }
                    return;
                }
                if (HandStampStale())
                {
                    return;
                }
                if (field is "o.src" or "i.src")
                {
                    InvalidateHandStampImport();
                }
                // Map values were left out of the reset; the template values have no map kind, so
                // every draft value is written back into the panel.
                var reset = plan.Draft;
                var changes = reset.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                if (changes.Count > 0)
                {
                    SetHandStampValues(changes);
                }
                var from = HandStampSwitchValue(prior, field);
                if (plan.Ok)
                {
                    _hstNote = () => CadTexts.Format("Design.HandStamp.Host.HandChanged", from, to);
                }
                else
                {
                    draftNote = () => CadTexts.Format("Design.HandStamp.Host.HandChangedUnavailable", from, to);
                }
            }
            else if (field is "pp.use" or "ob.use" or "hn.use" or "tr.use" &&
                HandStampSwitchChanged(field, before, values))
            {
                var switched = HandStampParameterResolver.UseSwitch(
                    field,
                    HandStampParameterResolver.Flag(values, field, false));
                var lines = switched.Item2;
                _hstNote = () => string.Join('\n', lines.Select(HandStampArgumentText));
            }
            if (!await WaitForHandStampInputCommitAsync(priorCommit, earlier, edit, token, before) || HandStampStale())
            {
                return;
            }
            // One apply for the prior and the built values together. The next
            // hold then reads the values applied here instead of re-reading the
            // draft.
            _hstPriorInput = HandStampValues();
            vm.RefreshResolution();
            RefreshHandStampPanel();
            ScheduleHandStampBuild();
            if (draftNote != null)
            {
                // The note is keyed by the hash of the values, so it applies only while the panel
                // still holds exactly these values.
                _hstSwitchDraftNote = (
                    CadTemplateInstance.Hash(HandStampValues()), draftNote);
                if (!vm.Resolution.IsValid)
                {
                    vm.AppendLocalizedStatus(draftNote);
                }
            }
        }
        finally
        {
            // The queued change is settled by its preview or final build once the
            // holds feed the controller; a busy structural step finds this entry
            // already gone and leaves the intervening plain edit within the one
            // atomic change.
            _hstQueuedSteps.RemoveAll(step => step.Token == token);
            // The queue tail completes before the hold is released, and both happen on every exit
            // path, including early returns.
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // A step is stale once its edit or panel was replaced or the queue was reset.
        bool HandStampStale() => !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)
            || generation != _hstQueueGeneration;

        // The earlier queued step and the prior input commit are awaited once; false when the
        // step went stale meanwhile.
        async Task<bool> WaitForHandStampInputCommitAsync(Task? commit, Task? previous,
            TemplateEditSession<CadPartSetTemplateInstance> stepEdit, object stepToken,
            IReadOnlyDictionary<string, TemplateParameterValue> stepBefore)
        {
            if (!registered)
            {
                registered = true;
                if (previous is not null) await previous.ConfigureAwait(true);
                if (commit is not null) await commit.ConfigureAwait(true);
            }
            return !HandStampStale();
        }

        // A switch only matters when the click really changed the field's value.
        static bool HandStampSwitchChanged(string switchField, IReadOnlyDictionary<string, TemplateParameterValue> prior,
            IReadOnlyDictionary<string, TemplateParameterValue> current)
            => !prior.TryGetValue(switchField, out var old) || !current.TryGetValue(switchField, out var now) || !Equals(old, now);
    }

    private static string HandStampSwitchValue(IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
    {
        if (!values.TryGetValue(field, out var value))
        {
            return "";
        }

        return value switch
        {
            TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            TemplateEnumValue option => option.Value,
            TemplateTextValue text => text.Value,
            _ => ""
        };
    }

    /// <summary>
    /// Put one field back into the control after yielding once.
    /// </summary>
    private async Task RestoreHandStampFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields once so the restore runs after the current continuation instead of inside it.
        await Task.Yield();
        RestoreHandStampField(field, before);
    }

    private void RestoreHandStampField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_hstEdit is not { } edit || _hstPanel == null || !before.TryGetValue(field, out var value))
        {
            return;
        }

        SetHandStampValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = value
        });
        // The restored field's draft is resolved, so it no longer counts as a pending edit.
        edit.ResolveDraft(HandStampTemplateDefinition.BaseOf(field));
        // The restored values become the baseline for the next change.
        _hstPriorInput = HandStampValues();
        if (edit.IsApplied)
        {
            // If the restored values equal the committed ones, the committed part set is kept and
            // no rebuild is scheduled.
            if (RestoreCommittedIfUnchanged(edit, HandStampValues(), edit.Committed?.Parameters))
            {
                UpdateHandStampEligibility();
                RefreshHandStampPanel();
                return;
            }
        }
        ScheduleHandStampBuild();
    }

    /// <summary>
    /// Ask a hand-settled confirmation inside the shell.
    /// </summary>
    private async Task<string> AskHandStampAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Key, string Label, string? Note)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each ask takes a new serial, so only the newest ask's completion may clear the shared
        // confirmation state.
        long serial = ++_hstConfirmSerial;
        _hstConfirming = true;
        // The dialog replaces a scheduled hand's own edit flow; the scheduled build
        // would otherwise start against the step that paused, so the delay is
        // cancelled.
        _hstDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(
            title,
            body,
            confirmKey,
            confirmText,
            options,
            details: details,
            cancel: cancel,
            confirmEnabled: confirmEnabled);
        // The running ask is kept so it can be found while the dialog is open.
        _hstConfirmTask = ask;
        try
        {
            return await ask;
        }
        finally
        {
            EndHandStampConfirm(serial);
        }
    }

    private void EndHandStampConfirm(long serial)
    {
        // An older ask finishing after a newer one started leaves the newer ask's state alone.
        if (serial != _hstConfirmSerial)
        {
            return;
        }
        // The gate closes itself once its waiting step runs — and may start
        // another ask in this very resume; clearing _hstConfirming then would
        // reopen a build the newer dialog still requires to stay closed.
        _hstConfirming = false;
        _hstConfirmTask = null;
        if (_hstEdit is not { } edit || _hstPanel is not { } vm)
        {
            return;
        }
        // While the last effect has neither applied nor been cancelled, the
        // committed part set must not be rebuilt.
        if (edit.DraftErrors.Count == 0 && _hstDeferredDrafts.Count == 0 && !HandStampQueueBusy && edit.State is
            TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied)
            {
                // Values equal to the committed ones show the same-input status instead of
                // rebuilding.
                if (RestoreCommittedIfUnchanged(edit, HandStampValues(), edit.Committed?.Parameters))
                {
                    vm.IsBuilding = false;
                    vm.SetStatusResource("Design.HandStamp.Host.SameInput", edit.Committed.ResultVersion);
                    UpdateHandStampEligibility();
                    RefreshHandStampPanel();
                    return;
                }
            }
            ScheduleHandStampBuild();
            return;
        }
        RefreshHandStampPanel();
    }
}
