using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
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

    [Fact]
    public void UnionThroughStandInKeepsBothBodies()
    {
        var result = ManifoldCadMeshBoolean.Union(Cube(0), Cube(5));
        Assert.Equal(24, result.TriangleIndices.Length / 3);
        Assert.Equal(6, result.Vertices.Max(v => v.Position.X), 6);
    }

    [Fact]
    public void SubtractThroughStandInKeepsSolidWhenCutterMissesAndRefusesOverlap()
    {
        Assert.Equal(12, ManifoldCadMeshBoolean.Subtract(Cube(0), Cube(5)).TriangleIndices.Length / 3);
        Assert.ThrowsAny<InvalidOperationException>(() => ManifoldCadMeshBoolean.Subtract(Cube(0), Cube(0.5)));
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
}
