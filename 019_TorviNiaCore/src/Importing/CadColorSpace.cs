namespace TorviNia.Core.Importing;

/// <summary>Conversions between linear light and sRGB-encoded colour channels.</summary>
internal static class CadColorSpace
{
    /// <summary>Encodes a linear channel (clamped to 0..1) with the sRGB transfer curve as a byte.</summary>
    public static byte LinearToSrgbByte(double linear)
    {
        var value = Math.Clamp(linear, 0d, 1d);
        var encoded = value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(encoded, 0d, 1d) * 255);
    }
}
