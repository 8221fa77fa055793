/*
 * Rebuilds the soap dish template result from the panel's parameter values. It waits for queued
 * edit steps, syncs the derived parameters, and skips rebuilding when the input matches the
 * committed instance. Otherwise it derives a model and generates meshes in the background under a
 * ticket from the edit. An invalid model may still produce diagnostic member meshes before it
 * fails with the model's first issue. An accepted result replaces the cached _sdh state and is
 * either committed or previewed, while a failure records its field, message and corrections for
 * the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.SoapDish;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A non-null input is used as given: the queue wait and the write-back of derived keys are
    /// skipped.
    /// </summary>
    async Task RebuildSoapDishAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        var vm = _sdhPanel;
        var edit = _sdhEdit;
        // No build starts without a panel and an edit, while draft errors exist, or while a
        // confirmation is pending.
        if (vm == null || edit == null || edit.DraftErrors.Count != 0 || _sdhConfirming) return;
        // Wait for the queued edit steps to finish. They may change
        // the source parameters, after which this step derives again.
        if (input == null && SoapDishQueueBusy)
        {
            // _sdhStepQueue is read again after each await because a finished step may have queued
            // another. If the edit or panel was replaced meanwhile, this rebuild is dropped.
            while (true)
            {
                var step = _sdhStepQueue;
                if (step == null || step.IsCompleted) break;
                await step;
                if (!ReferenceEquals(edit, _sdhEdit) || !ReferenceEquals(vm, _sdhPanel)) return;
            }
            // The awaited steps may have added draft errors or started a confirmation, so the
            // precondition is checked again.
            if (edit.DraftErrors.Count != 0 || _sdhConfirming) return;
        }
        // A pending delayed rebuild is cancelled because this one runs now.
        _sdhDelay?.Cancel();
        var values = SoapDishParameterResolver.SyncDerived(input ?? SoapDishValues());
        // Derived keys are written back only when at least one of them differs from the panel's
        // current value.
        if (input == null && SoapDishDerivedKeys.Any(key => values[key] != SoapDishValues()[key]))
            SetSoapDishValues(SoapDishDerivedKeys.ToDictionary(key => key, k => values[k], StringComparer.Ordinal));
        if (edit.IsApplied && edit.Committed is { } current)
        {
            // Unchanged input keeps the Committed as-is: no rebuild, no
            // host job, no undo.
            if (SoapDishSameInput(values, current))
            {
                ReloadSoapDishFrom(current, "SoapDish.Host.SameInput");
                if (_sdhNote is { } nothing) { vm.AppendLocalizedStatus(nothing); _sdhNote = null; }
                return;
            }
        }
        // The input hash opens a build. The ticket's Revision is compared with edit.Revision later
        // to tell whether this job is still the current one, and build is the cancellation token
        // for all background work.
        var (ticket, build) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.SoapDish");
        UpdateSoapDishEligibility();
        // Cleared here; it is set again only when the catch sees a PartSetBlockedException.
        _sdhBlocked = null;
        try
        {
        // Cancelling build before or during the run surfaces as OperationCanceledException, which
        // the first catch swallows.
        SoapDishModel model = await Task.Run(() => SoapDishParameterResolver.Derive(values), build);
        if (ReferenceEquals(vm, _sdhPanel)) { _sdhLastModel = model; vm.RefreshResolution(); }
        if (!model.IsValid)
        {
            // A drawable model with an invalid member passed the panel
            // (vm.RefreshResolution): its member mesh still may be drawn.
            if (model.Drawable && model.Status != null)
            {
                var generator0 = _sdhGenerator;
                var meshes0 = await Task.Run(() => generator0.BuildDiagnostic(model, build), build);
                // Each member's pose is the print pose Generate would choose for its mesh.
                var poses = meshes0 == null ? null : await Task.Run(() =>
                    (IReadOnlyDictionary<string, CadRigidPose>)meshes0.ToDictionary(p => p.Key, p => SoapDishPrintPose.Choose(model, p.Key, p.Value).Frame, StringComparer.Ordinal), build);
                // The diagnostic is kept only for the current ticket and only when both the meshes
                // and the poses exist. Otherwise it is cleared.
                if (ReferenceEquals(edit, _sdhEdit) && edit.Revision == ticket.Revision) _sdhDiagnostic = meshes0 == null || poses == null
                    ? null : (model, meshes0, poses);
                // Member mesh failure: the previously observed result stays shown.
                if (ReferenceEquals(edit, _sdhEdit) && edit.Revision == ticket.Revision) { NormalizeSoapDishView(SoapDishObservedInstance(_session.PreviewDocument) ?? _sdhResult ?? edit.Committed); SchedulePreviewRefresh(true); }
            }
            else if (ReferenceEquals(edit, _sdhEdit)) { _sdhDiagnostic = null; NormalizeSoapDishView(SoapDishObservedInstance(_session.PreviewDocument) ?? _sdhResult ?? edit.Committed); SchedulePreviewRefresh(true); }
            // The throw sends this invalid model to the catch, which reports the issue's parameter
            // and code.
            var issue = model.Issues[0];
            throw new TorviNia.Geometry.Templates.SoapDish.SoapDishGenerationException(
                issue.ParameterId, issue.Code, issue.Message);
        }
        var roles = model.Members;
        // A member role keeps the item id it already has and a new role gets a fresh one. The ids
        // become _sdhItemIds only when the result is accepted.
        var roleGuids = roles.ToDictionary(r => r, r => _sdhItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
        // The request's member names: the suite name, with the role name when there are several members (as SoapDishDisplayedOutputs).
        var materials = roles.ToDictionary(r => r, r => roles.Count == 1 ? _sdhName! : _sdhName + " · " + SoapDishRoleName(r), StringComparer.Ordinal);
        // If the edit is applied and the committed instance has a fingerprint, this is
        // _sdhResultVersion + 1 (for example 3 gives 4). If it is applied without a fingerprint,
        // the version is unchanged. If it is not applied, the version is 1.
        var revision = edit.IsApplied ? _sdhResultVersion + (edit.Committed?.InputFingerprint == null ? 0 : 1) : 1;
        CadPartSetTemplateInstance? previous = edit.IsApplied ? edit.Committed : null;
        var request = new SoapDishGenerationRequest(edit.InstanceId, values, roleGuids, materials, _sdhOrigin, _sdhName, revision) { Previous = previous, Model = model };
        // The generation is the costly step, so a cancellation is checked before it starts.
        build.ThrowIfCancellationRequested();
        var generator = _sdhGenerator;
        // Full generation on the background.
        var prepared = await Task.Run(() => generator.Generate(request, build), build);
        var candidate = await PrepareSoapDishCandidateAsync(prepared, build);
        var (activeDocument, candidateDocument) = candidate;
        if (!edit.IsApplied)
        {
            // If PlaceNewPartSet returns a different instance, the candidate documents are
            // prepared again so that they match the placed set.
            var placed = PlaceNewPartSet(prepared, candidateDocument);
            if (!ReferenceEquals(placed, prepared))
            {
                // A new part set takes the suggested place; later builds
                // start from it.
                prepared = placed;
                _sdhOrigin = placed.Origin;
                candidate = await PrepareSoapDishCandidateAsync(prepared, build);
                (activeDocument, candidateDocument) = candidate;
            }
        }
        // A project switch or document swap while the build was in flight:
        // the result is discarded without touching the host.
        if (!ReferenceEquals(activeDocument, _session.Document) && ReferenceEquals(edit, _sdhEdit))
            throw new Services.TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
        // TryAccept returns false for a stale ticket. In that case no cached state changes, and
        // only the finally block runs.
        if (ReferenceEquals(edit, _sdhEdit) && edit.TryAccept(ticket, prepared, true, new TemplateResultCapabilities(true, true)))
        {
            _sdhDiagnostic = null;
            _sdhResult = prepared;
            _sdhCandidate = candidateDocument;
            _sdhTicket = ticket;
            _sdhFailure = null;
            _sdhItemIds = roleGuids;
            // If the previous focus role is no longer a member, focus moves to the first role.
            if (!_sdhItemIds.ContainsKey(_sdhFocusRole))
            {
                _sdhFocusRole = roles[0];
                OnPropertyChanged(nameof(SoapDishFocusRole));
            }
            // An applied panel commits the result over the previous instance. Otherwise the result
            // is only shown as a preview and framed.
            if (vm.IsApplied) CommitSoapDish(prepared, candidateDocument, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(prepared, candidateDocument);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeSoapDishView(prepared);
            // This is recorded after the write-back above, so the derived keys are included.
            _sdhPriorInput = SoapDishValues();
            // The status is rendered lazily, from the state at display time.
            var version = prepared.ResultVersion;
            var wasApplied = vm.IsApplied;
            // version and wasApplied are captured now, so the text stays tied to this result even
            // if the panel changes later.
            vm.SetLocalizedStatus(() => wasApplied ? CadTexts.Format("SoapDish.Host.Updated", version) : CadTexts["Template.Host.PreviewValid.SoapDish"]);
            // The members note only applies to an applied result.
            if (wasApplied && _sdhMembersNote is { } m) vm.AppendLocalizedStatus(m);
            if (_sdhNote is { } note) { vm.AppendLocalizedStatus(note); _sdhNote = null; }
            vm.ClearGenerationIssues();
        }
        }
        catch (OperationCanceledException) when (build.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failure from a superseded edit, or one that TryFail rejects for its ticket, is
            // dropped without any report.
            if (!ReferenceEquals(edit, _sdhEdit) || !edit.TryFail(ticket)) return;
            CadFailureDiagnostics.ReportTemplateFailure("SoapDish", ex);
            // A field comes from a host failure, or from a generation error whose code does not
            // start with "B-SDH-". A "B-SDH-" code gives no field and is reported as a whole-part
            // reason.
            var field = (ex as Services.TemplateHostFailureException)?.Field
                        ?? (ex as TorviNia.Geometry.Templates.SoapDish.SoapDishGenerationException is { Code: not null } se &&
                            !se.Code.StartsWith("B-SDH-", StringComparison.Ordinal) ? se.Field : null);
            var code = (ex as Services.TemplateHostFailureException)?.Message;
            var message = SoapDishFailureMessage(ex);
            if (ex is Cad.PartSetBlockedException) _sdhBlocked = message;
            // A field that the panel doesn't show is treated as no field.
            if (field != null && !vm.Fields.ContainsKey(field)) field = null;
            IReadOnlyList<string> corrections = (ex as Services.TemplateHostFailureException)?.Correction is { } correction
                ? new[] { correction } : Array.Empty<string>();
            // The message is kept as a function, so it is built again whenever it is displayed.
            _sdhFailure = (field, () => SoapDishFailureMessage(ex), corrections);
            _sdhNote = null;
            // Only when the panel accepts the failure for a known field does the editor move to
            // that field.
            if (vm.ReportBuildFailure(field) && field != null) SoapDishLocate(field);
            vm.ReportGenerationIssues([
                new TemplateGenerationIssueReport(
                    field,
                    ex.Message,
                    corrections.FirstOrDefault(),
                    "Template.Host.MeshFailed.SoapDish")
                {
                    PresentationMessage = (ex as Services.TemplateHostFailureException)?.Presentation,
                    Code = (ex as TorviNia.Geometry.Templates.SoapDish.SoapDishGenerationException)?.Code
                        ?? (ex as Cad.PartSetBlockedException)?.Code
                }
            ], true);
            // The status names the version that stays committed, which is null when nothing was
            // committed.
            var keptVersion = edit.Committed?.ResultVersion;
            // A blocked part set or a failure without a field is described as affecting the whole
            // result rather than one parameter.
            var wholeReason = ex is Cad.PartSetBlockedException || field == null;
            vm.SetLocalizedStatus(() => SoapDishKeptStatus(keptVersion, wholeReason, ex, vm));
        }
        finally
        {
            // Only the still-current job: a newer build already owns the state.
            if (ReferenceEquals(edit, _sdhEdit) && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            // These refreshes run on every path, including cancellation and failures from a
            // superseded edit.
            UpdateSoapDishEligibility();
            RefreshSoapDishPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
