using System.Numerics;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Represents the result of a hit test with submesh information
/// </summary>
public class SubMeshHitTestResult : RayHitTestResult
{
    /// <summary>
    /// The index of the submesh on which the hit was detected
    /// </summary>
    public int SubMeshIndex;

    /// <summary>
    /// Initializes a new SubMeshHitTestResult instance.
    /// </summary>
    /// <param name="hitPosition">The position of the hit</param>
    /// <param name="hitSceneNode">The SceneNode that was hit</param>
    /// <param name="distanceToRayOrigin">The distance of the hit position from the origin of the Ray used for hit testing.</param>
    /// <param name="subMeshIndex">The index of the submesh on which the hit was detected</param>
    public SubMeshHitTestResult(Vector3 hitPosition, SceneNode hitSceneNode, float distanceToRayOrigin, int subMeshIndex)
        : base(hitPosition, hitSceneNode, distanceToRayOrigin)
    {
        SubMeshIndex = subMeshIndex;
    }

    /// <summary>
    /// Initializes a new SubMeshHitTestResult instance.
    /// </summary>
    /// <param name="rayHitTestResult">The source RayHitTestResult</param>
    /// <param name="subMeshIndex">The index of the submesh on which the hit was detected</param>
    public SubMeshHitTestResult(RayHitTestResult rayHitTestResult, int subMeshIndex)
        : base(rayHitTestResult.HitPosition, rayHitTestResult.HitSceneNode, rayHitTestResult.DistanceToRayOrigin)
    {
        SubMeshIndex        = subMeshIndex;

        TriangleIndex       = rayHitTestResult.TriangleIndex;
        IsBackFacing        = rayHitTestResult.IsBackFacing;
    }

    /// <inheritdoc/>
    public override bool IsSameObject(HitTestResult otherHitTestResult)
    {
        if (!base.IsSameObject(otherHitTestResult))
            return false;

        if (otherHitTestResult is not SubMeshHitTestResult otherSubMeshHitTestResult)
            return false;

        return SubMeshIndex == otherSubMeshHitTestResult.SubMeshIndex;
    }

    /// <summary>
    /// Returns a string that represents the current SubMeshHitTestResult.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return $"Position: {HitPosition}, Distance: {DistanceToRayOrigin}, SubMeshIndex: {SubMeshIndex}, SceneNode: {HitSceneNode?.ToString() ?? "NULL"})";
    }
}
