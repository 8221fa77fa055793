/*
 * Tests run the update manager's command-line entry, installer and window against a signed feed
 * published into a temporary folder. Each test instance owns a folder holding a feed directory and
 * an install root. Publish adds one component release and republishes the feed, and
 * InstallBaseline publishes every required component before running the baseline install from that
 * folder. Tests read the outcome back through ActivationStore, which reads the same root the
 * program writes. The upgrade test serves the feed folder over HTTP through FolderHandler and
 * records the installer's lifecycle calls, in order, with RecordingLifecycle.
 */
using System.Diagnostics;
using System.Net;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Brinelor.CloudStandIn;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.UpdateManager;

namespace Brinelor.Desktop.UpdateManager.Tests;

public sealed class UpdateManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own feed and install
    /// folders, and Dispose deletes them with everything inside.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("brinelor-007-").FullName;
    private string Feed => Path.Combine(_temp, "feed");
    private string Root => Path.Combine(_temp, "install");
    /// <summary>
    /// Paths and Store are new objects on each access, but they share one root, so a store read
    /// here sees what the program committed.
    /// </summary>
    private UpdatePaths Paths => new(Root);
    private ActivationStore Store => new(Paths, new AtomicJsonFileStore());

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    /// <summary>Adds one release of a component and publishes the signed feed (stand-in publisher).</summary>
    private void Publish(string componentId, string release)
    {
        // The release folder name pairs a number with a version; the tests read the version back
        // as the component's Version, so publishing "2-1.1.0" later reads as "1.1.0".
        var folder = Path.Combine(Feed, "components", "stable", componentId, release);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "readme.txt"), componentId + " " + release);
        // The feed is published again after each added release so the signed feed lists it, and
        // ToList enumerates the result so any deferred publishing work finishes before returning.
        _ = new UpdateFeedPublisher(Feed, ["stable"], "0.0.1").Publish(DateTimeOffset.UtcNow).ToList();
    }

    /// <summary>
    /// Returns the program's exit code; the upgrade test requires 0 before it publishes the newer
    /// release.
    /// </summary>
    private int InstallBaseline()
    {
        foreach (var id in UpdateComponentIds.Required)
        {
            Publish(id, "1-1.0.0");
        }
        return Program.Main(["--install-baseline", "--root=" + Root, "--offline-root=" + Feed, "--channel=stable"]);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 30)]
    public async Task InstallBaselineChecksTheSignedFeedBeforeActivatingIt(bool tampered, int exitCode)
    {
        foreach (var id in UpdateComponentIds.Required)
        {
            Publish(id, "1-1.0.0");
        }
        // Tampering edits a version string in feed.json after publishing, so the file no longer
        // matches what was signed.
        if (tampered)
        {
            var feed = Path.Combine(Feed, "software", "v1", "channels", "stable", "feed.json");
            File.WriteAllText(feed, File.ReadAllText(feed).Replace("\"1.0.0\"", "\"1.0.1\""));
        }

        // A tampered feed must stop the install before activation, so no current activation exists
        // and the null-conditional read yields null.
        Assert.Equal(exitCode, Program.Main(["--install-baseline", "--root=" + Root, "--offline-root=" + Feed, "--channel=stable"]));
        var current = await Store.ReadCurrentAsync();
        Assert.Equal(tampered ? null : "1.0.0", current?.Components[UpdateComponentIds.AppCore].Version);
    }

    [Fact]
    public async Task UpgradeDownloadsTheCheckedFeedStopsTheAppAndRestartsItOnTheNewActivation()
    {
        Assert.Equal(0, InstallBaseline());
        Publish(UpdateComponentIds.AppCore, "2-1.1.0");
        // No socket is opened: FolderHandler maps each request path onto the feed folder, so the
        // loopback base address only roots the relative paths.
        var service = new SoftwareUpdateService(new HttpClient(new FolderHandler(Feed)), Paths,
            new Uri("http://127.0.0.1/"), new AtomicJsonFileStore(), null);
        var offer = await service.CheckAsync("stable");
        var lifecycle = new RecordingLifecycle();

        await new SimpleUpdateInstaller(service, Store, lifecycle).InstallAsync(offer, 1, null, CancellationToken.None);

        var current = await Store.ReadCurrentAsync();
        Assert.Equal("1.1.0", current!.Components[UpdateComponentIds.AppCore].Version);
        // The order matters: the restart is validated against the target feed before the app
        // stops, and the new activation is prepared before the restart, which carries the new
        // activation's sequence, 2.
        Assert.Equal(["validate", "stop", "ensure", "restart 2"], lifecycle.Calls);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 32)]
    public async Task HeadlessRollbackReturnsToTheLastHealthyCombination(bool earlierHealthy, int exitCode)
    {
        // Two activations are committed and sequence 2 (app 1.1.0) becomes current; rollback needs
        // an older Healthy one, and when sequence 1 is Bad the program exits 32 and leaves 1.1.0
        // in place.
        var older = Activation(1, "1.0.0", earlierHealthy ? ActivationHealth.Healthy : ActivationHealth.Bad);
        await Store.CommitAsync(older);
        await Store.CommitAsync(Activation(2, "1.1.0", ActivationHealth.Healthy));

        Assert.Equal(exitCode, Program.Main(["--rollback-app-headless", "--root=" + Root]));
        var current = await Store.ReadCurrentAsync();
        Assert.Equal(earlierHealthy ? "1.0.0" : "1.1.0", current!.Components[UpdateComponentIds.AppCore].Version);
    }

    [Fact]
    public async Task RollbackStartShowsTheRollbackResultAsTheStatusText()
    {
        await Store.CommitAsync(Activation(1, "1.0.0", ActivationHealth.Healthy));
        await Store.CommitAsync(Activation(2, "1.1.0", ActivationHealth.Healthy));
        // The arguments go through the lifetime, so the app starts in rollback mode as if launched
        // with these flags.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = ["--rollback-app", "--root=" + Root] };

        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithLifetime(lifetime);
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        // RunJobs drains the UI dispatcher queue so the rollback and its status update finish
        // before the assertions.
        Dispatcher.UIThread.RunJobs();

        // Rolling back from two committed activations records a new one, sequence 3, which the
        // status text reports.
        Assert.Equal(App.Texts.Format("UpdateManager.Startup.RollbackDone", 3L), window.Status.Text);
        // The window's controls take their Pp.Theme.UpdateManager.* themes, not Fluent's sizes.
        Assert.Equal(new Thickness(16, 8), window.Upgrade.Padding);
        Assert.Equal(8, window.Progress.MinHeight);
    }

    [Fact]
    public void AnUnwritableReadyFileExitsWith23()
    {
        // The program's own executable, on an X display of its own (Xvfb writes the free number it took).
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 800x600x24") { RedirectStandardOutput = true })!;
        try
        {
            // The built executable runs as a separate process so that its exit code can be
            // observed; /dev/null is not a directory, so the ready file can never be written.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Brinelor.Desktop.UpdateManager"),
                ["--root=" + Root, "--manager-ready-file", "/dev/null/ready.txt"]);
            // With -displayfd 1, Xvfb prints the display number it took on stdout, and reading
            // that line waits until the display is ready.
            start.Environment["DISPLAY"] = ":" + xvfb.StandardOutput.ReadLine();
            using var manager = Process.Start(start)!;
            // The manager is killed after one minute so that a hang fails the assertion instead of
            // stalling the run.
            if (!manager.WaitForExit(TimeSpan.FromMinutes(1)))
            {
                manager.Kill();
            }
            Assert.Equal(23, manager.ExitCode);
        }
        finally
        {
            // Xvfb is stopped in finally so it never outlives a failed assertion.
            xvfb.Kill();
        }
    }

    /// <summary>
    /// Every required component gets version 1.0.0 at release sequence 1, except AppCore, which
    /// gets appVersion; each version directory is created so every component the activation names
    /// exists on disk.
    /// </summary>
    private ActivationState Activation(long sequence, string appVersion, ActivationHealth health)
    {
        var components = UpdateComponentIds.Required.ToDictionary(id => id,
            id => new ActivatedComponent(id == UpdateComponentIds.AppCore ? appVersion : "1.0.0", 1), StringComparer.Ordinal);
        foreach (var (id, component) in components)
        {
            Directory.CreateDirectory(Paths.GetVersionDirectory(id, component.ReleaseSequence, component.Version));
        }
        return new ActivationState(1, sequence, components, DateTimeOffset.UtcNow, health);
    }

    /// <summary>Answers GETs with the files of a published feed folder, as the service would.</summary>
    private sealed class FolderHandler(string folder) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request for /a/b.json reads folder/a/b.json, and a missing file answers 404 rather
            // than throwing.
            var file = Path.Combine(folder, request.RequestUri!.AbsolutePath.TrimStart('/'));
            return Task.FromResult(File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>
    /// Each lifecycle call adds its name to Calls in order and completes at once, so the installer
    /// runs its whole sequence without a real app.
    /// </summary>
    private sealed class RecordingLifecycle : IUpdateApplicationLifecycle
    {
        public List<string> Calls { get; } = [];
        public Task ValidateRestartAsync(SoftwareFeed target, CancellationToken token) { Calls.Add("validate"); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken token) { Calls.Add("stop"); return Task.CompletedTask; }
        public Task EnsurePreparedAsync(ActivationState target, CancellationToken token) { Calls.Add("ensure"); return Task.CompletedTask; }
        public Task RestartAsync(ActivationState activation, CancellationToken token) { Calls.Add("restart " + activation.ActivationSequence); return Task.CompletedTask; }
    }
}
