/*
 * Enumerates issue severities, per-plate batch outcomes and batch progress codes.
 */
namespace Brinelor.Desktop.Slicing;

public enum SliceIssueSeverity { Warning, Error }

public enum PlateBatchSliceState { Ready, Failed, Skipped, Cancelled }

public enum PlateBatchSliceProgressCode
{
    Preparing,
    SliceStage,
    EmptySkipped,
    Ready,
    Rejected,
    FailedContinue
}
