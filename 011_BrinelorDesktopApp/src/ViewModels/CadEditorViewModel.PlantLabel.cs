/*
 * Handles edits to plant-label inputs. A changed field becomes a step, and on an applied component
 * that step may be queued behind earlier ones: `_pltStepQueue` chains each queued step's
 * completion task, and `_pltQueuedSteps` records what each pending step changed. A style switch
 * first shows a confirmation plan built by evaluating the label before and after the switch. After
 * each await, the step checks that its session, its panel and the queue generation are still the
 * same. Only then does it store the input, refresh the panel and schedule a build. Confirmation
 * dialogs carry a serial so that only the newest one clears the shared confirm state. Evidence
 * links are written into the input from cached facts, instance and item ids, and committed
 * geometry fingerprints.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cancelled whenever a confirmation dialog opens.
    /// </summary>
    private CancellationTokenSource? _pltDelay;
    /// <summary>
    /// Counter that makes each step's hold name unique, so two steps on the same field hold and
    /// release separately.
    /// </summary>
    private long _pltHoldSerial;
    /// <summary>
    /// Set while a confirmation dialog is open; cleared only by the ask whose serial is still
    /// current.
    /// </summary>
    private bool _pltConfirming;
    /// <summary>
    /// Serial of the newest ask; `EndPlantLabelConfirm` compares against it so an older ask
    /// finishing late leaves a newer ask's state alone.
    /// </summary>
    private long _pltConfirmSerial;
    /// <summary>
    /// The open dialog's task, set with the ask and cleared with it.
    /// </summary>
    private Task<string>? _pltConfirmTask;
    // The draft note of the last style switch, keyed by the hash of the input it was made for.
    private (string Key, Func<string> Note)? _pltSwitchDraftNote;

    // The tracked inputs a step changes, as they were before it and as they are now.
    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> After) PlantLabelStepChanges(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> beforeChanges = new(StringComparer.Ordinal);
        Dictionary<string, TemplateParameterValue> afterChanges = new(StringComparer.Ordinal);
        // The base of the field as the template definition reports it; the optional check is made
        // on this base.
        string draftField = PlantLabelTemplateDefinition.BaseOf(field);
        // An optional field also tracks its set flag; a multi-choice field compares every input.
        IEnumerable<string> fields = !IsPlantLabelMultiField(field)
            ? PlantLabelTemplateDefinition.IsOptional(draftField) ? [draftField, PlantLabelTemplateDefinition.SetId(draftField)] : [field]
            : values.Keys;
        // A key is recorded only if both dictionaries hold it. The edited field itself is kept
        // even when unchanged, while other keys are kept only when their value differs; for an
        // optional field, an unchanged set flag is therefore skipped.
        foreach (string key in fields)
            if (before.TryGetValue(key, out TemplateParameterValue? previous) && values.TryGetValue(key, out TemplateParameterValue? current)
                && (key == field || !Equals(previous, current)))
            {
                beforeChanges[key] = previous;
                afterChanges[key] = current;
            }
        // Either dictionary may be empty; the caller records the step only when the before side
        // has entries.
        return (beforeChanges, afterChanges);
    }

    /// <summary>
    /// Runs one field change as a step: decide whether to queue, maybe commit the prior input
    /// first, confirm or revalidate, then apply and rebuild. The optional click snapshot replaces
    /// the derived pre-click input.
    /// </summary>
    private async Task HandlePlantLabelFieldCoreAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Ignored while values are being updated, or when there is no edit session or panel.
        if (_pltUpdating || _pltEdit is not { } edit || _pltPanel is not { } vm)
            return;
        Dictionary<string, TemplateParameterValue> values = PlantLabelValues();
        // The click snapshot is copied with an ordinal comparer so later lookups match the other
        // dictionaries.
        Dictionary<string, TemplateParameterValue> before = clickBefore is null
            ? PlantLabelInputBeforeClick(values)
            : new(clickBefore, StringComparer.Ordinal);
        string draftField = PlantLabelTemplateDefinition.BaseOf(field);
        // Groups change whole-set ownership: a material/usage change rebuilds rows that may already
        // be mid-restore of legacy identities, so it is never treated as concurrent-safe.
        _pltLastFieldGroup = PlantLabelFieldGroup(draftField, _pltLastFieldGroup);
        bool structural = IsPlantLabelStructuralField(field);
        // Anything that might change the apply outcome - a structural input, or any step already in
        // flight - is queued on an applied component.
        bool queued = edit.IsApplied && (structural || PlantLabelStepPending(edit, before))
            // A multi-choice switch always queues; any other field only when its value really changed.
            && (IsPlantLabelMultiField(field)
                || before.TryGetValue(field, out TemplateParameterValue? preSwitch) && !Equals(preSwitch, values[field]));
        // Taken before `_pltStepQueue` is replaced below, so this step waits on exactly the step
        // queued just before it.
        Task? earlier = queued ? _pltStepQueue : null;
        // Continuations run asynchronously so completing this task in finally does not run the
        // next step inline before the hold is released.
        TaskCompletionSource? done = queued ? new(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity of this step's record in `_pltQueuedSteps`, used to remove exactly that record
        // when the step ends.
        object token = new();
        string hold = $"{field}#{++_pltHoldSerial}";
        // Snapshot of the queue generation; a reset changes the field, and
        // `PlantLabelSettlementPending` then reports the step as superseded.
        long generation = _pltQueueGeneration;
        if (done is not null)
        {
            _pltStepQueue = done.Task;
            // Oldest-first record of every still-pending step's tracked changes.
            (Dictionary<string, TemplateParameterValue> beforeChanges, Dictionary<string, TemplateParameterValue> afterChanges) = PlantLabelStepChanges(field, before, values);
            if (beforeChanges.Count > 0)
                _pltQueuedSteps.Add((token, field, beforeChanges, afterChanges));
            edit.HoldStep(hold);
        }
        // The prior input is rebuilt only for a queued step that finds the queue idle (no earlier
        // step or a completed one) and only when `NeedsPlantLabelPriorCommit` asks for it.
        Task? priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsPlantLabelPriorCommit(edit, before)
            ? RebuildPlantLabelAsync(before, null)
            : null;
        try
        {
            // Fields for which `PlantLabelSwitchMayConfirm` is false wait for the queue here; the
            // others defer the wait until after their dialog, so the dialog is not held back by
            // earlier steps.
            if (!PlantLabelSwitchMayConfirm(field)
                && !await ConfirmPlantLabelSwitchAsync(field, before))
                return;

            Dictionary<string, TemplateParameterValue> updates = new(StringComparer.Ordinal);
            Func<string>? draftNote = null;
            switch (field)
            {
                case "style":
                {
                    // An unavailable style leaves the switch block early, but the step still
                    // continues with the common refresh below.
                    if (!PlantLabelChoiceAvailable(field, PlantLabelParameterResolver.E(values, field)))
                        break;
                    string to = PlantLabelParameterResolver.E(values, "style");
                    Dictionary<string, TemplateParameterValue> prior = new(before, StringComparer.Ordinal);
                    (IReadOnlyList<DeskPlateLine> plan, bool planValid, Func<string> planIssues) = await PlantLabelSwitchPlanAsync(prior, to).ConfigureAwait(true);
                    // When the step is already superseded, no dialog opens and the switch counts
                    // as not confirmed.
                    bool confirmed = !PlantLabelSettlementPending(edit) && await AskPlantLabelAsync(
                        CadTexts.Format("PlantLabel.StyleChange.Title", PlantLabelChoiceName("style", PlantLabelParameterResolver.E(prior, "style")),
                            PlantLabelChoiceName("style", to)),
                        CadTexts.Format("PlantLabel.StyleChange.Body", _pltName), "confirm",
                        CadTexts.Format("PlantLabel.StyleChange.Confirm", PlantLabelChoiceName("style", to)),
                        [], plan) == "confirm";
                    // Revalidate on the waking side of EVERY await (confirmation, then our queue):
                    // input may have changed meanwhile.
                    if (!await ConfirmPlantLabelSwitchAsync(field, before).ConfigureAwait(true))
                        return;
                    // A declined switch is reverted through the yielding restore, so the revert
                    // runs after this continuation.
                    if (!confirmed)
                    {
                        if (!PlantLabelSettlementPending(edit)) // revert only a still-current change
                            await RestorePlantLabelFieldAsync(field, before).ConfigureAwait(true);
                        return;
                    }
                    // A confirmed step whose inputs are now owned elsewhere stops here without
                    // reverting.
                    if (PlantLabelSettlementPending(edit))
                        return; // confirmed, but an active draft owns the inputs: never revert
                    // A valid plan sets the host note from the panel's current issues; an invalid
                    // one keeps a draft note that is recorded after the refresh.
                    if (planValid)
                        _pltNote = () => CadTexts.Format("PlantLabel.Host.StyleSwitch", vm.FormatIssues(vm.Resolution.Issues));
                    else
                        draftNote = () => CadTexts.Format("PlantLabel.Host.StyleSwitchedDraft",
                            PlantLabelChoiceName("style", PlantLabelParameterResolver.E(prior, "style")),
                            PlantLabelChoiceName("style", to));
                    // Switching into S03 from another style moves focus to the body role.
                    if (to == "S03" && PlantLabelParameterResolver.E(prior, "style") != "S03")
                        _pltFocusRole = "body";
                    break;
                }
                case "en.use":
                {
                    // en.use is a flag (019 Flag descriptor): E() would throw on its boolean value, so no choice value is passed.
                    if (PlantLabelChoiceAvailable(field, null))
                    {
                        // `B` reads the flag's boolean value, which the note then formats.
                        bool used = PlantLabelParameterResolver.B(values, "en.use");
                        _pltNote = () => CadTexts.Format("PlantLabel.Host.AdoptedUsed", used);
                    }
                    break;
                }
            }
            // Final check before writing; for a style step the awaited tasks are already finished,
            // so this only rechecks settlement.
            if (!await ConfirmPlantLabelSwitchAsync(field, before).ConfigureAwait(true) || PlantLabelSettlementPending(edit))
                return;
            if (updates.Count > 0)
                SetPlantLabelValues(updates);
            // The prior-input snapshot is taken after any updates so the next step compares
            // against this step's result.
            _pltPriorInput = PlantLabelValues();
            if (field == "style")
                FillPlantLabelStyleChoices(vm);
            // Changes to these text fields refresh the font field before the resolution is
            // recomputed.
            if (field is "tx.m" or "tx.s" or "tx.on" or "tx.son")
                RefreshPlantLabelFontField(vm);
            vm.RefreshResolution();
            RefreshPlantLabelPanel();
            SchedulePlantLabelBuild();
            if (draftNote is not null)
            {
                // The draft note is keyed by the hash of the input it belongs to, so it applies
                // only while the input hashes the same.
                _pltSwitchDraftNote = (TorviNia.Core.Templates.CadTemplateInstance.Hash(PlantLabelValues()), draftNote);
                // An invalid draft announces the switch through the status line.
                if (!vm.Resolution.IsValid)
                    vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions: the record is dropped,
            // the next queued step is released and the hold ends.
            _pltQueuedSteps.RemoveAll(step => Equals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The step waits for the one before it and for the prior commit, then checks it still holds.
        async Task<bool> ConfirmPlantLabelSwitchAsync(string step, IReadOnlyDictionary<string, TemplateParameterValue> input)
        {
            // Awaits the earlier step first, then the prior commit, so this step sees their
            // effects.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return !PlantLabelSettlementPending(edit);
        }

        // A replaced session or panel, or a queue reset, settles the inputs elsewhere.
        bool PlantLabelSettlementPending(TemplateEditSession<CadPartSetTemplateInstance> session)
            => !ReferenceEquals(session, _pltEdit) || !ReferenceEquals(vm, _pltPanel) || generation != _pltQueueGeneration;
    }

    private async Task RestorePlantLabelFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields so the restore runs after the current continuation rather than inside it.
        await Task.Yield();
        RestorePlantLabelField(field, before);
    }

    private void RestorePlantLabelField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Nothing is restored if there is no session or panel, or if the snapshot lacks the field.
        if (_pltEdit is not { } edit || _pltPanel is null || !before.TryGetValue(field, out TemplateParameterValue? value))
            return;
        SetPlantLabelValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        // The draft on the field's base is resolved after the old value is written back.
        edit.ResolveDraft(PlantLabelTemplateDefinition.BaseOf(field));
        _pltPriorInput = PlantLabelValues();
        if (field == "style" && _pltPanel is { } restorePanel)
            FillPlantLabelStyleChoices(restorePanel);
        // If the restored input matches the committed parameters, the committed result is reused
        // and only eligibility and the panel refresh; otherwise a new build is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PlantLabelValues(), edit.Committed?.Parameters))
        {
            UpdatePlantLabelEligibility();
            RefreshPlantLabelPanel();
        }
        else
            SchedulePlantLabelBuild();
    }

    private async Task<string> AskPlantLabelAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Text, string Key, string Category)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        // Each ask takes a new serial, making it the owner of the confirm state until a newer ask
        // starts.
        long serial = ++_pltConfirmSerial;
        _pltConfirming = true;
        // A confirmation cancels any pending delay.
        _pltDelay?.Cancel();
        // Captured BEFORE awaiting: a newer ask/close can overwrite the fields below while this
        // awaiter is still being resumed - the clear must then belong to THIS suspended ask
        Task<string> ask = _pltConfirmTask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        // The serial captured above goes to `EndPlantLabelConfirm`, so a late-finishing ask clears
        // nothing a newer one set.
        try { return await ask.ConfigureAwait(true); }
        finally { EndPlantLabelConfirm(serial); }
    }

    private void EndPlantLabelConfirm(long serial)
    {
        if (serial != _pltConfirmSerial)
            return; // a newer ask owns the flag
        _pltConfirming = false;
        _pltConfirmTask = null;
        if (_pltEdit is not { } edit || _pltPanel is not { } vm)
            return;
        // Settled means no draft errors, no deferred drafts, an idle queue, and a Draft or Stale
        // state.
        bool settled = edit.DraftErrors.Count == 0 && _pltDeferredDrafts.Count == 0 && !PlantLabelQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (settled)
        {
            // When the settled input equals the committed parameters, the committed version is
            // shown as the same input and no build is scheduled.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PlantLabelValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("PlantLabel.Host.SameInput", edit.Committed!.ResultVersion);
                UpdatePlantLabelEligibility();
                RefreshPlantLabelPanel();
                return;
            }
            SchedulePlantLabelBuild();
            return;
        }
        // With work still pending, only the panel refreshes; the build is left to whatever is
        // pending.
        RefreshPlantLabelPanel();
    }

    // The lines shown when confirming a style switch, whether the switched label is valid, and its first issues.
    private async Task<(IReadOnlyList<DeskPlateLine> Lines, bool IsValid, Func<string> Issues)> PlantLabelSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string to)
    {
        // The draft is the prior input with only the style replaced.
        Dictionary<string, TemplateParameterValue> draft = PlantLabelParameterResolver.Apply(prior,
            new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) });
        PlantLabelTextInput? text = await PlantLabelTextInputAsync(prior, CancellationToken.None);
        (PlantLabelModel current, PlantLabelModel switched) = await Task.Run(() =>
            (PlantLabelEvaluator.Evaluate(prior, text), PlantLabelEvaluator.Evaluate(draft, text)));
        // From and to styles drive which lines appear: entering S03 lists the added insert and its
        // sizes, leaving S03 lists the retired part and the plate sizes.
        string from = PlantLabelParameterResolver.E(prior, "style");
        List<DeskPlateLine> lines =
        [
            new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Members"],
                CadTexts.Format("PlantLabel.StyleChange.MembersValue", PlantLabelRoleName("body", from), PlantLabelRoleName("body", to)),
                "Design.PlantLabel.StyleChange.Members"),
        ];
        if (to == "S03" && from != "S03")
        {
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Added"], CadTexts["PlantLabel.StyleChange.AddedValue"],
                "Design.PlantLabel.StyleChange.Added"));
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Dormant"],
                CadTexts.Format("PlantLabel.StyleChange.ToInsert", PlMm(PlantLabelParameterResolver.N(draft, "i.W")),
                    PlMm(PlantLabelParameterResolver.N(draft, "i.H")), PlMm(PlantLabelParameterResolver.N(draft, "i.T"))),
                "Design.PlantLabel.StyleChange.Dormant"));
        }
        if (from == "S03" && to != "S03")
        {
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Retired"], CadTexts["PlantLabel.StyleChange.RetiredValue"],
                "Design.PlantLabel.StyleChange.Retired"));
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Dormant"],
                CadTexts.Format("PlantLabel.StyleChange.ToPlate", PlMm(PlantLabelParameterResolver.N(draft, "h.W")),
                    PlMm(PlantLabelParameterResolver.N(draft, "h.H")), PlMm(PlantLabelParameterResolver.N(draft, "h.t"))),
                "Design.PlantLabel.StyleChange.Dormant"));
        }
        lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Kept"], CadTexts["PlantLabel.StyleChange.KeptValue"],
            "Design.PlantLabel.StyleChange.Kept"));
        // Height is compared on the first layout line, and only when both layouts have lines.
        if (current.Layout is { Lines.Count: > 0 } currentLayout && switched.Layout is { Lines.Count: > 0 } switchedLayout)
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Height"],
                CadTexts.Format("PlantLabel.StyleChange.HeightValue", PlMm(currentLayout.Lines[0].Height), PlMm(switchedLayout.Lines[0].Height)),
                "Design.PlantLabel.StyleChange.Height"));
        if (current.Envelope.HasValue && switched.Envelope.HasValue)
            lines.Add(new DeskPlateLine(CadTexts[to == "S03" ? "PlantLabel.StyleChange.SizeAssembly" : "PlantLabel.StyleChange.Size"],
                CadTexts.Format("PlantLabel.StyleChange.SizeValue", PlT3(current.EnvelopeSize), PlT3(switched.EnvelopeSize)),
                "Design.PlantLabel.StyleChange.Size"));
        // Dormant errors of the draft are shown once per field label, joined with the list
        // separator.
        IReadOnlyList<string> pending = PlantLabelParameterResolver.DormantErrors(draft);
        if (pending.Count > 0)
            lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Pending"],
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], pending.Select(PlantLabelFieldLabel).Distinct()),
                "Design.PlantLabel.StyleChange.Pending"));
        bool valid = switched.IsValid;
        // Only the first two issues are kept for the summary.
        TemplateValidationIssue[] first = [.. switched.Issues.Take(2)];
        // Formats with the panel present at call time and gives an empty string when there is
        // none.
        string FirstIssues() => _pltPanel?.FormatIssues(first) ?? "";
        lines.Add(new DeskPlateLine(CadTexts["PlantLabel.StyleChange.Result"],
            valid ? CadTexts["PlantLabel.StyleChange.ResultValid"] : CadTexts.Format("PlantLabel.StyleChange.ResultDraft", FirstIssues()),
            "Design.PlantLabel.StyleChange.Result"));
        return (lines, valid, FirstIssues);
    }

    // Short identity of the instance, its items and their committed geometry, with a UTC time stamp.
    private string PlantLabelLinkInfo()
    {
        // First 16 characters of a role's committed fingerprint, or an empty string if it is
        // missing or shorter than 16.
        string Short(string role)
        {
            string? fingerprint = _pltEdit?.Committed?.Output(role)?.GeometryFingerprint;
            return fingerprint is null || fingerprint.Length < 16 ? "" : fingerprint.Substring(0, 16);
        }
        // Builds a semicolon-separated record such as `inst=<8 hex>;body=<8 hex>;bodyfp=<16
        // chars>;at=<UTC time>`; the insert id and fingerprint appear only when an insert item id
        // exists.
        return string.Concat(
            "inst=", _pltEdit?.InstanceId.ToString("N").Substring(0, 8),
            ";body=", _pltItemIds.TryGetValue("body", out Guid body) ? body.ToString("N").Substring(0, 8) : "",
            _pltItemIds.TryGetValue("insert", out Guid insert)
                ? string.Concat(";insert=", insert.ToString("N").Substring(0, 8), ";insertfp=", Short("insert"))
                : "",
            ";bodyfp=", Short("body"),
            ";at=", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    // The committed geometry fingerprints by role, only for a label that still needs migration.
    private IReadOnlyDictionary<string, string>? PlantLabelOfficialGeometry()
    {
        CadPartSetTemplateInstance? committed = _pltEdit?.Committed;
        // Returns null when nothing is committed or the committed identity needs no migration.
        if (committed is null || !PlantLabelNeedsMigration(PlantLabelIdentityOf(committed)))
            return null;
        // Outputs without a fingerprint are left out of the map.
        return committed.Outputs
            .Where(output => output.GeometryFingerprint is not null)
            .ToDictionary(output => output.Role, output => output.GeometryFingerprint!, StringComparer.Ordinal);
    }

    private PlantLabelRecordFacts? PlantLabelCurrentFacts(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Uses only cached text and a cached model, so facts are null when either is not cached
        // yet.
        PlantLabelTextInput? text = PlantLabelTextCached(values);
        PlantLabelModel? model = text is null ? null : PlantLabelEvaluator.TryCached(values, text);
        return model?.Facts;
    }

    public void LinkPlantLabelRecord(string kind)
    {
        // Only the definition's evidence kinds can be linked.
        if (_pltEdit is not { } edit || _pltPanel is not { } vm
            || !PlantLabelTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        // A label with draft errors is not linked; the status says so instead.
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceDraft"]);
            return;
        }
        Dictionary<string, TemplateParameterValue> values = PlantLabelValues();
        // Nothing to link if the current facts are unreadable.
        PlantLabelRecordFacts? facts = PlantLabelCurrentFacts(values);
        // `RecordLink` may return null, which the status reports as missing geometry.
        Dictionary<string, TemplateParameterValue>? linked = facts is null ? null
            : PlantLabelParameterResolver.RecordLink(values, facts, kind, PlantLabelLinkInfo(),
                geometry: PlantLabelOfficialGeometry());
        if (linked is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceNoGeometry"]);
            return;
        }
        SetPlantLabelValues(linked);
        vm.RefreshResolution();
        _pltNote = () => CadTexts["PlantLabel.Host.Linked." + kind];
        // The link is recorded as an evidence step measured against the values read before
        // linking.
        PlantLabelStepChanged("evidence", values);
    }
}
