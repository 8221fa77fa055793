/*
 * Runs the photo plaque template editing session inside the CAD editor view model. It builds
 * preview documents against the live session document, commits a result, reverts or discards
 * drafts, and handles finishing, duplicating and correcting the session. The _plq fields hold the
 * preview candidate, its build ticket and flags that mark programmatic changes (_plqUpdating,
 * _plqCommitting). The async methods re-check after each await that _plqEdit, _plqPanel or the
 * document are still the same objects, and stop if they were replaced. Commits go through
 * CommitPhotoPlaque, which keeps the ticket's edit identity or mints a new one and stores a
 * deferred member-change note that FinishPhotoPlaqueAsync shows after closing.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System.Globalization;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>模板态会话编辑器。它们只改变产品与控件，不改变世界单位或高层编辑契约。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Preview document built for the current result; ApplyPhotoPlaque does nothing until this and
    /// the ticket are set, and ReloadPhotoPlaqueFrom clears it.
    /// </summary>
    private CadDocument? _plqCandidate;
    private TemplateBuildTicket? _plqTicket;
    private CancellationTokenSource? _plqDelay;
    /// <summary>
    /// Advanced by DropPhotoPlaquePendingSteps so steps queued before a drop belong to an older
    /// generation than anything queued after.
    /// </summary>
    private long _plqQueueGeneration;

    /// <summary>
    /// Set while this code itself discards drafts or commits, so those changes can be told apart
    /// from user edits.
    /// </summary>
    private bool _plqUpdating, _plqCommitting;
    /// <summary>
    /// Each FinishPhotoPlaqueAsync call takes the next number; a call whose number is no longer
    /// current after its rebuild abandons the finish.
    /// </summary>
    private long _plqFinishRequest;
    /// <summary>
    /// Recorded in CommitPhotoPlaque's finally block, so it reflects the document even when the
    /// commit throws.
    /// </summary>
    private CadDocument? _plqObservedDocument;
    private string? _plqBlocked;
    /// <summary>
    /// Deferred text factory for the last commit's member changes; null after the first apply,
    /// since there is no earlier result to compare.
    /// </summary>
    private Func<string>? _plqMembersNote;

    /// <summary>
    /// True only when the applied edit is error-free, the prior inputs differ from the committed
    /// parameters, and the prior model is either absent or valid.
    /// </summary>
    private bool NeedsPhotoPlaquePriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior) =>
        edit.IsApplied && edit.DraftErrors.Count == 0 && edit.Committed is { } c &&
        !PhotoPlaqueSameInput(prior, c) &&
        (PhotoPlaqueCurrentModel(prior) is not { } current || current.IsValid);
    /// <summary>
    /// Because the counts match and every key is found with an equal value, the two parameter sets
    /// are equal as a whole, not just a subset.
    /// </summary>
    private static bool PhotoPlaqueSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count && values.All(p =>
            committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    /// <summary>Prepares the preview document for a candidate, retrying a few times while the document changes underneath.</summary>
    private async Task<(CadDocument Source, CadDocument Preview)> PreparePhotoPlaqueCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Attempts run 0 through 3, so at most four preparations; the fourth returns its preview
        // even if the document moved again.
        var attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var preview = await _session.PreparePartSetAsync(result, token, true);
                // A preview counts as anchored only if the document it was built from is still the
                // current one when preparation ends.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, preview);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) &&
                attempt < 3 && !token.IsCancellationRequested) { }
            // The exception is swallowed only when the document changed, retries remain and the
            // token is live; otherwise it propagates to the caller.
            attempt++;
        }
    }

    /// <summary>Re-anchors the preview to the document as it now stands.</summary>
    private async Task ReanchorPhotoPlaquePreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Nothing to re-anchor without a result and an existing candidate, or when the edit says
        // the current result may not be used.
        if (_plqResult is not { } result || _plqCandidate == null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, preview) = await PreparePhotoPlaqueCandidateAsync(result, default);
            // After the await the work is dropped if the session was replaced, the result was
            // already applied or superseded, or the document changed again.
            if (!ReferenceEquals(edit, _plqEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _plqResult)) return;
            _plqCandidate = preview;
            _session.ShowPartSetPreview(result, preview);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only to the session that asked, so a replaced session does not
            // show a stale error.
            if (ReferenceEquals(edit, _plqEdit)) _plqPanel?.SetFailureStatus(ex, true);
        }
    }

    private void ApplyPhotoPlaque()
    {
        if (_plqCandidate == null || _plqTicket == null || _plqEdit == null) return;
        // The first apply passes no previous result, so CommitPhotoPlaque keeps the ticket's edit
        // identity and leaves no member note.
        var result = _plqEdit.RequireCurrentResult(false);
        CommitPhotoPlaque(result, _plqCandidate, _plqTicket, null);
        _plqPanel!.IsApplied = true;
        _plqEdit.EndEdit();
        // Selects the output of the focused role, falling back to the first output when that role
        // produced nothing.
        SelectDesignItems([result.Output(_plqFocusRole!)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
        RefreshViewportDimensions();
    }

    private void CommitPhotoPlaque(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        _plqCommitting = true;
        try
        {
            // A changed choice on any dimension key, for example a size option moving from one
            // choice to another, counts as a dimension change.
            var dimension = previous != null && PhotoPlaqueParameterResolver.DimensionKeys.Any(
                k => ChoiceText(previous.Parameters, k) != ChoiceText(result.Parameters, k));
            // A different generator version or a changed "id.log" parameter also counts as a
            // geometry change.
            var geometryChanged = previous != null && (previous.GeneratorVersion != result.GeneratorVersion ||
                !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            // Either change makes the commit get a fresh Guid instead of reusing the ticket's edit
            // identity.
            var identity = dimension || geometryChanged ? Guid.NewGuid() : ticket.EditIdentity;
            // The callback lets the commit check, at the time it asks, whether the edit still
            // accepts its current result.
            _session.CommitPartSet(result, document, identity, () => _plqEdit?.CanUseCurrentResult == true);
            _plqEdit!.ConfirmCommitted(result);
            _plqResultVersion = result.ResultVersion;
            _plqMembersNote = previous == null ? null : PhotoPlaqueMembersNote(previous, result);
        }
        finally
        {
            _plqObservedDocument = _session.Document;
            _plqCommitting = false;
        }
        // Runs after the finally block, so it is skipped when the commit throws.
        RefreshDeskPlateItemCard();
    }

    internal static Func<string> PhotoPlaqueMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        const string p = "P";
        const string s = "P";
        var parts = new List<Func<string>>();
        // Roles are compared by name. A new role counts as added. A role whose fingerprints differ
        // counts as changed. A role with equal fingerprints but a higher revision counts as
        // identity-only. Equal ones add nothing.
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            var role = PhotoPlaqueRoleName(output.Role, p);
            // A missing revision is treated as 1, so an old null revision against a new revision
            // of 2 produces an identity-only entry.
            var revision = output.Revision ?? 1;
            if (old == null) parts.Add(() => UiTexts.Format("PhotoPlaque.Host.Member.Added", role, revision));
            else if (!(old.GeometryFingerprint != null && output.GeometryFingerprint != null
                ? old.GeometryFingerprint == output.GeometryFingerprint
                : old.MeshFingerprint == output.MeshFingerprint))
                parts.Add(() => UiTexts.Format("PhotoPlaque.Host.Member.Changed", role, revision));
            else if (revision > (old.Revision ?? 1))
                parts.Add(() => UiTexts.Format("PhotoPlaque.Host.Member.IdentityOnly", role, revision));
        }
        // Roles present before but absent after are reported as retired.
        foreach (var output in before.Outputs.Where(o => after.Output(o.Role) == null))
        {
            var role = PhotoPlaqueRoleName(output.Role, s);
            parts.Add(() => UiTexts.Format("PhotoPlaque.Host.Member.Retired", role));
        }
        var version = after.ResultVersion;
        // Text is formatted only when the returned function is called. Example: "panel" unchanged
        // but going from revision 1 to 2, "stand" new, and "frame" gone give three clauses joined
        // by the separator resource.
        return () => parts.Count == 0 ? UiTexts.Format("PhotoPlaque.Host.Member.Same", version)
            : string.Join(UiTexts["PhotoPlaque.Arg.ClauseSeparator"], parts.Select(p => p()));
    }

    private void DropPhotoPlaquePendingSteps()
    {
        _plqQueueGeneration++;
        _plqQueuedSteps.Clear();
        _plqStepQueue = null;
        _plqLastStepStructural = false;
        // Keys are copied before clearing so they can still be discarded on the panel afterwards.
        var drafts = _plqDeferredDrafts.Keys.ToArray();
        _plqDeferredDrafts.Clear();
        if (drafts.Length == 0 || _plqPanel is not { } vm) return;
        _plqUpdating = true;
        try { foreach (var draft in drafts) vm.DiscardDraft(draft); }
        finally { _plqUpdating = false; }
    }

    public void RevertPhotoPlaqueToCommitted()
    {
        // Without a committed result or a panel there is nothing to revert to, so the call is
        // ignored.
        if (_plqEdit?.Committed is not { } committed || _plqPanel == null) return;
        // Pending steps are dropped first, so no queued step can reapply draft values after the
        // reload.
        DropPhotoPlaquePendingSteps();
        ReloadPhotoPlaqueFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>Abandons the open session down to the committed member, or out of it when nothing was ever committed.</summary>
    private void DiscardPhotoPlaqueDraft()
    {
        if (_plqEdit?.Committed != null) RevertPhotoPlaqueToCommitted();
        else ClosePhotoPlaque();
    }

    /// <summary>Puts the plaque document and its current result back to a committed member.</summary>
    private void ReloadPhotoPlaqueFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_plqEdit is not { } edit || _plqPanel is not { } vm) return;
        // Cancels any pending delayed work before the edit is invalidated and its inputs are
        // replaced.
        _plqDelay?.Cancel();
        edit.Invalidate();
        InvalidatePhotoPlaqueImport();
        _plqImportNote = null;
        LoadPhotoPlaqueResources(instance);
        SetPhotoPlaqueValues(instance.Parameters);
        _plqUpdating = true;
        try
        {
            // Keys are copied to an array because resolving a draft changes the DraftErrors
            // collection being walked.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                vm.DiscardDraft(field);
            }
        }
        finally { _plqUpdating = false; }
        // Begins a build keyed to the instance's own input fingerprint and accepts the instance as
        // that build's result, so the edit matches the committed state without rebuilding.
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, true, new(true, true));
        edit.ConfirmCommitted(instance);
        _plqResult = instance;
        _plqResultVersion = instance.ResultVersion;
        _plqItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focused role has no output in this instance, focus falls back to "panel" and
        // bound views are notified.
        if (!_plqItemIds.ContainsKey(_plqFocusRole!))
        {
            _plqFocusRole = "panel";
            OnPropertyChanged(nameof(PhotoPlaqueFocusRole));
        }
        _plqCandidate = null;
        (_plqTicket, _plqBlocked) = (null, null);
        _plqFailure = null;
        _plqDiagnostic = null;
        _plqAwait = null;
        // Snapshots the reloaded values as the prior input for later comparisons.
        _plqPriorInput = PhotoPlaqueValues();
        NormalizePhotoPlaqueView(instance);
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
        RefreshViewportDimensions();
    }

    /// <summary>The one call beneath every capability that must not expose a half-finished draft.</summary>
    private string? PhotoPlaqueReadinessReason(Guid instanceId)
    {
        // Returns null for any other instance, so only the open session can block a capability.
        if (_plqEdit is not { } edit || edit.InstanceId != instanceId) return null;
        // Checked in order: a pending import, then a pending crop, then the edit not being able to
        // output; the first match gives the reason.
        if (PhotoPlaqueImportPending) return CadTexts.Format("PhotoPlaque.Host.ImportPendingReason", _plqName);
        if (_plqCrop != null) return CadTexts.Format("PhotoPlaque.Host.CropPendingReason", _plqName);
        return edit.CanOutput ? null : CadTexts.Format("Template.Host.NotReadyReason", _plqName);
    }

    private async Task<bool> ConfirmPhotoPlaqueDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _plqEdit;
        // Returns true so the history step proceeds when there is nothing to protect: no applied
        // committed edit, an output-ready edit, or no panel.
        if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed ||
            _plqPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.PhotoPlaque", _plqName, committed.ResultVersion, undo);
        // Only an explicit discard choice, made while the same session is still open, reverts the
        // session and lets the history step continue.
        if ((choice is not ("discard-undo" or "discard-redo")) || !ReferenceEquals(edit, _plqEdit)) return false;
        RevertPhotoPlaqueToCommitted();
        return true;
    }

    private async Task DuplicatePhotoPlaqueAsync()
    {
        if (_plqEdit is not { CanOutput: true, Committed: { } source }) return;
        // CanOutput is checked again after the import gate, because awaiting it can change the
        // session.
        if (await PassPhotoPlaqueImportGateAsync(CadTexts["PhotoPlaque.Host.Target.Copy"]) &&
            _plqEdit is { CanOutput: true })
            try
            {
                var copy = await _session.CopyPartSetAsync(source.InstanceId,
                    _session.NextPartSetName(CadTexts["Template.DefaultName.PhotoPlaque"]));
                // The copy opens for editing with the same focused role as the source.
                await EditPhotoPlaqueAsync(copy, _plqFocusRole!);
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("PhotoPlaque.Host.Copied", copy.SuiteName), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                _plqPanel?.SetFailureStatus(ex, false);
            }
    }

    private async Task FinishPhotoPlaqueAsync()
    {
        if (_plqEdit is not { } edit || _plqPanel is not { } vm) return;
        // Loops rather than awaiting once, because a new step can be queued while the previous one
        // is being awaited.
        while (_plqStepQueue is { IsCompleted: false } step && ReferenceEquals(edit, _plqEdit) &&
            ReferenceEquals(vm, _plqPanel)) await step;
        if (!ReferenceEquals(edit, _plqEdit) || !ReferenceEquals(vm, _plqPanel)) return;
        if (!await PassPhotoPlaqueImportGateAsync(CadTexts["PhotoPlaque.Host.Target.Finish"]) ||
            !ReferenceEquals(edit, _plqEdit) || !ReferenceEquals(vm, _plqPanel)) return;
        // Any draft error stops the finish and moves focus to the first failing field instead.
        if (edit.DraftErrors.Count != 0)
        {
            PhotoPlaqueLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The request number and edit revision are captured before rebuilding, so edits made
        // during the rebuild cancel this finish.
        var request = ++_plqFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildPhotoPlaqueAsync(); }
        finally { vm.CancelErrorLocation(); }
        if (request != _plqFinishRequest || !ReferenceEquals(edit, _plqEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // When the applied candidate is the build awaiting confirmation, the migration must be
        // confirmed and the session must still be able to output, or the finish stops.
        if (edit.IsApplied && _plqAwait is { } awaitedBuild && ReferenceEquals(edit.Candidate, awaitedBuild.Committed) &&
            (!await ConfirmPhotoPlaqueMigrationAsync("edit", awaitedBuild.Values, false) ||
            !ReferenceEquals(edit, _plqEdit) || !edit.CanOutput)) return;
        if (!edit.IsApplied) ApplyPhotoPlaque();
        if (edit.CanOutput)
        {
            // The member note is read before the session closes.
            var byChoice = _plqMembersNote;
            var identityChanged = edit.Committed is { } applied && PhotoPlaqueNeedsMigration(PhotoPlaqueIdentityOf(applied));
            ClosePhotoPlaque();
            // A pending identity migration takes priority over the member-change note in the
            // status bar.
            if (identityChanged) SetCadDisplayStatus(DesktopDisplayMessage.Resource("PhotoPlaque.Identity.UnchangedPending"), false);
            else if (byChoice != null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(byChoice()), false);
        }
    }

    private void PhotoPlaqueLocate(string field)
    {
        // Maps the field to its base name before looking it up on the panel.
        field = PhotoPlaqueTemplateDefinition.BaseOf(field);
        if (_plqPanel is not { } vm || !vm.Fields.ContainsKey(field)) return;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshPhotoPlaquePanel();
    }

    /// <summary>Applies a clickable diagnostic action through the same parameter resolution as UI drafts.</summary>
    private void CorrectPhotoPlaque(string? action)
    {
        if (action == null || _plqEdit is not { } edit || _plqPanel is not { } vm) return;
        try
        {
            var clickBefore = PhotoPlaqueValues();
            var corrected = PhotoPlaqueCorrect(clickBefore, action);
            // Keys whose values differ from the values before the click, with missing keys
            // compared as null.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _plqUpdating = true;
            try
            {
                // Only base fields that currently have draft errors are resolved, each once,
                // because the corrected value replaces the draft.
                foreach (var field in changed.Select(PhotoPlaqueTemplateDefinition.BaseOf).Distinct()
                    .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    vm.DiscardDraft(field);
                }
            }
            finally { _plqUpdating = false; }
            SetPhotoPlaqueValues(corrected);
            // The values from before the click are passed along with the "correction" step.
            PhotoPlaqueStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Parse and format failures from PhotoPlaqueCorrect are shown as a status on the panel
            // instead of propagating.
            vm.SetFailureStatus(ex, false);
        }
    }

    internal static Dictionary<string, TemplateParameterValue> PhotoPlaqueCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // Actions take the form "set:key=value;key=value". For example, "set:w=12.5" on a number
        // parameter w gives w = 12.5.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Empty segments, such as a trailing ';', are skipped.
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits only at the first '=', so a value may itself contain '='.
            var parts = assignment.Split('=', 2);
            // Only keys that already exist can be set; an unknown key or a missing '=' throws
            // FormatException.
            if (parts.Length != 2 || !result.TryGetValue(parts[0], out var old))
                throw new FormatException("修正动作格式无效。");
            // The new value keeps the type of the old one. Numbers are parsed with the invariant
            // culture, and a boolean is true only for the exact text "true".
            result[parts[0]] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(
                    parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(
                    parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional parameter also sets its set-flag parameter to true, so the
            // assigned value is marked as set.
            if (PhotoPlaqueTemplateDefinition.IsOptional(parts[0]))
                result[PhotoPlaqueTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
        }
        return result;
    }

}
