/*
 * Tests the model workspace preview control and the viewport's move-preview math. The first test
 * runs on the shared app's UI thread: it loads a copied demo STL into a workspace, lays out a 900
 * by 500 preview, builds its software geometry, then reads a private field by reflection to check
 * the kept smooth normals fit the surface's triangle count. The second is plain math on the
 * transient move transform and needs no UI thread.
 */
using System.Numerics;
using System.Reflection;
using Avalonia;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The model workspace preview and its viewport rules.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class WorkspacePreviewTests(HeadlessApp app)
{
    [Fact]
    public void SoftwareGeometry_BuiltForACylinder_KeepsItsSmoothNormalsForTheFrames() => app.Run(() =>
    {
        // The asset is copied under the app's Root, so the file lives in the test run's own
        // folder.
        var path = Path.Combine(Directory.CreateDirectory(app.Root).FullName, "smooth-cylinder.stl");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl"), path, overwrite: true);
        var workspace = new ModelWorkspaceService();
        RunUntilDone(workspace.LoadAsync([path]));
        var snapshot = workspace.CreateSnapshot();
        var preview = new ModelWorkspacePreviewControl { Snapshot = snapshot };
        preview.Measure(new Size(900, 500));
        preview.Arrange(new Rect(0, 0, 900, 500));

        RunUntilDone(preview.EnsureSoftwareGeometryAsync(snapshot));

        Assert.True(preview.TryGetSoftwareSurface(snapshot, out var triangles, out _));
        var normals = typeof(ModelWorkspacePreviewControl)
            .GetField("_completeSoftwareNormals", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(preview) as SoftwareSmoothNormals;
        Assert.NotNull(normals);
        Assert.True(normals.Matches(triangles.Count));
    });

    [Fact]
    public void TransientMovePreview_OnAPlaneHandle_MovesAlongBothAxesOfThatPlane()
    {
        // On a plane handle the deltas 3 and 4 go to that plane's two axes in order: XZ puts 3 on
        // X and 4 on Z, leaving Y at 0.
        Vector3 Moved(WorkspaceTransformAxis axis) => OrcaViewportInteractionPolicy.CreateTransientPostTransform(
            WorkspaceGizmoMode.Move, axis, 3, 4, new WorkspacePoint3(1, 2, 3)).Translation;

        Assert.Equal(new Vector3(3, 4, 0), Moved(WorkspaceTransformAxis.XY));
        Assert.Equal(new Vector3(3, 0, 4), Moved(WorkspaceTransformAxis.XZ));
        Assert.Equal(new Vector3(0, 3, 4), Moved(WorkspaceTransformAxis.YZ));
    }
}
