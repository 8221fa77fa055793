/*
 * Runs advanced geometry operations on meshes built from quads in world coordinates, and checks
 * the results with the read-only mesh analysis. A bridge between a bottom square and a top square
 * yields one closed 20 mm cube, and a mesh that is already closed is refused. An exact fillet of
 * radius 2 on the top edges stays watertight, with its corner points on the rolling circle. Path
 * sampling gives segments + 1 points for arcs and helices without the other kind's parameters.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry.Templates.Tests;

public class AdvancedMeshModifierTests
{
    // Each quad is four corners counter-clockwise seen from outside.
    static CadObject Source(params double[][][] quads)
    {
        // Each quad becomes the triangles (0, 1, 2) and (0, 2, 3), and every vertex gets the
        // normal +Z whatever its face. FromWorld wraps the mesh as a solid object named source.
        var vertices = new List<CadMeshVertex>();
        foreach (var q in quads)
            foreach (var i in new[] { 0, 1, 2, 0, 2, 3 })
                vertices.Add(new(new(q[i][0], q[i][1], q[i][2]), new(0, 0, 1)));
        return CadAdvancedGeometryExecutor.FromWorld(new CadMeshData([.. vertices], [.. Enumerable.Range(0, vertices.Count)]), "source", CadObjectRole.Solid);
    }

    /// <summary>
    /// Bottom runs clockwise seen from above, so it faces down, and Top runs counter-clockwise; on
    /// their own they are two open square loops 20 apart.
    /// </summary>
    static readonly double[][] Bottom = [[0, 0, 0], [0, 20, 0], [20, 20, 0], [20, 0, 0]], Top = [[0, 0, 20], [20, 0, 20], [20, 20, 20], [0, 20, 20]];
    /// <summary>
    /// The four further quads close the sides, giving a watertight 20 mm cube with no open loop.
    /// </summary>
    static readonly CadObject Cube = Source(Bottom, Top, [[0, 0, 0], [20, 0, 0], [20, 0, 20], [0, 0, 20]], [[0, 20, 0], [0, 20, 20], [20, 20, 20], [20, 20, 0]],
        [[0, 0, 0], [0, 0, 20], [0, 20, 20], [0, 20, 0]], [[20, 0, 0], [20, 20, 0], [20, 20, 20], [20, 0, 20]]);

    /// <summary>
    /// Run applies one definition with the given distance and segment count to the top edges and
    /// converts the result back to world coordinates.
    /// </summary>
    static CadMeshData Run(CadAdvancedGeometryKind kind, CadObject source, double distance, int segments = 4) =>
        CadAdvancedGeometryExecutor.ToWorld(CadAdvancedGeometryExecutor.Execute(new CadAdvancedGeometryDefinition
        { Kind = kind, Distance = distance, Segments = segments, Edges = CadFeatureEdgeSelection.Top }, source, "result", CadObjectRole.Solid));

    [Fact]
    public void BridgeJoinsTheTwoOpenLoopsIntoOneClosedBody()
    {
        var mesh = Run(CadAdvancedGeometryKind.Bridge, Source(Bottom, Top), 5);
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh);
        Assert.True(report.IsWatertight);
        Assert.Equal(1, report.ConnectedComponentCount);
        // The bridged body is the 20 mm cube, 20³ = 8000.
        Assert.Equal(8000, report.SignedVolume, 1);
        // A gap of 20 and more in rows of at most 5 mm: the band has inner rings.
        Assert.Contains(mesh.Vertices, v => v.Position.Z is > 1e-3 and < 20 - 1e-3);
    }

    /// <summary>
    /// The closed cube has no open loops, so the bridge throws InvalidDataException.
    /// </summary>
    [Fact]
    public void BridgeRefusesAMeshWithoutTwoOpenLoops() =>
        Assert.Throws<InvalidDataException>(() => Run(CadAdvancedGeometryKind.Bridge, Cube, 5));

    [Fact]
    public void ExactFilletMeetsTheFacesAtTheRadius()
    {
        var mesh = Run(CadAdvancedGeometryKind.ExactFillet, Cube, 2);
        Assert.True(StlMeshAdvancedRepair.AnalyzeReadOnly(mesh).IsWatertight);
        // Rounding the top edges with radius 2 pulls the flat top in to x 2 … 18.
        var top = mesh.Vertices.Where(v => Math.Abs(v.Position.Z - 20) < 1e-3).Select(v => v.Position.X).ToArray();
        Assert.Equal(2, top.Min(), 3);
        Assert.Equal(18, top.Max(), 3);
        // Corners lie on the rolling circle about x 2, z 18: the 45° one at (2 − √2, 18 + √2).
        Assert.Contains(mesh.Vertices, v => Math.Abs(v.Position.X - (2 - Math.Sqrt(2))) < 1e-3 && Math.Abs(v.Position.Z - (18 + Math.Sqrt(2))) < 1e-3);
    }

    [Fact]
    public void ArcPathSamplesWithoutHelixParameters()
    {
        var path = CadAdvancedSurfaceBuilder.SamplePath(new CadPathDefinition
        { Kind = CadPathKind.Arc, Radius = 10, AngleDegrees = 90, Turns = 0, Pitch = 0, Segments = 8 });
        // Eight segments give nine samples, and the 90° arc of radius 10 runs from x 10 to y 10.
        Assert.Equal(9, path.Length);
        Assert.Equal(10, path[0].X, 3);
        Assert.Equal(10, path[^1].Y, 3);
    }

    [Fact]
    public void HelixPathSamplesWithoutArcAngle()
    {
        var path = CadAdvancedSurfaceBuilder.SamplePath(new CadPathDefinition
        { Kind = CadPathKind.Helix, Radius = 10, AngleDegrees = 0, Turns = 2, Pitch = 5, Segments = 16 });
        // Sixteen segments give 17 samples, and two turns at pitch 5 rise to z 10.
        Assert.Equal(17, path.Length);
        Assert.Equal(10, path[^1].Z, 3);
    }
}
