/*
 * Records for the outcome of a cache attempt and its segment download progress.
 */
namespace PriraFen.Core.Media;

public sealed record GuideVideoCacheResult(
    bool Success,
    Uri? LocalPlaybackUri,
    string? FailureReason);

public sealed record GuideVideoCacheProgress(
    int CompletedSegments,
    int TotalSegments,
    long DownloadedBytes);
