/*
 * Runs one build of the plant-label template. It takes parameter values, either passed in or read
 * from the panel after queued steps finish. If they match the committed input, it reloads that
 * instance instead of rebuilding. Otherwise it predicts and validates a model, generates a
 * part-set candidate off the UI thread, and then commits it, shows it as an isolated preview, or
 * parks it while a migration is pending. The edit's BeginBuild, TryAccept and TryFail tickets
 * decide whether a result, failure or busy flag still belongs to the current edit. Because the
 * panel and edit fields can be replaced during any await, the code re-checks their identity after
 * each await.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Slicing.Gcode;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Serialization;
using TorviNia.Geometry;
using TorviNia.Geometry.Bundle;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.Importing.V1;
using PriraFen.Core;
using PriraFen.Modeling;
using SkiaSharp;
using TextNodeV1 = TorviNia.Core.Templates.TextNodeV1;
using Brinelor.Desktop.App;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null input means "use the panel's current values", which makes the method first wait for
    /// the step queue; a non-null migration marks this build as a migration of the committed
    /// instance.
    /// </summary>
    private async Task ApplyPlantLabelAsync(Dictionary<string, TemplateParameterValue>? input, bool wholeReset,
        PlantLabelIdentity? migration, CancellationToken migrationToken)
    {
        TemplateSettingsViewModel? vm = this._pltPanel;
        var edit = this._pltEdit;
        // Nothing is built while the panel or edit is missing, the draft has errors, or a
        // confirmation is pending.
        if (vm is null || edit is null || edit.DraftErrors.Count != 0 || this._pltConfirming)
        {
            return;
        }
        if (input is null && this.PlantLabelQueueBusy)
        {
            // Loops because another step may be queued while the previous one is awaited; if the
            // panel or edit was swapped meanwhile, this build is abandoned.
            while (this._pltStepQueue is { IsCompleted: false } pending)
            {
                await pending;
                if ((object)edit != this._pltEdit || (object)vm != this._pltPanel)
                {
                    return;
                }
            }
            // Queued steps may have introduced draft errors or a confirmation, so the entry guard
            // is repeated.
            if (edit.DraftErrors.Count != 0 || this._pltConfirming)
            {
                return;
            }
        }
        // Cancels any pending delayed apply so the same values do not trigger a second build.
        this._pltDelay?.Cancel();
        Dictionary<string, TemplateParameterValue> values =
            new(input ?? this.PlantLabelValues(), StringComparer.Ordinal);

        // Same-input shortcut, taken only when not migrating and already applied: the committed
        // instance is reloaded and any pending note is flushed, with no ticket taken.
        if (migration is null && edit.IsApplied &&
            edit.Committed is { } preserveEdits && PlantLabelSameInput(values, preserveEdits))
        {
            this.ReloadPlantLabelFrom(preserveEdits, "PlantLabel.Host.SameInput");
            if (this._pltNote is { } pltComputed)
            {
                vm.AppendLocalizedStatus(pltComputed);
            }

            this._pltNote = null;
            return;
        }

        (TemplateBuildTicket ticket, CancellationToken token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.PlantLabel");
        this.UpdatePlantLabelEligibility();
        // Cleared for the new attempt; the catch sets it again only for a PartSetBlockedException.
        this._pltBlocked = null;
        try
        {
            (PlantLabelTextInput text, IReadOnlyDictionary<string, TemplateTextOutline> carried) =
                await this.PlantLabelTextAsync(values, token);

            PlantLabelModel model = await Task.Run(() => PlantLabelGenerator.PredictAndValidate(values, text), token);
            // The model is recorded only if the panel this build started with is still the live
            // one.
            if (ReferenceEquals(vm, this._pltPanel))
            {
                this._pltLastModel = model;
                vm.RefreshResolution();
            }

            if (!model.IsValid)
            {
                // A drawable invalid model with a status still gets per-role meshes and print
                // frames, so the viewport can show the faulty composition.
                bool composed = model.Drawable && model.Status is not null;
                IReadOnlyDictionary<string, CadMeshData>? compositionMeshes = composed
                    ? await Task.Run(() => PlantLabelGenerator.DiagnosticMeshes(values, text), token) : null;
                Dictionary<string, CadRigidPose>? compositionFrames = compositionMeshes?.ToDictionary(p => p.Key,
                    p => PlantLabelGenerator.PrintFrameFor(p.Key, p.Value), StringComparer.Ordinal);
                // A composed diagnostic is shown only if no newer build has started on this edit;
                // the view falls back from the observed preview instance to the last result to the
                // committed instance.
                if (ReferenceEquals(edit, this._pltEdit) && (!composed || edit.Revision == ticket.Revision))
                {
                    this._pltDiagnostic = compositionMeshes is not null && compositionFrames is not null
                        ? (model, compositionMeshes, compositionFrames) : null;
                    this.NormalizePlantLabelView(this.PlantLabelObservedInstance(this._session.PreviewDocument)
                        ?? this._pltResult ?? edit.Committed);
                    this.SchedulePreviewRefresh(true);
                }

                // With no issues, a fallback issue is thrown; its B-PLT- code makes the catch drop
                // the field, so the failure is reported as a whole.
                TemplateValidationIssue see = model.Issues.Count > 0 ? model.Issues[0] : new(
                    "s.L", "B-PLT-MESH", PlantLabelGenerator.Fail());
                throw new PlantLabelGenerationException(see.ParameterId, see.Code, see.Message);
            }

            IReadOnlyList<string> roles = model.Members;
            // Every build gets fresh item ids, one per role.
            Dictionary<string, Guid> itemIds = roles.ToDictionary(r => r, _ => Guid.NewGuid(), StringComparer.Ordinal);
            Dictionary<string, string> texts = roles.ToDictionary(r => r, model.TextFor, StringComparer.Ordinal);
            // Applied edits advance the version only when the committed instance has an input
            // fingerprint: with _pltResultVersion 3 that gives 4, or 3 without a fingerprint;
            // unapplied edits start at 1.
            int resultVersion = edit.IsApplied
                ? this._pltResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            CadPartSetTemplateInstance? previous = edit.IsApplied ? edit.Committed : null;
            // A non-migration rebuild of a committed instance that still needs migration is parked
            // rather than committed.
            bool settled = migration is null && previous is not null
                && PlantLabelNeedsMigration(this.PlantLabelIdentityOf(previous));

            PlantLabelGenerationRequest request = new(
                InstanceId: edit.InstanceId,
                Parameters: values,
                ItemIds: itemIds,
                Texts: texts,
                Origin: this._pltOrigin, Name: this._pltName, ResultVersion: resultVersion, carried, text)
            {
                Previous = previous,
                Model = model,
                MigrationHow = previous is null ? null : migration,
                MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
            token.ThrowIfCancellationRequested();
            CadPartSetTemplateInstance candidate = await Task.Run(
                () => this.BuildPlantLabelValidated(request), token);

            (CadDocument basis, CadDocument prepared) = await this.PreparePlantLabelCandidateAsync(candidate, token);
            // Placement may return a repositioned instance; its origin is kept for later builds
            // and preparation is redone so basis and prepared match it.
            if (!edit.IsApplied)
            {
                // a fresh candidate appears in the canvas already posed
                CadPartSetTemplateInstance placed = this.PlaceNewPartSet(candidate, prepared);
                if (!ReferenceEquals(placed, candidate))
                {
                    candidate = placed;
                    this._pltOrigin = placed.Origin;
                    (basis, prepared) = await this.PreparePlantLabelCandidateAsync(candidate, token);
                }
            }
            // A document that changed during the build would leave the candidate prepared against
            // stale data, so the current edit fails instead.
            if (!ReferenceEquals(basis, this._session.Document)
                && ReferenceEquals(edit, this._pltEdit))
            {
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }

            // A stale edit or rejected ticket returns silently; the finally block still refreshes
            // the UI.
            if (!ReferenceEquals(edit, this._pltEdit) || !edit.TryAccept(ticket, candidate, applied: true,
                    new TemplateResultCapabilities(Regenerate: true, LocateObject: true)))
            {
                return;
            }
            this._pltSwitchDraftNote = null;
            this._pltFailure = null;
            // The parked candidate is shown as a diagnostic and kept in _pltAwait with its ticket
            // and values, while the view stays on the committed instance.
            if (settled)
            {
                this._pltDiagnostic = (model, candidate.Outputs.ToDictionary(o => o.Role, o => o.Mesh,
                    StringComparer.Ordinal), candidate.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame,
                    StringComparer.Ordinal));
                this._pltAwait = (candidate, prepared, ticket, values);
                this.NormalizePlantLabelView(edit.Committed);
                vm.SetLocalizedStatus(() => this.ObjectsNotUpdated());
                if (this._pltNote is { } pltLost)
                {
                    vm.AppendLocalizedStatus(pltLost);
                    this._pltNote = null;
                }
                vm.ClearGenerationIssues();
                return;
            }

            this._pltDiagnostic = null;
            this._pltAwait = null;
            this._pltResult = candidate;
            this._pltCandidate = prepared;
            this._pltTicket = ticket;
            this._pltItemIds = itemIds;
            this._pltSavedOutlines = candidate.TextOutlines;
            if (!this._pltItemIds.ContainsKey(this._pltFocusRole)) // never a stale scoped role
            {
                this._pltFocusRole = "body";
                this.OnPropertyChanged(nameof(this.PlantLabelFocusRole));
            }
            // An applied edit commits against the previous instance; otherwise the candidate is
            // only previewed and framed.
            if (vm.IsApplied)
            {
                this.CommitPlantLabel(candidate, prepared, ticket, previous);
            }
            else
            {
                this._session.ShowPartSetPreview(candidate, prepared); // the ISOLATED GENERATION PREVIEW
                this.FrameNewTemplatePreview(edit.InstanceId);
            }
            // the result the viewport now shows — committed or the candidate
            this.NormalizePlantLabelView(candidate);
            // When generation settled id.log to a value the panel does not show, it is written
            // back, before _pltPriorInput is snapshotted.
            if (!Equals(candidate.Parameters.GetValueOrDefault("id.log"),
                    this._pltPanel!.Fields["id.log"].Parameter.ToContractValue()))
            {
                this.SetPlantLabelValues(new() { ["id.log"] = candidate.Parameters["id.log"] });
            }
            this._pltPriorInput = this.PlantLabelValues();

            // Captured into locals so the status lambda, which may be re-evaluated later, keeps
            // this build's version and mode.
            long displayVersion = candidate.ResultVersion;
            bool displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(
                () => !displayWasApplied
                ? this.OperationTarget("Template.Host.Status.ResultWillBeNumber", displayVersion)
                : this.OperationTarget("Template.Host.Status.NumberedResultUpdated",
                    this.ResolveLocalized("Template.Host.PartSetTargetLabel.PlantLabel"), displayVersion));

            // The partial-members note is only relevant to an applied result.
            if (displayWasApplied && this._pltMembersNote is { } pltPartial)
            {
                vm.AppendLocalizedStatus(pltPartial);
            }
            if (this._pltNote is { } pltSystem)
            {
                vm.AppendLocalizedStatus(pltSystem);
                this._pltNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // superseded / discarded / reverted — nothing to show
        }
        catch (Exception ex)
        {
            // Only the current edit with a matching ticket reports a failure; stale builds fail
            // quietly.
            if (!ReferenceEquals(edit, this._pltEdit) || !edit.TryFail(ticket))
            {
                return;
            }
            CadFailureDiagnostics.ReportTemplateFailure("PlantLabel", ex);
            // A field is taken from host failures, and from generation errors only when the code
            // lacks the B-PLT- prefix.
            string? field = ex is TemplateHostFailureException snapped ? snapped.Field
                : ex is PlantLabelGenerationException coded && !coded.Code.StartsWith("B-PLT-", StringComparison.Ordinal) ? coded.Field : null;
            string? correction = (ex as TemplateHostFailureException)?.Correction;
            this._pltBlocked = ex is PartSetBlockedException ? this.BuildFailureStatus() : this._pltBlocked;
            // A field whose base id is not a panel field is dropped, so no locate is attempted for
            // it.
            if (field is not null && !vm.Fields.ContainsKey(PlantLabelTemplateDefinition.BaseOf(field)))
            {
                field = null;
            }
            // BuildFailureStatus is stored as a delegate and evaluated when the failure is
            // displayed.
            this._pltFailure = (field, this.BuildFailureStatus, correction is null ? [] : [correction]);
            this._pltNote = null;
            if (vm.ReportBuildFailure(field) && field is not null)
            {
                this.PlantLabelLocate(field);
            }
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(field, ex.Message, correction,
                "Template.Host.MeshFailed.PlantLabel") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                Code = (ex as PlantLabelGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code }],
                true);
            long? keptVersion = edit.Committed?.ResultVersion;
            // Blocked failures and failures without a field get the generic message; otherwise the
            // message names the kept committed version, which may be null.
            bool wholeReason = ex is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() => wholeReason
                ? this.ObjectsNotUpdated()
                : this.OperationTarget("Template.Host.Status.GenerationFailedPrevious", keptVersion));
            // The switch-draft note is appended only if it was recorded for these exact values.
            if (this._pltSwitchDraftNote is { } pltSwitch && pltSwitch.Item1 == CadTemplateInstance.Hash(values))
            {
                vm.AppendLocalizedStatus(pltSwitch.Item2);
            }
        }
        finally
        {
            // IsBuilding is cleared only if no newer build has started on this edit; the refreshes
            // run in every case.
            if (ReferenceEquals(edit, this._pltEdit) && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }
            this.UpdatePlantLabelEligibility();
            this.RefreshPlantLabelPanel();
            this.RefreshViewportDimensions();
            this.RefreshObjectTree();
        }
    }
}
