/*
 * Wraps a Stream in a BinaryReader to read binary data with absolute and relative seeks,
 * fixed-length byte strings and big-endian integers. Multi-byte values come from BinaryReader's
 * little-endian reads and are then byte-swapped, so the data is treated as big-endian. When built
 * from a path, the object opens the file itself and disposes it in Dispose along with the reader.
 */
using System;
using System.Buffers.Binary;
using System.IO;

internal class BinaryStreamReader : IDisposable
{
    public readonly Stream Source;
    public readonly BinaryReader Reader;

    /// <summary>
    /// True only when the path constructor opened the file, which tells Dispose to dispose Source.
    /// </summary>
    private readonly bool _ourBaseStream;
    private bool disposedValue;

    public BinaryStreamReader(string file)
    {
        Source = File.Open(file, FileMode.Open);
        _ourBaseStream = true;
        Reader = new BinaryReader(Source);
    }

    public BinaryStreamReader(Stream input)
    {
        Source = input;
        Reader = new BinaryReader(input);
    }

    // RELATIVE  SEEK
    public void SkipShorts(int count)
    {
        SkipBytes(count * 2);
    }

    public void SkipInts(int count)
    {
        SkipBytes(count * 4);
    }

    public void SkipBytes(int count)
    {
        Reader.BaseStream.Seek(count, SeekOrigin.Current);
    }

    public void SkipBytes(uint count)
    {
        Reader.BaseStream.Seek(count, SeekOrigin.Current);
    }

    /// <summary>
    /// Hands back the current offset before jumping to an absolute offset, so the caller can return
    /// later with SeekTo(previousPosition).
    /// </summary>
    public void SwapPosition(uint count, out uint previousPosition)
    {
        previousPosition = Position();
        Reader.BaseStream.Seek(count, SeekOrigin.Begin);
    }

    // ABSOLUTE SEEK

    public void SeekTo(uint count)
    {
        Reader.BaseStream.Seek(count, SeekOrigin.Begin);
    }

    public void SeekFromStart(int count)
    {
        Reader.BaseStream.Seek(count, SeekOrigin.Begin);
    }

    public void SeekTo(long count)
    {
        Reader.BaseStream.Seek(count, SeekOrigin.Begin);
    }

    public uint Position()
    {
        return (uint)Reader.BaseStream.Position;
    }

    /// <summary>
    /// Reads length bytes and widens each one to a char without decoding, so byte 0x41 becomes 'A'
    /// and each byte maps to the code point of the same value.
    /// </summary>
    public string ReadFixedString(int length)
    {
        Span<char> outChars = stackalloc char[length];

        for (var i = 0; i < outChars.Length; i++)
        {
            outChars[i] = (char)Reader.ReadByte();
        }

        return outChars.ToString();
    }

    public string ReadFourCC()
    {
        return ReadFixedString(4);
    }

    public double ReadFixed16()
    {
        return ToFixed16(ReadUInt16BigEndian());
    }

    /// <summary>
    /// Reinterprets raw as a signed 16-bit value with 14 fraction bits: 0x4000 gives 16384 / 16384
    /// = 1.0, 0x2000 gives 0.5, and 0xC000 casts to -16384 and gives -1.0.
    /// </summary>
    public static double ToFixed16(ushort raw)
    {
        return (short)raw / 16384.0;
    }

    public byte ReadUInt8()
    {
        return Reader.ReadByte();
    }

    public sbyte ReadInt8()
    {
        return Reader.ReadSByte();
    }

    public int ReadInt32BigEndian()
    {
        return (int)ReadUInt32BigEndian();
    }

    public int ReadInt16BigEndian()
    {
        return (short)ReadUInt16BigEndian();
    }

    public ushort ReadUInt16BigEndian()
    {
        // BinaryReader reads little-endian, so the bytes 00 01 first give 0x0100, and reversing
        // turns that into 0x0001.
        return BinaryPrimitives.ReverseEndianness(Reader.ReadUInt16());
    }

    public uint ReadUInt32BigEndian()
    {
        return BinaryPrimitives.ReverseEndianness(Reader.ReadUInt32());
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (_ourBaseStream)
                {
                    Source.Dispose();
                }
                Reader.Dispose();
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
