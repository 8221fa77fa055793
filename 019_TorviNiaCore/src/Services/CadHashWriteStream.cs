/*
 * Adapts an IncrementalHash into a write-only Stream, so bytes written into it are fed to the
 * hash. Reading, seeking, length and position all throw NotSupportedException, and Flush does
 * nothing because nothing is buffered here.
 */
namespace TorviNia.Core.Services;

internal sealed class CadHashWriteStream : Stream
{
    private System.Security.Cryptography.IncrementalHash? _inner;
    internal const int BlockBytes = 65_536;
    public CadHashWriteStream(System.Security.Cryptography.IncrementalHash algorithm) => _inner = algorithm;
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    /// <summary>
    /// The array overload forwards to the span overload, so an offset or count outside the array
    /// throws from AsSpan before any data is hashed.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            // Feeds the span in slices of at most BlockBytes. For example, a 150,000-byte write
            // becomes appends of 65,536, 65,536 and 18,928 bytes.
            var length = Math.Min(buffer.Length, BlockBytes);
            _inner!.AppendData(buffer[..length]);
            buffer = buffer[length..];
        }
    }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
