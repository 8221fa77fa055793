/*
 * Reads a printer's local access state by device id, or sets whether it is private.
 */
namespace Brinelor.Desktop.Devices;

public interface IPrinterLocalAccessGateway
{
    Task<PrinterLocalAccessState> GetAsync(string deviceWtid, CancellationToken cancellationToken = default);
    Task<PrinterLocalAccessState> SetPrivateAsync(string deviceWtid, bool isPrivate, CancellationToken cancellationToken = default);
}
