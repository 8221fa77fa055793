/*
 * Immutable records for printer log data: a summary of counters and last-print details, and a
 * snapshot pairing that summary with log entries.
 */
namespace Brinelor.Desktop.Devices;

public sealed record PrinterDeviceLogSummary(
    int? TodayCompletedPrints,
    int? TotalStartedPrints,
    int? TotalCompletedPrints,
    int? TotalCancelledPrints,
    int? ErrorCount,
    long? TotalPrintSeconds,
    long? TotalFilamentMillimeters,
    string? LastPrintFile,
    long? LastPrintSeconds,
    long? LastPrintFilamentMillimeters,
    string? LastError,
    DateTimeOffset? LastBootAt,
    string Source,
    bool IsPartial = false);

/// <summary>
/// The snapshot's IsPartial is set separately from Summary.IsPartial; nothing here keeps the two
/// consistent.
/// </summary>
public sealed record PrinterDeviceLogSnapshot(
    PrinterDeviceLogSummary Summary,
    IReadOnlyList<PrinterDeviceLogEntry> Entries,
    bool IsPartial,
    IReadOnlyList<string> FailedSources);
