/*
 * Maps account regions to modeling region names and builds the network policy, catalog client and
 * task client for each region. The constructor creates all four clients once from two policies.
 * Callers then fetch a client by region name, which is trimmed and lowercased before matching.
 * Each lookup first fails if the distribution has online AI disabled.
 */
using Brinelor.Desktop.Accounts;
using PriraFen.Modeling.Http;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.Modeling;

public static class DesktopModelingRegion
{
    public const string China = "china";
    public const string Global = "global";

    public static string FromAccountRegion(DesktopAccountRegion region) => region switch
    {
        DesktopAccountRegion.China => China,
        DesktopAccountRegion.Global => Global,
        _ => throw new ArgumentOutOfRangeException(nameof(region))
    };
}

public sealed class DesktopModelingRegionClients
{
    /// <summary>
    /// Host names compare case-insensitively; this shared set is never modified, because a
    /// configured base host is added to a copy.
    /// </summary>
    private static readonly IReadOnlySet<string> ResourceHosts = new HashSet<string>(
        [
            "api.modeling-cn.example",
            "temp.modeling-cn.example",
            "modeling-global.example",
            "storage-cn.example",
            "storage-hk.example",
            "storage-accelerate.example"
        ],
        StringComparer.OrdinalIgnoreCase);
    private readonly ModelingCatalogClient _chinaCatalog;
    private readonly ModelingCatalogClient _globalCatalog;
    private readonly ModelingTaskClient _chinaTasks;
    private readonly ModelingTaskClient _globalTasks;

    /// <summary>
    /// One HttpClient serves both the catalog clients and the task clients.
    /// </summary>
    public DesktopModelingRegionClients(HttpClient httpClient)
        : this(httpClient, httpClient) { }

    public DesktopModelingRegionClients(HttpClient resourceClient, HttpClient taskClient)
    {
        ArgumentNullException.ThrowIfNull(resourceClient);
        ArgumentNullException.ThrowIfNull(taskClient);
        // Policies are resolved once here, so environment variable changes made after construction
        // are not seen.
        ChinaPolicy = Policy("CN", "https://api.modeling-cn.example/modeling-service/");
        GlobalPolicy = Policy("GLOBAL", "https://modeling-global.example/modeling-service/");
        _chinaCatalog = new ModelingCatalogClient(resourceClient, ChinaPolicy);
        _globalCatalog = new ModelingCatalogClient(resourceClient, GlobalPolicy);
        _chinaTasks = new ModelingTaskClient(taskClient, ChinaPolicy);
        _globalTasks = new ModelingTaskClient(taskClient, GlobalPolicy);
    }

    /// <summary>
    /// Other than public distributions, a region's modeling service address may be set with
    /// BRINELOR_DESKTOP_[CN|GLOBAL_]MODELING_BASE_URL, as the academy and sign-in addresses are;
    /// that host then also serves the task's resources.
    /// </summary>
    private static ModelingNetworkPolicy Policy(string regionName, string defaultBaseUrl)
    {
        // Public distributions ignore the environment; otherwise the region-specific variable is
        // tried before the shared one, and the first non-blank value, trimmed, wins.
        var configured = DesktopDistributionPolicy.IsPublic
            ? null
            : new[] { $"BRINELOR_DESKTOP_{regionName}_MODELING_BASE_URL", "BRINELOR_DESKTOP_MODELING_BASE_URL" }
                .Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        if (configured is null)
            return new ModelingNetworkPolicy(new Uri(defaultBaseUrl), ResourceHosts);
        var baseUri = new Uri(configured.TrimEnd('/') + "/", UriKind.Absolute);
        return new ModelingNetworkPolicy(
            baseUri,
            new HashSet<string>(ResourceHosts.Append(baseUri.Host), StringComparer.OrdinalIgnoreCase));
    }

    public ModelingNetworkPolicy ChinaPolicy { get; }
    public ModelingNetworkPolicy GlobalPolicy { get; }
    /// <summary>
    /// Exposes only the built-in hosts; a configured base host appears in that policy's set but not
    /// here.
    /// </summary>
    public IReadOnlySet<string> AllowedResourceHosts => ResourceHosts;

    public ModelingCatalogClient GetCatalogClient(string region)
    {
        EnsureOnlineModelingEnabled();
        // Because matching happens after Normalize, " Global " and "GLOBAL" both select the global
        // clients; any other value throws.
        return Normalize(region) switch
        {
            DesktopModelingRegion.China => _chinaCatalog,
            DesktopModelingRegion.Global => _globalCatalog,
            _ => throw new InvalidOperationException("无法解析建模目录区域。")
        };
    }

    public ModelingTaskClient GetTaskClient(string region)
    {
        EnsureOnlineModelingEnabled();
        return Normalize(region) switch
        {
            DesktopModelingRegion.China => _chinaTasks,
            DesktopModelingRegion.Global => _globalTasks,
            _ => throw new InvalidOperationException("无法解析建模任务区域。")
        };
    }

    private static void EnsureOnlineModelingEnabled()
    {
        if (!DesktopDistributionPolicy.OnlineAiEnabled)
            throw new NotSupportedException("Online modeling is unavailable in this distribution.");
    }

    private static string Normalize(string region)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        return region.Trim().ToLowerInvariant();
    }
}
