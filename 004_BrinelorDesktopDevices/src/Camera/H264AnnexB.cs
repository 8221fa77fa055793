using System.Buffers.Binary;

namespace Brinelor.Desktop.Devices.Camera;

/// <summary>
/// Splits the Annex-B H.264 access units the camera sends into NAL units and
/// converts them to the length-prefixed form the platform decoders consume.
/// </summary>
public static class H264AnnexB
{
    public const int NalIdr = 5;
    public const int NalSps = 7;
    public const int NalPps = 8;
    public const int NalAud = 9;

    /// <summary>
    /// Splits an Annex-B buffer into its NAL units, with start codes and any
    /// trailing-zero stuffing removed. Each unit views the source buffer.
    /// </summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> SplitNalUnits(byte[] annexB)
    {
        ArgumentNullException.ThrowIfNull(annexB);
        var units = new List<ReadOnlyMemory<byte>>();
        int unitStart = -1;

        // The loop stops two bytes short so the three-byte start-code check never reads past the
        // end; a buffer under three bytes yields no units.
        for (int i = 0; i + 2 < annexB.Length; i++)
        {
            int startCodeLength = 0;
            if (annexB[i] == 0 && annexB[i + 1] == 0)
            {
                if (annexB[i + 2] == 1)
                {
                    startCodeLength = 3;
                }
                else if (i + 3 < annexB.Length && annexB[i + 2] == 0 && annexB[i + 3] == 1)
                {
                    startCodeLength = 4;
                }
            }

            if (startCodeLength == 0)
            {
                continue;
            }

            // Bytes before the first start code have no unit to belong to and are dropped.
            if (unitStart >= 0)
            {
                AddTrimmed(units, annexB, unitStart, i);
            }

            unitStart = i + startCodeLength;
            // Jumps past the start code; the loop increment lands on the first payload byte, so
            // payload bytes equal to 00 00 01 after it are still scanned normally.
            i = unitStart - 1;
        }

        // A start code at the very end of the buffer opens an empty unit, which is skipped here.
        if (unitStart >= 0 && unitStart < annexB.Length)
        {
            AddTrimmed(units, annexB, unitStart, annexB.Length);
        }

        return units;
    }

    /// <summary>The NAL unit type: the low five bits of the first byte.</summary>
    public static int NalType(ReadOnlySpan<byte> nal)
        => nal.IsEmpty ? -1 : nal[0] & 0x1F;

    /// <summary>
    /// Returns the slice NAL units as AVCC: each prefixed with its length as
    /// four big-endian bytes. Parameter sets are dropped because the decoder
    /// takes them once through the format description; access delimiters carry
    /// no picture data.
    /// </summary>
    public static byte[] ToAvcc(IReadOnlyList<ReadOnlyMemory<byte>> nals)
    {
        ArgumentNullException.ThrowIfNull(nals);

        int length = 0;
        foreach (var nal in nals)
        {
            int type = NalType(nal.Span);
            // Both passes must apply the same filter, or the size computed here will not match
            // what the second pass writes.
            if (type is NalSps or NalPps or NalAud || nal.IsEmpty)
            {
                continue;
            }
            length += 4 + nal.Length;
        }

        var avcc = new byte[length];
        int offset = 0;
        foreach (var nal in nals)
        {
            if (nal.IsEmpty || NalType(nal.Span) is NalSps or NalPps or NalAud)
            {
                continue;
            }
            // Example: a 1,200-byte slice is written as 00 00 04 B0 followed by its 1,200 bytes,
            // taking 1,204 bytes in all.
            BinaryPrimitives.WriteInt32BigEndian(avcc.AsSpan(offset, 4), nal.Length);
            nal.Span.CopyTo(avcc.AsSpan(offset + 4));
            offset += 4 + nal.Length;
        }
        return avcc;
    }

    /// <summary>
    /// Re-emits NAL units as Annex-B with four-byte start codes, dropping
    /// access-unit delimiters.
    /// </summary>
    public static byte[] ToAnnexB(IReadOnlyList<ReadOnlyMemory<byte>> nals)
    {
        ArgumentNullException.ThrowIfNull(nals);
        var annexB = new byte[nals.Where(nal => !nal.IsEmpty && NalType(nal.Span) != NalAud).Sum(nal => 4 + nal.Length)];
        int offset = 0;
        foreach (var nal in nals)
        {
            if (nal.IsEmpty || NalType(nal.Span) == NalAud)
            {
                continue;
            }
            // The new array is zero-filled, so setting only the fourth byte completes the 00 00 00
            // 01 start code.
            annexB[offset + 3] = 0x01;
            nal.Span.CopyTo(annexB.AsSpan(offset + 4));
            offset += 4 + nal.Length;
        }
        return annexB;
    }

    private static void AddTrimmed(List<ReadOnlyMemory<byte>> units, byte[] source, int start, int end)
    {
        // Trailing zeros are treated as stuffing; a unit made only of zeros is dropped entirely.
        while (end > start && source[end - 1] == 0)
        {
            end--;
        }

        if (end > start)
        {
            units.Add(new ReadOnlyMemory<byte>(source, start, end - start));
        }
    }
}
