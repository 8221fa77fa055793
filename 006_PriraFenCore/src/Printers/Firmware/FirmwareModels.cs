/*
 * Immutable records that describe a firmware release split into motor and Wi-Fi channels, the
 * outcome of a catalog lookup, and one update request aimed at a single device and channel.
 */
namespace PriraFen.Core.Printers.Firmware;

public sealed record FirmwareRelease(
    string FirmwareFamily,
    string ReleaseId,
    int ReleaseSequence,
    int MinimumUpdateProtocol,
    bool ProtocolCompatible,
    bool AllowRemoteAutomatic,
    bool AllowLegacyRemoteStaging,
    IReadOnlyList<FirmwareChannel> UpdateOrder,
    FirmwareChannelRelease Motor,
    FirmwareChannelRelease Wifi,
    bool AllowTina2CWifiLocal = false)
{
    /// <summary>
    /// Returns Motor only for the Motor channel; every other value, including any undefined enum
    /// value, yields Wifi.
    /// </summary>
    public FirmwareChannelRelease GetChannel(FirmwareChannel channel) =>
        channel == FirmwareChannel.Motor ? Motor : Wifi;
}

public sealed record FirmwareCatalogResult(
    FirmwareCatalogStatus Status,
    FirmwareRelease? Release,
    string? ErrorCode)
{
    /// <summary>
    /// Both factories leave Release null, so callers should check Status before reading Release.
    /// </summary>
    public static FirmwareCatalogResult NotPublished(string errorCode) =>
        new(FirmwareCatalogStatus.NotPublished, null, errorCode);

    public static FirmwareCatalogResult Failed(string errorCode) =>
        new(FirmwareCatalogStatus.Error, null, errorCode);
}

/// <summary>
/// When omitted, SubmittedAtUtc is default(DateTimeOffset), which equals DateTimeOffset.MinValue,
/// and both baseline values are zero.
/// </summary>
public sealed record FirmwareUpdateRequest(
    string RequestId,
    string DeviceId,
    string ReleaseId,
    FirmwareFamily Family,
    FirmwareChannel Channel,
    int UpdateProtocol,
    FirmwareUpdateTransport Transport,
    FirmwareTriggerMode TriggerMode,
    string Url,
    string TargetVersion,
    string TargetHardware,
    string Sha256,
    DateTimeOffset SubmittedAtUtc = default,
    long BaselineFirmwareUpdatedAt = 0,
    long BaselineDownloadUpdatedAt = 0);
