/*
 * Declares immutable records for mesh workspace operations: lay-on-face rotations and alignment,
 * repair settings, topology counts with a watertightness test, and analysis progress tagged with a
 * stage.
 */
using TorviNia.Core.Exporting;

namespace Brinelor.Desktop.Workspace;

public sealed record LayOnFaceResult(double RotationX, double RotationY, double RotationZ, double FaceHeight, double AlignmentDot);

public sealed record WorkspaceMeshRepairOptions(bool FillPlanarHoles = true, double MaximumHoleDiameter = 10, bool OrientClosedComponents = true);

public sealed record WorkspaceMeshTopology(int VertexCount, int TriangleCount, int BoundaryEdgeCount, int NonManifoldEdgeCount, int InconsistentWindingEdgeCount, int ConnectedComponentCount, double SignedVolume)
{
    /// <summary>
    /// True only when all three edge-defect counts are zero; component count and signed volume play
    /// no part.
    /// </summary>
    public bool IsWatertight => BoundaryEdgeCount == 0 && NonManifoldEdgeCount == 0 && InconsistentWindingEdgeCount == 0;
}

public readonly record struct WorkspaceMeshAnalysisProgress(double Percent, StlMeshTopologyAnalysisStage Stage, int CompletedItems, int TotalItems);
