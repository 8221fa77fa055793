using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// The update feed client: checks a channel's signed feed against the installed trust root,
/// prepares its component folders (download, verify, unpack) and commits them as a new
/// activation. Documents live under software/v1/ of the service root (or of an offline package).
/// </summary>
public sealed class SoftwareUpdateService
{
    private const string TrustPath = "software/v1/trust/";
    private const int MaximumDocumentBytes = 1024 * 1024;
    private readonly HttpClient _httpClient;
    private readonly UpdatePaths _paths;
    private readonly Uri _serviceRoot;
    private readonly AtomicJsonFileStore _jsonStore;
    private readonly ISoftwareClientTelemetry? _telemetry;
    private readonly string? _offlineRoot;
    private readonly ActivationStore _store;
    private readonly SafePackageInstaller _installer = new();

    public SoftwareUpdateService(
        HttpClient httpClient,
        UpdatePaths paths,
        Uri serviceRoot,
        AtomicJsonFileStore jsonStore,
        ISoftwareClientTelemetry? telemetry,
        string? offlineRoot = null)
    {
        _httpClient = httpClient;
        _paths = paths;
        _serviceRoot = serviceRoot;
        _jsonStore = jsonStore;
        _telemetry = telemetry;
        _offlineRoot = string.IsNullOrWhiteSpace(offlineRoot) ? null : Path.GetFullPath(offlineRoot);
        _store = new ActivationStore(paths, jsonStore);
    }

    private string KeyringStatePath => Path.Combine(_paths.State, "trusted-keyring-state.json");
    private string PublishersStatePath => Path.Combine(_paths.State, "trusted-publishers-state.json");
    private string WatermarksPath => Path.Combine(_paths.State, "feed-watermarks.json");

    /// <summary>
    /// Trust and feed states are saved only after every document of the check has passed. A feed
    /// older than the channel's watermark is refused unless a downgrade is allowed.
    /// </summary>
    public async Task<VerifiedSoftwareFeed> CheckAsync(
        string channel,
        CancellationToken cancellationToken = default,
        bool allowDowngrade = false,
        bool offlineMode = false)
    {
        if (!UpdateChannelPolicy.TryNormalize(channel, out var normalized))
        {
            throw new ArgumentException("未知更新通道。", nameof(channel));
        }
        try
        {
            var verified = await CheckCoreAsync(normalized, allowDowngrade, offlineMode, cancellationToken).ConfigureAwait(false);
            if (!offlineMode)
            {
                await ReportAsync(new SoftwareClientEventData("update-check", "success", normalized, verified.Feed.ReleaseSequence), cancellationToken).ConfigureAwait(false);
            }
            return verified;
        }
        catch (Exception exception) when (!offlineMode && exception is not OperationCanceledException)
        {
            await ReportAsync(new SoftwareClientEventData("update-check", "failure", normalized, ErrorCode: exception.GetType().Name), CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<VerifiedSoftwareFeed> CheckCoreAsync(string channel, bool allowDowngrade, bool offlineMode, CancellationToken cancellationToken)
    {
        _paths.EnsureDirectories();
        var now = DateTimeOffset.UtcNow;
        var root = await _jsonStore.ReadAsync<TrustedRoot>(Path.Combine(_paths.Recovery, "trusted-root.json"), cancellationToken).ConfigureAwait(false);
        if (root is null || root.SchemaVersion != 1)
        {
            throw new InvalidDataException("缺少有效的更新信任根。");
        }
        var (keyring, keyringState) = UpdateTrustGate.AcceptKeyring(
            await GetBytesAsync(TrustPath + "keyring.json", cancellationToken).ConfigureAwait(false),
            await GetBytesAsync(TrustPath + "keyring.sig", cancellationToken).ConfigureAwait(false),
            root,
            await _jsonStore.ReadAsync<TrustedKeyringState>(KeyringStatePath, cancellationToken).ConfigureAwait(false),
            now);
        var (publishers, publishersState) = UpdateTrustGate.AcceptPublishers(
            await GetBytesAsync(TrustPath + "publishers.json", cancellationToken).ConfigureAwait(false),
            await GetBytesAsync(TrustPath + "publishers.sig", cancellationToken).ConfigureAwait(false),
            root,
            await _jsonStore.ReadAsync<TrustedPublishersState>(PublishersStatePath, cancellationToken).ConfigureAwait(false),
            now);

        var channelPath = "software/v1/channels/" + channel + "/";
        var rawFeed = await GetBytesAsync(channelPath + "feed.json", cancellationToken).ConfigureAwait(false);
        var signer = UpdateTrustGate.FindFeedSigner(rawFeed, await GetBytesAsync(channelPath + "feed.sig", cancellationToken).ConfigureAwait(false), keyring, now);
        var feed = JsonSerializer.Deserialize<SoftwareFeed>(rawFeed, UpdateJson.Options)
            ?? throw new InvalidDataException("Feed 为空。");
        if (feed.SchemaVersion != 1 || feed.Channel != channel || feed.Platform != "windows" || feed.Architecture != "x64"
            || feed.RootKeyId != keyring.RootKeyId)
        {
            throw new InvalidDataException("Feed 合同无效。");
        }
        new ComponentCompatibilitySolver().Validate(feed);

        var feedHash = UpdateTrustGate.Sha256Hex(rawFeed);
        var watermarks = await _jsonStore.ReadAsync<FeedWatermarks>(WatermarksPath, cancellationToken).ConfigureAwait(false)
            ?? new FeedWatermarks(1, new Dictionary<string, long>(), new Dictionary<string, string>());
        var highest = watermarks.Values.TryGetValue(channel, out var stored) ? stored : (long?)null;
        if (highest is { } mark
            && ((feed.FeedSequence < mark && !allowDowngrade)
                || (feed.FeedSequence == mark && watermarks.Sha256Values?.TryGetValue(channel, out var markHash) == true
                    && !string.Equals(markHash, feedHash, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("Feed 序列回退或同序列内容不同。");
        }

        SoftwareReleaseNotesDocument? notes = null;
        if (await TryGetBytesAsync(channelPath + "release-notes.json", cancellationToken).ConfigureAwait(false) is { } rawNotes)
        {
            notes = SoftwareReleaseNotes.Verify(
                rawNotes,
                await GetBytesAsync(channelPath + "release-notes.sig", cancellationToken).ConfigureAwait(false),
                signer.SubjectPublicKeyInfoBase64,
                feed.FeedSequence,
                feedHash);
        }
        var download = offlineMode ? null : await OssDownloadConfiguration.LoadAsync(_paths, cancellationToken).ConfigureAwait(false);

        await _jsonStore.WriteAsync(KeyringStatePath, keyringState, cancellationToken).ConfigureAwait(false);
        await _jsonStore.WriteAsync(PublishersStatePath, publishersState, cancellationToken).ConfigureAwait(false);
        if (highest is null || feed.FeedSequence >= highest)
        {
            var values = new Dictionary<string, long>(watermarks.Values, StringComparer.Ordinal) { [channel] = feed.FeedSequence };
            var hashes = new Dictionary<string, string>(watermarks.Sha256Values ?? new Dictionary<string, string>(), StringComparer.Ordinal) { [channel] = feedHash };
            await _jsonStore.WriteAsync(WatermarksPath, new FeedWatermarks(1, values, hashes), cancellationToken).ConfigureAwait(false);
        }
        await _jsonStore.WriteAsync(_store.LastVerifiedFeedPath, feed, cancellationToken).ConfigureAwait(false);
        return new VerifiedSoftwareFeed(feed, keyring, signer, publishers, notes, download);
    }

    /// <summary>Downloads and unpacks every component folder that is not already installed intact.</summary>
    public Task<PreparedSoftwareUpdate> PrepareAsync(
        VerifiedSoftwareFeed verified,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default) =>
        PrepareCoreAsync(verified, progress, fullValidateExisting: true, cancellationToken);

    /// <summary>
    /// Makes the prepared folders the new activation, provided the activation has not moved since
    /// the preparation; <paramref name="ensurePrepared"/> runs just before the switch.
    /// </summary>
    public async Task<ActivationState> CommitPreparedAsync(
        PreparedSoftwareUpdate prepared,
        CancellationToken cancellationToken = default,
        Func<ActivationState, CancellationToken, Task>? ensurePrepared = null)
    {
        using var lease = UpdateOperationLease.Acquire(_paths);
        var current = await _store.ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (current?.ActivationSequence != prepared.ExpectedActivationSequence)
        {
            throw new InvalidOperationException("安装状态已改变，请重新检查更新。");
        }
        foreach (var package in prepared.Index.Packages)
        {
            await _installer.ValidateInstalledManifestAsync(package.Directory, prepared.Verified.SigningKey, cancellationToken).ConfigureAwait(false);
        }
        var target = new ActivationState(
            1,
            (current?.ActivationSequence ?? 0) + 1,
            prepared.Verified.Feed.Components.ToDictionary(
                item => item.ComponentId,
                item => new ActivatedComponent(item.Version, item.ReleaseSequence),
                StringComparer.Ordinal),
            DateTimeOffset.UtcNow);
        if (ensurePrepared is not null)
        {
            await ensurePrepared(target, cancellationToken).ConfigureAwait(false);
        }
        await _store.CommitAsync(target, cancellationToken).ConfigureAwait(false);
        await ReportAsync(new SoftwareClientEventData("update-commit", "success", prepared.Verified.Feed.Channel, prepared.Verified.Feed.ReleaseSequence), cancellationToken).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// Prepares and commits in one go (the baseline install); offline, folders already present are
    /// checked by their signed manifest only.
    /// </summary>
    public async Task<ActivationState> ApplyAsync(
        VerifiedSoftwareFeed selected,
        CancellationToken cancellationToken = default,
        bool offlineMode = false)
    {
        var prepared = await PrepareCoreAsync(selected, null, !offlineMode, cancellationToken).ConfigureAwait(false);
        return await CommitPreparedAsync(prepared, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PreparedSoftwareUpdate> PrepareCoreAsync(
        VerifiedSoftwareFeed verified,
        IProgress<double>? progress,
        bool fullValidateExisting,
        CancellationToken cancellationToken)
    {
        _paths.EnsureDirectories();
        var current = await _store.ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        var plan = SoftwareUpdatePlan.Create(verified.Feed, current);
        double total = Math.Max(1, plan.MaximumDownloadBytes);
        long done = 0;
        var packages = new List<InstalledPackage>();
        foreach (var component in verified.Feed.Components)
        {
            var directory = _paths.GetVersionDirectory(component.ComponentId, component.ReleaseSequence, component.Version);
            if (!await IsInstalledAsync(directory, component, verified, fullValidateExisting, cancellationToken).ConfigureAwait(false))
            {
                var before = done;
                var bytes = new CallbackProgress<long>(value => progress?.Report(Math.Min(99, 100 * (before + value) / total)));
                var (package, downloaded) = await ObtainPackageAsync(verified, component, bytes, cancellationToken).ConfigureAwait(false);
                await _installer.InstallAsync(package, directory, verified.SigningKey, cancellationToken, verified.Publishers).ConfigureAwait(false);
                if (downloaded)
                {
                    File.Delete(package);
                }
            }
            if (plan.Components.Any(item => item.Changed && item.Target.ComponentId == component.ComponentId))
            {
                done += component.PackageSize;
                progress?.Report(Math.Min(99, 100 * done / total));
            }
            var manifestHash = Convert.ToHexString(SHA256.HashData(
                await File.ReadAllBytesAsync(Path.Combine(directory, "package-manifest.json"), cancellationToken).ConfigureAwait(false)));
            packages.Add(new InstalledPackage(component.ComponentId, component.Version, component.ReleaseSequence, directory, manifestHash, true));
        }
        var index = new InstalledPackageIndex(1, packages, DateTimeOffset.UtcNow);
        await _jsonStore.WriteAsync(Path.Combine(_paths.State, "installed-packages.json"), index, cancellationToken).ConfigureAwait(false);
        progress?.Report(100);
        return new PreparedSoftwareUpdate(verified, index, current?.ActivationSequence);
    }

    private async Task<bool> IsInstalledAsync(
        string directory,
        SoftwareComponentRelease component,
        VerifiedSoftwareFeed verified,
        bool fullValidate,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            return false;
        }
        try
        {
            var manifest = fullValidate
                ? await _installer.ValidateInstalledAsync(directory, verified.SigningKey, verified.Publishers, cancellationToken).ConfigureAwait(false)
                : await _installer.ValidateInstalledManifestAsync(directory, verified.SigningKey, cancellationToken).ConfigureAwait(false);
            return manifest.ComponentId == component.ComponentId
                && manifest.Version == component.Version
                && manifest.ReleaseSequence == component.ReleaseSequence;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or CryptographicException
            or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The package comes from the offline folder, through a download ticket when the installation
    /// has an OSS download configuration, or straight from the service.
    /// </summary>
    private async Task<(string Path, bool Downloaded)> ObtainPackageAsync(
        VerifiedSoftwareFeed verified,
        SoftwareComponentRelease component,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        if (_offlineRoot is not null)
        {
            var rootPrefix = _offlineRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var source = Path.GetFullPath(Path.Combine(_offlineRoot, component.PackageUrl.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            if (!source.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || new FileInfo(source).Length != component.PackageSize)
            {
                throw new InvalidDataException("离线包缺少组件或大小不符：" + component.ComponentId);
            }
            await using (var stream = File.OpenRead(source))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                if (!string.Equals(hash, component.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CryptographicException("离线组件 SHA-256 与 Feed 不一致：" + component.ComponentId);
                }
            }
            return (source, false);
        }

        var destination = Path.Combine(_paths.Downloads, component.PackageSha256.ToLowerInvariant() + ".ppkg");
        var downloader = new RangeDownloader(_httpClient);
        if (verified.DownloadConfiguration is { Enabled: true } oss && _telemetry is ISoftwareDownloadTicketProvider tickets)
        {
            var session = Guid.NewGuid();
            for (var attempt = 1; ; attempt++)
            {
                var ticket = await tickets.RequestDownloadTicketAsync(
                    component.ComponentId, component.PackageSha256, verified.Feed.Channel, component.ReleaseSequence, session, cancellationToken).ConfigureAwait(false);
                var uri = new Uri(ticket.Url);
                if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, oss.Host, StringComparison.Ordinal)
                    || !uri.AbsolutePath.StartsWith("/" + oss.Prefix, StringComparison.Ordinal)
                    || ticket.Size != component.PackageSize
                    || !string.Equals(ticket.Sha256, component.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("下载票据与 Feed 不符。");
                }
                try
                {
                    if (ticket.ServerNow() >= ticket.ExpiresAtUtc)
                    {
                        throw new OssTransientException();
                    }
                    await downloader.DownloadAsync(uri, destination, component.PackageSize, component.PackageSha256, cancellationToken,
                        progress, ticket.RequiredHeaders, ticket.ExpiresAtUtc).ConfigureAwait(false);
                    return (destination, true);
                }
                catch (OssTransientException) when (attempt < 3)
                {
                }
            }
        }
        await downloader.DownloadAsync(new Uri(_serviceRoot, component.PackageUrl), destination, component.PackageSize,
            component.PackageSha256, cancellationToken, progress).ConfigureAwait(false);
        return (destination, true);
    }

    private async Task<byte[]> GetBytesAsync(string relativePath, CancellationToken cancellationToken) =>
        await TryGetBytesAsync(relativePath, cancellationToken).ConfigureAwait(false)
        ?? throw new FileNotFoundException("更新服务缺少文档：" + relativePath);

    /// <summary>Null when the service answers 404.</summary>
    private async Task<byte[]?> TryGetBytesAsync(string relativePath, CancellationToken cancellationToken)
    {
        var uri = new Uri(_serviceRoot, relativePath);
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            throw new InvalidOperationException("更新服务只允许 HTTPS 或本机测试地址。");
        }
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumDocumentBytes)
        {
            throw new InvalidDataException("更新文档过大：" + relativePath);
        }
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        return bytes.Length > MaximumDocumentBytes ? throw new InvalidDataException("更新文档过大：" + relativePath) : bytes;
    }

    /// <summary>Telemetry is best effort: a failed report never fails the update.</summary>
    private async Task ReportAsync(SoftwareClientEventData data, CancellationToken cancellationToken)
    {
        if (_telemetry is null)
        {
            return;
        }
        try
        {
            await _telemetry.ReportAsync(data, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
        }
    }
}
