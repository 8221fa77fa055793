/*
 * Decides whether profile data needs reloading from the time elapsed since the last successful
 * refresh.
 */
namespace PriraFen.Core.Profiles;

public static class ProfileRefreshFreshnessPolicy
{
    public static bool ShouldRefresh(
        DateTime lastSuccessfulRefreshUtc,
        DateTime utcNow,
        TimeSpan freshnessWindow,
        bool forceRefresh = false)
    {
        // A forced refresh, a default timestamp (never refreshed) or a non-positive window always
        // refreshes.
        if (forceRefresh
            || lastSuccessfulRefreshUtc == default
            || freshnessWindow <= TimeSpan.Zero)
        {
            return true;
        }

        var lastRefresh = lastSuccessfulRefreshUtc.ToUniversalTime();
        var now = utcNow.ToUniversalTime();
        // A last refresh later than now also refreshes rather than waiting.
        if (now < lastRefresh)
            return true;

        return now - lastRefresh >= freshnessWindow;
    }
}
