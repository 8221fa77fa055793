/*
 * Holds the user's three viewport inversion choices as bit flags in one static integer and applies
 * them to rotation drags and wheel deltas. Configure builds the whole mask and publishes it with a
 * single volatile write. Each getter reads it with a volatile read, so a reader sees either the
 * full old set or the full new set.
 */
using Avalonia;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Applies user-chosen viewport navigation directions.
/// </summary>
internal static class DesktopViewportInputPolicy
{
    private const int HorizontalRotationFlag = 1;
    private const int VerticalRotationFlag = 1 << 1;
    private const int WheelZoomFlag = 1 << 2;

    private static int _flags;

    public static bool InvertHorizontalRotation => HasFlag(HorizontalRotationFlag);
    public static bool InvertVerticalRotation => HasFlag(VerticalRotationFlag);
    public static bool InvertWheelZoom => HasFlag(WheelZoomFlag);

    public static void Configure(bool invertHorizontalRotation, bool invertVerticalRotation, bool invertWheelZoom)
    {
        var flags = 0;
        if (invertHorizontalRotation)
        {
            flags |= HorizontalRotationFlag;
        }
        if (invertVerticalRotation)
        {
            flags |= VerticalRotationFlag;
        }
        if (invertWheelZoom)
        {
            flags |= WheelZoomFlag;
        }
        Volatile.Write(ref _flags, flags);
    }

    public static Vector ApplyRotationDirection(Vector delta)
    {
        // By default the horizontal delta passes through unchanged and Y is negated. For example,
        // a drag of (10, 5) becomes (10, -5) by default, and (-10, 5) with both inversions on.
        var horizontal = InvertHorizontalRotation ? -delta.X : delta.X;
        // Positive screen Y is downward, whereas model rotation Y is upward.
        var vertical = InvertVerticalRotation ? delta.Y : -delta.Y;
        return new Vector(horizontal, vertical);
    }

    public static double ApplyWheelDirection(double wheelDelta)
    {
        // When inverted, the wheel delta's sign is flipped, so the zoom direction reverses.
        return InvertWheelZoom ? -wheelDelta : wheelDelta;
    }

    private static bool HasFlag(int flag)
    {
        return (Volatile.Read(ref _flags) & flag) != 0;
    }
}
