/*
 * Turns each edit of a holiday-pendant settings field into a step of the template edit session. A
 * field change is read as contract values and compared with the input before the click. When the
 * session is applied and the field is structural, or earlier work is pending, the step is chained
 * behind the previous one through _hpdStepQueue and holds the session. Each step waits for earlier
 * work, re-checks the queue generation and the draft state, may ask to confirm a style switch,
 * then records the new prior input and schedules a build. _hpdUpdating marks programmatic writes
 * so field callbacks ignore them, and _hpdConfirmSerial pairs each dialog with its end handler.
 */
using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cancelled whenever a confirmation dialog opens.
    /// </summary>
    private CancellationTokenSource? _hpdDelay;
    /// <summary>
    /// Tail of the step chain: each queued step stores its own completion task here, and the next
    /// queued step awaits it.
    /// </summary>
    private Task? _hpdStepQueue;
    private bool _hpdLastStepStructural;
    /// <summary>
    /// Incremented atomically to make each hold name passed to HoldStep and ReleaseStep unique,
    /// e.g. "r.cap#7".
    /// </summary>
    private long _hpdHoldSerial;
    /// <summary>
    /// Captured by each step; if it differs when the step resumes, the step no longer counts as
    /// current and stops.
    /// </summary>
    private long _hpdQueueGeneration;
    private bool _hpdConfirming;
    /// <summary>
    /// Raised by each dialog so that only the most recent dialog's end handler resets
    /// _hpdConfirming and _hpdConfirmTask.
    /// </summary>
    private long _hpdConfirmSerial;
    private Task<string>? _hpdConfirmTask;
    /// <summary>
    /// A note for a draft whose style switch was only approximate, paired with the hash of that
    /// draft's values.
    /// </summary>
    private (string Hash, Func<string> Note)? _hpdSwitchDraftNote;
    /// <summary>
    /// Snapshot of the panel values after the last step that ran to the end; used as the "before"
    /// side of the next click.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _hpdPriorInput;

    /// <summary>
    /// Reads every panel field as a contract value, keyed ordinally by field key, so snapshots
    /// compare the same way as the keyed lookups below.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> HolidayPendantValues() =>
        _hpdPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);

    /// <summary>
    /// Collects the text the user typed into each field that currently has a draft error; returns
    /// an empty map when no edit or panel is open.
    /// </summary>
    private Dictionary<string, string> HolidayPendantRawInputs()
    {
        Dictionary<string, string> raw = new(StringComparer.Ordinal);
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm) return raw;
        foreach (string key in edit.DraftErrors.Keys)
        {
            if (vm.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field) &&
                field.RawDraftText is { } text)
                raw[key] = text;
        }
        return raw;
    }

    /// <summary>
    /// Writes values into the panel parameters while _hpdUpdating is set, so the change callbacks
    /// return early instead of starting new steps.
    /// </summary>
    private void SetHolidayPendantValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _hpdUpdating = true;
        try
        {
            foreach ((string key, TemplateParameterValue value) in values)
            {
                // Keys without a matching panel field are skipped, and value kinds not matched by
                // the switch are left untouched.
                if (!_hpdPanel!.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field)) continue;
                DesignTemplateParameterViewModel parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue number:
                        // Assigning only on a real difference avoids change notifications for
                        // values that are already shown.
                        if (parameter.NumericValue != number.Value) parameter.NumericValue = number.Value;
                        break;
                    case TemplateIntegerValue integer:
                        if (parameter.NumericValue != integer.Value) parameter.NumericValue = integer.Value;
                        break;
                    case TemplateTextValue text:
                        if (parameter.TextValue != text.Value) parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue option:
                        if (parameter.SelectedOption != option.Value) parameter.SelectedOption = option.Value;
                        break;
                    case TemplateBooleanValue flag:
                        if (parameter.BooleanValue != flag.Value) parameter.BooleanValue = flag.Value;
                        break;
                }
            }
        }
        finally
        {
            // Cleared in finally so that a throwing setter cannot leave later user edits ignored
            // for good.
            _hpdUpdating = false;
        }
        // Runs after the flag is cleared and only once, after all writes.
        _hpdPanel!.RefreshResolution();
    }

    private void HolidayPendantFieldChanged(object? sender, string field)
    {
        if (_hpdUpdating || _hpdEdit is null || _hpdPanel is null) return;
        // Fire-and-forget: the returned task is discarded, so the wrapper below turns the expected
        // exception kinds into a panel status.
        _ = HandleHolidayPendantFieldChangedAsync(field);
    }

    /// <summary>
    /// Variant for a step control that supplies its own "before" values instead of having them
    /// derived from the prior input and the queue.
    /// </summary>
    private void HolidayPendantStepChanged(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_hpdUpdating || _hpdEdit is null || _hpdPanel is null) return;
        _ = HandleHolidayPendantFieldChangedAsync(field, before);
    }

    private async Task HandleHolidayPendantFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try { await HandleHolidayPendantFieldCoreAsync(field, clickBefore); }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.IO.InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Shown as a failure status on the panel; the false argument is passed through
            // unchanged.
            _hpdPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>Only the style selector may ask for a confirmation before it is applied.</summary>
    private static bool HolidayPendantSwitchMayConfirm(string field) => field is "st";

    /// <summary>
    /// A true result makes an applied session queue the click as a step even when nothing else is
    /// pending.
    /// </summary>
    internal static bool IsHolidayPendantStructuralField(string field) => field switch
    {
        "st" or "theme" or "tx.on" or "r.use" or "r.src" or "r.cap" or "b.sh" or "tx.f" or
            "h.on" or "b.lock" or "pt.src" or "pt.mir" or "r.mode" or
        "r.hole" or "bridge" or "preset" or "import" or "pt.role" or "tx.role" or
            "pt.unit" or "pt.lock" or
        "suggest" or "out.pose" or "evidence" or "correction" => true,
        _ => false,
    };

    /// <summary>
    /// Fields whose one click may change many parameters, so every key is compared when recording
    /// the step and the click always queues.
    /// </summary>
    private static bool IsHolidayPendantMultiField(string field) => field is
        "correction" or "evidence" or "suggest" or "bridge" or "preset" or "import" or "linked";

    /// <summary>The input before the current click: the prior input overlaid with every
    /// queued step's committed values.</summary>
    private Dictionary<string, TemplateParameterValue> HolidayPendantInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Without a prior input, the current values serve as "before". With an empty queue, the
        // stored dictionary itself is returned, not a copy.
        Dictionary<string, TemplateParameterValue> before = _hpdPriorInput ?? values;
        if (_hpdQueuedSteps.Count == 0) return before;
        // Later queued steps overwrite earlier ones key by key. Example: prior {a:1, b:2} and one
        // queued step after {b:3} give {a:1, b:3}.
        Dictionary<string, TemplateParameterValue> merged = new(before, StringComparer.Ordinal);
        foreach ((object _, string _, IReadOnlyDictionary<string, TemplateParameterValue> _,
                     IReadOnlyDictionary<string, TemplateParameterValue> stepAfter) in _hpdQueuedSteps)
            foreach (KeyValuePair<string, TemplateParameterValue> committed in stepAfter)
                merged[committed.Key] = committed.Value;
        return merged;
    }

    /// <summary>
    /// Busy while any step is still recorded, or while the last chained task has not completed.
    /// </summary>
    private bool HolidayPendantQueueBusy => _hpdQueuedSteps.Count > 0 ||
        _hpdStepQueue is not null && !_hpdStepQueue.IsCompleted;

    /// <summary>
    /// Pending work also includes a structural last step whose input still needs a prior commit, as
    /// judged by NeedsHolidayPendantPriorCommit.
    /// </summary>
    private bool HolidayPendantStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        HolidayPendantQueueBusy ||
        (_hpdLastStepStructural && NeedsHolidayPendantPriorCommit(edit, before));

    /// <summary>The parameters one click changed, as their values before and after the click.</summary>
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> After) HolidayPendantStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> changedBefore = new(StringComparer.Ordinal);
        Dictionary<string, TemplateParameterValue> changedAfter = new(StringComparer.Ordinal);
        // Which keys are compared: every key for multi fields and the link base "b.L"; an optional
        // base field and its SetId key; otherwise just the clicked field.
        string baseField = HolidayPendantTemplateDefinition.BaseOf(field);
        IEnumerable<string> keys = IsHolidayPendantMultiField(field) || field == "b.L"
            ? values.Keys
            : HolidayPendantTemplateDefinition.IsOptional(baseField)
                ? [baseField, HolidayPendantTemplateDefinition.SetId(baseField)]
                : [field];
        // A key is kept only if it is present on both sides. The clicked field is kept even when
        // unchanged, and other keys only if their value differs. Example: clicking "b.L" from 10
        // to 12 keeps "b.L" and any linked key that moved.
        foreach (string key in keys)
            if (before.TryGetValue(key, out TemplateParameterValue? oldValue) &&
                values.TryGetValue(key, out TemplateParameterValue? newValue) &&
                (key == field || !Equals(oldValue, newValue)))
            {
                changedBefore[key] = oldValue;
                changedAfter[key] = newValue;
            }
        return (changedBefore, changedAfter);
    }

    private async Task HandleHolidayPendantFieldCoreAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // The same guard is repeated here because the step may be reached after the session or
        // panel has changed.
        if (_hpdUpdating ||
            _hpdEdit is not { } edit ||
            _hpdPanel is not { } vm) return;
        Dictionary<string, TemplateParameterValue> values = HolidayPendantValues();
        // A caller-supplied "before" is copied, so later changes to it cannot alter this step.
        Dictionary<string, TemplateParameterValue> before = clickBefore is null
            ? HolidayPendantInputBeforeClick(values)
            : new(clickBefore, StringComparer.Ordinal);
        // An edit of the link base re-derives the linked values within the same click.
        if (field.Equals("b.L", StringComparison.Ordinal) &&
            before.TryGetValue("b.L", out TemplateParameterValue? oldBase) &&
            values.TryGetValue("b.L", out TemplateParameterValue? newBase) &&
            !Equals(oldBase, newBase))
        {
            // Linked values are derived from the old input with only the new base applied, then
            // cut to those that differ from what the panel shows. Writing them does not start new
            // steps because _hpdUpdating is set, and values is re-read so later comparisons see
            // them.
            Dictionary<string, TemplateParameterValue> linked =
                HolidayPendantParameterResolver.ApplyLinked(
                        before, new Dictionary<string, TemplateParameterValue>(
                            StringComparer.Ordinal) { ["b.L"] = newBase })
                    .Where(p => !values.TryGetValue(p.Key, out TemplateParameterValue? current) ||
                                !Equals(current, p.Value))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (linked.Count > 0)
            {
                SetHolidayPendantValues(linked);
                values = HolidayPendantValues();
            }
        }
        string draftField = HolidayPendantTemplateDefinition.BaseOf(field);
        _hpdLastFieldGroup = HolidayPendantFieldGroup(draftField, _hpdLastFieldGroup);
        bool structural = IsHolidayPendantStructuralField(field);
        // Queued only for an applied session, when the field is structural or work is pending, and
        // when the field really changed. Multi fields skip that last test.
        bool queued = edit.IsApplied &&
            (structural || HolidayPendantStepPending(edit, before)) &&
            (IsHolidayPendantMultiField(field)
                ? true
                : (before.TryGetValue(field, out TemplateParameterValue? fieldBefore) &&
                   !Equals(fieldBefore, values[field])));
        // The previous tail is captured before this step replaces it, so each step waits only for
        // the step right before it.
        Task? earlier = queued ? _hpdStepQueue : null;
        TaskCompletionSource? done = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // The token object identifies this step's entry in _hpdQueuedSteps for removal in finally.
        object token = new(); long queueGeneration = _hpdQueueGeneration;
        string hold = field + "#" + Interlocked.Increment(ref _hpdHoldSerial);
        if (done is not null)
        {
            _hpdStepQueue = done.Task;
            (Dictionary<string, TemplateParameterValue> changedBefore,
                Dictionary<string, TemplateParameterValue> changedAfter) =
                HolidayPendantStepChanges(field, before, values);
            // A step whose compared keys changed nothing is not recorded, so it adds nothing to
            // the merged "before" of later clicks.
            if (changedBefore.Count > 0)
                _hpdQueuedSteps.Add((token, field, changedBefore, changedAfter));
            edit.HoldStep(hold);
        }
        // Only a step with no running predecessor starts the prior commit rebuild; steps behind it
        // reach that state by awaiting earlier.
        Task? priorCommit = queued && (earlier?.IsCompleted ?? true) &&
                            NeedsHolidayPendantPriorCommit(edit, before)
            ? RebuildHolidayPendantAsync(before)
            : null;
        bool registered = false;
        try
        {
            bool confirmSwitch = HolidayPendantSwitchMayConfirm(field);
            // The style field skips this wait so its confirmation dialog can open at once; it
            // waits after the dialog instead.
            if (!confirmSwitch && !await PriorWorkSettledAsync().ConfigureAwait(true)) return;
            Func<string>? draftNote = null;
            switch (field)
            {
                case "st":
                    // A step from an older queue generation skips its note, and the check after
                    // the switch then returns.
                    if (!StillCurrent()) break;
                    // The plan is built from a copy of the "before" input together with the
                    // structure of the new values.
                    Dictionary<string, TemplateParameterValue> complete =
                        new(before, StringComparer.Ordinal);
                    string fromStructure = HolidayPendantParameterResolver.Structure(complete);
                    string to = HolidayPendantParameterResolver.Structure(values);
                    HolidayPendantSwitchPlan plan =
                        await HolidayPendantSwitchPlanAsync(complete, to);
                    // The dialog is skipped if the session already left the draft state, and only
                    // the "confirm" key counts as confirmed. Each plan line gets a 1-based label.
                    bool confirmed = !Superseded() && await AskHolidayPendantAsync(
                            HolidayPendantArgumentText(plan.Title),
                            CadTexts.Format("HolidayPendant.StyleChange.Body", _hpdName),
                            "confirm",
                            CadTexts.Format("HolidayPendant.StyleChange.Confirm",
                                HolidayPendantStructureName(to)),
                            [],
                            plan.Lines.Select((t, i) => new DeskPlateLine($"{i + 1}", t, "Design.HolidayPendant.StyleChange.Line." + i)).ToArray(),
                            confirmEnabled: true) == "confirm";
                    // Waits for earlier work only after the dialog, so the user can answer while
                    // it runs.
                    if (!await PriorWorkSettledAsync().ConfigureAwait(true))
                        return;
                    if (!confirmed)
                    {
                        // A declined switch puts the old style back, but only while the session is
                        // still a draft.
                        if (!Superseded())
                            await RestoreHolidayPendantFieldAsync(field, before);
                        return;
                    }
                    if (Superseded())
                        return; // no longer a pending draft (committed while waiting)
                    InvalidateHolidayPendantImport();
                    // A workable plan becomes the panel note. Otherwise an approximate-switch note
                    // is held back for this draft only.
                    if (plan.Ok) _hpdNote = () => string.Join("\n", plan.Lines.Select(HolidayPendantArgumentText));
                    else draftNote = () => CadTexts.Format("TEXT/HOLIDAY/STYLECHANGE/APPROXIMATE",
                        HolidayPendantArgumentText(plan.Title));
                    break;
                case "r.use":
                case "tx.on":
                case "h.on":
                case "pt.lock": case "b.lock": case "pt.mir":
                    if (!StillCurrent()) break;
                    // The note lines depend on the field and its boolean value after the click.
                    IEnumerable<string> lines =
                        HolidayPendantParameterResolver.UseSwitchLines(field,
                            HolidayPendantParameterResolver.B(values, field));
                    _hpdNote = () => string.Join("\n", lines.Select(HolidayPendantArgumentText));
                    break;
                case "r.hole":
                    if (!StillCurrent()) break;
                    string key = HolidayPendantParameterResolver.T(values, "r.hole");
                    // When no option has the key, FirstOrDefault yields a default tuple with a
                    // null name, and the note falls back to the key.
                    string? name = HolidayPendantHoleOptions(values).FirstOrDefault(i => i.id == key).name;
                    _hpdNote = () => CadTexts.Format("HolidayPendant.Hole.Note", name ?? key,
                        CadTexts["HolidayPendant.Common.Final"],
                        CadTexts["HolidayPendant.Common.SampleEstimate"],
                        CadTexts["HolidayPendant.Common.Unavailable"]);
                    break;
            }
            // A last check before the step takes effect: earlier work has settled, the generation
            // still matches, and the session is still a draft.
            if (!await PriorWorkSettledAsync().ConfigureAwait(true) || Superseded()) return;
            // The shown values become the "before" input of the next click.
            _hpdPriorInput = HolidayPendantValues();
            vm.RefreshResolution();
            RefreshHolidayPendantPanel();
            ScheduleHolidayPendantBuild();
            if (draftNote is not null)
            {
                // Keyed by the draft's hash, the note stays with this draft only.
                _hpdSwitchDraftNote = (CadTemplateInstance.Hash(HolidayPendantValues()), draftNote);
                // The note is only appended to the status when the new resolution is invalid.
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Always runs, early returns included: removes this step's entry, lets the next
            // chained step proceed and releases the hold on the session.
            _hpdQueuedSteps.RemoveAll(p => ReferenceEquals(p.Token, token));
            done?.TrySetResult(); edit.ReleaseStep(hold);
        }

        // Any generation change made while the step was waiting makes it stale.
        bool StillCurrent() => queueGeneration == _hpdQueueGeneration;

        bool Superseded() => edit.State != TemplateEditState.Draft;

        // Waits for the previous step and any prior commit, then reports whether this step is
        // still current.
        async Task<bool> PriorWorkSettledAsync()
        {
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return StillCurrent();
        }
    }

    private async Task RestoreHolidayPendantFieldAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields so the restore runs in a later continuation, not inline in the awaiting step.
        await Task.Yield();
        RestoreHolidayPendantField(field, before);
    }

    private void RestoreHolidayPendantField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Does nothing when no edit or panel is open, or when the field has no "before" value.
        if (_hpdEdit is not { } edit || _hpdPanel is null ||
            !before.TryGetValue(field, out TemplateParameterValue? old)) return;
        SetHolidayPendantValues(new Dictionary<string, TemplateParameterValue> { [field] = old });
        // Resolves the draft of the base field, since indexed or optional fields share their
        // base's draft entry.
        edit.ResolveDraft(HolidayPendantTemplateDefinition.BaseOf(field));
        _hpdPriorInput = HolidayPendantValues();
        if (edit.IsApplied)
        {
            // When the restored input matches the committed result again, the panel is refreshed
            // without a new build.
            if (RestoreCommittedIfUnchanged(edit, HolidayPendantValues(), edit.Committed?.Parameters))
            {
                UpdateHolidayPendantEligibility();
                RefreshHolidayPendantPanel();
                return;
            }
        }
        ScheduleHolidayPendantBuild();
    }

    private async Task<string> AskHolidayPendantAsync(string title, string body, string confirmKey,
        string confirmText, IEnumerable<(string Key, string Label, string Description)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
    {
        // Each dialog takes a new serial; the finally block passes it on so an older dialog ending
        // late cannot reset the state of a newer one.
        long serial = ++_hpdConfirmSerial;
        _hpdConfirming = true; _hpdDelay?.Cancel();
        Task<string> ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options,
            details, cancel, confirmEnabled);
        // Kept so that other code can see which dialog is open.
        _hpdConfirmTask = ask;
        try { return await ask; }
        finally { EndHolidayPendantConfirm(serial); }
    }

    private void EndHolidayPendantConfirm(long serial)
    {
        // Ends from older, replaced dialogs are ignored.
        if (serial != _hpdConfirmSerial) return;
        _hpdConfirming = false; _hpdConfirmTask = null;
        if (_hpdEdit is not { } edit || _hpdPanel is null) return;
        // Settled means no deferred drafts, an idle step queue, no draft errors, and a session
        // that is in Draft or Stale state.
        bool settled = _hpdDeferredDrafts.Count == 0 && !HolidayPendantQueueBusy &&
                       edit.DraftErrors.Count == 0 &&
                       edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (settled)
        {
            if (edit.IsApplied)
            {
                // If the input equals the committed one, the build flag is cleared and the
                // committed result version is reported instead of building again.
                if (RestoreCommittedIfUnchanged(edit, HolidayPendantValues(), edit.Committed?.Parameters))
                {
                    _hpdPanel.IsBuilding = false;
                    _hpdPanel.SetStatusResource("HolidayPendant.Host.SameInput",
                        edit.Committed!.ResultVersion);
                    UpdateHolidayPendantEligibility();
                    RefreshHolidayPendantPanel();
                    return;
                }
            }
            ScheduleHolidayPendantBuild();
        }
        else RefreshHolidayPendantPanel();
    }

    private async Task<HolidayPendantSwitchPlan> HolidayPendantSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string to)
    {
        // The device and inputs are gathered on the calling context, and only the switch
        // computation runs on the thread pool.
        HolidayPendantDevice device = HolidayPendantCurrentDevice();
        HolidayPendantInputs inputs = await HolidayPendantInputsAsync(prior, CancellationToken.None);
        return await Task.Run(() => HolidayPendantFixes.StructureSwitch(inputs, to, device));
    }

    private string HolidayPendantLinkInfo()
    {
        // Shortens an output's geometry fingerprint to its first 16 characters, or an empty string
        // when it is missing or shorter.
        string Short(string role) =>
            _hpdEdit?.Committed?.Output(role)?.GeometryFingerprint is { Length: >= 16 } fingerprint
                ? fingerprint[..16] : "";

        // Produces a line such as "inst=1a2b3c4d;body=…;bodyfp=…;at=…" using the first 8 hex
        // digits of each GUID in "N" form and a UTC time in invariant culture. The body part is
        // left out when no body item id exists.
        return $"inst={_hpdEdit?.InstanceId.ToString("N")[..8]}" +
            (_hpdItemIds!.TryGetValue("body", out Guid body)
                ? $";body={body.ToString("N")[..8]};bodyfp={Short("body")}" : "") +
            ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    public void SetHolidayPendantTargetHole(string key)
    {
        // Does nothing without a panel, an edit session or an "r.hole" field, or when that key is
        // already selected.
        if (_hpdPanel is not { } vm || _hpdEdit is null ||
            !vm.Fields.TryGetValue("r.hole", out TemplateSettingsFieldViewModel? holeField) ||
            holeField.Parameter.TextValue == key)
            return;
        holeField.Parameter.TextValue = key;
    }
}
