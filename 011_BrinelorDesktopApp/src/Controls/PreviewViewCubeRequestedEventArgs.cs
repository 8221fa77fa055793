using System;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Event args for preview viewcube-requested.
/// </summary>
public sealed class PreviewViewCubeRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Carries the direction selected on the view cube for the handler to apply to the preview
    /// camera.
    /// </summary>
    public PreviewViewCubeRequestedEventArgs(PreviewViewDirection viewDirection)
    {
        ViewDirection = viewDirection;
    }

    /// <summary>
    /// Gets view direction.
    /// </summary>
    public PreviewViewDirection ViewDirection { get; }
}
