/*
 * Drives one planter template edit inside the CAD editor: previewing built candidates, applying
 * and committing results to the session, reverting or discarding drafts, finishing, and closing.
 * The shared state is the set of _pln fields: _plnEdit holds the edit session, _plnPanel the
 * settings panel, and _plnResult, _plnCandidate and _plnTicket the current build. Most entry
 * points return early when _plnEdit or _plnPanel is null, so they do nothing once ClosePlanter has
 * cleared them. Commits go through CommitPlanter, which stores a members note that
 * FinishPlanterAsync shows after closing. Reverts first drop queued steps, then ReloadPlanterFrom
 * rebuilds the edit state from the committed instance without a new build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Re-prepares the candidate document for the current result and swaps in the preview. After
    /// the await it keeps the candidate only if this edit is still active and not applied, the
    /// session document is the same object the input was prepared from, and _plnResult was not
    /// replaced meanwhile. Otherwise the prepared candidate is dropped without any status.
    /// </summary>
    private async Task ReanchorPlanterPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Snapshot so the reference check after the await can tell whether a newer result arrived
        // during preparation.
        var result = _plnResult;
        if (result is null || _plnCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            var (input, candidate) = await PreparePlanterCandidateAsync(
                result, CancellationToken.None);
            if (edit != _plnEdit || edit.IsApplied
                || !ReferenceEquals(input, _session.Document) || !ReferenceEquals(result, _plnResult))
            {
                return;
            }
            _plnCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        // The live design reference can move between resolving the target and preparing geometry.
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // Failure status is reported only while this edit is still the active one, so a stale
            // re-anchor does not overwrite a newer panel's status.
            if (edit == _plnEdit)
            {
                _plnPanel?.SetFailureStatus(error, true);
            }
        }
    }

    private void ApplyPlanter()
    {
        if (_plnCandidate is null || _plnTicket is null || _plnEdit is null)
        {
            return;
        }
        // ApplyPlanter passes a null previous instance, so CommitPlanter keeps the ticket's edit
        // identity and clears the members note.
        var result = _plnEdit.RequireCurrentResult(false);
        CommitPlanter(result, _plnCandidate, _plnTicket, null);
        _plnPanel!.IsApplied = true;
        _plnEdit.EndEdit();
        // Selects the item of the focus role; when that role has no output it falls back to the
        // first output, which assumes the result has at least one.
        SelectDesignItems([result.Output(_plnFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePlanterEligibility();
        RefreshPlanterPanel();
        RefreshViewportDimensions();
    }

    /// <summary>Commits the current planter and records what became new on the single history entry.</summary>
    private void CommitPlanter(
        CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // Reset in the finally block, so the flag is cleared even when the session commit throws.
        _plnCommitting = true;
        try
        {
            // Changing the style or the set of roles replaces the geometry, so the commit
            // takes a new edit identity.
            var styleChanged = previous is not null
                && (PlanterParameterResolver.E(previous.Parameters, "style")
                        != PlanterParameterResolver.E(result.Parameters, "style")
                    || !previous.Outputs.Select(o => o.Role).Order()
                        .SequenceEqual(result.Outputs.Select(o => o.Role).Order()));
            // True when the generator version differs or the "id.log" parameter differs, including
            // present on one side and absent on the other, since a missing key compares as null.
            var logNameChanged = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || !Equals(
                        previous.Parameters.GetValueOrDefault("id.log"),
                        result.Parameters.GetValueOrDefault("id.log")));
            // Example: previous roles {tray, pot} and new roles {pot, tray} sort to the same
            // sequence and keep the ticket identity; new roles {pot} alone get a fresh Guid. The
            // last argument reports whether the active edit can still use its current result.
            _session.CommitPartSet(result, document,
                styleChanged || logNameChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _plnEdit?.CanUseCurrentResult == true);
            _plnEdit!.ConfirmCommitted(result);
            _plnResultVersion = result.ResultVersion;
            _plnMembersNote = previous is null ? null : PlanterMembersNote(previous, result);
        }
        finally
        {
            // Recorded in finally so the observed document follows the session even after a failed
            // commit.
            _plnObservedDocument = _session.Document;
            _plnCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Describes which hosted members this edit touched. Identity is (InstanceId, Role), so a
    /// role present in both sets is one member. The geometry fingerprint, or else the mesh
    /// fingerprint, decides changed/unchanged; the label follows the new set.
    /// </summary>
    internal static Func<string> PlanterMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // The new style labels current members; beforeStyle labels retired ones, which only exist
        // in the old set.
        var style = PlanterParameterResolver.E(after.Parameters, "style");
        var beforeStyle = PlanterParameterResolver.E(before.Parameters, "style");
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var previous = before.Output(output.Role);
            var role = PlanterRoleName(output.Role, style);
            // A missing revision counts as 1, both here and for the previous output below.
            var revision = output.Revision ?? 1;
            if (previous is null)
            {
                parts.Add(() => UiTexts.Format("Planter.Host.Member.Added", role, revision));
                continue;
            }
            // Geometry fingerprints decide only when both sides have one. Example: previous
            // geometry fingerprint set, new one null, so the mesh fingerprints are compared
            // instead.
            var unchanged = previous.GeometryFingerprint is not null
                            && output.GeometryFingerprint is not null
                                ? previous.GeometryFingerprint == output.GeometryFingerprint
                                : previous.MeshFingerprint == output.MeshFingerprint;
            if (!unchanged)
            {
                parts.Add(() => UiTexts.Format("Planter.Host.Member.Changed", role, revision));
            }
            else if (revision > (previous.Revision ?? 1))
            {
                parts.Add(() => UiTexts.Format("Planter.Host.Member.IdentityOnly", role, revision));
            }
        }
        foreach (var retired in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var role = PlanterRoleName(retired.Role, beforeStyle);
            parts.Add(() => UiTexts.Format("Planter.Host.Member.Retired", role));
        }
        var version = after.ResultVersion;
        // Texts are looked up when the returned function is called, not when the note is built.
        // With no added, changed, identity-only or retired members, the note reports the unchanged
        // result version captured above.
        return () => parts.Count > 0
            ? string.Join(UiTexts["Planter.Arg.ClauseSeparator"], parts.Select(p => p()))
            : UiTexts.Format("Planter.Host.Member.Same", version);
    }

    /// <summary>
    /// Drops every step that has not reached the scheduler yet, so nothing queued survives
    /// behind a revert — without this, a hidden step could rebuild and commit its own stale
    /// result once the gates open again.
    /// </summary>
    private void DropPlanterPendingSteps()
    {
        // Increments _plnQueueGeneration and then clears the queued steps, the queue task and the
        // structural flag together.
        _plnQueueGeneration++;
        _plnQueuedSteps.Clear();
        _plnStepQueue = null;
        _plnLastStepStructural = false;
        // The keys are copied before the dictionary is cleared, because the panel discards below
        // still need them.
        var pending = _plnDeferredDrafts.Keys.ToArray();
        _plnDeferredDrafts.Clear();
        if (pending.Length == 0 || _plnPanel is not { } panel)
        {
            return;
        }
        // Set for the duration of the discards and reset in finally even if a discard throws.
        _plnUpdating = true;
        try
        {
            foreach (var field in pending)
            {
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _plnUpdating = false;
        }
    }

    /// <summary>
    /// Reloads the committed instance unchanged after dropping pending steps; no history
    /// entry is added.
    /// </summary>
    public void RevertPlanterToCommitted()
    {
        // Needs both a committed instance and an open panel; with either missing the revert does
        // nothing.
        if (_plnEdit is not { Committed: { } committed } || _plnPanel is null)
        {
            return;
        }
        DropPlanterPendingSteps();
        ReloadPlanterFrom(committed, statusResourceKey: "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardPlanterDraft()
    {
        // With a committed instance the draft is reverted; an edit that was never committed is
        // closed entirely.
        if (_plnEdit is { Committed: not null })
        {
            RevertPlanterToCommitted();
            return;
        }
        ClosePlanter();
    }

    private void ReloadPlanterFrom(
        CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_plnEdit is not { } edit || _plnPanel is not { } panel)
        {
            return;
        }
        // Cancels any pending debounce before the values are overwritten.
        _plnDelay?.Cancel();
        edit.Invalidate();
        SetPlanterValues(instance.Parameters);
        // Abandoning a model-visible edit is a discard, so it must discard the panel's draft
        // fields too — otherwise the next debounced step rebuilds and silently brings the
        // abandoned edit back.
        _plnUpdating = true;
        try
        {
            // Keys are copied first because ResolveDraft changes DraftErrors while the loop runs.
            foreach (var invalid in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(invalid);
                panel.DiscardDraft(invalid);
            }
        }
        finally
        {
            _plnUpdating = false;
        }
        // Begins a build for the instance's own input fingerprint, accepts the instance as that
        // build's result and confirms it as committed, so the edit looks freshly built and
        // committed without generating geometry.
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(
            ticket,
            instance,
            true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _plnResult = instance;
        _plnResultVersion = instance.ResultVersion;
        // Role-to-item map compared ordinally; ToDictionary throws if two outputs share a role.
        _plnItemIds = instance.Outputs.ToDictionary(
            o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // When the focus role is gone, focus moves to "pot" if present, else to "tray" even when
        // no tray output exists.
        if (!_plnItemIds.ContainsKey(_plnFocusRole))
        {
            _plnFocusRole = _plnItemIds.ContainsKey("pot")
                ? "pot"
                : "tray";
            OnPropertyChanged(nameof(PlanterFocusRole));
        }
        _plnCandidate = null;
        _plnTicket = null;
        _plnBlocked = null;
        _plnFailure = null;
        _plnDiagnostic = null;
        _plnAwait = null;
        // Becomes the baseline that later field steps compare against.
        _plnPriorInput = PlanterValues();
        NormalizePlanterView(instance);
        FillPlanterStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdatePlanterEligibility();
        RefreshPlanterPanel();
        RefreshViewportDimensions();
    }

    private string? PlanterReadinessReason(Guid instanceId)
    {
        // No reason is returned when there is no edit, the edit belongs to another instance, or it
        // can already produce output.
        if (_plnEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return null;
        }
        return CadTexts.Format("Template.Host.NotReadyReason", _plnName);
    }

    private async Task<bool> ConfirmPlanterDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _plnEdit;
        // Returning true lets undo or redo proceed; the user is asked only when an applied,
        // committed edit currently cannot output.
        if (edit is not { IsApplied: true, Committed: { } committed }
            || edit.CanOutput || _plnPanel is null)
        {
            return true;
        }
        var action = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.Planter", _plnName, committed.ResultVersion, undo);
        // Any answer other than a discard, or the edit being replaced while the dialog was open,
        // blocks the history step.
        if ((action is not "discard-undo" and not "discard-redo") || edit != _plnEdit)
        {
            return false;
        }
        RevertPlanterToCommitted();
        return true;
    }

    private async Task DuplicatePlanterAsync()
    {
        // Copying requires an edit that can output and has a committed instance to copy from.
        if (_plnEdit is not { CanOutput: true, Committed: { } current })
        {
            return;
        }
        try
        {
            var copy = await _session.CopyPartSetAsync(
                current.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.Planter"]),
                default);
            // The copy opens for editing with the same focus role as the source edit.
            await EditPlanterAsync(copy, _plnFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Planter.Host.Copied", copy.SuiteName));
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            _plnPanel?.SetFailureStatus(error);
        }
    }

    private async Task FinishPlanterAsync()
    {
        if (_plnEdit is not { } edit || _plnPanel is not { } vm)
        {
            return;
        }
        // Queued field steps run to completion first.
        while (_plnStepQueue is { IsCompleted: false } pending)
        {
            await pending;
            if (edit != _plnEdit || vm != _plnPanel)
            {
                return;
            }
        }
        // Any outstanding draft error stops finishing and moves the panel to the first such field.
        if (edit.DraftErrors.Count != 0)
        {
            PlanterLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // ClosePlanter also increments _plnFinishRequest, so a finish still running after a close
        // or a newer finish fails the check below.
        var request = ++_plnFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            // A rebuild runs only when the current result is not usable; error location is
            // requested for its duration and cancelled in finally.
            if (!edit.CanUseCurrentResult)
            {
                await RebuildPlanterAsync(null, null);
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // Gives up if another finish started, the edit was replaced, or its revision moved while
        // rebuilding.
        if (request != _plnFinishRequest || edit != _plnEdit || edit.Revision != revision)
        {
            return;
        }
        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        // When the applied edit's candidate is the preview awaiting confirmation, the migration
        // must be confirmed before finishing continues.
        if (edit.IsApplied && _plnAwait is { Item1: var preview } && ReferenceEquals(edit.Candidate, preview))
        {
            if (!await ConfirmPlanterMigrationAsync("edit", _plnAwait.Value.Item4)
                || edit != _plnEdit || !edit.CanOutput)
            {
                return;
            }
        }
        if (!edit.IsApplied)
        {
            ApplyPlanter();
        }
        if (edit.CanOutput)
        {
            // Both values are taken before ClosePlanter, which nulls the note and disposes the
            // edit.
            var membersNote = _plnMembersNote;
            var stillNeedsNew = edit.Committed is { } kept && PlanterNeedsMigration(PlanterIdentityOf(kept));
            ClosePlanter();
            if (stillNeedsNew)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Planter.Identity.UnchangedPending"));
                return;
            }
            if (membersNote is not null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(membersNote()));
            }
        }
    }

    /// <summary>
    /// Locates a field's error in the panel, by the field's base parameter.
    /// </summary>
    private void PlanterLocate(string field)
    {
        // Draft keys may name derived fields; lookup and location use the base parameter.
        field = PlanterTemplateDefinition.BaseOf(field);
        if (_plnPanel is not { } vm || !vm.Fields.ContainsKey(field))
        {
            return;
        }
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshPlanterPanel();
    }

    /// <summary>
    /// Applies a diagnostic fix: a set of parameter changes (the dialog expresses one
    /// as "set:key=value;key=value"). The changes ride the ordinary draft flow, so validation
    /// still gates the build.
    /// </summary>
    private void CorrectPlanter(string? action)
    {
        if (action is null || _plnPanel is not { } panel || _plnEdit is not { } edit)
        {
            return;
        }
        try
        {
            // The snapshot serves both to find changed fields and as the "before" of the
            // correction step.
            var before = PlanterValues();
            var corrected = PlanterCorrect(before, action);
            // Only keys whose value actually differs count as changed.
            var changedFields = corrected.Keys
                .Where(key => !Equals(before.GetValueOrDefault(key), corrected[key]))
                .ToArray();
            _plnUpdating = true;
            try
            {
                // Changed fields map to their base, duplicates removed, and only those with a
                // draft error are resolved and discarded.
                foreach (var field in changedFields
                             .Select(PlanterTemplateDefinition.BaseOf)
                             .Distinct()
                             .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _plnUpdating = false;
            }
            SetPlanterValues(corrected);
            PlanterStepChanged("correction", before);
        }
        catch (Exception error) when (error is NotSupportedException or FormatException
                                      or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(error);
        }
    }

    /// <summary>
    /// Example: values {width: number 10} and action "set:width=12.5;" give width 12.5; the
    /// trailing empty entry is skipped. An unknown key or a missing "=" throws FormatException, and
    /// a missing "set:" prefix throws NotSupportedException.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> PlanterCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        var correction = new Dictionary<string, TemplateParameterValue>(
            values, StringComparer.Ordinal);
        // The input dictionary is not modified; changes go into a copy built with ordinal keys.
        foreach (var change in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first "=" only, so a value may itself contain "=".
            var parts = change.Split('=', 2);
            if (parts.Length != 2 || !correction.TryGetValue(parts[0], out var existing))
            {
                throw new FormatException("修正动作格式无效。");
            }
            // The existing value's type picks the parse. Numbers use the invariant culture, so
            // "12,5" throws; a boolean is true only for exactly "true", so "True" becomes false.
            correction[parts[0]] = existing switch
            {
                TemplateNumberValue => new TemplateNumberValue(
                    double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(
                    int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Resolving a set var also opts its set into generation, like a typed value.
            if (PlanterTemplateDefinition.IsOptional(parts[0]))
            {
                // Turning on the set id keeps the corrected optional value from being excluded
                // from generation.
                correction[PlanterTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
            }
        }
        return correction;
    }

    private void ClosePlanter()
    {
        if (_plnEdit is { } undone)
        {
            _session.ForgetAutomaticTemplateName(undone.InstanceId);
        }
        // Makes any in-flight FinishPlanterAsync fail its request check.
        _plnFinishRequest++;
        _plnFailure = null;
        _plnQueuedSteps.Clear();
        _plnStepQueue = null;
        _plnDeferredDrafts.Clear();
        _plnLastStepStructural = false;
        _plnDelay?.Cancel();
        _plnDelay?.Dispose();
        _plnDelay = null;
        _plnEvalCancel?.Cancel();
        _plnEvalCancel = null;
        _plnEvalKey = null;
        _plnFixCancel?.Cancel();
        _plnFixCancel = null;
        _plnConfirmSerial++;
        _plnConfirming = false;
        // A confirmation dialog still running is cancelled, and _plnConfirmSerial was already
        // incremented before it.
        if (_plnConfirmTask?.IsCompleted == false)
        {
            DeskPlateDialog.Cancel();
        }
        _plnConfirmTask = null;
        _plnEdit?.Dispose();
        _plnEdit = null;
        if (_plnPanel is not null)
        {
            // Handlers are detached before disposing so the closing panel raises nothing back into
            // this edit.
            _plnPanel.FieldChanged -= PlanterFieldChanged;
            _plnPanel.DraftChanged -= PlanterDraftChanged;
            _plnPanel.EditEnded -= PlanterEditEnded;
            _plnPanel.PropertyChanged -= PlanterPanelPropertyChanged;
            _plnPanel.Dispose();
        }
        // TemplateSettings is cleared only if it still shows this panel, leaving any other
        // template panel in place.
        if (ReferenceEquals(TemplateSettings, _plnPanel))
        {
            TemplateSettings = null;
        }
        _plnPanel = null;
        _plnCandidate = null;
        _plnTicket = null;
        _plnResult = null;
        _plnPriorInput = null;
        _plnMembersNote = null;
        _plnLastModel = null;
        _plnFixes = null;
        _plnDiagnostic = null;
        _plnAwait = null;
        ResetPlanterView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsPlanterOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void UpdatePlanterEligibility()
    {
        // An edit that cannot output replaces the output epoch's token source, cancelling work
        // bound to the old one.
        if (_plnEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The open output preview stays active only if its selected items pass
                // EnsureSelectedTemplateDraftAllowed; an empty selection or a thrown check marks
                // it stale and disables confirmation.
                var wasActive = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        wasActive = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (wasActive)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_plnPanel is { } panel && _plnEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var canFinish = panel.CanFinishAfterBuild(edit);
            // Finish is enabled when the current result can be applied or when the panel allows
            // finishing after a build.
            panel.CanFinish = panel.CanApply || canFinish;
            panel.FinishLabel = CadTexts[panel.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            // Revert eligibility and completion block can flip without any parameter or
            // result change (e.g. a persisted identity loaded into a matching node).
            panel.RefreshDisplayStatus();
        }
        // Raised even with no open edit, so bindings update after ClosePlanter too.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPlanterOpen));
    }
}
