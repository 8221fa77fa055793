/*
 * Handles edits to the Napkin ring template tab: it opens the tab from a preset, from given values
 * or from an existing instance, reads and writes panel fields, and reacts to field changes.
 * Show-only fields update the status line at once, and every other change goes through an async
 * handler. When a change lands while an applied edit has a structural or pending step, it is
 * chained behind earlier steps through a shared tail task, recorded in `_nkrQueuedSteps` and held
 * on the edit session until it finishes. Switch fields may ask for confirmation, then apply a
 * planned draft or restore the old value. Each stage rechecks that the editor, panel, project and
 * queue generation captured at click time still own the tab.
 */
using System.Linq;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Importing;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Tail of the step chain: each queued change swaps in its own completion task and awaits the
    /// one it replaced, so queued changes finish in click order.
    /// </summary>
    System.Threading.Tasks.Task _nkrStepQueue;
    /// <summary>
    /// `_nkrHoldSerial` makes each call's hold key unique, for example "lay#7". A call whose
    /// captured `_nkrQueueGeneration` no longer matches stops at its next acceptance check.
    /// </summary>
    long _nkrHoldSerial, _nkrQueueGeneration;
    (string Hash, System.Func<string> Note)? _nkrSwitchDraftNote;
    /// <summary>
    /// Field values as of the last accepted step; null until one is accepted. It is the baseline
    /// for the next change's before-state and for switch planning.
    /// </summary>
    System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> _nkrPriorInput;

    /// <summary>True while the captured Napkin ring tab still owns the exact editor, panel, project and draft generation.</summary>
    internal bool NapkinRingOwned(NapkinRingOwnerToken token) => ReferenceEquals(token.Edit, _nkrEdit) && ReferenceEquals(token.Panel, _nkrPanel) && token.Project == CadProjectOwner && token.DraftGeneration == _nkrDraftGeneration;

    /// <summary>
    /// An unknown preset id falls back to "P01" instead of failing.
    /// </summary>
    public System.Threading.Tasks.Task StartNapkinRingAsync(string preset, System.Threading.CancellationToken token = default) => StartNapkinRingCoreAsync(NapkinRingTemplateDefinition.CreatePreset(System.Linq.Enumerable.Contains(NapkinRingTemplateDefinition.PresetIds, preset) ? preset : "P01"), null, token);
    public System.Threading.Tasks.Task EditNapkinRingAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, System.Threading.CancellationToken token = default) => StartNapkinRingCoreAsync(null, instance, token);
    /// <summary>
    /// Copies the values with an ordinal comparer so key lookups match the rest of this file.
    /// </summary>
    internal System.Threading.Tasks.Task StartNapkinRingWithValuesAsync(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, System.Threading.CancellationToken token = default) => StartNapkinRingCoreAsync(System.Linq.Enumerable.ToDictionary(values, p => p.Key, p => p.Value, System.StringComparer.Ordinal), null, token);

    /// <summary>
    /// Reads every panel field as a contract value; `_nkrPanel` must be set.
    /// </summary>
    System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> NapkinRingValues() => System.Linq.Enumerable.ToDictionary(_nkrPanel.Fields, p => p.Key, p => p.Value.Parameter.ToContractValue(), System.StringComparer.Ordinal);
    /// <summary>
    /// Keeps raw typed text only for fields that currently have a draft error and raw text. Returns
    /// empty when no edit or panel is open.
    /// </summary>
    System.Collections.Generic.Dictionary<string, string> NapkinRingRawInputs() { var raw = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal); if (_nkrEdit is null || _nkrPanel is null) return raw; foreach (var key in _nkrEdit.DraftErrors.Keys) if (_nkrPanel.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text) raw[key] = text; return raw; }
    /// <summary>
    /// `_nkrUpdating` stays set during the loop, so the change handlers ignore the notifications
    /// these assignments raise. Keys the panel lacks are skipped, and equal values are not
    /// reassigned. Integer values go into `NumericValue` like numbers.
    /// </summary>
    void SetNapkinRingValues(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) {
        _nkrUpdating = true;
        try { foreach (var (key, value) in values) if (_nkrPanel.Fields.TryGetValue(key, out var field)) { var parameter = field.Parameter; switch (value) { case TorviNia.Core.Templates.TemplateNumberValue v: if (parameter.NumericValue != v.Value) parameter.NumericValue = v.Value; break; case TorviNia.Core.Templates.TemplateIntegerValue v: if (parameter.NumericValue != v.Value) parameter.NumericValue = v.Value; break; case TorviNia.Core.Templates.TemplateTextValue v: if (parameter.TextValue != v.Value) parameter.TextValue = v.Value; break; case TorviNia.Core.Templates.TemplateEnumValue v: if (parameter.SelectedOption != v.Value) parameter.SelectedOption = v.Value; break; case TorviNia.Core.Templates.TemplateBooleanValue v: if (parameter.BooleanValue != v.Value) parameter.BooleanValue = v.Value; break; } } }
        finally { _nkrUpdating = false; }
        // Runs after the flag is cleared, so the resolution and 2D view see the full set of new
        // values at once.
        _nkrPanel.RefreshResolution();
        SyncNapkinRing2DWithDraft();
    }

    /// <summary>
    /// Show toggles never enter the queue or trigger a build. The status line is built from the
    /// key's group, the text before the first '.', so "ab.cd" gives "ab". All other fields start
    /// the async handler without awaiting it.
    /// </summary>
    void NapkinRingFieldChanged(object sender, string field) { if (_nkrUpdating || _nkrEdit is null || _nkrPanel is null) return; if (NapkinRingTemplateDefinition.ShowKeys.Contains(field)) { NapkinRingShowChanged(); var group = field.Split('.')[0]; var line = NapkinRingParameterResolver.ShowSwitchLine(group, NapkinRingParameterResolver.Flag(NapkinRingValues(), field, true)); _nkrPanel.SetLocalizedStatus(() => NapkinRingArgumentText(line)); return; } _ = HandleNapkinRingFieldChangedAsync(field); }

    /// <summary>
    /// Passes the snapshot taken before a step click, so the handler does not rebuild the
    /// before-state itself.
    /// </summary>
    void NapkinRingStepChanged(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before) { if (_nkrUpdating || _nkrEdit is null || _nkrPanel is null) return; _ = HandleNapkinRingFieldChangedAsync(field, before); }

    async System.Threading.Tasks.Task HandleNapkinRingFieldChangedAsync(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> clickBefore = null)
    {
        try
        {
            await HandleNapkinRingFieldCoreAsync(field, clickBefore);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.InvalidDataException or System.ArgumentException or System.NotSupportedException)
        {
            // Only these exception types become a failure status on the panel. Other exceptions
            // are not caught in this handler.
            _nkrPanel?.SetFailureStatus(ex, false);
        }
    }

    async System.Threading.Tasks.Task HandleNapkinRingFieldCoreAsync(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> clickBefore = null)
    {
        // Checked again because state may have changed since the notification was raised.
        if (_nkrUpdating || _nkrEdit is not { } edit || _nkrPanel is not { } vm) return;
        var values = NapkinRingValues();
        // Uses the click snapshot when one is given. Otherwise it rebuilds the before-state from
        // the last accepted input plus any pending queued outputs.
        var before = clickBefore is null ? NapkinRingInputBeforeClick(values) : new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(clickBefore, System.StringComparer.Ordinal);
        var draftField = field;
        _nkrLastFieldGroup = NapkinRingFieldGroup(draftField, _nkrLastFieldGroup);
        var structural = IsNapkinRingStructuralField(field);
        // A change is queued only when the edit is applied, the field is structural or a step is
        // pending, and the field either can change many keys or actually differs from before. For
        // example, with the edit applied, "lay" going from A to B is queued.
        var queued = edit.IsApplied && (structural || NapkinRingStepPending(edit, before)) && (IsNapkinRingMultiField(field) || (before.TryGetValue(field, out var changed) && !Equals(changed, values[field])));
        var earlier = queued ? _nkrStepQueue : null;
        // Continuations run asynchronously, so completing this task in `finally` does not run the
        // next step inline inside this call.
        var done = queued ? new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity token marking this call's entry in `_nkrQueuedSteps` so only that entry is
        // removed later.
        var token = new object();
        var hold = field + "#" + (++_nkrHoldSerial);
        var generation = _nkrQueueGeneration;
        var owner = NapkinRingOwnerNow();
        if (done is not null)
        {
            // The tail is replaced before any await, so a change clicked during this call chains
            // behind it.
            _nkrStepQueue = done.Task;
            var (stepBefore, stepValues) = NapkinRingStepChanges(field, before, values);
            // Recording the step's outputs lets later calls compute their before-state as if this
            // step had already run.
            if (stepBefore.Count > 0) _nkrQueuedSteps.Add((token, field, stepBefore, stepValues));
            edit.HoldStep(hold);
        }
        // Started here but awaited only at the first acceptance check. A rebuild from the
        // before-state runs only when nothing earlier is still pending and the edit needs a prior
        // commit.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsNapkinRingPriorCommit(edit, before) ? RebuildNapkinRingAsync(before) : null;
        var registered = false;
        try
        {
            // Non-switch fields wait for earlier steps first. Switch fields wait later, after
            // their empty-source check or confirmation dialog.
            if (!NapkinRingSwitchMayConfirm(field) && !await AcceptNapkinRingStepAsync()) return;
            System.Func<string> draftNote = null;
            switch (field)
            {
                case var source when NapkinRingSwitchMayConfirm(source) && NapkinRingOwned(CaptureNapkinRingOwner()):
                {
                    // Plans from the last accepted input, or from the current values when nothing
                    // has been accepted yet.
                    var prior = _nkrPriorInput ?? NapkinRingValues();
                    var to = NapkinRingSwitchValue(values, field);
                    // Switching "i.src" to "svg" with no SVG reference, or to "draw" with no item
                    // in the "draw" namespace, restores the field and shows a message without
                    // asking.
                    if (NapkinRingEmptySource(prior, field, to) is { } emptyPath)
                    {
                        if (!await AcceptNapkinRingStepAsync()) return;
                        if (!NapkinRingOwned(CaptureNapkinRingOwner())) return;
                        await RestoreNapkinRingFieldAsync(field, before);
                        vm.SetLocalizedStatus(() => NkrT(emptyPath));
                        return;
                    }
                    var plan = await NapkinRingSwitchPlanAsync(prior, field, to);
                    // Counts as confirmed only if the owner still matches and the dialog returns
                    // "confirm". Plan lines get indexed keys such as "...Line.0" and "...Line.1".
                    var confirmed = NapkinRingOwned(CaptureNapkinRingOwner()) && await AskNapkinRingAsync(NapkinRingArgumentText(plan.Title), NkrF("Design.NapkinRing.Switch.Body", new object[] { _nkrName }), "confirm", NapkinRingArgumentText(plan.Confirm), System.Array.Empty<(string, string, string)>(), plan.Lines.Select((l, i) => new DeskPlateLine(NkrT("Design.NapkinRing.Switch.Line"), NapkinRingArgumentText(l), "Design.NapkinRing.Switch.Line." + i)).ToArray(), true, null) == "confirm";
                    // Earlier steps are awaited after the dialog, so the user's answer never
                    // depends on their timing.
                    if (!await AcceptNapkinRingStepAsync()) return;
                    if (!confirmed)
                    {
                        // Declining puts the old value back, but only while the same tab still
                        // owns the editor.
                        if (NapkinRingOwned(CaptureNapkinRingOwner())) await RestoreNapkinRingFieldAsync(field, before);
                        return;
                    }
                    if (!NapkinRingOwned(CaptureNapkinRingOwner())) return;
                    if (field == "i.src") InvalidateNapkinRingImport();
                    // The switch field already holds its new value, so only the plan's other keys
                    // are written.
                    var draft = plan.Draft.Where(p => p.Key != field).ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
                    if (draft.Count > 0) SetNapkinRingValues(draft);
                    var from = NapkinRingSwitchValue(prior, field);
                    // A successful plan replaces the general note. An unsuccessful one keeps a
                    // draft note that is applied after the rebuild below.
                    if (plan.Ok) _nkrNote = () => NkrF("Design.NapkinRing.SwitchDone", new object[] { NapkinRingArgumentText(plan.Title) });
                    else draftNote = () => NkrF("Design.NapkinRing.SourceDraft", new object[] { NapkinRingArgumentText(plan.Title) });
                    break;
                }
                case "nk.use" when NapkinRingOwned(CaptureNapkinRingOwner()):
                {
                    var (_, lines) = NapkinRingParameterResolver.UseSwitch(field, NapkinRingParameterResolver.Flag(values, field, false));
                    _nkrNote = () => string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), lines.Select(NapkinRingArgumentText));
                    break;
                }
                case "tr.use" when NapkinRingOwned(CaptureNapkinRingOwner()):
                {
                    var (_, lines) = NapkinRingParameterResolver.UseSwitch(field, NapkinRingParameterResolver.Flag(values, field, false));
                    _nkrNote = () => string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), lines.Select(NapkinRingArgumentText));
                    break;
                }
            }
            // Every path that reaches here waits for earlier steps and rechecks ownership before
            // it touches the panel or schedules a build.
            if (!await AcceptNapkinRingStepAsync() || !NapkinRingOwned(CaptureNapkinRingOwner())) return;
            // Becomes the baseline for the next change.
            _nkrPriorInput = NapkinRingValues();
            vm.RefreshResolution();
            SyncNapkinRing2DWithDraft();
            RefreshNapkinRingPanel();
            ScheduleNapkinRingBuild();
            if (draftNote is not null)
            {
                // Keyed by the hash of the current values, so the note can be matched to this
                // exact draft later. It is shown now only if the draft does not resolve.
                _nkrSwitchDraftNote = (CadTemplateInstance.Hash(NapkinRingValues()), draftNote);
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every exit, including early returns. It drops this call's recorded step,
            // unblocks the next queued change and releases the hold.
            _nkrQueuedSteps.RemoveAll(p => ReferenceEquals(p.Item1, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Waiting on the predecessors happens once per call. Later calls only recheck the queue.
        async System.Threading.Tasks.Task<bool> AcceptNapkinRingStepAsync()
        {
            // `registered` makes the waits on earlier steps and the prior commit happen once per
            // call.
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            // True only if the same edit, panel and queue generation are still current.
            return ReferenceEquals(_nkrEdit, edit) && ReferenceEquals(_nkrPanel, vm) && _nkrQueueGeneration == generation;
        }

        // The tab that owned the editor when this change was clicked.
        NapkinRingOwnerToken CaptureNapkinRingOwner() => owner;
    }

    /// <summary>
    /// Fields whose change may trigger a confirmation dialog and planned draft.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> NapkinRingSwitchFields { get; } = ["nk.use", "tr.use", "nk.src", "i.src", "graphic", "import"];
    static bool NapkinRingSwitchMayConfirm(string field) => NapkinRingSwitchFields.Contains(field);

    /// <summary>
    /// Switch fields plus the other fields whose change is treated as structural for queuing.
    /// </summary>
    internal static bool IsNapkinRingStructuralField(string field) => NapkinRingSwitchFields.Contains(field) || field is "t1.am" or "bd.on" or "nk.sh" or "nk.kn" or "mv.zm" or "lay" or "r.fo" or "nk.use" or "tr.use" or "nk.src" or "preset" or "nk.cov" or "pr.mat" or "import" or "out.pose" or "evidence" or "tr.keep" or "graphic" or "content" or "correction";
    /// <summary>
    /// For these fields, step changes consider every key, because one change can set many values.
    /// </summary>
    static bool IsNapkinRingMultiField(string field) => field is "correction" or "evidence" or "preset" or "graphic" or "content" or "import";
    /// <summary>
    /// Overlays the outputs of queued steps on the baseline in queue order. For example, a baseline
    /// of lay=A with a queued output of lay=B gives lay=B.
    /// </summary>
    System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> NapkinRingInputBeforeClick(System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) { var before = _nkrPriorInput ?? values; if (_nkrQueuedSteps.Count == 0) return before; var input = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(before, System.StringComparer.Ordinal); foreach (var (_, _, _, output) in _nkrQueuedSteps) foreach (var (key, value) in output) input[key] = value; return input; }
    bool NapkinRingQueueBusy => _nkrQueuedSteps.Count > 0 || _nkrStepQueue is { IsCompleted: false };
    bool NapkinRingStepPending(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before) => NapkinRingQueueBusy || (_nkrLastStepStructural && NeedsNapkinRingPriorCommit(edit, before));
    /// <summary>
    /// For a single field, the pair is recorded even when unchanged. For a multi field, only keys
    /// whose values differ are recorded. Keys missing on either side are skipped.
    /// </summary>
    static (System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Input, System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Output) NapkinRingStepChanges(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) { var input = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(System.StringComparer.Ordinal); var output = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(System.StringComparer.Ordinal); var keys = IsNapkinRingMultiField(field) ? (System.Collections.Generic.IEnumerable<string>)values.Keys : new[] { field }; foreach (var key in keys) if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var value) && (key == field || !Equals(old, value))) { input[key] = old; output[key] = value; } return (input, output); }

    /// <summary>
    /// Returns a message resource key, or null when the switch has a source to use.
    /// </summary>
    static string NapkinRingEmptySource(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, string field, string to) => field == "i.src" && to == "svg" && NapkinRingParameterResolver.SvgReference(values) is null ? "Design.NapkinRing.Source.NoArtSvg" : field == "i.src" && to == "draw" && !(NapkinRingParameterResolver.Items(values) ?? System.Array.Empty<TorviNia.Core.Templates.CookieCutterItem>()).Any(i => i.Namespace == "draw") ? "Design.NapkinRing.Source.NoArtDraw" : null;
    /// <summary>
    /// Booleans become "true" or "false", and enum and text values are returned as they are. Other
    /// kinds, or a missing key, give "".
    /// </summary>
    static string NapkinRingSwitchValue(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, string field) => values.TryGetValue(field, out var value) ? (value switch { TorviNia.Core.Templates.TemplateBooleanValue flag => flag.Value ? "true" : "false", TorviNia.Core.Templates.TemplateEnumValue choice => choice.Value, TorviNia.Core.Templates.TemplateTextValue text => text.Value, _ => "" }) : "";
    /// <summary>
    /// Yields first so the restore runs after the current call stack unwinds, not inside the change
    /// that triggered it.
    /// </summary>
    async System.Threading.Tasks.Task RestoreNapkinRingFieldAsync(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before) { await System.Threading.Tasks.Task.Yield(); RestoreNapkinRingField(field, before); }

    void RestoreNapkinRingField(string field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        // No-op when the editor is closed or the before-state lacks the field.
        if (_nkrEdit is not { } edit || _nkrPanel is null || !before.TryGetValue(field, out var value)) return;
        SetNapkinRingValues(new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(field);
        _nkrPriorInput = NapkinRingValues();
        // If the restored values match the committed parameters, the committed result is restored
        // and no rebuild is scheduled. Otherwise a build follows.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, NapkinRingValues(), edit.Committed?.Parameters)) { UpdateNapkinRingEligibility(); RefreshNapkinRingPanel(); return; }
        ScheduleNapkinRingBuild();
    }
}
