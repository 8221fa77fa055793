/*
 * Serializes deferred field edits ("holds") for five template setting panels, one method per panel
 * and each with its own queue tail, serial counter, generation number, deferred-draft map and
 * delay token. A hold marks the field's step as held on the edit session, then waits for the
 * earlier hold on the same panel to finish. It builds a value map from the panel's current values
 * overlaid with any queued steps, and rebuilds first if the session needs a prior commit. Then it
 * applies any deferred draft for the field. Each hold is checked against the live session, panel
 * and generation after every await. A stale hold still unblocks its successor and releases its
 * step, but leaves the panel alone.
 */
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Knob-pull hold. Every exit path, including early returns and exceptions, passes through the
    /// finally block, so the queue slice is always completed and the held step always released.
    /// </summary>
    private async System.Threading.Tasks.Task HoldKnobPullStepAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, string @field)
    {
        var vm = _kplPanel;
        // The serial makes keys unique per hold, so two holds on the same field don't share a key;
        // with the serial at 4 and field "Width" the key becomes "Width#5".
        string holdKey = @field + "#" + (++_kplHoldSerial);
        // Captured before any await; if the queue generation moves on while this hold waits, the
        // stale checks below see the mismatch and the hold stops touching the panel.
        var generation = _kplQueueGeneration;
        // Read before the tail is replaced on the next lines, so this hold awaits exactly the hold
        // that was last in line when it started.
        var previous = _kplStepQueue;
        // Claim this hold's slice synchronously so a later hold deeper in
        // the batch always waits behind it.
        var slice = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _kplStepQueue = slice.Task;
        // Placed before the first await, so the session sees the step as held for the whole time
        // this hold is queued; ReleaseStep in the finally block undoes it with the same key.
        edit.HoldStep(holdKey);
        try
        {
            // With no earlier hold, or one already done, there is no await here, and the hold goes
            // on without yielding.
            if (previous != null && !previous.IsCompleted)
            {
                await previous;
                // The wait may span a session swap, a panel swap or a generation bump, so
                // staleness is rechecked before any state is read.
                if (IsKnobPullHoldStale(edit, vm, generation)) return;
            }
            var values = KnobPullValues();
            // Overlay runs from the last queued step down to the first, so index 0 is written last
            // and wins. If index 1 sets "Width" to 12 and index 0 sets it to 10, the map ends with
            // 10.
            for (var q = _kplQueuedSteps.Count - 1; q >= 0; q--)
            {
                foreach (var entry in _kplQueuedSteps[q].Item3)
                {
                    var (name, value) = entry;
                    values[name] = value;
                }
            }

            // The rebuild consumes the merged map, so queued values count in it as well as current
            // ones; staleness is checked again after it.
            if (NeedsKnobPullPriorCommit(edit, values))
            {
                await RebuildKnobPullAsync(values);
                if (IsKnobPullHoldStale(edit, vm, generation)) return;
            }
            // Remove both fetches and drops the draft, so it is applied at most once; if none is
            // deferred for this field, the hold only ran the queue wait and any rebuild.
            if (_kplDeferredDrafts.Remove(@field, out var draft))
            {
                edit.ChangeDraft(@field, draft);
                // Cancels any pending delay, which may be null, and clears the building flag,
                // since the draft has been applied directly.
                _kplDelay?.Cancel();
                if (vm != null)
                {
                    vm.IsBuilding = false;
                }
                ShowKnobPullLastValidForRawInput(edit);
            }
        }
        catch (System.Exception exception) when (exception is System.InvalidOperationException
            or System.IO.InvalidDataException or System.ArgumentException
            or System.NotSupportedException)
        {
            // Only these four exception types are caught; others propagate after the finally block
            // runs. A failure in a stale hold is dropped rather than shown on a panel that is no
            // longer its own.
            if (!IsKnobPullHoldStale(edit, vm, generation))
            {
                vm?.SetFailureStatus(exception, false);
            }
        }
        finally
        {
            // The slice is completed before the refresh. Because it was created with
            // RunContinuationsAsynchronously, the waiting successor resumes later, not inside this
            // call, so this hold's release and refresh finish first.
            slice.TrySetResult();
            edit.ReleaseStep(holdKey);
            // Eligibility, panel and object tree refresh only while this hold's session, panel and
            // generation are still current.
            if (!IsKnobPullHoldStale(edit, vm, generation))
            {
                UpdateKnobPullEligibility();
                RefreshKnobPullPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Lidded-box hold, with the same queue, hold and stale handling as the knob-pull hold but on
    /// the lid fields.
    /// </summary>
    private async System.Threading.Tasks.Task HoldLiddedBoxStepAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, string @field)
    {
        var vm = _lidPanel;
        string holdKey = @field + "#" + (++_lidHoldSerial);
        var generation = _lidQueueGeneration;
        var previous = _lidStepQueue;
        // Claim this hold's slice synchronously so a later hold deeper in
        // the batch always waits behind it.
        var slice = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _lidStepQueue = slice.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous != null && !previous.IsCompleted)
            {
                await previous;
                if (IsLiddedBoxHoldStale(edit, vm, generation)) return;
            }
            var values = LiddedBoxValues();
            for (var q = _lidQueuedSteps.Count - 1; q >= 0; q--)
            {
                // Each queued lid step carries a single name in Item2 and value in Item3, not a
                // collection of pairs. The same reverse loop still lets the step at index 0 win.
                values[_lidQueuedSteps[q].Item2] = _lidQueuedSteps[q].Item3;
            }

            if (NeedsLiddedBoxPriorCommit(edit, values))
            {
                await RebuildLiddedBoxAsync(values);
                if (IsLiddedBoxHoldStale(edit, vm, generation)) return;
            }
            // On a matching draft, the draft is applied, the delay canceled and the building flag
            // cleared; no last-valid display is called here.
            if (_lidDeferredDrafts.Remove(@field, out var draft))
            {
                edit.ChangeDraft(@field, draft);
                _lidDelay?.Cancel();
                if (vm != null)
                {
                    vm.IsBuilding = false;
                }
            }
        }
        catch (System.Exception exception) when (exception is System.InvalidOperationException
            or System.IO.InvalidDataException or System.ArgumentException
            or System.NotSupportedException)
        {
            if (!IsLiddedBoxHoldStale(edit, vm, generation))
            {
                vm?.SetFailureStatus(exception, false);
            }
        }
        finally
        {
            slice.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!IsLiddedBoxHoldStale(edit, vm, generation))
            {
                UpdateLiddedBoxEligibility();
                RefreshLiddedBoxPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Light-hook hold, the same sequence on the light-hook fields, with a last-valid display after
    /// a deferred draft is applied.
    /// </summary>
    private async System.Threading.Tasks.Task HoldLightHookStepAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, string @field)
    {
        var vm = _lhkPanel;
        string holdKey = @field + "#" + (++_lhkHoldSerial);
        var generation = _lhkQueueGeneration;
        var previous = _lhkStepQueue;
        // Claim this hold's slice synchronously so a later hold deeper in
        // the batch always waits behind it.
        var slice = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _lhkStepQueue = slice.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous != null && !previous.IsCompleted)
            {
                await previous;
                if (IsLightHookHoldStale(edit, vm, generation)) return;
            }
            var values = LightHookValues();
            for (var q = _lhkQueuedSteps.Count - 1; q >= 0; q--)
            {
                // Each queued step's Item3 is a collection of name/value pairs; all of them are
                // written into the map, and later writes replace earlier ones.
                foreach (var entry in _lhkQueuedSteps[q].Item3)
                {
                    var (name, value) = entry;
                    values[name] = value;
                }
            }

            if (NeedsLightHookPriorCommit(edit, values))
            {
                await RebuildLightHookAsync(values);
                if (IsLightHookHoldStale(edit, vm, generation)) return;
            }
            if (_lhkDeferredDrafts.Remove(@field, out var draft))
            {
                edit.ChangeDraft(@field, draft);
                _lhkDelay?.Cancel();
                if (vm != null)
                {
                    vm.IsBuilding = false;
                }
                ShowLightHookLastValidForRawInput(edit);
            }
        }
        catch (System.Exception exception) when (exception is System.InvalidOperationException
            or System.IO.InvalidDataException or System.ArgumentException
            or System.NotSupportedException)
        {
            if (!IsLightHookHoldStale(edit, vm, generation))
            {
                vm?.SetFailureStatus(exception, false);
            }
        }
        finally
        {
            slice.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!IsLightHookHoldStale(edit, vm, generation))
            {
                UpdateLightHookEligibility();
                RefreshLightHookPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Napkin-ring hold, the same sequence on the napkin-ring fields.
    /// </summary>
    private async System.Threading.Tasks.Task HoldNapkinRingStepAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, string @field)
    {
        var vm = _nkrPanel;
        string holdKey = @field + "#" + (++_nkrHoldSerial);
        var generation = _nkrQueueGeneration;
        var previous = _nkrStepQueue;
        // Claim this hold's slice synchronously so a later hold deeper in
        // the batch always waits behind it.
        var slice = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _nkrStepQueue = slice.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous != null && !previous.IsCompleted)
            {
                await previous;
                if (IsNapkinRingHoldStale(edit, vm, generation)) return;
            }
            var values = NapkinRingValues();
            for (var q = _nkrQueuedSteps.Count - 1; q >= 0; q--)
            {
                foreach (var entry in _nkrQueuedSteps[q].Item3)
                {
                    var (name, value) = entry;
                    values[name] = value;
                }
            }

            if (NeedsNapkinRingPriorCommit(edit, values))
            {
                // The rebuild here takes a second argument, passed as null, besides the merged
                // values.
                await RebuildNapkinRingAsync(values, null);
                if (IsNapkinRingHoldStale(edit, vm, generation)) return;
            }
            if (_nkrDeferredDrafts.Remove(@field, out var draft))
            {
                edit.ChangeDraft(@field, draft);
                _nkrDelay?.Cancel();
                if (vm != null)
                {
                    vm.IsBuilding = false;
                }
                ShowNapkinRingLastValidForRawInput(edit);
            }
        }
        catch (System.Exception exception) when (exception is System.InvalidOperationException
            or System.IO.InvalidDataException or System.ArgumentException
            or System.NotSupportedException)
        {
            if (!IsNapkinRingHoldStale(edit, vm, generation))
            {
                vm?.SetFailureStatus(exception, false);
            }
        }
        finally
        {
            slice.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!IsNapkinRingHoldStale(edit, vm, generation))
            {
                UpdateNapkinRingEligibility();
                RefreshNapkinRingPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Pattern-coaster hold, the same sequence on the pattern-coaster fields, with a null second
    /// argument to its rebuild.
    /// </summary>
    private async System.Threading.Tasks.Task HoldPatternCoasterStepAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit, string @field)
    {
        var vm = _pcoPanel;
        string holdKey = @field + "#" + (++_pcoHoldSerial);
        var generation = _pcoQueueGeneration;
        var previous = _pcoStepQueue;
        // Claim this hold's slice synchronously so a later hold deeper in
        // the batch always waits behind it.
        var slice = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _pcoStepQueue = slice.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous != null && !previous.IsCompleted)
            {
                await previous;
                if (IsPatternCoasterHoldStale(edit, vm, generation)) return;
            }
            var values = PatternCoasterValues();
            for (var q = _pcoQueuedSteps.Count - 1; q >= 0; q--)
            {
                foreach (var entry in _pcoQueuedSteps[q].Item3)
                {
                    var (name, value) = entry;
                    values[name] = value;
                }
            }

            if (NeedsPatternCoasterPriorCommit(edit, values))
            {
                await RebuildPatternCoasterAsync(values, null);
                if (IsPatternCoasterHoldStale(edit, vm, generation)) return;
            }
            if (_pcoDeferredDrafts.Remove(@field, out var draft))
            {
                edit.ChangeDraft(@field, draft);
                _pcoDelay?.Cancel();
                if (vm != null)
                {
                    vm.IsBuilding = false;
                }
                ShowPatternCoasterLastValidForRawInput(edit);
            }
        }
        catch (System.Exception exception) when (exception is System.InvalidOperationException
            or System.IO.InvalidDataException or System.ArgumentException
            or System.NotSupportedException)
        {
            if (!IsPatternCoasterHoldStale(edit, vm, generation))
            {
                vm?.SetFailureStatus(exception, false);
            }
        }
        finally
        {
            slice.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!IsPatternCoasterHoldStale(edit, vm, generation))
            {
                UpdatePatternCoasterEligibility();
                RefreshPatternCoasterPanel();
                RefreshObjectTree();
            }
        }
    }

    // A held step is stale once the session or panel is replaced or the queue generation moves on.
    private bool IsKnobPullHoldStale(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _kplEdit || vm != _kplPanel || generation != _kplQueueGeneration;
    /// <summary>
    /// Lidded-box counterpart of the knob-pull check; all three captured values must match the lid
    /// fields for the hold to stay live.
    /// </summary>
    private bool IsLiddedBoxHoldStale(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _lidEdit || vm != _lidPanel || generation != _lidQueueGeneration;
    /// <summary>
    /// Light-hook counterpart, compared against the light-hook session, panel and generation.
    /// </summary>
    private bool IsLightHookHoldStale(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _lhkEdit || vm != _lhkPanel || generation != _lhkQueueGeneration;
    /// <summary>
    /// Napkin-ring counterpart, compared against the napkin-ring session, panel and generation.
    /// </summary>
    private bool IsNapkinRingHoldStale(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _nkrEdit || vm != _nkrPanel || generation != _nkrQueueGeneration;
    /// <summary>
    /// Pattern-coaster counterpart, compared against the pattern-coaster session, panel and
    /// generation.
    /// </summary>
    private bool IsPatternCoasterHoldStale(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _pcoEdit || vm != _pcoPanel || generation != _pcoQueueGeneration;
}
