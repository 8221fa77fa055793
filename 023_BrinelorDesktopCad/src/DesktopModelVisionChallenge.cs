/*
 * Builds a probe image: a cryptographic random index picks red, lime or blue, which fills a 32×32
 * bitmap. That bitmap is PNG-encoded, base64-wrapped with a "capability-check" label and returned
 * with its color name.
 */
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using SkiaSharp;

namespace Brinelor.Desktop.Cad;

/// <summary>Generates a one-shot solid-color probe image together with its expected answer.</summary>
public static class DesktopModelVisionChallenge
{
    public static (CadModelImage Image, string Answer) Create()
    {
        var index = RandomNumberGenerator.GetInt32(3);
        using var bitmap = new SKBitmap(32, 32, isOpaque: false);
        bitmap.Erase(index switch { 0 => SKColors.Red, 1 => SKColors.Lime, _ => SKColors.Blue });
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        var uploaded = new CadModelImage("capability-check", Convert.ToBase64String(encoded.ToArray()));
        // The same index chooses the name, and lime is answered as "GREEN".
        return (uploaded, index switch { 0 => "RED", 1 => "GREEN", _ => "BLUE" });
    }
}
