/*
 * Converts a CAD mesh into GPU vertex data. If any normal is near zero, normals for the whole mesh
 * are rebuilt first. Each vertex is then mapped to Y-up coordinates, optionally pushed along its
 * normal, and narrowed to float. Triangle indices pass through unchanged, and cancellation is
 * polled periodically in both loops.
 */
using System;
using System.Threading;
using Telrabex.SharpEngine.Common;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Controls;

internal static class GpuMeshGeometryBuilder
{
    /// <summary>
    /// Squared-length threshold, so any normal of length at most 1e-5 counts as unusable.
    /// </summary>
    private const double MinimumNormalLengthSquared = 1e-10d;

    internal static GpuMeshGeometry Build(
        CadMeshData source,
        float normalOffset = 0f,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(cancellationToken);

        CadMeshData meshForUpload = HasUsableNormals(source, cancellationToken)
            ? source
            : CadMeshNormalBuilder.Rebuild(source, 30d, cancellationToken);
        PositionNormalTextureVertex[] vertices = new PositionNormalTextureVertex[meshForUpload.Vertices.Length];
        for (int index = 0; index < meshForUpload.Vertices.Length; index++)
        {
            // Masking with 4095 is zero only at indices 0, 4096, 8192 and so on, so the
            // cancellation check runs once per 4096 vertices.
            if ((index & 4095) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            CadMeshVertex source_vertex = meshForUpload.Vertices[index];
            System.Numerics.Vector3 cadPosition = CadCoordinateSystem.CadToYUp(ToVector(source_vertex.Position));
            System.Numerics.Vector3 cadNormal = System.Numerics.Vector3.Normalize(CadCoordinateSystem.CadToYUp(ToVector(source_vertex.Normal)));
            // Moves the vertex along its unit normal, so an offset of 0.01 shifts it 0.01 units;
            // the default of 0 leaves the position unchanged.
            System.Numerics.Vector3 displayPosition = cadPosition + cadNormal * normalOffset;
            vertices[index] = new PositionNormalTextureVertex(
                displayPosition,
                cadNormal,
                new System.Numerics.Vector2(
                    (float)source_vertex.TextureCoordinate.X,
                    (float)source_vertex.TextureCoordinate.Y));
        }

        // The index array is the same instance the mesh holds, not a copy.
        return new GpuMeshGeometry(vertices, meshForUpload.TriangleIndices);
    }

    private static bool HasUsableNormals(
        CadMeshData mesh,
        CancellationToken cancellationToken)
    {
        for (int index = 0; index < mesh.Vertices.Length; index++)
        {
            if ((index & 4095) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            CadVector3 normal = mesh.Vertices[index].Normal;
            double lengthSquared = normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z;
            // Returns at the first short normal, so the remaining vertices are not scanned.
            if (lengthSquared <= MinimumNormalLengthSquared)
                return false;
        }

        return true;
    }

    private static System.Numerics.Vector3 ToVector(CadVector3 value)
        => new((float)value.X, (float)value.Y, (float)value.Z);
}
