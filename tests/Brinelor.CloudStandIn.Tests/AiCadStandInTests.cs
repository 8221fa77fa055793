using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;

namespace Brinelor.CloudStandIn.Tests;

public sealed class AiCadStandInTests
{
    // Part 005's CAD gateway reads the quota and the design library (searched, hidden apart), opens
    // a design session that recovery then finds, and is refused a generation without quota.
    [Fact]
    public async Task CadGatewayReadsLibraryAndQuotaAndOpensADesignAgainstTheStandIn()
    {
        await using var standIn = await StandIn.StartAsync(data =>
        {
            var library = Path.Combine(data, "aicad", "users", "user-7", "library");
            StandIn.Write(Path.Combine(library, "a.json"), """{"title": "Phone stand", "updatedAt": "2026-01-02T00:00:00Z"}""");
            StandIn.Write(Path.Combine(library, "b.json"), """{"title": "Cable clip", "updatedAt": "2026-01-03T00:00:00Z"}""");
            // Its title contains "stand", so the stand search leaving it out shows that hidden
            // entries are kept apart from normal listings.
            StandIn.Write(Path.Combine(library, "c.json"), """{"title": "Old stand", "hidden": true, "updatedAt": "2026-01-01T00:00:00Z"}""");
        });
        using var http = standIn.CreateClient();
        http.BaseAddress = standIn.Root;
        var gateway = new CadUnifiedGateway(http, _ => Task.FromResult<string?>(standIn.Token));
        var anonymous = new CadUnifiedGateway(http, _ => Task.FromResult<string?>("not-a-token"));

        var quota = await gateway.QuotaAsync(default);
        var stands = await gateway.LibraryAsync(null, "stand", false, default);
        var hidden = await gateway.LibraryAsync(null, null, true, default);
        // Read before any session exists, so Active is null; the read after CreateSessionAsync
        // names the new session.
        var before = await gateway.ActiveDesignAsync(default);
        var session = await gateway.CreateSessionAsync(Guid.NewGuid(), default);
        var after = await gateway.ActiveDesignAsync(default);
        var refused = await Assert.ThrowsAsync<CadUnifiedException>(() =>
            gateway.SubmitTaskAsync(session.Id, Guid.NewGuid(), new CadUnifiedMessage("a hook", session.Version), default));
        var signedOut = await Assert.ThrowsAsync<CadUnifiedException>(() => anonymous.QuotaAsync(default));

        // No quota is seeded, so the allowance is zero, which is why the submit above is refused
        // with 402.
        Assert.Equal((0, false), (quota.Allowance, quota.IsUnlimited));
        Assert.Equal(["Phone stand"], stands.Items.Select(item => item.Title));
        Assert.Equal(["Old stand"], hidden.Items.Select(item => item.Title));
        Assert.Null(before.Active);
        Assert.Equal((session.Id, "open"), (after.Active.SessionId, after.Active.State));
        Assert.Equal(("DAILY_QUOTA_EXHAUSTED", 402), (refused.Code, refused.Status));
        Assert.Equal(("LOGIN_REQUIRED", 401), (signedOut.Code, signedOut.Status));
    }
}
