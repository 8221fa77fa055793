/*
 * Forwards a crash report to telemetry, never letting a telemetry failure escape to the caller.
 */
namespace Brinelor.Desktop.App.Services;

internal static class DesktopCrashTelemetryReporter
{
    internal static void ReportBestEffort(
        IDesktopCrashTelemetryService telemetry,
        string source,
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null,
        string severity = "Error",
        bool isFatal = false)
    {
        // Bad arguments still throw, unlike failures inside telemetry. A null telemetry service is
        // a silent no-op.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentNullException.ThrowIfNull(exception);
        if (telemetry is null)
        {
            return;
        }

        try
        {
            telemetry.ReportCrash(new DesktopCrashTelemetryReport(source, severity, isFatal, exception, context));
        }
        catch
        {
            // 故障上报不能影响正在收集日志或执行清理的调用方。
        }
    }
}
