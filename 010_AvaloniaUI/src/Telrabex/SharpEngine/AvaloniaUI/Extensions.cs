using System;
using Avalonia;
using Avalonia.Media;

namespace Telrabex.SharpEngine.AvaloniaUI;

/// <summary>
/// Various Extension methods that convert between Telrabex.SharpEngine and Avalonia types.
/// Usually, you will write:
/// engineColor = avaloniaColor.ToColor4();
/// </summary>
public static class Extensions
{
    // 255 = 1 ==> 1/255 = 0.003921569f
    private const float AVALONIA_COLOR_TO_FLOAT = 1.0f / 255.0f;

    // 1/(255*255) = 0.0000153787
    private const float PREMULTIPLIED_COLOR_MULTIPLIER = 1.0f / (255.0f * 255.0f);

    /// <summary>
    /// Converts Avalonia's Color to engine's Color3 struct
    /// </summary>
    /// <param name="color">Avalonia's Color</param>
    /// <returns>Color3 structure</returns>
    public static Common.Color3 ToColor3(this Color color)
    {
        // Each 0..255 byte channel is scaled into 0..1, so 255 becomes 1.0 and 128 becomes about
        // 0.502.
        return new Common.Color3(color.R * AVALONIA_COLOR_TO_FLOAT,
                                 color.G * AVALONIA_COLOR_TO_FLOAT,
                                 color.B * AVALONIA_COLOR_TO_FLOAT);
    }

    /// <summary>
    /// Converts Avalonia's Color to engine's Color4 struct
    /// </summary>
    /// <param name="color">Avalonia's Color</param>
    /// <returns>Color4 structure</returns>
    public static Common.Color4 ToColor4(this Color color)
    {
        // Alpha is scaled the same way as the color channels, so 255 means fully opaque (1.0) and
        // 0 means fully transparent.
        return new Common.Color4(color.R * AVALONIA_COLOR_TO_FLOAT,
                                 color.G * AVALONIA_COLOR_TO_FLOAT,
                                 color.B * AVALONIA_COLOR_TO_FLOAT,
                                 color.A * AVALONIA_COLOR_TO_FLOAT);
    }

    /// <summary>
    /// Converts Avalonia's Color to engine's premultiplied Color4 struct.
    /// The output is equivalent to Color4 with:
    /// { Red = Red * Alpha, Green = Green * Alpha, Blue = Blue * Alpha, Alpha = alpha }
    /// </summary>
    /// <param name="color">Avalonia's Color</param>
    /// <returns>Color4 structure</returns>
    public static Common.Color4 ToPremultipliedColor4(this Color color)
    {
        // A fully opaque color has nothing to premultiply, so the plain conversion is reused and
        // returns the same values.
        if (color.A == 255)
            return color.ToColor4();

        var alpha = color.A * AVALONIA_COLOR_TO_FLOAT;
        // Both byte scalings are folded into one factor so each channel takes a single multiply.
        // For example, A=128 gives alpha of about 0.502 and a factor of about 0.00197, so R=255
        // becomes about 0.502.
        var multipliedAlpha  = alpha * AVALONIA_COLOR_TO_FLOAT;

        return new Common.Color4(
            color.R * multipliedAlpha,
            color.G * multipliedAlpha,
            color.B * multipliedAlpha,
            alpha);
    }

    /// <summary>
    /// Converts Avalonia's Color to engine's premultiplied Color3 struct.
    /// The output is equivalent to Color3 with:
    /// { Red = Red * Alpha, Green = Green * Alpha, Blue = Blue * Alpha }
    /// </summary>
    /// <param name="color">Avalonia's Color</param>
    /// <returns>Color3 structure</returns>
    public static Common.Color3 ToPremultipliedColor3(this Color color)
    {
        if (color.A == 255)
            return color.ToColor3();

        // This is the same single-factor trick without keeping alpha, since Color3 has no alpha
        // slot. A=0 gives black whatever the channels are.
        var multipliedAlpha = color.A * PREMULTIPLIED_COLOR_MULTIPLIER;

        return new Common.Color3(
            color.R * multipliedAlpha,
            color.G * multipliedAlpha,
            color.B * multipliedAlpha);
    }

    /// <summary>
    /// Converts Avalonia's Color to engine's premultiplied Color3 struct where only Red, Green and Blue values are premultiplied with the alpha value
    /// </summary>
    /// <param name="color">Avalonia's Color</param>
    /// <param name="alpha">Alpha multiplier for Red, Green and Blue values</param>
    /// <returns>Color3 structure</returns>
    public static Common.Color3 ToPremultipliedColor3(this Color color, float alpha)
    {
        // Any alpha at or above 1 is treated as opaque. Values below 0 are not clamped here, so a
        // negative alpha yields negative channels.
        if (alpha >= 1f)
            return color.ToColor3();

        // The caller's alpha is already in the 0..1 range, so only the byte channel needs the
        // 1/255 scaling.
        var multipliedAlpha = alpha * AVALONIA_COLOR_TO_FLOAT;

        return new Common.Color3(
            color.R * multipliedAlpha,
            color.G * multipliedAlpha,
            color.B * multipliedAlpha);
    }

    /// <summary>
    /// Calculates a color where Alpha, Red, Green, and Blue properties are if they were set with Alpha.Saturate()
    /// </summary>
    /// <param name="color">Color</param>
    /// <returns>Saturated Color object</returns>
    public static Common.Color4 Saturate(this Common.Color4 color)
    {
        // Each channel is clamped separately to 0..1, and NaN fails both tests and passes through
        // unchanged. All four fields are assigned before use, which satisfies definite assignment
        // for the uninitialized struct.
        Common.Color4 outputColor;

        if (color.Alpha < 0)
            outputColor.Alpha = 0;
        else if (color.Alpha > 1)
            outputColor.Alpha = 1;
        else
            outputColor.Alpha = color.Alpha;

        if (color.Red < 0)
            outputColor.Red = 0;
        else if (color.Red > 1)
            outputColor.Red = 1;
        else
            outputColor.Red = color.Red;

        if (color.Green < 0)
            outputColor.Green = 0;
        else if (color.Green > 1)
            outputColor.Green = 1;
        else
            outputColor.Green = color.Green;

        if (color.Blue < 0)
            outputColor.Blue = 0;
        else if (color.Blue > 1)
            outputColor.Blue = 1;
        else
            outputColor.Blue = color.Blue;

        return outputColor;
    }

    /// <summary>
    /// Calculates a color where Red, Green, and Blue properties are if they were set with Alpha.Saturate()
    /// </summary>
    /// <param name="color">Color</param>
    /// <returns>Saturated Color object</returns>
    public static Common.Color3 Saturate(this Common.Color3 color)
    {
        // The clamping rules are the same as in the Color4 overload: each channel is held to 0..1,
        // and NaN passes through.
        Common.Color3 outputColor;

        if (color.Red < 0)
            outputColor.Red = 0;
        else if (color.Red > 1)
            outputColor.Red = 1;
        else
            outputColor.Red = color.Red;

        if (color.Green < 0)
            outputColor.Green = 0;
        else if (color.Green > 1)
            outputColor.Green = 1;
        else
            outputColor.Green = color.Green;

        if (color.Blue < 0)
            outputColor.Blue = 0;
        else if (color.Blue > 1)
            outputColor.Blue = 1;
        else
            outputColor.Blue = color.Blue;

        return outputColor;
    }

    /// <summary>
    /// Converts Telrabex.SharpEngine Color3 to Avalonia's Color
    /// </summary>
    /// <param name="color">Engine's Color3 object</param>
    /// <returns>Avalonia's Color</returns>
    public static Color ToAvaloniaColor(this Common.Color3 color)
    {
        var red   = SingleTo255Byte( color.Red);
        var green = SingleTo255Byte( color.Green);
        var blue  = SingleTo255Byte( color.Blue);

        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// Converts Telrabex.SharpEngine Color4 to Avalonia's Color
    /// </summary>
    /// <param name="color">Engine's Color4 object</param>
    /// <returns>Avalonia's Color</returns>
    public static Color ToAvaloniaColor(this Common.Color4 color)
    {
        var alpha = SingleTo255Byte(color.Alpha);
        var red   = SingleTo255Byte(color.Red);
        var green = SingleTo255Byte(color.Green);
        var blue  = SingleTo255Byte(color.Blue);

        return Color.FromArgb(alpha, red, green, blue);
    }

    /// <summary>
    /// This maps 0..1 back to a byte with clamping. Convert.ToByte rounds half to even, so 0.5
    /// gives 127.5 and then 128.
    /// </summary>
    private static byte SingleTo255Byte(float value)
    {
        if (value > 1)
            return 255;
        
        // The comparison is against 0 (byte.MinValue), so every negative input maps to 0.
        if (value < (double)byte.MinValue)
            return 0;
        
        return Convert.ToByte(value * 255);
    }

    /// <summary>
    /// Check if the AvaloniaUI Rect is empty,  so it has zero or negative value in Width or Height
    /// </summary>
    /// <param name="rect">Avalonia's Rect</param>
    /// <returns>true when Width or Height is not bigger than zero</returns>
    public static bool IsEmpty(this Rect rect)
    {
        // The test is written as "not both positive" so that a NaN width or height also counts as
        // empty.
        return !(rect.Width > 0 && rect.Height > 0);
    }
}
