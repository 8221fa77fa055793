using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Native.Manifold;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Connects a plane-coloured template output to its export: the accent faces stay with the output, and the
/// template mesh is split along its accent planes into one base mesh and one accent-colour mesh, so the parts fit exactly.
/// </summary>
public static class DesktopTemplateAccentOutput
{
    /// <summary>Cut slabs start just above the face, so flat sheets and shells split cleanly.</summary>
    private const double CutAbovePlane = 0.01;

    /// <summary>Plane-coloured template outputs in the live document, template nodes and part sets alike.</summary>
    public static IReadOnlyDictionary<Guid, DesktopTemplateAccentSource> Sources(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = new Dictionary<Guid, DesktopTemplateAccentSource>();
        var program = document.Procedural?.Program;
        if (program is null)
        {
            return result;
        }

        foreach (var node in program.Nodes)
        {
            // Only templates that actually carry accent triangles become sources; plain templates
            // are skipped here and recognised by IsTemplateItem.
            if (node.Template is { AccentTriangles: { Count: > 0 } ranges } template)
            {
                // The id must be built the same way as in IsTemplateItem, or a document object
                // will not find its source.
                var id = CadProceduralGraph.ObjectId(program.Id, node.Id, "template_" + node.Id);
                // A missing engraved flag is read as not engraved.
                result[id] = new DesktopTemplateAccentSource(id, template.FinalMesh, ranges, template.AccentPlanes, template.AccentEngraved ?? false, template.AccentEngravedTriangles);
            }

            if (node.PartSetTemplate is { } partSet)
            {
                foreach (var output in partSet.Outputs.Where(o => o.AccentTriangles is { Count: > 0 }))
                {
                    var id = CadProceduralGraph.ObjectId(program.Id, node.Id, CadProceduralEvaluator.PartSetReference(node.Id, output.Role));
                    result[id] = new DesktopTemplateAccentSource(
                        id,
                        output.Mesh,
                        output.AccentTriangles,
                        output.AccentPlanes,
                        output.AccentEngraved ?? false,
                        output.AccentEngravedTriangles);
                }
            }
        }

        return result;
    }

    /// <summary>True when the data item is a template's output, plane-coloured or not — for deciding whether it exports as the whole part.</summary>
    public static bool IsTemplateItem(CadDocument document, Guid itemId)
    {
        // An item maps to a template output only when exactly one document object belongs to it;
        // zero or several give false.
        var objects = document.Objects.Where(o => o.ItemId == itemId).ToArray();
        if (objects.Length != 1 || document.Procedural?.Program is not { } program)
        {
            return false;
        }

        foreach (var node in program.Nodes)
        {
            if (node.Template is not null && CadProceduralGraph.ObjectId(program.Id, node.Id, "template_" + node.Id) == objects[0].Id)
            {
                return true;
            }

            if (node.PartSetTemplate is { } partSet && partSet.Outputs.Any(o => CadProceduralGraph.ObjectId(program.Id, node.Id, CadProceduralEvaluator.PartSetReference(node.Id, o.Role)) == objects[0].Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The accent source of the data item, looked up through the single document object that belongs to it.</summary>
    public static DesktopTemplateAccentSource SourceForItem(CadDocument document, Guid itemId)
    {
        var objects = document.Objects.Where(o => o.ItemId == itemId).ToArray();
        return objects.Length == 1 && Sources(document).TryGetValue(objects[0].Id, out var source) ? source : null;
    }

    /// <summary>
    /// Accent faces for exported geometry, available only while the document still records a template whose
    /// output mesh matches the exported mesh.
    /// </summary>
    public static DesktopAccentFaces Faces(CadDocument document, Guid itemId, CadMeshData itemMesh)
    {
        ArgumentNullException.ThrowIfNull(itemMesh);
        var source = SourceForItem(document, itemId);
        if (source is not null && TryMatchOutput(source.TemplateMesh, itemMesh, out var forward))
        {
            var engraved = source.EngravedRanges is { Count: > 0 } ? TemplateAccentTriangles.Decode(source.EngravedRanges).ToArray() : null;
            return new DesktopAccentFaces(TemplateAccentTriangles.Decode(source.Ranges).ToArray(), source.Engraved, engraved);
        }

        return null;
    }

    /// <summary>
    /// Which affine transform carries the template's output onto the exported mesh, or none when it matches neither
    /// as it is nor with its winding reversed.
    /// </summary>
    public static bool TryMatchOutput(CadMeshData templateMesh, CadMeshData itemMesh, out double[,] transform)
    {
        ArgumentNullException.ThrowIfNull(templateMesh);
        ArgumentNullException.ThrowIfNull(itemMesh);
        if (TryFitAffine(templateMesh, itemMesh, out transform))
        {
            return true;
        }

        // Reversing the winding lets an exporter that mirrored the part still match, but only a
        // transform that really mirrors (negative determinant) is accepted on that path.
        if (TryFitAffine(FlipWinding(templateMesh), itemMesh, out transform) && Determinant(transform) < 0)
        {
            return true;
        }

        // On failure the out value is a zero matrix, never a partial fit from either attempt.
        transform = new double[3, 4];
        return false;
    }

    /// <summary>The same mesh with every triangle's winding reversed, so a mirrored export can still be matched.</summary>
    private static CadMeshData FlipWinding(CadMeshData mesh)
    {
        var indices = (int[])mesh.TriangleIndices.Clone();
        for (var corner = 0; corner + 2 < indices.Length; corner += 3)
        {
            (indices[corner + 1], indices[corner + 2]) = (indices[corner + 2], indices[corner + 1]);
        }

        return new CadMeshData(mesh.Vertices, indices);
    }

    private static double Determinant(double[,] m)
        => (m[0, 0] * ((m[1, 1] * m[2, 2]) - (m[1, 2] * m[2, 1])))
         - (m[0, 1] * ((m[1, 0] * m[2, 2]) - (m[1, 2] * m[2, 0])))
         + (m[0, 2] * ((m[1, 0] * m[2, 1]) - (m[1, 1] * m[2, 0])));

    /// <summary>
    /// The two print parts of a plane-coloured face, aligned to the data item's exported mesh — or null with a
    /// reason when the output no longer matches the template, the boolean cannot run, or a half comes out empty.
    /// The data item itself is never changed.
    /// </summary>
    public static DesktopAccentSplit Split(CadDocument document, Guid itemId, CadMeshData itemMesh, out string blocker, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(itemMesh);
        blocker = null;
        var source = SourceForItem(document, itemId);
        if (source is null)
        {
            blocker = "Cad.Output.Accent.NotTemplate";
            return null;
        }

        if (source.Planes is not { Count: > 0 } planes)
        {
            blocker = "Cad.Output.Accent.NoPlanes";
            return null;
        }

        if (!TryMatchOutput(source.TemplateMesh, itemMesh, out var transform))
        {
            blocker = "Cad.Output.Accent.Changed";
            return null;
        }

        try
        {
            // The split runs in template space and the result is carried to the exported mesh
            // afterwards, so both halves line up with the exported item.
            var (other, accent) = SplitTemplateMesh(source.TemplateMesh, planes, token);
            return new DesktopAccentSplit(Apply(other, transform), Apply(accent, transform));
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            blocker = "Cad.Output.Accent.SplitFailed";
            return null;
        }
    }

    /// <summary>
    /// The height of the plane's surface above the output's lowest point once registration is applied, or a reason
    /// when the template has no accent or the accent face does not point up. Pure geometry — nothing is written and
    /// no external tool is involved.
    /// </summary>
    public static DesktopColorChangeHint ColorChangeHint(CadDocument document, Guid itemId, CadMeshData itemMesh)
    {
        ArgumentNullException.ThrowIfNull(itemMesh);
        var source = SourceForItem(document, itemId);
        if (source is null)
        {
            // A plain template still owns its output, so the caller knows the item exports as a print part.
            return IsTemplateItem(document, itemId)
                ? new DesktopColorChangeHint(null, "Cad.Output.ColorChange.NoContent")
                : null;
        }

        if (source.Engraved)
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.Engraved");
        }

        if (source.Planes is not { Count: > 0 } planes)
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.NoFlatFace");
        }

        if (planes.Count > 1)
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.TwoFaces");
        }

        if (!TryMatchOutput(source.TemplateMesh, itemMesh, out var transform))
        {
            return new DesktopColorChangeHint(null, "Cad.Output.Accent.Changed");
        }

        // A height in print units is only meaningful when the registration neither scales nor
        // shears.
        if (!IsRigid(transform))
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.Scaled");
        }

        var template = planes[0];
        // The linear part is applied directly to the normal; this is valid only because IsRigid
        // has just passed.
        var mapped = new CadVector3(
            (transform[0, 0] * template.Normal.X) + (transform[0, 1] * template.Normal.Y) + (transform[0, 2] * template.Normal.Z),
            (transform[1, 0] * template.Normal.X) + (transform[1, 1] * template.Normal.Y) + (transform[1, 2] * template.Normal.Z),
            (transform[2, 0] * template.Normal.X) + (transform[2, 1] * template.Normal.Y) + (transform[2, 2] * template.Normal.Z));
        var length = Math.Sqrt((mapped.X * mapped.X) + (mapped.Y * mapped.Y) + (mapped.Z * mapped.Z));
        // A normal within one degree of horizontal counts as a vertical face.
        if (length > 0 && Math.Abs(mapped.Z) / length < Math.Sin(0.017453292519943295))
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.VerticalFace");
        }

        // The face must point up within one degree of +Z; a zero-length normal also fails here.
        if (length == 0 || (mapped.Z / length) < Math.Cos(0.017453292519943295))
        {
            return new DesktopColorChangeHint(null, "Cad.Output.ColorChange.NotFaceUp");
        }

        // Height is measured from the exported mesh's lowest vertex, the print bed, to the mapped
        // plane origin; a plane at Z 12.3 over a part whose minimum is 2.3 gives 10.
        var height = Map(transform, template.Origin).Z - itemMesh.Vertices.Min(v => v.Position.Z);
        // Heights of 0.05 or less are reported as not face up, since the accent would sit on the
        // bed; larger heights are rounded to four decimals.
        return height > 0.05
            ? new DesktopColorChangeHint(Math.Round(height, 4), null)
            : new DesktopColorChangeHint(null, "Cad.Output.ColorChange.NotFaceUp");
    }

    /// <summary>True when the linear part of the transform has orthonormal columns, that is, no scale or shear.</summary>
    private static bool IsRigid(double[,] m)
    {
        for (var a = 0; a < 3; a++)
        {
            for (var b = a; b < 3; b++)
            {
                var dot = (m[0, a] * m[0, b]) + (m[1, a] * m[1, b]) + (m[2, a] * m[2, b]);
                if (Math.Abs(dot - (a == b ? 1.0 : 0.0)) > 0.0001)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Slabs over the cut faces intersected with the mesh give the accent part; the mesh with them subtracted gives the rest.</summary>
    public static (CadMeshData Other, CadMeshData Accent) SplitTemplateMesh(CadMeshData mesh, IReadOnlyList<TemplateAccentPlane> planes, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(planes);
        var points = mesh.Vertices.Select(v => v.Position).ToArray();
        // Slabs extend 10 units beyond the farthest vertex from their plane origin, so each box covers the
        // whole part in its plane whatever the part's position.
        double Reach(CadVector3 o) => 10 + points.Max(p => Math.Sqrt(((p.X - o.X) * (p.X - o.X)) + ((p.Y - o.Y) * (p.Y - o.Y)) + ((p.Z - o.Z) * (p.Z - o.Z))));
        var slabs = planes.Select(plane => Slab(plane, Reach(plane.Origin), token)).ToArray();
        var options = new CadBooleanExecutionOptions { CancellationToken = token };
        // Each slab is intersected on its own and empty results are dropped, so a plane that
        // misses the part does not make the split fail.
        var pieces = slabs.Select(slab => ManifoldCadMeshBoolean.Intersect(mesh, slab, options)).Where(p => p.TriangleIndices.Length > 0).ToArray();
        if (pieces.Length == 0)
        {
            throw new InvalidDataException("分色面外没有内容。");
        }

        // A single piece skips the union call.
        var accent = pieces.Length == 1 ? pieces[0] : ManifoldCadMeshBoolean.UnionMany(pieces, options);
        // The base piece is the mesh minus every slab, including slabs whose intersection came out
        // empty.
        var other = ManifoldCadMeshBoolean.SubtractMany([mesh, .. slabs], options);
        // Validation runs on both halves before returning; Split catches InvalidDataException and
        // InvalidOperationException from here and from the booleans and turns them into a blocker.
        StlMeshValidator.Validate(other);
        StlMeshValidator.Validate(accent);
        return (other, accent);
    }

    private static CadMeshData Slab(TemplateAccentPlane plane, double reach, CancellationToken token)
    {
        var normal = plane.Normal;
        // Any in-plane axis will do; choosing X unless the normal is nearly along X keeps the
        // cross product far from zero.
        var axis = Normalize(Cross(Math.Abs(normal.X) < 0.9 ? new CadVector3(1, 0, 0) : new CadVector3(0, 1, 0), normal));
        // The pose maps box Z onto the plane normal, so the box spans CutAbovePlane to Height + 1
        // above the plane origin along the normal.
        var pose = new CadRigidPose(plane.Origin, axis, Cross(normal, axis), normal);
        return DeskPlateGeometryKit.Transform(
            DeskPlateGeometryKit.Box(-reach, -reach, CutAbovePlane, reach, reach, plane.Height + 1.0, token), pose);
    }

    /// <summary>
    /// The affine transform that carries the source mesh onto the target mesh, recovered by least squares over
    /// sampled triangle corners, so an exporter that reshared vertices still registers. False when a single affine
    /// map does not explain every corner.
    /// </summary>
    public static bool TryFitAffine(CadMeshData source, CadMeshData target, out double[,] transform)
    {
        CadVector3 S(int corner) => source.Vertices[source.TriangleIndices[corner]].Position;
        CadVector3 T(int corner) => target.Vertices[target.TriangleIndices[corner]].Position;
        transform = new double[3, 4];
        if (source.TriangleIndices.Length != target.TriangleIndices.Length || source.TriangleIndices.Length < 12)
        {
            return false;
        }

        var count = source.TriangleIndices.Length;
        // Sampling caps the normal equations at about 60000 corners; with 180000 corners the step
        // is 3, but the check below still visits every corner.
        var step = Math.Max(1, count / 60000);
        // Normal equations of the least-squares fit: a 4x4 sum of row·rowᵀ shared by all three
        // output axes, with one right-hand side per axis.
        var normal = new double[4, 4];
        var rhs = new double[3, 4];
        for (var corner = 0; corner < count; corner += step)
        {
            var p = S(corner);
            var q = T(corner);
            double[] row = [p.X, p.Y, p.Z, 1], value = [q.X, q.Y, q.Z];
            for (var a = 0; a < 4; a++)
            {
                for (var b = 0; b < 4; b++)
                {
                    normal[a, b] += row[a] * row[b];
                }

                for (var axis = 0; axis < 3; axis++)
                {
                    rhs[axis, a] += row[a] * value[axis];
                }
            }
        }

        for (var axis = 0; axis < 3; axis++)
        {
            // A null solve means the sampled corners are degenerate, for example all coplanar, so
            // no unique affine map exists.
            var solved = Solve(normal, [rhs[axis, 0], rhs[axis, 1], rhs[axis, 2], rhs[axis, 3]]);
            if (solved is null)
            {
                return false;
            }

            for (var a = 0; a < 4; a++)
            {
                transform[axis, a] = solved[a];
            }
        }

        for (var corner = 0; corner < count; corner++)
        {
            var mapped = Map(transform, S(corner));
            var want = T(corner);
            if (Math.Abs(mapped.X - want.X) > 0.001 || Math.Abs(mapped.Y - want.Y) > 0.001 || Math.Abs(mapped.Z - want.Z) > 0.001)
            {
                return false;
            }
        }

        return true;
    }

    private static CadMeshData Apply(CadMeshData mesh, double[,] m)
    {
        // Keep winding consistent when the transform mirrors, so slicers do not meet inside-out triangles.
        var det = (m[0, 0] * ((m[1, 1] * m[2, 2]) - (m[1, 2] * m[2, 1])))
                 - (m[0, 1] * ((m[1, 0] * m[2, 2]) - (m[1, 2] * m[2, 0])))
                 + (m[0, 2] * ((m[1, 0] * m[2, 1]) - (m[1, 1] * m[2, 0])));
        var vertices = mesh.Vertices.Select(v => v with { Position = Map(m, v.Position), Normal = NormalOf(m, v.Normal) }).ToArray();
        var indices = (int[])mesh.TriangleIndices.Clone();
        if (det < 0)
        {
            for (var corner = 0; corner + 2 < indices.Length; corner += 3)
            {
                (indices[corner + 1], indices[corner + 2]) = (indices[corner + 2], indices[corner + 1]);
            }
        }

        return new CadMeshData(vertices, indices);
    }

    private static CadVector3 Map(double[,] m, CadVector3 p)
        => new((m[0, 0] * p.X) + (m[0, 1] * p.Y) + (m[0, 2] * p.Z) + m[0, 3],
               (m[1, 0] * p.X) + (m[1, 1] * p.Y) + (m[1, 2] * p.Z) + m[1, 3],
               (m[2, 0] * p.X) + (m[2, 1] * p.Y) + (m[2, 2] * p.Z) + m[2, 3]);

    /// <summary>Normal transform: inverse-transpose of the linear part, renormalized.</summary>
    private static CadVector3 NormalOf(double[,] m, CadVector3 n)
    {
        var a = (m[1, 1] * m[2, 2]) - (m[1, 2] * m[2, 1]);
        var b = (m[1, 2] * m[2, 0]) - (m[1, 0] * m[2, 2]);
        var c = (m[1, 0] * m[2, 1]) - (m[1, 1] * m[2, 0]);
        var d = (m[0, 2] * m[2, 1]) - (m[0, 1] * m[2, 2]);
        var e = (m[0, 0] * m[2, 2]) - (m[0, 2] * m[2, 0]);
        var f = (m[0, 1] * m[2, 0]) - (m[0, 0] * m[2, 1]);
        var g = (m[0, 1] * m[1, 2]) - (m[0, 2] * m[1, 1]);
        var h = (m[0, 2] * m[1, 0]) - (m[0, 0] * m[1, 2]);
        var i = (m[0, 0] * m[1, 1]) - (m[0, 1] * m[1, 0]);
        var det = (m[0, 0] * a) + (m[0, 1] * b) + (m[0, 2] * c);
        var result = new CadVector3((a * n.X) + (b * n.Y) + (c * n.Z), (d * n.X) + (e * n.Y) + (f * n.Z), (g * n.X) + (h * n.Y) + (i * n.Z));
        // Multiplying by the sign of the determinant makes the cofactor product equal the
        // inverse-transpose direction, so mirrored normals still point outward; a singular matrix
        // is treated as positive.
        var len = Math.Sqrt((result.X * result.X) + (result.Y * result.Y) + (result.Z * result.Z)) * Math.Sign(det == 0 ? 1 : det);
        // A zero-length result keeps the original normal instead of dividing by zero.
        return len == 0 ? n : new CadVector3(result.X / len, result.Y / len, result.Z / len);
    }

    /// <summary>Gauss-Jordan elimination; null when the system is singular.</summary>
    private static double[] Solve(double[,] a, double[] b)
    {
        var n = b.Length;
        var aug = new double[n, n + 1];
        for (var row = 0; row < n; row++)
        {
            for (var col = 0; col < n; col++)
            {
                aug[row, col] = a[row, col];
            }

            aug[row, n] = b[row];
        }

        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < n; row++)
            {
                if (Math.Abs(aug[row, col]) > Math.Abs(aug[pivot, col]))
                {
                    pivot = row;
                }
            }

            // Partial pivoting picks the largest entry; below 1e-12 the column is treated as
            // singular.
            if (Math.Abs(aug[pivot, col]) < 1e-12)
            {
                return null;
            }

            for (var k = 0; k <= n; k++)
            {
                (aug[col, k], aug[pivot, k]) = (aug[pivot, k], aug[col, k]);
            }

            for (var row = 0; row < n; row++)
            {
                if (row != col)
                {
                    var factor = aug[row, col] / aug[col, col];
                    for (var k = col; k <= n; k++)
                    {
                        aug[row, k] -= factor * aug[col, k];
                    }
                }
            }
        }

        var result = new double[n];
        for (var row = 0; row < n; row++)
        {
            // Full Gauss-Jordan leaves a diagonal matrix, so each unknown is its row's right side
            // over the diagonal entry.
            result[row] = aug[row, n] / aug[row, row];
        }

        return result;
    }

    private static CadVector3 Cross(CadVector3 a, CadVector3 b)
        => new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));

    private static CadVector3 Normalize(CadVector3 v)
    {
        var length = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        return new CadVector3(v.X / length, v.Y / length, v.Z / length);
    }
}
