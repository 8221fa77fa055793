/*
 * Rebuilds the plant-clip template, either as a preview or as an applied part set, from the
 * panel's parameter values. Evaluation and mesh generation run on the thread pool. The method
 * first waits for queued step work. It skips generation when the input matches the committed
 * instance. It then opens a build ticket on the edit, and results from superseded revisions are
 * dropped. Invalid models may produce diagnostic meshes and then throw. Valid models are
 * generated, placed if new, checked against the session document, and then held for migration,
 * committed, or previewed. Failures record the field, message and corrections for the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using CadMeshData = TorviNia.Core.Models.CadMeshData;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task RebuildPlantClipAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        var vm = _pclPanel;
        var edit = _pclEdit;
        // No build runs without a panel and an edit, while the draft has errors, or while a
        // confirmation is pending.
        if (vm is null || edit is null || edit.DraftErrors.Count > 0 || _pclConfirming)
            return;
        // Only a call without explicit input waits for the step queue; a call with explicit input
        // builds at once.
        if (input is null && PlantClipQueueBusy)
        {
            // This loops because a new queue task can appear while the previous one is awaited; if
            // the edit or panel object was replaced meanwhile, the rebuild is abandoned.
            while (_pclStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                if (!ReferenceEquals(edit, _pclEdit) || !ReferenceEquals(vm, _pclPanel)) return;
            }
            // Checked again because the queued steps may have added draft errors or started a
            // confirmation.
            if (edit.DraftErrors.Count > 0 || _pclConfirming) return;
        }
        _pclDelay?.Cancel();
        // The values are copied into a new ordinal dictionary, so later panel edits cannot alter
        // this build's input.
        var values = new Dictionary<string, TemplateParameterValue>(
            input ?? PlantClipValues(), StringComparer.Ordinal);
        // An applied instance with identical input is reloaded instead of regenerated; a migration
        // call skips this so it always produces a new result.
        if (migration is null && edit.IsApplied && edit.Committed is { } current
            && PlantClipSameInput(values, current))
        {
            ReloadPlantClipFrom(current, "PlantClip.Host.SameInput");
            if (_pclNote is { } settled) { vm.AppendLocalizedStatus(settled); _pclNote = null; }
            return;
        }
        // The ticket's revision is compared with edit.Revision later, so only the newest build may
        // touch shared state; the token cancels the background work.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true; vm.SetStatusResource("Template.Host.Building.PlantClip");
        UpdatePlantClipEligibility(); _pclBlocked = null;
        var device = PlantClipCurrentDevice();
        try
        {
            var model = await Task.Run(() => PlantClipEvaluator.EvaluateCached(values, device, token: token), token);
            // The last model and resolution are stored only while the panel is still the one this
            // build started with.
            if (ReferenceEquals(vm, _pclPanel)) { _pclLastModel = model; vm.RefreshResolution(); }
            if (!model.IsValid)
            {
                // A drawable invalid model with a status gets diagnostic meshes, plus one template
                // frame for each mesh key.
                if (model.Drawable && model.Status is not null)
                {
                    var meshes = await Task.Run(
                        () => PlantClipGenerator.BuildDiagnostic(model, token),
                        token);
                    var diag = meshes?.ToDictionary(s => s.Key, s => PlantClipGenerator.TemplateFrame(model, s.Key), StringComparer.Ordinal);
                    // Diagnostic state is stored only if this is still the latest revision of the
                    // current edit.
                    if (edit == _pclEdit && edit.Revision == ticket.Revision)
                    {
                        _pclDiagnostic = meshes is not null && diag is not null
                            ? (model, meshes, diag) : null;
                        NormalizePlantClipView(PlantClipObservedInstance(_session.PreviewDocument) ?? _pclResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (edit == _pclEdit)
                {
                    _pclDiagnostic = null;
                    NormalizePlantClipView(PlantClipObservedInstance(_session.PreviewDocument) ?? _pclResult ?? edit.Committed);
                    SchedulePreviewRefresh(true);
                }
                // If the model reports no issue, a generic mesh issue is used; either way the
                // throw lands in the catch below.
                var diagnostic = model.Issues.Count > 0 ? model.Issues[0]
                    : new TemplateValidationIssue("c.Dc", "B-PCL-MESH", PlantClipGenerator.Fail());
                throw new PlantClipGenerationException(diagnostic.ParameterId, diagnostic.Code, diagnostic.Message);
            }
            var roles = model.Members;
            // Existing item ids are reused per role, so roles keep their identity across rebuilds;
            // only new roles get a fresh Guid.
            var itemIds = roles.ToDictionary(
                r => r, r => _pclItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var members = roles.ToDictionary(r => r, r => PlantClipTemplateDefinition.RoleName(r, model.Style),
                StringComparer.Ordinal);
            // An unapplied edit starts at 1. An applied edit with a committed fingerprint advances
            // the version, e.g. 3 becomes 4; without a fingerprint it stays at 3.
            int newVersion = edit.IsApplied ? _pclResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            CadPartSetTemplateInstance? previous = edit.IsApplied ? edit.Committed : null;
            // When the committed instance still needs migration and this is not a migration call,
            // the result is held in _pclAwait rather than committed.
            bool storedOrigin = migration is null && previous is not null
                && PlantClipNeedsMigration(PlantClipIdentityOf(previous));
            // Migration method and timestamp are set only for a migration call, and the method
            // only when a previous instance exists; the UTC timestamp uses invariant culture.
            var request = new PlantClipGenerationRequest(edit.InstanceId, values,
                itemIds, members, _pclOrigin, _pclName, newVersion)
            { Previous = previous, Model = model,
              MigrationHow = previous is null ? null : migration, Device = device,
              MigrationAt = migration is null ? null : DateTimeOffset.UtcNow
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) };
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => PlantClipGenerator.Generate(request, token), token);
            var (candidate, candidateTemplate) = await PreparePlantClipCandidateAsync(result, token);
            // Placing a new part set may return a moved result; when it does, its origin is kept
            // for later builds and the candidate is prepared again for the new position.
            if (!edit.IsApplied && PlaceNewPartSet(result, candidateTemplate) is var placed && !ReferenceEquals(placed, result))
            {
                result = placed; _pclOrigin = placed.Origin;
                (candidate, candidateTemplate) = await PreparePlantClipCandidateAsync(result, token);
            }
            // A candidate that differs from the session document while this edit is still current
            // means the project changed mid-build, so the build fails.
            if (!ReferenceEquals(candidate, _session.Document) && ReferenceEquals(edit, _pclEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // TryAccept rejects a stale ticket, and the build then ends silently.
            if (!ReferenceEquals(edit, _pclEdit) || !edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(
                        true,
                        true)))
                return;
            _pclSwitchDraftNote = null;
            _pclFailure = null;
            if (storedOrigin)
            {
                // In the migration-pending path, the generated outputs are shown only as
                // diagnostic meshes and frames, and the status shows the first 8 characters of the
                // input hash.
                _pclDiagnostic = (model, result.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                    result.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                _pclAwait = (result, candidateTemplate, ticket, values);
                NormalizePlantClipView(edit.Committed);
                vm.SetLocalizedStatus(() => string.Format(CadTexts["Status.PlantClip.Updated"],
                    result.ResultVersion, CadTemplateInstance.Hash(values)[..8]));
                if (_pclNote is { } normalized) { vm.AppendLocalizedStatus(normalized); _pclNote = null; }
                vm.ClearGenerationIssues();
                return;
            }
            _pclDiagnostic = null;
            _pclAwait = null;
            _pclResult = result;
            _pclCandidate = candidateTemplate;
            _pclTicket = ticket;
            _pclItemIds = itemIds;
            // If the focused role no longer exists in the new result, focus falls back to "body".
            if (!_pclItemIds.ContainsKey(_pclFocusRole))
            {
                _pclFocusRole = "body";
                OnPropertyChanged(nameof(PlantClipFocusRole));
            }
            // An applied edit commits the result; an unapplied one is shown as a framed preview.
            if (vm.IsApplied) CommitPlantClip(result, candidateTemplate, ticket, previous);
            else { _session.ShowPartSetPreview(result, candidateTemplate); FrameNewTemplatePreview(edit.InstanceId); }
            NormalizePlantClipView(result);
            // The generator may set a different id.log than the panel holds, so that value is
            // copied back into the panel.
            if (!Equals(result.Parameters.GetValueOrDefault("id.log"), _pclPanel.Fields["id.log"].Parameter.ToContractValue()))
                SetPlantClipValues(new Dictionary<string, TemplateParameterValue>
                    { ["id.log"] = result.Parameters["id.log"] });
            // The input snapshot is taken after the id.log sync so it matches the result.
            _pclPriorInput = PlantClipValues();
            var displayVersion = result.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            // Version and applied state are captured as locals, so the status lambda reads them as
            // they stand now, even after later builds.
            // The version only for an applied update, else the valid-preview text (475's
            // PlantClipStepScope.StatusText, the built form of this status).
            vm.SetLocalizedStatus(() => displayWasApplied
                ? CadTexts.Format("PlantClip.Host.Updated", displayVersion)
                : CadTexts["Template.Host.PreviewValid.PlantClip"]);
            if (displayWasApplied && _pclMembersNote is { } membersAdvisory)
                vm.AppendLocalizedStatus(membersAdvisory);
            if (_pclNote is { } note) { vm.AppendLocalizedStatus(note); _pclNote = null; }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A failure counts only for the current edit and an open ticket; failures from
            // superseded builds are ignored.
            if (edit != _pclEdit || !edit.TryFail(ticket)) return;
            CadFailureDiagnostics.ReportTemplateFailure("PlantClip", exception);
            // Codes starting with "B-PCL-" are whole-build failures and get no field; other
            // generation codes keep their field.
            var field = exception is TemplateHostFailureException host ? host.Field
                : exception is PlantClipGenerationException generation && !generation.Code.StartsWith("B-PCL-", StringComparison.Ordinal) ? generation.Field
                : null;
            // The message is built lazily, each time the status or blocked text reads it.
            Func<string> message = () => PlantClipFailureText(exception);
            if (exception is PartSetBlockedException) _pclBlocked = message();
            // A field whose base id is not on the panel is dropped, so the failure is reported for
            // the whole build.
            if (field is not null && !vm.Fields.ContainsKey(PlantClipTemplateDefinition.BaseOf(field))) field = null;
            var corrections = (exception as TemplateHostFailureException)?.Correction is { } correction
                ? new[] { correction } : (IReadOnlyList<string>)Array.Empty<string>();
            _pclFailure = (field, message, corrections);
            _pclNote = null;
            // Scrolling to the field happens only when the panel reports that it accepted a
            // field-level failure.
            if (vm.ReportBuildFailure(field) && field is not null)
                PlantClipLocate(field);
            vm.ReportGenerationIssues(new[] { new TemplateGenerationIssueReport(field, exception.Message,
                corrections.FirstOrDefault(),
                "Template.Host.MeshFailed.PlantClip")
            { PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
              Code = (exception as PlantClipGenerationException)?.Code
                ?? (exception as PartSetBlockedException)?.Code } }, true);
            var keptVersion = edit.Committed?.ResultVersion;
            // Blocked part sets and failures without a field show the kept version, defaulting to
            // 0; field failures show the "kept last" text.
            bool wholeReason = exception is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() => wholeReason
                ? string.Format(CadTexts["Status.PlantClip.KeptWhole"],
                    keptVersion ?? 0, message())
                : string.Format(CadTexts["Status.PlantClip.KeptLast"],
                    message()));
            // The draft note is appended only when its hash matches this build's input.
            if (_pclSwitchDraftNote is { } draft && draft.Hash == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(draft.Text);
        }
        finally
        {
            // Only the latest build clears the building flag, so a newer build still in progress
            // keeps it set.
            if (edit == _pclEdit && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            UpdatePlantClipEligibility();
            RefreshPlantClipPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
