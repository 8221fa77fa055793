/*
 * Reads exactly one response frame: a 4-byte little-endian length, that many payload bytes, and
 * then end of stream. Any deviation throws InvalidDataException with a code message.
 */
using System.Buffers.Binary;

namespace Brinelor.Desktop.Cad;

internal static class DesktopCadBrepResponseFrame
{
    internal static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        try
        {
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // Reject empty frames and frames larger than 256 MiB.
            if (length < 1 || length > 256 * 1024 * 1024)
                throw new InvalidDataException("BREP_RESPONSE_LIMIT");
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            // After the payload, the peer must have closed the stream; a single extra byte rejects
            // the whole response.
            if (await stream.ReadAsync(header.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) != 0)
                throw new InvalidDataException("BREP_RESPONSE_TRAILING_DATA");
            return payload;
        }
        catch (EndOfStreamException ex)
        {
            // ReadExactlyAsync throws EndOfStreamException when the stream ends early, which is
            // reported here as a disconnect.
            throw new InvalidDataException("BREP_RESPONSE_DISCONNECTED", ex);
        }
    }
}
