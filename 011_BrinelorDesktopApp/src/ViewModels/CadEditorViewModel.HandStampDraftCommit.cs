using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Raised by the panel for each typed field: Present means raw text is held as a draft,
    /// otherwise the field's draft was withdrawn. Ignored while _hstUpdating is set, so drafts this
    /// class discards itself do not loop back in, and when no edit is open.
    /// </summary>
    private void HandStampDraftChanged(object sender, (string Field, bool Present, string Text) draft)
    {
        if (_hstUpdating || _hstEdit is not { } edit)
        {
            return;
        }
        if (draft.Present)
        {
            if (_hstDeferredDrafts.ContainsKey(draft.Field))
            {
                // Typing went on while the draft was deferred: keep the newest text.
                _hstDeferredDrafts[draft.Field] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                     && HandStampStepPending(edit, HandStampValues()))
            {
                // An applied, error-free field whose step is still pending is parked instead of
                // entering the edit, so it does not race the step in progress.
                _hstDeferredDrafts[draft.Field] = draft.Text;
                DeferHandStampDraftAsync(edit, draft.Field);
            }
            else
            {
                // The draft enters the edit directly; any waiting settle delay is cancelled, so no
                // build starts from the text that came before it.
                edit.ChangeDraft(draft.Field, draft.Text);
                _hstDelay?.Cancel();
                if (_hstPanel is not null)
                {
                    _hstPanel.IsBuilding = false;
                }
                ShowHandStampLastValidForRawInput(edit);
            }
        }
        else if (!_hstDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            // Only a withdrawn draft that was not parked and that carried an error is resolved
            // here; a parked one is simply dropped from the parked set.
            edit.ResolveDraft(draft.Field);
            // If the values now match the committed parameters the committed result is restored
            // and no build is needed; otherwise a delayed build is scheduled.
            if (!RestoreCommittedIfUnchanged(edit, HandStampValues(), edit.Committed?.Parameters))
            {
                ScheduleHandStampBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshObjectTree();
    }

    // Drops a diagnostic preview that no longer matches the draft and refreshes the viewport.
    private void ShowHandStampLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // A late call for an edit that has since been replaced does nothing.
        if (!ReferenceEquals(edit, _hstEdit))
        {
            return;
        }
        if (_hstDiagnostic is not null)
        {
            _hstDiagnostic = null;
            NormalizeHandStampView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    // An edit without draft errors that still waits for a result gets its build started before
    // the edit ends.
    private void HandStampEditEnded(object sender, EventArgs args)
    {
        if (_hstEdit is not { } edit)
        {
            return;
        }
        if (edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            // Started without awaiting; EndEdit below runs at once, without waiting for the build.
            RebuildHandStampAsync();
        }
        edit.EndEdit();
    }

    // Each change restarts a short settle delay, so several quick edits lead to a single build.
    private void ScheduleHandStampBuild()
    {
        // The previous delay is cancelled before it is disposed, so its pending build ends in the
        // filtered catch in DelayedHandStampBuildAsync instead of running.
        _hstDelay?.Cancel();
        _hstDelay?.Dispose();
        _hstDelay = new CancellationTokenSource();
        _hstPanel?.RefreshResolution();
        if (_hstPanel is not null)
        {
            // An invalid resolution shows that the conflict was kept instead of the waiting
            // status.
            _hstPanel.SetStatusResource(
                _hstPanel.Resolution.IsValid ? "Design.HandStamp.Host.Waiting" : "Template.Host.ConflictKept");
        }
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        // Started without awaiting; cancellation is handled inside.
        DelayedHandStampBuildAsync(_hstDelay.Token);
    }

    private async Task DelayedHandStampBuildAsync(CancellationToken token)
    {
        try
        {
            // 400 ms settle delay. For example, three edits 100 ms apart lead to one build, 400 ms
            // after the last edit.
            await Task.Delay(400, token);
            await RebuildHandStampAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    // True when an applied, error-free edit has a committed result whose input differs from the
    // prior input and that prior input does not evaluate to an invalid model.
    private bool NeedsHandStampPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
        {
            return false;
        }
        if (HandStampSameInput(prior, committed))
        {
            return false;
        }
        var model = HandStampCurrentModel(prior);
        // A prior input with no model counts as needing a commit; only a model known to be invalid
        // blocks it.
        return model is null || model.IsValid;
    }

    private static bool HandStampSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
    {
        // The input is compared in canonical form, so two value sets that differ only in
        // representation count as the same input.
        return HandStampParameterResolver.Canonical(values, (IReadOnlyDictionary<string, string>?)null)
            == HandStampParameterResolver.Canonical(committed.Parameters, (IReadOnlyDictionary<string, string>?)null);
    }

    // Prepares the candidate document for a result. When the session document changed while the
    // preparation ran, it is tried again, up to three more times.
    private async Task<(CadDocument Source, CadDocument Prepared)> PrepareHandStampCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        var attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                // Source is read before preparing, so a document swap during the await can be
                // detected afterwards.
                var prepared = await _session.PreparePartSetAsync(result, token, true);
                // Once attempt reaches 3 the result is returned even if the document changed. That
                // makes at most four preparations in all.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, prepared);
                }
            }
            catch (InvalidOperationException) when (
                !ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
            attempt++;
        }
    }

    private async Task ReanchorHandStampPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_hstResult is not { } result || _hstCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            var (source, prepared) = await PrepareHandStampCandidateAsync(result, CancellationToken.None);
            // The preparation is discarded if, during the await, the edit was replaced or applied,
            // the document changed, or a newer result arrived.
            if (!ReferenceEquals(edit, _hstEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _hstResult))
            {
                return;
            }
            _hstCandidate = prepared;
            _session.ShowPartSetPreview(result, prepared);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(edit, _hstEdit))
            {
                _hstPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    private async Task ApplyHandStampAfterLifecycleAsync()
    {
        // The edit and its usable result are checked again after the gate, because the gate awaits
        // and the state may have changed meanwhile.
        if (_hstEdit is not { } edit
            || !await PassHandStampLifecycleGateAsync(CadTexts["Design.HandStamp.Target.Apply"])
            || !ReferenceEquals(edit, _hstEdit) || !edit.CanUseCurrentResult)
        {
            return;
        }
        ApplyHandStamp();
    }

    private void ApplyHandStamp()
    {
        if (_hstCandidate is null || _hstTicket is null || _hstEdit is null)
        {
            return;
        }
        var result = _hstEdit.RequireCurrentResult(false);
        // The call passes three arguments against a four-parameter signature.
        CommitHandStamp(result, _hstCandidate, _hstTicket, null);
        // The panel is assumed present whenever a candidate and a ticket exist.
        _hstPanel!.IsApplied = true;
        _hstEdit.EndEdit();

        // Keeps the focused member selected after Apply, falling back to the first output.
        var focusedBodyId = result.Output(_hstFocusRole)?.ItemId ?? result.Outputs[0].ItemId;
        SelectDesignItems([focusedBodyId]);
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshViewportDimensions();
    }

    private void CommitHandStamp(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // _hstCommitting is set for the duration of the commit, and the observed document is
        // recorded even if the commit throws.
        _hstCommitting = true;
        try
        {
            // A changed switch field, generator version or id.log value commits under a new edit
            // identity; otherwise the ticket's identity is kept.
            var styleChanged = previous is not null
                && HandStampSwitchFields.Any(
                    k => !Equals(previous.Parameters.GetValueOrDefault(k), result.Parameters.GetValueOrDefault(k)));
            // The identity check is skipped on a first commit, when there is no previous result.
            var identityChanged = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            _session.CommitPartSet(
                result,
                document,
                styleChanged ? Guid.NewGuid()
                    : identityChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _hstEdit?.CanUseCurrentResult == true);
            _hstEdit!.ConfirmCommitted(result);
            _hstResultVersion = result.ResultVersion;
            // A first commit, with no previous result, leaves no members note.
            _hstMembersNote = previous is null ? null : HandStampMembersNote(previous, result);
        }
        finally
        {
            _hstObservedDocument = _session.Document;
            _hstCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    // Describes, one localized sentence per member, how the outputs of a rebuild differ from the
    // previous result: added, changed geometry, new revision only, or retired. The texts are
    // produced lazily so the note follows the current culture.
    // Geometry fingerprints are compared when both sides have one; otherwise the mesh
    // fingerprints are.
    internal static Func<string>? HandStampMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        var settled = HandStampParameterResolver.Split(after.Parameters);
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            var role = HandStampRoleName(output.Role, settled);
            // A missing revision counts as 1 on both sides. So a member at revision 2 with
            // unchanged geometry, against a prior one with no revision, reports only a new
            // revision.
            var revision = output.Revision ?? 1;
            if (old is null)
            {
                parts.Add(() => UiTexts.Format("Design.HandStamp.Host.Member.Added", role, revision));
                continue;
            }
            var oldFp = old.GeometryFingerprint;
            var fp = output.GeometryFingerprint;
            if (!(oldFp is not null && fp is not null
                    ? oldFp == fp
                    : old.MeshFingerprint == output.MeshFingerprint))
            {
                parts.Add(() => UiTexts.Format("Design.HandStamp.Host.Member.Changed", role, revision));
            }
            else if (revision > (old.Revision ?? 1))
            {
                parts.Add(() => UiTexts.Format("Design.HandStamp.Host.Member.IdentityOnly", role, revision));
            }
        }
        // Roles present before and absent now are reported as retired, using names resolved from
        // the earlier parameters.
        foreach (var old in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var role = HandStampRoleName(old.Role, HandStampParameterResolver.Split(before.Parameters));
            parts.Add(() => UiTexts.Format("Design.HandStamp.Host.Member.Retired", role));
        }
        // A rebuild with no member changes still reports the result version.
        var version = after.ResultVersion;
        return () => parts.Count > 0
            ? string.Join(UiTexts["Design.HandStamp.Arg.ClauseSeparator"], parts.Select(p => p()))
            : UiTexts.Format("Design.HandStamp.Host.Member.Same", version);
    }

    // Drops every queued step and deferred draft; the panel discards the abandoned drafts.
    private void DropHandStampPendingSteps()
    {
        // Bumping the generation lets queued work that is still running see that it was
        // superseded.
        _hstQueueGeneration++;
        _hstQueuedSteps.Clear();
        _hstStepQueue = null;
        _hstLastStepStructural = false;
        var abandoned = _hstDeferredDrafts.Keys.ToArray();
        _hstDeferredDrafts.Clear();
        if (abandoned.Length > 0 && _hstPanel is { } panel)
        {
            // Set while drafts are discarded, so that the panel's resulting draft events are
            // ignored by HandStampDraftChanged.
            _hstUpdating = true;
            try
            {
                foreach (var field in abandoned)
                {
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _hstUpdating = false;
            }
        }
    }

    // Resets the edit to the committed result, discarding the candidate, pending steps and the
    // 2D session.
    public void RevertHandStampToCommitted()
    {
        if (_hstEdit?.Committed is not { } committed || _hstPanel is null)
        {
            return;
        }
        DropHandStampPendingSteps();
        EndHandStamp2DSession();

        ReloadHandStampFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
        RefreshHandStampSavedState();
    }

    // Cancel reverts to the committed result; with nothing committed the edit closes.
    private void DiscardHandStampDraft()
    {
        if (_hstEdit?.Committed is not null)
        {
            RevertHandStampToCommitted();
        }
        else
        {
            CloseHandStamp();
        }
    }

    // Rebuilds the panel and the edit session from the given instance: fields, parameters and
    // output ids take its values, and every pending candidate or failure is cleared.
    private void ReloadHandStampFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_hstEdit is not { } taken || _hstPanel is not { } reloaded)
        {
            return;
        }
        _hstDelay?.Cancel();
        // The session is invalidated before the new values are loaded, so results still in flight
        // from the old input are not accepted.
        taken.Invalidate();
        InvalidateHandStampImport();
        LoadHandStampResources(instance, true);
        SetHandStampValues(instance.Parameters);
        _hstUpdating = true;
        try
        {
            foreach (var field in taken.DraftErrors.Keys.ToArray())
            {
                taken.ResolveDraft(field);
                reloaded.DiscardDraft(field);
            }
        }
        finally
        {
            _hstUpdating = false;
        }
        // A build of the instance's own input is begun and accepted at once, so the session holds
        // the instance as current and committed without rebuilding it.
        var (reloadedTicket, _) = taken.BeginBuild(instance.InputFingerprint);
        taken.TryAccept(reloadedTicket, instance, true, new TemplateResultCapabilities(true, true));
        taken.ConfirmCommitted(instance);

        _hstResult = instance;
        _hstResultVersion = instance.ResultVersion;
        _hstItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focused role is gone from the outputs, focus falls back to "body".
        if (!_hstItemIds.ContainsKey(_hstFocusRole))
        {
            _hstFocusRole = "body";
            OnPropertyChanged(nameof(HandStampFocusRole));
        }
        _hstCandidate = null;
        _hstTicket = null;
        _hstBlocked = null;
        _hstFailure = null;
        _hstDiagnostic = null;
        _hstAwait = null;
        // The prior input is captured after the values are set, so it matches the reloaded
        // instance.
        _hstPriorInput = HandStampValues();
        NormalizeHandStampView();

        reloaded.IsApplied = true;
        reloaded.IsBuilding = false;
        reloaded.ShowDiscardDraft = false;
        reloaded.SetStatusResource(statusResourceKey, instance.ResultVersion);
        reloaded.RefreshResolution();
        reloaded.ClearGenerationIssues();
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshViewportDimensions();
    }

    // Why the given instance's edit is not ready: a pending import, unsaved 2D content, or no
    // output. Null when it is ready or not the one being edited.
    private string? HandStampReadinessReason(Guid instanceId)
    {
        if (_hstEdit is not { } edit
            || edit.InstanceId != instanceId)
        {
            return null;
        }
        if (IsHandStampImportPending)
        {
            return CadTexts.Format("Design.HandStamp.Host.ImportPendingReason", _hstName);
        }
        if (HandStamp2DHasContent)
        {
            return CadTexts.Format("Design.HandStamp.Host.Edit2DPendingReason", _hstName);
        }
        if (!edit.CanOutput)
        {
            return CadTexts.Format("Template.Host.NotReadyReason", _hstName);
        }
        return null;
    }

    // Returns true only when the history action may run.
    private async Task<bool> ConfirmHandStampDraftBeforeHistoryAsync(bool undo)
    {
        if (_hstEdit is { IsApplied: true, CanOutput: false } edit
            && edit.Committed is { } committed && _hstPanel is not null)
        {
            var choice = await AskTemplateHistoryDraftAsync(
                "Design.HandStamp.PendingTitle", _hstName, committed.ResultVersion, undo);
            // Any choice other than discarding, or an edit swapped while the dialog was open,
            // cancels the history action.
            if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _hstEdit))
            {
                return false;
            }
            RevertHandStampToCommitted();
        }
        return true;
    }

    // Creates a copy of the committed instance and opens it for editing.
    private async Task DuplicateHandStampAsync()
    {
        if (_hstEdit is not { CanOutput: true } || _hstEdit.Committed is not { } source)
        {
            return;
        }
        if (!await PassHandStampLifecycleGateAsync(CadTexts["Design.HandStamp.Target.Copy"])
            || _hstEdit is not { CanOutput: true })
        {
            return;
        }
        try
        {
            var copy = await _session.CopyPartSetAsync(
                source.InstanceId, _session.NextPartSetName(CadTexts["Design.HandStamp.DefaultName"]));
            await EditHandStampAsync(copy, _hstFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.HandStamp.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _hstPanel?.SetFailureStatus(ex, false);
        }
    }

    // Waits for the queued steps, passes the lifecycle gate, builds if no current result is
    // usable, confirms a pending migration, applies if needed and closes the edit with a note.
    private async Task FinishHandStampAsync()
    {
        if (_hstEdit is not { } edit || _hstPanel is not { } panel)
        {
            return;
        }
        // The loop repeats because new steps may be queued while an earlier one is awaited.
        while (_hstStepQueue is { IsCompleted: false } settle)
        {
            await settle;
            if (!ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(panel, _hstPanel))
            {
                return;
            }
        }
        if (!await PassHandStampLifecycleGateAsync(
                CadTexts[edit.IsApplied ? "Design.HandStamp.Target.Finish" : "Template.Settings.ApplyEnd"])
            || !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(panel, _hstPanel))
        {
            return;
        }
        // A remaining draft error stops the finish, and the panel is pointed at the first such
        // error.
        if (edit.DraftErrors.Count > 0)
        {
            HandStampLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The request number, compared with the edit's revision, detects a second finish or a new
        // edit that started during the rebuild.
        var request = ++_hstFinishRequest;
        var revision = edit.Revision;
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildHandStampAsync();
            }
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        if (request != _hstFinishRequest || !ReferenceEquals(edit, _hstEdit) || edit.Revision != revision)
        {
            return;
        }
        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        if (HandStamp2DHasContent)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Host.Edit2DChangedDuringFinish"]);
            return;
        }
        // Migration is confirmed only when the awaiting instance is the candidate itself.
        if (edit.IsApplied && _hstAwait is { } awaiting
            && ReferenceEquals(edit.Candidate, awaiting.Instance))
        {
            if (!await ConfirmHandStampMigrationAsync("edit", awaiting.Parameters)
                || !ReferenceEquals(edit, _hstEdit) || !edit.CanOutput)
            {
                return;
            }
        }
        if (!edit.IsApplied)
        {
            ApplyHandStamp();
        }
        if (edit.CanOutput)
        {
            // The note is read before closing the edit.
            var note = _hstMembersNote;
            // This check also runs before closing, because it needs the committed instance.
            var unused = edit.Committed is { } closing && HandStampNeedsMigration(HandStampIdentityOf(closing));
            CloseHandStamp();
            if (unused)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.HandStamp.Identity.UnchangedPending"));
            }
            else if (note is not null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
            }
        }
    }

    // Points the panel at the error of a field; a settings field's suffixed form is mapped back
    // to its base field first.
    private void HandStampLocate(string field)
    {
        field = HandStampTemplateDefinition.BaseOf(field);
        if (_hstPanel is not { } panel || !panel.Fields.ContainsKey(field))
        {
            return;
        }
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshHandStampPanel();
    }

    // Passes the 2D gate first, then points the panel at the field.
    private async Task CorrectHandStampLocateAsync(string field)
    {
        if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Locate"]))
        {
            return;
        }
        HandStampLocate(field);
    }
}
