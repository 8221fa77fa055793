using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Color3 is an RGB color with float components (0 to 1).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Color3 : IEquatable<Color3>
{
    public static readonly Color3 Black = new Color3(0, 0, 0);
    public static readonly Color3 White = new Color3(1, 1, 1);

    public float Red;
    public float Green;
    public float Blue;

    public Color3(float red, float green, float blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
    }

    public Color3(float value) : this(value, value, value) { }

    public Color3(Vector3 value) : this(value.X, value.Y, value.Z) { }

    public Vector3 ToVector3() => new Vector3(Red, Green, Blue);

    public static Color3 Add(Color3 left, Color3 right) => new Color3(left.Red + right.Red, left.Green + right.Green, left.Blue + right.Blue);

    public static Color3 Lerp(in Color3 start, in Color3 end, float amount)
        => new Color3(start.Red + (end.Red - start.Red) * amount,
                      start.Green + (end.Green - start.Green) * amount,
                      start.Blue + (end.Blue - start.Blue) * amount);

    /// <summary>
    /// Converts an RGB color to HSV: X is the hue in degrees (0 to 360), Y the saturation and Z the value (0 to 1).
    /// </summary>
    public static Vector3 ConvertRgbToHsv(Color3 color)
    {
        float max = MathF.Max(color.Red, MathF.Max(color.Green, color.Blue));
        float min = MathF.Min(color.Red, MathF.Min(color.Green, color.Blue));
        float delta = max - min;

        float hue = 0;
        if (delta > 0)
        {
            if (max == color.Red)
                hue = 60 * (((color.Green - color.Blue) / delta) % 6);
            else if (max == color.Green)
                hue = 60 * (((color.Blue - color.Red) / delta) + 2);
            else
                hue = 60 * (((color.Red - color.Green) / delta) + 4);

            if (hue < 0)
                hue += 360;
        }

        float saturation = max > 0 ? delta / max : 0;
        return new Vector3(hue, saturation, max);
    }

    /// <summary>
    /// Creates an RGB color from hue in degrees (0 to 360), saturation and value (0 to 1).
    /// </summary>
    public static Color3 FromHsv(float hue, float saturation, float value)
    {
        hue %= 360;
        if (hue < 0)
            hue += 360;

        float c = value * saturation;
        float x = c * (1 - MathF.Abs((hue / 60) % 2 - 1));
        float m = value - c;

        float r, g, b;
        if (hue < 60) { r = c; g = x; b = 0; }
        else if (hue < 120) { r = x; g = c; b = 0; }
        else if (hue < 180) { r = 0; g = c; b = x; }
        else if (hue < 240) { r = 0; g = x; b = c; }
        else if (hue < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        return new Color3(r + m, g + m, b + m);
    }

    /// <summary>
    /// Interpolates two HSV colors (see <see cref="ConvertRgbToHsv"/>); the hue goes the shorter way around the color circle.
    /// </summary>
    public static Vector3 InterpolateHsvColor(Vector3 first, Vector3 second, float amount)
    {
        float hueDiff = second.X - first.X;
        if (hueDiff > 180)
            hueDiff -= 360;
        else if (hueDiff < -180)
            hueDiff += 360;

        float hue = first.X + hueDiff * amount;
        if (hue < 0)
            hue += 360;
        else if (hue >= 360)
            hue -= 360;

        return new Vector3(hue, first.Y + (second.Y - first.Y) * amount, first.Z + (second.Z - first.Z) * amount);
    }

    /// <summary>Clamps all color components to the range from 0 to 1.</summary>
    public void Saturate()
    {
        Red = Math.Clamp(Red, 0f, 1f);
        Green = Math.Clamp(Green, 0f, 1f);
        Blue = Math.Clamp(Blue, 0f, 1f);
    }

    /// <summary>Returns the name of the known color with the same value (for example "Red"), or the #RRGGBB hex string.</summary>
    public string ToKnownColorString() => GetKnownColorName(ToByte(Red), ToByte(Green), ToByte(Blue), 255) ?? ToHexString();

    /// <summary>Returns the color as #RRGGBB hex string.</summary>
    public string ToHexString() => $"#{ToByte(Red):X2}{ToByte(Green):X2}{ToByte(Blue):X2}";

    internal static string? GetKnownColorName(byte red, byte green, byte blue, byte alpha)
    {
        // Named web colors (System.Drawing.KnownColor from Transparent to YellowGreen); system colors are skipped
        for (var knownColor = System.Drawing.KnownColor.Transparent; knownColor <= System.Drawing.KnownColor.YellowGreen; knownColor++)
        {
            var color = System.Drawing.Color.FromKnownColor(knownColor);
            if (color.R == red && color.G == green && color.B == blue && color.A == alpha)
                return color.Name;
        }

        return null;
    }

    private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);

    public static explicit operator Vector3(Color3 color) => color.ToVector3();

    public static Color3 operator +(Color3 left, Color3 right) => Add(left, right);
    public static Color3 operator -(Color3 left, Color3 right) => new Color3(left.Red - right.Red, left.Green - right.Green, left.Blue - right.Blue);
    public static Color3 operator *(Color3 color, float scale) => new Color3(color.Red * scale, color.Green * scale, color.Blue * scale);
    public static Color3 operator *(float scale, Color3 color) => color * scale;
    public static Color3 operator *(Color3 left, Color3 right) => new Color3(left.Red * right.Red, left.Green * right.Green, left.Blue * right.Blue);
    public static bool operator ==(Color3 left, Color3 right) => left.Equals(right);
    public static bool operator !=(Color3 left, Color3 right) => !left.Equals(right);

    public bool Equals(Color3 other) => Red == other.Red && Green == other.Green && Blue == other.Blue;
    public override bool Equals(object? obj) => obj is Color3 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Red, Green, Blue);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Red:{0} Green:{1} Blue:{2}", Red, Green, Blue);
}
