namespace Brinelor.Desktop.Devices;

/// <summary>
/// Reads a locked printer's live state through a fresh transport adapter, released after each read.
/// </summary>
public sealed class PrinterStatusService(IPrintTransportAdapterFactory adapterFactory)
{
    public IPrintTransportAdapterFactory AdapterFactory { get; } = adapterFactory ?? throw new ArgumentNullException(nameof(adapterFactory));

    public async Task<PrinterRuntimeSnapshot> ReadAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        await using var adapter = AdapterFactory.Create(target);
        return await adapter.GetRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
    }
}
