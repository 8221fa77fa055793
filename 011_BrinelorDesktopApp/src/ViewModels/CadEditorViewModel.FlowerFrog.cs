/*
 * Runs the flower-frog template editing session inside the CAD editor view model: reverting drafts
 * to the last committed instance, duplicating, finishing, applying text-encoded corrections,
 * closing, recomputing output eligibility and following document changes. State is shared through
 * the _ffg fields: the edit object, the settings panel, the step queue, deferred drafts and
 * counters such as _ffgFinishRequest and _ffgConfirmSerial. Async methods snapshot the edit, panel
 * or counter before awaiting and compare afterwards, so they stop if the session was closed or
 * replaced meanwhile. Most recovery paths end in ReloadFlowerFrogFrom, which rebuilds state from a
 * committed instance, or in CloseFlowerFrog, which tears everything down.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Throws away queued steps and deferred drafts without touching the committed instance; the
    /// panel's copies of the deferred drafts are discarded too.
    /// </summary>
    private void DropFlowerFrogPendingSteps()
    {
        _ffgQueueGeneration++;
        _ffgQueuedSteps.Clear();
        _ffgStepQueue = null;
        _ffgLastStepStructural = false;
        // Keys are copied before Clear, otherwise the panel could not be told which drafts to
        // discard.
        var paths = _ffgDeferredDrafts.Keys.ToArray();
        _ffgDeferredDrafts.Clear();
        // Without a panel only the dictionary is cleared; there is no visible draft to remove.
        if (paths.Length == 0 || _ffgPanel is not { } panel) return;
        // _ffgUpdating is set only around the panel calls and reset in finally even if a discard
        // throws.
        _ffgUpdating = true;
        try { foreach (var path in paths) panel.DiscardDraft(path); }
        finally { _ffgUpdating = false; }
    }
    /// <summary>
    /// Needs both a committed instance and an open panel; pending steps are dropped first so they
    /// are not applied on top of the reloaded values.
    /// </summary>
    public void RevertFlowerFrogToCommitted()
    {
        if (_ffgEdit?.Committed is not { } committed || _ffgPanel is null) return;
        DropFlowerFrogPendingSteps();
        ReloadFlowerFrogFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }
    private void DiscardFlowerFrogDraft()
    {
        // With nothing committed there is no state to return to, so the editor closes instead.
        if (_ffgEdit?.Committed is not null) RevertFlowerFrogToCommitted();
        else CloseFlowerFrog();
    }
    /// <summary>
    /// Resets the edit so the given instance becomes both its current result and its committed one.
    /// The order matters: values are set, draft errors are resolved, and only then is the build
    /// ticket opened and accepted.
    /// </summary>
    private void ReloadFlowerFrogFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_ffgEdit is not { } edit || _ffgPanel is not { } panel) return;
        _ffgDelay?.Cancel();
        edit.Invalidate();
        SetFlowerFrogValues(instance.Parameters);
        _ffgUpdating = true;
        // Every outstanding draft error is resolved on the edit and discarded in the panel, since
        // the loaded parameters replace whatever the drafts held.
        try { foreach (var path in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(path); panel.DiscardDraft(path); } }
        finally { _ffgUpdating = false; }
        // A ticket is opened for the instance's own input fingerprint and satisfied with that same
        // instance.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _ffgResult = instance;
        _ffgResultVersion = instance.ResultVersion;
        // Maps each output role to its item id with ordinal keys; ToDictionary throws if two
        // outputs share a role.
        _ffgItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focused role, say "lid", is not among the reloaded outputs, focus falls back to
        // "body" and the binding is notified.
        if (!_ffgItemIds.ContainsKey(_ffgFocusRole)) { _ffgFocusRole = "body"; OnPropertyChanged(nameof(FlowerFrogFocusRole)); }
        _ffgCandidate = null; _ffgTicket = null; _ffgBlocked = null; _ffgFailure = null;
        _ffgDiagnostic = null; _ffgAwait = null;
        // Taken after SetFlowerFrogValues, so the prior-input snapshot equals the reloaded
        // parameters.
        _ffgPriorInput = FlowerFrogValues();
        NormalizeFlowerFrogView(instance);
        panel.IsApplied = true; panel.IsBuilding = false; panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution(); panel.ClearGenerationIssues(); UpdateFlowerFrogEligibility();
        RefreshFlowerFrogPanel(); RefreshViewportDimensions();
    }
    /// <summary>
    /// Gives a message only for the instance being edited and only while it cannot output; any
    /// other id yields null.
    /// </summary>
    private string? FlowerFrogReadinessReason(Guid instanceId)
        => _ffgEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _ffgName) : null;
    /// <summary>
    /// Returns true to let undo or redo proceed. It asks only when the edit is applied, cannot
    /// output and has a committed instance.
    /// </summary>
    private async Task<bool> ConfirmFlowerFrogDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _ffgEdit;
        if (edit is not { IsApplied: true, CanOutput: false } ||
            edit.Committed is not { } committed || _ffgPanel is null) return true;
        var action = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.FlowerFrog",
            _ffgName, committed.ResultVersion, undo);
        // Any answer other than a discard, or an edit closed or replaced while the dialog was
        // open, blocks the history step.
        if (action is not ("discard-undo" or "discard-redo") || edit != _ffgEdit) return false;
        RevertFlowerFrogToCommitted();
        return true;
    }
    private async Task DuplicateFlowerFrogAsync()
    {
        // Only a committed, outputtable instance is copied, under the next free name built from
        // the default template name.
        if (_ffgEdit is not { CanOutput: true } || _ffgEdit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.FlowerFrog"]));
            // The copy replaces the current session in the editor and keeps the focused role.
            await EditFlowerFrogAsync(copy, _ffgFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("FlowerFrog.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are shown on the panel; others propagate to the
            // caller.
            _ffgPanel?.SetFailureStatus(ex);
        }
    }
    private async Task FinishFlowerFrogAsync()
    {
        if (_ffgEdit is not { } edit || _ffgPanel is not { } vm) return;
        // _ffgStepQueue is re-read after each await, so a queue started while waiting is awaited
        // as well.
        while (_ffgStepQueue is { IsCompleted: false } q)
        {
            await q;
            if (edit != _ffgEdit || vm != _ffgPanel) return;
        }
        // Draft errors stop finishing; the first one is located in the panel instead.
        if (edit.DraftErrors.Count != 0) { FlowerFrogLocate(edit.DraftErrors.Keys.First()); return; }
        // CloseFlowerFrog also increments this counter, so a close or a newer finish during the
        // rebuild makes this request stale.
        var request = ++_ffgFinishRequest;
        var revision = edit.Revision;
        // The panel's error-location mode covers only the rebuild and is cancelled in finally.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildFlowerFrogAsync(null, null);
        }
        finally { vm.CancelErrorLocation(); }
        // A different request, edit or revision after the rebuild means the result no longer
        // matches what the user asked to finish.
        if (request != _ffgFinishRequest || edit != _ffgEdit || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // When an applied edit awaits a migration for the same candidate, a declined confirmation,
        // a replaced edit or loss of output ends the method.
        if (edit.IsApplied && _ffgAwait is { } pending && edit.Candidate == pending.Candidate &&
            (!await ConfirmFlowerFrogMigrationAsync("edit", pending.Draft, false) || edit != _ffgEdit || !edit.CanOutput)) return;
        if (!edit.IsApplied) ApplyFlowerFrog();
        if (edit.CanOutput)
        {
            // The note and the migration check are read before CloseFlowerFrog, which clears
            // _ffgMembersNote and disposes the edit.
            var note = _ffgMembersNote;
            var committed = edit.Committed;
            var migrationPending = committed is not null && FlowerFrogNeedsMigration(FlowerFrogIdentityOf(committed));
            CloseFlowerFrog();
            if (migrationPending) SetCadDisplayStatus(DesktopDisplayMessage.Resource("FlowerFrog.Identity.UnchangedPending"));
            else if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
        }
    }
    private void FlowerFrogLocate(string field)
    {
        // Paths are reduced to their base field; unknown fields are ignored.
        field = FlowerFrogTemplateDefinition.BaseOf(field);
        if (_ffgPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        vm.RefreshResolution(); vm.LocateError(field); RefreshFlowerFrogPanel();
    }
    /// <summary>
    /// Applies a correction action to the current values and records it as one step, keeping the
    /// pre-click values for that step.
    /// </summary>
    private void CorrectFlowerFrog(string action)
    {
        if (action is null || _ffgPanel is not { } panel || _ffgEdit is not { } edit) return;
        try
        {
            var clickBefore = FlowerFrogValues();
            var corrected = FlowerFrogCorrect(clickBefore, action);
            // A key counts as changed when its corrected value differs from the old one, with a
            // missing old value read as null.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _ffgUpdating = true;
            try
            {
                // Only base groups that both changed and carry a draft error have that draft
                // resolved and discarded.
                foreach (var group in changed.Select(FlowerFrogTemplateDefinition.BaseOf).Distinct()
                                             .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(group); panel.DiscardDraft(group);
                }
            }
            finally { _ffgUpdating = false; }
            SetFlowerFrogValues(corrected);
            FlowerFrogStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or NotSupportedException)
        {
            panel.SetFailureStatus(ex);
        }
    }
    /// <summary>
    /// Parses "set:key=value;key=value" against existing values and returns a new dictionary; the
    /// input is not modified. For example "set:width=12.5;mode=round" turns a number width into
    /// 12.5 and an enum mode into "round".
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> FlowerFrogCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // The prefix is case-sensitive; "Set:" is rejected.
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未知的修正动作。");
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Empty segments are skipped, so "set:" or "set:;" returns an unchanged copy.
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only lets a value itself contain '='.
            var parts = assignment.Split('=', 2);
            // Each key must already exist; the existing value decides how the text is parsed.
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var current)) throw new FormatException("修正动作格式无效。");
            // Numbers use invariant culture, so "12.5" parses and "12,5" does not. A boolean is
            // true only for exactly "true"; "True" or "1" gives false.
            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == bool.TrueString.ToLowerInvariant()),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Assigning an optional parameter also switches on its companion set flag.
            if (FlowerFrogTemplateDefinition.IsOptional(parts[0]))
                corrected[FlowerFrogTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
        }
        return corrected;
    }
    private void CloseFlowerFrog()
    {
        // Closing runs in a fixed order: counters and cancellation first, then disposal of the
        // edit and panel, then state reset and notifications.
        if (_ffgEdit is not null) _session.ForgetAutomaticTemplateName(_ffgEdit.InstanceId);
        // Advancing the request counter makes any running FinishFlowerFrogAsync stop at its
        // staleness check.
        _ffgFinishRequest++;
        _ffgFailure = null; _ffgQueuedSteps.Clear();
        _ffgStepQueue = null; _ffgDeferredDrafts.Clear(); _ffgLastStepStructural = false;
        _ffgDelay?.Cancel(); _ffgDelay?.Dispose(); _ffgDelay = null;
        _ffgEvalCancel?.Cancel(); _ffgEvalCancel = null; _ffgEvalKey = null;
        _ffgFixCancel?.Cancel(); _ffgFixCancel = null;
        // The serial is advanced and a dialog is cancelled only while its confirmation task is
        // still running.
        ++_ffgConfirmSerial; _ffgConfirming = false;
        if (_ffgConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _ffgConfirmTask = null;
        _ffgEdit?.Dispose(); _ffgEdit = null;
        if (_ffgPanel is not null)
        {
            // Handlers are detached before the panel is disposed.
            _ffgPanel.FieldChanged -= FlowerFrogFieldChanged;
            _ffgPanel.DraftChanged -= FlowerFrogDraftChanged;
            _ffgPanel.EditEnded -= FlowerFrogEditEnded;
            _ffgPanel.PropertyChanged -= FlowerFrogPanelPropertyChanged;
            _ffgPanel.Dispose();
        }
        // This comparison must happen before _ffgPanel is set to null on the next line.
        if (ReferenceEquals(TemplateSettings, _ffgPanel)) TemplateSettings = null;
        _ffgPanel = null; _ffgCandidate = null; _ffgTicket = null;
        _ffgResult = null; _ffgPriorInput = null; _ffgMembersNote = null;
        _ffgLastModel = null; _ffgFixes = null; _ffgDiagnostic = null; _ffgAwait = null;
        ResetFlowerFrogView();
        _session.TemplateOutputEligibility = null; _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsFlowerFrogOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }
    /// <summary>
    /// Recomputes what output is allowed while a flower-frog edit exists, then raises the dependent
    /// property notifications.
    /// </summary>
    private void UpdateFlowerFrogEligibility()
    {
        // A missing edit gives null here, not false, so this block runs only for an edit that
        // cannot output.
        if (_ffgEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            // The nameplate output token is cancelled and replaced with a fresh one.
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var otherTarget = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    // If the preview's items pass the draft check, the preview stays valid; with
                    // no items or a thrown check it is marked stale.
                    try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet()); otherTarget = false; }
                    catch (InvalidOperationException) { }
                }
                if (otherTarget) { MarkCadOutputStale(); CanConfirmCadOutputPreview = false; }
            }
        }
        if (_ffgPanel is { } vm && _ffgEdit is { } edit)
        {
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            var completionAllowed = vm.CanFinishAfterBuild(edit);
            // Finishing is enabled when the current result is usable or the panel allows finishing
            // after a build.
            vm.CanFinish = vm.CanApply || completionAllowed;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsFlowerFrogOpen));
    }
    /// <summary>
    /// Explains why an item is blocked from output, or returns null when it is not blocked or does
    /// not belong to this session.
    /// </summary>
    private TemplateOutputBlock? FlowerFrogOutputBlock(Guid itemId)
    {
        if (_ffgEdit is not { CanOutput: false } edit || _ffgPanel is null) return null;
        var committed = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (committed is null || (!committed.Outputs.Any(o => o.ItemId == itemId) && !_ffgItemIds.ContainsValue(itemId))) return null;
        var label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _ffgName;
        string detail; var actionable = false;
        var draftErrors = edit.DraftErrors.ToArray();
        // Causes are chosen in order: no saved instance, draft errors, an invalid build failure,
        // then building or not yet generated. It is actionable when there is a field to jump to.
        if (edit.Committed is null || committed is null)
            detail = CadTexts["FlowerFrog.Host.OutputNoSaved"];
        else if (draftErrors.Length != 0)
        {
            detail = TemplateDraftCauses(_ffgPanel, draftErrors);
            actionable = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _ffgFailure is (var field, var reason, _))
        {
            detail = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format(
                "Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_ffgPanel, field), TemplateTrimSentence(reason())));
            actionable = field is not null;
        }
        else detail = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, label, "FlowerFrog", edit.Committed?.ResultVersion, detail, detail, actionable);
    }
    /// <summary>
    /// Returns true for any item of this session, even when there is no draft error or failure
    /// place to show.
    /// </summary>
    private bool LocateFlowerFrogOutputProblem(Guid itemId)
    {
        if (_ffgEdit is not { } edit || _ffgPanel is null || !_ffgItemIds.ContainsValue(itemId)) return false;
        var path = edit.DraftErrors.Keys.FirstOrDefault() ??
            (edit.State == TemplateEditState.Invalid ? _ffgFailure?.PlaceId : null);
        if (path is not null) FlowerFrogLocate(path);
        return true;
    }
    /// <summary>
    /// Keeps the editor consistent after the session's document changes.
    /// </summary>
    private void SynchronizeFlowerFrogSession()
    {
        if (_ffgCommitting || _ffgEdit is not { } edit || _ffgPanel is null) return;
        var document = _session.Document;
        // Another project means the edit no longer applies, so the editor closes.
        if (document.ProjectId != edit.ProjectId) { CloseFlowerFrog(); return; }
        if (ReferenceEquals(document, _ffgObservedDocument)) return;
        var previous = _ffgObservedDocument;
        _ffgObservedDocument = document;
        // When the objects, procedural data and items collections are the same references, only
        // viewport dimensions are refreshed.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects) &&
            ReferenceEquals(previous.Procedural, document.Procedural) &&
            ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var anchor = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (!edit.IsApplied)
        {
            // An unapplied preview whose instance vanished is reanchored; the call is not awaited.
            if (anchor is null) ReanchorFlowerFrogPreviewAsync(edit);
            return;
        }
        if (anchor is null)
        {
            // Read before closing, which disposes the edit; it chooses between the removed and
            // removed-with-pending-changes messages.
            var committedAway = edit.CanOutput;
            CloseFlowerFrog();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(committedAway ? CadTexts["FlowerFrog.Host.Removed"]
                : CadTexts["FlowerFrog.Host.RemovedPending"]));
            return;
        }
        var committed = edit.Committed;
        // An anchor with the same fingerprint and result version as the committed instance needs
        // only a refresh.
        if (committed is not null && anchor.InputFingerprint == committed.InputFingerprint &&
            anchor.ResultVersion == committed.ResultVersion)
        { UpdateFlowerFrogEligibility(); RefreshFlowerFrogPanel(); RefreshViewportDimensions(); }
        else
        {
            // Taken before the drop and reload, which reset the edit to the anchor; it decides
            // whether the status says a draft was dropped.
            var discardedDraft = !edit.CanOutput;
            DropFlowerFrogPendingSteps();
            ReloadFlowerFrogFrom(anchor, discardedDraft ? "FlowerFrog.Host.SyncedDraftDropped" : "Template.Host.Synced");
        }
    }
}
