using System.Collections.Concurrent;

namespace PriraFen.Core.Connection;

/// <summary>
/// Thrown when network work may not start or continue now; the caller defers it and tries later.
/// </summary>
public sealed class NetworkActivityDeferredException : InvalidOperationException
{
    public NetworkActivityDeferredException()
        : base("NETWORK_ACTIVITY_DEFERRED")
    {
    }
}

/// <summary>
/// The app state that network work is admitted against; Generation names one foreground period.
/// </summary>
public sealed record NetworkActivityState(bool Foreground, long Generation);

/// <summary>
/// Captured before work is prepared and admitted once the checks pass; Cancellation ends work bound
/// to the captured state.
/// </summary>
public sealed record NetworkActivityPermit(long Generation, CancellationToken Cancellation);

/// <summary>
/// Decides which network work may run. The desktop process stays in the foreground for its whole
/// life, so its only generation is 0 and a resume of it always completes; transfers are revoked when
/// their own identity check fails.
/// </summary>
public sealed class NetworkActivityPolicy
{
    private readonly ConcurrentDictionary<Guid, TransferNetworkLease> transfers = new();

    public bool AllowsUploadPreparation => true;

    public NetworkActivityState Snapshot() => new(Foreground: true, Generation: 0);

    public bool CompleteResume(long generation) => generation == Snapshot().Generation;

    public NetworkActivityPermit CaptureOrdinary() => Capture();

    public NetworkActivityPermit CaptureUploadPreparation() =>
        AllowsUploadPreparation ? Capture() : throw new NetworkActivityDeferredException();

    public void AdmitOrdinary(NetworkActivityPermit permit) => Admit(permit);

    public void AdmitUploadPreparation(NetworkActivityPermit permit)
    {
        if (!AllowsUploadPreparation) throw new NetworkActivityDeferredException();
        Admit(permit);
    }

    /// <summary>
    /// The lease stays registered until disposed; <paramref name="isCurrent"/> is asked on every
    /// authorization and revalidation.
    /// </summary>
    public TransferNetworkLease RegisterTransfer(Guid transactionId, Func<bool> isCurrent)
    {
        ArgumentNullException.ThrowIfNull(isCurrent);
        var lease = new TransferNetworkLease(isCurrent, released => transfers.TryRemove(new KeyValuePair<Guid, TransferNetworkLease>(transactionId, released)));
        if (!transfers.TryAdd(transactionId, lease))
        {
            lease.Dispose();
            throw new InvalidOperationException("TRANSFER_ALREADY_REGISTERED");
        }
        return lease;
    }

    /// <summary>
    /// Revokes every registered transfer whose identity is no longer current.
    /// </summary>
    public void RevalidateTransfers()
    {
        foreach (var lease in transfers.Values)
        {
            lease.Revalidate();
        }
    }

    private NetworkActivityPermit Capture() => new(Snapshot().Generation, CancellationToken.None);

    private void Admit(NetworkActivityPermit permit)
    {
        ArgumentNullException.ThrowIfNull(permit);
        var state = Snapshot();
        // A permit from an earlier generation, or one already cancelled, admits nothing.
        if (!state.Foreground || permit.Generation != state.Generation || permit.Cancellation.IsCancellationRequested)
        {
            throw new NetworkActivityDeferredException();
        }
    }
}
