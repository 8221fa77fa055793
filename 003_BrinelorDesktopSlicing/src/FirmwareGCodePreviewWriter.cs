/*
 * Adds a rendered preview image to the top of a G-code file that has already been written,
 * choosing the format from the printer profile. Profiles starting with "TINA3 " get a 300-pixel
 * PNG, written as base64 comment lines after any leading metadata block; any existing thumbnail
 * block is dropped. "X40" and "ME40" get a 180-pixel JPEG as hex W220 lines between the begin and
 * end markers, placed first in the file. Any other profile leaves the file untouched. Both paths
 * copy the original into a temporary file next to it, then move that file over the output.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;
namespace Brinelor.Desktop.Slicing;
internal static class FirmwareGCodePreviewWriter
{
    internal const string BeginMarker = ";Start printer preprocessing data.Do not change the following data";
    internal const string EndMarker = ";End printer preprocessing data";
    internal const int ThumbnailSize = 300;
    internal const string ThumbnailBeginPrefix = "; thumbnail begin ";
    internal const string ThumbnailEndLine = "; thumbnail end";
    private const int ThumbnailLineLength = 78;
    internal static async Task ApplyAsync(SliceRequest request, CancellationToken token = default)
    {
        if (IsKcSg2002Profile(request.PrinterProfile)) { await ApplyThumbnailAsync(request, token).ConfigureAwait(false); return; }
        if (request.PrinterProfile is not ("X40" or "ME40")) { return; }
        // Unlike the thumbnail path, render and encoding errors here are not caught and reach the
        // caller.
        var block = Encode(await Task.Run(() => OrcaJob3mfBuilder.RenderFirmwarePreview(request, 180, token,
            SKEncodedImageFormat.Jpeg), token).ConfigureAwait(false));
        var output = Path.GetFullPath(request.OutputPath);
        var temporary = output + ".preview-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The FileStream is closed at the end of this block, before the move at the end of the
            // method replaces the output with it.
            await using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
            {
                // The block is written to the FileStream as ASCII bytes before the buffered writer
                // exists, so it comes before every copied line.
                await destination.WriteAsync(Encoding.ASCII.GetBytes(block), token).ConfigureAwait(false);
                using var reader = new StreamReader(output);
                // No BOM, so nothing is inserted between the block and the copied text. The last
                // argument leaves the FileStream open. NewLine keeps its platform default here,
                // unlike the thumbnail path.
                await using var writer = new StreamWriter(destination, new UTF8Encoding(false), 64 * 1024, true);
                var first = true;
                var skipping = false;
                while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                {
                    // An old block is removed only when its begin marker is the very first line; a
                    // marker further down is copied unchanged.
                    if (first && line == BeginMarker) { skipping = true; } first = false;
                    if (skipping) { if (line == EndMarker) { skipping = false; } continue; }
                    await writer.WriteLineAsync(line.AsMemory(), token).ConfigureAwait(false);
                }
                // End of file while still skipping means the end marker is missing; the finally
                // block deletes the temporary file and the output is left as it was.
                if (skipping) { throw new InvalidDataException("已有固件图片头不完整。"); }
                await writer.FlushAsync(token).ConfigureAwait(false);
            }
            // A cancelled token stops here, so a cancellation never replaces the output.
            token.ThrowIfCancellationRequested(); File.Move(temporary, output, true);
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }

    /// <summary>
    /// Ordinal prefix test, including the trailing space. A null profile gives false.
    /// </summary>
    private static bool IsKcSg2002Profile(string? profile) =>
        profile?.StartsWith("TINA3 ", StringComparison.Ordinal) == true;

    private static async Task ApplyThumbnailAsync(SliceRequest request, CancellationToken token)
    {
        byte[] png;
        try
        {
            png = await Task.Run(() => OrcaJob3mfBuilder.RenderFirmwarePreview(request, ThumbnailSize, token,
                SKEncodedImageFormat.Png), token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // 缩略图是 G-code 的可选附加数据；渲染或解码失败不影响切片和打印文件。
            Trace.TraceWarning("TINA3 G-code 缩略图生成失败，保留原文件：{0}", exception.Message);
            return;
        }

        // This call sits outside the catch, so an empty PNG or one over 256 KiB fails the whole
        // call instead of being skipped.
        var block = EncodeThumbnail(png, ThumbnailSize);
        var output = Path.GetFullPath(request.OutputPath);
        var temporary = output + ".thumbnail-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, true))
            {
                using var reader = new StreamReader(output);
                await using var writer = new StreamWriter(destination, new UTF8Encoding(false), 64 * 1024)
                { NewLine = "\n" };
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                // A metadata block is recognised only on the first line. It is copied through its
                // end line, and afterwards line holds the line that follows it.
                if (line == ";BRINELOR_FIRMWARE_METADATA_BEGIN")
                {
                    while (line is not null)
                    {
                        await writer.WriteLineAsync(line.AsMemory(), token).ConfigureAwait(false);
                        var end = line == ";BRINELOR_FIRMWARE_METADATA_END";
                        line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                        if (end) { break; }
                    }
                }
                // An old thumbnail block is replaced only when it comes right after the metadata
                // block, or first if there is none; it is skipped through its end line.
                if (line?.StartsWith(ThumbnailBeginPrefix, StringComparison.Ordinal) == true)
                {
                    while (line is not null && line != ThumbnailEndLine)
                    { line = await reader.ReadLineAsync(token).ConfigureAwait(false); }
                    if (line is null) { throw new InvalidDataException("已有缩略图块不完整。"); }
                    line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                }
                // The block already ends in '\n', so it is written without an extra line break.
                await writer.WriteAsync(block.AsMemory(), token).ConfigureAwait(false);
                while (line is not null)
                {
                    await writer.WriteLineAsync(line.AsMemory(), token).ConfigureAwait(false);
                    line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                }
                await writer.FlushAsync(token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }

    /// <summary>
    /// Builds a header with the size and the base64 character count, then 78-character chunks.
    /// Example: a 100-byte PNG gives 136 base64 characters, so the header is "; thumbnail begin
    /// 300x300 136", followed by lines of 78 and 58 characters.
    /// </summary>
    internal static string EncodeThumbnail(byte[] png, int size)
    {
        if (png.Length is <= 0 or > 256 * 1024)
        {
            throw new InvalidDataException("缩略图长度无效。");
        }
        var encoded = Convert.ToBase64String(png);
        // Each chunk adds three characters ("; " and '\n'); the 64 covers the header and the end
        // line.
        var builder = new StringBuilder(encoded.Length + encoded.Length / ThumbnailLineLength * 3 + 64);
        builder.Append(ThumbnailBeginPrefix).Append(size).Append('x').Append(size).Append(' ')
            .Append(encoded.Length).Append('\n');
        for (var offset = 0; offset < encoded.Length; offset += ThumbnailLineLength)
        {
            builder.Append("; ")
                .Append(encoded, offset, Math.Min(ThumbnailLineLength, encoded.Length - offset))
                .Append('\n');
        }
        return builder.Append(ThumbnailEndLine).Append('\n').ToString();
    }

    /// <summary>
    /// Splits the image into 40-byte pieces, each one a W220 line of up to 80 lowercase hex
    /// characters. A 100-byte image gives lines of 80, 80 and 40 hex characters, between W221 and
    /// W222.
    /// </summary>
    internal static string Encode(byte[] image)
    {
        if (image.Length is <= 0 or > 256 * 1024) { throw new InvalidDataException("固件图片长度无效。"); }
        var builder = new StringBuilder(BeginMarker + "\nW221\n");
        for (var offset = 0; offset < image.Length; offset += 40)
        {
            builder.Append("W220 ")
                .Append(Convert.ToHexString(image.AsSpan(offset, Math.Min(40, image.Length - offset))).ToLowerInvariant())
                .Append('\n');
        }
        return builder.Append("W222\n").Append(EndMarker).Append('\n').ToString();
    }
}
