/*
 * Exercises the soap-dish resolver. Each preset must evaluate valid, build its characteristic
 * member, keep the Default90 flag and come back from the cache as the same instance. Other tests
 * check that the derived margin and slope follow a width and angle change, and that a retaining
 * sill and too many slots are reported with fixes. They also check that an outlet ending at the
 * straight's end leaves every wall with pieces, and that the collecting tray's recommended level
 * lies below Zs.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class SoapDishResolverTests
{
    [Theory]
    [InlineData("F13-A", "body")]
    [InlineData("F13-B", "soapSupport")]
    [InlineData("F13-C", "waterTray")]
    public void PresetBuildsItsMembersWithinTheEnvelope(string preset, string role)
    {
        var model = SoapDishParameterResolver.EvaluateCached(SoapDishTemplateDefinition.CreatePreset(preset));

        Assert.True(model.IsValid);
        Assert.Contains(role, model.Members);
        Assert.NotEmpty(model.MemberParts(role));
        Assert.True(model.Default90);
        // TryCached gets a freshly created preset dictionary, so Assert.Same only holds if the
        // cache matches values by content rather than by dictionary instance.
        Assert.Same(model, SoapDishParameterResolver.TryCached(SoapDishTemplateDefinition.CreatePreset(preset)));
    }

    [Fact]
    public void SyncDerivedKeepsMarginsAndSlopeInStep()
    {
        var values = SoapDishTemplateDefinition.CreatePreset("F13-A");
        values["W"] = new TemplateNumberValue(90);
        values["dr.a"] = new TemplateNumberValue(5);

        var synced = SoapDishParameterResolver.SyncDerived(values);

        Assert.Equal(7.6, SoapDishParameterResolver.N(synced, "ex"), 6);
        // The expected drop is 51.2 × tan 5°, about 4.48, with the angle converted from degrees to
        // radians.
        Assert.Equal(51.2 * Math.Tan(5 * Math.PI / 180), SoapDishParameterResolver.N(synced, "dr.dh"), 6);
    }

    [Fact]
    public void SillRetentionIsRejectedAndFixed()
    {
        var values = SoapDishTemplateDefinition.CreatePreset("F13-A");
        values["dr.hs"] = new TemplateNumberValue(2);

        var model = SoapDishParameterResolver.Evaluate(values);
        var fixes = SoapDishParameterResolver.Fixes(values, model, 0);

        Assert.Equal("C-SDH-RETENTION", Assert.Single(model.Issues).Code);
        // The accepted fix sets the sill height to 0 and leaves no remaining issue, which
        // RemainingCount reports as 0.
        Assert.Contains(fixes, f => f.Action == "set:dr.hs=0" && f.RemainingCount == 0);
    }

    [Fact]
    public void TooManySlotsAreRejectedWithAFittingCount()
    {
        var values = SoapDishTemplateDefinition.CreatePreset("F13-B");
        values["g.n"] = new TemplateIntegerValue(12);

        var model = SoapDishParameterResolver.Evaluate(values);

        Assert.Equal("C-SDH-SLOTS-OVER", model.Issues[0].Code);
        // Twelve slots are over the limit, and the first proposed fix lowers the count to 7.
        Assert.Equal("set:g.n=7", SoapDishParameterResolver.Fixes(values, model, 0)[0].Action);
    }

    // F13-A: outer straight 40 − 4 = 36; uo 30 with wo 12 puts the outlet's right end on the straight's end.
    [Fact]
    public void OutletEndingAtTheStraightEndKeepsTheWallAboveTheSill()
    {
        var values = SoapDishTemplateDefinition.CreatePreset("F13-A");
        values["dr.uo"] = new TemplateNumberValue(30);

        var model = SoapDishParameterResolver.Evaluate(values);

        Assert.True(model.IsValid, model.Issues.FirstOrDefault()?.Message);
        // Every part tagged wall must still have pieces, so the outlet removes no wall entirely.
        Assert.All(model.Parts.Where(p => p.Tag == "wall"), p => Assert.NotEmpty(p.Pieces));
    }

    [Fact]
    public void CollectingTrayHoldsWaterBelowTheGrid()
    {
        var model = SoapDishParameterResolver.Evaluate(SoapDishTemplateDefinition.CreatePreset("F13-B"));

        var capacity = Assert.IsType<SoapDishCapacity>(model.Capacity);
        Assert.True(capacity.RecommendedZ < model.Zs);
        // The recommended volume must be at least 1 and no more than the tray's full volume.
        Assert.InRange(capacity.RecommendedVolume, 1, capacity.Volume);
    }
}
