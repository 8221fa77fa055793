// The printer firmware catalog of the update service (the app passes BRINELOR_UPDATE_ROOT or the
// build's update service root): the printer's inventory goes as part 006's V2 catalog request
// (FirmwareCatalogV2Json) to <update root>/firmware/v2/catalog, with the catalog key
// (BRINELOR_FIRMWARE_CATALOG_KEY), when one is set, in its X-Firmware-Catalog-Key header; the answer
// is read by FirmwareCatalogV2Json (404: no release published; another failure: http_<status>).
// No part names the catalog's path or key header; these are the ones the cloud stand-in serves.
using System.Text;
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices.Firmware;

public sealed class DesktopPrinterFirmwareCatalog(HttpClient httpClient, Uri updateRoot, Func<string?> catalogKey) : IPrinterFirmwareCatalog
{
    public async Task<FirmwareCatalogResult> CheckAsync(
        FirmwareInventory inventory,
        FirmwareFamily family,
        string serialNumber,
        string account,
        CancellationToken cancellationToken = default)
    {
        var body = FirmwareCatalogV2Json.Serialize(new FirmwareCatalogV2Request(
            family.ToString(),
            inventory.Device ?? string.Empty,
            string.Empty,
            serialNumber,
            account,
            inventory.UpdateProtocol,
            new FirmwareCatalogV2ChannelInventory(inventory.MotorHardware ?? string.Empty, inventory.MotorVersion ?? string.Empty),
            new FirmwareCatalogV2ChannelInventory(inventory.WifiHardware ?? string.Empty, inventory.WifiVersion ?? string.Empty)));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(updateRoot, "firmware/v2/catalog"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        if (catalogKey() is { Length: > 0 } key)
            request.Headers.TryAddWithoutValidation("X-Firmware-Catalog-Key", key);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return FirmwareCatalogV2Json.DeserializeHttpResult(
            (int)response.StatusCode,
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }
}
