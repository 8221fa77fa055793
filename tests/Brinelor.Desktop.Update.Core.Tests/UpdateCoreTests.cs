/*
 * Exercises the update core against a per-test directory tree created by UpdatePaths. The tests
 * cover the atomic JSON store, request signing, the named-pipe channel between the updater and the
 * app, channel resolution, activation rollback and verification of the signed feed.
 * RecordingHandler stands in for the network: it serves signed documents from a dictionary and
 * records the last request, so signing and trust checks run without a server.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.Update.Core.Tests;

public sealed class UpdateCoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinelor-update-" + Guid.NewGuid().ToString("N"));
    private readonly UpdatePaths _paths;

    public UpdateCoreTests()
    {
        _paths = new UpdatePaths(_root);
        // Creates the State, Recovery and other folders that the stores write into.
        _paths.EnsureDirectories();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task AtomicStoreRoundTripsAndLeavesNoTemporaryFile()
    {
        var store = new AtomicJsonFileStore();
        var path = Path.Combine(_paths.State, "sample.json");
        Assert.Null(await store.ReadAsync<ActivatedComponent>(path));
        await store.WriteAsync(path, new ActivatedComponent("1.0.0", 3));
        await store.WriteAsync(path, new ActivatedComponent("1.0.1", 4));
        Assert.Equal(new ActivatedComponent("1.0.1", 4), await store.ReadAsync<ActivatedComponent>(path));
        // Two writes to one path leave a single file, so no temporary copy survives a replace.
        Assert.Single(Directory.GetFiles(_paths.State));
    }

    [Fact]
    public async Task SigningHandlerNeverSendsAnUnsignedRequest()
    {
        var inner = new RecordingHandler();
        using var client = new HttpClient(new SoftwareClientSigningHandler(
            new SoftwareClientIdentityStore(_paths, new AtomicJsonFileStore()), new SoftwareClientContext("1.0.4"), inner));
        // The POST with a body is refused outright. The GET is signed where the signing key can be
        // read.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.PostAsync("https://localhost/software/v1/x", new StringContent("{}")));
        if (OperatingSystem.IsWindows())
        {
            await client.GetAsync("https://localhost/software/v1/x?a=1");
            Assert.True(inner.Last!.Headers.Contains("X-Polo-Signature"));
        }
        else
        {
            // The key is kept only in Windows DPAPI; elsewhere nothing goes out.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => client.GetAsync("https://localhost/software/v1/x"));
            Assert.Null(inner.Last);
        }
    }

    [Fact]
    public async Task PipeCarriesARequestToTheAppAndItsAnswerBack()
    {
        var name = "brinelor-test-" + Guid.NewGuid().ToString("N")[..12];
        var errors = new List<Exception>();
        // The handler echoes the request id and owner process id, so the client can confirm the
        // answer belongs to its own request.
        await using var server = new UpdatePipeServer(
            (request, _) => Task.FromResult(new UpdatePipeResponse(request.RequestId, true, "Activated", ProcessId: request.OwnerProcessId)),
            errors.Add, name);
        server.Start();
        var response = await new UpdatePipeClient(name).SendAsync(
            new UpdatePipeRequest("r1", UpdatePipeCommand.ActivateWindow, OwnerProcessId: 42), TimeSpan.FromSeconds(10));
        Assert.Equal(("r1", true, "Activated", (int?)42), (response.RequestId, response.Accepted, response.State, response.ProcessId));
        Assert.True(await new UpdatePipeClient(name).TryPostWithRetryAsync(UpdatePipeCommand.ActivateWindow, TimeSpan.FromSeconds(10), "a.3mf"));
        // With no server on that name, the retrying post gives up after its one-second budget and
        // returns false.
        Assert.False(await new UpdatePipeClient(name + "-none").TryPostWithRetryAsync(UpdatePipeCommand.ActivateWindow, TimeSpan.FromSeconds(1)));
        Assert.Empty(errors);
    }

    /// <summary>
    /// An explicit channel is trimmed and lower-cased. A saved one is used only when none is given,
    /// and an unrecognised name falls back to stable.
    /// </summary>
    [Theory]
    [InlineData(" Beta ", null, "beta")]
    [InlineData(null, "dev", "dev")]
    [InlineData("nightly", null, "stable")]
    public async Task ChannelIsExplicitThenSavedThenStable(string? explicitChannel, string? saved, string expected)
    {
        var store = new UpdateChannelSelectionStore(_paths, new AtomicJsonFileStore());
        if (saved is not null)
        {
            await store.SaveAsync(saved);
        }
        Assert.Equal(expected, await store.ResolveAsync(explicitChannel));
    }

    [Fact]
    public async Task RollbackReturnsToTheLastHealthyCombinationStillOnDisk()
    {
        var store = new ActivationStore(_paths, new AtomicJsonFileStore());
        var first = Activation(1, "1.0.0", 10);
        var second = Activation(2, "1.1.0", 11);
        // Rollback only targets combinations whose version folders still exist, so both sets of
        // folders are created first.
        foreach (var component in first.Components.Concat(second.Components))
        {
            Directory.CreateDirectory(_paths.GetVersionDirectory(component.Key, component.Value.ReleaseSequence, component.Value.Version));
        }
        await store.CommitAsync(first);
        await store.MarkHealthyAsync(1);
        await store.CommitAsync(second);
        // Rollback records a new activation with sequence 3 that restores the healthy first
        // combination, rather than rewinding to sequence 1.
        var rolledBack = await store.RollbackAsync();
        Assert.Equal(3, rolledBack.ActivationSequence);
        Assert.Equal("1.0.0", (await store.ReadCurrentAsync())!.Components["app-core"].Version);
        // Sequence 2 is no longer active, so its slicing environment cannot be resolved. Sequence
        // 3 points at the folder for release 10 and version 1.0.0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ResolveSlicingEnvironmentAsync(2));
        Assert.EndsWith("10-1.0.0", (await store.ResolveSlicingEnvironmentAsync(3)).OrcaComponentRoot);
    }

    [Fact]
    public async Task FeedClientAcceptsASignedFeedAndRefusesTamperingAndGoingBack()
    {
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var feedKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        // The root public key is placed in Recovery as the trust anchor. The keyring and
        // publishers lists must be signed by it.
        await new AtomicJsonFileStore().WriteAsync(Path.Combine(_paths.Recovery, "trusted-root.json"),
            new TrustedRoot(1, "root-1", "ECDSA_P256", Convert.ToBase64String(rootKey.ExportSubjectPublicKeyInfo())));
        var documents = new Dictionary<string, byte[]>();
        // Stores each document's JSON and its SHA-256 ECDSA signature under paths ending in .json
        // and .sig, the two files the service fetches.
        void Put(string path, object document, ECDsa key)
        {
            documents[path + ".json"] = JsonSerializer.SerializeToUtf8Bytes(document, UpdateJson.Options);
            documents[path + ".sig"] = key.SignData(documents[path + ".json"], HashAlgorithmName.SHA256);
        }
        // The keyring authorises the feed key for feed and package signing from a day ago to
        // thirty days ahead.
        Put("software/v1/trust/keyring", new TrustedKeyring(1, 1, "root-1", "", now, now.AddDays(30),
            [new TrustedSigningKey("feed-1", "ECDSA_P256", Convert.ToBase64String(feedKey.ExportSubjectPublicKeyInfo()), now.AddDays(-1), now.AddDays(30), ["feed", "package"])], []), rootKey);
        Put("software/v1/trust/publishers", new TrustedPublishers(1, 1, "root-1", "", now, now.AddDays(30), [], []), rootKey);
        Put("software/v1/channels/stable/feed", Feed(5), feedKey);
        using var client = new HttpClient(new RecordingHandler(documents));
        var service = new SoftwareUpdateService(client, _paths, new Uri("http://localhost/"), new AtomicJsonFileStore(), null);

        var verified = await service.CheckAsync("stable");
        Assert.Equal(("feed-1", 5L), (verified.SigningKey.KeyId, verified.Feed.FeedSequence));

        Put("software/v1/channels/stable/feed", Feed(4), feedKey);
        // A correctly signed feed with sequence 4 is refused once 5 has been accepted.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAsync("stable"));
        // Replacing only the JSON with sequence 6 leaves the old signature in place, so
        // verification fails with CryptographicException.
        documents["software/v1/channels/stable/feed.json"] = JsonSerializer.SerializeToUtf8Bytes(Feed(6), UpdateJson.Options);
        await Assert.ThrowsAsync<CryptographicException>(() => service.CheckAsync("stable"));
    }

    /// <summary>
    /// Every required component gets the same version and release, which is why each activation
    /// needs exactly one folder per component.
    /// </summary>
    private static ActivationState Activation(long sequence, string version, long release) => new(1, sequence,
        UpdateComponentIds.Required.ToDictionary(id => id, _ => new ActivatedComponent(version, release)), DateTimeOffset.UtcNow);

    /// <summary>
    /// Each required component is listed as release 1.2.0 with a 64-character hash and a package
    /// path built from its id.
    /// </summary>
    private static SoftwareFeed Feed(long sequence) => new(1, "stable", "windows", "x64", sequence, 20, "root-1", DateTimeOffset.UtcNow, "1.0.0",
        UpdateComponentIds.Required.Select(id => new SoftwareComponentRelease(id, "1.2.0", 20, "packages/" + id + ".ppkg", 10, new string('a', 64), true, new ComponentCompatibility())).ToArray());

    /// <summary>
    /// Without documents, every request gets an empty 200. With documents, the path without its
    /// leading slash selects a body, and a path it does not list returns 404.
    /// </summary>
    private sealed class RecordingHandler(Dictionary<string, byte[]>? documents = null) : HttpMessageHandler
    {
        public HttpRequestMessage? Last { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Last = request;
            return Task.FromResult(documents?.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out var body) == true
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(documents is null ? HttpStatusCode.OK : HttpStatusCode.NotFound));
        }
    }
}
