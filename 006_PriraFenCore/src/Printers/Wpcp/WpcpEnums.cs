namespace PriraFen.Core.Printers.Wpcp;

/// <summary>
/// Whether a printer fault was handled in the app or is still open.
/// </summary>
public enum PrinterFaultResolutionState
{
  Unacknowledged = 0,
  HandledLocally = 1,
  StillUnresolved = 2,
}

public enum PrinterLegacyErrorRecordDisposition
{
  Fault = 0,
  Print = 1,
  Activity = 2,
  // A record that is not shown in the device log (011's cloud log reader skips it).
  Suppress = 3,
}
