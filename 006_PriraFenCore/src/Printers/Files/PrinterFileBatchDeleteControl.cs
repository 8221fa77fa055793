namespace PriraFen.Core.Printers.Files;

/// <summary>Thread-safe stop signal checked only between backend operations.</summary>
public sealed class PrinterFileBatchDeleteControl
{
    private int stopRequested;

    /// <summary>
    /// Reads as stopped only after RequestStop; the flag never returns to zero, so one control
    /// serves a single batch.
    /// </summary>
    public bool IsStopRequested => Volatile.Read(ref stopRequested) == 1;

    public void RequestStop() => Interlocked.Exchange(ref stopRequested, 1);
}
