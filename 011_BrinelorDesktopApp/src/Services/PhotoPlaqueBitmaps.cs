/*
 * Converts a PhotoPlaqueRaster's straight-alpha RGBA bytes into an Avalonia WriteableBitmap in
 * premultiplied BGRA, one row at a time.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TorviNia.Core.Templates;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.App.Services;

internal static class PhotoPlaqueBitmaps
{
    public static WriteableBitmap Create(PhotoPlaqueRaster raster)
    {
        ArgumentNullException.ThrowIfNull(raster);
        var bitmap = new WriteableBitmap(
            new PixelSize(raster.Width, raster.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        using var locked = bitmap.Lock();
        // One reusable row buffer is copied to Address plus y times RowBytes, since the bitmap's
        // stride can exceed Width times 4.
        var row = new byte[raster.Width * 4];
        var source = raster.Rgba;
        for (var y = 0; y < raster.Height; y++)
        {
            for (var x = 0; x < raster.Width; x++)
            {
                var from = (y * raster.Width + x) * 4;
                var alpha = source[from + 3];
                // Premultiplies and swaps R and B; the +127 rounds to nearest, e.g. red 200 with
                // alpha 128 gives 25727/255 = 100.
                row[x * 4] = (byte)((source[from + 2] * alpha + 127) / 255);
                row[x * 4 + 1] = (byte)((source[from + 1] * alpha + 127) / 255);
                row[x * 4 + 2] = (byte)((source[from] * alpha + 127) / 255);
                row[x * 4 + 3] = alpha;
            }
            Marshal.Copy(row, 0, locked.Address + y * locked.RowBytes, row.Length);
        }
        return bitmap;
    }
}
