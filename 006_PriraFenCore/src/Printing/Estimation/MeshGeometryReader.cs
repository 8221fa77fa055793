/*
 * Turns a model stream into triangles and picks the format from the content. A GLB magic value
 * hands the stream to GlbMeshReader. A header whose triangle count matches the stream length
 * selects binary STL. Anything else is decoded as UTF-8 text and parsed as OBJ or ASCII STL. A
 * non-seekable source is first copied into a local MemoryStream so the later steps can read its
 * length and rewind it. Size caps, triangle caps, malformed data and empty geometry all raise
 * PrintEstimateException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace PriraFen.Core.Printing.Estimation;

internal static class MeshGeometryReader
{
    /// <summary>
    /// Compared with the first four bytes read as a little-endian uint.
    /// </summary>
    private const uint GlbMagic = 0x46546C67;
    // Hard caps bound attacker-controlled memory before throwing PrintEstimateException.
    private const int MaximumModelBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Compared with the stream's byte length, not with the number of decoded characters.
    /// </summary>
    private const int MaximumTextCharacters = 32 * 1024 * 1024;
    /// <summary>
    /// Enforced on binary STL headers and while OBJ and ASCII STL are parsed; GLB input is left to
    /// GlbMeshReader.
    /// </summary>
    private const int MaximumTriangleCount = 1_000_000;
    /// <summary>
    /// Trailing bytes allowed after the last binary STL record before the length no longer counts
    /// as a match.
    /// </summary>
    private const int MaximumBinaryPaddingBytes = 4096;

    public static async Task<IReadOnlyList<Triangle3>> ReadAsync(Stream source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        Stream stream = source;
        MemoryStream? ownedCopy = null;
        if (!source.CanSeek)
        {
            ownedCopy = new MemoryStream();
            var copyBuffer = new byte[80 * 1024];
            int copied;
            while ((copied = await source.ReadAsync(copyBuffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Checked before each write, so the copy never grows past the cap and an oversized
                // stream fails partway through copying.
                if (ownedCopy.Length + copied > MaximumModelBytes)
                {
                    throw new PrintEstimateException("模型超过 64 MB，无法进行本地快速估算。");
                }
                await ownedCopy.WriteAsync(copyBuffer.AsMemory(0, copied), cancellationToken).ConfigureAwait(false);
            }
            // The copy is rewound so the length checks and header read below start from byte 0.
            ownedCopy.Position = 0;
            stream = ownedCopy;
        }

        try
        {
        // Fewer than four bytes cannot hold the GLB magic value, and no supported format fits in
        // that space.
        if (stream.Length < 4)
        {
            throw new PrintEstimateException("模型文件过短，无法识别格式。");
        }
        if (stream.Length > MaximumModelBytes)
        {
            throw new PrintEstimateException("模型超过 64 MB，无法进行本地快速估算。");
        }

        // At most 84 bytes are read: an 80-byte STL header plus a 4-byte triangle count. The
        // checked cast cannot overflow because the length is already capped at 64 MB.
        var header = new byte[Math.Min(84, checked((int)stream.Length))];
        stream.Position = 0;
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        // Rewinding here lets the GLB and text readers start at byte 0; the binary STL reader
        // moves to byte 84 on its own.
        stream.Position = 0;

        if (header.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(header) == GlbMagic)
        {
            return await GlbMeshReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
        }

        if (TryGetBinaryStlTriangleCount(header, stream.Length, out var triangleCount))
        {
            return await ReadBinaryStlAsync(stream, triangleCount, cancellationToken).ConfigureAwait(false);
        }

        return await ReadTextMeshAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Only the local copy is disposed; the caller's stream is left open.
            ownedCopy?.Dispose();
        }
    }

    private static bool TryGetBinaryStlTriangleCount(
        ReadOnlySpan<byte> header,
        long streamLength,
        out int triangleCount)
    {
        triangleCount = 0;
        if (header.Length < 84)
        {
            return false;
        }

        uint triangleField = BinaryPrimitives.ReadUInt32LittleEndian(header[80..84]);
        // The arithmetic uses long so that a count near uint.MaxValue times 50 cannot overflow. A
        // count of 2 expects 84 + 100 = 184 bytes.
        long expectedLengthAt84Bytes = 84L + ((long)triangleField * 50);

        // With a count of 2, a stream of 184 to 4280 bytes matches. Any other length returns
        // false, and the caller falls back to text parsing.
        if (expectedLengthAt84Bytes > streamLength || streamLength - expectedLengthAt84Bytes > MaximumBinaryPaddingBytes)
        {
            return false;
        }

        // The cap is checked only after the lengths match, so a text file whose bytes 80–83 happen
        // to look like a large count is not rejected here.
        if (triangleField > MaximumTriangleCount)
        {
            throw new PrintEstimateException($"二进制 STL 超过 {MaximumTriangleCount} 个三角面。");
        }

        triangleCount = checked((int)triangleField);
        // A zero count returns false, so an empty binary STL falls through to text parsing and
        // fails there.
        return triangleCount > 0;
    }

    private static async Task<IReadOnlyList<Triangle3>> ReadBinaryStlAsync(
        Stream stream,
        int triangleCount,
        CancellationToken cancellationToken)
    {
        // Each 50-byte record holds a 12-byte normal, three vertices at offsets 12, 24 and 36, and
        // a 2-byte attribute. The normal and attribute are skipped.
        stream.Position = 84;
        var record = new byte[50];
        var triangles = new List<Triangle3>(triangleCount);
        for (var index = 0; index < triangleCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await stream.ReadExactlyAsync(record, cancellationToken).ConfigureAwait(false);
            triangles.Add(new Triangle3(
                ReadVector(record, 12),
                ReadVector(record, 24),
                ReadVector(record, 36)));
        }

        return triangles;
    }

    /// <summary>
    /// Reads three consecutive little-endian floats starting at the offset.
    /// </summary>
    private static Vector3 ReadVector(ReadOnlySpan<byte> bytes, int offset) => new(
        BinaryPrimitives.ReadSingleLittleEndian(bytes[offset..(offset + 4)]),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[(offset + 4)..(offset + 8)]),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[(offset + 8)..(offset + 12)]));

    private static async Task<IReadOnlyList<Triangle3>> ReadTextMeshAsync(Stream stream, CancellationToken cancellationToken)
    {
        if (stream.Length > MaximumTextCharacters)
        {
            throw new PrintEstimateException("文本模型超过 32 MB，无法进行本地快速估算。");
        }
        stream.Position = 0;
        // leaveOpen keeps the stream open when the reader is disposed. A byte-order mark, if
        // present, overrides UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        // OBJ is tested first, so text that starts with "solid" but also has "v " and "f " lines
        // is parsed as OBJ.
        if (LooksLikeObj(text))
        {
            return ReadObj(text, cancellationToken);
        }

        if (text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase))
        {
            return ReadAsciiStl(text, cancellationToken);
        }

        throw new PrintEstimateException("仅支持 GLB、STL 或 OBJ 模型。");
    }

    /// <summary>
    /// Returns true once it has seen both a line starting with "v " and a line starting with "f ",
    /// in any order, after leading whitespace. "vn" and "vt" lines do not match because of the
    /// required space.
    /// </summary>
    private static bool LooksLikeObj(string text)
    {
        var hasVertex = false;
        var hasFace = false;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            var span = line.AsSpan().TrimStart();
            hasVertex |= span.StartsWith("v ", StringComparison.Ordinal);
            hasFace |= span.StartsWith("f ", StringComparison.Ordinal);
            if (hasVertex && hasFace)
            {
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<Triangle3> ReadObj(string text, CancellationToken cancellationToken)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<Triangle3>();
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } rawLine)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Lines other than "v " and "f " are ignored, such as normals, texture coordinates,
            // comments and groups.
            var line = rawLine.Trim();
            if (line.StartsWith("v ", StringComparison.Ordinal))
            {
                var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // Fields after the third coordinate, such as a w weight, are ignored.
                if (parts.Length < 4)
                {
                    throw new PrintEstimateException("OBJ 顶点行字段不足。");
                }
                vertices.Add(new Vector3(
                    ParseFloat(parts[1], "OBJ X"),
                    ParseFloat(parts[2], "OBJ Y"),
                    ParseFloat(parts[3], "OBJ Z")));
            }
            else if (line.StartsWith("f ", StringComparison.Ordinal))
            {
                var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    throw new PrintEstimateException("OBJ 面至少需要 3 个顶点。");
                }
                // Indices resolve only against vertices read so far, so a face that refers to a
                // vertex defined later throws.
                var first = ParseObjIndex(parts[1], vertices.Count);
                var second = ParseObjIndex(parts[2], vertices.Count);
                // Fan triangulation turns f 1 2 3 4 into the triangles (1,2,3) and (1,3,4).
                for (var index = 3; index < parts.Length; index++)
                {
                    var third = ParseObjIndex(parts[index], vertices.Count);
                    triangles.Add(new Triangle3(vertices[first], vertices[second], vertices[third]));
                    // Fan triangulation preserves convex and common planar-polygon coverage for estimates.
                    second = third;
                    // Checked inside the fan loop, so one very long face line cannot build past
                    // the cap.
                    if (triangles.Count > MaximumTriangleCount)
                    {
                        throw new PrintEstimateException("OBJ 三角面超过本地估算安全上限。");
                    }
                }
            }
        }

        if (triangles.Count == 0)
        {
            throw new PrintEstimateException("OBJ 不包含可估算的三角面。");
        }
        return triangles;
    }

    private static IReadOnlyList<Triangle3> ReadAsciiStl(string text, CancellationToken cancellationToken)
    {
        // Collects vertex lines in file order and ignores facet and loop keywords. Every three
        // consecutive vertices form one triangle, whatever the loop boundaries are.
        var current = new List<Vector3>(3);
        var triangles = new List<Triangle3>();
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } rawLine)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = rawLine.Trim();
            if (!line.StartsWith("vertex ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Exactly the keyword plus three coordinates; extra or missing tokens are rejected.
            if (parts.Length != 4)
            {
                throw new PrintEstimateException("ASCII STL 顶点行格式无效。");
            }
            current.Add(new Vector3(
                ParseFloat(parts[1], "STL X"),
                ParseFloat(parts[2], "STL Y"),
                ParseFloat(parts[3], "STL Z")));
            if (current.Count == 3)
            {
                triangles.Add(new Triangle3(current[0], current[1], current[2]));
                current.Clear();
                if (triangles.Count > MaximumTriangleCount)
                {
                    throw new PrintEstimateException("STL 三角面超过本地估算安全上限。");
                }
            }
        }
        // Leftover vertices mean the vertex count was not a multiple of three.
        if (current.Count != 0)
        {
            throw new PrintEstimateException("ASCII STL 包含不完整三角面。");
        }
        if (triangles.Count == 0)
        {
            throw new PrintEstimateException("ASCII STL 不包含可估算的三角面。");
        }
        return triangles;
    }

    private static int ParseObjIndex(string value, int vertexCount)
    {
        // For a token such as "7/2/5" only "7" is kept; texture and normal indices are dropped.
        var faceToken = value.Split('/')[0];
        if (!int.TryParse(faceToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out var oneBased) || oneBased == 0)
        {
            throw new PrintEstimateException($"OBJ 面索引无效：{faceToken}");
        }
        // Positive indices are one-based and negative ones count back from the end. With 5
        // vertices, 3 gives index 2 and -1 gives index 4.
        var index = oneBased > 0 ? oneBased - 1 : vertexCount + oneBased;
        // The uint cast also catches negative results. With 5 vertices, -6 gives -1, which becomes
        // a huge unsigned value.
        if ((uint)index >= (uint)vertexCount)
        {
            throw new PrintEstimateException($"OBJ 面索引超出顶点范围：{faceToken}");
        }
        return index;
    }

    private static float ParseFloat(string value, string label)
    {
        // Invariant culture fixes '.' as the decimal separator, and NaN or infinity tokens are
        // rejected.
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !float.IsFinite(result))
        {
            throw new PrintEstimateException($"{label} 不是有限数字。");
        }
        return result;
    }
}
