using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Color4 is an RGBA color with float components (0 to 1).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Color4 : IEquatable<Color4>
{
    public static readonly Color4 Black = new Color4(0, 0, 0, 1);
    public static readonly Color4 White = new Color4(1, 1, 1, 1);
    /// <summary>Fully transparent white color (1, 1, 1, 0).</summary>
    public static readonly Color4 Transparent = new Color4(1, 1, 1, 0);
    /// <summary>Fully transparent black color (0, 0, 0, 0).</summary>
    public static readonly Color4 TransparentBlack = new Color4(0, 0, 0, 0);

    public float Red;
    public float Green;
    public float Blue;
    public float Alpha;

    public Color4(float red, float green, float blue, float alpha)
    {
        Red = red;
        Green = green;
        Blue = blue;
        Alpha = alpha;
    }

    public Color4(Color3 color, float alpha) : this(color.Red, color.Green, color.Blue, alpha) { }

    public Color4(Vector4 value) : this(value.X, value.Y, value.Z, value.W) { }

    /// <summary>
    /// Creates a color from a packed 32 bit value in the byte order of the format (B8G8R8A8 or R8G8B8A8; the first byte is the lowest).
    /// </summary>
    public Color4(uint packedValue, Format format = Format.B8G8R8A8Unorm)
    {
        float b0 = (packedValue & 0xFF) / 255f;
        float b1 = ((packedValue >> 8) & 0xFF) / 255f;
        float b2 = ((packedValue >> 16) & 0xFF) / 255f;
        float b3 = ((packedValue >> 24) & 0xFF) / 255f;

        if (format == Format.B8G8R8A8Unorm)
        {
            Blue = b0; Green = b1; Red = b2;
        }
        else
        {
            Red = b0; Green = b1; Blue = b2;
        }

        Alpha = b3;
    }

    /// <summary>Returns true when Alpha is less than 1.</summary>
    public bool IsTransparent => Alpha < 1;

    public static Color4 FromByteRgba(byte red, byte green, byte blue, byte alpha)
        => new Color4(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    public Vector4 ToVector4() => new Vector4(Red, Green, Blue, Alpha);

    /// <summary>Multiplies the color components by the alpha value.</summary>
    public void Premultiply()
    {
        Red *= Alpha;
        Green *= Alpha;
        Blue *= Alpha;
    }

    /// <summary>Packs the color into 32 bits with byte order R, G, B, A (R in the lowest byte).</summary>
    public uint ToRgba() => ToByte(Red) | ((uint)ToByte(Green) << 8) | ((uint)ToByte(Blue) << 16) | ((uint)ToByte(Alpha) << 24);

    /// <summary>Packs the color into 32 bits with byte order B, G, R, A (B in the lowest byte).</summary>
    public uint ToBgra() => ToByte(Blue) | ((uint)ToByte(Green) << 8) | ((uint)ToByte(Red) << 16) | ((uint)ToByte(Alpha) << 24);

    private static byte ToByte(float value) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    /// <summary>Clamps all color components to the range from 0 to 1.</summary>
    public void Saturate()
    {
        Red = Math.Clamp(Red, 0f, 1f);
        Green = Math.Clamp(Green, 0f, 1f);
        Blue = Math.Clamp(Blue, 0f, 1f);
        Alpha = Math.Clamp(Alpha, 0f, 1f);
    }

    /// <summary>Clamps all color components to the range from 0 to 1 and multiplies the Red, Green and Blue by Alpha.</summary>
    public void SaturateAndPremultiply()
    {
        Saturate();
        Premultiply();
    }

    /// <summary>Returns the color as 4 bytes in Red, Green, Blue, Alpha order.</summary>
    public byte[] ToRgbaArray() => new[] { ToByte(Red), ToByte(Green), ToByte(Blue), ToByte(Alpha) };

    /// <summary>Returns the color as 4 bytes in Blue, Green, Red, Alpha order.</summary>
    public byte[] ToBgraArray() => new[] { ToByte(Blue), ToByte(Green), ToByte(Red), ToByte(Alpha) };

    /// <summary>Returns the name of the known color with the same value (for example "Red"), or the #AARRGGBB hex string.</summary>
    public string ToKnownColorString() => Color3.GetKnownColorName(ToByte(Red), ToByte(Green), ToByte(Blue), ToByte(Alpha)) ?? ToHexString();

    /// <summary>Returns the color as #AARRGGBB hex string.</summary>
    public string ToHexString() => $"#{ToByte(Alpha):X2}{ToByte(Red):X2}{ToByte(Green):X2}{ToByte(Blue):X2}";

    public static Color4 operator *(float scale, Color4 color) => color * scale;
    public static implicit operator Color3(Color4 color) => color.ToColor3();
    public static Color4 operator -(Color4 left, Color4 right) => new Color4(left.Red - right.Red, left.Green - right.Green, left.Blue - right.Blue, left.Alpha - right.Alpha);
    public static Color4 operator *(Color4 color, float scale) => new Color4(color.Red * scale, color.Green * scale, color.Blue * scale, color.Alpha * scale);
    public static Color4 operator *(Color4 left, Color4 right) => new Color4(left.Red * right.Red, left.Green * right.Green, left.Blue * right.Blue, left.Alpha * right.Alpha);
    public static Color4 operator +(Color4 left, Color4 right) => new Color4(left.Red + right.Red, left.Green + right.Green, left.Blue + right.Blue, left.Alpha + right.Alpha);
    public static bool operator ==(Color4 left, Color4 right) => left.Equals(right);
    public static bool operator !=(Color4 left, Color4 right) => !left.Equals(right);

    public bool Equals(Color4 other) => Red == other.Red && Green == other.Green && Blue == other.Blue && Alpha == other.Alpha;
    public override bool Equals(object? obj) => obj is Color4 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Red, Green, Blue, Alpha);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Red:{0} Green:{1} Blue:{2} Alpha:{3}", Red, Green, Blue, Alpha);
}
