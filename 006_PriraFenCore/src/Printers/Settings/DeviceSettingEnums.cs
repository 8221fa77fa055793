/*
 * Device setting kinds and reasons a setting may be unavailable; None, the zero value, means no
 * reason applies.
 */
namespace PriraFen.Core.Printers.Settings;

public enum DeviceSettingKind
{
  WorkLight = 0,
  QuietPrinting = 1,
  RunoutDetection = 2,
  PowerLossRecovery = 3,
  DeviceSound = 4,
  SmartTemperature = 5,
}

public enum DeviceSettingUnavailableReason
{
  None = 0,
  Unsupported = 1,
  LocalConnectionRequired = 2,
  RemoteControlUnsupported = 3,
  FirmwareUpgradeRequired = 4,
  TemporarilyUnavailable = 5,
  PrintingLocked = 6,
  EepromUnavailable = 7,
  BoardTemperatureSensorUnavailable = 8,
}
