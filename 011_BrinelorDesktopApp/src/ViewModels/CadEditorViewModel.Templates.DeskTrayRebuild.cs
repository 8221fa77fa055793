/*
 * Rebuilds the desk tray template from the panel's current values, then either commits the result
 * or shows it as a preview, and reports the outcome in the panel status. Each build runs under a
 * ticket from BeginBuild. TryAccept or TryFail settle that ticket, and the finally block clears
 * the building flag only while the ticket's revision is still current. Values go through parameter
 * resolution, art loading, background generation and candidate preparation before acceptance.
 * Fields such as _trayResult, _trayFailure, _trayNote, _trayBlocked and _trayOrigin carry state
 * between rebuilds and the panel refreshes.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskTray;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    async Task RebuildDeskTrayAsync()
    {
        // The panel and edit are copied into locals so that the later ReferenceEquals(edit,
        // _trayEdit) checks can tell whether the edit was replaced during an await.
        var vm = _trayPanel;
        var edit = _trayEdit;
        if (vm == null
            || edit == null
            || edit.DraftErrors.Count > 0 || _trayConfirming)
            return;
        // Any pending delayed rebuild is cancelled so it cannot start a second build for the same
        // values.
        _trayDelay?.Cancel();
        var values = DeskTrayValues();
        // An applied edit whose committed parameters match the model input reloads the committed
        // result instead of generating again. A match means the same count and every key equal.
        if (edit.IsApplied
            && edit.Committed is { } committed
            && DeskTrayModelInput(values, committed.Parameters) is { Count: var count }
            && count == committed.Parameters.Count
            && DeskTrayModelInput(values, committed.Parameters).All(pair => Equals(
                committed.Parameters[pair.Key], pair.Value)))
        {
            ReloadDeskTrayFrom(committed, "DeskTray.Host.SameInput");
            return;
        }

        // The ticket identifies this build for TryAccept, TryFail and the revision check in
        // finally. The token is passed to each awaited step, so cancellation ends the build
        // silently.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.DeskTray");
        UpdateDeskTrayEligibility();
        // Cleared so that only a blocked failure of this build sets the blocked text again.
        _trayBlocked = null;
        try
        {
            var parameterResolution = DeskTrayParameterResolver.Resolve(values, _trayRegion);
            if (!parameterResolution.IsValid)
            {
                // Only the first issue is thrown. Its correction is looked up by parameter id and
                // is the default value when the issue's parameter has no correction action.
                var issue = parameterResolution.Issues[0];
                throw new DeskTrayGenerationException(
                    issue.ParameterId, issue.Code, issue.Message,
                    parameterResolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            var (outlines, art) = await LoadDeskTrayArtAsync(values, token);
            // The resolved outline fonts are written back into the values, so the request and the
            // later comparison with the panel use the fonts actually loaded.
            if (outlines.GetValueOrDefault("flText") is { } floorOutline)
                values["flFont"] = new TemplateTextValue(floorOutline.Font.Key);
            if (outlines.GetValueOrDefault("frText") is { } frontOutline)
                values["frFont"] = new TemplateTextValue(frontOutline.Font.Key);
            // A new part set always gets version 1. An applied edit gets the previous version plus
            // one when the committed result has a fingerprint, otherwise the same number. For
            // example, 3 becomes 4 in the first case.
            var resultVersion = edit.IsApplied
                ? _trayResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            var request = new DeskTrayGenerationRequest(
                edit.InstanceId, values, outlines, art, _trayItemId, _trayName, _trayOrigin, resultVersion);
            token.ThrowIfCancellationRequested();
            var generator = _trayGenerator;
            // Generation runs off the UI thread through the generator captured in a local.
            var result = await Task.Run(() => generator.Generate(request, token), token);
            var (candidateSource, preparedCandidate) = await PrepareDeskTrayCandidateAsync(result, token);
            // For a new part set, placement may return a moved result. In that case the origin is
            // kept for later builds and the candidate is prepared again against the moved result.
            if (!edit.IsApplied && PlaceNewPartSet(result, preparedCandidate) is var placed
                && !ReferenceEquals(placed, result))
            {
                result = placed;
                _trayOrigin = placed.Origin;
                (candidateSource, preparedCandidate) = await PrepareDeskTrayCandidateAsync(result, token);
            }
            // A candidate prepared from a document other than the session's current one fails this
            // build, but only while the edit is still current.
            if (!ReferenceEquals(candidateSource, _session.Document)
                && ReferenceEquals(edit, _trayEdit))
            {
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }
            // The presentation is valid only if every text outline that was produced has its
            // matching face.
            var presentationValid =
                (!outlines.ContainsKey("flText") || _trayFloorFace is not null)
                && (!outlines.ContainsKey("frText") || _trayFrontFace is not null);
            // Acceptance requires the edit to be current and the ticket to be accepted; a stale
            // build changes nothing here.
            if (ReferenceEquals(edit, _trayEdit)
                && edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(presentationValid, true)))
            {
                _trayResult = result;
                _trayCandidate = preparedCandidate;
                _trayTicket = ticket;
                _trayFailure = null;
                if (vm.IsApplied)
                    CommitDeskTray(result, preparedCandidate, ticket);
                else
                {
                    _session.ShowPartSetPreview(result, preparedCandidate);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                // Fonts that differ from the panel's values are pushed back to the panel before
                // _trayBefore takes its snapshot.
                var acceptedValues = DeskTrayValues();
                var font = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
                foreach (var id in new[] { "flFont", "frFont" })
                    if (!Equals(acceptedValues[id], values[id])) font[id] = values[id];
                if (font.Count > 0) SetDeskTrayValues(font);
                _trayBefore = DeskTrayValues();
                var displayVersion = result.ResultVersion;
                // The version and applied flag are captured as locals, so the status lambda keeps
                // this build's values even if the panel changes later.
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => displayWasApplied
                    ? RegionText(displayVersion, "Sudépultúra Notepatek #{0}",
                            "Supteulitaja Notapatgur #{0}", "Поддонник с выемками #{0}")
                    : RegionText(displayVersion, "Sudépultúra Notepatek — előnézet #{0}",
                            "Supteulitaja Notapatgur — schita #{0}", "Поддонник — превью #{0}"));
                var notes = result.Notes.ToArray();
                // The message key depends on whether the parameters name more than one region.
                if (notes.Length > 0)
                    vm.AppendLocalizedStatus(() => CadTexts.Format(
                        DeskTrayParameterResolver.RegionIds(result.Parameters).Count > 1 /* the layout's regions (019) */
                            ? "Template.Host.AreaGenerated"
                            : "Template.Host.BaseAreaGenerated",
                        notes.Length));
                // A pending note is shown once, then cleared.
                if (_trayNote is { } note)
                {
                    vm.AppendLocalizedStatus(note);
                    _trayNote = null;
                }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only this build's own cancellation is silent. Any other OperationCanceledException
            // reaches the general handler below.
            return;
        }
        catch (Exception ex)
        {
            // The failure is reported only when this edit is current and TryFail settles the
            // ticket.
            if (ReferenceEquals(edit, _trayEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("DeskTray", ex);
                var field = (ex as TemplateHostFailureException)?.Field
                    ?? (ex as DeskTrayGenerationException)?.Field;
                var failureText = BuildFailureText(ex);
                if (ex is PartSetBlockedException)
                    _trayBlocked = failureText;
                // A field the panel does not contain is dropped, so the failure is reported
                // without a field.
                if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
                // The text is kept as a lambda so it can be built again when needed.
                _trayFailure = (field, () => BuildFailureText(ex));
                _trayNote = null;
                vm.ReportBuildFailure(field);
                var correction = (ex as DeskTrayGenerationException)?.Correction
                    ?? (ex as TemplateHostFailureException)?.Correction;
                vm.ReportGenerationIssues(
                    [
                        new TemplateGenerationIssueReport(
                            field, ex.Message, correction, "Template.Host.MeshFailed.DeskTray")
                        {
                            PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                            Code = (ex as DeskTrayGenerationException)?.Code
                                ?? (ex as PartSetBlockedException)?.Code,
                        },
                    ], true);
                var keptVersion = edit.Committed?.ResultVersion;
                // The status shows the kept version number only for a blocked part set or a
                // failure without a field, and only when a committed version exists. For example,
                // committed version 2 gives KeptRestoredVersion with 2.
                var wholeReason = ex is PartSetBlockedException || field is null;
                vm.SetLocalizedStatus(() => wholeReason && keptVersion is int exact
                    ? CadTexts.Format(
                        "Template.Host.KeptRestoredVersion", exact)
                    : CadTexts["Template.Host.KeptRestored"]);
            }
        }
        finally
        {
            // The building flag is cleared only if no newer build has started. Eligibility, the
            // panel and the viewport dimensions are refreshed in every case.
            if (ReferenceEquals(edit, _trayEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            UpdateDeskTrayEligibility();
            RefreshDeskTrayPanel();
            RefreshViewportDimensions();
        }
    }

    // The desk tray's failure text (the CableWinderFailureText form): generator issues by code, blocked part
    // sets, else the host text.
    private string BuildFailureText(Exception exception) => exception switch
    {
        DeskTrayGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.DeskTray")
    };

    // The status line in the tray's regional wording (Hungarian, Romanian or Russian by the UI language,
    // Hungarian otherwise), with the result version.
    private string RegionText(int version, string hu, string ro, string ru) => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        CadTexts.LanguageCode.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? ru
            : CadTexts.LanguageCode.StartsWith("ro", StringComparison.OrdinalIgnoreCase) ? ro : hu,
        version);
}
