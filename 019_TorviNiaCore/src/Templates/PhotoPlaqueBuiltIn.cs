using System.Buffers.Binary;
using System.IO.Compression;

namespace TorviNia.Core.Templates;

/// <summary>
/// The built-in demo photo (PhotoPlaqueTemplateDefinition.DemoImageId) that presets evaluate
/// without an upload. Placeholder art: the product's demo photo is not in any part, so this is a
/// blank mid-grey 64 x 64 greyscale PNG.
/// </summary>
public static class PhotoPlaqueBuiltIn
{
    private const int Size = 64;

    public static byte[] DemoBytes { get; } = BlankPng();

    private static byte[] BlankPng()
    {
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Size);
        header[8] = 8; // bit depth; colour type 0 (greyscale), default compression/filter/interlace
        Chunk(png, "IHDR", header);
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (var row = 0; row < Size; row++)
            {
                zlib.WriteByte(0); // filter: none
                zlib.Write(Enumerable.Repeat((byte)128, Size).ToArray());
            }
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(number, PhotoPlaquePngCodec.Crc32(body));
        png.Write(number);
    }
}
