/*
 * Describes what an upload asks of its host: a request naming the transaction, and a lease that
 * reports progress and signals stopping.
 */
namespace PriraFen.Core.Transfers;

public sealed record UploadHostRequest(Guid TransactionId, bool LocalDevice, string DisplayName, long EstimatedUploadBytes = 0L);

public interface IUploadHostLease:IAsyncDisposable
{
    string SystemTaskId { get; }
    string Executor { get; }
    bool SupportsBackground { get; }
    bool ForegroundOnlyRequested => false;
    CancellationToken Stopping { get; }
    void Report(int completed,int total);
}
