/*
 * Tests drive ModelWorkspaceService from loading generated STL files through editing operations to
 * exported STL and 3MF project archives. WriteBoxStl writes ASCII STL text for one or more
 * axis-aligned boxes of twelve triangles each into a temporary directory that belongs to one test.
 * Each test loads those files, applies one operation, and then checks the snapshot's object
 * counts, triangle counts or bounds, or parses the written file. The operations are cut, split,
 * array, boolean, scale, face paint or history. Interactive paint edits sit between
 * BeginInteractiveEdit and CommitInteractiveEdit, and history tests set CaptureTaskIdentity before
 * the step they later undo.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace.Tests;

public sealed class WorkspaceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into its own directory, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("workspace-tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>An ASCII STL of axis-aligned boxes from (offset, 0, 0) to (offset + x, y, z), one per offset.</summary>
    private string WriteBoxStl(string name, double x, double y, double z, params double[] offsets)
    {
        // Two triangles per box face, as indices into the eight corners below: corners 0 to 3 lie
        // at z = 0 and corners 4 to 7 at z = top, in the same order.
        int[][] faces =
        [
            [0, 2, 1], [0, 3, 2], [4, 5, 6], [4, 6, 7], [0, 1, 5], [0, 5, 4],
            [1, 2, 6], [1, 6, 5], [2, 3, 7], [2, 7, 6], [3, 0, 4], [3, 4, 7],
        ];
        var text = new StringBuilder("solid box\n");
        // With no offsets one box is written at 0; offsets 0 and 30 with x = 10 give boxes
        // spanning 0–10 and 30–40, which share no vertex.
        foreach (double offset in offsets.Length == 0 ? [0d] : offsets)
        {
            double[][] corners =
            [
                [offset, 0, 0], [offset + x, 0, 0], [offset + x, y, 0], [offset, y, 0],
                [offset, 0, z], [offset + x, 0, z], [offset + x, y, z], [offset, y, z],
            ];
            foreach (int[] face in faces)
            {
                text.Append("facet normal 0 0 0\nouter loop\n");
                foreach (int corner in face)
                {
                    // The invariant culture keeps a dot as the decimal separator whatever the
                    // machine's locale, so the STL parses the same everywhere.
                    text.Append(CultureInfo.InvariantCulture, $"vertex {corners[corner][0]} {corners[corner][1]} {corners[corner][2]}\n");
                }
                text.Append("endloop\nendfacet\n");
            }
        }
        text.Append("endsolid box\n");
        string path = Path.Combine(_directory, name);
        File.WriteAllText(path, text.ToString());
        return path;
    }

    [Fact]
    public async Task LoadedStlIsCutInTwoAndExportedAsBinaryStl()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 20, 20, 20)]);
        Assert.Single(workspace.CreateSnapshot().Objects);

        // The plane passes through the centre of the 20 mm box with normal +Z, so it halves the
        // box at z = 10.
        var result = workspace.CutSelectedByPlane(new WorkspaceCutPlane(new(10, 10, 10), new(0, 0, 1)));

        Assert.True(result.NegativeTriangles > 0 && result.PositiveTriangles > 0);
        Assert.Equal(2, workspace.CreateSnapshot().Objects.Count);
        string exported = await workspace.ExportSliceInputAsync(Path.Combine(_directory, "plate.stl"));
        byte[] stl = await File.ReadAllBytesAsync(exported);
        // Binary STL has an 80-byte header, a little-endian uint32 triangle count at offset 80,
        // then 50 bytes per triangle (twelve 4-byte floats plus a 2-byte attribute), so 24
        // triangles make 84 + 1200 = 1284 bytes.
        uint triangles = BinaryPrimitives.ReadUInt32LittleEndian(stl.AsSpan(80));
        // Two closed box halves need at least twelve triangles each.
        Assert.True(triangles >= 24);
        Assert.Equal(84 + 50L * triangles, stl.Length);
    }

    [Fact]
    public async Task ProjectArchiveRoundTripKeepsObjectsTransformsAndProperties()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("a.stl", 10, 10, 10), WriteBoxStl("b.stl", 30, 10, 5)]);
        // The reopened objects' MinX is compared with the values taken after this move, so the
        // translation has to survive the archive.
        workspace.TranslateSelected(5, 0, 0);
        var before = workspace.CreateSnapshot().Objects;
        string project = Path.Combine(_directory, "project.3mf");
        await workspace.SaveProjectAsync(project, new Dictionary<string, string> { ["layer_height"] = "0.2" });

        var reopened = new ModelWorkspaceService();
        var properties = await reopened.LoadProjectWithPropertiesAsync(project);

        var after = reopened.CreateSnapshot().Objects;
        Assert.Equal(before.Select(item => item.Name), after.Select(item => item.Name));
        Assert.Equal(before.Select(item => item.TriangleCount), after.Select(item => item.TriangleCount));
        Assert.Equal(before.Select(item => Math.Round(item.Bounds.MinX, 3)), after.Select(item => Math.Round(item.Bounds.MinX, 3)));
        Assert.Equal("0.2", properties!["layer_height"]);
    }

    [Theory]
    [InlineData("model.obj")]
    [InlineData("missing.stl")]
    public async Task LoadRejectsWhatIsNoStlFile(string name)
    {
        string path = Path.Combine(_directory, name);
        // The .obj file exists but is not STL, while missing.stl is never written; the load
        // rejects both with FileNotFoundException.
        if (name.EndsWith(".obj", StringComparison.Ordinal))
        {
            File.WriteAllText(path, "v 0 0 0\n");
        }
        await Assert.ThrowsAsync<FileNotFoundException>(() => new ModelWorkspaceService().LoadAsync([path]));
    }

    [Fact]
    public async Task DovetailCutGivesTheLowerPartItsTongue()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 20, 20, 20)]);

        var result = workspace.CutSelectedByPlane(new WorkspaceCutPlane(new(10, 10, 10), new(0, 0, 1)), [], new WorkspaceCutGroove(Width: 4, Depth: 3));

        // The tongue's strip reaches its half span each way along the section (with no span it is
        // flat and the cut fails), so the 10 mm lower part gains its 3 mm tongue.
        Assert.Equal(2, result.KeptPartCount);
        Assert.Equal(13, workspace.CreateSnapshot().Objects.Max(item => item.Bounds.MaxZ - item.Bounds.MinZ), 3);
    }

    /// <summary>
    /// The three rows are a point at z = 50, above the 0–20 box, so the plane misses it; a zero
    /// normal, which has no direction; and both flags false, which is rejected as
    /// ArgumentException.
    /// </summary>
    public static TheoryData<WorkspaceCutPlane, Type> InvalidCutPlanes => new()
    {
        { new WorkspaceCutPlane(new(10, 10, 50), new(0, 0, 1)), typeof(ArgumentOutOfRangeException) },
        { new WorkspaceCutPlane(new(10, 10, 10), new(0, 0, 0)), typeof(ArgumentOutOfRangeException) },
        { new WorkspaceCutPlane(new(10, 10, 10), new(0, 0, 1), false, false), typeof(ArgumentException) },
    };

    [Theory]
    [MemberData(nameof(InvalidCutPlanes))]
    public async Task InvalidCutPlaneIsRejectedAndLeavesTheModelWhole(WorkspaceCutPlane plane, Type expected)
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 20, 20, 20)]);

        // IsType demands the exact type, which matters because ArgumentOutOfRangeException derives
        // from ArgumentException; Record.Exception catches the throw so the next line can check
        // that the model stayed one object.
        Assert.IsType(expected, Record.Exception(() => workspace.CutSelectedByPlane(plane)));
        Assert.Single(workspace.CreateSnapshot().Objects);
    }

    [Fact]
    public async Task SplitSeparatesDisjointShellsIntoObjects()
    {
        var workspace = new ModelWorkspaceService();
        // Boxes at x 0–10 and 30–40 load as one object of 24 triangles.
        await workspace.LoadAsync([WriteBoxStl("pair.stl", 10, 10, 10, 0, 30)]);

        workspace.SplitSelectedIntoParts();

        // Splitting yields one object for each disjoint shell, twelve triangles each.
        Assert.Equal([12, 12], workspace.CreateSnapshot().Objects.Select(item => item.TriangleCount));
    }

    [Fact]
    public async Task LinearArrayAddsSpacedCopies()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 10, 10, 10)]);

        // A count of 3 means the original plus two copies, so two ids are created, spaced 15 mm
        // apart along X.
        var result = workspace.CreateLinearArray(TransformAxis.X, 3, 15);

        var objects = workspace.CreateSnapshot().Objects;
        Assert.Equal(2, result.CreatedObjectIds.Count);
        // Each MinX is taken relative to the first object's MinX and rounded to three places, so
        // float error does not break the comparison with 0, 15 and 30.
        Assert.Equal([0d, 15d, 30d], objects.Select(item => Math.Round(item.Bounds.MinX - objects[0].Bounds.MinX, 3)));
    }

    [Fact]
    public async Task BooleanUnionReplacesTheSelectionWithOneObject()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("a.stl", 10, 10, 10), WriteBoxStl("b.stl", 10, 10, 10)]);
        workspace.SelectAllModels();

        workspace.ApplyBooleanToSelection(BooleanOperationKind.Union);

        Assert.Single(workspace.CreateSnapshot().Objects);
    }

    [Fact]
    public async Task SavedUnionIsOneBodyClosedByItsVertexIndices()
    {
        var workspace = new ModelWorkspaceService();
        // The second box is offset by 5, so the boxes span 0–10 and 5–15 and overlap, and the
        // union has to merge them into one body.
        await workspace.LoadAsync([WriteBoxStl("a.stl", 10, 10, 10), WriteBoxStl("b.stl", 10, 10, 10, 5)]);
        workspace.SelectAllModels();
        workspace.ApplyBooleanToSelection(BooleanOperationKind.Union);
        string project = Path.Combine(_directory, "union.3mf");
        await workspace.SaveProjectAsync(project, new Dictionary<string, string>());

        // In the 3MF every edge (a pair of vertex indices) is shared by exactly two triangles.
        using var archive = System.IO.Compression.ZipFile.OpenRead(project);
        using var model = archive.GetEntry("3D/3dmodel.model")!.Open();
        // Triangles are matched by local name so the 3MF namespace doesn't matter; v1 to v3 index
        // the shared vertex list.
        var triangles = System.Xml.Linq.XDocument.Load(model).Descendants().Where(element => element.Name.LocalName == "triangle")
            .Select(triangle => new[] { "v1", "v2", "v3" }.Select(name => (int)triangle.Attribute(name)!).ToArray()).ToArray();
        // Each edge is stored as a (min, max) pair, so (3, 7) and (7, 3) group together; a mesh
        // that duplicated vertices instead of sharing indices would give edges a use count of 1.
        var edgeUses = triangles.SelectMany(corners => Enumerable.Range(0, 3)
                .Select(corner => (Math.Min(corners[corner], corners[(corner + 1) % 3]), Math.Max(corners[corner], corners[(corner + 1) % 3]))))
            .GroupBy(edge => edge).Select(edge => edge.Count());
        Assert.All(edgeUses, uses => Assert.Equal(2, uses));
    }

    [Fact]
    public async Task ErasingAHeightBandRemovesTheMaterialPaintedThere()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 10, 10, 10)]);
        var bounds = workspace.CreateSnapshot().Objects[0].Bounds;
        // The point sits at the middle of X, at the minimum Y and 1 mm below the box's bottom.
        var below = new WorkspacePoint3((bounds.MinX + bounds.MaxX) / 2, bounds.MinY, bounds.MinZ - 1);

        workspace.BeginInteractiveEdit();
        // The call returns the number of triangles painted: all twelve of the box's.
        Assert.Equal(12, workspace.AddFacePaintInteractive(WorkspaceFacePaintKind.MaterialExtruder, 0, below, 20, 2, WorkspaceFaceSelectionMode.HeightRange));
        // Erasing with the same point and selection mode must report a change, and after the
        // commit no paint is left.
        Assert.True(workspace.EraseMaterialFacePaintInteractive(0, below, 20, WorkspaceFaceSelectionMode.HeightRange));
        workspace.CommitInteractiveEdit();

        Assert.Empty(workspace.CaptureFacePaints());
    }

    [Fact]
    public async Task ScalingTwoObjectsTwentyfoldMakesEachTwentyTimesAsWide()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("a.stl", 10, 10, 10), WriteBoxStl("b.stl", 10, 10, 10)]);
        workspace.SelectAllModels();

        // A scale factor of 20 turns each 10 mm width into 200 mm, and each object is checked on
        // its own.
        workspace.ScaleSelected(20);

        Assert.All(workspace.CreateSnapshot().Objects, item => Assert.Equal(200, item.Bounds.MaxX - item.Bounds.MinX, 3));
    }

    [Fact]
    public async Task SavingRewritesTheTaskIdentityThatUndoRestores()
    {
        var workspace = new ModelWorkspaceService();
        await workspace.LoadAsync([WriteBoxStl("box.stl", 10, 10, 10)]);
        // The saved identity differs from the unsaved one only in ProjectPath.
        var unsaved = new WorkspaceTaskIdentity("Box", "box.stl", "box.stl", "", "", "", false);
        var saved = unsaved with { ProjectPath = "box.3mf" };
        // The history entry made by CreateLinearArray takes its identity from this callback, so it
        // records unsaved.
        workspace.CaptureTaskIdentity = () => unsaved;
        workspace.CreateLinearArray(TransformAxis.X, 2, 15);

        // Rewriting swaps unsaved for saved in the recorded history, so undoing the array restores
        // saved rather than the identity captured at the time.
        workspace.RewriteHistoryTaskIdentity(unsaved, saved);

        Assert.True(workspace.Undo());
        Assert.Equal(saved, workspace.RestoredTaskIdentity);
    }
}
