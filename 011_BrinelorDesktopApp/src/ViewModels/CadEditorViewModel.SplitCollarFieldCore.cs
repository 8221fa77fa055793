/*
 * Handles split-collar field edits and whole-set switches (preset, dimension, structure) for the
 * CAD editor. Field clicks that must wait are chained into a step queue. Each click awaits the
 * task of the click before it, holds the edit session under its own key and logs its changed
 * values in _sclQueuedSteps. Its finally block releases all of these. Switches build a
 * SplitCollarSwitchPlan on a worker thread, ask for confirmation in a DeskPlateDialog, then write
 * the planned values and store a status note. After each await, the code compares _sclEdit and
 * _sclPanel by reference and drops the result if the editor or panel was replaced.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using System.Collections.Generic;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Pending delay source; AskSplitCollarAsync cancels it each time a confirm dialog opens.
    /// </summary>
    private CancellationTokenSource? _sclDelay;
    /// <summary>
    /// Counter that makes each step's hold key unique, so the third click on a field holds
    /// "&lt;field&gt;#3" and never shares a key with an earlier click.
    /// </summary>
    private long _sclHoldSerial;
    /// <summary>
    /// True while a confirm dialog is open; only the most recent dialog's EndSplitCollarConfirm
    /// clears it.
    /// </summary>
    private bool _sclConfirming;
    /// <summary>
    /// Edit session whose dimension-switch plans are being counted in _sclPlanning; when a
    /// different edit starts planning, the count restarts at zero.
    /// </summary>
    private TemplateEditSession<CadPartSetTemplateInstance>? _sclPlanningEdit;
    private int _sclPlanning;
    /// <summary>
    /// Serial of the newest confirm dialog; an older dialog that closes later sees a different
    /// serial and leaves the state alone.
    /// </summary>
    private long _sclConfirmSerial;
    private Task<string>? _sclConfirmTask;
    /// <summary>
    /// Values hash paired with the deferred note of a constrained switch, so the note can be
    /// matched to the exact values it was written for.
    /// </summary>
    private (string Hash, Func<string> Note)? _sclSwitchDraftNote;

    /// <summary>
    /// Runs one field change, either directly or as a queued step that waits for the steps before
    /// it, and handles the confirm flow for fields that may start a dimension switch.
    /// </summary>
    private async Task HandleSplitCollarFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
        IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
    {
        // Changes raised while _sclUpdating is set (programmatic writes such as
        // DropSplitCollarRawDrafts) or with no open edit or panel are ignored.
        if (_sclUpdating
            || _sclEdit is not { } edit
            || _sclPanel is not { } vm)
        {
            return;
        }
        var values = SplitCollarValues();
        // A caller-supplied snapshot is copied into a fresh ordinal dictionary, so this step owns
        // its own "before" values.
        var before = clickBefore is null
            ? SplitCollarInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        _sclLastFieldGroup = SplitCollarFieldGroup(field, _sclLastFieldGroup);
        var structural = IsSplitCollarStructuralField(field);
        // A step is queued only on an applied edit, and only if the field is structural or a step
        // is already pending. A single-value field also needs an old value that differs from the
        // new one; for example, re-sending the same value does not queue. Multi-fields always
        // queue.
        var queued = edit.IsApplied
                     && (structural || SplitCollarStepPending(edit, before))
                     && (!IsSplitCollarMultiField(field)
                         ? before.TryGetValue(field, out var oldValue)
                           && values.TryGetValue(field, out var newValue)
                           && !Equals(oldValue, newValue)
                         : true);
        // The previous queue tail is captured before this step replaces it, so this step waits for
        // exactly the click before it.
        var earlier = queued ? _sclStepQueue : null;
        // RunContinuationsAsynchronously keeps TrySetResult in the finally block from running the
        // next queued step inline on this stack.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Каждый шаг берёт собственную блокировку, иначе вторая кнопка в секунду
        // после первой отняла бы draft-hold у шага, ещё стоящего в очереди.
        var token = new object();
        var hold = field + "#" + (++_sclHoldSerial);
        var generation = _sclQueueGeneration;
        if (done is not null)
        {
            // This step becomes the tail, so the next click awaits it.
            _sclStepQueue = done.Task;
            var (changedValues, changedBefore) = SplitCollarStepChanges(field, before, values);
            if (linked is not null)
            {
                // Linked values override the computed change: a non-null value is set and a null
                // removes the key. The matching "before" comes from the current values, or is
                // removed when the field has no current value.
                foreach (var (changedField, changedValue) in linked)
                {
                    if (changedValue is not null)
                    {
                        changedValues[changedField] = changedValue;
                    }
                    else
                    {
                        changedValues.Remove(changedField);
                    }

                    if (values.TryGetValue(changedField, out var priorValue))
                    {
                        changedBefore[changedField] = priorValue;
                    }
                    else
                    {
                        changedBefore.Remove(changedField);
                    }
                }
            }
            // Ничего не сдвинувший клик — например лишнее event.Changed того же
            // значения — не становится строчкой журнала.
            if (changedValues.Count > 0 || changedBefore.Count > 0)
            {
                // The entry carries this step's token so the finally block removes exactly this
                // entry and no other step's.
                _sclQueuedSteps.Add((token, field, changedValues, changedBefore));
            }
            // The hold stays taken until the finally block releases it, even on early returns.
            edit.HoldStep(hold);
        }
        // A prior commit is started only when this step is at the head of the queue (no earlier
        // step, or it has finished) and the edit needs one. It rebuilds from the values before
        // this click.
        var priorCommit = queued
                          && (earlier is null || earlier.IsCompleted)
                          && NeedsSplitCollarPriorCommit(edit, before)
            ? RebuildSplitCollarAsync(before, null)
            : null;
        var registered = false;
        try
        {
            // Ordinary fields wait for the queue at once. Switch fields first plan and show the
            // dialog, and wait for the queue only at the next wait call below.
            if (!SplitCollarSwitchMayConfirm(field)
                && !await WaitSplitCollarQueueAsync(done))
            {
                return;
            }
            Func<string>? draftNote = null;
            if (SplitCollarSwitchMayConfirm(field) && SplitCollarSwitchAllowed(step: "dimension"))
            {
                var prior = SplitCollarValues();
                var to = SplitCollarSwitchValue(values, field);
                var raw = SplitCollarRawInputs();
                // A different edit restarts the planning count, so the counter never mixes calls
                // from two edit sessions.
                if (!ReferenceEquals(_sclPlanningEdit, edit))
                {
                    _sclPlanningEdit = edit;
                    _sclPlanning = 0;
                }
                _sclPlanning++;
                var members = SplitCollarCurrentMembers();
                SplitCollarSwitchPlan plan;
                try
                {
                    // The plan is computed off the UI thread. The finally block decrements only
                    // while the same edit still owns the counter and the count is positive, since
                    // another edit may have reset it meanwhile.
                    plan = await Task.Run(() => SplitCollarParameterResolver.DimensionSwitch(
                        prior, field, to, SplitCollarSwitchEvaluate, raw, members?.Table));
                }
                finally
                {
                    if (ReferenceEquals(_sclPlanningEdit, edit) && _sclPlanning > 0)
                    {
                        _sclPlanning--;
                    }
                }
                // A busy queue skips the dialog entirely. A scope conflict disables the confirm
                // button and also rejects the result, so the switch can never be applied with a
                // conflict.
                var confirmed = !SplitCollarQueueBusy
                                && await AskSplitCollarAsync(SplitCollarArgumentText(plan.Title), SclF("Design.SplitCollar.Switch.Body", _sclName), "confirm", SclF("Design.SplitCollar.Switch.Confirm", SplitCollarSwitchName(field, to)),
                                    [], SplitCollarPlanDetails(plan, "Design.SplitCollar.Switch.Line."),
                                    confirmEnabled: !plan.ScopeConflict) is "confirm"
                                && !plan.ScopeConflict;
                // This wait re-checks that the edit is still open after the dialog, because queued
                // steps or a new editor may have run while it was shown.
                if (!await WaitSplitCollarQueueAsync(done))
                {
                    return;
                }
                // On decline, the field goes back to its value before the click, unless other
                // queued steps are still working on the values.
                if (!confirmed)
                {
                    if (!SplitCollarQueueBusy)
                    {
                        await RestoreSplitCollarFieldAsync(field, before);
                    }
                    return;
                }
                if (SplitCollarQueueBusy)
                {
                    return;
                }
                // Only keys that are panel fields are written, never the member table. A selection
                // field takes an enum value only if that option is in its allowed values.
                var cadDraft = plan.Draft
                    .Where(p => _sclPanel.Fields.TryGetValue(p.Key, out var f)
                        && !IsSplitCollarPartNameField(p.Key)
                        && (!f.Parameter.IsSelection || p.Value is not TemplateEnumValue option
                            || f.Parameter.AllowedValues.Contains(option.Value)))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                if (cadDraft.Count > 0)
                {
                    SetSplitCollarValues(cadDraft);
                }
                // Raw drafts that the plan replaces are discarded before the note is built, so
                // they cannot surface again as pending input.
                DropSplitCollarRawDrafts(plan.ReplacedRaw);
                var from = SplitCollarSwitchValue(prior, field);
                var dormant = plan.DormantRaw;
                var memberLines = plan.Members.Lines;
                // A clean plan gives the regular switched note. A constrained plan gives a note
                // that is shown only if the resolution stays invalid. Both are delegates, so the
                // text is built each time it is read.
                if (plan.Ok)
                {
                    _sclNote = () => SplitCollarSwitchNote(field, from, to, dormant, memberLines);
                }
                else
                {
                    draftNote = () => string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"),
                        [SclF("Design.SplitCollar.Host.SwitchConstrained", SplitCollarSwitchName(field, to)),
                         .. dormant.Count > 0
                             ? new[] { SclF("Design.SplitCollar.Host.RawDormant", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), dormant.Select(SplitCollarFieldLabel))) }
                             : []]);
                }
            }

            // Every path, switch or not, ends here with the queue drained, the edit still open and
            // no other step busy.
            if (!await WaitSplitCollarQueueAsync(done) || SplitCollarQueueBusy)
            {
                return;
            }
            // The current values become the prior input before the resolution and panel refresh
            // and a build is scheduled.
            _sclPriorInput = SplitCollarValues();
            vm.RefreshResolution();
            RefreshSplitCollarPanel();
            ScheduleSplitCollarBuild();
            if (draftNote is not null)
            {
                // The hash ties the constrained note to these exact values; the note is shown
                // right away only when the resolution is already invalid.
                _sclSwitchDraftNote = (CadTemplateInstance.Hash(SplitCollarValues()), draftNote);
                if (!vm.Resolution.IsValid)
                {
                    vm.AppendLocalizedStatus(draftNote);
                }
            }
        }
        finally
        {
            // Cleanup runs on every exit: the step's log entry is removed, the next queued click
            // is released and the session hold is freed.
            _sclQueuedSteps.RemoveAll(step => ReferenceEquals(step.Item1, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier step and the prior commit finish first; the click goes on only while its
        // edit is still the open one.
        async Task<bool> WaitSplitCollarQueueAsync(TaskCompletionSource? own)
        {
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            // Awaiting completed tasks is cheap, so calling this more than once only re-checks
            // that the edit is still the open one.
            return ReferenceEquals(edit, _sclEdit);
        }

        // Only an applied split collar has committed members a switch can keep or drop, so only it
        // asks (the sibling BeginCableWinderConfirm form); every split-collar switch is a dimension step.
        bool SplitCollarSwitchAllowed(string step) => edit.IsApplied;
    }

    // The member table "mem.ids" holds the parts' names and ids; it is written only through
    // SplitCollarMemberTables, never as a panel value.
    private static bool IsSplitCollarPartNameField(string key) => key == "mem.ids";

    /// <summary>
    /// Prefers the member set read from the session's part set with the same instance id, and falls
    /// back to _sclMembers when no such part set exists yet.
    /// </summary>
    private SplitCollarMemberSet? SplitCollarCurrentMembers()
    {
        var edit = _sclEdit;
        if (edit is null)
        {
            return null;
        }
        var entry = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        return entry is null ? _sclMembers : SplitCollarMemberSet.Of(entry);
    }

    /// <summary>
    /// Joins the switched clause, one clause per member line and, when any raw inputs went dormant,
    /// a clause listing their labels, using the localized clause separator.
    /// </summary>
    private string SplitCollarSwitchNote(
        string field, string from, string to,
        IReadOnlyList<string> dormant, IReadOnlyList<string> memberLines)
    {
        return string.Join(
            SclT("Design.SplitCollar.Arg.ClauseSeparator"),
            [SclF("Design.SplitCollar.Host.Switched", SplitCollarSwitchName(field, from), SplitCollarSwitchName(field, to)),
             .. memberLines.Select(SplitCollarArgumentText),
             .. dormant.Count > 0
                 ? new[] { SclF("Design.SplitCollar.Host.RawDormant", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), dormant.Select(SplitCollarFieldLabel))) }
                 : []]);
    }

    /// <summary>
    /// Discards the listed raw drafts from the deferred set, the session's draft errors and the
    /// panel. _sclUpdating is set meanwhile so field changes raised by the discards return early.
    /// </summary>
    private void DropSplitCollarRawDrafts(IReadOnlyList<string> keys)
    {
        if (keys.Count == 0
            || _sclEdit is not { } edit
            || _sclPanel is not { } panel)
        {
            return;
        }
        _sclUpdating = true;
        try
        {
            foreach (var key in keys)
            {
                _sclDeferredDrafts.Remove(key);
                if (edit.DraftErrors.ContainsKey(key))
                {
                    edit.ResolveDraft(key);
                }
                if (panel.Fields.ContainsKey(key))
                {
                    DiscardSplitCollarFieldDraft(panel, key);
                }
            }
        }
        finally
        {
            _sclUpdating = false;
        }
    }

    /// <summary>
    /// Turns a boolean, enum or text value into a string, for example a true boolean gives "true".
    /// A missing key or any other value type gives "".
    /// </summary>
    private static string SplitCollarSwitchValue(IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
        => values.TryGetValue(field, out var raw) ? raw switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value,
            _ => ""
        } : "";

    private async Task RestoreSplitCollarFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yielding lets the caller's continuation finish before the field is written back.
        await Task.Yield();
        RestoreSplitCollarField(field, before);
    }

    /// <summary>
    /// Writes the earlier value back and clears its draft. If the values now equal the committed
    /// input, the committed result is restored without a rebuild; otherwise a build is scheduled.
    /// </summary>
    private void RestoreSplitCollarField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_sclEdit is not { } edit
            || _sclPanel is null
            || !before.TryGetValue(field, out var raw))
        {
            return;
        }
        SetSplitCollarValues(new Dictionary<string, TemplateParameterValue> { [field] = raw });
        edit.ResolveDraft(field);
        _sclPriorInput = SplitCollarValues();
        if (edit.IsApplied
            && edit.Committed is { } committed
            && SplitCollarSameInput(SplitCollarValues(), committed)
            && edit.TryRestoreCommitted())
        {
            UpdateSplitCollarEligibility();
            RefreshSplitCollarPanel();
            RefreshViewportDimensions();
            return;
        }
        ScheduleSplitCollarBuild();
    }

    /// <summary>
    /// True only while plans are being computed for this same edit session.
    /// </summary>
    private bool SplitCollarPlanningNow(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => _sclPlanning > 0 && ReferenceEquals(_sclPlanningEdit, edit);

    /// <summary>
    /// Shows the confirm dialog and returns the key of the button chosen. Opening a dialog cancels
    /// the pending delay, and every exit passes the serial to EndSplitCollarConfirm.
    /// </summary>
    internal async Task<string> AskSplitCollarAsync(
        string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Text, string StableId, string Value)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        var serial = ++_sclConfirmSerial;
        _sclConfirming = true;
        _sclDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _sclConfirmTask = ask;
        try
        {
            return await ask;
        }
        finally
        {
            EndSplitCollarConfirm(serial);
        }
    }

    private void EndSplitCollarConfirm(long serial)
    {
        // A dialog superseded by a newer one ends without touching state.
        if (serial != _sclConfirmSerial)
        {
            return;
        }
        _sclConfirming = false;
        _sclConfirmTask = null;
        if (_sclEdit is not { } edit
            || _sclPanel is not { } vm)
        {
            return;
        }
        // The build is revisited only with no draft errors, no deferred drafts, an idle queue and
        // a Draft or Stale state. Matching committed input restores the committed result;
        // otherwise a build is scheduled. In any other case only the panel refreshes.
        if (edit.DraftErrors.Count is 0
            && _sclDeferredDrafts.Count is 0
            && !SplitCollarQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied
                && edit.Committed is { } committed
                && SplitCollarSameInput(SplitCollarValues(), committed)
                && edit.TryRestoreCommitted())
            {
                vm.IsBuilding = false;
                SclStatus(vm, "Design.SplitCollar.Host.SameInput", committed.ResultVersion);
                UpdateSplitCollarEligibility();
                RefreshSplitCollarPanel();
            }
            else
            {
                ScheduleSplitCollarBuild();
            }
        }
        else
        {
            RefreshSplitCollarPanel();
        }
    }

    /// <summary>
    /// Unknown preset ids are ignored. A pending draft or draft error is located instead of
    /// switching, and the preset plan is built off the UI thread.
    /// </summary>
    public async Task ChangeSplitCollarPresetAsync(string presetId)
    {
        if (_sclEdit is not { } edit
            || _sclPanel is not { } vm
            || !TorviNia.Core.Templates.SplitCollarTemplateDefinition.PresetIds.Contains(presetId))
        {
            return;
        }
        var pending = SplitCollarPendingInput(edit);
        if (pending is not null)
        {
            SplitCollarLocate(pending);
            return;
        }
        var before = SplitCollarValues();
        var raw = SplitCollarRawInputs();
        var table = SplitCollarCurrentMembers()?.Table;
        var plan = await Task.Run(() => SplitCollarParameterResolver.PresetSwitch(before, presetId,
            SplitCollarSwitchEvaluate, raw, table));
        await ApplySplitCollarPlanAsync(edit, vm, before, plan, "preset",
            SplitCollarPresetName(presetId), "Design.SplitCollar.Preset.");
    }

    /// <summary>
    /// Only known dimension keys are accepted. The "structure" key plans with the member table and
    /// active print; other keys plan a plain dimension switch.
    /// </summary>
    internal async Task ChangeSplitCollarDimensionAsync(string key, string to)
    {
        if (_sclEdit is not { } edit
            || _sclPanel is not { } vm
            || !SplitCollarParameterResolver.DimensionKeys.Contains(key))
        {
            return;
        }
        var pending = SplitCollarPendingInput(edit);
        if (pending is not null)
        {
            SplitCollarLocate(pending);
            return;
        }
        var before = SplitCollarValues();
        var raw = SplitCollarRawInputs();
        var members = SplitCollarCurrentMembers();
        var plan = await Task.Run(() => key == "structure"
            ? SplitCollarParameterResolver.StructureSwitch(
                before, to, members?.Table, members?.ActivePrint, SplitCollarSwitchEvaluate, raw)
            : SplitCollarParameterResolver.DimensionSwitch(
                before, key, to, SplitCollarSwitchEvaluate, raw, members?.Table));
        await ApplySplitCollarPlanAsync(edit, vm, before, plan, "dimension",
            SplitCollarSwitchName(key, to), "Design.SplitCollar.Switch.Line.",
            confirmEnabled: !plan.ScopeConflict);
    }

    /// <summary>
    /// Applies a preset or dimension plan after confirmation, rechecking after each await that the
    /// input has not moved.
    /// </summary>
    private async Task ApplySplitCollarPlanAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> before, SplitCollarSwitchPlan plan,
        string step, string target, string idPrefix,
        bool confirmEnabled = true)
    {
        // Асинхронный расчёт мог закончиться после смены редактора или панели;
        // старый ответ не может считаться текущим
        if (!ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel))
        {
            return;
        }
        // A plan that changes nothing in meaning only sets a status; no dialog is shown.
        if (SplitCollarParameterResolver.SameSemantics(plan.Draft, before))
        {
            vm.SetLocalizedStatus(() => SclT("Design.SplitCollar.Preset.Same"));
            return;
        }
        // A disabled confirm never applies, even if "confirm" comes back. A replaced edit or panel
        // also ends the step.
        if (await AskSplitCollarAsync(SplitCollarArgumentText(plan.Title), SclF("Design.SplitCollar.Switch.Body", _sclName), "confirm", SclF("Design.SplitCollar.Switch.Confirm", target),
                [], SplitCollarPlanDetails(plan, idPrefix),
                confirmEnabled: confirmEnabled) != "confirm"
            || !confirmEnabled
            || !ReferenceEquals(edit, _sclEdit)
            || !ReferenceEquals(vm, _sclPanel))
        {
            return;
        }
        // The plan is stale if new pending input appeared that it does not replace, or if the
        // values changed in meaning while the dialog was open.
        if ((SplitCollarPendingInput(edit) is not null && plan.ReplacedRaw.Count == 0)
            || !SplitCollarParameterResolver.SameSemantics(SplitCollarValues(), before))
        {
            vm.SetLocalizedStatus(() => SclT("Design.SplitCollar.Preset.Stale"));
            return;
        }
        // Replaced drafts are dropped before the planned values are written as a whole set.
        DropSplitCollarRawDrafts(plan.ReplacedRaw);
        SetSplitCollarWholeValues(plan.Draft);
        vm.RefreshResolution();
        var dormant = plan.DormantRaw;
        var memberLines = plan.Members.Lines;
        _sclNote = () => string.Join(
            SclT("Design.SplitCollar.Arg.ClauseSeparator"),
            [SclF("Design.SplitCollar.Host.PlanApplied", target),
             .. memberLines.Select(SplitCollarArgumentText),
             .. dormant.Count > 0
                 ? new[] { SclF("Design.SplitCollar.Host.RawDormant", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), dormant.Select(SplitCollarFieldLabel))) }
                 : []]);
        // Reports the change as a step of the given kind, with the values from before the plan.
        SplitCollarStepChanged(step, before);
    }

    /// <summary>Пересчитать вариант по переданному набору значений без запуска сборки</summary>
    private SplitCollarSwitchEvaluation SplitCollarSwitchEvaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Evaluates the values without storing the result. It returns the envelope size and error
        // count, or a null size with zero errors when the inputs raise InvalidOperationException
        // or ArgumentException.
        try
        {
            var result = SplitCollarEvaluator.Evaluate(SplitCollarInputsFor(values, null) with { Store = false });
            return new SplitCollarSwitchEvaluation(result.EnvelopeSize, result.Errors.Count());
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            return new SplitCollarSwitchEvaluation(null, 0);
        }
    }

    /// <summary>
    /// Returns the first field with a draft error, or else the first deferred draft key; null when
    /// neither exists.
    /// </summary>
    private string? SplitCollarPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault()
           ?? _sclDeferredDrafts.Keys.FirstOrDefault();
}
