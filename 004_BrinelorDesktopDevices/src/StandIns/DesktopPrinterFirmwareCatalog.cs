// Plain stand-in: the firmware catalog is a vendor server. Part 006 holds its V2 wire format
// (FirmwareCatalogV2Json) but no part names the catalog's address or key header, and the update
// feed of part 008 carries software only. So every check answers that no catalog is configured:
// FirmwareCatalogResult.Failed("catalog_not_configured"), which carries no release; the app shows
// it as Device.Firmware.Runtime.Error.CatalogNotConfigured and offers no firmware.
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices.Firmware;

public sealed class DesktopPrinterFirmwareCatalog : IPrinterFirmwareCatalog
{
    public DesktopPrinterFirmwareCatalog(HttpClient httpClient, Uri updateRoot, Func<string?> catalogKey)
    {
    }

    public Task<FirmwareCatalogResult> CheckAsync(
        FirmwareInventory inventory,
        FirmwareFamily family,
        string serialNumber,
        string account,
        CancellationToken cancellationToken = default)
        => Task.FromResult(FirmwareCatalogResult.Failed("catalog_not_configured"));
}
