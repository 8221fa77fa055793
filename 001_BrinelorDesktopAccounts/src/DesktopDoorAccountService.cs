/*
 * Signs a desktop user in against a Door server in two HTTP steps: credentials are exchanged for
 * an authorization code, then the code for tokens. It also keeps the shared session fresh through
 * refresh-token exchange, and signs out. Token responses are validated and written into the
 * DesktopAccountSession, and whether that write was persisted selects the reported code. Two locks
 * cooperate: _operationGate lets one network operation run at a time across awaits, while the
 * _sessionGate monitor guards the session, _activeOptions and _sessionGeneration in short sections
 * with no awaits. Sign-in, sign-out and credential rejection bump the generation, so an operation
 * begun under an older generation returns Superseded instead of writing stale tokens.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.Accounts;

public sealed class DesktopDoorAccountService : IDesktopDoorAccountService
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes; PostJsonAsync applies it both to the declared Content-Length
    /// and to the bytes actually read.
    /// </summary>
    private const long MaximumResponseBytes = 1024 * 1024;
    /// <summary>
    /// A session counts as fresh only while its expiry lies more than this margin ahead; a token
    /// expiring in 90 seconds is refreshed, one expiring in 3 minutes is not.
    /// </summary>
    private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(2);
    private readonly HttpClient _httpClient;
    private readonly IDesktopDoorOptionsResolver _optionsResolver;
    private readonly DesktopAccountSession _session;
    /// <summary>
    /// Admits one sign-in or refresh at a time; each method waits before its try block, so the
    /// finally releases only a gate that was actually acquired.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Monitor for brief sections that read or change _session, _activeOptions and
    /// _sessionGeneration together.
    /// </summary>
    private readonly object _sessionGate = new();
    /// <summary>
    /// Options of the region the current session belongs to; refresh posts with them, and sign-out
    /// or credential rejection resets them to null.
    /// </summary>
    private DesktopDoorOptions? _activeOptions;
    /// <summary>
    /// An operation records this value and later compares it; a mismatch means a newer sign-in, a
    /// sign-out or a credential rejection happened, and the operation returns Superseded without
    /// touching the session.
    /// </summary>
    private long _sessionGeneration;

    public DesktopDoorAccountService(HttpClient httpClient, IDesktopDoorOptionsResolver optionsResolver,
        DesktopAccountSession session)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _optionsResolver = optionsResolver ?? throw new ArgumentNullException(nameof(optionsResolver));
        _session = session ?? throw new ArgumentNullException(nameof(session));

        // A session restored with a region gets that region's options up front, so a refresh can
        // run before any sign-in in this process.
        if (_session.Snapshot.Region is { } region)
        {
            _activeOptions = _optionsResolver.Resolve(region);
        }
    }

    public DesktopDoorOptions GetOptions(DesktopAccountRegion region) => _optionsResolver.Resolve(region);

    /// <summary>
    /// HTTP failures map to ServiceUnavailable when no status came back and to
    /// AuthenticationRejected with the status code otherwise; malformed responses map to
    /// InvalidResponse.
    /// </summary>
    public async Task<DesktopAccountOperationResult> SignInAsync(DesktopAccountRegion region, string email,
        string password, CancellationToken cancellationToken = default)
    {
        if (!DesktopAccountRegionPolicy.IsAllowed(region))
        {
            return new(false, DesktopAccountOperationCode.InvalidInput);
        }

        var options = GetOptions(region);
        // A null email becomes empty and then fails the length check below.
        var normalizedEmail = (email ?? string.Empty).Trim();
        if (!options.IsConfigured)
        {
            return new(false, DesktopAccountOperationCode.ConfigurationUnavailable);
        }

        // Input rules: trimmed email of 3 to 254 characters containing '@', and a password of 1 to
        // 1024 characters with no control characters.
        if (normalizedEmail.Length is < 3 or > 254 || !normalizedEmail.Contains('@') ||
            string.IsNullOrEmpty(password) || password.Length > 1024 ||
            password.Any(char.IsControl))
        {
            return new(false, DesktopAccountOperationCode.InvalidInput);
        }

        long operationGeneration;
        lock (_sessionGate)
        {
            // Claiming a new generation before queueing on the gate makes every operation already
            // running or waiting stale, so the newest sign-in wins.
            operationGeneration = ++_sessionGeneration;
        }

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sessionGate)
            {
                // A later sign-in or a sign-out may have bumped the generation while this call
                // waited for the gate.
                if (operationGeneration != _sessionGeneration)
                {
                    return new(false, DesktopAccountOperationCode.Superseded);
                }
            }

            var authUri = BuildUri(options, "api/v1/login",
                ("clientId", options.ClientId),
                ("responseType", "code"),
                ("redirectUri", options.RedirectUri),
                ("scope", "profile"));

            string authorizationCode;
            using (var authorization = await PostJsonAsync(options, authUri, new
            {
                application = options.ApplicationName,
                organization = options.Organization,
                username = normalizedEmail,
                password,
                autoSignin = false,
                responseType = "code",
                state = "86"
            }, cancellationToken).ConfigureAwait(false))
            {
                // The authorization code must be a non-empty string or number in a "data"
                // property; otherwise ReadRequiredString throws InvalidDataException, reported
                // below as InvalidResponse.
                authorizationCode = ReadRequiredString(authorization.RootElement, "data");
            }

            using var tokenDocument = await PostJsonAsync(options, BuildEndpoint(options, "api/v1/login/oauth/token"), new
            {
                client_id = options.ClientId,
                client_secret = options.ClientSecret,
                code = authorizationCode,
                grant_type = "authorization_code",
                redirect_uri = options.RedirectUri
            }, cancellationToken).ConfigureAwait(false);

            lock (_sessionGate)
            {
                // Checked again after the HTTP calls so that a sign-out made during them wins over
                // tokens arriving afterwards.
                if (operationGeneration != _sessionGeneration)
                {
                    return new(false, DesktopAccountOperationCode.Superseded);
                }

                // The email becomes the stored account and the token response supplies the user
                // ID; InvalidDataException from validation is caught below.
                var persisted = ApplyTokenResponse(tokenDocument.RootElement, options.Region, normalizedEmail, null);
                _activeOptions = options;
                // Sign-in still counts as successful when the tokens could not be persisted; the
                // code tells the caller whether the store failed or persistence is unsupported.
                return new(true, persisted
                    ? DesktopAccountOperationCode.SignedIn
                    : DesktopAccountCredentialStore.IsPersistenceSupported
                        ? DesktopAccountOperationCode.SignedInPersistenceFailed
                        : DesktopAccountOperationCode.SignedInPersistenceUnsupported);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a code; the finally still releases
            // the gate.
            throw;
        }
        catch (HttpRequestException exception)
        {
            return new(false, exception.StatusCode is null
                ? DesktopAccountOperationCode.ServiceUnavailable
                : DesktopAccountOperationCode.AuthenticationRejected,
                exception.StatusCode is null ? null : (int?)exception.StatusCode.Value);
        }
        catch (InvalidDataException)
        {
            return new(false, DesktopAccountOperationCode.InvalidResponse);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Returns SessionValid without any request while the stored expiry is more than
    /// RefreshLeadTime ahead; a missing expiry always takes the refresh path. The refresh runs
    /// under the operation gate and reuses the account captured here.
    /// </summary>
    public async Task<DesktopAccountOperationResult> EnsureFreshSessionAsync(
        CancellationToken cancellationToken = default)
    {
        DesktopAccountSnapshot snapshot;
        string? refreshToken = null;
        string account;
        DesktopDoorOptions options;
        lock (_sessionGate)
        {
            snapshot = _session.Snapshot;
            if (snapshot.Region is not { } region)
            {
                return new(false, DesktopAccountOperationCode.NotSignedIn);
            }

            // A region without an account, or a region the policy no longer allows, discards the
            // stored session.
            if (snapshot.Account is null || !DesktopAccountRegionPolicy.IsAllowed(region))
            {
                _session.Clear();
                _activeOptions = null;
                return new(false, DesktopAccountOperationCode.NotSignedIn);
            }

            // Prefers options captured at sign-in or construction and falls back to resolving them
            // from the snapshot's region.
            options = _activeOptions ?? _optionsResolver.Resolve(region);
            account = snapshot.Account;
        }

        if (snapshot.ExpiresAt is { } expiresAt &&
            expiresAt > DateTimeOffset.UtcNow + RefreshLeadTime)
        {
            return new(true, DesktopAccountOperationCode.SessionValid);
        }

        long operationGeneration;
        lock (_sessionGate)
        {
            // Read but not incremented: concurrent refreshes do not supersede each other, but a
            // sign-in or sign-out started meanwhile does.
            operationGeneration = _sessionGeneration;
        }

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sessionGate)
            {
                if (operationGeneration != _sessionGeneration)
                {
                    return new(false, DesktopAccountOperationCode.Superseded);
                }

                // Re-read inside the gate because a refresh that ran while this call waited may
                // already have renewed the session, making a second request unnecessary.
                snapshot = _session.Snapshot;
                refreshToken = _session.GetRefreshToken();
                if (snapshot.ExpiresAt is { } currentExpiresAt &&
                    currentExpiresAt > DateTimeOffset.UtcNow + RefreshLeadTime)
                {
                    return new(true, DesktopAccountOperationCode.SessionValid);
                }
            }

            using var refreshDocument = await PostJsonAsync(options, BuildEndpoint(options, "api/v1/login/oauth/token"),
                new
                {
                    grant_type = "refresh_token",
                    client_id = options.ClientId,
                    client_secret = options.ClientSecret,
                    refresh_token = refreshToken
                }, cancellationToken).ConfigureAwait(false);

            lock (_sessionGate)
            {
                if (operationGeneration != _sessionGeneration)
                {
                    return new(false, DesktopAccountOperationCode.Superseded);
                }

                // The refresh token just sent is the fallback, so it stays stored when the
                // response carries no new one.
                var persisted = ApplyTokenResponse(refreshDocument.RootElement, options.Region, account,
                    refreshToken);
                _activeOptions = options;
                // Persistence failures reuse the sign-in codes; only a persisted refresh reports
                // SessionRefreshed.
                return new(true, persisted
                    ? DesktopAccountOperationCode.SessionRefreshed
                    : DesktopAccountCredentialStore.IsPersistenceSupported
                        ? DesktopAccountOperationCode.SignedInPersistenceFailed
                        : DesktopAccountOperationCode.SignedInPersistenceUnsupported);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException exception)
        {
            // Only 400, 401 and 403 count as a rejected refresh token; other statuses and network
            // failures leave the session in place for a later attempt.
            if (!IsRefreshCredentialRejected(exception))
            {
                return new(false, exception.StatusCode is null
                    ? DesktopAccountOperationCode.ServiceUnavailable
                    : DesktopAccountOperationCode.AuthenticationRejected,
                    exception.StatusCode is null ? null : (int?)exception.StatusCode.Value);
            }

            lock (_sessionGate)
            {
                // The session is cleared only if it still holds the same account and the same
                // refresh token that were rejected; if a sign-in stored new credentials meanwhile,
                // they are kept and the caller sees Superseded.
                if (operationGeneration != _sessionGeneration ||
                    _session.Snapshot.Account != account ||
                    !string.Equals(_session.GetRefreshToken(), refreshToken,
                        StringComparison.Ordinal))
                {
                    return new(false, DesktopAccountOperationCode.Superseded);
                }

                // Bumping the generation makes any other operation started on the rejected session
                // give up.
                _sessionGeneration++;
                _session.Clear();
                _activeOptions = null;
            }

            return new(false, DesktopAccountOperationCode.CredentialsRejected);
        }
        catch (InvalidDataException)
        {
            return new(false, DesktopAccountOperationCode.InvalidResponse);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private static bool IsRefreshCredentialRejected(HttpRequestException exception)
    {
        return exception.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Bumps the generation before clearing, so in-flight sign-ins and refreshes return Superseded
    /// instead of restoring tokens; returns the session's own result for the clear.
    /// </summary>
    public bool SignOut()
    {
        lock (_sessionGate)
        {
            _sessionGeneration++;
            var cleared = _session.Clear();
            _activeOptions = null;
            return cleared;
        }
    }

    /// <summary>
    /// Validates a token response and writes it into the session, returning whether the session
    /// reported the write as persisted. Every validation failure is an InvalidDataException, which
    /// both callers report as InvalidResponse.
    /// </summary>
    private bool ApplyTokenResponse(JsonElement root, DesktopAccountRegion region, string account,
        string? previousRefreshToken)
    {
        // ReadFirstString walks properties in document order, so whichever of "token" and
        // "access_token" appears first with a non-empty value is used.
        var accessToken = ReadFirstString(root, "token", "access_token") ??
            throw new InvalidDataException("Door Token 响应缺少 Access Token。");
        if (!IsSafeToken(accessToken))
        {
            throw new InvalidDataException("Door Access Token 格式无效。");
        }

        // Order of sources: the response, then previousRefreshToken (refresh path only), then
        // empty; an empty refresh token is accepted and skips the format check.
        var refreshToken = ReadFirstString(root, "refreshToken", "refresh_token") ?? previousRefreshToken ?? string.Empty;
        if (refreshToken.Length > 0 && !IsSafeToken(refreshToken))
        {
            throw new InvalidDataException("Door Refresh Token 格式无效。");
        }

        // Claims from the access token's payload take precedence for both user ID and expiry;
        // response body fields are read only when the token yields none.
        var (tokenAccount, tokenExpiresAt) = ReadJwtMetadata(accessToken);
        var userId = tokenAccount ?? ReadFirstString(root, "userId", "user_id", "sub", "id") ??
            throw new InvalidDataException("Door Token 响应缺少用户 ID。");
        if (userId.Length is < 1 or > 256 || userId.Any(char.IsControl))
        {
            throw new InvalidDataException("Door 用户 ID 格式无效。");
        }

        var expiresAt = tokenExpiresAt;
        // With expires_in 3600 the expiry is now plus one hour; a negative value clamps to 0
        // (expires now), and anything above 31,536,000 seconds (365 days) is capped. With neither
        // source, expiresAt stays null.
        if (expiresAt is null && TryReadInt64(root, out var expiresIn, "expiresIn", "expires_in"))
        {
            expiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(expiresIn, 0, 31536000));
        }

        return _session.SetAuthenticated(region, account, userId, accessToken, refreshToken, expiresAt);
    }

    /// <summary>
    /// Posts body as JSON and returns the parsed document, which the caller disposes. A non-success
    /// status throws HttpRequestException carrying that status; an oversized, empty or non-JSON
    /// body throws InvalidDataException; a URI outside the configured origin throws
    /// InvalidOperationException, which neither caller catches.
    /// </summary>
    private async Task<JsonDocument> PostJsonAsync(DesktopDoorOptions options, Uri uri, object body,
        CancellationToken cancellationToken)
    {
        // Scheme, host (ignoring case) and port must all equal BaseAddress, and the options must
        // allow the transport, before anything is sent.
        if (!options.IsTransportAllowed ||
            options.BaseAddress is null ||
            uri.Scheme != options.BaseAddress.Scheme ||
            !uri.Host.Equals(options.BaseAddress.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != options.BaseAddress.Port)
        {
            throw new InvalidOperationException("Door 请求必须保持在配置的同源端点；HTTP 仅允许 V3 国内区及香港测试服固定端点。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(body)
        };
        // ResponseHeadersRead returns once headers arrive, so the status and Content-Length are
        // checked before the body is read.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("Door 请求失败。", null, response.StatusCode);
        }

        // A missing Content-Length is null and compares false here, which is why the byte count is
        // checked again after reading.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException("Door 响应超过 1 MB。");
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // A zero-byte body is rejected as well as one over the limit.
        if (bytes.LongLength is <= 0 or > MaximumResponseBytes)
        {
            throw new InvalidDataException("Door 响应为空或超过 1 MB。");
        }

        try
        {
            return JsonDocument.Parse(bytes);
        }
        catch (JsonException exception)
        {
            // Wrapping JsonException lets callers handle every bad body through
            // InvalidDataException.
            throw new InvalidDataException("Door 响应不是有效 JSON。", exception);
        }
    }

    /// <summary>
    /// Each key and value is escaped with Uri.EscapeDataString and the pairs are joined with
    /// '&amp;'; ("scope", "profile") becomes scope=profile, and a space in a value becomes %20.
    /// </summary>
    private static Uri BuildUri(DesktopDoorOptions options, string path, params (string Key, string Value)[] query)
    {
        var queryString = string.Join("&", query.Select(item =>
            Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));
        return new Uri(BuildEndpoint(options, path).AbsoluteUri + "?" + queryString);
    }

    private static Uri BuildEndpoint(DesktopDoorOptions options, string path)
    {
        // Trimming both sides leaves exactly one slash: a base ending "/door/" with path
        // "/api/v1/login" gives ".../door/api/v1/login". BaseAddress must be set.
        return new Uri(options.BaseAddress!.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));
    }

    private static string ReadRequiredString(JsonElement element, string name)
    {
        return ReadFirstString(element, name) ?? throw new InvalidDataException("Door 响应缺少 " + name + "。");
    }

    /// <summary>
    /// Returns the trimmed text of the first property, in document order, whose name matches any of
    /// names ignoring case and whose value is a string or number. Numbers keep their JSON text, so
    /// 3600 gives "3600". Blank strings are skipped and the search continues. element must be a
    /// JSON object, because EnumerateObject throws on any other kind.
    /// </summary>
    private static string? ReadFirstString(JsonElement element, params string[] names)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (names.Any(name => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                                  property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number))
            {
                var text = property.Value.ToString().Trim();
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }

        return null;
    }

    private static bool TryReadInt64(JsonElement element, out long value, params string[] names)
    {
        // Only an optional sign and digits parse: "3600" succeeds, while "3600.5", "1e3" or a
        // missing property return false with value 0.
        return long.TryParse(ReadFirstString(element, names), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out value);
    }


    private static bool IsSafeToken(string value)
    {
        // Tokens must be 16 to 8192 characters with no control characters.
        return value.Length is >= 16 and <= 8192 && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Reads the subject and exp claims from the second dot-separated segment. A token with fewer
    /// than two segments, or whose payload fails to decode or parse, yields (null, null) so the
    /// caller falls back to response fields.
    /// </summary>
    private static (string? Account, DateTimeOffset? ExpiresAt) ReadJwtMetadata(string token)
    {
        var segments = token.Split('.');
        if (segments.Length < 2 || segments[1].Length > 16384)
        {
            return (null, null);
        }

        try
        {
            // Converts base64url to base64 and pads to a multiple of four: a 10-character payload
            // gets two '=', an 11-character one gets one, and a 12-character one gets none.
            var payload = segments[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            var root = document.RootElement;
            var account = ReadFirstString(root, "sub", "userId", "user_id", "id");
            // exp is read as seconds since the Unix epoch; a value outside DateTimeOffset's range
            // throws ArgumentOutOfRangeException, caught below together with bad base64
            // (FormatException) and bad JSON.
            DateTimeOffset? expiresAt = TryReadInt64(root, out var expiresAtSeconds, "exp")
                ? DateTimeOffset.FromUnixTimeSeconds(expiresAtSeconds)
                : null;
            return (account, expiresAt);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return (null, null);
        }
    }
}
