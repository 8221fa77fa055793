/*
 * Builds the flower frog from the panel values or from supplied input, then either reloads the
 * committed result when nothing changed or runs evaluation, generation and candidate preparation
 * off the UI thread before previewing or committing. The panel and edit are captured at the start
 * and compared by reference after each await, so a build whose session was replaced drops its
 * results. A ticket from BeginBuild ties the outcome to one revision: TryAccept or TryFail decide
 * whether this build may still publish. Failures become a field, a reason and a status line, and
 * the finally block always refreshes eligibility, panel, viewport and object tree.
 */
using System.Globalization;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Builds the flower frog from the panel values (or the given input): evaluate, generate,
    /// prepare the candidate, then preview or commit it (the RebuildHolidayPendantAsync form; the
    /// FlowerFrog specifics are those of the closure scopes of the left-out CadEditorViewModel.FlowerFrogScopes.cs).
    /// </summary>
    private async Task RebuildFlowerFrogAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // Captured once so later checks can tell whether the session or panel was swapped during
        // an await.
        var vm = _ffgPanel;
        var edit = _ffgEdit;
        // Draft errors or an open confirmation stop the build before anything is shown or
        // cancelled.
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _ffgConfirming) return;
        // Only panel-driven builds wait for queued steps; an explicit input is built at once.
        if (input == null && FlowerFrogQueueBusy)
        {
            // A loop, because another step may be queued while the previous one is awaited.
            while (_ffgStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                // The session changed while waiting, so this build is abandoned.
                if (!ReferenceEquals(edit, _ffgEdit) || !ReferenceEquals(vm, _ffgPanel)) return;
            }
            // Waiting may have introduced draft errors or a confirmation, which are checked again.
            if (edit.DraftErrors.Count > 0 || _ffgConfirming) return;
        }
        // A pending delayed rebuild would repeat this work, so it is cancelled.
        _ffgDelay?.Cancel();
        // An ordinal copy, so later edits to the source dictionary do not change this build's
        // input.
        var values = new Dictionary<string, TemplateParameterValue>(
            input ?? FlowerFrogValues(), StringComparer.Ordinal);
        // Unchanged input on an applied edit reloads the committed result instead of building.
        if (migration == null && edit.IsApplied && edit.Committed is { } stamp
            && FlowerFrogSameInput(values, stamp))
        {
            ReloadFlowerFrogFrom(stamp, "FlowerFrog.Host.SameInput");
            if (_ffgNote is { } sameNote)
            {
                vm.AppendLocalizedStatus(sameNote);
                _ffgNote = null;
            }
            return;
        }
        // The hash of the values goes with the build; the returned ticket is checked on accept and
        // fail, and the token is passed to every background step.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.FlowerFrog");
        UpdateFlowerFrogEligibility();
        _ffgBlocked = null;
        var device = FlowerFrogCurrentDevice();
        try
        {
            var model = await Task.Run(() => FlowerFrogEvaluator.EvaluateCached(values, device, null, token), token);
            // The last model only updates a panel that is still the current one.
            if (ReferenceEquals(vm, _ffgPanel)) { _ffgLastModel = model; vm.RefreshResolution(); }
            if (!model.IsValid)
            {
                if (model.Drawable)
                {
                    // An invalid but drawable model still gets meshes for its diagnostic view;
                    // every member gets the same print frame, from "o.pose" and "o.rot".
                    var meshes = await Task.Run(() => FlowerFrogGenerator.BuildDiagnostic(model, token), token);
                    var frame = FlowerFrogGenerator.PrintFrame(
                        FlowerFrogParameterResolver.E(values, "o.pose"),
                        FlowerFrogParameterResolver.N(values, "o.rot"));
                    var frames = meshes?.ToDictionary(p => p.Key, _ => frame, StringComparer.Ordinal);
                    // A newer build raises the revision, so stale diagnostic meshes are discarded
                    // here.
                    if (ReferenceEquals(edit, _ffgEdit) && edit.Revision == ticket.Revision)
                    {
                        // Missing meshes clear the diagnostic rather than keep an older one.
                        _ffgDiagnostic = meshes != null && frames != null ? (model, meshes, frames) : null;
                        NormalizeFlowerFrogView(FlowerFrogObservedInstance(_session.PreviewDocument)
                            ?? _ffgResult ?? edit.Committed!);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _ffgEdit))
                {
                    // A model that cannot be drawn clears the diagnostic; unlike the drawable
                    // branch, there is no revision check.
                    _ffgDiagnostic = null;
                    NormalizeFlowerFrogView(FlowerFrogObservedInstance(_session.PreviewDocument)
                        ?? _ffgResult ?? edit.Committed!);
                    SchedulePreviewRefresh(true);
                }
                // With no recorded issue the generator's generic mesh failure on "p.D" is used.
                var firstIssue = model.Issues.Count > 0 ? model.Issues[0]
                    : new TemplateValidationIssue("p.D", "B-FFG-MESH", FlowerFrogGenerator.Fail());
                // Thrown into the catch below, which turns it into the failure status.
                throw new FlowerFrogGenerationException(firstIssue.ParameterId,
                    firstIssue.Code, firstIssue.Message);
            }
            // Stable IDs: existing members keep theirs; new ones mint per role. With one role the
            // member takes the plain name, otherwise "Name · Role".
            var roles = model.Members;
            var itemIds = roles.ToDictionary(r => r,
                r => _ffgItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var names = roles.ToDictionary(r => r,
                r => roles.Count == 1 ? _ffgName : _ffgName + " · " + FlowerFrogRoleName(r, model.Style),
                StringComparer.Ordinal);
            // On an applied edit the version grows by one only when the committed stamp carries a
            // fingerprint; for example 3 becomes 4, or stays 3 without one. A new edit starts at
            // 1.
            int version = edit.IsApplied
                ? _ffgResultVersion + (edit.Committed?.InputFingerprint != null ? 1 : 0)
                : 1;
            var previousStamp = edit.IsApplied ? edit.Committed : null;
            // Rebinding is only needed when no migration was requested and the previous stamp's
            // identity still needs one.
            bool rebind = migration == null && previousStamp != null
                && FlowerFrogNeedsMigration(FlowerFrogIdentityOf(previousStamp));
            // MigrationHow is only kept when a previous stamp exists; MigrationAt is a UTC
            // timestamp set only while migrating.
            var request = new FlowerFrogGenerationRequest(
                edit.InstanceId, values, itemIds, names, _ffgOrigin, _ffgName, version)
            {
                Previous = previousStamp,
                Model = model,
                MigrationHow = previousStamp == null ? null : migration,
                MigrationAt = migration == null ? null
                    : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Device = device
            };
            // Stops before generation if a newer build already cancelled this one.
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() =>
            {
                var staged = FlowerFrogGenerator.Generate(request, token);
                // Identity runs on the staged result inside the same background task, before it
                // returns to the UI thread.
                FlowerFrogGenerator.Identity(staged);
                return staged;
            }, token);
            var (candidate, editorMaterialized) = await PrepareFlowerFrogCandidateAsync(result, token);
            // A new part set may be moved when placed; the candidates are then prepared again.
            if (!edit.IsApplied && PlaceNewPartSet(result, editorMaterialized) is var placed
                && !ReferenceEquals(placed, result))
            {
                result = placed;
                _ffgOrigin = placed.Origin;
                (candidate, editorMaterialized) = await PrepareFlowerFrogCandidateAsync(result, token);
            }
            // The prepared candidate must still be the session document; otherwise the project
            // changed during the build and this is reported as a failure.
            if (!ReferenceEquals(candidate, _session.Document) && ReferenceEquals(edit, _ffgEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // A false result means the ticket no longer owns the edit; nothing is published, and
            // the finally block still runs.
            if (ReferenceEquals(edit, _ffgEdit) && edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(true, true)))
            {
                _ffgSwitchDraftNote = null;
                _ffgFailure = null;
                if (rebind)
                {
                    // The accepted outputs stay the diagnostic evidence until the identity is
                    // confirmed; the result waits in _ffgAwait.
                    _ffgDiagnostic = (model,
                        result.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                        result.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                    // Kept so the result can be applied once the identity is confirmed.
                    _ffgAwait = (result, editorMaterialized, ticket, values);
                    NormalizeFlowerFrogView(edit.Committed!);
                    vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Identity.DraftAwaiting"]);
                    if (_ffgNote is { } awaitingNote)
                    {
                        vm.AppendLocalizedStatus(awaitingNote);
                        _ffgNote = null;
                    }
                    vm.ClearGenerationIssues();
                    // Returns before _ffgResult and the item IDs are replaced, so they keep their
                    // previous values.
                    return;
                }
                _ffgDiagnostic = null;
                _ffgAwait = null;
                _ffgResult = result;
                _ffgCandidate = editorMaterialized;
                _ffgTicket = ticket;
                _ffgItemIds = itemIds;
                // A focused role that no longer exists falls back to the body role.
                if (!_ffgItemIds.ContainsKey(_ffgFocusRole))
                {
                    _ffgFocusRole = FlowerFrogTemplateDefinition.BodyRole;
                    OnPropertyChanged(nameof(FlowerFrogFocusRole));
                }
                // An applied panel commits straight away; otherwise the result is only shown as a
                // preview and framed.
                if (vm.IsApplied)
                    CommitFlowerFrog(result, editorMaterialized, ticket, previousStamp);
                else
                {
                    _session.ShowPartSetPreview(result, editorMaterialized);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizeFlowerFrogView(result);
                // The generator may rewrite "id.log"; its value goes back to the panel so the next
                // build's input matches what was produced.
                if (!Equals(result.Parameters.GetValueOrDefault("id.log"),
                        _ffgPanel!.Fields["id.log"].Parameter.ToContractValue()))
                    SetFlowerFrogValues(new Dictionary<string, TemplateParameterValue>
                    {
                        ["id.log"] = result.Parameters["id.log"]
                    });
                // Recorded after the "id.log" sync, so the prior input matches the produced
                // parameters.
                _ffgPriorInput = FlowerFrogValues();
                // Copied into locals so that re-evaluating the status text later still reports
                // this build's version and applied state.
                int displayVersion = result.ResultVersion;
                bool displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => displayWasApplied
                    ? CadTexts.Format("FlowerFrog.Host.Updated", displayVersion)
                    : CadTexts["Template.Host.PreviewValid.FlowerFrog"]);
                if (displayWasApplied && _ffgMembersNote is { } memberNote)
                    vm.AppendLocalizedStatus(memberNote);
                if (_ffgNote is { } note) { vm.AppendLocalizedStatus(note); _ffgNote = null; }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only the build that still owns the ticket reports its failure; a superseded one
            // stays silent.
            if (ReferenceEquals(edit, _ffgEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("FlowerFrog", ex);
                // Codes starting with "B-FFG-" are whole-build failures, so they are not tied to a
                // field.
                string? field = ex is TemplateHostFailureException host ? host.Field
                    : ex is FlowerFrogGenerationException generation
                    && !generation.Code.StartsWith("B-FFG-", StringComparison.Ordinal)
                        ? generation.Field : null;
                // A local function, so the status text can recompute the reason later when it is
                // shown again.
                string DetailReason() => ex switch
                {
                    FlowerFrogGenerationException issue => TemplateGenerationText(issue.Code, issue.Message),
                    PartSetBlockedException block => PartSetBlockText(block.Message, block.Code),
                    _ => TemplateSharedText.ResolveFailure(ex, "Template.Host.MeshFailed.FlowerFrog")
                };
                // The blocking reason is stored for a blocked part set.
                if (ex is PartSetBlockedException) _ffgBlocked = DetailReason();
                // A field without a panel row cannot be located, so the failure is treated as
                // whole-build.
                if (field != null && !vm.Fields.ContainsKey(FlowerFrogTemplateDefinition.BaseOf(field)))
                    field = null;
                var failureCorrection = (ex as TemplateHostFailureException)?.Correction;
                _ffgFailure = (field, DetailReason,
                    failureCorrection != null ? new[] { failureCorrection } : Array.Empty<string>());
                _ffgNote = null;
                // The field is only located when the panel accepts the failure as field-bound.
                if (vm.ReportBuildFailure(field) && field != null)
                    FlowerFrogLocate(field);
                vm.ReportGenerationIssues(new[]
                {
                    new TemplateGenerationIssueReport(field, ex.Message,
                        failureCorrection, "Template.Host.MeshFailed.FlowerFrog")
                    {
                        Code = (ex as FlowerFrogGenerationException)?.Code
                                ?? (ex as PartSetBlockedException)?.Code,
                        PresentationMessage = (ex as TemplateHostFailureException)?.Presentation
                    }
                }, true);
                // The committed version, if any, is what the status reports as kept.
                int? keptVersion = edit.Committed?.ResultVersion;
                bool wholeReason = ex is PartSetBlockedException || field == null;
                vm.SetLocalizedStatus(() =>
                {
                    var kept = keptVersion is { } keptNumber
                        ? CadTexts.Format("Template.Host.KeptVersion", keptNumber)
                        : CadTexts["Template.Host.NoNewPreview"];
                    return wholeReason
                        ? CadTexts.Format("Template.Host.KeptWithReason", kept, DetailReason())
                        : vm.GenerationIssueStatus(kept);
                });
                // The draft note from a switch is only repeated when these values still hash the
                // same as when the note was made.
                if (_ffgSwitchDraftNote is { } draftNote
                    && draftNote.Hash == CadTemplateInstance.Hash(values))
                    vm.AppendLocalizedStatus(draftNote.Note);
            }
        }
        finally
        {
            // A newer build keeps the building flag set; only the current revision clears it.
            if (ReferenceEquals(edit, _ffgEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run on every outcome, including cancellation and early exits after
            // the try began.
            UpdateFlowerFrogEligibility();
            RefreshFlowerFrogPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
