/*
 * Rebuilds the CadQuery part of a CAD document on a remote build service. RebuildAsync validates
 * the source and the new parameter values. CreateRequest serializes the code, parameters and
 * runtime into JSON, and BuildAsync fetches or submits that body under a path named by its hash,
 * polling until a receipt arrives. The decoded STL is then applied to the baseline. The injected
 * HttpClient needs a base address, because the builds path is relative.
 */
using TorviNia.App.Ai;
using TorviNia.Core.Models;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.App.Ai;

public sealed class CadQueryBuildClient
{
    readonly HttpClient _http;

    public CadQueryBuildClient(HttpClient http) => _http = http;

    public async Task<CadDocument> RebuildAsync(CadDocument baseline, IReadOnlyList<CadQueryParameter> parameters, CancellationToken token = default)
    {
        var source = baseline.CadQuery ?? throw new InvalidDataException("没有 CadQuery 源工程。");
        // The stored source is checked against the baseline first. Then a copy made with the new
        // parameters is checked for its inputs, so the baseline's own parameters are left
        // untouched.
        source.Validate(baseline); (source with { Parameters = parameters }).ValidateInputs();
        var request = CreateRequest(source.Code, parameters, source.Runtime);
        var stl = await BuildAsync(request, token).ConfigureAwait(false);
        return CadQuerySource.ApplyBuild(baseline, source.Code, parameters, stl, baseline.GetRequiredObject(source.OutputId).Name);
    }

    public static byte[] CreateRequest(string code, IReadOnlyList<CadQueryParameter> parameters, string runtime = "cadquery-2.8.0-occt-7.9.3.1.1")
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            code,
            parameters = parameters.OrderBy(p => p.Id, StringComparer.Ordinal).ToDictionary(p => p.Id, p => p.Value),
            runtime
        });

    public async Task<byte[]> BuildAsync(byte[] request, CancellationToken token = default)
    {
        // The hash of the exact request bytes names the build, so an identical request finds an
        // existing result through GET before anything is posted.
        var hash = CadQuerySource.Hash(request);
        var path = "builds/" + hash;
        // One linked source limits the GET, any POST, every poll and the body read to 150 seconds
        // in total, while still honouring the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(150));
        var response = await _http.GetAsync(path, deadline.Token).ConfigureAwait(false);
        // A 404 means no build exists under this hash yet, so the same bytes are posted to the
        // same path.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            using var content = new ByteArrayContent(request);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            response = await _http.PostAsync(path, content, deadline.Token).ConfigureAwait(false);
        }
        try
        {
            for (;;)
            {
                // A 202 means the build is still in progress. The response is disposed and the
                // path is polled again every 500 ms until another status arrives or the deadline
                // fires.
                while (response.StatusCode == HttpStatusCode.Accepted)
                {
                    response.Dispose(); await Task.Delay(500, deadline.Token).ConfigureAwait(false);
                    response = await _http.GetAsync(path, deadline.Token).ConfigureAwait(false);
                }
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                // The whole body is read before the size check, which rejects anything over
                // 16,777,216 bytes.
                if (text.Length > 16 * 1024 * 1024) throw new InvalidDataException("重建产物超过客户端预算。");
                using var doc = JsonDocument.Parse(text); var root = doc.RootElement;
                // The receipt must echo this request's hash and report zero modelRequests. A
                // missing property throws from GetProperty.
                if (root.GetProperty("requestHash").GetString() != hash || root.GetProperty("modelRequests").GetInt32() != 0) throw new InvalidDataException("重建回执身份不匹配。");
                return Convert.FromBase64String(root.GetProperty("stlBase64").GetString()!);
            }
        }
        finally { response.Dispose(); }
    }
}
