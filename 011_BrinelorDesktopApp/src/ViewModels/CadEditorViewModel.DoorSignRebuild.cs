/*
 * Rebuilds the door-sign template from the current panel values. It validates the parameters,
 * loads text outlines and vector art, fixes the main and subtitle font keys, runs the generator on
 * a worker thread, and prepares a candidate document. The ticket from BeginBuild ties each build
 * to one edit. A result is kept only if the same edit is still current and TryAccept takes the
 * ticket, and failures likewise go through TryFail. An accepted result is committed when the panel
 * is applied and shown as a preview otherwise. Once the try block is entered, the finally block
 * refreshes eligibility, the panel and the viewport.
 */
using Telrabex.SharpEngine.Utilities;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.Diagnostics;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.HostContracts;
using PriraFen.Core;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    #region Methods
    private async Task RebuildDoorSignAsync()
    {
        // No build starts without a panel and an edit, while the draft has errors, or while
        // _doorConfirming is set. Past this guard, _doorDelay is cancelled before the build
        // begins.
        if (_doorPanel is not { } vm || _doorEdit is not { } edit ||
            edit.DraftErrors.Count > 0 || _doorConfirming)
            return; _doorDelay?.Cancel();
        var values = DoorSignValues();
        // The ticket is later checked by TryAccept, TryFail and the revision test in finally. The
        // token is passed to every awaited step.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.DoorSign");
        UpdateDoorSignEligibility();
        _doorBlocked = null;
        try
        {
            // A validation failure is thrown as the first issue, with that parameter's correction
            // action if any, so it reaches the same catch path as generator errors.
            var resolved = DoorSignParameterResolver.Resolve(values, _doorFace);
            if (!resolved.IsValid)
            {
                var issue = resolved.Issues[0];
                throw new DoorSignGenerationException(
                    issue.ParameterId, issue.Code, issue.Message,
                    resolved.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            var (textOutlines, vectorRegions) = await
                LoadDoorSignArtAsync(values, token).ConfigureAwait(true);
            // Font key order: the first outline not flagged as a subtitle, then a probe outline of
            // "A" if a main face is loaded, else the fontMain text value.
            var fontMain = textOutlines.Where(p => !CadPartSetTemplateInstance.IsSubtitle(p.Key))
                .Select(p => p.Value.Font.Key).FirstOrDefault()
                ?? (_doorMainFace is not null
                    ? (await DoorOutlineAsync("probe", "A", false, "", token)).Font.Key
                    : DoorSignParameterResolver.T(values, "fontMain"));
            // Same order as the main font, but with the subtitle flag set and fontSub as the
            // fallback.
            var fontSub = textOutlines.Where(p => CadPartSetTemplateInstance.IsSubtitle(p.Key))
                .Select(p => p.Value.Font.Key).FirstOrDefault()
                ?? (_doorSubFace is not null
                    ? (await DoorOutlineAsync("probe", "A", true, "", token)).Font.Key
                    : DoorSignParameterResolver.T(values, "fontSub"));
            // The resolved keys are written back into values after the hash was taken, so the
            // request and the later SetDoorSignValues carry concrete fonts.
            values["fontMain"] = new TemplateTextValue(fontMain);
            values["fontSub"] = new TemplateTextValue(fontSub);
            // A new part set starts at version 1. An applied one reuses _doorResultVersion, adding
            // 1 only when the committed result has an input fingerprint. For example, a stored 3
            // becomes 4 with a fingerprint and stays 3 without.
            var resultVersion = edit.IsApplied
                ? _doorResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0)
                : 1;
            var request = new DoorSignGenerationRequest(
                edit.InstanceId, values, textOutlines, vectorRegions,
                _doorItemId, _doorName, _doorOrigin, resultVersion);
            token.ThrowIfCancellationRequested();
            // The generator is copied to a local so the worker lambda uses the instance present at
            // this point.
            var generator = _doorGenerator;
            var result = await Task.Run(
                () => generator.Generate(request),
                token).ConfigureAwait(true);
            var (document, candidate) = await PrepareDoorSignCandidateAsync(result, token)
                .ConfigureAwait(true);
            if (!edit.IsApplied)
            {
                // If placement returns a different result, its origin is stored and the candidate
                // is prepared again for the placed result.
                var placed = PlaceNewPartSet(result, candidate);
                if (!ReferenceEquals(placed, result))
                {
                    result = placed;
                    _doorOrigin = placed.Origin;
                    (document, candidate) = await PrepareDoorSignCandidateAsync(result, token)
                        .ConfigureAwait(true);
                }
            }
            // If the session document changed during the awaits while this edit is still current,
            // the build fails rather than applying to another project.
            if (!ReferenceEquals(document, _session.Document) && ReferenceEquals(edit, _doorEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // A stale edit or a ticket that TryAccept rejects drops the result without any status
            // change.
            if (ReferenceEquals(edit, _doorEdit) && edit.TryAccept(
                ticket, result, true, new TemplateResultCapabilities(true, true)))
            {
                _doorResult = result;
                _doorCandidate = candidate;
                _doorTicket = ticket;
                if (vm.IsApplied)
                    CommitDoorSign(result, candidate, ticket);
                else
                {
                    _session.ShowPartSetPreview(result, candidate);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                SetDoorSignValues(
                    new Dictionary<string, TemplateParameterValue>
                    {
                        ["fontMain"] = values["fontMain"], ["fontSub"] = values["fontSub"]
                    });
                // Version and applied state go into locals so the status closures do not read
                // later changes to vm.
                var displayVersion = result.ResultVersion;
                _ = result.Outputs.Count;
                var displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => !displayWasApplied
                    ? CadTexts.Format("Template.Host.Previewing.DoorSign")
                    : CadTexts.Format("Template.Host.Applied.DoorSign", displayVersion));
                var displayNotes = result.Notes.ToArray();
                if (displayNotes.Length > 0)
                    vm.AppendLocalizedStatus(() => string.Join(Environment.NewLine, displayNotes));
                // A pending note is shown once, then cleared.
                if (_doorNote is { } decoratedNote)
                {
                    vm.AppendLocalizedStatus(decoratedNote);
                    _doorNote = null;
                }
                ClearDoorSignGeometryErrors(vm);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures from a replaced edit or a ticket that TryFail rejects are dropped without
            // reporting.
            if (!ReferenceEquals(edit, _doorEdit) || !edit.TryFail(ticket))
                return;
            CadFailureDiagnostics.ReportTemplateFailure("DoorSign", ex);
            var field = (ex as TemplateHostFailureException)?.Field
                        ?? (ex as DoorSignGenerationException)?.Field;
            var failureMessage = DoorSignFailureText(ex);
            if (ex is PartSetBlockedException)
                _doorBlocked = failureMessage;
            // An "import" failure is shown on the pattern field of the resolved face.
            if (field == "import")
                field = DoorSignParameterResolver.Face(values, _doorFace)
                    .PatternField;
            // A field the panel does not show becomes null, so the failure counts as a whole-build
            // failure.
            if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
            _doorNote = null;
            vm.ReportBuildFailure(field);
            // A structured exception reports each of its issues, while any other exception reports
            // exactly one.
            vm.ReportGenerationIssues(ex is DoorSignGenerationException structured
                ? structured.Issues.Select(issue => new TemplateGenerationIssueReport(
                    issue.Field, issue.Message, issue.Correction,
                    "Template.Host.MeshFailed.DoorSign")
                  { Code = issue.Code })
                : Enumerable.Repeat(new TemplateGenerationIssueReport(field, ex.Message,
                    (ex as TemplateHostFailureException)?.Correction,
                    "Template.Host.MeshFailed.DoorSign")
                { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                  Code = (ex as PartSetBlockedException)?.Code }, 1),
                false);
            var keptVersion = edit.Committed?.ResultVersion;
            // Status: a blocked or fieldless failure with a committed version shows "no change"
            // with that version. Otherwise it shows waiting when nothing is committed, or failed.
            var wholeReason = ex is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() => wholeReason && keptVersion is { } version
                ? CadTexts.Format("Template.Host.NoChange.DoorSign", version)
                : CadTexts.Format(keptVersion is null ? "Cad.DoorSign.Status.WaitingForChanges" : "Template.Host.Failed.DoorSign"));
        }
        finally
        {
            // The building flag is cleared only if no newer build has moved the edit's revision
            // past this ticket.
            if (ReferenceEquals(edit, _doorEdit) && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            UpdateDoorSignEligibility();
            RefreshDoorSignPanel();
            RefreshViewportDimensions();
        }
    }
    #endregion
}
