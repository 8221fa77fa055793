/*
 * Chooses between effective and public profile values and checks whether a late response still
 * matches the current user, session and flag.
 */
namespace PriraFen.Core.Profiles;

public static class OwnProfileDisplayPolicy
{
    /// <summary>
    /// Requires the flag, a non-blank current id, and an exact case-sensitive match between subject
    /// and current id.
    /// </summary>
    public static bool UsesEffective(
        bool hongKong, string subjectId, string currentId)
        => hongKong && !string.IsNullOrWhiteSpace(currentId) &&
           string.Equals(subjectId, currentId, StringComparison.Ordinal);

    public static string Display(bool hongKong, string subjectId,
        string currentId, string effectiveValue, string publicValue)
        => UsesEffective(hongKong, subjectId, currentId)
            ? effectiveValue : publicValue;

    /// <summary>
    /// With the flag set the effective snapshot is used whole; otherwise the public name wins and a
    /// null public bio or avatar falls back to the effective one.
    /// </summary>
    public static ProfileDisplaySnapshot Resolve(
        bool hongKong,
        ProfileDisplaySnapshot effective,
        ProfileDisplaySnapshot publicProfile)
        => hongKong
            ? effective
            : new ProfileDisplaySnapshot(
                publicProfile.Name, publicProfile.Bio ?? effective.Bio,
                publicProfile.Avatar ?? effective.Avatar);

    /// <summary>
    /// A blank request user never applies, even when the current user is blank too.
    /// </summary>
    public static bool CanApply(
        string requestUser, long requestSession, bool requestOther,
        string currentUser, long currentSession, bool currentOther)
        => !string.IsNullOrWhiteSpace(requestUser) && requestUser == currentUser &&
           requestSession == currentSession && requestOther == currentOther;
}
