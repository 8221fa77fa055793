/*
 * Edits the selected BearingHousing template instance through a TemplateEditSession and keeps the
 * panel, viewport preview and document in step with it. Panel draft events enter at
 * BearingHousingDraftChanged. Each one is stored as deferred, pushed into the edit, or reverted,
 * and rebuilds are debounced through ScheduleBearingHousingBuild. Applying needs
 * RefreshBearingHousingPreviewCandidateAsync to accept a prepared candidate and to store it with
 * its ticket in _brhCandidate, _brhResult and _brhTicket. ApplyBearingHousing then commits that
 * exact candidate through the session. Commits also record the version base and a member-change
 * note, which later updates use to decide whether a step stands alone.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using CadV = TorviNia.Core.Models.CadVector3;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// TemplateEditSession-backed editing of the selected BearingHousing instance.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Ticket from BeginBuild for the accepted preview candidate; ApplyBearingHousing does nothing
    /// while it is null.
    /// </summary>
    private TemplateBuildTicket? _brhTicket;
    /// <summary>
    /// Kept as a delegate so the wording is formatted whenever it is read. Set on each successful
    /// commit and null when the commit had no previous instance.
    /// </summary>
    private Func<string>? _brhMembersNote;
    /// <summary>
    /// Intersection diagnostic data; clearing it while showing raw input also normalizes the view.
    /// </summary>
    private (BearingHousingEvaluation Model, IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Meshes, IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? _brhDiagnostic;

    /// <summary>
    /// Builds the clause appended for roster changes, using ordinal set differences. For example,
    /// before [a, b] and after [b, c] gives c as added and a as retired. Added roles are named
    /// under the current structure and retired roles with no structure. Returns an empty string
    /// when the rosters hold the same roles.
    /// </summary>
    private string BearingHousingMembersSuffix(
        IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        // Without a panel the structure defaults to S01 (PillowBlock), the structure parser's fallback.
        var structure = _brhPanel is null ? BearingHousingStructure.S01
            : BearingHousingParameterResolver.Structure(BearingHousingValues());
        var added = after.Except(before, StringComparer.Ordinal).ToArray();
        var retired = before.Except(after, StringComparer.Ordinal).ToArray();
        var separator = BrhT("Design.BearingHousing.Arg.ListSeparator");
        var note = "";
        if (added.Length != 0)
            note += BrhT("Design.BearingHousing.Arg.ClauseSeparator") + BrhF("Design.BearingHousing.Host.MembersAdded",
                string.Join(separator,
                    added.Select(role => BearingHousingRoleName(role, structure))));
        if (retired.Length != 0)
            note += BrhT("Design.BearingHousing.Arg.ClauseSeparator") + BrhF("Design.BearingHousing.Host.MembersRetired",
                string.Join(separator,
                    retired.Select(role => BearingHousingRoleName(role, null))));
        return note;
    }

    /// <summary>
    /// Evaluates the values with Store off to report envelope size and error count.
    /// Invalid-operation and argument failures become (null, 0) instead of throwing.
    /// </summary>
    private BearingHousingSwitchEvaluation BearingHousingSwitchEvaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            // The fit profile is looked up by the "j03.ref" value and is null when no profile
            // matches.
            var model = BearingHousingEvaluator.Evaluate(
                BearingHousingInputsFor(values, null,
                    _brhProfiles.GetValueOrDefault(
                        BearingHousingParameterResolver.T(values, "j03.ref")))
                with { Store = false });
            return new BearingHousingSwitchEvaluation(
                model.EnvelopeSize, model.Errors.Count());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { return new BearingHousingSwitchEvaluation(null, 0); }
    }

    /// <summary>
    /// Fields with draft errors take precedence over deferred drafts; null when neither has any
    /// entry.
    /// </summary>
    private string? BearingHousingPendingInput(
        TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.DraftErrors.Keys.FirstOrDefault() ?? _brhDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>
    /// Ignored while _brhUpdating is set or when no edit session is open.
    /// </summary>
    private void BearingHousingDraftChanged(object? sender, (string Field, bool Valid, string Raw) draft)
    {
        if (!_brhUpdating && _brhEdit is { } edit)
        {
            // A valid draft is either refreshed in place if already deferred, deferred if a queued
            // step is still pending on applied geometry, or pushed straight into the edit.
            if (draft.Valid)
            {
                if (_brhDeferredDrafts.ContainsKey(draft.Field))
                    _brhDeferredDrafts[draft.Field] = draft.Raw;

                else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                    && BearingHousingStepPending(edit, BearingHousingValues()))
                {
                    // The raw text is held back and DeferBearingHousingDraftAsync is started
                    // without awaiting it, so the pending step completes first.
                    _brhDeferredDrafts[draft.Field] = draft.Raw;
                    _ = DeferBearingHousingDraftAsync(edit, draft.Field);
                }
                else
                {
                    // Pushing the draft cancels any debounced build and clears the building flag,
                    // so the last valid result stays on screen.
                    edit.ChangeDraft(draft.Field, draft.Raw);
                    _brhDelay?.Cancel();
                    if (_brhPanel is not null)
                        _brhPanel.IsBuilding = false;
                    ShowBearingHousingLastValidForRawInput(edit);
                }
            }
            else if (!_brhDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
            {
                // Only a draft error may be cleared by reverting it.
                edit.ResolveDraft(draft.Field);
                // The short-circuit calls TryRestoreCommitted only when the edit is applied and
                // the values match the committed ones. If the restore does not happen or fails, a
                // rebuild is scheduled instead.
                if (!(edit.IsApplied && edit.Committed is { } committed
                    && BearingHousingSameInput(BearingHousingValues(), committed)
                    && edit.TryRestoreCommitted()))
                    ScheduleBearingHousingBuild();
                RefreshViewportDimensions();
                SchedulePreviewRefresh(true);
            }
            // Every handled draft, whichever branch it took, refreshes eligibility, the panel and
            // the object tree.
            UpdateBearingHousingEligibility();
            RefreshBearingHousingPanel();
            RefreshObjectTree();
        }
    }

    // Raw input retains its error and recovery identity, but geometry, preview,
    // and Apply remain on the last valid candidate/result until a build commits.
    private void ShowBearingHousingLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Ignores calls for a session that is no longer the current one.
        if (!ReferenceEquals(edit, _brhEdit))
            return;
        if (_brhDiagnostic is not null)
        { _brhDiagnostic = null; NormalizeBearingHousingView(); }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// If the edit ends with no draft errors while its result is Invalid or Building, a rebuild is
    /// started without awaiting before EndEdit runs.
    /// </summary>
    private void BearingHousingEditEnded(object? sender, EventArgs args)
    {
        if (_brhEdit is not { } edit)
            return;
        var current = edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Invalid or TemplateEditState.Building;
        if (current)
            _ = RebuildBearingHousingAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Debounces rebuilds by cancelling and disposing the previous token source before creating a
    /// new one. Only the latest schedule reaches RebuildBearingHousingAsync.
    /// </summary>
    private void ScheduleBearingHousingBuild()
    {
        _brhDelay?.Cancel();
        _brhDelay?.Dispose();
        _brhDelay = new CancellationTokenSource();
        _brhPanel?.RefreshResolution();
        if (_brhPanel is { } pendingPanel)
            BrhStatus(pendingPanel, pendingPanel.Resolution.IsValid
                ? "Design.BearingHousing.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateBearingHousingEligibility();
        RefreshBearingHousingPanel();
        _ = DelayedBearingHousingBuildAsync(_brhDelay.Token);
    }

    /// <summary>
    /// Waits 400 ms before rebuilding. Cancellation is swallowed only when this call's own token
    /// was cancelled.
    /// </summary>
    private async Task DelayedBearingHousingBuildAsync(CancellationToken token)
    {
        try
        { await Task.Delay(400, token); await RebuildBearingHousingAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    // True when the prior step is not the committed step and can still complete.
    private bool NeedsBearingHousingPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // Any draft error, an unapplied edit or a missing committed instance means there is no
        // prior step to commit.
        if (!edit.IsApplied || edit.DraftErrors.Count != 0) return false;
        if (edit.Committed is not { } committed) return false;
        if (BearingHousingSameInput(prior, committed)) return false;
        var priorModel = BearingHousingCachedEvaluation(prior, null);
        // A prior step with no cached evaluation counts as able to complete.
        return priorModel is null || priorModel.CanComplete;
    }

    /// <summary>
    /// Compares by resolver semantics rather than by raw dictionary equality.
    /// </summary>
    private static bool BearingHousingSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        BearingHousingParameterResolver.SameSemantics(values, committed.Parameters);

    private void RetryBearingHousingAfterReload(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateBuildTicket ticket)
    {
        // Retries only if the session is still current and no newer revision has started since the
        // ticket was issued.
        if (!ReferenceEquals(edit, _brhEdit) || edit.Revision != ticket.Revision)
            return;
        edit.Invalidate();
        if (_brhPanel is { } panel)
            panel.IsBuilding = false;
        ScheduleBearingHousingBuild();
    }

    // Part meshes in template frame, for the intersection diagnostic.
    internal static IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData>? BearingHousingDiagnosticMeshes(
        BearingHousingEvaluation model, CancellationToken token)
    {
        // Role-keyed; returns null when a Part cannot be built.
        try
        {
            // Builds each member and transforms it into its template frame, keyed by role with
            // ordinal comparison. A generation, invalid-operation or argument failure on any
            // member returns null for the whole set.
            return model.Members.ToDictionary(role => role, role =>
                TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Transform(
                    BearingHousingGenerator.BuildMember(model, role, token),
                    BearingHousingGenerator.TemplateFrame(model, role)), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is BearingHousingGenerationException
            or InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Any exception from the session commit, such as a stale result, propagates after the finally
    /// block, and the item card is then not refreshed.
    /// </summary>
    private void CommitBearingHousingCandidate(
        BearingHousingCandidate candidate, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous, bool migrationConfirmed = false)
    {
        // The committing flag and the observed document are both reset in the finally block, so
        // they are updated even when the commit throws.
        _brhCommitting = true;
        try
        {
            var instance = candidate.Instance;
            var structuralStep = previous is not null
                && BearingHousingSeparateStep(previous.Parameters, instance.Parameters,
                    previous.Outputs.Select(o => o.Role), instance.Outputs.Select(o => o.Role));
            var migration = previous is not null && previous.GeneratorVersion != instance.GeneratorVersion;
            // A structural step, a generator-version change or a confirmed migration passes a null
            // edit identity instead of the ticket's. The revision is -1 when no edit exists, and
            // the can-use check is read through a delegate.
            var ok = _session.CommitBearingHousing(candidate,
                _brhEdit?.Revision ?? -1L, () => _brhEdit?.CanUseCurrentResult ?? false,
                structuralStep || migration || migrationConfirmed ? null : ticket.EditIdentity);
            if (ok)
            {
                // The null-forgiving access relies on the session reporting success only while an
                // edit is open.
                _brhEdit!.ConfirmCommitted(instance);
                _brhResultVersion = instance.ResultVersion;
                _brhMembersNote = previous is null ? null : BearingHousingMembersNote(previous, instance);
                // The version base moves to this instance on a first commit or on any step that
                // stands alone.
                if (previous is null || structuralStep || migration || migrationConfirmed)
                    _brhVersionBase = instance;
            }
        }
        finally
        {
            _brhObservedDocument = _session.Document;
            _brhCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    // A switch or support field changed, or the Member roster differs: such a
    // step is its own undo step.
    internal static bool BearingHousingSeparateStep(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IEnumerable<string> rolesBefore, IEnumerable<string> rolesAfter) =>
        BearingHousingSwitchFields.Concat(BearingHousingParameterResolver.UseSwitchKeys)
            .Concat(new[] { "spec.ref", "j03.ref" })
            .Any(k => !Equals(before.GetValueOrDefault(k), after.GetValueOrDefault(k)))
        || !rolesBefore.OrderBy(r => r, StringComparer.Ordinal)
            .SequenceEqual(rolesAfter.OrderBy(r => r, StringComparer.Ordinal), StringComparer.Ordinal);

    // The old result a same-roster update replaces; null when there is none.
    private CadPartSetTemplateInstance? BearingHousingVersionBaseFor(
        CadPartSetTemplateInstance previous, IReadOnlyDictionary<string, TemplateParameterValue> values,
        string? migration)
    {
        // Returns no base when there is no previous instance, when a migration is named, or when
        // the stored base belongs to another instance.
        if (previous is null || migration is not null || _brhVersionBase is not { } basis
            || basis.InstanceId != previous.InstanceId)
            return null;
        // The new roster comes from the resolver's member list for the new values, not from built
        // outputs.
        return BearingHousingSeparateStep(previous.Parameters, values,
            previous.Outputs.Select(o => o.Role),
            BearingHousingParameterResolver.Members(values)) ? null : basis;
    }

    // Host wording for what changed, by member name.
    internal static Func<string> BearingHousingMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Each clause is a deferred formatter capturing the role name and revision, so the text is
        // formatted only when the note is read.
        var parts = new List<Func<string>>();
        var afterStruct = BearingHousingParameterResolver.Structure(after.Parameters);
        var beforeStruct = BearingHousingParameterResolver.Structure(before.Parameters);
        foreach (var part in after.Outputs)
        {
            var old = before.Output(part.Role);
            var role = BearingHousingRoleName(part.Role, afterStruct);
            // A missing revision counts as 1, both here and for the old output.
            var revision = part.Revision ?? 1;
            // A part is reported as changed when both geometry fingerprints exist and differ.
            // Otherwise mesh fingerprints are compared, and a part whose fingerprints match but
            // whose revision rose is identity-only.
            if (old is null) parts.Add(() => BrhF("Design.BearingHousing.Host.Member.Added", role, revision));
            else if (old.GeometryFingerprint is { } a
                && part.GeometryFingerprint is { } b ? a != b
                : old.MeshFingerprint != part.MeshFingerprint) parts.Add(() =>
                    BrhF("Design.BearingHousing.Host.Member.Changed", role, revision));
            else if (revision > (old.Revision ?? 1))
                parts.Add(() => BrhF("Design.BearingHousing.Host.Member.IdentityOnly", role, revision));
        }
        // Outputs absent from the new instance are retired and named under the old structure.
        foreach (var previous in before.Outputs.Where(o => after.Output(o.Role) is null))
        { var role = BearingHousingRoleName(previous.Role, beforeStruct); parts.Add(() => BrhF("Design.BearingHousing.Host.Member.Retired", role)); }
        var version = after.ResultVersion;
        // With no clauses, the note reports the result version as unchanged.
        return () => parts.Count > 0
            ? string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), parts.Select(p => p()))
            : BrhF("Design.BearingHousing.Host.Member.Same", version);
    }

    /// <summary>
    /// Applies only after the preview candidate is confirmed current; otherwise nothing is
    /// committed.
    /// </summary>
    private async Task ApplyBearingHousingFromPanelAsync()
    {
        if (_brhEdit is not { } edit || !edit.CanUseCurrentResult)
            return;
        if (!await RefreshBearingHousingPreviewCandidateAsync(edit))
            return;
        ApplyBearingHousing();
    }

    // The tentative suite candidate's document must match the visible values before
    // its viewport pulse/template is shown. Partial Apply is rejected.
    internal async Task<bool> RefreshBearingHousingPreviewCandidateAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Returns false for a session that is no longer current.
        if (!ReferenceEquals(edit, _brhEdit))
            return false;
        // Current enough: committed geometry, or the already prepared candidate.
        if (edit.IsApplied || (_brhCandidate is { } current
            && _session.IsBearingHousingCandidateCurrent(current)))
            return true;
        // Without a prepared result or a usable current result there is nothing to turn into a
        // candidate.
        if (_brhResult is not { } prepared || !edit.CanUseCurrentResult)
            return false;
        try
        {
            var values = BearingHousingValues();
            var candidate = await _session.PrepareBearingHousingAsync(
                new BearingHousingUpdate(edit.InstanceId, values, edit.Revision)
                {
                    SuiteName = _brhName,
                    MemberNames = BearingHousingMemberNames(values),
                    Origin = _brhOrigin,
                    PreviewMemberIds = _brhItemIds,

                    FitProfile = _brhProfiles.GetValueOrDefault(
                        BearingHousingParameterResolver.T(values, "j03.ref")),
                    FitService = _brhFitSource.Status
                });
            // State is checked again after the await, because the session, applied state or
            // usability may have changed meanwhile.
            if (!ReferenceEquals(edit, _brhEdit) || edit.IsApplied || !edit.CanUseCurrentResult)
                return false;
            // Another candidate that became current in the meantime is accepted as is.
            if (_brhCandidate is { } raced && _session.IsBearingHousingCandidateCurrent(raced))
                return true;
            // A supersede landed while the preview built: never clobber its
            // freshly accepted (still unverified) candidate with this one.
            if (!ReferenceEquals(prepared, _brhResult) || candidate.Document is null
                || !_session.IsBearingHousingCandidateCurrent(candidate))
                return false;
            // A fresh build ticket is keyed by the hash of the visible values. The candidate is
            // stored and shown only if the edit accepts it under that ticket.
            var ticket = edit.BeginBuild(
                CadTemplateInstance.Hash(values)).Item1;
            if (!edit.TryAccept(ticket, candidate.Instance, true, new TemplateResultCapabilities(true, true)))
                return false;
            _brhCandidate = candidate;
            _brhResult = candidate.Instance;
            _brhTicket = ticket;
            _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // The failure status is shown only when the failing session is still the current one.
            if (ReferenceEquals(edit, _brhEdit) && _brhPanel is { } brhPanel)
                brhPanel.SetFailureStatus(ex, true);
            return false;
        }
    }

    // Commit exactly the prepared, ticket-validated candidate; no second
    // generation.
    private void ApplyBearingHousing()
    {
        if (_brhCandidate is not { } candidate || _brhTicket is not { } ticket
            || _brhEdit is not { } edit)
            return;
        // Commits only when the edit's current result is this very candidate instance, compared by
        // reference.
        var result = edit.RequireCurrentResult(false);
        if (!ReferenceEquals(result, candidate.Instance))
            return;
        try
        {
            // With no previous instance, the commit never counts as a structural step, always
            // resets the version base and leaves the members note null.
            CommitBearingHousingCandidate(candidate, ticket, previous: null);
        }
        catch (BearingHousingStaleResultException)
        {
            // A stale result triggers an invalidate and a rescheduled build instead of a commit.
            RetryBearingHousingAfterReload(edit, ticket);
            return;
        }
        // A commit the session refused leaves the edit unapplied, and the panel is left as it was.
        if (!edit.IsApplied)
            return;
        _brhPanel!.IsApplied = true;
        edit.EndEdit();
        // After a successful apply, the first output's item is selected if there is one.
        if (result.Outputs.Count > 0)
            SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateBearingHousingEligibility();
        RefreshBearingHousingPanel();
        RefreshViewportDimensions();
    }

    // Drops queued input steps that were not yet rebuilt. Their deferred
    // drafts go too.
    private void DropBearingHousingPendingSteps()
    {
        // Clears the queued steps and the structural flag along with the deferred drafts.
        _brhQueueGeneration++;
        _brhQueuedSteps.Clear();
        _brhStepQueue = null;
        _brhLastStepStructural = false;
        var dirty = _brhDeferredDrafts.Keys.ToArray();
        _brhDeferredDrafts.Clear();
        if (dirty.Length == 0 || _brhPanel is not { } panel)
            return;
        // Any draft event raised while the panel discards these fields is ignored by
        // BearingHousingDraftChanged because _brhUpdating is set.
        _brhUpdating = true;
        try
        {
            foreach (var field in dirty)
                panel.DiscardDraft(field);
        }
        finally { _brhUpdating = false; }
    }

    public void RevertBearingHousingToCommitted()
    {
        // Needs both a committed instance and an open panel; otherwise nothing happens.
        if (_brhEdit is not { Committed: { } committed } || _brhPanel is null)
            return;
        // Pending steps are dropped before reloading, so none of them runs against the reloaded
        // values.
        DropBearingHousingPendingSteps();
        ReloadBearingHousingFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }
    /// <summary>
    /// With no committed instance there is nothing to revert to, so the editor closes.
    /// </summary>
    private void DiscardBearingHousingDraft()
    {
        if (_brhEdit?.Committed is not null)
            RevertBearingHousingToCommitted();
        else
            CloseBearingHousing();
    }
}
