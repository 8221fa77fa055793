/*
 * Identifies a device to calibrate; firmware capability is optional and defaults to null.
 */
namespace PriraFen.Core.Printers.Calibration;
public sealed record CalibrationDeviceTarget(string DeviceId,CalibrationPrinterModel Model,CalibrationConnectionKind Connection,CalibrationFirmwareCapability? FirmwareCapability=null);
