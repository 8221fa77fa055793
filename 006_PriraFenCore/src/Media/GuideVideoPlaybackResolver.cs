using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Media;

public sealed class GuideVideoPlaybackResolver
{
    private readonly GuideVideoCacheService _cacheService;

    public GuideVideoPlaybackResolver(GuideVideoCacheService cacheService)
    {
        _cacheService = cacheService;
    }

    /// <summary>
    /// Returns the cached local playlist when available; otherwise returns the network URL and
    /// starts a background download for next time.
    /// </summary>
    public async Task<GuideVideoPlaybackResolution> ResolveForImmediatePlaybackAsync(
        System.Uri sourceUrl,
        CancellationToken cancellationToken)
    {
        // Anything that is not an HTTP(S) .m3u8 URL is played directly and never cached.
        if (!IsCacheableHls(sourceUrl))
        {
            return new GuideVideoPlaybackResolution(sourceUrl, false, FailureReason: null);
        }

        var cacheResult = await _cacheService.TryGetCachedAsync(sourceUrl, cancellationToken)
            .ConfigureAwait(false);

        if (cacheResult.Success && cacheResult.LocalPlaybackUri != null)
        {
            return new GuideVideoPlaybackResolution(cacheResult.LocalPlaybackUri, true, FailureReason: null);
        }

        // A cancelled resolve does not trigger a download nobody is waiting for.
        if (!cancellationToken.IsCancellationRequested)
        {
            _cacheService.Prefetch(sourceUrl);
        }

        return new GuideVideoPlaybackResolution(sourceUrl, false, cacheResult.FailureReason);
    }

    public void Prefetch(System.Uri sourceUrl)
    {
        if (IsCacheableHls(sourceUrl))
        {
            _cacheService.Prefetch(sourceUrl);
        }
    }

    public void CancelPrefetch(System.Uri sourceUrl)
    {
        if (IsCacheableHls(sourceUrl))
        {
            _cacheService.CancelPrefetch(sourceUrl);
        }
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the path, so "/a.m3u8/x" also qualifies,
    /// while a query string alone does not.
    /// </summary>
    public static bool IsCacheableHls(System.Uri sourceUrl)
    {
        return (sourceUrl.Scheme == System.Uri.UriSchemeHttp || sourceUrl.Scheme == System.Uri.UriSchemeHttps) &&
               sourceUrl.AbsolutePath.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record GuideVideoPlaybackResolution(
    Uri? PlaybackUri,
    bool UseLocalCache,
    string? FailureReason);
