/*
 * Maps a moderation status to a display resource key, ignoring case, with several status spellings
 * sharing one key.
 */
namespace PriraFen.Core.Moderation;

public static class CommentStatusDisplayPolicy
{
    public static string ResourceKey(string? status)
    {
        // A null status becomes null here and falls through to the unknown key.
        return (status?.ToLowerInvariant()) switch
        {
            "passed" or "approved" => "Audits_Approved",
            "pending" or "pending_review" or "under_review" => "Audits_UnderReview",
            "rejected" => "Audits_Rejected",
            "hidden_by_moderator" => "HK_CommentHiddenByModerator",
            "hidden" or "hidden_by_author" => "HK_CommentHidden",
            "deleted" => "HK_CommentDeleted",
            _ => "Audits_Unknown"
        };
    }
}
