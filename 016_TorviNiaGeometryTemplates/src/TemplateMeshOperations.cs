/*
 * Builds new meshes from existing ones: Combine joins several meshes into one by appending their
 * vertices and shifting each mesh's triangle indices, and Translate moves every vertex by a fixed
 * offset. Each input is validated before merging, and the merged result is validated again.
 */
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates;

/// <summary>Parametric mesh composition helpers used by plugin-owned template generators.</summary>
public static class TemplateMeshOperations
{
    /// <summary>Combines closed meshes into one closed model with stable vertex ordering.</summary>
    public static CadMeshData Combine(params CadMeshData[] meshes)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        var vertices = new List<CadMeshVertex>();
        var triangles = new List<int>();
        foreach (CadMeshData mesh in meshes)
        {
            mesh.Validate();
            // The offset is the number of vertices already appended. For example, after an
            // 8-vertex mesh, the next mesh's index 0 becomes 8 and its index 3 becomes 11.
            int offset = vertices.Count;
            vertices.AddRange(mesh.Vertices);
            triangles.AddRange(mesh.TriangleIndices.Select(index => index + offset));
        }
        var combined = new CadMeshData(vertices.ToArray(), triangles.ToArray());
        combined.Validate();
        return combined;
    }

    /// <summary>Returns a translated copy.</summary>
    public static CadMeshData Translate(CadMeshData mesh, double x, double y, double z)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A NaN or infinite offset on any axis is rejected, and the error names x whichever axis
        // failed.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }
        return new CadMeshData(
            mesh.Vertices.Select(vertex =>
            {
                return vertex with { Position = new CadVector3(vertex.Position.X + x, vertex.Position.Y + y, vertex.Position.Z + z) };
            }).ToArray(),
            (int[])mesh.TriangleIndices.Clone());
    }
}
