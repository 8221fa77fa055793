/*
 * Rebuilds a tube-cap template instance from the panel's parameter values, and picks the font for
 * a desk-tray text slot. The rebuild first waits out queued steps, then skips generation when the
 * input matches the committed instance. Otherwise it evaluates the model and generates the part
 * set on background threads, under a ticket and token taken from the edit session. After each
 * await it checks that the same edit and panel are still current, so a superseded build neither
 * accepts its result nor writes status. A successful result is held for an upgrade decision,
 * committed, or shown as a preview; a failure is stored in shared failure state and reported on
 * the panel.
 */
using Avalonia.Media;
using System.Globalization;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.TubeCap;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // [TEMPLATE:TUBECAP]
    private async Task RebuildTubeCapAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // The panel and edit are kept in locals so later reference checks against the fields can
        // tell whether either was swapped during an await.
        var vm = _tcapPanel;
        var edit = _tcapEdit;
        // No build starts while the draft has errors or a confirmation is pending; the method then
        // returns without touching anything.
        if (vm is not null && edit is not null && edit.DraftErrors.Count == 0
            && !_tcapConfirming)
        {
            // Only a call without explicit input waits behind queued steps.
            if (input is null && TubeCapQueueBusy)
            {
                // The queue field is re-read on every pass, because awaiting one step may let
                // another be queued; the loop ends when the field is null or its task has
                // completed.
                for (var step = _tcapStepQueue;
                     step is not null && !step.IsCompleted;
                     step = _tcapStepQueue)
                {
                    await step;
                    // If the edit or panel was replaced while waiting, this build is abandoned.
                    if (!ReferenceEquals(edit, _tcapEdit)
                        || !ReferenceEquals(vm, _tcapPanel))
                        return;
                }
                // The gate is checked again, since the awaited steps may have added draft errors
                // or started a confirmation.
                if (edit.DraftErrors.Count != 0 || _tcapConfirming)
                    return;
            }
            _tcapDelay?.Cancel();
            // Explicit input takes precedence over the panel's current values.
            var values = input ?? TubeCapValues();
            // Without a migration, an applied instance whose committed input matches these values
            // is reloaded instead of regenerated; a pending note is appended once and then
            // cleared.
            if (migration is null && edit.IsApplied
                && edit.Committed is { } sameCommitted
                && TubeCapSameInput(values, sameCommitted))
            {
                ReloadTubeCapFrom(sameCommitted, "TubeCap.Host.SameInput");
                if (_tcapNote is { } sameNote)
                {
                    vm.AppendLocalizedStatus(sameNote);
                    _tcapNote = null;
                }
                return;
            }
            // The ticket's Revision is later compared with edit.Revision to tell whether this
            // build is still the latest one.
            var (ticket, token) = edit.BeginBuild(
                CadTemplateInstance.Hash(values));
            vm.IsBuilding = true;
            vm.SetStatusResource("Template.Host.Building.TubeCap");
            UpdateTubeCapEligibility();
            // A blocked reason from an earlier attempt is cleared before this one runs.
            _tcapBlocked = null;
            try
            {
                var model = await Task.Run(
                    () => TubeCapParameterResolver.EvaluateCached(values, token),
                    token);
                // The evaluated model reaches the panel only if it is still the same panel.
                if (ReferenceEquals(vm, _tcapPanel))
                {
                    _tcapLastModel = model;
                    vm.RefreshResolution();
                }
                if (!model.IsValid)
                {
                    // A drawable invalid model is still meshed for display, posed with the first
                    // pose candidate of its style; afterwards only the first issue is thrown.
                    if (model.Drawable && model.Status is not null)
                    {
                        var generator0 = _tcapGenerator;
                        var meshed = await Task.Run(
                            () => generator0.GenerateMesh(model, token),
                            token);
                        var frame = meshed is null ? null
                            : TubeCapTemplateDefinition.PoseFrame(
                                TubeCapTemplateDefinition.PoseDown(
                                    TubeCapTemplateDefinition.PoseCandidates(
                                        model.Style)[0]));
                        // The diagnostic mesh is kept only if this edit is current and no newer
                        // build has begun.
                        if (ReferenceEquals(edit, _tcapEdit) && edit.Revision == ticket.Revision)
                        {
                            _tcapDiagnostic = meshed is not null && frame is not null
                                ? (model, meshed, frame) : null;
                            // The view is normalized against the instance seen in the preview
                            // document, falling back to the last result and then to the committed
                            // instance.
                            NormalizeTubeCapView(
                                TubeCapObservedInstance(_session.PreviewDocument)
                                ?? _tcapResult ?? edit.Committed);
                        }
                    }
                    else if (ReferenceEquals(edit, _tcapEdit))
                    {
                        _tcapDiagnostic = null;
                        NormalizeTubeCapView(
                            TubeCapObservedInstance(_session.PreviewDocument)
                            ?? _tcapResult ?? edit.Committed);
                    }
                    var first = model.Issues[0];
                    throw new TubeCapGenerationException(
                        first.ParameterId, first.Code, first.Message);
                }
                // Not applied gives 1. Applied gives _tcapResultVersion plus 1 when the committed
                // instance has an input fingerprint, else plus 0; for example, version 3 gives 4
                // with a fingerprint and 3 without.
                var previousRevision = edit.IsApplied
                    ? _tcapResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1)
                    : 1;
                var previous = edit.IsApplied ? edit.Committed : null;
                // An upgrade decision is needed only on a normal rebuild, without explicit
                // migration, of a committed instance whose identity needs migration.
                var migrating = migration is null && previous is not null
                    && TubeCapNeedsMigration(TubeCapIdentityOf(previous));
                // MigrationHow is set only when there is a previous instance. MigrationAt is a UTC
                // timestamp formatted with the invariant culture, set only when a migration is
                // requested.
                var request = new TubeCapGenerationRequest(
                    edit.InstanceId, values, _tcapItemId, _tcapName,
                    _tcapOrigin, _tcapName, previousRevision)
                    { Previous = previous, Model = model,
                      MigrationHow = previous is null ? null : migration,
                      MigrationAt = migration is null ? null
                      : DateTimeOffset.UtcNow.ToString(
                          "yyyy-MM-dd'T'HH:mm:ss'Z'",
                          CultureInfo.InvariantCulture) };
                token.ThrowIfCancellationRequested();
                var generator = _tcapGenerator;
                var result = await Task.Run(
                    () => generator.Generate(request, token), token);
                var candidate = await PrepareTubeCapCandidateAsync(result, token);
                // For an instance not yet applied, placement may return a moved result; its origin
                // is then kept and the candidate is prepared again, because the first one was
                // built from the unplaced result.
                if (!edit.IsApplied)
                {
                    var placed = PlaceNewPartSet(result, candidate.Candidate);
                    if (!ReferenceEquals(placed, result))
                    {
                        result = placed;
                        _tcapOrigin = placed.Origin;
                        candidate = await PrepareTubeCapCandidateAsync(result, token);
                    }
                }
                // A candidate prepared against a document that is no longer the session's raises a
                // host failure, which the catch below reports.
                if (!ReferenceEquals(candidate.Source, _session.Document)
                    && ReferenceEquals(edit, _tcapEdit))
                {
                    throw new TemplateHostFailureException(null,
                        "Template.Host.ProjectChangedDuringBuild");
                }
                // A stale ticket makes TryAccept fail; the result is then dropped silently, and
                // only the finally block runs.
                if (ReferenceEquals(edit, _tcapEdit)
                    && edit.TryAccept(ticket, result,
                        true, new TemplateResultCapabilities(true, true)))
                {
                    _tcapFailure = null;
                    // The result is parked in _tcapAwait with the body's mesh and print frame,
                    // while the view stays on the committed instance until the user decides.
                    if (migrating)
                    {
                        // upgrade path: the previous body stays on the
                        // bed; the decision is offered, never forced
                        var body = result.Output("body");
                        _tcapDiagnostic = (model, body.Mesh, body.PrintFrame);
                        _tcapAwait = (result, candidate.Candidate, ticket,
                            values);
                        NormalizeTubeCapView(edit.Committed);
                        vm.SetLocalizedStatus(() => CadTexts["TubeCap.Identity.DraftAwaiting"]);
                        if (_tcapNote is { } decision)
                        {
                            vm.AppendLocalizedStatus(decision);
                            _tcapNote = null;
                        }
                        vm.ClearGenerationIssues();
                        return;
                    }
                    _tcapDiagnostic = null;
                    _tcapAwait = null;
                    _tcapResult = result;
                    _tcapCandidate = candidate.Candidate;
                    _tcapTicket = ticket;
                    // An applied panel commits at once, replacing the previous instance; otherwise
                    // the result is shown as a preview and framed.
                    if (vm.IsApplied)
                        CommitTubeCap(result, candidate.Candidate, ticket,
                            previous);
                    else
                    {
                        _session.ShowPartSetPreview(result, candidate.Candidate);
                        FrameNewTemplatePreview(edit.InstanceId);
                    }
                    NormalizeTubeCapView(result);
                    // If the generator changed id.log, the new value is written back to the panel
                    // so the panel matches the result.
                    if (!object.Equals(
                            result.Parameters.GetValueOrDefault("id.log"),
                            _tcapPanel.Fields["id.log"].Parameter.ToContractValue()))
                        SetTubeCapValues(new Dictionary<string, TemplateParameterValue> { ["id.log"] = result.Parameters["id.log"] });
                    // The prior input is recorded after that write-back, so it includes the
                    // result's id.log.
                    _tcapPriorInput = TubeCapValues();
                    // Copied into locals so the status lambda keeps the values of this moment.
                    var displayVersion = result.ResultVersion;
                    var displayWasApplied = vm.IsApplied;
                    vm.SetLocalizedStatus(() => TubeCapUpdatedStatus(displayWasApplied, displayVersion));
                    if (displayWasApplied && _tcapBodyNote is { } replacementBodyNote)
                        vm.AppendLocalizedStatus(replacementBodyNote);
                    if (_tcapNote is { } replacementNote)
                    {
                        vm.AppendLocalizedStatus(replacementNote);
                        _tcapNote = null;
                    }
                    vm.ClearGenerationIssues();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // TryFail rejects a stale ticket, so an outdated build never reports a failure.
                if (!ReferenceEquals(edit, _tcapEdit)
                    || !edit.TryFail(ticket))
                    return; // superseded: SetStatus must not reach the panel
                CadFailureDiagnostics.ReportTemplateFailure(
                    "TubeCap", exception);
                // Uses the host failure's field, or a typed generation failure's field unless its
                // code starts with B-TCAP-; a field missing from the panel is dropped below.
                var field = exception is TemplateHostFailureException hostFailure
                    ? hostFailure.Field
                    : exception is TubeCapGenerationException typed
                        && !typed.Code.StartsWith("B-TCAP-", StringComparison.Ordinal)
                        ? typed.Field : null;
                // The reason is stored as a function in _tcapFailure and also evaluated once here,
                // for the blocked text.
                Func<string> reason = () => TubeCapFailureText(exception);
                var reasonText = reason();
                if (exception is PartSetBlockedException)
                    _tcapBlocked = reasonText;
                if (field is not null && !vm.Fields.ContainsKey(field))
                    field = null;
                // Only a host failure contributes a correction, at most one.
                IReadOnlyList<string> corrections = (exception as TemplateHostFailureException)
                    ?.Correction is { } domainCorrection
                    ? new[] { domainCorrection } : Array.Empty<string>();
                _tcapFailure = (field, reason, corrections);
                // A pending note is cleared so it is not appended after a failure.
                _tcapNote = null;
                // The field is located only when the panel accepts the failure for that field.
                if (vm.ReportBuildFailure(field) && field is not null)
                    TubeCapLocate(field);
                vm.ReportGenerationIssues(
                    [new TemplateGenerationIssueReport(field,
                        exception.Message,
                        corrections.FirstOrDefault(),
                        "Template.Host.MeshFailed.TubeCap")
                    {
                        PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                        Code = (exception as TubeCapGenerationException)?.Code
                            ?? (exception as PartSetBlockedException)?.Code
                    }], true);
                var keptVersion = edit.Committed?.ResultVersion;
                // The status treats the failure as whole-instance when the part set is blocked or
                // no field could be named.
                var wholeReason = exception is PartSetBlockedException
                    || field is null;
                vm.SetLocalizedStatus(() => TubeCapKeptStatus(keptVersion, wholeReason, exception, vm));
            }
            finally
            {
                // The building flag is cleared only by the latest build; a newer build keeps it
                // set.
                if (ReferenceEquals(edit, _tcapEdit)
                    && edit.Revision == ticket.Revision) vm.IsBuilding = false;
                // These refreshes run on every path that entered the try, including stale and
                // failed builds.
                UpdateTubeCapEligibility();
                RefreshTubeCapPanel();
                RefreshViewportDimensions();
                RefreshObjectTree();
            }
        }
    }
    // [/TEMPLATE:TUBECAP]

    // [TEMPLATE:DESKTRAY]
    private async Task<DesktopTemplateFontFace> ResolveTrayFontAsync(
        CadPartSetTemplateInstance? existing,
        string textSlot,
        string fontSlot,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        // An existing instance that already has an outline for this text slot reuses the font
        // recorded on that outline.
        if (existing is not null
            && existing.TextOutlines.TryGetValue(textSlot, out var outline))
        {
            return await _nameplateFonts.FindAsync(outline.Font, token);
        }
        var family = DeskTrayParameterResolver.T(values, fontSlot);
        if (!string.IsNullOrEmpty(family))
        {
            // A named family is looked up with the preferred label families first, followed by the
            // tray dormant families.
            IReadOnlyList<string> keyPreferences = [
                .. PreferredLabelFamilies, .. TrayDormantFamilies];
            return await _nameplateFonts.FindByKeyAsync(family,
                keyPreferences, token);
        }
        // With no family named, the default is chosen for the slot's text plus DefaultTrayGlyphs,
        // so the choice can take those glyphs into account too.
        return await _nameplateFonts.ChooseTemplateDefaultAsync(
            DeskTrayParameterResolver.T(values, textSlot) + DefaultTrayGlyphs,
            PreferredLabelFamilies, token);
    }
    // [/TEMPLATE:DESKTRAY]
}
