/*
 * Scans for printers for the given duration and returns those found.
 */
namespace Brinelor.Desktop.Devices;

public interface IPrinterDiscoveryService
{
    Task<IReadOnlyList<DiscoveredPrinter>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken = default);
}
