using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// One progress report of the plate batch: overall percent, and the plate's stage (plate n of
    /// m, name) in the operation dialog, the batch status and the status line. A report arriving
    /// after the batch ended is dropped.
    /// </summary>
    private void ReportPlateBatchSliceProgress(PlateBatchSliceProgress progress, PlateBatchSliceContext context)
    {
        if (!IsBatchSlicing)
        {
            return;
        }

        ProgressPercent = progress.OverallPercent;
        var stage = SlicingOperationPresentation.BatchStage(progress);
        SetSlicingOperationStage(stage);
        SetPlateBatchStatus(stage);
        SetStatusMessage(stage, false);
    }

    private static bool IsPlateBatchItemForPlate(PlateBatchSliceItem item, Guid plateId) =>
        item.Target.PlateId == plateId;
}
