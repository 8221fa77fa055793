/*
 * Runs the draft, rebuild and commit cycle of a toothbrush-rack template editor on the view
 * model's UI thread. Field edits from the panel either go straight into the edit session's draft,
 * wait as deferred drafts while a queued step is pending, or record draft errors.
 * ScheduleToothbrushRackBuild then starts a 400 ms debounced rebuild. Confirmation prompts cancel
 * that debounce, and when the latest prompt closes the code decides again between restoring the
 * committed result and rebuilding. A prepared candidate is committed to the session by
 * CommitToothbrushRack, and reverting reloads the committed instance into both the edit session
 * and the panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.Importing;
using TorviNia.AiClient;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Latest built instance. Reanchoring compares it by reference to tell whether a newer result
    /// has replaced the one it started with, and view normalization falls back to it.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _tbrResult;
    /// <summary>
    /// Prepared session document for the current result; ApplyToothbrushRack does nothing while
    /// this is null.
    /// </summary>
    private TorviNia.Core.Models.CadDocument? _tbrCandidate;
    /// <summary>
    /// Build ticket of the current result; its EditIdentity is reused on commit unless the roster
    /// or style changed.
    /// </summary>
    private TorviNia.Core.Templates.TemplateBuildTicket? _tbrTicket;
    /// <summary>
    /// Debounce source for the pending rebuild; it is replaced on each schedule and cancelled by
    /// prompts, valid raw edits and reloads.
    /// </summary>
    private CancellationTokenSource? _tbrDelay;
    /// <summary>
    /// Reset to false whenever pending steps are dropped.
    /// </summary>
    private bool _tbrLastStepStructural;
    /// <summary>
    /// True only inside CommitToothbrushRack's try block; the finally block clears it even if the
    /// commit throws.
    /// </summary>
    private bool _tbrCommitting;
    /// <summary>
    /// True while a prompt opened through AskToothbrushRackAsync is the latest one still open.
    /// </summary>
    private bool _tbrConfirming;
    /// <summary>
    /// Grows by one per prompt, so only the most recent prompt's ending resets the confirm state.
    /// </summary>
    private long _tbrConfirmSerial;
    private Task<string>? _tbrConfirmTask;
    private TorviNia.Core.Models.CadDocument? _tbrObservedDocument;
    private string? _tbrBlocked;
    /// <summary>
    /// The detail text is a delegate, so it is formatted only when it is shown.
    /// </summary>
    private (string Title, Func<string> Detail, IReadOnlyList<string>? Guide)? _tbrFailure;
    /// <summary>
    /// Lazily built member summary of the last commit; it is null after a commit that had no
    /// previous instance.
    /// </summary>
    private Func<string>? _tbrMembersNote;
    /// <summary>
    /// Diagnostic overlay data; a valid raw edit or a reload clears it.
    /// </summary>
    private (TorviNia.Core.Templates.ToothbrushRackModel Model, IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Meshes, IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? _tbrDiagnostic;

    /// <summary>
    /// Puts one field back from a snapshot taken before the edit; nothing happens when the snapshot
    /// lacks the field.
    /// </summary>
    private void RestoreToothbrushRackField(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        if (_tbrEdit is null || _tbrPanel is null
            || !before.TryGetValue(field, out var value))
            return;
        SetToothbrushRackValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        {
            [field] = value,
        });
        // Clears any draft error recorded under the field's base key, so the restored value is not
        // held back by a stale error.
        _tbrEdit.ResolveDraft(TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.BaseOf(field));
        // Refreshes the prior-input snapshot so later step comparisons start from the restored
        // values.
        _tbrPriorInput = ToothbrushRackValues();
        // Style and form change which style choices and group labels apply, so the panel lists are
        // refilled.
        if (field is "style" or "rk.form")
        {
            var panel = _tbrPanel;
            if (panel is not null)
            {
                FillToothbrushRackStyleChoices(panel);
                RefreshToothbrushRackGroupLabels(panel);
            }
        }
        // If the restored values match the committed parameters and the helper restores that
        // result, no rebuild is needed; otherwise a debounced rebuild is queued.
        if (_tbrEdit.IsApplied &&
            RestoreCommittedIfUnchanged(_tbrEdit, ToothbrushRackValues(), _tbrEdit.Committed?.Parameters))
        {
            UpdateToothbrushRackEligibility();
            RefreshToothbrushRackPanel();
        }
        else
        {
            ScheduleToothbrushRackBuild();
        }
    }

    private async Task<string> AskToothbrushRackAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Result, string Key, string Text)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Задержка пересборки является предметом подтверждения. Если её
        // интервал истечёт в этом же потоке интерфейса, разрешённое черновое
        // состояние заменит только что открытое решение.
        var serial = ++_tbrConfirmSerial;
        // With overlapping prompts that get serials 1 and 2, prompt 1's finally calls
        // EndToothbrushRackConfirm(1), which returns at once because the serial is now 2.
        _tbrConfirming = true;
        _tbrDelay?.Cancel();
        var prompt = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText,
            options, details, cancel, confirmEnabled);
        _tbrConfirmTask = prompt;
        // The finally block runs whether the dialog returns or throws, so the confirm flag cannot
        // stay set.
        try { return await prompt; }
        finally { EndToothbrushRackConfirm(serial); }
    }

    private void EndToothbrushRackConfirm(long serial)
    {
        // Endings of older prompts are ignored, so a newer open prompt keeps suppressing rebuilds.
        if (serial != _tbrConfirmSerial)
            return;
        _tbrConfirming = false;
        _tbrConfirmTask = null;
        if (_tbrEdit is not { } edit || _tbrPanel is not { } panel)
            return;
        // It decides only when the draft is clean, nothing is deferred, the step queue is idle and
        // the session is still in Draft or Invalid.
        if (edit.DraftErrors.Count == 0
            && _tbrDeferredDrafts.Count == 0
            && !ToothbrushRackQueueBusy
            && edit.State is TorviNia.Core.Templates.TemplateEditState.Draft
                or TorviNia.Core.Templates.TemplateEditState.Invalid)
        {
            if (edit.IsApplied &&
                RestoreCommittedIfUnchanged(edit, ToothbrushRackValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                // The status reports that the input equals the committed result version.
                panel.SetStatusResource("ToothbrushRack.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateToothbrushRackEligibility();
            }
            else
            {
                ScheduleToothbrushRackBuild();
                // It returns here because ScheduleToothbrushRackBuild already refreshes the panel
                // itself.
                return;
            }
        }
        RefreshToothbrushRackPanel();
    }

    public void SwapToothbrushRackPosition()
    {
        if (_tbrEdit is null || _tbrPanel is null)
            return;
        var before = ToothbrushRackValues();
        // A null result means there is no previous position to swap with, and the values stay as
        // they were.
        var values = TorviNia.Core.Templates.ToothbrushRackPositions.SwapWithPrevious(
            before, _tbrPosition);
        if (values is null)
            return;
        SetToothbrushRackValues(values);
        _tbrPanel.RefreshResolution();
        // The swap goes through the step handler under the "order" step, using the snapshot taken
        // before the swap.
        ToothbrushRackStepChanged("order", before);
    }

    private void ToothbrushRackDraftChanged(
        object? sender,
        (string Field, bool Valid, string RawValue) draft)
    {
        // Notifications raised while _tbrUpdating is set, for example by DiscardDraft during
        // reloads, are ignored here.
        if (_tbrUpdating || _tbrEdit is not { } edit)
            return;
        if (draft.Valid)
        {
            // A field that is already deferred has its raw value overwritten, so the latest text
            // wins and no second defer task starts.
            if (_tbrDeferredDrafts.ContainsKey(draft.Field))
                _tbrDeferredDrafts[draft.Field] = draft.RawValue;
            else if (edit.IsApplied
                && !edit.DraftErrors.ContainsKey(draft.Field)
                && ToothbrushRackStepPending(edit, ToothbrushRackValues()))
            {
                _tbrDeferredDrafts[draft.Field] = draft.RawValue;
                _ = DeferToothbrushRackDraftAsync(edit, draft.Field);
            }
            else
            {
                // Otherwise the raw value goes straight into the draft, and any waiting rebuild is
                // cancelled rather than restarted.
                edit.ChangeDraft(draft.Field, draft.RawValue);
                _tbrDelay?.Cancel();
                if (_tbrPanel is not null)
                    _tbrPanel.IsBuilding = false;
                ShowToothbrushRackLastValidForRawInput(edit);
            }
        }
        else
        {
            // For a non-valid notification, dropping a deferred value is enough; only if nothing
            // was deferred and the field holds a draft error is that error resolved and a rebuild
            // considered.
            if (!_tbrDeferredDrafts.Remove(draft.Field)
                && edit.DraftErrors.ContainsKey(draft.Field))
            {
                edit.ResolveDraft(draft.Field);
                if (!RestoreCommittedIfUnchanged(edit, ToothbrushRackValues(), edit.Committed?.Parameters))
                    ScheduleToothbrushRackBuild();
                RefreshViewportDimensions();
                SchedulePreviewRefresh(true);
            }
        }
        UpdateToothbrushRackEligibility();
        RefreshToothbrushRackPanel();
        RefreshObjectTree();
    }

    private void ShowToothbrushRackLastValidForRawInput(TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        // Skips sessions that have been replaced since the call was made.
        if (!ReferenceEquals(edit, _tbrEdit))
            return;
        if (_tbrDiagnostic.HasValue)
        {
            _tbrDiagnostic = null;
            // The view falls back from the observed preview instance, to the last result, to the
            // committed one.
            NormalizeToothbrushRackView(
                ToothbrushRackObservedInstance(_session.PreviewDocument) ?? _tbrResult ?? edit.Committed);
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void ToothbrushRackEditEnded(object? sender, EventArgs args)
    {
        if (_tbrEdit is not { } edit)
            return;
        if (edit.DraftErrors.Count == 0
            && edit.State is TorviNia.Core.Templates.TemplateEditState.Draft
                or TorviNia.Core.Templates.TemplateEditState.Invalid)
        {
            // This rebuild is not awaited, so EndEdit runs once the rebuild reaches its first
            // await.
            _ = RebuildToothbrushRackAsync();
        }
        edit.EndEdit();
    }

    private void ScheduleToothbrushRackBuild()
    {
        // The previous wait is cancelled and disposed before a new source is made, so only one
        // delayed build can survive.
        _tbrDelay?.Cancel();
        _tbrDelay?.Dispose();
        _tbrDelay = new CancellationTokenSource();
        _tbrPanel?.RefreshResolution();
        if (_tbrPanel is not null)
            _tbrPanel.SetStatusResource(_tbrPanel.Resolution.IsValid
                ? "Template.Host.Waiting.ToothbrushRack"
                : "Template.Host.ConflictKept");
        UpdateToothbrushRackEligibility();
        RefreshToothbrushRackPanel();
        _ = DelayedToothbrushRackBuildAsync(_tbrDelay.Token);
    }

    private async Task DelayedToothbrushRackBuildAsync(CancellationToken token)
    {
        try
        {
            // The token guards only this delay. Once RebuildToothbrushRackAsync starts, it runs to
            // the end.
            await Task.Delay(TimeSpan.FromMilliseconds(400), token);
            await RebuildToothbrushRackAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private static bool NeedsToothbrushRackPriorCommit(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> prior)
    {
        // The result is true only when an applied, error-free session with a committed result has
        // prior values that, after derived fields are synced, differ from the committed ones and
        // still evaluate as valid.
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
            return false;
        var priorDerived = TorviNia.Core.Templates.ToothbrushRackParameterResolver.SyncDerived(prior);
        return !ToothbrushRackSameInput(priorDerived, committed)
            && TorviNia.Core.Templates.ToothbrushRackParameterResolver.EvaluateCached(priorDerived, default).IsValid;
    }

    private static bool ToothbrushRackSameInput(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.CadPartSetTemplateInstance committed)
    {
        // Order does not matter: {a:1,b:2} matches committed {b:2,a:1}, but an extra or missing
        // key fails the count check.
        return values.Count == committed.Parameters.Count &&
            values.All(p => committed.Parameters.TryGetValue(p.Key, out var old) &&
                Equals(p.Value, old));
    }

    private async Task<(TorviNia.Core.Models.CadDocument Source, TorviNia.Core.Models.CadDocument Prepared)>
        PrepareToothbrushRackCandidateAsync(
            TorviNia.Core.Templates.CadPartSetTemplateInstance result,
            CancellationToken token)
    {
        // It retries when the session document is replaced during preparation. From attempt 3 on,
        // it returns even if the source is stale, so there are at most four preparations and
        // callers must compare the source themselves.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var prepared = await _session.PreparePartSetAsync(
                    result, token, true)
                    .ConfigureAwait(true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, prepared);
            }
            catch (InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    private async Task ReanchorToothbrushRackPreviewAsync(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        if (_tbrResult is not { } result || _tbrCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (source, preparedDocument) = await PrepareToothbrushRackCandidateAsync(
                result, CancellationToken.None).ConfigureAwait(true);
            // The prepared document is dropped if the edit was replaced or applied, the document
            // moved on, or a newer result arrived meanwhile.
            if (!ReferenceEquals(edit, _tbrEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _tbrResult))
                return;
            _tbrCandidate = preparedDocument;
            _session.ShowPartSetPreview(result, preparedDocument);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown on the panel only while this edit is still the active one.
            if (ReferenceEquals(edit, _tbrEdit) && _tbrPanel is not null)
                _tbrPanel.SetFailureStatus(exception, true);
        }
    }

    private void ApplyToothbrushRack()
    {
        if (_tbrCandidate is null || _tbrTicket is null || _tbrEdit is null)
            return;
        var result = _tbrEdit.RequireCurrentResult(false);
        CommitToothbrushRack(result, _tbrCandidate, _tbrTicket, null);
        _tbrPanel!.IsApplied = true;
        _tbrEdit.EndEdit();
        // Selects the output in the focus role, or the first output when no output has that role.
        SelectDesignItems([result.Outputs.FirstOrDefault(
            o => o.Role == _tbrFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateToothbrushRackEligibility();
        RefreshToothbrushRackPanel();
        RefreshViewportDimensions();
    }

    private void CommitToothbrushRack(
        TorviNia.Core.Templates.CadPartSetTemplateInstance result,
        TorviNia.Core.Models.CadDocument document,
        TorviNia.Core.Templates.TemplateBuildTicket ticket,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? previous)
    {
        _tbrCommitting = true;
        try
        {
            // The role lists are sorted by ordinal order before comparing: {base,cup} and
            // {cup,base} match, while adding a hook role counts as a roster change.
            var rosterChanged = previous is not null
                && !previous.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)
                    .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal));
            var preserveStyleFingerprints = previous is not null
                && (TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(previous.Parameters, "style")
                        != TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(result.Parameters, "style")
                    || TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(previous.Parameters, "rk.form")
                        != TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(result.Parameters, "rk.form"));
            _session.CommitPartSet(result, document,
                rosterChanged || preserveStyleFingerprints ? Guid.NewGuid() : ticket.EditIdentity,
                () => _tbrEdit?.CanUseCurrentResult == true);
            _tbrEdit!.ConfirmCommitted(result);
            _tbrResultVersion = result.ResultVersion;
            _tbrMembersNote = previous is null
                ? null : ToothbrushRackMembersNote(previous, result);
        }
        finally
        {
            // The observed document is recorded even when the commit throws.
            _tbrObservedDocument = _session.Document;
            _tbrCommitting = false;
        }

        RefreshDeskPlateItemCard();
    }

    internal static Func<string> ToothbrushRackMembersNote(
        TorviNia.Core.Templates.CadPartSetTemplateInstance before,
        TorviNia.Core.Templates.CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (var now in after.Outputs)
        {
            var old = before.Outputs.FirstOrDefault(o => o.Role == now.Role);
            var revision = now.Revision ?? 1;
            // Geometry fingerprints are compared when both sides have one; otherwise the mesh
            // fingerprints are compared.
            var same = old is not null &&
                old.GeometryFingerprint is { } a && now.GeometryFingerprint is { } b
                    ? a == b
                    : old?.MeshFingerprint == now.MeshFingerprint;
            var key = old is null ? "ToothbrushRack.Host.Member.New"
                : same ? "ToothbrushRack.Host.Member.Same"
                : "ToothbrushRack.Host.Member.Changed";
            // Each text is kept as a delegate, so the summary is formatted with the UI language in
            // effect when it is read.
            parts.Add(() => UiTexts.Format(key, ToothbrushRackRoleName(now.Role), revision));
        }

        // Roles present before but absent after are listed as retired. Example: before {base,cup},
        // after {base,hook} gives base same or changed, hook new, cup retired.
        foreach (var old in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        {
            parts.Add(() => UiTexts.Format(
                "ToothbrushRack.Host.Member.Retired",
                ToothbrushRackRoleName(old.Role)));
        }
        return () => string.Join(UiTexts["ToothbrushRack.Host.MemberSeparator"], parts.Select(p => p()));
    }

    private void DropToothbrushRackPendingSteps()
    {
        _tbrQueueGeneration++;
        _tbrQueuedSteps.Clear();
        _tbrStepQueue = null;
        _tbrLastStepStructural = false;

        // The deferred field names are copied before clearing, so the panel can discard exactly
        // those drafts.
        var deferred = _tbrDeferredDrafts.Keys.ToArray();
        _tbrDeferredDrafts.Clear();
        if (deferred.Length == 0 || _tbrPanel is not { } panel)
            return;
        // Suppresses the draft notifications that DiscardDraft may raise while the drafts are
        // being discarded.
        _tbrUpdating = true;
        try
        {
            foreach (var field in deferred)
                panel.DiscardDraft(field);
        }
        finally { _tbrUpdating = false; }
    }

    public void RevertToothbrushRackToCommitted()
    {
        if (_tbrEdit?.Committed is not { } committed || _tbrPanel is null)
            return;

        DropToothbrushRackPendingSteps();

        ReloadToothbrushRackFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void DiscardToothbrushRackDraft()
    {
        // With nothing committed there is nothing to revert to, so the editor closes instead.
        if (_tbrEdit?.Committed is not null)
            RevertToothbrushRackToCommitted();
        else
            CloseToothbrushRack();
    }

    private void ReloadToothbrushRackFrom(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_tbrEdit is not { } edit || _tbrPanel is not { } panel)
            return;
        _tbrDelay?.Cancel();
        // The session is invalidated before the values are replaced, so no stale current result
        // survives the reload.
        edit.Invalidate();
        SetToothbrushRackValues(instance.Parameters);
        _tbrUpdating = true;
        try
        {
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally { _tbrUpdating = false; }
        // Beginning a build with the instance's own fingerprint and accepting the instance makes
        // it both current and committed without any geometry being rebuilt.
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, true,
            new TorviNia.Core.Templates.TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _tbrResult = instance;
        _tbrResultVersion = instance.ResultVersion;
        _tbrItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId,
            StringComparer.Ordinal);
        // If the focused role no longer exists, focus moves to the first output and bindings are
        // notified.
        if (!_tbrItemIds.ContainsKey(_tbrFocusRole))
        {
            _tbrFocusRole = instance.Outputs[0].Role;
            OnPropertyChanged(nameof(ToothbrushRackFocusRole));
        }
        var position = TorviNia.Core.Templates.ToothbrushRackParameterResolver
            .CurrentPosition(instance.Parameters, _tbrPosition);
        if (position != _tbrPosition)
        {
            _tbrPosition = position;
            OnPropertyChanged(nameof(ToothbrushRackPosition));
        }
        // Candidate, ticket, block, failure and diagnostic state all belong to the discarded
        // draft, so they are cleared.
        _tbrCandidate = null;
        _tbrTicket = null;
        _tbrBlocked = null;
        _tbrFailure = null;
        _tbrDiagnostic = null;
        _tbrPriorInput = ToothbrushRackValues();
        NormalizeToothbrushRackView(instance);
        FillToothbrushRackStyleChoices(panel);
        RefreshToothbrushRackGroupLabels(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateToothbrushRackEligibility();
        RefreshToothbrushRackPanel();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private string? ToothbrushRackReadinessReason(Guid instanceId)
    {
        var edit = _tbrEdit;
        // A reason is given only for the active instance when it cannot produce output; otherwise
        // the result is null.
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
            return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _tbrName);
    }

    private async Task<bool> ConfirmToothbrushRackDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _tbrEdit;
        // Undo and redo proceed without asking unless an applied result has a draft that cannot
        // output.
        if (edit is not { IsApplied: true, CanOutput: false } || edit.Committed is not { } committed
            || _tbrPanel is null)
        {
            return true;
        }
        var answer = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.ToothbrushRack", _tbrName, committed.ResultVersion, undo);
        // Only a discard answer, given while the same edit is still active, reverts the draft and
        // lets history continue.
        if ((answer is not ("discard-undo" or "discard-redo")) || !ReferenceEquals(edit, _tbrEdit))
            return false;
        RevertToothbrushRackToCommitted();
        return true;
    }
}
