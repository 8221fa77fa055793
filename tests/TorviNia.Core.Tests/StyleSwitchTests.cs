/*
 * Checks style and dimension switches. Switching the F12-B headphone stand to S01 reports S02 as
 * its previous style, writes S01 into the draft, retires the pad and keeps the body. Stencil
 * dimension switches change the draft's canonical form and give it a title and lines, and any key
 * outside the allowed ones throws ArgumentException.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class StyleSwitchTests
{
    [Fact]
    public void HeadphoneStandSwitchToDeskRetiresThePad()
    {
        var values = HeadphoneStandTemplateDefinition.CreatePreset("F12-B");
        var change = HeadphoneStandParameterResolver.StyleSwitch(values, "S01");
        Assert.Equal("S02", change.From);
        Assert.Equal("S01", HeadphoneStandParameterResolver.E(change.Draft, "style"));
        Assert.Equal([HeadphoneStandTemplateDefinition.PadRole], change.Retired);
        Assert.Equal([HeadphoneStandTemplateDefinition.BodyRole], change.Kept);
        Assert.Empty(change.Added);
    }

    [Theory]
    [InlineData("hole.on", "true")]
    [InlineData("i.on", "true")]
    [InlineData("pa.kind", "item")]
    public void StencilDimensionSwitchWritesTheKeyAndTitlesIt(string key, string to)
    {
        var values = StencilTemplateDefinition.CreateDefaults();
        var plan = StencilParameterResolver.DimensionSwitch(values, key, to);
        Assert.True(plan.Ok);
        // Comparing canonical forms shows that the draft's content differs from the input values,
        // independent of the dictionary instances.
        Assert.NotEqual(StencilParameterResolver.Canonical(values), StencilParameterResolver.Canonical(plan.Draft));
        Assert.False(string.IsNullOrEmpty(plan.Title));
        Assert.NotEmpty(plan.Lines);
    }

    [Fact]
    public void StencilDimensionSwitchRefusesOtherKeys()
        => Assert.Throws<ArgumentException>(() =>
            StencilParameterResolver.DimensionSwitch(StencilTemplateDefinition.CreateDefaults(), "W", "1"));
}
