/*
 * Rebuilds the bearing-housing part set from the panel's draft values or from an explicit input.
 * It waits out queued steps, reloads the committed instance when an applied input is unchanged,
 * then evaluates the fit profile and model and asks the session for a candidate. A model that
 * cannot complete may still be drawn as a diagnostic preview before it is turned into a failure.
 * An accepted candidate is held for migration confirmation, committed when the panel is applied,
 * or shown as a preview. Shared fields such as _brhEdit, _brhPanel and CadProjectOwner are
 * re-checked after awaits, so results from a replaced edit or project are dropped or retried.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
private async Task RebuildBearingHousingAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        // Local copies of the panel and edit state; comparing them with the fields after an await
        // shows whether the user switched away meanwhile.
        TemplateSettingsViewModel? vm = _brhPanel;
        var state = _brhEdit;
        // An explicit input skips only the planning check; draft errors and an open confirmation
        // block every call.
        if (vm is null || state is null || state.DraftErrors.Count > 0
            || _brhConfirming || input is null && BearingHousingPlanning(state)) return;

        if (input is null && BearingHousingQueueBusy)
        {
            // The queue field is re-read after each await because a finished step may have queued
            // another; the loop ends once no incomplete step remains.
            while (true)
            {
                Task? queued = _brhStepQueue;
                if (queued is null || queued.IsCompleted) break;
                await queued;
                // The edit or panel was replaced while waiting, so this rebuild is dropped.
                if (!ReferenceEquals(state, _brhEdit) || !ReferenceEquals(vm, _brhPanel)) return;
            }
            // Queued steps may have added draft errors, a confirmation or planning, so the guards
            // are checked again.
            if (state.DraftErrors.Count > 0 || _brhConfirming || BearingHousingPlanning(state)) return;
        }

        // Any pending delayed rebuild is cancelled because this call builds the latest values now.
        _brhDelay?.Cancel();
        IReadOnlyDictionary<string, TemplateParameterValue> snapshot =
            input ?? BearingHousingValues();
        // An ordinal-keyed copy is taken, so hashing and lookups do not depend on the comparer of
        // the caller's dictionary.
        var values = new Dictionary<string, TemplateParameterValue>(snapshot, StringComparer.Ordinal);
        // A same-input commit would discard a Migration pending with no
        // direct draft change, so a migration always rebuilds.
        if (migration is null && state.IsApplied && state.Committed is { } sameInput
            && BearingHousingSameInput(values, sameInput))
        {
            // An unchanged applied input reloads the committed instance instead of rebuilding; a
            // pending note is shown once and then cleared.
            ReloadBearingHousingFrom(sameInput, "Design.BearingHousing.Host.SameInput");
            if (_brhNote is { } sameNote)
            {
                vm.AppendLocalizedStatus(sameNote);
                _brhNote = null;
            }
            return;
        }

        // The ticket and token are tied to the input hash; the same ticket later goes to
        // TryAccept, TryFail and the retry path.
        var (expectedVersion, token) = state.BeginBuild(
            CadTemplateInstance.Hash(values));
        // The revision is captured before any await and is sent as the expected revision of the
        // request.
        long expectedRevision = state.Revision;
        vm.IsBuilding = true;
        BrhStatus(vm, "Design.BearingHousing.Host.Building");
        UpdateBearingHousingEligibility();
        _brhBlocked = null;
        // The owner is captured so a project reload during the awaits triggers a retry instead of
        // applying into the wrong project.
        var owner = CadProjectOwner;
        bool previewBuilt = false;
        try
        {
            // One fit-profile snapshot, looked up by the "j03.ref" value, feeds the evaluation,
            // the cache key and the request alike.
            BearingHousingFitProfile? fitSnapshot =
                await BearingHousingProfileAsync(
                    BearingHousingParameterResolver.T(values, "j03.ref"), token);

            BearingHousingEvaluation model =
                await BearingHousingEvaluator.EvaluateAsync(
                    BearingHousingInputsFor(values, null, fitSnapshot), token);

            if (owner != CadProjectOwner)
            {
                RetryBearingHousingAfterReload(state, expectedVersion);
                return;
            }
            // The evaluation is cached under a key built from the same values and profile.
            RememberBearingHousingEvaluation(
                BearingHousingEvalKey(values, null, fitSnapshot), model);
            // Only the panel that is still open receives the evaluation for display.
            if (ReferenceEquals(vm, _brhPanel))
            {
                _brhLastEvaluation = model;
                vm.RefreshResolution();
            }
            if (!model.CanComplete)
            {
                // A preview-only evaluation still draws, so the user sees what
                // the chain produces and reads why it does not complete.
                // Mesh generation runs off the UI thread.
                if (model.Drawable && model.Members.Count > 0)
                {
                    // One mesh per member role is built on the thread pool, and the token cancels
                    // it.
                    IReadOnlyDictionary<string, CadMeshData>? meshes =
                        await Task.Run(() => (IReadOnlyDictionary<string, CadMeshData>)model.Members.ToDictionary(
                            role => role, role => BearingHousingGenerator.BuildMember(model, role, token), StringComparer.Ordinal), token);
                    // Each member stands in its template frame, as Generate places it.
                    var poses = model.Members.ToDictionary(
                        role => role, role => BearingHousingGenerator.TemplateFrame(model, role),
                        StringComparer.Ordinal);
                    // The diagnostic is installed only while the edit and its revision still match
                    // the build's ticket.
                    if (ReferenceEquals(state, _brhEdit)
                        && state.Revision == expectedVersion.Revision)
                    {
                        // The tuple of model, meshes and template-frame poses is what the preview
                        // draws for an incomplete model.
                        _brhDiagnostic = meshes is null ? null : (model, meshes, poses);
                        NormalizeBearingHousingView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(state, _brhEdit))
                {
                    // Nothing drawable: the old diagnostic is cleared so a stale preview is not
                    // left on screen.
                    _brhDiagnostic = null;
                    NormalizeBearingHousingView();
                    SchedulePreviewRefresh(true);
                }
                // The first validation issue becomes the failure; with no issues, a generic
                // mesh-invalid issue on "brg.D" is used, which the catch maps to no field.
                TemplateValidationIssue settleIssue = BearingHousingValidation(model)
                    is [var first, ..] ? first
                    : new TemplateValidationIssue(
                        "brg.D", "N-BRH-MESH-INVALID",
                        BearingHousingGenerator.Fail());
                // Throwing routes the incomplete model through the shared failure handling below.
                throw new BearingHousingGenerationException(
                    settleIssue.ParameterId, settleIssue.Code, settleIssue.Message);
            }

            // One request from the settled draft copy.
            CadPartSetTemplateInstance? priorCommitted =
                state.IsApplied ? state.Committed : null;
            // PreviewMemberIds are reused only before the first commit; MigrationHow is sent only
            // when a committed instance exists.
            var request = new BearingHousingUpdate(state.InstanceId, values, expectedRevision)
            {
                Raw = null,
                SuiteName = _brhName,
                MemberNames = BearingHousingMemberNames(values),
                PreviewMemberIds = priorCommitted is null ? _brhItemIds : null,
                Origin = _brhOrigin,
                FitProfile = fitSnapshot,
                FitService = _brhFitSource.Status,
                MigrationHow = priorCommitted is null ? null : migration,
                VersionBase = BearingHousingVersionBaseFor(
                    priorCommitted, values, migration),
            };
            BearingHousingCandidate candidate =
                await _session.PrepareBearingHousingAsync(request, token);
            // The first result may be placed at a free spot: one re-check
            // with the placed origin.
            if (!state.IsApplied && candidate.Document is { } firstDoc)
            {
                // A different reference returned means the part set was moved; the request is
                // repeated once with that origin and the candidate's item ids, and the origin is
                // kept for later builds.
                CadPartSetTemplateInstance lifted = PlaceNewPartSet(
                    candidate.Instance, firstDoc);
                if (!ReferenceEquals(lifted, candidate.Instance))
                {
                    _brhOrigin = lifted.Origin;
                    candidate = await _session.PrepareBearingHousingAsync(
                        request with { Origin = _brhOrigin,
                            PreviewMemberIds = candidate.Members.ItemIds }, token);
                }
            }
            // The session calls also await, so the owner is checked again.
            if (owner != CadProjectOwner)
            {
                RetryBearingHousingAfterReload(state, expectedVersion);
                return;
            }

            // Semantically empty edit: the current result stays and nothing
            // is committed.
            if (candidate.NoChange)
            {
                // The unchanged result reloads the live committed instance, and no commit is made.
                if (ReferenceEquals(state, _brhEdit) && state.Committed is { } live)
                    ReloadBearingHousingFrom(live, "Design.BearingHousing.Host.SameInput");
                return;
            }

            // A failed accept or a switched edit leaves every field untouched.
            if (!ReferenceEquals(state, _brhEdit)
                || !state.TryAccept(expectedVersion, candidate.Instance, true,
                    new TemplateResultCapabilities(true, true)))
                return;

            // A successful accept clears the previous failure, lock block and switch note.
            _brhSwitchDraftNote = null;
            _brhFailure = null;
            _brhLockBlock = null;
            // A migration-staged commit is held awaiting confirmation.
            bool migrationPending = candidate.AwaitingMigration;
            if (migrationPending)
            {
                // The diagnostic is taken from the candidate's outputs (mesh and print frame per
                // role); no commit happens here.
                _brhDiagnostic = (model, candidate.Instance.Outputs.ToDictionary(
                    static output => output.Role, static output => output.Mesh, StringComparer.Ordinal),
                    candidate.Instance.Outputs.ToDictionary(
                        static output => output.Role, static output => output.PrintFrame,
                        StringComparer.Ordinal));
                // Candidate, ticket and values are kept so the confirmation step can finish the
                // commit later.
                _brhAwait = (candidate, expectedVersion, values);
                NormalizeBearingHousingView();
                vm.SetLocalizedStatus(() => BrhT("Design.BearingHousing.Identity.DraftAwaiting"));
                if (_brhNote is { } stageNote)
                {
                    vm.AppendLocalizedStatus(stageNote);
                    _brhNote = null;
                }
                vm.ClearGenerationIssues();
                return;
            }

            _brhDiagnostic = null;
            _brhAwait = null;
            _brhResult = candidate.Instance;
            _brhCandidate = candidate;
            _brhTicket = expectedVersion;
            // The ids are copied with ordinal keys so the next first-build request can pass them
            // as PreviewMemberIds.
            _brhItemIds = candidate.Members.ItemIds.ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            previewBuilt = true;
            // An applied panel commits, passing whether a migration was requested; otherwise the
            // candidate is only previewed and framed.
            if (vm.IsApplied)
            {
                CommitBearingHousingCandidate(candidate, expectedVersion, priorCommitted, migration is not null);
            }
            else
            {
                _session.ShowPartSetPreview(candidate.Instance, candidate.Document);
                FrameNewTemplatePreview(state.InstanceId);
            }
            NormalizeBearingHousingView();
            // The prior input is re-read from the panel rather than taken from values.
            _brhPriorInput = BearingHousingValues();
            // Version and applied flag are captured now so the deferred status text does not read
            // later state.
            int displayVersion = candidate.Instance.ResultVersion;
            bool displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => displayWasApplied
                ? BrhF("Design.BearingHousing.Host.Updated", displayVersion)
                : BrhT("Design.BearingHousing.Host.PreviewValid"));
            if (displayWasApplied && _brhMembersNote is { } membersNote)
                vm.AppendLocalizedStatus(membersNote);
            if (_brhNote is { } builtNote)
            {
                vm.AppendLocalizedStatus(builtNote);
                _brhNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from this build's token is swallowed; any other cancellation
            // reaches the general handler.
            return;
        }
        catch (BearingHousingStaleResultException)
        {
            // A stale result is retried only while this edit and revision are still current.
            if (ReferenceEquals(state, _brhEdit) && state.Revision == expectedVersion.Revision)
                RetryBearingHousingAfterReload(state, expectedVersion);
            return;
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(state, _brhEdit))
                return;
            // When TryFail rejects the ticket, only a preview already built at the same revision
            // is invalidated; otherwise the error is ignored.
            if (!state.TryFail(expectedVersion))
            {
                if (!previewBuilt || state.Revision != expectedVersion.Revision)
                    return;
                state.Invalidate();
                vm.IsBuilding = false;
            }
            _brhAwait = null;
            CadFailureDiagnostics.ReportTemplateFailure("BearingHousing", ex);
            // A held lock is reported through the lock block, never as a
            // build failure.
            if (CadDesignSession.TryGetBearingHousingLockBlock(ex, out BearingHousingLockBlock? block)
                && block is not null)
            {
                // The lock block sets the blocked text and the failure, and clears the pending
                // note and issues; the dialog runs without being awaited.
                _brhLockBlock = block;
                _brhBlocked = BearingHousingArgumentText(block.Message);
                _brhFailure = (null, () => BearingHousingArgumentText(block.Message), Array.Empty<string>());
                _brhNote = null;
                vm.ClearGenerationIssues();
                _ = ShowBearingHousingLockBlockAsync(block, BearingHousingLockTrigger.Rebuild);
                return;
            }
            // The field comes from a host failure, or from a generation exception unless it
            // carries the generic mesh-invalid code.
            string? field = (ex as TemplateHostFailureException)?.Field
                ?? (ex is BearingHousingGenerationException genericGeometry &&
                    genericGeometry.Code != "N-BRH-MESH-INVALID"
                    ? genericGeometry.Field : null);
            string details = BearingHousingFailureText(ex);
            // Only a blocked part set records the details as the blocked reason.
            if (ex is PartSetBlockedException) _brhBlocked = details;
            // An id that is not a field in the panel is no field's.
            if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
            // A host failure may carry one correction, which is stored with the failure and shown
            // as the issue's suggestion.
            string? correction = (ex as TemplateHostFailureException)?.Correction;
            var corrections = correction is null ? Array.Empty<string>() : new[] { correction };
            _brhFailure = (field, () => BearingHousingFailureText(ex), corrections);
            _brhNote = null;
            // The field is located only when the panel reports the failure against a known field.
            if (vm.ReportBuildFailure(field) && field is not null)
                BearingHousingLocate(field);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(
                field,
                ex.Message,
                corrections.FirstOrDefault(),
                BearingHousingFailureKey)
            { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                Code = (ex as BearingHousingGenerationException)?.Code
                    ?? (ex as PartSetBlockedException)?.Code }], true);
            // A whole-set rejection and a kernel failure take the same
            // kept-part framing.
            int? keptVersion = state.Committed?.ResultVersion;
            // The status is framed as a whole-set reason when the set was blocked or no field
            // applies.
            bool wholeReason = ex is PartSetBlockedException || field is null;
            // The kept version is read before the lambda, so the status names the committed
            // version at the moment of failure.
            vm.SetLocalizedStatus(() => BearingHousingKeptStatus(keptVersion, wholeReason, ex, vm));
            // The switch note is appended only if it was recorded for this same input hash.
            if (_brhSwitchDraftNote is { } switchNote
                && switchNote.Input == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(switchNote.Note);
        }
        finally
        {
            // The building flag is cleared only for the current revision, so a newer build in
            // progress keeps it set.
            if (ReferenceEquals(state, _brhEdit) && state.Revision == expectedVersion.Revision)
                vm.IsBuilding = false;
            // These refreshes also run on the early returns inside the try block.
            UpdateBearingHousingEligibility();
            RefreshBearingHousingPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
