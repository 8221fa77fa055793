/*
 * Compares user ids trimmed and case-insensitively, treating blank ids as never equal, and so
 * blocks following oneself.
 */
namespace PriraFen.Core.Profiles;

public static class UserFollowTargetPolicy
{
    public static bool IsSameUser(string? leftUserId, string? rightUserId)
    {
        if (string.IsNullOrWhiteSpace(leftUserId) || string.IsNullOrWhiteSpace(rightUserId))
            return false;

        return string.Equals(
            leftUserId.Trim(),
            rightUserId.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank current user still allows toggling, because IsSameUser is false whenever either side
    /// is blank.
    /// </summary>
    public static bool CanToggleFollow(string? targetUserId, string? currentUserId)
        => !string.IsNullOrWhiteSpace(targetUserId)
           && !IsSameUser(targetUserId, currentUserId);
}
