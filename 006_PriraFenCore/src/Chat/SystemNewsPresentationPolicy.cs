/*
 * Picks which system news state to show from the item count, refresh activity and last fetch
 * outcome.
 */
namespace PriraFen.Core.Chat;

public static class SystemNewsPresentationPolicy
{
    public static SystemNewsPresentationState Resolve(int count, bool refreshing, bool? succeeded)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (count > 0) return SystemNewsPresentationState.Content;
        // A null outcome means no fetch has finished, so it shows loading just like an active
        // refresh.
        if (refreshing || succeeded is null) return SystemNewsPresentationState.Loading;
        return succeeded.Value ? SystemNewsPresentationState.Empty : SystemNewsPresentationState.Failed;
    }
}
