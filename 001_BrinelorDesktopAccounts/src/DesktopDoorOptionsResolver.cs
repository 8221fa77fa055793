/*
 * Builds the sign-in endpoint options for a region from environment variables, then assembly build
 * metadata, then built-in defaults. Resolve rejects regions the distribution policy disallows,
 * picks the region's variable names, metadata prefix and default URL, and looks each setting up
 * through FirstValue and GetBuildValue. Public distributions ignore any base URL taken from the
 * environment.
 */
using System.Reflection;

namespace Brinelor.Desktop.Accounts;

public sealed class DesktopDoorOptionsResolver : IDesktopDoorOptionsResolver
{
    private const string ChinaDoorBaseUrl = "https://auth-cn.example/auth-service/";
    private const string GlobalDoorBaseUrl = "https://auth-global.example/";
    private const string V3DebugClientId = "YOUR_CLIENT_ID";
    private const string V3DebugRedirectUri = "http://203.0.113.10:8000/login";
    /// <summary>
    /// Read once per process from the executing assembly's metadata attributes whose keys start
    /// with "DesktopAccount."; null values become empty strings. A duplicate key makes ToDictionary
    /// throw during type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BuildConfiguration = Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Where(attribute => attribute.Key.StartsWith("DesktopAccount.", StringComparison.Ordinal))
        .ToDictionary(static attribute => attribute.Key, static attribute => attribute.Value ?? string.Empty, StringComparer.Ordinal);

    public DesktopDoorOptions Resolve(DesktopAccountRegion region)
    {
        if (!DesktopAccountRegionPolicy.IsAllowed(region))
        {
            throw new NotSupportedException("The account region is not supported by this distribution.");
        }

        var regionName = region == DesktopAccountRegion.China ? "CN" : "GLOBAL";
        var productName = region == DesktopAccountRegion.China ? "GARREVIK" : "BRINELOR";
        var buildConfigurationKeyPrefix = region == DesktopAccountRegion.China ? "DesktopAccount.China" : "DesktopAccount.Global";
        var defaultBaseUrl = region == DesktopAccountRegion.China ? ChinaDoorBaseUrl : GlobalDoorBaseUrl;
        // Public builds always use the built-in URL; other builds let the region-specific variable
        // win over the shared one.
        var baseUrlValue = DesktopDistributionPolicy.IsPublic
            ? defaultBaseUrl
            : FirstValue($"BRINELOR_DESKTOP_{regionName}_DOOR_BASE_URL", "BRINELOR_DESKTOP_DOOR_BASE_URL") ?? defaultBaseUrl;
        // An override that is not an absolute URI yields a null base URL rather than the default.
        Uri? baseUrl = Uri.TryCreate(baseUrlValue, UriKind.Absolute, out var parsedBaseUrl) ? parsedBaseUrl : null;
        // Each setting tries the region-specific variable, then the shared one, then the
        // product-named one; client id, secret and redirect URI then fall back to build metadata
        // before their defaults. E.g. for China, BRINELOR_DESKTOP_CN_DOOR_CLIENT_ID is tried
        // before GARREVIK_CLIENT_ID, then DesktopAccount.China.ClientId.
        return new DesktopDoorOptions(
            region,
            baseUrl,
            FirstValue(
                $"BRINELOR_DESKTOP_{regionName}_DOOR_CLIENT_ID",
                "BRINELOR_DESKTOP_DOOR_CLIENT_ID",
                $"{productName}_CLIENT_ID") ?? GetBuildValue($"{buildConfigurationKeyPrefix}.ClientId") ?? V3DebugClientId,
            FirstValue(
                $"BRINELOR_DESKTOP_{regionName}_DOOR_CLIENT_SECRET",
                "BRINELOR_DESKTOP_DOOR_CLIENT_SECRET",
                $"{productName}_CLIENT_SECRET") ?? GetBuildValue($"{buildConfigurationKeyPrefix}.ClientSecret") ?? string.Empty,
            FirstValue(
                $"BRINELOR_DESKTOP_{regionName}_DOOR_REDIRECT_URI",
                "BRINELOR_DESKTOP_DOOR_REDIRECT_URI",
                $"{productName}_LOGIN_REDIRECT_URI") ?? GetBuildValue($"{buildConfigurationKeyPrefix}.RedirectUri") ?? V3DebugRedirectUri,
            FirstValue($"BRINELOR_DESKTOP_{regionName}_DOOR_APPLICATION", "BRINELOR_DESKTOP_DOOR_APPLICATION") ?? "brinelor",
            FirstValue($"BRINELOR_DESKTOP_{regionName}_DOOR_ORGANIZATION", "BRINELOR_DESKTOP_DOOR_ORGANIZATION")
            ?? "organization_brinelor");
    }

    /// <summary>
    /// Returns the first variable holding non-whitespace text, trimmed; blank values count as
    /// unset, and null means none matched.
    /// </summary>
    private static string? FirstValue(params string[] names)
    {
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a trimmed metadata value, or null when the key is absent or blank, so callers can
    /// chain ?? fallbacks.
    /// </summary>
    private static string? GetBuildValue(string key)
    {
        if (!BuildConfiguration.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }
}
