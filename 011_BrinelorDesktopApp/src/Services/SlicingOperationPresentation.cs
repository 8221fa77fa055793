/*
 * Turns slicing-task state into display messages: titles, item labels, summaries, stage text,
 * batch plate progress and elapsed time. Every method is a stateless mapping that picks a resource
 * key by batch flag or enum value and passes format arguments along. Only a single-file item is
 * shown as raw text. Stage values the switches do not list throw ArgumentOutOfRangeException
 * instead of falling back to a default key.
 */
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal static class SlicingOperationPresentation
{
    internal static DesktopDisplayMessage Title(bool isBatch) =>
        DesktopDisplayMessage.Resource(isBatch
            ? "Task.Slicing.Title.Batch"
            : "Task.Slicing.Title.Single");

    /// <summary>
    /// In batch mode the label is built from plateCount and fileName is ignored; for a single file
    /// only fileName is used and plateCount is ignored.
    /// </summary>
    internal static DesktopDisplayMessage Item(bool isBatch, int plateCount, string fileName) =>
        isBatch
            ? DesktopDisplayMessage.Resource("Task.Slicing.Item.Plates", plateCount)
            : DesktopDisplayMessage.Raw(fileName);

    internal static DesktopDisplayMessage Summary(bool isBatch) =>
        DesktopDisplayMessage.Resource(isBatch
            ? "Task.Slicing.Summary.Batch"
            : "Task.Slicing.Summary.Single");

    internal static DesktopDisplayMessage Stage(SliceStage stage) => DesktopDisplayMessage.Resource(stage switch
    {
        SliceStage.Preparing => "Task.Slicing.Stage.Preparing",
        SliceStage.Slicing => "Task.Slicing.Stage.Slicing",
        SliceStage.Validating => "Task.Slicing.Stage.Validating",
        SliceStage.Completed => "Task.Slicing.Stage.Completed",
        SliceStage.Cancelled => "Task.Slicing.Stage.Cancelled",
        SliceStage.Failed => "Task.Slicing.Stage.Failed",
        _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, null)
    });

    /// <summary>
    /// Every progress code passes the same three arguments (plate number, plate count, plate name)
    /// to its key. The nested SliceStage switch runs only when Code is SliceStage. FailedContinue
    /// reuses the plain Batch.Stage.Failed key.
    /// </summary>
    internal static DesktopDisplayMessage BatchStage(PlateBatchSliceProgress progress) => DesktopDisplayMessage.Resource(
        progress.Code switch
        {
            PlateBatchSliceProgressCode.Preparing => "Task.Slicing.Batch.Stage.Preparing",
            PlateBatchSliceProgressCode.SliceStage => progress.SliceStage switch
            {
                SliceStage.Preparing => "Task.Slicing.Batch.Stage.Slice.Preparing",
                SliceStage.Slicing => "Task.Slicing.Batch.Stage.Slice.Slicing",
                SliceStage.Validating => "Task.Slicing.Batch.Stage.Slice.Validating",
                SliceStage.Completed => "Task.Slicing.Batch.Stage.Slice.Completed",
                SliceStage.Cancelled => "Task.Slicing.Batch.Stage.Slice.Cancelled",
                SliceStage.Failed => "Task.Slicing.Batch.Stage.Slice.Failed",
                _ => throw new ArgumentOutOfRangeException(nameof(progress), progress.SliceStage, null)
            },
            PlateBatchSliceProgressCode.EmptySkipped => "Task.Slicing.Batch.Stage.EmptySkipped",
            PlateBatchSliceProgressCode.Ready => "Task.Slicing.Batch.Stage.Ready",
            PlateBatchSliceProgressCode.Rejected => "Task.Slicing.Batch.Stage.Rejected",
            PlateBatchSliceProgressCode.FailedContinue => "Task.Slicing.Batch.Stage.Failed",
            _ => throw new ArgumentOutOfRangeException(nameof(progress), progress.Code, null)
        },
        progress.PlateNumber,
        progress.PlateCount,
        progress.PlateName);

    /// <summary>
    /// Under one minute the fractional TotalSeconds is passed, so 42.5 seconds gives 42.5.
    /// Otherwise the whole minutes are truncated and only the seconds component is added, so 125
    /// seconds gives 2 and 5. A negative span also takes the seconds branch.
    /// </summary>
    internal static DesktopDisplayMessage Elapsed(TimeSpan elapsed) => elapsed.TotalMinutes < 1
        ? DesktopDisplayMessage.Resource("Task.Slicing.Elapsed.Seconds", elapsed.TotalSeconds)
        : DesktopDisplayMessage.Resource(
            "Task.Slicing.Elapsed.MinutesSeconds",
            (int)elapsed.TotalMinutes,
            elapsed.Seconds);
}
