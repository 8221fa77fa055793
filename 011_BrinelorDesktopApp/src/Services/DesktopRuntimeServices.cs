using Brinelor.Desktop.Content;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Services;

/// <summary>Shared desktop services owned by the application lifetime.</summary>
internal sealed record DesktopRuntimeServices(
    UpdatePaths UpdatePaths,
    DesktopApplicationLogService ApplicationLog,
    CountlySlicingTelemetryService Telemetry,
    DesktopExceptionBoundary ExceptionBoundary)
{
    /// <summary>Creates shared runtime services using the effective desktop root.</summary>
    /// <param name="arguments">Command-line arguments consumed by the desktop shell.</param>
    public static DesktopRuntimeServices Create(IReadOnlyList<string> arguments)
    {
        // The install root may be overridden by command-line arguments, so all update paths follow
        // the effective root.
        var updatePaths = new UpdatePaths(DesktopInstallRootResolver.Resolve(arguments));
        // The shared desktop runtime uses the default host log. Tests can still construct services
        // directly with an isolated log when they need to observe unhandled exception output.
        var applicationLog = new DesktopApplicationLogService();
        var telemetry = new CountlySlicingTelemetryService(updatePaths);
        // The boundary is created but not registered here; hooks attach only when Register is
        // called.
        var exceptionBoundary = new DesktopExceptionBoundary(applicationLog, telemetry);
        return new DesktopRuntimeServices(updatePaths, applicationLog, telemetry, exceptionBoundary);
    }
}
