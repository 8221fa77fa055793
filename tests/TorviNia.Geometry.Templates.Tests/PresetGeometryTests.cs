/*
 * Builds geometry for several templates and checks one property of each. The F03-E door sign body
 * spans the whole plate and contains its ornament relief. A stencil bridge anchored to a letter's
 * counter stays current and joins that island to the plate. A bearing housing lip flush with the
 * bearing still gets its insertion path checked without an internal error, and a pendant with an
 * out-of-range rope diameter reports the range issue yet stays drawable.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.Tests;

public class PresetGeometryTests
{
    [Fact]
    public void DoorSignF03E_BodyIsTheWholePlateCarryingItsSideOrnaments()
    {
        // Deco shape: the inner frame (between the screw holes) bounds the border and the content,
        // not the body.
        var structure = DoorSignGeometry.Build(DoorSignTemplateDefinition.CreatePreset("F03-E"));

        Assert.Equal(structure.PlateBounds.Width, NameplatePlanarGeometry.Bounds(structure.Solid).Width, 6);
        // An empty difference of relief minus body means no part of the ornaments lies outside the
        // plate body.
        Assert.Empty(NameplatePlanarGeometry.Difference(structure.DecoRelief, structure.Solid));
    }

    [Fact]
    public void StencilBridgeAnchoredToAGlyphCounter_JoinsTheCounterToThePlate()
    {
        var values = StencilTemplateDefinition.CreateBase();
        values["t1.on"] = new TemplateBooleanValue(true);
        values["t1.s"] = new TemplateTextValue("O");
        values["t1.h"] = new TemplateNumberValue(20);
        // Across the O's left stroke (x -10..-5) from the counter to the plate.
        values["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(
            [StencilBridge.Create("b1", -7.5, 0, 0, 7, 2, "user", new StencilAnchor("t1:0:O/c1", "root", null))]));
        values["br.n"] = new TemplateIntegerValue(1);
        // The test O is a 1000-unit square with the middle 500 units as its counter, so at height
        // 20 each stroke is 5 wide. This matches the stroke from x −10 to −5 that the bridge at
        // −7.5 crosses.
        CookieCutterPoint[] outer = [new(0, 0), new(1000, 0), new(1000, 1000), new(0, 1000)];
        CookieCutterPoint[] counter = [new(250, 250), new(250, 750), new(750, 750), new(750, 250)];
        var glyphs = new HandStampTextGlyphs([new HandStampGlyph("O", [outer, counter], 1000)], [], null, 1000, "test");

        var model = StencilModel.Build(StencilParameterResolver.Resolve(values), new StencilTextInputs(glyphs, null!));

        Assert.False(Assert.Single(model.Bridges).Stale);
        // With the bridge in place the counter is not left floating, and the single island is
        // connected.
        Assert.True(Assert.Single(model.Islands).Connected);
    }

    [Fact]
    public void BearingHousingLipFlushWithTheBearingStillChecksTheInsertionPath()
    {
        var values = BearingHousingTemplateDefinition.CreateDefaults();
        values["seat.lip.on"] = new TemplateBooleanValue(true);
        // Half the default ΔD of 0.3: the lip's bore is exactly the bearing's outer radius.
        values["seat.lip.h"] = new TemplateNumberValue(0.15);

        var evaluation = BearingHousingEvaluator.Evaluate(values);

        Assert.DoesNotContain(evaluation.Issues, i => i.Code == "internal");
        Assert.True(evaluation.PathChecked);
    }

    [Fact]
    public void HolidayPendantRopeDiameterOutOfRangeStillBuildsTheBody()
    {
        var values = HolidayPendantTemplateDefinition.CreateDefaults();
        values["tx.on"] = new TemplateBooleanValue(false);
        // 25 lies outside the range for r.d, and text is switched off, leaving the rope diameter
        // as the setting under test.
        values["r.d"] = new TemplateNumberValue(25);

        var model = HolidayPendantEvaluator.Evaluate(new HolidayPendantInputs(values));

        Assert.Contains(model.Issues, i => i.Proto == "range" && i.Field == "r.d");
        Assert.True(model.Drawable);
        Assert.NotEmpty(model.Layers);
    }
}
