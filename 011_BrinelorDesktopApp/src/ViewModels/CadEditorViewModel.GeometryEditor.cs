/*
 * Handles a user's change to a shim-wedge field in the CAD editor. A change is queued behind
 * earlier steps. The style, g.base, k.by and f.use switches are worked out by the parameter
 * resolver and confirmed in a dialog, and declining or a refused switch writes back the value from
 * before the click. Each queued step chains on the previous step's task through _shwStepQueue and
 * holds the edit until it ends. The captured queue generation, edit and panel decide whether a
 * later event has overtaken the step. AskShimWedgeAsync runs every dialog, and when the newest
 * dialog closes it restores the committed result or schedules a build. The remaining members build
 * dialog detail lines and issue texts, and link, relink or unlink records of kind "pr" or "ev".
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancelled each time AskShimWedgeAsync opens a confirmation dialog.
    /// </summary>
    private CancellationTokenSource? _shwDelay;
    /// <summary>
    /// Counter appended to the field name to form hold keys such as "style#3", so two steps on the
    /// same field hold and release separate keys.
    /// </summary>
    private long _shwHoldSerial;
    /// <summary>
    /// True from the moment a dialog opens until EndShimWedgeConfirm runs for the newest dialog.
    /// </summary>
    private bool _shwConfirming;
    /// <summary>
    /// Incremented for each dialog. EndShimWedgeConfirm compares against it, so an older dialog
    /// that closes after a newer one opened leaves the flags alone.
    /// </summary>
    private long _shwConfirmSerial;
    /// <summary>
    /// The open dialog's task, cleared together with _shwConfirming.
    /// </summary>
    private Task<string>? _shwConfirmTask;
    /// <summary>
    /// Lazily built text for the last settled change. The four switches and the record link, relink
    /// and unlink methods set it.
    /// </summary>
    private Func<string>? _shwNote;
    /// <summary>
    /// A draft note from a style or base switch, stored with the hash of the derived-synced values
    /// that were in place when the switch settled.
    /// </summary>
    private (string Hash, Func<string> Note)? _shwSwitchDraftNote;

    /// <summary>Reads a newly chosen value into the draft. A structural change is confirmed first, and declining
    /// restores the previous value.</summary>
    private async Task HandleShimWedgeFieldCoreAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Nothing happens while _shwUpdating is set, nor unless both an edit session and a panel
        // exist.
        if (_shwUpdating) return;
        var edit = _shwEdit;
        var vm = _shwPanel;
        if (edit is null || vm is null) return;

        // The snapshot passed from the click is copied with an ordinal comparer; without one, the
        // pre-click input is derived from the current values.
        var values = ShimWedgeValues();
        var before = clickBefore is null
            ? ShimWedgeInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = ShimWedgeTemplateDefinition.BaseOf(field);
        // The field's base name picks the group remembered in _shwLastFieldGroup.
        _shwLastFieldGroup = ShimWedgeFieldGroup(draftField, _shwLastFieldGroup);
        var structural = IsShimWedgeStructuralField(field);
        // A step is queued only on an applied edit whose field is structural or has a step
        // pending, and only if the field is a multi-field or its displayed value really differs.
        // For example, a non-structural edit with nothing pending is not queued: earlier stays
        // null, no hold is taken and no turn waits.
        var queued = edit.IsApplied && (structural || ShimWedgeStepPending(edit, before))
            && (IsShimWedgeMultiField(field)
                || (before.TryGetValue(field, out var displayed) && !Equals(displayed, values[field])));
        var earlier = queued ? _shwStepQueue : null;
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity of this step's entry in _shwQueuedSteps; the finally block removes by reference
        // to it.
        var token = new object();
        var hold = field + "#" + ++_shwHoldSerial;
        // Captured now, so a later queue reset makes this step stale.
        var generation = _shwQueueGeneration;
        if (done is not null)
        {
            // The step becomes the queue tail before its first await, so a click arriving during a
            // dialog waits on this step.
            _shwStepQueue = done.Task;
            var (instanceChanges, settingsChanges) = ShimWedgeStepChanges(field, before, values);
            if (instanceChanges.Count > 0)
            {
                // Only steps with instance changes are recorded; the hold is taken either way and
                // released in the finally block.
                _shwQueuedSteps.Add((token, field, instanceChanges, settingsChanges));
            }
            edit.HoldStep(hold);
        }
        // A rebuild of the pre-click input starts only for a queued step with no unfinished step
        // before it, and only when NeedsShimWedgePriorCommit asks for it. Each turn below waits
        // for that rebuild.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsShimWedgePriorCommit(edit, before)
            ? RebuildShimWedgeAsync(before)
            : null;
        try
        {
            // Fields that cannot confirm wait their turn here. Switch fields that may confirm
            // compute and show their dialog first and take their turn afterwards.
            if (!ShimWedgeSwitchMayConfirm(field) && !await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;

            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            // A switch field counts as changed when its value differs from the one before the click.
            static bool ShimWedgeFieldChanged(string switchField, IReadOnlyDictionary<string, TemplateParameterValue> prior,
                IReadOnlyDictionary<string, TemplateParameterValue> current)
                => !prior.TryGetValue(switchField, out var old) || !current.TryGetValue(switchField, out var now) || !Equals(old, now);
            // Set only when a style or base switch leaves an invalid result; it is stored with a
            // hash after the values are written.
            Func<string>? draftNote = null;
            // A case applies only when its field's value changed. Any other field, or an unchanged
            // switch, stages no updates but still runs the common tail that refreshes and
            // schedules a build.
            switch (field)
            {
                case "style" when ShimWedgeFieldChanged(field, before, values):
                {
                    var to = ShimWedgeParameterResolver.E(values, "style");
                    var prior = ShimWedgePriorInput(before);
                    // The resolver runs on a thread-pool thread against a private copy of the
                    // prior input.
                    var change = await Task.Run(() => ShimWedgeParameterResolver.StyleSwitch(prior, to));
                    // A step overtaken before the dialog counts as unconfirmed and returns after
                    // its turn without restoring anything.
                    var confirmed = !ShimWedgeSuperseded(generation)
                        && await AskShimWedgeAsync(
                            CadTexts.Format("ShimWedge.StyleChange.Title", ShimWedgeChoiceName("style", change.From), ShimWedgeChoiceName("style", to)),
                            CadTexts.Format("ShimWedge.StyleChange.Body", _shwName),
                            "confirm",
                            CadTexts.Format("ShimWedge.StyleChange.Confirm", ShimWedgeChoiceName("style", to)),
                            Array.Empty<(string, string, string)>(),
                            ShimWedgeStyleDetails(change)) == "confirm";
                    // The turn is taken after the answer, so the dialog can be open while earlier
                    // steps finish.
                    if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;
                    if (!confirmed)
                    {
                        // Declining writes back the pre-click value, but only while the step is
                        // still current.
                        if (!ShimWedgeSuperseded(generation)) await RestoreShimWedgeFieldAsync(field, before);
                        return;
                    }
                    // Checked again because the awaits above may have let a newer session or reset
                    // in.
                    if (ShimWedgeSuperseded(generation)) return;
                    StageShimWedgeChanges(change.Draft, updates);
                    // The first issues become their heads joined by the clause separator, for the
                    // draft note.
                    var firstIssues = string.Join(CadTexts["ShimWedge.Arg.ClauseSeparator"], change.FirstIssues.Select(i => ShimWedgeIssueHead(i.Code, i.Message)));
                    // A valid result gets a plain note at once; an invalid one keeps its note
                    // local until the new values are written.
                    if (change.ResultValid) _shwNote = () => ShimWedgeStyleNote("style", to);
                    else draftNote = () => ShimWedgeStyleDraftNote("style", to, firstIssues);
                    break;
                }
                // Mirrors the style switch, but the title names BaseFrom and the style body and
                // confirm texts are reused.
                case "g.base" when ShimWedgeFieldChanged(field, before, values):
                {
                    var to = ShimWedgeParameterResolver.E(values, "g.base");
                    var prior = ShimWedgePriorInput(before);
                    var change = await Task.Run(() => ShimWedgeParameterResolver.BaseSwitch(prior, to));
                    var confirmed = !ShimWedgeSuperseded(generation)
                        && await AskShimWedgeAsync(
                            CadTexts.Format("ShimWedge.BaseChange.Title", ShimWedgeChoiceName("g.base", change.BaseFrom), ShimWedgeChoiceName("g.base", to)),
                            CadTexts.Format("ShimWedge.StyleChange.Body", _shwName),
                            "confirm",
                            CadTexts.Format("ShimWedge.StyleChange.Confirm", ShimWedgeChoiceName("g.base", to)),
                            Array.Empty<(string, string, string)>(),
                            ShimWedgeStyleDetails(change)) == "confirm";
                    if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;
                    if (!confirmed)
                    {
                        if (!ShimWedgeSuperseded(generation)) await RestoreShimWedgeFieldAsync(field, before);
                        return;
                    }
                    if (ShimWedgeSuperseded(generation)) return;
                    StageShimWedgeChanges(change.Draft, updates);
                    var firstIssues = string.Join(CadTexts["ShimWedge.Arg.ClauseSeparator"], change.FirstIssues.Select(i => ShimWedgeIssueHead(i.Code, i.Message)));
                    if (change.ResultValid) _shwNote = () => ShimWedgeStyleNote("g.base", to);
                    else draftNote = () => ShimWedgeStyleDraftNote("g.base", to, firstIssues);
                    break;
                }
                case "k.by" when ShimWedgeFieldChanged(field, before, values):
                {
                    // Worked out synchronously; a change that is not Ok is refused without any
                    // confirmation dialog.
                    var change = ShimWedgeParameterResolver.BasisSwitch(ShimWedgePriorInput(before), ShimWedgeParameterResolver.E(values, field));
                    if (!change.Ok)
                    {
                        await RefuseShimWedgeSwitchAsync(change);
                        return;
                    }
                    var confirmed = !ShimWedgeSuperseded(generation)
                        && await AskShimWedgeAsync(
                            CadTexts[change.ChangesGeometry ? "ShimWedge.Basis.GeometryTitle" : "ShimWedge.Basis.SameTitle"],
                            ShimWedgeBasisText(change),
                            "confirm",
                            CadTexts["ShimWedge.Basis.Confirm"],
                            Array.Empty<(string, string, string)>()) == "confirm";
                    if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;
                    if (!confirmed)
                    {
                        if (!ShimWedgeSuperseded(generation)) await RestoreShimWedgeFieldAsync(field, before);
                        return;
                    }
                    if (ShimWedgeSuperseded(generation)) return;
                    StageShimWedgeChanges(change.Changes, updates);
                    _shwNote = () => ShimWedgeSwitchNote(field, change);
                    break;
                }
                case "f.use" when ShimWedgeFieldChanged(field, before, values):
                {
                    var change = ShimWedgeParameterResolver.FootUseSwitch(ShimWedgePriorInput(before), ShimWedgeParameterResolver.B(values, field));
                    if (!change.Ok)
                    {
                        await RefuseShimWedgeSwitchAsync(change);
                        return;
                    }
                    // Only a converting foot-use change asks for confirmation; otherwise the step
                    // simply waits its turn.
                    if (change.Converts)
                    {
                        var confirmed = !ShimWedgeSuperseded(generation)
                            && await AskShimWedgeAsync(
                                CadTexts["ShimWedge.Use.FootTitle"],
                                ShimWedgeBasisText(change),
                                "confirm",
                                CadTexts["ShimWedge.Use.ConvertConfirm"],
                                Array.Empty<(string, string, string)>()) == "confirm";
                        if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;
                        if (!confirmed)
                        {
                            if (!ShimWedgeSuperseded(generation)) await RestoreShimWedgeFieldAsync(field, before);
                            return;
                        }
                    }
                    else if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation))
                    {
                        return;
                    }
                    if (ShimWedgeSuperseded(generation)) return;
                    StageShimWedgeChanges(change.Changes, updates);
                    _shwNote = () => ShimWedgeSwitchNote(field, change);
                    break;
                }
            }

            // For cases that already waited, the awaited tasks are complete, so this only
            // re-checks staleness; for other fields it is the step's one turn.
            if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation) || ShimWedgeSuperseded(generation)) return;
            if (updates.Count > 0) SetShimWedgeValues(updates);
            // The written values become the input the next switch is judged against.
            _shwPriorInput = ShimWedgeValues();
            // Switching style or base can change which style choices apply, so the list is
            // refilled.
            if (field is "style" or "g.base") FillShimWedgeStyleChoices(vm);
            vm.RefreshResolution();
            RefreshShimWedgePanel();
            ScheduleShimWedgeBuild();
            if (draftNote is not null)
            {
                // The hash ties the note to this exact input. The note goes into the status only
                // while the resolution is invalid.
                _shwSwitchDraftNote = (CadTemplateInstance.Hash(ShimWedgeParameterResolver.SyncDerived(ShimWedgeValues())), draftNote);
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every exit, early returns included. The step's entry is removed, then the
            // tail task completes so the next step can proceed, then the hold is released.
            _shwQueuedSteps.RemoveAll(step => ReferenceEquals(step.Item1, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // A replaced session or panel, or a queue reset, overtakes this step.
        bool ShimWedgeSuperseded(long generation) => IsShimWedgeEditStale(edit, vm, generation);

        // The step waits for the one before it and for the prior commit, then checks it still holds.
        async Task<bool> ShimWedgeTurnAsync(Task? earlier, Task? priorCommit, long generation)
        {
            // Continuations resume on the captured context, so the panel is touched from the same
            // context the step started on.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return !ShimWedgeSuperseded(generation);
        }

        // The input a switch is judged against, copied so later writes do not alter it.
        Dictionary<string, TemplateParameterValue> ShimWedgePriorInput(
            IReadOnlyDictionary<string, TemplateParameterValue> prior) => new(prior, StringComparer.Ordinal);

        // Every staged value that differs from the panel's goes into the updates.
        void StageShimWedgeChanges(IReadOnlyDictionary<string, TemplateParameterValue> changes,
            Dictionary<string, TemplateParameterValue> updates)
        {
            // Keys the panel already holds with an equal value are skipped, so an unchanged switch
            // output writes nothing.
            foreach (var (key, value) in changes)
                if (!values.TryGetValue(key, out var current) || !Equals(current, value)) updates[key] = value;
        }

        // Notes of a settled style or base switch; a draft result also names its first issues.
        string ShimWedgeStyleNote(string switchField, string to)
            => CadTexts.Format("ShimWedge.Host.StyleSwitched", [ShimWedgeChoiceName(switchField, to)]);
        string ShimWedgeStyleDraftNote(string switchField, string to, string firstIssues)
            => CadTexts.Format("ShimWedge.Host.StyleSwitchedDraft", [ShimWedgeChoiceName(switchField, to), firstIssues]);
        string ShimWedgeSwitchNote(string switchField, ShimWedgeBasisChange change) => ShimWedgeBasisText(change);

        // A rejected basis change never commits: the message shows and the field is restored only
        // while the step is current, and the turn in between releases the step's hold.
        async Task RefuseShimWedgeSwitchAsync(ShimWedgeBasisChange change)
        {
            // The refusal dialog offers only "keep" and no details; an overtaken step shows
            // nothing.
            if (!ShimWedgeSuperseded(generation))
                await AskShimWedgeAsync(CadTexts["ShimWedge.Basis.RejectTitle"], ShimWedgeBasisText(change), "keep",
                    CadTexts["ShimWedge.Basis.Keep"], [], null, true, null);
            if (!await ShimWedgeTurnAsync(earlier, priorCommit, generation)) return;
            if (!ShimWedgeSuperseded(generation)) await RestoreShimWedgeFieldAsync(field, before);
        }
    }

    /// <summary>
    /// Yields lines lazily, so the change is read whenever the dialog enumerates them. Members,
    /// kept values, shape and result always appear. Height, groove entry or exit, size (only when
    /// both envelopes are known), groove count (only when it differs) and pending fields appear
    /// only when they apply.
    /// </summary>
    private IEnumerable<DeskPlateLine> ShimWedgeStyleDetails(ShimWedgeStyleChange change)
    {
        yield return new DeskPlateLine(
            CadTexts["ShimWedge.StyleChange.Members"],
            CadTexts.Format("ShimWedge.StyleChange.MembersValue", ShimWedgeRoleName(change.From, change.BaseFrom), ShimWedgeRoleName(change.To, change.BaseTo)),
            "Design.ShimWedge.StyleChange.Members");
        yield return new DeskPlateLine(
            CadTexts["ShimWedge.StyleChange.Kept"],
            CadTexts["ShimWedge.StyleChange.KeptValue"],
            "Design.ShimWedge.StyleChange.Kept");
        if (change.HeightChanges)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Height"],
                CadTexts[ShimWedgeTemplateDefinition.IsWedge(change.To, change.BaseTo) ? "ShimWedge.StyleChange.HeightToWedge" : "ShimWedge.StyleChange.HeightToFlat"],
                "Design.ShimWedge.StyleChange.Height");
        }
        if (change.EntersGroove)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Groove"],
                CadTexts.Format("ShimWedge.StyleChange.GrooveEnter", ShimWedgeChoiceName("g.base", change.BaseTo)),
                "Design.ShimWedge.StyleChange.Groove");
        }
        if (change.LeavesGroove)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Groove"],
                CadTexts["ShimWedge.StyleChange.GrooveLeave"],
                "Design.ShimWedge.StyleChange.Groove");
        }
        yield return new DeskPlateLine(
            CadTexts["ShimWedge.StyleChange.Shape"],
            CadTexts.Format("ShimWedge.StyleChange.ShapeValue", ShimWedgeArgumentText(change.ShapeBefore), ShimWedgeArgumentText(change.ShapeAfter)),
            "Design.ShimWedge.StyleChange.Shape");
        if (change.EnvelopeBefore is { } sizeBefore && change.EnvelopeAfter is { } sizeAfter)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Size"],
                CadTexts.Format("ShimWedge.StyleChange.SizeValue", SwT3(sizeBefore), SwT3(sizeAfter)),
                "Design.ShimWedge.StyleChange.Size");
        }
        if (change.GroovesBefore != change.GroovesAfter)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Grooves"],
                CadTexts.Format("ShimWedge.StyleChange.GroovesValue", SwInt(change.GroovesBefore), SwInt(change.GroovesAfter)),
                "Design.ShimWedge.StyleChange.Grooves");
        }
        // A draft result lists the heads of its first issues, joined like the draft note.
        yield return new DeskPlateLine(
            CadTexts["ShimWedge.StyleChange.Result"],
            change.ResultValid
                ? CadTexts["ShimWedge.StyleChange.ResultValid"]
                : CadTexts.Format("ShimWedge.StyleChange.ResultDraft",
                    string.Join(CadTexts["ShimWedge.Arg.ClauseSeparator"], change.FirstIssues.Select(i => ShimWedgeIssueHead(i.Code, i.Message)))),
            "Design.ShimWedge.StyleChange.Result");
        if (change.DormantPending.Count > 0)
        {
            yield return new DeskPlateLine(
                CadTexts["ShimWedge.StyleChange.Pending"],
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], change.DormantPending.Select(ShimWedgeFieldLabel).Distinct()),
                "Design.ShimWedge.StyleChange.Pending");
        }
    }

    private string ShimWedgeBasisText(ShimWedgeBasisChange change)
    {
        // A change with an empty code yields an empty text.
        if (change.Code.Length == 0) return "";
        var parts = new List<string> { ShimWedgeIssueText(change.Code, change.Message) };
        foreach (var (code, args) in change.Extra ?? Array.Empty<(string, IReadOnlyList<string>)>())
        {
            // A trailing dot-number is stripped from the code for the issue lookup, so "a.b.2" is
            // looked up as "a.b"; the phrase still receives the full code and its arguments.
            parts.Add(ShimWedgeIssueText(Regex.Replace(code, @"\.\d+$", ""), ShimWedgeParameterResolver.Phrase(code, args.ToArray<object>())));
        }
        return string.Join(CadTexts["ShimWedge.Arg.ClauseSeparator"], parts);
    }

    private async Task RestoreShimWedgeFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yielding first makes the restore run in a later continuation instead of inline within
        // the step that awaits it.
        await Task.Yield();
        RestoreShimWedgeField(field, before);
    }

    private void RestoreShimWedgeField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _shwEdit;
        // A field missing from the snapshot, or a closed session or panel, leaves everything
        // unchanged.
        if (edit is null || _shwPanel is null || !before.TryGetValue(field, out var value)) return;
        SetShimWedgeValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        // Clears the draft state for the field's base name, now that the old value is back.
        edit.ResolveDraft(ShimWedgeTemplateDefinition.BaseOf(field));
        _shwPriorInput = ShimWedgeValues();
        if (field is "style" or "g.base" && _shwPanel is { } panel)
        {
            FillShimWedgeStyleChoices(panel);
        }
        // When the restored input matches the commit, the committed result is reused without a
        // rebuild; otherwise a build is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, ShimWedgeValues(), edit.Committed?.Parameters))
        {
            UpdateShimWedgeEligibility();
            RefreshShimWedgePanel();
            return;
        }
        ScheduleShimWedgeBuild();
    }

    private async Task<string> AskShimWedgeAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string, string, string)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // The serial and the flag are set before the dialog opens, so EndShimWedgeConfirm can tell
        // which dialog was last.
        var serial = ++_shwConfirmSerial;
        _shwConfirming = true;
        _shwDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _shwConfirmTask = task;
        // The finally block ends the confirm state even if the dialog throws or is cancelled.
        try { return await task; }
        finally { EndShimWedgeConfirm(serial); }
    }

    private void EndShimWedgeConfirm(long serial)
    {
        // An older dialog closing after a newer one opened changes nothing.
        if (serial != _shwConfirmSerial) return;
        _shwConfirming = false;
        _shwConfirmTask = null;
        var edit = _shwEdit;
        if (edit is null || _shwPanel is not { } panel) return;
        // The decision is made only when there are no draft errors or deferred drafts, the queue
        // is idle, and the state is Draft or Stale. Matching committed values show SameInput with
        // the committed version; otherwise a build is scheduled and the panel refresh is skipped.
        if (edit.DraftErrors.Count == 0 && _shwDeferredDrafts.Count == 0 && !ShimWedgeQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, ShimWedgeValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                panel.SetStatusResource("ShimWedge.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateShimWedgeEligibility();
            }
            else
            {
                ScheduleShimWedgeBuild();
                return;
            }
        }
        RefreshShimWedgePanel();
    }

    private string ShimWedgeLinkInfo()
    {
        // Builds semicolon-separated key=value pairs from the first 8 hex digits of the instance
        // and item ids (format "N" has no hyphens), the first 16 characters of the body
        // fingerprint or nothing if it is shorter, and a UTC timestamp. With no edit, "inst="
        // stays empty through the null-conditional chain.
        var fingerprint = _shwEdit?.Committed?.Output("body")?.GeometryFingerprint;
        return "inst=" + _shwEdit?.InstanceId.ToString("N").Substring(0, 8)
            + ";body=" + _shwItemId.ToString("N").Substring(0, 8)
            + ";bodyfp=" + (fingerprint is { Length: >= 16 } ? fingerprint.Substring(0, 16) : "")
            + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    public void LinkShimWedgeRecord(string kind)
    {
        var edit = _shwEdit;
        // Only the kinds "pr" and "ev" are handled. A draft with errors blocks linking with a
        // status message.
        if (edit is null || _shwPanel is not { } panel || kind is not ("pr" or "ev")) return;
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["ShimWedge.Host.EvidenceDraft"]);
            return;
        }
        var before = ShimWedgeValues();
        // A null result means there is nothing to link against, which is shown as a no-geometry
        // status.
        var linked = ShimWedgeParameterResolver.RecordLink(before, kind, ShimWedgeLinkInfo(), null, ShimWedgeOfficialGeometry());
        if (linked is null)
        {
            panel.SetLocalizedStatus(() => CadTexts["ShimWedge.Host.EvidenceNoGeometry"]);
            return;
        }
        SetShimWedgeValues(linked);
        panel.RefreshResolution();
        _shwNote = () => CadTexts[kind == "pr" ? "ShimWedge.Host.PrintRecordLinked" : "ShimWedge.Host.EvidenceLinked"];
        // The pre-link snapshot lets ShimWedgeStepChanged compare against what the link replaced.
        ShimWedgeStepChanged("evidence", before);
    }

    private string? ShimWedgeOfficialGeometry()
    {
        var committed = _shwEdit?.Committed;
        // The committed fingerprint is passed only when the committed identity needs migration;
        // otherwise null.
        if (committed is null || !ShimWedgeNeedsMigration(ShimWedgeIdentityOf(committed))) return null;
        return committed.Output("body")?.GeometryFingerprint;
    }

    public void RelinkShimWedgeRecord(string kind)
    {
        var edit = _shwEdit;
        if (edit is null || _shwPanel is not { } panel || kind is not ("pr" or "ev")) return;
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["ShimWedge.Host.EvidenceDraft"]);
            return;
        }
        var before = ShimWedgeValues();
        // Mirrors linking, but a null result reports that there is nothing to relink.
        var relinked = ShimWedgeParameterResolver.RecordRelink(before, kind, ShimWedgeLinkInfo(), null, ShimWedgeOfficialGeometry());
        if (relinked is null)
        {
            panel.SetLocalizedStatus(() => CadTexts["ShimWedge.Host.EvidenceRelinkNone"]);
            return;
        }
        SetShimWedgeValues(relinked);
        panel.RefreshResolution();
        _shwNote = () => CadTexts["ShimWedge.Host.EvidenceRelinked"];
        ShimWedgeStepChanged("evidence", before);
    }

    public void UnlinkShimWedgeRecord(string kind)
    {
        if (_shwEdit is null || _shwPanel is not { } panel || kind is not ("pr" or "ev")) return;
        var before = ShimWedgeValues();
        // Unlinking needs no draft check; it returns early when the kind's ".st" value, such as
        // "ev.st", is already "none".
        if (ShimWedgeParameterResolver.E(before, kind + ".st") == "none") return;
        SetShimWedgeValues(ShimWedgeParameterResolver.RecordUnlink(kind));
        panel.RefreshResolution();
        _shwNote = () => CadTexts["ShimWedge.Host.EvidenceUnlinked"];
        ShimWedgeStepChanged("evidence", before);
    }

    // The issue's head: its text up to the first colon or full stop.
    private string ShimWedgeIssueHead(string code, string message)
    {
        var text = ShimWedgeIssueText(code, message);
        // Both colon forms and the ideographic full stop cut the text. A cut at index 0 or none
        // keeps the whole text; "Gap: too small" becomes "Gap".
        var cut = text.IndexOfAny(['：', ':', '。']);
        return cut <= 0 ? text : text[..cut];
    }

    /// <summary>
    /// The invariant culture keeps the count independent of the UI culture.
    /// </summary>
    private static string SwInt(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
