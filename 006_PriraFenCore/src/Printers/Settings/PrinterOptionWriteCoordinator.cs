namespace PriraFen.Core.Printers.Settings;

/// <summary>
/// Serializes non-critical printer option writes so that only one write runs at a time.
/// </summary>
public sealed class PrinterOptionWriteCoordinator
{
    /// <summary>
    /// A count of one with a maximum of one makes this a mutex that also works across awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Executes <paramref name="operation"/> exclusively. Cancellation while waiting throws
    /// <see cref="OperationCanceledException"/>; exceptions from the operation are propagated unchanged.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // The gate is acquired outside the try block, so a cancelled wait never reaches the
        // finally and never releases a slot it does not hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await operation(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
