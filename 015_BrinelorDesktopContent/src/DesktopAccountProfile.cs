/*
 * Immutable record of an account's display data; DisplayId and AvatarUri may be absent.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopAccountProfile(
    string DisplayName,
    int? DisplayId,
    string Description,
    Uri? AvatarUri,
    int FollowingCount,
    int FollowerCount,
    int ReceivedLikeCount,
    int PersonalScore);
