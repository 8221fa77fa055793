/*
 * Turns the counts and flags from one device file delete batch into a single notice made of a
 * severity kind and a localized message. The message is built in layers: first the base outcome,
 * then up to three failure texts, then a note about the list refresh. Create first clamps the
 * counts so that deleted, failed and not-attempted add up to no more than the requested total.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record DeviceFileDeletionOutcome(
    PpNoticeKind Kind,
    string Message)
{
    internal static DeviceFileDeletionOutcome Create(
        int requestedCount,
        int deletedCount,
        IReadOnlyList<string> failures,
        bool cancelled,
        bool refreshSucceeded,
        bool hasMoreFiles,
        string? refreshFailure,
        IDesktopLocalizationService texts)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(requestedCount);
        ArgumentOutOfRangeException.ThrowIfNegative(deletedCount);
        ArgumentNullException.ThrowIfNull(failures);
        ArgumentNullException.ThrowIfNull(texts);

        // Example: requested 5, deletedCount 2 and one failure give deleted 2, failed 1 and
        // notAttempted 2. With requested 5, deletedCount 7 and four failures, deleted is clamped
        // to 5, which leaves failed at 0 and notAttempted at 0.
        var deleted = Math.Min(deletedCount, requestedCount);
        var failed = Math.Min(failures.Count, Math.Max(0, requestedCount - deleted));
        var notAttempted = Math.Max(0, requestedCount - deleted - failed);
        PpNoticeKind kind;
        string message;
        if (cancelled)
        {
            kind = PpNoticeKind.Warning;
            message = deleted == 0 && failed == 0
                ? texts["DeviceFile.DeleteOutcome.CancelledNone"]
                : texts.Format("DeviceFile.DeleteOutcome.CancelledCounts", deleted, failed, notAttempted);
        }
        else if (failed > 0)
        {
            // A batch where some files were deleted and some failed is a Warning, and a batch
            // where none were deleted is Danger.
            kind = deleted > 0 ? PpNoticeKind.Warning : PpNoticeKind.Danger;
            message = deleted > 0
                ? texts.Format("DeviceFile.DeleteOutcome.Partial", deleted, failed)
                : texts.Format("DeviceFile.DeleteOutcome.AllFailed", failed);
        }
        else
        {
            kind = PpNoticeKind.Info;
            message = texts.Format("DeviceFile.DeleteOutcome.Success", deleted);
        }

        // This checks the raw failures list, not the clamped failed count, so failure texts are
        // still appended when failed was clamped to zero.
        if (failures.Count > 0)
        {
            message = texts.Format(
                "DeviceFile.DeleteOutcome.WithFailures",
                message,
                string.Join(" · ", failures.Take(3)));
        }

        if (refreshSucceeded)
        {
            message = texts.Format(
                hasMoreFiles ? "DeviceFile.DeleteOutcome.RefreshedMore" : "DeviceFile.DeleteOutcome.Refreshed",
                message);
        }
        else
        {
            // A failed refresh raises Info to Warning but never lowers Danger.
            kind = kind == PpNoticeKind.Danger ? kind : PpNoticeKind.Warning;
            message = string.IsNullOrWhiteSpace(refreshFailure)
                ? texts.Format("DeviceFile.DeleteOutcome.RefreshFailed", message)
                : texts.Format(
                    "DeviceFile.DeleteOutcome.RefreshFailedWithDetails",
                    message,
                    refreshFailure.Trim());
        }

        return new DeviceFileDeletionOutcome(kind, message);
    }
}
