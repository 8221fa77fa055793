/*
 * Reads learning resources for the current account region. LoadAsync queries the region's base
 * address with the machine name and language, then turns any absent list in the reply into an
 * empty one. ResolveBrowserUriAsync checks a link with TryGetApprovedUri and may swap it for the
 * target of one redirect. BaseAddress is worked out again on every call, so a region switch takes
 * effect on the next request.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

/// <summary>
/// The learning resources client of one account region: reads the region's academy snapshot for a
/// machine and language, and resolves resource links (one redirect, approved addresses only).
/// </summary>
public sealed partial class DesktopAcademyService(HttpClient client, Func<DesktopAccountRegion> accountRegion) : IDesktopAcademyService
{
    private const string ChinaAcademyBaseUrl = "https://academy.cn.example/";
    private const string GlobalAcademyBaseUrl = "https://academy.global.example/";
    /// <summary>
    /// Web defaults give camel-case, case-insensitive property names, and the converter reads enums
    /// written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    public async Task<DesktopAcademySnapshot> LoadAsync(string machineName, string language, CancellationToken cancellationToken = default)
    {
        // Both values are escaped, so a machine name "A 1" is sent as "A%201". The relative path
        // is appended because BaseAddress always ends in a slash.
        var uri = new Uri(BaseAddress(), $"api/academy?machine={Uri.EscapeDataString(machineName)}&lang={Uri.EscapeDataString(language)}");
        using var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        // A non-success status throws before the body is read; a null JSON body throws
        // InvalidDataException.
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<SnapshotDto>(Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Academy snapshot is empty.");
        return new DesktopAcademySnapshot(
            dto.BeginnerCourses ?? [],
            dto.DeviceVideos ?? [],
            dto.Manuals ?? [],
            (dto.StemLevels ?? []).Select(level => new DesktopStemLevel(level.LevelNumber, level.UsesLegacyFallback, level.Courses ?? [], language)).ToArray(),
            dto.Warnings ?? []);
    }

    /// <summary>Refuses an unapproved address; follows one redirect when it leads to an approved address.</summary>
    public async Task<Uri> ResolveBrowserUriAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!TryGetApprovedUri(url, out var uri))
            throw new InvalidDataException("The academy link is not an approved address.");
        // A HEAD request reads only the status and headers.
        using var request = new HttpRequestMessage(HttpMethod.Head, uri);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Statuses 301 through 308 count as redirects. A relative Location is resolved against the
        // checked address, and the target replaces it only when it is also approved, so at most
        // one hop is followed.
        return response.StatusCode is >= HttpStatusCode.MovedPermanently and <= HttpStatusCode.PermanentRedirect
            && TryGetApprovedUri(response.Headers.Location is { } location ? new Uri(uri, location).AbsoluteUri : null, out var target)
            ? target
            : uri;
    }

    /// <summary>
    /// Resolves the resource's own address through the same approval and single-redirect rule.
    /// </summary>
    public Task<Uri> GetResourceUriAsync(DesktopAcademyResource resource, string language, CancellationToken cancellationToken = default) =>
        ResolveBrowserUriAsync(resource.Url, cancellationToken);

    /// <summary>Public builds use the region's address; others may override it as the gallery does.</summary>
    private Uri BaseAddress()
    {
        var region = accountRegion();
        var regionName = region == DesktopAccountRegion.China ? "CN" : "GLOBAL";
        var configured = region == DesktopAccountRegion.China ? ChinaAcademyBaseUrl : GlobalAcademyBaseUrl;
        // Builds that are not public read the region-specific environment variable first, then the
        // general one. The first value that is not blank wins after trimming; otherwise the
        // built-in address is kept.
        if (!DesktopDistributionPolicy.IsPublic)
            configured = new[] { $"BRINELOR_DESKTOP_{regionName}_ACADEMY_BASE_URL", "BRINELOR_DESKTOP_ACADEMY_BASE_URL" }
                .Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? configured;
        // All trailing slashes collapse to one, so a value ending in "//" ends in a single "/",
        // and relative paths append instead of replacing the last segment.
        return new Uri(configured.TrimEnd('/') + "/", UriKind.Absolute);
    }

    private sealed record StemLevelDto(int LevelNumber, bool UsesLegacyFallback, IReadOnlyList<DesktopAcademyResource>? Courses);

    private sealed record SnapshotDto(
        IReadOnlyList<DesktopAcademyResource>? BeginnerCourses,
        IReadOnlyList<DesktopAcademyResource>? DeviceVideos,
        IReadOnlyList<DesktopAcademyResource>? Manuals,
        IReadOnlyList<StemLevelDto>? StemLevels,
        IReadOnlyList<string>? Warnings);
}
