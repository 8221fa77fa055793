namespace PriraFen.Core.Layout;

/// Window size and display rotation seen by the video player.
/// Decides whether the window is tablet-sized, whether a later measurement
/// shrank it, and whether a given rotation quarter shows it in landscape.
public readonly record struct VideoRotationWindow(
    double Width, double Height, int Rotation)
{
    /// <summary>
    /// The shorter side decides, so a 600-unit window counts as tablet in either orientation.
    /// </summary>
    public bool IsTablet => Valid(Width, Height) &&
        Math.Min(Width, Height) >= 600;

    /// <summary>
    /// A window counts as shrunk when either side drops below 80% of the stored one. From 1000x600,
    /// 1000x470 counts, and 1000x480 does not.
    /// </summary>
    public bool IsReduced(double width, double height) => Valid(Width, Height) &&
        Valid(width, height) && (Math.Min(width, height) <
            Math.Min(Width, Height) * 0.8 ||
            Math.Max(width, height) <
            Math.Max(Width, Height) * 0.8);

    /// <summary>
    /// An odd quarter-turn difference from the stored rotation swaps width and height. A square
    /// window is never landscape at an even difference.
    /// </summary>
    public bool IsLandscapeAtRotation(int rotation) =>
        (Width > Height) ^ (((rotation - Rotation) & 1) != 0);

    private static bool Valid(double width, double height) =>
        double.IsFinite(width) && double.IsFinite(height) &&
        width > 0 && height > 0;
}
