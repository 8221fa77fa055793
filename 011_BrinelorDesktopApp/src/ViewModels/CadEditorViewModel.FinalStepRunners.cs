/*
 * Runs the final step of an edit one call at a time for five kinds of part set, each kind with its
 * own copy of the same routine and its own fields. Each call chains onto the previous call's task
 * for that kind and holds the edit session under a unique hold id. It merges current values with
 * queued changes, rebuilds when a prior commit is needed, then applies any draft deferred for the
 * field. A generation counter and the captured panel let an overtaken step stop quietly. The
 * finally block then releases the chain and the hold and refreshes the views.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        /// <summary>
        /// Runs one pen holder step after any earlier one finishes. Only the four caught exception
        /// kinds become a panel status; any other exception propagates out of the returned task.
        /// </summary>
        async Task RunPenHolderFinalStepAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
        {
            var vm = _penPanel;
            // The generation and panel are captured now so that isStale can later tell whether the
            // queue was reset or the panel replaced while this step waited.
            var generation = _penQueueGeneration;
            // The serial keeps hold ids unique when the same field is held twice: field "Width"
            // gives "Width#3", then "Width#4". That way ReleaseStep frees only this step's hold.
            var holdId = field + "#" + (++_penHoldSerial).ToString();
            var previousStep = _penStepQueue;
            // Continuations run asynchronously, so a step awaiting this one does not start inside
            // TrySetResult, before this step's ReleaseStep and refresh calls.
            var step = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The queue slot is replaced before the first await, so a call arriving while this
            // step runs awaits this step's task, giving one link per call.
            _penStepQueue = step.Task;
            edit.HoldStep(holdId);

            bool isStale() => generation != _penQueueGeneration ||
                              !ReferenceEquals(vm, _penPanel);

            try
            {
                // An absent or already completed previous step needs no wait and no staleness
                // check here.
                if (previousStep is not null && !previousStep.IsCompleted)
                {
                    await previousStep.ConfigureAwait(true);

                    // Returning here still runs the finally block, so the chain and hold are
                    // released, but the refresh is skipped.
                    if (isStale())
                        return;
                }

                var values = PenHolderValues();
                // Entries are applied from last to first, so the earliest entry wins for a field.
                // If entry 0 sets Width to 5 and entry 1 sets it to 7, Width becomes 7 and then 5.
                for (var i = _penQueuedSteps.Count - 1; i >= 0; i--)
                    values[_penQueuedSteps[i].Field] = _penQueuedSteps[i].Value;

                // When no prior commit is needed, the rebuild is skipped and only a draft deferred
                // for this field is applied.
                if (!NeedsPenHolderPriorCommit(edit, values))
                {
                    if (_penDeferredDrafts.Remove(field, out var pend))
                    {
                        edit.ChangeDraft(field, pend);
                        // The delay and building flag are reset only when a deferred draft was
                        // found; with none, both stay as they were.
                        _penDelay?.Cancel();
                        vm?.IsBuilding = false;
                    }
                    return;
                }

                // ConfigureAwait(true) resumes on the captured context, so isStale and the panel
                // are touched from the same context as before the await.
                await RebuildPenHolderAsync(values).ConfigureAwait(true);
                // A rebuild that finished after the queue was reset or the panel replaced does not
                // apply the draft.
                if (isStale())
                    return;

                // The deferred draft is applied only after the rebuild has completed, never
                // alongside it.
                if (_penDeferredDrafts.Remove(field, out var pending2))
                {
                    edit.ChangeDraft(field, pending2);
                    _penDelay?.Cancel();
                    vm?.IsBuilding = false;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                // A failure from a stale step is dropped, because its panel or generation is no
                // longer the current one.
                if (!isStale())
                    vm?.SetFailureStatus(ex, false);
            }
            finally
            {
                // Completing the step first lets the next queued call continue, whether this step
                // returned, failed or went stale.
                step.TrySetResult();
                edit.ReleaseStep(holdId);
                // Views are refreshed only for a current step, so an outdated step does not redraw
                // state for a newer panel or generation.
                if (!isStale())
                {
                    UpdatePenHolderEligibility();
                    RefreshPenHolderPanel();
                    RefreshObjectTree();
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as the pen holder step. Here each queued entry carries several
        /// key-value pairs, and the last valid values are shown after a deferred draft is applied.
        /// </summary>
        async Task RunPlanLabelFinalStepAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
        {
            var vm = _plqPanel;
            var generation = _plqQueueGeneration;
            var holdId = field + "#" + (++_plqHoldSerial).ToString();
            var previousStep = _plqStepQueue;
            var step = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _plqStepQueue = step.Task;
            edit.HoldStep(holdId);

            bool isStale() => generation != _plqQueueGeneration ||
                              !ReferenceEquals(vm, _plqPanel);

            try
            {
                if (previousStep is not null && !previousStep.IsCompleted)
                {
                    await previousStep.ConfigureAwait(true);

                    if (isStale())
                        return;
                }

                var values = PhotoPlaqueValues();
                // Each entry's third item holds several field values. Because entries are applied
                // last to first, the earliest entry's value for a key is the one kept.
                for (var i = _plqQueuedSteps.Count - 1; i >= 0; i--)
                    foreach (var (key, value) in _plqQueuedSteps[i].Item3)
                        values[key] = value;

                if (!NeedsPhotoPlaquePriorCommit(edit, values))
                {
                    if (_plqDeferredDrafts.Remove(field, out var pend))
                    {
                        edit.ChangeDraft(field, pend);
                        _plqDelay?.Cancel();
                        vm?.IsBuilding = false;
                        // Shown only when a deferred draft was actually applied in this branch.
                        ShowPhotoPlaqueLastValidForRawInput(edit);
                    }
                    return;
                }

                // The rebuild uses the merged values, so queued changes not yet committed are
                // included.
                await RebuildPhotoPlaqueAsync(values, null).ConfigureAwait(true);
                if (isStale())
                    return;

                if (_plqDeferredDrafts.Remove(field, out var pending2))
                {
                    edit.ChangeDraft(field, pending2);
                    _plqDelay?.Cancel();
                    vm?.IsBuilding = false;
                    ShowPhotoPlaqueLastValidForRawInput(edit);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                if (!isStale())
                    vm?.SetFailureStatus(ex, false);
            }
            finally
            {
                // Released on every path out of the try, including the early returns for
                // staleness.
                step.TrySetResult();
                edit.ReleaseStep(holdId);
                if (!isStale())
                {
                    UpdatePhotoPlaqueEligibility();
                    RefreshPhotoPlaquePanel();
                    RefreshObjectTree();
                }
            }
        }

        /// <summary>
        /// Picture frame copy of the routine, with the same order of steps as the plan label one.
        /// </summary>
        async Task RunPictureFrameFinalStepAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
        {
            var vm = _pfrPanel;
            var generation = _pfrQueueGeneration;
            var holdId = field + "#" + (++_pfrHoldSerial).ToString();
            var previousStep = _pfrStepQueue;
            var step = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _pfrStepQueue = step.Task;
            edit.HoldStep(holdId);

            bool isStale() => generation != _pfrQueueGeneration ||
                              !ReferenceEquals(vm, _pfrPanel);

            try
            {
                if (previousStep is not null && !previousStep.IsCompleted)
                {
                    await previousStep.ConfigureAwait(true);

                    if (isStale())
                        return;
                }

                var values = PictureFrameValues();
                // As above, the earliest queued entry's value for a key overrides the current
                // picture frame value.
                for (var i = _pfrQueuedSteps.Count - 1; i >= 0; i--)
                    foreach (var (key, value) in _pfrQueuedSteps[i].Item3)
                        values[key] = value;

                if (!NeedsPictureFramePriorCommit(edit, values))
                {
                    if (_pfrDeferredDrafts.Remove(field, out var pend))
                    {
                        edit.ChangeDraft(field, pend);
                        _pfrDelay?.Cancel();
                        vm?.IsBuilding = false;
                        ShowPictureFrameLastValidForRawInput(edit);
                    }
                    return;
                }

                // Staleness is checked again after this await, because the queue or panel may
                // change while the rebuild runs.
                await RebuildPictureFrameAsync(values, null).ConfigureAwait(true);
                if (isStale())
                    return;

                if (_pfrDeferredDrafts.Remove(field, out var pending2))
                {
                    edit.ChangeDraft(field, pending2);
                    _pfrDelay?.Cancel();
                    vm?.IsBuilding = false;
                    ShowPictureFrameLastValidForRawInput(edit);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                if (!isStale())
                    vm?.SetFailureStatus(ex, false);
            }
            finally
            {
                // Completing the task before ReleaseStep keeps the same release order as the other
                // kinds.
                step.TrySetResult();
                edit.ReleaseStep(holdId);
                if (!isStale())
                {
                    UpdatePictureFrameEligibility();
                    RefreshPictureFramePanel();
                    RefreshObjectTree();
                }
            }
        }

        /// <summary>
        /// Plant clip copy: the helpers differ, but the chain, hold, staleness checks and refresh
        /// run in the same order.
        /// </summary>
        async Task RunPlantClipFinalStepAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
        {
            var vm = _pclPanel;
            var generation = _pclQueueGeneration;
            var holdId = field + "#" + (++_pclHoldSerial).ToString();
            var previousStep = _pclStepQueue;
            var step = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _pclStepQueue = step.Task;
            edit.HoldStep(holdId);

            bool isStale() => generation != _pclQueueGeneration ||
                              !ReferenceEquals(vm, _pclPanel);

            try
            {
                if (previousStep is not null && !previousStep.IsCompleted)
                {
                    await previousStep.ConfigureAwait(true);

                    if (isStale())
                        return;
                }

                var values = PlantClipValues();
                // Queued plant clip entries overlay the current values, last to first.
                for (var i = _pclQueuedSteps.Count - 1; i >= 0; i--)
                    foreach (var (key, value) in _pclQueuedSteps[i].Item3)
                        values[key] = value;

                if (!NeedsPlantClipPriorCommit(edit, values))
                {
                    if (_pclDeferredDrafts.Remove(field, out var pend))
                    {
                        edit.ChangeDraft(field, pend);
                        _pclDelay?.Cancel();
                        vm?.IsBuilding = false;
                        ShowPlantClipLastValidForRawInput(edit);
                    }
                    return;
                }

                // After this rebuild, a deferred draft is applied only if the step is still
                // current.
                await RebuildPlantClipAsync(values, null).ConfigureAwait(true);
                if (isStale())
                    return;

                if (_pclDeferredDrafts.Remove(field, out var pending2))
                {
                    edit.ChangeDraft(field, pending2);
                    _pclDelay?.Cancel();
                    vm?.IsBuilding = false;
                    ShowPlantClipLastValidForRawInput(edit);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                if (!isStale())
                    vm?.SetFailureStatus(ex, false);
            }
            finally
            {
                // Runs even when the step failed, so later plant clip steps are not left waiting.
                step.TrySetResult();
                edit.ReleaseStep(holdId);
                if (!isStale())
                {
                    UpdatePlantClipEligibility();
                    RefreshPlantClipPanel();
                    RefreshObjectTree();
                }
            }
        }

        /// <summary>
        /// Plant label copy of the routine, using its own queue, generation, serial and panel
        /// fields.
        /// </summary>
        async Task RunPlantLabelFinalStepAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
        {
            var vm = _pltPanel;
            var generation = _pltQueueGeneration;
            var holdId = field + "#" + (++_pltHoldSerial).ToString();
            var previousStep = _pltStepQueue;
            var step = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _pltStepQueue = step.Task;
            edit.HoldStep(holdId);

            bool isStale() => generation != _pltQueueGeneration ||
                              !ReferenceEquals(vm, _pltPanel);

            try
            {
                if (previousStep is not null && !previousStep.IsCompleted)
                {
                    await previousStep.ConfigureAwait(true);

                    if (isStale())
                        return;
                }

                var values = PlantLabelValues();
                // The earliest queued plant label entry wins for each key.
                for (var i = _pltQueuedSteps.Count - 1; i >= 0; i--)
                    foreach (var (key, value) in _pltQueuedSteps[i].Item3)
                        values[key] = value;

                if (!NeedsPlantLabelPriorCommit(edit, values))
                {
                    if (_pltDeferredDrafts.Remove(field, out var pend))
                    {
                        edit.ChangeDraft(field, pend);
                        _pltDelay?.Cancel();
                        vm?.IsBuilding = false;
                        ShowPlantLabelLastValidForRawInput(edit);
                    }
                    return;
                }

                await RebuildPlantLabelAsync(values, null).ConfigureAwait(true);
                // A stale step stops here, so it never applies the draft of a superseded panel.
                if (isStale())
                    return;

                if (_pltDeferredDrafts.Remove(field, out var pending2))
                {
                    edit.ChangeDraft(field, pending2);
                    _pltDelay?.Cancel();
                    vm?.IsBuilding = false;
                    ShowPlantLabelLastValidForRawInput(edit);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                if (!isStale())
                    vm?.SetFailureStatus(ex, false);
            }
            finally
            {
                step.TrySetResult();
                // The hold is released whether or not the step is still current.
                edit.ReleaseStep(holdId);
                if (!isStale())
                {
                    UpdatePlantLabelEligibility();
                    RefreshPlantLabelPanel();
                    RefreshObjectTree();
                }
            }
        }
    }
}
