/*
 * Records holding byte counts before and after a cache clear, per component and overall, plus the
 * paths that failed.
 */
namespace PriraFen.Core.Caching;

public sealed record AppCacheComponentClearResult(
    string Name,
    long BeforeBytes,
    long AfterBytes,
    IReadOnlyList<string> FailedPaths);

public sealed record AppCacheClearResult(
    long BeforeBytes,
    long AfterBytes,
    IReadOnlyList<AppCacheComponentClearResult> Components,
    IReadOnlyList<string> FailedPaths);
