/*
 * Records a firmware update's state, with optional progress, error and raw JSON.
 */
namespace Brinelor.Desktop.Devices;

public sealed record PrinterFirmwareUpdateSnapshot(
    string State,
    double? ProgressPercent,
    string? Error,
    string? PayloadJson);
