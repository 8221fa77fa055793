/*
 * Frames and unframes ESP packets laid out as start byte 0xEB, a length byte, a command byte, the
 * data, a CRC-8 and end byte 0x0A. The length byte counts the command plus the data, so a whole
 * frame is always length + 4 bytes. Encode and TryDecode share this layout, and the CRC covers
 * only the command and data bytes.
 */
using System;

namespace PriraFen.Core.Printers.Legacy.Belraren;

public sealed record BelrarenPacket(byte Command, byte[] Data);

public static class BelrarenPacketProtocol
{
    public const byte StartByte = 0xEB;
    public const byte EndByte = 0x0A;

    public static byte[] Encode(byte command, ReadOnlySpan<byte> data)
    {
        // With at most 254 data bytes, the length byte (data + 1) can be at most 255 and still
        // fits in one byte.
        if (data.Length > 254)
            throw new ArgumentOutOfRangeException(nameof(data), "ESP frame data cannot exceed 254 bytes.");

        var frameDataLength = data.Length + 1;
        // Example: 200 data bytes give a length byte of 201 and a 205-byte frame.
        var frame = new byte[frameDataLength + 4];
        frame[0] = StartByte;
        frame[1] = (byte)frameDataLength;
        frame[2] = command;
        data.CopyTo(frame.AsSpan(3));
        frame[^2] = ComputeCrc8(frame.AsSpan(2, frameDataLength));
        frame[^1] = EndByte;
        return frame;
    }

    public static bool TryDecode(ReadOnlySpan<byte> frame, out BelrarenPacket? packet, out BelrarenPacketError error)
    {
        packet = null;
        error = BelrarenPacketError.None;
        // Five bytes is the smallest valid frame: start, length 1, command, CRC and end.
        if (frame.Length < 5)
        {
            error = BelrarenPacketError.TooShort;
            return false;
        }
        if (frame[0] != StartByte)
        {
            error = BelrarenPacketError.InvalidStart;
            return false;
        }
        var length = frame[1];
        if (length == 0)
        {
            error = BelrarenPacketError.EmptyPayload;
            return false;
        }
        if (frame.Length != length + 4)
        {
            error = BelrarenPacketError.InvalidLength;
            return false;
        }
        // The CRC is checked before the end byte, so a frame with both faults is reported as
        // CrcMismatch.
        var expectedCrc = ComputeCrc8(frame.Slice(2, length));
        if (frame[^2] != expectedCrc)
        {
            error = BelrarenPacketError.CrcMismatch;
            return false;
        }
        if (frame[^1] != EndByte)
        {
            error = BelrarenPacketError.InvalidEnd;
            return false;
        }
        // The command byte is left out of Data, which holds the remaining length - 1 bytes.
        packet = new BelrarenPacket(frame[2], frame.Slice(3, length - 1).ToArray());
        return true;
    }

    public static byte ComputeCrc8(ReadOnlySpan<byte> payload)
    {
        byte crc = 0;
        foreach (var value in payload)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                // This is the reflected form of polynomial 0x31, as used by the Dallas/Maxim
                // CRC-8, starting at zero with no final XOR.
                crc = (crc & 0x01) != 0 ? (byte)((crc >> 1) ^ 0x8C) : (byte)(crc >> 1);
            }
        }
        return crc;
    }
}
