// ReSharper disable once CheckNamespace
namespace PriraFen.Core.Printers.Firmware;

/// <summary>Describes one printer capability independently of channel action shape.</summary>
/// <param name="Supported">Whether the channel is supported by the resolved family.</param>
/// <param name="Transport">Vendor transport used by the channel, when supported.</param>
/// <param name="TriggerMode">Vendor trigger shape, when supported.</param>
/// <param name="Reason">Unsupported reason, when <paramref name="Supported" /> is false.</param>
public sealed record FirmwareChannelCapability(
    bool Supported,
    FirmwareUpdateTransport Transport,
    FirmwareTriggerMode TriggerMode,
    FirmwareCapabilityReason Reason);

/// <summary>Pairs independent motor and Wi-Fi firmware channel capabilities.</summary>
/// <param name="Motor">Motor firmware capability.</param>
/// <param name="Wifi">Wi-Fi firmware capability.</param>
public sealed record FirmwareCapabilityProfile(
    FirmwareChannelCapability Motor,
    FirmwareChannelCapability Wifi);
