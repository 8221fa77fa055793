/*
 * Rebuilds the storage label from the current parameter values, resolving fonts and loading
 * outline and vector art before the generator runs on a worker thread. The new part set is then
 * either previewed or committed. A ticket from the edit state ties each run to one revision, so if
 * the edit is replaced or the ticket is refused, the result or failure is dropped. Failures are
 * mapped to a panel field and a status that says whether a committed version is kept.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.StorageLabel;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task RebuildStorageLabelAsync()
    {
        // Nothing is built without a panel and edit state, while draft errors exist, or during
        // confirmation.
        if (_labelPanel is not { } panel || _labelEdit is not { } edit || edit.DraftErrors.Count is not 0 || _labelConfirming) return;
        _labelDelay?.Cancel();
        var values = StorageLabelValues();
        // The ticket pairs the accept/fail key (Item1) with the cancellation token (Item2) for
        // this run, keyed on a hash of the values.
        var ticket = edit.BeginBuild(CadTemplateInstance.Hash(values));
        var token = ticket.Item2;
        panel.IsBuilding = true;
        panel.SetStatusResource("Template.Host.Building.StorageLabel");
        UpdateStorageLabelEligibility();
        _labelBlocked = null;
        try
        {
            var resolution = StorageLabelParameterResolver.Resolve(values);
            if (!resolution.IsValid)
            {
                // Only the first resolver issue is thrown, carrying the correction action looked
                // up by that issue's parameter id.
                var issue = resolution.Issues[0];
                throw new StorageLabelGenerationException(issue.ParameterId, issue.Code, issue.Message,
                    resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            var (outlines, vectors) = await LoadStorageLabelArtAsync(values, token);
            // The main font comes from the first non-subtitle outline. Without one, a probe
            // outline of "A" is used if a main face is loaded, and otherwise the raw fontMain
            // text.
            var font = outlines.Where(p => p.Key != "subtitle").Select(p => p.Value.Font.Key).FirstOrDefault()
                       ?? (_labelMainFace != null ? (await StorageLabelOutlineAsync("probe", "A", "", token)).Font.Key
                           : StorageLabelParameterResolver.T(values, "fontMain"));
            var subFont = outlines.GetValueOrDefault("subtitle")?.Font.Key
                          ?? (_labelSubFace != null
                              ? (await StorageLabelOutlineAsync("subtitle", "A", "", token)).Font.Key
                              : StorageLabelParameterResolver.T(values, "fontSub"));
            // Resolved font keys are written back so the request and the later stored values name
            // the fonts actually used.
            values["fontMain"] = new TemplateTextValue(font);
            values["fontSub"] = new TemplateTextValue(subFont);
            // A build that is not applied is always version 1. An applied one, with
            // _labelResultVersion 3 and a committed fingerprint, becomes 4, or stays 3 without a
            // fingerprint.
            var version = edit.IsApplied ? _labelResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            var roles = StorageLabelRoleIds(values);
            var request = new StorageLabelGenerationRequest(edit.InstanceId, values, outlines, vectors, roles,
                StorageLabelMemberNames(roles), _labelOrigin, _labelName, version);
            token.ThrowIfCancellationRequested();
            var generator = _labelGenerator;
            // The generator is copied into a local so the worker lambda uses the instance current
            // at launch.
            var generated = await Task.Run(() => generator.Generate(request), token);
            var (result, candidate) = await PrepareStorageLabelCandidateAsync(generated, token);
            if (!edit.IsApplied)
            {
                // For a not-yet-applied label, placement may return a relocated part set; the
                // origin is then kept and the candidate prepared again for it.
                var pinned = PlaceNewPartSet(generated, candidate);
                if (!ReferenceEquals(pinned, generated))
                {
                    generated = pinned;
                    _labelOrigin = pinned.Origin;
                    (result, candidate) = await PrepareStorageLabelCandidateAsync(generated, token);
                }
            }
            // A prepared result that is not the session document, while this edit is still
            // current, means the project changed mid-build.
            if (!ReferenceEquals(result, _session.Document) &&
                ReferenceEquals(edit, _labelEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // The first capability is true when a main face is loaded or no outlines were needed.
            if (ReferenceEquals(edit, _labelEdit) && edit.TryAccept(ticket.Item1, generated, true,
                    new TemplateResultCapabilities(_labelMainFace is not null || outlines.Count is 0, true)))
            {
                _labelResult = generated;
                _labelCandidate = candidate;
                _labelTicket = ticket.Item1;
                _labelFailure = null;
                if (panel.IsApplied)
                    CommitStorageLabel(generated, candidate, ticket.Item1);
                else
                {
                    _session.ShowPartSetPreview(generated, candidate);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                SetStorageLabelValues(new Dictionary<string, TemplateParameterValue>
                {
                    ["fontMain"] = values["fontMain"],
                    ["fontSub"] = values["fontSub"]
                });
                // Captured locals keep the status lambda, which may be re-evaluated on
                // relocalization, tied to this build's numbers.
                var appliedNow = panel.IsApplied;
                var version2 = generated.ResultVersion;
                var outputCount = generated.Outputs.Count;
                panel.SetLocalizedStatus(() => appliedNow
                    ? CadTexts.Format("Template.Host.Applied", version2, outputCount)
                    : CadTexts.Format("Template.Host.Valid", version2));
                var notes = generated.Notes.ToArray();
                if (notes.Length > 0)
                    panel.AppendLocalizedStatus(() => string.Join(" ",
                        notes.Select(StorageLabelFrontend.NoteHostMessage)));
                // The pending note is shown once and then cleared.
                if (_labelNote is { } note) { panel.AppendLocalizedStatus(note); _labelNote = null; }
                ClearStorageLabelGeometryErrors(panel);
                FocusStorageLabelRole(_labelFocusRole, false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A failure from a superseded edit or a refused ticket is ignored entirely.
            if (!ReferenceEquals(edit, _labelEdit) || !edit.TryFail(ticket.Item1)) return;
            CadFailureDiagnostics.ReportTemplateFailure("StorageLabel", exception);
            var field = exception is TemplateHostFailureException host
                ? host.Field
                : (exception as StorageLabelGenerationException)?.Field;
            var message = StorageLabelFrontend.ExceptionMessage(exception);
            if (exception is PartSetBlockedException)
                _labelBlocked = message;
            // "import" errors are shown on the pattern field; a field the panel lacks becomes
            // null, making the failure panel-wide.
            if (field == "import") field = "pattern";
            if (field is not null && !panel.Fields.ContainsKey(field)) field = null;
            // The message is kept as a lambda so it can be rebuilt in another language.
            _labelFailure = (field, () => StorageLabelFrontend.ExceptionMessage(exception));
            _labelNote = null;
            panel.ReportBuildFailure(field);
            // Generation exceptions report every issue with its own field; any other exception
            // becomes one report.
            panel.ReportGenerationIssues(exception is StorageLabelGenerationException sx
                ? sx.Issues.Select(i => new TemplateGenerationIssueReport(
                    i.Field == "import" ? "pattern" : i.Field, i.Message, i.Correction, "Error.Detail.InvalidState")
                { Code = i.Code })
                : [new TemplateGenerationIssueReport(field, exception.Message,
                    (exception as TemplateHostFailureException)?.Correction,
                    "Template.Host.MeshFailed.StorageLabel")
                    { PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                      Code = (exception as PartSetBlockedException)?.Code }], true);
            var kept = edit.Committed?.ResultVersion;
            // With no committed version the label is invalid. A blocked set or a fieldless error
            // keeps the old version whole; otherwise it is kept but stale.
            var wholeReason = exception is PartSetBlockedException || field is null;
            panel.SetLocalizedStatus(() => kept is null ? CadTexts.Format("Template.Host.Invalid.StorageLabel", message)
                : wholeReason ? CadTexts.Format("Template.Host.KeptWhole.StorageLabel", kept, message)
                    : CadTexts.Format("Template.Host.KeptStale.StorageLabel", kept, message));
        }
        finally
        {
            // The building flag is cleared only if no newer build has advanced the revision.
            if (ReferenceEquals(edit, _labelEdit) && edit.Revision == ticket.Item1.Revision)
                panel.IsBuilding = false;
            UpdateStorageLabelEligibility();
            RefreshStorageLabelPanel();
            RefreshViewportDimensions();
        }
    }
}
