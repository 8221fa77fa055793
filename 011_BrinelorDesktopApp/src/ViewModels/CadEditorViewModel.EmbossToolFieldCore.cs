/*
 * Handles edits to emboss tool fields, confirmable switch and clip changes, and the menu preset
 * and library graphic commands. A field change may join a step queue: it chains a completion task
 * onto `_emtStepQueue`, records its changed values under a private token and holds a named step on
 * the edit until the handler ends. Each await can let the edit or panel be replaced or the queue
 * generation move on, so the code checks again after each await and stops quietly once its work is
 * stale. Switch, clip, preset and graphic changes open a dialog through `AskEmbossToolAsync`,
 * whose serial makes sure only the newest dialog clears the confirming state. A declined change
 * writes the pre-click value back through `RestoreEmbossToolField`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Raised for every field handler run, so each hold name is unique even for repeated clicks on
    /// one field.
    /// </summary>
    private long _emtHoldSerial;
    /// <summary>
    /// A note for a switch whose plan was not Ok, paired with the hash of the input values it was
    /// written for.
    /// </summary>
    private (string Hash, Func<string> Note)? _emtSwitchDraftNote;

    /// <summary>
    /// Callers may pass the values seen before the click. Otherwise they are derived from the
    /// current values, and a passed dictionary is copied with ordinal keys.
    /// </summary>
    private async Task HandleEmbossToolFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Nothing happens while values are being written programmatically, or when no edit or
        // panel is open.
        if (_emtUpdating
            || _emtEdit is not { } edit
            || _emtPanel is not { } vm)
        {
            return;
        }

        var values = EmbossToolValues();
        var before = clickBefore is null
            ? EmbossToolInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = EmbossToolTemplateDefinition.BaseOf(field);
        // The last field group is tracked by the base field, so indexed variants of one field
        // share a group.
        _emtLastFieldGroup = EmbossToolFieldGroup(draftField, _emtLastFieldGroup);
        var structural = IsEmbossToolStructuralField(field);
        // A step is queued only on an applied edit, when the field is structural or a step is
        // already pending, and when the field is a multi field or its value really changed. For
        // example, clicking a switch back to the value it already had on an applied edit queues
        // nothing.
        var queued = edit.IsApplied
            && (structural || EmbossToolStepPending(edit, before))
            && (IsEmbossToolMultiField(field)
                || (before.TryGetValue(field, out var current)
                    && !Equals(current, values[field])));
        // The current queue tail is kept so a new step can tell whether an earlier step is still
        // running.
        var earlier = queued ? _emtStepQueue : null;
        var done = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        var token = new object();
        // For example, the third run for field "ar.clip" holds the step "ar.clip#3".
        var hold = $"{field}#{++_emtHoldSerial}";
        // The generation is captured here, and `EmbossToolRebuildsStale` compares it with the
        // current one after each await.
        var generation = _emtQueueGeneration;
        if (done is not null)
        {
            // The new step becomes the queue tail before any await, so later handlers see it as
            // pending.
            _emtStepQueue = done.Task;
            var (changedBefore, changedValues) = EmbossToolStepChanges(field, before, values);
            if (changedBefore.Count > 0)
            {
                // Only a step that changed at least one value is recorded. The token lets the
                // finally block remove exactly this run's entries.
                _emtQueuedSteps.Add((token, field, changedBefore, changedValues));
            }

            edit.HoldStep(hold);
        }

        // When no earlier step is still running and the edit needs it, a rebuild from the
        // pre-click values is started before this change goes on.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsEmbossToolPriorCommit(edit, before)
            ? RebuildEmbossToolAsync(before)
            : null;

        var registered = false;
        try
        {
            // Clip only asks for confirmation when the resolved clip mode after the click is
            // "clip".
            var clipAsk = field == "ar.clip"
                && EmbossToolParameterResolver.ClipMode(values) == "clip";
            // Fields that can open a dialog pass the 2D gate inside their own case, after the
            // dialog. Every other field passes it here first.
            if (!EmbossToolSwitchMayConfirm(field) && !clipAsk)
            {
                if (!await PassEmbossTool2DGateAsync(EmbossToolInputTarget(field)))
                {
                    return;
                }
            }

            Func<string>? draftNote = null;
            switch (field)
            {
                // This case applies only when the switch really moved, so a click that leaves the
                // value unchanged falls through to the plain refresh below.
                case var _ when EmbossToolSwitchMayConfirm(field) && EmbossToolRebuildsGeometry():
                    var prior = EmbossToolValues();
                    var to = EmbossToolSwitchValue(values, field);
                    // Skipped while a source entry is in progress. An empty source rejects the
                    // switch: the old value is restored and the status names the missing subject,
                    // unless the rebuild is already stale.
                    if (!_emtSourceEntry && EmbossToolEmptySource(prior, field, to) is { } emptySubject)
                    {
                        if (!await PassEmbossTool2DGateAsync(EmbossToolInputTarget(field)))
                        {
                            return;
                        }

                        if (!EmbossToolRebuildsStale())
                        {
                            await RestoreEmbossToolFieldAsync(field, before);
                            vm.SetLocalizedStatus(
                                () => EmtF("Design.EmbossTool.Switch.NoSource", emptySubject, prior[field], EmtT(EmbossToolSwitchName(field, to))));
                        }

                        return;
                    }

                    var plan = await EmbossToolSwitchPlanAsync(prior, field, to);
                    // A stale state skips the dialog entirely and counts as not confirmed.
                    var switchConfirmed = !EmbossToolRebuildsStale()
                        && await AskEmbossToolAsync(
                            EmbossToolArgumentText(plan.Title),
                            EmtF("Design.EmbossTool.Switch.Body", _emtName),
                            "confirm",
                            EmtF("Design.EmbossTool.Switch.Confirm", EmbossToolSwitchName(field, to)),
                            [],
                            EmbossToolPlanDetails(plan, "Design.EmbossTool.Switch.Line.")) == "confirm";
                    // The gate is checked again after the dialog, because the user may have opened
                    // the 2D view while it was shown.
                    if (!await PassEmbossTool2DGateAsync(EmbossToolInputTarget(field)))
                    {
                        return;
                    }

                    if (!switchConfirmed)
                    {
                        if (!EmbossToolRebuildsStale())
                        {
                            await RestoreEmbossToolFieldAsync(field, before);
                        }

                        return;
                    }

                    if (EmbossToolRebuildsStale())
                    {
                        return;
                    }

                    // Style and either source switch change where imported content comes from, so
                    // the pending import is dropped.
                    if (field is "style"
                        or "o.src"
                        or "i.src")
                    {
                        InvalidateEmbossToolImport();
                    }

                    // Only plan entries whose raw text differs from the prior value are written.
                    // For example, a prior "1.5" and a draft "1.5" are skipped. An "i.src" switch
                    // adopts none of the draft.
                    var adopt = plan.Draft
                        .Where(p => field is not "i.src"
                            && !string.Equals(prior.TryGetValue(p.Key, out var old) ? EmbossToolSwitchRawValue(old) : null, EmbossToolSwitchRawValue(p.Value), StringComparison.Ordinal))
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    if (adopt.Count > 0)
                    {
                        SetEmbossToolValues(adopt);
                    }

                    // An Ok plan sets the host note at once. Otherwise the note is kept for the
                    // draft and stored with its input hash below.
                    var from = EmbossToolSwitchValue(prior, field);
                    if (plan.Ok)
                    {
                        _emtNote = () => EmtF("Design.EmbossTool.Host.HandChanged", from, to);
                    }
                    else
                    {
                        draftNote = () => EmtF("Design.EmbossTool.Host.HandChangedUnavailable", from, to);
                    }
                    break;

                case "ar.clip":
                    // A clip change that needs no dialog, or leaves the value unchanged, goes
                    // straight to the common refresh.
                    if (!clipAsk || !EmbossToolRebuildsGeometry())
                    {
                        break;
                    }

                    var clipPlan = await EmbossToolClipPlanAsync(EmbossToolValues());
                    var clipConfirmed = !EmbossToolRebuildsStale()
                        && await AskEmbossToolAsync(
                            EmbossToolArgumentText(clipPlan.Title),
                            EmtF("Design.EmbossTool.Array.ClipBody", _emtName),
                            "confirm",
                            EmtT("Design.EmbossTool.Array.ClipConfirm"),
                            [],
                            EmbossToolPlanDetails(clipPlan, "Design.EmbossTool.Array.Clip.")) == "confirm";
                    if (!await PassEmbossTool2DGateAsync(EmbossToolInputTarget(field)))
                    {
                        return;
                    }

                    if (!clipConfirmed)
                    {
                        if (!EmbossToolRebuildsStale())
                        {
                            await RestoreEmbossToolFieldAsync(field, before);
                        }

                        return;
                    }

                    if (EmbossToolRebuildsStale())
                    {
                        return;
                    }
                    break;

                // A use flag that really changed gets a host note. It lists the resolved clauses
                // in the second tuple item, joined by the localized separator.
                case "hw.use" or
                    "mt.use" or
                    "sp.use" or
                    "ob.use" or
                    "tr.use"
                    when EmbossToolRebuildsGeometry():
                    var switches = EmbossToolParameterResolver.UseSwitch(
                        field,
                        EmbossToolParameterResolver.Flag(values, field, false));
                    _emtNote = () => string.Join(
                        EmtT("Design.EmbossTool.Arg.ClauseSeparator"),
                        switches.Item2.Select(EmbossToolArgumentText));
                    break;
            }

            // This is the final check for every path. The 2D gate and staleness are tested once
            // more before any state is written.
            if (!await PassEmbossTool2DGateAsync(EmbossToolInputTarget(field))
                || EmbossToolRebuildsStale())
            {
                return;
            }

            // The prior input is recorded before refreshing, and a build is then scheduled from
            // the new values.
            _emtPriorInput = EmbossToolValues();
            vm.RefreshResolution();
            RefreshEmbossToolPanel();
            ScheduleEmbossToolBuild();
            if (draftNote is not null)
            {
                _emtSwitchDraftNote =
                (
                    CadTemplateInstance.Hash(EmbossToolValues()),
                    draftNote
                );
                // The unavailable note is shown at once only when the resolution is already
                // invalid. In every case it is kept with the hash of the values it describes.
                if (!vm.Resolution.IsValid)
                {
                    vm.AppendLocalizedStatus(draftNote);
                }
            }
        }
        finally
        {
            // This runs on every exit, early returns included. It drops this run's queued steps,
            // completes its queue task so the next step can go on, and releases its hold.
            _emtQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The rebuilds are stale once the edit or panel was replaced or the queue was reset.
        bool EmbossToolRebuildsStale() => !ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel)
            || generation != _emtQueueGeneration;

        // A switch rebuilds geometry only when the clicked field really moved from its value
        // before the click (KnobPullSwitchChanged form).
        bool EmbossToolRebuildsGeometry()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);
    }

    /// <summary>
    /// The raw text of one value, compared when a switch plan's draft is adopted; the
    /// EmbossToolSwitchValue form for a single value.
    /// </summary>
    private static string EmbossToolSwitchRawValue(TemplateParameterValue value) => value switch
    {
        TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
        TemplateEnumValue enumeration => enumeration.Value,
        TemplateTextValue text => text.Value,
        TemplateNumberValue number => number.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        TemplateIntegerValue integer => integer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>
    /// Unlike `EmbossToolSwitchRawValue`, numbers, integers and any other kind give "", as does a
    /// missing field. Only boolean, enum and text values have switch text.
    /// </summary>
    private static string EmbossToolSwitchValue(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string field)
        => values.TryGetValue(field, out var value)
            ? value switch
            {
                TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
                TemplateEnumValue enumeration => enumeration.Value,
                TemplateTextValue text => text.Value,
                _ => ""
            }
            : "";

    /// <summary>
    /// `Task.Yield` returns control to the caller before the old value is written back. The restore
    /// then runs in a later continuation.
    /// </summary>
    private async Task RestoreEmbossToolFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestoreEmbossToolField(field, before);
    }

    /// <summary>
    /// The restore does nothing when there is no edit or panel, or when the field had no value
    /// before the click.
    /// </summary>
    private void RestoreEmbossToolField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_emtEdit is not { } edit
            || _emtPanel is null
            || !before.TryGetValue(field, out var old))
        {
            return;
        }

        SetEmbossToolValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = old
        });
        // The draft for the field's base is resolved, so indexed variants clear with it.
        edit.ResolveDraft(EmbossToolTemplateDefinition.BaseOf(field));
        _emtPriorInput = EmbossToolValues();
        // If the restored values match the committed parameters, the committed result is reused
        // without a build. Otherwise a rebuild is scheduled.
        if (edit.IsApplied && (RestoreCommittedIfUnchanged(edit, EmbossToolValues(), edit.Committed?.Parameters)))
        {
            UpdateEmbossToolEligibility();
            RefreshEmbossToolPanel();
            RefreshViewportDimensions();
        }
        else
        {
            ScheduleEmbossToolBuild();
        }
    }

    /// <summary>
    /// Pending delayed work is cancelled while the dialog is open, and `_emtConfirming` stays set
    /// until the newest dialog ends.
    /// </summary>
    private async Task<string> AskEmbossToolAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Key, string Text, string IconKey)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each dialog gets a new serial. For example, if dialog 5 closes after dialog 6 opened,
        // `EndEmbossToolConfirm(5)` returns early and leaves dialog 6's state alone.
        var serial = ++_emtConfirmSerial;
        _emtConfirming = true;
        _emtDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(
            title,
            body,
            confirmKey,
            confirmText,
            options,
            details,
            cancel,
            confirmEnabled);
        _emtConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            EndEmbossToolConfirm(serial);
        }
    }

    /// <summary>
    /// After the newest dialog closes, this either settles the edit or only refreshes the panel.
    /// </summary>
    private void EndEmbossToolConfirm(long serial)
    {
        if (serial != _emtConfirmSerial)
        {
            return;
        }

        _emtConfirming = false;
        _emtConfirmTask = null;
        if (_emtEdit is not { } edit || _emtPanel is not { } vm)
        {
            return;
        }

        // Follow-up work runs only with no draft errors or deferred drafts, an idle queue, and an
        // edit in Draft or Stale state. In any other case only the panel is refreshed.
        if (edit.DraftErrors.Count == 0
            && _emtDeferredDrafts.Count == 0
            && !EmbossToolQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // When the committed result still matches the values, building stops and the status
            // reports the committed result version instead of scheduling a rebuild.
            if (edit.IsApplied && (RestoreCommittedIfUnchanged(edit, EmbossToolValues(), edit.Committed?.Parameters)))
            {
                vm.IsBuilding = false;
                EmtStatus(vm, "Design.EmbossTool.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateEmbossToolEligibility();
                RefreshEmbossToolPanel();
            }
            else
            {
                ScheduleEmbossToolBuild();
            }
        }
        else
        {
            RefreshEmbossToolPanel();
        }
    }

    /// <summary>
    /// A menu preset is a parameter transaction, not a file import. Its replacement writes every
    /// preset-owned input at once.
    /// </summary>
    public async Task ChangeEmbossToolPresetAsync(string presetId)
    {
        // Unknown preset ids are ignored.
        if (_emtEdit is not { } edit
            || _emtPanel is not { } vm
            || !EmbossToolTemplateDefinition.PresetIds.Contains(presetId))
        {
            return;
        }

        // A held or pending input blocks the preset. The held input is shown to the user instead.
        if (EmbossToolPendingInput(edit) is { } presetHeld)
        {
            EmbossToolLocate(presetHeld);
            return;
        }

        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Preset"))
            || !ReferenceEquals(edit, _emtEdit))
        {
            return;
        }

        var before = EmbossToolValues();
        // The preset plan is worked out on a thread pool thread. The edit and panel are checked
        // again once it returns.
        var plan = await Task.Run(() => EmbossToolParameterResolver.PresetSwitch(
            before,
            presetId,
            IsEmbossToolImportPending,
            EmbossTool2DIsOpen,
            EmbossToolSwitchEvaluate));
        if (!ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel))
        {
            return;
        }

        // Drafts are compared in canonical form, so a preset that changes nothing reports "Same"
        // without opening a dialog.
        if (EmbossToolParameterResolver.Canonical(plan.Draft) == EmbossToolParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Same"));
            return;
        }

        if (await AskEmbossToolAsync(
            EmbossToolArgumentText(plan.Title),
            EmtF("Design.EmbossTool.Preset.Body", _emtName),
            "confirm",
            EmtF("Design.EmbossTool.Preset.Confirm", EmbossToolPresetName(presetId)),
            [],
            EmbossToolPlanDetails(plan, "Design.EmbossTool.Preset.Line.")) != "confirm"
            || !ReferenceEquals(edit, _emtEdit)
            || !ReferenceEquals(vm, _emtPanel))
        {
            return;
        }

        // If any input became pending or the values changed while the dialog was open, the
        // confirmed plan is out of date and is not applied.
        if (EmbossToolPendingInput(edit) != null
            || EmbossToolParameterResolver.Canonical(EmbossToolValues()) != EmbossToolParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Stale"));
            return;
        }

        InvalidateEmbossToolImport();
        SetEmbossToolValues(plan.Draft);
        vm.RefreshResolution();
        _emtNote = () => EmtF("Design.EmbossTool.Host.PresetChanged", EmbossToolPresetName(presetId));
        // The whole preset draft is written as one step, labelled "preset" and compared against
        // the values from before.
        EmbossToolStepChanged("preset", before);
    }

    /// <summary>
    /// The decision opens only for this explicit library-changing action; stale or equally favoured
    /// choices never adopt silently.
    /// </summary>
    public async Task ChangeEmbossToolGraphicAsync(string graphicKey)
    {
        // Unknown graphic keys are ignored.
        if (_emtEdit is not { } edit
            || _emtPanel is not { } vm
            || EmbossToolTemplateDefinition.Graphic(graphicKey) is null)
        {
            return;
        }

        if (EmbossToolPendingInput(edit) is { } graphicHeld)
        {
            EmbossToolLocate(graphicHeld);
            return;
        }

        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Graphic"))
            || !ReferenceEquals(edit, _emtEdit))
        {
            return;
        }

        var before = EmbossToolValues();
        // The library command itself makes the library active and visible before scoring.
        var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true)
        };
        // The adopter is built without a graphic store.
        var adopter = EmbossToolContent.Adopter((HandStampGraphicStore?)null);
        var plan = await Task.Run(() => EmbossToolParameterResolver.DimensionSwitch(
            basis,
            "i.lib",
            graphicKey,
            EmbossToolSwitchEvaluate,
            adopter));
        // The edit and panel are checked again after the background plan, as after every await
        // here.
        if (!ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel))
        {
            return;
        }

        // The draft is compared with the real pre-command values, not the basis. So a graphic that
        // is already active, with the library source on, reports "Same".
        if (EmbossToolParameterResolver.Canonical(plan.Draft) == EmbossToolParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Graphic.Same"));
            return;
        }

        // Implied switches are inserted at the front, "i.on" last, so the preview reads "i.on",
        // then "i.src", then the plan lines.
        var preview = plan.Lines.ToList();
        if (EmbossToolParameterResolver.ArtSource(before) != "lib")
        {
            preview.Insert(0, EmbossToolParameterResolver.DimensionSwitch(
                before, "i.src",
                "lib", null, null).Title);
        }

        if (!EmbossToolParameterResolver.ArtOn(before))
        {
            preview.Insert(0, EmbossToolParameterResolver.DimensionSwitch(
                before, "i.on", "true", null, null).Title);
        }

        var previewAnswer = await AskEmbossToolAsync(
            EmbossToolArgumentText(plan.Title),
            EmtF("Design.EmbossTool.Graphic.Body", _emtName),
            "confirm",
            EmtF("Design.EmbossTool.Graphic.Confirm", EmbossToolGraphicName(graphicKey)),
            [],
            preview.Select((line, i) => new DeskPlateLine(
                EmtT("Design.EmbossTool.Switch.Line"),
                EmbossToolArgumentText(line),
                "Design.EmbossTool.Graphic.Line." + i)).ToArray());
        // A declined dialog, or a replaced edit or panel, leaves the values unchanged.
        if (previewAnswer != "confirm"
            || !ReferenceEquals(edit, _emtEdit)
            || !ReferenceEquals(vm, _emtPanel))
        {
            return;
        }

        // Values that changed during the dialog reject the change with the same stale status text
        // the preset command uses.
        if (EmbossToolPendingInput(edit) != null
            || EmbossToolParameterResolver.Canonical(EmbossToolValues()) != EmbossToolParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Stale"));
            return;
        }

        InvalidateEmbossToolImport();
        // The draft also carries the library source and visibility from the basis, so all of them
        // are written in one step labelled "graphic".
        SetEmbossToolValues(plan.Draft);
        vm.RefreshResolution();
        _emtNote = () => EmtF("Design.EmbossTool.Host.GraphicChanged", EmbossToolGraphicName(graphicKey));
        EmbossToolStepChanged("graphic", before);
    }
}
