using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// CustomMesh can be used to provide custom vertices and indices GpuBuffer.
/// <para></para>
/// It is the responsibility of the caller to correctly specify all required information.
/// <para>
/// <b>Important:</b> This way some users can used CustomMesh to display triangles that are calculated
/// by some 3rd party processign code. But typically we do not recoment using CustomMesh.
/// </para>
/// <para>
/// For more information see GetBuildInMeshDescription
/// </para>
/// </summary>
public class CustomMesh : Mesh
{
    public CustomMesh(GpuBuffer vertexBuffer, GpuBuffer indexBuffer, int vertexCount, int indexCount, BoundingBox boundingBox, VertexBufferDescription vertexBufferDescription,
        int indexOffset = 0, PrimitiveTopology primitiveTopology = PrimitiveTopology.TriangleList, IndexType indexBufferType = IndexType.Uint32, string? name = null) : base(name)
    {
        SetCustomVertexBuffer(vertexBuffer, null);
        SetCustomIndexBuffer(indexBuffer, 0, -1, IndexType.Uint32);
        
        VertexCount = (uint) vertexCount;
        IndexCount = (uint) indexCount;
        IndexOffset = (uint) indexOffset;
        BoundingBox = boundingBox;
        VertexBufferDescription = vertexBufferDescription;
        PrimitiveTopology = primitiveTopology;
        IndexBufferType = indexBufferType;
    }

    public override string GetDetailsText(bool showVertices = true, bool showTriangleIndices = true, bool showTriangles = true, int maxVerticesCount = 100, int maxTriangleIndicesCount = 300, int maxTrianglesCount = 100)
    {
        var sb = new StringBuilder();

        GetOverviewText(sb, true, true, true, true, true);

        return sb.ToString();
    }
}
