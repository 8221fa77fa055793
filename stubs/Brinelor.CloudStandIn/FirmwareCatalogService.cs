// STAND-IN: not the product's printer firmware catalog. It answers the call part 004's
// DesktopPrinterFirmwareCatalog makes (under the update service root, BRINELOR_UPDATE_ROOT):
//   POST firmware/v2/catalog  {firmwareFamily, device, region, serial, userId, updateProtocol,
//        motor: {hardware, version}, wifi: {hardware, version}}
//     -> {releaseId, releaseSequence, firmwareFamily, device, region, minimumUpdateProtocol,
//         protocolCompatible, allowRemoteAutomatic, allowLegacyRemoteStaging, updateOrder,
//         motor: {hardware, currentVersion, latestVersion, updateAvailable, downloadUrl, sha256,
//         releaseNotes, status}, wifi: {...}}, or 404 {error} for a family with no images
//   GET  firmware/v2/files/{family}/{file}  the images the answers link to
// Content is read on each call from <DataDirectory>/firmware/<firmwareFamily>/: the images
// motor-<version>.bin and wifi-<version>.bin (the highest version of a channel is its latest; its
// SHA-256 is computed from the file) with optional release notes beside them (<image>.txt). A
// channel is up to date when the printer's version is the latest, has an update when it is lower,
// and is of unknown version when the printer's version is not a version number.
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.CloudStandIn;

public sealed class FirmwareCatalogService(string dataDirectory)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root = Path.Combine(dataDirectory, "firmware");

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/firmware/v2/catalog", async (HttpRequest request) =>
        {
            var query = await JsonSerializer.DeserializeAsync<CatalogRequest>(request.Body, Json);
            var family = query?.FirmwareFamily ?? "";
            var folder = Path.Combine(_root, family);
            if (query is null || family.Length == 0 || family.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || family.Contains("..")
                || !Directory.Exists(folder) || Directory.GetFiles(folder, "*.bin").Length == 0)
                return Results.Json(new { error = "firmware_release_not_found" }, statusCode: 404);
            var link = $"{request.Scheme}://{request.Host}/firmware/v2/files/{Uri.EscapeDataString(family)}/";
            var motor = Channel(folder, "motor", query.Motor, link);
            var wifi = Channel(folder, "wifi", query.Wifi, link);
            return Results.Json(new
            {
                releaseId = $"{family}-{motor.latestVersion}-{wifi.latestVersion}",
                releaseSequence = Directory.GetFiles(folder, "*.bin").Length,
                firmwareFamily = family,
                device = query.Device ?? "",
                region = query.Region ?? "",
                minimumUpdateProtocol = 0,
                protocolCompatible = true,
                allowRemoteAutomatic = true,
                allowLegacyRemoteStaging = true,
                updateOrder = new[] { "motor", "wifi" },
                motor,
                wifi
            }, Json);
        });
        app.MapGet("/firmware/v2/files/{family}/{file}", (string family, string file) =>
        {
            var path = Path.GetFullPath(Path.Combine(_root, family, file));
            return path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && path.EndsWith(".bin", StringComparison.Ordinal) && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound();
        });
    }

    private static ChannelAnswer Channel(string folder, string channel, ChannelInventory? installed, string link)
    {
        var latest = Directory.GetFiles(folder, channel + "-*.bin")
            .Select(file => (File: file, Version: Version.TryParse(Path.GetFileNameWithoutExtension(file)[(channel.Length + 1)..], out var version) ? version : null))
            .Where(image => image.Version is not null)
            .OrderByDescending(image => image.Version)
            .FirstOrDefault();
        var current = installed?.Version ?? "";
        if (latest.File is null)
            return new(installed?.Hardware ?? "", current, "", false, null, "", "", "NotAvailable");
        using var image = File.OpenRead(latest.File);
        var notes = latest.File + ".txt";
        var status = !Version.TryParse(current, out var version) ? "UnknownVersion" : version < latest.Version ? "UpdateAvailable" : "UpToDate";
        return new(
            installed?.Hardware ?? "",
            current,
            latest.Version!.ToString(),
            status == "UpdateAvailable",
            link + Uri.EscapeDataString(Path.GetFileName(latest.File)),
            Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant(),
            File.Exists(notes) ? File.ReadAllText(notes) : "",
            status);
    }

    private sealed record ChannelInventory(string? Hardware, string? Version);

    private sealed record CatalogRequest(string? FirmwareFamily, string? Device, string? Region, ChannelInventory? Motor, ChannelInventory? Wifi);

    private sealed record ChannelAnswer(string hardware, string currentVersion, string latestVersion, bool updateAvailable,
        string? downloadUrl, string sha256, string releaseNotes, string status);
}
