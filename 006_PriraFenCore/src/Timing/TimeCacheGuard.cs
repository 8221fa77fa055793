/*
 * Tells whether a cached value is still within its TTL against local time. No cached value, a
 * non-positive TTL or a future timestamp all report stale.
 */
namespace PriraFen.Core.Timing;

public static class TimeCacheGuard
{
    public static bool IsFresh(DateTime lastUpdated, int ttlMilliseconds, bool hasCachedValue) =>
        IsFresh(lastUpdated, ttlMilliseconds, hasCachedValue, DateTime.Now);

    public static bool IsFresh(DateTime lastUpdated, int ttlMilliseconds, bool hasCachedValue, DateTime now)
    {
        if (!hasCachedValue || ttlMilliseconds <= 0)
        {
            return false;
        }

        var elapsed = now.Subtract(lastUpdated);
        if (elapsed < TimeSpan.Zero)
        {
            return false;
        }

        // The bound is inclusive: a value updated at 10:00:00.000 with a 500 ms TTL is still fresh
        // at 10:00:00.500.
        return elapsed.TotalMilliseconds <= ttlMilliseconds;
    }
}
