/*
 * Carries the split-collar edit from raw panel input to a committed part set. Draft events are
 * applied to the edit session at once, or held in _sclDeferredDrafts while a commit or rebuild is
 * running and a step is pending. Any change then goes through a 400 ms debounced rebuild that
 * evaluates, prepares a candidate through _session, and accepts it with the ticket from
 * BeginBuild. An accepted candidate is committed straight away when the panel is applied, or else
 * shown as a preview until ApplySplitCollar commits it. The _scl* fields hold the shared state,
 * and each async step checks that its edit, panel and ticket revision are still current before it
 * writes to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Clipper2Lib;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System.Linq;
using System.Numerics;
using System.Windows.Input;
using System.Xml.Linq;
using SkiaSharp;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Commit events either replace an already deferred raw value, queue the value behind a pending
    /// step, or apply it to the edit at once and cancel any waiting delayed build. A non-commit
    /// event first drops a deferred value for the field. If there was none and the field has a
    /// draft error, the error is resolved and a build is scheduled, unless the panel is applied,
    /// the values match the committed instance and TryRestoreCommitted succeeds.
    /// </summary>
    private void SplitCollarDraftChanged(object? sender, (string Field, bool Commit, string Raw) draft)
    {
        var edit = _sclEdit;
        // While _sclUpdating is set, this class is rewriting fields itself (reload, dropping
        // steps), so the draft events those writes raise are ignored rather than treated as user
        // input.
        if (_sclUpdating || edit is null) return;
        if (draft.Commit)
        {
            // Only the newest raw text per field is kept, and the DeferSplitCollarDraftAsync call
            // already waiting for that field will pick it up.
            if (_sclDeferredDrafts.ContainsKey(draft.Field)) _sclDeferredDrafts[draft.Field] = draft.Raw;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && SplitCollarStepPending(edit, SplitCollarValues()))
            {
                _sclDeferredDrafts[draft.Field] = draft.Raw;
                // Started without awaiting; it waits out the running commit or rebuild on its own.
                _ = DeferSplitCollarDraftAsync(edit, draft.Field);
            }
            else
            {
                // The raw value becomes the edit's draft now, so any delayed build scheduled for
                // older values is canceled and the spinner stops.
                edit.ChangeDraft(draft.Field, draft.Raw);
                _sclDelay?.Cancel();
                if (_sclPanel is not null) _sclPanel.IsBuilding = false;
                ShowSplitCollarLastValidForRawInput(edit);
            }
        }
        else if (!_sclDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            // The || chain short-circuits in order: only an applied edit whose values still match
            // the committed instance, and whose committed result can be restored, skips the
            // rebuild.
            edit.ResolveDraft(draft.Field);
            if (!edit.IsApplied || edit.Committed is not { } committed ||
                !SplitCollarSameInput(SplitCollarValues(), committed) || !edit.TryRestoreCommitted())
                ScheduleSplitCollarBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // These refreshes run after every event, including one that changed nothing.
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Polls every 25 ms until no commit or rebuild is running. It then applies the deferred raw
    /// text only if the edit is unchanged, the field has no draft error, and the entry is still
    /// present. Remove with out both reads the newest text and stops a second caller from applying
    /// it again. DropSplitCollarPendingSteps and non-commit events remove the entry, which ends
    /// this call silently.
    /// </summary>
    private async Task DeferSplitCollarDraftAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (_sclCommitting || _sclRebuilding) await Task.Delay(25);
        if (!ReferenceEquals(edit, _sclEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_sclDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _sclDelay?.Cancel();
        if (_sclPanel is not null) _sclPanel.IsBuilding = false;
        ShowSplitCollarLastValidForRawInput(edit);
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Clearing the diagnostic lets the viewport fall back to the last valid result while the raw
    /// input is invalid. Nothing is done for an edit that has been replaced.
    /// </summary>
    private void ShowSplitCollarLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _sclEdit)) return;
        if (_sclDiagnostic is not null)
        {
            _sclDiagnostic = null;
            NormalizeSplitCollarView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// A rebuild is started only for a draft or stale edit with no draft errors. Because an async
    /// method runs synchronously up to its first incomplete await, the rebuild's opening checks see
    /// the edit before EndEdit is called.
    /// </summary>
    private void SplitCollarEditEnded(object? sender, EventArgs args)
    {
        var edit = _sclEdit;
        if (edit is null) return;
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildSplitCollarAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Debounce: the previous token source is canceled and disposed, so only the newest schedule
    /// survives. For example, three edits 100 ms apart produce one rebuild, 400 ms after the last
    /// edit. The status shows Waiting when the resolution is valid, or ConflictKept when it is not.
    /// </summary>
    private void ScheduleSplitCollarBuild()
    {
        _sclDelay?.Cancel();
        _sclDelay?.Dispose();
        _sclDelay = new CancellationTokenSource();
        _sclPanel?.RefreshResolution();
        if (_sclPanel is { } status)
            SclStatus(status, status.Resolution.IsValid
                ? "Design.SplitCollar.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        RefreshViewportDimensions();
        _ = DelayedSplitCollarBuildAsync(_sclDelay.Token);
    }

    /// <summary>
    /// Cancellation of this schedule's own token ends quietly. Other exceptions from the rebuild
    /// are not caught here.
    /// </summary>
    private async Task DelayedSplitCollarBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildSplitCollarAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// True only for an applied edit with no draft errors whose prior values differ from the
    /// committed ones. The pattern `is not { CanComplete: false }` also accepts a null cached
    /// evaluation, so an unevaluated prior counts as needing a commit, while one known to fail does
    /// not.
    /// </summary>
    private bool NeedsSplitCollarPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } committed ||
            SplitCollarSameInput(prior, committed)) return false;
        return SplitCollarCachedEvaluation(prior) is not { CanComplete: false };
    }

    /// <summary>
    /// The member table stored in the committed parameters, or the empty table when none is stored,
    /// is written into the values before SameSemantics compares them with the committed parameters.
    /// </summary>
    private static bool SplitCollarSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
    {
        var table = SplitCollarMemberTables.Read(committed.Parameters).Table ?? SplitCollarMemberTable.Empty;
        return SplitCollarParameterResolver.SameSemantics(SplitCollarMemberTables.Write(values, table),
            committed.Parameters);
    }

    // The split-collar rebuild core on the 016/019/023 split-collar API (CadEditorViewModel.SplitCollarBuild.cs's left-out PrimeSplitCollarBuild, in
    // the sibling form of CadEditorViewModel.BushingRebuild.cs RebuildBushingAsync); the earlier body stands in CadEditorViewModel.SplitCollarDraftRebuild.Unused.cs.
    private async Task RebuildSplitCollarAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // Nothing is built while a panel or edit is missing, draft errors exist, a confirmation is
        // open, or (for a call without explicit input) planning is running. An explicit input
        // skips the planning and queue checks.
        var vm = _sclPanel;
        var edit = _sclEdit;
        if (vm is null || edit is null || edit.DraftErrors.Count != 0 || _sclConfirming
            || (input is null && SplitCollarPlanningNow(edit)))
            return;
        if (input is null && SplitCollarQueueBusy)
        {
            // Each queued step is awaited in turn, because a new one can be queued while the
            // previous one runs. The method stops if the edit or panel is replaced meanwhile, and
            // the preconditions are checked again afterwards.
            while (_sclStepQueue is { IsCompleted: false } pending)
            {
                await pending.ConfigureAwait(true);
                if (!ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel))
                    return;
            }
            if (edit.DraftErrors.Count != 0 || _sclConfirming || SplitCollarPlanningNow(edit))
                return;
        }
        // A pending delayed build is canceled so that a rebuild started another way does not run a
        // second time.
        _sclDelay?.Cancel();

        // The values are copied into a new ordinal dictionary that the whole build works from.
        var values = new Dictionary<string, TemplateParameterValue>(input ?? SplitCollarValues(), StringComparer.Ordinal);
        // U1-re review: the delayed same-input probe outlived migration resolution,
        // erasing the fresh draft with a "same input" reload. Probe only while
        // current (no migration sibling) and applied.
        if (migration is null && edit.IsApplied && edit.Committed is { } applied && SplitCollarSameInput(values, applied))
        {
            // The reload resets the edit to the committed instance and clears its drafts, so no
            // ticket is issued. A pending note is shown once and then cleared.
            ReloadSplitCollarFrom(applied, "Design.SplitCollar.Host.SameInput");
            if (_sclNote is { } sameInputNote) { vm.AppendLocalizedStatus(sameInputNote); _sclNote = null; }
            return;
        }

        // The ticket ties every later accept, fail or retry to this build. Item2 is its
        // cancellation token. `sequence` is the revision this update is prepared under.
        var issued = edit.BeginBuild(CadTemplateInstance.Hash(values));
        var ticket = issued.Item1;
        var token = issued.Item2;
        var sequence = edit.Revision;
        vm.IsBuilding = true;
        SclStatus(vm, "Design.SplitCollar.Host.Building");
        UpdateSplitCollarEligibility();
        _sclBlocked = null;
        // The project owner pair is captured so that each awaited stage can detect a project
        // reload in between. If it changed, the build is retried rather than written into another
        // project.
        var ownerAtDispatch = CadProjectOwner;
        var hostIntegratedSuccess = false;
        try
        {
            // An optional gate is awaited with the build token before evaluation starts.
            if (SplitCollarBuildGate is not null)
                await SplitCollarBuildGate(token).ConfigureAwait(true);
            var evaluation = await SplitCollarEvaluator.EvaluateAsync(SplitCollarInputsFor(values, null), token).ConfigureAwait(true);
            if (ownerAtDispatch.Item1 != CadProjectOwner.Item1 || ownerAtDispatch.Item2 != CadProjectOwner.Item2)
            {
                RetrySplitCollarAfterReload(edit, ticket);
                return;
            }
            // The evaluation is cached under these values, so later callers such as
            // NeedsSplitCollarPriorCommit can consult it.
            RememberSplitCollarEvaluation(SplitCollarEvalKey(values, null), evaluation);
            if (ReferenceEquals(vm, _sclPanel))
            {
                // Ticket-ownership review: a newer same-session build resolving
                // FIRST could publish resolution facts under this older-but-completing
                // ticket, so only the current revision records its evaluation.
                if (edit.Revision == ticket.Revision)
                    _sclLastEvaluation = evaluation;
                vm.RefreshResolution();
            }
            // An evaluation that cannot complete never produces a candidate. It may leave a
            // diagnostic view, then throws so that the catch below reports the failure. The
            // fallback issue uses N-SCL-MESH-INVALID, which is excluded from field location, so it
            // is shown as a whole-model reason.
            if (!evaluation.CanComplete)
            {
                if (evaluation.Drawable && evaluation.Members.Count > 0)
                {
                    // The meshes are built off the UI thread. A null result, meaning one of the
                    // expected geometry exceptions was thrown, clears the diagnostic, and the view
                    // is kept only if this ticket is still the edit's revision.
                    var failedView = await Task.Run(() =>
                        SplitCollarDiagnosticMeshes(evaluation, token), token).ConfigureAwait(true);
                    if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                    {
                        _sclDiagnostic = failedView is null ? null : (evaluation, failedView,
                            evaluation.Members.ToDictionary(r => r, r => SplitCollarGenerator.PrintFrame(evaluation, r), StringComparer.Ordinal));
                        NormalizeSplitCollarView();
                        // U1-re merge: diagnostic pose/mesh changed → repaint (the raw-input
                        // ticket is unchanged so nothing else invalidates the preview).
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _sclEdit))
                {
                    // A member became absent in this evaluation: no previous diagnostic
                    // may survive, and the preview goes with it — a failed gate's stale
                    // geometry is never part of the visible answer.
                    _sclDiagnostic = null;
                    // The view is normalized and repainted because the stale diagnostic was just
                    // removed.
                    NormalizeSplitCollarView();
                    SchedulePreviewRefresh(true);
                }
                // The first validation issue becomes the thrown failure; with none, the generic
                // mesh-invalid issue on body.outerDiameter is used.
                var issues = SplitCollarValidation(evaluation);
                var failure = issues is { Count: > 0 }
                    ? issues[0]
                    : new TemplateValidationIssue("body.outerDiameter", "N-SCL-MESH-INVALID", SplitCollarGenerator.GateFail);
                throw new SplitCollarGenerationException(failure.ParameterId, failure.Code, failure.Message);
            }
            // `committed` is null for an unapplied edit. In that case the update carries the
            // preview members and ignores the migration choice.
            var committed = edit.IsApplied ? edit.Committed : null;
            var update = new SplitCollarUpdate(
                edit.InstanceId, values, sequence)
            {
                Raw = null,
                SuiteName = _sclName,
                MemberNames = SplitCollarMemberNames(values),
                Origin = _sclOrigin,
                PreviewMembers = committed is null ? _sclMembers : null,
                MigrationHow = committed is null ? null : migration,
                VersionBase = SplitCollarVersionBaseFor(committed, values, migration),
                EditSession = _sclEditSession
            };
            var prepared = await _session.PrepareSplitCollarAsync(update, token).ConfigureAwait(true);
            // Applies only to an unapplied set that has a packaged document. When placement
            // returns a different instance, the set is prepared again with the aligned origin and
            // the members just produced, and `with` copies the rest of the update unchanged.
            if (!edit.IsApplied && prepared.Document is { } packaged
                && PlaceNewPartSet(prepared.Instance, packaged) is var aligned && !ReferenceEquals(aligned, prepared.Instance))
            {
                // The centered handle offset moved the body, so the committed origin is
                // the aligned projection's origin; re-package the member-named document
                // on the new transform.
                _sclOrigin = aligned.Origin;
                prepared = await _session.PrepareSplitCollarAsync(
                    update with
                    {
                        Origin = _sclOrigin,
                        PreviewMembers = prepared.Members,
                    }, token).ConfigureAwait(true);
            }
            // U1-B: see the failure branch's identical guard.
            if (ownerAtDispatch.Item1 != CadProjectOwner.Item1 || ownerAtDispatch.Item2 != CadProjectOwner.Item2)
            {
                // The owner is checked a second time because preparation also awaited.
                RetrySplitCollarAfterReload(edit, ticket);
                return;
            }
            // When preparation reports no change, the committed instance is reloaded instead of
            // being accepted a second time.
            if (prepared.NoChange)
            {
                if (ReferenceEquals(edit, _sclEdit) && edit.Committed is { } sameKept)
                    ReloadSplitCollarFrom(sameKept, "Design.SplitCollar.Host.SameInput");
                return;
            }
            // TryAccept fails when a newer ticket has been issued. The result is dropped, and the
            // finally block still refreshes the panel.
            if (!ReferenceEquals(edit, _sclEdit)
                || !edit.TryAccept(ticket, prepared.Instance, true,
                    new TemplateResultCapabilities(true, true)))
            {
                return;
            }
            _sclSwitchDraftNote = null;
            _sclFailure = null;
            _sclLockBlock = null;
            // A candidate waiting on a migration choice is only shown. Its per-role meshes and
            // print frames form the diagnostic, and _sclAwait keeps the candidate, ticket and
            // values so the choice can complete it later without another build.
            if (prepared.AwaitingMigration)
            {
                _sclDiagnostic = (evaluation, prepared.Instance.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal), prepared.Instance.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                _sclAwait = (prepared, ticket, values);
                NormalizeSplitCollarView();
                vm.SetLocalizedStatus(static () => SclT("Design.SplitCollar.Identity.DraftAwaiting"));
                if (_sclNote is { } migrationNote) { vm.AppendLocalizedStatus(migrationNote); _sclNote = null; }
                vm.ClearGenerationIssues();
                return;
            }
            // null diagnostic only on clearsFailureLifecycle success (R15-A18).
            _sclDiagnostic = null;
            _sclAwait = null;
            // From here the candidate is the edit's result. Item ids come from the active print
            // members, and the preview member list is replaced only before the first commit.
            _sclResult = prepared.Instance;
            _sclCandidate = prepared;
            _sclTicket = ticket;
            _sclItemIds = prepared.Members.ActivePrint.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (committed is null)
                _sclMembers = prepared.Members;
            // Reload-safe selection: a role absent from the new identity clears
            // concretely, never a stale hit-test against a removed member.
            if (_sclSelectedRole is { } chosenRole && !_sclItemIds.ContainsKey(chosenRole))
                _sclSelectedRole = null;
            // The flag is set before the commit, so that a commit exception that TryFail cannot
            // record still invalidates the edit and stops the spinner (see the catch below).
            hostIntegratedSuccess = true;
            // An applied panel commits at once and passes whether a migration was chosen. An
            // unapplied panel only shows the preview and frames it.
            if (vm.IsApplied)
                CommitSplitCollarCandidate(prepared, ticket, committed, migration is not null);
            else
            {
                _session.ShowPartSetPreview(prepared.Instance, prepared.Document);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeSplitCollarView();
            _sclPriorInput = SplitCollarValues();
            // These are captured now so that the status delegate keeps describing this build, even
            // if the panel or the result later change.
            var displayVersion = prepared.Instance.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => displayWasApplied ? SclF("Design.SplitCollar.Host.Updated", displayVersion) : SclT("Design.SplitCollar.Host.PreviewValid"));
            // The member-change note is shown only for a build that was committed.
            if (displayWasApplied && _sclMembersNote is { } membersNote)
                vm.AppendLocalizedStatus(membersNote);
            if (_sclNote is { } successNote)
            {
                vm.AppendLocalizedStatus(successNote);
                _sclNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (SplitCollarStaleResultException)
        {
            // A stale result is retried only while this ticket is still the edit's revision.
            if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                RetrySplitCollarAfterReload(edit, ticket);
        }
        catch (Exception exception)
        {
            // When TryFail rejects the ticket, the failure is ignored unless it came after this
            // build's own acceptance and the revision is unchanged. In that case the edit is
            // invalidated so the accepted but uncommitted result is not used.
            if (!ReferenceEquals(edit, _sclEdit)) { return; }
            if (!edit.TryFail(ticket))
            {
                if (!hostIntegratedSuccess || edit.Revision != ticket.Revision) { return; }
                edit.Invalidate();
                vm.IsBuilding = false;
            }
            _sclAwait = null;
            CadFailureDiagnostics.ReportTemplateFailure("SplitCollar", exception);
            string? field;
            // A lock block replaces the normal report. It records the block and a requirement
            // message with no field, opens the lock dialog without awaiting it, and returns before
            // any generation issues are reported.
            if (CadDesignSession.TryGetSplitCollarLockBlock(exception, out var lockBlock) && lockBlock is not null)
            {
                _sclLockBlock = lockBlock;
                _sclBlocked = SplitCollarLockMessageText(lockBlock);
                _sclFailure = (null, static () => SclT("Design.SplitCollar.Host.Failure.ExportRequirement"), Array.Empty<string>());
                _sclNote = null;
                vm.ClearGenerationIssues();
                _ = ShowSplitCollarLockBlockAsync(lockBlock, SplitCollarLockTrigger.Rebuild);
                return;
            }
            // A field is taken only from a host failure, or from a generation failure other than
            // the mesh-invalid fallback. A field the panel does not have is reset to null below.
            field = exception is TemplateHostFailureException hostFailure ? hostFailure.Field
                : exception is SplitCollarGenerationException generation && generation.Code != "N-SCL-MESH-INVALID" ? generation.Field
                : null;
            // The text is kept as a delegate for _sclFailure and is evaluated once here for the
            // blocked message.
            Func<string> failureText = () => SplitCollarFailureText(exception);
            var failureMessage = failureText();
            if (exception is PartSetBlockedException) { _sclBlocked = failureMessage; }
            if (field is not null && !vm.Fields.ContainsKey(field)) { field = null; }
            var correction = (exception as TemplateHostFailureException)?.Correction;
            IReadOnlyList<string> correctionValues = correction is null ? Array.Empty<string>() : new[] { correction };
            _sclFailure = (field, failureText, correctionValues);
            _sclNote = null;
            // The panel is scrolled to the field only when it accepts the field failure and a
            // field is known.
            if (vm.ReportBuildFailure(field) && field is not null) { SplitCollarLocate(field); }
            vm.ReportGenerationIssues([new(field, exception.Message, correctionValues.FirstOrDefault(), SplitCollarFailureKey)
            {
                PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                Code = (exception as SplitCollarGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code
            }], true);
            // The kept status names the committed version, or no version before the first commit.
            // The whole reason is shown for blocked sets and for failures with no field.
            var keptVersion = edit.Committed?.ResultVersion;
            var wholeReason = exception is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() => SplitCollarKeptStatus(keptVersion, wholeReason, exception, vm));
            // The switch note is appended only if it was recorded for exactly these failed values,
            // compared by hash.
            if (_sclSwitchDraftNote is (var switchDraftHash, var switchDraftNote) && switchDraftHash == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(switchDraftNote);
        }
        finally
        {
            // Only the build that still owns the shared gate (revision, not instance —
            // two same-session acceptances keep the instance) may clear the header spinner.
            if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run on every exit, including early returns and cancellation.
            UpdateSplitCollarEligibility();
            RefreshSplitCollarPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }

    /// <summary>
    /// Does nothing unless the ticket is still the edit's revision. Otherwise it invalidates the
    /// result, stops the spinner and goes through the normal 400 ms schedule.
    /// </summary>
    private void RetrySplitCollarAfterReload(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateBuildTicket ticket)
    {
        if (!ReferenceEquals(edit, _sclEdit) || edit.Revision != ticket.Revision) return;
        edit.Invalidate(); if (_sclPanel is not null) _sclPanel.IsBuilding = false; ScheduleSplitCollarBuild();
    }

    /// <summary>
    /// The placement is computed once and applied to every member mesh. If any member throws one of
    /// the three listed exception types, the whole dictionary is dropped (null) rather than
    /// returned in part. Cancellation and other exceptions propagate.
    /// </summary>
    internal static IReadOnlyDictionary<string, CadMeshData>? SplitCollarDiagnosticMeshes(
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation model,
        System.Threading.CancellationToken token)
    {
        try
        {
            var placement = TorviNia.Geometry.Templates.SplitCollar.SplitCollarGenerator.Placement(model);
            return model.Members.ToDictionary(r => r, r =>
                TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Transform(
                    TorviNia.Geometry.Templates.SplitCollar.SplitCollarGenerator.BuildMember(model, r, token),
                    placement),
                StringComparer.Ordinal);
        }
        catch (Exception e) when (e is TorviNia.Geometry.Templates.SplitCollar.SplitCollarGenerationException
            or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// _sclCommitting holds deferred drafts back for the whole commit. When the switch fields
    /// changed, the generator version changed, or a migration was confirmed, no edit identity is
    /// passed to CommitSplitCollar. In those cases, and on a first commit, the version base
    /// restarts from this instance. The finally block clears the flag and records the document even
    /// when the commit throws, which skips the item-card refresh.
    /// </summary>
    private void CommitSplitCollarCandidate(SplitCollarCandidate candidate, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous, bool migrationConfirmed = false)
    {
        _sclCommitting = true;
        try
        {
            var committed = candidate.Instance;
            var separated = previous is not null && SplitCollarSeparateStep(previous.Parameters, committed.Parameters);
            var version = previous is not null && previous.GeneratorVersion != committed.GeneratorVersion;
            _session.CommitSplitCollar(candidate, _sclEdit!.Revision,
                () => _sclEdit?.CanUseCurrentResult ?? false,
                (separated || version || migrationConfirmed) ? null : ticket.EditIdentity,
                _sclEditSession);
            _sclEdit!.ConfirmCommitted(committed); _sclResultVersion = committed.ResultVersion;
            _sclItemIds = committed.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
            _sclMembersNote = previous is null ? null : SplitCollarMembersNote(previous, committed);
            if (previous is null || separated || version || migrationConfirmed) _sclVersionBase = committed;
        }
        finally { _sclObservedDocument = _session.Document; _sclCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Missing keys read as null, so a switch field present on only one side counts as a change.
    /// Equals also compares two nulls as equal.
    /// </summary>
    internal static bool SplitCollarSeparateStep(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after)
    {
        return SplitCollarSwitchFields.Any(k => !Equals(
            before.GetValueOrDefault(k), after.GetValueOrDefault(k)));
    }

    /// <summary>
    /// A version base is returned only for a later commit of the same instance, without a
    /// migration, whose new values keep every switch field unchanged. Otherwise it is null.
    /// </summary>
    private CadPartSetTemplateInstance? SplitCollarVersionBaseFor(CadPartSetTemplateInstance? previous,
        IReadOnlyDictionary<string, TemplateParameterValue> values, string? migration)
    {
        if (previous is null || migration is not null || _sclVersionBase is not { } base_ || base_.InstanceId != previous.InstanceId)
            return null;
        return SplitCollarSeparateStep(previous.Parameters, values) ? null : base_;
    }

    /// <summary>
    /// Builds clause delegates per role. A new role is Restored if it was dormant in the previous
    /// table, or Added otherwise. A kept role is Changed when its fingerprints differ, comparing
    /// geometry fingerprints if both exist and mesh fingerprints if not. It is IdentityOnly when
    /// only the revision rose: for example, a null old revision (1) and new revision 2 with equal
    /// fingerprints. A removed role becomes Dormant. With no clauses the note reports the version
    /// unchanged.
    /// </summary>
    internal static Func<string> SplitCollarMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        var dormant = SplitCollarMemberTables.Read(before.Parameters).Table?.DormantPrint
            ?? new Dictionary<string, SplitCollarDormantPrintMember>(StringComparer.Ordinal);
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role); var role = SplitCollarRoleName(output.Role);
            var revision = output.Revision ?? 1;
            var number = SplitCollarParameterResolver.ShortId(output.ItemId);
            if (old is null)
            {
                if (dormant.ContainsKey(output.Role))
                    parts.Add(() => SclF("Design.SplitCollar.Host.Member.Restored", role, number, revision));
                else parts.Add(() => SclF("Design.SplitCollar.Host.Member.Added", role, number, revision));
            }
            else if (!(old.GeometryFingerprint is { } og && output.GeometryFingerprint is { } nu
                    ? og == nu : old.MeshFingerprint == output.MeshFingerprint))
                parts.Add(() => SclF("Design.SplitCollar.Host.Member.Changed", role, revision));
            else if (revision > (old.Revision ?? 1))
                parts.Add(() => SclF("Design.SplitCollar.Host.Member.IdentityOnly", role, revision));
        }
        foreach (var output in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var role = SplitCollarRoleName(output.Role);
            var number = SplitCollarParameterResolver.ShortId(output.ItemId);
            parts.Add(() => SclF("Design.SplitCollar.Host.Member.Dormant", role, number));
        }
        var version = after.ResultVersion;
        return () => parts.Count == 0 ? SclF("Design.SplitCollar.Host.Member.Same", version)
            : string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"), parts.Select(p => p()));
    }

    /// <summary>
    /// Applies only when the edit's current result is usable and the preview candidate could be
    /// confirmed current.
    /// </summary>
    private async Task ApplySplitCollarFromPanelAsync()
    {
        if (_sclEdit is not { CanUseCurrentResult: true } edit || !await RefreshSplitCollarPreviewCandidateAsync(edit)) return;
        ApplySplitCollar();
    }

    /// <summary>
    /// Returns true at once for an applied edit or a shown candidate that is still current.
    /// Otherwise the candidate is prepared again from the current values. After the await, the
    /// edit, the result and the candidate's currency are all checked again, because another call
    /// may have installed a candidate meanwhile. A new ticket then accepts the candidate.
    /// </summary>
    internal async Task<bool> RefreshSplitCollarPreviewCandidateAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _sclEdit)) return false;
        if (edit.IsApplied || (_sclCandidate is { } shown && _session.IsSplitCollarCandidateCurrent(shown))) return true;
        if (_sclResult is not { } rr || !edit.CanUseCurrentResult) return false;
        try
        {
            var values = SplitCollarValues();
            var candidate = await _session.PrepareSplitCollarAsync(new SplitCollarUpdate(edit.InstanceId,
                values, edit.Revision) { SuiteName = _sclName, MemberNames = SplitCollarMemberNames(values),
                Origin = _sclOrigin, PreviewMembers = _sclMembers, EditSession = _sclEditSession }, CancellationToken.None);
            if (!ReferenceEquals(edit, _sclEdit) || edit.IsApplied || !edit.CanUseCurrentResult) return false;
            if (_sclCandidate is { } p && _session.IsSplitCollarCandidateCurrent(p)) return true;
            if (!ReferenceEquals(rr, _sclResult) || candidate.Document is null
                || !_session.IsSplitCollarCandidateCurrent(candidate)) return false;
            var ticket = edit.BeginBuild(CadTemplateInstance.Hash(values)).Ticket;
            if (!edit.TryAccept(ticket, candidate.Instance, true, new TemplateResultCapabilities(true, true))) return false;
            _sclCandidate = candidate; _sclResult = candidate.Instance; _sclTicket = ticket;
            _sclMembers = candidate.Members;
            _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
            return true;
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown on the panel only while this edit is current, and the method
            // answers false.
            if (ReferenceEquals(edit, _sclEdit) && _sclPanel is { } p) p.SetFailureStatus(failure, true);
        }
        return false;
    }

    /// <summary>
    /// Commits only when the edit's current result is exactly the prepared candidate instance.
    /// Passing no previous instance makes this a first commit, so the version base restarts and no
    /// member note is made.
    /// </summary>
    private void ApplySplitCollar()
    {
        if (_sclCandidate is not { } candidate || _sclTicket is null || _sclEdit is not { } edit ||
            edit.RequireCurrentResult(false) is not { } current || !ReferenceEquals(current, candidate.Instance)) return;
        try { CommitSplitCollarCandidate(candidate, _sclTicket, null); }
        catch (SplitCollarStaleResultException) { RetrySplitCollarAfterReload(edit, _sclTicket); return; }
        catch (PartSetBlockedException blocked)
        {
            if (_sclPanel is { } p) p.SetLocalizedStatus(() => PartSetBlockText(
                SplitCollarArgumentText(blocked.Message), blocked.Code)); return;
        }
        // If the commit did not leave the edit applied, the panel is left as it was. Otherwise the
        // edit ends and the first output is selected.
        if (!edit.IsApplied) return;
        _sclPanel!.IsApplied = true;
        edit.EndEdit();
        if (current.Outputs.Count > 0) SelectDesignItems([current.Outputs[0].ItemId]);
        UpdateSplitCollarEligibility(); RefreshSplitCollarPanel(); RefreshViewportDimensions();
    }

    /// <summary>
    /// The generation counter is increased and the queue cleared. Deferred drafts are removed, so
    /// any waiting DeferSplitCollarDraftAsync finds nothing and exits. Their panel drafts are
    /// discarded under _sclUpdating so the resulting events are ignored.
    /// </summary>
    private void DropSplitCollarPendingSteps()
    {
        _sclQueueGeneration++;
        _sclQueuedSteps.Clear(); _sclStepQueue = null; _sclLastStepStructural = false;
        var drafts = _sclDeferredDrafts.Keys.ToArray();
        _sclDeferredDrafts.Clear();
        if (drafts.Length == 0 || _sclPanel is not { } panel) return;
        _sclUpdating = true;
        try { foreach (var field in drafts) DiscardSplitCollarFieldDraft(panel, field); }
        finally { _sclUpdating = false; }
    }

    /// <summary>
    /// Queued steps are dropped first, so nothing queued runs on top of the reloaded committed
    /// values.
    /// </summary>
    public void RevertSplitCollarToCommitted()
    {
        if (_sclEdit?.Committed is not { } committed || _sclPanel is null) return;
        DropSplitCollarPendingSteps();
        ReloadSplitCollarFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardSplitCollarDraft()
    {
        // An edit with a committed instance is reverted; one that was never committed is closed.
        if (_sclEdit is { Committed: not null }) RevertSplitCollarToCommitted(); else CloseSplitCollar();
    }

    /// <summary>
    /// Order matters: the delayed build is canceled and the result invalidated before the values
    /// are rewritten. Drafts are then resolved under _sclUpdating, and finally a ticket built from
    /// the instance's own fingerprint accepts and confirms it, so the result and the committed
    /// state are the same instance. All candidate, failure and diagnostic state is cleared.
    /// </summary>
    private void ReloadSplitCollarFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_sclEdit is not { } edit || _sclPanel is not { } panel) return;
        _sclDelay?.Cancel();
        edit.Invalidate();
        SetSplitCollarWholeValues(instance.Parameters);
        _sclUpdating = true;
        try { foreach (var field in edit.DraftErrors.Keys.ToArray())
        { edit.ResolveDraft(field); DiscardSplitCollarFieldDraft(panel, field); } }
        finally { _sclUpdating = false; }
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _sclResult = instance;
        _sclResultVersion = instance.ResultVersion;
        _sclItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        if (_sclSelectedRole is not null && !_sclItemIds.ContainsKey(_sclSelectedRole)) _sclSelectedRole = null;
        _sclCandidate = null;
        _sclTicket = null;
        _sclBlocked = null;
        _sclFailure = null;
        _sclDiagnostic = null;
        _sclAwait = null;
        _sclLockBlock = null;
        _sclPriorInput = SplitCollarValues();
        NormalizeSplitCollarView();
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        SclStatus(panel, statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Gives a reason only for this edit's instance while it cannot output; null means no
    /// objection.
    /// </summary>
    private string? SplitCollarReadinessReason(Guid instanceId)
    {
        var edit = _sclEdit;
        if (edit is null || edit.InstanceId != instanceId) return null;
        if (!edit.CanOutput) return CadTexts.Format("Template.Host.NotReadyReason", _sclName);
        return null;
    }

    /// <summary>
    /// Asks only when an applied edit cannot output and has a committed version. Any answer other
    /// than a discard choice, or an edit replaced during the dialog, returns false and stops the
    /// undo or redo. A discard reverts to the committed version first.
    /// </summary>
    private async Task<bool> ConfirmSplitCollarDraftBeforeHistoryAsync(bool undo)
    {
        if (_sclEdit is { IsApplied: true, CanOutput: false } edit && edit.Committed is not null && _sclPanel is not null)
        {
            StopSplitCollarBuildForAsk(edit);
            var choice = await AskSplitCollarAsync(SclT("Design.SplitCollar.PendingTitle"),
                CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo" : "Template.Host.HistoryBody.Redo", _sclName, edit.Committed.ResultVersion), "continue",
                CadTexts["Template.Host.ContinueFix"],
                [(undo ? "discard-undo" : "discard-redo", CadTexts[undo ? "Template.Host.HistoryDiscard.Undo" : "Template.Host.HistoryDiscard.Redo"], "danger")]);
            if ((choice != "discard-undo" && choice != "discard-redo") || !ReferenceEquals(edit, _sclEdit)) return false;
            RevertSplitCollarToCommitted();
        }
        return true;
    }

    // Save as: copy the current split collar into a new set named by the session, then edit the copy
    // (the siblings' form, DuplicatePictureFrameAsync / DuplicateKnobPullAsync).
    private async Task DuplicateSplitCollarAsync()
    {
        var edit = _sclEdit;
        // The committed instance is copied, not the draft, and only while the edit can output.
        if (edit is not { CanOutput: true } || edit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(
                committed.InstanceId, _session.NextPartSetName(SclT("Design.SplitCollar.DefaultName")));
            // The editor moves to the copy before the copied status is shown. Only
            // invalid-operation and invalid-data failures are reported on the panel.
            await EditSplitCollarAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(SclF("Design.SplitCollar.Host.Copied", copy.SuiteName)));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            _sclPanel?.SetFailureStatus(exception, false);
        }
    }
}
