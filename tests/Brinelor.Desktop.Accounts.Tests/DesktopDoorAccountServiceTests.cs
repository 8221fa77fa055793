/*
 * Drives the desktop door account service against an in-memory HTTP handler that records each
 * request's URI and JSON body. The handler answers the login step with an authorization code, and
 * the token step with a chosen JSON body or status. The tests cover how the options resolver reads
 * the Global region's URL and secret from the environment, sign-in by code exchange, renewal with
 * the held refresh token, which refusals clear the session, sign-in failure codes, and whether the
 * credential store persists the session.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Accounts.Tests;

// One class: the tests set the process environment the options resolver reads, so they run one at a time.
public sealed class DesktopDoorAccountServiceTests : IDisposable
{
    private const string BaseUrlVariable = "BRINELOR_DESKTOP_GLOBAL_DOOR_BASE_URL";
    private const string SecretVariable = "BRINELOR_DESKTOP_GLOBAL_DOOR_CLIENT_SECRET";
    /// <summary>
    /// Holds every request the handler sees, in order, so tests can check the login call at index 0
    /// and the token call at index 1.
    /// </summary>
    private readonly List<(Uri Uri, JsonElement Body)> _requests = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with a configured door and an
    /// empty request list.
    /// </summary>
    public DesktopDoorAccountServiceTests()
    {
        Environment.SetEnvironmentVariable(BaseUrlVariable, "https://localhost/door/");
        Environment.SetEnvironmentVariable(SecretVariable, "test-secret");
    }

    /// <summary>
    /// Clears both variables so they do not carry over into other tests in the process.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable(BaseUrlVariable, null);
        Environment.SetEnvironmentVariable(SecretVariable, null);
    }

    /// <summary>
    /// Only an absolute https URL with a non-blank secret counts as configured. An http address or
    /// a blank secret still yields the parsed BaseAddress, while a relative path yields null.
    /// </summary>
    [Theory]
    [InlineData("https://localhost/door/", "test-secret", true)]
    [InlineData("https://localhost/door/", " ", false)]
    [InlineData("http://127.0.0.1:8002/", "test-secret", false)]
    [InlineData("door/relative", "test-secret", false)]
    public void ResolverTakesDoorSettingsFromEnvironment(string baseUrl, string secret, bool configured)
    {
        Environment.SetEnvironmentVariable(BaseUrlVariable, baseUrl);
        Environment.SetEnvironmentVariable(SecretVariable, secret);

        var options = new DesktopDoorOptionsResolver().Resolve(DesktopAccountRegion.Global);

        Assert.Equal(configured, options.IsConfigured);
        Assert.Equal(Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri : null, options.BaseAddress);
    }

    [Fact]
    public async Task SignsInWithCodeExchangeAndSignsOut()
    {
        var session = new DesktopAccountSession();
        // The user id comes from the JWT's sub claim, user-42, rather than the fallback user_id in
        // the token answer.
        var service = CreateService(session, Tokens(Jwt("user-42", DateTimeOffset.UtcNow.AddHours(1))));

        // The padded email is sent trimmed, as the body check below shows.
        var result = await service.SignInAsync(DesktopAccountRegion.Global, " maker@example.com ", "secret-password");

        Assert.Equal(new DesktopAccountOperationResult(true, DesktopAccountOperationCode.SignedIn), result);
        Assert.StartsWith("https://localhost/door/api/v1/login?clientId=", _requests[0].Uri.AbsoluteUri);
        Assert.Equal("maker@example.com", _requests[0].Body.GetProperty("username").GetString());
        Assert.Equal("https://localhost/door/api/v1/login/oauth/token", _requests[1].Uri.AbsoluteUri);
        Assert.Equal("auth-code", _requests[1].Body.GetProperty("code").GetString());
        Assert.Equal("test-secret", _requests[1].Body.GetProperty("client_secret").GetString());
        Assert.Equal("user-42", session.GetUserId());
        Assert.True(session.Snapshot.CanRefresh);
        Assert.NotNull(session.GetAccessToken());

        Assert.True(service.SignOut());
        Assert.Equal(DesktopAccountSnapshot.SignedOut, session.Snapshot);
        Assert.Null(session.GetAccessToken());
    }

    [Fact]
    public async Task RenewsSessionDueForRefreshWithHeldRefreshToken()
    {
        var session = new DesktopAccountSession();
        // A token that lives 60 seconds is already due for refresh, so EnsureFreshSessionAsync
        // below renews it. This answer names its access token "token" rather than "access_token".
        var signIn = CreateService(session, new { token = "first-access-token-0001", refresh_token = "refresh-token-000001", user_id = "u1", expires_in = 60 });
        await signIn.SignInAsync(DesktopAccountRegion.Global, "maker@example.com", "pw");
        // Drops the sign-in calls so the single refresh request can be checked on its own.
        _requests.Clear();
        // A new service over the held session restores its door options from the session's region.
        var service = CreateService(session, new { access_token = "second-access-token-0002", user_id = "u1", expires_in = 3600 });

        var result = await service.EnsureFreshSessionAsync();

        Assert.Equal(DesktopAccountOperationCode.SessionRefreshed, result.Code);
        var body = Assert.Single(_requests).Body;
        Assert.Equal("refresh_token", body.GetProperty("grant_type").GetString());
        Assert.Equal("refresh-token-000001", body.GetProperty("refresh_token").GetString());
        Assert.Equal("second-access-token-0002", session.GetAccessToken());
        Assert.True(session.Snapshot.CanRefresh);
        // The renewed token lasts 3600 seconds, so a second check reports the session as valid.
        Assert.Equal(DesktopAccountOperationCode.SessionValid, (await service.EnsureFreshSessionAsync()).Code);
    }

    /// <summary>
    /// A 401 on refresh means the credentials are refused and the session is cleared, while a 500
    /// keeps the user signed in.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, DesktopAccountOperationCode.CredentialsRejected, false)]
    [InlineData(HttpStatusCode.InternalServerError, DesktopAccountOperationCode.AuthenticationRejected, true)]
    public async Task RefreshRejectionClearsSessionOnlyForRefusedCredentials(HttpStatusCode status, DesktopAccountOperationCode code, bool kept)
    {
        var session = new DesktopAccountSession();
        await CreateService(session, new { token = "first-access-token-0001", refresh_token = "refresh-token-000001", user_id = "u1", expires_in = 60 })
            .SignInAsync(DesktopAccountRegion.Global, "maker@example.com", "pw");
        // This service answers every request with the given status, so the refresh request gets
        // it.
        var service = CreateService(session, status);

        var result = await service.EnsureFreshSessionAsync();

        Assert.Equal(code, result.Code);
        Assert.Equal(kept, session.Snapshot.IsAuthenticated);
    }

    /// <summary>
    /// An email without @ fails as InvalidInput with no HTTP status, and a 403 from the door is
    /// reported together with its status.
    /// </summary>
    [Theory]
    [InlineData("no-at-sign", HttpStatusCode.OK, DesktopAccountOperationCode.InvalidInput, null)]
    [InlineData("maker@example.com", HttpStatusCode.Forbidden, DesktopAccountOperationCode.AuthenticationRejected, 403)]
    [InlineData("maker@example.com", HttpStatusCode.OK, DesktopAccountOperationCode.InvalidResponse, null)]
    public async Task SignInFailuresReportCodesAndStaySignedOut(string email, HttpStatusCode status, DesktopAccountOperationCode code, int? httpStatus)
    {
        // An OK answer without a token is an invalid response.
        var session = new DesktopAccountSession();
        // In the OK cases the login step gets a code and the token step gets a body that lacks any
        // token.
        var service = CreateService(session, status == HttpStatusCode.OK ? new { other = 1 } : status);

        var result = await service.SignInAsync(DesktopAccountRegion.Global, email, "pw");

        Assert.Equal(new DesktopAccountOperationResult(false, code, httpStatus), result);
        Assert.False(session.Snapshot.IsAuthenticated);
    }

    /// <summary>
    /// Where the platform cannot protect the file, sign-in still succeeds with a distinct code and
    /// nothing is written, so a session restored from the same path is signed out.
    /// </summary>
    [Fact]
    public async Task CredentialStoreKeepsSessionOnlyWhereThePlatformProtectsIt()
    {
        var path = Path.Combine(Path.GetTempPath(), "brinelor-accounts-" + Guid.NewGuid().ToString("N"), "account-session.dat");
        var service = CreateService(new DesktopAccountSession(new DesktopAccountCredentialStore(path)), Tokens("plain-access-token-123"));

        var result = await service.SignInAsync(DesktopAccountRegion.Global, "maker@example.com", "pw");
        var restored = new DesktopAccountSession(new DesktopAccountCredentialStore(path));

        Assert.True(result.Succeeded);
        if (DesktopAccountCredentialStore.IsPersistenceSupported)
        {
            Assert.Equal(DesktopAccountOperationCode.SignedIn, result.Code);
            Assert.Equal("plain-access-token-123", restored.GetAccessToken());
        }
        else
        {
            Assert.Equal(DesktopAccountOperationCode.SignedInPersistenceUnsupported, result.Code);
            Assert.False(restored.Snapshot.IsAuthenticated);
            Assert.False(File.Exists(path));
        }
    }

    /// <summary>
    /// No expires_in is given, and user_id is the value that the JWT's sub overrides in
    /// SignsInWithCodeExchangeAndSignsOut.
    /// </summary>
    private static object Tokens(string accessToken) =>
        new { access_token = accessToken, refresh_token = "refresh-token-000001", user_id = "fallback-user" };

    /// <summary>
    /// Builds an unsigned JWT: each segment is base64url JSON (no padding, with - and _ in place of
    /// + and /), the payload holds sub and exp in Unix seconds, and the signature is literal text.
    /// </summary>
    private static string Jwt(string subject, DateTimeOffset expiresAt)
    {
        static string Segment(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Segment(new { alg = "none" }) + "." + Segment(new { sub = subject, exp = expiresAt.ToUnixTimeSeconds() }) + ".signature";
    }

    // Answers the login step with an authorization code and the token step with the given JSON or status.
    private DesktopDoorAccountService CreateService(DesktopAccountSession session, object tokenAnswer)
    {
        var handler = new DoorHandler(request =>
        {
            // Every request is expected to carry a JSON body. It is read synchronously and cloned
            // so the element outlives its JsonDocument.
            var body = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement.Clone();
            _requests.Add((request.RequestUri!, body));
            // A status answer applies to every request, the login step included.
            if (tokenAnswer is HttpStatusCode status) return new HttpResponseMessage(status);
            // The login path ends in /api/v1/login, while the token path ends in /oauth/token and
            // gets the serialized answer.
            var json = request.RequestUri!.AbsolutePath.EndsWith("/api/v1/login")
                ? "{\"data\":\"auth-code\"}"
                : JsonSerializer.Serialize(tokenAnswer);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        });
        return new DesktopDoorAccountService(new HttpClient(handler), new DesktopDoorOptionsResolver(), session);
    }

    /// <summary>
    /// Returns the callback's response without any network access.
    /// </summary>
    private sealed class DoorHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
