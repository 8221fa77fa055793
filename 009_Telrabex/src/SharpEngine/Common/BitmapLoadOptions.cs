namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Options for loading a bitmap.
/// </summary>
public class BitmapLoadOptions
{
    /// <summary>
    /// If the original bitmap is in a format that is not supported by the engine, the engine will convert it to a supported format.
    /// <para>
    /// The default value is true.
    /// </para>
    /// </summary>
    public bool ConvertToSupportedFormat = true;

    /// <summary>
    /// Determines whether the alpha should be premultiplied with the RGB values when loading the bitmap.
    /// <para>
    /// Setting this option to true is recommended for all bitmaps unless you need a special effect that requires unmultiplied alpha or you are using a 3D model where the textures are set without alpha multiplication.
    /// </para>
    /// <para>
    /// The default value is true.
    /// </para>
    /// </summary>
    public bool PremultiplyAlpha = true;
}
