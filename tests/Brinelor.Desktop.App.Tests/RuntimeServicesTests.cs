/*
 * Checks services built around the desktop runtime, outside the shared headless app: update paths
 * derived from the root argument, the exception boundary's reporting and its recoverable-exception
 * rule, telemetry started without options, and the cloud printer client's URI scheme. Each test
 * builds its own objects, with a fresh temp folder or an in-memory fake, so none depends on
 * another's state or order. The private fakes record what reaches them, and the HTTP handler
 * throws after recording, so the printer call fails without network traffic.
 */
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The services DesktopRuntimeServices.Create builds for the application lifetime.</summary>
public sealed class RuntimeServicesTests
{
    [Fact]
    public void Create_FollowsTheRootArgumentForUpdatePaths()
    {
        var root = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));

        // The expected values go through Path.GetFullPath, so the comparison is in normalized
        // absolute form; State is the "state" folder directly under that root.
        var services = DesktopRuntimeServices.Create(["--root=" + root]);

        Assert.Equal(Path.GetFullPath(root), services.UpdatePaths.Root);
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "state"), services.UpdatePaths.State);
    }

    [Fact]
    public async Task ExceptionBoundary_ReportsOneExceptionOnceToLogAndTelemetry()
    {
        var logDirectory = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));
        var log = new DesktopApplicationLogService(logDirectory);
        var telemetry = new RecordingCrashTelemetry();
        using var boundary = new DesktopExceptionBoundary(log, telemetry);
        // One exception instance is reported twice under two sources: only the first source
        // reaches telemetry, and the log gets a single line.
        var failure = new IOException("disk gone");

        boundary.ReportSevere("Test.Source", failure);
        boundary.ReportSevere("Test.Again", failure);
        // The log is flushed before its file is read, so the assertion sees the written line.
        await log.FlushAsync();

        var report = Assert.Single(telemetry.Reports);
        Assert.Equal("Test.Source", report.Source);
        Assert.False(report.IsFatal);
        var line = Assert.Single(File.ReadAllLines(log.CurrentLogPath));
        Assert.Contains("SevereException", line);
        Assert.Contains("disk gone", line);
    }

    [Fact]
    public void ExceptionBoundary_TreatsOnlyBusinessFailuresAsRecoverable()
    {
        // An InvalidOperationException counts as recoverable only with the detached-visual-tree
        // message; the same type with another message, like a NullReferenceException, does not.
        Assert.True(DesktopExceptionBoundary.IsRecoverableDispatcherException(new UnauthorizedAccessException()));
        Assert.True(DesktopExceptionBoundary.IsRecoverableDispatcherException(
            new InvalidOperationException("Target control is not attached to the visual tree")));
        Assert.False(DesktopExceptionBoundary.IsRecoverableDispatcherException(new InvalidOperationException("other")));
        Assert.False(DesktopExceptionBoundary.IsRecoverableDispatcherException(new NullReferenceException()));
    }

    [Fact]
    public async Task Telemetry_WithoutOptionsStaysOffAndStopsAtOnce()
    {
        var paths = new UpdatePaths(Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N")));
        var telemetry = new CountlySlicingTelemetryService(paths, options: null);

        // With null options the initialization completes with false, and StopAsync must finish
        // within one second or WaitAsync throws a TimeoutException.
        Assert.False(await telemetry.InitializationTask);
        await telemetry.StopAsync().WaitAsync(TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task CloudPrinters_InTheChinaRegionGoOverHttpsByDefault()
    {
        var handler = new RecordingHandler();
        var service = new ThingsBoardPrinterAccessService(new HttpClient(handler), new SignedInSession(), () => DesktopAccountRegion.China);

        // The handler throws HttpRequestException, so GetDevicesAsync fails; the test then checks
        // only the scheme of the URI that was sent.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetDevicesAsync());

        Assert.Equal(Uri.UriSchemeHttps, handler.Sent?.Scheme);
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public Uri? Sent { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent = request.RequestUri;
            throw new HttpRequestException("offline");
        }
    }

    private sealed class SignedInSession : IDesktopAccountSession
    {
        public DesktopAccountSnapshot Snapshot => null!;
        public string? GetAccessToken() => "token";
        public string? GetUserId() => "user";
    }

    private sealed class RecordingCrashTelemetry : IDesktopCrashTelemetryService
    {
        public List<DesktopCrashTelemetryReport> Reports { get; } = [];

        public void ReportCrash(DesktopCrashTelemetryReport report) => Reports.Add(report);
    }
}
