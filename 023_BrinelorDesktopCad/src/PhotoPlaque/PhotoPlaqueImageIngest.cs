/*
 * Turns a photo-plaque image file or byte array into decoded RGBA pixels. The file size is checked
 * before and after reading. The bytes are hashed and handed to the core inspector, which picks the
 * format and accepts or rejects the image. Accepted images go to the PNG or JPEG decoder. Expected
 * failures do not throw: they come back as a result record with a reject code and a message built
 * by Text. Cancellation and unexpected exceptions still propagate. DecodeFileAsync chains
 * ReadFileAsync and then Decode, and runs the CPU work on the thread pool.
 */
using System.Globalization;
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.Cad.PhotoPlaque;

/// <summary>
/// 照片牌摄入点的 .NET 侧。核心只判定字节；文件与流留在这里，不引核心
/// 对 System.IO 的依赖。
/// </summary>
public sealed record PhotoPlaqueImageRead(byte[]? Bytes, string? Reject, string? Message)
{
    /// <summary>字节非空即为通过。</summary>
    public bool Ok => Bytes != null;
}

/// <summary>图片解码结果；失败时 Image 为空，Reject 与 Message 给出原因。</summary>
public sealed record PhotoPlaqueImageDecodeResult(
    PhotoPlaqueImageInspection? Inspection,
    string? Sha256,
    PhotoPlaqueDecodedImage? Image,
    string? Reject,
    string? Message)
{
    /// <summary>解码成功。</summary>
    public bool Ok => Image != null;

    /// <summary>图片没有丢细节时为空。</summary>
    public IReadOnlyList<string> Lossy => Inspection?.Lossy ?? [];

    /// <summary>采纳证据键；未取得摘要时为空。</summary>
    public string? AdoptKey => Sha256 is { } sha
        ? PhotoPlaqueImageInspector.AdoptKey(sha, Lossy)
        : null;
}

/// <summary>
/// 照片牌图片在采纳点之后只经由这里解码。文件落成字节后再交给核心的
/// 检查器；JPEG 经 SkiaSharp 解出 RGBA，不再回编码（PNG 通路直接
/// 复用上游字节与统计）。
/// </summary>
public static class PhotoPlaqueImageDecoder
{
    /// <summary>只看路径与大小，不读文件内容；通过时返回 null。</summary>
    public static PhotoPlaqueImageRead? CheckFile(string path)
    {
        // A null or empty path throws instead of producing a rejection record.
        ArgumentException.ThrowIfNullOrEmpty(path);
        var info = new FileInfo(path);
        if (!info.Exists)
            return Rejected("decodeFail", "找不到文件");
        // CheckFileSize returns null when the length is within budget, otherwise a reject code.
        // Only "fileBudget" gets the byte-count detail; any other code uses its label alone.
        var size = PhotoPlaqueImageInspector.CheckFileSize(info.Length);
        return size is null
            ? null
            : Rejected(size, size == "fileBudget"
                ? $"文件 {Group(info.Length)} 字节，预算 {Group(25000000L)}"
                : null);
    }

    /// <summary>按预算读取；读入后超出上限同样作为预算拒收。</summary>
    public static async Task<PhotoPlaqueImageRead> ReadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        // The length check runs before reading, so an oversized file is rejected without loading
        // it into memory.
        var early = CheckFile(path);
        if (early is not null)
            return early;
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become decodeFail. OperationCanceledException and other
            // exceptions propagate to the caller.
            return Rejected("decodeFail", $"读取失败：{ex.Message}");
        }
        // The size is checked again on the bytes actually read, because the file can change
        // between the stat and the read.
        var after = PhotoPlaqueImageInspector.CheckFileSize(bytes.LongLength);
        return after is null ? new PhotoPlaqueImageRead(bytes, null, null) : Rejected(after);
    }

    /// <summary>单文件的检查与解码结果。</summary>
    public static PhotoPlaqueImageDecodeResult Decode(
        byte[] bytes, string? fileName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        cancellationToken.ThrowIfCancellationRequested();
        // The hash is computed before inspection, so even a rejected result carries Sha256 and
        // therefore an AdoptKey.
        var sha = PhotoPlaqueImageInspector.Sha256Hex(bytes);
        var inspection = PhotoPlaqueImageInspector.Inspect(bytes, fileName);
        // An inspection rejection returns the inspector's code, with a message that combines its
        // label and reason.
        if (!inspection.Accepted)
            return new PhotoPlaqueImageDecodeResult(inspection, sha, null, inspection.Reject,
                Text(inspection.Reject!, inspection.Why));
        try
        {
            var image = DecodeInspected(bytes, inspection, cancellationToken);
            return new PhotoPlaqueImageDecodeResult(inspection, sha, image, null, null);
        }
        catch (PhotoPlaqueImageException caught)
        {
            // Only PhotoPlaqueImageException is converted into a result; cancellation and other
            // exceptions leave the method.
            return new PhotoPlaqueImageDecodeResult(inspection, sha, null, caught.Code,
                Text(caught.Code, caught.Message));
        }
    }

    /// <summary>读入文件后，检查与解码放到后台任务；取消仍沿异常传出。</summary>
    public static async Task<PhotoPlaqueImageDecodeResult> DecodeFileAsync(
        string path, CancellationToken cancellationToken = default)
    {
        // A read failure yields null Inspection and null Sha256, so Lossy is empty and AdoptKey is
        // null.
        var read = await ReadFileAsync(path, cancellationToken).ConfigureAwait(false);
        if (!read.Ok)
            return new PhotoPlaqueImageDecodeResult(null, null, null, read.Reject, read.Message);
        // Only the file name, not the full path, reaches the inspector.
        return await Task.Run(() => Decode(read.Bytes!, Path.GetFileName(path), cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>按已判定的格式解码；未通过检查时抛出拒收异常。</summary>
    public static PhotoPlaqueDecodedImage DecodeInspected(
        byte[] bytes, PhotoPlaqueImageInspection inspection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(inspection);
        // Callers that skip Decode and pass a rejected inspection get an exception rather than a
        // result record.
        if (!inspection.Accepted)
            throw new PhotoPlaqueImageException(inspection.Reject!, Text(inspection.Reject!, inspection.Why));
        // The PNG branch decodes from the inspection's Png data rather than from bytes; only the
        // JPEG branch reads bytes again.
        return inspection.Type switch
        {
            "png" => PhotoPlaquePngCodec.Decode(inspection.Png!, cancellationToken),
            "jpeg" => PhotoPlaqueJpegDecoder.Decode(bytes, inspection.Jpeg!, cancellationToken),
            _ => throw new PhotoPlaqueImageException("unknown",
                PhotoPlaqueImageCodes.RejectText("unknown")),
        };
    }

    private static string Text(string code, string? why)
    {
        var label = PhotoPlaqueImageCodes.RejectText(code);
        // With label "L" and why "W", the result is "L：W". If why is empty or equals the label,
        // only the label is returned, so the text never repeats itself.
        return !string.IsNullOrEmpty(why) && why != label ? $"{label}：{why}" : label;
    }

    private static PhotoPlaqueImageRead Rejected(string code, string? why = null)
        => new(null, code, Text(code, why));

    /// <summary>
    /// Groups digits with the invariant culture, so 25000000 prints as "25,000,000" whatever the UI
    /// culture is.
    /// </summary>
    private static string Group(long value) => value.ToString("#,0", CultureInfo.InvariantCulture);
}
