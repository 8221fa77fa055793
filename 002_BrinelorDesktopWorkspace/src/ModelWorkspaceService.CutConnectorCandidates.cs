using System.Numerics;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Adds the template placed at (u, v) when its footprint, widened by the edge margin, stays
    /// inside the section (16 samples round the rim) and it passes the checks a cut applies.
    /// </summary>
    private static void TryAddCutConnectorCandidate(
        List<WorkspaceCutConnector> candidates,
        WorkspaceItem selected,
        WorkspaceCutPlane plane,
        WorkspaceCutConnector template,
        Vector3 planePoint,
        Vector3 axisU,
        Vector3 axisV,
        double footprintRadius,
        double u,
        double v)
    {
        var candidate = template with { PlaneU = u, PlaneV = v };
        Vector3 center = planePoint + axisU * (float)u + axisV * (float)v;
        for (int segment = 0; segment < 16; segment++)
        {
            double angle = 2 * Math.PI * segment / 16;
            Vector3 rim = center + axisU * (float)(Math.Cos(angle) * footprintRadius) + axisV * (float)(Math.Sin(angle) * footprintRadius);
            if (!IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(rim))))
                return;
        }
        try
        {
            ValidateCutConnectors(selected, plane, [candidate], axisU, axisV);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        candidates.Add(candidate);
    }

    /// <summary>Distance between two connector centres on the cut plane.</summary>
    private static double ConnectorDistance(WorkspaceCutConnector first, WorkspaceCutConnector second)
    {
        double u = first.PlaneU - second.PlaneU;
        double v = first.PlaneV - second.PlaneV;
        return Math.Sqrt(u * u + v * v);
    }
}
