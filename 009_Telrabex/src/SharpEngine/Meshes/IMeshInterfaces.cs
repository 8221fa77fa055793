using System.Numerics;
namespace Telrabex.SharpEngine.Meshes;

/// <summary>A mesh of triangles.</summary>
public interface ITriangularMesh
{
    void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3);
}

/// <summary>A mesh with triangle indices.</summary>
public interface ITriangleIndicesMesh
{
    int[]? TriangleIndices { get; }
}
