/*
 * Holds one firmware channel's release details; Status defaults to Unknown and CurrentVersion to
 * an empty string when omitted.
 */
namespace PriraFen.Core.Printers.Firmware;

public sealed record FirmwareChannelRelease(
    FirmwareChannel Channel,
    bool UpdateAvailable,
    string Hardware,
    string LatestVersion,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    FirmwareCatalogChannelStatus Status = FirmwareCatalogChannelStatus.Unknown,
    string CurrentVersion = "");
