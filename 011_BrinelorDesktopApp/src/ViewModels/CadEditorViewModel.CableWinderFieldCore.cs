/*
 * Keeps the cable winder's settings panel and its template edit session in step. Each field change
 * from the panel becomes an async step that may wait behind earlier steps, may ask the user to
 * confirm a switch, and then writes the accepted values back to the panel and schedules a delayed
 * rebuild. _windUpdating mutes the change handlers while values are written back. _windStepQueue,
 * _windQueuedSteps and _windQueueGeneration chain the steps and mark stale ones. Incomplete typed
 * drafts are held back while a step is pending. A confirm dialog cancels the pending delayed
 * build, and the dialog that closes last decides what happens next.
 */
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Panel whose Fields hold the editable parameters; while it is null, the handlers return
    /// without doing anything.
    /// </summary>
    private TemplateSettingsViewModel? _windPanel;
    /// <summary>
    /// Cancels the delayed rebuild; it is replaced on each schedule and cancelled when a dialog
    /// opens or an incomplete draft is recorded.
    /// </summary>
    private CancellationTokenSource? _windDelay;
    /// <summary>
    /// Task of the latest queued step; the next queued step awaits it, so queued steps finish in
    /// click order.
    /// </summary>
    private Task? _windStepQueue;
    /// <summary>
    /// When set, a step also counts as pending while the prior input still needs a commit.
    /// </summary>
    private bool _windLastStepStructural;
    /// <summary>
    /// Makes each hold name unique, e.g. the third hold on "style" is "style#3".
    /// </summary>
    private long _windHoldSerial;
    /// <summary>
    /// Each step captures this value; once it differs, the step is stale and stops.
    /// </summary>
    private long _windQueueGeneration;
    /// <summary>
    /// True while SetCableWinderValues writes to the panel, so the change and draft handlers skip
    /// those echoes.
    /// </summary>
    private bool _windUpdating;
    private bool _windConfirming;
    /// <summary>
    /// Each dialog takes the next serial; only the dialog holding the latest one clears the confirm
    /// state.
    /// </summary>
    private long _windConfirmSerial;
    private Task<string>? _windConfirmTask;
    private Func<string>? _windNote, _windRefusal, _windLastAppliedNote;
    /// <summary>
    /// Panel values after the last applied step; they become the input-before-click of the next
    /// step.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _windPriorInput;
    private bool _windTailFocus;
    private long _windGeneration;
    private TorviNia.Core.Models.CadVector3 _windOrigin;
    private TorviNia.Core.Models.CadDocument? _windCandidate, _windObservedDocument;
    private TemplateBuildTicket? _windTicket;
    private CancellationTokenSource? _windEvalCancel, _windFixCancel;
    private string? _windEvalKey, _windFixKey;
    private CableWinderModel? _windLastModel;
    private (string Key, IReadOnlyList<CableWinderFix> Fixes)? _windFixes;
    private Func<string>? _windMembersNote;
    private bool _windCommitting;

    /// <summary>
    /// Writes the given values into matching panel parameters, but only where they differ; keys
    /// with no panel field or with another value kind are skipped.
    /// </summary>
    private void SetCableWinderValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Set inside try/finally so a failing setter does not leave change events muted.
        _windUpdating = true;
        try
        {
            foreach (var item in values)
                if (_windPanel!.Fields.TryGetValue(item.Key,
                    out var panelField))
                {
                    var parameter = panelField.Parameter;
                    switch (item.Value)
                    {
                        case TemplateNumberValue number when
                            parameter.NumericValue != number.Value:
                            parameter.NumericValue = number.Value;
                            break;

                        // Integer values share NumericValue with number values.
                        case TemplateIntegerValue integer when
                            parameter.NumericValue != integer.Value:
                            parameter.NumericValue = integer.Value;
                            break;

                        case TemplateTextValue text when
                            parameter.TextValue != text.Value:
                            parameter.TextValue = text.Value;
                            break;

                        case TemplateEnumValue choice when
                            parameter.SelectedOption != choice.Value:
                            parameter.SelectedOption = choice.Value;
                            break;

                        case TemplateBooleanValue boolean when
                            parameter.BooleanValue != boolean.Value:
                            parameter.BooleanValue = boolean.Value;
                            break;
                    }
                }
        }
        finally
        {
            _windUpdating = false;
        }
        // One resolution refresh after all writes, outside the muted section.
        _windPanel!.RefreshResolution();
    }

    /// <summary>
    /// The returned task is discarded; HandleCableWinderFieldChangedAsync catches the expected
    /// failures itself.
    /// </summary>
    private void CableWinderFieldChanged(
        object? sender, string field)
    {
        if (_windUpdating || _windEdit is null || _windPanel is null) return;
        _ = HandleCableWinderFieldChangedAsync(field);
    }

    /// <summary>
    /// Same as CableWinderFieldChanged, but uses the panel's own snapshot from before the click.
    /// </summary>
    private void CableWinderStepChanged(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_windUpdating || _windEdit is null || _windPanel is null) return;
        _ = HandleCableWinderFieldChangedAsync(field, before);
    }

    /// <summary>
    /// The four listed exception kinds become a failure status on the panel; any other exception
    /// stays in the discarded task.
    /// </summary>
    async Task HandleCableWinderFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleCableWinderFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            InvalidDataException or ArgumentException or NotSupportedException)
        {
            _windPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Only these fields can open a confirm dialog, so they wait for earlier steps after the dialog
    /// rather than before it.
    /// </summary>
    private static bool CableWinderSwitchMayConfirm(string field) =>
        field is "style" or "lexp" or "A.type" or "B.type";

    /// <summary>
    /// Structural fields always queue on an applied edit; every ".type", ".on" and ".site" field
    /// counts.
    /// </summary>
    internal static bool IsCableWinderStructuralField(string field) =>
        field is "style" or "lexp" or "unit" or "bsrc" or "copy" or "fit" or
            "s3.order" or "correction" ||
            field.EndsWith(".type", StringComparison.Ordinal) ||
            field.EndsWith(".on", StringComparison.Ordinal) ||
            field.EndsWith(".site", StringComparison.Ordinal);

    /// <summary>
    /// A multi field may change many keys, so CableWinderStepChanges compares every key for it.
    /// </summary>
    private static bool IsCableWinderMultiField(string field) =>
        field is "copy" or "correction";

    /// <summary>
    /// Builds the input the next step sees by laying queued outputs over the prior input. Example:
    /// prior {style: a} and a queued output {style: b} give {style: b}. Without any prior input the
    /// current values are used.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> CableWinderInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> prior = _windPriorInput ?? values;
        if (_windQueuedSteps.Count == 0) return prior;
        // A copy, so the stored prior input is left unchanged.
        Dictionary<string, TemplateParameterValue> before = new(
            prior, StringComparer.Ordinal);
        foreach (var step in _windQueuedSteps)
            foreach (var item in step.Output)
                before[item.Key] = item.Value;
        return before;
    }

    private bool CableWinderQueueBusy =>
        _windQueuedSteps.Count > 0 || _windStepQueue is { IsCompleted: false };

    private bool CableWinderStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        CableWinderQueueBusy ||
        _windLastStepStructural && NeedsCableWinderPriorCommit(edit, before);

    /// <summary>
    /// Picks the before and after values this step changes. A single field is kept even if equal;
    /// for a multi field, only keys whose values differ are kept. Keys missing from either side are
    /// skipped. Example: field "copy", before {copy: 1, n: 2}, values {copy: 2, n: 2} gives {copy:
    /// 1} and {copy: 2}.
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> Output) CableWinderStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var changedBefore = new Dictionary<string, TemplateParameterValue>(
            StringComparer.Ordinal);
        var changedOutput = new Dictionary<string, TemplateParameterValue>(
            StringComparer.Ordinal);
        foreach (var key in IsCableWinderMultiField(field)
            ? values.Keys : [field])
            if (before.TryGetValue(key, out var beforeValue) &&
                values.TryGetValue(key, out var outputValue) &&
                (key == field || !Equals(beforeValue, outputValue)))
            {
                changedBefore[key] = beforeValue;
                changedOutput[key] = outputValue;
            }
        return (changedBefore, changedOutput);
    }

    private async Task HandleCableWinderFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        if (_windUpdating) return;
        var edit = _windEdit;
        var vm = _windPanel;
        if (edit is null || vm is null) return;
        // Notes from an earlier step must not show for this one.
        _windRefusal = _windLastAppliedNote = null;
        var values = CableWinderValues();
        // A snapshot passed with the click is copied so later changes to it don't affect this
        // step.
        var before = clickBefore is null
            ? CableWinderInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        _windLastFieldGroup = CableWinderFieldGroup(field, _windLastFieldGroup);
        _windTailFocus = field.StartsWith("jA.", StringComparison.Ordinal) ||
            field.StartsWith("jB.", StringComparison.Ordinal) ||
            field is "LA" or "LB";
        var structural = IsCableWinderStructuralField(field);
        // A step queues only on an applied edit, only when it is structural or something is
        // already pending, and only when the value really changed; multi fields skip that last
        // test.
        var queued = edit.IsApplied && (structural ||
            CableWinderStepPending(edit, before)) &&
            (IsCableWinderMultiField(field) ||
            before.TryGetValue(field, out var beforeValue) &&
            !Equals(beforeValue, values[field]));
        var earlier = queued ? _windStepQueue : null;
        // Continuations run asynchronously, so the next step does not resume inline inside this
        // step's finally block.
        var label = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        // Identity marker used to remove exactly this step's queue entry.
        object token = new();
        var hold = $"{field}#{++_windHoldSerial}";
        var generation = _windQueueGeneration;
        if (label is not null)
        {
            // Set before any await, so a click arriving meanwhile chains behind this step.
            _windStepQueue = label.Task;
            var (changedBefore, changedOutput) = CableWinderStepChanges(
                field, before, values);
            if (changedBefore.Count > 0)
                _windQueuedSteps.Add((token, field, changedBefore, changedOutput));
            // Paired with ReleaseStep in the finally block.
            edit.HoldStep(hold);
        }
        // Only the first step in the queue starts a rebuild of the input before the click, and
        // only when that input is valid and differs from the committed one.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) &&
            NeedsCableWinderPriorCommit(edit, before)
            ? RebuildCableWinderAsync(before)
            : null;
        var registered = false;
        try
        {
            // Fields without a dialog wait here for the earlier step and the prior rebuild.
            if (!CableWinderSwitchMayConfirm(field) && !await RegisterCompletedAsync())
                return;
            var updates = new Dictionary<string, TemplateParameterValue>(
                StringComparer.Ordinal);
            // An accepted switch draft joins the updates written below.
            void Apply(IReadOnlyDictionary<string, TemplateParameterValue> draft)
            {
                foreach (var (key, value) in draft) updates[key] = value;
            }
            switch (field)
            {
                // On an edit that is not yet applied, the case is skipped and the click is handled
                // as a plain edit.
                case "style" when BeginCableWinderConfirm():
                    var to = CableWinderParameterResolver.E(values, "style");
                    var prior = before;
                    // The switch draft is computed off the UI thread, on the captured
                    // before-input.
                    var change = await Task.Run(() => CableWinderParameterResolver.StyleSwitch(prior, to));
                    // A step that is already stale shows no dialog and counts as declined.
                    var confirmed = !CableWinderStepStale() &&
                        await AskCableWinderAsync(CadTexts.Format("CableWinder.StyleChange.Title", CableWinderChoiceName("style", to)),
                            CadTexts.Format("CableWinder.StyleChange.Body", _windName, CableWinderChoiceName("style", change.From)), "confirm", CadTexts["CableWinder.StyleChange.Confirm"], [], details: CableWinderStyleDetails(change)) == "confirm";
                    // The wait for earlier steps happens after the dialog, so the user is asked at
                    // once.
                    if (!await RegisterCompletedAsync()) return;
                    if (!confirmed)
                    {
                        // A declined switch puts back the old value unless a newer step has taken
                        // over.
                        if (!CableWinderStepStale())
                            await RestoreCableWinderFieldAsync(field, before);
                        return;
                    }
                    if (CableWinderStepStale()) return;
                    Apply(change.Draft);
                    _windNote = () => CadTexts.Format("CableWinder.StyleChanged", CableWinderChoiceName("style", change.From));
                    break;
                case "lexp" when BeginCableWinderConfirm():
                    to = CableWinderParameterResolver.E(values, field);
                    var lengthChange = CableWinderParameterResolver.LengthSwitch(before, to);
                    // A blocked length change shows a dialog with only a close button, then resets
                    // the field and puts the first problem in the status.
                    if (lengthChange.Blocked)
                    {
                        await AskCableWinderAsync(CadTexts["CableWinder.LengthChange.BlockedTitle"], CableWinderLengthBlockedBody(lengthChange), "", "", [], cancel: CadTexts["CableWinder.LengthChange.Close"], details: CableWinderLengthBlockedLines(lengthChange));
                        if (CableWinderStepStale()) return;
                        await RefuseCableWinderStepAsync(vm, field, before,
                            () => CadTexts.Format("CableWinder.LengthChange.Blocked", lengthChange.Invalid[0].Message));
                        return;
                    }
                    if (!await RegisterCompletedAsync() || CableWinderStepStale()) return;
                    Apply(lengthChange.Draft);
                    _windNote = () => CadTexts.Format("CableWinder.LengthChanges", CableWinderLengthLineChanges(lengthChange));
                    break;
                case "A.type" or "B.type" when BeginCableWinderConfirm():
                    // The end letter, "A" or "B".
                    var end = field[..1];
                    to = CableWinderParameterResolver.E(values, field);
                    prior = before;
                    var typeChange = await Task.Run(() => CableWinderParameterResolver.ClipTypeSwitch(prior, end, to));
                    confirmed = !CableWinderStepStale() &&
                        await AskCableWinderAsync(CadTexts.Format("CableWinder.TypeChange.Title", end, CableWinderChoiceName(field, to)),
                            CadTexts.Format("CableWinder.TypeChange.Body", _windName, end), "confirm", CadTexts["CableWinder.TypeChange.Confirm"], [], details: CableWinderTypeDetails(typeChange)) == "confirm";
                    if (!await RegisterCompletedAsync()) return;
                    if (!confirmed)
                    {
                        if (!CableWinderStepStale())
                            await RestoreCableWinderFieldAsync(field, before);
                        return;
                    }
                    if (CableWinderStepStale()) return;
                    Apply(typeChange.Draft);
                    break;
                case "A.on" or "B.on" when BeginCableWinderConfirm():
                    // The note names the end's switch and its new state ("label = On/Off", the
                    // CableOrganizerActionLabel form).
                    _windNote = () => CadTexts.Format("RescueDialog.Changed",
                        CadTexts.Format("PenHolder.Panel.FixSet", CableWinderFieldLabel(field),
                            CadTexts[CableWinderParameterResolver.B(CableWinderValues(), field) ? "DeviceStand.Panel.On" : "DeviceStand.Panel.Off"]));
                    break;
                case "unit" when BeginCableWinderConfirm():
                    _windNote = () => CadTexts.Format("CableWinder.UnitChanged",
                        CableWinderChoiceName("unit",
                            CableWinderParameterResolver.E(values, "unit")));
                    break;
            }
            // Waits only if no earlier wait ran, and rechecks staleness after every path.
            if (!await RegisterCompletedAsync() || CableWinderStepStale()) return;
            if (updates.Count > 0) SetCableWinderValues(updates);
            _windPriorInput = CableWinderValues();
            // A style change also refills the panel's style choices.
            if (field == "style") FillCableWinderStyleChoices(vm);
            vm.RefreshResolution();
            RefreshCableWinderPanel();
            ScheduleCableWinderBuild();
        }
        finally
        {
            // Runs on every exit: this step's queue entry is removed, the next step is let go and
            // the hold is released.
            _windQueuedSteps.RemoveAll(item => ReferenceEquals(item.Token, token));
            label?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // A step is stale once its edit or panel was replaced or the queue was reset.
        bool CableWinderStepStale() => !ReferenceEquals(edit, _windEdit) || !ReferenceEquals(vm, _windPanel)
            || generation != _windQueueGeneration;

        // The earlier queued step and the prior rebuild are awaited once; false when the step
        // went stale meanwhile.
        async Task<bool> RegisterCompletedAsync()
        {
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !CableWinderStepStale();
        }

        // Switches only ask on an applied edit; before that the click is a plain edit.
        bool BeginCableWinderConfirm() => edit.IsApplied;

    }

    /// <summary>
    /// Task.Yield returns to the caller first; the refusal is dropped if the panel was replaced
    /// meanwhile.
    /// </summary>
    private async Task RefuseCableWinderStepAsync(
        TemplateSettingsViewModel vm,
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        Func<string> reason)
    {
        await Task.Yield();
        if (!ReferenceEquals(vm, _windPanel)) return;
        RestoreCableWinderField(field, before);
        vm.SetLocalizedStatus(reason);
        _windRefusal = reason;
    }

    private async Task RestoreCableWinderFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestoreCableWinderField(field, before);
    }

    /// <summary>
    /// Puts one field back to its before-value and clears its draft error. When the applied edit's
    /// input then equals the committed input, the committed result is reused; otherwise a rebuild
    /// is scheduled. A field missing from before does nothing.
    /// </summary>
    private void RestoreCableWinderField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _windEdit;
        if (edit is null || _windPanel is null ||
            !before.TryGetValue(field, out var value)) return;
        SetCableWinderValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = value
        });
        edit.ResolveDraft(field);
        _windPriorInput = CableWinderValues();
        if (edit.IsApplied &&
            RestoreCommittedIfUnchanged(edit, CableWinderValues(),
                edit.Committed?.Parameters))
        {
            UpdateCableWinderEligibility();
            RefreshCableWinderPanel();
            return;
        }
        ScheduleCableWinderBuild();
    }

    /// <summary>
    /// Cancels the pending delayed rebuild while the dialog is open; the serial ties the ending to
    /// this dialog.
    /// </summary>
    private async Task<string> AskCableWinderAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Key, string Cancel, string Destructive)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        long serial = ++_windConfirmSerial;
        _windConfirming = true;
        _windDelay?.Cancel();
        Task<string> task = DeskPlateDialog.AskAsync(title, body, confirmKey,
            confirmText, options, details, cancel, confirmEnabled);
        _windConfirmTask = task;
        try { return await task; }
        finally { EndCableWinderConfirm(serial); }
    }

    private void EndCableWinderConfirm(long serial)
    {
        // When a later dialog has opened, this ending changes nothing.
        if (serial != _windConfirmSerial) return;
        _windConfirming = false;
        _windConfirmTask = null;
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _windEdit;
        TemplateSettingsViewModel? vm = _windPanel;
        if (edit is null || vm is null) return;
        // Build decisions happen only with no draft errors, no deferred drafts, an idle queue and
        // a Draft or Stale state; otherwise only the panel is refreshed.
        if (edit.DraftErrors.Count == 0 && _windDeferredDrafts.Count == 0 &&
            !CableWinderQueueBusy &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // When the input matches the committed one, the build state is cleared and the
            // same-input status shows; otherwise a rebuild is scheduled.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit,
                CableWinderValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("CableWinder.Host.SameInput", edit.Committed.ResultVersion);
                UpdateCableWinderEligibility();
            }
            else
            {
                ScheduleCableWinderBuild();
                return;
            }
        }
        RefreshCableWinderPanel();
    }

    /// <summary>
    /// Handles raw text from the panel; Incomplete marks text that is not yet a usable value.
    /// </summary>
    private void CableWinderDraftChanged(
        object? sender, (string Field, bool Incomplete, string Raw) draft)
    {
        if (_windUpdating || _windEdit is not { } edit) return;
        if (draft.Incomplete)
        {
            // A draft that is already deferred only has its stored text replaced.
            if (_windDeferredDrafts.ContainsKey(draft.Field))
                _windDeferredDrafts[draft.Field] = draft.Raw;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) &&
                CableWinderStepPending(edit, CableWinderValues()))
            {
                // While a step is pending, the draft is held back and applied later by
                // DeferCableWinderDraftAsync.
                _windDeferredDrafts[draft.Field] = draft.Raw;
                _ = DeferCableWinderDraftAsync(edit, draft.Field);
            }
            else
            {
                // Otherwise the draft is recorded on the edit and the pending rebuild is
                // cancelled.
                edit.ChangeDraft(draft.Field, draft.Raw);
                _windDelay?.Cancel();
                if (_windPanel is { } draftPanel) draftPanel.IsBuilding = false;
            }
        }
        else if (!_windDeferredDrafts.Remove(draft.Field) &&
            edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, CableWinderValues(),
                edit.Committed?.Parameters)) ScheduleCableWinderBuild();
        }
        UpdateCableWinderEligibility();
        RefreshCableWinderPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Starts a rebuild right away for a clean Draft or Stale edit before ending the edit.
    /// </summary>
    private void CableWinderEditEnded(object? sender, EventArgs args)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _windEdit;
        if (edit is null) return;
        if (edit.DraftErrors.Count == 0 && edit.State is
            TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildCableWinderAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Replaces the pending delayed rebuild; the status says it is waiting, or that the conflict is
    /// kept when the resolution is invalid.
    /// </summary>
    private void ScheduleCableWinderBuild()
    {
        _windDelay?.Cancel();
        _windDelay?.Dispose();
        _windDelay = new CancellationTokenSource();
        _windPanel?.RefreshResolution();
        _windPanel?.SetStatusResource(_windPanel!.Resolution.IsValid
            ? "Template.Host.Waiting.CableWinder"
            : "Template.Host.ConflictKept");
        UpdateCableWinderEligibility();
        RefreshCableWinderPanel();
        _ = DelayedCableWinderBuildAsync(_windDelay.Token);
    }

    private async Task DelayedCableWinderBuildAsync(
        CancellationToken token)
    {
        try
        {
            // A 400 ms pause, so quick edits in a row end in one rebuild.
            await Task.Delay(400, token);
            await RebuildCableWinderAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// True when the applied edit has no draft errors, has a committed result, and the prior input
    /// differs from it and evaluates as valid.
    /// </summary>
    private static bool NeedsCableWinderPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (edit.IsApplied && edit.DraftErrors.Count == 0 &&
            edit.Committed is { } committed &&
            !CableWinderSameInput(prior, committed))
            return CableWinderParameterResolver.EvaluateCached(prior).IsValid;
        return false;
    }

    /// <summary>
    /// Needs equal counts and equal values for every key; a committed parameter missing from values
    /// therefore makes the counts differ.
    /// </summary>
    private static bool CableWinderSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count &&
        values.All(p => committed.Parameters.TryGetValue(
            p.Key, out var value) && Equals(p.Value, value));
}
