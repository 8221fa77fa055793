using System.Linq;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl
{
    /// <summary>
    /// Pixels each triangle of the snapshot's preview list grows by. The workspace samples that
    /// list from the visible meshes under a triangle budget (ModelWorkspaceService: 12,000), so a
    /// sampled list leaves hairline gaps between its triangles; growing each one by a pixel closes
    /// them. A list holding every visible triangle is drawn exactly (0).
    /// </summary>
    private static double GetPreviewExpansionPixels(ModelWorkspaceSnapshot snapshot, int previewTriangleCount)
    {
        long visibleTriangles = snapshot.RenderMeshes.Sum(mesh => (long)mesh.Mesh.TriangleIndices.Length / 3);
        return previewTriangleCount > 0 && previewTriangleCount < visibleTriangles ? 1d : 0d;
    }
}
