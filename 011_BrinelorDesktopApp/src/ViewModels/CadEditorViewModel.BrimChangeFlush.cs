/*
 * Three near-identical async methods drain pending rebuild work for the stencil, toothbrush rack
 * and tube cap before a brim field change; a static iterator yields desk-tray reference outlines.
 * Each flush method swaps its own unfinished task into the part's step-queue field, so any later
 * flush waits behind it. It holds an edit step, awaits the previous queue task, and folds queued
 * step values over the current values. It rebuilds if a prior commit is needed, then applies any
 * deferred draft for the field. After each await it stops if the edit has gone stale, judged by
 * the panel and queue generation captured at entry. The finally block always completes the queue
 * task and releases the hold, but refreshes the UI only when the edit is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Flushes stencil work queued ahead of a brim change to `field`, so the change lands on
    /// geometry that already reflects the earlier steps.
    /// </summary>
    private async System.Threading.Tasks.Task FlushPendingStencilRebuildBeforeBrimChangeAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        string field)
    {
        var eventPanel = _stcPanel;
        // The pre-increment gives each call its own hold name. With field "Width" and a serial of
        // 3, the name is "Width#4" and the serial becomes 4.
        var hold = field + "#" + ++_stcHoldSerial;
        // The generation and panel are captured now so IsStencilEditStale can tell, after each
        // await, whether the queue was reset or the panel replaced meanwhile.
        var generation = _stcQueueGeneration;
        var queue = _stcStepQueue;

        // RunContinuationsAsynchronously stops TrySetResult in the finally block from running the
        // next waiter inline, so ReleaseStep and the refresh calls finish first.
        var owned =
            new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions
                    .RunContinuationsAsynchronously);

        // The swap happens before the first await, so a flush that starts while this one waits
        // chains onto this call, not onto the older task kept in `queue`.
        _stcStepQueue = owned.Task;
        edit.HoldStep(hold);

        try
        {
            // A null or already completed queue means no earlier flush is in progress, so the wait
            // is skipped.
            if (queue is not null && !queue.IsCompleted)
            {
                await queue.ConfigureAwait(true);

                // An early return still runs the finally block, so the queue task completes and
                // the hold is released even when nothing is rebuilt.
                if (IsStencilEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            var desired = StencilValues();

            // The list is walked from the last entry to the first, so the entry at index 0 is
            // applied last and wins on shared keys. If step 0 sets "H" to 5 and step 1 sets "H" to
            // 7, `desired` ends with "H" = 5.
            for (var index = _stcQueuedSteps.Count - 1; index >= 0; index--)
            {
                foreach (var (key, value) in _stcQueuedSteps[index].Item3)
                {
                    desired[key] = value;
                }
            }

            // The rebuild runs only when NeedsStencilPriorCommit reports that `desired` still has
            // to be committed; otherwise the method goes straight to the draft step.
            if (NeedsStencilPriorCommit(edit, desired))
            {
                await RebuildStencilAsync(desired, null)
                    .ConfigureAwait(true);

                if (IsStencilEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            // A draft deferred for this field is taken out once and applied to the edit. The
            // pending delay is then cancelled and the building flag cleared, so the deferred
            // rebuild does not run again later.
            if (_stcDeferredDrafts.TryGetValue(field, out var draft))
            {
                _stcDeferredDrafts.Remove(field);
                edit.ChangeDraft(field, draft);
                _stcDelay?.Cancel();

                if (eventPanel is not null)
                {
                    eventPanel.IsBuilding = false;
                }

                ShowStencilLastValidForRawInput(edit);
            }
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or System.IO.InvalidDataException or
                  ArgumentException or NotSupportedException)
        {
            // Only the four listed exception types reach here; any other exception propagates
            // after the finally block. A stale edit gets no failure status, so a newer session's
            // panel is not marked as failed.
            if (!IsStencilEditStale(edit, eventPanel, generation))
            {
                eventPanel?.SetFailureStatus(ex, false);
            }
        }
        finally
        {
            // Completing the owned task before releasing the hold lets the next queued flush go
            // ahead. This happens whether the try block returned early, finished or threw.
            owned.TrySetResult();
            edit.ReleaseStep(hold);

            // Eligibility, panel and object tree are refreshed only for a still-current edit, so a
            // stale flush does not overwrite newer UI state.
            if (!IsStencilEditStale(edit, eventPanel, generation))
            {
                UpdateStencilEligibility();
                RefreshStencilPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Works like the stencil flush, using the toothbrush rack's own queue, hold serial,
    /// generation, panel and deferred drafts. Its rebuild call takes only the desired values.
    /// </summary>
    private async System.Threading.Tasks.Task FlushPendingToothbrushRackRebuildBeforeBrimChangeAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        string field)
    {
        var eventPanel = _tbrPanel;
        var hold = field + "#" + ++_tbrHoldSerial;
        var generation = _tbrQueueGeneration;
        var queue = _tbrStepQueue;

        var owned =
            new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions
                    .RunContinuationsAsynchronously);

        _tbrStepQueue = owned.Task;
        edit.HoldStep(hold);

        try
        {
            if (queue is not null && !queue.IsCompleted)
            {
                await queue.ConfigureAwait(true);

                if (IsToothbrushRackEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            var desired = ToothbrushRackValues();

            for (var index = _tbrQueuedSteps.Count - 1; index >= 0; index--)
            {
                // As with the stencil, the entry at index 0 is applied last and its values win on
                // overlapping keys.
                foreach (var (key, value) in _tbrQueuedSteps[index].Item3)
                {
                    desired[key] = value;
                }
            }

            if (NeedsToothbrushRackPriorCommit(edit, desired))
            {
                await RebuildToothbrushRackAsync(desired)
                    .ConfigureAwait(true);

                if (IsToothbrushRackEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            if (_tbrDeferredDrafts.TryGetValue(field, out var draft))
            {
                _tbrDeferredDrafts.Remove(field);
                edit.ChangeDraft(field, draft);
                _tbrDelay?.Cancel();

                if (eventPanel is not null)
                {
                    eventPanel.IsBuilding = false;
                }

                ShowToothbrushRackLastValidForRawInput(edit);
            }
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or System.IO.InvalidDataException or
                  ArgumentException or NotSupportedException)
        {
            if (!IsToothbrushRackEditStale(edit, eventPanel, generation))
            {
                eventPanel?.SetFailureStatus(ex, false);
            }
        }
        finally
        {
            owned.TrySetResult();
            edit.ReleaseStep(hold);

            if (!IsToothbrushRackEditStale(edit, eventPanel, generation))
            {
                UpdateToothbrushRackEligibility();
                RefreshToothbrushRackPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Works like the stencil flush, using the tube cap's queue, hold serial, generation, deferred
    /// drafts and panel.
    /// </summary>
    private async System.Threading.Tasks.Task FlushPendingTubeCapRebuildBeforeBrimChangeAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        string field)
    {
        var eventPanel = _tcapPanel;
        var hold = field + "#" + ++_tcapHoldSerial;
        var generation = _tcapQueueGeneration;
        var queue = _tcapStepQueue;

        var owned =
            new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions
                    .RunContinuationsAsynchronously);

        _tcapStepQueue = owned.Task;
        edit.HoldStep(hold);

        try
        {
            if (queue is not null && !queue.IsCompleted)
            {
                await queue.ConfigureAwait(true);

                if (IsTubeCapEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            var desired = TubeCapValues();

            for (var index = _tcapQueuedSteps.Count - 1; index >= 0; index--)
            {
                foreach (var (key, value) in _tcapQueuedSteps[index].Item3)
                {
                    desired[key] = value;
                }
            }

            if (NeedsTubeCapPriorCommit(edit, desired))
            {
                // The rebuild is awaited on the captured context, so the staleness check and later
                // state changes stay on the caller's context.
                await RebuildTubeCapAsync(desired, null).ConfigureAwait(true);

                if (IsTubeCapEditStale(edit, eventPanel, generation))
                {
                    return;
                }
            }

            if (_tcapDeferredDrafts.TryGetValue(field, out var draft))
            {
                _tcapDeferredDrafts.Remove(field);
                edit.ChangeDraft(field, draft);
                _tcapDelay?.Cancel();

                if (eventPanel is not null)
                {
                    eventPanel.IsBuilding = false;
                }

                ShowTubeCapLastValidForRawInput(edit);
            }
        }
        catch (Exception ex)
            when (ex is InvalidOperationException
                or System.IO.InvalidDataException
                or ArgumentException
                or NotSupportedException)
        {
            if (!IsTubeCapEditStale(edit, eventPanel, generation))
            {
                eventPanel?.SetFailureStatus(ex, false);
            }
        }
        finally
        {
            owned.TrySetResult();
            edit.ReleaseStep(hold);

            if (!IsTubeCapEditStale(edit, eventPanel, generation))
            {
                UpdateTubeCapEligibility();
                RefreshTubeCapPanel();
                RefreshObjectTree();
            }
        }
    }

    /// <summary>
    /// Lazily yields outline tuples for the chosen reference `kind`, each passing a localized label
    /// from UiTexts. Nothing is yielded for "none", an empty zone list or any kind the switch does
    /// not list.
    /// </summary>
    private static IEnumerable<((double, double, double)[], bool, string)> DeskTrayReferenceOutlines(
        DeskTrayModel model,
        string kind)
    {
        if (kind == "none" || model.Zones.Count == 0)
        {
            yield break;
        }

        // The same `t` is passed to every zone-center and outline helper below.
        var t = model.T;

        switch (kind)
        {
            case "ring":
            {
                // The ring outlines are offset from zone A1's center. A center at (30, 20) puts
                // them at (42, 24); if A1 has no center, nothing is yielded.
                if (DeskTrayZoneCenter(model, t, "A1") is { } center)
                {
                    foreach (var outline in DeskTrayCylinderOutlines(
                                 model,
                                 t,
                                 center.X + 12d,
                                 center.Y + 4d,
                                 11d,
                                 6d,
                                 UiTexts["DeskTray.Dim.Reference.ring"]))
                    {
                        yield return outline;
                    }
                }

                break;
            }

            case "coin":
            {
                // Centers are collected from B1 then B2, skipping zones that return no center, so
                // one coin outline set is yielded per zone found, in that order.
                var centers = new[] { "B1", "B2" }
                    .Select(name => DeskTrayZoneCenter(model, t, name))
                    .Where(c => c.HasValue)
                    .Select(c => c.GetValueOrDefault())
                    .ToList();

                // A1 is used only when neither B zone has a center. If A1 has none either, the
                // coin case yields nothing.
                if (centers.Count == 0 &&
                    DeskTrayZoneCenter(model, t, "A1") is { } fallback)
                {
                    centers.Add(fallback);
                }

                foreach (var center in centers)
                {
                    foreach (var outline in DeskTrayCylinderOutlines(
                                 model,
                                 t,
                                 center.X,
                                 center.Y,
                                 12.5,
                                 2d,
                                 UiTexts["DeskTray.Dim.Reference.coin"]))
                    {
                        yield return outline;
                    }
                }

                break;
            }

            case "pencil":
            {
                // S1 is preferred, and A1 is used only when S1 returns no center.
                var anchor = DeskTrayZoneCenter(model, t, "S1") ?? DeskTrayZoneCenter(model, t, "A1");

                if (anchor is { } center)
                {
                    foreach (var outline in DeskTrayBoxOutlines(
                                 model,
                                 t,
                                 center.X,
                                 center.Y,
                                 50d,
                                 8d,
                                 8d,
                                 UiTexts["DeskTray.Dim.Reference.pencil"]))
                    {
                        yield return outline;
                    }
                }

                break;
            }

            case "key":
            {
                if (DeskTrayZoneCenter(model, t, "A1") is { } center)
                {
                    // The key outlines sit at A1's center shifted by (-2, +12). A center at (30,
                    // 20) gives (28, 32).
                    foreach (var outline in DeskTrayBoxOutlines(
                                 model,
                                 t,
                                 center.X - 2d,
                                 center.Y + 12d,
                                 58d,
                                 22d,
                                 7d,
                                 UiTexts["DeskTray.Dim.Reference.key"]))
                    {
                        yield return outline;
                    }
                }

                break;
            }
        }
    }
}
