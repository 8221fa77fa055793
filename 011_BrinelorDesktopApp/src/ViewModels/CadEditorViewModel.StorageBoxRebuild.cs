/*
 * Rebuilds a storage-box part set from the panel's current parameter values, then either commits
 * it or shows it as a preview. The method copies the panel and edit session into locals, skips
 * generation when the inputs match the committed instance, validates the parameters, loads art and
 * generates the part set on a worker thread. New boxes are placed before the result is accepted,
 * and acceptance or failure is gated by the build ticket from the session. The finally block
 * clears the building flag and refreshes the panel and viewport.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views.Dialogs;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.StorageBox;
using TorviNia.Importing;
using TorviNia.Rendering;
using PriraFen.Core.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task RebuildStorageBoxAsync()
    {
        // The panel and session are copied into locals so that later checks against _boxEdit can
        // tell whether the edit was replaced during an await.
        TemplateSettingsViewModel? panel = _boxPanel;
        TemplateEditSession<CadPartSetTemplateInstance>? session = _boxEdit;
        // A build is skipped while the draft has errors or a confirmation is pending.
        if (panel is null || session is null || session.DraftErrors.Count != 0 || _boxConfirming) return;
        // Cancels any pending delayed rebuild so that it cannot start after this one.
        _boxDelay?.Cancel(); var values = StorageBoxValues();
        // When the session is applied and every value equals its committed parameter, with the
        // same count of keys, the committed instance is reloaded instead of being generated again.
        if (session.IsApplied && session.Committed is { } committed
            && values.Count == committed.Parameters.Count && values.All(item => committed.Parameters.TryGetValue(item.Key, out TemplateParameterValue? oldValue) && item.Value.Equals(oldValue)))
        { ReloadStorageBoxFrom(committed, "StorageBox.Host.SameInput"); return; }
        // The ticket and token come from a build keyed by the hash of the values, and the ticket
        // later decides whether TryAccept or TryFail still applies.
        var (ticket, token) = session.BeginBuild(CadTemplateInstance.Hash(values)); panel.IsBuilding = true; panel.SetStatusResource("Template.Host.Building.StorageBox");
        UpdateStorageBoxEligibility(); _boxBlocked = null;
        try {
            TemplateParameterResolution resolution = StorageBoxParameterResolver.Resolve(values, _boxRegion);
            // Only the first issue is thrown, together with the correction action for its
            // parameter if there is one.
            if (!resolution.IsValid) { TemplateValidationIssue issue = resolution.Issues[0]; throw new StorageBoxGenerationException(issue.ParameterId, issue.Code, issue.Message, resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId)); }
            var (texts, regions) = await LoadStorageBoxArtAsync(values, token);
            // The font value is replaced by the font key of the loaded lbText art, when that art
            // exists.
            if (texts.GetValueOrDefault("lbText") is { } lb) values["font"] = new TemplateTextValue(lb.Font.Key);
            // An unapplied session gets version 1. An applied one gets _boxResultVersion plus one
            // if the committed instance has a fingerprint, so 3 becomes 4, or stays 3 when the
            // fingerprint is null.
            int version = session.IsApplied ? _boxResultVersion + (session.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            var request = new StorageBoxGenerationRequest(session.InstanceId, values, texts, regions, _boxItemId, _boxName, _boxOrigin, version);
            token.ThrowIfCancellationRequested(); StorageBoxGenerator generator = _boxGenerator;
            CadPartSetTemplateInstance generated = await Task.Run(() => generator.Generate(request), token);
            CadPartSetTemplateInstance instance = generated; var (current, candidate) = await PrepareStorageBoxCandidateAsync(instance, token);
            // Placement may return a different instance for a new box. In that case the origin is
            // stored and the candidate is prepared again for the moved instance.
            if (!session.IsApplied) { CadPartSetTemplateInstance place = PlaceNewPartSet(instance, candidate); if (place != instance) { instance = place; _boxOrigin = place.Origin; (current, candidate) = await PrepareStorageBoxCandidateAsync(instance, token); } }
            // A document that changed during the awaits fails the build, but only while this
            // session is still current.
            if (current != _session.Document && session == _boxEdit) throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // A stale session or a rejected ticket drops the result silently.
            if (session != _boxEdit || !session.TryAccept(ticket, instance, true, new TemplateResultCapabilities(_boxFace is not null || texts.Count == 0, true))) return;
            _boxResult = instance; _boxCandidate = candidate; _boxTicket = ticket; _boxFailure = null;
            if (panel.IsApplied) CommitStorageBox(instance, candidate, ticket); else { _session.ShowPartSetPreview(instance, candidate); FrameNewTemplatePreview(session.InstanceId); }
            // The art-derived font is written back to the panel only when it differs from the
            // panel's value.
            if (!Equals(StorageBoxValues()["font"], values["font"])) SetStorageBoxValues(new Dictionary<string,TemplateParameterValue>{["font"]=values["font"]});
            _boxBefore = StorageBoxValues();
            // Locals fix the values that the status lambda shows each time it is evaluated later.
            int displayVersion = instance.ResultVersion; int displayOutputs = instance.Outputs.Count; bool displayWasApplied = panel.IsApplied;
            panel.SetLocalizedStatus(() => displayWasApplied ? CadTexts.Format("Template.StorageBox.SizeUpdated", displayVersion) : CadTexts.Format("Template.StorageBox.PreviewUpdated", displayVersion));
            string[] displayNotes = instance.Notes.ToArray();
            // Notes that start with "Template." are looked up as text keys, and other notes are
            // shown as they are.
            if (displayNotes.Length != 0) panel.AppendLocalizedStatus(() => string.Join(Environment.NewLine, displayNotes.Select(note=>note.StartsWith("Template.", StringComparison.Ordinal)?CadTexts[note]:note)));
            // The extra note is shown once, then cleared.
            Func<string>? boxNote = _boxNote; if (boxNote is not null) { panel.AppendLocalizedStatus(boxNote); _boxNote = null; }
            ClearStorageBoxGeometryErrors(panel);
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) {
            // A failure is ignored when the session was replaced or its ticket is no longer
            // current.
            if (session != _boxEdit || !session.TryFail(ticket)) return;
            Brinelor.Desktop.App.Services.CadFailureDiagnostics.ReportTemplateFailure("StorageBox", exception);
            // Detail recomputes the failure text on every call, including each time the status
            // lambda runs.
            string? field = exception is TemplateHostFailureException host ? host.Field : (exception as StorageBoxGenerationException)?.Field; string Detail() => StorageBoxFailureText(exception); string detail = Detail();
            if (exception is PartSetBlockedException blocked) _boxBlocked = detail;
            // A field the panel does not have is dropped, so the failure is reported for the whole
            // form.
            if (field is not null && !panel.Fields.ContainsKey(field)) field = null;
            _boxFailure = (field, Detail); _boxNote = null; panel.ReportBuildFailure(field);
            panel.ReportGenerationIssues(new[] { new TemplateGenerationIssueReport(field, exception.Message, (exception as StorageBoxGenerationException)?.Correction ?? (exception as TemplateHostFailureException)?.Correction, "Template.Host.MeshFailed.StorageBox") { PresentationMessage = (exception as TemplateHostFailureException)?.Presentation, Code = (exception as StorageBoxGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code } }, true);
            // When a committed result exists, the status names its kept version. It also says the
            // values were not incorporated when the part set was blocked or no field applies.
            var keptVersion=session.Committed?.ResultVersion; bool wholeReason=exception is PartSetBlockedException||field is null;
            panel.SetLocalizedStatus(() => keptVersion is { } kept ? CadTexts.Format("Template.StorageBox.BuildFailedKept", kept, Detail()) + (wholeReason ? " " + CadTexts["Template.StorageBox.TheseValuesNotIncorporated"] : string.Empty) : CadTexts.Format("Template.StorageBox.BuildFailed", Detail()));
        } finally { if (session == _boxEdit && session.Revision == ticket.Revision) panel.IsBuilding = false; UpdateStorageBoxEligibility(); RefreshStorageBoxPanel(); RefreshViewportDimensions(); if (session == _boxEdit && session.Revision == ticket.Revision && _boxRefusal is { } refusal) panel.SetLocalizedStatus(refusal); }
    }
}
