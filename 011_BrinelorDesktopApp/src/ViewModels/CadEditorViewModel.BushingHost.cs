/*
 * Handles bushing input edits: each field change is checked against its value before the click
 * and, when it has to follow earlier steps, queued behind them on a chain of completion tasks.
 * Fields that may switch the whole part first get a resolver plan computed off the UI thread, then
 * a confirmation dialog, and only then are values written. Preset, install-scene and dimension
 * changes share ApplyBushingPlanAsync, which compares semantics, asks, rechecks for staleness,
 * drops replaced raw drafts and writes the whole value set. Each step captures the edit session
 * and panel at dispatch and gives up once either has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Cancelled whenever a confirmation dialog opens.
        /// </summary>
        private CancellationTokenSource? _bshDelay;
        /// <summary>
        /// Tail of the step queue: each queued call publishes its own completion task here and
        /// awaits the one it replaced, so queued steps finish in dispatch order.
        /// </summary>
        private Task? _bshStepQueue;
        /// <summary>
        /// Incremented once per field call so each hold name passed to HoldStep and ReleaseStep is
        /// distinct, for example "diameter#3".
        /// </summary>
        private long _bshHoldSerial;
        /// <summary>
        /// Captured at dispatch; a running step treats itself as stale if this value differs when
        /// it resumes.
        /// </summary>
        private long _bshQueueGeneration;
        /// <summary>
        /// While true, HandleBushingFieldCoreAsync returns at once, so discarding drafts
        /// programmatically does not re-enter field handling.
        /// </summary>
        private bool _bshUpdating;
        /// <summary>
        /// True from the moment a dialog opens until EndBushingConfirm runs for the newest dialog.
        /// </summary>
        private bool _bshConfirming;
        /// <summary>
        /// Session the planning counter below belongs to; a different session starting to plan
        /// resets the counter to zero.
        /// </summary>
        private TemplateEditSession<CadPartSetTemplateInstance>? _bshPlanningEdit;
        private int _bshPlanning;
        /// <summary>
        /// Incremented per dialog so that only the latest dialog's end does the follow-up work in
        /// EndBushingConfirm.
        /// </summary>
        private long _bshConfirmSerial;
        private Task<string>? _bshConfirmTask;
        /// <summary>
        /// Note applied after a switch or plan; kept as a delegate so the localized text is built
        /// only when it is called.
        /// </summary>
        private Func<string>? _bshNote;
        /// <summary>
        /// Note for a switch that produced an invalid plan, paired with the hash of the value set
        /// it belongs to.
        /// </summary>
        private (string Hash, Func<string> Note)? _bshSwitchDraftNote;
        /// <summary>
        /// Snapshot of the values as they stood once the last step landed.
        /// </summary>
        private Dictionary<string, TemplateParameterValue>? _bshPriorInput;

        /// <summary>
        /// Splits a step into its old and new values. For a single field only that key is
        /// considered, and it is recorded even if unchanged. For a multi field, the union of keys
        /// is walked, and keys equal on both sides are skipped. Example: before {a=1,b=2}, values
        /// {a=1,c=3}, field a multi: a is kept as the clicked key, giving BeforeStep {a=1,b=2} and
        /// BeforeLink {a=1,c=3}.
        /// </summary>
        private static (Dictionary<string, TemplateParameterValue> BeforeStep,
            Dictionary<string, TemplateParameterValue> BeforeLink)
            BushingStepChanges(string field,
                IReadOnlyDictionary<string, TemplateParameterValue> before,
                IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            var beforeStep = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            var beforeLink = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            IEnumerable<string> keys = IsBushingMultiField(field) ? values.Keys.Union(before.Keys, StringComparer.Ordinal) : [field];
            foreach (var key in keys)
            {
                var hadBefore = before.TryGetValue(key, out var beforeValue);
                var hadValue = values.TryGetValue(key, out var value);
                if (!hadBefore && !hadValue)
                    continue;
                if (hadBefore && hadValue && key != field && Equals(beforeValue, value))
                    continue;
                if (hadBefore)
                    beforeStep[key] = beforeValue!;
                if (hadValue)
                    beforeLink[key] = value!;
            }

            return (beforeStep, beforeLink);
        }

        /// <summary>
        /// Reacts to one field edit. clickBefore overrides the computed pre-click snapshot, and
        /// linked supplies extra keys whose earlier values replace the computed ones. A null linked
        /// value removes that key from the step.
        /// </summary>
        private async Task HandleBushingFieldCoreAsync(string field,
            IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
            IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
        {
            var edit = _bshEdit;
            var vm = _bshPanel;
            // Returns early during programmatic updates or when no session or panel is open.
            if (_bshUpdating || edit is null || vm is null)
                return;
            var values = BushingValues();
            var before = clickBefore is null
                ? BushingInputBeforeClick(values) : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
            _bshLastFieldGroup = BushingFieldGroup(field, _bshLastFieldGroup);
            var structural = IsBushingStructuralField(field);
            // Queued only when the session is applied, the field is structural or a step is
            // already pending, and either the field is multi-valued or its own value is present in
            // both maps and really differs.
            var queued = edit.IsApplied && (structural || BushingStepPending(edit, before))
                && (IsBushingMultiField(field) || (before.TryGetValue(field, out var beforeValue)
                    && values.TryGetValue(field, out var valueNow) && !Equals(beforeValue, valueNow)));
            var earlier = queued ? _bshStepQueue : null;
            // RunContinuationsAsynchronously keeps the next step's continuation from running
            // inline inside TrySetResult in the finally block below.
            var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            var token = new object();
            var hold = $"{field}#{++_bshHoldSerial}";
            var generation = _bshQueueGeneration;
            if (done is not null)
            {
                // Published as the new tail before any await, so an edit arriving meanwhile waits
                // for this one.
                _bshStepQueue = done.Task;
                var (beforeStep, beforeLink) = BushingStepChanges(field, before, values);
                if (linked is not null)
                    foreach (var (key, value) in linked)
                    {
                        if (value is not null)
                            beforeStep[key] = value;
                        else
                            beforeStep.Remove(key);
                        if (values.TryGetValue(key, out var linkedNow))
                            beforeLink[key] = linkedNow;
                        else
                            beforeLink.Remove(key);
                    }
                // Nothing is recorded when neither side has an entry.
                if (beforeStep.Count > 0 || beforeLink.Count > 0)
                    _bshQueuedSteps.Add((token, field, beforeStep, beforeLink));
                // The hold is always released in the finally block, whichever way the method
                // exits.
                edit.HoldStep(hold);
            }
            // A prior rebuild from the pre-click values starts at once, but only when no earlier
            // queued step is still running. It is awaited once in WaitBushingSettledAsync.
            var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsBushingPriorCommit(edit, before)
                ? RebuildBushingAsync(before)
                : null;
            var registered = false;
            try
            {
                // Non-switching fields wait for earlier steps first. Switching fields plan and ask
                // first, then wait after the dialog.
                if (!BushingSwitchMayConfirm(field) && !await WaitBushingSettledAsync(edit, earlier))
                    return;
                Func<string>? draftNote = null;
                if (BushingSwitchMayConfirm(field) && BushingPartChanged())
                {
                    var prior = before;
                    var to = BushingSwitchValue(values, field);
                    var raw = BushingRawInputs();
                    // Restarts the counter when a new session begins planning, so counts from a
                    // replaced session do not leak into it.
                    if (_bshPlanningEdit != edit)
                    {
                        _bshPlanningEdit = edit;
                        _bshPlanning = 0;
                    }
                    ++_bshPlanning;
                    BushingSwitchPlan plan;
                    try
                    {
                        plan = await Task.Run(() => BushingParameterResolver.DimensionSwitch(prior, field, to,
                            BushingSwitchEvaluate, raw: raw));
                    }
                    finally
                    {
                        // Decrements only if the counter still belongs to this session, since a
                        // newer session may have reset it meanwhile.
                        if (_bshPlanningEdit == edit && _bshPlanning > 0)
                            --_bshPlanning;
                    }
                    // If the step went stale while planning, no dialog is shown and it counts as
                    // declined.
                    var confirmed = !BushingChangedSinceDispatch() && await AskBushingAsync(BushingArgumentText(plan.Title),
                        BshF("Design.Bushing.Switch.Body", _bshName),
                        "confirm", BshF("Design.Bushing.Switch.Confirm", BushingSwitchName(field, to)), [],
                        BushingPlanDetails(plan, "Design.Bushing.Switch.Line."), true) == "confirm";
                    if (!await WaitBushingSettledAsync(edit, earlier))
                        return;
                    if (!confirmed)
                    {
                        // A declined switch puts the clicked field back, unless the step is stale.
                        // Stale steps leave the current values alone.
                        if (!BushingChangedSinceDispatch())
                            await RestoreBushingFieldAsync(field, before);
                        return;
                    }
                    if (BushingChangedSinceDispatch())
                        return;
                    // Drops the plan entry keyed by the instance's value-set property and keeps
                    // only the per-parameter entries.
                    var planned = plan.Draft.Where(p => !string.Equals(p.Key,
                        nameof(CadPartSetTemplateInstance.Parameters), StringComparison.Ordinal)) // the instance property holding the whole value set
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    if (planned.Count > 0)
                        SetBushingValues(planned);
                    DropBushingRawDrafts(plan.ReplacedRaw);
                    var from = BushingSwitchValue(prior, field);
                    var dormant = plan.DormantRaw;
                    // A successful plan leaves a host note. An unsuccessful one keeps a pending
                    // note that is shown only if the resolution turns out invalid.
                    if (plan.Ok)
                    {
                        _bshNote = () => BshF("Design.Bushing.Host.Switched", BushingSwitchName(field, from),
                            BushingSwitchName(field, to));
                    }
                    else
                    {
                        draftNote = () => BshF("Design.Bushing.Host.SwitchedPending",
                            BushingSwitchName(field, from), BushingSwitchName(field, to));
                    }
                }
                // For switching fields the wait has already happened, so this only rechecks
                // staleness after the dialog and the writes.
                if (!await WaitBushingSettledAsync(edit, earlier) || BushingChangedSinceDispatch())
                    return;
                _bshPriorInput = BushingValues();
                vm.RefreshResolution();
                RefreshBushingPanel();
                ScheduleBushingBuild();
                if (draftNote is not null)
                {
                    // The hash ties the pending note to exactly this value set.
                    _bshSwitchDraftNote = (CadTemplateInstance.Hash(BushingValues()), draftNote);
                    if (!vm.Resolution.IsValid)
                        vm.AppendLocalizedStatus(draftNote);
                }
            }
            finally
            {
                // Always removes this call's queued entry, completes its tail task and releases
                // its hold, so the next queued step can proceed even after an early return or an
                // exception.
                _bshQueuedSteps.RemoveAll(entry => entry.Token == token);
                done?.TrySetResult();
                edit.ReleaseStep(hold);
            }

            // Awaits the earlier step and the prior rebuild only on the first call. Every call
            // then reports whether this step is still current.
            async Task<bool> WaitBushingSettledAsync(TemplateEditSession<CadPartSetTemplateInstance> session, Task? ahead)
            {
                if (!registered)
                {
                    registered = true;
                    if (ahead is not null) await ahead.ConfigureAwait(true);
                    if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
                }
                return ReferenceEquals(session, _bshEdit) && !BushingChangedSinceDispatch();
            }

            // The step is stale once the session or panel is replaced or the queue generation moves on.
            bool BushingChangedSinceDispatch()
                => !ReferenceEquals(_bshEdit, edit) || !ReferenceEquals(_bshPanel, vm) || _bshQueueGeneration != generation;

            // The clicked field really moved from its value before the click.
            bool BushingPartChanged()
                => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);
        }

        /// <summary>
        /// Joins clause texts with the localized separator: the switch itself, a same-member clause
        /// for "structure", and a list of the dormant raw fields' labels when there are any.
        /// </summary>
        private string BushingSwitchNote(string field, string from, string to, IReadOnlyList<string> dormant)
        {
            var clauses = new List<string>
            {
                BshF("Design.Bushing.Host.Switched", BushingSwitchName(field, from), BushingSwitchName(field, to)),
            };
            if (field == "structure")
                clauses.Add(BshT("Design.Bushing.Host.SameMember"));
            if (dormant.Count > 0)
                clauses.Add(BshF("Design.Bushing.Host.RawDormant",
                    string.Join(BshT("Design.Bushing.Arg.ListSeparator"), dormant.Select(BushingFieldLabel))));
            return string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), clauses);
        }

        /// <summary>
        /// Removes the given keys from deferred drafts, session draft errors and panel drafts.
        /// _bshUpdating is set around this so the discards do not trigger field handling.
        /// </summary>
        private void DropBushingRawDrafts(IReadOnlyList<string> keys)
        {
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (keys.Count == 0 || edit is null || vm is null)
                return;
            _bshUpdating = true;
            try
            {
                foreach (var key in keys)
                {
                    _bshDeferredDrafts.Remove(key);
                    if (edit.DraftErrors.ContainsKey(key))
                        edit.ResolveDraft(key);
                    if (vm.Fields.ContainsKey(key))
                        DiscardBushingFieldDraft(vm, key);
                }
            }
            finally
            {
                _bshUpdating = false;
            }
        }

        /// <summary>
        /// Text of a switch value. Booleans give "true" or "false", enums and text give their
        /// value, and a missing key or any other value type gives "".
        /// </summary>
        private static string BushingSwitchValue(IReadOnlyDictionary<string, TemplateParameterValue> values,
            string field) => values.TryGetValue(field, out var parameter) ? parameter switch
        {
            TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            TemplateEnumValue enumValue => enumValue.Value,
            TemplateTextValue text => text.Value,
            _ => "",
        } : "";

        private async Task RestoreBushingFieldAsync(string field,
            IReadOnlyDictionary<string, TemplateParameterValue> before)
        {
            // Yields so the restore runs after the current continuation instead of inside it.
            await Task.Yield();
            RestoreBushingField(field, before);
        }

        /// <summary>
        /// Writes the pre-click value back and clears that field's draft. If the values then match
        /// the committed input and the committed result can be restored, it refreshes without
        /// rebuilding. Otherwise it schedules a build. A field absent from before is left
        /// unchanged.
        /// </summary>
        private void RestoreBushingField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
        {
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (edit is null || vm is null || !before.TryGetValue(field, out var value))
                return;
            SetBushingValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
            edit.ResolveDraft(field);
            _bshPriorInput = BushingValues();
            if (edit.IsApplied && edit.Committed is { } committed && BushingSameInput(BushingValues(), committed)
                && edit.TryRestoreCommitted())
            {
                UpdateBushingEligibility();
                RefreshBushingPanel();
                RefreshViewportDimensions();
                return;
            }
            ScheduleBushingBuild();
        }

        /// <summary>
        /// True only while a switch plan for this same session is being computed.
        /// </summary>
        private bool BushingPlanning(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
            _bshPlanning > 0 && _bshPlanningEdit == edit;
        /// <summary>
        /// Opens the confirmation dialog and returns the chosen key. The pending delay is cancelled
        /// first, and the task is stored while the dialog is open.
        /// </summary>
        internal async Task<string> AskBushingAsync(string title, string body, string confirmKey,
            string confirmText, IEnumerable<(string Key, string Label, string Value)> options,
            IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
        {
            var serial = ++_bshConfirmSerial;
            _bshConfirming = true;
            _bshDelay?.Cancel();
            var ask = DeskPlateDialog.AskAsync(
                title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
            _bshConfirmTask = ask;
            try
            {
                return await ask;
            }
            finally
            {
                // Runs even if the dialog faults, so the confirming flag cannot stay set for the
                // newest dialog.
                EndBushingConfirm(serial);
            }
        }

        private void EndBushingConfirm(long serial)
        {
            // A newer dialog opened after this one, so its own end takes over the follow-up.
            if (serial != _bshConfirmSerial)
                return;
            _bshConfirming = false;
            _bshConfirmTask = null;
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (edit is null || vm is null)
                return;
            // Build or restore only when no drafts, deferred drafts or queued work remain and the
            // session is Draft or Stale. Otherwise it only refreshes the panel.
            if (edit.DraftErrors.Count == 0 && _bshDeferredDrafts.Count == 0 && !BushingQueueBusy
                && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            {
                if (edit.IsApplied && edit.Committed is { } committed && BushingSameInput(BushingValues(), committed)
                    && edit.TryRestoreCommitted())
                {
                    vm.IsBuilding = false;
                    // Same input as the committed result: restore it and report its version
                    // instead of rebuilding.
                    BshStatus(vm, "Design.Bushing.Host.SameInput", committed.ResultVersion);
                    UpdateBushingEligibility();
                    RefreshBushingPanel();
                }
                else
                {
                    ScheduleBushingBuild();
                }
            }
            else
            {
                RefreshBushingPanel();
            }
        }
        /// <summary>Named preset replacement through the same confirmation as a single input edit.
        /// The plan is evaluated off the UI thread.</summary>
        public async Task ChangeBushingPresetAsync(string presetId)
        {
            // Unknown preset ids and a missing session or panel are ignored.
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (edit is null || vm is null || !BushingTemplateDefinition.PresetIds.Contains(presetId))
                return;
            // An uncommitted raw input blocks the switch, and the view is moved to it instead.
            if (BushingPendingInput(edit) is { } pending)
            {
                BushingLocate(pending);
                return;
            }
            var before = BushingValues();
            var raw = BushingRawInputs();
            var plan = await Task.Run(() => BushingParameterResolver.PresetSwitch(before, presetId,
                BushingSwitchEvaluate, raw));
            await ApplyBushingPlanAsync(edit, vm, before, plan, "preset", BushingPresetName(presetId),
                "Design.Bushing.Preset.");
        }

        /// <summary>
        /// Plans and applies the install scene through the same confirmation path as presets.
        /// </summary>
        public async Task ApplyBushingInstallSceneAsync()
        {
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (edit is null || vm is null)
                return;
            if (BushingPendingInput(edit) is { } pending)
            {
                BushingLocate(pending);
                return;
            }
            var before = BushingValues();
            var raw = BushingRawInputs();
            var plan = await Task.Run(() => BushingParameterResolver.InstallScenePlan(before,
                BushingSwitchEvaluate, raw));
            await ApplyBushingPlanAsync(edit, vm, before, plan, "scene", BushingInstallSceneName(),
                "Design.Bushing.Scene.");
        }

        /// <summary>
        /// Applies one dimension switch. Keys that the resolver does not list as dimension keys are
        /// ignored.
        /// </summary>
        internal async Task ChangeBushingDimensionAsync(string key, string to)
        {
            var edit = _bshEdit;
            var vm = _bshPanel;
            if (edit is null || vm is null || !BushingParameterResolver.DimensionKeys.Contains(key))
                return;
            if (BushingPendingInput(edit) is { } pending)
            {
                BushingLocate(pending);
                return;
            }
            var before = BushingValues();
            // A profile is looked up only for the profile-reference key with a non-empty target.
            // Otherwise the plan gets null.
            var profile = key == "fit.j01ProfileRef" && to.Length > 0
                ? BushingProfileFor(await BushingProfilesAsync(CancellationToken.None), to)
                : null;
            // The profile lookup awaited, so the session may have changed meanwhile.
            if (edit != _bshEdit)
                return;
            var raw = BushingRawInputs();
            var plan = await Task.Run(() => BushingParameterResolver.DimensionSwitch(before, key, to,
                BushingSwitchEvaluate, profile, raw));
            await ApplyBushingPlanAsync(edit, vm, before, plan, "dimension",
                BushingSwitchName(key, to), "Design.Bushing.Switch.Line.");
        }
        /// <summary>
        /// Shared tail of preset, scene and dimension changes. It stops if the session changed,
        /// reports "same" when the plan matches the current values, and otherwise asks for
        /// confirmation. With confirmEnabled false nothing is ever applied.
        /// </summary>
        private async Task ApplyBushingPlanAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
            TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> before,
            BushingSwitchPlan plan, string step, string target, string idPrefix, bool confirmEnabled = true)
        {
            if (edit != _bshEdit || vm != _bshPanel)
                return;
            // Nothing to confirm when the plan means the same as the current values.
            if (BushingParameterResolver.SameSemantics(plan.Draft, before))
            {
                vm.SetLocalizedStatus(() => BshT("Design.Bushing.Preset.Same"));
                return;
            }
            var confirm = await AskBushingAsync(BushingArgumentText(plan.Title),
                BshF("Design.Bushing.Switch.Body", _bshName),
                "confirm", BshF("Design.Bushing.Switch.Confirm", target), [],
                BushingPlanDetails(plan, idPrefix), confirmEnabled);
            if (confirm != "confirm" || !confirmEnabled || edit != _bshEdit || vm != _bshPanel)
                return;
            // Stale when a raw input is pending and the plan replaces none, or when the values
            // changed while the dialog was open. && binds tighter than ||, so either condition
            // alone aborts.
            if (BushingPendingInput(edit) is not null && plan.ReplacedRaw.Count == 0
                || !BushingParameterResolver.SameSemantics(BushingValues(), before))
            {
                vm.SetLocalizedStatus(() => BshT("Design.Bushing.Preset.Stale"));
                return;
            }
            DropBushingRawDrafts(plan.ReplacedRaw);
            // Replaces the whole value set, not just the changed keys, before the resolution is
            // refreshed.
            SetBushingWholeValues(plan.Draft);
            vm.RefreshResolution();
            var dormant = plan.DormantRaw;
            // Example: target "Preset A" with dormant fields x and y gives the applied text, the
            // clause separator, then the dormant clause listing both labels.
            _bshNote = () => BshF("Design.Bushing.Host.PlanApplied", target)
                + (dormant.Count > 0 ? BshT("Design.Bushing.Arg.ClauseSeparator")
                    + BshF("Design.Bushing.Host.RawDormant",
                        string.Join(BshT("Design.Bushing.Arg.ListSeparator"), dormant.Select(BushingFieldLabel))) : "");
            BushingStepChanged(step, before);
        }

        ///  Evaluator over a prepared switch: an invalid-operation or argument failure yields an
        ///  empty evaluation instead of an exception.
        private BushingSwitchEvaluation BushingSwitchEvaluate(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            try
            {
                // Evaluates a candidate value set with Store turned off, returning only its
                // envelope size and error count.
                var result = BushingEvaluator.Evaluate(BushingInputsFor(values, null) with { Store = false });
                return new(result.EnvelopeSize, result.Errors.Count());
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Only invalid-operation and argument failures become an empty evaluation. Any
                // other exception propagates to the resolver.
                return new(null, 0);
            }
        }

        ///  The edited-but-not-yet-committed raw input, if any.
        private string? BushingPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
            edit.DraftErrors.Keys.FirstOrDefault() ?? _bshDeferredDrafts.Keys.FirstOrDefault();
    }
}
