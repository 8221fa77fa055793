namespace Brinelor.Desktop.Devices;

/// <summary>One USB print progress report: a stage name and the percent of lines sent.</summary>
public sealed record UsbPrintProgress(string Stage, double Percent);

/// <summary>
/// Lets the UI ask a running USB print to stop. The print loop checks the flag between lines.
/// </summary>
public sealed class UsbPrintControl
{
    private int _stopRequested;

    public bool IsStopRequested => Volatile.Read(ref _stopRequested) != 0;

    public void RequestStop() => Interlocked.Exchange(ref _stopRequested, 1);
}
