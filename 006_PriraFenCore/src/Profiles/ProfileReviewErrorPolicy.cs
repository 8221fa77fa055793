/*
 * Maps profile review error codes to resource keys; any unlisted code yields the generic submit
 * failure.
 */
namespace PriraFen.Core.Profiles;

public static class ProfileReviewErrorPolicy
{
    public const int RequestAlreadyPendingErrorCode = 10003;
    public const int ProfileUnavailableErrorCode = -10001;
    public const int PrecheckRejectedErrorCode = -10002;

    public static string ResolveResourceKey(int errorCode)
        => errorCode switch
        {
            RequestAlreadyPendingErrorCode or 14013
                => "ProfileReview_RequestAlreadyPending",
            ProfileUnavailableErrorCode => "ProfileReview_ProfileUnavailable",
            PrecheckRejectedErrorCode => "ProfileReview_PrecheckRejected",
            _ => "Common_SubmitFailed"
        };

    /// <summary>
    /// For avatars the named pending code shows the generic failure, while 14013 still maps to
    /// already pending.
    /// </summary>
    public static string ResolveAvatarResourceKey(int errorCode)
        => errorCode == RequestAlreadyPendingErrorCode
            ? "Common_SubmitFailed"
            : ResolveResourceKey(errorCode);
}
