using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace Brinelor.CloudStandIn.Tests;

/// <summary>
/// The stand-in started in-process over HTTPS on a free port, with one account (user-7), a client
/// that trusts the stand-in's own certificate and that account's access token.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Compared byte for byte with whatever certificate the server presents in CreateClient's
    /// callback.
    /// </summary>
    private readonly X509Certificate2 _certificate;

    private StandIn(WebApplication app, string data, X509Certificate2 certificate)
    {
        App = app;
        Data = data;
        _certificate = certificate;
        Http = CreateClient();
    }

    public WebApplication App { get; }
    public string Data { get; }
    public HttpClient Http { get; }
    public string Token { get; private set; } = string.Empty;
    /// <summary>
    /// Single() throws unless exactly one address is listed; the trailing slash makes relative
    /// paths such as api/v1/login resolve beneath it.
    /// </summary>
    public Uri Root => new(App.Urls.Single() + "/");

    /// <summary>Starts the stand-in over a data folder that <paramref name="seed"/> fills first.</summary>
    public static async Task<StandIn> StartAsync(Action<string> seed, params string[] settings)
    {
        // The "N" format gives 32 hex digits without hyphens, so each start gets its own folder.
        var data = Path.Combine(Path.GetTempPath(), "brinelor-standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        // Seeding runs before CloudStandInApp.Create, so the files are already there when the app
        // starts.
        seed(data);
        var app = CloudStandInApp.Create([
            $"--DataDirectory={data}", $"--UpdateFeed:DataDirectory={data}/update", "--Urls=https://127.0.0.1:0",
            "--Door:ClientId=desktop-test", "--Door:ClientSecret=test-secret",
            "--Door:Users:0:Email=maker@example.com", "--Door:Users:0:Password=maker-password", "--Door:Users:0:Id=user-7", .. settings]);
        await app.StartAsync();
        // Loaded only after app.StartAsync, and before the constructor builds Http with it.
        var certificate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(data, "tls", "trust", "stand-in-tls.pem"));
        var standIn = new StandIn(app, data, certificate);
        var http = standIn.Http;
        // Sign in as part 001 does: a code from the login call, exchanged for tokens.
        var login = await http.PostAsJsonAsync(new Uri(standIn.Root, "api/v1/login?clientId=desktop-test&responseType=code&redirectUri=http%3A%2F%2Flocalhost%2Flogin"),
            new { application = "brinelor", organization = "organization_brinelor", username = "maker@example.com", password = "maker-password" });
        // The login reply carries the authorization code in its "data" property.
        var code = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetString();
        var tokens = await http.PostAsJsonAsync(new Uri(standIn.Root, "api/v1/login/oauth/token"), new Dictionary<string, string?>
        {
            ["grant_type"] = "authorization_code", ["client_id"] = "desktop-test", ["client_secret"] = "test-secret",
            ["code"] = code, ["redirect_uri"] = "http://localhost/login"
        });
        standIn.Token = (await tokens.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
        return standIn;
    }

    /// <summary>A client that trusts the stand-in's own certificate only.</summary>
    public HttpClient CreateClient() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.RawData.SequenceEqual(_certificate.RawData) == true
    });

    /// <summary>
    /// Creates the parent folders first, so seed callbacks can write nested paths in one call.
    /// </summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // Deleted last, after the app has been stopped and disposed.
        Directory.Delete(Data, recursive: true);
    }
}
