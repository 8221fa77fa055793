/*
 * Holds a bone's offset matrix and its SkeletonBoneWeight array; the fields are readonly, but the
 * array's elements remain writable.
 */
using System.Numerics;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.Animation;

public struct MeshBone
{
    public readonly Matrix4x4 OffsetMatrix;
    public readonly SkeletonBoneWeight[] Weights;

    public MeshBone(Matrix4x4 offsetMatrix, SkeletonBoneWeight[] weights)
    {
        this.OffsetMatrix = offsetMatrix;
        this.Weights = weights;
    }
}
