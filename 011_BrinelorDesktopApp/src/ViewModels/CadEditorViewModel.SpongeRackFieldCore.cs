/*
 * Handles one change to a sponge rack panel field. Each change is judged against the last settled
 * input, can be chained behind earlier changes, and can ask the user to confirm or show why it was
 * rejected. It then writes any judged changes back to the panel, resyncs derived values and
 * schedules a rebuild. Changes that must wait form a chain through _srkStepQueue and
 * _srkQueuedSteps, each guarded by an edit hold and by the queue generation captured at the click.
 * Dialogs go through AskSpongeRackAsync, whose serial lets only the last dialog opened decide what
 * follows, and raw-input errors that arrive while steps are pending are deferred instead of being
 * recorded on the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Pending delayed work; it is cancelled when a dialog opens or when a raw-input error is
    /// recorded on the edit.
    /// </summary>
    private CancellationTokenSource? _srkDelay;
    /// <summary>
    /// Tail of the step chain: the completion task of the most recently queued step, which the next
    /// queued step awaits before it goes on.
    /// </summary>
    private Task? _srkStepQueue;
    /// <summary>
    /// When set, a needed prior commit alone makes SpongeRackStepPending report a step as pending.
    /// </summary>
    private bool _srkLastStepStructural;
    /// <summary>
    /// Makes each click's hold name unique across all fields, e.g. a click on "k.os" while the
    /// counter stands at 2 holds "k.os#3".
    /// </summary>
    private long _srkHoldSerial;
    /// <summary>
    /// True while a sponge rack dialog is open; only the dialog whose serial is still the latest
    /// clears it.
    /// </summary>
    private bool _srkConfirming;
    /// <summary>
    /// Incremented for each dialog, so the dialog that ends can tell whether a newer one has opened
    /// since.
    /// </summary>
    private long _srkConfirmSerial;
    /// <summary>
    /// Task of the latest open dialog; set to null when that dialog ends.
    /// </summary>
    private Task<string>? _srkConfirmTask;
    /// <summary>
    /// Produces the status note for the last finished step; each step branch sets it, and the style
    /// branch's may return null.
    /// </summary>
    private Func<string>? _srkNote;
    /// <summary>
    /// Panel values as of the last finished step or restore; this is the settled input a later
    /// click is judged against.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _srkPriorInput;

    /// <summary>
    /// Fields whose change queues behind the chain on its own, without needing an earlier step to
    /// be pending.
    /// </summary>
    internal static bool IsSpongeRackStructuralField(string field) => field
        is "style" or "s.use" or "dimBy" or "dr.by" or "b.win" or "s.or" or "s.st" or "k.gm" or "k.ob"
        or "w.hb" or "k.os" or "env.mode" or "dst.mode" or "k.shape" or "dr.keep" or "correction";

    /// <summary>
    /// Fields whose step compares every panel key instead of only the field and its derived keys,
    /// and which queue even when the clicked value itself is unchanged.
    /// </summary>
    private static bool IsSpongeRackMultiField(string field) =>
        field is "correction" or "dimBy" or "dr.by" or "k.gm" or "w.hb" or "style";

    // The input a click judges against: the last settled input with every queued step's
    // change laid over it.
    private Dictionary<string, TemplateParameterValue> SpongeRackInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Before any settled input exists, the current panel values serve as the base.
        Dictionary<string, TemplateParameterValue> settled = _srkPriorInput ?? values;
        // With nothing queued, the settled dictionary is returned as is, without a copy.
        if (_srkQueuedSteps.Count == 0)
            return settled;
        // Copied so the queued deltas do not write into _srkPriorInput.
        Dictionary<string, TemplateParameterValue> input = new(settled, StringComparer.Ordinal);
        // Deltas are laid on in queue order, so a later click wins: settled a=1 with queued deltas
        // a=2 then a=3 gives a=3.
        foreach (var step in _srkQueuedSteps)
        {
            foreach ((string key, TemplateParameterValue value) in step.IndependentDelta)
                input[key] = value;
        }
        return input;
    }

    /// <summary>
    /// Busy while any step record is queued or while the chain tail has not yet completed.
    /// </summary>
    private bool SpongeRackQueueBusy => _srkQueuedSteps.Count > 0
        || _srkStepQueue is { IsCompleted: false };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a structural last step counts only when a prior commit
    /// is also needed.
    /// </summary>
    private bool SpongeRackStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        SpongeRackQueueBusy || _srkLastStepStructural && NeedsSpongeRackPriorCommit(edit, before);

    // What one gesture asks to move, as two dictionaries the chain can merge click by click.
    private static (
        Dictionary<string, TemplateParameterValue> Clicked,
        Dictionary<string, TemplateParameterValue> IndependentDelta) SpongeRackStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> clicked = new(StringComparer.Ordinal);
        Dictionary<string, TemplateParameterValue> differing = new(StringComparer.Ordinal);
        string baseKey = SpongeRackTemplateDefinition.BaseOf(field);
        // Multi fields scan all panel keys. Other fields scan the field itself, or the base key
        // and its SetId key when the base is in OptionalKeys, followed by the derived keys other
        // than the field.
        IEnumerable<string> keys = IsSpongeRackMultiField(field)
            ? values.Keys
            : (SpongeRackTemplateDefinition.OptionalKeys.Contains(baseKey)
                ? new[] { baseKey, SpongeRackTemplateDefinition.SetId(baseKey) }
                : new[] { field })
            .Concat(SpongeRackParameterResolver.DerivedKeys.Where(k => k != field));
        foreach (string key in keys)
        {
            // A key missing from either side is skipped, so a key that the click added or removed
            // records nothing.
            if (!before.TryGetValue(key, out TemplateParameterValue old) ||
                !values.TryGetValue(key, out TemplateParameterValue next))
                continue;
            // The clicked field records even when its value is unchanged.
            if (key == field || !Equals(old, next))
            {
                // Example: a single field x unchanged at 5 while derived y moves from 1 to 2
                // yields clicked {x:5, y:1} and delta {x:5, y:2}.
                clicked[key] = old;
                differing[key] = next;
            }
        }
        return (clicked, differing);
    }

    /// <summary>
    /// Runs one field change as a step; callers may pass the values the click started from, and
    /// every exit passes through the finally block, which unlinks the step from the chain.
    /// </summary>
    private async Task HandleSpongeRackFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Ignored while _srkUpdating is set or when no edit or panel is present.
        if (_srkUpdating || _srkEdit is null || _srkPanel is not { } vm)
            return;
        var values = SpongeRackValues();
        // An explicit click origin is the VALUE the click started from — not the state
        // at the moment the step runs, which by then holds values already written.
        var before = clickBefore is null
            ? SpongeRackInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        string draftField = SpongeRackTemplateDefinition.BaseOf(field);
        _srkLastFieldGroup = SpongeRackFieldGroup(draftField, _srkLastFieldGroup);
        bool structural = IsSpongeRackStructuralField(field);
        // Captured so the step keeps working on this edit even if _srkEdit is replaced;
        // SpongeRackStepSuperseded detects that case.
        TemplateEditSession<CadPartSetTemplateInstance> edit = _srkEdit;
        // A step queues only against an applied edit, only when the field is structural or a step
        // is pending, and only when a multi field was touched or the clicked value really changed.
        // A field missing from before never queues.
        bool queued = edit.IsApplied &&
            (structural || SpongeRackStepPending(edit, before)) &&
            (IsSpongeRackMultiField(field) ||
                (before.TryGetValue(field, out TemplateParameterValue old) &&
                    !Equals(old, values[field])));
        Task? earlier = queued ? _srkStepQueue : null;
        // Continuations run asynchronously, so completing this task in the finally block does not
        // run the next step inline inside it.
        TaskCompletionSource? done = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        // One token per click.
        var token = new object();
        string hold = field + "#" + ++_srkHoldSerial;
        // If _srkQueueGeneration moves on elsewhere, this step stops at its next settle or
        // supersession check.
        long generation = _srkQueueGeneration;
        // Appends with the hold, before any await.
        if (done is not null)
        {
            // A click that arrives during any of this step's awaits therefore finds this task as
            // its earlier step.
            _srkStepQueue = done.Task;
            (Dictionary<string, TemplateParameterValue> clicked,
                Dictionary<string, TemplateParameterValue> delta) = SpongeRackStepChanges(
                field, before, values);
            // A step that recorded nothing still joins the chain through its task, but it adds no
            // delta for later clicks to judge against.
            if (clicked.Count > 0)
                _srkQueuedSteps.Add((token, field, clicked, delta));
            edit.HoldStep(hold);
        }
        // A prior commit starts here only when no earlier step is still running; it rebuilds from
        // the click's input.
        Task? priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsSpongeRackPriorCommit(edit, before)
            ? RebuildSpongeRackAsync(before)
            : null;
        bool registered = false;
        try
        {
            // Fields that SpongeRackSwitchMayConfirm rejects wait for earlier steps before they
            // are judged. The others judge, and possibly ask, first and settle afterwards, so a
            // dialog is not held back by the chain.
            if (!SpongeRackSwitchMayConfirm(field) && !await SettleStepBeforeConfirmAsync())
                return;
            // Collects every key whose judged value differs from the panel's current one.
            Dictionary<string, TemplateParameterValue> independentDelta = new(StringComparer.Ordinal);
            switch (field)
            {
                case "style":
                    // A disallowed edit breaks out to the common tail, which still syncs derived
                    // values only when the edit is unapplied rather than superseded.
                    if (!SpongeRackEditAllowed())
                        break;
                    string styleTo = SpongeRackParameterResolver.E(values, "style");
                    // Judging works on a copy of the click's input, so writes made during the
                    // awaits below do not change it.
                    Dictionary<string, TemplateParameterValue> prior = SpongeRackInputBook();
                    // The style switch is computed on the thread pool, and the await resumes on
                    // the captured context.
                    SpongeRackStyleChange styleChange = await Task.Run(() =>
                        SpongeRackParameterResolver.StyleSwitch(prior, styleTo));
                    // A superseded step skips the dialog and counts as declined, but it then
                    // returns without restoring, leaving the field to the newer step.
                    bool confirmed = !SpongeRackStepSuperseded() &&
                        await AskSpongeRackAsync(
                            CadTexts.Format("SpongeRack.StyleChange.Title",
                                SpongeRackChoiceName("style", styleChange.From),
                                SpongeRackChoiceName("style", styleTo)),
                            CadTexts.Format("SpongeRack.StyleChange.Body", _srkName),
                            "confirm", CadTexts["SpongeRack.StyleChange.Confirm"],
                            Array.Empty<(string, string, string)>(),
                            SpongeRackStyleDetails(styleChange)) == "confirm";
                    // Earlier steps settle only after the answer, so the dialog can be shown while
                    // they still run.
                    if (!await SettleStepBeforeConfirmAsync())
                        return;
                    if (!confirmed)
                    {
                        // Declining puts the field back to the value the click started from,
                        // unless a newer step already owns it.
                        if (!SpongeRackStepSuperseded())
                            await RestoreSpongeRackFieldAsync(field, before);
                        return;
                    }
                    // Checked again because the chain may have moved on while this step waited for
                    // earlier steps.
                    if (SpongeRackStepSuperseded())
                        return;
                    // Only draft values that differ from the panel go into the delta.
                    InstallJudged(styleChange.Draft, independentDelta);
                    // The note is built on demand from the first issue the style change reported,
                    // or is null when there is none.
                    _srkNote = () => styleChange.FirstIssues.FirstOrDefault() is { } styleSnapped
                        ? CadTexts.Format("SpongeRack.StyleChange.Snapped",
                            SpongeRackIssueHead(styleSnapped.Code, styleSnapped.Message),
                            SpongeRackIssueText(styleSnapped.Code, styleSnapped.Message))
                        : null;
                    break;
                case "dimBy" or "dr.by" or "k.gm" or "w.hb":
                    if (!SpongeRackEditAllowed())
                        break;
                    string to = SpongeRackParameterResolver.E(values, field);
                    Dictionary<string, TemplateParameterValue> bookPrior = SpongeRackInputBook();
                    // Each field maps to its own resolver switch; the default arm serves "w.hb".
                    SpongeRackBasisChange basisSwitch = field switch
                    {
                        "dimBy" => SpongeRackParameterResolver.DimensionBasisSwitch(bookPrior, to),
                        "dr.by" => SpongeRackParameterResolver.SlopeBasisSwitch(bookPrior, to),
                        "k.gm" => SpongeRackParameterResolver.HookModeSwitch(bookPrior, to),
                        _ => SpongeRackParameterResolver.HoleBasisSwitch(bookPrior, to)
                    };
                    // A rejected switch shows a single keep action and then restores the field;
                    // the dialog's answer is not read.
                    if (!basisSwitch.Ok)
                    {
                        if (!SpongeRackStepSuperseded())
                            await AskSpongeRackAsync(
                                CadTexts["SpongeRack.Basis.RejectTitle"],
                                SpongeRackBasisText(basisSwitch),
                                "keep",
                                CadTexts["SpongeRack.Basis.Keep"],
                                Array.Empty<(string, string, string)>());
                        if (!await SettleStepBeforeConfirmAsync())
                            return;
                        if (!SpongeRackStepSuperseded())
                            await RestoreSpongeRackFieldAsync(field, before);
                        return;
                    }
                    // An accepted switch settles before installing, so its changes land after the
                    // earlier steps' writes.
                    if (!await SettleStepBeforeConfirmAsync())
                        return;
                    if (SpongeRackStepSuperseded())
                        return;
                    InstallJudged(basisSwitch.Changes, independentDelta);
                    _srkNote = () => basisSwitch.Message;
                    break;
                case "s.use":
                    if (!SpongeRackEditAllowed())
                        break;
                    bool spongeOn = SpongeRackParameterResolver.B(values, "s.use");
                    SpongeRackBasisChange spongeChange = SpongeRackParameterResolver.SpongeUseSwitch(
                        SpongeRackInputBook(), spongeOn);
                    if (!spongeChange.Ok)
                    {
                        if (!SpongeRackStepSuperseded())
                            await AskSpongeRackAsync(
                                CadTexts["SpongeRack.Basis.RejectTitle"],
                                SpongeRackBasisText(spongeChange),
                                "keep",
                                CadTexts["SpongeRack.Basis.Keep"],
                                Array.Empty<(string, string, string)>());
                        if (!await SettleStepBeforeConfirmAsync())
                            return;
                        if (!SpongeRackStepSuperseded())
                            await RestoreSpongeRackFieldAsync(field, before);
                        return;
                    }
                    // Unlike the basis switches, an accepted sponge change installs nothing here;
                    // only the derived sync in the common tail can move further values.
                    if (!await SettleStepBeforeConfirmAsync())
                        return;
                    if (SpongeRackStepSuperseded())
                        return;
                    string spongeKey = spongeOn
                        ? "SpongeRack.Host.SpongeUseOn"
                        : "SpongeRack.Host.SpongeUseOff";
                    _srkNote = () => CadTexts[spongeKey];
                    break;
                // Choice and flag fields only set a note naming the new state; the common tail
                // does the derived sync.
                case "s.or" or "s.st" or "k.os" or "env.mode" or "dst.mode" or "k.shape":
                    if (!SpongeRackEditAllowed())
                        break;
                    string choice = SpongeRackParameterResolver.E(values, field);
                    _srkNote = () => CadTexts.Format(field switch
                    {
                        "s.or" => "SpongeRack.Host.OuterChoice",
                        "s.st" => "SpongeRack.Host.StepChoice",
                        "k.os" => "SpongeRack.Host.HangOverreachChoice",
                        "env.mode" => "SpongeRack.Host.SeparateChoice",
                        "dst.mode" => "SpongeRack.Host.RideChoice",
                        _ => "SpongeRack.Host.ShapeChoice"
                    }, SpongeRackChoiceName(field, choice));
                    break;
                case "b.win" or "k.ob" or "dr.keep":
                    if (!SpongeRackEditAllowed())
                        break;
                    // For example, "b.win" switched on reads the text under
                    // "SpongeRack.Host.Flag.b.win.On".
                    string flagKey = "SpongeRack.Host.Flag." + field + "." +
                        (SpongeRackParameterResolver.B(values, field) ? "On" : "Off");
                    _srkNote = () => CadTexts[flagKey];
                    break;
            }
            // Every path reaches this final settle, including branches that never waited and
            // disallowed edits that broke out early.
            if (!await SettleStepBeforeConfirmAsync() || SpongeRackStepSuperseded())
                return;
            // The panel values with the judged delta laid over them form the input from which
            // derived values are recomputed.
            var updates = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach ((string key, TemplateParameterValue value) in independentDelta)
                updates[key] = value;
            // Any synced value that differs from the panel replaces the delta's entry for that
            // key.
            InstallJudged(SpongeRackParameterResolver.SyncDerived(updates), independentDelta);
            if (independentDelta.Count > 0)
                SetSpongeRackValues(independentDelta);
            // After the writes, the panel becomes the settled input for the next click.
            _srkPriorInput = SpongeRackValues();
            if (field == "style")
            {
                // Style choice lists and group labels are refilled only after a style step.
                FillSpongeRackStyleChoices(vm);
                RefreshSpongeRackGroupLabels(vm);
            }
            vm.RefreshResolution();
            RefreshSpongeRackPanel();
            ScheduleSpongeRackBuild();
        }
        finally
        {
            // Runs on every exit, including early returns: it drops this step's record, lets the
            // next chained step proceed, and releases the hold.
            _srkQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Earlier steps and the prior commit finish first; the step goes on only while its queue
        // generation still holds.
        async Task<bool> SettleStepBeforeConfirmAsync()
        {
            // Resumes on the captured context; awaiting an already completed task returns at once,
            // so settling again after the first time costs nothing.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            // Callers return on false without writing or restoring anything.
            return generation == _srkQueueGeneration;
        }

        // A closed or replaced edit, a queue reset, or a newer click on the same field overtakes
        // this step.
        bool SpongeRackStepSuperseded() =>
            edit != _srkEdit || vm != _srkPanel || generation != _srkQueueGeneration ||
            _srkQueuedSteps.SkipWhile(step => !ReferenceEquals(step.Token, token)).Skip(1).Any(step => step.Field == field);

        // An edit is allowed only when it is applied and this step still owns it.
        bool SpongeRackEditAllowed() => edit.IsApplied && !SpongeRackStepSuperseded();

        // The input the click is judged against, copied so later writes do not alter it.
        Dictionary<string, TemplateParameterValue> SpongeRackInputBook() => new(before, StringComparer.Ordinal);

        // Every judged value that differs from the panel's goes into the delta.
        void InstallJudged(IReadOnlyDictionary<string, TemplateParameterValue>? judged,
            Dictionary<string, TemplateParameterValue> delta)
        {
            // A null judgement installs nothing.
            foreach ((string key, TemplateParameterValue value) in judged ?? new Dictionary<string, TemplateParameterValue>())
            {
                // A key missing from the panel counts as differing.
                if (!values.TryGetValue(key, out TemplateParameterValue current) || !Equals(current, value))
                    delta[key] = value;
            }
        }
    }

    // The style change receipt: members, shared values, dormant and enabled groups,
    // the overall size both ways, and whether the result is valid.
    private IEnumerable<DeskPlateLine> SpongeRackStyleDetails(
        SpongeRackStyleChange change)
    {
        // Lines are yielded on demand, so their texts are built when the dialog enumerates them.
        yield return new DeskPlateLine(
            CadTexts["SpongeRack.StyleChange.Members"],
            CadTexts["SpongeRack.StyleChange.MembersValue"],
            "Design.SpongeRack.StyleChange.Members");
        yield return new DeskPlateLine(
            CadTexts["SpongeRack.StyleChange.Shared"],
            CadTexts.Format("SpongeRack.StyleChange.SharedValue",
                SpongeRackParameterResolver.R(SpongeRackParameterResolver.N(change.Draft, "H"), 2)),
            "Design.SpongeRack.StyleChange.Shared");
        // Group lines appear only when the style change lists at least one group.
        if (change.DormantGroups.Count > 0)
            yield return new DeskPlateLine(
                CadTexts["SpongeRack.StyleChange.Dormant"],
                string.Join(CadTexts["SpongeRack.Arg.ClauseSeparator"],
                    change.DormantGroups.Select(g => CadTexts["SpongeRack.StyleChange.Group." + g])),
                "Design.SpongeRack.StyleChange.Dormant");
        if (change.EnabledGroups.Count > 0)
            yield return new DeskPlateLine(
                CadTexts["SpongeRack.StyleChange.Enabled"],
                string.Join(CadTexts["SpongeRack.Arg.ClauseSeparator"],
                    change.EnabledGroups.Select(g => CadTexts["SpongeRack.StyleChange.Group." + g])),
                "Design.SpongeRack.StyleChange.Enabled");
        // The size line needs both envelopes and is omitted if either is missing.
        if (change.EnvelopeBefore is { } before && change.EnvelopeAfter is { } after)
            yield return new DeskPlateLine(
                CadTexts["SpongeRack.StyleChange.Size"],
                CadTexts.Format("SpongeRack.StyleChange.SizeValue", SrkT3(before), SrkT3(after)),
                "Design.SpongeRack.StyleChange.Size");
        // A draft result lists the head of each first issue, joined by the clause separator.
        yield return new DeskPlateLine(
            CadTexts["SpongeRack.StyleChange.Result"],
            change.ResultValid
                ? CadTexts["SpongeRack.StyleChange.ResultValid"]
                : CadTexts.Format("SpongeRack.StyleChange.ResultDraft",
                    string.Join(CadTexts["SpongeRack.Arg.ClauseSeparator"],
                        change.FirstIssues.Select(i => SpongeRackIssueHead(i.Code, i.Message)))),
            "Design.SpongeRack.StyleChange.Result");
    }

    /// <summary>
    /// Without an issue code, the rejection dialog gets an empty body.
    /// </summary>
    private string SpongeRackBasisText(SpongeRackBasisChange change) =>
        change.Code.Length > 0
            ? SpongeRackIssueText(change.Code, change.Message)
            : "";

    private async Task RestoreSpongeRackFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields first, so the restore runs in a later continuation rather than inside the
        // awaiting step.
        await Task.Yield();
        RestoreSpongeRackField(field, before);
    }

    private void RestoreSpongeRackField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _srkEdit;
        // Nothing is restored when the edit or panel is gone or when the click's input lacks the
        // field.
        if (edit is null || _srkPanel is null || !before.TryGetValue(field, out TemplateParameterValue value))
            return;
        // Only the clicked field is written back; other values stay as they are.
        SetSpongeRackValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        // Clears any draft error left on the field's base key.
        edit.ResolveDraft(SpongeRackTemplateDefinition.BaseOf(field));
        _srkPriorInput = SpongeRackValues();
        if (field == "style" && _srkPanel is { } panel)
        {
            FillSpongeRackStyleChoices(panel);
            RefreshSpongeRackGroupLabels(panel);
        }
        // When RestoreCommittedIfUnchanged reports true, the panel refreshes without a rebuild;
        // otherwise a rebuild is scheduled.
        if (edit.IsApplied &&
            RestoreCommittedIfUnchanged(edit, SpongeRackValues(), edit.Committed?.Parameters))
        {
            UpdateSpongeRackEligibility();
            RefreshSpongeRackPanel();
            return;
        }
        ScheduleSpongeRackBuild();
    }

    private async Task<string> AskSpongeRackAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string, string, string)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each dialog takes a new serial, and only the one still matching it when it ends may
        // clear the confirming state.
        long serial = ++_srkConfirmSerial;
        _srkConfirming = true;
        _srkDelay?.Cancel();
        Task<string> task = DeskPlateDialog.AskAsync(
            title,
            body,
            confirmKey,
            confirmText,
            options,
            details,
            cancel,
            confirmEnabled,
            null);
        _srkConfirmTask = task;
        try
        {
            // Returns the answer key, which callers compare against keys such as "confirm".
            return await task;
        }
        finally
        {
            // Runs whether the dialog completes or throws.
            EndSpongeRackConfirm(serial);
        }
    }

    // A second click's await for this same gate overwrites _srkConfirmTask with its own Task;
    // only the LAST one's completion ends _srkConfirming. Every earlier one's continuation must
    // do nothing at all.
    private void EndSpongeRackConfirm(long serial)
    {
        if (serial != _srkConfirmSerial)
            return;
        _srkConfirming = false;
        _srkConfirmTask = null;
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _srkEdit;
        if (edit is null || _srkPanel is not { } vm)
            return;
        // Building resumes only when no draft errors or deferred drafts remain, no step is queued
        // or running, and the edit is in the Draft or Stale state.
        if (edit.DraftErrors.Count == 0 &&
            _srkDeferredDrafts.Count == 0 &&
            !SpongeRackQueueBusy &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // A valid draft equal to what is applied is not work.
            if (edit.IsApplied &&
                RestoreCommittedIfUnchanged(edit, SpongeRackValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                // Reports the committed result's version as unchanged, without building.
                vm.SetStatusResource("SpongeRack.Host.SameInput", edit.Committed.ResultVersion);
                UpdateSpongeRackEligibility();
                RefreshSpongeRackPanel();
            }
            else
            {
                ScheduleSpongeRackBuild();
            }
        }
        else
        {
            // Otherwise only the panel is refreshed.
            RefreshSpongeRackPanel();
        }
    }

    /// <summary>
    /// With Error set, a report is recorded or deferred; otherwise any recorded or deferred error
    /// for that field is cleared.
    /// </summary>
    private void SpongeRackDraftChanged(object? sender, (string Field, bool Error, string Message) draft)
    {
        if (_srkUpdating || _srkEdit is not { } edit)
            return;
        if (draft.Error)
        {
            // A field that is already deferred only gets its message updated.
            if (_srkDeferredDrafts.ContainsKey(draft.Field))
            {
                _srkDeferredDrafts[draft.Field] = draft.Message;
            }
            else if (edit.IsApplied &&
                !edit.DraftErrors.ContainsKey(draft.Field) &&
                SpongeRackStepPending(edit, SpongeRackValues()))
            {
                // While a step is pending on an applied edit, a new error is deferred instead of
                // recorded, and DeferSpongeRackDraftAsync runs without being awaited.
                _srkDeferredDrafts[draft.Field] = draft.Message;
                _ = DeferSpongeRackDraftAsync(edit, draft.Field);
            }
            else
            {
                // A recorded error stops any delayed build and the building indicator, and the
                // view falls back to the last valid result.
                edit.ChangeDraft(draft.Field, draft.Message);
                _srkDelay?.Cancel();
                if (_srkPanel is not null)
                    _srkPanel.IsBuilding = false;
                ShowSpongeRackLastValidForRawInput(edit);
            }
        }
        else if (!_srkDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            // An error that was only deferred is just removed above. One recorded on the edit is
            // resolved here and triggers a rebuild unless the values match the committed ones.
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, SpongeRackValues(), edit.Committed?.Parameters))
                ScheduleSpongeRackBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // Eligibility, panel and object tree are refreshed after every handled report.
        UpdateSpongeRackEligibility();
        RefreshSpongeRackPanel();
        RefreshObjectTree();
    }

    private void ShowSpongeRackLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // A report for an edit that is no longer current is ignored.
        if (!ReferenceEquals(_srkEdit, edit))
            return;
        // An active diagnostic is dropped, and the view is normalized to the preview's observed
        // instance, else the last result, else the committed instance.
        if (_srkDiagnostic is not null)
        {
            _srkDiagnostic = null;
            NormalizeSpongeRackView(
                SpongeRackObservedInstance(_session.PreviewDocument)
                ?? _srkResult ?? edit.Committed);
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }
}
