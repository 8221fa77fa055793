/*
 * Turns a printer's JSON status payloads into records: a fault snapshot, a storage check, a
 * download result, and single fault-history events. Every parser reads properties through the
 * Optional helpers at the bottom, which yield null or zero when a property is missing or has the
 * wrong JSON kind, so each field falls back to a fixed default string or number. Fault events are
 * built only when their "schema" string matches one of two accepted values. Context objects are
 * cloned so they outlive the JsonDocument they came from, and one shared empty object stands in
 * when no usable context exists.
 */
using System.Text.Json;

namespace PriraFen.Core.Printers.Wpcp;

/// <summary>
/// StructuredAvailable is false only when the payload has no "error" object, and LegacyCode is
/// filled only when Legacy is true.
/// </summary>
public sealed record WpcpV2FaultSnapshot(
    bool StructuredAvailable,
    bool Active,
    int Count,
    WpcpV2FaultEvent? Primary,
    string? JournalCursor,
    int PendingUploadCount,
    string HealthStatus,
    bool Legacy,
    string? LegacyCode);

public sealed record WpcpV2StorageCheck(
    string Lifecycle,
    string Stage,
    string Result,
    string Owner,
    bool FormatCapable,
    int LastError);

public sealed record WpcpV2DownloadResult(
    uint DownloadId,
    string Lifecycle,
    string Stage,
    string? Code,
    bool Retryable,
    long BytesReceived,
    long BytesExpected);

public static class WpcpV2DiagnosticsParser
{
    /// <summary>
    /// Built once and shared by every event that lacks a usable context, so callers always get a
    /// valid JSON object rather than a default JsonElement.
    /// </summary>
    private static readonly JsonElement EmptyContext = CreateEmptyContext();
    private const string PlusV4FaultSchema = "plusv4.fault.v1";
    private const string BrinelorFaultSchema = "brinelor.fault.v1";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and a null schema matches neither constant, so
    /// it returns false.
    /// </summary>
    public static bool IsSupportedFaultSchema(string? schema)
        => string.Equals(schema, PlusV4FaultSchema, StringComparison.Ordinal)
           || string.Equals(schema, BrinelorFaultSchema, StringComparison.Ordinal);

    public static WpcpV2FaultSnapshot ParseFaultSnapshot(JsonElement root)
    {
        // A missing or non-object "error" yields a snapshot marked unavailable, with zero counts,
        // no primary event and health "unknown".
        if (!root.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
        {
            return new WpcpV2FaultSnapshot(false, false, 0, null, null, 0,
                "unknown", false, null);
        }

        // Comparing with true turns a missing or non-boolean "legacy" into false.
        var legacy = OptionalBoolean(error, "legacy") == true;
        WpcpV2FaultEvent? primary = null;
        // A primary with an unrecognised or missing schema is dropped, leaving Primary null while
        // the snapshot itself is still reported as available.
        if (error.TryGetProperty("primary", out var faultElement) &&
            faultElement.ValueKind == JsonValueKind.Object
            && IsSupportedFaultSchema(OptionalString(faultElement, "schema")))
        {
            // Here "context" is cloned whatever its JSON kind, and help_id falls back to
            // "fault.unknown".
            primary = new WpcpV2FaultEvent(
                OptionalString(faultElement, "event_id") ?? string.Empty,
                OptionalString(faultElement, "journal_cursor") ?? string.Empty,
                OptionalString(faultElement, "lifecycle") ?? "raised",
                OptionalString(faultElement, "severity") ?? "error",
                OptionalString(faultElement, "code") ?? "UNKNOWN",
                OptionalString(faultElement, "category") ?? "unknown",
                OptionalString(faultElement, "component") ?? "unknown",
                OptionalString(faultElement, "recoverability") ?? "service_required",
                OptionalString(faultElement, "help_id") ?? "fault.unknown",
                OptionalString(faultElement, "origin") ?? "unknown",
                OptionalUInt32(faultElement, "origin_boot_id"),
                OptionalUInt32(faultElement, "origin_event_seq"),
                faultElement.TryGetProperty("context", out var context)
                    ? context.Clone()
                    : EmptyContext,
                OptionalString(faultElement, "presentation") ?? "status_bar");
        }

        // Count and pending_upload_count become 0 when they are missing, not numbers, or do not
        // fit in an int.
        return new WpcpV2FaultSnapshot(
            true,
            OptionalBoolean(error, "active") == true,
            OptionalInt32(error, "count"),
            primary,
            OptionalString(error, "journal_cursor"),
            OptionalInt32(error, "pending_upload_count"),
            OptionalString(error, "health_status") ?? "unknown",
            legacy,
            legacy ? OptionalString(error, "code") : null);
    }

    public static WpcpV2StorageCheck? ParseStorageCheck(JsonElement root)
    {
        // Both "storage" and its nested "check" must be objects, otherwise the caller gets null
        // instead of a default record.
        if (!root.TryGetProperty("storage", out var storage) ||
            storage.ValueKind != JsonValueKind.Object ||
            !storage.TryGetProperty("check", out var check) ||
            check.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new WpcpV2StorageCheck(
            OptionalString(check, "lifecycle") ?? "idle",
            OptionalString(check, "stage") ?? "none",
            OptionalString(check, "result") ?? "unknown",
            OptionalString(check, "owner") ?? "unknown",
            OptionalBoolean(check, "format_capable") == true,
            OptionalInt32(check, "last_error"));
    }

    public static WpcpV2DownloadResult? ParseDownloadResult(JsonElement root)
    {
        // Only a "download" object whose schema is exactly "plusv4.download-result.v1" is read.
        // Any other schema, including a missing one, returns null.
        if (!root.TryGetProperty("download", out var download) ||
            download.ValueKind != JsonValueKind.Object ||
            !string.Equals(OptionalString(download, "schema"),
                "plusv4.download-result.v1", StringComparison.Ordinal))
        {
            return null;
        }

        return new WpcpV2DownloadResult(
            OptionalUInt32(download, "download_id"),
            OptionalString(download, "lifecycle") ?? "created",
            OptionalString(download, "stage") ?? "precheck",
            OptionalString(download, "code"),
            OptionalBoolean(download, "retryable") == true,
            OptionalInt64(download, "bytes_received"),
            OptionalInt64(download, "bytes_expected"));
    }

    /// <summary>
    /// Accepts either a JSON object or a JSON string whose content is itself JSON. For example, the
    /// payload "\"{...}\"" is unwrapped one level before parsing. Blank input or malformed JSON
    /// returns false with faultEvent null.
    /// </summary>
    public static bool TryParseFaultHistoryRecord(
        string? payload,
        out WpcpV2FaultEvent? faultEvent)
    {
        faultEvent = null;
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        try
        {
            using var document = JsonDocument.Parse(payload.Trim());
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.String)
            {
                var nested = root.GetString();
                if (string.IsNullOrWhiteSpace(nested))
                    return false;
                // Only one level of string nesting is unwrapped. If the inner text is again a
                // string, TryParseFaultHistoryElement rejects it because it is not an object.
                using var nestedDocument = JsonDocument.Parse(nested);
                return TryParseFaultHistoryElement(nestedDocument.RootElement, out faultEvent);
            }

            return TryParseFaultHistoryElement(root, out faultEvent);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryParseFaultHistoryElement(
        JsonElement root,
        out WpcpV2FaultEvent? faultEvent)
    {
        faultEvent = null;
        if (root.ValueKind != JsonValueKind.Object ||
            !IsSupportedFaultSchema(OptionalString(root, "schema")))
        {
            return false;
        }

        // Each field prefers its plain name and then its "fault_" prefixed name. For example,
        // {"fault_code":"E12"} gives the code E12.
        var eventId = OptionalString(root, "event_id")
                      ?? OptionalString(root, "fault_event_id")
                      ?? string.Empty;
        var code = OptionalString(root, "code")
                   ?? OptionalString(root, "fault_code")
                   ?? "UNKNOWN";
        // Because code already defaults to "UNKNOWN", this rejects a record only when the code
        // string is present but blank. The event id, by contrast, must be present and non-blank.
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(code))
            return false;

        faultEvent = new WpcpV2FaultEvent(
            eventId,
            OptionalString(root, "journal_cursor")
                ?? OptionalString(root, "fault_journal_cursor")
                ?? string.Empty,
            OptionalString(root, "lifecycle")
                ?? OptionalString(root, "fault_lifecycle")
                ?? "raised",
            OptionalString(root, "severity")
                ?? OptionalString(root, "fault_severity")
                ?? "error",
            code,
            OptionalString(root, "category")
                ?? OptionalString(root, "fault_category")
                ?? "unknown",
            OptionalString(root, "component")
                ?? OptionalString(root, "fault_component")
                ?? "unknown",
            OptionalString(root, "recoverability") ?? "service_required",
            OptionalString(root, "help_id")
                ?? OptionalString(root, "fault_help_id")
                ?? "HELP.UNKNOWN",
            OptionalString(root, "origin") ?? "unknown",
            OptionalUInt32(root, "origin_boot_id"),
            OptionalUInt32(root, "origin_event_seq"),
            root.TryGetProperty("context", out var context)
                && context.ValueKind == JsonValueKind.Object
                    ? context.Clone()
                    : EmptyContext,
            OptionalString(root, "presentation")
                ?? OptionalString(root, "fault_presentation")
                ?? "status_bar");
        return true;
    }

    /// <summary>
    /// Returns null for a missing property and for any non-string kind, including JSON null.
    /// </summary>
    private static string? OptionalString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool? OptionalBoolean(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Fractional or out-of-range numbers also give 0. For example, 3.5 or 3000000000 both read as
    /// 0.
    /// </summary>
    private static int OptionalInt32(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var result)
            ? result
            : 0;

    private static long OptionalInt64(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt64(out var result)
            ? result
            : 0;

    /// <summary>
    /// Negative numbers fail TryGetUInt32, so -1 reads as 0.
    /// </summary>
    private static uint OptionalUInt32(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetUInt32(out var result)
            ? result
            : 0;

    /// <summary>
    /// The clone detaches the element from the document, so it stays usable after the using block
    /// disposes the document.
    /// </summary>
    private static JsonElement CreateEmptyContext()
    {
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }
}
