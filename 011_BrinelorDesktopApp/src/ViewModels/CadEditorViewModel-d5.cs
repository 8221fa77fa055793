/*
 * Handles knob-pull template edits in the CAD editor: field clicks, style, basis and use switches,
 * evidence links and raw draft text. A field change that must wait chains onto the previous step's
 * task, records its before/after changes and holds a step on the edit session until its `finally`
 * runs. Style changes always ask for confirmation; basis and use switches ask only when they
 * change geometry or convert. A declined or rejected switch restores the field. After each wait a
 * step checks whether the session, panel or queue generation has moved on, and stops if so.
 * Settled values get their derived keys synced, are written to the panel, and a build is
 * scheduled.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only its first eight hex digits are used, in the link info that `KnobPullLinkInfo` builds.
    /// </summary>
    private Guid _kplItemId;
    /// <summary>
    /// Cancelled when a confirmation dialog opens and when raw draft text is pushed into the
    /// session.
    /// </summary>
    private CancellationTokenSource? _kplDelay;
    /// <summary>
    /// Tail of the chain of queued steps: each queued step awaits the previous tail and then
    /// publishes its own completion task here.
    /// </summary>
    private Task? _kplStepQueue;

    /// <summary>
    /// Incremented on every field call, so hold names stay unique even for the same field, such as
    /// "style#4" and then "style#5".
    /// </summary>
    private long _kplHoldSerial;
    /// <summary>
    /// Captured when a step starts; once the stored value no longer matches, that step counts as
    /// superseded.
    /// </summary>
    private long _kplQueueGeneration;
    /// <summary>
    /// While set, field clicks and draft events return at once without doing anything.
    /// </summary>
    private bool _kplUpdating;

    // True while a foreground confirmation dialog is open.
    private bool _kplConfirming;

    /// <summary>
    /// Incremented for every dialog; only the dialog whose serial is still current may clear the
    /// confirming state when it closes.
    /// </summary>
    private long _kplConfirmSerial;
    /// <summary>
    /// Task of the dialog currently open; set to null only when the latest dialog closes.
    /// </summary>
    private Task<string>? _kplConfirmTask;
    /// <summary>
    /// Builds the status note lazily, so the text is produced when it is shown.
    /// </summary>
    private Func<string>? _kplNote;
    /// <summary>
    /// Snapshot of the panel values taken after a step settles or a field is restored.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _kplPriorInput;

    /// <summary>
    /// Builds the before and after maps for one step. For a multi-field, the candidate keys are all
    /// keys in `values`. Otherwise they are the field itself, or the base field plus its `SetId`
    /// key when the base is optional, followed by every derived key other than the field. Example:
    /// style goes from a to b and derived key d stays the same, giving Before {style:a} and After
    /// {style:b}.
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> After)
        KnobPullStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var b = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var a = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var draftField = KnobPullTemplateDefinition.BaseOf(field);
        IEnumerable<string> keys = IsKnobPullMultiField(field)
            ? values.Keys
            : (KnobPullTemplateDefinition.IsOptional(draftField)
                ? new[] { draftField, KnobPullTemplateDefinition.SetId(draftField) }
                : new[] { field })
                .Concat(KnobPullTemplateDefinition.DerivedKeys.Where(k => k != field));
        foreach (var k in keys)
        {
            // A key missing from either map cannot be recorded as a pair, so it is skipped.
            if (!before.TryGetValue(k, out var x) || !values.TryGetValue(k, out var y))
                continue;
            // The clicked field is kept even if its value did not change; other keys are kept only
            // when they changed.
            if (k == field || !Equals(x, y))
            {
                b[k] = x;
                a[k] = y;
            }
        }

        return (b, a);
    }

    /// <summary>
    /// Runs one field change end to end. When `clickBefore` is supplied, a copy of it is the
    /// pre-click state; otherwise that state comes from `KnobPullInputBeforeClick`.
    /// </summary>
    private async Task HandleKnobPullFieldCoreAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        if (_kplUpdating || _kplEdit is not { } edit || _kplPanel is not { } vm)
            return;
        var values = KnobPullValues();
        var before = clickBefore is null
            ? KnobPullInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = KnobPullTemplateDefinition.BaseOf(field);
        // Records the field group of the base field, taking the previous group as input.
        _kplLastFieldGroup = KnobPullFieldGroup(draftField, _kplLastFieldGroup);
        var structural = IsKnobPullStructuralField(field);
        // Queues only when the edit is applied, the field is structural or a step is already
        // pending, and the field is a multi-field or really changed. Example: an applied edit, a
        // non-structural field and no pending step is not queued, so it never joins the chain.
        var queued = edit.IsApplied
                     && (structural || KnobPullStepPending(edit, before))
                     && (IsKnobPullMultiField(field)
                         || before.TryGetValue(field, out var was) && !Equals(was, values[field]));

        // The previous tail is captured before this step replaces it.
        var earlier = queued ? _kplStepQueue : null;
        // Continuations run asynchronously, so steps waiting on this one do not run inline inside
        // `TrySetResult` in the `finally` block.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity token for this step's entry in `_kplQueuedSteps`, matched by reference on
        // removal.
        var token = new object();
        var hold = $"{field}#{++_kplHoldSerial}";
        var generation = _kplQueueGeneration;
        if (done is not null)
        {
            // Published before any await, so a click that arrives while this step waits chains
            // behind it.
            _kplStepQueue = done.Task;
            (Dictionary<string, TemplateParameterValue> stepBefore, Dictionary<string, TemplateParameterValue> stepAfter) =
                KnobPullStepChanges(field, before, values);
            // Steps with no recorded changes add no queue entry, but they still hold the step.
            if (stepBefore.Count > 0)
                _kplQueuedSteps.Add((token, field, stepBefore, stepAfter));

            // Released in the `finally` block, however the method exits.
            edit.HoldStep(hold);
        }

        // A rebuild of the pre-click state starts only for a queued step with no unfinished
        // predecessor, and only when `NeedsKnobPullPriorCommit` asks for it. It is awaited inside
        // `EndKnobPullUiGapAsync`.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted)
                          && NeedsKnobPullPriorCommit(edit, before)
            ? RebuildKnobPullAsync(before)
            : null;

        // Makes the earlier step and the prior commit be awaited only once; later gap calls only
        // recheck supersession.
        var registered = false;
        try
        {
            // When `KnobPullSwitchMayConfirm` is false, the step waits for earlier work before
            // anything else. Otherwise the wait happens inside the case, after any dialog, so the
            // dialog can appear while earlier steps still run.
            if (!KnobPullSwitchMayConfirm(field) && !await EndKnobPullUiGapAsync())
                return;

            // Collects only the values that differ from the panel's current values.
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                // An unchanged style breaks out of the switch at once and goes straight to the
                // shared wait and sync.
                case "style":
                    if (!KnobPullSwitchChanged())
                        break;
                    var styleTo = KnobPullParameterResolver.E(values, "style");
                    var prior = KnobPullValues();
                    // The style switch is computed on the thread pool from a fresh snapshot of the
                    // panel values.
                    var change = await Task.Run(() => KnobPullParameterResolver.StyleSwitch(
                        prior, KnobPullParameterResolver.E(values, "style")));
                    // A superseded step shows no dialog and counts as not confirmed.
                    var styleConfirmed = !KnobPullSuperseded()
                        && await AskKnobPullAsync(CadTexts.Format("KnobPull.StyleChange.Title",
                               KnobPullChoiceName("style", change.From), KnobPullChoiceName("style", styleTo)),
                               CadTexts.Format("KnobPull.StyleChange.Body", _kplName!),
                               "confirm",
                               CadTexts.Format("KnobPull.StyleChange.Confirm", KnobPullChoiceName("style", styleTo)),
                               Array.Empty<(string Content, string Key, string Mnemonic)>(), details: KnobPullStyleDetails(change)) == "confirm";
                    // Waits for earlier steps only after the dialog has closed.
                    if (!await EndKnobPullUiGapAsync())
                        return;
                    if (!styleConfirmed)
                    {
                        // A declined change puts the old style back, unless a newer step already
                        // owns the panel.
                        if (!KnobPullSuperseded())
                            await RestoreKnobPullFieldAsync(field, before);
                        return;
                    }
                    if (KnobPullSuperseded())
                        return;
                    KnobPullSwitchApply(change.Draft, updates);
                    // The issue heads are joined now and captured by the note closure.
                    var firstIssues = string.Join(CadTexts["KnobPull.Arg.ClauseSeparator"],
                        change.FirstIssues.Select(i => KnobPullIssueHead(i.Code, i.Message)));
                    _kplNote = () => CadTexts.Format("KnobPull.Host.Style.Settled",
                        KnobPullChoiceName("style", change.From), KnobPullChoiceName("style", styleTo),
                        firstIssues);
                    break;
                // A rejected switch shows a message and restores the field; an accepted one is
                // applied without any dialog.
                case "n.by":
                    if (!KnobPullSwitchChanged())
                        break;
                    var nby = KnobPullParameterResolver.PocketBasisSwitch(
                        KnobPullValues(), KnobPullParameterResolver.E(values, "n.by"));
                    if (!nby.Ok)
                    {
                        await KnobPullAlertAsync(nby);
                        return;
                    }
                    if (!await EndKnobPullUiGapAsync() || KnobPullSuperseded())
                        return;
                    KnobPullSwitchApply(nby.Changes, updates);
                    _kplNote = () => CadTexts["KnobPull.PocketBasis.Changed"];
                    break;
                case "u.by":
                    if (!KnobPullSwitchChanged())
                        break;
                    var uby = KnobPullParameterResolver.HoleBasisSwitch(
                        KnobPullValues(), KnobPullParameterResolver.E(values, "u.by"));
                    if (!uby.Ok)
                    {
                        await KnobPullAlertAsync(uby);
                        return;
                    }
                    // Only a switch that changes geometry needs confirmation; otherwise the step
                    // just waits for earlier work.
                    if (uby.ChangesGeometry)
                    {
                        var keepConfirmed = !KnobPullSuperseded()
                                            && await AskKnobPullAsync(CadTexts["KnobPull.Basis.GeometryTitle"],
                                                KnobPullBasisText(uby), "confirm",
                                                CadTexts["KnobPull.Basis.GeometryConfirm"],
                                                Array.Empty<(string Content, string Key, string Mnemonic)>()) == "confirm";
                        if (!await EndKnobPullUiGapAsync())
                            return;
                        if (!keepConfirmed)
                        {
                            if (!KnobPullSuperseded())
                                await RestoreKnobPullFieldAsync(field, before);
                            return;
                        }
                    }
                    else if (!await EndKnobPullUiGapAsync())
                    {
                        return;
                    }

                    if (KnobPullSuperseded())
                        return;
                    KnobPullSwitchApply(uby.Changes, updates);
                    _kplNote = () => CadTexts["KnobPull.Basis.Changed"];
                    break;
                // Both use fields share one path; the field name picks the resolver and the dialog
                // title.
                case "h.use":
                case "b.use":
                    if (!KnobPullSwitchChanged())
                        break;
                    var basis = KnobPullParameterResolver.B(values, field);
                    var beforeUse = KnobPullValues();
                    var use = field == "h.use"
                        ? KnobPullParameterResolver.HardwareUseSwitch(beforeUse, basis)
                        : KnobPullParameterResolver.BoardUseSwitch(beforeUse, basis);
                    if (!use.Ok)
                    {
                        await KnobPullAlertAsync(use);
                        return;
                    }
                    // Only a converting switch asks first; otherwise the step just waits for
                    // earlier work.
                    if (use.Converts)
                    {
                        var keepConfirmed = !KnobPullSuperseded()
                                            && await AskKnobPullAsync(CadTexts[field == "h.use" ? "KnobPull.Use.HardwareTitle" : "KnobPull.Use.BoardTitle"],
                                                KnobPullBasisText(use), "confirm",
                                                CadTexts["KnobPull.Use.ConvertConfirm"],
                                                Array.Empty<(string Content, string Key, string Mnemonic)>()) == "confirm";
                        if (!await EndKnobPullUiGapAsync())
                            return;
                        if (!keepConfirmed)
                        {
                            if (!KnobPullSuperseded())
                                await RestoreKnobPullFieldAsync(field, before);
                            return;
                        }
                    }
                    else if (!await EndKnobPullUiGapAsync())
                    {
                        return;
                    }
                    if (KnobPullSuperseded())
                        return;
                    KnobPullSwitchApply(use.Changes, updates);
                    _kplNote = () => CadTexts["KnobPull.Use.Changed"];
                    break;
            }

            // For fields with no case this is the first wait; after a case it only rechecks
            // supersession.
            if (!await EndKnobPullUiGapAsync() || KnobPullSuperseded())
                return;

            // Overlays the switch updates on the panel values, so `SyncDerived` sees the new
            // state; its results enter `updates` only where they differ from the panel.
            var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach (var (k, v) in updates)
                draft[k] = v;

            KnobPullSwitchApply(KnobPullParameterResolver.SyncDerived(draft), updates);
            // The panel is written only when at least one value changed.
            if (updates.Count > 0)
                SetKnobPullValues(updates);
            _kplPriorInput = KnobPullValues();

            // Only a style change needs the style choices filled again.
            if (field == "style")
                FillKnobPullStyleChoices(vm);
            vm.RefreshResolution();
            RefreshKnobPullPanel();
            ScheduleKnobPullBuild();
        }
        finally
        {
            // Runs on every exit, including stale returns. It drops this step's queue entry by
            // token, completes its task so the next queued step can go on, and releases the hold.
            _kplQueuedSteps.RemoveAll(queuedStep => ReferenceEquals(queuedStep.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Awaits the earlier step, then the prior commit, only on the first call; every call
        // reports whether the step is still current.
        async Task<bool> EndKnobPullUiGapAsync()
        {
            if (!registered)
            {
                registered = true;
                // `ConfigureAwait(true)` resumes on the captured context, so the panel is touched
                // from the same context as before the wait.
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !KnobPullSuperseded();
        }

        // The step is stale once the session or panel is replaced or the queue generation moves on.
        bool KnobPullSuperseded()
            => !ReferenceEquals(_kplEdit, edit) || !ReferenceEquals(_kplPanel, vm) || _kplQueueGeneration != generation;

        // The clicked field really moved from its value before the click.
        bool KnobPullSwitchChanged()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);

        // Every switched value that differs from the panel's goes into the updates.
        void KnobPullSwitchApply(IReadOnlyDictionary<string, TemplateParameterValue> changes,
            Dictionary<string, TemplateParameterValue> updates)
        {
            // A key missing from the panel values counts as different and is added.
            foreach (var (key, value) in changes)
                if (!values.TryGetValue(key, out var current) || !Equals(current, value)) updates[key] = value;
        }

        // A rejected switch never goes through: the message shows while the step is current, and
        // the field is restored once the step has settled and is still current.
        async Task KnobPullAlertAsync(KnobPullBasisChange change)
        {
            if (!KnobPullSuperseded())
                await AskKnobPullAsync(CadTexts["KnobPull.Basis.RejectTitle"], KnobPullBasisText(change), "keep",
                    CadTexts["KnobPull.Basis.Keep"], Array.Empty<(string, string, string)>());
            if (!await EndKnobPullUiGapAsync()) return;
            if (!KnobPullSuperseded()) await RestoreKnobPullFieldAsync(field, before);
        }
    }

    /// <summary>
    /// Yields dialog detail lines lazily. The dormant line is picked by `AddsPositions`, then
    /// `RemovesPositions`, else the head text. The size line appears only when both envelopes are
    /// present, and the pending line only when `DormantPending` is non-empty, with duplicate labels
    /// removed.
    /// </summary>
    private IEnumerable<DeskPlateLine> KnobPullStyleDetails(KnobPullStyleChange change)
    {
        yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Members"],
            CadTexts.Format("KnobPull.StyleChange.MembersValue",
                KnobPullChoiceName("style", change.From), KnobPullChoiceName("style", change.To)), "Design.KnobPull.StyleChange.Members");
        yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Kept"],
            CadTexts["KnobPull.StyleChange.KeptValue"], "Design.KnobPull.StyleChange.Kept");
        yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Dormant"],
            CadTexts[change.AddsPositions ? "KnobPull.StyleChange.DormantToPull"
                : change.RemovesPositions ? "KnobPull.StyleChange.DormantToKnob" : "KnobPull.StyleChange.DormantHead"], "Design.KnobPull.StyleChange.Dormant");
        if (change.EnvelopeBefore is { } eb && change.EnvelopeAfter is { } ea)
            yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Size"],
                CadTexts.Format("KnobPull.StyleChange.SizeValue", KpT3(eb), KpT3(ea)), "Design.KnobPull.StyleChange.Size");
        yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Result"],
            change.ResultValid ? CadTexts["KnobPull.StyleChange.ResultValid"]
                : CadTexts.Format("KnobPull.StyleChange.ResultDraft",
                    string.Join(CadTexts["KnobPull.Arg.ClauseSeparator"], change.FirstIssues.Select(i => KnobPullIssueHead(i.Code, i.Message)))), "Design.KnobPull.StyleChange.Result");
        if (change.DormantPending.Count > 0)
            yield return new DeskPlateLine(CadTexts["KnobPull.StyleChange.Pending"],
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], change.DormantPending.Select(KnobPullFieldLabel).Distinct()), "Design.KnobPull.StyleChange.Pending");
    }

    /// <summary>
    /// Returns empty text for an empty code. An extra code is appended after the clause separator,
    /// using its own phrase as the message.
    /// </summary>
    private string KnobPullBasisText(KnobPullBasisChange change)
    {
        if (change.Code.Length == 0)
            return "";

        var text = KnobPullIssueText(change.Code, change.Message);
        if (change.Extra.Length != 0)
            text += CadTexts["KnobPull.Arg.ClauseSeparator"]
                    + KnobPullIssueText(change.Extra, KnobPullParameterResolver.Phrase(change.Extra));
        return text;
    }

    private async Task RestoreKnobPullFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Lets the caller's continuation return once before the field is written back.
        await Task.Yield();
        RestoreKnobPullField(field, before);
    }

    /// <summary>
    /// Does nothing without a session and a panel, or when the field has no pre-click value.
    /// Otherwise it writes that single value back, resolves the draft of its base field and
    /// refreshes the snapshot. If the applied edit then matches its committed parameters, only the
    /// panel refreshes; in every other case a build is scheduled.
    /// </summary>
    private void RestoreKnobPullField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_kplEdit is not { } edit || _kplPanel is null || !before.TryGetValue(field, out var value))
            return;
        SetKnobPullValues(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = value });

        var draftField = KnobPullTemplateDefinition.BaseOf(field);
        edit.ResolveDraft(draftField);
        _kplPriorInput = KnobPullValues();
        if (field == "style" && _kplPanel is { } panel)
            FillKnobPullStyleChoices(panel);
        if (edit.IsApplied
            && RestoreCommittedIfUnchanged(edit, KnobPullValues(), edit.Committed?.Parameters))
        {
            UpdateKnobPullEligibility();
            RefreshKnobPullPanel();
            return;
        }
        ScheduleKnobPullBuild();
    }

    /// <summary>
    /// Shows one modal dialog and returns the key of the chosen answer. The `finally` block ends
    /// the confirm state even when the dialog throws.
    /// </summary>
    private async Task<string> AskKnobPullAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Content, string Key, string Mnemonic)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        var serial = ++_kplConfirmSerial;
        _kplConfirming = true;
        // A build delayed by the last edit must not start underneath this
        // modal dialog.
        _kplDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _kplConfirmTask = ask;
        try
        {
            return await ask;
        }
        finally
        {
            EndKnobPullConfirm(serial);
        }
    }

    /// <summary>
    /// Ends the confirm state for a dialog. A stale serial returns at once, so an older dialog
    /// closing cannot clear a newer dialog's state.
    /// </summary>
    private void EndKnobPullConfirm(long serial)
    {
        if (serial != _kplConfirmSerial)
            return;
        _kplConfirming = false;
        _kplConfirmTask = null;

        if (_kplEdit is not { } edit || _kplPanel is not { } vm)
            return;
        // Acts only with no draft errors, no deferred drafts, an idle queue and a Draft or Stale
        // session.
        if (edit.DraftErrors.Count == 0
            && _kplDeferredDrafts.Count == 0
            && !KnobPullQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // If the values equal the committed parameters, the committed result is shown again
            // without a build; otherwise a build is scheduled and the panel refresh is skipped.
            if (edit.IsApplied
                && RestoreCommittedIfUnchanged(edit, KnobPullValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("KnobPull.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateKnobPullEligibility();
            }
            else
            {
                ScheduleKnobPullBuild();
                return;
            }
        }

        RefreshKnobPullPanel();
    }

    /// <summary>
    /// Builds "body=" plus the first eight hex digits of the item id, then ";at=" plus the current
    /// UTC time to the second in invariant culture.
    /// </summary>
    private string KnobPullLinkInfo()
        => "body=" + _kplItemId.ToString("N")[..8]
           + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Refuses while drafts have errors and reports when the resolver returns null. Otherwise it
    /// writes the linked values and reports the step against the values from before the link.
    /// </summary>
    public void LinkKnobPullEvidence()
    {
        if (_kplEdit is not { } edit || _kplPanel is not { } vm)
            return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["KnobPull.Host.EvidenceDraft"]);
            return;
        }
        var values = KnobPullValues();
        var after = KnobPullParameterResolver.EvidenceLink(values, KnobPullLinkInfo());
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["KnobPull.Host.EvidenceNoGeometry"]);
            return;
        }
        SetKnobPullValues(after);
        vm.RefreshResolution();
        _kplNote = () => CadTexts["KnobPull.Host.EvidenceLinked"];
        KnobPullStepChanged("evidence", values);
    }

    /// <summary>
    /// Same flow as linking, but a null result from the resolver has its own status text.
    /// </summary>
    public void RelinkKnobPullEvidence()
    {
        if (_kplEdit is not { } edit || _kplPanel is not { } vm)
            return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["KnobPull.Host.EvidenceDraft"]);
            return;
        }
        var values = KnobPullValues();
        var after = KnobPullParameterResolver.EvidenceRelink(values, KnobPullLinkInfo());
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["KnobPull.Host.EvidenceRelinkNone"]);
            return;
        }
        SetKnobPullValues(after);
        vm.RefreshResolution();
        _kplNote = () => CadTexts["KnobPull.Host.EvidenceRelinked"];
        KnobPullStepChanged("evidence", values);
    }

    /// <summary>
    /// No draft-error check here. It returns when `E(values, "ev.st")` gives "none", and otherwise
    /// writes the unlink values and reports the step.
    /// </summary>
    public void UnlinkKnobPullEvidence()
    {
        if (_kplEdit is null || _kplPanel is not { } vm)
            return;
        var values = KnobPullValues();
        if (KnobPullParameterResolver.E(values, "ev.st") == "none")
            return;
        SetKnobPullValues(KnobPullParameterResolver.EvidenceUnlink());
        vm.RefreshResolution();
        _kplNote = () => CadTexts["KnobPull.Host.EvidenceUnlinked"];
        KnobPullStepChanged("evidence", values);
    }

    /// <summary>
    /// Handles raw text from the panel. A cleared value drops a deferred entry, or else resolves an
    /// existing draft error. Text for a field already deferred replaces the stored text. While an
    /// applied edit has a step pending, new text is deferred. Any other text goes straight into the
    /// session.
    /// </summary>
    private void KnobPullDraftChanged(object? sender, (string Field, bool HasValue, string Raw) draft)
    {
        if (_kplUpdating || _kplEdit is not { } edit)
            return;

        if (!draft.HasValue)
        {
            if (!_kplDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
            {
                edit.ResolveDraft(draft.Field);
                // A build is scheduled only when the values no longer match the committed
                // parameters.
                if (!RestoreCommittedIfUnchanged(edit, KnobPullValues(), edit.Committed?.Parameters))
                    ScheduleKnobPullBuild();
                RefreshViewportDimensions();
                SchedulePreviewRefresh(true);
            }
        }
        else if (_kplDeferredDrafts.ContainsKey(draft.Field))
        {
            _kplDeferredDrafts[draft.Field] = draft.Raw;
        }
        else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                 && KnobPullStepPending(edit, KnobPullValues()))
        {
            _kplDeferredDrafts[draft.Field] = draft.Raw;
            // Started without being awaited, so the handler goes on to refresh at once.
            DeferKnobPullDraftAsync(edit, draft.Field);
        }
        else
        {
            // Sending raw text cancels any delayed build and clears the building flag, so no build
            // runs on the unparsed input.
            edit.ChangeDraft(draft.Field, draft.Raw);
            _kplDelay?.Cancel();
            if (_kplPanel is not null)
                _kplPanel.IsBuilding = false;
            ShowKnobPullLastValidForRawInput(edit);
        }

        // Every branch ends here, so eligibility, the panel and the object tree refresh after each
        // draft event.
        UpdateKnobPullEligibility();
        RefreshKnobPullPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Returns when the session has been replaced. Otherwise it drops the raw-input diagnostic and
    /// refreshes the viewport dimensions and the preview.
    /// </summary>
    private void ShowKnobPullLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit != _kplEdit)
            return;
        DropKnobPullDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }
}
