/*
 * Exports a plate's contents as separate STL files for a slicer and computes the translations that
 * place loaded models on the build plate. The export runs in a fixed order: each item's material
 * partitions first, then every modifier box, then one merged mesh per group of non-material
 * surface marks. Each file goes through WriteAtomicallyAsync, and each yields a
 * WorkspaceSliceObject carrying its path, mesh role, extruder and override keys. The placement
 * helpers share _buildVolume and the 5-unit plate margin. They reset the translation, then center
 * the model or pack it beside models already on the plate, and lift its lowest point to Z = 0.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Fails before touching the disk when the plate has no items, and calls EnsureFits only when
    /// the snapshot reports a misfit. Results keep export order: all item partitions, then
    /// modifiers, then mark groups. File names use 1-based, zero-padded indices plus the id in "N"
    /// format. For example, the first item on extruder index 1 becomes "object-001-tool-02-&lt;32
    /// hex digits&gt;.stl".
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceSliceObject>> ExportPlateSliceObjectsAsync(
        Guid plateId,
        string destinationDirectory,
        CancellationToken cancellationToken = default,
        bool preserveMaterialFaceAnnotations = false,
        bool preserveSourceTopology = false)
    {
        var plate = GetPlate(plateId);
        if (plate.Items.Count == 0)
        {
            throw new InvalidOperationException($"Plate“{plate.Name}”为空。");
        }

        var snapshot = CreateSnapshot(plate);
        if (!snapshot.Validation.Fits)
        {
            snapshot.Validation.EnsureFits();
        }

        // A relative destination resolves against the process's current directory, and
        // CreateDirectory does nothing when the folder already exists.
        string directory = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(directory);
        var results = new List<WorkspaceSliceObject>();
        for (int itemIndex = 0; itemIndex < plate.Items.Count; ++itemIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WorkspaceItem item = plate.Items[itemIndex];
            CadMeshData transformed = await Task.Run(
                    () => CreateTransformedMesh(item),
                    cancellationToken)
                .ConfigureAwait(false);
            // Material marks, support paints and material paints are all filtered by parent id.
            // One set of arrays is then shared by every partition of this item.
            WorkspaceSurfaceMark[] materialMarks = plate.SurfaceMarks
                .Where(mark => mark.ParentObjectId == item.Id &&
                               mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder)
                .ToArray();
            // Sorting by TriangleIndex lets consumers walk the paints in the same order as the
            // facets of the facet-indexed STL.
            WorkspaceFacePaint[] supportFacePaints = plate.FacePaints
                .Where(paint => paint.ParentObjectId == item.Id &&
                                paint.Kind is WorkspaceFacePaintKind.SupportEnforcer
                                             or WorkspaceFacePaintKind.SupportBlocker)
                .OrderBy(paint => paint.TriangleIndex)
                .ToArray();
            WorkspaceFacePaint[] materialFacePaints = plate.FacePaints
                .Where(paint => paint.ParentObjectId == item.Id &&
                                paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                .OrderBy(paint => paint.TriangleIndex)
                .ToArray();
            // Face annotations win over legacy marks only when the caller asks for them and paints
            // exist. For example, with the flag off, two material marks and three material paints,
            // legacy partitions are used and null is passed for the paints.
            bool useMaterialFaceAnnotations =
                preserveMaterialFaceAnnotations && materialFacePaints.Length != 0;
            bool useLegacyMaterialPartitions =
                materialMarks.Length != 0 && !useMaterialFaceAnnotations;
            // Legacy partitions split the mesh into new meshes, which would leave the support
            // paints' triangle indices pointing at the wrong facets. Combining the two is
            // therefore refused.
            if (useLegacyMaterialPartitions && supportFacePaints.Length != 0)
            {
                throw new InvalidOperationException(
                    "同一对象暂不允许同时使用多材料分区和 Orca 逐面支撑标记。");
            }

            // Without legacy partitions the whole transformed mesh becomes a single partition
            // under the item's own id and name.
            IReadOnlyList<MaterialPaintPartition> partitions = useLegacyMaterialPartitions
                ? await Task.Run(
                        () => CreateMaterialPaintPartitions(item, transformed, materialMarks),
                        cancellationToken)
                    .ConfigureAwait(false)
                : [CreateDefaultMaterialPartition(item, transformed)];
            for (
                int partitionIndex = 0;
                partitionIndex < partitions.Count;
                ++partitionIndex)
            {
                MaterialPaintPartition partition = partitions[partitionIndex];

                // The validating, possibly repairing exporter runs only when no face paints of
                // either kind exist and topology preservation is off or not applicable. In every
                // other case each source triangle is written as one facet, in source order.
                var exported = await Task.Run(
                        () => supportFacePaints.Length == 0 && materialFacePaints.Length == 0 &&
                              (!preserveSourceTopology || useLegacyMaterialPartitions)
                            ? ExportSliceMesh(partition.Mesh)
                            : ExportFacetIndexedSliceMesh(partition.Mesh),
                        cancellationToken)
                    .ConfigureAwait(false);
                string path = Path.Combine(directory,
                    $"object-{itemIndex + 1:D3}-tool-{partition.ExtruderIndex + 1:D2}-{partition.Id:N}.stl");
                await WriteAtomicallyAsync(path, exported.Data, cancellationToken)
                    .ConfigureAwait(false);
                results.Add(new WorkspaceSliceObject(
                    partition.Id,
                    partition.Name,
                    path,
                    partition.SlicingOverrides,
                    WorkspaceMeshRole.Model,
                    partition.ExtruderIndex,
                    supportFacePaints,
                    useMaterialFaceAnnotations ? materialFacePaints : null));
            }
        }

        // Each modifier is exported as an axis-aligned box built from its bounds, and its extruder
        // index is always 0.
        for (int modifierIndex = 0; modifierIndex < plate.Modifiers.Count; ++modifierIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WorkspaceModifier modifier = plate.Modifiers[modifierIndex];
            var mesh = CreateAxisAlignedBox(modifier.Bounds);
            var exported = await Task.Run(
                    () => ExportSliceMesh(mesh),
                    cancellationToken)
                .ConfigureAwait(false);
            string path = Path.Combine(directory,
                $"modifier-{modifierIndex + 1:D3}-{modifier.Id:N}.stl");
            await WriteAtomicallyAsync(path, exported.Data, cancellationToken)
                .ConfigureAwait(false);
            // The role switch runs after the file is written. A modifier with an unknown role
            // therefore throws with its STL already on disk.
            var overrides = CopySortedOverrides(modifier.SlicingOverrides);
            string key = modifier.Role switch
            {
                WorkspaceMeshRole.ParameterModifier => "infill_mesh",
                WorkspaceMeshRole.SupportEnforcer => "support_mesh",
                WorkspaceMeshRole.SupportBlocker => "anti_overhang_mesh",
                _ => throw new InvalidOperationException("未知修改器角色。")
            };
            // Setting the key overwrites any value the modifier's own overrides already held for
            // it.
            overrides[key] = "true";
            results.Add(new WorkspaceSliceObject(modifier.Id, modifier.Name, path, overrides,
                modifier.Role, 0));
        }

        // Material marks are left out here because they were consumed as partitions above. GroupBy
        // keeps first-appearance order, so group numbering follows the order of SurfaceMarks.
        var markGroups = plate.SurfaceMarks
            .Where(mark => mark.Kind != WorkspaceSurfaceMarkKind.MaterialExtruder)
            .GroupBy(mark => (mark.ParentObjectId, mark.Kind))
            .ToArray();
        for (int groupIndex = 0; groupIndex < markGroups.Length; ++groupIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var group = markGroups[groupIndex];
            var firstMark = group.First();
            // Any kind other than SupportEnforcer is treated as a blocker.
            var role = group.Key.Kind == WorkspaceSurfaceMarkKind.SupportEnforcer
                ? WorkspaceMeshRole.SupportEnforcer
                : WorkspaceMeshRole.SupportBlocker;
            var mesh = UnionSurfaceMarkMeshes(group);
            var exported = await Task.Run(
                    () => ExportSliceMesh(mesh),
                    cancellationToken)
                .ConfigureAwait(false);
            string path = Path.Combine(directory,
                $"surface-mark-{groupIndex + 1:D3}-{firstMark.Id:N}.stl");
            await WriteAtomicallyAsync(path, exported.Data, cancellationToken)
                .ConfigureAwait(false);
            // The override set is fresh and holds only the role key. The object takes its id from
            // the group's first mark.
            var overrides = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [role == WorkspaceMeshRole.SupportEnforcer ? "support_mesh" : "anti_overhang_mesh"] = "true"
            };
            results.Add(new WorkspaceSliceObject(
                firstMark.Id,
                group.Key.Kind == WorkspaceSurfaceMarkKind.SupportEnforcer
                    ? "Support Paint Enforcer"
                    : "Support Paint Blocker",
                path,
                overrides,
                role,
                0));
        }

        return results;
    }

    /// <summary>
    /// Meshes with at least DirectExportTriangleThreshold triangles (index count divided by 3) skip
    /// StlMeshRepair. For example, 9000 indices count as 3000 triangles.
    /// </summary>
    private static StlExportResult ExportSliceMesh(CadMeshData mesh)
    {
        mesh.Validate();
        // 高面数对象跳过修复直接导出；低于阈值时执行完整修复。
        if (mesh.TriangleIndices.Length / 3 >= DirectExportTriangleThreshold)
        {
            return StlMeshExporter.Export(mesh);
        }

        var repaired = StlMeshRepair.Repair(mesh);
        return StlMeshExporter.Export(repaired);
    }

    /// <summary>
    /// Writes binary STL by hand: an 80-byte zero header, a little-endian uint32 facet count, then
    /// 50 bytes per facet. Nothing is repaired, merged or reordered, so facet n is triangle n of
    /// the mesh. For example, two triangles give 84 + 2 × 50 = 184 bytes.
    /// </summary>
    private static StlExportResult ExportFacetIndexedSliceMesh(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        mesh.Validate();
        int triangleCount = mesh.TriangleIndices.Length / 3;
        // The capacity is the exact final size, so the stream never has to grow.
        using var stream = new MemoryStream(84 + triangleCount * 50);
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(new byte[80]);
            writer.Write((uint)triangleCount);
            for (int triangle = 0; triangle < mesh.TriangleIndices.Length; triangle += 3)
            {
                // The facet normal is written as zeros.
                writer.Write(0f);
                writer.Write(0f);
                writer.Write(0f);
                for (int corner = 0; corner < 3; ++corner)
                {
                    var position = mesh.Vertices[mesh.TriangleIndices[triangle + corner]].Position;
                    // Double coordinates are narrowed to single precision, as the format requires.
                    writer.Write((float)position.X);
                    writer.Write((float)position.Y);
                    writer.Write((float)position.Z);
                }
                writer.Write((ushort)0);
            }

            // Flushing inside the writer's scope pushes buffered bytes into the stream before
            // ToArray copies it, and leaveOpen keeps the stream alive for that call.
            writer.Flush();
            return new StlExportResult(stream.ToArray(), triangleCount);
        }
    }

    /// <summary>
    /// A single item loaded onto an empty plate is centered in XY and dropped to Z = 0 from its
    /// source bounds. Any other case is packed by ArrangeAppendedItems. For example, with a width
    /// of 220 and source X from 10 to 50, PositionX = 110 − 30 = 80, and MinZ = −5 gives PositionZ
    /// = 5.
    /// </summary>
    private void ArrangeLoadedItems(
        IList<WorkspaceItem> items,
        IReadOnlyList<WorkspaceItem> existingItems,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (items.Count == 1 && existingItems.Count == 0)
        {
            var item = items[0];
            // The transform restarts from Identity, so any rotation or scale the item carried is
            // dropped.
            items[0] = item with
            {
                Transform = ModelTransformState.Identity with
                {
                    PositionX = NormalizeAutomaticPlacementOffset(_buildVolume.Width / 2d -
                        (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2d),
                    PositionY = NormalizeAutomaticPlacementOffset(_buildVolume.Depth / 2d -
                        (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2d),
                    PositionZ = NormalizeAutomaticPlacementOffset(-item.SourceBounds.MinZ)
                }
            };
            return;
        }

        ArrangeAppendedItems(items, existingItems, cancellationToken);
    }

    /// <summary>
    /// Gives every item the same translation, computed from the union of their source bounds. The
    /// group is centered and lifted as one while each item keeps its place relative to the others.
    /// </summary>
    private void ArrangeLoadedGroup(IList<WorkspaceItem> items, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (items.Count == 0)
        {
            return;
        }

        double minX = items.Min(item => item.SourceBounds.MinX);
        double maxX = items.Max(item => item.SourceBounds.MaxX);
        double minY = items.Min(item => item.SourceBounds.MinY);
        double maxY = items.Max(item => item.SourceBounds.MaxY);
        double minZ = items.Min(item => item.SourceBounds.MinZ);
        var transform = ModelTransformState.Identity with
        {
            PositionX = NormalizeAutomaticPlacementOffset(_buildVolume.Width / 2d - (minX + maxX) / 2d),
            PositionY = NormalizeAutomaticPlacementOffset(_buildVolume.Depth / 2d - (minY + maxY) / 2d),
            PositionZ = NormalizeAutomaticPlacementOffset(-minZ)
        };
        for (int index = 0; index < items.Count; index++)
        {
            items[index] = items[index] with
            {
                Transform = transform,
                TransformedBoundsCache = null
            };
        }
    }

    private static string? NormalizeLoadedObjectName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        string normalized = new(name.Trim()
            .Where(character => !char.IsControl(character))
            .Take(120)
            .ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Places items one at a time at the first free candidate corner, and each placed item joins
    /// the occupied list for the items after it. Candidate coordinates are 5 plus the far edge + 5
    /// of every occupied box, tried row by row with Y ascending in the outer loop and X ascending
    /// in the inner loop. For example, one occupied box with MaxX 60 and MaxY 40 gives X in {5, 65}
    /// and Y in {5, 45}.
    /// </summary>
    private void ArrangeAppendedItems(IList<WorkspaceItem> items, IReadOnlyList<WorkspaceItem> existingItems, CancellationToken cancellationToken)
    {
        var occupied = new List<ModelBounds>(existingItems.Count + items.Count);
        occupied.AddRange(existingItems.Select(GetTransformedBounds));
        for (int itemIndex = 0; itemIndex < items.Count; ++itemIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[itemIndex];
            WorkspaceItem? placed = null;
            // X candidates are built once per item, before its row scan, from the boxes occupied
            // at that moment.
            double[] xCandidates = occupied
                .Select(bounds => bounds.MaxX + 5)
                .Append(5)
                .Distinct()
                .Order()
                .ToArray();
            foreach (double candidateY in occupied
                         .Select(bounds => bounds.MaxY + 5)
                         .Append(5)
                         .Distinct()
                         .Order()
                         .ToArray())
            {
                foreach (double candidateX in xCandidates)
                {
                    var candidate = item with
                    {
                        Transform = ModelTransformState.Identity with
                        {
                            PositionX = NormalizeAutomaticPlacementOffset(
                                candidateX - item.SourceBounds.MinX),
                            PositionY = NormalizeAutomaticPlacementOffset(
                                candidateY - item.SourceBounds.MinY),
                            PositionZ = NormalizeAutomaticPlacementOffset(
                                -item.SourceBounds.MinZ)
                        },
                        TransformedBoundsCache = null
                    };
                    // The bounds used for the fit and overlap tests come from the same
                    // exact-bounds item that is stored if the candidate is accepted.
                    var exactCandidate = WithExactTransformedBounds(candidate, cancellationToken);
                    ModelBounds bounds = GetTransformedBounds(exactCandidate);
                    // Only the far edges are checked against the 5-unit margin. The near edges
                    // start from candidates that are at least 5.
                    if (bounds.MaxX > _buildVolume.Width - 5 || bounds.MaxY > _buildVolume.Depth - 5)
                    {
                        continue;
                    }

                    if (occupied.Any(other => OverlapsOnPlate(bounds, other, 5)))
                    {
                        continue;
                    }

                    placed = exactCandidate;
                    break;
                }

                if (placed != null)
                {
                    break;
                }
            }

            // When no corner fits, the item is centered like a single load, with no overlap check.
            // It may then overlap models already on the plate.
            if (placed == null)
            {
                var fallback = item with
                {
                    Transform = ModelTransformState.Identity with
                    {
                        PositionX = NormalizeAutomaticPlacementOffset(_buildVolume.Width / 2d -
                            (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2d),
                        PositionY = NormalizeAutomaticPlacementOffset(_buildVolume.Depth / 2d -
                            (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2d),
                        PositionZ = NormalizeAutomaticPlacementOffset(-item.SourceBounds.MinZ)
                    },
                    TransformedBoundsCache = null
                };
                placed = WithExactTransformedBounds(fallback, cancellationToken);
            }

            items[itemIndex] = placed;
            occupied.Add(GetTransformedBounds(placed));
        }
    }

    /// <summary>
    /// Tests XY only, ignoring Z. Boxes count as overlapping when their gap is less than the
    /// spacing. For example, with first.MinX = 65, second.MaxX = 60 and a spacing of 5, 65 &lt; 65
    /// is false, so boxes exactly 5 apart do not overlap.
    /// </summary>
    private static bool OverlapsOnPlate(ModelBounds first, ModelBounds second, double spacing)
    {
        return first.MinX < second.MaxX + spacing &&
            first.MaxX + spacing > second.MinX &&
            first.MinY < second.MaxY + spacing &&
            first.MaxY + spacing > second.MinY;
    }

    /// <summary>
    /// Merges several items into one mesh with the Desktop limits. Each item's indices are shifted
    /// by the number of vertices before it, so index 0 of a second item that follows four vertices
    /// becomes 4. LINQ's int Sum throws OverflowException if the totals exceed int.MaxValue.
    /// </summary>
    private static CadMeshData CreateTransformedMesh(IReadOnlyList<WorkspaceItem> items)
    {
        int vertexCount = items.Sum(item => item.Mesh.Vertices.Length);
        int indexCount = items.Sum(item => item.Mesh.TriangleIndices.Length);
        var vertices = new CadMeshVertex[vertexCount];
        var indices = new int[indexCount];

        int vertexOffset = 0;
        int indexOffset = 0;
        foreach (var item in items)
        {
            for (int vertexIndex = 0; vertexIndex < item.Mesh.Vertices.Length; ++vertexIndex)
            {
                var vertex = item.Mesh.Vertices[vertexIndex];
                vertices[vertexOffset + vertexIndex] = vertex with
                {
                    Position = TransformPosition(item, vertex.Position),
                    Normal = TransformNormal(item, vertex.Normal)
                };
            }

            for (int index = 0; index < item.Mesh.TriangleIndices.Length; ++index)
            {
                indices[indexOffset + index] = vertexOffset + item.Mesh.TriangleIndices[index];
            }

            vertexOffset += item.Mesh.Vertices.Length;
            indexOffset += item.Mesh.TriangleIndices.Length;
        }

        return new CadMeshData(vertices, indices)
        {
            Limits = CadMeshLimits.Desktop
        };
    }

    /// <summary>
    /// Keeps the item's own mesh limits. The index array is copied by ToArray, so the returned mesh
    /// does not share it with the item.
    /// </summary>
    private static CadMeshData CreateTransformedMesh(WorkspaceItem item)
    {
        return new CadMeshData(
            item.Mesh.Vertices.Select(vertex => vertex with
            {
                Position = TransformPosition(item, vertex.Position),
                Normal = TransformNormal(item, vertex.Normal)
            }).ToArray(),
            item.Mesh.TriangleIndices.ToArray())
        {
            Limits = item.Mesh.Limits
        };
    }

    /// <summary>
    /// Snaps residues such as 1e-14 from subtracting nearly equal bounds, and −0, to exactly 0,
    /// leaving stored positions clean.
    /// </summary>
    private static double NormalizeAutomaticPlacementOffset(double value)
    {
        return Math.Abs(value) < 1e-9 ? 0 : value;
    }

    /// <summary>
    /// Keeps the item's rotation and scale but measures exact bounds with the translation zeroed,
    /// so the result does not depend on where the item was before. It then centers those bounds in
    /// XY and raises MinZ to 0. For example, probe bounds from −20 to 20 on a bed 220 wide give
    /// PositionX = 110.
    /// </summary>
    private WorkspaceItem PlaceItemOnBedAndCenter(WorkspaceItem item)
    {
        var state = item.Transform;
        var planeProbe = item with
        {
            Transform = state with
            {
                PositionX = 0,
                PositionY = 0,
                PositionZ = 0
            },
            TransformedBoundsCache = null
        };
        var bounds = GetExactTransformedBounds(planeProbe);
        var placed = item with
        {
            Transform = state with
            {
                PositionX = NormalizeAutomaticPlacementOffset(_buildVolume.Width / 2d -
                    (bounds.MinX + bounds.MaxX) / 2d),
                PositionY = NormalizeAutomaticPlacementOffset(_buildVolume.Depth / 2d -
                    (bounds.MinY + bounds.MaxY) / 2d),
                PositionZ = NormalizeAutomaticPlacementOffset(-bounds.MinZ)
            },
            TransformedBoundsCache = null
        };

        return WithExactTransformedBounds(placed);
    }

    /// <summary>
    /// The cross-product length is twice the triangle's area, so area × 0.5 × −normalZ is the
    /// triangle's footprint projected onto XY. Facing is judged by vertex winding. For example, a
    /// flat downward triangle with cross (0, 0, −4) adds 2.
    /// </summary>
    private static double EstimateSupportArea(WorkspaceItem item, double minimumZ)
    {
        double result = 0;
        var indices = item.Mesh.TriangleIndices;
        for (int index = 0; index < indices.Length; index += 3)
        {
            var a = TransformPosition(item, item.Mesh.Vertices[indices[index]].Position);
            var b = TransformPosition(item, item.Mesh.Vertices[indices[index + 1]].Position);
            var c = TransformPosition(item, item.Mesh.Vertices[indices[index + 2]].Position);
            var edgeA = new Vector3(
                (float)(b.X - a.X),
                (float)(b.Y - a.Y),
                (float)(b.Z - a.Z));
            var edgeB = new Vector3(
                (float)(c.X - a.X),
                (float)(c.Y - a.Y),
                (float)(c.Z - a.Z));
            var cross = Vector3.Cross(edgeA, edgeB);
            double area = cross.Length();
            // Degenerate triangles are skipped before dividing by their length.
            if (area <= 1e-10)
            {
                continue;
            }

            double normalZ = cross.Z / area;
            double centroidZ = (a.Z + b.Z + c.Z) / 3;
            // 仅把朝下且高于最低点的面计入支撑面积；贴床底面与近竖直面不计入。
            if (normalZ < -0.15 && centroidZ > minimumZ + 0.05)
            {
                result += area * 0.5 * -normalZ;
            }
        }

        return result;
    }

    /// <summary>
    /// The enumerable is walked once. An empty sequence throws, and each further mark's box is
    /// unioned into the running mesh. The union is then repaired and its normals rebuilt before
    /// export.
    /// </summary>
    private CadMeshData UnionSurfaceMarkMeshes(IEnumerable<WorkspaceSurfaceMark> marks)
    {
        using var enumerator = marks.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            throw new InvalidOperationException("表面支撑标记没有可导出的网格。");
        }

        var result = CreateAxisAlignedBox(CreateSurfaceMarkBounds(enumerator.Current, 0.01));
        while (enumerator.MoveNext())
        {
            var next = CreateAxisAlignedBox(CreateSurfaceMarkBounds(enumerator.Current, 0.01));
            result = CadMeshBoolean.Union(result, next);
        }

        var repaired = StlMeshRepair.Repair(result);
        return CadMeshNormalBuilder.Rebuild(repaired, 30d);
    }

    /// <summary>
    /// Writes extruder_nr only when the resolved index is above 0 or the key already exists, so an
    /// object on extruder 0 without the key stays without it. InvariantCulture keeps the value as
    /// plain digits, so index 2 becomes "2".
    /// </summary>
    private static MaterialPaintPartition CreateDefaultMaterialPartition(
        WorkspaceItem item,
        CadMeshData transformed)
    {
        int extruderIndex = ResolveObjectExtruderIndex(item);
        var overrides = CopySortedOverrides(item.SlicingOverrides);
        if (extruderIndex > 0 || overrides.ContainsKey("extruder_nr"))
        {
            overrides["extruder_nr"] = extruderIndex.ToString(CultureInfo.InvariantCulture);
        }

        return new MaterialPaintPartition(
            item.Id,
            item.Name,
            transformed,
            overrides,
            extruderIndex);
    }
}
