/*
 * Runs CAD service calls for the signed-in desktop account. It turns the account into an opaque
 * scope string, hands out its access token, and pins each request to one regional endpoint. The
 * first time PrepareRegionRequest sees a request it stores a Route (scope, region, endpoint) in
 * the request's options. AuthorizedSendAsync and the RegionHandler wrapped around the transport
 * then resolve the same target. RequireScope is checked before and after network steps, so an
 * account switch mid-call surfaces as OperationCanceledException. The host also holds the app-data
 * location, preferences, localization and project loading.
 */
using Brinelor.Desktop.Accounts;
using TorviNia.AiClient.Unified;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.AiCad;

public sealed class DesktopAiCadHost : IDesktopAiCadHost
{
    public const string GuestScope = "guest";
    private readonly IDesktopAccountSession session;
    private readonly IDesktopDoorAccountService accounts;
    private readonly Func<bool> isAccountMode;
    public DesktopAiCadHost(DesktopAiCadOptions options, IDesktopAccountSession session, IDesktopDoorAccountService accounts, Func<bool> isAccountMode, string? appDataDirectory = null)
    {
        Options = options;
        this.session = session;
        this.accounts = accounts;
        this.isAccountMode = isAccountMode;
        AppDataDirectory = appDataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop Global", "AI", "unified");
        Preferences = new(Path.Combine(AppDataDirectory, "preferences.json"));
    }
    public string AppDataDirectory { get; }
    public DesktopAiCadPreferences Preferences { get; }
    public DesktopAiCadOptions Options { get; }
    public event EventHandler? AuthenticationRequired;
    public string CurrentAccountScope
    {
        get
        {
            // Guest scope covers every case without a usable account: account mode off, not
            // authenticated, blank user id, or a region other than China or Global.
            if (!isAccountMode()) return GuestScope;
            var snapshot = session.Snapshot;
            var userId = session.GetUserId();
            if (!snapshot.IsAuthenticated || string.IsNullOrWhiteSpace(userId) || snapshot.Region is not (DesktopAccountRegion.China or DesktopAccountRegion.Global)) return GuestScope;
            // Global scopes also bind the service endpoint; Official scopes bind only region and account.
            var regionSalt = snapshot.Region == DesktopAccountRegion.Global ? ":" + Options.ResolveBaseAddress(snapshot.Region.Value).AbsoluteUri : "";
            // The result is 64 lowercase hex characters. A different user, region or, for Global,
            // endpoint gives a different scope.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{snapshot.Region}:{userId}{regionSalt}")));
        }
    }
    /// <summary>
    /// A guest never gets a token, even if the session still holds one.
    /// </summary>
    public string CurrentAccessToken => CurrentAccountScope == GuestScope ? "" : session.GetAccessToken() ?? "";
    public Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var token = CurrentAccessToken;
        if (string.IsNullOrWhiteSpace(token)) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
        return Task.FromResult(token);
    }
    public async Task<HttpResponseMessage> AuthorizedSendAsync(HttpClient transport, Func<CancellationToken, Task<HttpRequestMessage>> createRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(createRequest);
        // Requests are refused unless the transport's base address is HTTPS.
        if (transport.BaseAddress?.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("HTTPS_REQUIRED");
        var scope = CurrentAccountScope;
        if (scope == GuestScope) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
        HttpMethod method;
        string attempted;
        HttpResponseMessage response;
        using (var request = await createRequest(cancellationToken).ConfigureAwait(false))
        {
            RequireScope(scope);
            PrepareRegionRequest(request, transport.BaseAddress!, scope);
            method = request.Method;
            // The token actually sent is kept so that a refresh which yields the same token does
            // not cause a pointless retry.
            attempted = request.Headers.Authorization?.Parameter ?? "";
            response = await transport.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        try
        {
            RequireScope(scope);
            // Only a 401 response leads on to a session refresh. Any other response is returned
            // unchanged.
            if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
            var refreshed = await accounts.EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false);
            RequireScope(scope);
            if (!refreshed.Succeeded)
            {
                // When the refresh fails, listeners are told to sign in again and the caller still
                // receives the original 401 response.
                AuthenticationRequired?.Invoke(this, EventArgs.Empty);
                return response;
            }
            var retryToken = CurrentAccessToken;
            // Only GET is replayed, so non-GET requests are never sent twice.
            if (method != HttpMethod.Get || string.IsNullOrWhiteSpace(retryToken) || retryToken == attempted) return response;
            using var retry = await createRequest(cancellationToken).ConfigureAwait(false);
            // createRequest is invoked again for the retry. If it now yields a non-GET request,
            // the retry is refused.
            if (retry.Method != HttpMethod.Get) throw new InvalidOperationException("UNSAFE_AUTH_REPLAY");
            RequireScope(scope);
            PrepareRegionRequest(retry, transport.BaseAddress!, scope);
            var replay = await transport.SendAsync(retry, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // The first response is released only after the replay has arrived.
            response.Dispose();
            response = replay;
            RequireScope(scope);
            return response;
        }
        catch
        {
            // Whichever response is current is released before rethrowing, including a replay that
            // failed the final scope check.
            response.Dispose();
            throw;
        }
    }
    public string Localize(string text) => Localizer?.Invoke(text) ?? text;
    public Func<string, string>? Localizer { get; set; }
    public Func<Stream, CancellationToken, Task<CadProjectSnapshot>>? DesktopArchiveLoader { get; set; }
    [SuppressMessage("Design", "CA2000:在丢失对该对象的所有引用之前于它上调用 Dispose", Justification = "加载完成前传给编解码器，由 await using 统一释放。")]
    public async Task<CadProjectSnapshot> LoadProjectAsync(string location, CancellationToken cancellationToken)
    {
        // Only fully qualified paths are accepted, so relative paths never resolve against the
        // working directory.
        if (!Path.IsPathFullyQualified(location)) throw new InvalidDataException("工程位置不受支持。");
        await using var stream = File.OpenRead(location);
        // .selritiax files go to the archive loader when one is set. Every other file, or a missing
        // loader, uses the standard serializer.
        return DesktopArchiveLoader is { } loader && string.Equals(Path.GetExtension(location), ".selritiax", StringComparison.OrdinalIgnoreCase)
            ? await loader(stream, cancellationToken).ConfigureAwait(false)
            : await CadProjectSerializer.LoadSnapshotAsync(stream, cancellationToken).ConfigureAwait(false);
    }
    private void RequireScope(string scope)
    {
        // Comparing scopes detects a sign-out, a user change or a region change between steps.
        if (CurrentAccountScope != scope) throw new OperationCanceledException("账号已切换。");
    }

    private static readonly HttpRequestOptionsKey<Route> RouteKey = new("Brinelor.Cad.Route");
    private sealed record Route(string Scope, DesktopAccountRegion Region, Uri Endpoint);

    public Uri CurrentServiceBaseAddress => CaptureRoute(CurrentAccountScope).Endpoint;
    public HttpMessageHandler WrapTransport(HttpMessageHandler inner) => new RegionHandler(this, inner);

    private Route CaptureRoute(string scope)
    {
        // The scope is checked again after the endpoint is resolved, so a route captured during an
        // account switch is rejected.
        if (scope == GuestScope || session.Snapshot.Region is not { } region) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
        var result = new Route(scope, region, Options.ResolveBaseAddress(region));
        RequireScope(scope);
        return result;
    }

    private sealed class RegionHandler(DesktopAiCadHost host, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // A request not already routed must carry the current access token. Otherwise it was
            // built for an earlier account and is cancelled.
            if (!request.Options.TryGetValue(RouteKey, out _) && request.Headers.Authorization?.Parameter != host.CurrentAccessToken)
                throw new OperationCanceledException("账号已切换。");
            // The official address is used only to resolve relative URIs. The destination comes
            // from the route.
            var route = host.PrepareRegionRequest(request, DesktopAiCadOptions.OfficialUnifiedBaseAddress, host.CurrentAccountScope);
            token.ThrowIfCancellationRequested();
            var response = await base.SendAsync(request, token).ConfigureAwait(false);
            await WriteRouteTraceAsync(route, request, (int)response.StatusCode).ConfigureAwait(false);
            try
            {
                host.RequireScope(route.Scope);
                return response;
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
    }

    private Route PrepareRegionRequest(HttpRequestMessage request, Uri baseAddress, string scope)
    {
        Route route;
        // A route stored earlier is reused, so a request keeps its first endpoint even if
        // resolution would now give another.
        if (request.Options.TryGetValue(RouteKey, out var scoped))
        {
            route = scoped;
            RequireScope(route.Scope);
        }
        else
        {
            route = CaptureRoute(scope);
            request.Options.Set(RouteKey, route);
        }
        var source = request.RequestUri is { IsAbsoluteUri: true } absolute
            ? absolute
            : new Uri(baseAddress, request.RequestUri ?? throw new InvalidOperationException("CAD_REQUEST_URI_REQUIRED"));
        var endpoints = new[] { DesktopAiCadOptions.OfficialUnifiedBaseAddress, DesktopAiCadOptions.GlobalUnifiedBaseAddress };
        // The URI must match one of the two known endpoints by scheme, host and port. It must have
        // no user info and no fragment, and its path must start with /api/v1/cad/.
        if (!endpoints.Any(endpoint => source.Scheme == endpoint.Scheme && source.Host == endpoint.Host && source.Port == endpoint.Port) || source.UserInfo.Length != 0 || source.Fragment.Length != 0 || !source.AbsolutePath.StartsWith("/api/v1/cad/", StringComparison.Ordinal))
            throw new InvalidOperationException("CAD_ENDPOINT_NOT_ALLOWED");
        // The leading slash is trimmed, so the path resolves relative to the route endpoint. Any
        // endpoint path is kept up to its last slash.
        request.RequestUri = new Uri(route.Endpoint, source.PathAndQuery.TrimStart('/'));
        RequireScope(route.Scope);
        return route;
    }

    [SuppressMessage("Usage", "VSTHRD200:使用“Async”后缀命名异步方法", Justification = "诊断 sink 未来将替换为真实异步写入；当前返回协程保持传输调用形态。")]
    private static async Task WriteRouteTraceAsync(Route route, HttpRequestMessage request, int status)
    {
        await Task.CompletedTask;
    }
}
