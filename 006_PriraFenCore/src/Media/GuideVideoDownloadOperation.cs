using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Media;

/// <summary>
/// Fans one download's progress out to any number of listeners and exposes its result as a single
/// task; the operation itself is the progress sink handed to the download.
/// </summary>
internal sealed class GuideVideoDownloadOperation : IProgress<GuideVideoCacheProgress>
{
    private readonly object _progressLock = new();
    private readonly Dictionary<long, IProgress<GuideVideoCacheProgress>> _progressSubscribers = new();
    /// <summary>
    /// Continuations run asynchronously so awaiters never execute inline inside the download's
    /// completion path.
    /// </summary>
    private readonly TaskCompletionSource<GuideVideoCacheResult> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    private long _nextSubscriberId;
    private int _started;

    public Task<GuideVideoCacheResult> Completion => _completion.Task;

    public void Start(
        Func<IProgress<GuideVideoCacheProgress>, Task<GuideVideoCacheResult>> downloadFactory,
        Action completed)
    {
        // Only the first Start call runs the download; a second call throws instead of starting a
        // duplicate.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("download operation has already started");
        }

        // Fire-and-forget: failures surface through Completion, not through this call.
        _ = RunAsync(downloadFactory, completed);
    }

    public IDisposable Subscribe(IProgress<GuideVideoCacheProgress>? progress)
    {
        if (progress is null)
        {
            // A null listener gets a shared no-op handle, so callers can always dispose what they
            // receive.
            return EmptySubscription.Instance;
        }

        // Ids come from a counter rather than the listener itself, so the same listener can
        // subscribe twice and each handle removes only its own entry.
        var subscriberId = Interlocked.Increment(ref _nextSubscriberId);
        lock (_progressLock)
        {
            _progressSubscribers[subscriberId] = progress;
        }

        return new ProgressSubscription(this, subscriberId);
    }

    public void Report(GuideVideoCacheProgress value)
    {
        IProgress<GuideVideoCacheProgress>[] subscribers;
        lock (_progressLock)
        {
            // Snapshot under the lock, then report outside it, so a listener that subscribes or
            // unsubscribes during Report cannot deadlock or change the collection mid-loop.
            subscribers = _progressSubscribers.Values.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            // A throwing listener must not stop delivery to the others or fail the download.
            try
            {
                subscriber.Report(value);
            }
            catch
            {
            }
        }
    }

    private async Task RunAsync(
        Func<IProgress<GuideVideoCacheProgress>, Task<GuideVideoCacheResult>> downloadFactory,
        Action completed)
    {
        try
        {
            // Task.Run keeps any synchronous work in the factory off the caller of Start.
            var result = await Task.Run(() => downloadFactory(this)).ConfigureAwait(false);
            _completion.TrySetResult(result);
        }
        catch (Exception ex)
        {
            _completion.TrySetException(ex);
        }
        finally
        {
            // Runs after Completion is set, on success and failure alike.
            completed();
        }
    }

    private void Unsubscribe(long subscriberId)
    {
        lock (_progressLock)
        {
            _progressSubscribers.Remove(subscriberId);
        }
    }

    private sealed class ProgressSubscription : IDisposable
    {
        private readonly long _subscriberId;
        private GuideVideoDownloadOperation? _owner;

        public ProgressSubscription(GuideVideoDownloadOperation owner, long subscriberId)
        {
            _owner = owner;
            _subscriberId = subscriberId;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent; only the first call unsubscribes.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.Unsubscribe(_subscriberId);
        }
    }

    private sealed class EmptySubscription : IDisposable
    {
        public static EmptySubscription Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
