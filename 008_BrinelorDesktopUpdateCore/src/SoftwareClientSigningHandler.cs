/*
 * Signs each outgoing update request before it is sent. Requests that carry a body are refused.
 * The identity store signs the HTTP method and path-and-query together with an empty body. The
 * client id, timestamp, nonce, signature and a manager user agent are then added as headers, and
 * the request goes on to the inner handler. A separate exception type carries a numeric status
 * code for rejected requests.
 */
using System.Globalization;
using System.Net.Http;

namespace Brinelor.Desktop.Update.Core;

public sealed class SoftwareClientSigningHandler(
    SoftwareClientIdentityStore identityStore,
    SoftwareClientContext context,
    HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Content is refused because the signature is computed over an empty body (the `[]`
        // argument), so any body would not match what was signed.
        if (request.Content is not null)
        {
            throw new InvalidOperationException("静态更新下载请求不得包含正文。");
        }
        // A request with no URI is signed with the path "/".
        var signed = await identityStore.SignAsync(request.Method.Method, request.RequestUri?.PathAndQuery ?? "/", [], cancellationToken).ConfigureAwait(false);
        request.Headers.TryAddWithoutValidation("X-Polo-Client-Id", signed.ClientId.ToString("D"));
        request.Headers.TryAddWithoutValidation("X-Polo-Timestamp", signed.Timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Polo-Nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("X-Polo-Signature", signed.SignatureBase64);
        request.Headers.TryAddWithoutValidation("User-Agent", $"Brinelor-UpdateManager/{context.ManagerVersion} (Windows; x64)");
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}

public sealed class SoftwareClientRejectedException(int statusCode, string message) : HttpRequestException(message)
{
    public int StatusCodeValue { get; } = statusCode;
}
