using System.Buffers.Binary;
using System.Text.Json;

namespace TorviNia.Core.Importing;

public static partial class GlbMaterialResourceReader
{
    /// <summary>
    /// Reads the GLB container (12-byte header, JSON chunk, optional BIN chunk) and returns the
    /// textures of its materials by material index. The stream must be seekable.
    /// </summary>
    public static IReadOnlyDictionary<int, GlbMaterialTextureResource> Read(Stream stream, string? resourceDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek) throw new InvalidDataException("GLB 流必须可定位。");
        Span<byte> header = stackalloc byte[12];
        ReadExactly(stream, header);
        // Magic, container version 2 and a total length that fits the stream.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != GlbMagic || BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != 2)
            throw new InvalidDataException("不是 GLB 2.0 文件。");
        long total = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
        if (total > stream.Length) throw new InvalidDataException("GLB 文件长度无效。");

        Span<byte> chunk = stackalloc byte[8];
        ReadExactly(stream, chunk);
        var jsonLength = BinaryPrimitives.ReadUInt32LittleEndian(chunk);
        // The first chunk must be JSON.
        if (BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]) != JsonChunkType || jsonLength == 0 || jsonLength > MaximumJsonBytes || 20 + (long)jsonLength > total)
            throw new InvalidDataException("GLB 缺少 JSON 块。");
        var json = new byte[jsonLength];
        ReadExactly(stream, json);
        long binaryOffset = -1;
        int binaryLength = 0;
        if (stream.Position + 8 <= total)
        {
            ReadExactly(stream, chunk);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(chunk);
            if (BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]) == BinaryChunkType)
            {
                if (stream.Position + (long)length > total || length > int.MaxValue) throw new InvalidDataException("GLB BIN 块长度无效。");
                binaryOffset = stream.Position;
                binaryLength = (int)length;
            }
        }

        using var document = JsonDocument.Parse(TrimJsonPadding(json));
        return ReadMaterialTextures(stream, document.RootElement, binaryOffset, binaryLength, resourceDirectory);
    }
}
