/*
 * Immutable snapshot of one device status read, stamped with its observation time.
 */
namespace PriraFen.Core.Printers.Calibration;

public sealed record CalibrationDeviceObservation(
    string DeviceId,
    DateTimeOffset ObservedAt,
    bool IsBusy,
    bool IsReady);
