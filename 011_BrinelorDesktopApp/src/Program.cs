/*
 * Main decides what kind of process this is before any window opens. Arguments with the
 * "--diagnostics-" prefix end it at once. Next, each worker entry point, the single-argument
 * cache-clearing mode and the diagnostic and seeding runners get a turn to handle the process and
 * return. Worker components are configured with the host path only when the process path is
 * recognised as the application host. Only after all of these does Main take the single-instance
 * lock, open the GPU and resource sessions, install the STL memory probe, build the runtime
 * services and run the Avalonia desktop lifetime.
 */
using Avalonia;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.App;

internal static partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // An argument starting with this prefix stops startup before any worker or UI code runs,
        // and the process exits with code 64.
        if (args.Any(argument => argument.StartsWith("--diagnostics-", StringComparison.Ordinal)))
        {
            Environment.ExitCode = 64;
            return;
        }
        // On Linux GetFolderPath gives an empty path for a missing folder, so the local data folder
        // is made first, as Windows always has it; the worker's request check needs the host's root.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        // The worker checks run in this order, and the first one that returns true has handled the
        // whole process.
        if (OwnedWorkerGuard.TryRun(args))
            return;
        if (DesktopCadGeometryWorker.TryRun(args))
            return;
        if (WorkspaceModelProcessor.TryRunWorker(args))
            return;
        // Only this exact single argument clears the cache, so the same flag with any other
        // argument falls through to normal startup.
        if (args is { Length: 1 } && args[0] == "--clear-derived-mesh-cache")
        {
            try
            {
                WorkspaceModelProcessor.Cache.ClearAsync().GetAwaiter().GetResult();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or TimeoutException or OperationCanceledException)
            {
                // The caught type picks the exit code: 5, 1460 and 1223 for the three specific
                // types, and 74 for any other IOException. Exception types outside the filter are
                // not caught here.
                int exitCode = exception switch
                {
                    UnauthorizedAccessException => 5,
                    TimeoutException => 1460,
                    OperationCanceledException => 1223,
                    _ => 74,
                };
                Environment.ExitCode = exitCode;
                Console.Error.WriteLine(
                    $"Derived cache cleanup failed: {exception.GetType().Name}; exit={Environment.ExitCode}");
            }
            return;
        }
        // Configuration is skipped when ProcessPath is null or the path is not recognised as the
        // application host.
        if (Environment.ProcessPath is { } processPath &&
            WorkspaceModelProcessor.IsApplicationHostPath(processPath))
        {
            WorkspaceModelProcessor.Configure(
                processPath,
                GpuRuntimeDiagnostics.Report);
            DesktopCadGeometryWorker.Configure(processPath);
            OwnedWorkerGuard.Configure(processPath);
        }
        App.InitializeLanguageContext();
        StartupProgressReporter.Initialize(args);
        // The short-circuiting || means the first runner that returns true ends the process, and
        // the runners after it never start.
        if (HomeTestDataSeeder.TryRunAsync(args).GetAwaiter().GetResult() ||
            AccountRuntimeDiagnostics.TryRunAsync(args).GetAwaiter().GetResult() ||
            WorkspaceToolRuntimeDiagnostics.TryRunAsync(args).GetAwaiter().GetResult() ||
            ParameterRuntimeDiagnostics.TryRunAsync(args).GetAwaiter().GetResult() ||
            GalleryRuntimeDiagnostics.TryRunAsync(args).GetAwaiter().GetResult() ||
            BleRuntimeDiagnostics.TryRunAsync(args).GetAwaiter().GetResult())
        {
            return;
        }
        using var singleInstance = new DesktopSingleInstanceLock();
        if (!singleInstance.TryAcquire())
        {
            // A background request does not hand off to the running instance; it exits with code
            // 32.
            if (App.IsBackgroundWinAppRequested(args))
            {
                Environment.ExitCode = 32;
                return;
            }
            // If the running instance accepts the activation, this process exits. If the post
            // fails, a second lock attempt lets startup continue only when the lock has since been
            // freed.
            if (TryActivateExistingInstanceAsync(args).GetAwaiter().GetResult() ||
                !singleInstance.TryAcquire())
            {
                return;
            }
        }
        // These using declarations dispose in reverse order when Main returns, after the desktop
        // lifetime has ended.
        using var rendererSession = GpuRuntimeDiagnostics.BeginSession();
        using var productSession = GpuRuntimeDiagnostics.BeginProductSession();
        DesktopTelrabexLicenseService.TryActivate();
        GpuRuntimeDiagnostics.Report(DesktopTelrabexLicenseService.StatusMessage);
        using var previewSampler = PreviewResourceSampler.Start();
        using var resourceMonitor = ResourceBudget.Shared.MonitorCurrentProcess();
        // With virtual-memory admission, the budget is three quarters of installed memory, divided
        // by four before multiplying. For example, 16 GiB installed gives 12 GiB. Otherwise the
        // budget is the currently available physical memory.
        DesktopCadStlStream.AvailableMemoryProbe = () =>
        {
            PhysicalMemorySnapshot snapshot = PhysicalMemoryBudget.Read();
            return snapshot.UsesVirtualMemoryAdmission
                ? new DesktopCadMemoryState(
                    snapshot.InstalledPhysicalBytes / 4L * 3L,
                    snapshot.MemoryPressure == MemoryPressureLevel.Critical,
                    false)
                : new DesktopCadMemoryState(
                    snapshot.AvailablePhysicalBytes,
                    snapshot.MemoryPressure == MemoryPressureLevel.Critical,
                    true);
        };
        // Declared outside the try block so that catch and finally can reach it. It stays null in
        // design-gallery mode.
        DesktopRuntimeServices? runtimeServices = null;
        try
        {
            if (!App.IsDesignGalleryRequested(args))
            {
                StartupProgressReporter.Report(42, App.GetStartupText("Startup.CreateServices"));
                runtimeServices = DesktopRuntimeServices.Create(args);
                // The boundary is registered before the services are handed to App.
                runtimeServices.ExceptionBoundary.Register();
                App.SetRuntimeServices(runtimeServices);
            }
            StartupProgressReporter.Report(50, App.GetStartupText("Startup.StartUi"));
            // This call blocks until the desktop lifetime ends.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            if (runtimeServices is not null)
            {
                runtimeServices.ExceptionBoundary.ReportFatal(
                    "Program.Main",
                    exception,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["startup_phase"] = "avalonia_lifetime",
                    });
                // Waits for the fatal report to be flushed before the exit code is set.
                runtimeServices.ExceptionBoundary.FlushFatalAsync()
                    .GetAwaiter()
                    .GetResult();
            }
            else
            {
                Console.Error.WriteLine("Brinelor Desktop failed: " + exception.GetType().Name);
            }
            Environment.ExitCode = 1;
        }
        finally
        {
            // Runs on both success and failure, and may receive null.
            App.ClearRuntimeServices(runtimeServices);
            runtimeServices?.ExceptionBoundary.Dispose();
        }
    }

    private static Task<bool> TryActivateExistingInstanceAsync(string[] arguments)
    {
        // Returns true only if the ActivateWindow command, carrying the project path taken from
        // the arguments, is posted within the 8-second limit.
        return new UpdatePipeClient().TryPostWithRetryAsync(
            UpdatePipeCommand.ActivateWindow,
            TimeSpan.FromSeconds(8),
            App.GetStartupProjectPath(arguments));
    }
}
