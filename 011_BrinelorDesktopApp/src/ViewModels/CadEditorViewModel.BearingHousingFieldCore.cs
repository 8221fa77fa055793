/*
 * Handles a changed bearing housing field and the preset, scene and dimension switches. Field
 * changes are serialised through _brhStepQueue. Each queued change waits for the earlier step and
 * any prior rebuild, holds the edit step under a unique key and releases it in finally, and stops
 * when the edit, the panel or the queue generation changed meanwhile. Switches that can reshape
 * the part set are planned on the thread pool and shown in a confirmation dialog. They are applied
 * only when confirmed and when the session and inputs are still as they were. A confirm serial
 * ensures that only the latest dialog ends the confirming state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancelled whenever a confirmation dialog opens.
    /// </summary>
    private CancellationTokenSource? _brhDelay;
    /// <summary>
    /// Makes every hold key unique: repeated edits of field x hold x#1, then x#2.
    /// </summary>
    private long _brhHoldSerial;
    /// <summary>
    /// Captured by each step; a different value later means the queue was reset and the step is
    /// stale.
    /// </summary>
    private long _brhQueueGeneration;
    private bool _brhConfirming;
    /// <summary>
    /// Edit whose switch plans are being computed, paired with _brhPlanning, the number of plans in
    /// flight for it; the count restarts when a different edit starts planning.
    /// </summary>
    private TemplateEditSession<CadPartSetTemplateInstance>? _brhPlanningEdit;
    private int _brhPlanning;
    /// <summary>
    /// Incremented for each dialog; only the dialog holding the latest serial clears _brhConfirming
    /// and _brhConfirmTask.
    /// </summary>
    private long _brhConfirmSerial;
    private Task<string?>? _brhConfirmTask;
    private long _brhGeneration;
    private (string Theme, IReadOnlyList<DeskPlateImage> Images)? _brhCardImages;
    private Task? _brhCardTask;
    /// <summary>
    /// Hash of the input and the note for the last switch whose plan was not ok.
    /// </summary>
    private (string Input, Func<string> Note)? _brhSwitchDraftNote;

    private async Task HandleBearingHousingFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
        IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
    {
        // Ignored while values are being written programmatically, so discarding drafts does not
        // re-enter this handler.
        if (_brhUpdating) return;
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null) return;
        var values = BearingHousingValues();
        // Values before the change come from the click snapshot when one is given, copied with
        // ordinal keys, else from BearingHousingInputBeforeClick.
        var before = clickBefore == null
            ? BearingHousingInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        _brhLastFieldGroup = BearingHousingFieldGroup(field, _brhLastFieldGroup);
        var structural = IsBearingHousingStructuralField(field);
        // A change is queued only on an applied session, and only when the field is structural or
        // a step is pending. It must also be a multi-field or a field whose value actually
        // changed, so retyping the same value into a plain field is not queued.
        var queued = edit.IsApplied && (structural || BearingHousingStepPending(edit, before)) &&
            (IsBearingHousingMultiField(field) ||
                (before.TryGetValue(field, out var beforeValue) && values.TryGetValue(field, out var afterValue) &&
                    !Equals(beforeValue, afterValue)));
        // The previous queue tail becomes earlier, and this step's completion source becomes the
        // new tail, so queued steps run in arrival order.
        var earlier = queued ? _brhStepQueue : null;
        // RunContinuationsAsynchronously keeps TrySetResult in the finally from running the next
        // step inline.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        var token = new object();
        var hold = field + "#" + ++_brhHoldSerial;
        var generation = _brhQueueGeneration;
        if (done != null)
        {
            _brhStepQueue = done.Task;
            // Linked values take precedence. A null coupled value removes that override, and
            // completes takes the key's current value or drops the key when it is absent.
            var (overrides, completes) = BearingHousingStepChanges(field, before, values);
            if (linked != null)
            {
                foreach (var (key, coupled) in linked)
                {
                    if (coupled == null) overrides.Remove(key);
                    else overrides[key] = coupled;
                    if (values.TryGetValue(key, out TemplateParameterValue? current)) completes[key] = current;
                    else completes.Remove(key);
                }
            }
            // A step with neither overrides nor completes is not registered, but it still holds
            // the edit step.
            if (overrides.Count > 0 || completes.Count > 0)
                _brhQueuedSteps.Add((token, field, overrides, completes));
            edit.HoldStep(hold);
        }
        // A prior rebuild from the before values starts only for a queued step whose earlier step
        // has finished or does not exist, and which needs a prior commit.
        var priorCommit = queued && ((earlier == null || earlier.IsCompleted) && NeedsBearingHousingPriorCommit(edit, before))
            ? RebuildBearingHousingAsync(before)
            : null;
        var registered = false;
        try
        {
            // Plain fields wait for the queue before anything else. Switch fields wait only after
            // their dialog, so the dialog can open while earlier steps are still running.
            if (!BearingHousingSwitchMayConfirm(field) && !await AwaitHousingAsync(priorCommit)) return;
            Func<string>? draftNote = null;
            if (BearingHousingSwitchMayConfirm(field) && _brhPanel != null)
            {
                var prior = BearingHousingValues();
                var to = BearingHousingSwitchValue(values, field);
                var raw = BearingHousingRawInputs();
                if (!ReferenceEquals(_brhPlanningEdit, edit)) { _brhPlanningEdit = edit; _brhPlanning = 0; }
                _brhPlanning++;
                BearingHousingSwitchPlan plan;
                try
                {
                    // The plan runs on the thread pool from the prior values, the new flag and the
                    // raw inputs. The finally decrements the counter only while the same edit is
                    // still the planning edit.
                    plan = await Task.Run(() => BearingHousingParameterResolver.UseSwitch(prior, field,
                        BearingHousingParameterResolver.Flag(values, field), BearingHousingSwitchEvaluate,
                        raw));
                }
                finally { if (ReferenceEquals(_brhPlanningEdit, edit) && _brhPlanning > 0) _brhPlanning--; }
                // A step that has already gone stale skips the dialog and counts as not confirmed.
                var confirmed = !BearingHousingStepCompleted(registered) &&
                    (await AskBearingHousingAsync(
                        BearingHousingArgumentText(plan.Title),
                        BrhF("Design.BearingHousing.Switch.Body", _brhName),
                        "confirm",
                        BrhF("Design.BearingHousing.Switch.Confirm",
                            BearingHousingSwitchName(field, to)),
                        Array.Empty<(string, string, string)>(),
                        BearingHousingPlanDetails(plan, "Design.BearingHousing.Switch.Line.", prior)) == "confirm");
                if (!await AwaitHousingAsync(priorCommit)) return;
                if (!confirmed)
                {
                    // On cancel, the field goes back to its before value, after a yield, unless
                    // the step went stale meanwhile.
                    if (!BearingHousingStepCompleted(registered))
                        await RestoreBearingHousingFieldAsync(field, before);
                    return;
                }
                if (BearingHousingStepCompleted(registered)) return;
                // Only draftable keys that this field does not change externally are written from
                // the plan's draft.
                var drafted = plan.Draft
                    .Where(pair => BearingHousingDraftable(pair.Key) && !ReferenceEquals(pair.Key, field) &&
                        !BearingHousingExternalDraftChange(field, pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                if (drafted.Count > 0) SetBearingHousingValues(drafted);
                DropBearingHousingRawDrafts(plan.DroppedRaw);
                var from = BearingHousingSwitchValue(prior, field);
                var membersBefore = plan.MembersBefore;
                var membersAfter = plan.MembersAfter;
                // An ok plan sets the host note. Otherwise the note is kept as draftNote and tied
                // to the resulting input further down.
                if (plan.Ok)
                    _brhNote = () => BrhF("Design.BearingHousing.Host.Switched",
                        BearingHousingSwitchName(field, from), BearingHousingSwitchName(field, to)) +
                        BearingHousingMembersSuffix(membersBefore, membersAfter);
                else
                    draftNote = () => BearingHousingSwitchNote(field, from, to, membersBefore, membersAfter,
                        plan.DroppedRaw);
            }
            else if (field is "env.shaft.use" or "env.shaft.prod" && _brhPanel != null)
            {
                var beforeValues = BearingHousingValues();
                // The shaft toggles build their plan on the UI thread, without evaluation or
                // confirmation, and use it only for the note.
                var plan = BearingHousingParameterResolver.UseSwitch(beforeValues, field, BearingHousingParameterResolver.Flag(values, field));
                var lines = plan.Lines;
                _brhNote = () => string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), lines.Select(BearingHousingArgumentText));
            }
            // This final wait covers paths that have not waited yet; stale steps stop here before
            // touching the panel.
            if (!await AwaitHousingAsync(priorCommit) || BearingHousingStepCompleted(registered)) return;
            // Records the accepted values before the panel refresh and the build scheduling.
            _brhPriorInput = BearingHousingValues();
            vm.RefreshResolution();
            RefreshBearingHousingPanel();
            ScheduleBearingHousingBuild();
            if (draftNote != null)
            {
                // The draft note is stored against the hash of the current values, and appended to
                // the status now only when the resolution is invalid.
                _brhSwitchDraftNote = (CadTemplateInstance.Hash(BearingHousingValues()), draftNote);
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Always runs, even on early returns: it removes this step's queued changes by token,
            // completes the queue entry so later steps can proceed, and releases the hold.
            _brhQueuedSteps.RemoveAll(entry => ReferenceEquals(entry.Item1, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier queued step and the given prior rebuild are awaited once; false when the
        // step went stale meanwhile.
        async Task<bool> AwaitHousingAsync(Task? prior)
        {
            // The waits happen only on the first call; later calls just report whether the step
            // went stale.
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (prior is not null) await prior.ConfigureAwait(true);
            }
            return !BearingHousingStepCompleted(registered);
        }

        // The step is over once its edit or panel was replaced or the queue was reset.
        bool BearingHousingStepCompleted(bool waited) => !ReferenceEquals(edit, _brhEdit)
            || !ReferenceEquals(vm, _brhPanel) || generation != _brhQueueGeneration;
    }

    /// <summary>
    /// Joins the switched line with the added members (named for the current structure), the
    /// retired members (named without a structure) and the dropped raw inputs. Without a panel, the
    /// base template's structure is used. Members [a, b] before and [b, c] after give added c and
    /// retired a.
    /// </summary>
    private string BearingHousingSwitchNote(string field, string from, string to,
        IReadOnlyList<string> before, IReadOnlyList<string> after, IReadOnlyList<string> dropped)
    {
        var lines = new List<string> { BrhF("Design.BearingHousing.Host.Switched",
            BearingHousingSwitchName(field, from), BearingHousingSwitchName(field, to)) };
        var structure = BearingHousingParameterResolver.Structure(
            _brhPanel == null ? BearingHousingTemplateDefinition.CreateBase() : BearingHousingValues());
        var added = after.Except(before, StringComparer.Ordinal).ToArray();
        var removed = before.Except(after, StringComparer.Ordinal).ToArray();
        var separator = BrhT("Design.BearingHousing.Arg.ListSeparator");
        if (added.Length > 0)
            lines.Add(BrhF("Design.BearingHousing.Host.MembersAdded",
                string.Join(separator, added.Select(role => BearingHousingRoleName(role, structure)))));
        if (removed.Length > 0)
            lines.Add(BrhF("Design.BearingHousing.Host.MembersRetired",
                string.Join(separator, removed.Select(role => BearingHousingRoleName(role, null)))));
        if (dropped.Count > 0)
            lines.Add(BrhF("Design.BearingHousing.Host.RawDropped",
                string.Join(separator, dropped.Select(BearingHousingFieldLabel))));
        return string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), lines);
    }

    private void DropBearingHousingRawDrafts(IReadOnlyList<string> keys)
    {
        // Does nothing for an empty key list or a missing session. _brhUpdating is set so that
        // field handlers fired by discarding drafts return early.
        if (keys.Count == 0) return;
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null) return;
        _brhUpdating = true;
        try
        {
            foreach (var key in keys)
            {
                _brhDeferredDrafts.Remove(key);
                if (edit.DraftErrors.ContainsKey(key)) edit.ResolveDraft(key);
                if (vm.Fields.ContainsKey(key)) vm.DiscardDraft(key);
            }
        }
        finally { _brhUpdating = false; }
    }

    /// <summary>
    /// Reads a switch value as text: booleans as true or false, enum and text values as they are,
    /// and anything else or a missing key as empty.
    /// </summary>
    private static string BearingHousingSwitchValue(IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
        => values.TryGetValue(field, out var value) ? value switch
        {
            TemplateBooleanValue flag => flag.Value ? "true" : "false",
            TemplateEnumValue choice => choice.Value,
            TemplateTextValue text => text.Value,
            _ => ""
        } : "";

    private async Task RestoreBearingHousingFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Task.Yield defers the restore to a later continuation instead of running it
        // synchronously in the caller.
        await Task.Yield();
        RestoreBearingHousingField(field, before);
    }

    private void RestoreBearingHousingField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _brhEdit;
        // Nothing is restored when the field had no before value.
        if (edit == null || _brhPanel == null || !before.TryGetValue(field, out var value)) return;
        SetBearingHousingValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = value
        });
        edit.ResolveDraft(field);
        _brhPriorInput = BearingHousingValues();
        // When the restored values equal the committed input and the committed result can be
        // restored, no rebuild is scheduled; otherwise a build is scheduled.
        if (edit.IsApplied && edit.Committed is { } committed &&
            BearingHousingSameInput(BearingHousingValues(), committed) &&
            edit.TryRestoreCommitted())
        {
            UpdateBearingHousingEligibility();
            RefreshBearingHousingPanel();
            RefreshViewportDimensions();
            return;
        }
        ScheduleBearingHousingBuild();
    }

    private bool BearingHousingPlanning(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        _brhPlanning > 0 && ReferenceEquals(_brhPlanningEdit, edit);

    internal async Task<string?> AskBearingHousingAsync(string title, string body, string confirmKey,
        string confirmText, IEnumerable<(string Key, string Text, string Backup)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each dialog takes a new serial, and any pending delay is cancelled while the dialog is
        // open.
        var serial = ++_brhConfirmSerial;
        _brhConfirming = true;
        _brhDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details,
            cancel, confirmEnabled, null);
        _brhConfirmTask = task;
        try { return await task; }
        finally { EndBearingHousingConfirm(serial); }
    }

    private void EndBearingHousingConfirm(long serial)
    {
        // An older dialog that finishes after a newer one has opened changes nothing.
        if (serial != _brhConfirmSerial) return;
        _brhConfirming = false;
        _brhConfirmTask = null;
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null) return;
        // With no draft errors, no deferred drafts, an idle queue and a Draft or Stale state,
        // either the committed result is restored for a matching input or a build is scheduled.
        // Otherwise the panel is only refreshed.
        if (edit.DraftErrors.Count == 0 && _brhDeferredDrafts.Count == 0 && !BearingHousingQueueBusy &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && edit.Committed is { } committed &&
                BearingHousingSameInput(BearingHousingValues(), committed) &&
                edit.TryRestoreCommitted())
            {
                vm.IsBuilding = false;
                BrhStatus(vm, "Design.BearingHousing.Host.SameInput", committed.ResultVersion);
                UpdateBearingHousingEligibility();
                RefreshBearingHousingPanel();
                return;
            }
            ScheduleBearingHousingBuild();
        }
        else RefreshBearingHousingPanel();
    }

    public async Task ChangeBearingHousingPresetAsync(string presetId)
    {
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null || !BearingHousingTemplateDefinition.PresetIds.Contains(presetId)) return;
        // A pending input is located instead of switching; the scene and dimension entry points do
        // the same.
        if (BearingHousingPendingInput(edit) is { } pending)
        {
            BearingHousingLocate(pending);
            return;
        }
        var before = BearingHousingValues();
        // The plan is computed on the thread pool; ApplyBearingHousingPlanAsync rechecks the
        // session afterwards.
        var plan = await Task.Run(() => BearingHousingParameterResolver.PresetSwitch(
            before, presetId, BearingHousingSwitchEvaluate));
        await ApplyBearingHousingPlanAsync(edit, vm, before, plan,
            "preset", BearingHousingPresetName(presetId),
            "Design.BearingHousing.Preset.");
    }

    public async Task ChangeBearingHousingSceneAsync(string sceneId)
    {
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null || !BearingHousingTemplateDefinition.SceneIds.Contains(sceneId)) return;
        if (BearingHousingPendingInput(edit) is { } pending)
        {
            BearingHousingLocate(pending);
            return;
        }
        var before = BearingHousingValues();
        var plan = await Task.Run(() => BearingHousingParameterResolver.SceneSwitch(
            before, sceneId, BearingHousingSwitchEvaluate));
        await ApplyBearingHousingPlanAsync(edit, vm, before, plan,
            "scene", BearingHousingSceneName(sceneId),
            "Design.BearingHousing.Scene.");
    }

    internal async Task ChangeBearingHousingDimensionAsync(string key, string to,
        BearingHousingSpecSnapshot? snapshot = null)
    {
        var edit = _brhEdit;
        var vm = _brhPanel;
        if (edit == null || vm == null || !BearingHousingParameterResolver.DimensionKeys.Contains(key)) return;
        if (BearingHousingPendingInput(edit) is { } pending)
        {
            BearingHousingLocate(pending);
            return;
        }
        var before = BearingHousingValues();
        // Only a non-empty j03.ref change loads a fit profile, and the session is rechecked after
        // that await.
        BearingHousingFitProfile? profile = key == "j03.ref" && to.Length > 0
            ? await BearingHousingProfileAsync(to, CancellationToken.None)
            : null;
        if (!ReferenceEquals(edit, _brhEdit)) return;
        var raw = BearingHousingRawInputs();
        var plan = await Task.Run(() => BearingHousingParameterResolver.DimensionSwitch(
            before, key, to, BearingHousingSwitchEvaluate, snapshot, profile, raw));
        await ApplyBearingHousingPlanAsync(edit, vm, before, plan,
            "dimension", BearingHousingSwitchName(key, to),
            "Design.BearingHousing.Switch.Line.");
    }

    private async Task ApplyBearingHousingPlanAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> before,
        BearingHousingSwitchPlan plan, string step, string target, string idPrefix)
    {
        // Returns when the edit or the panel was replaced during planning.
        if (!ReferenceEquals(edit, _brhEdit) || !ReferenceEquals(vm, _brhPanel)) return;
        // A plan with the same meaning as the current values only reports that nothing would
        // change.
        if (BearingHousingParameterResolver.SameSemantics(plan.Draft, before))
        {
            vm.SetLocalizedStatus(() => BrhT("Design.BearingHousing.Preset.Same"));
            return;
        }
        if (await AskBearingHousingAsync(BearingHousingArgumentText(plan.Title),
            BrhF("Design.BearingHousing.Switch.Body", _brhName), "confirm",
            BrhF("Design.BearingHousing.Switch.Confirm", target), Array.Empty<(string, string, string)>(),
            BearingHousingPlanDetails(plan, idPrefix, before)) != "confirm" ||
            !ReferenceEquals(edit, _brhEdit) || !ReferenceEquals(vm, _brhPanel)) return;
        // After the dialog, a new pending input or values whose meaning changed while it was open
        // make the plan stale, so it is not applied.
        if (BearingHousingPendingInput(edit) != null ||
            !BearingHousingParameterResolver.SameSemantics(BearingHousingValues(), before))
        {
            vm.SetLocalizedStatus(() => BrhT("Design.BearingHousing.Preset.Stale"));
            return;
        }
        // The plan's draft replaces all values. The resolution is then refreshed, the host note
        // set, and the step reported with the before values.
        SetBearingHousingWholeValues(plan.Draft);
        vm.RefreshResolution();
        var membersBefore = plan.MembersBefore;
        var membersAfter = plan.MembersAfter;
        _brhNote = () => BrhF("Design.BearingHousing.Host.PlanApplied", target) +
            BearingHousingMembersSuffix(membersBefore, membersAfter);
        BearingHousingStepChanged(step, before);
    }
}
