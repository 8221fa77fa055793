/*
 * Rebuilds the shim-wedge template from the panel's values or a supplied input set. It waits out
 * queued step work, skips the rebuild when the applied result already matches the input, then
 * evaluates the model and generates a candidate part set on the thread pool. The candidate is then
 * committed, shown as a preview, or parked until a migration is confirmed. A ticket and token from
 * edit.BeginBuild tie each run to an edit revision, and after each await the code rechecks
 * _shwEdit and _shwPanel so that a superseded build drops its result. Failures become a
 * field-scoped or whole-build report and status, and the finally block refreshes the panel,
 * viewport and object tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.ShimWedge;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// A null input means the current panel values are read; a non-null migration disables both
        /// the same-input shortcut and the pending-migration path.
        /// </summary>
        private async Task RebuildShimWedgeAsync(IReadOnlyDictionary<string, TemplateParameterValue> input = null, string migration = null)
        {
            // Panel and edit are captured locally so that, after each await, comparing them with
            // the fields reveals whether the editing session was replaced.
            var vm = _shwPanel;
            var edit = _shwEdit;
            if (vm == null || edit == null || edit.DraftErrors.Count != 0 || _shwConfirming)
            {
                return;
            }

            // Only panel-driven builds wait for the step queue; a build given explicit input
            // proceeds at once.
            if (input == null && ShimWedgeQueueBusy)
            {
                while (true)
                {
                    // The field is re-read on every pass because a new queue task may have been
                    // installed while the previous one was awaited.
                    var queue = _shwStepQueue;
                    if (queue == null || queue.IsCompleted)
                    {
                        break;
                    }

                    await queue;
                    if (edit != _shwEdit || vm != _shwPanel)
                    {
                        return;
                    }
                }

                // Waiting may have introduced draft errors or a confirmation, so the entry guard
                // is repeated.
                if (edit.DraftErrors.Count != 0 || _shwConfirming)
                {
                    return;
                }
            }

            // Any delayed rebuild is cancelled because this build now supersedes it.
            _shwDelay?.Cancel();
            // Derived parameters are synchronised before the values are hashed and evaluated, so
            // the hash covers them.
            var values = ShimWedgeParameterResolver.SyncDerived(input ?? ShimWedgeValues());

            if (migration == null && edit.IsApplied)
            {
                var committed = edit.Committed;
                if (committed != null && ShimWedgeSameInput(values, committed))
                {
                    // The input equals what is already committed, so the committed instance is
                    // reloaded instead of regenerated, and any pending note is shown once and
                    // cleared.
                    ReloadShimWedgeFrom(committed, "ShimWedge.Host.SameInput");
                    var sameInputNote = _shwNote;
                    if (sameInputNote != null)
                    {
                        vm.AppendLocalizedStatus(sameInputNote);
                        _shwNote = null;
                    }
                    return;
                }
            }

            // The ticket's Revision is compared with edit.Revision after later awaits to decide
            // whether this build is still the latest one.
            var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
            vm.IsBuilding = true;
            vm.SetStatusResource("Template.Host.Building.ShimWedge", Array.Empty<object>());
            UpdateShimWedgeEligibility();
            _shwBlocked = null;

            try
            {
                // The token is passed to both the evaluator and Task.Run, so cancellation can stop
                // the work before it starts or while it runs.
                var model = await Task.Run(() => ShimWedgeParameterResolver.EvaluateCached(values, token), token);
                if (vm == _shwPanel)
                {
                    _shwLastModel = model;
                    vm.RefreshResolution();
                }

                // For an invalid model, a diagnostic mesh may be shown first; the first issue is
                // then thrown so that the catch block reports it like any other failure.
                if (!model.IsValid)
                {
                    if (model.Drawable && model.Status != null)
                    {
                        var mesh = await Task.Run(() => ShimWedgeGenerator.BuildDiagnostic(model, token), token);
                        var pose = mesh == null ? null : ShimWedgeTemplateDefinition.PoseFrame(model.Pose);
                        // The diagnostic is stored only if no newer build has started for this
                        // edit.
                        if (edit == _shwEdit && edit.Revision == ticket.Revision)
                        {
                            // Without both a mesh and a pose frame, the diagnostic is cleared
                            // rather than partly set.
                            _shwDiagnostic = mesh != null && pose != null
                                ? (model, mesh, pose)
                                : ((ShimWedgeModel, TorviNia.Core.Models.CadMeshData, TorviNia.Core.Models.CadRigidPose)?)null;
                            // The view follows the instance observed in the preview document, else
                            // the last result, else the committed instance.
                            NormalizeShimWedgeView(ShimWedgeObservedInstance(_session.PreviewDocument) ?? _shwResult ?? edit.Committed);
                        }
                    }
                    else if (edit == _shwEdit)
                    {
                        _shwDiagnostic = null;
                        NormalizeShimWedgeView(ShimWedgeObservedInstance(_session.PreviewDocument) ?? _shwResult ?? edit.Committed);
                    }

                    var issue = model.Issues[0];
                    throw new ShimWedgeGenerationException(issue.ParameterId, issue.Code, issue.Message);
                }

                // If applied with a committed fingerprint and _shwResultVersion is 3, the version
                // is 4; if applied without a fingerprint it stays 3; if not yet applied it is 1.
                var resultVersion = edit.IsApplied
                    ? _shwResultVersion + (edit.Committed?.InputFingerprint == null ? 0 : 1)
                    : 1;
                var previous = edit.IsApplied ? edit.Committed : null;
                // A migration is needed only for a non-migration rebuild of an applied instance
                // whose identity ShimWedgeNeedsMigration flags.
                var needsMigration = migration == null && previous != null && ShimWedgeNeedsMigration(ShimWedgeIdentityOf(previous));

                // A migration method is recorded only when there is a previous result, and
                // MigrationAt is an invariant-culture UTC timestamp set only for migration builds.
                var request = new ShimWedgeGenerationRequest(edit.InstanceId, values, _shwItemId, _shwName, _shwOrigin, _shwName, resultVersion)
                {
                    Previous = previous,
                    Model = model,
                    MigrationHow = previous == null ? null : migration,
                    MigrationAt = migration != null
                        ? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                        : null,
                };

                token.ThrowIfCancellationRequested();
                var candidate = await Task.Run(() => ShimWedgeGenerator.Generate(request, token), token);

                var (document, candidateDocument) = await PrepareShimWedgeCandidateAsync(candidate, token);
                // For a part not yet applied, placement may return a moved instance; its origin is
                // then kept and the candidate documents are prepared again.
                if (!edit.IsApplied)
                {
                    var placed = PlaceNewPartSet(candidate, candidateDocument);
                    if (!ReferenceEquals(placed, candidate))
                    {
                        candidate = placed;
                        _shwOrigin = placed.Origin;
                        (document, candidateDocument) = await PrepareShimWedgeCandidateAsync(candidate, token);
                    }
                }

                // If the session document changed while the build ran, the build fails with
                // ProjectChangedDuringBuild instead of applying to a different project.
                if (!ReferenceEquals(document, _session.Document) && edit == _shwEdit)
                {
                    throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild", Array.Empty<object>());
                }

                // A stale ticket or a replaced edit makes TryAccept fail or be skipped, and the
                // result is discarded silently.
                if (edit != _shwEdit || !edit.TryAccept(ticket, candidate, true, new TemplateResultCapabilities(true, true)))
                {
                    return;
                }

                _shwSwitchDraftNote = null;
                _shwFailure = null;

                // Pending migration: the new body is shown as a diagnostic and the candidate is
                // parked in _shwAwait, while the view keeps the committed instance.
                if (needsMigration)
                {
                    var body = candidate.Output("body");
                    _shwDiagnostic = (model, body.Mesh, body.PrintFrame);
                    _shwAwait = (candidate, candidateDocument, ticket, (IReadOnlyDictionary<string, TemplateParameterValue>)values);
                    NormalizeShimWedgeView(edit.Committed);
                    vm.SetLocalizedStatus(() => ShimWedgeMigrationPendingStatus());
                    var migrationNote = _shwNote;
                    if (migrationNote != null)
                    {
                        vm.AppendLocalizedStatus(migrationNote);
                        _shwNote = null;
                    }
                    vm.ClearGenerationIssues();
                    return;
                }

                // Normal acceptance clears any parked migration and records the result, candidate
                // document and ticket for later commits.
                _shwDiagnostic = null;
                _shwAwait = null;
                _shwResult = candidate;
                _shwCandidate = candidateDocument;
                _shwTicket = ticket;

                // An applied instance is committed over the previous one; otherwise the candidate
                // is only previewed and the camera is framed on it.
                if (vm.IsApplied)
                {
                    CommitShimWedge(candidate, candidateDocument, ticket, previous);
                }
                else
                {
                    _session.ShowPartSetPreview(candidate, candidateDocument);
                    FrameNewTemplatePreview(edit.InstanceId);
                }

                NormalizeShimWedgeView(candidate);

                // The generator may assign a different id.log than the panel holds, so the panel
                // is updated to match the result.
                if (!Equals(candidate.Parameters.GetValueOrDefault("id.log"), _shwPanel.Fields["id.log"].Parameter.ToContractValue()))
                {
                    SetShimWedgeValues(new Dictionary<string, TemplateParameterValue>
                    {
                        ["id.log"] = candidate.Parameters["id.log"],
                    });
                }

                // The accepted input is snapshotted after any id.log write-back, so the snapshot
                // matches the panel.
                _shwPriorInput = ShimWedgeValues();

                // These values are copied into locals so that the deferred status lambda uses this
                // build's version and applied state.
                var displayVersion = candidate.ResultVersion;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => ShimWedgeBuiltStatus(displayVersion, displayWasApplied));
                if (displayWasApplied)
                {
                    var bodyNote = _shwBodyNote;
                    if (bodyNote != null)
                    {
                        vm.AppendLocalizedStatus(bodyNote);
                    }
                }

                var note = _shwNote;
                if (note != null)
                {
                    vm.AppendLocalizedStatus(note);
                    _shwNote = null;
                }

                vm.ClearGenerationIssues();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Cancellation of this build's own token is swallowed by the previous catch; other
                // failures are reported only if this edit is current and TryFail accepts the
                // ticket.
                if (edit != _shwEdit || !edit.TryFail(ticket))
                {
                    return;
                }

                CadFailureDiagnostics.ReportTemplateFailure("ShimWedge", exception);

                string field;
                if (exception is TemplateHostFailureException hostFailure)
                {
                    field = hostFailure.Field;
                }
                else
                {
                    var generationFailure = exception as ShimWedgeGenerationException;
                    // Codes starting with B-SHW- are not attributed to a field, so they produce a
                    // whole-build failure.
                    field = generationFailure != null && !generationFailure.Code.StartsWith("B-SHW-", StringComparison.Ordinal)
                        ? generationFailure.Field
                        : null;
                }

                var message = ShimWedgeFailureMessage(exception);
                if (exception is PartSetBlockedException)
                {
                    _shwBlocked = message;
                }

                // A field the panel does not show cannot be located, so the failure becomes a
                // whole-build failure.
                if (field != null && !vm.Fields.ContainsKey(field))
                {
                    field = null;
                }

                var correction = (exception as TemplateHostFailureException)?.Correction;
                IReadOnlyList<string> corrections = correction == null
                    ? Array.Empty<string>()
                    : new[] { correction };

                // The message is stored as a function so that it is produced again when the status
                // is re-localised.
                _shwFailure = (field, () => ShimWedgeFailureMessage(exception), corrections);
                _shwNote = null;

                // The field is located only when the panel accepts the failure for that field.
                if (vm.ReportBuildFailure(field) && field != null)
                {
                    ShimWedgeLocate(field);
                }

                var report = new TemplateGenerationIssueReport(field, exception.Message, corrections.FirstOrDefault(), "Template.Host.MeshFailed.ShimWedge")
                {
                    PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                    Code = (exception as ShimWedgeGenerationException)?.Code
                        ?? (exception as PartSetBlockedException)?.Code,
                };
                vm.ReportGenerationIssues(new[] { report }, true);

                var keptVersion = edit.Committed?.ResultVersion;
                // The failure covers the whole build when the part set is blocked or no field
                // applies; the last committed version is kept for the status text.
                var wholeReason = exception is PartSetBlockedException || field == null;
                vm.SetLocalizedStatus(() => ShimWedgeFailureStatus(exception, keptVersion, wholeReason));

                var switchNote = _shwSwitchDraftNote;
                if (switchNote.HasValue)
                {
                    var pending = switchNote.GetValueOrDefault();
                    // The switch-draft note is appended only when it was recorded for this exact
                    // input hash.
                    if (pending.Item1 == CadTemplateInstance.Hash(values))
                    {
                        vm.AppendLocalizedStatus(pending.Item2);
                    }
                }
            }
            finally
            {
                // Only the latest revision clears the building flag, so a superseded build does
                // not hide a newer build that is still running.
                if (edit == _shwEdit && edit.Revision == ticket.Revision)
                {
                    vm.IsBuilding = false;
                }

                // These refreshes run after success, failure, cancellation or early return.
                UpdateShimWedgeEligibility();
                RefreshShimWedgePanel();
                RefreshViewportDimensions();
                RefreshObjectTree();
            }
        }
    }
}
