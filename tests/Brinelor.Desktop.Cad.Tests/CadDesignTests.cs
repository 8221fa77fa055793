using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PenHolder;
using TorviNia.Native.Manifold;

namespace Brinelor.Desktop.Cad.Tests;

public class CadDesignTests
{
    [Fact]
    public async Task TemplateDesignIsExportedAsBinaryStl()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Jar");
        var definition = CadBuiltInTemplateProvider.Templates.Single(t => t.Id == "containers.hollow-jar");
        await session.PreviewTemplateAsync(definition, definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue));
        session.ApplyTemplateProposal("Jar");
        Assert.NotEmpty(session.Document.Objects);

        var path = Path.Combine(Path.GetTempPath(), $"cad-{Guid.NewGuid():N}.stl");
        try
        {
            using var compiler = new DesktopCadMeshCompiler();
            await compiler.ExportStlAsync(session.Document, path);
            var bytes = await File.ReadAllBytesAsync(path);
            var triangles = BitConverter.ToUInt32(bytes, 80);
            Assert.True(triangles > 0);
            Assert.Equal(84 + 50L * triangles, bytes.Length);
        }
        finally
        {
            File.Delete(path);
        }
    }

    // Only a member of a template part set can be copied out as plain geometry.
    [Fact]
    public async Task CopyPartSetMemberAsGeometryRefusesAPlainItem()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Plain");
        var before = session.Document;
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.CopyPartSetMemberAsGeometryAsync(session.Items[0].Id));
        Assert.Same(before, session.Document);
    }

    // 1,000,000 triangles need 120 bytes each plus the 512 MB reserve: 632,870,912 bytes.
    [Theory]
    [InlineData(700L << 20, false, false)]
    [InlineData(600L << 20, false, true)]
    [InlineData(8L << 30, true, true)]
    public void StlStreamNeedsMemoryForEstimatePlusReserve(long available, bool critical, bool refused)
    {
        void Check() => DesktopCadStlStream.CheckResources(Path.GetTempPath(), 1_000_000,
            () => new DesktopCadMemoryState(available, critical, true));
        if (!refused)
        {
            Check();
            return;
        }
        var error = Assert.Throws<DesktopCadStlExportException>(Check);
        Assert.Equal("EXPORT_MEMORY", error.Code);
        Assert.Equal(1_000_000L * 120 + (512L << 20), error.NeededBytes);
    }

    // A 20 mm cube less a 10 mm cylinder through it whose axis lies on the cube's side: half the cylinder's
    // cross-section times the cube's height is cut away.
    [Fact]
    public void SubtractingAnOverlappingCylinderRemovesTheCutPart()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Cut");
        var cube = CadObject.Create(CadShapeKind.Box, "Cube") with { Transform = new(new(0, 0, 10), CadVector3.Zero, new(20, 20, 20)) };
        var cylinder = CadObject.Create(CadShapeKind.Cylinder, "Hole") with { Transform = new(new(10, 0, 10), CadVector3.Zero, new(10, 10, 30)) };
        var document = session.Document.Add(cube).Add(cylinder);
        using var compiler = new DesktopCadMeshCompiler();
        var result = compiler.ComputeBoolean(document, BooleanOperationKind.Subtract, [cube.Id, cylinder.Id]);
        var size = result.Transform.Size;
        var cut = Volume(compiler.CompileObjectForOperation(cylinder)) / 30 * 20 / 2;
        Assert.Equal(8000 - cut, Volume(result.MeshData) * size.X * size.Y * size.Z, 3);
    }

    // An advanced-geometry request sets no Kind (DesktopCadGeometryWorker.Execute): the worker runs it
    // as advanced geometry and answers with the shelled box.
    [Fact]
    public async Task GeometryWorkerRunsAnAdvancedRequestThatSetsNoKind()
    {
        var box = CadObject.Create(CadShapeKind.Box, "Box") with { Transform = new(new(0, 0, 10), CadVector3.Zero, new(20, 20, 20)) };
        var kind = TorviNia.Core.Operations.CadAdvancedGeometryKind.Shell;
        var definition = CadAdvancedCommandInputs.Parse(kind, CadAdvancedCommandInputs.Describe(kind).ToDictionary(field => field.Id, field => field.DefaultValue));
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new DesktopCadGeometryRequest(Guid.NewGuid(), definition, box, "Shell", CadObjectRole.Solid));
        using var input = new MemoryStream([.. BitConverter.GetBytes(payload.Length), .. payload]);
        using var output = new MemoryStream();

        await DesktopCadGeometryWorker.RunAsync(input, output);

        using var response = System.Text.Json.JsonDocument.Parse(output.ToArray().AsMemory(4));
        Assert.Equal("OK", response.RootElement.GetProperty("Status").GetString());
    }

    [Fact]
    public void UnionOfOverlappingCubesCountsTheOverlapOnce()
    {
        Assert.Equal(1.5, Volume(ManifoldCadMeshBoolean.Union(Cube(0), Cube(0.5))), 9);
    }

    [Fact]
    public void IntersectionOfOverlappingCubesKeepsTheOverlap()
    {
        Assert.Equal(0.5, Volume(ManifoldCadMeshBoolean.Intersect(Cube(0), Cube(0.5))), 9);
    }

    // Dropping floating objects one by one rests each of them on the platform, whatever height it
    // started at.
    [Fact]
    public void DroppingObjectsIndividuallyRestsEachOnThePlatform()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Drop");
        Guid[] ids = [Raise(session, session.AddShape(CadShapeKind.Box), 5), Raise(session, session.AddShape(CadShapeKind.Box), 12)];

        Assert.True(session.DropObjectsIndividuallyToPlatform(ids));

        Assert.All(ids, id => Assert.Equal(0, session.Document.GetRequiredObject(id).Transform.MinimumZ, 6));
    }

    // A two-item design written as separate STL files names each <item name>-<first 8 of its id>.stl.
    [Fact]
    public async Task SeparateItemOutputWritesNamedStlFiles()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Two");
        Guid[] items = [await session.AddShapeToNewItemAsync("basic.box", "Box"), await session.AddShapeToNewItemAsync("basic.cylinder", "Can")];
        var folder = Path.Combine(Path.GetTempPath(), $"cad-{Guid.NewGuid():N}");
        try
        {
            using var compiler = new DesktopCadMeshCompiler();
            await DesktopMultiItemOutput.WriteSeparateAsync(compiler, session.Document, items, folder, true, () => true);

            var expected = items.Select(id => $"{session.Items.Single(item => item.Id == id).Name}-{id.ToString("N")[..8]}.stl");
            Assert.Equal(expected.Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    // A separate export that keeps the relative layout moves every item by one shared offset: the can,
    // placed 50 mm to the right of the box, is still 50 mm further right in its own file.
    [Fact]
    public async Task SeparateItemOutputKeepingTheLayoutKeepsTheSpacingBetweenItems()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Two");
        Guid[] items = [await session.AddShapeToNewItemAsync("basic.box", "Box"), await session.AddShapeToNewItemAsync("basic.cylinder", "Can")];
        var folder = Path.Combine(Path.GetTempPath(), $"cad-{Guid.NewGuid():N}");
        try
        {
            using var compiler = new DesktopCadMeshCompiler();
            var prepared = new List<DesktopDesignItemMesh>();
            foreach (var id in items) prepared.Add(await compiler.CompileItemAsync(session.Document, id));
            prepared[1] = prepared[1] with { Mesh = DesktopAssemblyGeometry.Transform(prepared[1].Mesh, CadRigidPose.Identity with { Origin = new CadVector3(50, 0, 0) }) };
            static double CentreX(IEnumerable<CadVector3> points) => (points.Min(p => p.X) + points.Max(p => p.X)) / 2;

            var outputs = await DesktopMultiItemOutput.WriteSeparatePreparedAsync(session.Document, items, prepared, folder, true, () => true, keepRelativeLayout: true);

            var written = outputs.Select(output => CentreX(StlPoints(File.ReadAllBytes(Path.Combine(folder, output.FileName))))).ToArray();
            var expected = CentreX(prepared[1].Mesh.Vertices.Select(v => v.Position)) - CentreX(prepared[0].Mesh.Vertices.Select(v => v.Position));
            Assert.Equal(expected, written[1] - written[0], 3);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    // A save whose final move fails (the target name is taken by a folder) reports the failure and
    // leaves no temporary file beside the target.
    [Fact]
    public async Task FailedProjectSaveThrowsAndLeavesNoTemporaryFile()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Saved");
        var folder = Path.Combine(Path.GetTempPath(), $"cad-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(folder, "Saved.selritiax"));
        try
        {
            await Assert.ThrowsAsync<IOException>(() => DesktopProjectFileService.SaveAtomicAsync(
                session.CreateProjectSnapshot(), Path.Combine(folder, "Saved.selritiax")));
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // The documented end values of the cap ratio, 0 (flat disk) and 1 (full sphere cap), still
    // give a mesh whose triangles index real vertices.
    [Theory]
    [InlineData(0.0)]
    [InlineData(1.0)]
    public void HemisphereAtTheEndsOfTheCapRatioBuildsAMesh(double ratio)
    {
        var mesh = TorviNia.Rendering.Geometry.CadParameterizedMeshFactory.CreateHemisphere(16, 8, ratio);
        Assert.NotEmpty(mesh.TriangleIndices!);
        Assert.All(mesh.TriangleIndices!, index => Assert.InRange(index, 0, mesh.Vertices!.Length - 1));
    }

    // An accent plane at the left end of a 200 mm bar near the world origin: the accent slab still
    // reaches the bar's right end, 200 mm away.
    [Fact]
    public void AccentSplitReachesThePartsFarEndFromThePlaneOrigin()
    {
        var bar = DeskPlateGeometryKit.Box(-100, -10, 0, 100, 10, 10, default);
        var (_, accent) = DesktopTemplateAccentOutput.SplitTemplateMesh(bar, [new TemplateAccentPlane(new CadVector3(-100, 0, 5), new CadVector3(0, 0, 1), 10)]);
        Assert.Equal(100, accent.Vertices.Max(v => v.Position.X), 3);
    }

    // The round-rim pen holder's shell and rim ring meet on nearly coincident faces: their union must come back closed.
    [Fact]
    public void PenHolderShellAndRimUnionStaysClosed()
    {
        var values = PenHolderTemplateDefinition.CreatePreset("F07-F");
        values["surf"] = new TemplateEnumValue("smooth");
        var kernel = new DeskPlateBooleanKernel((meshes, _) => ManifoldCadMeshBoolean.UnionMany(meshes),
            (solid, cutters, _) => ManifoldCadMeshBoolean.SubtractMany([solid, .. cutters]));
        var instance = new PenHolderGenerator(kernel).Generate(new(Guid.NewGuid(), values, new Dictionary<string, TemplateTextOutline>(),
            new Dictionary<string, TemplateVectorRegion>(), Guid.NewGuid(), "Pens", CadVector3.Zero, 1));
        Assert.True(StlMeshAdvancedRepair.AnalyzeReadOnly(Assert.Single(instance.Outputs).Mesh).IsWatertight);
    }

    // A groove size written in the envelope's three-number form is local: the overall envelope in
    // the same sentence still stands and is not flagged ambiguous.
    [Fact]
    public void EnvelopeStandsBesideALocalGrooveSizeInOneSentence()
    {
        var requirements = DesktopCadBrepHardRequirements.Parse(["整体100×60×20mm，顶面开一个10×5×3mm的槽"]);
        Assert.Equal([100d, 60d, 20d], requirements.Envelope);
        Assert.False(requirements.EnvelopeAmbiguous);
    }

    // Lifts a selected object by dz through the inspector and returns its id.
    static Guid Raise(CadDesignSession session, CadObject shape, double dz)
    {
        var transform = shape.Transform with { Position = shape.Transform.Position with { Z = shape.Transform.Position.Z + dz } };
        session.ApplyInspector(new(shape.Name, transform, shape.Role, shape.Appearance, shape.Text, shape.TextFontFamily));
        return shape.Id;
    }

    // Vertex positions of a binary STL: an 80-byte header, a count, then 50 bytes a triangle.
    static IEnumerable<CadVector3> StlPoints(byte[] stl)
    {
        for (var offset = 84 + 12; offset < stl.Length; offset += 50)
            for (var corner = 0; corner < 3; corner++)
            {
                var at = offset + corner * 12;
                yield return new CadVector3(BitConverter.ToSingle(stl, at), BitConverter.ToSingle(stl, at + 4), BitConverter.ToSingle(stl, at + 8));
            }
    }

    // Enclosed volume of a closed, outward-wound mesh (sum of signed tetrahedra from the origin).
    static double Volume(CadMeshData mesh)
    {
        var volume = 0d;
        for (var i = 0; i < mesh.TriangleIndices.Length; i += 3)
        {
            var (a, b, c) = (mesh.Vertices[mesh.TriangleIndices[i]].Position, mesh.Vertices[mesh.TriangleIndices[i + 1]].Position, mesh.Vertices[mesh.TriangleIndices[i + 2]].Position);
            volume += (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6;
        }
        return volume;
    }

    // A closed unit cube at x offset dx, outward winding.
    static CadMeshData Cube(double dx)
    {
        var vertices = Enumerable.Range(0, 8).Select(i =>
        {
            var p = new CadVector3(dx + (i & 1), (i >> 1) & 1, (i >> 2) & 1);
            var n = 1 / Math.Sqrt(3);
            return new CadMeshVertex(p, new CadVector3(((i & 1) * 2 - 1) * n, (((i >> 1) & 1) * 2 - 1) * n, (((i >> 2) & 1) * 2 - 1) * n));
        }).ToArray();
        int[] indices =
        [
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        ];
        return new CadMeshData(vertices, indices);
    }
}

public class AssemblyRegistrationTests
{
    // Each selected output becomes its own part; the session document is left as it was.
    [Fact]
    public void PreviewSelectionRegistersOnePartPerSelectedOutput()
    {
        var session = new CadDesignSession();
        session.NewEmptyProject("Parts");
        var a = session.AddShape(CadShapeKind.Box);
        var b = session.AddShape(CadShapeKind.Box);
        var before = session.Document;
        var preview = DesktopAssemblyRegistration.PreviewSelection(before, [a.Id, b.Id], CadPartPurpose.Printed);
        Assert.Equal(2, preview.Assembly!.Definitions.Count);
        Assert.All(preview.Assembly.Definitions, d => Assert.Single(d.OutputIds));
        Assert.Same(before, session.Document);
        Assert.Throws<InvalidOperationException>(() => DesktopAssemblyRegistration.PreviewSelection(preview, [a.Id], CadPartPurpose.Printed));
    }

    // The old zero-based frame has its origin at the bed's front-left corner: an object there is
    // at minus half the bed once centred, and the bed's middle is at half the bed in that frame.
    [Fact]
    public void LegacyPositiveCornerMigratesToMinusHalfTheBed()
    {
        var bed = new CadReferenceWorkspaceSnapshot(CadReferenceWorkspaceMode.Custom, "Bed", 200, 180, 200);
        var document = new CadDocument([CadObject.Create(CadShapeKind.Box, "Box")], new HashSet<Guid>());
        var centred = CadCoordinateFrameTransformer.Transform(document, CadCoordinateFrame.LegacyPositiveXYV1, CadCoordinateFrame.CenteredBuildPlateV1, bed);
        Assert.Equal((-100d, -90d), (centred.Objects[0].Position.X, centred.Objects[0].Position.Y));
        var positive = CadCoordinateFrameTransformer.Transform(document, CadCoordinateFrame.CenteredBuildPlateV1, CadCoordinateFrame.LegacyPositiveXYV1, bed);
        Assert.Equal((100d, 90d), (positive.Objects[0].Position.X, positive.Objects[0].Position.Y));
    }
}
