/*
 * Rebuilds the sponge rack template from the panel's parameter values, or from a given value set,
 * then either commits the result or shows it as a preview. It evaluates the model and generates
 * the part set on background tasks. After each await it checks that `_srkEdit` and `_srkPanel` are
 * still the same objects and that the ticket revision is current, so an outdated build cannot
 * overwrite newer state. Success and failure are published only through `TryAccept` or `TryFail`
 * with the ticket from `BeginBuild`. The `finally` block always refreshes eligibility, the panel,
 * viewport dimensions and the object tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SpongeRack;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null `input` means the panel's own values are used, and the method first waits for any
    /// queued step task.
    /// </summary>
    private async Task RebuildSpongeRackAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        TemplateSettingsViewModel? vm = _srkPanel;
        TemplateEditSession<CadPartSetTemplateInstance>? request = _srkEdit;
        // No build starts without a panel and edit session, while the draft has errors, or while a
        // confirmation is in progress.
        if (vm is null || request is null || request.DraftErrors.Count > 0 ||
            _srkConfirming)
            return;
        if (input is null && SpongeRackQueueBusy)
        {
            // This loops because another step can be queued while one is awaited, and it stops if
            // the session or panel was replaced meanwhile.
            while (request is not null && _srkStepQueue is { IsCompleted: false } queued)
            {
                await queued;
                if (!ReferenceEquals(request, _srkEdit) ||
                    !ReferenceEquals(vm, _srkPanel))
                    return;
            }

            // The checks are repeated because draft errors or a confirmation may have appeared
            // during the wait.
            if (request is not null && (request.DraftErrors.Count > 0 ||
                    _srkConfirming))
                return;
        }

        // This cancels a pending delayed rebuild, since this call does that work now.
        _srkDelay?.Cancel();
        var source = input ?? SpongeRackValues();
        IReadOnlyDictionary<string, TemplateParameterValue> values =
            SpongeRackParameterResolver.SyncDerived(source);
        // Derived keys that `SyncDerived` added but the panel values lacked are written back to
        // the panel, so it shows them; this happens only for panel-sourced values.
        if (input is null &&
            SpongeRackParameterResolver.DerivedKeys.Any(key =>
                !source.ContainsKey(key) && values.ContainsKey(key)))
        {
            SetSpongeRackValues(
                SpongeRackParameterResolver.DerivedKeys.Where(values.ContainsKey).ToDictionary(
                    key => key,
                    key => values[key],
                    StringComparer.Ordinal));
        }
        // When the applied result already came from equal inputs, it is reloaded instead of
        // rebuilt, and any pending note is shown once and then cleared.
        if (request.IsApplied && request.Committed is { } same &&
            SpongeRackSameInput(values, same))
        {
            ReloadSpongeRackFrom(same, "SpongeRack.Host.SameInput");
            if (_srkNote is { } sameNote)
                vm.AppendLocalizedStatus(sameNote);
            _srkNote = null;
            return;
        }
        (TemplateBuildTicket ticket, CancellationToken token) =
            request.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.SpongeRack");
        UpdateSpongeRackEligibility();
        _srkBlocked = null;
        try
        {
            SpongeRackModel model = await Task.Run(
                () => SpongeRackParameterResolver.EvaluateCached(values, token), token);
            // The model is kept only if the panel is still the one this build began with.
            if (ReferenceEquals(vm, _srkPanel))
            {
                _srkLastModel = model;
                vm.RefreshResolution();
            }
            // For an invalid model, a diagnostic mesh is built when the model is drawable and has
            // a status. It is stored only if this revision is still current. `Issues[0]` is then
            // thrown as the failure.
            if (!model.IsValid)
            {
                if (model.Drawable && model.Status is not null)
                {
                    var previewGenerator = _srkGenerator;
                    CadMeshData? diagnostic = await Task.Run(() =>
                        previewGenerator.BuildDiagnostic(model, token), token);
                    if (ReferenceEquals(request, _srkEdit) &&
                        request.Revision == ticket.Revision)
                    {
                        _srkDiagnostic = diagnostic is null
                            ? null : (model, diagnostic);
                        // The view is normalized against the instance in the preview document,
                        // else the last result, else the committed instance.
                        NormalizeSpongeRackView(SpongeRackObservedInstance(
                            _session.PreviewDocument) ?? _srkResult ??
                            request.Committed);
                    }
                }
                else if (ReferenceEquals(request, _srkEdit))
                {
                    _srkDiagnostic = null;
                    NormalizeSpongeRackView(SpongeRackObservedInstance(
                        _session.PreviewDocument) ?? _srkResult ??
                        request.Committed);
                }
                TemplateValidationIssue issue = model.Issues[0];
                throw new SpongeRackGenerationException(issue.ParameterId,
                    issue.Code, issue.Message);
            }

            // A first build gets version 1. Once applied, it is `_srkResultVersion` plus one when
            // the committed instance has an input fingerprint: 3 becomes 4, or stays 3 without a
            // fingerprint.
            int version = request.IsApplied
                ? _srkResultVersion + (request.Committed?.InputFingerprint
                    is null ? 0 : 1)
                : 1;
            CadPartSetTemplateInstance? prev = request.IsApplied
                ? request.Committed : null;
            SpongeRackGenerationRequest generationRequest = new(
                request.InstanceId, values!, _srkItemId, _srkName,
                _srkOrigin, _srkName, version) { Previous = prev, Model = model };
            // This stops before the costly generation step if the build was cancelled during
            // evaluation.
            token.ThrowIfCancellationRequested();
            var generator = _srkGenerator;
            CadPartSetTemplateInstance part = await Task.Run(() =>
                generator.Generate(generationRequest), token);
            (CadDocument document, CadDocument candidate) =
                await PrepareSpongeRackCandidateAsync(part, token);
            // For a part set that is not yet applied, placement may return a moved instance. The
            // origin is then recorded and the candidate rebuilt, because the first one came from
            // the unplaced part.
            if (!request.IsApplied)
            {
                CadPartSetTemplateInstance placed = PlaceNewPartSet(part,
                    candidate);
                if (!ReferenceEquals(placed, part))
                {
                    part = placed;
                    _srkOrigin = placed.Origin;
                    (document, candidate) =
                        await PrepareSpongeRackCandidateAsync(part, token);
                }
            }
            // A different document means the project changed during the build, which is treated as
            // a failure only while this session is still current.
            if (!ReferenceEquals(document, _session.Document) &&
                ReferenceEquals(request, _srkEdit))
            {
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");
            }
            // `TryAccept` refuses an outdated ticket, and nothing is published in that case.
            if (ReferenceEquals(request, _srkEdit) &&
                request.TryAccept(ticket, part, true,
                    new TemplateResultCapabilities(true, true)))
            {
                _srkDiagnostic = null;
                _srkResult = part;
                _srkCandidate = candidate;
                _srkTicket = ticket;
                _srkFailure = null;
                // An applied template is committed together with the previous instance. Otherwise
                // the result is shown as a preview and framed.
                if (vm.IsApplied)
                    CommitSpongeRack(part, candidate, ticket,
                        prev);
                else
                {
                    _session.ShowPartSetPreview(part, candidate);
                    FrameNewTemplatePreview(request.InstanceId);
                }
                NormalizeSpongeRackView(part);
                _srkPriorInput = SpongeRackValues();
                // The version and applied flag are captured in locals, so the status lambda uses
                // the values from this moment.
                int displayVersion = part.ResultVersion;
                bool displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => displayWasApplied
                    ? CadTexts.Format("SpongeRack.Host.Updated", displayVersion)
                    : CadTexts["Template.Host.PreviewValid.SpongeRack"]);
                if (displayWasApplied)
                {
                    if (_srkBodyNote is { } body)
                        vm.AppendLocalizedStatus(body);
                }
                if (_srkNote is { } note)
                {
                    vm.AppendLocalizedStatus(note);
                    _srkNote = null;
                }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A cancelled build is already swallowed without a report. Other failures are reported
            // only if this session is current and `TryFail` accepts the ticket.
            if (ReferenceEquals(request, _srkEdit) &&
                request.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure(
                    "SpongeRack", exception);
                // A model failure whose code starts with "B-SPR-" is given no field, so it is
                // treated as a whole-model reason.
                string? field = exception is TemplateHostFailureException
                        templateFailure
                    ? templateFailure.Field
                    : exception is SpongeRackGenerationException modelFailure &&
                        !modelFailure.Code.StartsWith("B-SPR-",
                            StringComparison.Ordinal)
                      ? modelFailure.Field
                      : null;
                string FailureText() => SpongeRackFailureText(exception);
                if (exception is PartSetBlockedException)
                    _srkBlocked = FailureText();
                // A field the panel does not show is dropped, so the failure is not tied to a
                // missing input.
                if (field is not null &&
                    !vm.Fields.ContainsKey(field))
                {
                    field = null;
                }
                IReadOnlyList<string> corrections =
                    exception is TemplateHostFailureException invalid &&
                        invalid.Correction is { } correction
                        ? [correction] : [];
                // The failure text is kept as a function, so it is built when read rather than
                // now.
                _srkFailure = (field, FailureText, corrections);
                _srkNote = null;
                // The field is focused only when the panel accepts the failure for it and a field
                // exists.
                if (vm.ReportBuildFailure(field) && field is not null)
                {
                    SpongeRackLocate(field);
                }
                vm.ReportGenerationIssues([
                    new(field, exception.Message,
                        corrections.FirstOrDefault(),
                        "Template.Host.MeshFailed.SpongeRack")
                    {
                        PresentationMessage =
                            (exception
                                as TemplateHostFailureException)
                            ?.Presentation,
                        Code = (exception
                            as SpongeRackGenerationException)?.Code
                            ?? (exception
                                as PartSetBlockedException)?.Code
                    }
                ], true);
                // The status names the committed version that remains, or the no-result text when
                // nothing was committed.
                int? keptVersion = request.Committed?.ResultVersion;
                bool wholeReason = exception is PartSetBlockedException ||
                    field is null;
                vm.SetLocalizedStatus(() => CadTexts[wholeReason
                        ? "Template.Host.ModelInvalid"
                        : "Template.Host.ModelInvalidField"] +
                    CadTexts.Format("Template.Host.TemplateRemains",
                        keptVersion?.ToString(CultureInfo.CurrentCulture) ??
                        CadTexts["Template.Host.NoConfirmedResult"]));
            }
        }
        finally
        {
            // `IsBuilding` is cleared only by the latest build, so a newer one keeps the flag set.
            if (ReferenceEquals(request, _srkEdit) &&
                request.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }
            // These refreshes run after success, failure and cancellation alike.
            UpdateSpongeRackEligibility();
            RefreshSpongeRackPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
