/*
 * Pure static helpers that turn server values and local view state into display decisions for a
 * group detail view: whether a source link is shown, how many comments are visible, which
 * printable file is picked, what count follows a toggle, which rating to show, and whether a
 * comment can be sent. No state is shared between calls, and the count helpers clamp negative
 * inputs to zero.
 */
namespace PriraFen.Core.Gallery;

public sealed record GroupDetailFileCandidate(string Id, bool CanPrint);

public sealed record GroupDetailUserRatingState(bool IsRated, int Score);

public static class GroupDetailPresentationPolicy
{
    public static bool IsSupportedSourceUrl(string? value)
    {
        // Null input stays null after the trim, so parsing fails and false is returned; relative
        // URLs are rejected.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri))
            return false;

        // Only http and https pass, in any letter case, so ftp or file links do not.
        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    public static int CountVisibleComments(
        int topLevelCount,
        IEnumerable<int>? loadedReplyCounts,
        int totalCommentCount)
    {
        var visibleCount = Math.Max(0, topLevelCount);
        if (loadedReplyCounts is not null)
            visibleCount += loadedReplyCounts.Sum(count => Math.Max(0, count));

        // Visible comments are capped at the total, e.g. 3 top-level plus replies [2, 4] with a
        // total of 8 gives 9, capped to 8.
        return Math.Min(visibleCount, Math.Max(0, totalCommentCount));
    }

    public static bool HasMoreChildComments(int? totalReplyCount, int loadedReplyCount)
    {
        // A null total counts as zero, so no further replies are reported.
        var totalCount = Math.Max(0, totalReplyCount ?? 0);
        var loadedCount = Math.Max(0, loadedReplyCount);
        return totalCount > loadedCount;
    }

    public static string? SelectDefaultFileId(IEnumerable<GroupDetailFileCandidate>? files)
    {
        if (files is null)
            return null;

        // The first printable file with a non-blank id wins, in enumeration order, or null if none
        // qualifies.
        return files.FirstOrDefault(file =>
            file.CanPrint && !string.IsNullOrWhiteSpace(file.Id))?.Id;
    }

    public static string? ResolveSlicingCardFileId(
        string? selectedFileId,
        IEnumerable<GroupDetailFileCandidate>? files,
        bool isUploadActionLocked)
    {
        // A locked upload action or an empty selection means no slicing card file.
        if (isUploadActionLocked || string.IsNullOrWhiteSpace(selectedFileId))
            return null;

        if (files is null)
            return null;

        // The selected id must match exactly and case-sensitively, and that file must be
        // printable.
        return files.FirstOrDefault(file =>
            file.CanPrint &&
            string.Equals(file.Id, selectedFileId, StringComparison.Ordinal))?.Id;
    }

    public static bool ShouldShowFileSelectionIndicator(int fileCount) => fileCount > 1;

    public static bool ResolveInteractionState(bool? serverState, bool fallbackState) =>
        serverState ?? fallbackState;

    public static int ResolveToggledCount(int currentCount, bool targetState, int? returnedCount)
    {
        var safeCount = Math.Max(0, currentCount);
        var fallbackCount = targetState ? safeCount + 1 : Math.Max(0, safeCount - 1);

        // The server count is used only when it is non-negative and differs from the current one.
        // For example, liking at 5 with 5 returned gives 6, while 7 returned gives 7; unliking at
        // 0 stays at 0.
        return returnedCount is >= 0 && returnedCount.Value != safeCount
            ? returnedCount.Value
            : fallbackCount;
    }

    public static GroupDetailUserRatingState ResolveUserRating(
        bool? summaryIsRated,
        int? summaryUserRating,
        IEnumerable<int>? ratingRecordScores)
    {
        var normalizedSummaryRating = summaryUserRating is >= 1 and <= 5
            ? summaryUserRating.Value
            : 0;
        var ratingRecordScore = ratingRecordScores?.FirstOrDefault(score => score is >= 1 and <= 5) ?? 0;
        // A summary score from 1 to 5 takes priority, otherwise the first record score in that
        // range is used.
        var score = normalizedSummaryRating > 0 ? normalizedSummaryRating : ratingRecordScore;
        // A true summary flag with no valid score gives a rated state with score 0.
        var isRated = summaryIsRated == true || score > 0;

        return new GroupDetailUserRatingState(isRated, isRated ? score : 0);
    }

    public static bool IsFollowingAuthor(string? authorId, IEnumerable<string>? followingUserIds)
    {
        if (string.IsNullOrWhiteSpace(authorId) || followingUserIds is null)
            return false;

        // Ids are matched case-insensitively.
        return followingUserIds.Any(userId =>
            string.Equals(userId, authorId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A draft can be sent if it has visible text, or no text but at least one image.
    /// </summary>
    public static bool HasSendableCommentDraft(string? commentText, int selectedImageCount) =>
        !string.IsNullOrWhiteSpace(commentText) || selectedImageCount > 0;
}
