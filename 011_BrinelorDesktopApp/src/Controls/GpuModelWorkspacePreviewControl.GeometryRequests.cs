/*
 * Declares private record types for the preview control: a request pairing a render mesh with its
 * key and target, and the GPU geometry prepared from it.
 */
using Avalonia.Controls;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private sealed partial record GeometryKey;

    private sealed record GeometryRequest(WorkspaceRenderMesh Mesh, GeometryKey Key, int AdmittedTarget);
    /// <summary>
    /// Record equality compares the SourceTriangleIndices array by reference, so two instances with
    /// equal contents but separate arrays are unequal.
    /// </summary>
    private sealed record PreparedModelGeometry(GpuMeshGeometry Geometry,
        int[] SourceTriangleIndices,
        WorkspaceDisplayMesh Display);
}
