/*
 * Holds a printer's local-access settings: device id, privacy flag and optional access code.
 */
namespace Brinelor.Desktop.Devices;

public sealed record PrinterLocalAccessState(
    string? ThingsBoardDeviceId,
    bool IsPrivate,
    string? AccessCode);
