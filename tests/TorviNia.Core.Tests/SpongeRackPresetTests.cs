using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class SpongeRackPresetTests
{
    [Theory]
    [InlineData("F14-A")]
    [InlineData("F14-B")]
    [InlineData("F14-C")]
    public void PresetEvaluatesWithoutIssue(string preset)
    {
        var model = SpongeRackParameterResolver.Evaluate(SpongeRackTemplateDefinition.CreatePreset(preset));
        Assert.True(model.IsValid, string.Join(" | ", model.Issues.Select(i => i.Code)));
    }

    // W 86: holes at ±42 (d 3.5) leave 43 − 42 − 1.75 − 1.75 < 1 to the plate's side; a 4° slope over
    // a 6.5 mm spout leaves 2 − 6.5·tan 4° ≈ 1.55 < 1.6 at the tip.
    [Theory]
    [InlineData("F14-C", "w.s", 84, "C-SPR-HOLE-EDGE")]
    [InlineData("F14-A", "dr.ls", 6.5, "C-SPR-SPOUT-THIN")]
    public void EdgeAndSpoutRulesStillRefuse(string preset, string key, double value, string code)
    {
        var values = SpongeRackTemplateDefinition.CreatePreset(preset);
        values[key] = new TemplateNumberValue(value);
        Assert.Contains(SpongeRackParameterResolver.Evaluate(values).Issues, i => i.Code == code);
    }
}
