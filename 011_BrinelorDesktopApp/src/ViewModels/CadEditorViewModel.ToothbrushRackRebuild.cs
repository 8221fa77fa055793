/*
 * Rebuilds the toothbrush rack part set from its settings values and publishes the result to the
 * editor. A call is skipped unless a panel and an edit session exist with a clean draft. It may
 * first wait for queued setting steps, then write back derived values. If the committed input is
 * unchanged it only reloads it. Otherwise it takes a build ticket from the session, evaluates and
 * generates off the UI thread, and lets the ticket decide whether the result is accepted or the
 * failure reported. Shared `_tbr*` fields carry the last model, result, item ids, focus, failure
 * and notes between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using TorviNia.Importing;
using TorviNia.Geometry.Templates.ToothbrushRack;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Editor state for the current file-backed CAD object; import/create operations replace it.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    // ToothbrushRack host: waits for queued setting steps, skips an input that
    // is already committed, builds in the background and publishes only while
    // the session and its revision are unchanged. A failure is reported against
    // its settings field where one can be named.
    internal async Task RebuildToothbrushRackAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // `vm` and `session` are captured as locals so that, after each await, reference checks
        // against `_tbrPanel` and `_tbrEdit` can tell whether either was replaced in the meantime.
        if (_tbrPanel is { } vm && _tbrEdit is { } session
            && session.DraftErrors.Count == 0 && !_tbrConfirming)
        {
            // Only a rebuild of the panel's own values waits for queued steps; an explicit `input`
            // is built as passed.
            if (input is null && ToothbrushRackQueueBusy)
            {
                // The queue field is re-read on each pass because a step awaited here can queue
                // another one.
                while (_tbrStepQueue is { IsCompleted: false } step)
                {
                    await step;
                    if (!ReferenceEquals(session, _tbrEdit) || !ReferenceEquals(vm, _tbrPanel)) return;
                }
                // Queued steps may have introduced draft errors or started a confirmation, so the
                // entry conditions are checked again.
                if (session.DraftErrors.Count != 0 || _tbrConfirming) return;
            }

            // Any pending delayed trigger is cancelled, since this call performs the build now.
            _tbrDelay?.Cancel();
            var values = ToothbrushRackParameterResolver.SyncDerived(
                input ?? ToothbrushRackValues());
            // When building from current values, derived keys whose synced value differs from what
            // the panel holds are written back, so the panel shows what is actually built.
            if (input is null && ToothbrushRackParameterResolver.DerivedKeys.Any(k => !Equals(values[k], ToothbrushRackValues().GetValueOrDefault(k))))
                SetToothbrushRackValues(ToothbrushRackParameterResolver.DerivedKeys.ToDictionary(
                    k => k, k => values[k], StringComparer.Ordinal));

            // Same input, already committed: nothing to rebuild, and
            // invalidating `Committed` here would be destructive.
            if (session.IsApplied && session.Committed is { } same
                && ToothbrushRackSameInput(values, same))
            {
                // The committed instance is reloaded instead, and a pending note is shown once and
                // then cleared.
                ReloadToothbrushRackFrom(same, "ToothbrushRack.Host.SameInput");
                if (_tbrNote is { } kept)
                {
                    vm.AppendLocalizedStatus(kept);
                    _tbrNote = null;
                }
                return;
            }
            // The ticket's revision later decides whether this build may publish, accept, fail or
            // clear `IsBuilding`; the token cancels it when a newer build begins.
            var (ticket, token) = session.BeginBuild(CadTemplateInstance.Hash(values));
            vm.IsBuilding = true;
            vm.SetStatusResource("Template.Host.Building.ToothbrushRack");
            UpdateToothbrushRackEligibility();
            // Cleared before each attempt; the catch block sets it again for a blocked part set.
            _tbrBlocked = null;
            try
            {
                var model = await Task.Run(() => ToothbrushRackParameterResolver.EvaluateCached(values, token), token);
                // The model is kept only if the same panel is still open, so a replaced panel
                // never resolves against a stale model.
                if (ReferenceEquals(vm, _tbrPanel)) { _tbrLastModel = model; vm.RefreshResolution(); }
                if (!model.IsValid)
                {
                    if (model.Drawable && model.Status is not null)
                    {
                        // Drawable conditions: render the dimmed diagnostic
                        // and describe it in the panel.
                        var diagnosticGenerator = _tbrGenerator;
                        // `_tbrGenerator` is copied to a local so the background lambda uses the
                        // generator current at this point.
                        var meshes = await Task.Run(() => diagnosticGenerator.BuildDiagnostic(model, token), token);
                        // Each mesh key is mapped to the frame of the print pose chosen for it;
                        // without meshes no diagnostic is published.
                        var gen = meshes is null ? null
                            : await Task.Run(() => (IReadOnlyDictionary<string, CadRigidPose>)meshes.ToDictionary(
                                p => p.Key, p => ToothbrushRackPrintPose.Choose(model, p.Key, p.Value).Frame, StringComparer.Ordinal), token);
                        // The diagnostic is published only while the session and its revision are
                        // unchanged, so an older build cannot overwrite a newer one.
                        if (ReferenceEquals(session, _tbrEdit) && session.Revision == ticket.Revision)
                        {
                            _tbrDiagnostic = meshes is not null && gen is not null
                                ? (model, meshes, gen) : null;
                            NormalizeToothbrushRackView(ToothbrushRackObservedInstance(_session.PreviewDocument)
                                ?? _tbrResult ?? session.Committed!);
                            SchedulePreviewRefresh(true);
                        }
                    }
                    else if (ReferenceEquals(session, _tbrEdit))
                    {
                        _tbrDiagnostic = null;
                        // Without a drawable diagnostic any old one is dropped, and the view falls
                        // back to the previewed instance, then the last result, then the committed
                        // instance.
                        NormalizeToothbrushRackView(ToothbrushRackObservedInstance(_session.PreviewDocument)
                            ?? _tbrResult ?? session.Committed!);
                        SchedulePreviewRefresh(true);
                    }
                    // Only the first issue is reported; throwing it hands field selection and
                    // status text to the catch block below.
                    var first = model.Issues[0];
                    throw new ToothbrushRackGenerationException(first.ParameterId, first.Code, first.Message);
                }
                var roles = model.Members;
                // Roles seen in earlier builds keep their item ids so identities stay stable
                // across rebuilds; new roles get fresh ids.
                var itemIds = roles.ToDictionary(r => r, r => _tbrItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
                var definitions = roles.ToDictionary(r => r, ToothbrushRackRoleName, StringComparer.Ordinal);
                // Unapplied sessions start at 1. For an applied session with `_tbrResultVersion`
                // 3, a committed input fingerprint gives 4; without one the version stays 3.
                var resultVersion = session.IsApplied
                    ? _tbrResultVersion + (session.Committed?.InputFingerprint is null ? 0 : 1) : 1;
                var previous = session.IsApplied ? session.Committed : null;
                var request = new ToothbrushRackGenerationRequest(
                    session.InstanceId, values, itemIds, definitions, _tbrOrigin, _tbrName, resultVersion)
                {
                    Previous = previous, Model = model,
                };
                token.ThrowIfCancellationRequested();
                var generator = _tbrGenerator;
                var candidate = await Task.Run(() => generator.Generate(request, token), token);
                // Yields the base document the candidate was prepared against and the document
                // holding the candidate.
                var (baseDocument, document) = await PrepareToothbrushRackCandidateAsync(candidate, token);
                // On first appearance the part set may be moved; if it was, the new origin is
                // remembered for later builds and the documents are prepared again.
                if (!session.IsApplied)
                {
                    // First appearance: place the new part set clear of the
                    // existing parts.
                    var placed = PlaceNewPartSet(candidate, document);
                    if (!ReferenceEquals(placed, candidate))
                    {
                        candidate = placed;
                        _tbrOrigin = placed.Origin;
                        (baseDocument, document) = await PrepareToothbrushRackCandidateAsync(candidate, token);
                    }
                }
                // A base document that is no longer the session's document means the project
                // changed mid-build, reported without a field.
                if (!ReferenceEquals(baseDocument, _session.Document) && ReferenceEquals(session, _tbrEdit))
                    throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
                // A stale ticket makes `TryAccept` return false and the result is dropped
                // silently.
                if (ReferenceEquals(session, _tbrEdit) && session.TryAccept(ticket, candidate, true,
                        new TemplateResultCapabilities(true, true)))
                {
                    _tbrDiagnostic = null;
                    _tbrResult = candidate; _tbrCandidate = document; _tbrTicket = ticket; _tbrFailure = null; _tbrItemIds = itemIds;
                    // Focus falls back to the first role when the focused role is no longer built.
                    if (!_tbrItemIds.ContainsKey(_tbrFocusRole))
                    {
                        _tbrFocusRole = roles[0];
                        OnPropertyChanged(nameof(ToothbrushRackFocusRole));
                    }
                    // An applied panel commits the candidate against the previous committed
                    // instance; otherwise it is only previewed and framed.
                    if (vm.IsApplied) CommitToothbrushRack(candidate, document, ticket, previous);
                    else
                    {
                        _session.ShowPartSetPreview(candidate, document);
                        FrameNewTemplatePreview(session.InstanceId);
                    }
                    NormalizeToothbrushRackView(candidate);
                    _tbrPriorInput = ToothbrushRackValues();
                    // The status text is produced by a delegate, so the version and applied flag
                    // are copied now rather than read from later state.
                    var displayVersion = candidate.ResultVersion;
                    var displayWasApplied = vm.IsApplied;
                    vm.SetLocalizedStatus(() => string.Join(" ",
                        CadTexts.Format("Template.Host.Generated.ToothbrushRack", displayVersion),
                        CadTexts.Format("Part.Fit.Summary", roles.Count)));
                    if (displayWasApplied && _tbrMembersNote is { } membersNote)
                        vm.AppendLocalizedStatus(membersNote);
                    if (_tbrNote is { } note)
                    {
                        vm.AppendLocalizedStatus(note);
                        _tbrNote = null;
                    }
                    vm.ClearGenerationIssues();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Only the current session's own ticket may report a failure.
                if (ReferenceEquals(session, _tbrEdit) && session.TryFail(ticket))
                {
                    CadFailureDiagnostics.ReportTemplateFailure("ToothbrushRack", exception);
                    // Host failures name their field directly; generation failures do unless their
                    // code starts with "B-TBR-"; anything else has no field.
                    var field = exception is TemplateHostFailureException hostFailure ? hostFailure.Field
                        : exception is ToothbrushRackGenerationException generation
                          && !generation.Code.StartsWith("B-TBR-", StringComparison.Ordinal)
                            ? generation.Field : null;
                    if (exception is PartSetBlockedException) _tbrBlocked = exception.Message;
                    // A field the panel does not show is dropped, so the failure is reported for
                    // the whole part set.
                    if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
                    IReadOnlyList<string> correction =
                        (exception as TemplateHostFailureException)?.Correction is { } text ? [text] : [];
                    _tbrFailure = (field, () => exception.Message, correction);
                    _tbrNote = null;
                    if (field is not null)
                    {
                        // When the failing field belongs to another position that is active for
                        // these values, the panel switches to it so the field can be shown.
                        var side = ToothbrushRackTemplateDefinition.PositionOf(field);
                        if (side is not null && side != _tbrPosition
                            && ToothbrushRackParameterResolver.ActiveIds(values).Contains(side))
                        {
                            _tbrPosition = side;
                            OnPropertyChanged(nameof(ToothbrushRackPosition));
                            vm.RefreshResolution();
                        }
                    }
                    // The field is located only when the panel accepts the failure report and a
                    // field is known.
                    if (vm.ReportBuildFailure(field) && field is not null)
                        ToothbrushRackLocate(field);
                    vm.ReportGenerationIssues([
                        new TemplateGenerationIssueReport(field, exception.Message,
                            correction.FirstOrDefault(), "Template.Host.MeshFailed.ToothbrushRack")
                        {
                            PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                            Code = (exception as ToothbrushRackGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code,
                        }], true);
                    var keptVersion = session.Committed?.ResultVersion;
                    // Blocked part sets and field-less failures use the whole-part status; the
                    // second half names the kept version or says defaults are used.
                    var wholeReason = exception is PartSetBlockedException || field is null;
                    vm.SetLocalizedStatus(() => string.Join(" ",
                        wholeReason ? CadTexts["Template.Host.Failed.ToothbrushRack"]
                            : CadTexts.Format("Template.Host.FieldFailed.ToothbrushRack",
                                ToothbrushRackFieldLabel(field!)),
                        keptVersion is null
                            ? CadTexts["Template.Host.FromDefaults.ToothbrushRack"]
                            : CadTexts.Format("Template.Host.KeptVersion", keptVersion)));
                }
            }
            finally
            {
                // `IsBuilding` is cleared only if no newer build started, since that build owns
                // the flag; the refreshes below run after every outcome, cancellation included.
                if (ReferenceEquals(session, _tbrEdit) && session.Revision == ticket.Revision) vm.IsBuilding = false;
                UpdateToothbrushRackEligibility();
                RefreshToothbrushRackPanel();
                RefreshViewportDimensions();
                RefreshObjectTree();
            }
        }
    }
}
