/*
 * Builds opaque RGBA previews. Source walks a downscaled output grid and picks the nearest
 * oriented pixel through the mapping's PixelMap. It then blends that pixel over the background
 * gray by its alpha. Signal paints each node of a signal field as a gray pixel. The file also
 * declares the sample-grid record.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// RGBA 预览图（每像素 4 字节）。
/// </summary>
public sealed record PhotoPlaqueRaster(int Width, int Height, byte[] Rgba);

public static class PhotoPlaqueImagePreview
{
    /// <summary>
    /// 源色预览：按最大边上限缩放（不放大），逐像素按 alpha 与背景灰值混色 C = α·pic + (1−α)·背景，输出不透明。
    /// 同时返回有向输出宽高。
    /// </summary>
    public static (PhotoPlaqueRaster Raster, int OutputWidth, int OutputHeight) Source(
        PhotoPlaqueDecodedImage image, PhotoPlaqueImageSettings settings, int maxSide)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);
        var map = PhotoPlaqueImageMapping.PixelMap(image, settings);
        var bg = PhotoPlaqueImageMapping.Tone(settings).Background;
        // The scale never exceeds 1, and maxSide is treated as at least 1. A 4000×3000 output with
        // maxSide 1000 gives ds 0.25 and a 1000×750 preview.
        var ds = Math.Min(1.0, (double)Math.Max(1, maxSide) / Math.Max(map.Width, map.Height));
        var od = Math.Max(1, (int)Math.Round(map.Width * ds));
        var oh = Math.Max(1, (int)Math.Round(map.Height * ds));
        var src = image.Rgba;
        var body = new byte[od * oh * 4];
        for (var py = 0; py < oh; py++)
        {
            // Samples at the pixel centre: with ds 0.25, row 0 reads oriented row floor(0.5 /
            // 0.25) = 2. Min stops rounding from stepping past the last row.
            var odY = Math.Min(map.Height - 1, (int)Math.Floor((py + 0.5) / ds));
            for (var px = 0; px < od; px++)
            {
                var odX = Math.Min(map.Width - 1, (int)Math.Floor((px + 0.5) / ds));
                // Source bytes are RGBA, so the pixel index is multiplied by 4.
                var sp = map.IndexOf(odX, odY) * 4;
                var dp = (py * od + px) * 4;
                var a = src[sp + 3] / 255.0;
                for (var c = 0; c < 3; c++)
                {
                    // Alpha 128 (a ≈ 0.502) with pic 0 over a white background gives about 127.
                    body[dp + c] = (byte)Math.Clamp(Math.Round(src[sp + c] * a + bg * (1.0 - a)), 0, 255);
                }

                body[dp + 3] = 255;
            }
        }

        return (new PhotoPlaqueRaster(od, oh, body), map.Width, map.Height);
    }

    /// <summary>
    /// 信号场灰度预览：节点值 0～1 映射到 0～255（可反相），行序自底向上翻转为图像行序。
    /// </summary>
    public static PhotoPlaqueRaster Signal(PhotoPlaqueSignalField field, bool invert)
    {
        ArgumentNullException.ThrowIfNull(field);
        // The field holds Nx+1 by Ny+1 nodes in rows, with y = 0 as the bottom row, so each row is
        // written at height − 1 − y.
        var width = field.Nx + 1;
        var height = field.Ny + 1;
        var body = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                double value = field.Data[y * width + x];
                if (invert)
                {
                    value = 1.0 - value;
                }

                // Values outside 0–1, after the optional inversion, clamp to black or white.
                var gray = (byte)Math.Clamp(Math.Round(value * 255.0), 0, 255);
                var dp = ((height - 1 - y) * width + x) * 4;
                body[dp] = body[dp + 1] = body[dp + 2] = gray;
                body[dp + 3] = 255;
            }
        }

        return new PhotoPlaqueRaster(width, height, body);
    }
}

/// <summary>
/// 取样网格：各向格数 Nx/Ny、步长 Hx/Hy 与节点总数。
/// </summary>
public readonly record struct PhotoPlaqueSampleGrid(long Nx, long Ny, double Hx, double Hy, long Nodes);
