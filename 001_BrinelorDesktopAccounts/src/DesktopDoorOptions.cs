/*
 * Decides which account regions may be used and describes a sign-in server configuration for one
 * region, including whether its base address is an allowed transport and whether the client
 * settings are complete. CreateForRegion hands construction to a resolver. The computed properties
 * chain: IsTransportAllowed feeds IsConfigured, and StatusMessage repeats the same checks in order
 * to name the first one that fails.
 */
namespace Brinelor.Desktop.Accounts;

using System.Globalization;

public static class DesktopAccountRegionPolicy
{
    /// <summary>
    /// Returns Global on every call.
    /// </summary>
    public static DesktopAccountRegion ResolveInitialRegion(CultureInfo? culture = null)
    {
        _ = culture;
        return DesktopAccountRegion.Global;
    }

    /// <summary>
    /// Enum.IsDefined rejects undeclared numeric values; in public distributions only the region
    /// returned by ResolveInitialRegion is allowed, otherwise any defined region is.
    /// </summary>
    public static bool IsAllowed(DesktopAccountRegion region) =>
        Enum.IsDefined(region)
        && (!DesktopDistributionPolicy.IsPublic || region == ResolveInitialRegion());
}

public sealed record DesktopDoorOptions(
    DesktopAccountRegion Region,
    Uri? BaseAddress,
    string ClientId,
    string ClientSecret,
    string RedirectUri,
    string ApplicationName,
    string Organization)
{
    /// <summary>
    /// The single host and port accepted for plain HTTP in the China region.
    /// </summary>
    private const string ApprovedChinaHttpDoorHost = "203.0.113.10";
    private const int ApprovedChinaHttpDoorPort = 8002;

    public string RegionName => Region == DesktopAccountRegion.China ? "国内区" : "海外区";
    /// <summary>
    /// HTTP is accepted only on an exact match: China region, http scheme, this port and host
    /// (case-insensitive), root path, and no user info, query or fragment. The same host with path
    /// "/api" is rejected.
    /// </summary>
    public bool UsesApprovedChinaHttpTransport =>
        Region == DesktopAccountRegion.China
        && BaseAddress is { Scheme: "http", Port: ApprovedChinaHttpDoorPort } expected
        && expected.Host.Equals(ApprovedChinaHttpDoorHost, StringComparison.OrdinalIgnoreCase)
        && expected.AbsolutePath == "/"
        && string.IsNullOrEmpty(expected.UserInfo)
        && string.IsNullOrEmpty(expected.Query)
        && string.IsNullOrEmpty(expected.Fragment);

    /// <summary>
    /// The same exact-match check for the Global region against a second fixed host, using the same
    /// port constant.
    /// </summary>
    public bool UsesApprovedHongKongHttpTransport =>
        Region == DesktopAccountRegion.Global
        && BaseAddress is { Scheme: "http", Port: ApprovedChinaHttpDoorPort } expected
        && expected.Host == "203.0.113.20"
        && expected.AbsolutePath == "/"
        && string.IsNullOrEmpty(expected.UserInfo)
        && string.IsNullOrEmpty(expected.Query)
        && string.IsNullOrEmpty(expected.Fragment);

    /// <summary>
    /// Any https address passes whatever its host, plain HTTP passes only through the two exact
    /// matches, and a null address never passes.
    /// </summary>
    public bool IsTransportAllowed =>
        BaseAddress is not null &&
        (BaseAddress.Scheme == Uri.UriSchemeHttps ||
         UsesApprovedChinaHttpTransport ||
         UsesApprovedHongKongHttpTransport);

    /// <summary>
    /// The redirect URI must parse as an absolute URI, and any blank string fails the check.
    /// </summary>
    public bool IsConfigured =>
        IsTransportAllowed &&
        !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret) &&
        Uri.TryCreate(RedirectUri, UriKind.Absolute, out _) &&
        !string.IsNullOrWhiteSpace(ApplicationName) && !string.IsNullOrWhiteSpace(Organization);

    /// <summary>
    /// The checks run in order, so the message names the first failing condition. With an ftp
    /// address and an empty ClientId, it reports the transport rather than the client settings.
    /// </summary>
    public string StatusMessage =>
        BaseAddress is null
            ? RegionName + " Door 地址未配置"
            : !IsTransportAllowed
                ? RegionName + " Door 传输地址不受允许；HTTP 仅兼容 V3 国内区及香港测试服固定端点"
                : string.IsNullOrWhiteSpace(ClientId)
                  || string.IsNullOrWhiteSpace(ClientSecret)
                  || !Uri.TryCreate(RedirectUri, UriKind.Absolute, out _)
                  || string.IsNullOrWhiteSpace(ApplicationName)
                  || string.IsNullOrWhiteSpace(Organization)
                    ? RegionName + "客户端登录配置不完整"
                    : (UsesApprovedChinaHttpTransport || UsesApprovedHongKongHttpTransport)
                        ? RegionName + " V3 HTTP Door 已启用；账号和密码将通过无 TLS 链路传输，令牌使用系统用户凭据保护"
                        : RegionName + " HTTPS Door 登录已配置；令牌使用系统用户凭据保护";

    /// <summary>
    /// A new resolver is built for each call, and it chooses every option value.
    /// </summary>
    public static DesktopDoorOptions CreateForRegion(DesktopAccountRegion region)
        => new DesktopDoorOptionsResolver().Resolve(region);

    /// <summary>
    /// Uses ResolveInitialRegion, so the default options are always the Global region's.
    /// </summary>
    public static DesktopDoorOptions CreateDefault()
        => CreateForRegion(DesktopAccountRegionPolicy.ResolveInitialRegion());

}
