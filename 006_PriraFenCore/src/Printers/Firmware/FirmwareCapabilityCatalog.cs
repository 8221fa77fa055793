/*
 * Decides which firmware update paths each printer channel may use, and converts catalog requests
 * and responses to and from JSON. GetProfile dispatches on firmware family to a per-family
 * builder, and each builder returns a profile whose first argument is the motor channel and second
 * the wifi channel. On the catalog side, DeserializeHttpResult screens the HTTP status first and
 * only then hands the body to DeserializeResult. DeserializeResult validates the required fields,
 * maps the release and derives one overall status from both channels. A single shared Options
 * instance is used for both serializing and deserializing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraFen.Core.Printers.Firmware;

public static class FirmwareCapabilityCatalog
{
    /// <summary>
    /// Shared by both channels of any family the switch does not list, with reason
    /// UnsupportedDevice and no transport.
    /// </summary>
    private static readonly FirmwareChannelCapability Unsupported = new(
        Supported: false,
        Transport: FirmwareUpdateTransport.None,
        TriggerMode: FirmwareTriggerMode.None,
        Reason: FirmwareCapabilityReason.UnsupportedDevice);

    /// <summary>
    /// updateProtocol is ignored for the legacy family, and allowTina2CWifiLocal is consulted only
    /// for Tina2C.
    /// </summary>
    public static FirmwareCapabilityProfile GetProfile(
        FirmwareFamily family,
        FirmwareConnectionMode connectionMode,
        int updateProtocol,
        bool allowTina2CWifiLocal)
    {
        return family switch
        {
            FirmwareFamily.Tina2025Legacy => LegacyProfile(connectionMode),
            FirmwareFamily.PlusV4 => PlusV4Profile(connectionMode, updateProtocol),
            FirmwareFamily.Tina2C => Tina2CProfile(connectionMode, updateProtocol, allowTina2CWifiLocal),
            _ => new FirmwareCapabilityProfile(Unsupported, Unsupported)
        };
    }

    /// <summary>
    /// Both channels always receive the same capability: Local mode is automatic over local REST,
    /// and any other mode uses cloud file staging that waits for manual confirmation.
    /// </summary>
    private static FirmwareCapabilityProfile LegacyProfile(FirmwareConnectionMode mode)
    {
        var capability = mode == FirmwareConnectionMode.Local
            ? Automatic(FirmwareUpdateTransport.LocalRest)
            : new FirmwareChannelCapability(
                Supported: true,
                Transport: FirmwareUpdateTransport.CloudFileStaging,
                TriggerMode: FirmwareTriggerMode.StagedManualConfirmation,
                Reason: FirmwareCapabilityReason.None);

        return new FirmwareCapabilityProfile(capability, capability);
    }

    private static FirmwareCapabilityProfile PlusV4Profile(FirmwareConnectionMode mode, int updateProtocol)
    {
        // Local mode is disabled for PlusV4 whatever the protocol number, so this check must stay
        // ahead of the protocol test.
        if (mode == FirmwareConnectionMode.Local)
        {
            var disabled = Disabled(FirmwareCapabilityReason.ServerPolicyRequired);
            return new FirmwareCapabilityProfile(disabled, disabled);
        }

        // Non-local with protocol 2 or higher is automatic over cloud RPC; for example protocol 1
        // in cloud mode falls through and disables both channels with LocalBootstrapRequired.
        if (updateProtocol >= 2)
        {
            var capability = Automatic(FirmwareUpdateTransport.CloudFirmwareRpc);
            return new FirmwareCapabilityProfile(capability, capability);
        }

        var disabledSafeProtocol = Disabled(FirmwareCapabilityReason.LocalBootstrapRequired);
        return new FirmwareCapabilityProfile(disabledSafeProtocol, disabledSafeProtocol);
    }

    private static FirmwareCapabilityProfile Tina2CProfile(
        FirmwareConnectionMode mode,
        int updateProtocol,
        bool allowWifiLocal)
    {
        // A protocol of 2 or higher overrides allowWifiLocal entirely; only the transport changes
        // with the connection mode.
        if (updateProtocol >= 2)
        {
            var capability = Automatic(
                mode == FirmwareConnectionMode.Local
                    ? FirmwareUpdateTransport.LocalFirmwareRpc
                    : FirmwareUpdateTransport.CloudFirmwareRpc);
            return new FirmwareCapabilityProfile(capability, capability);
        }

        // Below protocol 2 the motor channel is always disabled, while wifi is automatic over
        // local REST only when the mode is Local and the flag is true. Local without the flag
        // gives WifiLocalDisabled, and any non-local mode gives CloudPolicyRequired.
        var motor = Disabled(FirmwareCapabilityReason.SafeProtocolRequired);
        var wifi = mode == FirmwareConnectionMode.Local && allowWifiLocal
            ? Automatic(FirmwareUpdateTransport.LocalRest)
            : Disabled(mode == FirmwareConnectionMode.Local
                ? FirmwareCapabilityReason.WifiLocalDisabled
                : FirmwareCapabilityReason.CloudPolicyRequired);
        return new FirmwareCapabilityProfile(motor, wifi);
    }

    /// <summary>
    /// Enabled channel with no blocking reason; only the transport varies.
    /// </summary>
    private static FirmwareChannelCapability Automatic(FirmwareUpdateTransport transport)
    {
        return new FirmwareChannelCapability(
            Supported: true,
            Transport: transport,
            TriggerMode: FirmwareTriggerMode.Automatic,
            Reason: FirmwareCapabilityReason.None);
    }

    /// <summary>
    /// Disabled channel carrying the reason the caller should report; transport and trigger are
    /// always None.
    /// </summary>
    private static FirmwareChannelCapability Disabled(FirmwareCapabilityReason reason)
    {
        return new FirmwareChannelCapability(
            Supported: false,
            Transport: FirmwareUpdateTransport.None,
            TriggerMode: FirmwareTriggerMode.None,
            Reason: reason);
    }
}

public sealed record FirmwareCatalogV2ChannelInventory(
    [property: JsonPropertyName("hardware")] string Hardware,
    [property: JsonPropertyName("version")] string Version);

public sealed record FirmwareCatalogV2Request(
    [property: JsonPropertyName("firmwareFamily")] string FirmwareFamily,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("serial")] string Serial,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("updateProtocol")] int UpdateProtocol,
    [property: JsonPropertyName("motor")] FirmwareCatalogV2ChannelInventory Motor,
    [property: JsonPropertyName("wifi")] FirmwareCatalogV2ChannelInventory Wifi)
{
    /// <summary>
    /// WhenWritingDefault drops this property from the request JSON when it is false, so it is sent
    /// only when set to true.
    /// </summary>
    [JsonPropertyName("allowLegacyHttpDownload")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AllowLegacyHttpDownload { get; init; }
}

/// <summary>
/// Non-nullable strings default to empty, so a field missing from the JSON deserializes as an empty
/// string rather than null.
/// </summary>
public sealed class FirmwareCatalogV2ChannelResponse
{
    [JsonPropertyName("hardware")]
    public string Hardware { get; init; } = string.Empty;

    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; init; } = string.Empty;

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; init; } = string.Empty;

    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; init; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; init; }

    [JsonPropertyName("status")]
    public FirmwareCatalogChannelStatus Status { get; init; }
}

public sealed class FirmwareCatalogV2Response
{
    [JsonPropertyName("releaseId")]
    public string? ReleaseId { get; init; }

    [JsonPropertyName("releaseSequence")]
    public int ReleaseSequence { get; init; }

    [JsonPropertyName("firmwareFamily")]
    public string FirmwareFamily { get; init; } = string.Empty;

    [JsonPropertyName("device")]
    public string Device { get; init; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; init; } = string.Empty;

    [JsonPropertyName("minimumUpdateProtocol")]
    public int MinimumUpdateProtocol { get; init; }

    [JsonPropertyName("protocolCompatible")]
    public bool ProtocolCompatible { get; init; }

    [JsonPropertyName("allowRemoteAutomatic")]
    public bool AllowRemoteAutomatic { get; init; }

    [JsonPropertyName("allowLegacyRemoteStaging")]
    public bool AllowLegacyRemoteStaging { get; init; }

    [JsonPropertyName("allowTina2CWifiLocal")]
    public bool AllowTina2CWifiLocal { get; init; }

    /// <summary>
    /// Defaults to empty when the field is absent, which makes ParseUpdateOrder fall back to its
    /// default order.
    /// </summary>
    [JsonPropertyName("updateOrder")]
    public IReadOnlyList<string> UpdateOrder { get; init; } = Array.Empty<string>();

    [JsonPropertyName("motor")]
    public FirmwareCatalogV2ChannelResponse? Motor { get; init; }

    [JsonPropertyName("wifi")]
    public FirmwareCatalogV2ChannelResponse? Wifi { get; init; }
}

public static class FirmwareCatalogV2Json
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reading. Null properties are
    /// omitted when writing, and the string enum converter applies in both directions, so channel
    /// status values are read and written as names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(FirmwareCatalogV2Request request)
    {
        return JsonSerializer.Serialize(request, Options);
    }

    /// <summary>
    /// Throws JsonException when the JSON is the literal null or lacks required fields;
    /// DeserializeHttpResult turns that into a failed result.
    /// </summary>
    public static FirmwareCatalogResult DeserializeResult(string json)
    {
        var response = JsonSerializer.Deserialize<FirmwareCatalogV2Response>(json, Options) ??
            throw new JsonException("Firmware catalog response is empty.");

        // Rejecting a blank family or a missing channel here is what lets MapRelease use the
        // null-forgiving operator on Motor and Wifi.
        if (string.IsNullOrWhiteSpace(response.FirmwareFamily) ||
            response.Motor is null ||
            response.Wifi is null)
        {
            throw new JsonException("Firmware catalog response is missing required fields.");
        }

        var release = MapRelease(response);
        return new FirmwareCatalogResult(DeriveStatus(response), release, string.Empty);
    }

    public static FirmwareCatalogResult DeserializeHttpResult(int statusCode, string body)
    {
        // A 404 is checked before the general range test so that it yields NotPublished rather
        // than Failed.
        if (statusCode == 404)
        {
            try
            {
                var notFound = JsonSerializer.Deserialize<CatalogErrorResponse>(body, Options);
                // A body that is null, or that lacks a usable error, falls back to the default
                // code, and a malformed body does the same in the catch.
                return FirmwareCatalogResult.NotPublished(
                    string.IsNullOrWhiteSpace(notFound?.Error) ? "firmware_release_not_found" : notFound.Error);
            }
            catch (JsonException)
            {
                return FirmwareCatalogResult.NotPublished("firmware_release_not_found");
            }
        }

        // Every status outside 200–299, including redirects, becomes a failure code; for example
        // 503 gives "http_503".
        if (statusCode < 200 || statusCode >= 300)
        {
            return FirmwareCatalogResult.Failed($"http_{statusCode}");
        }

        // Only JsonException is converted to "invalid_catalog_json"; any other exception
        // propagates to the caller.
        try
        {
            return DeserializeResult(body);
        }
        catch (JsonException)
        {
            return FirmwareCatalogResult.Failed("invalid_catalog_json");
        }
    }

    /// <summary>
    /// The family is trimmed before use. When ReleaseId is blank, an id is built from family and
    /// sequence: family "PlusV4" with sequence 7 gives "PlusV4-7".
    /// </summary>
    private static FirmwareRelease MapRelease(FirmwareCatalogV2Response response)
    {
        var family = response.FirmwareFamily.Trim();
        var releaseId = string.IsNullOrWhiteSpace(response.ReleaseId)
            ? $"{family}-{response.ReleaseSequence}"
            : response.ReleaseId.Trim();

        return new FirmwareRelease(
            FirmwareFamily: family,
            ReleaseId: releaseId,
            ReleaseSequence: response.ReleaseSequence,
            MinimumUpdateProtocol: response.MinimumUpdateProtocol,
            ProtocolCompatible: response.ProtocolCompatible,
            AllowRemoteAutomatic: response.AllowRemoteAutomatic,
            AllowLegacyRemoteStaging: response.AllowLegacyRemoteStaging,
            UpdateOrder: ParseUpdateOrder(response.UpdateOrder),
            Motor: MapChannel(FirmwareChannel.Motor, response.Motor!),
            Wifi: MapChannel(FirmwareChannel.Wifi, response.Wifi!),
            AllowTina2CWifiLocal: response.AllowTina2CWifiLocal);
    }

    private static FirmwareChannelRelease MapChannel(
        FirmwareChannel channel,
        FirmwareCatalogV2ChannelResponse response)
    {
        return new FirmwareChannelRelease(
            Channel: channel,
            UpdateAvailable: response.UpdateAvailable,
            Hardware: response.Hardware,
            LatestVersion: response.LatestVersion,
            DownloadUrl: response.DownloadUrl,
            Sha256: response.Sha256,
            ReleaseNotes: response.ReleaseNotes,
            Status: response.Status,
            CurrentVersion: response.CurrentVersion);
    }

    /// <summary>
    /// Checks run in a fixed precedence: incompatible protocol, then any update available, then any
    /// unknown version, then both channels not available, then up to date. For example, motor
    /// UpdateAvailable with wifi UnknownVersion gives Available, because the availability check
    /// comes first.
    /// </summary>
    private static FirmwareCatalogStatus DeriveStatus(FirmwareCatalogV2Response response)
    {
        var motor = response.Motor ?? throw new JsonException("Firmware catalog response is missing motor channel.");
        var wifi = response.Wifi ?? throw new JsonException("Firmware catalog response is missing wifi channel.");

        if (!response.ProtocolCompatible)
        {
            return FirmwareCatalogStatus.Incompatible;
        }

        if (motor.UpdateAvailable || wifi.UpdateAvailable)
        {
            return FirmwareCatalogStatus.Available;
        }

        if (motor.Status == FirmwareCatalogChannelStatus.UnknownVersion ||
            wifi.Status == FirmwareCatalogChannelStatus.UnknownVersion)
        {
            return FirmwareCatalogStatus.UnknownCurrentVersion;
        }

        // Both channels must be NotAvailable; if only one is, the result is UpToDate.
        if (motor.Status == FirmwareCatalogChannelStatus.NotAvailable &&
            wifi.Status == FirmwareCatalogChannelStatus.NotAvailable)
        {
            return FirmwareCatalogStatus.NotPublished;
        }

        return FirmwareCatalogStatus.UpToDate;
    }

    /// <summary>
    /// Matching ignores case: "motor" and "core" both map to Motor and "wifi" maps to Wifi.
    /// Unrecognised entries are skipped and duplicates are kept. For example ["WiFi","core"] gives
    /// Wifi then Motor, while ["x"] or an empty list gives the default Motor then Wifi.
    /// </summary>
    private static IReadOnlyList<FirmwareChannel> ParseUpdateOrder(IEnumerable<string> values)
    {
        var parsed = new List<FirmwareChannel>();
        foreach (var value in values)
        {
            if (string.Equals(value, "motor", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "core", StringComparison.OrdinalIgnoreCase))
            {
                parsed.Add(FirmwareChannel.Motor);
            }
            else if (string.Equals(value, "wifi", StringComparison.OrdinalIgnoreCase))
            {
                parsed.Add(FirmwareChannel.Wifi);
            }
        }

        return parsed.Count > 0
            ? parsed
            : new[] { FirmwareChannel.Motor, FirmwareChannel.Wifi };
    }

    /// <summary>
    /// Body shape read only for 404 responses; Error defaults to empty when absent, which triggers
    /// the fallback code.
    /// </summary>
    private sealed class CatalogErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; init; } = string.Empty;
    }
}
