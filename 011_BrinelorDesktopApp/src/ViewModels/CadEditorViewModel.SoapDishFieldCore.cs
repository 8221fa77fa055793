/*
 * Handles a click or typed change on a soap dish template field and turns it into new panel values
 * and a scheduled rebuild. A click may be queued behind earlier clicks through `_sdhStepQueue`, a
 * TaskCompletionSource chain guarded by `_sdhQueueGeneration`. The click holds the edit step until
 * it finishes and may need a confirmation dialog or an earlier commit of the pre-click input
 * before it proceeds. Dialogs are tracked by a serial so only the latest one resets the confirm
 * state. Raw draft text is deferred while a step is pending, and a preview candidate is
 * re-prepared when the session document is replaced mid-preparation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Prepared preview document; ReanchorSoapDishPreviewAsync only replaces it when one already
    /// exists.
    /// </summary>
    private CadDocument? _sdhCandidate;
    /// <summary>
    /// Debounce token for the pending delayed build; it is replaced on every schedule and cancelled
    /// when a dialog opens or raw draft text is typed.
    /// </summary>
    private CancellationTokenSource? _sdhDelay;
    /// <summary>
    /// Incremented per click so each hold name is unique, for example "style#3" and then "style#4".
    /// </summary>
    private long _sdhHoldSerial;
    private bool _sdhConfirming;
    /// <summary>
    /// Each dialog takes the next serial; EndSoapDishConfirm ignores a dialog whose serial is no
    /// longer the latest, so an older dialog closing late does not clear a newer dialog's state.
    /// </summary>
    private long _sdhConfirmSerial;
    private Task<string>? _sdhConfirmTask;
    /// <summary>
    /// Held as a function, so the message text and _sdhName are read when it is invoked, not when
    /// the case sets it.
    /// </summary>
    private Func<string>? _sdhNote;
    /// <summary>
    /// While this has a value, ShowSoapDishLastValidForRawInput clears it and normalizes the view
    /// before refreshing.
    /// </summary>
    private (SoapDishModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes,
        IReadOnlyDictionary<string, CadRigidPose> DocumentPoses)? _sdhDiagnostic;

    /// <summary>
    /// Judges one field click against the pre-click input, waits its turn in the click queue,
    /// applies any resolver changes, and schedules a rebuild. Every exit path releases the hold and
    /// completes its queue slot in the finally block.
    /// </summary>
    private async Task HandleSoapDishFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Skipped while values are being written programmatically, or when no edit or panel is
        // open.
        if (_sdhUpdating || _sdhEdit is not { } edit || _sdhPanel is not { } vm)
        {
            return;
        }

        var values = SoapDishValues();
        // A caller-supplied pre-click snapshot is copied with ordinal keys; otherwise one is
        // derived from the current values.
        var before = clickBefore is null
            ? SoapDishInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(
                clickBefore, StringComparer.Ordinal);
        var draftField = SoapDishTemplateDefinition.BaseOf(field);
        _sdhLastFieldGroup = SoapDishFieldGroup(draftField, _sdhLastFieldGroup);
        var structural = IsSoapDishStructuralField(field);
        // Queued only on an applied edit, only when the field is structural or a step is already
        // pending, and only when the field is a multi field or its value really changed. For
        // example, a non-multi field whose before and current values are equal is not queued.
        var queued = edit.IsApplied
            && (structural || SoapDishStepPending(edit, before))
            && (IsSoapDishMultiField(field)
                || (before.TryGetValue(field, out var was)
                    && !Equals(was, values[field])));
        var earlier = queued ? _sdhStepQueue : null;
        // RunContinuationsAsynchronously keeps TrySetResult in the finally block from running the
        // next queued click inline on this stack.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity object that marks this click's entries in _sdhQueuedSteps.
        var token = new object();
        var hold = field + "#" + ++_sdhHoldSerial;
        // Snapshot of the generation; a later reset makes DrainSoapDishAsync return false and the
        // click stops.
        var generation = _sdhQueueGeneration;
        if (done is not null)
        {
            // This click becomes the new queue tail, so the next click awaits it through its own
            // `earlier`.
            _sdhStepQueue = done.Task;
            var (changes, core) = SoapDishStepChanges(field, before, values);
            // Only a non-empty set of changes is recorded as a queued step.
            if (changes.Count > 0)
            {
                _sdhQueuedSteps.Add((token, field, changes, core));
            }
            // Matched by ReleaseStep in the finally block.
            edit.HoldStep(hold);
        }
        // `earlier?.IsCompleted != false` holds when there is no earlier click or it has finished.
        // Only then, and only when needed, is the pre-click input committed first through a
        // rebuild with `before`.
        var priorCommit = queued && earlier?.IsCompleted != false
            && NeedsSoapDishPriorCommit(edit, before)
            ? RebuildSoapDishAsync(before) : null;

        var registered = false;
        try
        {
            // Fields that may open a confirmation skip this first wait so the dialog appears at
            // once; they drain after the dialog instead.
            if (!SoapDishSwitchMayConfirm(field)
                && !await DrainSoapDishAsync())
            {
                return;
            }
            // Collects only values that differ from the panel; ApplySoapDish fills it by
            // reference.
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                case "style":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    {
                        var to = SoapDishParameterResolver.E(values, "style");
                        var prior = SoapDishStableClickInput();
                        // The style switch is computed on the thread pool against a private copy
                        // of the pre-click input.
                        var change = await Task.Run(
                            () => SoapDishParameterResolver.StyleSwitch(prior, to));
                        // A superseded click opens no dialog and counts as unconfirmed; only the
                        // "confirm" answer counts as confirmed.
                        var confirmed = !SoapDishClickSuperseded()
                            && await AskSoapDishAsync(
                                    // SoapDish.StyleChange.Title: {0} the current style,
                                    // {1} the selected one.
                                    CadTexts.Format(
                                        "SoapDish.StyleChange.Title",
                                        SoapDishChoiceName("style", change.From),
                                        SoapDishChoiceName("style", to)),
                                    CadTexts.Format("SoapDish.StyleChange.Body", _sdhName),
                                    "confirm", CadTexts["SoapDish.StyleChange.Confirm"],
                                    [],
                                    SoapDishStyleDetails(change)) == "confirm";
                        // Earlier clicks and the prior commit are awaited after the dialog, so the
                        // click's outcome is applied in queue order.
                        if (!await DrainSoapDishAsync())
                        {
                            return;
                        }
                        // A declined switch puts the old style back unless a newer click has
                        // already taken over the field.
                        if (!confirmed)
                        {
                            if (!SoapDishClickSuperseded())
                            {
                                await RestoreSoapDishFieldAsync(field, before);
                            }
                            return;
                        }
                        if (SoapDishClickSuperseded())
                        {
                            return;
                        }
                        ApplySoapDish(change.Draft, ref updates);
                        _sdhNote = () => CadTexts["SoapDish.Host.StyleRebuilding"];
                        break;
                    }
                case "dimBy":
                case "dr.by":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    {
                        var to = SoapDishParameterResolver.E(values, field);
                        var change = field == "dimBy"
                            ? SoapDishParameterResolver.DimensionBasisSwitch(SoapDishStableClickInput(), to)
                            : SoapDishParameterResolver.SlopeBasisSwitch(SoapDishStableClickInput(), to);
                        // A rejected basis switch shows a dialog offering only "keep", then waits
                        // its turn and restores the old value.
                        if (!change.Ok)
                        {
                            if (!SoapDishClickSuperseded())
                            {
                                await AskSoapDishAsync(
                                    CadTexts["SoapDish.Basis.RejectTitle"],
                                    SoapDishBasisText(change),
                                    "keep", CadTexts["SoapDish.Basis.Keep"], []);
                            }
                            if (!await DrainSoapDishAsync())
                            {
                                return;
                            }
                            if (!SoapDishClickSuperseded())
                            {
                                await RestoreSoapDishFieldAsync(field, before);
                            }
                            return;
                        }
                        if (!await DrainSoapDishAsync())
                        {
                            return;
                        }
                        if (SoapDishClickSuperseded())
                        {
                            return;
                        }
                        ApplySoapDish(change.Changes, ref updates);
                        _sdhNote = () => CadTexts["SoapDish.Host.BasisRebuilding"];
                        break;
                    }
                // These cases change no values; they only set the message shown while the rebuild
                // runs, and only when the edit is applied and not superseded.
                case "dr.dir":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    _sdhNote = () => CadTexts.Format(
                        "SoapDish.Host.MoveRebuilding", _sdhName, CadTexts["SoapDish.Arg.Subject.Towel"]);
                    break;
                case "t.feet":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    _sdhNote = () => CadTexts.Format(
                        "SoapDish.Host.MoveRebuilding", _sdhName, CadTexts["SoapDish.Arg.Subject.Feet"]);
                    break;
                case "dr.keep":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    // The message key follows the new boolean value of the field.
                    var keepKey = SoapDishParameterResolver.B(values, "dr.keep")
                        ? "SoapDish.Host.KeepOn" : "SoapDish.Host.KeepOff";
                    _sdhNote = () => CadTexts.Format(
                        keepKey, _sdhName, CadTexts["SoapDish.Arg.Subject.Endings"]);
                    break;
                case "t.notch":
                    if (!PrepareSoapDishShapeSafely())
                    {
                        break;
                    }
                    var notchKey = SoapDishParameterResolver.B(values, "t.notch")
                        ? "SoapDish.Host.NotchOn" : "SoapDish.Host.NotchOff";
                    _sdhNote = () => CadTexts.Format(
                        notchKey, _sdhName, CadTexts["SoapDish.Arg.Subject.Notch"]);
                    break;
                case "env.mode":
                    if (PrepareSoapDishShapeSafely())
                    {
                        _sdhNote = () => CadTexts.Format(
                            "SoapDish.Host.EnvelopeRebuilding", _sdhName);
                    }
                    break;
            }
            // One more drain covers the cases that did not wait earlier, and the cases that broke
            // out after a failed preparation.
            if (!await DrainSoapDishAsync() || SoapDishClickSuperseded())
            {
                return;
            }
            // Merges the staged updates over the current values so SyncDerived sees the full
            // intended input; only derived values that differ from the panel are added to the
            // updates.
            var toCore = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach (var (name, value) in updates)
            {
                toCore[name] = value;
            }
            ApplySoapDish(SoapDishParameterResolver.SyncDerived(toCore), ref updates);
            if (updates.Count > 0)
            {
                SetSoapDishValues(updates);
            }
            // Recorded after the write so the next click is judged against this state.
            _sdhPriorInput = SoapDishValues();
            // A style change can change the offered choices and the tab labels.
            if (field == "style")
            {
                FillSoapDishStyleChoices(vm);
                RefreshSoapDishTabLabels(vm);
            }
            vm.RefreshResolution();
            RefreshSoapDishPanel();
            ScheduleSoapDishBuild();
        }
        finally
        {
            // Runs on every exit, including early returns: it drops this click's queued steps,
            // lets the next queued click go on, and releases the hold.
            _sdhQueuedSteps.RemoveAll(item => ReferenceEquals(item.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Earlier clicks and the prior commit finish first; the click goes on only while its
        // queue generation still holds.
        async Task<bool> DrainSoapDishAsync()
        {
            // ConfigureAwait(true) resumes on the captured context, which the later view-model
            // updates rely on.
            if (earlier is not null) await earlier.ConfigureAwait(true);
            if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            // A reset since the click began means the click must not continue.
            return generation == _sdhQueueGeneration;
        }

        // A closed or replaced edit, a queue reset, or a newer click on the same field overtakes
        // this click.
        bool SoapDishClickSuperseded() =>
            edit != _sdhEdit || vm != _sdhPanel || generation != _sdhQueueGeneration ||
            _sdhQueuedSteps.SkipWhile(item => !ReferenceEquals(item.Token, token)).Skip(1).Any(item => item.Field == field);

        bool PrepareSoapDishShapeSafely() => edit.IsApplied && !SoapDishClickSuperseded();

        // The input the click is judged against, copied so later writes do not alter it.
        Dictionary<string, TemplateParameterValue> SoapDishStableClickInput() => new(before, StringComparer.Ordinal);

        // Every judged value that differs from the panel's goes into the updates.
        void ApplySoapDish(IReadOnlyDictionary<string, TemplateParameterValue>? judged,
            ref Dictionary<string, TemplateParameterValue> staged)
        {
            // A null result from the resolver stages nothing.
            foreach (var (name, value) in judged ?? new Dictionary<string, TemplateParameterValue>())
            {
                if (!values.TryGetValue(name, out var current) || !Equals(current, value))
                    staged[name] = value;
            }
        }
    }

    /// <summary>
    /// Joins the display names of the roles with the localized separator.
    /// </summary>
    private static string SoapDishMemberList(IReadOnlyList<string> roles) =>
        string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], roles.Select(SoapDishRoleName));

    /// <summary>
    /// Yields the detail lines for the style dialog lazily, in a fixed order: members, retired,
    /// added and kept roles, shared, dormant groups, size, and result.
    /// </summary>
    private IEnumerable<DeskPlateLine> SoapDishStyleDetails(SoapDishStyleChange change)
    {
        var from = SoapDishTemplateDefinition.Members(change.From);
        var to = SoapDishTemplateDefinition.Members(change.To);
        // When the member counts differ, the counts are shown as well as the names.
        yield return new DeskPlateLine(
            CadTexts["SoapDish.StyleChange.Members"],
            from.Count != to.Count
                ? CadTexts.Format("SoapDish.StyleChange.MembersCount",
                    SoapDishMemberList(from), SoapDishMemberList(to), from.Count, to.Count)
                : CadTexts.Format("SoapDish.StyleChange.MembersValue",
                    SoapDishMemberList(from), SoapDishMemberList(to)),
            "Design.SoapDish.StyleChange.Members");
        foreach (var role in change.Retired)
        {
            yield return new DeskPlateLine(
                SoapDishRoleName(role),
                CadTexts["SoapDish.StyleChange.Retired"],
                "Design.SoapDish.StyleChange.Retired." + role);
        }
        foreach (var role in change.Added)
        {
            yield return new DeskPlateLine(
                SoapDishRoleName(role),
                CadTexts["SoapDish.StyleChange.Added"],
                "Design.SoapDish.StyleChange.Added." + role);
        }
        foreach (var role in change.Kept)
        {
            yield return new DeskPlateLine(
                SoapDishRoleName(role),
                CadTexts["SoapDish.StyleChange.Kept"],
                "Design.SoapDish.StyleChange.Kept." + role);
        }
        yield return new DeskPlateLine(
            CadTexts["SoapDish.StyleChange.Shared"],
            CadTexts["SoapDish.StyleChange.SharedValue"],
            "Design.SoapDish.StyleChange.Shared");
        // The dormant line appears only when at least one group goes dormant.
        if (change.DormantGroups.Count > 0)
        {
            yield return new DeskPlateLine(
                CadTexts["SoapDish.StyleChange.Dormant"],
                string.Join(CadTexts["SoapDish.Arg.ClauseSeparator"],
                    change.DormantGroups.Select(group => CadTexts["SoapDish.StyleChange.Group." + group])),
                "Design.SoapDish.StyleChange.Dormant");
        }
        // The size line needs both envelopes; if either is missing it is left out.
        if (change.EnvelopeBefore is { } sizeBefore && change.EnvelopeAfter is { } sizeAfter)
        {
            yield return new DeskPlateLine(
                CadTexts["SoapDish.StyleChange.Size"],
                CadTexts.Format("SoapDish.StyleChange.SizeValue", SdhT3(sizeBefore), SdhT3(sizeAfter)),
                "Design.SoapDish.StyleChange.Size");
        }
        // An invalid result lists the heads of its first issues, joined by the clause separator.
        yield return new DeskPlateLine(
            CadTexts["SoapDish.StyleChange.Result"],
            change.ResultValid
                ? CadTexts["SoapDish.StyleChange.ResultValid"]
                : CadTexts.Format("SoapDish.StyleChange.ResultDraft",
                    string.Join(CadTexts["SoapDish.Arg.ClauseSeparator"],
                        change.FirstIssues.Select(issue => SoapDishIssueHead(issue.Code, issue.Message)))),
            "Design.SoapDish.StyleChange.Result");
    }

    private string SoapDishBasisText(SoapDishBasisChange change)
    {
        // A change with no code yields no text.
        if (change.Code.Length != 0)
        {
            return SoapDishIssueText(change.Code, change.Message);
        }
        return "";
    }

    private async Task RestoreSoapDishFieldAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields once so the restore runs in a later continuation rather than inline in the
        // caller.
        await Task.Yield();
        RestoreSoapDishField(field, before);
    }

    private void RestoreSoapDishField(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Restores nothing without an open edit and panel, or when the field has no pre-click
        // value.
        if (_sdhEdit is not { } edit || _sdhPanel is null
            || !before.TryGetValue(field, out var was))
        {
            return;
        }
        // Writes back the old value, then clears any draft state on the field's base name.
        SetSoapDishValues(new Dictionary<string, TemplateParameterValue> { [field] = was });
        edit.ResolveDraft(SoapDishTemplateDefinition.BaseOf(field));
        _sdhPriorInput = SoapDishValues();
        if (field == "style" && _sdhPanel is { } panel)
        {
            FillSoapDishStyleChoices(panel);
            RefreshSoapDishTabLabels(panel);
        }
        // If the restored values match the committed parameters, the committed result is reused
        // and no build is scheduled.
        if (edit.IsApplied
            && RestoreCommittedIfUnchanged(edit, SoapDishValues(), edit.Committed?.Parameters))
        {
            UpdateSoapDishEligibility();
            RefreshSoapDishPanel();
            return;
        }
        ScheduleSoapDishBuild();
    }

    private async Task<string> AskSoapDishAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string, string, string)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Taking a new serial and cancelling the pending delayed build keeps a rebuild from
        // starting while the dialog is open.
        var serial = ++_sdhConfirmSerial;
        _sdhConfirming = true;
        _sdhDelay?.Cancel();
        var question = DeskPlateDialog.AskAsync(
            title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled, null);
        _sdhConfirmTask = question;
        try
        {
            return await question;
        }
        finally
        {
            // Runs even when the dialog throws, so the confirm state is always ended.
            EndSoapDishConfirm(serial);
        }
    }

    private void EndSoapDishConfirm(long serial)
    {
        // A newer dialog has opened since, and it owns the confirm state.
        if (serial != _sdhConfirmSerial)
        {
            return;
        }
        _sdhConfirming = false;
        _sdhConfirmTask = null;
        if (_sdhEdit is not { } edit || _sdhPanel is not { } panel)
        {
            return;
        }
        // A build is considered only with no draft errors, no deferred drafts, an idle queue, and
        // a Draft or Stale state.
        if (edit.DraftErrors.Count == 0 && _sdhDeferredDrafts.Count == 0 && !SoapDishQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied
                && RestoreCommittedIfUnchanged(edit, SoapDishValues(), edit.Committed?.Parameters))
            {
                // Input equal to the committed parameters ends the build state and reports the
                // committed result version.
                panel.IsBuilding = false;
                panel.SetStatusResource("SoapDish.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateSoapDishEligibility();
            }
            else
            {
                // ScheduleSoapDishBuild refreshes the panel itself, so the method returns here.
                ScheduleSoapDishBuild();
                return;
            }
        }
        RefreshSoapDishPanel();
    }

    private void SoapDishDraftChanged(object? sender, (string Field, bool IsDraft, string Text) draft)
    {
        if (_sdhUpdating || _sdhEdit is not { } edit)
        {
            return;
        }
        if (draft.IsDraft)
        {
            // A field that is already deferred only has its latest text updated.
            if (_sdhDeferredDrafts.ContainsKey(draft.Field))
            {
                _sdhDeferredDrafts[draft.Field] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && SoapDishStepPending(edit, SoapDishValues()))
            {
                _sdhDeferredDrafts[draft.Field] = draft.Text;
                DeferSoapDishDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Text);
                // Raw text cancels any pending build and clears the building flag until the text
                // resolves.
                _sdhDelay?.Cancel();
                if (_sdhPanel is { } panel)
                {
                    panel.IsBuilding = false;
                }
                ShowSoapDishLastValidForRawInput(edit);
            }
        }
        else if (!_sdhDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, SoapDishValues(), edit.Committed?.Parameters))
            {
                ScheduleSoapDishBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateSoapDishEligibility();
        RefreshSoapDishPanel();
        RefreshObjectTree();
    }

    private void ShowSoapDishLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Only the current edit may change the shared view.
        if (!ReferenceEquals(edit, _sdhEdit))
        {
            return;
        }
        if (_sdhDiagnostic.HasValue)
        {
            _sdhDiagnostic = null;
            // The view falls back from the preview document's instance to the latest result, then
            // to the committed instance.
            NormalizeSoapDishView(SoapDishObservedInstance(_session.PreviewDocument) ?? _sdhResult ?? edit.Committed);
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void SoapDishEditEnded(object? sender, EventArgs args)
    {
        if (_sdhEdit is not { } edit)
        {
            return;
        }
        // Pending valid draft input is rebuilt, without waiting, before the edit is ended.
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            RebuildSoapDishAsync();
        }
        edit.EndEdit();
    }

    private void ScheduleSoapDishBuild()
    {
        // Cancelling and disposing the old source means only the newest schedule reaches its
        // rebuild.
        _sdhDelay?.Cancel();
        _sdhDelay?.Dispose();
        _sdhDelay = new CancellationTokenSource();
        _sdhPanel?.RefreshResolution();
        if (_sdhPanel is { } panel)
        {
            // The status reports waiting when the resolution is valid, and otherwise that the
            // conflicting values are kept.
            panel.SetStatusResource(panel.Resolution.IsValid
                ? "Template.Host.Waiting.SoapDish"
                : "Template.Host.ConflictKept");
        }
        UpdateSoapDishEligibility();
        RefreshSoapDishPanel();
        DelayedSoapDishBuildAsync(_sdhDelay.Token);
    }

    private async Task DelayedSoapDishBuildAsync(CancellationToken token)
    {
        try
        {
            // 400 ms debounce: another schedule within that time cancels this wait, so a run of
            // quick edits gives one rebuild.
            await Task.Delay(400, token);
            await RebuildSoapDishAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A prior commit is needed only on an applied edit with no draft errors and a committed
    /// instance, when the pre-click input, after SyncDerived, differs from it and evaluates as
    /// valid.
    /// </summary>
    private static bool NeedsSoapDishPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
        {
            return false;
        }
        var input = SoapDishParameterResolver.SyncDerived(prior);
        return !SoapDishSameInput(input, committed)
            && SoapDishParameterResolver.EvaluateCached(input, default).IsValid;
    }

    /// <summary>
    /// Equal only with the same number of parameters and an equal value for every key. For example,
    /// {a:1,b:2} against committed {a:1,b:2,c:3} is not equal.
    /// </summary>
    private static bool SoapDishSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count
            && values.All(p => committed.Parameters.TryGetValue(p.Key, out var was)
                               && Equals(p.Value, was));

    private async Task<(CadDocument Before, CadDocument Candidate)> PrepareSoapDishCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Attempts 0 to 3 allow up to four preparations; the last one is returned even if the
        // document changed again.
        const int maximumAttempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            // _session.Document may be replaced while the candidate is prepared;
            // a preparation built from a replaced snapshot is rerun against the
            // current document.
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                // Example: attempt 0 prepares against document A, the session now holds B, so
                // attempt 1 prepares against B.
                if (ReferenceEquals(source, _session.Document) || attempt >= maximumAttempts)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException) when (
                attempt < maximumAttempts && !token.IsCancellationRequested
                && !ReferenceEquals(source, _session.Document))
            {
                // The snapshot raced: retry against the now-current document.
            }
        }
    }

    /// <summary>
    /// Re-prepares the preview candidate against the current document when a previewed result is
    /// still usable.
    /// </summary>
    private async Task ReanchorSoapDishPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_sdhResult is not { } result || _sdhCandidate is null
            || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            var (before, candidate) = await PrepareSoapDishCandidateAsync(result, CancellationToken.None);
            // The new candidate is dropped if the edit changed or was applied, the document was
            // replaced again, or a newer result arrived during preparation.
            if (!ReferenceEquals(edit, _sdhEdit) || edit.IsApplied
                || !ReferenceEquals(before, _session.Document)
                || !ReferenceEquals(result, _sdhResult))
            {
                return;
            }
            _sdhCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Preparation failures of these two kinds are shown as status only while this edit is
            // still current.
            if (ReferenceEquals(edit, _sdhEdit))
            {
                _sdhPanel?.SetFailureStatus(exception, true);
            }
        }
    }
}
