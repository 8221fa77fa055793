/*
 * Checks a firmware inventory for one family against a catalog, for the given serial number and
 * account.
 */
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices;

public interface IPrinterFirmwareCatalog
{
    Task<FirmwareCatalogResult> CheckAsync(
        FirmwareInventory inventory,
        FirmwareFamily family,
        string serialNumber,
        string account,
        CancellationToken cancellationToken = default);
}
