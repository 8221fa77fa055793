/*
 * Chooses which history record to show. The summary is kept, with its file name cleaned, unless a
 * completion with a real file name and a positive timestamp is newer. Names NONE, NULL and --
 * count as empty.
 */
namespace PriraFen.Core.Printers;

public sealed record PrintHistorySummary(
    string FileName,
    long? UpdatedAtUnixMs,
    long? DurationSeconds,
    long? FilamentUsed);

public static class PrintHistorySummaryPolicy
{
    /// <summary>Returns the latest aggregate whose file name has a valid completion timestamp.</summary>
    public static PrintHistorySummary Resolve(
        PrintHistorySummary summary,
        IEnumerable<PrintHistorySummary> completions)
    {
        var result = summary with { FileName = NormalizeFileName(summary.FileName) };
        // Ascending order lets each newer valid completion replace the one before it.
        foreach (var item in completions.OrderBy(item => item.UpdatedAtUnixMs))
        {
            var fileName = NormalizeFileName(item.FileName);
            if (fileName.Length == 0 || item.UpdatedAtUnixMs is null or <= 0) continue;
            // A named result with no valid timestamp is never replaced, and equal timestamps keep
            // the current result. An unnamed summary takes the first valid completion. For
            // example, a summary at 1000 with completions at 900 and 1500 resolves to the 1500
            // record.
            if (result.FileName.Length != 0 &&
                (result.UpdatedAtUnixMs is null or <= 0 ||
                 item.UpdatedAtUnixMs <= result.UpdatedAtUnixMs))
                continue;
            result = item with { FileName = fileName };
        }
        return result;
    }

    private static string NormalizeFileName(string? fileName)
    {
        var value = fileName?.Trim() ?? string.Empty;
        // Trimmed and case-insensitive, so " none " also becomes empty.
        return value.Equals("NONE", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ||
               value == "--"
            ? string.Empty : value;
    }
}
