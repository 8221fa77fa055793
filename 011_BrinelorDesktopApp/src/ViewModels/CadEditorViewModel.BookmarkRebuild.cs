/*
 * Rebuilds a bookmark template result from the panel's current values or from supplied ones. It
 * waits out queued steps and reloads instead of building when the committed input already matches.
 * Otherwise it starts a ticketed build on the draft, evaluates the text and inputs, and generates
 * a part set on the thread pool. It then prepares and places a candidate, and commits it, previews
 * it, or holds it for migration confirmation. An invalid evaluation produces diagnostic meshes and
 * then throws, so every failure goes through the shared catch. Stale work is dropped by comparing
 * the draft, panel, owner and ticket revision, and the finally block refreshes the panel and
 * views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Passing input overrides the panel values. Passing migration forces a real build and fills
    /// the migration fields of the request.
    /// </summary>
    private async Task RebuildBookmarkAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        // Panel and draft are captured locally so that, after each await, reference checks can
        // tell whether another draft or panel has replaced them.
        var panel = _bmkPanel;
        var draft = _bmkEdit;
        if (panel is null || draft is null || draft.DraftErrors.Count > 0 || _bmkConfirming)
            return;
        // Only rebuilds without explicit input wait for the step queue. The loop re-reads the
        // queue after each await because a new step may have been queued in the meantime.
        if (input is null && BookmarkQueueBusy)
        {
            while (_bmkStepQueue is { IsCompleted: false } step)
            {
                await step;
                if (!ReferenceEquals(draft, _bmkEdit) || !ReferenceEquals(panel, _bmkPanel))
                    return;
            }
            // The awaited steps may have added draft errors or started a confirmation, so the
            // entry checks are repeated.
            if (draft.DraftErrors.Count > 0 || _bmkConfirming)
                return;
        }

        _bmkDelay?.Cancel();
        // Copies the values into a new ordinal dictionary, so the request does not depend on the
        // caller's dictionary.
        var values = new Dictionary<string, TemplateParameterValue>(input ?? BookmarkValues(), StringComparer.Ordinal);
        // When the applied draft's committed input equals these values and no migration is asked
        // for, it reloads from the committed state instead of regenerating. Any pending note is
        // shown once and then cleared.
        if (migration is null && draft.IsApplied && draft.Committed is { } sameInput
            && BookmarkSameInput(values, sameInput))
        {
            ReloadBookmarkFrom(sameInput, "Design.Bookmark.Host.SameInput", true);
            if (_bmkNote is { } sameNote) { panel.AppendLocalizedStatus(sameNote); _bmkNote = null; }
            return;
        }
        // The ticket from BeginBuild is later checked by TryAccept, by TryFail and by revision
        // comparisons, so a superseded build cannot overwrite a newer one.
        var (ticket, token) = draft.BeginBuild(CadTemplateInstance.Hash(values));
        panel.IsBuilding = true;
        BmkStatus(panel, "Design.Bookmark.Host.Building");
        UpdateBookmarkEligibility();
        _bmkBlocked = null;
        // Devices and owner are captured before any await. If the owner differs afterwards, the
        // project was reloaded, and the build is retried rather than finished.
        var devices = BookmarkCurrentDevice();
        var owner = CadProjectOwner;
        try
        {
            var text = await BookmarkTextAsync(values, token);
            var evaluation = await BookmarkEvaluator.EvaluateAsync(BookmarkInputsFor(values, text, null), devices, token);
            if (owner != CadProjectOwner)
            {
                RetryBookmarkAfterReload(draft, ticket);
                return;
            }
            // The evaluation is stored only for the panel that is still current.
            if (ReferenceEquals(panel, _bmkPanel))
            {
                _bmkLastEvaluation = evaluation;
                panel.RefreshResolution();
            }

            if (evaluation.IsValid)
            {
                // Reuses the existing "body" item id so a regenerated item keeps its identity. A
                // new Guid is made only the first time.
                var itemId = _bmkItemIds.TryGetValue("body", out var existing) ? existing : Guid.NewGuid();
                var items = new Dictionary<string, Guid>(StringComparer.Ordinal) { ["body"] = itemId };
                // Example: applied, _bmkResultVersion 3 and a committed fingerprint gives 4; a
                // null fingerprint gives 3; a draft that is not applied gives 1.
                var version = draft.IsApplied ? _bmkResultVersion + (draft.Committed?.InputFingerprint is null ? 0 : 1) : 1;
                var previous = draft.IsApplied ? draft.Committed : null;
                // True only when no migration was requested but the previous result needs one.
                // Such a result is parked for confirmation below instead of being committed.
                var migrated = migration is null && previous is not null && BookmarkNeedsMigration(BookmarkIdentityOf(previous));
                var storage = BookmarkStorage(values);
                var request = new BookmarkGenerationRequest(draft.InstanceId, values, itemId, _bmkName, _bmkOrigin, _bmkName, version)
                {
                    Previous = previous,
                    MigrationHow = previous is null ? null : migration,
                    Result = evaluation,
                    Device = devices,
                    TextOutlines = text?.Outlines,
                    PatternSources = storage.Item1,
                    ImageSources = storage.Item2,
                    MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                };
                // Checks for cancellation before handing generation to the thread pool. The same
                // token also goes to Task.Run and to the generator.
                token.ThrowIfCancellationRequested();
                var partSet = await Task.Run(() => BookmarkGenerator.Generate(request, token), token);
                var (source, candidate) = await PrepareBookmarkCandidateAsync(partSet, token);
                // A draft that is not applied is placed first. If placement returns a different
                // part set, the new origin is stored and the candidate is prepared again for the
                // moved set.
                if (!draft.IsApplied)
                {
                    var placed = PlaceNewPartSet(partSet, candidate);
                    if (!ReferenceEquals(placed, partSet))
                    {
                        partSet = placed;
                        _bmkOrigin = placed.Origin!;
                        (source, candidate) = await PrepareBookmarkCandidateAsync(partSet, token);
                    }
                }
                // Throwing here sends a project change during the build through the failure path,
                // but only while this draft is still current.
                if (!ReferenceEquals(source, _session.Document) && ReferenceEquals(_bmkEdit, draft))
                    throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
                if (owner != CadProjectOwner)
                {
                    RetryBookmarkAfterReload(draft, ticket);
                    return;
                }
                // A rejected ticket means a newer build won, so the method returns without
                // touching the status.
                if (!ReferenceEquals(_bmkEdit, draft) || !draft.TryAccept(ticket, partSet, true, new TemplateResultCapabilities(true, true)))
                    return;
                _bmkSwitchDraftNote = null; _bmkFailure = null;
                // For a migrated result, the meshes and print frames are kept by role for display,
                // and the result waits in _bmkAwait for confirmation.
                if (migrated)
                {
                    _bmkDiagnostic = (evaluation, partSet.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal), partSet.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                    _bmkAwait = (partSet, candidate, ticket, values);
                    NormalizeBookmarkView();
                    panel.SetLocalizedStatus(() => BmkT("Design.Bookmark.Identity.DraftAwaiting"));
                    if (_bmkNote is { } draftAwaitNote) { panel.AppendLocalizedStatus(draftAwaitNote); _bmkNote = null; }
                    panel.ClearGenerationIssues();
                    return;
                }
                // Stores the accepted result. An applied panel commits it; otherwise it is
                // previewed and the view is framed on it.
                _bmkDiagnostic = null; _bmkAwait = null; _bmkResult = partSet; _bmkCandidate = candidate; _bmkCandidateSource = source; _bmkTicket = ticket; _bmkItemIds = items;
                if (panel.IsApplied) CommitBookmark(partSet, candidate, ticket, previous);
                else { _session.ShowPartSetPreview(partSet, candidate); FrameNewTemplatePreview(draft.InstanceId); }
                NormalizeBookmarkView();
                // Writes "id.log" back to the panel when the generated parameters differ from the
                // field, so the panel shows the generator's value.
                foreach (var id in new[] { "id.log" })
                    if (!Equals(partSet.Parameters.GetValueOrDefault(id), _bmkPanel.Fields[id].Parameter.ToContractValue()))
                        SetBookmarkValues(new Dictionary<string, TemplateParameterValue> { [id] = partSet.Parameters[id] });
                _bmkPriorInput = BookmarkValues();
                var displayVersion = partSet.ResultVersion;
                // Captured so the status lambda reflects the applied state at this moment, even if
                // it is re-evaluated later.
                var wasApplied = panel.IsApplied;
                panel.SetLocalizedStatus(() => wasApplied ? BmkF("Design.Bookmark.Host.Updated", displayVersion) : BmkT("Design.Bookmark.Host.PreviewValid"));
                if (wasApplied && _bmkMembersNote is { } membersNote)
                    panel.AppendLocalizedStatus(membersNote);
                if (_bmkNote is { } note) { panel.AppendLocalizedStatus(note); _bmkNote = null; }
                panel.ClearGenerationIssues();
            }
            else
            {
                // An invalid but drawable, settled model still gets diagnostic meshes and a body
                // pose. They are kept only if the draft and revision are unchanged, and null
                // meshes clear the diagnostic.
                if (evaluation.Drawable && !evaluation.Pending && evaluation.Model is { } diagnosticModel)
                {
                    var meshes = await Task.Run(() => BookmarkDiagnosticMeshes(diagnosticModel, token), token);
                    var poses = new Dictionary<string, CadRigidPose>(StringComparer.Ordinal)
                    {
                        ["body"] = BookmarkGenerator.PrintFrame(diagnosticModel, BookmarkParameterResolver.Pose(values), BookmarkParameterResolver.N(values, "out.rot")),
                    };
                    if (ReferenceEquals(draft, _bmkEdit) && draft.Revision == ticket.Revision)
                    {
                        _bmkDiagnostic = meshes is null ? null : (evaluation, meshes, poses);
                        NormalizeBookmarkView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(draft, _bmkEdit))
                {
                    _bmkDiagnostic = null;
                    NormalizeBookmarkView();
                    SchedulePreviewRefresh(true);
                }
                // Picks the first validation issue, else a pending issue, else a generic
                // invalid-mesh issue. Throwing it lets the catch below report it.
                var issue = BookmarkValidation(evaluation)is{Count:>0}v?v[0]
                    :evaluation.Pending?new("t1.s","N-BMK-GEN-PENDING",BmkT("Design.Bookmark.Host.GenPending"))
                    :new TemplateValidationIssue("b.L","N-BMK-MESH-INVALID",BookmarkGenerator.Fail());
                throw new BookmarkGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Cancellation of this build's own token is silently ignored by the filter above.
            // Other errors are reported only if this ticket is still the draft's current one.
            if (!ReferenceEquals(draft, _bmkEdit) || !draft.TryFail(ticket))
                return;
            CadFailureDiagnostics.ReportTemplateFailure("Bookmark", ex);
            // The field comes from a host failure, or from a generation failure that is not the
            // generic mesh code. It is dropped if the panel has no such field.
            var field = ex is TemplateHostFailureException host ? host.Field : ex is BookmarkGenerationException generation && generation.Code != "N-BMK-MESH-INVALID" ? generation.Field : null;
            var reason = BookmarkFailureText(ex);
            if (ex is PartSetBlockedException) _bmkBlocked = reason;
            if (field is not null && !panel.Fields.ContainsKey(field)) field = null;
            IReadOnlyList<string> actions = ex is TemplateHostFailureException { Correction: { } correction }
                ? new[] { correction } : Array.Empty<string>();
            // The text is stored as a lambda so it is produced again when the status is redrawn.
            _bmkFailure = (field, () => BookmarkFailureText(ex), actions);
            _bmkNote = null;
            if (panel.ReportBuildFailure(field) && field is not null) BookmarkLocate(field);
            panel.ReportGenerationIssues([new(field, ex.Message, actions.FirstOrDefault(), BookmarkFailureKey) { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as BookmarkGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code }], true);
            var keptVersion = draft.Committed?.ResultVersion;
            // Whole-build wording applies when the part set is blocked or no field can be blamed.
            // The status also names the committed version that was kept.
            var wholeReason = ex is PartSetBlockedException || field is null;
            panel.SetLocalizedStatus(() => BookmarkKeptStatus(keptVersion, wholeReason, ex, panel));
            // The switch-draft note is appended only when it was recorded for these same values.
            if (_bmkSwitchDraftNote is { } keptNote && keptNote.Item1 == CadTemplateInstance.Hash(values))
                panel.AppendLocalizedStatus(keptNote.Item2);
        }
        finally
        {
            // Only the latest build clears IsBuilding. The refreshes run on every exit, including
            // early returns and failures.
            if (ReferenceEquals(_bmkEdit, draft) && draft.Revision == ticket.Revision)
                panel.IsBuilding = false;
            UpdateBookmarkEligibility();
            RefreshBookmarkPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
