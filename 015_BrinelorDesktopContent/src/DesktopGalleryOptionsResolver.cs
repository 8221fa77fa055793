using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

/// <summary>
/// Resolves immutable API endpoints and local storage for one account-region Gallery session.
/// </summary>
public sealed class DesktopGalleryOptionsResolver : IDesktopGalleryOptionsResolver
{
    private const string ChinaGalleryBaseUrl = "https://api.cn-gallery.example/gallery-service/";
    private const string GlobalGalleryBaseUrl = "https://global-gallery.example/gallery/";

    /// <summary>
    /// Builds an immutable Gallery configuration for the supplied account region.
    /// Environment overrides are development-only and deliberately absent from public distributions.
    /// </summary>
    /// <param name="region">Selected account backend and Gallery route.</param>
    /// <param name="libraryRoot">Absolute local LibManager root assigned to downloads.</param>
    /// <returns>Validated immutable <see cref="DesktopGalleryOptions"/>.</returns>
    /// <exception cref="NotSupportedException">Global public distribution requested an unavailable route.</exception>
    /// <exception cref="ArgumentException"><paramref name="libraryRoot"/> is empty or null.</exception>
    /// <exception cref="InvalidOperationException">The selected URI is not an absolute credential-safe HTTP(S) URI.</exception>
    public DesktopGalleryOptions Resolve(DesktopAccountRegion region, string libraryRoot)
    {
        // The region is checked before the library root, so an unsupported region reports
        // NotSupportedException even when the root is also invalid.
        if (!DesktopAccountRegionPolicy.IsAllowed(region))
        {
            throw new NotSupportedException("The account region is not supported by this distribution.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(libraryRoot);

        var regionName = region == DesktopAccountRegion.China ? "CN" : "GLOBAL";
        var defaultBase = region == DesktopAccountRegion.China ? ChinaGalleryBaseUrl : GlobalGalleryBaseUrl;
        // Public builds ignore environment overrides entirely; other builds prefer the
        // region-specific variable, then the shared one, then the built-in default.
        var configured = DesktopDistributionPolicy.IsPublic
            ? defaultBase
            : FirstValue(
                $"BRINELOR_DESKTOP_{regionName}_GALLERY_BASE_URL",
                "BRINELOR_DESKTOP_GALLERY_BASE_URL") ?? defaultBase;

        if (!Uri.TryCreate(configured.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress) ||
            baseAddress.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(baseAddress.UserInfo))
        {
            throw new InvalidOperationException($"{regionName} Gallery 必须是无用户信息的绝对 HTTP(S) 地址。");
        }

        // The library root is made absolute here so later file operations do not depend on the
        // current directory.
        var options = new DesktopGalleryOptions(
            baseAddress,
            Path.GetFullPath(libraryRoot));

        // Transport is checked after construction because the approved HTTP exceptions are defined
        // on the options type itself.
        if (!options.IsTransportAllowed)
        {
            throw new InvalidOperationException(
                $"{regionName} Gallery 传输地址不受允许；HTTP 仅兼容 V3 国内区及香港测试服固定端点。");
        }

        return options;
    }

    /// <summary>
    /// Returns the first named non-empty environment value that explicitly overrides Gallery endpoint configuration.
    /// </summary>
    private static string? FirstValue(params string[] names)
    {
        foreach (var name in names)
        {
            // Blank or whitespace-only values are skipped so an empty variable falls through to
            // the next name.
            var value = Environment.GetEnvironmentVariable(name);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
