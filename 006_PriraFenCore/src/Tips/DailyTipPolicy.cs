/*
 * Chooses at most one tip per calendar day from candidates not yet shown. It returns the pick with
 * a new state instead of changing the given one, and the caller must keep that state for the
 * once-a-day and no-repeat rules to hold.
 */
using System.Globalization;

namespace PriraFen.Core.Tips;

public sealed record DailyTipSelection(DailyTipCandidate? Selected, DailyTipState State);

public static class DailyTipPolicy
{
    public static DailyTipSelection Select(DateOnly currentDate, DailyTipState state, IReadOnlyList<DailyTipCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(candidates);
        var shown = new HashSet<int>(state.ShownIds);
        var today = currentDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // A disabled state, an empty candidate list, or a LastDate already equal to today's
        // yyyyMMdd string all return no tip and an unchanged copy of the state.
        if (!state.IsEnabled || candidates.Count == 0 || string.Equals(state.LastDate, today, StringComparison.Ordinal))
        {
            return new DailyTipSelection(null, new DailyTipState(state.IsEnabled, state.LastDate, shown));
        }

        var eligible = candidates.Where(candidate => !shown.Contains(candidate.Id)).ToList();
        if (eligible.Count == 0)
        {
            // Once every candidate has been shown, the state turns itself off; only EnableAndReset
            // clears the history.
            return new DailyTipSelection(null, new DailyTipState(false, state.LastDate, shown));
        }

        // Seeding with the date's day number makes the pick repeatable for the same date and
        // eligible list.
        var random = new Random(currentDate.DayNumber);
        var selected = eligible[random.Next(eligible.Count)];
        shown.Add(selected.Id);
        return new DailyTipSelection(selected, new DailyTipState(true, today, shown));
    }

    public static DailyTipState EnableAndReset() => new(true, string.Empty, new HashSet<int>());

    /// <summary>
    /// Unlike EnableAndReset, disabling keeps the last date and the shown ids.
    /// </summary>
    public static DailyTipState Disable(DailyTipState current) => new(false, current.LastDate, new HashSet<int>(current.ShownIds));
}
