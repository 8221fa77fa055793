namespace Brinelor.Desktop.Devices;

/// <summary>
/// Human-review decision attached to one preflight check. Only Blocking findings stop the print.
/// </summary>
public enum PrintPreflightSeverity
{
    Information,
    Warning,
    Blocking
}
