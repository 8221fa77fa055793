/*
 * Both methods treat blank ids as absent.
 */
namespace PriraFen.Core.Gallery;

/// <summary>
/// Resolves the author of a model and whether the owner endpoint should be read.
/// </summary>
public static class ModelDetailReadPolicy
{
    public static string? ResolveAuthorId(string? creatorId, bool ownerEndpoint, string? requestUserId)
    {
        if (string.IsNullOrWhiteSpace(creatorId))
            return ownerEndpoint && !string.IsNullOrWhiteSpace(requestUserId) ? requestUserId : null;

        return creatorId;
    }

    public static bool UseOwnerEndpoint(string? listOwnerUserId, string? creatorId, string? currentUserId)
    {
        if (string.IsNullOrWhiteSpace(currentUserId)) return false;
        // The list owner takes precedence over the creator, and the chosen author must match the
        // current user ignoring case.
        var author = !string.IsNullOrWhiteSpace(listOwnerUserId) ? listOwnerUserId : creatorId;
        return !string.IsNullOrWhiteSpace(author) && string.Equals(author, currentUserId, StringComparison.OrdinalIgnoreCase);
    }
}
