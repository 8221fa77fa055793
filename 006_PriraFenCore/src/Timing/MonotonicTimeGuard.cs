/*
 * Decides whether an interval has passed since a recorded tick reading. A last tick of
 * long.MinValue, a non-positive interval, or a current tick below the last all count as elapsed.
 */
namespace PriraFen.Core.Timing;

public static class MonotonicTimeGuard
{
    public static bool HasElapsed(long lastTick, TimeSpan interval) =>
        HasElapsed(lastTick, interval, Environment.TickCount64);

    public static bool HasElapsed(long lastTick, TimeSpan interval, long currentTick)
    {
        if (lastTick == long.MinValue || interval <= TimeSpan.Zero)
        {
            return true;
        }

        if (currentTick < lastTick)
        {
            return true;
        }

        // With last 1000 and a 500 ms interval, current 1500 gives true and 1499 gives false;
        // fractional milliseconds are cut off by the cast.
        return currentTick - lastTick >= (long)interval.TotalMilliseconds;
    }
}
