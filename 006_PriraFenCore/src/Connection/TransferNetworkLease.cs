namespace PriraFen.Core.Connection;

/// <summary>
/// One transfer's right to use the network. It ends when disposed or when its identity check fails;
/// Cancellation is cancelled then.
/// </summary>
public sealed class TransferNetworkLease : IDisposable
{
    private readonly Func<bool> isCurrent;
    private readonly Action<TransferNetworkLease> release;
    private readonly CancellationTokenSource cancellation = new();
    private int ended;

    internal TransferNetworkLease(Func<bool> isCurrent, Action<TransferNetworkLease> release)
    {
        this.isCurrent = isCurrent;
        this.release = release;
        Cancellation = cancellation.Token;
    }

    public CancellationToken Cancellation { get; }

    /// <summary>
    /// Set when the platform runs the transfer in the background.
    /// </summary>
    public bool PlatformManaged { get; private set; }

    public void MarkPlatformManaged() => PlatformManaged = true;

    /// <summary>
    /// Lets one request of this transfer go out; a lease that ended or whose identity is no longer
    /// current is revoked and the request is deferred.
    /// </summary>
    public void Authorize(HttpMethod method, Uri? uri)
    {
        ArgumentNullException.ThrowIfNull(method);
        Revalidate();
        if (Volatile.Read(ref ended) != 0 || Cancellation.IsCancellationRequested)
        {
            throw new NetworkActivityDeferredException();
        }
    }

    /// <summary>
    /// Cancels a source bound to this transfer; a source already disposed is left alone.
    /// </summary>
    public void CancelSource(CancellationTokenSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal void Revalidate()
    {
        if (Volatile.Read(ref ended) == 0 && !isCurrent())
        {
            Cancel();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        Cancel();
        release(this);
        cancellation.Dispose();
    }

    private void Cancel()
    {
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
