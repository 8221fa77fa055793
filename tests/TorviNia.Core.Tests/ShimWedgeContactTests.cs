/*
 * Evaluates the shim-wedge resolver on presets and on a flat 3 mm shim carrying a 20×20
 * rectangular foot, and checks how the foot's contact with the shim top is classified. A foot
 * height equal to the shim height seats face to face, a lower one interferes, a higher one leaves
 * air, and a tiny excess counts as near. Without a tilt, only the centre check is made.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class ShimWedgeContactTests
{
    [Theory]
    [InlineData("F20-A")]
    [InlineData("F20-B")]
    [InlineData("F20-C")]
    public void Preset_SeatsItsFootFlatOnTheRealTop(string preset)
    {
        var m = ShimWedgeParameterResolver.Evaluate(ShimWedgeTemplateDefinition.CreatePreset(preset));
        Assert.True(m.IsValid, m.Issues.FirstOrDefault()?.Message);
        Assert.Equal("face", m.Contact!.State);
        // Only F20-C must produce a non-empty layout; a null Layout makes the lifted comparison
        // null > 0, which is false.
        Assert.Equal(preset == "F20-C", m.Layout?.Count > 0);
    }

    // Flat 3 mm shim, direct sizes, a 20×20 foot at x 20 / y 0 with the given height and tilt.
    private static Dictionary<string, TemplateParameterValue> Flat(double footH, double? beta = 0)
    {
        var v = ShimWedgeTemplateDefinition.CreateDefaults();
        v["k.by"] = new TemplateEnumValue("dir");
        v["k.h"] = new TemplateNumberValue(3);
        v["f.use"] = new TemplateBooleanValue(true);
        v["f.shape"] = new TemplateEnumValue("rect");
        // The pairs go through SetOptional, whose double? value lets the unknown-tilt test pass
        // beta as null.
        foreach (var (k, x) in new (string, double?)[] { ("f.a", 20), ("f.b", 20), ("f.x", 20), ("f.y", 0), ("f.H", footH), ("f.beta", beta) })
            ShimWedgeTemplateDefinition.SetOptional(v, k, x);
        return v;
    }

    /// <summary>
    /// Against the 3 mm top, 3.0 is flush, 2.5 sinks 0.5 into it, and 3.5 stands 0.5 above it. At
    /// 3.002 the foot is only 0.002 above and counts as near, raising neither issue.
    /// </summary>
    [Theory]
    [InlineData(3.0, "face", null)]
    [InlineData(2.5, "interf", "C-SHW-INTERF")]
    [InlineData(3.5, "air", "C-SHW-AIR")]
    [InlineData(3.002, "near", null)]
    public void Evaluate_ClassifiesFootContactAgainstTheRealTop(double footH, string state, string? code)
    {
        var m = ShimWedgeParameterResolver.Evaluate(Flat(footH));
        Assert.Equal(state, m.Contact!.State);
        if (code is null) Assert.DoesNotContain(m.Issues, i => i.Code is "C-SHW-INTERF" or "C-SHW-AIR");
        else Assert.Contains(m.Issues, i => i.Code == code);
        // On face contact the geometric contact equals the whole 20 × 20 = 400 foot area.
        if (state == "face") Assert.Equal(400, m.Contact.Geometric, 6);
    }

    [Fact]
    public void Evaluate_UnknownTilt_FallsBackToTheCenterCheck()
    {
        var m = ShimWedgeParameterResolver.Evaluate(Flat(3, beta: null));
        Assert.True(m.Contact!.CenterOnly);
        Assert.Equal("unknown", m.Contact.State);
        Assert.Contains("miss.beta", m.Contact.Missing);
        Assert.True(m.Center!.Touch);
    }
}
