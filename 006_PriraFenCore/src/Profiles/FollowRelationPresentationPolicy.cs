/*
 * Maps nullable follow flags onto a button state and back to whether the current user follows; a
 * null flag counts the same as false.
 */
namespace PriraFen.Core.Profiles;

public static class FollowRelationPresentationPolicy
{
    public static FollowRelationButtonState Resolve(
        bool? isFollowedByCurrent,
        bool? isMutualFollowWithCurrent,
        bool showMutualState)
    {
        // Mutual is shown only when the caller asks for it; otherwise a true mutual flag still
        // yields Followed.
        if (showMutualState && isMutualFollowWithCurrent == true)
            return FollowRelationButtonState.Mutual;
        return (isFollowedByCurrent == true || isMutualFollowWithCurrent == true)
            ? FollowRelationButtonState.Followed
            : FollowRelationButtonState.Follow;
    }

    public static bool IsCurrentUserFollowing(FollowRelationButtonState state)
        => state is FollowRelationButtonState.Followed or FollowRelationButtonState.Mutual;
}
