using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad.Services;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    [RelayCommand]
    private Task InspectAssemblyAsync(CancellationToken cancellationToken) =>
        RunAssemblyInspectionAsync(null, cancellationToken);

    [RelayCommand]
    private Task InspectSelectedAssemblyPartAsync(CancellationToken cancellationToken)
    {
        var selected = SelectedAssemblyPart;
        if (selected is null)
        {
            SetAssemblyInspectionSummary("Design.Assembly.Inspection.NeedSelection");
            return Task.CompletedTask;
        }
        return RunAssemblyInspectionAsync(selected.Id, cancellationToken);
    }

    public async Task RunAssemblyInspectionAsync(
        Guid? focusPartId, CancellationToken cancellationToken)
    {
        if (IsAssemblyInspecting)
        {
            return;
        }
        PauseAssembly();
        AssemblyError = "";
        SetAssemblyInspectionSummary("Design.Assembly.Inspection.Checking");
        OnPropertyChanged(nameof(AssemblyInspectionStale));
        AssemblyInspectionRows.Clear();
        // The preview's ignore set is reset before checking and on every failure path. Parts from
        // an older report are then never left excluded from measurement.
        await SetIgnoredElementsForMeasurementAsync([]);
        AssemblyLastInspectionReport = null;
        // A detached snapshot pins the project and revision being inspected. Edits made while the
        // check runs show up afterwards as a stale result rather than mixing into it.
        var document = _session.Document.CreateDetachedSnapshot();
        // The inspect commands require at least two occurrences, so Assembly is assumed to be
        // present here. A focus part that vanished between selection and run is reported as an
        // error instead of being sent to the checker.
        if (focusPartId is Guid id && document.Assembly!.Occurrences.All(o => o.Id != id))
        {
            var error = AssemblyFailure("Design.Assembly.Error.SelectedPartUnavailable");
            AssemblyError = AssemblyFailureText(error);
            SetAssemblyInspectionSummary("Design.Assembly.Error.DesignActionFailed", AssemblyFailureText(error));
            return;
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _assemblyInspectionCancellation = cancellation;
        IsAssemblyInspecting = true;
        try
        {
            var report = await AssemblyInspectionService.InspectAsync(
                _assemblyCheckExecutable, document, new AssemblyInspectionOptions
                {
                    AllowSingleOccurrenceDeterminism = false,
                    FocusPartId = focusPartId,
                    IncludeFeatureGraph = true
                }, cancellation.Token);
            const int maximumFailureRows = 49;
            var additions = new List<AssemblyPairRow>();
            var ignoredIds = new List<Guid>();
            int ordinary = 0;
            int softened = 0;
            int complete = 0;
            int affected = 0;
            foreach (var pair in report.AffectedPairs)
            {
                var row = new AssemblyPairRow(CadTexts, pair);
                // Uncertain pairs are always listed, are not capped, and are left out of the
                // affected counts. Only they can carry the Unknown or Failed pair statuses that
                // the incomplete summary counts from the rows.
                if (AssemblyInspectionResultGrouping.RowKind(pair) ==
                    AssemblyInspectionRowKind.Uncertain)
                {
                    additions.Add(row);
                    continue;
                }
                affected++;
                if (AssemblyInspectionResultGrouping.IgnoresMeasurementInPreview(pair)) {
                    foreach (var partId in AssemblyInspectionResultGrouping.AffectedPartIds(pair)) {
                        ignoredIds.Add(partId);
                    }
                }
                var bucket = AssemblyInspectionResultGrouping.RowKind(
                    pair, CadTexts);
                // The count is per bucket, so each of the ordinary, softened and complete kinds
                // keeps at most 49 rows. The counters below still tally every pair, so the summary
                // totals can exceed the rows shown.
                int index = additions.Count(item => AssemblyInspectionResultGrouping.RowKind(
                    item.Pair, CadTexts) == bucket);
                if (index < maximumFailureRows)
                {
                    additions.Add(row);
                }
                switch (bucket)
                {
                    case AssemblyInspectionRowKind.Ordinary:
                        ordinary++;
                        break;
                    case AssemblyInspectionRowKind.Softened:
                        softened++;
                        break;
                    default:
                        complete++;
                        break;
                }
            }
            // Rows were already cleared at the start. Clearing again drops anything added by
            // another path while the check was awaited, so the list holds exactly this report's
            // rows.
            AssemblyInspectionRows.Clear();
            foreach (var row in additions)
            {
                AssemblyInspectionRows.Add(row);
            }
            await SetIgnoredElementsForMeasurementAsync(ignoredIds);
            AssemblyLastInspectionReport = report;
            if (report.IsUnderConstrained)
            {
                SetAssemblyInspectionSummary("Design.Assembly.Inspection.UnderConstrained");
            }
            else if (report.Status == AssemblyInspectionStatus.Failed)
            {
                SetAssemblyInspectionSummary("Design.Assembly.Inspection.Failed");
            }
            else if (report.Status == AssemblyInspectionStatus.Incomplete && additions.Count > 0)
            {
                SetAssemblyInspectionSummary(
                    "Design.Assembly.Inspection.IncompleteFound",
                    ordinary,
                    softened,
                    complete,
                    additions.Count(r => r.Pair.Status == AssemblyPairStatus.Unknown),
                    additions.Count(r => r.Pair.Status == AssemblyPairStatus.Failed));
            }
            else if (report.Status == AssemblyInspectionStatus.Incomplete)
            {
                SetAssemblyInspectionSummary("Design.Assembly.Inspection.Incomplete");
            }
            else if (affected > 0)
            {
                SetAssemblyInspectionSummary(
                    "Design.Assembly.Inspection.Found",
                    report.Pairs.Count, ordinary, softened, complete);
            }
            else
            {
                SetAssemblyInspectionSummary("Design.Assembly.Inspection.Clean");
            }
        }
        catch (OperationCanceledException)
        {
            await SetIgnoredElementsForMeasurementAsync([]);
            SetAssemblyInspectionSummary("Design.Assembly.Inspection.Cancelled");
        }
        catch (Exception error)
        {
            await SetIgnoredElementsForMeasurementAsync([]);
            AssemblyImageDetails = "";
            _assemblyLastPreviewFailureDetail = "";
            AssemblyError = AssemblyFailureText(error);
            SetAssemblyInspectionSummary("Design.Assembly.Inspection.Failed");
        }
        finally
        {
            // A later run may have replaced the token source. Only the run that still owns it
            // clears the inspecting flag, so a newer run is not shown as finished.
            if (ReferenceEquals(_assemblyInspectionCancellation, cancellation))
            {
                _assemblyInspectionCancellation = null;
                IsAssemblyInspecting = false;
            }
            // The source stamp is recorded even after cancellation or failure.
            // AssemblyInspectionStale then compares against the snapshot that was actually
            // attempted.
            _assemblyInspectionRevision = document.Revision;
            _assemblyInspectionProject = document.ProjectId;
            _assemblyInspectionSource = (document.ProjectId, document.Revision);
            OnPropertyChanged(nameof(AssemblyInspectionStale));
            OnPropertyChanged(nameof(HasAssemblyInspectionRows));
        }
    }

    // SaveAssemblyView (moved unchanged from CadEditorViewModel.AssemblyInspection.cs): its command is bound nowhere; the live view capture is
    // CaptureAssemblyViewFromPicker (AssemblyCore.cs). CadDesignSession has no SaveAssemblyView.
[RelayCommand] private void SaveAssemblyView() => RunAssemblyEdit(() =>
{
    var snapshot = PreviewSnapshot;
    if (CaptureAssemblyView == null || snapshot == null) {
        throw new InvalidOperationException("当前没有可保存的视角。");
    }

    _session.SaveAssemblyView(CaptureAssemblyView(AssemblyViewName));
}, false);

    // Earlier MeasureAssemblyPartsAsync (moved unchanged from CadEditorViewModel.AssemblyInspection.cs): a measurement worker queue
    // (EnsureMeasureWorker, AssemblyMeasurementRequest, _assemblyMeasureQueue) no part has; CadEditorViewModel.AssemblyInspection.cs's
    // MeasureAssemblyPartsAsync now runs the live InspectAssemblySelectionAsync (CadEditorViewModel.InspectTopology.cs).
    public async Task MeasureAssemblyPartsAsync()
    {
        EnsureMeasureWorker();
        // The request id increases monotonically, and the document is snapshotted when the request
        // is made, so the worker can tell newer requests from older ones.
        var request = new AssemblyMeasurementRequest(
            Interlocked.Increment(ref _assemblyMeasureRequestId),
            _session.Document.CreateDetachedSnapshot(),
            SelectedAssemblyPart?.Id,
            AssemblyMeasureTarget?.Id,
            _generation);
        // Each new request cancels the previous waiter, so only the newest measurement updates the
        // text. Cancellation is caught nowhere here on purpose, so a superseded call ends
        // silently.
        _assemblyMeasureCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _assemblyMeasureCancellation = cancellation;
        SetAssemblyPartMeasurement(DesktopDisplayMessage.Localized(
            "Design.Assembly.Measure.Calculating"));
        try
        {
            await _assemblyMeasureQueue!.Writer.WriteAsync(request, cancellation.Token);
            // The wait is capped at 10 seconds. A stuck worker then reports a timeout as a failure
            // instead of leaving "calculating" on screen forever.
            var result = await request.Result.Task.WaitAsync(
                TimeSpan.FromSeconds(10), cancellation.Token);
            SetAssemblyPartMeasurement(result);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SetAssemblyPartMeasurement(DesktopDisplayMessage.Localized(
                "Design.Assembly.Measure.Failed",
                AssemblyCheckFailureText(error)));
        }
    }
}
