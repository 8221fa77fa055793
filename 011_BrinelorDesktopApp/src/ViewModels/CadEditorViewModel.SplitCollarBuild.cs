/*
 * Runs one asynchronous split-collar build from the panel's values or from explicit input, then
 * commits it, previews it, parks it as a draft awaiting migration, or records a failure. The edit
 * state issues a revision-stamped ticket and a cancellation token, and evaluation and packaging
 * then go through the design session. Other work can replace the edit, panel, revision or project
 * owner while the build awaits. So after each await the code rechecks that these are still the
 * same, and a result that lost ownership is dropped or retried.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
        /// <summary>
        /// A null input means the current panel values are built; a null migration means no
        /// migration choice is forwarded, and only then may the same-input shortcut reload the
        /// applied result.
        /// </summary>
        private async Task PrimeSplitCollarBuild(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, bool? migration = null)
        {
            var vm = _sclPanel;
            var edit = _sclEdit;
            // Returns without a build if there is no panel or edit, the draft has errors, or a
            // confirmation is in progress. Planning blocks only panel-driven builds; explicit
            // input skips that check.
            if (vm is null || edit is null || edit.DraftErrors.Count != 0 || _sclConfirming
                || (input is null && SplitCollarPlanningNow(edit)))
                return;
            if (input is null && SplitCollarQueueBusy)
            {
                // Loops because one completed queue step can leave another pending; after each
                // wait, a replaced edit or panel means this request is obsolete.
                while (_sclStepQueue is { IsCompleted: false } pending)
                {
                    await pending.ConfigureAwait(true);
                    if (!ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel))
                        return;
                }
                // The wait can outlast the first guard, so draft errors, confirmation and planning
                // are checked again before anything is dispatched.
                if (edit.DraftErrors.Count != 0 || _sclConfirming || SplitCollarPlanningNow(edit))
                    return;
            }
            // Cancels any delayed build so it cannot fire again for values this call is already
            // handling.
            _sclDelay?.Cancel();

            // Copies the values with exact ordinal keys, so later changes to the caller's
            // dictionary or the panel cannot alter this build.
            var values = new Dictionary<string, TemplateParameterValue>(input ?? SplitCollarValues(), StringComparer.Ordinal);
            // U1-re review: the delayed same-input probe outlived migration resolution,
            // erasing the fresh draft with a "same input" reload. Probe only while
            // current (no migration sibling) and applied.
            if (migration is null && edit.IsApplied && edit.Committed is { } applied && SplitCollarSameInput(values, applied))
            {
                // When the values match the applied result, it reloads that result instead of
                // rebuilding; a pending note is shown once and then cleared.
                ReloadSplitCollarFrom(applied, "Design.SplitCollar.Host.SameInput");
                if (_sclNote is { } sameInputNote) { vm.AppendLocalizedStatus(sameInputNote); _sclNote = null; }
                return;
            }

            // BeginBuild hashes the values and returns the ticket and token. ticket.Revision
            // decides later whether this build still owns the result, and sequence records the
            // revision at dispatch for the update.
            var issued = edit.BeginBuild(CadTemplateInstance.Hash(values));
            var ticket = issued.Item1;
            var token = issued.Item2;
            var sequence = edit.Revision;
            vm.IsBuilding = true;
            SclStatus(vm, "Design.SplitCollar.Host.Building");
            UpdateSplitCollarEligibility();
            _sclBlocked = null;
            // Snapshots the project owner pair; if either part differs after evaluation or
            // packaging, the result belongs to a reloaded project and is retried rather than
            // applied.
            var ownerAtDispatch = CadProjectOwner;
            var hostIntegratedSuccess = false;
            try
            {
                // The optional gate is awaited with the build token before evaluation starts.
                if (SplitCollarBuildGate is not null)
                    await SplitCollarBuildGate(token).ConfigureAwait(true);
                var evaluation = await SplitCollarEvaluator.EvaluateAsync(SplitCollarInputsFor(values, null), token).ConfigureAwait(true);
                if (ownerAtDispatch.Item1 != CadProjectOwner.Item1 || ownerAtDispatch.Item2 != CadProjectOwner.Item2)
                {
                    RetrySplitCollarAfterReload(edit, ticket);
                    return;
                }
                // Caches the evaluation under its key even when the panel was replaced meanwhile.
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
                // A non-completing evaluation still draws diagnostics. If it is drawable with
                // members, meshes are generated off the UI thread and stored with each member's
                // pose, but only while this edit and revision are current.
                if (!evaluation.CanComplete)
                {
                    if (evaluation.Drawable && evaluation.Members.Count > 0)
                    {
                        var failedView = await Task.Run(() =>
                            SplitCollarGenerator.GenerateMembers(evaluation, values, token), token).ConfigureAwait(true);
                        if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                        {
                            _sclDiagnostic = failedView is null ? null : (evaluation, failedView,
                                evaluation.Members.ToDictionary(r => r, r => evaluation.Views[r].Pose, StringComparer.Ordinal));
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
                        // Clearing the diagnostic and repainting keeps geometry from an earlier
                        // evaluation out of the preview.
                        NormalizeSplitCollarView();
                        SchedulePreviewRefresh(true);
                    }
                    // The first validation issue becomes the thrown failure. Without one, the
                    // fallback code N-SCL-MESH-INVALID is used, and the catch block deliberately
                    // attaches no field to that code.
                    var issues = SplitCollarValidation(evaluation);
                    var failure = issues is { Count: > 0 }
                        ? issues[0]
                        : new TemplateValidationIssue("body.outerDiameter", "N-SCL-MESH-INVALID", SplitCollarGenerator.GateFail);
                    throw new SplitCollarGenerationException(failure.ParameterId, failure.Code, failure.Message);
                }
                // committed is set only for an applied edit. It decides what the update carries:
                // preview members for a new part set, the migration choice for an applied one.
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
                // For an unapplied set with a packaged document, PlaceNewPartSet may return a
                // different instance. Only then is the set packaged again on the aligned origin,
                // reusing the first pass's members.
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
                    RetrySplitCollarAfterReload(edit, ticket);
                    return;
                }
                // NoChange returns without TryAccept and only reloads the committed result when
                // this edit is still current.
                if (prepared.NoChange)
                {
                    if (ReferenceEquals(edit, _sclEdit) && edit.Committed is { } sameKept)
                        ReloadSplitCollarFrom(sameKept, "Design.SplitCollar.Host.SameInput");
                    return;
                }
                // TryAccept refuses a ticket that is no longer current; the build then ends
                // quietly and the finally block still refreshes the view.
                if (!ReferenceEquals(edit, _sclEdit)
                    || !edit.TryAccept(ticket, prepared.Instance, true,
                        new TemplateResultCapabilities(true, true)))
                {
                    return;
                }
                _sclSwitchDraftNote = null;
                _sclFailure = null;
                _sclLockBlock = null;
                // A result awaiting migration is not committed. Its meshes and print frames become
                // the diagnostic view, and prepared, ticket and values are parked in _sclAwait for
                // later resolution.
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
                _sclResult = prepared.Instance;
                _sclCandidate = prepared;
                _sclTicket = ticket;
                // Item ids are copied from the active print members with ordinal keys; the
                // selection check below relies on them.
                _sclItemIds = prepared.Members.ActivePrint.ToDictionary(
                    p => p.Key, p => p.Value, StringComparer.Ordinal);
                // Members are replaced only for a new part set, matching the PreviewMembers sent
                // in the update.
                if (committed is null)
                    _sclMembers = prepared.Members;
                // Reload-safe selection: a role absent from the new identity clears
                // concretely, never a stale hit-test against a removed member.
                if (_sclSelectedRole is { } chosenRole && !_sclItemIds.ContainsKey(chosenRole))
                    _sclSelectedRole = null;
                // The flag is set before commit or preview. If those steps throw after TryAccept,
                // TryFail refuses, and the catch uses the flag to invalidate the edit instead of
                // ignoring the error.
                hostIntegratedSuccess = true;
                if (vm.IsApplied)
                    CommitSplitCollarCandidate(prepared, ticket, committed, migration is not null);
                else
                {
                    _session.ShowPartSetPreview(prepared.Instance, prepared.Document);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizeSplitCollarView();
                // The panel's values after success are remembered, read again from the panel
                // rather than from the dispatched copy.
                _sclPriorInput = SplitCollarValues();
                // Version and applied state are captured in locals, so the status text built later
                // shows this build's figures, not later state.
                var displayVersion = prepared.Instance.ResultVersion;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => string.Format(CultureInfo.CurrentCulture, SclT("Design.SplitCollar.Host.Applied"),
                    displayVersion.MajorVersion, displayVersion.MinorVersion, displayVersion.PatchVersion));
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
                // A stale result is retried only while this edit and revision are still current;
                // otherwise a newer build handles it.
                if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                    RetrySplitCollarAfterReload(edit, ticket);
            }
            catch (Exception exception)
            {
                // A failure from a replaced edit is ignored. If TryFail refuses, the error counts
                // only when this build already integrated its result and still owns the revision.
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
                // A lock block gets its own message and dialog, started without awaiting, and
                // returns before generic failure reporting.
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
                // The field comes from a host failure, or from a generation failure other than the
                // fallback mesh code; any other exception has no field.
                field = exception is TemplateHostFailureException hostFailure ? hostFailure.Field
                    : exception is SplitCollarGenerationException generation && generation.Code != "N-SCL-MESH-INVALID" ? generation.Field
                    : null;
                // The text is a delegate so it can be produced again; for a blocked part set the
                // same text is also stored in _sclBlocked.
                Func<string> failureText = () => exception is PartSetBlockedException ? CadDesignSession.PartSetBlockedText(exception) : CadDesignSession.TemplateFailureText(exception);
                var failureMessage = failureText();
                if (exception is PartSetBlockedException) { _sclBlocked = failureMessage; }
                // A field the panel does not contain is dropped, so no location is attempted for
                // an unknown key.
                if (field is not null && !vm.Fields.ContainsKey(field)) { field = null; }
                var correction = (exception as TemplateHostFailureException)?.Correction;
                IReadOnlyList<string> correctionValues = correction is null ? Array.Empty<string>() : new[] { correction };
                _sclFailure = (field, failureText, correctionValues);
                _sclNote = null;
                // The field is located only when ReportBuildFailure returns true and a field
                // remains.
                if (vm.ReportBuildFailure(field) && field is not null) { SplitCollarLocate(field); }
                vm.ReportGenerationIssues([new(field, exception.Message, correctionValues.FirstOrDefault(), SplitCollarFailureKey)
                {
                    PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                    Code = (exception as SplitCollarGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code
                }], true);
                // The status is sticky when a committed version survives, and it names the whole
                // reason when the set is blocked or no field applies.
                var keptVersion = edit.Committed?.ResultVersion;
                var wholeReason = exception is PartSetBlockedException || field is null;
                vm.SetLocalizedStatus(() => CadDesignSession.SplitCollarFailureText(exception,
                    sticky: keptVersion is not null, patchStarted: false, field: field,
                    decorationLocated: false, wholeReason: wholeReason,
                    proposal: _session.TryPreviewSplitCollarResult(ticket)));
                // The switch-draft note is appended only when its hash equals the hash of this
                // build's values.
                if (_sclSwitchDraftNote is (var switchDraftHash, var switchDraftNote) && switchDraftHash == CadTemplateInstance.Hash(values))
                    vm.AppendLocalizedStatus(switchDraftNote);
            }
            finally
            {
                // Only the build that still owns the shared gate (revision, not instance —
                // two same-session acceptances keep the instance) may clear the header spinner.
                if (ReferenceEquals(edit, _sclEdit) && edit.Revision == ticket.Revision)
                    vm.IsBuilding = false;
                // These refreshes run for every outcome, including the early returns inside the
                // try block.
                UpdateSplitCollarEligibility();
                RefreshSplitCollarPanel();
                RefreshViewportDimensions();
                RefreshObjectTree();
            }
        }
}
