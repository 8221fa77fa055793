/*
 * Records for a cached catalog: a key that becomes a lowercase file name, an envelope holding
 * categories with HTTP validators and a response hash, and a read result that flags staleness.
 */
using PriraFen.Modeling.Contracts;

namespace PriraFen.Modeling.Cache;

public sealed record ModelingCatalogCacheKey(
    string Region,
    string Language,
    string Edition,
    int SchemaVersion)
{
    public string ToFileName()
    {
        var raw = string.Join('-', [Region, Language, Edition, SchemaVersion]).ToLowerInvariant();
        // Any character other than an ASCII letter, digit or '-' becomes '_', so ("US", "en",
        // "Pro", 3) gives "us-en-pro-3.json".
        return string.Concat(raw.Select(character => char.IsAsciiLetterOrDigit(character) || character == '-'
            ? character
            : '_')) + ".json";
    }
}

public sealed record ModelingCatalogCacheEnvelope(
    int SchemaVersion,
    DateTimeOffset CollectedAt,
    string? ETag,
    DateTimeOffset? LastModified,
    string ResponseSha256,
    IReadOnlyList<ModelingCategoryContract> Categories);

public sealed record ModelingCatalogCacheReadResult(
    ModelingCatalogCacheEnvelope Envelope,
    bool IsStale);
