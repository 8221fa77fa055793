using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class KnobPullRackTests
{
    [Theory]
    [InlineData("F18-A")]
    [InlineData("F18-C")]
    public void KnobPullPresetMeasuresEveryPocket(string preset)
    {
        var model = KnobPullParameterResolver.Evaluate(KnobPullTemplateDefinition.CreatePreset(preset));
        Assert.True(model.IsValid, model.Issues.FirstOrDefault()?.Message);
        Assert.All(model.Positions, p =>
        {
            Assert.True(p.Metrics!.Residual >= 1.6 && p.Metrics.Fits == true);
            Assert.Equal(2, p.Metrics.ExitPoints.Count);
            Assert.True(p.Metrics.Board.Area > 0 && p.Metrics.Board.Area <= p.Metrics.Board.Full);
        });
    }

    [Theory]
    [InlineData("k.dn", 12, "C-KNP-POCKET-WALL")]   // neck too thin around the nut pocket
    [InlineData("n.gf", 1.5, "C-KNP-ROT-FREE")]     // nut corners inside the pocket's flats
    [InlineData("n.dc", 8.5, "C-KNP-NUT-SEAT")]     // channel wider than the nut's corners
    public void KnobPullPocketRulesFire(string key, double value, string code)
    {
        var values = KnobPullTemplateDefinition.CreatePreset("F18-A");
        values[key] = new TemplateNumberValue(value);
        Assert.Contains(KnobPullParameterResolver.Evaluate(values).Issues, i => i.Code == code);
    }

    // The lens of r 3 circles at x 0 and 2 lies inside the slab; the notch at its top is concave but
    // clear of the lens, so the overlap is the whole lens.
    [Fact]
    public void LensOverlapWithAConcaveOutlineCountsTheWholeLens()
    {
        CadVector2[] slab = [new(-1.5, -5), new(3.5, -5), new(3.5, 5), new(2, 5), new(2, 4), new(0, 4), new(0, 5), new(-1.5, 5)];
        Assert.Equal(KnobPullPolygons.LensArea(3, 3, 2), KnobPullPolygons.PolyLensArea(slab, 3, 0, 3, 2), 2);
    }

    [Theory]
    [InlineData("F15-A")]
    [InlineData("F15-B")]
    public void ToothbrushRackClippedWallsJoinTheBase(string preset)
    {
        var model = ToothbrushRackParameterResolver.Evaluate(ToothbrushRackTemplateDefinition.CreatePreset(preset));
        Assert.DoesNotContain(model.Issues, i => i.Code == "C-TBR-DISCONNECTED");
    }
}
