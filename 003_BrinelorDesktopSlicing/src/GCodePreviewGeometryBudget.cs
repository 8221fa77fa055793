/*
 * Checks G-code preview geometry against memory budgets and reads the source file as hashed,
 * decoded lines. CreatePlan walks the document's layers twice. The first pass finds up to 128
 * repeated extrusion sections that can be drawn as instances. The second pass counts instanced and
 * expanded segments and records a byte estimate for each layer. The resulting plan decides whether
 * the solid preview must fall back to lines, for the whole file or for a layer range.
 * GCodePreviewInput feeds every read into SHA-256, and ReadLines splits the bytes into lines;
 * Complete is called after reading to the end to confirm the file did not change and to return its
 * identity.
 */
using System.Numerics;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Slicing;

/// <summary>完整预览几何资源的确定性预留与降级计划。</summary>
public static class GCodePreviewGeometryBudget
{
    public const long MaximumLineBytes = 1024L * 1024 * 1024;
    public const long MaximumSolidBytes = 256L * 1024 * 1024;
    public const int ReservedBytesPerSegment = 5 * 1024;
    public const int ReservedBytesPerInstance = 512;
    public const long ScratchBytes = 8L * 1024 * 1024;
    public const int MaximumSharedSections = 128;

    /// <summary>计算完整 GPU 走线缓冲加固定临时空间的总预留。</summary>
    public static long CalculateLineReservation(long segments, long retractionMarkers = 0)
    {
        if (segments < 0)
            throw new ArgumentOutOfRangeException(nameof(segments));
        if (retractionMarkers < 0)
            throw new ArgumentOutOfRangeException(nameof(retractionMarkers));
        // Each segment is charged 6 * 32 = 192 bytes and each retraction marker 18 * 32 = 576
        // bytes, inside a cap that excludes the fixed scratch space.
        const long maximumVertexBytes = MaximumLineBytes - ScratchBytes;
        // The first two tests bound each count alone so the products in the third cannot overflow.
        // With no markers, at most 5548714 segments fit in the 1065353216 vertex bytes.
        if (segments > maximumVertexBytes / 6 / 32 ||
            retractionMarkers > maximumVertexBytes / 18 / 32 ||
            segments * 6 * 32 > maximumVertexBytes - retractionMarkers * 18 * 32)
            throw new InvalidDataException("完整 GPU 走线超出预览资源预算，需要使用完整软件预览。");
        // Example: 1000 segments and 10 markers give 8388608 + 192000 + 5760 = 8586368 bytes.
        return checked(ScratchBytes + segments * 6 * 32 + retractionMarkers * 18 * 32);
    }

    /// <summary>
    /// The reservation is computed first, so an oversize line preview throws InvalidDataException
    /// before the shared budget is asked.
    /// </summary>
    public static void EnsureLineResources(long segments, long retractionMarkers = 0) =>
        ResourceBudget.Shared.EnsureAvailable(
            CalculateLineReservation(segments, retractionMarkers),
            "GCodeDisplay");

    /// <summary>判断单层、共享截面或实例数是否超过单缓冲资源阈值。</summary>
    public static bool RequiresLineFallback(
        long visibleSegmentCount,
        long instanceCount = 0,
        int sectionCount = 0,
        int chunkCount = 2,
        long maximumBytes = MaximumSolidBytes)
    {
        if (visibleSegmentCount < 0)
            throw new ArgumentOutOfRangeException(nameof(visibleSegmentCount));
        if (instanceCount < 0)
            throw new ArgumentOutOfRangeException(nameof(instanceCount));
        if (sectionCount is < 0 or > MaximumSharedSections)
            throw new ArgumentOutOfRangeException(nameof(sectionCount));
        if (chunkCount < 1)
            throw new ArgumentOutOfRangeException(nameof(chunkCount));
        // Clamped at zero, so a maximumBytes below the scratch size makes any nonzero count fall
        // back.
        var limit = Math.Max(0, maximumBytes - ScratchBytes);
        // These division checks keep the products below from overflowing. With the default 256 MiB
        // budget the limit is 260046848 bytes, which allows 50790 segments.
        if (visibleSegmentCount > limit / ReservedBytesPerSegment ||
            instanceCount > limit / ReservedBytesPerInstance)
            return true;
        // Each shared section is charged once per chunk at the per-segment rate. Example: 1000
        // expanded segments, 20000 instances, 10 sections and 3 chunks give 5120000 + 10240000 +
        // 153600 = 15513600 bytes, so no fallback.
        var bytes = visibleSegmentCount * ReservedBytesPerSegment +
            instanceCount * ReservedBytesPerInstance +
            (long)sectionCount * chunkCount * ReservedBytesPerSegment;
        return bytes > limit;
    }

    public static GCodeExtrusionScenePlan CreatePlan(
        GCodePreviewDocument document,
        IReadOnlyDictionary<int, double>? filamentDiameters,
        bool allowInstances,
        CancellationToken cancellationToken = default,
        long maximumBytes = MaximumSolidBytes)
    {
        // This first pass only collects sections; nothing is counted toward the plan yet.
        var sectionCounts = new Dictionary<GCodeExtrusionSection, long>();
        if (allowInstances && document is not null)
        {
            foreach (var layer in document.Layers)
                foreach (var segment in layer.Segments)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A missing map or a missing tool entry passes diameter 0 to
                    // TryResolveDimensions.
                    var diameter = filamentDiameters is not null &&
                        filamentDiameters.TryGetValue(segment.ToolIndex, out var configured) ? configured : 0;
                    if (!GCodeExtrusionMeshBuilder.TryResolveDimensions(segment, layer.HeightMillimeters,
                            diameter, out var dimensions) ||
                        !GCodeExtrusionInstances.TryCreate(new GCodeExtrusionPrism(segment, layer.Z, dimensions),
                            out var section, out _))
                        continue;
                    // This is a bounded frequency tally. When 128 sections are tracked and a new
                    // one appears, every tracked count drops by one and sections reaching zero are
                    // removed. The new section is not added, so rare sections are squeezed out and
                    // frequent ones survive.
                    if (sectionCounts.TryGetValue(section, out var count))
                        sectionCounts[section] = count + 1;
                    else if (sectionCounts.Count < MaximumSharedSections)
                        sectionCounts.Add(section, 1);
                    else
                        foreach (var candidate in sectionCounts.Keys.ToArray())
                        {
                            if (--sectionCounts[candidate] == 0)
                                sectionCounts.Remove(candidate);
                        }
                }
        }
        // Only the surviving keys matter; their counts are discarded, so a section tallied once
        // still becomes shared.
        var sections = sectionCounts.Keys.ToHashSet();
        long instanceCount = 0, expandedCount = 0;
        var layerBytes = new Dictionary<int, long>();
        if (document is not null)
        {
            foreach (var layer in document.Layers)
            {
                // Running totals are snapshotted so each layer's own counts come out as
                // differences.
                var instanceStart = instanceCount;
                var expandedStart = expandedCount;
                foreach (var segment in layer.Segments)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var diameter = filamentDiameters is not null &&
                        filamentDiameters.TryGetValue(segment.ToolIndex, out var configured) ? configured : 0;
                    // Segments without resolvable dimensions count as neither instanced nor
                    // expanded.
                    if (!GCodeExtrusionMeshBuilder.TryResolveDimensions(segment, layer.HeightMillimeters,
                            diameter, out var dimensions))
                        continue;
                    // A segment is instanced only if its section survived the first pass; every
                    // other segment is expanded.
                    if (allowInstances &&
                        GCodeExtrusionInstances.TryCreate(new GCodeExtrusionPrism(segment, layer.Z, dimensions),
                            out var section, out _) &&
                        sections.Contains(section))
                        instanceCount++;
                    else
                        expandedCount++;
                }
                // Keyed by layer.Index. Example: 100 instances and 3 expanded segments give 51200
                // + 15360 = 66560 bytes.
                layerBytes[layer.Index] = checked((instanceCount - instanceStart) * ReservedBytesPerInstance +
                    (expandedCount - expandedStart) * ReservedBytesPerSegment);
            }
        }
        // One chunk per 16 layers plus 2, so 40 layers give 4 chunks and a null document gives 2.
        var chunkCount = (document?.Layers.Count ?? 0) / 16 + 2;
        return new GCodeExtrusionScenePlan(sections, instanceCount, expandedCount,
                RequiresLineFallback(expandedCount, instanceCount, sections.Count, chunkCount, maximumBytes))
            { LayerBytes = layerBytes, MaximumBytes = maximumBytes };
    }
}

public sealed record GCodePreviewSourceIdentity(
    string Path,
    long LengthBytes,
    string Sha256,
    DateTime LastWriteTimeUtc)
{
    public static GCodePreviewSourceIdentity Empty { get; } = new(string.Empty, 0, string.Empty, default);
}

public sealed record GCodePreviewParseProgress(
    long ProcessedLines,
    long SourceLengthBytes,
    bool Completed)
{
    public long ProcessedBytes { get; init; }
}

public sealed record GCodeExtrusionScenePlan(
    IReadOnlySet<GCodeExtrusionSection> Sections,
    long InstanceCount,
    long ExpandedCount,
    bool RequiresLineFallback)
{
    /// <summary>
    /// When this is null, range checks reuse the whole-document fallback flag.
    /// </summary>
    public IReadOnlyDictionary<int, long>? LayerBytes { get; init; }

    public long MaximumBytes { get; init; } = GCodePreviewGeometryBudget.MaximumSolidBytes;

    /// <summary>
    /// Sums the stored bytes of layer indices from first to last inclusive, then adds scratch and
    /// the shared-section cost for that range's chunk count. Example: layers 0 to 31 with 10
    /// sections add 10 * 4 * 5120 = 204800 bytes. A reversed range sums nothing and uses 2 chunks.
    /// </summary>
    public long CalculateRangeBytes(int first, int last)
    {
        var cumulative = LayerBytes?.Where(pair => pair.Key >= first && pair.Key <= last)
            .Sum(static pair => pair.Value) ?? 0;
        return GCodePreviewGeometryBudget.ScratchBytes + cumulative + (long)Sections.Count *
            (Math.Max(0, last - first + 1) / 16 + 2) *
            GCodePreviewGeometryBudget.ReservedBytesPerSegment;
    }

    /// <summary>
    /// Comparing the total, scratch included, against MaximumBytes matches RequiresLineFallback
    /// comparing against MaximumBytes minus scratch.
    /// </summary>
    public bool RequiresLineFallbackForRange(int first, int last) =>
        LayerBytes is null ? RequiresLineFallback : CalculateRangeBytes(first, last) > MaximumBytes;
}

/// <summary>只读、顺序读取的输入流包装，附带大小限制与哈希校验。</summary>
internal sealed class GCodePreviewInput : Stream
{
    /// <summary>
    /// The 4 GiB cap is checked against the file size at construction and against the stream
    /// position on every read.
    /// </summary>
    private const long MaximumInputBytes = 4L * 1024 * 1024 * 1024;
    private const int MaximumLineCharacters = 64 * 1024;
    /// <summary>
    /// StrictEncoding throws on invalid bytes, while CommentEncoding substitutes replacement
    /// characters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictEncoding = new(false, true);
    private static readonly System.Text.UTF8Encoding CommentEncoding = new(false, false);
    private readonly FileStream _file;
    private readonly CancellationToken _token;
    private readonly System.Security.Cryptography.IncrementalHash _hash =
        System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
    /// <summary>
    /// Counts every byte handed out in lines, newline bytes included, so after a full read it
    /// should equal Length.
    /// </summary>
    public long ConsumedLineBytes { get; private set; }
    private readonly DateTime _lastWrite;
    private readonly long _length;
    private bool _atEnd;

    public GCodePreviewInput(string path, CancellationToken token)
    {
        _token = token;
        _token.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        // Empty files are rejected along with oversize ones.
        if (info.Length <= 0 || info.Length > MaximumInputBytes)
            throw new InvalidDataException("G-code 输入大小超过完整预览的安全范围。");
        _lastWrite = info.LastWriteTimeUtc;
        _length = info.Length;
        // Length and write time are captured before opening; FileShare.Read lets other processes
        // read the file but not open it for writing.
        _file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read,
            MaximumLineCharacters, FileOptions.SequentialScan);
    }

    public IEnumerable<string> ReadLines()
    {
        const int chunk = 64 * 1024;
        var buffer = new byte[chunk];
        using var carry = new MemoryStream(chunk);
        var firstByte = true;
        // Read is used rather than the inner file, so every byte passes through the hash and the
        // cancellation check.
        for (int count; (count = Read(buffer, 0, chunk)) > 0;)
        {
            var start = 0;
            for (var index = 0; index < count; index++)
            {
                if (buffer[index] != (byte)'\n')
                    continue;
                // The length includes the newline byte, and the 65536 cap applies to the bytes
                // carried over from earlier chunks plus this piece.
                var length = index - start + 1;
                if (carry.Length + length > MaximumLineCharacters)
                    throw new InvalidDataException("G-code 单行超过安全长度上限。");
                carry.Write(buffer, start, length);
                ConsumedLineBytes += carry.Length;
                // GetBuffer avoids a copy; the string is decoded before SetLength lets the buffer
                // be reused.
                yield return DecodeLine(carry.GetBuffer(), 0, checked((int)carry.Length), firstByte);
                firstByte = false;
                carry.SetLength(0);
                start = index + 1;
            }
            // An unterminated tail is capped before it is carried into the next chunk, so a long
            // line without newlines fails early.
            if (count - start > MaximumLineCharacters - carry.Length)
                throw new InvalidDataException("G-code 单行超过安全长度上限。");
            carry.Write(buffer, start, count - start);
        }
        // A final line without a newline is still emitted and counted.
        if (carry.Length > 0)
        {
            ConsumedLineBytes += carry.Length;
            yield return DecodeLine(carry.GetBuffer(), 0, checked((int)carry.Length), firstByte);
        }
    }

    /// <summary>解码一行；注释之前的部分须为严格 UTF-8，并去除尾随 <c>\r</c>。</summary>
    private static string DecodeLine(byte[] buffer, int offset, int length, bool first)
    {
        ReadOnlySpan<byte> span = buffer.AsSpan(offset, length);
        var comment = span.IndexOf((byte)';');
        // The count is discarded; the call only makes invalid UTF-8 before the first ';' throw.
        StrictEncoding.GetCharCount(comment < 0 ? span : span[..comment]);
        // The whole line, comment included, is decoded leniently.
        var line = CommentEncoding.GetString(span);
        if (line.Length > MaximumLineCharacters)
            throw new InvalidDataException("G-code 单行超过安全长度上限。");
        // Only the first line has a leading BOM removed.
        return (first ? line.TrimStart('\uFEFF') : line).TrimEnd('\r');
    }

    public GCodePreviewSourceIdentity Complete()
    {
        _token.ThrowIfCancellationRequested();
        // This requires that Read returned 0, that all bytes were consumed as lines, and that the
        // file's length and write time are unchanged.
        if (!_atEnd || ConsumedLineBytes != Length || _file.Length != Length ||
            File.GetLastWriteTimeUtc(_file.Name) != _lastWrite)
            throw new IOException("G-code 在解析期间发生变化，请重新打开。");
        return new GCodePreviewSourceIdentity(
            _file.Name, _file.Length, Convert.ToHexString(_hash.GetHashAndReset()), _lastWrite);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position
    {
        // Reports the inner position, but the stream is forward-only and cannot be set.
        get => _file.Position;
        set => throw new NotSupportedException();
    }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        _token.ThrowIfCancellationRequested();
        var read = _file.Read(buffer);
        // Only the bytes actually read are hashed, before the end-of-file check.
        _hash.AppendData(buffer[..read]);
        if (read == 0)
            _atEnd = true;
        // This catches a file that grew past 4 GiB after it was opened.
        if (_file.Position > MaximumInputBytes)
            throw new InvalidDataException("G-code 输入超过安全大小上限。");
        return read;
    }

    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes both the file handle and the hash state, which this stream owns.
            _file.Dispose();
            _hash.Dispose();
        }
        base.Dispose(disposing);
    }
}
