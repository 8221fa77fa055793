/*
 * Picks one resource key by checking the upload status first, then scan, then review, each with
 * exact, case-sensitive string matches.
 */
namespace PriraFen.Core.Gallery;

/// <summary>
/// Chooses the authoritative upload/scan/review message for platform toasts.
/// </summary>
public static class UploadStatusPresentationPolicy
{
    public static string ResourceKey(string? upload, string? scan, string? review)
    {
        // Only upload values outside the listed ones fall through to scan. Example: upload "done",
        // scan "clean", review "reviewing" gives HK_UploadPendingReview, while scan "pending"
        // would give HK_UploadScanning whatever the review says.
        return upload switch
        {
            "failed" => "HK_UploadFailed",
            "cancelled" or "canceled" or "aborted" => "HK_UploadCancelled",
            "expired" => "HK_UploadExpired",
            "incomplete" => "HK_UploadIncomplete",
            "" or null or "unknown" => "HK_UploadUnknown",
            "uploading" => "HK_UploadInProgress",
            _ => scan switch
            {
                "rejected" => "HK_UploadScanRejected",
                "pending" or "scanning" => "HK_UploadScanning",
                _ => review switch
                {
                    "rejected" => "HK_UploadReviewRejected",
                    "published" or "approved" or "passed" => "HK_UploadApproved",
                    "pending" or "reviewing" => "HK_UploadPendingReview",
                    _ => "HK_UploadReceived",
                },
            },
        };
    }
}
