namespace Brinelor.Desktop.Workspace;

/// <summary>
/// Passes reads or writes through to the inner stream and throws InvalidDataException, naming
/// the content, before more than the quota of bytes would pass; each call checks cancellation.
/// Disposing disposes the inner stream.
/// </summary>
internal sealed class ModelQuotaStream(Stream inner, long maximumBytes, CancellationToken cancellationToken, string label) : Stream
{
    private long _bytes;

    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => _bytes;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        cancellationToken.ThrowIfCancellationRequested();
        int read = inner.Read(buffer);
        Count(read);
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Count(buffer.Length);
        inner.Write(buffer);
    }

    public override void Flush() => inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            inner.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Count(int bytes)
    {
        if (_bytes + bytes > maximumBytes)
        {
            throw new InvalidDataException($"{label}超过 {maximumBytes} 字节上限。");
        }
        _bytes += bytes;
    }
}
