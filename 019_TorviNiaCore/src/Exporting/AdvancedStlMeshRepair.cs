/*
 * Holds the options for an STL mesh repair pass and the topology counts it reports, including a
 * watertightness test built from three edge counts.
 */
using System.Numerics;

namespace TorviNia.Core.Exporting;

public sealed record StlMeshAdvancedRepairOptions(
    bool FillPlanarHoles = true,
    double MaximumHoleDiameter = 10,
    bool OrientClosedComponents = true);

public sealed record StlMeshTopologyReport(
    int VertexCount,
    int TriangleCount,
    int BoundaryEdgeCount,
    int NonManifoldEdgeCount,
    int InconsistentWindingEdgeCount,
    int ConnectedComponentCount,
    double SignedVolume)
{
    /// <summary>
    /// A report passes when all three edge counts are zero, whatever its component count or signed
    /// volume.
    /// </summary>
    public bool IsWatertight =>
        BoundaryEdgeCount == 0 &&
        NonManifoldEdgeCount == 0 &&
        InconsistentWindingEdgeCount == 0;
}
