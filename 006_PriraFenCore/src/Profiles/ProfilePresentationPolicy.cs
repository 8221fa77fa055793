/*
 * Holds two helpers: one decides avatar cache invalidation and picks an image source by priority,
 * the other picks a positive display id from the server, the cache or a parsed account string.
 */
namespace PriraFen.Core.Profiles;

public static class ProfileAvatarCachePolicy
{
    /// <summary>
    /// Trimmed ordinal comparison: null against null keeps the cache, but null against an empty
    /// string invalidates it.
    /// </summary>
    public static bool ShouldInvalidate(string? previousAvatarUrl, string? currentAvatarUrl)
        => !string.Equals(
            previousAvatarUrl?.Trim(),
            currentAvatarUrl?.Trim(),
            StringComparison.Ordinal);

    /// <summary>
    /// Priority is the local path, then the remote URL, then the fallback, each trimmed; a blank
    /// fallback becomes the built-in name.
    /// </summary>
    public static string ResolveDisplaySource(
        string? localAvatarPath,
        string? remoteAvatarUrl,
        string fallbackResource = "customer.png")
    {
        if (!string.IsNullOrWhiteSpace(localAvatarPath))
            return localAvatarPath.Trim();

        if (!string.IsNullOrWhiteSpace(remoteAvatarUrl))
            return remoteAvatarUrl.Trim();

        return string.IsNullOrWhiteSpace(fallbackResource)
            ? "customer.png"
            : fallbackResource.Trim();
    }
}

public static class UserProfileDisplayIdPolicy
{
    public static int? Resolve(int? serverDisplayId, int? cachedDisplayId, string? cachedAccount)
    {
        if (serverDisplayId is > 0)
            return serverDisplayId;

        if (cachedDisplayId is > 0)
            return cachedDisplayId;

        // A leading ID prefix is dropped case-insensitively, so "id42" gives 42; zero, negative or
        // unparseable values give null.
        var normalized = cachedAccount?.Trim() ?? string.Empty;
        if (normalized.StartsWith("ID", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[2..];

        return int.TryParse(normalized, out var parsed) && parsed > 0
            ? parsed
            : null;
    }
}
