/*
 * Named opaque colors as Color4 values: each channel is a byte value divided by 255 (128 becomes
 * about 0.502), and Alpha is always 1.
 */
namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Colors gives named colors (the standard web color values) as <see cref="Color4"/>.
/// </summary>
public static class Colors
{
    public static readonly Color4 Black = new Color4(0f, 0f, 0f, 1f);
    public static readonly Color4 White = new Color4(1f, 1f, 1f, 1f);
    public static readonly Color4 Red = new Color4(1f, 0f, 0f, 1f);
    /// <summary>
    /// The green channel is 128/255, not 1, so this is darker than full-intensity green.
    /// </summary>
    public static readonly Color4 Green = new Color4(0f, 128f / 255f, 0f, 1f);
    public static readonly Color4 Blue = new Color4(0f, 0f, 1f, 1f);
    public static readonly Color4 Silver = new Color4(192f / 255f, 192f / 255f, 192f / 255f, 1f);
    public static readonly Color4 Gray = new Color4(128f / 255f, 128f / 255f, 128f / 255f, 1f);
    public static readonly Color4 LightGray = new Color4(211f / 255f, 211f / 255f, 211f / 255f, 1f);
    public static readonly Color4 DimGray = new Color4(105f / 255f, 105f / 255f, 105f / 255f, 1f);
}
