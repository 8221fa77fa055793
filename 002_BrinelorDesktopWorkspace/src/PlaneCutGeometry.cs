/*
 * Immutable records describe a plane cut: a preview holding the plane, its centre, four corners,
 * normal tip and optional connector and groove previews, and a result holding the triangle count
 * on each side of the plane.
 */
using TorviNia.Core.Printing;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceCutGroovePreview(
    WorkspaceCutGroove Groove,
    IReadOnlyList<WorkspaceCutGrooveStripPreview> Strips);

public sealed record WorkspaceCutPlanePreview(
    Guid ObjectId,
    WorkspaceCutPlane Plane,
    WorkspacePoint3 Center,
    WorkspacePoint3 FirstCorner,
    WorkspacePoint3 SecondCorner,
    WorkspacePoint3 ThirdCorner,
    WorkspacePoint3 FourthCorner,
    WorkspacePoint3 NormalTip,
    IReadOnlyList<WorkspaceCutConnectorPreview>? ConnectorPreviews = null,
    WorkspaceCutGroovePreview? GroovePreview = null)
{
    /// <summary>
    /// A new list is built on each access, always in first-to-fourth corner order.
    /// </summary>
    public IReadOnlyList<WorkspacePoint3> Corners =>
    [
        FirstCorner,
        SecondCorner,
        ThirdCorner,
        FourthCorner
    ];

    /// <summary>
    /// A null connector list reads as an empty array, so callers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<WorkspaceCutConnectorPreview> Connectors =>
        ConnectorPreviews ?? Array.Empty<WorkspaceCutConnectorPreview>();
}

public sealed record WorkspacePlaneCutResult(
    WorkspaceCutPlane Plane,
    int NegativeTriangles,
    int PositiveTriangles,
    int ConnectorObjectCount = 0)
{
    /// <summary>
    /// A side counts as a kept part only if it has triangles; for example, 120 and 0 triangles with
    /// 2 connectors gives 1 + 0 + 2 = 3.
    /// </summary>
    public int KeptPartCount =>
        (NegativeTriangles > 0 ? 1 : 0) +
        (PositiveTriangles > 0 ? 1 : 0) + ConnectorObjectCount;
}
