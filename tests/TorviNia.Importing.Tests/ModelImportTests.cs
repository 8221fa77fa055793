/*
 * Exercises three import paths. OBJ import turns groups into placed objects,
 * ObjResourcePathValidator checks and normalizes resource names, and ThreeMfCadReader reads 3MF
 * archives. The 3MF tests build a small zip in memory with ThreeMf and cover component transforms,
 * unit scaling, deeply repeated components and malformed inputs.
 */
using System.IO.Compression;
using System.Text;
using TorviNia.Importing.Services;

namespace TorviNia.Importing.Tests;

public class ModelImportTests
{
    /// <summary>
    /// Both groups share the name body, and the second tetrahedron is the first moved 10 along X.
    /// Their X spans are 2..6 and 12..16, so the joint centre is 9 and the object centres 4 and 14
    /// land at -5 and 5. OBJ Y runs 0..2, which gives height 2 and centre Z 1, and OBJ Z runs 0..3,
    /// which is centred to bed Y 0.
    /// </summary>
    private const string Tetrahedra =
        "g body\nv 2 0 0\nv 6 0 0\nv 4 0 3\nv 4 2 1\nf 1 2 3\nf 1 4 2\nf 2 4 3\nf 3 4 1\n" +
        "g body\nv 12 0 0\nv 16 0 0\nv 14 0 3\nv 14 2 1\nf 5 6 7\nf 5 8 6\nf 6 8 7\nf 7 8 5\n";

    [Fact]
    public void Obj_ImportsGroupsKeepingTheirPlacementOnTheBed()
    {
        var result = ObjModelImportService.Import("parts/model.obj",
            new Dictionary<string, byte[]> { ["parts/model.obj"] = Encoding.UTF8.GetBytes(Tetrahedra) });

        // A repeated group name gets a " 2" suffix. No material library is referenced, so no
        // materials are counted.
        Assert.Equal(["body", "body 2"], result.Objects.Select(item => item.Name));
        Assert.Equal(0, result.MaterialCount);
        // OBJ is Y-up: its Y becomes the height and the lowest point lands on Z = 0; the two groups
        // share one translation that centres their joint bounds.
        Assert.Equal([-5.0, 5.0], result.Objects.Select(item => Math.Round(item.Transform.Position.X, 6)));
        Assert.All(result.Objects, item =>
        {
            Assert.Equal(2, item.Transform.Size.Z, 6);
            Assert.Equal(0, item.Transform.Position.Y, 6);
            Assert.Equal(1, item.Transform.Position.Z, 6);
        });
    }

    /// <summary>
    /// The rejected forms are a parent step, a percent-encoded parent step, a rooted path, a
    /// drive-relative path, an empty segment and a colon inside a name.
    /// </summary>
    [Theory]
    [InlineData("../model.obj")]
    [InlineData("%2e%2e/model.obj")]
    [InlineData("/etc/model.obj")]
    [InlineData("C:model.obj")]
    [InlineData("parts//model.obj")]
    [InlineData("parts/a:b.obj")]
    public void ResourcePath_RejectsEscapesAndAbsolutePaths(string path) =>
        Assert.Throws<InvalidDataException>(() => ObjResourcePathValidator.NormalizeRelativeResourceName(path));

    /// <summary>
    /// Surrounding spaces are trimmed and backslashes become forward slashes.
    /// </summary>
    [Fact]
    public void ResourcePath_NormalizesSeparators() =>
        Assert.Equal("parts/model.mtl", ObjResourcePathValidator.NormalizeRelativeResourceName(" parts\\model.mtl "));

    /// <summary>
    /// The inner using block disposes the writer and the archive before ToArray, because ZipArchive
    /// writes its directory only on dispose; without that the returned bytes would not be a
    /// complete zip.
    /// </summary>
    private static byte[] ThreeMf(string resources, string build, string unit = "centimeter")
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("3D/3dmodel.model").Open()))
            writer.Write($"<model unit=\"{unit}\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">" +
                $"<resources>{resources}</resources><build>{build}</build></model>");
        return stream.ToArray();
    }

    /// <summary>
    /// A unit tetrahedron with corners at the origin and at 1 on each axis, declared with id 1.
    /// </summary>
    private const string TetraObject = "<object id=\"1\" name=\"tetra\"><mesh><vertices>" +
        "<vertex x=\"0\" y=\"0\" z=\"0\"/><vertex x=\"1\" y=\"0\" z=\"0\"/><vertex x=\"0\" y=\"1\" z=\"0\"/><vertex x=\"0\" y=\"0\" z=\"1\"/>" +
        "</vertices><triangles><triangle v1=\"0\" v2=\"2\" v3=\"1\"/><triangle v1=\"0\" v2=\"1\" v3=\"3\"/>" +
        "<triangle v1=\"1\" v2=\"2\" v3=\"3\"/><triangle v1=\"0\" v2=\"3\" v3=\"2\"/></triangles></mesh></object>";

    [Fact]
    public void ThreeMf_ReadsComponentsInMillimetres()
    {
        // The component's 3x4 matrix is the identity followed by a move of 2 in x. In centimetres
        // the tetrahedron spans x 2..3 cm, which is 20..30 mm, so the reader must flatten object 2
        // into the named tetra with size 10 and centre 25.
        var result = ThreeMfCadReader.Read(ThreeMf(
            TetraObject + "<object id=\"2\"><components><component objectid=\"1\" transform=\"1 0 0 0 1 0 0 0 1 2 0 0\"/></components></object>",
            "<item objectid=\"2\"/>"));

        var tetra = Assert.Single(result.Document.Objects);
        Assert.Equal("tetra", tetra.Name);
        Assert.Equal(10, tetra.Transform.Size.X, 4);
        Assert.Equal(25, tetra.Transform.Position.X, 4); // x spans 2..3 cm
    }

    [Fact]
    public void ThreeMf_RepeatedComponentsEndingInAnEmptyObject_ImportQuickly()
    {
        // Objects 2..21 each use the next one four times; object 22 has no components at all.
        var chain = string.Concat(Enumerable.Range(2, 20).Select(id =>
            $"<object id=\"{id}\"><components>" +
            string.Concat(Enumerable.Repeat($"<component objectid=\"{id + 1}\"/>", 4)) +
            "</components></object>")) + "<object id=\"22\"><components/></object>";
        // Item 2 reaches object 22 along 4^20 distinct component paths, so walking each path one
        // by one would not end in test time. The token passed to Read is cancelled after ten
        // seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var result = ThreeMfCadReader.Read(ThreeMf(TetraObject + chain,
            "<item objectid=\"1\"/><item objectid=\"2\"/>"), timeout.Token);

        // Only item 1 yields geometry, because the chain from item 2 ends in an empty object.
        Assert.Equal("tetra", Assert.Single(result.Document.Objects).Name);
    }

    /// <summary>
    /// The cases are an object that uses itself, a build item naming an undefined object, an
    /// unknown unit, and an empty build.
    /// </summary>
    [Theory]
    [InlineData("<object id=\"2\"><components><component objectid=\"2\"/></components></object>", "<item objectid=\"2\"/>", "millimeter")]
    [InlineData(TetraObject, "<item objectid=\"9\"/>", "millimeter")]
    [InlineData(TetraObject, "<item objectid=\"1\"/>", "parsec")]
    [InlineData(TetraObject, "", "millimeter")]
    public void ThreeMf_RejectsCyclesMissingObjectsAndUnknownUnits(string resources, string build, string unit) =>
        Assert.Throws<InvalidDataException>(() => ThreeMfCadReader.Read(ThreeMf(resources, build, unit)));
}
