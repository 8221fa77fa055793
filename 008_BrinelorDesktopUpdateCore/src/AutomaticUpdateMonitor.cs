/*
 * Calls a caller-supplied check in an endless loop, waiting before each call: eight seconds the
 * first time, six hours after a success, and a growing retry delay after a failure. It returns
 * quietly once the token is cancelled.
 */
namespace Brinelor.Desktop.Update.Core;

public sealed class AutomaticUpdateMonitor
{
    public async Task RunAsync(
        Func<CancellationToken, Task<bool>> check,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= (duration, token) => Task.Delay(duration, token);
        TimeSpan wait = TimeSpan.FromSeconds(8);
        int failures = 0;
        try
        {
            while (true)
            {
                await delay(wait, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                bool produced = await check(cancellationToken);
                // Failures are capped at 6, so the retry wait runs 1, 2, 4, 8, 16, then 30
                // minutes, because 2^5 = 32 is clipped to 30.
                failures = produced ? 0 : Math.Min(failures + 1, 6);
                wait = produced
                    ? TimeSpan.FromHours(6)
                    : TimeSpan.FromMinutes(Math.Min(30, Math.Pow(2, failures - 1)));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
