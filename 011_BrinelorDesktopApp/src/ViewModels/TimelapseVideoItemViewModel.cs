/*
 * Turns one device-reported timelapse video into immutable display strings, all computed once in
 * the constructor: a display name without the extension or trailing recording stamps, a local-time
 * timestamp, a readable size, a file-system-safe suggested file name, and automation ids. The
 * helper methods are pure static functions of the video's name or size, so two items built from
 * the same video produce identical text and ids.
 */
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One timelapse video listed for the selected device.</summary>
public sealed partial class TimelapseVideoItemViewModel
{
    public TimelapseVideoItemViewModel(PrinterTimelapseVideo video, string? unknownTimeText = null)
    {
        // A null video throws at once, before any of the derived text is computed.
        Video = video ?? throw new ArgumentNullException(nameof(video));
        DisplayName = ResolveDisplayName(video.Name);
        // The timestamp falls back to unknownTimeText and then to an empty string; when it ends up
        // empty, DetailText below is just the size, with no separator.
        var recordedAt = video.RecordedAtUtc?.ToLocalTime().ToString(
            "yyyy-MM-dd HH:mm",
            System.Globalization.CultureInfo.InvariantCulture) ?? unknownTimeText ?? string.Empty;
        RecordedAtText = recordedAt;
        SizeText = FormatBytes(video.SizeBytes);
        DetailText = recordedAt.Length == 0 ? SizeText : string.Concat(recordedAt, " · ", SizeText);
        SuggestedFileName = SanitizeFileName(video.Name);
        // The first 12 hex characters of the name's SHA-256 hash give ids that stay the same for a
        // given name, whatever characters that name contains.
        var suffix = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(video.Name))).Substring(0, 12);
        DownloadAutomationId = "DownloadTimelapseVideo_" + suffix;
        DeleteAutomationId = "DeleteTimelapseVideo_" + suffix;
    }

    public PrinterTimelapseVideo Video { get; }
    public string Name => Video.Name;
    public long SizeBytes => Video.SizeBytes;
    public string DisplayName { get; }
    public string RecordedAtText { get; }
    public string SizeText { get; }
    public string DetailText { get; }
    public string SuggestedFileName { get; }
    public string DownloadAutomationId { get; }
    public string DeleteAutomationId { get; }

    private static string ResolveDisplayName(string name)
    {
        var stem = name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            ? name[..^".mp4".Length]
            : name;
        var match = RecordingStampSuffix().Match(stem);
        // The regex strips one or two trailing stamps of the form underscore, eight digits,
        // hyphen, six digits, and an optional hyphen and number; Index > 0 keeps the whole stem
        // when the stamp is all there is.
        return match.Success && match.Index > 0 ? stem[..match.Index] : stem;
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Characters are replaced one for one with an underscore, so the length is kept; an empty
        // or whitespace-only result becomes "timelapse.mp4".
        var sanitized = new string(name.Select(
            character => invalid.Contains(character) || character is '"' or '*' or ':' or '<' or '>' or '?' or '|' ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "timelapse.mp4" : sanitized;
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,000,000 gives "4.8 MB".
        if (bytes >= 1024 * 1024 * 1024L)
        {
            return $"{bytes / 1024d / 1024d / 1024d:0.##} GB";
        }

        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024d:0.#} MB";
        }

        return bytes >= 1024 ? $"{bytes / 1024d:0.#} KB" : $"{bytes} B";
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"(_\d{8}-\d{6}(-\d+)?){1,2}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex RecordingStampSuffix();
}
