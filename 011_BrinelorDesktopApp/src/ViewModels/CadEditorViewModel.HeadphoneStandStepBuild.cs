/*
 * Drives the headphone-stand template editor: it turns panel field changes into parameter updates,
 * asks for confirmation on style and posture switches, and schedules a debounced build. Field
 * steps on an applied edit are chained through _hphStepQueue. Each queued step waits for the one
 * before it, holds the edit while it runs, and may first rebuild the values it replaces. Finished
 * results are prepared as a candidate document against the session's current document, with
 * retries if that document moves. The candidate is shown as a preview and committed by
 * ApplyHeadphoneStand. _hphDelay, the confirmation serial and the deferred-draft map are shared by
 * the handlers, so any handler can restart or cancel the pending build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Latest built instance; ReanchorHeadphoneStandPreviewAsync snapshots it and drops its work if
    /// this reference changes meanwhile.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _hphResult;
    /// <summary>
    /// Prepared document for the latest result; ApplyHeadphoneStand commits it together with
    /// _hphTicket and does nothing while either is null.
    /// </summary>
    private TorviNia.Core.Models.CadDocument? _hphCandidate;
    private TorviNia.Core.Templates.TemplateBuildTicket? _hphTicket;
    /// <summary>
    /// Cancels the pending debounced build; ScheduleHeadphoneStandBuild replaces it on each call,
    /// and drafts and confirmation dialogs cancel it.
    /// </summary>
    private CancellationTokenSource? _hphDelay;
    /// <summary>
    /// Completion task of the most recently queued step; the next queued step awaits it, so queued
    /// steps run one after another in click order.
    /// </summary>
    private Task? _hphStepQueue;
    /// <summary>
    /// Counter that makes each hold name unique, so two steps on the same field hold and release
    /// separately.
    /// </summary>
    private long _hphHoldSerial;
    /// <summary>
    /// While set, the field and draft handlers return at once without touching the edit.
    /// </summary>
    private bool _hphUpdating;
    private bool _hphConfirming;
    /// <summary>
    /// Incremented for every dialog; only the dialog holding the latest serial clears the
    /// confirmation state when it closes.
    /// </summary>
    private long _hphConfirmSerial;
    private Task<string>? _hphConfirmTask;
    /// <summary>
    /// Status text producer set by a field step; it is stored as a function, so the text is
    /// formatted only when it is read.
    /// </summary>
    private Func<string>? _hphNote;
    /// <summary>
    /// Snapshot of the panel values taken after each accepted or restored step.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? _hphPriorInput;
    private long _hphGeneration;
    private TorviNia.Core.Models.CadVector3 _hphOrigin;
    private Func<string>? _hphMembersNote;

    /// <summary>Prior and new values of the fields one step of a headphone-stand
    /// edit moves. A field that reveals other fields moves them all, an optional
    /// field moves with its set flag, and any other field moves alone; a sibling
    /// whose value did not change stays out.</summary>
    private static (Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Before, Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Values) HeadphoneStandStepChanges(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // Both maps use ordinal keys, matching the exact parameter ids read from the panel.
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> priors = new(StringComparer.Ordinal);
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates = new(StringComparer.Ordinal);
        var baseKey = TorviNia.Core.Templates.HeadphoneStandTemplateDefinition.BaseOf(field);
        // For an optional key "x", the members are "x" and SetId("x"), so the value and its set
        // flag move together in one step.
        var members = IsHeadphoneStandMultiField(field)
            ? values.Keys
            : (TorviNia.Core.Templates.HeadphoneStandTemplateDefinition.OptionalKeys.Contains(baseKey)
                ? new[] { baseKey, TorviNia.Core.Templates.HeadphoneStandTemplateDefinition.SetId(baseKey) }
                : new[] { field });
        // A member missing from either map is skipped. The edited field is kept even when its
        // value is unchanged, while a sibling is kept only if it changed.
        foreach (var member in members)
            if (before.TryGetValue(member, out var prior)
                && values.TryGetValue(member, out var value)
                && (member == field || !Equals(prior, value)))
            {
                priors[member] = prior;
                updates[member] = value;
            }
        return (priors, updates);
    }

    private async Task HandleHeadphoneStandFieldCoreAsync(string field, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
    {
        // Returns at once while values are being written back, or when no edit or panel is open.
        if (_hphUpdating || _hphEdit is not { } edit || _hphPanel is not { } vm) return;
        var values = HeadphoneStandValues();
        // A caller-supplied snapshot is copied, so later changes to the caller's map cannot alter
        // this step's prior values.
        var before = clickBefore is null ? HeadphoneStandInputBeforeClick(values) : new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = TorviNia.Core.Templates.HeadphoneStandTemplateDefinition.BaseOf(field);
        var fieldGroup = HeadphoneStandFieldGroup(draftField, _hphLastFieldGroup);
        // The group is stored so the next call can compare against it.
        _hphLastFieldGroup = fieldGroup;
        var structural = IsHeadphoneStandStructuralField(field);
        // A step is queued only on an applied edit that is structural or already has a pending
        // step. A multi field always qualifies; any other field must actually differ from its
        // prior value.
        bool queued = edit.IsApplied && (structural || HeadphoneStandStepPending(edit, before))
            && (IsHeadphoneStandMultiField(field) || (before.TryGetValue(field, out var stepPrior) && !Equals(stepPrior, values[field])));
        var earlier = queued ? _hphStepQueue : null;
        // Continuations run asynchronously, so completing this step in finally does not run the
        // next queued step inline inside this method.
        TaskCompletionSource? done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity object used to remove exactly this step's queued entry in finally, even if
        // another entry has the same field.
        var token = new object();
        // A hold name such as "style#7": the field plus a fresh serial.
        var hold = field + "#" + ++_hphHoldSerial;
        // Captured so the step can detect that the queue was reset while it waited.
        var generation = _hphQueueGeneration;
        if (done is not null)
        {
            // This step becomes the tail that the next queued step will await.
            _hphStepQueue = done.Task;
            var (priors, updates) = HeadphoneStandStepChanges(field, before, values);
            // Nothing is recorded when no member qualified for the step.
            if (priors.Count > 0)
                _hphQueuedSteps.Add((token, field, priors, updates));
            edit.HoldStep(hold);
        }
        // A structural step that stays queued behind an applied prior rebuilds
        // that prior first, so every field of the new step reads the same
        // predecessor instead of one that another style commit may have
        // replaced in the meantime.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsHeadphoneStandPriorCommit(edit, before)
            ? RebuildHeadphoneStandAsync(before)
            : null;
        // Lets AwaitHeadphoneStandTurnAsync await the predecessor and prior rebuild only the first
        // time it is called.
        var registered = false;
        try
        {
            // Fields that may ask for confirmation show their dialog first and wait for their turn
            // after the answer. All other fields wait first and stop if the step went stale.
            if (!HeadphoneStandSwitchMayConfirm(field) && !await AwaitHeadphoneStandTurnAsync())
                return;
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates = new(StringComparer.Ordinal);
            bool confirmed;
            // Fields without a case add no updates and set no note; they still reach the common
            // refresh and build below.
            switch (field)
            {
                case "style":
                    if (_hphPanel is not null)
                    {
                        var to = TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(values, "style");
                        var prior = HeadphoneStandValues();
                        // The style switch is computed on the thread pool from a fresh read of the
                        // panel values.
                        var change = await Task.Run(() => TorviNia.Core.Templates.HeadphoneStandParameterResolver.StyleSwitch(prior, to));
                        // If the step is already stale, no dialog is shown and the switch counts
                        // as declined. Otherwise it is accepted only when the dialog returns the
                        // "confirm" key.
                        confirmed = !HeadphoneStandStale() && await AskHeadphoneStandAsync(
                            CadTexts.Format("HeadphoneStand.StyleChange.Title", HeadphoneStandChoiceName("style", change.From), HeadphoneStandChoiceName("style", to)),
                            CadTexts.Format("HeadphoneStand.StyleChange.Body", _hphName),
                            "confirm", CadTexts["HeadphoneStand.StyleChange.Confirm"],
                            Array.Empty<(string, string, string)>(),
                            HeadphoneStandStyleDetails(change),
                            true, cancel: null) == "confirm";
                        if (!await AwaitHeadphoneStandTurnAsync())
                            return;
                        // On a declined switch the field is put back to its prior value, unless a
                        // newer edit or panel has taken over.
                        if (!confirmed)
                        {
                            if (!HeadphoneStandStale())
                                await RestoreHeadphoneStandFieldAsync(field, before);
                            return;
                        }
                        if (HeadphoneStandStale())
                            return;
                        // Draft entries from the switch overwrite any update with the same key.
                        foreach (var entry in change.Draft)
                            updates[entry.Key] = entry.Value;
                        _hphNote = () => CadTexts.Format("HeadphoneStand.StyleChange.Status", HeadphoneStandChoiceName("style", TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(change.Draft, "style")));
                    }
                    break;
                case "posture":
                    if (_hphPanel is not null)
                    {
                        var from = TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(HeadphoneStandValues(), "posture");
                        var to = TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(values, "posture");
                        confirmed = !HeadphoneStandStale() && await AskHeadphoneStandAsync(
                            CadTexts.Format("HeadphoneStand.PostureChange.Title", HeadphoneStandChoiceName("posture", from), HeadphoneStandChoiceName("posture", to)),
                            CadTexts.Format("HeadphoneStand.PostureChange.Body", HeadphoneStandChoiceName("posture", to)),
                            "confirm", CadTexts["HeadphoneStand.PostureChange.Confirm"],
                            Array.Empty<(string, string, string)>(),
                            new DeskPlateLine[] { new(CadTexts["HeadphoneStand.PostureChange.Rule"], CadTexts[to == "unfold" ? "HeadphoneStand.PostureChange.Unfold" : "HeadphoneStand.PostureChange.Special"], "Design.HeadphoneStand.PostureChange.Rule") },
                            true, cancel: null) == "confirm";
                        if (!await AwaitHeadphoneStandTurnAsync())
                            return;
                        if (!confirmed)
                        {
                            if (!HeadphoneStandStale())
                                await RestoreHeadphoneStandFieldAsync(field, before);
                            return;
                        }
                        if (HeadphoneStandStale())
                            return;
                        // A posture switch writes no values here; it only sets the status note.
                        _hphNote = () => to == "unfold" ? CadTexts["HeadphoneStand.Status.StyleResetUnfold"] : CadTexts["HeadphoneStand.Status.StyleResetSpecial"];
                    }
                    break;
                case "w.hb":
                    if (_hphPanel is not null)
                    {
                        var to = TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(values, "w.hb");
                        // Unlike the style switch, this runs synchronously without a dialog.
                        var change = TorviNia.Core.Templates.HeadphoneStandParameterResolver.HoleBasisSwitch(HeadphoneStandValues(), to);
                        foreach (var entry in change.Draft)
                            updates[entry.Key] = entry.Value;
                        _hphNote = () => CadTexts.Format("HeadphoneStand.HoleBasisChange.Status", HeadphoneStandChoiceName("holeBasis", TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(change.Draft, "w.hb")));
                    }
                    break;
                case "k.side":
                    if (_hphPanel is not null)
                        _hphNote = () => CadTexts.Format("HeadphoneStand.LegSideChange.Status", HeadphoneStandChoiceName(field, TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(values, field)));
                    break;
                case "k.pUon" or "k.pLon":
                    // The note depends on whether the leg side currently reads "symmetric".
                    if (_hphPanel is not null)
                        _hphNote = () => TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(values, "k.side") is "symmetric" ? CadTexts["HeadphoneStand.LegRelationChange.StatusSymmetric"] : CadTexts["HeadphoneStand.LegRelationChange.Status"];
                    break;
                case "k.padIn":
                    if (_hphPanel is not null)
                        _hphNote = () => CadTexts["HeadphoneStand.PadRelationChange.Status"];
                    break;
            }
            // The final gate for every field: waits for the turn if it was not taken yet, then
            // drops a step that went stale.
            if (!await AwaitHeadphoneStandTurnAsync() || HeadphoneStandStale())
                return;
            if (updates.Count > 0)
            {
                SetHeadphoneStandValues(updates);
            }
            // Taken after the updates are written, so the snapshot includes them.
            _hphPriorInput = HeadphoneStandValues();
            // Only a style change refills the style choice list.
            if (field == "style") FillHeadphoneStandStyleChoices(vm);
            vm.RefreshResolution();
            RefreshHeadphoneStandPanel();
            // The build is debounced, so several quick steps lead to one rebuild.
            ScheduleHeadphoneStandBuild();
        }
        finally
        {
            // The finally runs on every early return or exception, so the step's entry, the queue
            // tail and the hold are always cleaned up and the next step is released.
            _hphQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // A step is stale once its edit or panel was replaced or the queue was reset.
        bool HeadphoneStandStale() => !ReferenceEquals(edit, _hphEdit) || !ReferenceEquals(vm, _hphPanel)
            || generation != _hphQueueGeneration;

        // The earlier queued step and the prior rebuild are awaited once; later calls only
        // recheck staleness.
        async Task<bool> AwaitHeadphoneStandTurnAsync()
        {
            if (!registered)
            {
                registered = true;
                // ConfigureAwait(true) resumes on the captured context, so the rest of the step
                // keeps touching the panel from the same context as before.
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !HeadphoneStandStale();
        }
    }

    private IEnumerable<DeskPlateLine> HeadphoneStandStyleDetails(TorviNia.Core.Templates.HeadphoneStandStyleChange change)
    {
        // Yields lazily, so the lines are built only when the dialog enumerates them. The first
        // line names the old and new style.
        yield return new(
            CadTexts["HeadphoneStand.StyleChange.Members"],
            CadTexts.Format("HeadphoneStand.StyleChange.MembersValue", HeadphoneStandChoiceName("style", change.From), HeadphoneStandChoiceName("style", change.To)),
            "Design.HeadphoneStand.StyleChange.Members");
        foreach (var role in change.Added)
            yield return new(HeadphoneStandRoleName(role, change.To), CadTexts["HeadphoneStand.StyleChange.Added"], "Design.HeadphoneStand.StyleChange.Added." + role);
        // Retired roles are named with the old style, since they belong to it; added and kept
        // roles use the new style.
        foreach (var role in change.Retired)
            yield return new(HeadphoneStandRoleName(role, change.From), CadTexts["HeadphoneStand.StyleChange.Retired"], "Design.HeadphoneStand.StyleChange.Retired." + role);
        foreach (var role in change.Kept)
            yield return new(HeadphoneStandRoleName(role, change.To), CadTexts["HeadphoneStand.StyleChange.Kept"], "Design.HeadphoneStand.StyleChange.Kept." + role);
        yield return new(CadTexts["HeadphoneStand.StyleChange.Shared"],
            CadTexts["HeadphoneStand.StyleChange.SharedValue"],
            "Design.HeadphoneStand.StyleChange.Shared");
        yield return new(CadTexts["HeadphoneStand.StyleChange.Enabled"], CadTexts["HeadphoneStand.StyleChange.Group." + change.To], "Design.HeadphoneStand.StyleChange.Enabled");
        yield return new(CadTexts["HeadphoneStand.StyleChange.Dormant"], CadTexts["HeadphoneStand.StyleChange.Group." + change.From], "Design.HeadphoneStand.StyleChange.Dormant");
        // The overall size line appears only when both envelopes are present.
        if (change.EnvelopeBefore is { } before && change.EnvelopeAfter is { } after)
            yield return new(
                CadTexts["HeadphoneStand.StyleChange.Size"],
                CadTexts.Format("HeadphoneStand.StyleChange.SizeValue", HphT3(before), HphT3(after)),
                "Design.HeadphoneStand.StyleChange.Size");
        foreach (var (role, env) in change.MembersAfter)
            yield return new(
                HeadphoneStandRoleName(role, change.To),
                HphT3(env),
                "Design.HeadphoneStand.StyleChange.MemberSize." + role);
        // A line is added when the switched values do not form a valid result.
        if (!change.ResultValid)
            yield return new(CadTexts["HeadphoneStand.StyleChange.Result"],
                CadTexts["HeadphoneStand.StyleChange.ResultDraft"],
                "Design.HeadphoneStand.StyleChange.Result");
        // Only a switch to style "S01" adds the desk line.
        if (change.To == "S01")
            yield return new(CadTexts["HeadphoneStand.StyleChange.Desk"],
                CadTexts["HeadphoneStand.StyleChange.DeskValue"],
                "Design.HeadphoneStand.StyleChange.Desk");
    }

    private async Task RestoreHeadphoneStandFieldAsync(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        // Yields first, so the restore runs as a later continuation and not inline in the caller.
        await Task.Yield();
        RestoreHeadphoneStandField(field, before);
    }

    private void RestoreHeadphoneStandField(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        if (_hphEdit is not { } edit || _hphPanel is null) return;
        // Does nothing when the prior snapshot has no value for the field.
        if (!before.TryGetValue(field, out var prior)) return;
        SetHeadphoneStandValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        {
            [field] = prior,
        });
        // The draft is resolved under the base key, so for an optional key's set flag the draft of
        // its base field is cleared.
        edit.ResolveDraft(TorviNia.Core.Templates.HeadphoneStandTemplateDefinition.BaseOf(field));
        _hphPriorInput = HeadphoneStandValues();
        if (field == "style" && _hphPanel is { } panel) FillHeadphoneStandStyleChoices(panel);
        // If the restored values equal the committed parameters, the applied result is kept and no
        // build is scheduled; otherwise a debounced build is started.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, HeadphoneStandValues(), edit.Committed?.Parameters))
        {
            UpdateHeadphoneStandEligibility();
            RefreshHeadphoneStandPanel();
        }
        else
            ScheduleHeadphoneStandBuild();
    }

    private async Task<string> AskHeadphoneStandAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Name, string Label, string Key)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        // A new serial per dialog, so an older dialog that closes late cannot end a newer dialog's
        // confirmation state.
        var serial = ++_hphConfirmSerial;
        _hphConfirming = true;
        // Cancels any pending debounced build so nothing builds while the dialog is open;
        // EndHeadphoneStandConfirm may schedule it again.
        _hphDelay?.Cancel();
        var answer = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _hphConfirmTask = answer;
        try
        {
            return await answer;
        }
        finally
        {
            // Runs whether the dialog returns or throws.
            EndHeadphoneStandConfirm(serial);
        }
    }

    private void EndHeadphoneStandConfirm(long serial)
    {
        // Ignored when a newer dialog has opened since this one.
        if (serial != _hphConfirmSerial)
            return;
        _hphConfirming = false;
        _hphConfirmTask = null;
        if (_hphEdit is not { } edit || _hphPanel is not { } panel)
            return;
        // The build resumes only when there are no draft errors, no deferred drafts, no busy
        // queue, and the edit is Draft or Stale. Otherwise only the panel is refreshed.
        if (edit.DraftErrors.Count == 0 && _hphDeferredDrafts.Count == 0
            && !HeadphoneStandQueueBusy
            && (edit.State is TorviNia.Core.Templates.TemplateEditState.Draft or TorviNia.Core.Templates.TemplateEditState.Stale))
        {
        // When the current values equal the committed parameters, the committed result is reported
        // instead of rebuilding.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, HeadphoneStandValues(), edit.Committed?.Parameters))
        {
            panel.IsBuilding = false;
            panel.SetStatusResource("HeadphoneStand.Host.SameInput", edit.Committed.ResultVersion);
            UpdateHeadphoneStandEligibility();
        }
        else
            ScheduleHeadphoneStandBuild();
        return;
        }
        RefreshHeadphoneStandPanel();
    }

    private void HeadphoneStandDraftChanged(object? sender, (string Field, bool Changed, string? Text) draft)
    {
        if (_hphUpdating || _hphEdit is not { } edit) return;
        // Changed is true for typed text and false when the field's draft ends.
        if (draft.Changed)
        {
            // A field that is already deferred only takes the newest text; the deferral already
            // started for it handles the rest.
            if (_hphDeferredDrafts.ContainsKey(draft.Field))
                _hphDeferredDrafts[draft.Field] = draft.Text;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && HeadphoneStandStepPending(edit, HeadphoneStandValues()))
            {
                _hphDeferredDrafts[draft.Field] = draft.Text;
                _ = DeferHeadphoneStandDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Text);
                // Any pending build is cancelled, so it cannot run on values that contain the new
                // draft text.
                _hphDelay?.Cancel();
                if (_hphPanel is not null) _hphPanel.IsBuilding = false;
            }
        }
        else if (!_hphDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // Rebuilds only if the resolved values differ from the committed parameters.
            if (!RestoreCommittedIfUnchanged(edit, HeadphoneStandValues(), edit.Committed?.Parameters)) ScheduleHeadphoneStandBuild();
        }
        UpdateHeadphoneStandEligibility();
        RefreshHeadphoneStandPanel();
        RefreshObjectTree();
    }

    private void HeadphoneStandEditEnded(object? sender, EventArgs args)
    {
        if (_hphEdit is not { } edit) return;
        // The pattern binds as State is (Draft or Stale). The rebuild starts without being awaited
        // and before EndEdit is called.
        if (edit.DraftErrors.Count == 0 && edit.State is TorviNia.Core.Templates.TemplateEditState.Draft or TorviNia.Core.Templates.TemplateEditState.Stale) RebuildHeadphoneStandAsync();
        edit.EndEdit();
    }

    private void ScheduleHeadphoneStandBuild()
    {
        _hphDelay?.Cancel();
        // The old source is cancelled first, so its waiting build exits through the filtered
        // catch.
        _hphDelay?.Dispose();
        _hphDelay = new CancellationTokenSource();
        _hphPanel?.RefreshResolution();
        // The status shows waiting when the resolution is valid and conflict-kept otherwise.
        _hphPanel?.SetStatusResource(_hphPanel.Resolution.IsValid ? "Template.Host.Waiting.HeadphoneStand" : "Template.Host.ConflictKept");
        UpdateHeadphoneStandEligibility();
        RefreshHeadphoneStandPanel();
        _ = DelayedHeadphoneStandBuildAsync(_hphDelay.Token);
    }

    private async Task DelayedHeadphoneStandBuildAsync(CancellationToken token)
    {
        // A 400 ms debounce: three edits 100 ms apart lead to one rebuild, 400 ms after the last
        // one.
        try { await Task.Delay(400, token); await RebuildHeadphoneStandAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// True only when the snapshot differs from the committed input and evaluates as valid, so it
    /// can be built.
    /// </summary>
    private static bool NeedsHeadphoneStandPriorCommit(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> prior)
        => edit.IsApplied
           && edit.DraftErrors.Count == 0
           && edit.Committed is { } committed
           && !HeadphoneStandSameInput(prior, committed)
           && TorviNia.Core.Templates.HeadphoneStandParameterResolver.EvaluateCached(prior).IsValid;

    /// <summary>
    /// Equal counts plus every key found in committed with an equal value means both maps have the
    /// same keys. For example, {a:1,b:2} against {a:1,c:2} fails because b is missing.
    /// </summary>
    private static bool HeadphoneStandSameInput(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count
           && values.All(p => committed.Parameters.TryGetValue(p.Key, out var v)
               && Equals(p.Value, v));

    private async Task<(TorviNia.Core.Models.CadDocument ProductionSource, TorviNia.Core.Models.CadDocument Document)> PrepareHeadphoneStandCandidateAsync(
        TorviNia.Core.Templates.CadPartSetTemplateInstance result,
        CancellationToken token)
    {
        // Makes at most four attempts (0 to 3). On the last attempt the document is returned even
        // if the session document has moved since.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var document = await _session.PreparePartSetAsync(result, token, true);
                // The source recorded before preparing is returned, so callers can check that the
                // candidate still matches the session document.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (ProductionSource: source, Document: document);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
                // Production advanced while the replacement identity was being
                // prepared. The snapshot is discarded and rebuilt from that
                // exact current source.
            }
        }
    }

    private async Task ReanchorHeadphoneStandPreviewAsync(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        var result = _hphResult;
        // Returns at once when there is nothing to re-anchor or the edit cannot use its current
        // result.
        if (result is null || _hphCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (source, candidate) = await PrepareHeadphoneStandCandidateAsync(result, CancellationToken.None);
            // After the await, the candidate is used only if the same edit is still open and not
            // applied, and both the source and the result are unchanged.
            if (_hphEdit != edit || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _hphResult))
                return;
            _hphCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Errors are reported only to the edit that started this work; other exception types
            // propagate.
            if (_hphEdit == edit)
                _hphPanel?.SetFailureStatus(ex, true);
        }
    }

    private void ApplyHeadphoneStand()
    {
        // Apply does nothing until a candidate, a ticket and an edit all exist.
        if (!(_hphCandidate != null && _hphTicket != null && _hphEdit != null)) return;
        var result = _hphEdit.RequireCurrentResult(false);
        CommitHeadphoneStand(result, _hphCandidate, _hphTicket, null);
        _hphPanel!.IsApplied = true;
        _hphEdit.EndEdit();
        // Selects the output whose role matches _hphFocusRole, or else the first output.
        SelectDesignItems(new[] { result.Outputs.FirstOrDefault(o => o.Role == _hphFocusRole)?.ItemId ?? result.Outputs[0].ItemId });
        UpdateHeadphoneStandEligibility();
        RefreshHeadphoneStandPanel();
        RefreshViewportDimensions();
    }
}
