/*
 * Asynchronous contract for registering an upload request with a host, which yields a lease, and
 * for listing transaction ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Transfers;

public interface IUploadExecutionHost
{
    Task<IUploadHostLease> RegisterAsync(UploadHostRequest request, CancellationToken token);
    /// <summary>
    /// Returned as a set, so no id appears twice.
    /// </summary>
    Task<IReadOnlySet<Guid>> GetOwnedTransactionsAsync(CancellationToken token);
}
