/*
 * Drives the lidded-box template edit from a prepared preview document to a committed part set,
 * and back to the last committed state when a draft is discarded, undone or redone. A candidate
 * document is prepared against the session document and shown as a preview. ApplyLiddedBox commits
 * it through CommitLiddedBox. ReloadLiddedBoxFrom resets the edit session and the panel to a
 * committed instance. FinishLiddedBoxAsync drains queued steps and font requests, rebuilds,
 * applies and then closes. Awaits are followed by reference checks on _lidEdit, _lidPanel and the
 * session document, and counters such as _lidFinishRequest are bumped, so work that finishes after
 * the editor was replaced or closed is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Prepared document that ApplyLiddedBox commits; reload and close reset it to null.
    /// </summary>
    private CadDocument? _lidCandidate;
    /// <summary>
    /// Its EditIdentity is handed to the session when the candidate is committed; reload and close
    /// clear it.
    /// </summary>
    private TemplateBuildTicket? _lidTicket;
    /// <summary>
    /// True only while CommitLiddedBox runs the commit and its bookkeeping; the finally block
    /// resets it even if the commit throws.
    /// </summary>
    private bool _lidCommitting;
    private bool _lidConfirming;
    /// <summary>
    /// CloseLiddedBox increments this serial and clears _lidConfirming at the same time.
    /// </summary>
    private long _lidConfirmSerial;
    /// <summary>
    /// Session document as it stood right after the last commit attempt, recorded even when that
    /// commit threw.
    /// </summary>
    private CadDocument? _lidObservedDocument;
    private string? _lidBlocked;
    /// <summary>
    /// Deferred builder for the member-change note; it is set only when a commit replaces a
    /// previous instance, and FinishLiddedBoxAsync shows it after closing.
    /// </summary>
    private Func<string>? _lidMembersNote;

    /// <summary>
    /// Retries while the session document is swapped during the await. For example, if the document
    /// changes during attempts 0 and 1 and holds during attempt 2, the candidate from attempt 2 is
    /// returned. After attempt 3 the result is returned even if stale, so there are at most four
    /// prepare calls. An InvalidOperationException is swallowed only when the document changed,
    /// attempts remain and the token is not cancelled; otherwise it propagates.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareLiddedBoxCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, false);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Rebuilds the preview candidate against the current document when one is already shown.
    /// </summary>
    private async Task ReanchorLiddedBoxPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _lidResult;
        if (result is null || _lidCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PrepareLiddedBoxCandidateAsync(result, CancellationToken.None);
            // Drops the new candidate if, during the await, the edit was replaced or applied, the
            // document changed again, or a different result took over.
            if (!ReferenceEquals(edit, _lidEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _lidResult)) return;
            _lidCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // A failure is reported only to a panel whose edit is still current.
            if (ReferenceEquals(edit, _lidEdit)) _lidPanel?.SetFailureStatus(ex, true);
        }
    }

    /// <summary>
    /// Commits the shown candidate, marks the panel applied, ends the edit and selects the output
    /// whose role matches the focus role. It falls back to the first output, so an empty Outputs
    /// list would throw here.
    /// </summary>
    private void ApplyLiddedBox()
    {
        if (_lidCandidate is null || _lidTicket is null || _lidEdit is null) return;
        var result = _lidEdit.RequireCurrentResult(false);
        CommitLiddedBox(result, _lidCandidate, _lidTicket, null);
        _lidPanel!.IsApplied = true;
        _lidEdit.EndEdit();
        SelectDesignItems([result.Outputs.FirstOrDefault(o => o.Role == _lidFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateLiddedBoxEligibility();
        RefreshLiddedBoxPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// The callback lets the session re-check whether the current result is still usable during the
    /// commit. The region and target are stored under the instance id and result version, so
    /// ReloadLiddedBoxFrom can restore them for that exact version. RefreshDeskPlateItemCard runs
    /// only when the commit succeeds, because it sits after the finally block.
    /// </summary>
    private void CommitLiddedBox(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        _lidCommitting = true;
        try
        {
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _lidEdit?.CanUseCurrentResult ?? false);
            _lidEdit!.ConfirmCommitted(result);
            _lidResultVersion = result.ResultVersion;
            _lidSavedOutlines = result.TextOutlines;
            _lidSavedPatterns = result.Patterns;
            _lidContexts[(result.InstanceId, result.ResultVersion)] = (_lidRegion, _lidTarget);
            _lidMembersNote = previous is null ? null : LiddedBoxMembersNote(previous, result);
        }
        finally
        {
            _lidObservedDocument = _session.Document;
            _lidCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Increments the queue generation before clearing queued steps. It then snapshots the deferred
    /// draft keys before clearing them, so the panel can still be told to discard each one.
    /// </summary>
    private void DropLiddedBoxPendingSteps()
    {
        _lidQueueGeneration++;
        _lidQueuedSteps.Clear();
        _lidStepQueue = null;
        _lidLastStepStructural = false;
        var fields = _lidDeferredDrafts.Keys.ToArray();
        _lidDeferredDrafts.Clear();
        if (fields.Length == 0 || _lidPanel is not { } vm) return;
        // _lidUpdating stays true while the panel discards drafts; finally resets it even if
        // DiscardDraft throws.
        _lidUpdating = true;
        try
        {
            foreach (var field in fields) vm.DiscardDraft(field);
        }
        finally
        {
            _lidUpdating = false;
        }
    }

    public void RevertLiddedBoxToCommitted()
    {
        // Needs both a committed instance and an open panel; otherwise nothing changes.
        if (_lidEdit?.Committed is not { } committed || _lidPanel is null) return;
        DropLiddedBoxPendingSteps();
        ReloadLiddedBoxFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void DiscardLiddedBoxDraft()
    {
        // With a committed instance the draft falls back to it; with none, the whole editor
        // closes.
        if (_lidEdit?.Committed is not null)
        {
            RevertLiddedBoxToCommitted();
            return;
        }
        CloseLiddedBox();
    }

    /// <summary>
    /// Resets the edit session and panel to the given instance. The delay is cancelled and the edit
    /// invalidated before any values change.
    /// </summary>
    private void ReloadLiddedBoxFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_lidEdit is not { } edit || _lidPanel is not { } vm) return;
        _lidDelay?.Cancel();
        edit.Invalidate();
        var shown = LiddedBoxValues();
        // Must run before SetLiddedBoxValues overwrites the shown values. A font slot is included
        // if the shown font differs from the instance's font, or if a font request is still
        // pending for it.
        var changedFonts = LiddedBoxTemplateDefinition.Targets
            .Select(t => LiddedBoxTemplateDefinition.TextId(t, "font"))
            .Where(slot => LiddedBoxParameterResolver.T(shown, slot) != LiddedBoxParameterResolver.T(instance.Parameters, slot) || _lidFontRequests.ContainsKey(slot))
            .ToArray();
        // Cleared only after changedFonts has read the pending requests.
        _lidFontRequests.Clear();
        SetLiddedBoxValues(instance.Parameters);
        // The stored reference kind is re-applied as an enum value on top of the instance
        // parameters.
        if (_lidReferences.TryGetValue(instance.InstanceId, out var refKind))
            SetLiddedBoxValues(new Dictionary<string, TemplateParameterValue> { ["refKind"] = new TemplateEnumValue(refKind) });
        _lidUpdating = true;
        try
        {
            // Walks a snapshot of the keys, so resolving drafts never enumerates the live
            // collection.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                vm.NotifyDraft(field, false, null, null);
            }
        }
        finally
        {
            _lidUpdating = false;
        }
        // Begins a build for the instance's fingerprint, accepts the instance as that build's
        // result and marks it committed. The session then treats the committed instance as its
        // current result.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _lidResult = instance;
        _lidResultVersion = instance.ResultVersion;
        _lidSavedOutlines = instance.TextOutlines;
        _lidSavedPatterns = instance.Patterns;
        // Copied into a new ordinal dictionary; when the instance has no pattern sources the
        // dictionary is empty.
        _lidPatternSources = instance.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var output in instance.Outputs)
        {
            _lidItemIds[output.Role] = output.ItemId;
            _lidMemberNames[output.Role] = output.Name;
        }
        _lidCandidate = null;
        _lidTicket = null;
        _lidBlocked = null;
        _lidFailure = null;
        // Read after the values were set, so it reflects the instance's parameters plus the
        // reference kind.
        _lidPriorInput = LiddedBoxValues();
        // Region and target are restored only if a commit recorded them for this exact id and
        // version; otherwise the current ones stay.
        if (_lidContexts.TryGetValue((instance.InstanceId, instance.ResultVersion), out var context))
            (_lidRegion, _lidTarget) = context;
        KeepLiddedBoxContext(_lidPriorInput);
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, [instance.ResultVersion]);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        // Faces for changed slots are nulled before restoring starts; the restore runs without
        // being awaited.
        if (changedFonts.Length != 0)
        {
            foreach (var slot in changedFonts) _lidFaces[slot] = null;
            RefreshLiddedBoxFontFields(vm);
            _ = RestoreLiddedBoxFontsAsync(edit, instance, changedFonts);
        }
        UpdateLiddedBoxEligibility();
        RefreshLiddedBoxPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Resolves slots one after another. A face is dropped if, by the time it arrives, the edit was
    /// replaced, the panel closed, a new request started for that slot, or the shown font no longer
    /// matches the instance's.
    /// </summary>
    private async Task RestoreLiddedBoxFontsAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, CadPartSetTemplateInstance instance, IReadOnlyList<string> slots)
    {
        foreach (var slot in slots)
        {
            var face = await ResolveLiddedBoxFontAsync(instance, instance.Parameters, LiddedTargetOf(slot), CancellationToken.None);
            if (!ReferenceEquals(edit, _lidEdit) || _lidPanel is not { } vm || _lidFontRequests.ContainsKey(slot)
                || LiddedBoxParameterResolver.T(LiddedBoxValues(), slot) != LiddedBoxParameterResolver.T(instance.Parameters, slot)) continue;
            _lidFaces[slot] = face;
            RefreshLiddedBoxFontFields(vm);
            UpdateLiddedBoxEligibility();
        }
    }

    private string? LiddedBoxReadinessReason(Guid instanceId)
    {
        var edit = _lidEdit;
        // Null when there is no edit, when the edit belongs to another instance, or when output is
        // already allowed.
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return null;
        return CadTexts.Format("Template.Host.NotReadyReason", [_lidName]);
    }

    /// <summary>
    /// Returning true lets the history step proceed. The user is asked only when an applied edit
    /// cannot output and a committed instance exists. Only a discard choice, with the same edit
    /// still open, reverts and proceeds; any other answer returns false.
    /// </summary>
    private async Task<bool> ConfirmLiddedBoxDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _lidEdit;
        if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed || _lidPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.LiddedBox", _lidName, committed.ResultVersion, undo);
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _lidEdit)) return false;
        RevertLiddedBoxToCommitted();
        return true;
    }

    private async Task DuplicateLiddedBoxAsync()
    {
        // Copies only a committed instance while output is allowed; the copy gets the next free
        // default name and opens with the same focus role.
        if (_lidEdit is not { CanOutput: true } || _lidEdit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.LiddedBox"]), default);
            await EditLiddedBoxAsync(copy, _lidFocusRole, default);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("LiddedBox.Host.Copied", [copy.SuiteName]), false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _lidPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// The loop re-checks because a new step queue can replace the one just awaited. Each await is
    /// followed by a check that the edit and panel are unchanged.
    /// </summary>
    private async Task FinishLiddedBoxAsync()
    {
        var edit = _lidEdit;
        var vm = _lidPanel;
        if (edit is null || vm is null) return;
        while (_lidStepQueue is { IsCompleted: false } pending)
        {
            await pending;
            if (!ReferenceEquals(edit, _lidEdit) || !ReferenceEquals(vm, _lidPanel)) return;
        }
        if (_lidFontRequests.Count > 0)
        {
            // Item2 of each pending font request is awaited together.
            await Task.WhenAll(_lidFontRequests.Values.Select(p => p.Item2).ToArray());
            if (!ReferenceEquals(edit, _lidEdit) || !ReferenceEquals(vm, _lidPanel)) return;
        }
        if (edit.DraftErrors.Count != 0)
        {
            // The first draft error is located and finishing stops there.
            LiddedBoxLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // CloseLiddedBox and any later finish call bump _lidFinishRequest, and each edit bumps
        // Revision. So a close, a newer finish, or an edit made during the rebuild abandons this
        // one.
        var request = ++_lidFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildLiddedBoxAsync(null);
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _lidFinishRequest || !ReferenceEquals(edit, _lidEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        if (!edit.IsApplied) ApplyLiddedBox();
        if (edit.CanOutput)
        {
            // The note is captured first because CloseLiddedBox clears _lidMembersNote.
            var note = _lidMembersNote;
            CloseLiddedBox();
            if (note != null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()), false);
        }
    }

    /// <summary>
    /// Fields without a txt. or deco. prefix always count as in context; prefixed ones count only
    /// when their target is the current target.
    /// </summary>
    private bool LiddedBoxInContext(string field) =>
        (!field.StartsWith("txt.", StringComparison.Ordinal) && !field.StartsWith("deco.", StringComparison.Ordinal)) || LiddedTargetOf(field) == _lidTarget;

    private void LiddedBoxLocate(string field)
    {
        if (_lidPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        // Switches the current target to the field's target when it is a known target, so the
        // panel shows the field before locating it.
        if ((field.StartsWith("txt.", StringComparison.Ordinal) || field.StartsWith("deco.", StringComparison.Ordinal))
            && LiddedBoxTemplateDefinition.Targets.Contains(LiddedTargetOf(field)))
            _lidTarget = LiddedTargetOf(field);
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshLiddedBoxPanel();
    }

    private async Task CoverLiddedBoxFontAsync(TemplateSettingsViewModel vm)
    {
        var failedField = _lidFailure?.Field;
        // A failed txt. field decides the target; otherwise the current target is used.
        var target = failedField != null && failedField.StartsWith("txt.", StringComparison.Ordinal) ? LiddedTargetOf(failedField) : _lidTarget;
        var slot = LiddedBoxTemplateDefinition.TextId(target, "font");
        var face = await FindCoveringFontAsync(LiddedBoxParameterResolver.T(LiddedBoxValues(), LiddedBoxTemplateDefinition.TextId(target, "text")), _lidFaces.GetValueOrDefault(slot), default);
        // The result is dropped if the panel was replaced during the search.
        if (!ReferenceEquals(vm, _lidPanel)) return;
        if (face is null)
        {
            vm.SetStatusResource("Template.Font.NoCoveringFont", []);
            return;
        }
        vm.Fields[slot].SelectedFont = face;
    }

    /// <summary>
    /// Parses the field names in the action from the text after the first ':'. Entries are split on
    /// ';' and each is cut before any '='. For example, "x:part.lkOn.a=1;b" names part.lkOn.a and
    /// b, and part.lk.a is added for the lkOn entry. Correct runs first, so if it throws, the
    /// drafts stay untouched. Matching draft errors are then resolved before the corrected values
    /// are applied and the change handler runs.
    /// </summary>
    private void CorrectLiddedBox(string? action)
    {
        if (action is null || _lidPanel is not { } vm || _lidEdit is not { } edit) return;
        if (action == FontCoverCorrection)
        {
            _ = CoverLiddedBoxFontAsync(vm);
            return;
        }
        try
        {
            var corrected = LiddedBoxParameterResolver.Correct(LiddedBoxValues(), action);
            var named = action.Contains(':', StringComparison.Ordinal)
                ? action[(action.IndexOf(':') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Contains('=', StringComparison.Ordinal) ? a[..a.IndexOf('=')] : a).ToArray()
                : Array.Empty<string>();
            string[] fields =
            [
                .. named,
                .. named.Where(id => id.StartsWith("part.lkOn.", StringComparison.Ordinal))
                    .Select(id => id.Replace("part.lkOn.", "part.lk.", StringComparison.Ordinal)),
            ];
            _lidUpdating = true;
            try
            {
                foreach (var field in fields.Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    vm.NotifyDraft(field, false, null, null);
                }
            }
            finally
            {
                _lidUpdating = false;
            }
            SetLiddedBoxValues(corrected);
            LiddedBoxFieldChanged(this, "correction");
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Tears down in order. It forgets the automatic name and bumps _lidFinishRequest so a pending
    /// finish bails. It clears the queues, cancels and disposes the delay, bumps the confirm
    /// serial, and cancels the dialog if a confirmation is still running. It disposes the edit and
    /// unhooks every panel handler, including each target's font field, before disposing the panel.
    /// </summary>
    private void CloseLiddedBox()
    {
        if (_lidEdit is { } edit) _session.ForgetAutomaticTemplateName(edit.InstanceId);
        _lidFinishRequest++;
        _lidFailure = null;
        _lidQueuedSteps.Clear();
        _lidStepQueue = null;
        _lidDeferredDrafts.Clear();
        _lidLastStepStructural = false;
        _lidFontRequests.Clear();
        _lidDelay?.Cancel();
        _lidDelay?.Dispose();
        _lidDelay = null;
        _lidConfirmSerial++;
        _lidConfirming = false;
        if (_lidConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _lidConfirmTask = null;
        _lidEdit?.Dispose();
        _lidEdit = null;
        if (_lidPanel is { } vm)
        {
            vm.FieldChanged -= LiddedBoxFieldChanged;
            vm.DraftChanged -= LiddedBoxDraftChanged;
            vm.EditEnded -= LiddedBoxEditEnded;
            vm.PropertyChanged -= LiddedBoxPanelPropertyChanged;
            foreach (var target in LiddedBoxTemplateDefinition.Targets)
                vm.Fields[LiddedBoxTemplateDefinition.TextId(target, "font")].FontSelected -= LiddedBoxFontSelected;
            vm.Dispose();
        }
        // TemplateSettings is cleared only when it still shows this panel.
        if (ReferenceEquals(TemplateSettings, _lidPanel)) TemplateSettings = null;
        _lidPanel = null;
        _lidCandidate = null;
        _lidTicket = null;
        _lidResult = null;
        _lidPriorInput = null;
        _lidMembersNote = null;
        ResetLiddedBoxView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsLiddedBoxOpen));
        OnPropertyChanged(nameof(LiddedBoxFocusRole));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
    }

    private void UpdateLiddedBoxEligibility()
    {
        // False when no edit is open, so the output checks below run only for an open edit that
        // cannot output.
        if (_lidEdit?.CanOutput == false)
        {
            // The old output epoch is cancelled and replaced with a new token source.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The open output preview counts as stale unless it lists item ids that pass the
                // template draft check; a null or empty list is stale.
                var stale = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        stale = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_lidPanel is { } vm && _lidEdit is { } edit)
        {
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            var canFinishAfterBuild = vm.CanFinishAfterBuild(edit);
            // Finishing is allowed when the current result can be applied or the panel reports it
            // can finish after a build.
            vm.CanFinish = vm.CanApply || canFinishAfterBuild;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsLiddedBoxOpen));
    }
}
