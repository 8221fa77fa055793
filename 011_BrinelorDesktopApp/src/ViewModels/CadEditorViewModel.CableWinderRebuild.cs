/*
 * Rebuilds the cable winder result for the current edit. It evaluates the parameters off the UI
 * thread, generates a candidate part set, prepares it against the session document, and then
 * commits it or shows it as a preview. When the input is unchanged over the committed result, that
 * result is reloaded and nothing is rebuilt. Shared fields such as _windEdit, _windPanel,
 * _windResult and _windNote carry state between calls. Each await is followed by reference checks,
 * because a newer edit or panel may have replaced the captured ones. A failure is recorded against
 * the build ticket and reported to the panel, and the committed result stays in place.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CableWinder;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null input means the current panel values are used. A non-null input is copied with an
    /// ordinal key comparer. Nothing is built when there is no panel or edit, when the draft has
    /// errors, or while a confirmation is pending.
    /// </summary>
    private async Task RebuildCableWinderAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // Captured locally so that later ReferenceEquals checks can tell whether another edit or
        // panel took over during an await.
        var vm = _windPanel;
        var edit = _windEdit;
        if (vm is null || edit is null
            || edit.DraftErrors.Count > 0 || _windConfirming)
        {
            return;
        }

        // A queued step of the same edit runs first. The wait happens before
        // the token and Building state are claimed; after every completed
        // step the edit and panel must still be current.
        if (input is null && CableWinderQueueBusy)
        {
            // A loop rather than a single await, because another step can be queued while one is
            // awaited. After each step the edit and panel must still be current.
            while (_windStepQueue is { IsCompleted: false } queued)
            {
                await queued;
                if (!ReferenceEquals(edit, _windEdit)
                    || !ReferenceEquals(vm, _windPanel))
                {
                    return;
                }
            }
        }

        // Checked again because the queued steps may have added draft errors or started a
        // confirmation.
        if (edit.DraftErrors.Count > 0 || _windConfirming)
        {
            return;
        }

        // Cancels any pending delayed rebuild so that it does not run on top of this one.
        _windDelay?.Cancel();
        var values = input is null
            ? CableWinderValues()
            : new Dictionary<string, TemplateParameterValue>(
                input,
                StringComparer.Ordinal);

        // An unchanged input over the committed result reloads that result
        // without a rebuild.
        if (edit.IsApplied
            && edit.Committed is { } committed
            && CableWinderSameInput(values, committed))
        {
            ReloadCableWinderFrom(committed, "CableWinder.Host.SameInput");
            // The pending note takes precedence over the last applied note. Only the pending note
            // is cleared, so the applied note can be handed over again.
            var handoverNote = _windNote ?? _windLastAppliedNote;
            if (handoverNote is not null)
            {
                vm.AppendLocalizedStatus(handoverNote);
                _windNote = null;
            }

            if (_windRefusal is { } handoverRefusal)
                vm.SetLocalizedStatus(handoverRefusal);
            return;
        }

        // The ticket returned here gates TryAccept and TryFail and the revision checks in finally.
        // The token cancels the background work when this build is superseded.
        var (ticket, token) = edit.BeginBuild(
            CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.CableWinder");
        UpdateCableWinderEligibility();
        // Cleared before each build. It is set again only when this build fails with
        // PartSetBlockedException.
        _windBlocked = null;

        try
        {
            // Off-UI preview generation against the frozen input snapshot.
            var previewPreview = await Task.Run(
                () => CableWinderParameterResolver.EvaluateCached(values, token),
                token);
            // The preview model is stored only while the same panel is shown, so a stale build
            // cannot overwrite another panel's resolution.
            if (ReferenceEquals(vm, _windPanel))
            {
                _windLastModel = previewPreview;
                vm.RefreshResolution();
            }

            if (!previewPreview.IsValid)
            {
                // An invalid model is turned into a generation exception from its first issue, so
                // it goes through the same failure reporting as a generator error.
                var firstIssue = previewPreview.Issues[0];
                throw new TorviNia.Geometry.Templates.CableWinder
                    .CableWinderGenerationException(
                        firstIssue.ParameterId,
                        firstIssue.Code,
                        firstIssue.Message,
                        null);
            }

            // Example: with the edit applied, _windResultVersion 3 and a committed fingerprint,
            // buildVersion is 4. Without a fingerprint it stays 3, and an edit that is not yet
            // applied always builds version 1.
            var buildVersion = edit.IsApplied
                ? _windResultVersion
                    + (edit.Committed?.InputFingerprint is not null ? 1 : 0)
                : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            var request = new TorviNia.Geometry.Templates.CableWinder
                .CableWinderGenerationRequest(
                    edit.InstanceId,
                    values,
                    _windItemId,
                    _windName,
                    _windOrigin,
                    buildVersion)
            {
                Previous = previous,
                Model = previewPreview,
            };

            // Checked here because Task.Run only honours the token before the delegate starts, and
            // Generate itself does not receive the token.
            token.ThrowIfCancellationRequested();
            var generator = _windGenerator;
            var candidate = await Task.Run(
                () => generator.Generate(request),
                token);
            var (candidateDocument, resolvedDocument) =
                await PrepareCableWinderCandidateAsync(
                    candidate, token);
            // A new part set may be moved by placement. In that case the new origin is kept and
            // both documents are prepared again for the placed candidate.
            if (!edit.IsApplied)
            {
                var placed = PlaceNewPartSet(candidate, resolvedDocument);
                if (!ReferenceEquals(placed, candidate))
                {
                    candidate = placed;
                    _windOrigin = placed.Origin;
                    (candidateDocument, resolvedDocument) =
                        await PrepareCableWinderCandidateAsync(
                            candidate, token);
                }
            }

            // If the edit was replaced instead, this check does not throw, and the TryAccept check
            // below returns quietly.
            if (!ReferenceEquals(candidateDocument, _session.Document)
                && ReferenceEquals(edit, _windEdit))
            {
                // The project changed while the build ran.
                throw new Brinelor.Desktop.App.Services
                    .TemplateHostFailureException(
                        null,
                        "Template.Host.ProjectChangedDuringBuild");
            }

            // A stale edit or a rejected ticket ends the build without a status change. The
            // finally block still runs its refreshes.
            if (!ReferenceEquals(edit, _windEdit)
                || !edit.TryAccept(
                    ticket,
                    candidate,
                    true,
                    new TemplateResultCapabilities(true, true)))
            {
                return;
            }
            _windResult = candidate;
            _windCandidate = resolvedDocument;
            _windTicket = ticket;
            _windFailure = null;
            // The panel's applied state decides whether the candidate is committed or only
            // previewed.
            if (vm.IsApplied)
            {
                CommitCableWinder(candidate, resolvedDocument, ticket, previous);
            }
            else
            {
                _session.ShowPartSetPreview(candidate, resolvedDocument);
                FrameNewTemplatePreview(edit.InstanceId);
            }

            NormalizeCableWinderView(candidate);
            // The next parameter change compares against this input.
            _windPriorInput = CableWinderValues();
            var displayVersion = candidate.ResultVersion;
            // Captured so that the status lambda, which may be evaluated again later, reports the
            // version and mode as they were at this build.
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(
                () => displayWasApplied
                    ? CadTexts.Format("CableWinder.Host.Updated", displayVersion)
                    : CadTexts["Template.Host.PreviewValid.CableWinder"]);
            if (displayWasApplied && _windMembersNote is { } orphanNote)
                vm.AppendLocalizedStatus(orphanNote);
            if (_windNote is { } pileNote)
            {
                vm.AppendLocalizedStatus(pileNote);
                _windLastAppliedNote = pileNote;
                _windNote = null;
            }

            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
            // Superseded, left or ended: the current result stands.
        }
        catch (Exception exception)
        {
            var vm0 = vm;
            // Only the current edit whose ticket TryFail accepts reports the failure. A stale
            // build fails silently.
            if (ReferenceEquals(edit, _windEdit)
                && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure(
                    "CableWinder",
                    exception);
                // A host failure uses its own field. A generation failure names a field only when
                // its code does not start with "B-WIND-". Every other case is treated as a failure
                // of the whole part, with a null field.
                var field = exception
                        is TemplateHostFailureException { Field: { } hostField }
                    ? hostField
                    : exception is CableWinderGenerationException generationException
                        && !generationException.Code.StartsWith(
                            "B-WIND-",
                            StringComparison.Ordinal)
                        ? generationException.Field
                        : null;
                var refusalMessage = CableWinderFailureText(exception);
                if (exception is Brinelor.Desktop.Cad.PartSetBlockedException)
                    _windBlocked = refusalMessage;
                // A field the panel does not show is dropped, so the failure falls back to a
                // whole-part report.
                if (field is not null
                    && !vm0.Fields.ContainsKey(field))
                {
                    field = null;
                }

                IReadOnlyList<string> corrections =
                    (exception as TemplateHostFailureException) is
                        { Correction: { } correction }
                    ? [correction]
                    : [];
                // The text is stored as a lambda so it can be produced again when the text is
                // shown again.
                _windFailure = (field, () => CableWinderFailureText(exception), corrections);
                _windNote = null;
                // The field is located only when the panel reports the failure as new and a field
                // is known.
                if (vm0.ReportBuildFailure(field) && field is not null)
                    CableWinderLocate(field);

                vm0.ReportGenerationIssues(
                [
                    new TemplateGenerationIssueReport(
                        field,
                        exception.Message,
                        corrections.FirstOrDefault(),
                        "Template.Host.MeshFailed.CableWinder")
                    {
                        PresentationMessage =
                            (exception as TemplateHostFailureException)
                                ?.Presentation,
                        Code =
                            (exception as CableWinderGenerationException)?.Code
                            ?? (exception as Brinelor.Desktop.Cad
                                .PartSetBlockedException)?.Code,
                    }
                ],
                    true);
                // The committed version, if any, is what the status reports as kept. The failed
                // build does not replace it.
                var kept = edit.Committed?.ResultVersion;
                var wholeReason = exception is Brinelor.Desktop.Cad
                        .PartSetBlockedException
                    || field is null;
                vm0.SetLocalizedStatus(
                    () => CableWinderKeptStatus(kept, wholeReason, exception, vm0));
            }
        }
        finally
        {
            // IsBuilding is cleared only when no newer build has changed the revision, because a
            // newer build owns that flag.
            if (ReferenceEquals(edit, _windEdit)
                && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }

            // These refreshes run on every exit path, including the early returns inside try.
            UpdateCableWinderEligibility();
            RefreshCableWinderPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
            if (ReferenceEquals(edit, _windEdit)
                && edit.Revision == ticket.Revision)
            {
                // A pending refusal is set last so that it replaces the status written by this
                // build.
                if (_windRefusal is { } refusal)
                    vm.SetLocalizedStatus(refusal);
            }
        }
    }
}
