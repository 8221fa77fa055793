using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.NapkinRing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Portable XD geometry document editor. Selection stays on the stable part id, so selected
/// models, gizmo state and displayed bounds survive body/tool switches unchanged.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Runs one Napkin Ring build against the draft it started from.</summary>
    private async Task RebuildNapkinRingAsync(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? input = null,
        string? migration = null)
    {
        // Captures the panel and draft once; every later step compares against these snapshots to
        // tell whether a newer edit or a project switch replaced them while an await was pending.
        var vm = _nkrPanel; var draft = _nkrEdit;
        // The editor remains editable while a build runs; a blocked draft or a *confirm* gate
        // starts no build.
        if (vm is null || draft is null || draft.DraftErrors.Count > 0 || _nkrConfirming) return;
        // Only a build without explicit input waits for the queue; a restore or retry that passes
        // its own input is the queued work and must not wait on itself.
        if (input is null && NapkinRingQueueBusy)
            // Earlier restore/retry builds still own the editor — drain them in order first, so
            // this build starts from the settled draft, not over a concurrent build.
            for (;;)
            {
                // The queue field is re-read on every pass because a completed step may have
                // chained another one behind it.
                var queued = _nkrStepQueue;
                if (queued is null || queued.IsCompleted) break;
                await queued;
                // Each awaited queue step can swap the draft or panel; a build for a replaced
                // editor must stop here rather than run against the new one.
                if (!ReferenceEquals(draft, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel)) return;
            }
        // Re-check after the drain: a blocked draft (or a confirm gate) must stay as it is.
        if (draft.DraftErrors.Count > 0 || _nkrConfirming) return;
        // Any pending debounced build is cancelled so it cannot start a second build over this
        // one.
        _nkrDelay?.Cancel();
        var values = input ?? NapkinRingValues();
        // An ordinal copy keeps the build's input fixed even if the source dictionary changes
        // during the awaits below.
        var candidate = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            values, StringComparer.Ordinal);
        // A retry/rework requests the current committed content exactly (decision 6): finish
        // WITHOUT a build or a version bump.
        if (migration is null && draft.IsApplied
            && draft.Committed is { } sameCommit
            && NapkinRingSameInput(candidate, sameCommit))
        {
            // The committed result is reused unchanged, so no ticket is taken and the result
            // version stays where it is.
            ReloadNapkinRingFrom(sameCommit, "Design.NapkinRing.Host.SameInput", true);
            if (_nkrNote is { } sameNote) { vm.AppendLocalizedStatus(sameNote); _nkrNote = null; }
            return;
        }
        // Draft Checksum over the included parameters, cross-checked at Apply.
        var (ticket, token) = draft.BeginBuild(
            TorviNia.Core.Templates.CadTemplateInstance.Hash(candidate));
        vm.IsBuilding = true;
        NkrStatus(vm, "Design.NapkinRing.Host.Building");
        UpdateNapkinRingEligibility(); _nkrBlocked = null;
        // The device is captured before the first await so that evaluation and generation both use
        // the same capabilities.
        var device = NapkinRingCurrentDevice(); // the destination capabilities (§5.9)
        // Identifies the PART SET build against its project — the destination that only exists
        // once a build completes. Capturing the version/value captures *when*, not *into which
        // part set*: a document switch or new-project open resets both to the SAME values, so
        // an equality check alone would accept the prior project's build.
        var projectOwner = CadProjectOwner;
        try
        {
            var text = await NapkinRingTextAsync(candidate, token);
            var result = await NapkinRingEvaluator.EvaluateAsync(
                NapkinRingInputsFor(candidate, text), device, token);
            // The project changed while we waited: launch the replacement ourselves, exactly
            // once, instead of applying this build to another project.
            if (CadProjectOwner != projectOwner)
            {
                // Control passes to the reload retry, which starts the replacement build;
                // returning here keeps this build from touching the new project's state.
                RetryNapkinRingAfterReload(draft, ticket);
                return;
            }
            // A replaced panel gets no evaluation, but the draft checks further down still decide
            // the rest of the build.
            if (ReferenceEquals(vm, _nkrPanel))
            {
                _nkrLastEvaluation = result;
                // The row loses its "calculating" spinner, so the still-collapsed diagnostics
                // tree must re-derive its content — even when the evaluation came back invalid.
                vm.RefreshResolution();
            }
            if (!result.IsValid)
            {
                // The evaluated model plus its real preview meshes and its print frame become
                // the diagnostic shown for the rejected build.
                TorviNia.Geometry.Templates.NapkinRing.NapkinRingModel? diagnosticModel = result.Drawable && !result.Pending ? result.Model : null;
                if (diagnosticModel is not null)
                {
                    IReadOnlyDictionary<string, CadMeshData>? diagnosticMeshes = await Task.Run(() => new Dictionary<string, CadMeshData>(StringComparer.Ordinal) { ["body"] = NapkinRingGenerator.BuildMember(diagnosticModel, token) }, token);
                    IReadOnlyDictionary<string, CadRigidPose> diagnosticPoses = new Dictionary<string, CadRigidPose>(StringComparer.Ordinal)
                    {
                        ["body"] = NapkinRingGenerator.PrintFrame(
                            diagnosticModel,
                            TorviNia.Core.Templates.NapkinRingParameterResolver.Pose(candidate),
                            TorviNia.Core.Templates.NapkinRingParameterResolver.N(candidate, "out.rot"))
                    };
                    // A build the queue has since superseded brings NO diagnostic: preview
                    // updates follow the CURRENT editor only.
                    if (ReferenceEquals(draft, _nkrEdit) && draft.Revision == ticket.Revision)
                    {
                        // A null mesh set clears the diagnostic rather than showing a partial one.
                        _nkrDiagnostic = diagnosticMeshes is null ? null : (result, diagnosticMeshes, diagnosticPoses);
                        NormalizeNapkinRingView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(draft, _nkrEdit))
                {
                    // No drawable model: the rejected build shows no diagnostic geometry.
                    _nkrDiagnostic = null;
                    NormalizeNapkinRingView();
                    SchedulePreviewRefresh(true);
                }
                // The validator's first issue wins. Without one, a pending generation is reported
                // against "t1.s", and an invalid mesh against "h.A" for an ellipse or "h.D"
                // otherwise.
                var error = NapkinRingValidation(result)?.FirstOrDefault() ?? (result.Pending
                    ? new TorviNia.Core.Templates.TemplateValidationIssue("t1.s", "N-NKR-GEN-PENDING", NkrT("Design.NapkinRing.Host.GenPending"))
                    : new TorviNia.Core.Templates.TemplateValidationIssue(
                        TorviNia.Core.Templates.NapkinRingParameterResolver.IsEllipse(candidate) ? "h.A" : "h.D",
                        "N-NKR-MESH-INVALID",
                        NapkinRingGenerator.Fail()));
                // An invalid result always leaves through the common failure handler, so the
                // failure state, the kept version and the status text have a single source.
                throw new TorviNia.Geometry.Templates.NapkinRing.NapkinRingGenerationException(
                    error.ParameterId, error.Code, error.Message);
            }
            // The stable "body" id is reused when it exists, so selection, which follows part ids,
            // survives a rebuild.
            var itemId = _nkrItemIds.TryGetValue("body", out var stable) ? stable : Guid.NewGuid();
            var ids = new Dictionary<string, Guid>(StringComparer.Ordinal) { ["body"] = itemId };
            // A first build is version 1. An applied draft advances by one only when its committed
            // result carries a fingerprint: with version 4 committed and fingerprinted this build
            // is 5, without a fingerprint it stays 4.
            var resultVersion = draft.IsApplied
                ? _nkrResultVersion + (draft.Committed?.InputFingerprint is null ? 0 : 1)
                : 1;
            var previous = draft.IsApplied ? draft.Committed : null;
            // Migrate only an established document (P1.163/D26.4): building this material over
            // a stored pre-enrichment shape would make a legacy plain ball look enriched. A new
            // ring's ordinary v2 build applies normally (P1.163, Critic C1). The upgrade-without-
            // body-change build is an INTENTIONAL whole rebuild writing one v3 member+EPal
            // snapshot (assumption A16) — that is why its build/cancel/re-entrancy/failure/
            // display-only machinery must use the ORDINARY path; only a reused build offers the
            // upgrade affordance at all.
            var migrateEstablished = migration is null && previous is not null
                && NapkinRingNeedsMigration(NapkinRingIdentityOf(previous));
            var (patternSources, imageSources) = NapkinRingStorage(candidate);
            var request = new TorviNia.Geometry.Templates.NapkinRing.NapkinRingGenerationRequest(
                draft.InstanceId, candidate, itemId, _nkrName, _nkrOrigin, _nkrName, resultVersion)
            { Previous = previous, MigrationHow = previous is null ? null : migration, Result = result,
              MigrationAt = migration is null ? null : System.DateTimeOffset.UtcNow.ToString(
                  "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
              Device = device, TextOutlines = text?.Outlines, PatternSources = patternSources, ImageSources = imageSources };
            // This is the last cancellation check before the heavy generation runs on the thread
            // pool.
            token.ThrowIfCancellationRequested();
            var built = await Task.Run(() => NapkinRingGenerator.Generate(request, token), token);
            var (source, prepared) = await PrepareNapkinRingCandidateAsync(built, token);
            // Only a new (not yet applied) part set is seated; an applied one stays exactly
            // where it is.
            if (!draft.IsApplied)
            {
                // PlaceNewPartSet returns the same instance when nothing moved, so reference
                // inequality means the parts were relocated and must be prepared again.
                var placed = PlaceNewPartSet(built, prepared);
                if (!ReferenceEquals(placed, built))
                {
                    // The seat moved the parts: the HANDLE must follow it — commit writes the
                    // request's origin into the item and the document timestamp from
                    // `built.Origin`, so a stale origin here would split the two (P1.193).
                    built = placed;
                    // The stored origin must match the placed set, because commit reads the item
                    // origin and the document timestamp from different places.
                    _nkrOrigin = placed.Origin;
                    (source, prepared) = await PrepareNapkinRingCandidateAsync(built, token);
                }
            }
            // (§C3) A concurrent host must not overwrite the source — check IMMEDIATELY before
            // any mutation, unless an edit replaced the draft while this build ran.
            if (!ReferenceEquals(source, _session.Document) && ReferenceEquals(draft, _nkrEdit))
                throw new Brinelor.Desktop.App.Services.TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // The independent capture checks project OWNERSHIP in the same atomic step: a
            // document switch, a new project and a reopen of another project all end with a
            // different owner (instance ids stay actor-local monotonic, so the draft alone
            // cannot tell them apart).
            if (CadProjectOwner != projectOwner)
            {
                RetryNapkinRingAfterReload(draft, ticket);
                return;
            }
            // The draft accepts only the ticket it issued; a stale ticket fails here and the build
            // ends without changing any state.
            if (ReferenceEquals(draft, _nkrEdit) && draft.TryAccept(ticket, built, true,
                new TorviNia.Core.Templates.TemplateResultCapabilities(true, true)))
            {
                _nkrSwitchDraftNote = null; _nkrFailure = null;
                if (migrateEstablished)
                {
                    // The material is VERIFIED but not applied: the problem/discard state that
                    // explains, and locates, the upgrade rides along (contract 6.6, 6.8, 6.9).
                    _nkrDiagnostic = (result, built.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                        built.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                    // The verified migration result is held for confirmation instead of being
                    // committed or previewed.
                    _nkrAwait = (built, prepared, ticket, candidate);
                    NormalizeNapkinRingView();
                    vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Identity.DraftAwaiting"));
                    if (_nkrNote is { } preview) { vm.AppendLocalizedStatus(preview); _nkrNote = null; }
                    vm.ClearGenerationIssues();
                    return;
                }
                _nkrDiagnostic = null; _nkrAwait = null;
                _nkrResult = built;
                _nkrCandidate = prepared; _nkrCandidateSource = source;
                _nkrTicket = ticket; _nkrItemIds = ids;
                // An applied panel commits straight away; otherwise the set is shown only as a
                // preview and framed in the viewport.
                if (vm.IsApplied) CommitNapkinRing(built, prepared, ticket, previous);
                else { _session.ShowPartSetPreview(built, prepared); FrameNewTemplatePreview(draft.InstanceId); }
                // The naming field must show the value the build actually used, so a differing
                // panel value is replaced with the built one.
                NormalizeNapkinRingView();
                foreach (var field in new[] { "id.log" }) // the chosen case, applied or preview
                    if (!Equals(built.Parameters.GetValueOrDefault(field),
                        _nkrPanel.Fields[field].Parameter.ToContractValue()))
                        SetNapkinRingValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
                            { [field] = built.Parameters[field] });
                // Discard detection compares against the input now shown, never against the
                // content the build was started from (P1.159, Critic C1).
                _nkrPriorInput = NapkinRingValues();
                // Version and applied state are copied into locals so the localized status lambda
                // keeps this build's values when it is re-evaluated later.
                var displayVersion = built.ResultVersion;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => displayWasApplied
                    ? NkrF("Design.NapkinRing.Host.Applied", displayVersion)
                    : NkrF("Design.NapkinRing.Host.Preview", displayVersion));
                if (displayWasApplied && _nkrMembersNote is { } membersNote)
                    vm.AppendLocalizedStatus(membersNote);
                if (_nkrNote is { } note) { vm.AppendLocalizedStatus(note); _nkrNote = null; }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Superseded by a newer build; no failure state.
        }
        catch (Exception ex)
        {
            // Only the current draft's own build reports a failure.
            if (!ReferenceEquals(draft, _nkrEdit) || !draft.TryFail(ticket)) return;
            Brinelor.Desktop.App.Services.CadFailureDiagnostics.ReportTemplateFailure("NapkinRing", ex);
            var field = ex is Brinelor.Desktop.App.Services.TemplateHostFailureException hostFailure
                ? hostFailure.Field
                : ex is TorviNia.Geometry.Templates.NapkinRing.NapkinRingGenerationException { Code: not "N-NKR-MESH-INVALID" } g
                    ? g.Field : null;
            // The message is wrapped in a delegate so the failure state can re-render it when the
            // text is localized again.
            Func<string> failureMessage = () => NapkinRingFailureText(ex);
            var failureText = failureMessage();
            // A blocked part set keeps its text apart from other failures so the eligibility
            // update can report why the build is blocked.
            if (ex is Brinelor.Desktop.Cad.PartSetBlockedException) _nkrBlocked = failureText;
            // A field is named only while it is still on the panel; otherwise the failure is
            // treated as whole-build.
            var correction = field is not null && vm.Fields.ContainsKey(field) ? field : null;
            IReadOnlyList<string> corrections = (ex as Brinelor.Desktop.App.Services.TemplateHostFailureException)?.Correction is { } suggested
                ? [suggested] : [];
            // The failure NAMES the parameter only while that parameter is still on the panel
            // (P1.160, Critic V3).
            _nkrFailure = (correction, failureMessage, corrections);
            _nkrNote = null;
            if (vm.ReportBuildFailure(correction) && correction is not null) NapkinRingLocate(correction);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(
                correction, ex.Message, corrections.FirstOrDefault(), NapkinRingFailureKey)
            { PresentationMessage = (ex as Brinelor.Desktop.App.Services.TemplateHostFailureException)?.Presentation,
              Code = (ex as TorviNia.Geometry.Templates.NapkinRing.NapkinRingGenerationException)?.Code ?? (ex as Brinelor.Desktop.Cad.PartSetBlockedException)?.Code }], true);
            // A failure does not lose the last accepted Apply preview (P1.149): while the
            // committed instance still exists the failure appends the preview state to the
            // error; discard detection still sees the rejected change (decision 29).
            var keptVersion = draft.Committed?.ResultVersion;
            // A blocked set or a failure with no field is reported without pointing at a bad
            // input.
            var wholeReason = ex is Brinelor.Desktop.Cad.PartSetBlockedException || correction is null;
            vm.SetLocalizedStatus(() => NapkinRingKeptStatus(keptVersion, wholeReason, ex, vm));
            // The note for a switched draft is added only when its signature matches this build's
            // input hash, so a note about different input is never shown.
            if (_nkrSwitchDraftNote is { } switchNote
                && switchNote.Hash == TorviNia.Core.Templates.CadTemplateInstance.Hash(candidate))
                vm.AppendLocalizedStatus(switchNote.Note);
        }
        finally
        {
            // A newer edit supersedes this build; skipping the panel update here also keeps a
            // stale build from clearing the spinner the new build already owns.
            if (ReferenceEquals(draft, _nkrEdit) && draft.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // Eligibility and the inspector are refreshed on every exit, including cancellation
            // and early returns, because placement may have moved parts that are not selected.
            UpdateNapkinRingEligibility();
            // PlaceNewPartSet may relocate PARTS that are not selected (P1.175, O1.175.1, V1.184):
            // the inspector — W/H/D, print placement, manual center, plate checks and the object
            // tree — must follow the moved parts, not only the next unrelated edit.
            RefreshNapkinRingPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }

}
