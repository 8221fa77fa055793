/*
 * Turns configured endpoint strings into an optional endpoint: a non-blank service URL wins, and a
 * development URL is used only when local development is allowed. Only a bare HTTPS origin, or
 * plain HTTP to a loopback host in development, is accepted.
 */
namespace TorviNia.AiClient.Assisted;

public sealed class CadAssistedConnectionOptions
{
    private CadAssistedConnectionOptions(Uri? endpoint, bool localDevelopment)
    {
        Endpoint = endpoint;
        LocalDevelopment = localDevelopment;
    }
    public Uri? Endpoint { get; }
    public bool LocalDevelopment { get; }
    public static CadAssistedConnectionOptions Resolve(string? serviceUrl, string? developmentUrl, bool allowLocalDevelopment)
    {
        string? candidate = string.IsNullOrWhiteSpace(serviceUrl) ? (allowLocalDevelopment ? developmentUrl : null) : serviceUrl;
        if (string.IsNullOrWhiteSpace(candidate)) return new(null, false);
        // A path other than "/", a query, a fragment or embedded user info fails with the same
        // error code.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new InvalidOperationException("ASSISTED_ENDPOINT_INVALID");
        // LocalDevelopment ends up true only in this HTTP-to-loopback case.
        bool loopback = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && allowLocalDevelopment;
        if (uri.Scheme != Uri.UriSchemeHttps && !loopback) throw new InvalidOperationException("ASSISTED_ENDPOINT_INVALID");
        return new(uri, loopback);
    }
}
