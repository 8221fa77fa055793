/*
 * Checks the update feed for the resolved channel, upgrades through an external update manager
 * worker, and opens the update manager. CheckAsync stores the verified feed in _selectedFeed, and
 * UpgradeAsync needs it, so a check must come first. An upgrade validates the stored feed against
 * the current activation, fetches the feed again and validates it against the first feed's
 * fingerprint, and prepares the download with progress. It then runs the worker with
 * --apply-prepared and waits for its exit code. DesktopUpdateManagerPathResolver picks the
 * executable for both the upgrade and the manager launch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Services
{
    public interface IDesktopUpdateCoordinator
    {
        Task<DesktopUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// A default interface body, so an implementation that does not override it throws
        /// NotSupportedException.
        /// </summary>
        Task UpgradeAsync(IProgress<double> progress, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        Task<DesktopUpdateManagerOpenResult> OpenUpdateManagerAsync(CancellationToken cancellationToken = default);

        string Channel { get; }
    }

    internal sealed class DesktopUpdateCoordinator(IHttpClientFactory httpClientFactory,
                                                   UpdatePaths updatePaths,
                                                   ActivationStore activationStore,
                                                   ISoftwareClientTelemetry softwareClientTelemetry) : IDesktopUpdateCoordinator
    {
        internal const string FeedHttpClientName = "DesktopUpdateFeed";

        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        private readonly UpdatePaths _paths = updatePaths;
        private readonly ActivationStore _activationStore = activationStore;
        private readonly ISoftwareClientTelemetry _telemetry = softwareClientTelemetry;
        private VerifiedSoftwareFeed? _selectedFeed;
        /// <summary>
        /// The environment variable is read once, at construction, and only counts when the build
        /// channel is dev (see ResolveBuildUpdateChannel).
        /// </summary>
        private readonly string? _explicitChannel =
            ResolveBuildUpdateChannel(
                Environment.GetEnvironmentVariable("BRINELOR_UPDATE_CHANNEL"));
        private readonly UpdateChannelSelectionStore _channelStore = new(
            updatePaths, new AtomicJsonFileStore());
        /// <summary>
        /// The environment variable overrides the default service root; a malformed value makes new
        /// Uri throw while the object is being built.
        /// </summary>
        private readonly Uri _serviceRoot = new(
            Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT")
                ?? DesktopDistributionPolicy.UpdateServiceRoot);

        /// <summary>
        /// A dev build returns the explicit channel, which may be null; any other build returns its
        /// own build channel and ignores the argument.
        /// </summary>
        internal static string? ResolveBuildUpdateChannel(string? explicitChannel)
            => PrinterReleasePolicy.BuildChannel == "dev"
                ? explicitChannel
                : PrinterReleasePolicy.BuildChannel;

        /// <summary>
        /// Blocks the caller until the asynchronous channel lookup finishes.
        /// </summary>
        public string Channel
            => _channelStore.ResolveAsync(_explicitChannel).GetAwaiter().GetResult();

        public async Task<DesktopUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
        {
            var client = _httpClientFactory.CreateClient(FeedHttpClientName);
            var updateService = new SoftwareUpdateService(client, _paths, _serviceRoot,
                                                          new AtomicJsonFileStore(),
                                                          _telemetry);
            // Channel and feed are resolved on every call, and downgrades are not allowed at this
            // step.
            var channel = await _channelStore.ResolveAsync(_explicitChannel, cancellationToken);
            var verified = await updateService.CheckAsync(
                channel, cancellationToken, allowDowngrade: false);
            // Kept so that a later UpgradeAsync acts on the same feed the user was shown.
            _selectedFeed = verified;
            var current = await _activationStore.ReadCurrentAsync(cancellationToken);
            return DesktopUpdateAvailabilityEvaluator.Evaluate(verified.Feed, current);
        }

        public async Task UpgradeAsync(IProgress<double> progress, CancellationToken cancellationToken = default)
        {
            // Throws when CheckAsync has not run on this instance.
            var selected = _selectedFeed ?? throw new InvalidOperationException(
                "请先检查更新。");
            var paths = _paths;
            using var client = CreateDownloadClient(paths);
            // Thirty minutes, because this client also carries the package download in
            // PrepareAsync.
            client.Timeout = TimeSpan.FromMinutes(30);
            var updateService = new SoftwareUpdateService(
                client, paths, _serviceRoot, new AtomicJsonFileStore(), _telemetry);
            var store = new ActivationStore(
                paths, new AtomicJsonFileStore());
            var current = await store.ReadCurrentAsync(cancellationToken);
            var fingerprint = SimpleUpdateTarget.Fingerprint(selected.Feed);
            // When there is no current activation, -1 is passed as the expected activation
            // sequence.
            SimpleUpdateTarget.Validate(
                selected, current, fingerprint,
                current?.ActivationSequence ?? -1);
            var entry = DesktopUpdateManagerPathResolver.ResolveWorker(paths, current!);
            // Fetches the feed again on the stored channel; the second Validate checks this fresh
            // feed against the fingerprint taken from the stored one and against the current
            // activation sequence.
            var latest = await updateService.CheckAsync(
                selected.Feed.Channel, cancellationToken);
            SimpleUpdateTarget.Validate(
                latest, current!, fingerprint, current!.ActivationSequence);
            await updateService.PrepareAsync(latest, progress, cancellationToken);
            var info = new ProcessStartInfo(entry.ExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(entry.ExecutablePath)!
            };
            // The worker gets the root, channel, feed fingerprint and activation sequence that
            // this method validated against.
            info.ArgumentList.Add("--apply-prepared");
            info.ArgumentList.Add("--root=" + paths.Root);
            info.ArgumentList.Add("--channel=" + latest.Feed.Channel);
            info.ArgumentList.Add("--expected-feed=" + fingerprint);
            info.ArgumentList.Add("--expected-activation=" +
                current!.ActivationSequence.ToString(CultureInfo.InvariantCulture));
            using var process = Process.Start(info) ?? throw new IOException("无法启动后台更新程序。");
            // CancellationToken.None: once the worker has started, cancelling no longer stops this
            // wait.
            await process.WaitForExitAsync(CancellationToken.None);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("升级未完成，请保存工程并结束任务后重试；安装损坏时请重新安装。");
        }

        /// <summary>
        /// The paths argument is ignored; the client comes from the same named registration as the
        /// feed check, and the caller disposes it.
        /// </summary>
        private HttpClient CreateDownloadClient(UpdatePaths paths)
        {
            _ = paths;
            return _httpClientFactory.CreateClient(FeedHttpClientName);
        }

        /// <summary>
        /// Starts the manager and returns without waiting for it; disposing the Process object does
        /// not end the started process.
        /// </summary>
        public async Task<DesktopUpdateManagerOpenResult> OpenUpdateManagerAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var paths = _paths;
            var current = await new ActivationStore(paths, new AtomicJsonFileStore()).ReadCurrentAsync(cancellationToken);
            var entry = DesktopUpdateManagerPathResolver.Resolve(paths, current);
            var info = new ProcessStartInfo(entry.ExecutablePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(entry.ExecutablePath)
                    ?? throw new InvalidOperationException("更新管理器入口没有有效工作目录。")
            };
            info.ArgumentList.Add("--startup-page=updates");
            info.ArgumentList.Add("--root=" + paths.Root);
            // A channel is passed only when the explicit channel normalizes; otherwise the manager
            // picks its own.
            if (UpdateChannelPolicy.TryNormalize(_explicitChannel, out var channel))
            {
                info.ArgumentList.Add("--channel=" + channel);
            }
            using var process = Process.Start(info) ?? throw new InvalidOperationException("系统没有创建更新管理器进程。");
            return new DesktopUpdateManagerOpenResult(entry.UsesRecoveryBootstrap);
        }
    }

    internal sealed record DesktopUpdateManagerEntry(string ExecutablePath, bool UsesRecoveryBootstrap);

    internal static class DesktopUpdateManagerPathResolver
    {
        /// <summary>
        /// Needs an activated update-manager component whose version parses and is at least 1.0.4.
        /// For example, 1.0.3 or an unparsable string throws, and 1.0.4 passes. The executable must
        /// exist in that component's version directory.
        /// </summary>
        internal static DesktopUpdateManagerEntry ResolveWorker(UpdatePaths paths, ActivationState current, string? debugDirectory = null)
        {
            if (!current.Components.TryGetValue("update-manager", out var component))
                throw new FileNotFoundException("缺少配套更新程序，请重新安装。");
            if (!Version.TryParse(component.Version, out var version) || version < new Version(1, 0, 4))
                throw new InvalidOperationException("配套更新程序版本过旧，请使用完整安装包升级。");
            var path = Path.Combine(paths.GetVersionDirectory(
                "update-manager", component.ReleaseSequence, component.Version),
                "Brinelor.Update.Manager.exe");
            if (!File.Exists(path)) throw new FileNotFoundException("缺少配套更新程序，请重新安装。", path);
            return new DesktopUpdateManagerEntry(path, false);
        }
        internal static DesktopUpdateManagerEntry Resolve(UpdatePaths paths, ActivationState? current, string? debugApplicationDirectory = null)
        {
            // The recovery bootstrap is preferred whenever its file exists, before any activated
            // manager is considered.
            var bootstrapPath = Path.GetFullPath(Path.Combine(paths.Recovery, "Brinelor.Update.Bootstrap.exe"));
            if (File.Exists(bootstrapPath))
            {
                return new DesktopUpdateManagerEntry(bootstrapPath, true);
            }

            if (current?.Components.TryGetValue("update-manager", out var component) == true)
            {
                var activated = Path.GetFullPath(Path.Combine(
                    Path.GetFullPath(paths.GetVersionDirectory("update-manager", component.ReleaseSequence, component.Version)),
                    "Brinelor.Update.Manager.exe"));
                // The activated path must lie inside the UpdateManagers directory. Adding the
                // trailing separator means a sibling such as UpdateManagers2 does not match the
                // prefix, and the comparison ignores case.
                if (activated.StartsWith(
                        Path.GetFullPath(paths.UpdateManagers).TrimEnd(Path.DirectorySeparatorChar) +
                        Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) && File.Exists(activated))
                {
                    return new DesktopUpdateManagerEntry(activated, false);
                }
            }
            // Reached when there is no bootstrap and no activated manager inside that directory
            // that exists on disk.
            throw new FileNotFoundException("没有找到更新恢复入口或已激活的更新管理器，请运行完整安装包进行修复。", bootstrapPath);
        }
    }
}
