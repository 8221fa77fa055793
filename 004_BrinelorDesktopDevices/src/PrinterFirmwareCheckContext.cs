/*
 * Immutable record holding one device's firmware check state, with helpers that pick the release
 * and capability for a channel.
 */
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices
{
    public sealed record PrinterFirmwareCheckContext(
        long SessionGeneration,
        string DeviceId,
        FirmwareConnectionMode ConnectionMode,
        FirmwareInventory? Inventory,
        FirmwareFamily Family,
        FirmwareCatalogStatus CatalogStatus,
        FirmwareRelease? Release,
        FirmwareCapabilityProfile Capability,
        string? Error
    )
    {
        public FirmwareChannelRelease? GetRelease(FirmwareChannel channel)
        {
            // Yields null when no release is attached.
            return Release?.GetChannel(channel);
        }
        public FirmwareChannelCapability GetCapability(FirmwareChannel channel)
        {
            // Only Motor maps to the motor capability; any other channel gets the Wifi capability.
            return channel != FirmwareChannel.Motor ? Capability.Wifi : Capability.Motor;
        }
    }
}
