/*
 * Create returns a decode-only IBitmapIO built on SkiaSharp. File loads resolve a path, open a
 * stream through the configurable resolvers, and pass it to the stream overload. That overload
 * decodes the image, converts it to RGBA8888 and wraps its pixels in RawImageData. Export support
 * reports false, and both SaveBitmap overloads throw NotSupportedException.
 */
using Telrabex.SharpEngine.Common;
using SkiaSharp;

namespace TorviNia.Rendering.Textures;

/// <summary>
/// 桌面进程不需要位图保存能力。
/// 本实现直接用 Skia 解码嵌入贴图，并始终返回 RGBA32，避免调色板、16 位与线性 Alpha 组合错误。
/// </summary>
internal static class PlatformBitmapIO
{
    public static IBitmapIO Create() => new SkiaBitmapIO();

    private sealed class SkiaBitmapIO : IBitmapIO
    {
        /// <summary>
        /// Consulted only when the given path does not exist; the default returns the path
        /// unchanged.
        /// </summary>
        public Func<string, string> FileNotFoundResolver { get; set; } = path => path;
        /// <summary>
        /// Whatever stream this returns is disposed by LoadBitmap after decoding.
        /// </summary>
        public Func<string, Stream> FileStreamResolver { get; set; } = File.OpenRead;
        public bool ConvertToSupportedFormat { get; set; } = true;

        public bool IsFileFormatImportSupported(string fileName)
        {
            string extension = GetExtension(fileName);
            // The extension is lowercased first, so ".PNG" matches; a name without an extension
            // yields "" and false.
            return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp" or ".gif";
        }

        public bool IsFileFormatExportSupported(string fileName) => false;
        public bool IsStreamSupported() => true;

        public RawImageData LoadBitmap(string fileName, BitmapLoadOptions? loadOptions = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
            // If the resolver is null or returns null, the original name is used.
            string resolved = File.Exists(fileName) ? fileName : (FileNotFoundResolver?.Invoke(fileName) ?? fileName);
            using Stream stream = FileStreamResolver?.Invoke(resolved) ?? File.OpenRead(resolved);
            return LoadBitmap(stream, resolved, loadOptions);
        }

        public RawImageData LoadBitmap(Stream stream, string fileName, BitmapLoadOptions? loadOptions = null)
        {
            ArgumentNullException.ThrowIfNull(stream);
            using SKBitmap? decoded = SKBitmap.Decode(stream);
            // Decode returns null for data it cannot read; zero-sized results are rejected too.
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0)
                throw new InvalidDataException("无法解码 GLB 贴图：" + fileName);

            using SKBitmap? rgba = decoded.ColorType == SKColorType.Rgba8888
                ? decoded.Copy()
                : decoded.Copy(SKColorType.Rgba8888);
            // Copy returns null when the conversion is not possible.
            if (rgba is null)
                throw new InvalidDataException("无法转换 GLB 贴图像素格式：" + fileName);
            // RowBytes is passed so any row padding is respected, and the premultiplied flag comes
            // from the converted bitmap's alpha type.
            return new RawImageData(
                rgba.Width,
                rgba.Height,
                rgba.RowBytes,
                StandardBitmapFormats.Rgba,
                rgba.Bytes,
                rgba.AlphaType == SKAlphaType.Premul);
        }

        public void SaveBitmap(RawImageData rawImageData, string fileName)
            => throw new NotSupportedException("桌面 GLB 导入适配器不承担位图导出。");

        public void SaveBitmap(RawImageData rawImageData, Stream stream, string fileName)
            => throw new NotSupportedException("桌面 GLB 导入适配器不承担位图导出。");

        /// <summary>
        /// Path.GetExtension includes the leading dot, which the matches above rely on.
        /// </summary>
        private static string GetExtension(string fileName) => Path.GetExtension(fileName).ToLowerInvariant();
    }
}
