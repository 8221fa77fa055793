/*
 * Tests the tube-cap resolver's switches and section planes and the knob-pull section request.
 * Switching the fit basis to free and back must keep the fit height and recover k.c, while
 * deriving without the tube is rejected. A style change drafts the new style with at most two
 * first issues. Section planes follow the profile, with the last at minus half the length.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class TubeCapKnobPullTests
{
    // Freezing a derived fit into free fields and deriving it back keeps the fit and finds c again.
    [Theory]
    [InlineData("F19-A")]
    [InlineData("F19-D")]
    public void TubeCapFitBasisRoundTripKeepsTheFit(string preset)
    {
        var values = TubeCapTemplateDefinition.CreatePreset(preset);
        var fit = TubeCapParameterResolver.EvaluateCached(values).Fit!;
        // The switch returns changes rather than new values, and Apply produces the values with
        // those changes applied for re-evaluation.
        var toFree = TubeCapParameterResolver.FitBasisSwitch(values, "free");
        Assert.True(toFree.Ok, toFree.Message);
        Assert.Equal("S-TCAP-FIT-FREE", toFree.Code);
        var free = TubeCapParameterResolver.Apply(values, toFree.Changes);
        Assert.Equal(fit.H, TubeCapParameterResolver.EvaluateCached(free).Fit!.H, 6);

        var back = TubeCapParameterResolver.FitBasisSwitch(free, "der");
        // Switching back reports S-TCAP-FIT-DER and ChangesGeometry false.
        Assert.Equal(("S-TCAP-FIT-DER", false), (back.Code, back.ChangesGeometry));
        // The k.c proposed by the back switch must equal the preset's original k.c to six
        // decimals, so c is found again from the frozen fields.
        Assert.Equal(((TemplateNumberValue)values["k.c"]).Value, ((TemplateNumberValue)back.Changes["k.c"]).Value, 6);
    }

    [Fact]
    public void TubeCapFitCannotDeriveWithoutTheTube()
    {
        var values = TubeCapTemplateDefinition.CreatePreset("F19-A");
        values["fit.by"] = new TemplateEnumValue("free");
        values["t.use"] = new TemplateBooleanValue(false);
        var change = TubeCapParameterResolver.FitBasisSwitch(values, "der");
        // With t.use false there is no tube to derive from, so the switch fails with the reject
        // code ending in .2.
        Assert.Equal((false, "S-TCAP-FIT-REJECT.2"), (change.Ok, change.Code));
    }

    [Fact]
    public void TubeCapStyleChangeDraftsTheNewStyle()
    {
        var change = TubeCapParameterResolver.StyleChange(TubeCapTemplateDefinition.CreatePreset("F19-A"), "S03");
        Assert.Equal(("S01", "S03"), (change.From, change.To));
        Assert.Equal("S03", TubeCapParameterResolver.E(change.Draft, "style"));
        Assert.True(change.SectionChanges);
        Assert.True(change.FirstIssues.Count <= 2);
    }

    // Only square profiles have corners to cut through.
    [Theory]
    [InlineData("F19-A", "axis,cross")]
    [InlineData("F19-C", "axis,diag,cross")]
    public void TubeCapSectionPlanesFollowTheProfile(string preset, string ids)
    {
        var model = TubeCapParameterResolver.EvaluateCached(TubeCapTemplateDefinition.CreatePreset(preset));
        var planes = TubeCapParameterResolver.SectionPlanes(model);
        Assert.Equal(ids, string.Join(",", planes.Select(p => p.Id)));
        // The last plane's offset D is −L/2, half the model length on the negative side.
        Assert.Equal(-model.L / 2, planes[^1].D, 9);
    }

    [Fact]
    public void KnobPullSectionRequestFindsItsPlaneAndDefaultsToTheAxis()
    {
        var planes = KnobPullParameterResolver.SectionPlanes(KnobPullParameterResolver.Evaluate(KnobPullTemplateDefinition.CreatePreset("F18-A")));
        // The request is padded as " nut " and normalizes to an id present among the planes, while
        // a blank request normalizes to null.
        Assert.Contains(planes, p => p.Id == KnobPullParameterResolver.NormalizeSectionPlaneId(" nut "));
        Assert.Null(KnobPullParameterResolver.NormalizeSectionPlaneId("  "));
        // Exactly one plane is marked as the default, and it is the first.
        Assert.Equal(planes[0], Assert.Single(planes, p => p.Default));
    }
}
