/*
 * Handles edits to a pattern-coaster template instance from the CAD editor's panel: field changes,
 * preset switches, evidence record links, raw-text drafts, confirmation dialogs and delayed
 * rebuilds. A field change can be queued behind earlier ones: each queued step stores its own
 * TaskCompletionSource task in _pcoStepQueue and awaits the task that was there before it, while a
 * named hold on the edit session keeps the step open until its finally block releases it. After
 * every await, a step checks that _pcoEdit and _pcoQueueGeneration are still the ones it captured,
 * and gives up if either has changed. Accepted changes mostly end in SchedulePatternCoasterBuild,
 * which cancels any pending build and rebuilds after a 400 ms pause.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Applies one changed panel field. The snapshot from before the click comes from the caller
    /// when it passes one, and is otherwise rebuilt by PatternCoasterInputBeforeClick.
    /// </summary>
    private async Task HandlePatternCoasterFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Edits that arrive while _pcoUpdating is set are ignored, as are edits made when no edit
        // session or panel exists.
        if (_pcoUpdating || _pcoEdit is not { } edit || _pcoPanel is not { } vm)
        {
            return;
        }

        var values = PatternCoasterValues();
        // The caller's snapshot is copied into a new ordinal-keyed dictionary, so later writes to
        // the copy never reach the caller.
        var before = clickBefore is null
            ? PatternCoasterInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        // When "b.W" or "b.L" really changed, ApplyLinked is run with only that one field. Only
        // the "bp."-prefixed results are kept and written back. If no such keys come back, nothing
        // is written.
        if (field is "b.W" or "b.L"
            && before.TryGetValue(field, out var priorSize)
            && values.TryGetValue(field, out var size)
            && !Equals(priorSize, size)
            && PatternCoasterParameterResolver.ApplyLinked(before, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = size })
                .Where(static p => p.Key.StartsWith("bp.", StringComparison.Ordinal))
                .ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal) is { Count: > 0 } restoredBypass)
        {
            SetPatternCoasterValues(restoredBypass);
            // Values are read again so that the comparisons below see the linked keys that were
            // just written.
            values = PatternCoasterValues();
        }
        var draftField = PatternCoasterTemplateDefinition.BaseOf(field);
        _pcoLastFieldGroup = PatternCoasterFieldGroup(draftField, _pcoLastFieldGroup);
        var structural = IsPatternCoasterStructuralField(field);
        // A step is queued only if the edit is applied, the field is structural or a step is
        // already pending, and the field is a multi-field or its value differs from the snapshot.
        // A plain field with no pending step runs at once, without waiting on the queue.
        var queued = edit.IsApplied
            && (structural || PatternCoasterStepPending(edit, before))
            && (IsPatternCoasterMultiField(field)
                || (before.TryGetValue(field, out var previous) && !Equals(previous, values[field])));
        var earlier = queued ? _pcoStepQueue : null;
        // RunContinuationsAsynchronously stops TrySetResult in the finally block from running the
        // next queued step's continuation inline, inside this step's cleanup.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // The step is identified only by object reference, in _pcoQueuedSteps and in
        // PatternCoasterFieldChanged.
        var token = new object();
        // The hold name is unique for each click on a field. For example, the seventh hold on "sh"
        // is "sh#7".
        var hold = $"{field}#{++_pcoHoldSerial}";
        var generation = _pcoQueueGeneration;
        if (done is not null)
        {
            // The queue tail is replaced before the first await, so a click that arrives during
            // this step chains behind it.
            _pcoStepQueue = done.Task;
            var (effects, effectBefore) = PatternCoasterStepChanges(field, before, values);
            if (effects.Count > 0)
            {
                // Only steps that have effects are registered. PatternCoasterFieldChanged scans
                // these entries for a later step on the same field.
                _pcoQueuedSteps.Add((token, field, effects, effectBefore));
            }

            edit.HoldStep(hold);
        }

        // A rebuild from the before-click values starts only when no earlier step is still
        // unfinished and NeedsPatternCoasterPriorCommit asks for it. The step then waits for that
        // rebuild.
        Task? priorCommit = queued && (earlier is not { IsCompleted: false } && NeedsPatternCoasterPriorCommit(edit, before))
            ? RebuildPatternCoasterAsync(input: before)
            : null;
        var registered = false;
        try
        {
            // Fields that may need confirmation skip waiting here, so their dialog can open while
            // earlier steps are still running. The wait happens after the answer instead.
            if (PatternCoasterSwitchMayConfirm(field)
                || await PatternCoasterStepCurrentAsync(edit, hold))
            {
                Func<string>? draftNote = null;
                switch (field)
                {
                    case "sh":
                    case "sec":
                    case "pt.mode":
                    case "pt.pos":
                        // The dialog is shown only while a step is pending for the current values.
                        // Otherwise the field change goes straight on to the refresh below.
                        if (PatternCoasterStepPending(edit, PatternCoasterValues()))
                        {
                            var prior = PatternCoasterValues();
                            var from = PatternCoasterParameterResolver.E(prior, field);
                            var to = PatternCoasterParameterResolver.E(values, field);
                            // The switch plan is computed from the values before the switch, with
                            // the new value as the target.
                            var plan = await PatternCoasterSwitchPlanAsync(prior, field, to);
                            // A newer click on the same field makes this step count as not
                            // confirmed, without asking.
                            var confirmed = !PatternCoasterFieldChanged(edit)
                                && await AskPatternCoasterAsync(
                                    PatternCoasterArgumentText(plan.Title),
                                    CadTexts.Format("PatternCoaster.DimensionChange.Body", _pcoName),
                                    "confirm",
                                    CadTexts.Format("PatternCoaster.DimensionChange.Confirm", PatternCoasterDimensionName(field, to)),
                                    [],
                                    plan.Lines.Select(PatternCoasterSwitchDeskLine).ToArray()) == "confirm";
                            // Switching during this confirmation is the settled choice and brings its own verdict —
                            // never replaced by a stale toast over the snapshot that the revert below restores.
                            if (!await PatternCoasterStepCurrentAsync(edit, hold))
                            {
                                return;
                            }

                            // A decline restores only this field, and only if nothing newer has
                            // overtaken it.
                            if (!confirmed)
                            {
                                if (!PatternCoasterFieldChanged(edit))
                                {
                                    await RestorePatternCoasterFieldAsync(field, before);
                                }

                                return; // declined: no switch, every preview and verdict left as it was
                            }

                            if (PatternCoasterFieldChanged(edit))
                            {
                                // The verdict window is non-modal: the API or a queued edit already settled the field the user chose.
                                return;
                            }

                            InvalidatePatternCoasterImport();
                            // A successful plan sets _pcoNote at once. A failed plan keeps its
                            // note in draftNote, to be attached after the refresh below.
                            if (plan.Ok)
                            {
                                _pcoNote = () => CadTexts.Format("PatternCoaster.Dimension.Switched", PatternCoasterDimensionName(field, to), CadTexts["DeskPlate.DecisionDefault"]);
                            }
                            else
                            {
                                draftNote = () => CadTexts.Format("PatternCoaster.Dimension.SwitchedDraft", PatternCoasterDimensionName(field, to));
                            }
                        }

                        break;
                    case "cu.show":
                    case "cu.use":
                    case "b.lock":
                        if (PatternCoasterStepPending(edit, PatternCoasterValues()))
                        {
                            // An empty list from UseSwitchLines selects the "Refreshed" text. Any
                            // other list selects "Switched", filled with the first two entries
                            // through PatternCoasterCupNumber.
                            var lines = PatternCoasterParameterResolver.UseSwitchLines(field, PatternCoasterParameterResolver.B(values, field));
                            _pcoNote = () => CadTexts.Format(lines.Count == 0 ? "PatternCoaster.Action.Refreshed" : "PatternCoaster.Action.Switched", PatternCoasterCupNumber(lines, 0), PatternCoasterCupNumber(lines, 1), CadTexts["DeskPlate.DecisionDefault"]);
                        }

                        break;
                }

                // Checked again because the case branches above may have awaited a dialog or a
                // plan.
                if (!await PatternCoasterStepCurrentAsync(edit, hold) || PatternCoasterFieldChanged(edit))
                {
                    return;
                }

                // The accepted input is recorded before the panel is refreshed and the build is
                // scheduled.
                _pcoPriorInput = PatternCoasterValues();
                vm.RefreshResolution();
                RefreshPatternCoasterPanel();
                SchedulePatternCoasterBuild();
                if (draftNote is not null)
                {
                    // The draft note is stored with the hash of the current values, so it stays
                    // tied to exactly this input. It is shown at once only when the resolution is
                    // invalid.
                    _pcoSwitchDraftNote = (CadTemplateInstance.Hash(PatternCoasterValues()), draftNote);
                    if (!vm.Resolution.IsValid)
                    {
                        vm.AppendLocalizedStatus(draftNote);
                    }
                }
            }
        }
        finally
        {
            // This block runs on every exit, including declines, overtaken steps and exceptions.
            // It removes this step's entry, lets the next queued step run, and releases the hold.
            _pcoQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier step and the prior commit finish first; the step goes on only while its
        // edit and queue generation are still the current ones.
        async Task<bool> PatternCoasterStepCurrentAsync(TemplateEditSession<CadPartSetTemplateInstance> stepEdit, string stepHold)
        {
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            return ReferenceEquals(stepEdit, _pcoEdit) && generation == _pcoQueueGeneration;
        }

        // A replaced edit, a queue reset, or a newer click on the same field overtakes this step.
        bool PatternCoasterFieldChanged(TemplateEditSession<CadPartSetTemplateInstance> stepEdit) =>
            !ReferenceEquals(stepEdit, _pcoEdit) || generation != _pcoQueueGeneration
            || _pcoQueuedSteps.SkipWhile(step => !ReferenceEquals(step.Token, token)).Skip(1).Any(step => step.Field == field);
    }

    /// <summary>
    /// Task.Yield returns to the caller first; the field is restored in a later continuation.
    /// </summary>
    private async Task RestorePatternCoasterFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestorePatternCoasterField(field, before);
    }

    /// <summary>
    /// Writes the single field back from the snapshot and resolves its base draft key. Nothing
    /// happens if there is no edit, no panel, or no value in the snapshot.
    /// </summary>
    private void RestorePatternCoasterField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is null || !before.TryGetValue(field, out var value))
        {
            return;
        }

        SetPatternCoasterValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = value
        });
        edit.ResolveDraft(PatternCoasterTemplateDefinition.BaseOf(field));
        _pcoPriorInput = PatternCoasterValues();
        // If the restored values let RestoreCommittedIfUnchanged report true, the committed result
        // stands and only eligibility and the panel are refreshed. Otherwise a rebuild is
        // scheduled.
        if (edit.IsApplied
            && RestoreCommittedIfUnchanged(edit, PatternCoasterValues(), edit.Committed?.Parameters))
        {
            UpdatePatternCoasterEligibility();
            RefreshPatternCoasterPanel();
        }
        else
        {
            SchedulePatternCoasterBuild();
        }
    }

    /// <summary>
    /// Shows a confirmation dialog and returns the key of the chosen option. A pending delayed
    /// build is cancelled first, so it does not run while the dialog is open.
    /// </summary>
    private async Task<string?> AskPatternCoasterAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Key, string Text, string Tip)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each dialog takes a new serial, so an older dialog that closes late cannot clear the
        // state of a newer one.
        var serial = ++_pcoConfirmSerial;
        _pcoConfirming = true;
        _pcoDelay?.Cancel();
        var confirmation = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _pcoConfirmTask = confirmation;
        try
        {
            return await confirmation;
        }
        finally
        {
            EndPatternCoasterConfirm(serial);
        }
    }

    private void EndPatternCoasterConfirm(long serial)
    {
        // Only the most recently opened dialog resets _pcoConfirming and _pcoConfirmTask.
        if (serial != _pcoConfirmSerial)
        {
            return;
        }

        _pcoConfirming = false;
        _pcoConfirmTask = null;
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm)
        {
            return;
        }

        // After the dialog closes, work postponed during it is settled, but only when there are no
        // draft errors, no deferred drafts, no busy queue, and the state is Draft or Stale.
        if (edit.DraftErrors.Count == 0
            && _pcoDeferredDrafts.Count == 0
            && !PatternCoasterQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied
                && RestoreCommittedIfUnchanged(edit, PatternCoasterValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("PatternCoaster.Host.SameInput", edit.Committed.ResultVersion);
                UpdatePatternCoasterEligibility();
            }
            else
            {
                // The early return skips the panel refresh, because SchedulePatternCoasterBuild
                // already refreshes the panel.
                SchedulePatternCoasterBuild();
                return;
            }
        }
        RefreshPatternCoasterPanel();
    }

    public async Task ChangePatternCoasterPresetAsync(string presetId)
    {
        // The sibling preset switch form (ChangeBookmarkPresetAsync) on 019's PresetPlan: the plan
        // keeps the cup, load and record keys the user set and lists what changes.
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm || !PatternCoasterTemplateDefinition.PresetIds.Contains(presetId))
            return;
        // If raw input is still unresolved, the field is located for the user and the preset is
        // not switched.
        if (PatternCoasterPendingInput(edit) is { } pendingField)
        {
            PatternCoasterLocate(pendingField);
            return;
        }
        var prior = PatternCoasterValues();
        var plan = PatternCoasterParameterResolver.PresetPlan(prior, presetId, _pcoImport is not null);
        // The switch happens only if the dialog returns "confirm" and the edit and panel are still
        // the ones captured before the dialog opened.
        if (await AskPatternCoasterAsync(PatternCoasterArgumentText(plan.Title), CadTexts.Format("PatternCoaster.DimensionChange.Body", _pcoName),
                "confirm", PatternCoasterArgumentText(plan.Confirm), [],
                plan.Messages.Select(PatternCoasterSwitchDeskLine).ToArray()) != "confirm"
            || edit != _pcoEdit || !ReferenceEquals(vm, _pcoPanel))
            return;
        InvalidatePatternCoasterImport();
        SetPatternCoasterValues(plan.Values);
        vm.RefreshResolution();
        _pcoNote = () => PatternCoasterArgumentText(plan.Title);
        PatternCoasterStepChanged("preset", prior);
    }

    /// <summary>
    /// The device is read before any await. DimensionSwitch runs on a thread-pool thread, using the
    /// SVG source from the inputs for the values before the switch.
    /// </summary>
    private async Task<PatternCoasterSwitchPlan> PatternCoasterSwitchPlanAsync(Dictionary<string, TemplateParameterValue> prior, string key, string to)
    {
        var device = PatternCoasterCurrentDevice();
        var inputs = await PatternCoasterInputsAsync(prior, CancellationToken.None);
        return await Task.Run(() => PatternCoasterFixes.DimensionSwitch(prior, key, to, inputs.SvgSource, device));
    }

    /// <summary>
    /// Builds a text such as "inst=1a2b3c4d;body=5e6f7a8b;bodyfp=&lt;16 chars&gt;;at=&lt;UTC
    /// time&gt;". The body parts appear only when a "body" item id exists, and the timestamp is
    /// formatted with the invariant culture.
    /// </summary>
    private string PatternCoasterLinkInfo()
    {
        string Short(string role)
        {
            var fingerprint = _pcoEdit?.Committed?.Output(role)?.GeometryFingerprint;
            // A fingerprint that is missing or shorter than 16 characters gives an empty string. A
            // 40-character fingerprint gives its first 16 characters.
            return fingerprint is null || fingerprint.Length < 16 ? "" : fingerprint[..16];
        }

        return $"inst={_pcoEdit?.InstanceId.ToString("N")[..8]}" +
               (_pcoItemIds.TryGetValue("body", out var id) ? $";body={id.ToString("N")[..8]};bodyfp={Short("body")}" : "") +
               $";at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Draft errors take priority over deferred drafts. The result is null when both are empty.
    /// </summary>
    private string? PatternCoasterPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault() ?? _pcoDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>
    /// Returns the committed body fingerprint only when the committed identity needs migration, and
    /// null otherwise.
    /// </summary>
    private string? PatternCoasterOfficialGeometry()
        => _pcoEdit?.Committed is { } committed
            && PatternCoasterNeedsMigration(PatternCoasterIdentityOf(committed))
            ? committed.Output("body")?.GeometryFingerprint
            : null;

    /// <summary>
    /// Returns null when no cached inputs exist for these values. TryCached may also return null.
    /// </summary>
    private PatternCoasterModel? PatternCoasterCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => PatternCoasterInputsCached(values) is { } inputs
            ? PatternCoasterEvaluator.TryCached(inputs, PatternCoasterCurrentDevice())
            : null;

    /// <summary>
    /// Refuses while draft errors exist. A missing model and a null result from RecordLink both
    /// report the same no-geometry status.
    /// </summary>
    public void LinkPatternCoasterRecord(string kind)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm || !PatternCoasterTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }

        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PatternCoaster.Host.EvidenceDraft"]);
            return;
        }

        var values = PatternCoasterValues();
        var model = PatternCoasterCurrentModel(values);
        if (model is null
            || PatternCoasterParameterResolver.RecordLink(values, model.Facts, kind, PatternCoasterLinkInfo(), official: PatternCoasterOfficialGeometry(), summary: model.CheckSummary) is not { } changed)
        {
            vm.SetLocalizedStatus(() => CadTexts["PatternCoaster.Host.EvidenceNoGeometry"]);
            return;
        }

        SetPatternCoasterValues(changed);
        vm.RefreshResolution();
        _pcoNote = () => CadTexts[$"PatternCoaster.Host.Linked.{kind}"];
        PatternCoasterStepChanged("evidence", values);
    }

    /// <summary>
    /// Follows the same path as linking, but uses RecordRelink and reports its own status when
    /// nothing can be relinked.
    /// </summary>
    public void RelinkPatternCoasterRecord(string kind)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm || !PatternCoasterTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }

        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PatternCoaster.Host.EvidenceDraft"]);
            return;
        }

        var values = PatternCoasterValues();
        var model = PatternCoasterCurrentModel(values);
        if (model is null
            || PatternCoasterParameterResolver.RecordRelink(values, model.Facts, kind, PatternCoasterLinkInfo(), official: PatternCoasterOfficialGeometry(), summary: model.CheckSummary) is not { } changed)
        {
            vm.SetLocalizedStatus(() => CadTexts["PatternCoaster.Host.EvidenceRelinkNone"]);
            return;
        }

        SetPatternCoasterValues(changed);
        vm.RefreshResolution();
        _pcoNote = () => CadTexts["PatternCoaster.Host.EvidenceRelinked"];
        PatternCoasterStepChanged("evidence", values);
    }

    /// <summary>
    /// Unlike linking, draft errors do not block this. It returns early when the kind's ".st" value
    /// is already "none".
    /// </summary>
    public void UnlinkPatternCoasterRecord(string kind)
    {
        if (_pcoEdit is null || _pcoPanel is not { } vm || !PatternCoasterTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }
        var values = PatternCoasterValues();
        if (PatternCoasterParameterResolver.E(values, kind + ".st") == "none")
        {
            return;
        }

        SetPatternCoasterValues(PatternCoasterParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _pcoNote = () => CadTexts["PatternCoaster.Host.EvidenceUnlinked"];
        PatternCoasterStepChanged("evidence", values);
    }

    /// <summary>
    /// Handles raw-text draft events. An error either updates an existing deferred entry, is
    /// deferred because a staged step is pending, or is applied to the edit at once.
    /// </summary>
    private void PatternCoasterDraftChanged(object? sender, (string Key, bool IsError, string Detail) draft)
    {
        if (_pcoUpdating || _pcoEdit is not { } edit)
        {
            return;
        }

        if (draft.IsError)
        {
            if (_pcoDeferredDrafts.ContainsKey(draft.Key))
            {
                // Keep the user's latest text while the active staged edit owns the Host draft.
                _pcoDeferredDrafts[draft.Key] = draft.Detail;
            }
            else if (edit.IsApplied
                     && !edit.DraftErrors.ContainsKey(draft.Key)
                     && PatternCoasterStepPending(edit, PatternCoasterValues()))
            {
                _pcoDeferredDrafts[draft.Key] = draft.Detail;
                DeferPatternCoasterDraftAsync(edit, draft.Key);
            }
            else
            {
                // Applying the error cancels the pending build and clears IsBuilding, so no build
                // is shown as running.
                edit.ChangeDraft(draft.Key, draft.Detail);
                _pcoDelay?.Cancel();
                if (_pcoPanel is { } pendingVm)
                {
                    pendingVm.IsBuilding = false;
                }

                ShowPatternCoasterLastValidForRawInput(edit);
            }
        }
        else if (!_pcoDeferredDrafts.Remove(draft.Key) && edit.DraftErrors.ContainsKey(draft.Key))
        {
            edit.ResolveDraft(draft.Key);
            if (!RestoreCommittedIfUnchanged(edit, PatternCoasterValues(), edit.Committed?.Parameters))
            {
                SchedulePatternCoasterBuild();
            }

            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }

        UpdatePatternCoasterEligibility();
        RefreshPatternCoasterPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Polls every 25 ms until neither the queue nor a commit is busy. It then applies the latest
    /// deferred text, unless the edit was replaced, the entry was removed, or the edit is no longer
    /// applied.
    /// </summary>
    private async Task DeferPatternCoasterDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string key)
    {
        // Waits until the template's step queue is idle (the DeferDrafts.cs form).
        while (PatternCoasterQueueBusy || _pcoCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _pcoEdit)
            || !_pcoDeferredDrafts.TryGetValue(key, out var detail)
            || !edit.IsApplied)
        {
            return;
        }

        _pcoDeferredDrafts.Remove(key);
        // Empty text in "b.W", "b.L" or "b.T" clears the draft instead of recording it as an
        // error.
        if (detail.Length == 0 && key is "b.W" or "b.L" or "b.T")
        {
            edit.ResolveDraft(key);
        }
        else
        {
            edit.ChangeDraft(key, detail);
        }

        UpdatePatternCoasterEligibility();
        // The build is skipped when the key still has an error or when the committed result can be
        // restored.
        if (!edit.DraftErrors.ContainsKey(key)
            && !RestoreCommittedIfUnchanged(edit, PatternCoasterValues(), edit.Committed?.Parameters))
        {
            SchedulePatternCoasterBuild();
        }

        ShowPatternCoasterLastValidForRawInput(edit);
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
        RefreshPatternCoasterPanel();
        RefreshObjectTree();
    }

    private void ShowPatternCoasterLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _pcoEdit))
        {
            return;
        }

        DropPatternCoasterDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The view is normalized from the preview's observed instance. If there is none, it falls back
    /// to the last result, then to the committed instance.
    /// </summary>
    private void DropPatternCoasterDiagnosticForRawInput()
    {
        if (_pcoDiagnostic is not null && _pcoEdit is { } edit)
        {
            _pcoDiagnostic = null;
            NormalizePatternCoasterView(PatternCoasterObservedInstance(_session.PreviewDocument) ?? _pcoResult ?? edit.Committed);
        }
    }

    private void PatternCoasterEditEnded(object? sender, EventArgs args)
    {
        if (_pcoEdit is not { } edit)
        {
            return;
        }
        // A draft that parser preflight rejected before it begins must not change committed Body: there is no staged
        // refresh to pair, so PatternCoasterStepChanged's own refresh trigger never fires and checks stay green.
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // The rebuild is started but not awaited, so EndEdit runs immediately after it.
            _ = RebuildPatternCoasterAsync();
        }
        edit.EndEdit();
    }

    /// <summary>
    /// Each call replaces the token source, cancelling and disposing the previous one, so only the
    /// latest call's timer can start a build.
    /// </summary>
    private void SchedulePatternCoasterBuild()
    {
        _pcoDelay?.Cancel();
        _pcoDelay?.Dispose();
        _pcoDelay = new CancellationTokenSource();
        if (_pcoPanel is { } vm)
        {
            vm.RefreshResolution();
            // The status says the build is waiting when the resolution is valid, and reports a
            // kept conflict otherwise.
            vm.SetStatusResource(
                vm.Resolution.IsValid ? "Template.Host.Waiting.PatternCoaster" : "Template.Host.ConflictKept");
        }

        UpdatePatternCoasterEligibility();
        RefreshPatternCoasterPanel();
        _ = DelayedPatternCoasterBuildAsync(_pcoDelay.Token);
    }

    private async Task DelayedPatternCoasterBuildAsync(CancellationToken token)
    {
        try
        {
            // Works as a 400 ms debounce. For example, three edits 100 ms apart cancel the first
            // two delays, and only the third rebuilds.
            await Task.Delay(400, token);
            await RebuildPatternCoasterAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
