using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.HostContracts;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task RebuildPlanterAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        TemplateSettingsViewModel? vm;
        // Returns without building when there is no panel or edit session, the draft still has
        // validation errors, or a confirmation is pending.
        if ((vm = _plnPanel) is null || _plnEdit is not { } edit || edit.DraftErrors.Count > 0 || _plnConfirming) return;
        if (input is null && PlanterQueueBusy)
        {
            // Only a refresh with no explicit input waits out queued steps, so it reads the values
            // those steps leave behind; it bails if the edit or panel was swapped while waiting.
            while (_plnStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                if (!ReferenceEquals(edit, _plnEdit) || !ReferenceEquals(vm, _plnPanel)) return;
            }
            // The awaited steps may have introduced draft errors or started a confirmation, so the
            // entry checks run again.
            if (edit.DraftErrors.Count > 0 || _plnConfirming) return;
        }
        _plnDelay?.Cancel();
        // Copies the input so later panel edits cannot change what this build sees; keys compare
        // ordinally.
        var values = new Dictionary<string, TemplateParameterValue>(input is not null ? input : PlanterValues(), StringComparer.Ordinal);
        // An unmigrated draft whose values match the applied instance settles without
        // running a generation; any other edit flows to the normal rebuild path below.
        if (migration is null && edit.IsApplied && edit.Committed is { } sameInstance && PlanterSameInput(values, sameInstance))
        {
            ReloadPlanterFrom(sameInstance, "Planter.Host.SameInput");
            if (_plnNote is { } sameNote) { vm.AppendLocalizedStatus(sameNote); _plnNote = null; }
            return;
        }
        // The build ticket is keyed to a hash of these exact values; every later write checks that
        // this edit and revision are still current, so a stale build never overwrites a newer one.
        var (gen, ct) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.Planter");
        UpdatePlanterEligibility();
        // Round-7 R7-1 (B-PLN-REL): re-entering the host clears the Valid-but-BLOCKED state
        // — the next build decides again, whatever the new template's residual field state.
        _plnBlocked = null;
        // L1/L7: the enrolled physical printer context, read ONCE on the UI thread and
        // forwarded immutably into this build. Never queried inside the generation job —
        // a background read of kinematics would be a cross-thread seam (Devices thread rule).
        var device = PlanterCurrentDevice();
        try
        {
            // Generation runs off the UI thread; cancelling the token ends here as an
            // OperationCanceledException that is swallowed below.
            var model = await Task.Run(() => PlanterEvaluator.EvaluateCached(values, device, ct), ct);
            if (ReferenceEquals(vm, _plnPanel))
            {
                // Stored only if the same panel is still shown, so the dimensions of a replaced
                // panel are not refreshed.
                _plnLastModel = model;   // F-11: the panel dims come from this model
                vm.RefreshResolution();
            }
            if (!model.IsValid)
            {
                // An invalid model can still be drawable; then its failing geometry is shown as a
                // diagnostic preview before the failure is thrown.
                if (model.Drawable && model.Status is not null)
                {
                    var meshes = await Task.Run(() => PlanterGenerator.BuildDiagnostic(model, ct), ct);
                    var frames = meshes?.ToDictionary(p => p.Key, p => PlanterGenerator.TemplateFrame(model, p.Key), StringComparer.Ordinal);
                    if (ReferenceEquals(edit, _plnEdit) && edit.Revision == gen.Revision)
                    {
                        // If either the meshes or the frames are null, the diagnostic is cleared
                        // rather than left half set.
                        _plnDiagnostic = meshes is null || frames is null ? null
                            : (model, meshes, (IReadOnlyDictionary<string, CadRigidPose>)frames);
                        // The view falls back from the shown preview to the last result and then
                        // to the committed instance, so some prior state stays framed.
                        NormalizePlanterView(PlanterObservedInstance(_session.PreviewDocument) ?? _plnResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                }
                // Mirror the round-7 view rule: over the applied tray keep it; first
                // run shows the nominal stand (the same dims that failed).
                else if (ReferenceEquals(edit, _plnEdit))
                {
                    _plnDiagnostic = null;
                    NormalizePlanterView(PlanterObservedInstance(_session.PreviewDocument) ?? _plnResult ?? edit.Committed);
                    SchedulePreviewRefresh(true);
                }
                // A model with no issues still yields a failure, reported against "p.H" with a
                // "B-PLN-" code, which the catch block below does not map to a field.
                var firstIssue = model.Issues.Count > 0 ? model.Issues[0]
                    : new TemplateValidationIssue("p.H", "B-PLN-MESH", PlanterGenerator.Fail());
                throw new PlanterGenerationException(firstIssue.ParameterId, firstIssue.Code, firstIssue.Message);
            }
            var roles = model.Members!;
            // A member role keeps the item id it already has (an applied set's members stay the same
            // items) and a new role gets a fresh Guid.
            var ids = roles.ToDictionary(r => r, r => _plnItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var locks = roles.ToDictionary(r => r, r => PlanterTemplateDefinition.RoleName(r, model.Style), StringComparer.Ordinal);
            // An applied edit goes one past the current result version when the committed instance
            // has a fingerprint and reuses it otherwise; a first build is version 1.
            var revision = edit.IsApplied ? _plnResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            // Carry-over happens only when no migration was requested but the previous applied
            // instance still needs one; such a build ends as an unsaved draft further down.
            var carryOver = migration is null && previous is not null && PlanterNeedsMigration(PlanterIdentityOf(previous));
            var request = new PlanterGenerationRequest(edit.InstanceId, values, ids, locks, _plnOrigin, _plnName, revision)
            {
                Previous = previous,
                MigrationHow = previous is null ? null : migration,
                Model = model,
                Device = device,
                MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            };
            // The last cancellation check before creating the result; after this the build is only
            // dropped through the ticket check.
            ct.ThrowIfCancellationRequested();
            var result = await Task.Run(() => PlanterGenerator.Generate(request, ct), ct);
            var (baseDocument, merged) = await PreparePlanterCandidateAsync(result, ct);
            if (!edit.IsApplied)
            {
                // A new part set may be moved to a free spot; if so, the candidate is prepared
                // again so the merged document matches the new origin.
                var placed = PlaceNewPartSet(result, merged);
                if (!ReferenceEquals(placed, result))
                {
                    result = placed;
                    _plnOrigin = placed.Origin;
                    (baseDocument, merged) = await PreparePlanterCandidateAsync(result, ct);
                }
            }
            // Fails when the project document changed while this build ran, since the candidate
            // was merged into an older document.
            if (!ReferenceEquals(baseDocument, _session.Document) && ReferenceEquals(edit, _plnEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");

            // TryAccept rejects a stale ticket; a superseded build returns quietly without
            // touching the result state.
            if (!ReferenceEquals(edit, _plnEdit) || !edit.TryAccept(gen, result, true, new TemplateResultCapabilities(true, true)))
                return;
            _plnSwitchDraftNote = null;
            _plnFailure = null;
            if (carryOver)
            {
                // Round-12 F-B3 (T-1-F05): a successful build that migrates (new continuity
                // identities) must not be saved without an explicit user action. The
                // migrated instance shows as an UNSAVED DRAFT; the applied tray stays
                // on THIS document until the user's Save/Reset/template switch runs.
                _plnDiagnostic = (model,
                    result.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                    result.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                // Held until the user saves, resets or switches template; nothing is committed on
                // this path.
                _plnAwait = (result, merged, gen, values);
                NormalizePlanterView(edit.Committed);   // tray stays at its own pose while the draft is unsaved
                vm.SetLocalizedStatus(() => PlanterMigratedDraftStatus());
                if (_plnNote is { } note) { vm.AppendLocalizedStatus(note); _plnNote = null; }
                vm.ClearGenerationIssues();
                return;
            }
            _plnDiagnostic = null;
            _plnAwait = null;
            _plnResult = result;
            _plnCandidate = merged;
            _plnTicket = gen;
            _plnItemIds = ids;
            // When the focused role no longer exists, focus moves to "pot" if present and
            // otherwise to "tray".
            if (!_plnItemIds.ContainsKey(_plnFocusRole)) { _plnFocusRole = _plnItemIds.ContainsKey("pot") ? "pot" : "tray"; OnPropertyChanged(nameof(PlanterFocusRole)); }
            // An applied edit commits straight away; a new one is only previewed and framed.
            if (vm.IsApplied) CommitPlanter(result, merged, gen, previous);
            else
            {
                _session.ShowPartSetPreview(result, merged);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizePlanterView(result);
            // Round-7 R7-3: id.log stays editable, but the live value is the generator's
            // resolution; reconcile the field with it.
            if (!object.Equals(result.Parameters.GetValueOrDefault("id.log"), _plnPanel!.Fields["id.log"].Parameter.ToContractValue()))
                SetPlanterValues(new Dictionary<string, TemplateParameterValue>
                {
                    ["id.log"] = result.Parameters["id.log"],
                });
            // Records the input this result came from, taken after the id.log reconciliation so it
            // includes that value.
            _plnPriorInput = PlanterValues();
            var displayVersion = result.ResultVersion;
            // Captured now because the status text is a lambda that may be evaluated again later.
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => PlanterModifiedStatus(displayVersion, displayWasApplied));
            if (displayWasApplied && _plnMembersNote is { } mem) vm.AppendLocalizedStatus(mem);
            if (_plnNote is { } note2) { vm.AppendLocalizedStatus(note2); _plnNote = null; }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {   // V-E10/F-07: the planter never commits a nonconforming part set.
            // Only the current edit with a still-valid ticket reports the failure; a superseded
            // build stays silent.
            if (!ReferenceEquals(edit, _plnEdit) || !edit.TryFail(gen)) return;
            CadFailureDiagnostics.ReportTemplateFailure("Planter", ex);
            // The field comes from a host failure, or from a generation failure whose
            // code is not a part-set block; it is never synthesized from the exception type.
            var failureField = ex is TemplateHostFailureException hostFailure ? hostFailure.Field
                : ex is PlanterGenerationException pgfe
                 && !pgfe.Code.StartsWith("B-PLN-", StringComparison.Ordinal) ? pgfe.Field : null;
            var failureMessage = TemplateHostFailureText(ex);
            // The blocked message is kept until the next build clears it at the start of this
            // method.
            if (ex is PartSetBlockedException) _plnBlocked = failureMessage;
            // Defensive: a Field not in the panel's own set never reaches the UI
            // (the row map would return no row and the banner would go blind).
            if (failureField is not null && !vm.Fields.ContainsKey(PlanterTemplateDefinition.BaseOf(failureField)))
                failureField = null;
            var failureCorrection = (ex as TemplateHostFailureException)?.Correction;
            var failureCorrections = failureCorrection is null ? Array.Empty<string>() : [failureCorrection];
            _plnFailure = (failureField, () => TemplateHostFailureText(ex), failureCorrections);
            _plnNote = null;
            if (vm.ReportBuildFailure(failureField) && failureField is not null)
                PlanterLocate(failureField);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(
                failureField, ex.Message,
                failureCorrections.FirstOrDefault(), "Template.Host.MeshFailed.Planter") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as PlanterGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code }], true);
            var keptVersion = edit.Committed?.ResultVersion;
            // A blocked part set, or a failure with no field, is reported as a whole-build reason
            // instead of against a setting.
            var wholeReason = ex is PartSetBlockedException || failureField is null;
            vm.SetLocalizedStatus(() => wholeReason ? PlanterFailureStatusReason(TemplateHostFailureText(ex))
                : keptVersion is null ? PlanterFailureStatusNew(TemplateHostFailureText(ex))
                : PlanterFailureStatusKept(keptVersion.Value, TemplateHostFailureText(ex)));
            // The template-switch note is shown again only when it was written for these same
            // input values.
            if (_plnSwitchDraftNote is { } sw && sw.Fingerprint == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(sw.Text);
        }
        finally
        {
            // Only the latest build clears the building flag, so an older build finishing late
            // does not hide an ongoing one.
            if (ReferenceEquals(edit, _plnEdit) && edit.Revision == gen.Revision) vm.IsBuilding = false;
            UpdatePlanterEligibility();
            RefreshPlanterPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
