/*
 * Downloads an HLS playlist and its segments into a per-URL cache directory and returns a playback
 * URI served by the local media server. A lookup first asks the cache layout whether an entry is
 * complete. On a miss, every caller for the same cache key shares one download operation, which
 * builds the entry in a temp directory and moves it into place after writing its marker files. A
 * clearing flag and a generation counter, both guarded by one lock, let ClearCacheAsync and
 * DisposeAsync invalidate requests that began before them, so a download that finishes after a
 * wipe is not registered with the media server. Prefetch runs GetOrDownloadAsync in the background
 * with its own cancellation source per cache key.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace PriraFen.Core.Media;

public sealed class GuideVideoCacheService : IAsyncDisposable
{
    /// <summary>
    /// These strings become the reason field of a failed GuideVideoCacheResult, and the stall
    /// reason is also the message of SegmentDownloadStalledException.
    /// </summary>
    private const string SegmentDownloadStalledReason = "segment download stalled";
    private const string DownloadTimedOutReason = "download timed out";
    private const string DownloadCanceledReason = "download canceled";
    private const string DownloadInterruptedReason = "download interrupted";
    private const string CacheMissReason = "cache miss";
    /// <summary>
    /// This is returned while a clear or a disposal runs, or when the generation changed after a
    /// request read it, so it also appears during shutdown.
    /// </summary>
    private const string DownloadSuspendedReason = "cache clearing";
    /// <summary>
    /// This is how long a single read may wait without receiving bytes before the segment counts as
    /// stalled; the constructor can override it.
    /// </summary>
    private static readonly TimeSpan DefaultSegmentNoProgressTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _httpClient;
    private readonly GuideVideoCacheLayout _cacheLayout;
    private readonly LocalMediaServer _localMediaServer;
    /// <summary>
    /// Holds one operation per cache key so concurrent callers for the same URL share a download.
    /// An entry leaves through RemoveInflightDownload when its operation finishes, or all at once
    /// when a clear or disposal empties the map.
    /// </summary>
    private readonly ConcurrentDictionary<string, GuideVideoDownloadOperation> _inflightDownloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the source that each background prefetch was started with. A key being present is what
    /// turns repeated Prefetch calls for that URL into no-ops.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _prefetchTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets only one of ClearCacheAsync and DisposeAsync run its teardown at a time.
    /// </summary>
    private readonly SemaphoreSlim _clearGate = new(1, 1);
    /// <summary>
    /// Guards _clearing, _cacheGeneration, _downloadCts and the start of new operations, so
    /// checking the generation and starting or registering work happen atomically with respect to a
    /// clear.
    /// </summary>
    private readonly object _cacheStateLock = new();
    private readonly TimeSpan _segmentNoProgressTimeout;
    /// <summary>
    /// Every download started since the last clear gets this token; each clear cancels it and
    /// installs a fresh source.
    /// </summary>
    private CancellationTokenSource _downloadCts = new();
    private bool _clearing;
    /// <summary>
    /// Each clear and disposal increments this counter. For example, a request reads 3, a clear
    /// raises it to 4, and when the download ends CreateCacheHitResultAsync sees 3 != 4 and returns
    /// the suspended result.
    /// </summary>
    private long _cacheGeneration;
    /// <summary>
    /// Set through Interlocked so only the first DisposeAsync runs. _disposed flips only at the end
    /// of teardown, so calls made during disposal are still accepted but get the suspended result
    /// because _clearing is true.
    /// </summary>
    private int _disposeStarted;
    private bool _disposed;

    public GuideVideoCacheService(
        HttpClient httpClient,
        GuideVideoCacheLayout cacheLayout,
        LocalMediaServer localMediaServer,
        TimeSpan? segmentNoProgressTimeout = null)
    {
        // A null argument takes the 60-second default. Zero or negative values are rejected so
        // every read gets a positive window.
        var timeout = segmentNoProgressTimeout ?? DefaultSegmentNoProgressTimeout;
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentNoProgressTimeout));
        }

        _httpClient = httpClient;
        _cacheLayout = cacheLayout;
        _localMediaServer = localMediaServer;
        _segmentNoProgressTimeout = timeout;
    }

    /// <summary>
    /// Reports only what is already cached and never starts a download; a hit returns a playback
    /// URI.
    /// </summary>
    public async Task<GuideVideoCacheResult> TryGetCachedAsync(
        Uri sourceUrl,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsSupportedHlsUrl(sourceUrl))
        {
            return new GuideVideoCacheResult(
                false,
                null,
                "source url is not a supported hls playlist");
        }

        var cacheKey = _cacheLayout.GetCacheKey(sourceUrl);
        long generation;
        // The generation is read in the same lock as the _clearing check. A clear that starts
        // after this point is caught later by the generation comparison in
        // CreateCacheHitResultAsync.
        lock (_cacheStateLock)
        {
            if (_clearing)
            {
                return new GuideVideoCacheResult(false, null, DownloadSuspendedReason);
            }

            generation = _cacheGeneration;
        }

        try
        {
            // The completeness check runs on the thread pool. A cancellation here or on the hit
            // path comes back as a canceled result rather than an exception.
            if (!await Task.Run(() => _cacheLayout.IsComplete(cacheKey, sourceUrl), cancellationToken).ConfigureAwait(false))
            {
                return new GuideVideoCacheResult(false, null, CacheMissReason);
            }

            return await CreateCacheHitResultAsync(cacheKey, generation, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new GuideVideoCacheResult(false, null, DownloadCanceledReason);
        }
    }

    /// <summary>
    /// Returns a cached hit if there is one; otherwise it joins or starts the shared download for
    /// this cache key and waits for its result.
    /// </summary>
    public async Task<GuideVideoCacheResult> GetOrDownloadAsync(
        Uri sourceUrl,
        IProgress<GuideVideoCacheProgress>? progress,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsSupportedHlsUrl(sourceUrl))
        {
            return new GuideVideoCacheResult(
                false,
                null,
                "source url is not a supported hls playlist");
        }

        var cacheKey = _cacheLayout.GetCacheKey(sourceUrl);
        long generation;
        lock (_cacheStateLock)
        {
            if (_clearing)
            {
                return new GuideVideoCacheResult(false, null, DownloadSuspendedReason);
            }

            generation = _cacheGeneration;
        }

        try
        {
            if (await Task.Run(() => _cacheLayout.IsComplete(cacheKey, sourceUrl), cancellationToken).ConfigureAwait(false))
            {
                return await CreateCacheHitResultAsync(cacheKey, generation, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return new GuideVideoCacheResult(false, null, DownloadCanceledReason);
        }

        GuideVideoDownloadOperation operation;
        // A clear that ran after the generation was read has raised the counter, so the request
        // refuses instead of starting a download into a wiped cache.
        lock (_cacheStateLock)
        {
            if (_clearing || generation != _cacheGeneration)
            {
                return new GuideVideoCacheResult(false, null, DownloadSuspendedReason);
            }

            // The token is taken inside the lock, which binds the new download to the source that
            // the next clear will cancel.
            var downloadToken = _downloadCts.Token;
            var operationCandidate = new GuideVideoDownloadOperation();
            // Only the caller whose candidate wins GetOrAdd starts it. Callers that lose drop
            // their unstarted candidate and await the existing operation.
            operation = _inflightDownloads.GetOrAdd(cacheKey, operationCandidate);
            if (ReferenceEquals(operation, operationCandidate))
            {
                // Start receives the download body and a cleanup callback. The callback removes
                // the map entry only if it still points to this operation.
                operation.Start(
                    operationProgress => DownloadAndCacheAsync(cacheKey, sourceUrl, operationProgress, generation, downloadToken),
                    () => RemoveInflightDownload(cacheKey, operation));
            }
        }

        // Each caller attaches its own progress sink, and disposing the subscription on exit
        // detaches it.
        using var progressSubscription = operation.Subscribe(progress);
        try
        {
            // The caller's token ends only this caller's wait. The shared download keeps running
            // for other subscribers and stops only through _downloadCts.
            return await operation.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new GuideVideoCacheResult(false, null, DownloadCanceledReason);
        }
    }

    /// <summary>
    /// Totals the size of every file under the cache root, temp directories included, on the thread
    /// pool.
    /// </summary>
    public Task<long> GetCacheSizeAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.Run(() => CalculateCacheSize(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Works in this order: mark clearing and raise the generation, cancel prefetches and
    /// downloads, wait up to 5 seconds, reset the media server, then measure, delete and measure
    /// again.
    /// </summary>
    public async Task<CacheClearResult> ClearCacheAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _clearGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? oldDownloadCts = null;
        try
        {
            Task<GuideVideoCacheResult>[] inflightDownloads;
            lock (_cacheStateLock)
            {
                _clearing = true;
                _cacheGeneration++;
                oldDownloadCts = _downloadCts;
                // The completions are snapshotted and the map is emptied under the lock, so no
                // operation can start between the two steps. A removed operation's cleanup later
                // finds no matching entry and does nothing.
                inflightDownloads = [.. _inflightDownloads.Values.Select(operation => operation.Completion)];
                _inflightDownloads.Clear();
            }

            // TryRemove makes this loop and the prefetch's own finally race for each entry, so
            // each source is disposed once.
            foreach (var prefetch in _prefetchTokens.ToArray())
            {
                if (_prefetchTokens.TryRemove(prefetch.Key, out var cancellationSource))
                {
                    cancellationSource.Cancel();
                    cancellationSource.Dispose();
                }
            }

            oldDownloadCts.Cancel();
            if (inflightDownloads.Length > 0)
            {
                try
                {
                    // Downloads still running after 5 seconds are left behind, and their eventual
                    // results fail the generation check.
                    await Task.WhenAll(inflightDownloads).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }

            // From here on CancellationToken.None is used, so once downloads have stopped the
            // caller's token cannot leave the wipe half done.
            await _localMediaServer.ResetAsync(CancellationToken.None).ConfigureAwait(false);
            // Measuring before and after the deletion shows what was left. For example, 120 MB
            // before with one locked 20 MB directory gives 20 MB after, and that directory is
            // listed in FailedPaths.
            var before = CalculateCacheSize(CancellationToken.None);
            var failedPaths = DeleteCacheEntries();
            var after = CalculateCacheSize(CancellationToken.None);
            return new CacheClearResult(before, after, failedPaths);
        }
        finally
        {
            // This runs even if the clear threw, so later downloads can start again. The
            // generation stays raised, so requests from before the clear remain invalid.
            lock (_cacheStateLock)
            {
                _downloadCts = new CancellationTokenSource();
                _clearing = false;
            }

            // The old source is disposed only after its replacement is published, so no new
            // operation can capture a disposed token.
            oldDownloadCts?.Dispose();
            _clearGate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget: no progress is reported and the result is discarded.
    /// </summary>
    public void Prefetch(Uri sourceUrl)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var cacheKey = _cacheLayout.GetCacheKey(sourceUrl);
        // ContainsKey is only a quick exit; TryAdd below is the real guard when two callers race.
        if (_prefetchTokens.ContainsKey(cacheKey))
        {
            return;
        }

        var cancellationSource = new CancellationTokenSource();
        if (!_prefetchTokens.TryAdd(cacheKey, cancellationSource))
        {
            cancellationSource.Dispose();
            return;
        }

        // CancellationToken.None makes sure the task always starts, so its finally always runs and
        // the map entry is cleaned up.
        _ = Task.Run(async () =>
        {
            try
            {
                await GetOrDownloadAsync(sourceUrl, null, cancellationSource.Token).ConfigureAwait(false);
            }
            finally
            {
                // Removes only its own source. CancelPrefetch or a clear may already have removed
                // and disposed it, and a newer Prefetch for the same key may have added a source
                // that must stay.
                if (_prefetchTokens.TryGetValue(cacheKey, out var current) &&
                    ReferenceEquals(current, cancellationSource) &&
                    _prefetchTokens.TryRemove(cacheKey, out var removed))
                {
                    removed.Dispose();
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancelling a prefetch ends only its wait inside GetOrDownloadAsync; a download it already
    /// started keeps running.
    /// </summary>
    public void CancelPrefetch(Uri sourceUrl)
    {
        var cacheKey = _cacheLayout.GetCacheKey(sourceUrl);
        if (_prefetchTokens.TryRemove(cacheKey, out var cancellationSource))
        {
            cancellationSource.Cancel();
            cancellationSource.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller runs the teardown; later calls return at once, even while the
        // first is still stopping downloads.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        try
        {
            // A clear that is running finishes before teardown begins.
            await _clearGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            Task<GuideVideoCacheResult>[] inflightDownloads;
            lock (_cacheStateLock)
            {
                // Downloads are stopped at shutdown, but the persisted cache is kept for later runs.
                _clearing = true;
                _cacheGeneration++;
                inflightDownloads = [.. _inflightDownloads.Values.Select(operation => operation.Completion)];
                _inflightDownloads.Clear();
                // Unlike a clear, disposal never resets _clearing, so calls that arrive before
                // _disposed is set get the suspended result.
                _downloadCts.Cancel();
            }

            foreach (var prefetch in _prefetchTokens.ToArray())
            {
                if (_prefetchTokens.TryRemove(prefetch.Key, out var cancellationSource))
                {
                    cancellationSource.Cancel();
                    cancellationSource.Dispose();
                }
            }

            if (inflightDownloads.Length > 0)
            {
                try
                {
                    await Task.WhenAll(inflightDownloads).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }
        }
        finally
        {
            // New calls start throwing ObjectDisposedException only once teardown has finished.
            lock (_cacheStateLock)
            {
                _disposed = true;
                _downloadCts.Dispose();
            }

            _clearGate.Dispose();
        }
    }

    /// <summary>
    /// Builds the entry in a temp directory and moves it into the final directory. Every failure
    /// deletes the temp directory and returns a result instead of throwing.
    /// </summary>
    private async Task<GuideVideoCacheResult> DownloadAndCacheAsync(
        string cacheKey,
        Uri sourceUrl,
        IProgress<GuideVideoCacheProgress>? progress,
        long generation,
        CancellationToken cancellationToken)
    {
        var tempDirectory = _cacheLayout.GetTempDirectory(cacheKey);

        try
        {
            // The entry may have become complete between the caller's check and the start of this
            // operation.
            if (_cacheLayout.IsComplete(cacheKey, sourceUrl))
            {
                return await CreateCacheHitResultAsync(cacheKey, generation, cancellationToken).ConfigureAwait(false);
            }

            // A temp directory left by an interrupted attempt is removed so its old segments do
            // not mix into the new entry.
            if (Directory.Exists(tempDirectory))
            {
                Directory.Delete(tempDirectory, recursive: true);
            }

            Directory.CreateDirectory(Path.Combine(tempDirectory, "segments"));

            var playlistText = await _httpClient.GetStringAsync(sourceUrl, cancellationToken).ConfigureAwait(false);
            var segmentIndex = 0;
            // The case-insensitive set treats names such as A.ts and a.ts as a collision, so they
            // get distinct paths.
            var usedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The rewriter calls this callback once for each segment URI, and ++segmentIndex
            // numbers the segments from 1 in call order.
            var rewriteResult = HlsPlaylist.TryRewriteForLocalCache(
                sourceUrl,
                playlistText,
                segmentUri => CreateSegmentRelativePath(
                    segmentUri,
                    ++segmentIndex,
                    usedRelativePaths));

            if (!rewriteResult.IsSupported || rewriteResult.LocalPlaylistText is null)
            {
                return new GuideVideoCacheResult(
                    false,
                    null,
                    rewriteResult.FailureReason ?? "playlist is not supported");
            }

            var manifestSegments = new List<GuideVideoCacheManifestSegment>();
            var downloadedBytes = 0L;

            // Segments download one after another, and progress is reported after each one. For
            // example, finishing the third of 10 reports (3, 10, bytes so far).
            for (var i = 0; i < rewriteResult.Segments.Count; i++)
            {
                var segment = rewriteResult.Segments[i];
                var destinationPath = Path.Combine(tempDirectory, segment.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

                var segmentBytes = await DownloadFileAsync(segment.SourceUri, destinationPath, cancellationToken).ConfigureAwait(false);
                downloadedBytes += segmentBytes;
                manifestSegments.Add(new GuideVideoCacheManifestSegment(
                    segment.SourceUri.ToString(),
                    segment.RelativePath,
                    segmentBytes));

                progress?.Report(new GuideVideoCacheProgress(i + 1, rewriteResult.Segments.Count, downloadedBytes));
            }

            await File.WriteAllTextAsync(
                Path.Combine(tempDirectory, "source.url"),
                sourceUrl.ToString(),
                cancellationToken).ConfigureAwait(false);

            await File.WriteAllTextAsync(
                Path.Combine(tempDirectory, "index.m3u8"),
                rewriteResult.LocalPlaylistText,
                cancellationToken).ConfigureAwait(false);

            var manifest = new GuideVideoCacheManifest(
                sourceUrl.ToString(),
                "index.m3u8",
                manifestSegments,
                DateTimeOffset.UtcNow);
            await File.WriteAllTextAsync(
                Path.Combine(tempDirectory, "manifest.json"),
                JsonSerializer.Serialize(manifest, GuideVideoCacheJsonContext.Default.GuideVideoCacheManifest),
                cancellationToken).ConfigureAwait(false);

            // The .complete marker is written last, after source.url, index.m3u8 and
            // manifest.json.
            await File.WriteAllTextAsync(
                Path.Combine(tempDirectory, ".complete"),
                string.Empty,
                cancellationToken).ConfigureAwait(false);

            // Any existing final directory is deleted, and the temp directory then replaces it in
            // a single move.
            var finalDirectory = _cacheLayout.GetVideoDirectory(cacheKey);
            if (Directory.Exists(finalDirectory))
            {
                Directory.Delete(finalDirectory, recursive: true);
            }

            Directory.Move(tempDirectory, finalDirectory);

            // The hit result still goes through the generation check, so a download that ends
            // after a clear returns the suspended result.
            return await CreateCacheHitResultAsync(cacheKey, generation, cancellationToken).ConfigureAwait(false);
        }
        catch (SegmentDownloadStalledException)
        {
            DeleteTempDirectory(tempDirectory);
            return new GuideVideoCacheResult(false, null, SegmentDownloadStalledReason);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested && ex.InnerException is TimeoutException)
        {
            DeleteTempDirectory(tempDirectory);
            return new GuideVideoCacheResult(false, null, DownloadTimedOutReason);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            DeleteTempDirectory(tempDirectory);
            return new GuideVideoCacheResult(false, null, DownloadCanceledReason);
        }
        catch (OperationCanceledException)
        {
            DeleteTempDirectory(tempDirectory);
            return new GuideVideoCacheResult(false, null, DownloadInterruptedReason);
        }
        catch (Exception ex)
        {
            DeleteTempDirectory(tempDirectory);
            return new GuideVideoCacheResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Starts the server before taking the lock. Registration happens under the same lock as the
    /// generation check, so no registration can slip in once a clear has marked the cache as
    /// clearing.
    /// </summary>
    private async Task<GuideVideoCacheResult> CreateCacheHitResultAsync(
        string cacheKey,
        long generation,
        CancellationToken cancellationToken)
    {
        var directory = _cacheLayout.GetVideoDirectory(cacheKey);
        await _localMediaServer.EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
        lock (_cacheStateLock)
        {
            if (_clearing || generation != _cacheGeneration)
            {
                return new GuideVideoCacheResult(false, null, DownloadSuspendedReason);
            }

            _localMediaServer.RegisterCacheRoot(cacheKey, directory);
        }

        var playbackUri = _localMediaServer.CreatePlaybackUri(cacheKey, "index.m3u8");
        return new GuideVideoCacheResult(true, playbackUri, null);
    }

    /// <summary>
    /// Streams one response body to a file in 64 KB chunks and returns the number of bytes written.
    /// </summary>
    private async Task<long> DownloadFileAsync(Uri sourceUri, string destinationPath, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, sourceUri);
        // ResponseHeadersRead lets the body be streamed instead of buffered in memory.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destinationStream = File.Create(destinationPath);

        var buffer = new byte[64 * 1024];
        long total = 0;

        while (true)
        {
            // A new linked source for each read restarts the timer, so the limit measures time
            // without progress, not total time. With a 60-second limit, a five-minute segment that
            // delivers bytes every few seconds still completes.
            using var noProgressCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            noProgressCts.CancelAfter(_segmentNoProgressTimeout);
            int read;
            try
            {
                read = await sourceStream.ReadAsync(buffer, noProgressCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && noProgressCts.IsCancellationRequested)
            {
                throw new SegmentDownloadStalledException(sourceUri, ex);
            }

            if (read == 0)
            {
                break;
            }

            // Writes use only the caller's token; the stall timer does not cover them.
            await destinationStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
        }

        return total;
    }

    /// <summary>
    /// Accepts only http or https URLs whose path contains .m3u8 in any case, such as a path ending
    /// in /video/Master.M3U8; the query string is not checked.
    /// </summary>
    private static bool IsSupportedHlsUrl(Uri sourceUrl)
    {
        return (sourceUrl.Scheme == Uri.UriSchemeHttp || sourceUrl.Scheme == Uri.UriSchemeHttps) &&
               sourceUrl.AbsolutePath.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    private static string CreateSegmentRelativePath(Uri segmentUri, int segmentIndex, HashSet<string> usedRelativePaths)
    {
        var fileName = Path.GetFileName(segmentUri.AbsolutePath);
        // Paths that end in a slash have no file name, so segment 7 becomes seg-7.ts.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = $"seg-{segmentIndex}.ts";
        }

        // Characters the file system rejects are replaced with underscores.
        fileName = new string(fileName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var relativePath = "segments/" + fileName;
        if (usedRelativePaths.Add(relativePath))
        {
            return relativePath;
        }

        // On a collision the segment index is added to the name. For example, a second chunk.ts at
        // index 4 becomes segments/chunk-4.ts.
        var extension = Path.GetExtension(fileName);
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        relativePath = $"segments/{fileNameWithoutExtension}-{segmentIndex}{extension}";
        usedRelativePaths.Add(relativePath);
        return relativePath;
    }

    /// <summary>
    /// Used only on failure paths, so a failed cleanup must not replace the result being returned.
    /// </summary>
    private static void DeleteTempDirectory(string tempDirectory)
    {
        try
        {
            if (Directory.Exists(tempDirectory))
            {
                Directory.Delete(tempDirectory, recursive: true);
            }
        }
        catch
        {
        }
    }

    private long CalculateCacheSize(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_cacheLayout.CacheRoot))
        {
            return 0;
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(_cacheLayout.CacheRoot, "*", SearchOption.AllDirectories);
        }
        catch (DirectoryNotFoundException)
        {
            return 0;
        }

        var total = 0L;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                total += new FileInfo(file).Length;
            }
            catch (FileNotFoundException)
            {
                // Ignore files that disappear while scanning for best-effort usage reporting.
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        return total;
    }

    /// <summary>
    /// Deletes the top-level entries under the cache root one at a time. Each entry that fails is
    /// recorded and the loop continues.
    /// </summary>
    private IReadOnlyList<string> DeleteCacheEntries()
    {
        if (!Directory.Exists(_cacheLayout.CacheRoot))
        {
            return Array.Empty<string>();
        }

        var failures = new List<string>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(_cacheLayout.CacheRoot).ToArray())
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch
            {
                failures.Add(entry);
            }
        }

        return failures;
    }

    /// <summary>
    /// Removes the entry only if it still refers to this operation. A clear may already have
    /// emptied the map, or a newer operation may hold the key.
    /// </summary>
    private void RemoveInflightDownload(string cacheKey, GuideVideoDownloadOperation operation)
    {
        if (_inflightDownloads.TryGetValue(cacheKey, out var current) &&
            ReferenceEquals(current, operation))
        {
            _inflightDownloads.TryRemove(cacheKey, out _);
        }
    }

    /// <summary>
    /// Because it derives from TimeoutException rather than OperationCanceledException, it escapes
    /// the cancellation clauses in DownloadAndCacheAsync and is caught by its own clause.
    /// </summary>
    private sealed class SegmentDownloadStalledException : TimeoutException
    {
        public SegmentDownloadStalledException(Uri sourceUri, Exception innerException)
            : base(SegmentDownloadStalledReason, innerException)
        {
            SourceUri = sourceUri;
        }

        public Uri SourceUri { get; }
    }
}
