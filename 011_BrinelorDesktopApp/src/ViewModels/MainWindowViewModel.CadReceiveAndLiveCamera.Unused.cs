// Left out of the build (listed in /work/notes/011_remove.txt): the first forms of the two CAD-to-slice receive
// methods of MainWindowViewModel.CadReceiveAndLiveCamera.cs, written against a receive subsystem no part has (_cadSliceTransfer.Receive,
// _preparationResults.PauseForModelMutationAsync, AppMode.Designer/SetAppMode, StopDeviceMonitoringAsync,
// UpdateFeaturedModelCatalogAsync, UpdateHomeStatus, ReceivedCadArrangementWarningText). Kept unchanged; the built
// forms in .44 run the same steps on the live loaders (LoadCadExportIntoWorkspaceAsync / LoadCadItemsIntoWorkspaceAsync
// in .19, CadSliceReceive.ShouldAppend/ApplyAccents/ReceiveStatus).
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class MainWindowViewModel
    {
        private async Task LoadCadRequestIntoWorkspaceAsync(
            CadSliceTransferRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Device monitoring is stopped before the workspace switches to Designer and receives
            // the items.
            await StopDeviceMonitoringAsync();
            if (AppMode != AppMode.Designer)
            {
                // The mode change is not saved, so a CAD handoff does not change the saved startup
                // mode.
                SetAppMode(AppMode.Designer, save: false);
            }

            ReceivedCadArrangementWarningText = null;
            UpdateHomeStatus();
            await ReceiveCadItemsAsync(request, cancellationToken);
        }

        private async Task ReceiveCadItemsAsync(
            CadSliceTransferRequest request,
            CancellationToken cancellationToken)
        {
            var result = _cadSliceTransfer.Receive(request);
            // CancellationToken.None is used so the catalog update still completes after the
            // request is cancelled, once items have been received.
            await UpdateFeaturedModelCatalogAsync(CancellationToken.None);

            var resultAccent = ApplyReceivedCadAccents(result.Accents);

            WorkspacePartialArrangementResult overflow;
            string? pauseFailure = null;
            try
            {
                // Preparation results are paused before the new objects are placed, so placement
                // never runs while preparation is still working on the model.
                await _preparationResults.PauseForModelMutationAsync(cancellationToken);
                overflow = CadSliceReceive.PlaceAppended(
                    _workspaceService, result.AcceptedSourceIds);
                RefreshWorkspaceSnapshot();
            }
            catch (InvalidOperationException error)
            {
                // On a pause or placement failure the status still reports the accents and receive
                // status, with the failure message passed as the pause failure.
                overflow = default;
                pauseFailure = error.Message;
                Trace.TraceError("CAD source import placement: {0}", error);
                UpdateHomeStatus();
            }

            ReportCadReceive(overflow, resultAccent, result.Status,
                pauseFailure is null ? null : DesktopDisplayMessage.Raw(pauseFailure));
        }

    }
}
