/*
 * Records the outcome of each target in a best-effort batch delete and rolls them into a summary
 * that also says whether the context changed and carries reconciled file snapshots.
 */
namespace PriraFen.Core.Printers.Files;

/// <summary>Result for one requested file target.</summary>
public sealed record PrinterFileBatchDeleteItemResult(
    PrinterFileDeleteTarget Target,
    PrinterFileBatchDeleteStatus Status,
    string? ErrorMessage);

/// <summary>Aggregate result for a best-effort batch delete.</summary>
public sealed record PrinterFileBatchDeleteSummary(
    IReadOnlyList<PrinterFileBatchDeleteItemResult> Items,
    bool ContextChanged,
    IReadOnlyList<PrinterFileSnapshot> ReconciledFiles)
{
    /// <summary>
    /// Each count scans Items again on every read, so the four counts scan the list four separate
    /// times.
    /// </summary>
    public int SuccessCount => Items.Count(item => item.Status == PrinterFileBatchDeleteStatus.Success);
    public int FailedCount => Items.Count(item => item.Status == PrinterFileBatchDeleteStatus.Failed);
    public int UnverifiedCount => Items.Count(item => item.Status == PrinterFileBatchDeleteStatus.Unverified);
    public int NotExecutedCount => Items.Count(item => item.Status == PrinterFileBatchDeleteStatus.NotExecuted);
}
