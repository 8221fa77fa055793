/*
 * Makes a PNG preview of a photo by decoding it, shrinking it so its longer side is at most 720
 * pixels, and remapping each RGB channel through Adjust. Alpha is copied unchanged. Cancellation
 * is checked before decoding, once per row, and before encoding.
 */
using SkiaSharp;

namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

/// <summary>
/// 以插件自身保持的缩放位图计算照片浮雕预览，避免参数拖动时重复读取原始图片。
/// </summary>
public static class OnlinePhotoPreviewProcessor
{
    private const int MaximumPreviewDimension = 720;

    public static byte[] Process(
        byte[] encoded,
        OnlinePhotoPreviewAdjustments adjustments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(adjustments);
        cancellationToken.ThrowIfCancellationRequested();
        using var original = SKBitmap.Decode(encoded) ?? throw new InvalidDataException("所选图片无法解码。");
        // Scale is capped at 1, so small images are never enlarged. For example, 1440×900 gives
        // 0.5 and a 720×450 preview.
        double scale = Math.Min(1, MaximumPreviewDimension / (double)Math.Max(original.Width, original.Height));
        // Rounding could yield 0 for a very thin image, so each side is kept at least 1 pixel.
        int width = Math.Max(1, checked((int)Math.Round(original.Width * scale)));
        int height = Math.Max(1, checked((int)Math.Round(original.Height * scale)));
        using SKBitmap source = width != original.Width || height != original.Height
            ? original.Resize(new SKImageInfo(width, height), SKSamplingOptions.Default) ??
                throw new InvalidDataException("图片预览缩放失败。")
            : original.Copy();
        using var output = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                SKColor color = source.GetPixel(x, y);
                output.SetPixel(
                    x,
                    y,
                    new SKColor(
                        Adjust(color.Red, adjustments),
                        Adjust(color.Green, adjustments),
                        Adjust(color.Blue, adjustments),
                        color.Alpha));
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        using var image = SKImage.FromBitmap(output);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 90) ??
            throw new InvalidDataException("图片预览编码失败。");
        return data.ToArray();
    }

    private static byte Adjust(byte channel, OnlinePhotoPreviewAdjustments adjustments)
    {
        double value = channel / 255d;
        // Contrast stretches values around mid-gray, then brightness shifts them. For example,
        // channel 128 with contrast 2 and brightness 0.1 gives about 0.604.
        value = (value - 0.5) * adjustments.Contrast + 0.5 + adjustments.Brightness;
        // Clamping before Pow keeps the base within 0 to 1. Gamma is floored at 0.01, so a zero or
        // negative gamma cannot divide by zero; a gamma above 1 brightens midtones.
        value = Math.Pow(Math.Clamp(value, 0, 1), 1 / Math.Max(0.01, adjustments.Gamma));
        if (adjustments.Invert)
        {
            // Inversion comes after gamma, so the gamma curve is applied to the uninverted tone.
            value = 1 - value;
        }
        // The final clamp keeps the rounded result between 0 and 255, so the checked cast cannot
        // overflow.
        return checked((byte)Math.Round(Math.Clamp(value, 0, 1) * 255));
    }
}

/// <summary>在线照片设计对话框使用的灰度、伽马和反白调整参数。</summary>
public sealed record OnlinePhotoPreviewAdjustments(
    double Brightness,
    double Contrast,
    double Gamma,
    bool Invert);
