/*
 * Pairs a vertex id with a float weight as a mutable value type.
 */
namespace Telrabex.SharpEngine.Animation;
public struct SkeletonBoneWeight
{
    public int   VertexId;
    public float Weight;

    public SkeletonBoneWeight(int vertexId, float weight)
    {
        VertexId = vertexId;
        Weight = weight;
    }
}
