/*
 * Printer scan that passes the current list to onChanged during the scan, then returns the final
 * list.
 */
namespace Brinelor.Desktop.Devices;

public interface IIncrementalPrinterDiscoveryService : IPrinterDiscoveryService
{
    Task<IReadOnlyList<DiscoveredPrinter>> ScanIncrementallyAsync(
        TimeSpan duration,
        Func<IReadOnlyList<DiscoveredPrinter>, CancellationToken, Task> onChanged,
        CancellationToken cancellationToken = default);
}
