namespace Brinelor.Desktop.Devices;

/// <summary>
/// Only Blocking findings stop the print.
/// </summary>
public enum PrintPreflightSeverity
{
    Information,
    Warning,
    Blocking
}
