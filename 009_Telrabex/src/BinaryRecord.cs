/*
 * Parses a fixed-layout byte record: an optional two-byte version header, then a revision, a kind
 * byte, three dates, a priority byte, an eight-byte title, a flags byte from revision 2000 up, and
 * a remark after the first '|'. Decode errors from BinaryCodec and a final range check combine
 * into the result. ToSafeKey cuts free text down to a lowercase key no longer than the title
 * field.
 */
using System;
using System.Diagnostics;
using System.Text;

internal class BinaryRecord
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public const int MaxFieldLength = 8;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Version;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Revision;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public RecordKind Kind;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public DateTime CreatedAt;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public DateTime UpdatedAt;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public DateTime ExpiresAt;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string? Title;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string? Subtitle;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public byte Priority;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public RecordFlags Flags;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string? Remark;

    /// <summary>
    /// Only the constructors and ReadHeader store this; calling Read or ReadBody on its own leaves
    /// it unchanged.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsValid;

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public BinaryRecord()
    {
        IsValid = true;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public BinaryRecord(int version, string text)
    {
        Version = version;

        byte[] data = Encoding.ASCII.GetBytes(text);
        IsValid = Read(data);
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public bool Read(byte[] data)
    {
        return ReadBody(data, 0);
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public bool ReadHeader(byte[] data)
    {
        // ReadBody tests the same 15-byte minimum against the whole array, not against the bytes
        // after the header.
        if (data == null || data.Length < 15)
            return false;

        // Little-endian order, so the bytes 0x34, 0x12 give 0x1234, which is 4660.
        Version = (data[1] << 8) + data[0];
        IsValid = ReadBody(data, 2);

        return IsValid;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public bool ReadBody(byte[] data, int offset)
    {
        if (data == null || data.Length < 15)
            return false;

        bool hasError = false;

        // Offsets follow from the layout: revision at +0, kind at +2, three-byte dates at +3, +6
        // and +9, priority at +12, title at +13. hasError passes by ref through every call and
        // only ever becomes true.
        Revision = BinaryCodec.DecodeNumber(data, offset, ref hasError);
        Kind = ReadKind(data, offset + 2, ref hasError);
        CreatedAt = BinaryCodec.DecodeDate(data, offset + 3, false, ref hasError);
        UpdatedAt = BinaryCodec.DecodeDate(data, offset + 6, true, ref hasError);
        ExpiresAt = BinaryCodec.DecodeDate(data, offset + 9, true, ref hasError);
        Priority = data[offset + 12];
        Title = BinaryCodec.DecodeString(data, offset + 13, MaxFieldLength, ref hasError);

        // The flags byte follows the title only when a title decoded; otherwise it is read where
        // the title starts.
        int position = offset + 13;
        if (Title != null)
            position += MaxFieldLength;

        if (Revision >= 2000)
        {
            Flags = ReadFlags(data, position, ref hasError);
            position++;
        }
        else
        {
            Flags = RecordFlags.None;
        }

        // The remark is everything after the first '|' from here on, decoded as UTF-8. It needs at
        // least two bytes after the separator: with 20 bytes, a '|' at 17 gives a two-byte remark
        // and a '|' at 18 gives null.
        int separatorIndex = -1;
        for (int i = position; i < data.Length; i++)
        {
            if (data[i] == '|')
            {
                separatorIndex = i;
                break;
            }
        }

        if (separatorIndex != -1 && separatorIndex + 2 < data.Length)
            Remark = Encoding.UTF8.GetString(data, separatorIndex + 1, data.Length - separatorIndex - 1);
        else
            Remark = null;

        // A record is valid only with a revision from 1000 to 3000, a kind from 1 to 100, a
        // creation year of 2023 or later, and a non-empty title. Kinds 101 and above therefore
        // never pass.
        bool isInvalid = true;
        if (Revision >= 1000 && Revision <= 3000 && (int)Kind > 0 && (int)Kind <= 100 && CreatedAt.Year >= 2023 && Title != null)
            isInvalid = Title.Length == 0;

        hasError |= isInvalid;

        return !hasError;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static string? ToSafeKey(string? text)
    {
        return ToSafeKey(text, MaxFieldLength);
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    private static string? ToSafeKey(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        string result = "";

        for (int i = 0; i < text.Length; i++)
        {
            // The cast keeps only the low eight bits, so a character such as U+0141 is read as
            // 0x41 and becomes 'a'.
            byte code = (byte)text[i];

            if (code >= 65 && code <= 90)
                result += (char)(code + 32);
            else if (code == 32 || code >= 97 && code <= 133)
                result += (char)code;

            if (result.Length >= maxLength)
                break;
        }

        return result;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static RecordKind ReadKind(byte[] data, int offset, ref bool hasError)
    {
        if (data.Length <= offset)
        {
            hasError = true;
            return RecordKind.Unknown;
        }

        return (RecordKind)data[offset];
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    private static RecordFlags ReadFlags(byte[] data, int offset, ref bool hasError)
    {
        if (data.Length <= offset)
        {
            hasError = true;
            return RecordFlags.None;
        }

        return (RecordFlags)data[offset];
    }

    public enum RecordKind : int
    {
        Unknown = 0,
        First = 1,
        Second = 2,
        Third = 3,
        Tenth = 10,
        Eleventh = 11,
        Twelfth = 12,
        Thirteenth = 13,
        Fourteenth = 14,
        Fifteenth = 15,
        Twentieth = 20,
        TwentyFirst = 21,
        TwentySecond = 22,
        Thirtieth = 30,

        // The product kinds LicenseManager compares with; their numbers are not in the first commit,
        // so they take values no stored record carries.
        Perpetual = 101,
        PerpetualTeam = 102,
        PerpetualSite = 103,
        Trial = 104,
        Samples = 105,
        AnyApplication = 106,
        Evaluation = 107,
        Community = 108,
    }

    [Flags]
    public enum RecordFlags : int
    {
        None = 0,
        Alpha = 1,
        Beta = 2,
        Gamma = 4,
        Delta = 8,
        Epsilon = 16,
        /// <summary>
        /// 127 sets bits 0 to 6, which includes 32 and 64 beyond the named flags.
        /// </summary>
        All = 127,
    }
}
