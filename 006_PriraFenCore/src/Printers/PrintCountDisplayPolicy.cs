namespace PriraFen.Core.Printers;

/// <summary>Defines how retained print counts are presented without rewriting source data.</summary>
public static class PrintCountDisplayPolicy
{
    /// <summary>Two 100-record pages distinguish a complete set of 200 from an exactly 200-print summary.</summary>
    public const int SummaryHistoryLimit = 200;

    public static string Format(int? total, int? today, int observed = 0, int confirmedTotalMinimum = 0)
    {
        // Negative observed or today values count as zero, so the bound never drops below
        // confirmedTotalMinimum or zero.
        var lowerBound = Math.Max(
            confirmedTotalMinimum,
            Math.Max(Math.Max(0, observed), Math.Max(0, today.GetValueOrDefault())));
        // A total below what today or observations already prove is stale and is shown as a bound
        // instead, e.g. total 3, today 5 gives "≥5".
        if (total.HasValue && total.Value >= lowerBound) return total.Value.ToString();
        return lowerBound <= 0 ? "--" : $"≥{lowerBound}";
    }

    /// <summary>
    /// Counts confirmed completions newer than the snapshot instead of guessing from the difference
    /// between percentage-only nozzle statuses.
    /// </summary>
    public static int ConfirmedMinimum(
        int? total,
        long? updatedAtUnixMs,
        IEnumerable<long> completionTimesUnixMs)
    {
        // Without a non-negative total and a positive snapshot time there is no base to add to, so
        // no minimum is claimed.
        if (total is null || total.Value < 0 || updatedAtUnixMs is null or <= 0) return 0;
        // Duplicate timestamps count once, and completions within 30 seconds after the snapshot
        // are treated as possibly already included in it.
        var additions = completionTimesUnixMs
            .Distinct()
            .LongCount(time => time > updatedAtUnixMs.Value &&
                time - updatedAtUnixMs.Value > 30000);
        // Clamped so a large total plus additions cannot overflow the int result.
        return (int)Math.Min(int.MaxValue, total.Value + additions);
    }
}
