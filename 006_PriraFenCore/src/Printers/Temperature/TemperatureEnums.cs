/*
 * Temperature types: where capability data comes from, a command's result (which may be accepted
 * yet unconfirmed), and the target heater: two tools or the bed.
 */
namespace PriraFen.Core.Printers.Temperature;

public enum TemperatureCapabilitySource
{
  Unknown = 0,
  LegacyProfile = 1,
  VerifiedFirmware = 2,
}

public enum TemperatureCommandStatus
{
  Confirmed = 0,
  AcceptedUnconfirmed = 1,
  Unsupported = 2,
  OutOfRange = 3,
  Offline = 4,
  TransportFailed = 5,
  Rejected = 6,
  TimedOut = 7,
  Canceled = 8,
}

public enum TemperatureTargetKind
{
  Tool0 = 0,
  Tool1 = 1,
  Bed = 2,
}
