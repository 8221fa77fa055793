/*
 * Rebuilds the light hook part from its parameter values: it waits out queued steps, syncs derived
 * values, evaluates the model on a worker thread, and then either draws a diagnostic mesh for
 * invalid input or generates and places a part set. A ticket from the edit state ties each await
 * to one build, so a build whose edit, panel or revision was replaced meanwhile stops instead of
 * overwriting newer state. An accepted result is committed when the panel is applied and otherwise
 * shown as a preview. Failures are stored in fields that the panel refresh reads, and the finally
 * block refreshes eligibility, panel, viewport and tree whichever way the build ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AvaloniaEdit.Utils;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LightHook;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// With explicit input the queue wait and the write-back of derived values are skipped; with
    /// null the current panel values are used.
    /// </summary>
    private async Task RebuildLightHookAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        var vm = _lhkPanel;
        var edit = _lhkEdit;
        // No build runs without a panel and edit, while draft errors exist, or while a
        // confirmation is pending.
        if (vm is null || edit is null || edit.DraftErrors.Count > 0 || _lhkConfirming)
            return;
        if (input is null && LightHookQueueBusy)
        {
            // Each pending queued step is awaited in turn; if the edit or panel was replaced
            // during a wait, this rebuild belongs to stale state and stops.
            while (_lhkStepQueue is { IsCompleted: false } pending)
            {
                await pending;
                if (edit != _lhkEdit || !ReferenceEquals(vm, _lhkPanel))
                    return;
            }
            // Draft errors or a confirmation may have appeared while waiting, so they are checked
            // again.
            if (edit.DraftErrors.Count > 0 || _lhkConfirming)
                return;
        }
        _lhkDelay?.Cancel();
        var values = LightHookParameterResolver.SyncDerived(input ?? LightHookValues());
        // Only panel-driven rebuilds write derived values back, so the fields show what
        // SyncDerived computed; each derived key is read from values once any one is present.
        if (input is null && LightHookTemplateDefinition.DerivedKeys.Any(values.ContainsKey))
        {
            SetLightHookValues(LightHookTemplateDefinition.DerivedKeys.ToDictionary(
                k => k, k => values[k], StringComparer.Ordinal));
        }
        // If the applied result already came from equivalent input, the committed instance is
        // reloaded instead of regenerated, and a pending note is shown once and cleared.
        if (edit.IsApplied && edit.Committed is { } same &&
            LightHookSameInput(values, same))
        {
            ReloadLightHookFrom(same, "LightHook.Host.SameInput");
            if (_lhkNote is { } sameNote)
            {
                vm.AppendLocalizedStatus(sameNote);
                _lhkNote = null;
            }
            return;
        }
        // The ticket comes from a hash of the values; its Revision and the token tie every later
        // step to this build.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.LightHook");
        UpdateLightHookEligibility(); _lhkBlocked = null;
        try
        {
            var model = await Task.Run(() => LightHookParameterResolver.EvaluateCached(values, token), token);
            // The model is stored only if the panel was not replaced during evaluation.
            if (ReferenceEquals(vm, _lhkPanel))
            {
                _lhkLastModel = model;
                vm.RefreshResolution();
            }
            // An invalid model never generates; this branch always ends by throwing its first
            // issue, so the catch block reports it.
            if (!model.IsValid)
            {
                // A drawable model gets a diagnostic mesh and a print-pose frame, kept only if
                // edit and revision are unchanged. The view then falls back to the observed
                // preview instance, else the last result, else the committed one.
                if (model.Drawable && model.Status is not null)
                {
                    var generator0 = _lhkGenerator;
                    var mesh = await Task.Run(
                        () => generator0.BuildDiagnostic(model, token), token);
                    var pose = mesh is null ? null :
                        await Task.Run(() => LightHookGenerator.TemplateFrame(model, LightHookPrintPose.Choose(model, LightHookGenerator.ToUse(model, mesh)).Frame), token);
                    if (edit == _lhkEdit && edit.Revision == ticket.Revision)
                    {
                        _lhkDiagnostic = mesh is not null && pose is not null
                            ? (model, mesh, pose) : null;
                        NormalizeLightHookView(
                            LightHookObservedInstance(_session.PreviewDocument) ??
                            _lhkResult ?? edit.Committed);
                    }
                }
                else if (edit == _lhkEdit)
                {
                    _lhkDiagnostic = null;
                    NormalizeLightHookView(
                        LightHookObservedInstance(_session.PreviewDocument) ??
                        _lhkResult ?? edit.Committed);
                }
                var issue = model.Issues[0];
                throw new LightHookGenerationException(issue.ParameterId, issue.Code,
                    issue.Message);
            }
            // For example, an applied edit with _lhkResultVersion 3 and a committed fingerprint
            // gets 4, without a fingerprint it keeps 3, and an unapplied edit always starts at 1.
            int rev = (edit.IsApplied ? _lhkResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1);
            var previous = edit.IsApplied ? edit.Committed : null;
            var request = new LightHookGenerationRequest(edit.InstanceId, values,
                _lhkItemId, _lhkName, _lhkOrigin, _lhkName, rev) { Previous = previous, Model = model };
            // A replaced tab may have cancelled this token while the calculator completed.
            token.ThrowIfCancellationRequested();
            var generator = _lhkGenerator;
            var result = await Task.Run(() => generator.Generate(request, token), token);
            var (candidate, regenCandidate) = await PrepareLightHookCandidateAsync(result, token);
            // Only new part sets go through placement; if a different result comes back, the
            // origin is taken from it and the candidates are prepared again for the placed result.
            if (!edit.IsApplied)
            {
                var placed = PlaceNewPartSet(result, regenCandidate);
                if (!ReferenceEquals(placed, result))
                {
                    result = placed;
                    _lhkOrigin = placed.Origin;
                    (candidate, regenCandidate) =
                        await PrepareLightHookCandidateAsync(result, token);
                }
            }
            // A candidate that is not the session document means the project changed mid-build,
            // which is reported as a failure only while this edit is current.
            if (!ReferenceEquals(candidate, _session.Document) && edit == _lhkEdit)
            {
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");
            }
            // TryAccept rejects a stale ticket, and a rejected build returns without touching any
            // result field.
            if (edit != _lhkEdit || !edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(true, true)))
                return;
            _lhkDiagnostic = null;
            _lhkResult = result;
            _lhkCandidate = regenCandidate;
            _lhkTicket = ticket;
            _lhkFailure = null;
            // An applied panel commits against the previously committed instance; otherwise the
            // result is previewed and framed.
            if (vm.IsApplied)
                CommitLightHook(result, regenCandidate, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(result, regenCandidate);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeLightHookView(result);
            _lhkPriorInput = LightHookValues();
            // The version is copied to a local so the status text always formats this build's
            // version.
            int displayVersion = result.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => CadTexts.Format("Template.Host.Updated.LightHook", displayVersion));
            if (displayWasApplied && _lhkBodyNote is { } bodyNote)
                vm.AppendLocalizedStatus(bodyNote);
            if (_lhkNote is { } note)
            {
                vm.AppendLocalizedStatus(note);
                _lhkNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any failure except cancellation of this build's own token lands here; TryFail
            // rejects stale tickets so an older build cannot report over a newer one.
            var currentEdit = edit;
            if (currentEdit != _lhkEdit || !currentEdit.TryFail(ticket))
                return;
            CadFailureDiagnostics.ReportTemplateFailure("LightHook", ex);
            // Fields come from host failures, or from generation errors unless their code starts
            // with "B-LHK-"; those codes are reported for the whole part.
            string? field = ex is TemplateHostFailureException th ? th.Field :
                ex is LightHookGenerationException ge &&
                !ge.Code.StartsWith("B-LHK-", StringComparison.Ordinal) ? ge.Field : null;
            static string Detail(Exception e) => UiTexts.Format(
                "Template.Host.MeshFailed.Detail", e.Message);
            var detail = Detail(ex);
            if (ex is PartSetBlockedException)
                _lhkBlocked = detail;
            // A field the panel does not show is dropped so the failure is reported for the whole
            // part.
            if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
            var correction = ((ex as TemplateHostFailureException)?.Correction) is { } correctionText
                ? new[] { correctionText } : Array.Empty<string>();
            // The detail is kept as a lambda so it is formatted again each time it is read.
            _lhkFailure = (field, () => Detail(ex), correction);
            _lhkNote = null;
            // The field is located only when the panel accepts the failure report and a field is
            // known.
            if (vm.ReportBuildFailure(field) && field is not null) LightHookLocate(field);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(field, ex.Message,
                correction.FirstOrDefault(),
                "Template.Host.MeshFailed.LightHook") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as LightHookGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code }], true);
            var kept = edit.Committed?.ResultVersion;
            // Blocked part sets and failures with no field show the failure reason for the whole
            // part.
            var wholeReason = ex is PartSetBlockedException || field is null;
            // The kept version (or no new preview) with the failure reason for whole-part
            // failures, else the panel's issue status (the LightHookKeptStatus form of 494).
            vm.SetLocalizedStatus(() => LightHookKeptStatusText(kept, wholeReason, ex, vm));
        }
        finally
        {
            // Only the build still owning the current revision clears IsBuilding, so a newer
            // build's flag stays set.
            if (edit == _lhkEdit && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            UpdateLightHookEligibility(); RefreshLightHookPanel();
            RefreshViewportDimensions(); RefreshObjectTree();
        }
    }

}
