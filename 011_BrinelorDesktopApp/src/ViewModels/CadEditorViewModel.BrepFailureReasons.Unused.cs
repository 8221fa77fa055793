/*
 * Records a failed B-rep build on the UI thread. It reprepares the patch, sewing and input state
 * through InspectionEvidenceProjection, then ends the edit ticket as failed with an
 * operation-tagged error. Only when the ticket reports that it ended does it record the failure
 * evidence, retain the prepared addresses and refresh the assessment session, viewer bounds and
 * inspection. A null ticket or source returns at once, and an InvalidOperationException from the
 * dispatch is swallowed.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Procedural;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task RecordBrepFailureAsync(CadBrepEditTicket ticket, string raw, long generation, CadBrepBuildError error)
    {
        if (ticket is null || raw is null)
            return;
        try
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The input is replaced with the unproved state only while the ticket is still
                // open for this generation, sequence and busy id.
                if (ticket.IsOpen(generation, _brepSequence, _brepBusyId))
                    _brepInput = InspectionEvidenceProjection.LeaveUnproved(_brepPatch, _brepSewing, raw, DesktopCadBrepErrorCodes.TargetPreparationFailed);
                _brepPatch = InspectionEvidenceProjection.PreparePatch(_brepPatch, _brepInput);
                _brepSewing = InspectionEvidenceProjection.PrepareSewing(_brepSewing, _brepInput);
                _brepInput = InspectionEvidenceProjection.RetainState(_brepPatch, _brepSewing);
                // The message tags the failure with the first eight characters of the operation
                // id.
                var ended = ticket.Fail(generation, _brepSequence, _brepBusyId,
                    DesktopSpatialOperationError.Create(error.Code, $"Operation {ticket.OperationId.ToString()[..8]}: {BrepFailureReason(error.Code)}.", ["Keep the current body and edit a highlighted parameter."], DesktopSpatialFailureScope.CurrentDocument));
                // When Fail returns false nothing is recorded, but the patch, sewing and input
                // updates above stay in place.
                if (ended)
                {
                    var current = BrepProofBacktrackSession.CheckpointForEdit(_brepInput);
                    var id = InspectionEvidenceProjection.Record(ticket.Snapshot, ticket.OperationId, raw, DesktopCadBrepErrorCodes.TargetPreparationFailed, current.Target, current.Sewing, current.BoundaryPatch, changed: false, DesktopBrepFailureProjection.Create(error));
                    InspectionEvidenceProjection.AttachFailureProjection(WorkspaceCadTarget.Machining, id, DesktopBrepFailureProjection.Create(error));
                    _brepPatch = InspectionEvidenceProjection.PreparePatch(_brepPatch, _brepInput);
                    _brepSewing = InspectionEvidenceProjection.PrepareSewing(_brepSewing, _brepInput);
                    // Only the addresses from the reprepared patch and sewing are retained.
                    InspectionEvidenceProjection.RetainOnly(InspectionEvidenceProjection.RetainedAddresses(_brepPatch).Concat(InspectionEvidenceProjection.RetainedAddresses(_brepSewing)));
                    replaceInspectionAssessmentSession(InspectionAssessmentSession);
                    clearInspectionAssessmentChanged();
                    ressetCadViewerToWorkspaceBounds(show: true);
                    InspectionRestart.RefreshIfLatestRequest(this, ticket.Snapshot);
                }
            });
        }
        catch (InvalidOperationException)
        {
        }
    }
}
