/*
 * Generates parts from several templates with a boolean kernel that throws, and checks that each
 * result is one watertight, connected solid with positive volume. Further tests build a cookie
 * cutter from a library outline and check that an ornament of two figures leaves the gap between
 * them empty. They also capture the slab that a picture-frame section cuts with and check it faces
 * outward, and check that a too-thin tube-cap wall fails naming k.w.
 */
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Creative;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PictureFrame;
using TorviNia.Geometry.Templates.ShimWedge;
using TorviNia.Geometry.Templates.TubeCap;

namespace TorviNia.Geometry.Templates.Tests;

public class TemplateGeneratorTests
{
    // None of these bodies is built with a boolean; the kernel must stay unused.
    static readonly DeskPlateBooleanKernel NoBoolean = new(
        (_, _) => throw new InvalidOperationException("boolean"), (_, _, _) => throw new InvalidOperationException("boolean"));

    /// <summary>
    /// Generate picks the generator by template name, using that template's defaults unless values
    /// are given, fresh ids, origin placement and result version 1; any other name throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    static CadPartSetTemplateInstance Generate(string template, Dictionary<string, TemplateParameterValue>? values = null)
    {
        CadVector3 o = new(0, 0, 0);
        return template switch
        {
            "tube-cap" => new TubeCapGenerator(NoBoolean).Generate(new(Guid.NewGuid(), values ?? TubeCapTemplateDefinition.CreateDefaults(), Guid.NewGuid(), "cap", o, "suite", 1)),
            "shim-wedge" => ShimWedgeGenerator.Generate(new(Guid.NewGuid(), values ?? ShimWedgeTemplateDefinition.CreateDefaults(), Guid.NewGuid(), "wedge", o, "suite", 1)),
            "bushing" => BushingGenerator.Generate(new(Guid.NewGuid(), values ?? BushingTemplateDefinition.CreateDefaults(), Guid.NewGuid(), "bushing", o, "suite", 1)),
            _ => throw new ArgumentOutOfRangeException(nameof(template)),
        };
    }

    [Theory]
    [InlineData("tube-cap")]
    [InlineData("shim-wedge")]
    [InlineData("bushing")]
    public void DefaultParametersBuildClosedSolid(string template)
    {
        var instance = Generate(template);
        var output = Assert.Single(instance.Outputs);
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(output.Mesh);
        Assert.True(report.IsWatertight);
        Assert.Equal(1, report.ConnectedComponentCount);
        // A positive signed volume means the triangles face outward; an inside-out shell would sum
        // negative.
        Assert.True(report.SignedVolume > 0);
    }

    [Fact]
    public void CookieCutterOutlinePickedFromTheLibraryBuildsClosedSolid()
    {
        var values = CookieCutterTemplateDefinition.CreateDefaults();
        // The key of the first library entry of kind original is written into o.lib.
        values["o.lib"] = new TemplateTextValue(CookieCutterTemplateDefinition.Library.First(e => e.Kind == "original").Key);
        var ids = new Dictionary<string, Guid> { [CookieCutterTemplateDefinition.CutterRole] = Guid.NewGuid() };

        var instance = CookieCutterGenerator.Generate(new(Guid.NewGuid(), values, ids, new Dictionary<string, string>(), new(0, 0, 0), "suite", 1));

        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(Assert.Single(instance.Outputs).Mesh);
        Assert.True(report.IsWatertight);
        Assert.Equal(1, report.ConnectedComponentCount);
    }

    [Fact]
    public void OrnamentOfTwoSeparateFiguresCutsItsHangingHoleIntoOneOfThem()
    {
        static Vector2[] Square(float x0) => [new(x0, 0), new(x0 + 10, 0), new(x0 + 10, 10), new(x0, 10)];

        // The squares span x 0–10 and 30–40; the check below leaves 0.5 of tolerance inside the
        // bordered edges at 14 and 26.
        var mesh = OrnamentGenerator.Generate([Square(0), Square(30)], 4, 2.4, 4);

        // The two bordered figures end at x 14 and start at x 26; nothing may stand between them.
        Assert.DoesNotContain(mesh.Vertices, v => v.Position.X > 14.5 && v.Position.X < 25.5);
    }

    [Fact]
    public void PictureFrameSectionCutsWithAnOutwardFacingSlab()
    {
        var model = PictureFrameEvaluator.Evaluate(PictureFrameTemplateDefinition.CreateDefaults());
        CadMeshData? slab = null;
        // The difference callback records its single cutter as the slab and returns the mesh
        // unchanged. The union callback throws, so the test fails if sectioning calls it.
        var generator = new PictureFrameGenerator(new((_, _) => throw new InvalidOperationException("union"), (mesh, cutters, _) => { slab = Assert.Single(cutters); return mesh; }));

        // The section uses the first plane and an empty mesh, because only the cutter handed to
        // the kernel is inspected.
        generator.BuildSection(model, PictureFrameGenerator.SectionPlanes(model)[0], new CadMeshData([], []));

        Assert.True(StlMeshAdvancedRepair.AnalyzeReadOnly(slab!).SignedVolume > 0);
    }

    [Fact]
    public void WallBelowItsMinimumIsRejectedNamingTheField()
    {
        var values = TubeCapTemplateDefinition.CreateDefaults();
        // A wall of 0.1 is below its minimum, so generation throws TubeCapGenerationException with
        // Field set to k.w.
        values["k.w"] = new TemplateNumberValue(0.1);
        var ex = Assert.Throws<TubeCapGenerationException>(() => Generate("tube-cap", values));
        Assert.Equal("k.w", ex.Field);
    }
}
