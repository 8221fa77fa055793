/*
 * Keeps Windows from automatic sleep for as long as the lease is alive. It does this by parking a
 * dedicated background thread that holds an execution-state request until Dispose signals it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.App.Services;

/// <summary>Owns one Windows thread execution-state assertion for a USB print.</summary>
internal sealed class UsbPrintPowerLease : IDisposable
{
    private const uint EsContinuous = 0x80000000U;
    private const uint EsSystemRequired = 0x00000001U;
    /// <summary>
    /// Stays null on other platforms, where construction does nothing and Dispose only sets and
    /// disposes the event.
    /// </summary>
    private readonly Thread? _thread;
    private readonly ManualResetEventSlim _release;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public UsbPrintPowerLease()
    {
        _release = new ManualResetEventSlim();
        if (!OperatingSystem.IsWindows()) return;
        using var ready = new ManualResetEventSlim();
        var acquired = false;
        _thread = new Thread(() =>
        {
            // The request is made, and later cleared, on the worker thread itself. A zero return
            // means it failed.
            acquired = SetThreadExecutionState(EsContinuous | EsSystemRequired) != 0;
            ready.Set();
            if (!acquired) return;
            try { _release.Wait(); }
            finally { SetThreadExecutionState(EsContinuous); }
        })
        { IsBackground = true, Name = "USB print power lease" };
        _thread.Start();
        // Blocks until the worker has reported, so acquired is read only after it has been set.
        ready.Wait();
        if (!acquired)
            throw new Win32Exception("Unable to protect USB printing from automatic sleep.");
    }

    public void Dispose()
    {
        // Wakes the worker so its finally block clears the request, then joins before disposing
        // the event the worker waits on.
        _release.Set();
        _thread?.Join();
        _release.Dispose();
    }
}
