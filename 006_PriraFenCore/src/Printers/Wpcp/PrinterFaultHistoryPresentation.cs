/*
 * Turns one WpcpV2FaultEvent into fault-history text, built on PrinterFaultPresentation. Resolve
 * swaps in storage-specific titles, and Title adds a lifecycle suffix to that resolved title.
 * SelectRepresentative ranks duplicates by the same cleared test and shared repeat count, so it
 * needs a non-empty sequence. DeliveryIdentity serializes its parts as a JSON string array and
 * includes the repeat count only when the journal cursor is blank. All text comes from
 * FaultPresentationText, so a missing resource shows its key.
 */
using System.Globalization;
using System.Text.Json;

namespace PriraFen.Core.Printers.Wpcp;

/// <summary>Shared, side-effect-free menu-2 presentation rules for one delivered fault event.</summary>
public static class PrinterFaultHistoryPresentation
{
    /// <summary>
    /// Never-shown identity includes lifecycle because a cleared Journal replay must alert separately from the
    /// earlier unresolved record. Cursorless plugin history also includes its repeat count.
    /// </summary>
    public static string DeliveryIdentity(string deviceId, WpcpV2FaultEvent fault) =>
        JsonSerializer.Serialize(new[]
        {
            deviceId,
            fault.EventId,
            fault.JournalCursor,
            fault.Lifecycle,
            string.IsNullOrWhiteSpace(fault.JournalCursor)
                ? PrinterFaultPresentation.RepeatCount(fault).ToString(CultureInfo.InvariantCulture)
                : string.Empty
        });

    /// <summary>Adds current-firmware storage-only explanations without changing any shared fault code or title.</summary>
    public static PrinterFaultHelp Resolve(WpcpV2FaultEvent fault, CultureInfo? culture = null)
    {
        var help = PrinterFaultPresentation.Resolve(fault, culture);
        // Storage codes match exactly and case-sensitively; any other code returns the base help
        // unchanged.
        var key = fault.Code switch
        {
            "ESP.STORAGE.TF_INIT_FAILED" => "HistoryESP_STORAGE_TF_INIT_FAILED",
            "ESP.STORAGE.TF_MOUNT_FAILED" => "HistoryESP_STORAGE_TF_MOUNT_FAILED",
            "ESP.STORAGE.TF_FILESYSTEM_UNREADABLE" => "HistoryESP_STORAGE_TF_FILESYSTEM_UNREADABLE",
            "ESP.STORAGE.TF_ROOT_READ_FAILED" => "HistoryESP_STORAGE_TF_ROOT_READ_FAILED",
            "ESP.STORAGE.TF_FORMAT_FAILED" => "HistoryESP_STORAGE_TF_FORMAT_FAILED",
            "CORE.STORAGE.FILE_NOT_FOUND" => "HistoryCORE_STORAGE_FILE_NOT_FOUND",
            "CORE.STORAGE.FILE_READ_FAILED" => "HistoryCORE_STORAGE_FILE_READ_FAILED",
            "ESP.STORAGE.SPIFFS_FAILED" => "HistoryESP_STORAGE_SPIFFS_FAILED",
            _ => null
        };
        if (key is null) return help;
        var title = FaultPresentationText.Get(key, culture);
        // A SPIFFS failure also replaces the steps, verification and prohibited action and
        // recommends service. The other mapped codes change only Title and Summary, which both get
        // the same looked-up text.
        return fault.Code == "ESP.STORAGE.SPIFFS_FAILED"
            ? help with
            {
                Title = title,
                Summary = title,
                Steps = [FaultPresentationText.Get("DiagnosticStep", culture)],
                Verification = FaultPresentationText.Get("DiagnosticVerification", culture),
                ProhibitedAction = FaultPresentationText.Get("DiagnosticProhibited", culture),
                RecommendService = true
            }
            : help with { Title = title, Summary = title };
    }

    public static bool IsCleared(WpcpV2FaultEvent fault) =>
        string.Equals(fault.Lifecycle, "cleared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lifecycle checks ignore case, and a null, empty or unrecognized lifecycle counts as
    /// uncertain rather than raised.
    /// </summary>
    public static bool IsUncertain(WpcpV2FaultEvent fault) =>
        !IsCleared(fault) &&
        !string.Equals(fault.Lifecycle, "raised", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(fault.Lifecycle, "updated", StringComparison.OrdinalIgnoreCase);

    /// <summary>Prefer resolution, then repeat evidence, then a genuine current update, over an identical raise.</summary>
    public static WpcpV2FaultEvent SelectRepresentative(IEnumerable<WpcpV2FaultEvent> records) =>
        records
            .OrderByDescending(IsCleared)
            .ThenByDescending(PrinterFaultPresentation.RepeatCount)
            .ThenByDescending(x => string.Equals(x.Lifecycle, "updated", StringComparison.OrdinalIgnoreCase))
            .First();

    /// <summary>Explicitly states resolved or unconfirmed repair evidence; raised and updated remain visually identical.</summary>
    public static string Title(WpcpV2FaultEvent fault, CultureInfo? culture = null)
    {
        // IsUncertain already excludes cleared events, so at most one suffix is appended.
        var title = Resolve(fault, culture).Title;
        if (IsCleared(fault)) return title + FaultPresentationText.Get("Cleared", culture);
        if (IsUncertain(fault)) return title + FaultPresentationText.Get("Unconfirmed", culture);
        return title;
    }

    /// <summary>
    /// Counts of 1 or less give an empty string. The RepeatCount resource is a format string filled
    /// with the count. Without an explicit culture, lookup uses the UI culture but number
    /// formatting uses CurrentCulture.
    /// </summary>
    public static string RepeatText(int count, CultureInfo? culture = null) =>
        count > 1 ? string.Format(culture ?? CultureInfo.CurrentCulture,
            FaultPresentationText.Get("RepeatCount", culture), count) : string.Empty;
}
