/*
 * Encodes and decodes a triangle mesh in a fixed binary layout. The layout has three Int32 header
 * fields (signature, vertex count, index count), then eight doubles per vertex, then one Int32 per
 * index. GetLength computes the exact size both sides rely on. Read checks that size against the
 * caller's declared length and the limits before it allocates any arrays. Every loop polls
 * cancellation every 4096 elements.
 */
using TorviNia.Core.Models;
using System.Text;
namespace TorviNia.Core.Services;
internal static class CadBinaryMeshCodec
{
    /// <summary>
    /// Sixty-four bytes is eight 8-byte doubles: position XYZ, normal XYZ and texture UV.
    /// </summary>
    private const int Signature=0x314D4350, VertexBytes=64;
    internal static long GetLength(int vertices,int indices)
    {
        if(vertices<3||indices<3||indices%3!=0) throw new InvalidDataException("网格二进制数量无效。");
        // Twelve header bytes plus the arrays; for 3 vertices and 3 indices that is 12 + 192 + 12
        // = 216.
        return checked(12L+(long)vertices*VertexBytes+(long)indices*4L);
    }
    internal static void Write(CadMeshData mesh,Stream destination,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mesh);ArgumentNullException.ThrowIfNull(destination);mesh.Validate(cancellationToken);
        // The writer leaves the stream open, so the caller still owns and disposes destination.
        using var writer=new BinaryWriter(destination,Encoding.UTF8,true);writer.Write(Signature);writer.Write(mesh.Vertices.Length);writer.Write(mesh.TriangleIndices.Length);
        for(int index=0;index<mesh.Vertices.Length;index++)
        {
            // index & 4095 is zero at 0, 4096, 8192 and so on.
            if((index&4095)==0)cancellationToken.ThrowIfCancellationRequested();
            CadMeshVertex vertex=mesh.Vertices[index];
            writer.Write(vertex.Position.X);writer.Write(vertex.Position.Y);writer.Write(vertex.Position.Z);
            writer.Write(vertex.Normal.X);writer.Write(vertex.Normal.Y);writer.Write(vertex.Normal.Z);
            writer.Write(vertex.TextureCoordinate.X);writer.Write(vertex.TextureCoordinate.Y);
        }
        for(int index=0;index<mesh.TriangleIndices.Length;index++)
        {
            if((index&4095)==0)cancellationToken.ThrowIfCancellationRequested();
            writer.Write(mesh.TriangleIndices[index]);
        }
        cancellationToken.ThrowIfCancellationRequested();
    }
    internal static CadMeshData Read(Stream source,long declaredLength,CadMeshLimits limits,CancellationToken cancellationToken,Action<int,int>? beforeAllocation=null)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(limits);limits.Validate();cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var reader=new BinaryReader(source,Encoding.UTF8,true);
            if(reader.ReadInt32()!=Signature)throw new InvalidDataException("网格二进制格式不兼容。");
            int vertexCount=reader.ReadInt32(),indexCount=reader.ReadInt32();
            // Negative counts pass the limit checks but GetLength rejects them, and it too runs
            // before allocation.
            if(vertexCount>limits.MaximumVertices||indexCount>limits.MaximumIndices||GetLength(vertexCount,indexCount)!=declaredLength)throw new InvalidDataException("网格二进制长度或资源预算不一致。");
            // Lets the caller see the validated counts before the arrays are created.
            beforeAllocation?.Invoke(vertexCount,indexCount);
            var vertices=new CadMeshVertex[vertexCount];var indices=new int[indexCount];
            for(int index=0;index<vertices.Length;index++)
            {
                if((index&4095)==0)cancellationToken.ThrowIfCancellationRequested();
                vertices[index]=new CadMeshVertex(new CadVector3(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble()),new CadVector3(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble()),new CadVector2(reader.ReadDouble(),reader.ReadDouble()));
            }
            for(int index=0;index<indices.Length;index++){if((index&4095)==0)cancellationToken.ThrowIfCancellationRequested();indices[index]=reader.ReadInt32();}
            // Any byte after the last index means the declared length was wrong, so the data is
            // rejected.
            if(source.ReadByte()!=-1)throw new InvalidDataException("网格二进制含尾随数据。");
            // The read mesh carries the given limits and is validated, just as Write validates its
            // input.
            var mesh=new CadMeshData(vertices,indices){Limits=limits};mesh.Validate(cancellationToken);return mesh;
        }catch(EndOfStreamException error){throw new InvalidDataException("网格二进制资源被截断。",error);}
    }
}
