namespace PriraFen.Core.Media;

/// <summary>
/// Best-effort byte accounting for one bounded cache wipe.
/// </summary>
public sealed record CacheClearResult(
    long BeforeBytes,
    long AfterBytes,
    IReadOnlyList<string> FailedPaths);
