/*
 * Tests how the design-template catalog is built from its providers: the built-in one, and the
 * online one that reads categories from the modeling service over HTTP with a file cache behind
 * it. StubHandler answers every request through a delegate and records its URI, so each test
 * decides the HTTP reply, including a thrown exception or a 500. DesignTemplateCatalogService
 * merges the providers' snapshots; the refresh test checks that a failing provider comes back as a
 * diagnostic while the applied catalog stays the same object.
 */
using System.Net;
using System.Text;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Content.DesignTemplates.Online;
using Brinelor.Desktop.Content.Modeling;
using PriraFen.Modeling.Cache;
using PriraFen.Modeling.Contracts;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.Tests;

public sealed class TemplateCatalogTests : IDisposable
{
    /// <summary>
    /// The online test expects a single template from this data, so only the NameTag entry of
    /// TextEngrave comes through, while NotListed and the whole Unlisted category are dropped.
    /// </summary>
    private const string CatalogJson = """
        [
          { "name": "TextEngrave", "templates": [
              { "id": "t-1", "index": 1, "name": "NameTag", "text": "Name tag", "validFonts": ["Sans", "Serif"] },
              { "id": "t-2", "index": 2, "name": "NotListed", "text": "Hidden" } ] },
          { "name": "Unlisted", "templates": [ { "id": "t-3", "name": "Other" } ] }
        ]
        """;

    private readonly string _root = Path.Combine(Path.GetTempPath(), "content-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public async Task BuiltInCatalogListsItsTemplates()
    {
        var provider = new BuiltInLocalTemplateProvider();
        var snapshot = await provider.GetCatalogAsync(new DesignTemplateCatalogRequest("zh-CN"));
        var ids = snapshot.Templates.Select(template => template.Id).ToArray();

        Assert.Contains(BuiltInLocalTemplateProvider.DoorSignId, ids);
        // ids[^4..] takes the last four ids, so the order at the end of the built-in catalog is
        // fixed by this check.
        Assert.Equal(
            [BuiltInLocalTemplateProvider.QrStandId, "engineering-parts.bearing-housing", BuiltInLocalTemplateProvider.BushingId, BuiltInLocalTemplateProvider.SplitCollarId],
            ids[^4..]);
        var catalog = new DesignTemplateCatalogService(provider);
        // The catalog was requested as zh-CN, so the name checked is the localized one.
        Assert.Equal("门牌与房间标识", catalog.GetRequired(BuiltInLocalTemplateProvider.DoorSignId).Name);
    }

    [Fact]
    public async Task OnlineProviderMapsTheServedCatalog()
    {
        var handler = new StubHandler(_ => Json(CatalogJson));
        var snapshot = await OnlineProvider(handler).GetCatalogAsync(new DesignTemplateCatalogRequest("en-US"));

        var template = Assert.Single(snapshot.Templates);
        Assert.Equal("v3-online.nametag", template.Id);
        Assert.Equal(TemplateSourceKind.Online, template.Source);
        Assert.Equal("TextEngrave", template.OnlineExecution!.ExecutionFamily);
        Assert.Equal(OnlineTemplateAvailability.Available, template.OnlineExecution.Availability);
        // The served validFonts become a "font" parameter whose allowed values keep the served
        // order.
        Assert.Contains(template.Parameters, parameter => parameter.Id == "font" && parameter.AllowedValues!.SequenceEqual(["Sans", "Serif"]));
        // Single also shows the provider made exactly one request.
        Assert.Equal("/modeling-service/api/v2/modeling/templates", handler.Requests.Single().AbsolutePath);
    }

    [Fact]
    public async Task OnlineProviderFallsBackToAStaleCacheWhenOffline()
    {
        var cache = new ModelingCatalogCacheStore(Path.Combine(_root, "catalog"));
        var categories = System.Text.Json.JsonSerializer.Deserialize<List<ModelingCategoryContract>>(CatalogJson)!;
        // The cache is seeded with an entry dated two days back; since the handler then throws on
        // every request, that entry is the only source left, and its template must be marked
        // CachedStale.
        await cache.WriteAsync(new ModelingCatalogCacheKey("china", "en-US", "desktop", 1),
            new ModelingCatalogCacheEnvelope(1, DateTimeOffset.UtcNow.AddDays(-2), null, null, new string('a', 64), categories));
        var provider = OnlineProvider(new StubHandler(_ => throw new HttpRequestException("offline")), cache);

        var snapshot = await provider.GetCatalogAsync(new DesignTemplateCatalogRequest("en-US"));

        Assert.Equal(OnlineTemplateAvailability.CachedStale, Assert.Single(snapshot.Templates).OnlineExecution!.Availability);
    }

    [Fact]
    public async Task RefreshTurnsAFailingProviderIntoAnErrorSnapshotAndKeepsTheCatalog()
    {
        // A 500 reply makes the online provider fail; it is the second provider given to the
        // service, so its snapshot is snapshots[1], and the diagnostic names the exception type.
        var online = OnlineProvider(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError)));
        var catalog = new DesignTemplateCatalogService(new BuiltInLocalTemplateProvider(), online);
        var before = catalog.GetTemplates();

        var snapshots = await catalog.RefreshProvidersAsync(new DesignTemplateCatalogRequest("en-US"));

        Assert.Equal(["provider-error:HttpRequestException"], snapshots[1].Diagnostics);
        // Assert.Same requires the very same catalog instance back after applying a set with a
        // failed provider, not a rebuilt copy.
        Assert.Same(before, catalog.ApplyProviderSnapshots(snapshots));
    }

    /// <summary>
    /// The region delegate always returns China, and without a given cache each provider uses a
    /// folder under this test's root.
    /// </summary>
    private V3OnlineTemplateProvider OnlineProvider(StubHandler handler, ModelingCatalogCacheStore? cache = null) =>
        new(new DesktopModelingRegionClients(new HttpClient(handler)),
            cache ?? new ModelingCatalogCacheStore(Path.Combine(_root, "catalog")),
            () => DesktopModelingRegion.China);

    private static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }
}
