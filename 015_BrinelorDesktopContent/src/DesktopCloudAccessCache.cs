/*
 * Defines two records: a cached value with its storage time and freshness flag, and the parameters
 * that together identify one page of a gallery query.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Content;

public sealed record DesktopCloudCacheValue<T>(
    T Value,
    DateTimeOffset StoredAtUtc,
    bool IsFresh
);

public sealed record DesktopGalleryCacheQuery(
    DesktopAccountRegion Region,
    string? UserId,
    DesktopGalleryCategoryKind CategoryKind,
    int? CategoryId,
    string SearchText,
    int PageIndex,
    int PageSize,
    string LanguageCode = "zh-CN"
);
