/*
 * Removes the current user's own rows from a server follower count and never returns a negative
 * number.
 */
namespace PriraFen.Core.Profiles;

public static class FollowerCountNormalizationPolicy
{
    public static long Normalize(long serverCount,
        IEnumerable<string> loadedFollowerIds, string currentUserId)
    {
        ArgumentNullException.ThrowIfNull(loadedFollowerIds);
        var selfRows = loadedFollowerIds.LongCount(
            followerId => UserFollowTargetPolicy.IsSameUser(followerId, currentUserId));
        // Example: server 5 with two self rows gives 3, while server 1 with two self rows clamps
        // to 0.
        return Math.Max(0, serverCount - selfRows);
    }
}
