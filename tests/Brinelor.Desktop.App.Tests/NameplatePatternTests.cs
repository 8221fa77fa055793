/*
 * Checks the built-in stencil patterns in two ways. First, each id in TemplatePatternCatalog.Ids
 * loads from NameplatePatternLibrary under that same asset id. Second, each pattern, laid out on
 * the F03-A preset's front face beside the shaped title and subtitle, raises no
 * DoorSignGenerationException. The second test shapes the text and builds the structure once, then
 * changes only frontPattern for each id.
 */
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The built-in stencil patterns the templates choose from.</summary>
public sealed class NameplatePatternTests
{
    [Fact]
    public void EveryCatalogPattern_LoadsAndValidatesFromItsEmbeddedResource()
    {
        foreach (var id in TemplatePatternCatalog.Ids)
            Assert.Equal(id, NameplatePatternLibrary.Load(id).AssetId);
    }

    [Fact]
    public async Task EveryCatalogPattern_FitsBesideTheDefaultDoorSignsText()
    {
        // F03-A puts the pattern left of "302 / 书房", 2 mm from the text's outline.
        var values = DoorSignTemplateDefinition.CreatePreset("F03-A");
        var fonts = new DesktopTemplateFontService();
        // The face is chosen for the preset's characters plus the Chinese coverage sample, so one
        // face can shape both the number and the Chinese subtitle.
        var face = await fonts.ChooseTemplateDefaultAsync("302书房" + DesktopTemplateFontService.ChineseCoverageSample, DesktopTemplateFontService.PreferredChineseFamilies);
        var texts = new Dictionary<string, TemplateTextOutline>
        {
            ["frontTitle"] = await fonts.ShapeAsync(face, DoorSignParameterResolver.T(values, "frontTitle")),
            ["frontSubtitle"] = await fonts.ShapeAsync(face, DoorSignParameterResolver.T(values, "frontSubtitle")),
        };
        var structure = DoorSignGeometry.Build(values);
        // Failing ids are collected instead of asserted one at a time, so a failure lists every
        // pattern that does not fit.
        var failed = TemplatePatternCatalog.Ids.Where(id =>
        {
            values["frontPattern"] = new TemplateEnumValue(id);
            try { DoorSignFaceLayout.Layout(values, "front", structure, texts, new Dictionary<string, TemplateVectorRegion> { ["frontPattern"] = NameplatePatternLibrary.Load(id) }, CancellationToken.None, false); return false; }
            catch (DoorSignGenerationException) { return true; }
        }).ToArray();
        Assert.Empty(failed);
    }
}
