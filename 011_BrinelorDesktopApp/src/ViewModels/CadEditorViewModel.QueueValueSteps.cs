/*
 * Copies the current CAD selection and runs field edits for three part-set template panels one at
 * a time. CopySelectionAsync sends a single part-set member to the suite copy action. Otherwise it
 * passes two batch gates, copies the selected items and reports how many connections lie inside
 * the selection. Each Queue…ValueAsync method chains onto its panel's queue task, so steps for one
 * panel run in call order while the edit session holds a handle for each step. A step whose
 * captured generation or panel has been replaced stops updating the UI, but it still completes its
 * queue task and releases its handle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    public async Task CopySelectionAsync()
    {
        // Returning here copies nothing and leaves the status unchanged.
        try { if (!CanModifyFormalDocument || _selectedDesignItemIds.Length == 0) return;
            // A single selected item that belongs to a part set goes through the suite action. Any
            // other single item falls through to the batch path.
            if (_selectedDesignItemIds is [var selected])
            { var part = _session.FindPartSetByItem(selected);
              if (part is not null) { await RunDeskPlateSuiteActionAsync("copy-member", part.Instance, selected); return; } }
            // If either gate returns false, the whole copy is cancelled before anything changes.
            if (!await PassNapkinRingBatchGateAsync(CadTexts["DeskPlate.Card.Action.Copy"])) return;
            if (!await PassBookmarkBatchGateAsync(CadTexts["DeskPlate.Card.Action.Copy"])) return;
            var document = _session.Document; var set = _selectedDesignItemIds.ToHashSet();
            // Widens the set so that selecting any output of a multi-output template pulls in all
            // of its outputs. A document without procedural content leaves the set as selected.
            foreach (var template in document.Procedural?.Program.Nodes.Select(x => x.MultiTemplate).Where(x => x is not null) ?? Array.Empty<CadMultiOutputTemplateInstance>())
                if (template.Outputs.Any(x => set.Contains(x.ItemId))) set.UnionWith(template.Outputs.Select(x => x.ItemId));
            // Counts only connections whose parent and child are both in the widened set, and
            // gives zero when there is no assembly. For example, selecting A and B when A-B and
            // B-C exist gives 1.
            var copyCount = document.Assembly?.Connections.Count(x => set.Contains(x.ParentId) && set.Contains(x.ChildId)) ?? 0;
            // The copy uses the original selection. The new items then become the selection, so
            // the tree and preview show them.
            var copies = await _session.CopyItemsAsync(_selectedDesignItemIds); SelectDesignItems(copies); RefreshObjectTree(); SchedulePreviewRefresh();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Item.CopySummary", copies.Count, copyCount));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex))); }
    }
    private async Task QueueBagClipValueAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        // The completion source becomes the queue tail before any await, so the next call waits on
        // this step. Running its continuations asynchronously keeps the next step from resuming
        // inside this step's finally block. The serial makes each handle unique, for example
        // "width#3".
        var task = _bgcStepQueue; var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); _bgcStepQueue = tcs.Task; _bgcHoldSerial++; var handle = $"{field}#{_bgcHoldSerial}"; var generation = _bgcQueueGeneration; var vm = _bgcPanel; edit.HoldStep(handle);
        try
        {
            // A null task means no earlier step is queued.
            if (task is not null) await task;
            // Returning here still runs finally, which completes the queue task and releases the
            // handle but skips the refresh.
            if (Stale()) return;
            var values = BagClipValues();
            // Queued values are laid over the current values from the last entry to the first, so
            // entry 0 is written last and wins. If entry 0 sets a key to 5 and entry 1 sets it to
            // 7, the result is 5.
            for (var i = _bgcQueuedSteps.Count - 1; i >= 0; i--) foreach (var (key, value) in _bgcQueuedSteps[i].Item3) values[key] = value;
            if (NeedsBagClipPriorCommit(edit, values)) await RebuildBagClipAsync(values);
            // The deferred draft is applied only after any rebuild, and Remove makes sure it is
            // applied once. Applying it also cancels the pending delay and clears the building
            // flag.
            if (!Stale() && _bgcDeferredDrafts.Remove(field, out var stored))
            { edit.ChangeDraft(field, stored); _bgcDelay?.Cancel(); if (vm is not null) vm.IsBuilding = false; ShowBagClipLastValidForRawInput(edit); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException) { if (!Stale()) vm?.SetFailureStatus(ex); }
        finally { tcs.TrySetResult(); edit.ReleaseStep(handle); if (!Stale()) { UpdateBagClipEligibility(); RefreshBagClipPanel(); RefreshObjectTree(); } }
        // Stale becomes true once the generation moves on or a different panel instance is shown,
        // so a late step leaves the newer state alone.
        bool Stale() => generation != _bgcQueueGeneration || !ReferenceEquals(vm, _bgcPanel);
    }
    /// <summary>
    /// Follows the same steps as the bag clip method, using the bearing housing queue, serial,
    /// generation, panel and deferred drafts.
    /// </summary>
    private async Task QueueBearingHousingValueAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var task = _brhStepQueue; var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); _brhStepQueue = tcs.Task; _brhHoldSerial++; var handle = $"{field}#{_brhHoldSerial}"; var generation = _brhQueueGeneration; var vm = _brhPanel; edit.HoldStep(handle);
        try
        {
            if (task is not null) await task;
            if (Stale()) return;
            var values = BearingHousingValues();
            // Earlier queue entries override later ones here too.
            for (var i = _brhQueuedSteps.Count - 1; i >= 0; i--) foreach (var (key, value) in _brhQueuedSteps[i].Item3) values[key] = value;
            if (NeedsBearingHousingPriorCommit(edit, values)) await RebuildBearingHousingAsync(values);
            if (!Stale() && _brhDeferredDrafts.Remove(field, out var stored))
            { edit.ChangeDraft(field, stored); _brhDelay?.Cancel(); if (vm is not null) vm.IsBuilding = false; ShowBearingHousingLastValidForRawInput(edit); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException) { if (!Stale()) vm?.SetFailureStatus(ex); }
        finally { tcs.TrySetResult(); edit.ReleaseStep(handle); if (!Stale()) { UpdateBearingHousingEligibility(); RefreshBearingHousingPanel(); RefreshObjectTree(); } }
        // Checks against the bearing housing generation and panel.
        bool Stale() => generation != _brhQueueGeneration || !ReferenceEquals(vm, _brhPanel);
    }
    /// <summary>
    /// Follows the same steps for the bookmark panel. Its queue is separate, so bookmark steps wait
    /// only on earlier bookmark steps.
    /// </summary>
    private async Task QueueBookmarkValueAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        var task = _bmkStepQueue; var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); _bmkStepQueue = tcs.Task; _bmkHoldSerial++; var handle = $"{field}#{_bmkHoldSerial}"; var generation = _bmkQueueGeneration; var vm = _bmkPanel; edit.HoldStep(handle);
        try
        {
            if (task is not null) await task;
            if (Stale()) return;
            var values = BookmarkValues();
            for (var i = _bmkQueuedSteps.Count - 1; i >= 0; i--) foreach (var (key, value) in _bmkQueuedSteps[i].Item3) values[key] = value;
            if (NeedsBookmarkPriorCommit(edit, values)) await RebuildBookmarkAsync(values);
            if (!Stale() && _bmkDeferredDrafts.Remove(field, out var stored))
            { edit.ChangeDraft(field, stored); _bmkDelay?.Cancel(); if (vm is not null) vm.IsBuilding = false; ShowBookmarkLastValidForRawInput(edit); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException) { if (!Stale()) vm?.SetFailureStatus(ex); }
        finally { tcs.TrySetResult(); edit.ReleaseStep(handle); if (!Stale()) { UpdateBookmarkEligibility(); RefreshBookmarkPanel(); RefreshObjectTree(); } }
        // Checks against the bookmark generation and panel.
        bool Stale() => generation != _bmkQueueGeneration || !ReferenceEquals(vm, _bmkPanel);
    }
}
