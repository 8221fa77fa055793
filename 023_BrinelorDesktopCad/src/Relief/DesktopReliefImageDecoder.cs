/*
 * Turns an image stream into a normalized HeightField for relief geometry. Options are
 * range-checked first. The stream is then buffered up to a 20 MiB cap, and decoding runs on the
 * thread pool. Decode applies the encoded orientation and shrinks the image so its longer side
 * fits MaximumSampleDimension. It then composites each pixel over a white or black background and
 * converts it to a graded, clamped, gamma-shaped luminance, optionally inverted. An optional box
 * blur finishes the field. Bad data surfaces as InvalidDataException, and out-of-range options or
 * an unreadable stream as ArgumentOutOfRangeException.
 */
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Geometry.Templates.Relief;
using SkiaSharp;

namespace Brinelor.Desktop.Cad.Relief;

/// <summary>
/// 浮雕图片采样。原始文件与解码缓冲均设安全上限；亮度按 sRGB 0-1，灰度权重
/// 0.2126/0.7152/0.0722，灰度=0.5+(L-0.5)×contrast+brightness，再取 pow(gamma)，
/// 反相后得到 1=最高的固定语义。
/// </summary>
public static class DesktopReliefImageDecoder
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes of encoded input.
    /// </summary>
    private const long MaximumEncodedBytes = 20L * 1024 * 1024;
    private const long MaximumDecodedPixels = 20000000;

    /// <summary>读取流中的图片并输出归一化高度场。</summary>
    public static async Task<HeightField> DecodeAsync(
        Stream source, ReliefImagePreprocessOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        // An unreadable stream is reported through this same options exception. Accepted ranges:
        // sample dimension 8–240, brightness −1 to 1, contrast 0.1–4, gamma 0.2–5, denoise radius
        // 0–2.
        if (!source.CanRead || options.MaximumSampleDimension is < 8 or > 240
            || !double.IsFinite(options.Brightness) || options.Brightness is < -1 or > 1
            || !double.IsFinite(options.Contrast) || options.Contrast is < 0.1 or > 4
            || !double.IsFinite(options.Gamma) || options.Gamma is < 0.2 or > 5
            || options.DenoiseRadius is < 0 or > 2)
            throw new ArgumentOutOfRangeException(nameof(options));

        using var encoded = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // The limit is checked before writing, so the buffer never exceeds it; a stream of
            // exactly 20,971,520 bytes is accepted.
            if (encoded.Length + read > MaximumEncodedBytes)
                throw new InvalidDataException("浮雕图片超过 20 MB 安全上限。");
            await encoded.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        var bytes = encoded.ToArray();
        return await Task.Run(() => Decode(bytes, options, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private static HeightField Decode(byte[] bytes, ReliefImagePreprocessOptions options, CancellationToken cancellationToken)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("图片格式损坏或不受支持。");
        var info = codec.Info;
        // A zero-sized image or one over 20,000,000 pixels is rejected before any pixel memory is
        // allocated. The product is computed in long.
        if (info.Width < 1 || info.Height < 1
            || (long)info.Width * info.Height > MaximumDecodedPixels)
            throw new InvalidDataException("图片解码像素超过 2000 万安全上限。");

        using var native = new SKBitmap(new SKImageInfo(info.Width, info.Height,
            SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var result = codec.GetPixels(native.Info, native.GetPixels());
        // IncompleteInput is tolerated, so a truncated image still produces a field; rows that
        // were not decoded keep whatever the new bitmap held.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            throw new InvalidDataException($"图片解码失败：{result}。");
        // Orientation is applied before resizing, so the scale ratio uses the displayed width and
        // height.
        using var oriented = ApplyOrigin(native, codec.EncodedOrigin);
        // The ratio is capped at 1, so images are never enlarged. For 4000×3000 with a maximum of
        // 240, the ratio is 0.06 and the result is 240×180.
        var ratio = Math.Min(1d, (double)options.MaximumSampleDimension
            / Math.Max(oriented.Width, oriented.Height));
        // Each side is at least 2. For 2000×10 with a maximum of 240, the height rounds to 1 and
        // becomes 2.
        var width = Math.Max(2, (int)Math.Round(oriented.Width * ratio));
        var height = Math.Max(2, (int)Math.Round(oriented.Height * ratio));
        using var resized = oriented.Resize(new SKImageInfo(width, height),
            SKSamplingOptions.Default) ?? throw new InvalidDataException("图片缩放失败。");
        var values = new float[width * height];
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var pixel = resized.GetPixel(x, y);
                var alpha = pixel.Alpha / 255d;
                var background = options.AlphaBackground == ReliefAlphaBackground.White ? 1d : 0d;
                // Straight-alpha compositing: a fully transparent pixel takes the background
                // value, 1 or 0.
                var red = (pixel.Red / 255d) * alpha + background * (1 - alpha);
                var green = (pixel.Green / 255d) * alpha + background * (1 - alpha);
                var blue = (pixel.Blue / 255d) * alpha + background * (1 - alpha);
                // The Rec. 709 weights are applied directly to the encoded sRGB values, without
                // linearization.
                var luminosity = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
                luminosity = (luminosity - 0.5) * options.Contrast + 0.5 + options.Brightness;
                // For L = 0.8 with contrast 2 and brightness 0, the value is 1.1, clamped to 1.
                // For L = 0.25 with gamma 2, the value is 0.0625, which inverts to 0.9375.
                luminosity = Math.Pow(Math.Clamp(luminosity, 0d, 1d), options.Gamma);
                values[y * width + x] = (float)(options.Invert ? 1 - luminosity : luminosity);
            }
        }
        if (options.DenoiseRadius > 0)
            values = BoxBlur(values, width, height, options.DenoiseRadius, cancellationToken);
        return new HeightField(width, height, values);
    }

    private static SKBitmap ApplyOrigin(SKBitmap source, SKEncodedOrigin origin)
    {
        // The four transposing origins swap the output's width and height.
        var transposed = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var result = new SKBitmap(transposed ? source.Height : source.Width,
            transposed ? source.Width : source.Height, false);
        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                // Each source pixel goes to its target position; for example, LeftTop maps (x, y)
                // to (y, x).
                var (targetX, targetY) = origin switch
                {
                    SKEncodedOrigin.TopRight => (source.Width - 1 - x, y),
                    SKEncodedOrigin.BottomRight => (source.Width - 1 - x, source.Height - 1 - y),
                    SKEncodedOrigin.BottomLeft => (x, source.Height - 1 - y),
                    SKEncodedOrigin.LeftTop => (y, x),
                    SKEncodedOrigin.RightTop => (source.Height - 1 - y, x),
                    SKEncodedOrigin.RightBottom => (source.Height - 1 - y, source.Width - 1 - x),
                    SKEncodedOrigin.LeftBottom => (y, source.Width - 1 - x),
                    _ => (x, y),
                };
                result.SetPixel(targetX, targetY, source.GetPixel(x, y));
            }
        }
        // The caller owns the new bitmap; Decode disposes it with using.
        return result;
    }

    private static float[] BoxBlur(float[] source, int width, int height, int radius, CancellationToken cancellationToken)
    {
        // Reading from source while writing to a separate array keeps already-blurred values from
        // feeding later pixels.
        var result = new float[source.Length];
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                double total = 0;
                var count = 0;
                for (var dy = -radius; dy <= radius; dy++)
                {
                    // Neighbour indices are clamped to the edges, so edge pixels repeat and every
                    // average uses (2r+1)² samples, for example 9 when the radius is 1.
                    var yy = Math.Clamp(y + dy, 0, height - 1);
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        var xx = Math.Clamp(x + dx, 0, width - 1);
                        total += source[yy * width + xx];
                        count++;
                    }
                }
                result[y * width + x] = (float)(total / count);
            }
        }
        return result;
    }
}
