using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

/// <summary>
/// Validated Gallery configuration selected by the persisted regional account route.
/// </summary>
public sealed record DesktopGalleryOptions
{
    /// <summary>
    /// Only this exact host and port pair may use plain HTTP; the Hong Kong check reuses the same
    /// port constant.
    /// </summary>
    private const string ApprovedChinaHttpGalleryHost = "203.0.113.10";
    private const int ApprovedChinaHttpGalleryPort = 5012;

    /// <summary>
    /// Creates a Gallery configuration for the supplied API root and local library root.
    /// </summary>
    public DesktopGalleryOptions(Uri BaseAddress, string LibraryRoot)
    {
        // No validation happens here; callers that need checked values go through the resolver.
        this.BaseAddress = BaseAddress;
        this.LibraryRoot = LibraryRoot;
    }

    /// <summary>
    /// Represents the absolute root URI of the Gallery API.
    /// The URI normally ends with <c>/</c> so relative endpoint paths resolve beneath the selected regional root.
    /// </summary>
    public Uri BaseAddress { get; init; }

    /// <summary>
    /// Local LibManager root that receives downloaded models.
    /// </summary>
    public string LibraryRoot { get; init; }

    /// <summary>
    /// Indicates whether this instance has the exact approved plain-HTTP Gallery configuration, not whether HTTP is generally allowed.
    /// </summary>
    public bool UsesApprovedChinaHttpTransport =>
        BaseAddress.Scheme == Uri.UriSchemeHttp &&
        BaseAddress.Host.Equals(ApprovedChinaHttpGalleryHost, StringComparison.OrdinalIgnoreCase) &&
        BaseAddress.Port == ApprovedChinaHttpGalleryPort &&
        BaseAddress.AbsolutePath == "/" &&
        string.IsNullOrEmpty(BaseAddress.UserInfo) &&
        string.IsNullOrEmpty(BaseAddress.Query) &&
        string.IsNullOrEmpty(BaseAddress.Fragment);

    /// <summary>
    /// Indicates whether this is the exact approved Global Gallery V1 endpoint on the Hong Kong test server.
    /// </summary>
    public bool UsesApprovedHongKongHttpTransport =>
        BaseAddress.Scheme == Uri.UriSchemeHttp &&
        BaseAddress.Host == "203.0.113.20" &&
        BaseAddress.Port == ApprovedChinaHttpGalleryPort &&
        BaseAddress.AbsolutePath == "/" &&
        string.IsNullOrEmpty(BaseAddress.UserInfo) &&
        string.IsNullOrEmpty(BaseAddress.Query) &&
        string.IsNullOrEmpty(BaseAddress.Fragment);

    /// <summary>
    /// Indicates whether this instance targets a Global Gallery V1 API rather than the migrated China Gallery V3 API.
    /// The China endpoint's historical HTTP exception is a transport accommodation only and never implies HK.
    /// </summary>
    public bool UsesHongKongApi =>
        UsesApprovedHongKongHttpTransport ||
        (BaseAddress.Scheme == Uri.UriSchemeHttps &&
            BaseAddress.Host.Equals("global-gallery.example", StringComparison.OrdinalIgnoreCase) &&
            BaseAddress.IsDefaultPort &&
            BaseAddress.AbsolutePath.TrimEnd('/') == "/gallery");

    /// <summary>
    /// Indicates whether the configured transport can be used by this desktop client without accepting plain HTTP globally.
    /// </summary>
    public bool IsTransportAllowed =>
        BaseAddress.Scheme == Uri.UriSchemeHttps ||
        UsesApprovedChinaHttpTransport ||
        UsesApprovedHongKongHttpTransport;

    /// <summary>
    /// Determines whether an absolute request URI is owned by this Gallery endpoint and allowed to receive credentials.
    /// Exact configuration origin matching prevents credentials leaking to another host after redirects.
    /// </summary>
    public bool CanSendAuthorizationTo(Uri requestUri)
    {
        ArgumentNullException.ThrowIfNull(requestUri);

        // Appending a slash keeps a prefix such as "/gallery" from also matching
        // "/gallery-other/...", so credentials stay under the configured root.
        var basePath = BaseAddress.AbsolutePath.EndsWith('/')
            ? BaseAddress.AbsolutePath
            : BaseAddress.AbsolutePath + "/";

        // Scheme, host and port must all equal the configured origin, so a redirect to another
        // origin or to HTTPS from HTTP never receives the authorization header.
        return IsTransportAllowed &&
            requestUri.IsAbsoluteUri &&
            requestUri.Scheme.Equals(BaseAddress.Scheme, StringComparison.OrdinalIgnoreCase) &&
            requestUri.Host.Equals(BaseAddress.Host, StringComparison.OrdinalIgnoreCase) &&
            requestUri.Port == BaseAddress.Port &&
            requestUri.AbsolutePath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates the resolver-backed default using the persisted startup account route.
    /// Login-time switches must take effect from the next desktop session, so this static convenience never
    /// reads process-wide mutable account state.
    /// </summary>
    /// <param name="libraryRoot">Local LibManager root that receives downloaded models.</param>
    public static DesktopGalleryOptions CreateDefault(string libraryRoot)
    {
        // The region comes from the persisted startup route, passing null, so a region changed
        // during login applies only from the next session.
        var resolver = new DesktopGalleryOptionsResolver();
        return resolver.Resolve(
            DesktopAccountRegionPolicy.ResolveInitialRegion(null),
            libraryRoot);
    }

    /// <summary>
    /// Deconstructs the configuration into its API root and local library root.
    /// </summary>
    public void Deconstruct(out Uri BaseAddress, out string LibraryRoot)
    {
        // Keeps positional deconstruction available even though the record declares its members
        // explicitly.
        BaseAddress = this.BaseAddress;
        LibraryRoot = this.LibraryRoot;
    }
}
