using System;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Provides details about a faulted preview frame callback.
/// </summary>
public sealed class PreviewFrameFailedEventArgs : EventArgs
{
    /// <summary>
    /// Source may be null. The error is kept as thrown and is not wrapped.
    /// </summary>
    public PreviewFrameFailedEventArgs(object? source, Exception error)
    {
        Source = source;
        Error = error;
    }

    /// <summary>Gets the control or adapter that faulted.</summary>
    public object? Source { get; }

    /// <summary>Gets the original frame-callback exception.</summary>
    public Exception Error { get; }
}
