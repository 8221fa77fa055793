/*
 * Keeps template images and files in memory, each under a new GUID handle, and converts SVG input
 * into template path sets. RegisterImageAsync reads at most 20 MB and decodes the bytes into a
 * height field. It then stores the field and the raw bytes under the same handle, while
 * RegisterFileAsync stores only the bytes. The returned values carry the handle, bare name, media
 * type, length and a lowercase SHA-256 hex digest, and the TryGet methods look entries up by that
 * handle. SVG registration stores nothing: it reads contours, marks each as outer or hole, and
 * returns them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using Brinelor.Desktop.Cad.Relief;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Relief;
using TorviNia.Importing.Svg;

namespace Brinelor.Desktop.Cad.DesignTemplates;

/// <summary>进程内模板图片与文件存储；内容哈希与长度构成可复现的身份，不保留绝对路径。</summary>
public sealed class DesignTemplateAssetStore : ITemplateImageSource {
    /// <summary>
    /// Shared cap for image and file reads: 20 × 1024 × 1024 = 20,971,520 bytes. A stream of
    /// exactly that size is accepted, and one more byte is rejected.
    /// </summary>
    private const int MaximumBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Concurrent dictionaries let registrations and lookups run on different threads; keys are the
    /// "D"-format GUID strings created by this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, HeightField> _images =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.Ordinal);

    public async Task<TemplateImageValue> RegisterImageAsync(
        string fileName,
        string mediaType,
        Stream source,
        CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        ArgumentNullException.ThrowIfNull(source);
        // Path.GetFileName drops any directory part, so "C:\in\logo.png" becomes "logo.png". The
        // 180-character limit applies to that bare name only.
        string safeName = Path.GetFileName(fileName);
        if (safeName.Length > 180 ||
            !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("图片名称或媒体类型无效。 ");
        }

        MemoryStream encoded = new();
        try {
            byte[] buffer = new byte[81920];
            while (true) {
                int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                // The size is checked before each write, so the buffer never holds more than the
                // cap even when the stream is longer.
                if (encoded.Length + read > MaximumBytes)
                    throw new InvalidDataException("模板图片超过 20 MB 安全上限。 ");
                await encoded.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }
            if (encoded.Length == 0) throw new InvalidDataException("模板图片为空。 ");

            // One array feeds the decoder, the stored file and the hash, so all three see
            // identical bytes.
            byte[] bytes = encoded.ToArray();
            HeightField field = await DesktopReliefImageDecoder.DecodeAsync(
                new MemoryStream(bytes, false),
                new ReliefImagePreprocessOptions(96, 0d, 1d, 1d, false, ReliefAlphaBackground.White, 0),
                cancellationToken).ConfigureAwait(false);
            // Each call makes a new GUID, so registering the same bytes twice gives two handles
            // and two stored copies; only the digest matches for identical content.
            string handleId = Guid.NewGuid().ToString("D");
            // Both entries are written after decoding succeeds, so a failed decode stores nothing.
            // TryGetImage and TryGetImageFile both succeed for any image value this instance
            // returned.
            _images[handleId] = field;
            _files[handleId] = bytes;
            return new TemplateImageValue(
                handleId, safeName, mediaType,
                bytes.LongLength,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                field.Width, field.Height);
        } finally {
            encoded.Dispose();
        }
    }

    public bool TryGetImage(TemplateImageValue value, out HeightField field) {
        ArgumentNullException.ThrowIfNull(value);
        // Returns false for a handle not registered in this instance, for example a value restored
        // from elsewhere; field is then null.
        return _images.TryGetValue(value.HandleId, out field!);
    }

    public bool TryGetImageFile(TemplateImageValue value, out byte[] bytes) {
        ArgumentNullException.ThrowIfNull(value);
        return _files.TryGetValue(value.HandleId, out bytes!);
    }

    public async Task<TemplatePathSetValue> RegisterSvgPathSetAsync(
        Stream source,
        CancellationToken cancellationToken = default) {
        byte[] bytes = await ReadBoundedAsync(source, cancellationToken).ConfigureAwait(false);

        SvgContourDocument document = SvgDocumentReader.ReadContours(bytes, cancellationToken);
        List<TemplatePath> paths = [];
        foreach (SvgContourShape shape in document.Shapes) {
            for (int index = 0; index < shape.Contours.Count; index++) {
                Vector2[] contour = shape.Contours[index];
                // Under even-odd, a contour is a hole when its first point lies inside an odd
                // number of the shape's other contours, so for two nested squares the inner one
                // (count 1) is a hole and the outer one (count 0) is not. Otherwise a negative
                // shoelace area marks a hole.
                bool hole = shape.FillRule == SvgFillRule.EvenOdd
                    ? IsNestedOdd(contour, shape.Contours)
                    : SignedArea(contour) < 0d;
                paths.Add(new TemplatePath(
                    [.. contour.Select(
                        point => new CadVector2(point.X, point.Y))],
                    hole));
            }
        }
        return new TemplatePathSetValue(paths);
    }

    public async Task<TemplateFileValue> RegisterFileAsync(
        string fileName, string mediaType, Stream source, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        string safeName = Path.GetFileName(fileName);
        if (safeName.Length > 180)
            throw new InvalidDataException("模板文件名无效。 ");
        byte[] bytes = await ReadBoundedAsync(source, cancellationToken).ConfigureAwait(false);
        string handleId = Guid.NewGuid().ToString("D");
        _files[handleId] = bytes;
        return new TemplateFileValue(handleId, safeName, mediaType,
            bytes.LongLength,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    public bool TryGetFile(TemplateFileValue value, out byte[] bytes) {
        ArgumentNullException.ThrowIfNull(value);
        return _files.TryGetValue(value.HandleId, out bytes!);
    }

    /// <summary>
    /// Copies the stream in 81,920-byte chunks, with the same size cap and empty-input rejection as
    /// image registration.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream source, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(source);
        using MemoryStream target = new();
        byte[] buffer = new byte[81920];
        while (true) {
            int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            if (target.Length + read > MaximumBytes)
                throw new InvalidDataException("模板文件超过 20 MB 安全上限。 ");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        if (target.Length == 0) throw new InvalidDataException("模板文件为空。 ");
        return target.ToArray();
    }

    private static bool IsNestedOdd(Vector2[] candidate, IReadOnlyList<Vector2[]> contours) {
        Vector2 sample = candidate[0];
        // ReferenceEquals skips only the candidate array itself, so another contour with identical
        // points is still counted.
        return contours.Count(contour => !ReferenceEquals(contour, candidate) &&
            Contains(contour, sample)) % 2 == 1;
    }

    /// <summary>
    /// Ray casting: each edge that straddles the point's Y and crosses a ray toward +X flips the
    /// state. The straddle test excludes horizontal edges, so b.Y - a.Y is never zero. For the
    /// square (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the x=2 edge is crossed, which
    /// gives one flip, so the point is inside.
    /// </summary>
    private static bool Contains(IReadOnlyList<Vector2> contour, Vector2 point) {
        bool insideState = false;
        for (int index = 0, previous = contour.Count - 1;
             index < contour.Count;
             previous = index++) {
            Vector2 a = contour[index], b = contour[previous];
            if ((a.Y > point.Y) != (b.Y > point.Y) &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                insideState = !insideState;
        }
        return insideState;
    }

    private static double SignedArea(IReadOnlyList<Vector2> contour) {
        double area = 0d;
        for (int index = 0; index < contour.Count; index++) {
            // The modulo wraps the last vertex back to the first. For (0,0),(1,0),(1,1),(0,1) the
            // terms are 0, 1, 1, 0, giving a sum of 2 and an area of 1, while reversed order gives
            // -1.
            Vector2 first = contour[index], second = contour[(index + 1) % contour.Count];
            area += first.X * second.Y - second.X * first.Y;
        }
        return area / 2d;
    }
}
