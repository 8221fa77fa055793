/*
 * Handles edits to bag-clip template fields: each field change is resolved against the input as it
 * stood before the click, optionally confirmed in a dialog, merged with re-derived values, written
 * back, and followed by a scheduled rebuild. When an applied edit already has a pending step, or
 * the field is structural, the change becomes a queued step chained on the previous step's task,
 * and it holds the edit until it finishes, so steps run in click order. A queue generation counter
 * and identity checks on the edit and panel withdraw steps whose context was replaced. Confirm
 * dialogs carry a serial so only the latest one ends confirm mode and decides between restoring
 * the committed result and building. Raw draft input is applied at once or deferred behind pending
 * steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.AiClient;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Builds the before/after pairs a step records. For a multi-field every current key is
    /// considered; for an optional base field its base key and set-id key are considered; otherwise
    /// only the field itself is. The resolver's derived keys are added in every case except the
    /// field's own key. For example, a plain field F with derived keys D1 and D2 yields F always,
    /// plus D1 only if its value changed between the two dictionaries.
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> After)
        BagClipStepChanges(
            string field,
            IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var from = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var to = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var baseField = BagClipTemplateDefinition.BaseOf(field);
        // The derived keys are appended to every branch, because a switch can move derived values
        // even when only one input changed.
        IEnumerable<string> keys = IsBagClipMultiField(field)
            ? values.Keys
            : (BagClipTemplateDefinition.IsOptional(baseField)
                    ? new[] { baseField, BagClipTemplateDefinition.SetId(baseField) }
                    : new[] { field })
                .Concat(BagClipParameterResolver.DerivedKeys.Where(k => k != field));
        foreach (var key in keys)
        {
            // The changed field is kept even when its old and new values are equal, so a step
            // always names its own field. A key missing from either dictionary is skipped.
            if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var now) &&
                (key == field || !Equals(old, now)))
            {
                from[key] = old;
                to[key] = now;
            }
        }
        return (from, to);
    }

    /// <summary>
    /// Runs one field change as a possibly queued step. The optional clickBefore is the input
    /// captured when the click happened; without it the pre-click input is recomputed from the
    /// current values.
    /// </summary>
    private async Task HandleBagClipFieldCoreAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        var vm = _bgcPanel;
        var edit = _bgcEdit;
        // The edit and panel are captured here so that every later await can tell, by reference,
        // whether they were replaced while this step waited.
        if (_bgcUpdating || edit == null || vm == null) return;
        var wasApplied = edit.IsApplied;
        var values = BagClipValues();
        // Copying clickBefore keeps later changes to the caller's dictionary from reaching this
        // step's snapshot.
        var before = clickBefore == null
            ? BagClipInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = BagClipTemplateDefinition.BaseOf(field);
        _bgcLastFieldGroup = BagClipFieldGroup(draftField, _bgcLastFieldGroup);
        var structural = IsBagClipStructuralField(field);
        // A step is queued only on an applied edit, only for a structural field or while another
        // step is pending, and only when the value actually changed (multi-fields always count).
        // For example, an applied edit, a non-structural field and no pending step give queued
        // false, so the step runs at once with no chaining.
        var queued = wasApplied &&
                     (structural || BagClipStepPending(edit, before)) &&
                     (IsBagClipMultiField(field) ||
                      (before.TryGetValue(field, out var previous) && !Equals(previous, values[field])));
        // The previous tail of the chain is captured before this step replaces it, so this step
        // waits on exactly the step queued before it.
        var earlier = queued ? _bgcStepQueue : null;
        // RunContinuationsAsynchronously keeps TrySetResult in the finally block from running the
        // next step's continuation inline, inside this step's cleanup.
        var done = queued
            ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        // The token identifies this step in _bgcQueuedSteps, the serial makes each hold name
        // unique per call, and the generation snapshot lets a queue reset withdraw the step.
        var token = new object();
        var hold = field + "#" + (++_bgcHoldSerial);
        var generation = _bgcQueueGeneration;
        if (done != null)
        {
            // This step becomes the new tail, so the next queued call chains on it.
            _bgcStepQueue = done.Task;
            var (forward, back) = BagClipStepChanges(field, before, values);
            // A step that records no value difference is not listed, but it still takes a hold and
            // still joins the chain.
            if (forward.Count > 0)
                _bgcQueuedSteps.Add((token, field, forward, back));
            // Each queued step owns a hold that is released only when the step completes.
            edit.HoldStep(hold);
        }
        // A rebuild from the pre-click input starts only for the step at the head of the chain,
        // when no earlier step exists or the earlier one has completed, and only if
        // NeedsBagClipPriorCommit asks for it. It is awaited in WaitBagClipActionAsync before this
        // step proceeds.
        var priorCommit = queued && (earlier == null || earlier.IsCompleted) &&
                     NeedsBagClipPriorCommit(edit, before)
            ? RebuildBagClipAsync(before)
            : null;
        // Set by WaitBagClipActionAsync so the earlier step and the prior rebuild are awaited at
        // most once.
        var registered = false;
        try
        {
            // When BagClipSwitchMayConfirm is true the chain wait is skipped here, and the case
            // below waits after its dialog instead; every other field waits up front and stops if
            // the step is no longer live.
            if (!BagClipSwitchMayConfirm(field) && !await WaitBagClipActionAsync(done))
                return;
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            bool confirmed;
            // Each listed case re-checks liveness, resolves its switch from the pre-click
            // snapshot, and may add entries to updates and set the note. Fields with no case
            // contribute no updates and go straight to the derived-value sync below.
            switch (field)
            {
                case "style":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        var id = BagClipParameterResolver.E(values, "style");
                        var prior = BagClipResolverValues(edit);
                        // The style switch is computed on the thread pool; its result still has to
                        // pass the cancellation check before the dialog opens.
                        var change = await Task.Run(() => BagClipParameterResolver.StyleSwitch(prior, id));
                        // A withdrawn step skips the dialog and counts as declined; otherwise only
                        // the answer "confirm" accepts.
                        confirmed = !BagClipQueuedStepCancelled(token) && await AskBagClipAsync(
                            CadTexts.Format("BagClip.StyleChange.Title",
                                new object[] { BagClipChoiceName("style", change.From), BagClipChoiceName("style", id) }),
                            CadTexts.Format("BagClip.StyleChange.Body", 
                                new object[] { _bgcName }),
                            "confirm", CadTexts.Format("BagClip.StyleChange.Confirm",
                                new object[] { BagClipChoiceName("style", id) }),
                            Array.Empty<(string, string, string)>(),
                            BagClipStyleDetails(change, edit.IsApplied)) == "confirm";
                        if (!await WaitBagClipActionAsync(done))
                            return;
                        if (!confirmed)
                        {
                            // On decline the field is put back to its pre-click value, unless the
                            // step was withdrawn while the dialog was open.
                            if (!BagClipQueuedStepCancelled(token))
                                await RestoreBagClipFieldAsync(field, before);
                            return;
                        }
                        if (BagClipQueuedStepCancelled(token))
                            return;
                        foreach (var update in change.Draft)
                            updates[update.Key] = update.Value;
                        // The note is stored as a delegate, so its text is produced when it is
                        // read rather than now.
                        _bgcNote = () => CadTexts.Format("BagClip.Host.StyleSwitched", new object[]
                        {
                            BagClipChoiceName("style", change.From),
                            BagClipChoiceName("style", id)
                        });
                    }
                    break;
                case "bag.by":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        var rawBasis = BagClipParameterResolver.E(values, "bag.by");
                        var prior = BagClipResolverValues(edit);
                        BagClipStackChange change =
                            BagClipParameterResolver.StackBasisSwitch(prior, rawBasis);
                        // When the basis switch changes nothing no dialog opens, but the chain
                        // wait still runs before the note is set.
                        if (!change.Same)
                        {
                            var basis = BagClipChoiceName("bag.by", rawBasis);
                            confirmed = !BagClipQueuedStepCancelled(token) && await AskBagClipAsync(
                                CadTexts.Format("BagClip.StackChange.Title", new object[] { basis }),
                                CadTexts["BagClip.StackChange.Body"], "confirm",
                                CadTexts.Format("BagClip.StackChange.Confirm", new object[] { basis }),
                                Array.Empty<(string, string, string)>(),
                                change.Lines.Select((line, index) => new DeskPlateLine(line.Item1,
                                    BagClipIssueText(index == 0
                                            ? "BAGCLIP_STACK_CHANGE_FROM"
                                            : "BAGCLIP_STACK_CHANGE_TO",
                                        line.Item2),
                                    "Design.BagClip.StackChange." + index))) == "confirm";
                            if (!await WaitBagClipActionAsync(done))
                                return;
                            if (!confirmed)
                            {
                                if (!BagClipQueuedStepCancelled(token))
                                    await RestoreBagClipFieldAsync(field, before);
                                return;
                            }
                        }
                        else if (!await WaitBagClipActionAsync(done))
                            return;
                        if (BagClipQueuedStepCancelled(token))
                            return;
                        // The note uses the second resolver line, the one worded as TO in the
                        // dialog, so change.Lines needs at least two entries. This case adds no
                        // updates; the new basis already sits in values.
                        var line = BagClipIssueText(change.Lines[1].Item1, change.Lines[1].Item2);
                        _bgcNote = () => line;
                    }
                    break;
                case "len.by":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        var id = BagClipParameterResolver.E(values, "len.by");
                        var prior = BagClipResolverValues(edit);
                        var change = BagClipParameterResolver.LengthBasisSwitch(prior, id);
                        // A rejected length basis shows a dialog whose only choice is to keep, its
                        // answer is ignored, and after the chain wait the field is restored.
                        if (!change.Ok)
                        {
                            if (!BagClipQueuedStepCancelled(token))
                                await AskBagClipAsync(CadTexts["BagClip.Basis.LengthRejectTitle"], BagClipBasisText(change),
                                    "keep", CadTexts["BagClip.Basis.Keep"], Array.Empty<(string, string, string)>());
                            if (!await WaitBagClipActionAsync(done))
                                return;
                            if (!BagClipQueuedStepCancelled(token))
                                await RestoreBagClipFieldAsync(field, before);
                            return;
                        }
                        if (!await WaitBagClipActionAsync(done))
                            return;
                        if (BagClipQueuedStepCancelled(token))
                            return;
                        foreach (var update in change.Changes)
                            updates[update.Key] = update.Value;
                        // With no value changes the note falls back to the keep-values text
                        // instead of the resolver's message.
                        _bgcNote = () => change.Changes.Count > 0
                            ? BagClipBasisText(change)
                            : CadTexts["BagClip.Host.KeepValues"];
                    }
                    break;
                case "bag.tu":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        var id = BagClipParameterResolver.E(values, "bag.tu");
                        var prior = BagClipResolverValues(edit);
                        // The raw thickness text goes to the resolver only while bag.t has a draft
                        // error; a missing raw text becomes an empty string, and without a draft
                        // error null is passed.
                        string? unitText = vm.Fields.TryGetValue("bag.t", out var tf) && edit.DraftErrors.ContainsKey("bag.t")
                            ? (tf.RawDraftText ?? "")
                            : null;
                        var change = BagClipParameterResolver.ThicknessUnitSwitch(prior, id, unitText);
                        if (!change.Ok)
                        {
                            if (!BagClipQueuedStepCancelled(token))
                                await AskBagClipAsync(CadTexts["BagClip.Basis.UnitRejectTitle"], BagClipBasisText(change),
                                    "keep", CadTexts["BagClip.Basis.KeepUnit"], Array.Empty<(string, string, string)>());
                            if (!await WaitBagClipActionAsync(done))
                                return;
                            if (!BagClipQueuedStepCancelled(token))
                                await RestoreBagClipFieldAsync(field, before);
                            return;
                        }
                        if (!await WaitBagClipActionAsync(done))
                            return;
                        if (BagClipQueuedStepCancelled(token))
                            return;
                        foreach (var update in change.Changes)
                            updates[update.Key] = update.Value;
                        _bgcNote = () => change.Changes.Count > 0
                            ? BagClipBasisText(change)
                            : CadTexts["BagClip.Host.KeepValues"];
                    }
                    break;
                case "bag.fold":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        // The fold switch yields only a code and message for the note; no values
                        // are changed here.
                        var prior = BagClipResolverValues(edit);
                        var (code, message) = BagClipParameterResolver.FoldSwitch(prior,
                            BagClipParameterResolver.E(values, "bag.fold"));
                        _bgcNote = () => BagClipIssueText(code, message);
                    }
                    break;
                case "edge.zip":
                case "bag.use":
                case "edge.seal":
                    if (BagClipStepLive(edit, token, generation))
                    {
                        // The note key is built from the field and its boolean value, for example
                        // field edge.seal set to false gives BagClip.Host.Toggle.edge.seal.Off.
                        var key = "BagClip.Host.Toggle." + field + "." +
                                  (BagClipParameterResolver.B(values, field) ? "On" : "Off");
                        _bgcNote = () => CadTexts[key];
                    }
                    break;
            }
            // This last wait covers the fields that did not wait inside their case; for the others
            // it only re-checks liveness.
            if (!await WaitBagClipActionAsync(done) || BagClipQueuedStepCancelled(token))
                return;
            // Merge the accepted change with the current input, then normalize derived values once.
            var merged = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach (var update in updates)
                merged[update.Key] = update.Value;
            // Derived values are computed from the merged input but are added to updates, so one
            // SetBagClipValues call writes the accepted change and its derived values together.
            foreach (var update in BagClipParameterResolver.SyncDerived(merged))
                updates[update.Key] = update.Value;
            if (updates.Count > 0)
                SetBagClipValues(updates);
            // The snapshot is taken after the write, so it includes the derived values just set.
            _bgcPriorInput = BagClipValues();
            if (field == "style")
                FillBagClipStyleChoices(vm);
            vm.RefreshResolution();
            RefreshBagClipPanel();
            ScheduleBagClipBuild();
        }
        finally
        {
            // The cleanup runs on every exit, including early returns and exceptions: the step
            // leaves the queue list, its task completes so the next step can start, and its hold
            // on the edit is released.
            _bgcQueuedSteps.RemoveAll(step => ReferenceEquals(step.Token, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // The earlier queued step and the prior rebuild are awaited once; later calls only
        // recheck that this step is still live.
        async Task<bool> WaitBagClipActionAsync(TaskCompletionSource? step)
        {
            // An unqueued step has no chain to wait on, so only liveness is checked.
            if (step is not null && !registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            // Liveness is re-checked after the awaits, since the edit, the panel or the generation
            // may have changed while waiting.
            return BagClipStepLive(edit, token, generation);
        }

        // A step is live while its edit and panel are current and the queue was not reset.
        bool BagClipStepLive(TemplateEditSession<CadPartSetTemplateInstance> stepEdit, object step, long stepGeneration)
            => ReferenceEquals(stepEdit, _bgcEdit) && ReferenceEquals(vm, _bgcPanel)
                && stepGeneration == _bgcQueueGeneration && !BagClipQueuedStepCancelled(step);

        // A queue reset (generation bump) or a closed edit withdraws the step.
        bool BagClipQueuedStepCancelled(object step)
            => generation != _bgcQueueGeneration || !ReferenceEquals(edit, _bgcEdit);

        // Switches resolve from the input as it stood before this click, earlier queued steps included.
        Dictionary<string, TemplateParameterValue> BagClipResolverValues(TemplateEditSession<CadPartSetTemplateInstance> stepEdit)
            => new(before, StringComparer.Ordinal);
    }

    /// <summary>
    /// Lazily yields the style-change dialog lines in a fixed order: members, then the retired and
    /// added roles for an applied edit or an ids preview line otherwise, then kept, dormant, an
    /// optional candidate line, an optional size line and the result.
    /// </summary>
    private IEnumerable<DeskPlateLine> BagClipStyleDetails(
        BagClipStyleChange change, bool applied)
    {
        yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Members"],
            CadTexts.Format("BagClip.StyleChange.MembersValue",
                new object[] { BagClipRoleNames(change.MembersFrom), BagClipRoleNames(change.MembersTo) }),
            "Design.BagClip.StyleChange.Members");
        if (applied)
        {
            foreach (var role in change.Retired)
                yield return new DeskPlateLine(BagClipRoleName(role),
                    CadTexts["BagClip.StyleChange.Retired"], "Design.BagClip.StyleChange.Retired." + role);
            foreach (var role in change.Added)
                yield return new DeskPlateLine(BagClipRoleName(role),
                    CadTexts["BagClip.StyleChange.Added"], "Design.BagClip.StyleChange.Added." + role);
        }
        else
        {
            yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Ids"],
                CadTexts["BagClip.StyleChange.IdsPreview"],
                "Design.BagClip.StyleChange.Ids");
        }
        yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Kept"],
            CadTexts["BagClip.StyleChange.KeptValue"], "Design.BagClip.StyleChange.Kept");
        // The dormant text key depends on whether DormantGroup equals "S03"; both keys are
        // formatted with the group's display name.
        yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Dormant"],
            CadTexts.Format(change.DormantGroup == "S03"
                ? "BagClip.StyleChange.DormantElastic"
                : "BagClip.StyleChange.DormantValue",
                new object[] { BagClipChoiceName("style", change.DormantGroup) }),
            "Design.BagClip.StyleChange.Dormant");
        if (change.Candidate)
            yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Candidate"],
                CadTexts["BagClip.StyleChange.CandidateValue"], "Design.BagClip.StyleChange.Candidate");
        // The size line needs both envelopes. A non-finite effective length after the change is
        // shown as a dash instead of a number.
        if (change.EnvelopeBefore is { } before && change.EnvelopeAfter is { } after)
            yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Size"],
                CadTexts.Format(change.LengthBasis == "total"
                    ? "BagClip.StyleChange.SizeTotal"
                    : "BagClip.StyleChange.SizeEff",
                    new object[]
                    {
                        BgcT3(before), BgcT3(after), BgcMm(change.LengthValue),
                        double.IsFinite(change.LeffAfter) ? BgcMm(change.LeffAfter) : "—"
                    }),
                "Design.BagClip.StyleChange.Size");
        // An invalid result lists the head of each first issue, joined with the localized clause
        // separator.
        yield return new DeskPlateLine(CadTexts["BagClip.StyleChange.Result"],
            change.ResultValid
                ? CadTexts["BagClip.StyleChange.ResultValid"]
                : CadTexts.Format("BagClip.StyleChange.ResultDraft",
                    new object[]
                    {
                        string.Join(CadTexts["BagClip.Arg.ClauseSeparator"],
                            change.FirstIssues.Select(i => BagClipIssueHead(i.Code, i.Message)))
                    }),
            "Design.BagClip.StyleChange.Result");
    }

    /// <summary>
    /// Gives an empty string when the change carries no issue code.
    /// </summary>
    private string BagClipBasisText(BagClipBasisChange change) =>
        change.Code.Length > 0 ? BagClipIssueText(change.Code, change.Message) : "";

    private async Task RestoreBagClipFieldAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yielding makes the restore run after the current continuation instead of inline.
        await Task.Yield();
        RestoreBagClipField(field, before);
    }

    private void RestoreBagClipField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _bgcEdit;
        // Does nothing if no edit or panel is open, or if the field has no pre-click value to
        // return to.
        if (edit == null || _bgcPanel == null || !before.TryGetValue(field, out var value)) return;
        SetBagClipValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(BagClipTemplateDefinition.BaseOf(field));
        _bgcPriorInput = BagClipValues();
        if (field == "style" && _bgcPanel is { } vm) FillBagClipStyleChoices(vm);
        // If the restored input matches the committed parameters of an applied edit, the committed
        // result is reused and no build is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, BagClipValues(), edit.Committed?.Parameters))
        {
            UpdateBagClipEligibility();
            RefreshBagClipPanel();
            return;
        }
        ScheduleBagClipBuild();
    }

    /// <summary>
    /// Opens a confirm dialog and returns the chosen key. A pending delayed action in _bgcDelay is
    /// cancelled first, and each call takes a new serial that is passed to EndBagClipConfirm on
    /// every exit.
    /// </summary>
    private async Task<string> AskBagClipAsync(string title, string body, string confirmKey,
        string confirmText, IEnumerable<(string Value,string Title,string Key)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
    {
        var serial = ++_bgcConfirmSerial;
        _bgcConfirming = true;
        _bgcDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details,
            cancel, confirmEnabled);
        _bgcConfirmTask = task;
        try { return await task; }
        finally { EndBagClipConfirm(serial); }
    }

    private void EndBagClipConfirm(long serial)
    {
        // When dialogs overlap, only the most recent one clears confirm mode, so an older dialog
        // that closes late cannot end a newer one's state.
        if (serial != _bgcConfirmSerial) return;
        _bgcConfirming = false;
        _bgcConfirmTask = null;
        var edit = _bgcEdit;
        var vm = _bgcPanel;
        if (edit == null || vm == null) return;
        // A build decision is made only with no draft errors, no deferred drafts, an idle queue
        // and a Draft or Stale state; otherwise the panel is just refreshed.
        if (edit.DraftErrors.Count == 0 && _bgcDeferredDrafts.Count == 0 &&
            !BagClipQueueBusy && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // Input equal to the committed parameters shows the same-input status with the
            // committed version; any other input schedules a build and returns without the panel
            // refresh.
            if (edit.IsApplied &&
                RestoreCommittedIfUnchanged(edit, BagClipValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                vm.SetStatusResource("BagClip.Host.SameInput", edit.Committed.ResultVersion);
                UpdateBagClipEligibility();
            }
            else
            {
                ScheduleBagClipBuild();
                return;
            }
        }
        RefreshBagClipPanel();
    }

    /// <summary>
    /// Acts only when the style equals "S03". The values read before linking are passed on as the
    /// step's prior input.
    /// </summary>
    public void LinkBagClipEvidence()
    {
        var vm = _bgcPanel;
        if (_bgcEdit == null || vm == null) return;
        var updates = BagClipValues();
        if (BagClipParameterResolver.E(updates, "style") != "S03") return;
        SetBagClipValues(BagClipParameterResolver.EvidenceLink(updates));
        vm.RefreshResolution();
        _bgcNote = () => CadTexts["BagClip.Host.EvidenceLinked"];
        BagClipStepChanged("evidence", updates);
    }

    /// <summary>
    /// Does nothing when ev.st already reads "none"; otherwise the unlink values replace the
    /// evidence fields and the pre-change values are passed on as before.
    /// </summary>
    public void UnlinkBagClipEvidence()
    {
        var vm = _bgcPanel;
        if (_bgcEdit == null || vm == null) return;
        var updates = BagClipValues();
        if (BagClipParameterResolver.E(updates, "ev.st") == "none") return;
        SetBagClipValues(BagClipParameterResolver.EvidenceUnlink());
        vm.RefreshResolution();
        _bgcNote = () => CadTexts["BagClip.Host.EvidenceUnlinked"];
        BagClipStepChanged("evidence", updates);
    }

    /// <summary>
    /// When draft.Ok is true, the raw text either replaces an already deferred entry, is newly
    /// deferred if an applied edit has a pending step and no draft error on the field, or becomes
    /// the draft at once. Otherwise a deferred entry is dropped if present; if none was present and
    /// the field has a draft error, the draft is resolved and a build follows unless the committed
    /// result can be reused.
    /// </summary>
    private void BagClipDraftChanged(object? sender, (string Field, bool Ok, string Raw) draft)
    {
        if (_bgcUpdating || _bgcEdit is not { } edit) return;
        if (draft.Ok)
        {
            if (_bgcDeferredDrafts.ContainsKey(draft.Field))
            {
                _bgcDeferredDrafts[draft.Field] = draft.Raw;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) &&
                     BagClipStepPending(edit, BagClipValues()))
            {
                _bgcDeferredDrafts[draft.Field] = draft.Raw;
                // The call is not awaited; after its yield the deferral runs once this handler has
                // returned.
                DeferBagClipDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Raw);
                _bgcDelay?.Cancel();
                if (_bgcPanel != null) _bgcPanel.IsBuilding = false;
                ShowBagClipLastValidForRawInput(edit);
            }
        }
        else if (!_bgcDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, BagClipValues(), edit.Committed?.Parameters))
                ScheduleBagClipBuild();
            RefreshViewportDimensions(); SchedulePreviewRefresh(true);
        }
        UpdateBagClipEligibility();
        RefreshBagClipPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Applies a deferred raw input after a yield. It does nothing if the edit was replaced or if
    /// the entry was already removed, for example by a later handler call whose draft.Ok was false.
    /// </summary>
    private async Task DeferBagClipDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        await Task.Yield();
        if (!ReferenceEquals(edit, _bgcEdit)) return;
        // The held raw input becomes the field's draft; the last valid result is then shown for it
        // (the queued-step form in CadEditorViewModel.QueueValueSteps.cs).
        if (!_bgcDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        ShowBagClipLastValidForRawInput(edit);
    }

    /// <summary>
    /// Clears any diagnostic and shows, in order of preference, the instance observed in the
    /// preview document, the last result, then the committed instance. The viewport and preview
    /// refresh in every case where the edit is still current.
    /// </summary>
    private void ShowBagClipLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _bgcEdit)) return;
        if (_bgcDiagnostic is not null)
        {
            _bgcDiagnostic = null;
            NormalizeBagClipView(BagClipObservedInstance(_session.PreviewDocument) ?? _bgcResult ?? edit.Committed);
        }
        RefreshViewportDimensions(); SchedulePreviewRefresh(true);
    }
}
