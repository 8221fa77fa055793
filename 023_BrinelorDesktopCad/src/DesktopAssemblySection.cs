/*
 * Cuts every world mesh of a snapshot at a horizontal plane and keeps only the parts at or below z
 * = height. Each mesh's PostTransform is baked into its vertices. Every triangle is clipped
 * against the half-space Z <= height and the remaining polygon is fan-triangulated. The pieces are
 * collected both as new render meshes and as preview triangles. The snapshot comes back with
 * overlaps and build-volume violations emptied and the preview flags cleared.
 */
using System.Numerics;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public static class DesktopAssemblySection
{
    public static ModelWorkspaceSnapshot Apply(
        ModelWorkspaceSnapshot source,
        double height,
        CancellationToken token = default)
    {
        if (!double.IsFinite(height)) throw new ArgumentOutOfRangeException(nameof(height));
        var meshes = new List<WorkspaceRenderMesh>();
        var triangles = new List<WorkspacePreviewTriangle>();
        // ToDictionary throws on duplicate object ids, and a mesh whose ObjectId is absent throws
        // at the lookup below.
        var objects = source.Objects.Select((x, i) => (x.Id, i)).ToDictionary(x => x.Id, x => x.i);
        WorkspacePoint3 Point(CadVector3 p) => new(p.X, p.Y, p.Z);
        foreach (WorkspaceRenderMesh item in source.RenderMeshes)
        {
            // Only PostTransform is applied here, so any other Transform is rejected rather than
            // ignored.
            if (item.Transform != ModelTransformState.Identity)
            {
                throw new InvalidOperationException("剖视只接受设计页已求值世界网格。");
            }
            var vertices = new List<CadMeshVertex>();
            var indices = new List<int>();
            Matrix4x4 matrix = item.PostTransform ?? Matrix4x4.Identity;
            CadMeshVertex World(CadMeshVertex v)
            {
                Vector3 p = Vector3.Transform(
                    new((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z),
                    matrix);
                Vector3 n = Vector3.TransformNormal(
                    new((float)v.Normal.X, (float)v.Normal.Y, (float)v.Normal.Z),
                    matrix);
                return v with
                {
                    Position = new(p.X, p.Y, p.Z),
                    Normal = new(n.X, n.Y, n.Z)
                };
            }
            for (int t = 0; t < item.Mesh.TriangleIndices.Length; t += 3)
            {
                // Because t steps by 3, this is true only at multiples of 3072, so cancellation is
                // checked every 1024 triangles.
                if ((t & 1023) == 0) token.ThrowIfCancellationRequested();
                CadMeshVertex[] tri =
                [
                    World(item.Mesh.Vertices[item.Mesh.TriangleIndices[t]]),
                    World(item.Mesh.Vertices[item.Mesh.TriangleIndices[t + 1]]),
                    World(item.Mesh.Vertices[item.Mesh.TriangleIndices[t + 2]]),
                ];
                var clipped = new List<CadMeshVertex>();
                // Starting from the last vertex makes the loop visit the closing edge (v2, v0)
                // first, so all three edges are tested.
                CadMeshVertex a = tri[^1];
                foreach (CadMeshVertex b in tri)
                {
                    bool ac = a.Position.Z <= height, bc = b.Position.Z <= height;
                    if (ac != bc)
                    {
                        // The denominator is never zero here, because the endpoints lie on
                        // opposite sides of the plane. For example, a.Z = 0, b.Z = 4 and height =
                        // 1 give u = 0.25. The interpolated normal is not renormalised.
                        double u = (height - a.Position.Z) / (b.Position.Z - a.Position.Z);
                        CadVector3 Mix(CadVector3 x, CadVector3 y) =>
                            new(x.X + (y.X - x.X) * u, x.Y + (y.Y - x.Y) * u, x.Z + (y.Z - x.Z) * u);
                        clipped.Add(new CadMeshVertex(
                            Mix(a.Position, b.Position),
                            Mix(a.Normal, b.Normal),
                            default));
                    }
                    // The result has 0, 3 or 4 vertices: nothing, the whole triangle, a clipped
                    // triangle, or a quad.
                    if (bc) clipped.Add(b);
                    a = b;
                }
                // The fan turns 3 vertices into one triangle and 4 vertices into two, and adds
                // nothing when fewer than 3 remain.
                for (int i = 1; i + 1 < clipped.Count; i++)
                {
                    int b = vertices.Count;
                    vertices.Add(clipped[0]); vertices.Add(clipped[i]); vertices.Add(clipped[i + 1]);
                    indices.AddRange([b, b + 1, b + 2]);
                    triangles.Add(new WorkspacePreviewTriangle(
                        Point(clipped[0].Position), Point(clipped[i].Position), Point(clipped[i + 1].Position),
                        objects[item.ObjectId], item.Selected, -1, item.BaseColorHex,
                        item.Opacity, item.IsGuide));
                }
            }
            // A mesh that lies wholly above the plane is dropped.
            if (indices.Count > 0)
            {
                meshes.Add(item with
                {
                    Mesh = new CadMeshData(vertices.ToArray(), indices.ToArray()),
                    PostTransform = null
                });
            }
        }
        return source with
        {
            RenderMeshes = meshes,
            PreviewTriangles = triangles,
            PreviewTruncated = false,
            IsInteractionPreview = false,
            ObjectOverlaps = [],
            BuildVolumeViolations = []
        };
    }
}
