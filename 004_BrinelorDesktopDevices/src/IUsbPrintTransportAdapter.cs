/*
 * Prints a file over USB given its expected SHA-256, with control and progress reporting,
 * returning success.
 */
namespace Brinelor.Desktop.Devices;

public interface IUsbPrintTransportAdapter
{
    Task<bool> PrintAsync(
        string path,
        string expectedSha256,
        UsbPrintControl control,
        IProgress<UsbPrintProgress> progress,
        CancellationToken cancellationToken);
}
