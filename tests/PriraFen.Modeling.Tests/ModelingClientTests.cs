/*
 * Exercises the modeling catalog client, the task client, the template mapper and the on-disk
 * catalog cache against a fake HttpMessageHandler that records every request. Policy builds the
 * network policy: a base URI, an allowed-host set containing only modeling.test, a plain-HTTP flag
 * and a JSON size cap. The tests check request URLs and headers, response parsing, conditional
 * requests and cache freshness. They also check that policy violations throw before anything
 * reaches the handler, which the recorded Requests list makes visible.
 */
using System.Net;
using System.Text;
using PriraFen.Modeling.Cache;
using PriraFen.Modeling.Catalog;
using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;

namespace PriraFen.Modeling.Tests;

public sealed class ModelingClientTests
{
    /// <summary>
    /// Holds two categories. Template t2 has no index, and s1 carries a source mesh with an image
    /// URL. The mapping assertion shows t2 is left out of the mapped result.
    /// </summary>
    private const string CatalogJson =
        """[{"name":"TextEngrave","templates":[{"id":"t1","name":"Keychain1","index":2},{"id":"t2","name":"Unlisted"}]},""" +
        """{"name":"ImageCurve","templates":[{"id":"s1","name":"Stamp","srcMeshes":[{"name":"m1","imageUrl":"https://x/m.png"}]}]}]""";

    /// <summary>
    /// Answers every request with the given function and appends it to Requests first. The tests
    /// can therefore count sends and inspect URLs and headers without a network.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(respond(request));
        }
    }

    /// <summary>
    /// Defaults to an HTTPS base under the allowed host, plain HTTP disallowed and a 4096-byte JSON
    /// cap. Tests override single arguments to hit each refusal.
    /// </summary>
    private static ModelingNetworkPolicy Policy(string baseUri = "https://modeling.test/svc/", bool allowHttpCatalog = false, int maximumJsonBytes = 4096) =>
        new(new Uri(baseUri), new HashSet<string> { "modeling.test" }, allowHttpCatalog, maximumJsonBytes);

    private static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Catalog_is_fetched_mapped_and_cached()
    {
        var handler = new Handler(_ =>
        {
            var response = Json(CatalogJson);
            response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v1\"");
            return response;
        });
        var client = new ModelingCatalogClient(new HttpClient(handler), Policy());

        // The surrounding spaces are trimmed, which the expected URL with lang=en-US shows.
        var catalog = await client.GetCatalogAsync(" en-US ");

        Assert.Equal("https://modeling.test/svc/api/v2/modeling/templates?lang=en-US", handler.Requests[0].RequestUri!.ToString());
        Assert.Equal("\"v1\"", catalog.ETag);
        // 64 characters is a SHA-256 digest (32 bytes) written as hex.
        Assert.Equal(64, catalog.ResponseSha256.Length);
        Assert.Equal("m1", catalog.Categories[1].Templates[0].SourceMeshes[0].Name);
        var mapped = V3ModelingTemplateMapper.MapCatalog(catalog.Categories);
        // t2 is missing from the mapped list, and DisplayOrder counts 0, 1 over the mapped items
        // rather than copying t1's index of 2.
        Assert.Equal([("t1", "TextEngrave", 0), ("s1", "Stamp", 1)],
            mapped.Select(item => (item.Template.Id, item.CanonicalType, item.DisplayOrder)));

        // A fresh directory per run keeps cache files from other runs out of the test. The finally
        // block removes it even when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "modeling-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new ModelingCatalogCacheStore(root);
            var key = new ModelingCatalogCacheKey("EU", "en US", "Pro", 1);
            // The envelope is stamped two hours in the past. A three-hour maximum age therefore
            // reads it as fresh, and a one-hour maximum age reads it as stale.
            await store.WriteAsync(key, new ModelingCatalogCacheEnvelope(1, DateTimeOffset.UtcNow.AddHours(-2),
                catalog.ETag, catalog.LastModified, catalog.ResponseSha256, catalog.Categories));
            // The file name is the lowercased key parts joined by dashes, with the space in "en
            // US" turned into an underscore: eu-en_us-pro-1.json.
            Assert.True(File.Exists(Path.Combine(root, "eu-en_us-pro-1.json")));
            var fresh = await store.ReadAsync(key, TimeSpan.FromHours(3));
            var stale = await store.ReadAsync(key, TimeSpan.FromHours(1));
            Assert.False(fresh!.IsStale);
            Assert.True(stale!.IsStale);
            Assert.Equal("Keychain1", fresh.Envelope.Categories[0].Templates[0].Name);
            // A key with a different schema version finds nothing and returns null instead of the
            // version-1 entry.
            Assert.Null(await store.ReadAsync(key with { SchemaVersion = 2 }, TimeSpan.FromHours(1)));
            // A ResponseSha256 that is not a hex digest is refused at write time with
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => store.WriteAsync(key,
                new ModelingCatalogCacheEnvelope(1, DateTimeOffset.UtcNow, null, null, "not-a-hash", [])));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Not_modified_catalog_echoes_the_validators()
    {
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.NotModified));
        var client = new ModelingCatalogClient(new HttpClient(handler), Policy());

        // An empty language falls back to en-US. The ETag passed in is sent as If-None-Match and
        // copied into the 304 result, whose category list is empty.
        var catalog = await client.GetCatalogAsync("", "\"v1\"");

        Assert.True(catalog.NotModified);
        Assert.Empty(catalog.Categories);
        Assert.Equal("\"v1\"", catalog.ETag);
        Assert.Equal("\"v1\"", handler.Requests[0].Headers.IfNoneMatch.Single().ToString());
        Assert.EndsWith("lang=en-US", handler.Requests[0].RequestUri!.Query);
    }

    [Fact]
    public async Task Task_is_submitted_then_polled()
    {
        var id = Guid.NewGuid().ToString();
        // POST creates the task and returns its id. Every other method gets the completed status
        // with one mesh URL.
        var handler = new Handler(request => request.Method == HttpMethod.Post
            ? Json($$"""{"id":"{{id}}"}""")
            : Json("""{"status":"COMPLETED","result":{"unit":"mm","meshUrls":["https://modeling.test/a.stl"]}}"""));
        var client = new ModelingTaskClient(new HttpClient(handler), Policy());
        // The 64-character string fills the digest slot. The opener returns the 3 bytes that the
        // declared length promises.
        var upload = new ModelingUploadPart("dir/photo.png", "image/png", 3,
            _ => ValueTask.FromResult<Stream>(new MemoryStream([1, 2, 3])), new string('a', 64));

        var created = await client.CreateAsync(new { name = "Stamp" }, [upload], "token");
        var snapshot = await client.GetAsync(created.Id, "token");

        Assert.Equal(id, created.Id);
        Assert.Equal("Bearer token", handler.Requests[0].Headers.Authorization!.ToString());
        // Polling builds the task URL by appending tasks/{id} under the base path's svc/ segment.
        Assert.Equal("https://modeling.test/svc/api/v2/modeling/tasks/" + id, handler.Requests[1].RequestUri!.ToString());
        Assert.Equal(ModelingStatus.Completed, snapshot.Status);
        Assert.Equal(["https://modeling.test/a.stl"], snapshot.Result!.MeshUrls);
    }

    /// <summary>
    /// Status names are matched without case ("executing"). An unrecognised name or a non-string
    /// value maps to Unknown instead of failing, and no result is read.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"executing"}""", ModelingStatus.Executing)]
    [InlineData("""{"status":"somethingNew"}""", ModelingStatus.Unknown)]
    [InlineData("""{"status":7}""", ModelingStatus.Unknown)]
    public async Task Poll_reads_status_names_and_unknowns(string json, ModelingStatus expected)
    {
        var client = new ModelingTaskClient(new HttpClient(new Handler(_ => Json(json))), Policy());

        var snapshot = await client.GetAsync(Guid.NewGuid().ToString(), null);

        Assert.Equal(expected, snapshot.Status);
        Assert.Null(snapshot.Result);
    }

    [Fact]
    public async Task Task_requests_are_refused_before_sending()
    {
        var handler = new Handler(_ => Json("{}"));
        var client = new ModelingTaskClient(new HttpClient(handler), Policy());
        // 21 MiB is over the size the client accepts. The opener throws, so the test fails if the
        // client opens the stream before checking the length.
        var big = new ModelingUploadPart("a.png", "image/png", 21L * 1024 * 1024,
            _ => throw new InvalidOperationException("must not open"), new string('a', 64));
        // The plain-HTTP flag is on here, yet task calls over http must still be refused.
        var plain = new ModelingTaskClient(new HttpClient(handler), Policy("http://modeling.test/svc/", allowHttpCatalog: true));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.CreateAsync(new { }, [big], null));
        // A task id containing a path segment like "../secret" is rejected as an
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetAsync("../secret", null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => plain.GetAsync(Guid.NewGuid().ToString(), null));
        // All three refusals happen before sending, so the shared handler saw no request.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// The first row sends because the flag allows http. The second row refuses plain http. The
    /// third refuses because other.test is not in the allowed-host set.
    /// </summary>
    [Theory]
    [InlineData("http://modeling.test/svc/", true, true)]
    [InlineData("http://modeling.test/svc/", false, false)]
    [InlineData("https://other.test/svc/", false, false)]
    public async Task Catalog_policy_allows_plain_http_only_when_set(string baseUri, bool allowHttp, bool sent)
    {
        var handler = new Handler(_ => Json("[]"));
        var client = new ModelingCatalogClient(new HttpClient(handler), Policy(baseUri, allowHttp));

        // The task is captured without awaiting, and then awaited through whichever branch the row
        // expects.
        var call = client.GetCatalogAsync("en-US");

        if (sent) await call;
        else await Assert.ThrowsAsync<InvalidOperationException>(() => call);
        Assert.Equal(sent ? 1 : 0, handler.Requests.Count);
    }

    [Fact]
    public async Task Oversized_catalog_body_is_rejected()
    {
        // Each item is 12 bytes plus a comma, so 1000 items give roughly 13 KB, far over the
        // 1024-byte cap.
        var body = "[" + string.Join(',', Enumerable.Repeat("""{"name":"x"}""", 1000)) + "]";
        var handler = new Handler(_ => Json(body));
        var client = new ModelingCatalogClient(new HttpClient(handler), Policy(maximumJsonBytes: 1024));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetCatalogAsync("en-US"));
    }
}
