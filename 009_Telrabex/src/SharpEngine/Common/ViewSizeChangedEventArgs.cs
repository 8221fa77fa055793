using System.Numerics;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Represents event args that are used in the View Size Changed event.
/// </summary>
public class ViewSizeChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the new size of the 3D viewport in device-independent pixels.
    /// </summary>
    public Vector2 ViewSize { get; private set; }

    /// <summary>
    /// Gets the new size of the 3D viewport in physical pixels.
    /// </summary>
    public IntSize ViewPixelSize { get; private set; }

    /// <summary>
    /// Initializes a new ViewSizeChangedEventArgs.
    /// </summary>
    /// <param name="viewSize">View size in device-independent pixels.</param>
    /// <param name="viewPixelSize">View size in physical pixels.</param>
    public ViewSizeChangedEventArgs(Vector2 viewSize, IntSize viewPixelSize)
    {
        ViewSize = viewSize;
        ViewPixelSize = viewPixelSize;
    }
}
