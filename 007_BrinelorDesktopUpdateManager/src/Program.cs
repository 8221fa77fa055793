/*
 * Runs one headless update command chosen by a command-line flag, or, with no such flag, takes a
 * single-instance lock for this user and install root and starts the Avalonia desktop UI. Each
 * headless command resolves the install root, builds UpdatePaths and stores, and turns its outcome
 * into an exit code: 30 for baseline install, 31 for repair, 32 for rollback and 33 for
 * apply-prepared failures. Online work goes through OnlineUpdateClient, while offline baseline
 * installs read files from a package directory through DirectoryHttpMessageHandler.
 * SimpleUpdateInstaller validates the target before and after preparing, then stops the app,
 * commits and restarts it.
 */
using System.Net;
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.UpdateManager;

/// <summary>
/// Bundles the signed download client, the telemetry client and the telemetry sender for one online
/// session; disposing it disposes both HTTP clients.
/// </summary>
internal sealed class OnlineUpdateClient : IDisposable
{
    private OnlineUpdateClient(
        HttpClient downloadClient,
        HttpClient telemetryClient,
        SoftwareClientTelemetry telemetry)
    {
        DownloadClient = downloadClient;
        TelemetryClient = telemetryClient;
        Telemetry = telemetry;
    }

    public HttpClient DownloadClient { get; }
    public HttpClient TelemetryClient { get; }
    public SoftwareClientTelemetry Telemetry { get; }

    public static OnlineUpdateClient Create(
        UpdatePaths paths,
        Uri serviceRoot,
        TimeSpan timeout)
    {
        // One identity store and one context are shared by telemetry and the signing handler, so
        // download requests and telemetry carry the same client identity.
        var identityStore = new SoftwareClientIdentityStore(paths, new AtomicJsonFileStore());
        var context = SoftwareClientContext.FromAssembly(typeof(Program).Assembly);
        // Telemetry has a fixed 30-second timeout, while the download client gets the caller's
        // timeout, which is 30 minutes at both call sites below.
        var telemetryClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        var telemetry = new SoftwareClientTelemetry(
            telemetryClient,
            identityStore,
            serviceRoot,
            context);
        var signingHandler = new SoftwareClientSigningHandler(
            identityStore,
            context,
            new HttpClientHandler());
        return new OnlineUpdateClient(
            new HttpClient(signingHandler) { Timeout = timeout },
            telemetryClient,
            telemetry);
    }

    public void Dispose()
    {
        DownloadClient.Dispose();
        TelemetryClient.Dispose();
    }
}

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var installRoot = DesktopInstallRootResolver.Resolve(args);
        // Flags are matched as whole arguments, ignoring case, and in this order, so with both
        // --apply-prepared and --install-baseline present only apply-prepared runs.
        if (args.Contains("--apply-prepared", StringComparer.OrdinalIgnoreCase))
        {
            // Main is synchronous on an STA thread, so each headless command is awaited by
            // blocking until it finishes.
            return ApplyPreparedAsync(args).GetAwaiter().GetResult();
        }
        if (args.Contains("--repair-current-activation", StringComparer.OrdinalIgnoreCase))
        {
            return RepairCurrentActivationAsync(args).GetAwaiter().GetResult();
        }
        if (args.Contains("--rollback-app-headless", StringComparer.OrdinalIgnoreCase))
        {
            return RollbackApplicationAsync(args).GetAwaiter().GetResult();
        }
        if (args.Contains("--install-baseline", StringComparer.OrdinalIgnoreCase))
        {
            return InstallBaselineAsync(args).GetAwaiter().GetResult();
        }
        // The lock name ends with the first 24 hex characters of the SHA-256 of the upper-cased
        // install root, so roots differing only in case share one manager while different roots
        // can each run their own; the using keeps the lock until Main returns.
        using var instance = new DesktopSingleInstanceLock(
            DesktopInstanceNames.ForCurrentUser() + ".Manager." +
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(installRoot.ToUpperInvariant())))[..24]);
        if (!instance.TryAcquire())
        {
            // Exit code 2 means another manager already holds the lock for this install root.
            return 2;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }

    private static async Task<int> ApplyPreparedAsync(string[] args)
    {
        try
        {
            var installRoot = DesktopInstallRootResolver.Resolve(args);
            var paths = new UpdatePaths(installRoot);
            // Both --expected-feed and a numeric --expected-activation are required; long.TryParse
            // also fails on a missing option, so either gap throws and ends in exit code 33.
            var fingerprint = UpdateCommandLineOptions.GetValue(args, "--expected-feed") ??
                throw new InvalidDataException("缺少升级目标。");
            if (!long.TryParse(
                    UpdateCommandLineOptions.GetValue(args, "--expected-activation"),
                    out var baseline))
            {
                throw new InvalidDataException("缺少安装基线。");
            }
            var selectionStore = new UpdateChannelSelectionStore(paths, new AtomicJsonFileStore());
            var channel = await selectionStore.ResolveAsync(
                UpdateCommandLineOptions.GetValue(args, "--channel"));
            // The BRINELOR_UPDATE_ROOT environment variable, when set, replaces the built-in
            // service root; an invalid URI throws here and also yields 33.
            var root = new Uri(Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT") ??
                DesktopDistributionPolicy.UpdateServiceRoot);
            using var online = OnlineUpdateClient.Create(paths, root, TimeSpan.FromMinutes(30));
            var client = online.DownloadClient;
            var telemetry = online.Telemetry;
            var store = new ActivationStore(paths, new AtomicJsonFileStore());
            var service = new SoftwareUpdateService(client, paths, root, new AtomicJsonFileStore(), telemetry);
            // One 30-minute token covers the feed check, the activation read and the whole
            // install.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var feed = await service.CheckAsync(channel, timeout.Token);
            var selected = feed;
            var current = await store.ReadCurrentAsync(timeout.Token);
            // The freshly checked feed must match the fingerprint and baseline given on the
            // command line before any installer is built; InstallAsync repeats this check itself.
            SimpleUpdateTarget.Validate(selected, current, fingerprint, baseline);
            var installer = new SimpleUpdateInstaller(
                service,
                store,
                new UpdateApplicationLifecycle(paths, store));
            await installer.InstallAsync(feed, baseline, null, timeout.Token);
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name is written, not its message.
            Console.Error.WriteLine(exception.GetType().Name);
            return 33;
        }
    }

    private static async Task<int> InstallBaselineAsync(string[] args)
    {
        try
        {
            var installRoot = DesktopInstallRootResolver.Resolve(args);
            var offlineRoot = UpdateCommandLineOptions.GetValue(args, "--offline-root");
            // A missing or blank --channel falls back to the production default channel, as the
            // method name states.
            var channel = UpdateChannelPolicy.NormalizeOrProductionDefault(
                UpdateCommandLineOptions.GetValue(args, "--channel"));
            var paths = new UpdatePaths(installRoot);
            paths.EnsureDirectories();
            var jsonStore    = new AtomicJsonFileStore();
            OnlineUpdateClient? onlineClient = null;
            HttpClient          client;
            Uri                 serviceRoot;
            // With --offline-root, the package's trusted-root.json is copied into the recovery
            // folder, overwriting any existing copy, and every request is answered from files
            // under the package root.
            if (!string.IsNullOrWhiteSpace(offlineRoot))
            {
                var packageRoot = Path.GetFullPath(offlineRoot);
                File.Copy(
                    Path.Combine(packageRoot, "software", "v1", "trust", "trusted-root.json"),
                    Path.Combine(paths.Recovery, "trusted-root.json"),
                    overwrite: true);
                client = new HttpClient(new DirectoryHttpMessageHandler(packageRoot))
                {
                    Timeout = TimeSpan.FromMinutes(30)
                };
                // This URI only gives request URIs a base; the directory handler uses just each
                // request's path.
                serviceRoot = new Uri("http://localhost/");
            }
            else
            {
                serviceRoot = new Uri(
                    Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT") ??
                    DesktopDistributionPolicy.UpdateServiceRoot);
                // Only the online branch creates telemetry; offline, onlineClient stays null and
                // the service gets null telemetry.
                onlineClient = OnlineUpdateClient.Create(paths, serviceRoot, TimeSpan.FromMinutes(30));
                client = onlineClient.DownloadClient;
            }
            try
            {
                var service = new SoftwareUpdateService(
                    client, paths, serviceRoot, jsonStore, onlineClient?.Telemetry,
                    offlineRoot);
                var selected = await service.CheckAsync(
                    channel,
                    offlineMode: !string.IsNullOrWhiteSpace(offlineRoot));
                // --full-validate-existing turns off offline mode for ApplyAsync only; CheckAsync
                // still runs in offline mode when an offline root is given.
                var fullValidateExisting = args.Contains(
                    "--full-validate-existing",
                    StringComparer.OrdinalIgnoreCase);
                await service.ApplyAsync(
                    selected,
                    offlineMode: !fullValidateExisting &&
                        !string.IsNullOrWhiteSpace(offlineRoot));
                // The channel selection is saved only after the apply step finishes without
                // throwing.
                await new UpdateChannelSelectionStore(paths, jsonStore).SaveAsync(
                    channel);
            }
            finally
            {
                // The online client owns its download client, so the bare client is disposed
                // directly only in the offline case; this avoids disposing it twice.
                onlineClient?.Dispose();
                if (onlineClient is null)
                {
                    client.Dispose();
                }
            }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                UpdateManagerLocalization.Create().Format(
                    "UpdateManager.Headless.BaselineFailed",
                    exception.Message));
            // Any failure, including a missing trust file offline, prints a localized message with
            // the exception text and returns 30.
            return 30;
        }
    }

    private static async Task<int> RepairCurrentActivationAsync(string[] args)
    {
        try
        {
            var installRoot = DesktopInstallRootResolver.Resolve(args);
            var paths = new UpdatePaths(installRoot);
            // The operation lease is held until the method returns, covering the whole repair.
            using var lease = UpdateOperationLease.Acquire(paths);
            var store = new ActivationStore(paths, new AtomicJsonFileStore());
            var repaired = await store.RepairCurrentFromHealthyFallbackAsync()
                .ConfigureAwait(false);
            // A null result means no healthy fallback was found, and it gets the same code 31 as
            // the listed failures; other exception types are not caught here.
            return repaired is null ? 31 : 0;
        }
        catch (Exception exception) when (exception is
            IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            InvalidOperationException or
            System.Text.Json.JsonException)
        {
            Console.Error.WriteLine(
                UpdateManagerLocalization.Create().Format(
                    "UpdateManager.Headless.RepairFailed",
                    exception.Message));
            return 31;
        }
    }

    /// <summary>
    /// Serves files under a directory as HTTP responses so the update service can read an offline
    /// package through an ordinary HttpClient, honoring a start offset from a Range header.
    /// </summary>
    private sealed class DirectoryHttpMessageHandler : HttpMessageHandler
    {
        private readonly string _root;

        public DirectoryHttpMessageHandler(string directoryRoot)
        {
            // The root always ends with exactly one separator, so the prefix check below cannot
            // match a sibling directory such as pkg2 when the root is pkg.
            _root = Path.GetFullPath(directoryRoot)
                .TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A request path such as /software/v1/feed.json becomes software/v1/feed.json with
            // platform separators; a null URI yields the root itself, which File.Exists rejects,
            // giving 404.
            var relativePath = request.RequestUri?.AbsolutePath.TrimStart('/')
                .Replace('/', Path.DirectorySeparatorChar) ?? string.Empty;
            // GetFullPath collapses .. segments, so a path that leaves the root fails the prefix
            // test and gets 404.
            var fullPath = Path.GetFullPath(Path.Combine(_root, relativePath));
            if (!fullPath.StartsWith(_root, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(fullPath))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }
            const int CopyBufferBytes = 128 * 1024;
            var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                CopyBufferBytes,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Only the From of the single range is used; a suffix range has no From, so it is null
            // and the whole file is sent with 200.
            var rangeStart = request.Headers.Range?.Ranges
                .SingleOrDefault()?.From;
            if (rangeStart >= stream.Length && rangeStart > 0)
            {
                var fileLength = stream.Length;
                stream.Dispose();
                var notSatisfiable = new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    Content = new ByteArrayContent([])
                };
                notSatisfiable.Content.Headers.ContentRange = new ContentRangeHeaderValue(fileLength);
                return Task.FromResult(notSatisfiable);
            }
            // A start of 0 or none serves the whole file from position 0 with status 200.
            if (rangeStart is > 0 && rangeStart < stream.Length)
            {
                stream.Position = rangeStart.Value;
            }
            var response = new HttpResponseMessage(
                rangeStart > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new StreamContent(stream)
            };
            // For a 1000-byte file and start 400 this sets Content-Length 600 and, below,
            // Content-Range bytes 400-999/1000.
            response.Content.Headers.ContentLength = stream.Length - (rangeStart ?? 0);
            // The ETag is the file's last-write time in UTC ticks as hex, so it changes whenever
            // the file is rewritten.
            response.Headers.ETag = new EntityTagHeaderValue(
                "\"" + new FileInfo(fullPath).LastWriteTimeUtc.Ticks
                    .ToString("X", System.Globalization.CultureInfo.InvariantCulture) + "\"");
            if (rangeStart is > 0)
            {
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(
                    rangeStart.Value,
                    stream.Length - 1,
                    stream.Length);
            }
            return Task.FromResult(response);
        }
    }

    private static async Task<int> RollbackApplicationAsync(string[] args)
    {
        try
        {
            var installRoot = DesktopInstallRootResolver.Resolve(args);
            var paths = new UpdatePaths(installRoot);
            // Rollback holds the same lease and catches the same exception types as repair,
            // reporting failure with code 32.
            using var lease = UpdateOperationLease.Acquire(paths);
            var store = new ActivationStore(paths, new AtomicJsonFileStore());
            await store.RollbackAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception) when (exception is
            IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            InvalidOperationException or
            System.Text.Json.JsonException)
        {
            Console.Error.WriteLine(
                UpdateManagerLocalization.Create().Format(
                    "UpdateManager.Headless.RollbackFailed",
                    exception.Message));
            return 32;
        }
    }
}

/// <summary>
/// Installs a verified feed by validating it, preparing it while the app still runs, validating
/// again, then stopping, committing and restarting, and restarting the previous activation when the
/// commit fails.
/// </summary>
internal sealed class SimpleUpdateInstaller
{
    private readonly SoftwareUpdateService _service;
    private readonly ActivationStore _store;
    private readonly IUpdateApplicationLifecycle _lifecycle;

    public SimpleUpdateInstaller(
        SoftwareUpdateService service,
        ActivationStore store,
        IUpdateApplicationLifecycle lifecycle)
    {
        _service = service;
        _store = store;
        _lifecycle = lifecycle;
    }

    public async Task InstallAsync(
        VerifiedSoftwareFeed selected,
        long baseline,
        IProgress<double>? progress,
        CancellationToken token)
    {
        // The fingerprint is taken from the feed passed in, so the first Validate checks the
        // current activation against the baseline.
        var fingerprint = SimpleUpdateTarget.Fingerprint(selected.Feed);
        var current = await _store.ReadCurrentAsync(token);
        SimpleUpdateTarget.Validate(selected, current, fingerprint, baseline);
        var prepared = await _service.PrepareAsync(selected, progress, token);
        // The feed is checked again after preparation, and the fresh feed and re-read activation
        // must pass Validate with the fingerprint taken before the download.
        var latest = await _service.CheckAsync(selected.Feed.Channel, token);
        current = await _store.ReadCurrentAsync(token);
        SimpleUpdateTarget.Validate(latest, current, fingerprint, baseline);
        // The restart is validated before the app is stopped, so a failure here leaves the running
        // app untouched.
        await _lifecycle.ValidateRestartAsync(latest.Feed, token);
        await _lifecycle.StopAsync(token);
        // Stays null until the commit returns, which tells the catch block whether the failure
        // came before or after activation.
        ActivationState? activated = null;
        try
        {
            activated = await _service.CommitPreparedAsync(
                prepared,
                token,
                _lifecycle.EnsurePreparedAsync);
            await _lifecycle.RestartAsync(activated, token);
        }
        catch
        {
            // Only when the commit did not complete is the current activation read and restarted,
            // with no cancellation; if restarting the newly committed activation fails, no
            // recovery restart is tried.
            if (activated is null)
            {
                var stopped = await _store.ReadCurrentAsync(CancellationToken.None);
                if (stopped is not null)
                {
                    try
                    {
                        await _lifecycle.RestartAsync(stopped, CancellationToken.None);
                    }
                    catch
                    {
                        // 保留原始失败；外层会展示确定失败。
                    }
                }
            }
            // A bare throw rethrows the original failure with its stack, even after a recovery
            // restart.
            throw;
        }
    }
}
