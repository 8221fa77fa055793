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
}
