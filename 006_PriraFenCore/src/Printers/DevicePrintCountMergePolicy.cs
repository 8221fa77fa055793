namespace PriraFen.Core.Printers;

/// <summary>Merges retained print counts without allowing a later zero-valued snapshot to erase totals.</summary>
public static class DevicePrintCountMergePolicy
{
    public static int? MaxKnownCount(int? first, int? second)
    {
        // A missing count never replaces a known one; both missing yields null.
        if (!first.HasValue) return second;
        if (!second.HasValue) return first;
        return Math.Max(first.Value, second.Value);
    }
}
