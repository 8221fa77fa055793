/*
 * Commits a field draft that was held back while an editor's build steps were still queued, for
 * the Emboss Tool, Flower Frog, Hand Stamp, Headphone Stand and Holiday Pendant editors, each with
 * its own copy of the same sequence. A commit makes itself the tail of that editor's step queue,
 * waits for the previous tail, overlays the queued step values on the current values, and rebuilds
 * first when that is needed. It then applies the stored draft. A generation counter and the
 * captured panel reference let a commit that waited notice that its editor was reset or replaced,
 * and stop without touching the panel. The finally block completes the queue entry and releases
 * the held step, so a later commit is not left waiting on this one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The editor hosting of EMT / Flower Frog / Hand Stamp / Headphone
/// Stand / Holiday Pendant: deferred field drafts are committed in order,
/// behind each editor's queued build steps.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Runs one Emboss Tool draft commit in queue order; the other four methods repeat these steps
    /// against their own fields.
    /// </summary>
    private async Task CommitEmbossToolDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var vm = _emtPanel;
        // The serial makes each hold key unique, so two commits for the same field hold separate
        // steps; for example, field "Depth" with serial 3 gives "Depth#3".
        var holdKey = field + "#" + (++_emtHoldSerial);
        // Captured once here and compared in Superseded after every await; a changed generation
        // means this commit belongs to a queue that has since been reset.
        var generation = _emtQueueGeneration;
        var previous = _emtStepQueue;
        // RunContinuationsAsynchronously keeps the next commit's continuation from running inline
        // inside TrySetResult in the finally block, before this commit has released its step and
        // refreshed the panel.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The tail is replaced before the first await, so a commit started while this one waits
        // chains behind it rather than behind the older task.
        _emtStepQueue = done.Task;
        edit.HoldStep(holdKey);
        try
        {
            // A null or already completed previous tail is skipped, so the first commit proceeds
            // without awaiting.
            if (previous is { IsCompleted: false })
            {
                await previous;
                if (Superseded())
                    return;
            }

            var values = EmbossToolValues();
            // The list is walked from its end to index 0, so index 0 is written last and wins; if
            // steps[0] sets Width to 10 and steps[1] sets it to 12, the merged Width is 10.
            for (var i = _emtQueuedSteps.Count - 1; i >= 0; i--)
            {
                foreach (var (key, value) in _emtQueuedSteps[i].Item3)
                    values[key] = value;
            }

            // When a prior commit is needed, the merged values are rebuilt first so the draft is
            // applied on top of that state, and a supersede during the rebuild abandons the draft.
            if (NeedsEmbossToolPriorCommit(edit, values))
            {
                await RebuildEmbossToolAsync(values, null);
                if (Superseded())
                    return;
            }

            // Remove both fetches and consumes the draft, so a second commit for the same field
            // finds nothing and returns; the finally block still runs on that path.
            if (!_emtDeferredDrafts.Remove(field, out var draft))
                return;

            edit.ChangeDraft(field, draft);
            // The pending delay is cancelled because the draft has just been applied directly.
            _emtDelay?.Cancel();
            if (vm is not null)
                vm.IsBuilding = false;
            ShowEmbossToolLastValidForRawInput(edit);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // A stale commit reports nothing, so an old failure cannot overwrite the status of a
            // newer panel or queue.
            if (!Superseded())
                vm?.SetFailureStatus(ex, false);
        }
        finally
        {
            // The queue entry is completed even on failure or early return, which unblocks the
            // next waiting commit.
            done.TrySetResult();
            edit.ReleaseStep(holdKey);
            // Eligibility, panel and object tree are refreshed only while this commit still
            // belongs to the current panel and generation.
            if (!Superseded())
            {
                UpdateEmbossToolEligibility();
                RefreshEmbossToolPanel();
                RefreshObjectTree();
            }
        }

        // A commit counts as superseded when the generation moved on or the panel instance was
        // swapped, even if the generation is unchanged.
        bool Superseded() => generation != _emtQueueGeneration || !ReferenceEquals(vm, _emtPanel);
    }

    /// <summary>
    /// The Emboss Tool sequence, applied to the Flower Frog queue, drafts, delay and panel fields.
    /// </summary>
    private async Task CommitFlowerFrogDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var vm = _ffgPanel;
        var holdKey = field + "#" + (++_ffgHoldSerial);
        var generation = _ffgQueueGeneration;
        var previous = _ffgStepQueue;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ffgStepQueue = done.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous is { IsCompleted: false })
            {
                await previous;
                if (Superseded())
                    return;
            }

            var values = FlowerFrogValues();
            // As above, index 0 of the queued steps is applied last and so takes precedence.
            for (var i = _ffgQueuedSteps.Count - 1; i >= 0; i--)
            {
                foreach (var (key, value) in _ffgQueuedSteps[i].Item3)
                    values[key] = value;
            }

            if (NeedsFlowerFrogPriorCommit(edit, values))
            {
                await RebuildFlowerFrogAsync(values, null);
                if (Superseded())
                    return;
            }

            if (!_ffgDeferredDrafts.Remove(field, out var draft))
                return;

            edit.ChangeDraft(field, draft);
            _ffgDelay?.Cancel();
            if (vm is not null)
                vm.IsBuilding = false;
            ShowFlowerFrogLastValidForRawInput(edit);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (!Superseded())
                vm?.SetFailureStatus(ex, false);
        }
        finally
        {
            done.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!Superseded())
            {
                UpdateFlowerFrogEligibility();
                RefreshFlowerFrogPanel();
                RefreshObjectTree();
            }
        }

        bool Superseded() => generation != _ffgQueueGeneration || !ReferenceEquals(vm, _ffgPanel);
    }

    /// <summary>
    /// The Emboss Tool sequence, applied to the Hand Stamp queue, drafts, delay and panel fields.
    /// </summary>
    private async Task CommitHandStampDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var vm = _hstPanel;
        var holdKey = field + "#" + (++_hstHoldSerial);
        var generation = _hstQueueGeneration;
        var previous = _hstStepQueue;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _hstStepQueue = done.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous is { IsCompleted: false })
            {
                await previous;
                if (Superseded())
                    return;
            }

            var values = HandStampValues();
            for (var i = _hstQueuedSteps.Count - 1; i >= 0; i--)
            {
                foreach (var (key, value) in _hstQueuedSteps[i].Item3)
                    values[key] = value;
            }

            if (NeedsHandStampPriorCommit(edit, values))
            {
                await RebuildHandStampAsync(values, null);
                if (Superseded())
                    return;
            }

            // A missing draft ends the commit here, and the finally block still releases the queue
            // and the hold.
            if (!_hstDeferredDrafts.Remove(field, out var draft))
                return;

            edit.ChangeDraft(field, draft);
            _hstDelay?.Cancel();
            if (vm is not null)
                vm.IsBuilding = false;
            ShowHandStampLastValidForRawInput(edit);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (!Superseded())
                vm?.SetFailureStatus(ex, false);
        }
        finally
        {
            done.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!Superseded())
            {
                UpdateHandStampEligibility();
                RefreshHandStampPanel();
                RefreshObjectTree();
            }
        }

        bool Superseded() => generation != _hstQueueGeneration || !ReferenceEquals(vm, _hstPanel);
    }

    /// <summary>
    /// The Headphone Stand copy of the sequence; its rebuild takes only the values, and after
    /// applying the draft it shows no last-valid raw input.
    /// </summary>
    private async Task CommitHeadphoneStandDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var vm = _hphPanel;
        var holdKey = field + "#" + (++_hphHoldSerial);
        var generation = _hphQueueGeneration;
        var previous = _hphStepQueue;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _hphStepQueue = done.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous is { IsCompleted: false })
            {
                await previous;
                if (Superseded())
                    return;
            }

            var values = HeadphoneStandValues();
            for (var i = _hphQueuedSteps.Count - 1; i >= 0; i--)
            {
                foreach (var (key, value) in _hphQueuedSteps[i].Item3)
                    values[key] = value;
            }

            if (NeedsHeadphoneStandPriorCommit(edit, values))
            {
                // Called with one argument here, unlike the other editors' rebuilds, which also
                // pass null.
                await RebuildHeadphoneStandAsync(values);
                if (Superseded())
                    return;
            }

            if (!_hphDeferredDrafts.Remove(field, out var draft))
                return;

            edit.ChangeDraft(field, draft);
            _hphDelay?.Cancel();
            // The commit ends once IsBuilding is cleared; no last-valid display step follows for
            // this editor.
            if (vm is not null)
                vm.IsBuilding = false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (!Superseded())
                vm?.SetFailureStatus(ex, false);
        }
        finally
        {
            done.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!Superseded())
            {
                UpdateHeadphoneStandEligibility();
                RefreshHeadphoneStandPanel();
                RefreshObjectTree();
            }
        }

        bool Superseded() => generation != _hphQueueGeneration || !ReferenceEquals(vm, _hphPanel);
    }

    /// <summary>
    /// The Emboss Tool sequence, applied to the Holiday Pendant queue, drafts, delay and panel
    /// fields.
    /// </summary>
    private async Task CommitHolidayPendantDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var vm = _hpdPanel;
        var holdKey = field + "#" + (++_hpdHoldSerial);
        var generation = _hpdQueueGeneration;
        var previous = _hpdStepQueue;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _hpdStepQueue = done.Task;
        edit.HoldStep(holdKey);
        try
        {
            if (previous is { IsCompleted: false })
            {
                await previous;
                if (Superseded())
                    return;
            }

            var values = HolidayPendantValues();
            for (var i = _hpdQueuedSteps.Count - 1; i >= 0; i--)
            {
                foreach (var (key, value) in _hpdQueuedSteps[i].Item3)
                    values[key] = value;
            }

            if (NeedsHolidayPendantPriorCommit(edit, values))
            {
                await RebuildHolidayPendantAsync(values, null);
                if (Superseded())
                    return;
            }

            if (!_hpdDeferredDrafts.Remove(field, out var draft))
                return;

            edit.ChangeDraft(field, draft);
            _hpdDelay?.Cancel();
            if (vm is not null)
                vm.IsBuilding = false;
            // Runs only after the draft was applied, so the last-valid display reflects the
            // committed draft.
            ShowHolidayPendantLastValidForRawInput(edit);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (!Superseded())
                vm?.SetFailureStatus(ex, false);
        }
        finally
        {
            done.TrySetResult();
            edit.ReleaseStep(holdKey);
            if (!Superseded())
            {
                UpdateHolidayPendantEligibility();
                RefreshHolidayPendantPanel();
                RefreshObjectTree();
            }
        }

        // Same supersede rule as the other editors, checked against the Holiday Pendant generation
        // and panel.
        bool Superseded() => generation != _hpdQueueGeneration || !ReferenceEquals(vm, _hpdPanel);
    }
}
