// Left out of the build (011_remove.txt): the earlier RebuildPlantLabelAsync, moved unchanged from
// CadEditorViewModel.PlantLabelDraftCommit.cs. It builds through another application's plant-label API (PlantLabelInstanceBuilder,
// PlantLabelStateStore, PlantLabelQualityLimits, TemplateSettingsViewModel.CompleteBuild, StudioProjectId) that no
// part has; the built RebuildPlantLabelAsync in CadEditorViewModel.PlantLabelDraftCommit.cs is the form of CadEditorViewModel.PlantLabelApply.cs (ApplyPlantLabelAsync).
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Rebuilds the plant label from the given input, or from the panel's current values when input
    /// is null. It first records or clears the stored label state, then stops at draft errors and
    /// shows the last valid result. Otherwise it runs the instance builder on a worker thread, and
    /// then it either shows a failure as a diagnostic, hands off to Rebuild, or passes the result
    /// to the panel and keeps the build ticket.
    /// </summary>
    private async Task RebuildPlantLabelAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        if (_pltEdit is not { } edit || _pltPanel is not { } panel || _pltName is not { } name) return;
        // An entry is stored only when the active layout range has no draft error (the key "?" is
        // looked up when no layout is active) and the current values resolve to exactly one range.
        // In every other case the instance's entry is removed.
        if (!edit.DraftErrors.TryGetValue(_pltLayoutActive ? PlantLabelCurrentRange() : "?", out var layoutError)
            && PlantLabelRange(PlantLabelValues(), _pltLongTextKind) is {Count: 1} only)
            PlantLabelStateStore.Put(edit.InstanceId, PlantLabelRange(PlantLabelValues(), _pltLongTextKind)![0],
                _pltName, _pltLongTextKind ?? "field");
        else PlantLabelStateStore.Remove(edit.InstanceId);
        // Cancelling the delayed build keeps it from running again after this explicit rebuild.
        _pltDelay?.Cancel();
        // With draft errors nothing is built. The diagnostic is dropped, the view falls back to
        // the preview instance, then the latest result, then the committed one, and the status
        // shows the "effect.i" field's error when that field has one.
        if (edit.DraftErrors.Count > 0)
        {
            _pltDiagnostic = null;
            NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                ?? _pltResult ?? edit.Committed!);
            panel.IsBuilding = false;
            if (edit.DraftErrors.TryGetValue("effect.i", out var intensityError))
                panel.SetLocalizedStatus(() => TemplateSettingsViewModel.FieldErrorText(intensityError));
            else panel.SetStatusResource("Template.Error.CorrectBeforeChanges");
            return;
        }
        UpdatePlantLabelEligibility();
        // When output is not allowed, the method stops here after refreshing eligibility, and the
        // panel status is left as it was.
        if (!edit.CanOutput) return;
        PlantLabelModel? diagnostic = null;
        while (true)
        {
        // Each attempt replaces _pltCts with a new token source, so a later call makes this
        // attempt's results stale.
        _pltCts?.Cancel();
        var cts = _pltCts = new CancellationTokenSource();
        panel.IsBuilding = true;
        panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.Building"]);
        try
        {
            var values = input ?? PlantLabelValues();
            // The builder receives one past the current result version, runs off the calling
            // thread and observes the token.
            var (result, failure) = await Task.Run(() => PlantLabelInstanceBuilder.Create(
                _pltName, _pltResultVersion + 1, edit.InstanceId, values, PlantLabelOfficialGeometry(), diagnostic, cts.Token), cts.Token);
            // A result is dropped when the edit was swapped or a newer rebuild has taken _pltCts
            // during the await.
            if (!ReferenceEquals(edit, _pltEdit) || !ReferenceEquals(cts, _pltCts))
                return;
            if (failure != null)
            {
                // A failure counts as a quality failure only when all of these hold: the message
                // matches the expression, group 1 names a limit mapped to a numeric parameter, and
                // formatting group 2 with that number in invariant G17 form reproduces the message
                // exactly.
                var match = PlantLabelQualityLimitExpression().Match(failure.Value.Message);
                bool quality = match.Success && PlantLabelQualityLimits(_pltName, _pltResultVersion + 1)
                    .TryGetValue(match.Groups[1].Value, out var kind) &&
                    values.GetValueOrDefault(kind) is
                        {
                            Kind: TorviNia.Core.Templates.TemplateParameterValueKind.Number,
                            NumberValue: var value
                        } &&
                    failure.Value.Message == string.Format(CultureInfo.InvariantCulture, match.Groups[2].Value,
                        value.ToString("G17", CultureInfo.InvariantCulture));
                // A failure that names no generation field and is not a quality failure goes to
                // Rebuild, whose task is stored in _pltBuildTask before it is awaited.
                if (!PlantLabelParameterResolver.GenerationFieldNames.Contains(failure.Value.FieldName) && !quality)
                {
                    _pltBuildTask = Rebuild();
                    await _pltBuildTask;
                    return;
                }
                diagnostic = null;
                NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                    ?? _pltResult ?? edit.Committed!);
                RefreshViewportDimensions();
                // For a quality failure the constraint list holds only the limit name from group
                // 1; otherwise the failure's own constraint ids are kept.
                _pltFailure = (failure.Value.FieldName, failure.Value.Documentation, quality ? [match.Groups[1].Value] : failure.Value.ConstraintIds);
                _pltDiagnostic = failure.Value.Diagnostic;
                panel.ClearGenerationIssues();
                panel.IsBuilding = false;
                panel.RefreshResolution();
                RefreshPlantLabelPanel();
                PlantLabelStepChanged("generate");
                return;
            }
            // On success the ticket from BeginBuild, keyed by the input fingerprint, is held in
            // _pltAwait together with the result and values while the panel completes the build.
            _pltAwait = (result, StudioProjectId, edit.BeginBuild(PlantLabelInputFingerprint(values)).Ticket, values);
            panel.CompleteBuild(edit, result!, PlantLabelCapabilities());
            PlantLabelDraftAccepted();
            RefreshPlantLabelPanel();
            return;
        } catch (Exception ex) when (ex is InvalidOperationException or FormatException or InvalidDataException)
        {
            // Only InvalidOperationException, FormatException and InvalidDataException reach this
            // handler, so cancellation passes through. If the edit was swapped, the error is
            // dropped; otherwise the last valid result is shown and the panel reports the
            // exception.
            if (!ReferenceEquals(edit, _pltEdit)) return;
            _pltDiagnostic = null;
            NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                ?? _pltResult ?? edit.Committed!);
            RefreshViewportDimensions();
            panel.ClearGenerationIssues();
            panel.SetFailureStatus(ex);
            RefreshPlantLabelPanel();
            PlantLabelStepChanged("generate");
            return;
        }
        }
    }
}
