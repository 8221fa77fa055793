namespace Brinelor.Desktop.App.Services;

/// <summary>Reports slicing results; StopAsync flushes what is still being sent.</summary>
public interface ISlicingTelemetryService
{
    void ReportSuccess(SlicingTelemetryReport report);
    void ReportFailure(SlicingTelemetryReport report);
    Task StopAsync();
}

/// <summary>Reports crashes and handled errors of the desktop app.</summary>
public interface IDesktopCrashTelemetryService
{
    void ReportCrash(DesktopCrashTelemetryReport report);
}
