/*
 * Checks, on each callback from the injected schedule function, whether a frame has been confirmed
 * complete. It calls retry up to three times, then reports a TimeoutException through failed. A
 * generation counter, bumped by Cancel and by each Start, makes callbacks left over from an
 * earlier run return without effect.
 */
namespace Brinelor.Desktop.App.Services;

internal sealed class FrameCompletionRetry(Func<Action, IDisposable> schedule)
{
    internal void Start(Func<bool> completed, Action retry, Action<Exception> failed)
    {
        Cancel();
        long generation = _generation;
        int attempts = 0;
        Schedule();

        void Schedule() => _scheduled = schedule(() =>
        {
            if (generation != _generation)
            {
                return;
            }

            _scheduled = null;
            if (completed())
            {
                return;
            }

            if (attempts == 3)
            {
                failed(new TimeoutException("GPU 完整帧在三次补绘后仍未确认。"));
                return;
            }

            attempts++;
            try
            {
                retry();
            }
            catch (Exception exception)
            {
                failed(exception);
                return;
            }

            // If retry cancelled or restarted this run, the generation has changed and nothing is
            // rescheduled.
            if (generation == _generation && !completed())
            {
                Schedule();
            }
        });
    }

    internal void Cancel()
    {
        _generation++;
        _scheduled?.Dispose();
        _scheduled = null;
    }

    private IDisposable? _scheduled;
    private long _generation;
}
