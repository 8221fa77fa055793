/*
 * Builds remote names for G-code files sent over HTTP, with each variant fitting a different byte
 * limit. The ASCII path returns an already-compliant name unchanged. Otherwise it reduces the stem
 * to letters, digits, dash and underscore, then appends eight hex digits of a SHA-256 hash of the
 * original name, so inputs that reduce to the same stem stay distinct. The Unicode paths keep most
 * characters and replace control, forbidden and replacement characters with dashes. They stop
 * before the stem's UTF-8 length would pass the limit.
 */
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Devices;

public sealed record LegacyHttpUploadResult(string RemoteName, bool RemoteNameConfirmed);

public static class LegacyHttpRemoteFileName
{
    public const int MaximumByteCount = 49;
    public const int WpcpMaximumByteCount = 25;
    public const int KcSg2002MaximumStemByteCount = 48;

    public static string Create(string? fileName) =>
        Create(fileName, MaximumByteCount);

    public static string CreateForWpcp(string? fileName)
    {
        return CreateUnicode(fileName, WpcpMaximumByteCount);
    }

    public static string CreateForKcSg2002(
        string? fileName,
        DateTime localTime,
        int duplicateIndex = 0)
    {
        // The stem is capped at 48 bytes. An underscore and the 15-character timestamp follow,
        // then ".gcode". A duplicateIndex of 1 adds "-2", and 0 adds nothing.
        ArgumentOutOfRangeException.ThrowIfNegative(duplicateIndex);
        var stem = CreateUnicodeStem(
            fileName,
            KcSg2002MaximumStemByteCount,
            "<>:\"/\\|?*.%");
        var suffix = duplicateIndex == 0
            ? string.Empty
            : $"-{duplicateIndex + 1}";
        return $"{stem}_{localTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}{suffix}.gcode";
    }

    private static string Create(string? fileName, int maximumByteCount)
    {
        // Directory parts are dropped. A null name becomes empty, which fails IsSafe and ends up
        // as "PP" plus the hash suffix.
        var name = Path.GetFileName(fileName ?? string.Empty);
        if (IsSafe(name, maximumByteCount))
        {
            return name;
        }

        var stem = Path.GetFileNameWithoutExtension(name);
        var builder = new StringBuilder(stem.Length);
        var previousDash = false;
        foreach (var character in stem)
        {
            var safe = character is
                >= 'A' and <= 'Z' or
                >= 'a' and <= 'z' or
                >= '0' and <= '9' or
                '_' or '-'
                ? character
                : '-';
            // Each run of replaced characters collapses to one dash. For example, "my part (v2)"
            // becomes "my-part-v2-", and the trim below turns that into "my-part-v2".
            if (safe == '-')
            {
                if (previousDash)
                {
                    continue;
                }

                previousDash = true;
            }
            else
            {
                previousDash = false;
            }

            builder.Append(safe);
        }

        var readableStem = builder.ToString().Trim('-', '_');
        if (string.IsNullOrEmpty(readableStem))
        {
            readableStem = "PP";
        }

        const string extension = ".gcode";
        const string suffix = "-12345678";
        // The suffix constant only supplies a length. With the 49-byte limit, the stem keeps at
        // most 49 - 15 = 34 characters.
        var maximumStemLength = maximumByteCount - $"{suffix}{extension}".Length;
        if (readableStem.Length > maximumStemLength)
        {
            readableStem = readableStem[..maximumStemLength].TrimEnd('-', '_');
        }

        // The hash covers the whole file name, extension included, not the cleaned stem.
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        var suffixValue = Convert.ToHexString(hashBytes)[..8].ToLowerInvariant();
        var safeName = $"{readableStem}-{suffixValue}{extension}";
        // The final name is checked against the same rules used for the early return.
        if (!IsSafe(safeName, maximumByteCount))
        {
            throw new InvalidOperationException(
                "Unable to create a firmware-safe remote G-code name.");
        }

        return safeName;
    }

    private static bool IsSafe(string value, int maximumByteCount)
    {
        // Every allowed character is ASCII, so the byte count equals the string length here.
        return !string.IsNullOrWhiteSpace(value) &&
               value.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase) &&
               Encoding.ASCII.GetByteCount(value) <= maximumByteCount &&
               value.All(static character => character is
                   >= 'A' and <= 'Z' or
                   >= 'a' and <= 'z' or
                   >= '0' and <= '9' or
                   '_' or '-' or '.');
    }

    private static string CreateUnicode(string? fileName, int maximumByteCount)
    {
        // For the 25-byte Wpcp limit, this leaves 19 bytes for the stem.
        return CreateUnicodeStem(
            fileName,
            maximumByteCount - ".gcode".Length,
            "<>:\"/\\|?*.") + ".gcode";
    }

    private static string CreateUnicodeStem(
        string? fileName,
        int maximumStemByteCount,
        string forbidden)
    {
        var stem = fileName?.Trim() ?? string.Empty;
        // Only one trailing ".gcode" or ".gco" is removed, compared case-insensitively.
        if (stem.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^6];
        }
        else if (stem.EndsWith(".gco", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^4];
        }

        var builder = new StringBuilder();
        var byteCount = 0;
        foreach (var originalRune in stem.EnumerateRunes())
        {
            var rune = Rune.IsControl(originalRune) ||
                       forbidden.Contains(
                           originalRune.ToString(),
                           StringComparison.Ordinal) ||
                       originalRune == Rune.ReplacementChar
                ? new Rune('-')
                : originalRune;
            // The loop ends at the first rune that would overflow, rather than skipping it. With a
            // 19-byte limit and 18 bytes used, a 3-byte character ends the stem at 18 bytes.
            if (byteCount + rune.Utf8SequenceLength > maximumStemByteCount)
            {
                break;
            }

            builder.Append(rune.ToString());
            byteCount += rune.Utf8SequenceLength;
        }

        // Truncation can leave a trailing dash or space, which is trimmed here. An empty result
        // falls back to "model".
        var value = builder.ToString().Trim(' ', '.', '-');
        return string.IsNullOrEmpty(value) ? "model" : value;
    }
}

/// <summary>
/// Per-upload outcome and timing. Each of the two phase durations may be absent, but TotalDuration
/// is always present.
/// </summary>
public sealed record LegacyHttpUploadDiagnostic(
    string MachineType,
    BelrarenLegacyUploadMode UploadMode,
    long Bytes,
    TimeSpan? RequestBodyDuration,
    TimeSpan? ResponseDuration,
    TimeSpan TotalDuration,
    bool Succeeded,
    string? ErrorType);
