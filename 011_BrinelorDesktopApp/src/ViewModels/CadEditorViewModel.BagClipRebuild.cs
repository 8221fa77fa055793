/*
 * Rebuilds the bag clip part set from panel parameter values. Evaluation, diagnostic meshing and
 * generation run on background tasks, and results are published only while the panel and edit
 * captured at the start are still current. Implicit rebuilds first wait out a busy step queue,
 * then derived parameters are synced and input identical to the applied result is simply reloaded.
 * The ticket and token from BeginBuild tie the work to one revision, and TryAccept or TryFail
 * decides whether the outcome is kept. Every build that gets past BeginBuild ends by refreshing
 * the panel, viewport and object tree.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BagClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Explicit input skips the queue wait and is not written back to the panel; with null input
    /// the values are read through BagClipValues().
    /// </summary>
    private async Task RebuildBagClipAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // These snapshots are compared by reference after each await to detect that a newer panel
        // or edit replaced them mid-build.
        var vm = _bgcPanel;
        var edit = _bgcEdit;
        // Drafts with errors or a pending confirmation produce no build at all.
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _bgcConfirming)
        {
            return;
        }
        if (input == null && BagClipQueueBusy)
        {
            // Loops because a new queue task may be assigned while the previous one is awaited;
            // gives up if the panel or edit changed meanwhile.
            while (_bgcStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                if (!ReferenceEquals(edit, _bgcEdit)
                    || !ReferenceEquals(vm, _bgcPanel))
                {
                    return;
                }
            }
            // Re-checked because the queued steps may have introduced draft errors or started a
            // confirmation.
            if (edit.DraftErrors.Count > 0 || _bgcConfirming)
            {
                return;
            }
        }
        // Cancels a pending delayed rebuild so it does not repeat this one.
        _bgcDelay?.Cancel();
        var values = BagClipParameterResolver.SyncDerived(input ?? BagClipValues());
        // When the rebuild reads from the panel, derived values are pushed back so the fields show
        // the numbers the build uses.
        if (input == null && BagClipParameterResolver.DerivedKeys.Any(values.ContainsKey))
        {
            SetBagClipValues(BagClipParameterResolver.DerivedKeys.ToDictionary(
                static key => key,
                key => values[key],
                StringComparer.Ordinal));
        }
        // An applied edit whose committed input matches is reloaded instead of regenerated; a
        // pending note is shown once and cleared.
        if (edit.IsApplied && edit.Committed is { } sameDocumentApplied
            && BagClipSameInput(values, sameDocumentApplied))
        {
            ReloadBagClipFrom(sameDocumentApplied, "BagClip.Host.SameInput");
            if (_bgcNote is { } notApplied)
            {
                vm.AppendLocalizedStatus(notApplied);
                _bgcNote = null;
            }
            return;
        }

        // The ticket's Revision later tells whether this build is still the latest; the token
        // cancels all background steps below.
        var build = edit.BeginBuild(CadTemplateInstance.Hash(values));
        var ticket = build.Item1;
        var token = build.Item2;
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.BagClip");
        UpdateBagClipEligibility();
        // Cleared here and set again only when the build fails with PartSetBlockedException.
        _bgcBlocked = null;
        try
        {
            var model = await System.Threading.Tasks.Task.Run(() => BagClipParameterResolver.EvaluateCached(values, token), token);
            // The model is cached for the panel only if that panel is still the one shown.
            if (ReferenceEquals(vm, _bgcPanel))
            {
                _bgcLastModel = model;
                vm.RefreshResolution();
            }
            if (!model.IsValid)
            {
                if (model.Drawable && model.Status is not null)
                {
                    var meshGenerator = _bgcGenerator!;
                    // The diagnostic meshes (placed by the model's shift) belong to the same model;
                    // each member's pose is the print pose Generate would choose for it.
                    var meshes = await System.Threading.Tasks.Task.Run(
                        () => meshGenerator.BuildDiagnostic(model, token), token);
                    // Poses stay null when BuildDiagnostic returns null, which also drops the
                    // diagnostic preview.
                    IReadOnlyDictionary<string, CadRigidPose>? poses = null;
                    if (meshes != null)
                    {
                        poses = await System.Threading.Tasks.Task.Run(
                            () => (IReadOnlyDictionary<string, CadRigidPose>)meshes.ToDictionary(
                                p => p.Key, p => BagClipPrintPose.Choose(model, p.Key, p.Value).Frame, StringComparer.Ordinal), token);
                    }

                    // Requiring the same revision keeps an older build from overwriting a newer
                    // build's diagnostic.
                    if (ReferenceEquals(edit, _bgcEdit) && edit.Revision == ticket.Revision)
                    {
                        // The diagnostic preview is kept only when both meshes and poses exist.
                        _bgcDiagnostic = meshes is not null && poses is not null
                            ? (model, meshes, poses)
                            : null;
                        // The view is normalized to the instance seen in the preview document,
                        // falling back to the last result, then the committed one.
                        var editTarget = BagClipObservedInstance(_session.PreviewDocument)
                            ?? _bgcResult ?? edit.Committed;
                        NormalizeBagClipView(editTarget);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _bgcEdit))
                {
                    // A model that cannot be drawn clears any earlier diagnostic preview.
                    _bgcDiagnostic = null;
                    var viewTarget = BagClipObservedInstance(_session.PreviewDocument)
                        ?? _bgcResult ?? edit.Committed;
                    NormalizeBagClipView(viewTarget);
                    SchedulePreviewRefresh(true);
                }

                // The first issue becomes the exception, which the catch below reports through
                // TryFail.
                var issue = model.Issues[0];
                throw new BagClipGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }

            var roles = model.Members;
            // Roles seen before keep their item ids so items retain identity across rebuilds; new
            // roles get fresh ids.
            var itemIds = roles.ToDictionary(
                static role => role,
                role => _bgcItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(),
                StringComparer.Ordinal);
            var requestedNotes = roles.ToDictionary(
                static role => role,
                role => BagClipTemplateDefinition.RoleName(role),
                StringComparer.Ordinal);
            // A first build is version 1; an applied edit at version 3 becomes 4 when its
            // committed result has an input fingerprint, and stays 3 when it has none.
            var nextVersion = edit.IsApplied
                ? _bgcResultVersion + (edit.Committed?.InputFingerprint == null ? 0 : 1)
                : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            var request = new BagClipGenerationRequest(
                edit.InstanceId,
                values, itemIds, requestedNotes, _bgcOrigin, _bgcName, nextVersion)
            {
                Previous = previous, Model = model
            };
            // Stops before generation if a newer change cancelled this build during evaluation.
            token.ThrowIfCancellationRequested();
            var generator = _bgcGenerator;
            var built = await System.Threading.Tasks.Task.Run(
                () => generator!.Generate(request, token), token);
            var preview = await PrepareBagClipCandidateAsync(built, token);
            var document = preview.Item1;
            var displayDocument = preview.Item2;
            // A first build is placed before it is shown; a moved result needs fresh documents.
            if (!edit.IsApplied && PlaceNewPartSet(built, displayDocument) is var placed
                && !ReferenceEquals(placed, built))
            {
                // The placed origin is stored so later builds start from where the part set was
                // placed.
                built = placed;
                _bgcOrigin = placed.Origin;
                (document, displayDocument) = await PrepareBagClipCandidateAsync(built, token);
            }
            // The project may have changed while the candidate was prepared.
            if (!ReferenceEquals(document, _session.Document) && ReferenceEquals(edit, _bgcEdit))
            {
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }
            // A newer value change may already own _bgcEdit; the result is then dropped.
            if (ReferenceEquals(edit, _bgcEdit) && edit.TryAccept(
                    ticket, built, true,
                    new TemplateResultCapabilities(true, true)))
            {
                // A successful result replaces any diagnostic preview from an earlier invalid
                // model.
                _bgcDiagnostic = null;
                _bgcResult = built;
                _bgcCandidate = displayDocument;
                _bgcTicket = ticket;
                _bgcFailure = null;
                _bgcItemIds = itemIds;
                // If the focused role no longer exists, focus falls back to the first role and
                // bindings are notified.
                if (!_bgcItemIds.ContainsKey(_bgcFocusRole))
                {
                    _bgcFocusRole = roles[0];
                    OnPropertyChanged(nameof(BagClipFocusRole));
                }
                // Applied panels commit straight into the document; otherwise the result is shown
                // as a preview and framed.
                if (vm.IsApplied) CommitBagClip(built, displayDocument, ticket, previous);
                else
                {
                    _session.ShowPartSetPreview(built, displayDocument);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizeBagClipView(built);
                _bgcPriorInput = BagClipValues();
                // Captured in locals so the deferred status text uses this build's version and
                // mode, not later field values.
                var displayVersion = built.ResultVersion;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => BagClipUpdatedStatus(displayVersion, displayWasApplied));
                // Keep the currently visible operation ahead of a note.
                if (displayWasApplied && _bgcMembersNote is { } memberNote) vm.AppendLocalizedStatus(memberNote);
                if (_bgcNote is { } note)
                {
                    vm.AppendLocalizedStatus(note);
                    _bgcNote = null;
                }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures are reported only for the current edit and only when TryFail accepts this
            // ticket.
            if (ReferenceEquals(edit, _bgcEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("BagClip", ex);
                // Codes with the B-BGC- prefix carry no field; host failures and other codes keep theirs.
                var failureField = ex is TemplateHostFailureException hostFailure
                    ? hostFailure.Field
                    : (ex as BagClipGenerationException)?.Code.StartsWith("B-BGC-", StringComparison.Ordinal) == false
                        ? ((BagClipGenerationException)ex).Field
                        : null;
                var field = failureField;
                var errorText = BagClipErrorText(ex);
                if (ex is PartSetBlockedException) _bgcBlocked = errorText;
                // A field the panel does not show is dropped so nothing tries to locate it.
                if (field != null && !vm.Fields.ContainsKey(field)) field = null;
                // Only host failures carry a correction key; all other failures get an empty list.
                var correction = ex is TemplateHostFailureException { Correction: { } correctionKey }
                    ? new[] { correctionKey } : Array.Empty<string>();
                // The error text is kept as a delegate so it can be produced again later.
                _bgcFailure = (field, () => BagClipErrorText(ex), correction);
                _bgcNote = null;
                // The field is located only when ReportBuildFailure returns true and a field is
                // known.
                if (vm.ReportBuildFailure(field) && field != null) BagClipLocate(field);
                vm.ReportGenerationIssues(new[]
                    {
                        new TemplateGenerationIssueReport(field, ex.Message,
                            correction.FirstOrDefault(), "Template.Host.MeshFailed.BagClip")
                        {
                            // Diagnostics/details may retain the runtime detail; the list
                            // receives the translatable presentation.
                            PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                            Code = (ex as BagClipGenerationException)?.Code
                                ?? (ex as PartSetBlockedException)?.Code
                        }
                    },
                    true);
                vm.SetLocalizedStatus(() => BagClipErrorText(ex));
            }
        }
        finally
        {
            // Only the latest revision clears the building flag, so a newer build in flight keeps
            // it set.
            if (ReferenceEquals(edit, _bgcEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run for success, failure and cancellation alike.
            UpdateBagClipEligibility();
            RefreshBagClipPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
