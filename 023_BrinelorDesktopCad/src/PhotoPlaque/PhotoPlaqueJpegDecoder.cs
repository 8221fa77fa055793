/*
 * Decodes an inspected JPEG into an unpremultiplied RGBA8888 byte array, row-major with a stride
 * of width×4, using SkiaSharp scanline decoding. Header rejections and a 24,000,000-pixel cap are
 * enforced before any codec is created. The codec's dimensions must then match the parsed frame
 * header. Rows are decoded 64 at a time so cancellation is checked between batches. EXIF
 * orientation is passed through in the result untouched; EncodedOrigin is a separate lookup of the
 * same information.
 */
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.Cad.PhotoPlaque;

/// <summary>
/// 用 SkiaSharp 按批扫描行解码 JPEG，不做色彩管理、按编码值输出
/// RGBA8888。
/// </summary>
public static class PhotoPlaqueJpegDecoder
{
    private const int RowsPerBatch = 64;

    /// <summary>解码已通过检查的 JPEG；帧头尺寸与实际解码尺寸不一致
    /// 时拒收。EXIF 方向只随结果传出，这里不旋转。</summary>
    public static PhotoPlaqueDecodedImage Decode(
        byte[] bytes, PhotoPlaqueJpegHeader header, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(header);
        if (header.Reject != null)
            throw new PhotoPlaqueImageException(header.Reject, header.Why ?? PhotoPlaqueImageCodes.RejectText(header.Reject));
        // The product is computed in long to avoid int overflow. 6000×4000 = 24,000,000 passes,
        // while 6001×4000 is rejected.
        if ((long)header.Width * header.Height > 24000000L)
            throw new PhotoPlaqueImageException("pxBudget", PhotoPlaqueImageCodes.RejectText("pxBudget"));
        cancellationToken.ThrowIfCancellationRequested();
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data)
            ?? throw new PhotoPlaqueImageException("decodeFail", "JPEG 解码失败");
        var info = codec.Info;
        // A mismatch between the codec and the header means the inspector and SkiaSharp disagree
        // about the stream, and the image is rejected.
        if (info.Width != header.Width || info.Height != header.Height)
            throw new PhotoPlaqueImageException("decodeFail",
                $"JPEG 解码尺寸 {info.Width}×{info.Height} 与帧头 {header.Width}×{header.Height} 不一致");
        var width = info.Width;
        var height = info.Height;
        var rowBytes = width * 4;
        var pixelInfo = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = new byte[(long)rowBytes * height];
        // The array is pinned so the GC cannot move it while native code writes through a raw
        // pointer. The finally block unpins it even when decoding throws.
        var scope = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var buffer = scope.AddrOfPinnedObject();
            var started = codec.StartScanlineDecode(pixelInfo);
            if (started != SKCodecResult.Success)
                throw new PhotoPlaqueImageException(Code(started), $"JPEG 解码失败（{started}）");
            var row = 0;
            while (row < height)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For a height of 150, the batches are 64, 64 and 22 rows.
                var count = Math.Min(RowsPerBatch, height - row);
                var read = codec.GetScanlines(buffer + row * rowBytes, count, rowBytes);
                // Any short read is treated as corrupt. The message names the first missing row,
                // and Math.Max keeps a negative read from lowering that row.
                if (read != count)
                    throw new PhotoPlaqueImageException("corrupt",
                        $"JPEG 扫描数据不完整（第 {row + Math.Max(read, 0)} 行起缺失）");
                row += read;
            }
        }
        finally
        {
            scope.Free();
        }
        // The note says the orientation is absent when it is 1, and otherwise names the
        // orientation value.
        var codecNote = $"SkiaSharp JPEG 解码器（不做色彩管理，按编码值；EXIF 方向{(header.Orientation == 1 ? "无" : $" {header.Orientation} 由本管线执行")}）";
        return new PhotoPlaqueDecodedImage(width, height, pixels, header.Orientation, codecNote);
    }

    /// <summary>读取编码中记录的方向；无法解析时为左上角。</summary>
    public static SKEncodedOrigin EncodedOrigin(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // If no codec can be created, the origin falls back to TopLeft instead of throwing.
        return codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft;
    }

    private static string Code(SKCodecResult result) => result switch
    {
        SKCodecResult.IncompleteInput or SKCodecResult.ErrorInInput => "corrupt",
        _ => "decodeFail",
    };
}
