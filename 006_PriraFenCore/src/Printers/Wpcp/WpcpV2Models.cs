/*
 * Immutable models for printer state, file entries and fault events, plus an HTTP exception that
 * adds an error code and an optional retry delay.
 */
namespace PriraFen.Core.Printers.Wpcp;

/// <summary>
/// Null temperature or progress values stay distinct from zero; the last three parts are null
/// unless given.
/// </summary>
public sealed record WpcpV2State(
    long Sequence,
    bool CoreOnline,
    string PrinterState,
    double? HotendCurrent,
    double? HotendTarget,
    double? BedCurrent,
    double? BedTarget,
    double? ProgressPercent,
    string FileName,
    WpcpV2FaultSnapshot? Faults = null,
    WpcpV2StorageCheck? StorageCheck = null,
    WpcpV2DownloadResult? Download = null);
public sealed record WpcpV2FileEntry(string Name, string Type, long Size);
/// <summary>
/// Status goes to the base exception with no inner exception.
/// </summary>
public sealed class WpcpV2HttpException(string message, string errorCode, System.Net.HttpStatusCode status, System.TimeSpan? retryAfter)
    : System.Net.Http.HttpRequestException(message, null, status)
{
    public string ErrorCode { get; } = errorCode;
    public System.TimeSpan? RetryAfter { get; } = retryAfter;
}
/// <summary>
/// Presentation is "status_bar" unless given.
/// </summary>
public sealed record WpcpV2FaultEvent(
    string EventId,
    string JournalCursor,
    string Lifecycle,
    string Severity,
    string Code,
    string Category,
    string Component,
    string Recoverability,
    string HelpId,
    string Origin,
    uint OriginBootId,
    uint OriginEventSequence,
    System.Text.Json.JsonElement Context,
    string Presentation = "status_bar");
