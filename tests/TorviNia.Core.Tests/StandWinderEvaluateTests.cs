/*
 * Evaluates cable-winder and headphone-stand presets. Winder presets must be valid and wound, with
 * a path ledger summing to the cable length within 0.01. End lengths of 150 must raise a
 * negative-length issue, and widening the headphone band to 40 must block the fit.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class StandWinderEvaluateTests
{
    [Theory]
    [InlineData("F11-A")]
    [InlineData("F11-D")]
    public void CableWinderPresetWindsItsLength(string preset)
    {
        var model = CableWinderParameterResolver.Evaluate(CableWinderTemplateDefinition.CreatePreset(preset));
        Assert.True(model.IsValid, model.Issues.FirstOrDefault()?.Message);
        Assert.True(model.Wound);
        // The ledger sum is compared with a band of ±0.01 around Lw rather than exactly.
        Assert.InRange(model.Path!.Ledger!.Sum, model.Lw - 0.01, model.Lw + 0.01);
    }

    [Fact]
    public void CableWinderRejectsEndsLongerThanTheCable()
    {
        var values = CableWinderTemplateDefinition.CreatePreset("F11-A");
        values["Lt"] = new TemplateNumberValue(150);
        Assert.Contains(CableWinderParameterResolver.Evaluate(values).Issues, i => i.Code == "C-WIND-LEN-NEGATIVE");
    }

    [Fact]
    public void HeadphoneStandRejectsBandWiderThanLips()
    {
        var values = HeadphoneStandTemplateDefinition.CreatePreset("F12-B");
        // The unmodified preset is confirmed valid first, so the issue below follows from the band
        // width change alone.
        Assert.True(HeadphoneStandParameterResolver.Evaluate(values).IsValid);
        HeadphoneStandTemplateDefinition.SetOptional(values, "hb.b", 40);
        var model = HeadphoneStandParameterResolver.Evaluate(values);
        Assert.Contains(model.Issues, i => i.Code == "C-HPH-BAND-WIDE");
        Assert.Equal("blocked", model.Status.Fit);
    }
}
