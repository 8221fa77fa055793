/*
 * Holds daily tip candidates and the tip state: enabled flag, last date and shown ids.
 */
namespace PriraFen.Core.Tips;

public sealed record DailyTipCandidate(int Id, string Text);

public sealed record DailyTipState(bool IsEnabled, string? LastDate, IReadOnlySet<int> ShownIds);
