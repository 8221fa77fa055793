namespace PriraFen.Core.Growth;

/// <summary>
/// Identifies the terminal presentation state of the creator score records view.
/// </summary>
public sealed record ScoreRecordsViewState(bool ShowEmpty, bool ShowError);

/// <summary>
/// Resolves the shared terminal state for one score-records refresh.
/// </summary>
public static class ScoreRecordsPresentationPolicy
{
    /// <summary>
    /// Resolves the terminal score-records state for one completed refresh.
    /// </summary>
    public static ScoreRecordsViewState Resolve(
        bool requestSucceeded, int recordCount)
    {
        // Negative counts are treated as empty.
        var count = Math.Max(0, recordCount);
        // Once any records are loaded, neither the empty nor the error state is shown, even if the
        // request failed.
        return new ScoreRecordsViewState(
            ShowEmpty: requestSucceeded && count == 0,
            ShowError: !requestSucceeded && count == 0);
    }
}
