using SkiaSharp;
using TorviNia.Core.Models;

namespace TorviNia.Rendering.Scene;

/// <summary>Gives the Skia typeface that text of a CAD font family is outlined with.</summary>
public interface ICadTypefaceProvider
{
    SKTypeface GetTypeface(CadTextFontFamily fontFamily);
}
