/*
 * Parses the raw bytes of an OpenType name table into the family and subfamily names for one UI
 * language. Read first maps the language code to Windows and Mac language IDs through Languages.
 * It then reads the 12-byte records that follow the 6-byte header and calls Name twice: once for
 * the typographic family (nameID 16, else 1) and once for the subfamily (17, else 2). Name walks
 * the records in priority order and hands each candidate to Decode, which finds its bytes in the
 * string storage area and picks a text encoding by platform. LanguageGroup applies the same
 * language-code rules but returns a group label instead of IDs.
 */
using System.Buffers.Binary;
using System.Text;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 读取字体 name 表本地化记录。
/// <para>
/// SharpEngine 的 GlyphTypeface.Names 清空了原始 languageId，并把多个名称压平成由语言码推导的单个名称。
/// 这里保留 platform、encoding 和 languageId，称名族/字样优先用 nameID 16/17，缺失时退到 nameID 1/2；
/// 同一 nameID 先查 Windows 平台，再查 Mac 平台，只匹配当前语言的 languageId。
/// 编码映射遵循 Microsoft OpenType name 表规范。
/// </para>
/// </summary>
public static class FontNameTable
{
    /// <summary>
    /// Packs the four ASCII characters of "name" big-endian into one uint, the form in which
    /// OpenType table tags are compared.
    /// </summary>
    public const uint Tag = 'n' << 24 | 'a' << 16 | 'm' << 8 | 'e';

    /// <summary>
    /// 解析字体 name 表。空名称表示表不存在、被裁断或没有当前语言可用名称；调用方可继续读取 TTF 内部字段。
    /// </summary>
    public static FontLocalizedNames Read(byte[]? table, string languageCode)
    {
        (int[] windows, int[] mac) = Languages(languageCode);
        // Languages without a mapping return here, so the table bytes are never read for them.
        if (windows.Length == 0)
        {
            return new FontLocalizedNames(null, null);
        }

        try
        {
            // The header needs 6 bytes: a format field, then the record count at offset 2 and the
            // string storage offset at offset 4.
            if (table is null || table.Length < 6)
            {
                return new FontLocalizedNames(null, null);
            }

            int count = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2));
            int storage = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));
            // Each record is 12 bytes after the header. For example, count 3 needs at least 6 + 36
            // = 42 bytes; with fewer, the record loop would run past the array.
            if (6 + count * 12 > table.Length)
            {
                return new FontLocalizedNames(null, null);
            }

            // Fields are read in record order: platform, encoding, language, nameID, then string
            // length and an offset relative to the storage area.
            var records = new List<(int Platform, int Encoding, int Language, int NameId, int Length, int Offset)>(count);
            for (int index = 0; index < count; index++)
            {
                Span<byte> entry = table.AsSpan(6 + index * 12, 12);
                records.Add((
                    BinaryPrimitives.ReadUInt16BigEndian(entry),
                    BinaryPrimitives.ReadUInt16BigEndian(entry[2..]),
                    BinaryPrimitives.ReadUInt16BigEndian(entry[4..]),
                    BinaryPrimitives.ReadUInt16BigEndian(entry[6..]),
                    BinaryPrimitives.ReadUInt16BigEndian(entry[8..]),
                    BinaryPrimitives.ReadUInt16BigEndian(entry[10..])));
            }

            return new FontLocalizedNames(
                Name(16, 1, table, storage, records, windows, mac),
                Name(17, 2, table, storage, records, windows, mac));
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
        {
            // Out-of-range spans throw ArgumentOutOfRangeException, and the Mac decoder's
            // exception fallback throws DecoderFallbackException. Both derive from
            // ArgumentException, so one bad string makes both names null, not just one.
            return new FontLocalizedNames(null, null);
        }
    }

    /// <summary>
    /// Uses the same normalisation as Languages: underscores become hyphens and case is ignored. So
    /// "zh_TW" becomes "zh-tw" and maps to "zh-Hant", while "zh-CN" maps to "zh-Hans". Null or
    /// unmatched codes give null.
    /// </summary>
    public static string? LanguageGroup(string? languageCode)
    {
        string normalized = (languageCode ?? "").Replace('_', '-').ToLowerInvariant();
        if (normalized.StartsWith("zh", StringComparison.Ordinal))
        {
            return normalized.Contains("hant") || normalized.EndsWith("-tw", StringComparison.Ordinal) || normalized.EndsWith("-hk", StringComparison.Ordinal) || normalized.EndsWith("-mo", StringComparison.Ordinal)
                ? "zh-Hant"
                : "zh-Hans";
        }

        if (normalized.StartsWith("ja", StringComparison.Ordinal))
        {
            return "ja";
        }

        if (normalized.StartsWith("ko", StringComparison.Ordinal))
        {
            return "ko";
        }

        return null;
    }

    /// <summary>
    /// Returns candidate language IDs in priority order for each platform, and Name tries them in
    /// array order. Unmatched codes give two empty arrays, which Read treats as having no names.
    /// </summary>
    internal static (int[] Windows, int[] Mac) Languages(string? languageCode)
    {
        string normalized = (languageCode ?? "").Replace('_', '-').ToLowerInvariant();
        if (normalized.StartsWith("zh", StringComparison.Ordinal))
        {
            return normalized.Contains("hant") || normalized.EndsWith("-tw", StringComparison.Ordinal) || normalized.EndsWith("-hk", StringComparison.Ordinal) || normalized.EndsWith("-mo", StringComparison.Ordinal)
                ? ([1028, 3076, 5124], [19])
                : ([2052, 4100], [33]);
        }

        if (normalized.StartsWith("ja", StringComparison.Ordinal))
        {
            return ([1041], [11]);
        }

        if (normalized.StartsWith("ko", StringComparison.Ordinal))
        {
            return ([1042], [23]);
        }

        return ([], []);
    }

    private static string? Name(
        int preferred,
        int fallback,
        byte[] table,
        int storage,
        List<(int Platform, int Encoding, int Language, int NameId, int Length, int Offset)> records,
        int[] windows,
        int[] mac)
    {
        // The preferred nameID is tried on both platforms before the fallback. As a result, a Mac
        // nameID 16 record wins over a Windows nameID 1 record.
        foreach (int nameId in new[] { preferred, fallback })
        {
            foreach (int language in windows)
            {
                foreach (var record in records.Where(rawRecord => rawRecord.Platform == 3 && rawRecord.NameId == nameId && rawRecord.Language == language))
                {
                    string? text = Decode(table, storage, record.Platform, record.Encoding, record.Offset, record.Length);
                    // Empty or undecodable records are skipped, so a later record with the same
                    // key can still supply the name.
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }

            foreach (int language in mac)
            {
                foreach (var record in records.Where(rawRecord => rawRecord.Platform == 1 && rawRecord.NameId == nameId && rawRecord.Language == language))
                {
                    string? text = Decode(table, storage, record.Platform, record.Encoding, record.Offset, record.Length);
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }
        }

        return null;
    }

    private static string? Decode(byte[] table, int storage, int platform, int encoding, int offset, int length)
    {
        // Offsets are relative to the storage area. This check rejects a negative start, a zero
        // length and any string that would end past the table.
        int start = storage + offset;
        if (start < 0 || length <= 0 || start + length > table.Length)
        {
            return null;
        }

        var data = table.AsSpan(start, length);
        // Unicode and Windows platform strings are UTF-16 big-endian. NULs and spaces are trimmed
        // from both ends.
        if (platform is 0 or 3)
        {
            return Encoding.BigEndianUnicode.GetString(data).Trim('\0', ' ');
        }

        if (platform != 1)
        {
            return null;
        }

        // Reading the Lazy value registers the code-pages provider once, before GetEncoding needs
        // legacy code pages that .NET does not include by default.
        _ = CodePages.Value;
        // Mac encodings not listed map to 0, and Decode then returns null.
        int codePage = encoding switch
        {
            0 => 10000,
            1 => 932,
            2 => 950,
            3 => 949,
            25 => 936,
            _ => 0,
        };
        return codePage == 0
            ? null
            : Encoding.GetEncoding(codePage, EncoderFallback.ReplacementFallback, DecoderFallback.ExceptionFallback).GetString(data).Trim('\0', ' ');
    }

    /// <summary>
    /// Lazy gives thread-safe, one-time registration of the provider.
    /// </summary>
    private static readonly Lazy<bool> CodePages = new(() =>
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return true;
    });
}
