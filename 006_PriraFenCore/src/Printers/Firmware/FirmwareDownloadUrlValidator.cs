// ReSharper disable once CheckNamespace
namespace PriraFen.Core.Printers.Firmware;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>Validates firmware URLs before they are sent to a printer.</summary>
public static class FirmwareDownloadUrlValidator
{
    private const int PrinterUrlBufferLength = 100;

    /// <summary>
    ///     Validates the firmware-service-provided URL through the legacy Tina Wi-Fi 3.2.3 bootstrap path.
    /// </summary>
    /// <param name="url">Firmware URL.</param>
    /// <param name="inventory">Authenticated printer inventory.</param>
    /// <param name="release">Selected firmware release.</param>
    /// <param name="overseas">Whether the caller selected the configured overseas endpoint.</param>
    /// <returns><c>true</c> only for the exact volatile bootstrap exception shape.</returns>
    public static bool IsValidLegacyBootstrap(
        string url,
        FirmwareInventory inventory,
        FirmwareChannelRelease release,
        bool overseas = false)
    {
        // The exception covers only a Wi-Fi release of exactly 3.3.1 offered to a module on
        // exactly 3.2.3 using protocol 0 or 1.
        if (release is not { Channel: FirmwareChannel.Wifi, LatestVersion: "3.3.1" })
            return false;

        if (inventory.WifiVersion != "3.2.3" || inventory.UpdateProtocol is not (0 or 1))
            return false;

        if (!string.Equals(release.Hardware, inventory.WifiHardware, StringComparison.OrdinalIgnoreCase)
            || !(inventory.MotorHardware.Equals("25WDV1", StringComparison.OrdinalIgnoreCase)
                 || inventory.MotorHardware.Equals("25ETV1", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The region decides both the host and the Wi-Fi hardware suffix: the domestic host pairs
        // with "_CN" hardware, the overseas host with none.
        var host = overseas ? "firmware.updates.example" : "fmupdate.weedo3d.cn";
        var regionSuffix = overseas ? string.Empty : "_CN";
        var isMatchingTinaDevice =
            inventory.Device.Equals("TINA2S", StringComparison.OrdinalIgnoreCase)
                && inventory.WifiHardware.Equals($"25SWIFI{regionSuffix}", StringComparison.OrdinalIgnoreCase)
            || inventory.Device.Equals("TINA2Plus", StringComparison.OrdinalIgnoreCase)
                && inventory.WifiHardware.Equals($"25PlUSWIFI{regionSuffix}", StringComparison.OrdinalIgnoreCase);

        // The UTF-8 byte count must stay under 100, the printer's URL buffer length; a 99-byte URL
        // passes, a 100-byte one fails.
        if (!isMatchingTinaDevice || string.IsNullOrWhiteSpace(url)
            || System.Text.Encoding.UTF8.GetByteCount(url) >= PrinterUrlBufferLength
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Plain HTTP is allowed only here, so everything else is pinned: exact host, default port,
        // no user info, query or fragment, and a path of the form /b/<name>.<name>/wifi.efx.
        return uri.Scheme == Uri.UriSchemeHttp
               && uri.IdnHost == host
               && uri.IsDefaultPort
               && string.IsNullOrEmpty(uri.UserInfo)
               && string.IsNullOrEmpty(uri.Query)
               && string.IsNullOrEmpty(uri.Fragment)
               && Regex.IsMatch(uri.AbsolutePath, @"\A/b/[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+/wifi\.efx\z");
    }

    /// <summary>Validates a printer firmware URL against the trusted download allowlist.</summary>
    /// <param name="url">Firmware URL.</param>
    /// <param name="overseas">Whether overseas printer mode is selected.</param>
    /// <returns><c>true</c> when the URL is permitted.</returns>
    public static bool IsValid(string url, bool overseas = false) =>
        !string.IsNullOrWhiteSpace(url)
        && System.Text.Encoding.UTF8.GetByteCount(url) < PrinterUrlBufferLength
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && string.IsNullOrEmpty(uri.UserInfo)
        && (TrustedHosts.Contains(uri.IdnHost)
            || overseas && uri.IdnHost == "firmware.updates.example");

    /// <summary>
    /// The comparer is case-insensitive, though IdnHost from Uri is normally lowercase already.
    /// </summary>
    private static readonly HashSet<string> TrustedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "fmupdate.weedo3d.cn",
        "fw.weedo3d.net",
    };

}
