namespace Brinelor.Desktop.Jobs;

/// <summary>
/// Ledger state of a local print job, stored by name. Queued and Submitting are active; the others
/// are terminal (see PrintJobLedgerStore.EnsureTransition).
/// </summary>
public enum LocalPrintJobState
{
    Queued,
    Submitting,
    Submitted,
    Failed,
    Cancelled,
    Completed
}
