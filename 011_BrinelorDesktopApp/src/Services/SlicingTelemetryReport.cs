/*
 * Immutable records hold telemetry payloads, one per slicing attempt and one per desktop crash.
 * The slicing record keeps printer, profile, engine and settings identifiers together with the
 * outcome and any exception, while the crash record keeps a source, a severity and an optional
 * context map.
 */
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

public sealed record SlicingTelemetryReport(
    string AttemptId,
    string Stage,
    DateTimeOffset StartedAtUtc,
    TimeSpan Duration,
    string SourceModelPath,
    string PrinterDisplayName,
    string PrinterProfileId,
    string MaterialProfileId,
    string QualityProfileId,
    string EngineRuntimeId,
    string EngineVersion,
    string ProfilePackId,
    int ObjectCount,
    int SettingsCount,
    string SettingsSha256,
    bool SupportEnabled,
    bool BrimEnabled,
    bool IsAuthenticated,
    string UserId,
    SliceResult Result,
    Exception Exception)
{
    /// <summary>
    /// Not a positional parameter, so it stays null unless set with an object initializer.
    /// </summary>
    public IReadOnlyDictionary<string, string> DiagnosticSettings { get; init; }
}

public sealed record DesktopCrashTelemetryReport(
    string Source,
    string Severity,
    bool IsFatal,
    Exception Exception,
    IReadOnlyDictionary<string, string> Context = null);
