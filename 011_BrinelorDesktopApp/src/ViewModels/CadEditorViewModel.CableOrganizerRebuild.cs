/*
 * Rebuilds the cable organizer for the active clip edit. It waits for any queued step, and reloads
 * the applied result when the input matches it. Otherwise it resolves parameters, generates on a
 * worker thread, and commits or previews the accepted result. The `_clip*` fields link a build to
 * its edit and panel, and every publish or failure path checks that the captured edit is still
 * current. A ticket from `BeginBuild` gates acceptance, failure reporting and the final
 * `IsBuilding` reset, so a superseded build leaves newer state alone. A failure records a field, a
 * presentation lambda and corrections, and the status names the kept result version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CableOrganizer;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD document and viewport backed by Telrabex.SharpEngine.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Host-owned B-CLIP lifecycle: normalized input, latest-only cancellable
    /// build, result-version publication, preview or commit of the accepted
    /// result, and retention of the last valid published result when a build
    /// fails.
    /// </summary>
    private async Task RebuildCableOrganizerAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // The panel and edit are captured so that, after each await, comparing them with the
        // fields shows whether either was replaced.
        var vm = _clipPanel;
        var edit = _clipEdit;
        // No build runs without a panel and edit, while the draft has errors, or while
        // confirmation is in progress.
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _clipConfirming)
            return;
        // Only a rebuild from the panel's current values waits for the step queue; explicit input
        // goes straight on.
        if (input == null && CableOrganizerQueueBusy)
        {
            // The loop repeats because a newer step may be queued once the awaited one finishes.
            // It stops when no pending step remains or when the edit or panel changes.
            while (edit == _clipEdit && vm == _clipPanel)
            {
                var step = _clipStepQueue;
                if (step == null || step.IsCompleted)
                    break;
                await step;
            }
            // A replaced edit or panel means this rebuild is stale and must not publish.
            if (edit != _clipEdit || vm != _clipPanel)
                return;
        }
        // This is checked again because the awaited steps may have added draft errors or started
        // confirmation.
        if (edit.DraftErrors.Count > 0 || _clipConfirming)
            return;
        // Whatever `_clipDelay` holds is cancelled before this build starts.
        _clipDelay?.Cancel();
        // Explicit input is copied into a dictionary with ordinal keys, so later changes by the
        // caller do not reach the build.
        var values = input == null ? CableOrganizerValues() : new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        // When the values match the applied result, that result is reloaded and no new version is
        // produced.
        if (edit.IsApplied && edit.Committed is { } applied && CableOrganizerSameInput(values, applied))
        {
            ReloadCableOrganizerFrom(applied, "CableOrganizer.Host.SameInput");
            // The refusal is shown again, and the one-shot note is appended and then consumed.
            if (_clipRefusal is { } same) vm.SetLocalizedStatus(same);
            if (_clipNote is { } sameNote)
            {
                vm.AppendLocalizedStatus(sameNote);
                _clipNote = null;
            }
            return;
        }
        // The ticket's Revision is compared again in the finally block, and the token is passed to
        // every asynchronous step below.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.CableOrganizer");
        UpdateCableOrganizerEligibility();
        // This is set again only if this build fails with `PartSetBlockedException`.
        _clipBlocked = null;
        try
        {
            // The first resolution issue becomes a generation exception, so it takes the same
            // failure path as generator errors.
            var resolved = CableOrganizerParameterResolver.Resolve(values, _clipSlot);
            if (!resolved.IsValid)
            {
                var issue = resolved.Issues[0];
                throw new CableOrganizerGenerationException(issue.ParameterId, issue.Code, issue.Message,
                    resolved.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            // A first build gets version 1. When applied, the version grows only if the committed
            // result has a fingerprint: with `_clipResultVersion` 3 it becomes 4, or stays 3
            // without a fingerprint.
            var resultVersion = edit.IsApplied
                ? _clipResultVersion + (edit.Committed?.InputFingerprint == null ? 0 : 1)
                : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            var slotRequest = new CableOrganizerGenerationRequest(edit.InstanceId, values, _clipItemId, _clipName,
                _clipOrigin, resultVersion) { Previous = previous };
            // This stops before the worker starts if the build was already cancelled.
            token.ThrowIfCancellationRequested();
            // The generator is held in a local so the worker uses the one present when the build
            // began.
            var generator = _clipGenerator;
            var slot = await Task.Run(() => generator.Generate(slotRequest, token), token);
            var (document, candidate) = await PrepareCableOrganizerCandidateAsync(slot, token);
            // First publication only: the user-dragged origin is an
            // authoring decision and survives later regenerations.
            if (!edit.IsApplied)
            {
                // When placement returns a different part set, its origin is kept and the
                // candidate is prepared again, so the preview matches the placement.
                var placed = PlaceNewPartSet(slot, candidate);
                if (!ReferenceEquals(placed, slot))
                {
                    slot = placed;
                    _clipOrigin = placed.Origin;
                    (document, candidate) =
                        await PrepareCableOrganizerCandidateAsync(slot, token);
                }
            }
            // Switching files during the (unlocked) build orphans the
            // edit: the accept then fails and the finally block's
            // generation guard leaves the new file untouched.
            if (!ReferenceEquals(document, _session.Document) && ReferenceEquals(edit, _clipEdit))
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");
            // A result is published only if the edit is still current and accepts this ticket.
            if (ReferenceEquals(edit, _clipEdit)
                && edit.TryAccept(ticket, slot, true, new TemplateResultCapabilities(true, true)))
            {
                _clipResult = slot;
                _clipCandidate = candidate;
                _clipTicket = ticket;
                _clipFailure = null;
                // An applied panel commits against the previous result; otherwise the result is
                // only previewed and framed.
                if (vm.IsApplied)
                    CommitCableOrganizer(slot, candidate, ticket, previous);
                else
                {
                    _session.ShowPartSetPreview(slot, candidate);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizeCableOrganizerView(slot);
                // This records the input behind the published result.
                _clipPriorInput = CableOrganizerValues();
                // These values are copied into locals because the status lambda is evaluated again
                // at display time.
                var displayVersion = slot.ResultVersion;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() =>
                    (displayWasApplied ? CadTexts["Template.Status.Updated.CableOrganizer"]
                        : CadTexts["Template.Status.Generated.CableOrganizer"])
                    + " · " + CadTexts.Format("Template.Host.ResultVersion", displayVersion));
                // Members changing (Number/OuterDiameter) append the Members
                // note to the same status.
                if (displayWasApplied && _clipMembersNote is { } membersNote)
                    vm.AppendLocalizedStatus(membersNote);
                // The note is shown once and then cleared.
                if (_clipNote is { } note)
                {
                    vm.AppendLocalizedStatus(note);
                    _clipNote = null;
                }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only the current edit that accepts failing this ticket reports; any other failure is
            // dropped silently.
            if (ReferenceEquals(edit, _clipEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("CableOrganizer", exception);
                // Locate/repair target: the component's leading
                // parameter name (e.g. "Members").
                var targetField = exception is TemplateHostFailureException hostFailure ? hostFailure.Field
                    : exception is CableOrganizerGenerationException repair
                      && !repair.Code.StartsWith("B-CLIP-", StringComparison.Ordinal)
                        ? repair.Field : null;
                // Status presentation is resolved in the UI culture at
                // display time, so a retained error re-localizes on language
                // switch.
                var failureStatus = CableOrganizerFailurePresentation(exception);
                // This presentation is kept as the blocked status, which was cleared before the
                // build.
                if (exception is PartSetBlockedException)
                    _clipBlocked = failureStatus;
                // Only a concrete workflow field is badged; envelope/settings
                // and file-level repairs remain exact in the host message.
                if (targetField != null && !vm.Fields.ContainsKey(targetField))
                    targetField = null;
                // Contract corrections win when present; otherwise the host's single correction is
                // used; otherwise the list is empty.
                var failureCorrections =
                    (exception as CableOrganizerGenerationException)?.Corrections is { Count: > 0 } contractRepairs
                    ? contractRepairs
                    : (exception as TemplateHostFailureException)?.Correction is { } hostCorrection
                      ? new[] { hostCorrection }
                      : Array.Empty<string>();
                // The presentation is stored as a lambda so it is resolved again when displayed.
                _clipFailure = (targetField, () => CableOrganizerFailurePresentation(exception), failureCorrections);
                _clipNote = null;
                // The field is located only when the panel reports the failure and a field
                // remains.
                if (vm.ReportBuildFailure(targetField) && targetField != null)
                    CableOrganizerLocate(targetField);
                vm.ReportGenerationIssues(new[] { new TemplateGenerationIssueReport(targetField,
                    exception.Message, failureCorrections.FirstOrDefault(),
                    "Template.Host.MeshFailed.CableOrganizer")
                { PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                  Code = (exception as CableOrganizerGenerationException)?.Code
                      ?? (exception as PartSetBlockedException)?.Code } }, true);
                // This version names the result that stays visible after the failure.
                var keptVersion = edit.Committed?.ResultVersion;
                // A blocked part set or an error without a field is reported as a whole-file
                // reason.
                var wholeReason = exception is PartSetBlockedException || targetField == null;
                // The keep message carries the visible whole-file/field reason,
                // while the field badge keeps the exact repair.
                vm.SetLocalizedStatus(() => wholeReason
                    ? CadTexts.Format("Template.Host.KeptLast.CableOrganizer", keptVersion!.Value)
                      + ": " + CadTexts.Format("Template.Host.RetryAfterEdit", CableOrganizerFailurePresentation(exception))
                    : CadTexts["Template.Host.MeshFailed.CableOrganizer"]
                      + " · " + CadTexts.Format("Template.Host.KeptLast.CableOrganizer", keptVersion!.Value));
            }
        }
        finally
        {
            // Only the build whose ticket matches the current edit's revision clears `IsBuilding`,
            // so a newer build keeps the flag set.
            if (ReferenceEquals(edit, _clipEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run after success, failure or cancellation alike.
            UpdateCableOrganizerEligibility();
            RefreshCableOrganizerPanel();
            // New members become eligible and stale/failed residents lose their
            // eligible-looking highlight without waiting for another click.
            RefreshViewportDimensions();
            RefreshObjectTree();
            // Last, after every incidental refresh: a queued replaced-build or
            // superseded-edit refusal keeps the panel's own (visible) message.
            if (ReferenceEquals(edit, _clipEdit) && edit.Revision == ticket.Revision
                && _clipRefusal is { } active)
                vm.SetLocalizedStatus(active);
        }
    }
}
