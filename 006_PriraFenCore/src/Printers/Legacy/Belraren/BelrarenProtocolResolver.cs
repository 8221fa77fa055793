/*
 * Chooses the Belraren transport protocol for a printer connection and checks whether later
 * discovery data still matches an earlier choice. USB always yields the RepRap serial protocol.
 * Wi-Fi prefers a compatible WPCP manifest, then an approved legacy adapter, and otherwise returns
 * an unlocked Unsupported selection. MatchesLockedSelection compares a stored selection with a
 * fresh discovery record by device id and IP address.
 */
namespace PriraFen.Core.Printers.Legacy.Belraren;

public static class BelrarenProtocolResolver
{
    public static BelrarenProtocolSelection ResolveUsb(string portName)
    {
        // Whitespace-only names are rejected too, and the name is trimmed afterwards, so " COM3 "
        // and "COM3" give the same selection.
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("USB port name is required.", nameof(portName));
        }

        // The trimmed port name goes where Locked puts the IP address, with an empty string in the
        // device-id position.
        return new BelrarenProtocolSelection(
            BelrarenProtocolKind.LegacyRepRapUsb,
            portName.Trim(),
            string.Empty,
            true,
            "usb_reprap_ascii_selected");
    }

    public static BelrarenProtocolSelection ResolveUserSelectedWifi(
        BelrarenDiscoveryRecord discovery,
        bool hasCompatibleWpcpManifest,
        BelrarenLegacyWifiKind approvedLegacyKind)
    {
        ArgumentNullException.ThrowIfNull(discovery);

        // A compatible manifest outranks approvedLegacyKind, which is then ignored.
        if (hasCompatibleWpcpManifest)
        {
            return Locked(BelrarenProtocolKind.WpcpV2, discovery, "compatible_wpcp_manifest_selected");
        }

        return approvedLegacyKind switch
        {
            BelrarenLegacyWifiKind.EspUdpTcp => Locked(
                BelrarenProtocolKind.LegacyEspUdpTcp,
                discovery,
                "wpcp_unavailable_approved_esp_legacy_selected"),
            BelrarenLegacyWifiKind.OctoLikeHttp => Locked(
                BelrarenProtocolKind.LegacyOctoLikeHttp,
                discovery,
                "wpcp_unavailable_approved_http_legacy_selected"),
            _ => new BelrarenProtocolSelection(
                BelrarenProtocolKind.Unsupported,
                discovery.IpAddress,
                discovery.DeviceId,
                false,
                "wpcp_unavailable_no_approved_legacy_adapter")
        };
    }

    public static bool MatchesCloudIdentity(BelrarenDiscoveryRecord discovery, string expectedDeviceSerial)
    {
        ArgumentNullException.ThrowIfNull(discovery);
        // Both sides are trimmed and compared case-insensitively, so " ab12 " matches "AB12". A
        // blank serial on either side never matches.
        return !string.IsNullOrWhiteSpace(expectedDeviceSerial)
            && !string.IsNullOrWhiteSpace(discovery.DeviceId)
            && string.Equals(discovery.DeviceId.Trim(), expectedDeviceSerial.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesLockedSelection(BelrarenProtocolSelection selection, BelrarenDiscoveryRecord discovery)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(discovery);
        // USB selections never match, even when locked. Unlike MatchesCloudIdentity, the id and
        // endpoint are compared without trimming.
        return selection.IsLocked
            && selection.Protocol != BelrarenProtocolKind.LegacyRepRapUsb
            && string.Equals(selection.DeviceId, discovery.DeviceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(selection.Endpoint, discovery.IpAddress, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binds the selection to the discovery record's IP address and device id, the two values
    /// MatchesLockedSelection later compares.
    /// </summary>
    private static BelrarenProtocolSelection Locked(
        BelrarenProtocolKind protocol,
        BelrarenDiscoveryRecord discovery,
        string reason)
    {
        return new BelrarenProtocolSelection(
            protocol,
            discovery.IpAddress,
            discovery.DeviceId,
            true,
            reason);
    }
}
