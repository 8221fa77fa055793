/*
 * Turns STL mesh bytes, binary or ASCII, into a CadMeshData whose vertices are never shared: each
 * triangle gets three vertices with its own normal, and indices run 0, 1, 2, … in order. Two
 * parallel entry routes exist: the span methods parse a buffer already in memory, while
 * ImportAsync reads a seekable stream in blocks or bounded lines on a worker task. Both routes
 * pick binary only when the count at byte 80 exactly predicts the total length, and otherwise fall
 * back to UTF-8 text. Shared helpers enforce the caller's triangle cap, parse and normalise
 * vectors, and choose mesh limits from that cap before the final Validate call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public static class StlMeshImporter
{
    /// <summary>
    /// 80 header bytes followed by the 4-byte little-endian triangle count stored at offset 80.
    /// </summary>
    private const int HeaderLength = 84;
    /// <summary>
    /// Each record is 12 bytes of normal, 36 bytes for three positions, and 2 trailing bytes that
    /// are skipped.
    /// </summary>
    private const int TriangleRecordLength = 50;

    public const int MobileMaximumTriangleCount = 666_666;
    public const int DesktopMaximumTriangleCount = 1_000_000;
    public const int MaximumSupportedTriangleCount = 10_000_000;
    /// <summary>
    /// Kept a power of two, because ReadAsciiStream masks with it to report every 4096 triangles.
    /// </summary>
    private const int StreamingTrianglesPerBlock = 4096;
    /// <summary>
    /// Used both as the StreamReader buffer size and as the character limit of ReadBoundedLine.
    /// </summary>
    private const int MaximumAsciiLineCharacters = 16384;
    /// <summary>
    /// Per-vertex byte estimate, plus four bytes for the index, that is passed to allocationCheck;
    /// it is not read from CadMeshVertex.
    /// </summary>
    private const int CompactVertexBytes = 64;

    /// <summary>
    /// The cap is validated before format detection, so an out-of-range cap throws
    /// ArgumentOutOfRangeException even for empty data.
    /// </summary>
    public static CadMeshData Import(
        ReadOnlySpan<byte> data,
        int maximumTriangleCount = MobileMaximumTriangleCount)
    {
        ValidateMaximumTriangleCount(maximumTriangleCount);
        // A buffer that fails the exact-length test, including a binary file with a wrong count,
        // is parsed as text and usually fails there with a text error.
        if (LooksLikeExactBinary(data))
        {
            return ImportBinary(data, maximumTriangleCount);
        }

        return ImportAscii(data, maximumTriangleCount);
    }

    public static CadMeshData ImportBinary(
        ReadOnlySpan<byte> data,
        int maximumTriangleCount = MobileMaximumTriangleCount)
    {
        ValidateMaximumTriangleCount(maximumTriangleCount);
        if (data.Length < HeaderLength)
        {
            throw new InvalidDataException("STL 文件长度不足。");
        }

        // A uint, so a count above int.MaxValue still compares correctly against the int cap below
        // through widening.
        var triangleCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(80, 4));
        if (triangleCount == 0)
        {
            throw new InvalidDataException("STL 不包含三角面。");
        }
        if (triangleCount > maximumTriangleCount)
        {
            throw new InvalidDataException($"STL 包含 {triangleCount:N0} 个三角面，超过 {maximumTriangleCount:N0} 个三角面的安全上限。");
        }

        // The long multiply keeps a huge count from overflowing; for example, 2 triangles require
        // exactly 84 + 100 = 184 bytes.
        var expectedLength = HeaderLength + (long)triangleCount * TriangleRecordLength;
        if (data.Length != expectedLength)
        {
            throw new InvalidDataException("STL 文件长度与三角面数量不一致。");
        }

        // Safe from overflow in practice because the cap is at most 10,000,000, so three times it
        // fits in an int.
        var vertices = new CadMeshVertex[checked((int)triangleCount * 3)];
        var indices = new int[vertices.Length];
        var offset = HeaderLength;
        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            // The stored normal is used as-is: unlike the ASCII path, it is neither normalised nor
            // replaced when it is zero.
            var normal = new CadVector3(
                ReadSingle(data, offset),
                ReadSingle(data, offset + 4),
                ReadSingle(data, offset + 8));
            offset += 12;

            for (var corner = 0; corner < 3; corner++)
            {
                var position = new CadVector3(
                    ReadSingle(data, offset),
                    ReadSingle(data, offset + 4),
                    ReadSingle(data, offset + 8));
                offset += 12;

                var index = triangle * 3 + corner;
                vertices[index] = new CadMeshVertex(position, normal);
                // Identity indexing: triangle 2, corner 1 gives index 7 both for its vertex slot
                // and for its index value.
                indices[index] = index;
            }

            // Skips the 2 trailing bytes, leaving offset at the next record, 84 + 50 × (triangle +
            // 1).
            offset += 2;
        }

        // Limits follow the cap that was passed in, not the actual triangle count.
        var mesh = new CadMeshData(vertices, indices)
        {
            Limits = GetMeshLimits(maximumTriangleCount),
        };
        mesh.Validate();
        return mesh;
    }

    /// <summary>
    /// Lines other than facet normal, vertex and endfacet, such as solid, outer loop and endloop,
    /// are ignored, so those keywords are not checked.
    /// </summary>
    public static CadMeshData ImportAscii(
        ReadOnlySpan<byte> data,
        int maximumTriangleCount = MobileMaximumTriangleCount)
    {
        ValidateMaximumTriangleCount(maximumTriangleCount);
        if (data.IsEmpty)
        {
            throw new InvalidDataException("STL 文件为空。");
        }

        string text;
        try
        {
            // throwOnInvalidBytes turns any non-UTF-8 byte into the DecoderFallbackException
            // caught below, so a corrupt binary file fails here.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("STL 既不是有效二进制，也不是 UTF-8 ASCII STL。", exception);
        }

        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        // Holds the normal from the latest facet line until its endfacet; it is overwritten on
        // every facet.
        var fileNormal = CadVector3.Zero;
        var facetVertices = new List<CadVector3>(3);
        var insideFacet = false;

        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } lineText)
        {
            var line = lineText.Trim();
            // Matching is case-insensitive and ignores leading and trailing whitespace because of
            // the Trim above.
            if (line.StartsWith("facet normal", StringComparison.OrdinalIgnoreCase))
            {
                if (insideFacet)
                {
                    throw new InvalidDataException("ASCII STL 包含嵌套或未结束的 facet。");
                }

                fileNormal = ParseVector(line["facet normal".Length..], "法线");
                facetVertices.Clear();
                insideFacet = true;
            }
            else if (line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
            {
                if (!insideFacet)
                {
                    throw new InvalidDataException("ASCII STL 顶点不在 facet 中。");
                }
                // Rejects a fourth vertex at once instead of waiting for endfacet.
                if (facetVertices.Count >= 3)
                {
                    throw new InvalidDataException("ASCII STL 每个 facet 必须恰好包含 3 个顶点。");
                }

                facetVertices.Add(ParseVector(line["vertex".Length..], "顶点"));
            }
            else if (line.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase))
            {
                if (!insideFacet || facetVertices.Count != 3)
                {
                    throw new InvalidDataException("ASCII STL facet 没有恰好包含 3 个顶点。");
                }
                // Checked before the facet is added, so with a cap of 1 the second endfacet throws
                // while one triangle is stored.
                if (vertices.Count / 3 >= maximumTriangleCount)
                {
                    throw new InvalidDataException($"STL 三角面数量超过 {maximumTriangleCount:N0} 个三角面的安全上限。");
                }

                // A zero, tiny or non-finite file normal is replaced by one computed from the
                // corners, and that path throws for a degenerate triangle.
                var normal = IsUsableNormal(fileNormal)
                    ? Normalize(fileNormal)
                    : CalculateNormal(facetVertices[0], facetVertices[1], facetVertices[2]);
                foreach (var facetVertex in facetVertices)
                {
                    indices.Add(vertices.Count);
                    vertices.Add(new CadMeshVertex(facetVertex, normal));
                }
                facetVertices.Clear();
                insideFacet = false;
            }
        }

        // Catches a file that ends after facet normal or after vertex lines without endfacet.
        if (insideFacet || facetVertices.Count != 0)
        {
            throw new InvalidDataException("ASCII STL 末尾包含未结束的 facet。");
        }
        // After the checks above, vertices grow only in groups of three, so in practice this
        // rejects files with no facets at all.
        if (vertices.Count < 3 || vertices.Count % 3 != 0)
        {
            throw new InvalidDataException("ASCII STL 不包含完整三角面。");
        }

        var mesh = new CadMeshData(vertices.ToArray(), indices.ToArray())
        {
            Limits = GetMeshLimits(maximumTriangleCount),
        };
        mesh.Validate();
        return mesh;
    }

    /// <summary>
    /// Exact-length match only: for example, a 134-byte buffer whose count field reads 1 is binary,
    /// but the same count in a 135-byte buffer is not.
    /// </summary>
    private static bool LooksLikeExactBinary(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
        {
            return false;
        }

        var triangleCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(80, 4));
        return triangleCount > 0 && HeaderLength + (long)triangleCount * TriangleRecordLength == data.Length;
    }

    /// <summary>
    /// Extra tokens after the third are ignored; fewer than three, unparsable numbers, NaN or
    /// infinity throw with the field name inserted.
    /// </summary>
    private static CadVector3 ParseVector(string value, string fieldName)
    {
        // A null separator array splits on any whitespace, so tabs and repeated spaces between
        // numbers are accepted.
        var parts = value.Split(
            separator: (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Invariant culture means "1.5" parses and "1,5" does not, whatever the machine locale is.
        if (
            parts.Length < 3
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
            || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            throw new InvalidDataException($"ASCII STL {fieldName}无效。");
        }

        return new CadVector3(x, y, z);
    }

    private static bool IsUsableNormal(CadVector3 value)
    {
        var length = value.X * value.X + value.Y * value.Y + value.Z * value.Z;
        // The squared-length threshold 1e-20 corresponds to a length of about 1e-10; shorter
        // normals are treated as absent.
        return double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z)
            && length > 1e-20;
    }

    /// <summary>
    /// Only called after IsUsableNormal has passed, so the length is never zero here.
    /// </summary>
    private static CadVector3 Normalize(CadVector3 value)
    {
        var length = Math.Sqrt(value.X * value.X + value.Y * value.Y + value.Z * value.Z);
        return new CadVector3(value.X / length, value.Y / length, value.Z / length);
    }

    /// <summary>
    /// The triangle's normal is taken from CadTriangleGeometry.TryGetUnitNormal; when it reports
    /// failure the triangle is treated as degenerate and the import throws.
    /// </summary>
    private static CadVector3 CalculateNormal(CadVector3 first, CadVector3 second, CadVector3 third)
    {
        if (!CadTriangleGeometry.TryGetUnitNormal(first, second, third, out var normal))
        {
            throw new InvalidDataException("ASCII STL 包含退化三角面。");
        }

        return normal;
    }

    /// <summary>
    /// Accepted range is 1 to 10,000,000 inclusive; zero or negative values also throw.
    /// </summary>
    private static void ValidateMaximumTriangleCount(int maximumTriangleCount)
    {
        if (maximumTriangleCount <= 0 || maximumTriangleCount > MaximumSupportedTriangleCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumTriangleCount),
                $"STL 三角面安全上限必须在 1 到 {MaximumSupportedTriangleCount:N0} 之间。");
        }
    }

    /// <summary>
    /// Caps up to 1,000,000, including the mobile default of 666,666, get Default limits; anything
    /// above gets Desktop.
    /// </summary>
    private static CadMeshLimits GetMeshLimits(int maximumTriangleCount) =>
        maximumTriangleCount <= DesktopMaximumTriangleCount
            ? CadMeshLimits.Default
            : CadMeshLimits.Desktop;

    /// <summary>
    /// Reads the bits as a little-endian int and reinterprets them, so the result does not depend
    /// on the host's byte order.
    /// </summary>
    private static float ReadSingle(ReadOnlySpan<byte> data, int offset)
    {
        var bits = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        return BitConverter.Int32BitsToSingle(bits);
    }

    /// <summary>增量读取桌面 STL；不会把文件完整哈希、复制或做按行内存分片。</summary>
    public static Task<CadMeshData> ImportAsync(
        Stream stream,
        int maximumTriangleCount = MobileMaximumTriangleCount,
        IProgress<StlMeshImportProgress>? progress = null,
        Action<long>? allocationCheck = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ValidateMaximumTriangleCount(maximumTriangleCount);
        // Seeking is required because ReadStream reads Position and Length and rewinds after
        // probing the header.
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new ArgumentException("STL 导入需要可读取、可定位的流。", nameof(stream));
        }

        // Parsing runs on a thread-pool task; a token already cancelled before the task starts
        // yields a cancelled task without reading.
        return Task.Run(
            () => ReadStream(
                stream,
                maximumTriangleCount,
                progress,
                allocationCheck,
                cancellationToken),
            cancellationToken);
    }

    private static CadMeshData ReadStream(
        Stream stream,
        int maximumTriangles,
        IProgress<StlMeshImportProgress>? progress,
        Action<long>? allocationCheck,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The import starts at the stream's current position, and all lengths are measured from
        // there rather than from byte zero.
        var start = stream.Position;
        var length = stream.Length - start;
        if (length <= 0)
        {
            throw new InvalidDataException("STL 文件为空。");
        }

        var header = new byte[HeaderLength];
        // A stream shorter than 84 bytes is not an error here; it leaves the count at zero so the
        // ASCII path handles it.
        var headerLength = stream.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false);
        var binaryTriangleCount = headerLength == HeaderLength
            ? BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80, 4)) : 0u;
        // Same exact-length rule as LooksLikeExactBinary; on a match the stream is already
        // positioned at the first record.
        if (binaryTriangleCount > 0
            && HeaderLength + (long)binaryTriangleCount * TriangleRecordLength == length)
        {
            return ReadBinaryStream(
                stream,
                length,
                binaryTriangleCount,
                maximumTriangles,
                progress,
                allocationCheck,
                token);
        }

        // Rewinds past the probed header so the text reader sees the first line.
        stream.Position = start;
        return ReadAsciiStream(stream, length, maximumTriangles, progress, allocationCheck, token);
    }

    private static CadMeshData ReadBinaryStream(
        Stream stream,
        long length,
        uint triangleCount,
        int maximumTriangles,
        IProgress<StlMeshImportProgress>? progress,
        Action<long>? allocationCheck,
        CancellationToken token)
    {
        if (triangleCount > maximumTriangles)
        {
            throw new InvalidDataException(
                $"STL 包含 {triangleCount:N0} 个三角面，超过 {maximumTriangles:N0} 个三角面的安全上限。");
        }

        // The cap check above has already limited the count to at most 10,000,000, so these
        // checked conversions do not throw.
        var triangles = checked((int)triangleCount);
        var vertexCount = checked(triangles * 3);
        progress?.Report(new StlMeshImportProgress(HeaderLength, length, 0, triangles));
        // The callback can reject the whole allocation up front; for example, 1,000 triangles ask
        // for 3,000 × 68 = 204,000 bytes.
        allocationCheck?.Invoke(checked(vertexCount * (long)(CompactVertexBytes + sizeof(int))));
        token.ThrowIfCancellationRequested();
        var vertices = new CadMeshVertex[vertexCount];
        var indices = new int[vertexCount];
        // One 204,800-byte buffer is reused for every block; the last block reads only the
        // remaining records.
        var block = new byte[StreamingTrianglesPerBlock * TriangleRecordLength];
        for (var first = 0; first < triangles; first += StreamingTrianglesPerBlock)
        {
            token.ThrowIfCancellationRequested();
            // The callback receives a zero-byte request before every block.
            allocationCheck?.Invoke(0);
            var count = Math.Min(StreamingTrianglesPerBlock, triangles - first);
            // Throws EndOfStreamException if the stream shrinks after Length was read.
            stream.ReadExactly(block.AsSpan(0, count * TriangleRecordLength));
            for (var local = 0; local < count; local++)
            {
                var record = local * TriangleRecordLength;
                var normal = new CadVector3(
                    ReadSingle(block, record),
                    ReadSingle(block, record + 4),
                    ReadSingle(block, record + 8));
                for (var corner = 0; corner < 3; corner++)
                {
                    // Positions start after the 12-byte normal at 12-byte strides; the 2 trailing
                    // bytes at record + 48 are never read.
                    var source = record + 12 + corner * 12;
                    var position = new CadVector3(
                        ReadSingle(block, source),
                        ReadSingle(block, source + 4),
                        ReadSingle(block, source + 8));
                    // The global triangle index is first + local, giving the same identity
                    // indexing as ImportBinary.
                    var output = (first + local) * 3 + corner;
                    vertices[output] = new CadMeshVertex(position, normal);
                    indices[output] = output;
                }
            }

            // Progress counts bytes consumed from the start position, so the last report equals
            // length.
            var completed = first + count;
            progress?.Report(new StlMeshImportProgress(
                HeaderLength + completed * (long)TriangleRecordLength,
                length,
                completed,
                triangles));
        }

        token.ThrowIfCancellationRequested();
        var mesh = new CadMeshData(vertices, indices)
        {
            Limits = GetMeshLimits(maximumTriangles),
        };
        // The token is passed to Validate so that a long validation can also be cancelled.
        mesh.Validate(token);
        return mesh;
    }

    /// <summary>
    /// Keeps the same facet state machine as ImportAscii but streams lines, uses a fixed three-slot
    /// corner array and grows the lists under allocationCheck.
    /// </summary>
    private static CadMeshData ReadAsciiStream(
        Stream stream,
        long length,
        int maximumTriangles,
        IProgress<StlMeshImportProgress>? progress,
        Action<long>? allocationCheck,
        CancellationToken token)
    {
        // leaveOpen keeps the caller's stream open after the reader is disposed; BOM detection is
        // off, so the decoder alone decides the text.
        using var reader = new StreamReader(
            stream,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            detectEncodingFromByteOrderMarks: false,
            bufferSize: MaximumAsciiLineCharacters,
            leaveOpen: true);
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        // Reused for every facet; cornerCount, not the array contents, tracks how many corners are
        // filled.
        var facetVertices = new CadVector3[3];
        var fileNormal = default(CadVector3);
        var insideFacet = false;
        var cornerCount = 0;
        var triangleCount = 0;
        // Byte progress is reported as null because the reader's buffering hides how far the
        // stream has been consumed.
        progress?.Report(new StlMeshImportProgress(null, length, 0, null));

        try
        {
            // A null result means end of stream, and an empty line comes back as "", so blank
            // lines keep the loop running.
            while (ReadBoundedLine(reader, token) is { } rawLine)
            {
                token.ThrowIfCancellationRequested();
                var line = rawLine.Trim();
                if (line.StartsWith("facet normal", StringComparison.OrdinalIgnoreCase))
                {
                    if (insideFacet)
                    {
                        throw new InvalidDataException("ASCII STL 包含嵌套或未结束的 facet。");
                    }
                    fileNormal = ParseVector(line["facet normal".Length..], "法线");
                    cornerCount = 0;
                    insideFacet = true;
                }
                else if (line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    if (!insideFacet || cornerCount >= 3)
                    {
                        throw new InvalidDataException("ASCII STL 顶点不在合法 facet 中。");
                    }
                    facetVertices[cornerCount++] = ParseVector(line["vertex".Length..], "顶点");
                }
                else if (line.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase))
                {
                    if (!insideFacet || cornerCount != 3)
                    {
                        throw new InvalidDataException("ASCII STL facet 没有恰好包含 3 个顶点。");
                    }
                    if (triangleCount >= maximumTriangles)
                    {
                        throw new InvalidDataException(
                            $"STL 三角面数量超过 {maximumTriangles:N0} 个三角面的安全上限。");
                    }

                    // Growth happens only when the next three vertices would not fit, so
                    // allocationCheck fires once per growth rather than once per facet.
                    var required = checked(vertices.Count + 3);
                    if (required > vertices.Capacity)
                    {
                        // Doubling with a floor of 12,288 and a ceiling of the cap times three:
                        // from capacity 0 it grows to 12,288, then to 24,576, and under a cap of
                        // 5,000 it stops at 15,000.
                        var newCapacity = checked((int)Math.Min(
                            maximumTriangles * 3L,
                            Math.Max((long)required, Math.Max(4096L * 3L, vertices.Capacity * 2L))));
                        // Called before the lists grow, so the callback can throw before the new
                        // arrays are allocated.
                        allocationCheck?.Invoke(checked(newCapacity * (long)(CompactVertexBytes + sizeof(int))));
                        vertices.Capacity = newCapacity;
                        indices.Capacity = newCapacity;
                    }

                    var normal = IsUsableNormal(fileNormal)
                        ? Normalize(fileNormal)
                        : CalculateNormal(facetVertices[0], facetVertices[1], facetVertices[2]);
                    foreach (var facetVertex in facetVertices)
                    {
                        indices.Add(vertices.Count);
                        vertices.Add(new CadMeshVertex(facetVertex, normal));
                    }
                    triangleCount++;
                    insideFacet = false;
                    cornerCount = 0;
                    // Triggers on every 4096th triangle because the mask 4095 is zero exactly at
                    // multiples of 4096.
                    if ((triangleCount & (StreamingTrianglesPerBlock - 1)) == 0)
                    {
                        allocationCheck?.Invoke(0);
                        progress?.Report(new StlMeshImportProgress(null, length, triangleCount, null));
                    }
                }
            }
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("STL 既不是有效二进制，也不是 UTF-8 ASCII STL。", exception);
        }

        // Catches a stream that ends inside a facet, even after some complete triangles.
        if (insideFacet || cornerCount != 0)
        {
            throw new InvalidDataException("ASCII STL 末尾包含未结束的 facet。");
        }
        if (triangleCount == 0)
        {
            throw new InvalidDataException("ASCII STL 不包含完整三角面。");
        }

        token.ThrowIfCancellationRequested();
        // Pre-checks the final ToArray copies, which allocate alongside the lists that still
        // exist.
        allocationCheck?.Invoke(vertices.Count * (long)(CompactVertexBytes + sizeof(int)));
        var mesh = new CadMeshData(vertices.ToArray(), indices.ToArray())
        {
            Limits = GetMeshLimits(maximumTriangles),
        };
        mesh.Validate(token);
        // The last report sets both byte counts to the full length, marking completion only after
        // Validate has returned.
        progress?.Report(
            new StlMeshImportProgress(length, length, triangleCount, triangleCount));
        return mesh;
    }

    /// <summary>
    /// Reads character by character so no line can grow beyond 16,384 characters; a lone '\r', '\n'
    /// or "\r\n" each end a line.
    /// </summary>
    private static string? ReadBoundedLine(StreamReader reader, CancellationToken token)
    {
        var builder = new StringBuilder(128);
        while (true)
        {
            // Cancellation is polled at the start of each line and every 1,024 characters, not on
            // every character.
            if ((builder.Length & 1023) == 0)
            {
                token.ThrowIfCancellationRequested();
            }
            var value = reader.Read();
            if (value < 0)
            {
                // A final line without a terminator is still returned; null only signals that
                // nothing was left.
                return builder.Length == 0 ? null : builder.ToString();
            }
            if (value == '\n')
            {
                return builder.ToString();
            }
            // Peek consumes the '\n' of a "\r\n" pair so it does not come back as an extra empty
            // line.
            if (value == '\r')
            {
                if (reader.Peek() == '\n')
                {
                    reader.Read();
                }
                return builder.ToString();
            }
            // The check precedes Append, so a line of exactly 16,384 characters passes and the
            // 16,385th character throws.
            if (builder.Length >= MaximumAsciiLineCharacters)
            {
                throw new InvalidDataException("ASCII STL 单行超过安全长度。");
            }
            builder.Append((char)value);
        }
    }
}

/// <summary>桌面 STL 增量导入进度；只用于显示，不能单独证明已完成校验。</summary>
public sealed record StlMeshImportProgress(
    long? CompletedBytes,
    long TotalBytes,
    int CompletedTriangles,
    int? TotalTriangles);
