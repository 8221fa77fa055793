/*
 * Builds display messages for printer firmware checks and updates from channel choices, check
 * context, update snapshots, error code strings and exceptions. The catalog and monitor messages
 * pass their error strings through Error, so unknown codes are handled in one place. Each mapping
 * ends with a fallback key, so no input leaves a message empty.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.App.ViewModels;

internal static class PrinterFirmwarePresentation
{
    /// <summary>
    /// Any channel other than Motor is labelled as Wi-Fi firmware.
    /// </summary>
    internal static DesktopDisplayMessage Channel(FirmwareChannel channel)
    {
        return DesktopDisplayMessage.Resource(channel == FirmwareChannel.Motor
            ? "Device.MotionFirmware"
            : "Device.WifiFirmware");
    }

    internal static DesktopDisplayMessage ChannelSummary(
        PrinterFirmwareCheckContext context,
        FirmwareChannel channel)
    {
        // Version and hardware come from the same channel's inventory fields. Any non-Motor
        // channel reads the Wifi fields.
        var currentVersion = channel == FirmwareChannel.Motor
            ? context.Inventory.MotorVersion
            : context.Inventory.WifiVersion;
        var hardware = channel == FirmwareChannel.Motor
            ? context.Inventory.MotorHardware
            : context.Inventory.WifiHardware;
        var release = context.GetRelease(channel);
        // There are three outcomes. No release gives NoRelease with the current version and
        // hardware. A release with UpdateAvailable gives a message that also carries
        // LatestVersion. Any other release gives UpToDate.
        return release is null
            ? DesktopDisplayMessage.Resource(
                "Device.Firmware.Runtime.Channel.NoRelease",
                DesktopDisplayMessage.Raw(currentVersion),
                DesktopDisplayMessage.Raw(hardware))
            : release.UpdateAvailable
                ? DesktopDisplayMessage.Resource(
                    "Device.Firmware.Runtime.Channel.UpdateAvailable",
                    DesktopDisplayMessage.Raw(currentVersion),
                    DesktopDisplayMessage.Raw(release.LatestVersion),
                    DesktopDisplayMessage.Raw(hardware))
                : DesktopDisplayMessage.Resource(
                    "Device.Firmware.Runtime.Channel.UpToDate",
                    DesktopDisplayMessage.Raw(currentVersion),
                    DesktopDisplayMessage.Raw(hardware));
    }

    internal static DesktopDisplayMessage CatalogStatus(PrinterFirmwareCheckContext context)
    {
        // Statuses not listed fall into Incomplete, which embeds the message for context.Error as
        // its argument.
        return context.CatalogStatus switch
        {
            FirmwareCatalogStatus.Available =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Catalog.Available"),
            FirmwareCatalogStatus.UpToDate =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Catalog.UpToDate"),
            FirmwareCatalogStatus.NotPublished =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Catalog.NotPublished"),
            FirmwareCatalogStatus.Incompatible =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Catalog.Incompatible"),
            FirmwareCatalogStatus.UnknownCurrentVersion =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Catalog.UnknownVersion"),
            _ => DesktopDisplayMessage.Resource(
                "Device.Firmware.Runtime.Catalog.Incomplete",
                Error(context.Error))
        };
    }

    internal static DesktopDisplayMessage Monitor(FirmwareUpdateSnapshot snapshot)
    {
        // Progress is clamped before display, so 120 shows as 100 and -5 as 0. States not listed
        // show the Reading text.
        return snapshot.State switch
        {
            FirmwareUpdateState.Accepted =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Monitor.Accepted"),
            FirmwareUpdateState.Downloading =>
                DesktopDisplayMessage.Resource(
                    "Device.Firmware.Runtime.Monitor.Downloading",
                    Math.Clamp(snapshot.Progress, 0, 100)),
            FirmwareUpdateState.Installing =>
                DesktopDisplayMessage.Resource(
                    "Device.Firmware.Runtime.Monitor.Installing",
                    Math.Clamp(snapshot.Progress, 0, 100)),
            FirmwareUpdateState.AwaitingReconnect =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Monitor.AwaitingReconnect"),
            FirmwareUpdateState.AwaitingPrinterConfirmation =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Monitor.AwaitingConfirmation"),
            FirmwareUpdateState.Completed =>
                DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Monitor.Completed"),
            FirmwareUpdateState.Failed =>
                DesktopDisplayMessage.Resource(
                    "Device.Firmware.Runtime.Monitor.Failed",
                    Error(snapshot.Error)),
            _ => DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Monitor.Reading")
        };
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is trimmed before matching, so " printer_busy
    /// " matches. Matching is case-sensitive, so "Printer_Busy" gives Unknown. Some pairs of codes
    /// share one key.
    /// </summary>
    internal static DesktopDisplayMessage Error(string? error)
    {
        var normalized = (error ?? string.Empty).Trim();
        var key = normalized switch
        {
            "catalog_not_configured" => "Device.Firmware.Runtime.Error.CatalogNotConfigured",
            "catalog_timeout" => "Device.Firmware.Runtime.Error.CatalogTimeout",
            "catalog_request_failed" or "catalog_unreachable" =>
                "Device.Firmware.Runtime.Error.CatalogUnavailable",
            "invalid_catalog_response" => "Device.Firmware.Runtime.Error.InvalidCatalog",
            "connection_changed" or "remote_connection_changed" =>
                "Device.Firmware.Runtime.Error.ConnectionChanged",
            "printer_busy" => "Device.Firmware.Runtime.Error.PrinterBusy",
            "printer_not_ready" => "Device.Firmware.Runtime.Error.PrinterNotReady",
            "update_in_progress" => "Device.Firmware.Runtime.Error.UpdateInProgress",
            "update_not_available" => "Device.Firmware.Runtime.Error.UpdateUnavailable",
            "protocol_incompatible" => "Device.Firmware.Runtime.Error.ProtocolIncompatible",
            "invalid_download_url" => "Device.Firmware.Runtime.Error.UnsafeDownload",
            "invalid_sha256" => "Device.Firmware.Runtime.Error.InvalidHash",
            "confirmation_pending" => "Device.Firmware.Runtime.Error.ConfirmationPending",
            _ => "Device.Firmware.Runtime.Error.Unknown"
        };
        // Only the default branch produces a key ending in ".Unknown". The warning is written only
        // for non-blank unrecognized codes, so null or blank input maps to Unknown silently. The
        // warning logs the untrimmed text.
        if (key.EndsWith(".Unknown", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(error))
        {
            System.Diagnostics.Trace.TraceWarning(
                $"Unknown printer firmware error code: {error}");
        }
        return DesktopDisplayMessage.Resource(key);
    }

    internal static DesktopDisplayMessage Failure(Exception exception)
    {
        // Every HttpRequestException counts as a network failure, whatever its status code.
        var key = exception is HttpRequestException or TimeoutException
            ? "Device.Firmware.Runtime.Failure.Network"
            : exception is InvalidDataException
                ? "Device.Firmware.Runtime.Failure.Data"
                : "Device.Firmware.Runtime.Failure.Local";
        return DesktopDisplayMessage.Resource(key);
    }
}
