using System.Security.Cryptography.X509Certificates;
using Brinelor.CloudStandIn;
using Brinelor.Desktop.Accounts;
using Microsoft.AspNetCore.Builder;

namespace Brinelor.CloudStandIn.Tests;

public sealed class DoorStandInTests
{
    // Part 001's own account service signs in, renews and signs out against the stand-in, reached
    // through the program's own door settings; the client trusts the stand-in's own certificate.
    [Fact]
    public async Task DesktopAccountServiceSignsInAndRenewsAgainstTheStandIn()
    {
        var data = Path.Combine(Path.GetTempPath(), "brinelor-standin-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the server pick a free port, which is read back from app.Urls. The
        // one-minute token lifetime makes the new session already due for renewal, so
        // EnsureFreshSessionAsync refreshes it.
        await using var app = CloudStandInApp.Create([
            $"--DataDirectory={data}", $"--UpdateFeed:DataDirectory={data}/update", "--Urls=https://127.0.0.1:0",
            "--Door:ClientId=desktop-test", "--Door:ClientSecret=test-secret", "--Door:AccessTokenMinutes=1",
            "--Door:Users:0:Email=maker@example.com", "--Door:Users:0:Password=maker-password", "--Door:Users:0:Id=user-7"]);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_BASE_URL", app.Urls.Single() + "/");
        Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_CLIENT_ID", "desktop-test");
        Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_CLIENT_SECRET", "test-secret");
        var certificate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(data, "tls", "trust", "stand-in-tls.pem"));
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.RawData.SequenceEqual(certificate.RawData) == true
        });
        var session = new DesktopAccountSession();
        var service = new DesktopDoorAccountService(http, new DesktopDoorOptionsResolver(), session);

        var refused = await service.SignInAsync(DesktopAccountRegion.Global, "maker@example.com", "wrong-password");
        var signedIn = await service.SignInAsync(DesktopAccountRegion.Global, "maker@example.com", "maker-password");
        var firstToken = session.GetAccessToken();
        var renewed = await service.EnsureFreshSessionAsync();

        Assert.Equal(new DesktopAccountOperationResult(false, DesktopAccountOperationCode.AuthenticationRejected, 401), refused);
        Assert.Equal(DesktopAccountOperationCode.SignedIn, signedIn.Code);
        Assert.Equal("user-7", session.GetUserId());
        // The 1.1-minute upper bound leaves room for the time between the token being issued and
        // this check.
        Assert.InRange(session.Snapshot.ExpiresAt!.Value, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(1.1));
        Assert.Equal(DesktopAccountOperationCode.SessionRefreshed, renewed.Code);
        Assert.NotEqual(firstToken, session.GetAccessToken());
        Assert.True(service.SignOut());
        Assert.Null(session.GetAccessToken());
        await app.StopAsync();
        Directory.Delete(data, recursive: true);
    }
}
