using Avalonia.Threading;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Whether a refined software pass was asked for from the foreground frame or hands back to it.</summary>
internal enum SoftwarePreviewRefinementSignal
{
    None,
    ToForeground,
    FromForeground,
}

public sealed partial class ModelWorkspacePreviewControl
{
    /// <summary>
    /// Raised when a published frame shows another snapshot, forced transparency or section than
    /// the frame before it.
    /// </summary>
    public event System.Action? ObjectGeometryChanged;

    /// <summary>
    /// After an unrefined frame, asks for the same frame once more at background priority: while
    /// nothing has changed and no drag runs, SubmitSoftwareFrame then turns the equal key into its
    /// refined form (edge pass). A newer frame in between makes the request moot.
    /// </summary>
    private void ScheduleRefinedSoftwareFrame(SoftwareFrameKey key)
    {
        Dispatcher.Post(() =>
        {
            if (Equals(_softwareFrameKey, key) && !_isDragging)
                RequestSoftwareRefresh();
        }, DispatcherPriority.Background);
    }
}
