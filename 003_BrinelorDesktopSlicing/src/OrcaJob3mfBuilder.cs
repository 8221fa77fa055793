/*
 * Packs one plate of STL objects into a 3MF zip archive for slicing, and also writes single
 * transformed binary STLs and rendered preview images from the same object inputs. Build first
 * counts triangles from STL headers or vertex lines and checks a memory budget, then reads each
 * STL into a welded mesh, applies the object's transform, splits painted faces and may merge all
 * objects into one. Each mesh goes into its own object model entry, while the root model,
 * relationships and config entries refer to those entries by path and to objects by ids derived
 * from list position. Mesh vertices are stored relative to a bounding-box centre carried beside
 * the mesh, and that centre is added back as a translation or offset wherever placement is
 * written.
 */
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.PaintGeometry;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Xml;
using SkiaSharp;

namespace Brinelor.Desktop.Slicing;

public sealed class OrcaJob3mfBuilder
{
    /// <summary>
    /// Fixed time stamped on every zip entry, so entry times in the archive do not depend on when
    /// it was built.
    /// </summary>
    private static readonly DateTimeOffset StableZipTimestamp = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Size cap checked before any STL is counted or read: 512 × 1024 × 1024 = 536,870,912 bytes,
    /// so a binary STL within it holds at most (536,870,912 − 84) / 50 ≈ 10.7 million triangles,
    /// which fits an int.
    /// </summary>
    private const long MaximumStlBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Shared triangle cap: applied to header counts, to emitted triangles after painted splitting,
    /// to ASCII vertex lines (three per triangle) and, times three, to vertices added by painted
    /// topology.
    /// </summary>
    private const int MaximumTrianglesPerPlate = 10_000_000;

    /// <summary>
    /// Returns the full output path. Object count, the header-based triangle cap and the memory
    /// budget are checked before the output file is opened. When projectSettingsJson is non-blank
    /// it is parsed as JSON for raft and filament map settings and also stored verbatim in the
    /// archive.
    /// </summary>
    public string Build(IReadOnlyList<SliceObjectInput> objects, string outputPath, string? projectSettingsJson = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Accepts 1 to 256 objects inclusive; an empty list is rejected here rather than producing
        // an archive with no objects.
        if (objects.Count <= 0 || objects.Count > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(objects), "Orca Job 3MF 必须包含 1～256 个对象。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Fast header-only triangle budget (no mesh materialized) + native memory pre-flight
        // before any mesh/packaging/XML is built.
        var totalTriangles = objects.Sum(input => (long)CountStlTriangles(input, cancellationToken));
        if (totalTriangles > MaximumTrianglesPerPlate)
        {
            throw CreateTriangleLimitException(totalTriangles, "当前 Plate");
        }
        // The estimate uses the header count taken before painted subdivision, so splitting can
        // add triangles beyond what this budget covered; the later emitted-count check still
        // bounds them.
        EnsureNativeMemory(totalTriangles);
        var output = Path.GetFullPath(outputPath);
        // GetDirectoryName returns null for a root path, which is turned into an ArgumentException
        // instead of an empty directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(output)
            ?? throw new ArgumentException("3MF 输出路径必须包含父目录。", nameof(outputPath)));
        // FileMode.Create truncates an existing file at this path.
        using var stream = new FileStream(
            output, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8);
        // Content types and the root relationship do not depend on the meshes, so they are written
        // before any STL is read.
        AddTextEntry(archive, "[Content_Types].xml", CreateContentTypes());
        AddTextEntry(archive, "_rels/.rels", CreateRelationships());

        // All meshes are held in memory at once; each comes back transformed and re-centred on its
        // own bounding box.
        var sourceMeshes = objects.Select(input =>
            ReadTransformedStl(input, cancellationToken)).ToArray();
        // The select index pairs each input with the mesh read for it, so sourceMeshes and
        // packagedObjects stay in the same order as objects.
        var packagedObjects = objects.Select((input, index) => CreatePackagedObject(input, sourceMeshes[index], cancellationToken)).ToArray();
        // When merged, the single output object carries the first object's input, so its entry
        // path, name, extruder and overrides come from objects[0].
        var outputObjects = ShouldMergeObjectsForSharedRaft(objects, projectSettingsJson)
            ? [MergeObjectsForSharedRaft(packagedObjects)]
            : packagedObjects;
        // Painted subdivision can multiply face count beyond the STL header budget;
        // enforce the cap on the final emitted triangle count too.
        var emittedTriangles = outputObjects.Sum(item => (long)item.Mesh.Triangles.Count);
        if (emittedTriangles > MaximumTrianglesPerPlate)
        {
            throw CreateTriangleLimitException(emittedTriangles, "当前 Plate（含涂色面内细分）");
        }
        // The inputs array is parallel to outputObjects; its indices drive object ids, entry paths
        // and relationship ids in every config written below.
        var inputs = outputObjects.Select(item => item.Input).ToArray();
        // Each relationship target is built with GetObjectModelPath on the same input and index as
        // the object entry written in the loop below, so targets match entry names.
        AddTextEntry(archive, "3D/_rels/3dmodel.model.rels", CreateModelRelationships(inputs));
        // Centres gathered here feed both the root model's build transforms and the settings'
        // source offsets, which is why those two entries are written after the object loop.
        var centers = new Vertex[outputObjects.Length];
        for (int index = 0; index < outputObjects.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = outputObjects[index];
            centers[index] = item.Mesh.Center;
            // The object entry is streamed straight into the zip; the facet maps passed here
            // override whatever the input lists, since after splitting or merging triangle indices
            // no longer match the input.
            AddObjectModelEntry(archive, item.Mesh, item.Input, index, item.SupportFacets,
                item.MaterialFacets, cancellationToken);
        }
        AddTextEntry(archive, "3D/3dmodel.model", CreateModel(inputs, centers));
        AddTextEntry(archive, "Metadata/model_settings.config", CreateModelSettings(
            inputs, centers, projectSettingsJson));
        // Project settings are stored unchanged and only when non-blank; no validation beyond the
        // earlier JSON parse is done on them.
        if (!string.IsNullOrWhiteSpace(projectSettingsJson))
        {
            AddTextEntry(archive, "Metadata/project_settings.config", projectSettingsJson);
        }
        AddTextEntry(archive, "Metadata/slice_info.config", CreateSliceInfo());
        // A fixed filament sequence for plate_1 with empty lists.
        AddTextEntry(archive, "Metadata/filament_sequence.json", """
{"plate_1":{"nozzle_sequence":[],"optimal_assignment":[],"sequence":[]}}
""");
        return output;
    }


    /// <summary>
    /// Merging needs at least two objects, a raft of one or more layers, and every object sharing
    /// the first object's extruder and overrides. Example: three objects on extruder 0 with no
    /// overrides and raft_layers "3" merge; if any one uses extruder 1 none are merged.
    /// </summary>
    private static bool ShouldMergeObjectsForSharedRaft(
        IReadOnlyList<SliceObjectInput> objects, string? projectSettingsJson)
    {
        if (objects.Count < 2 || !HasEnabledRaft(projectSettingsJson))
        {
            return false;
        }

        var first = objects[0];
        return objects.Skip(1).All(input =>
            input.ExtruderIndex == first.ExtruderIndex &&
            OverridesEqual(input.Overrides, first.Overrides));
    }

    /// <summary>
    /// Reads raft_layers from the project root object. Accepted forms: number 3, string "3", or an
    /// array whose first item is either; 0, 2.5, "abc", an empty array or a missing key all give
    /// false.
    /// </summary>
    private static bool HasEnabledRaft(string? projectSettingsJson)
    {
        if (string.IsNullOrWhiteSpace(projectSettingsJson))
        {
            return false;
        }

        // JsonDocument.Parse throws on malformed JSON, and TryGetProperty throws if the root is
        // not a JSON object, so callers get an exception rather than false for such input.
        using var document = JsonDocument.Parse(projectSettingsJson);
        if (!document.RootElement.TryGetProperty("raft_layers", out var raft))
        {
            return false;
        }
        string? value = raft.ValueKind switch
        {
            JsonValueKind.Number => raft.GetRawText(),
            JsonValueKind.String => raft.GetString(),
            JsonValueKind.Array when raft.GetArrayLength() > 0 => raft[0].ValueKind == JsonValueKind.String
                ? raft[0].GetString()
                : raft[0].GetRawText(),
            _ => null
        };
        // Integer parse only: "2.5" fails and yields false, "0" parses but is not positive.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var layers) && layers > 0;
    }

    /// <summary>
    /// Treats null as an empty map. Example: null versus an empty dictionary compares equal, while
    /// {"a":"1"} versus {"a":"01"} does not because values compare ordinally.
    /// </summary>
    private static bool OverridesEqual(
        IReadOnlyDictionary<string, string>? left,
        IReadOnlyDictionary<string, string>? right)
    {
        if ((left?.Count ?? 0) != (right?.Count ?? 0))
        {
            return false;
        }
        // With equal counts and unique keys, checking that every left entry exists in right with
        // the same value is enough for equality in both directions.
        return left is null || left.All(item => right is not null &&
            right.TryGetValue(item.Key, out var value) &&
            string.Equals(item.Value, value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Concatenates all object meshes into one, restoring world positions, offsetting triangle
    /// indices and facet keys, then re-centring the result on the combined bounding box.
    /// </summary>
    private static PackagedObject MergeObjectsForSharedRaft(IReadOnlyList<PackagedObject> objects)
    {
        var vertices = new List<Vertex>();
        var triangles = new List<Triangle>();
        var supports = new Dictionary<int, string>();
        var materials = new Dictionary<int, string>();
        var vertexOffset = 0;
        var triangleOffset = 0;
        foreach (var item in objects)
        {
            var mesh = item.Mesh;
            // Adding the centre back turns each centred mesh into world coordinates so objects
            // keep their relative placement after merging.
            vertices.AddRange(mesh.Vertices.Select(vertex => new Vertex(
                vertex.X + mesh.Center.X,
                vertex.Y + mesh.Center.Y,
                vertex.Z + mesh.Center.Z)));
            // Indices are shifted by the vertices already added. Example: if the first mesh has 8
            // vertices and 12 triangles, the second mesh's vertex 0 becomes 8 and its triangle 0
            // becomes triangle 12.
            triangles.AddRange(mesh.Triangles.Select(triangle => new Triangle(
                triangle.V1 + vertexOffset,
                triangle.V2 + vertexOffset,
                triangle.V3 + vertexOffset)));
            foreach (var (triangleIndex, state) in item.SupportFacets)
            {
                // Dictionary.Add would throw on a repeated key, but keys cannot collide because
                // each object's keys are shifted past all earlier triangles.
                supports.Add(triangleIndex + triangleOffset, state);
            }
            foreach (var (triangleIndex, state) in item.MaterialFacets)
            {
                materials.Add(triangleIndex + triangleOffset, state);
            }
            vertexOffset += mesh.Vertices.Count;
            triangleOffset += mesh.Triangles.Count;
        }
        // CalculateCenter throws when no vertices were gathered, so a merge of only empty meshes
        // fails here.
        var center = CalculateCenter(vertices);
        var mergedMesh = new Mesh(vertices.Select(vertex => new Vertex(
            vertex.X - center.X,
            vertex.Y - center.Y,
            vertex.Z - center.Z)).ToArray(), triangles, center);
        // The merged object keeps the first object's input; the other inputs only contribute
        // geometry and facet states.
        return new PackagedObject(objects[0].Input, mergedMesh, supports, materials);
    }

    /// <summary>
    /// Chooses how painted faces are packaged: any height band or any non-empty subdivision path
    /// goes through topology splitting, otherwise the mesh is kept as is with one state per
    /// triangle.
    /// </summary>
    private static PackagedObject CreatePackagedObject(
        SliceObjectInput input, Mesh mesh, CancellationToken cancellationToken)
    {
        // Validation runs before either path, so bad triangle indices, slots, bands or subdivision
        // paths fail the same way whichever branch is taken.
        ValidateMaterialFacets(input.MaterialFacets ?? [], mesh.Triangles.Count);
        if ((input.MaterialFacets ?? []).Any(facet => facet.HeightBand is not null))
        {
            return PartitionPaintedFacets(input, mesh, cancellationToken);
        }
        // Fast path: whole-face material tags only -> no topology/triangulation allocation.
        if ((input.MaterialFacets ?? []).All(facet => string.IsNullOrEmpty(facet.SubdivisionPath)))
        {
            // With no subdivision or bands each paint covers a whole triangle, so triangle indices
            // stay unchanged and the maps can be built straight from the input; an empty paint
            // list also lands here.
            return new PackagedObject(
                input,
                mesh,
                CreateSupportFacetMap(input, mesh.Triangles.Count),
                CreateMaterialFacetMap(input, mesh.Triangles.Count));
        }
        return PartitionPaintedFacets(input, mesh, cancellationToken);
    }

    /// <summary>
    /// Rejects paints whose triangle index is outside 0..triangleCount−1, whose zero-based slot is
    /// outside 0..15, whose height band reports invalid, or whose subdivision path is longer than
    /// four characters or uses a digit other than 0–3. Example: "0312" passes, "4" and "01230" are
    /// rejected.
    /// </summary>
    private static void ValidateMaterialFacets(
        IReadOnlyList<SliceMaterialFacet> paints, int triangleCount)
    {
        foreach (var paint in paints)
        {
            if (paint.TriangleIndex < 0 || paint.TriangleIndex >= triangleCount)
            {
                throw new InvalidDataException(
                    $"Orca 多材料标记三角面超出范围：{paint.TriangleIndex} / {triangleCount}。");
            }
            if (paint.ExtruderIndex is < 0 or > 15)
            {
                // The message shows the slot one-based, so ExtruderIndex 16 appears as 17.
                throw new InvalidDataException(
                    $"Orca 多材料槽位超出范围：{paint.ExtruderIndex + 1}，仅支持 1–16。");
            }
            if (paint.HeightBand is { IsValid: false })
            {
                throw new InvalidDataException(
                    $"Orca 多材料标记包含无效高度区间：三角面 {paint.TriangleIndex}。");
            }
            if (paint.SubdivisionPath.Length > 4 || paint.SubdivisionPath.Any(character => character is < '0' or > '3'))
            {
                throw new InvalidDataException(
                    $"Orca 多材料标记包含无效面内细分路径：三角面 {paint.TriangleIndex}。");
            }
        }
    }

    /// <summary>
    /// Bounding-box midpoint of the merged vertices. Example: X from −5 to 15 gives centre X 5.
    /// </summary>
    private static Vertex CalculateCenter(IReadOnlyList<Vertex> vertices)
    {
        if (vertices.Count == 0)
        {
            throw new InvalidDataException("Orca Job 3MF 合并对象没有有效顶点。");
        }

        return new Vertex(
            (vertices.Min(vertex => vertex.X) + vertices.Max(vertex => vertex.X)) / 2,
            (vertices.Min(vertex => vertex.Y) + vertices.Max(vertex => vertex.Y)) / 2,
            (vertices.Min(vertex => vertex.Z) + vertices.Max(vertex => vertex.Z)) / 2);
    }

    /// <summary>
    /// Writes one object as a binary STL with its transform applied and X and Y swapped, returning
    /// the full output path. Face normals and attribute bytes are left as zero.
    /// </summary>
    public string BuildCoordinateAdaptedStl(SliceObjectInput input, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var mesh = ReadStl(input);
        var output = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)
            ?? throw new ArgumentException("STL 输出路径必须包含父目录。", nameof(outputPath)));

        var count = mesh.Triangles.Count;
        // Binary STL size is 84 header bytes plus 50 per triangle; 12 triangles give 684 bytes.
        // checked turns an overflow into an OverflowException instead of a short array.
        var bytes = new byte[checked(84 + count * 50)];
        void WriteSingle(int offset, double value) =>
            BitConverter.GetBytes((float)value).CopyTo(bytes, offset);
        // ReadStl returns centred vertices, so the centre is added back before the transform and
        // axis swap.
        void WriteTransformedVertex(int offset, Vertex normalized)
        {
            var transformed = AdaptToOrcaCoordinates(ApplyTransform(new Vertex(
                normalized.X + mesh.Center.X,
                normalized.Y + mesh.Center.Y,
                normalized.Z + mesh.Center.Z), input.Transform));
            WriteSingle(offset, transformed.X);
            WriteSingle(offset + 4, transformed.Y);
            WriteSingle(offset + 8, transformed.Z);
        }
        // The text fills the start of the 80-byte header; the remaining header bytes stay zero.
        Encoding.ASCII.GetBytes("BrinelorDesktop Orca XY coordinate adapter").CopyTo(bytes, 0);
        // The triangle count sits at byte 80 as a 32-bit unsigned value, right after the header.
        BitConverter.GetBytes((uint)count).CopyTo(bytes, 80);
        for (int index = 0; index < count; index++)
        {
            var triangle = mesh.Triangles[index];
            // Each record starts with a 12-byte normal left zeroed, followed by three 12-byte
            // vertices at +12, +24 and +36; for triangle 2 the first vertex lands at byte 84 + 100
            // + 12 = 196.
            var offset = 84 + index * 50;
            WriteTransformedVertex(offset + 12, mesh.Vertices[triangle.V1]);
            WriteTransformedVertex(offset + 24, mesh.Vertices[triangle.V2]);
            WriteTransformedVertex(offset + 36, mesh.Vertices[triangle.V3]);
        }
        File.WriteAllBytes(output, bytes);
        return output;
    }

    /// <summary>
    /// Places a vertex: moves it relative to the pivot, scales, rotates, then adds back the pivot
    /// and the position offset. A null transform leaves the vertex unchanged.
    /// </summary>
    private static Vertex ApplyTransform(Vertex vertex, SliceObjectTransform? transform)
    {
        if (transform is null)
        {
            return vertex;
        }
        // Work drops to float precision here, so transformed coordinates carry float rounding even
        // though Vertex holds doubles.
        var relative = new System.Numerics.Vector3(
            (float)(vertex.X - transform.PivotX),
            (float)(vertex.Y - transform.PivotY),
            (float)(vertex.Z - transform.PivotZ));
        // System.Numerics uses row vectors, so this product scales first, then rotates about X,
        // then Y, then Z. Angles are degrees converted to radians; each axis scale is UniformScale
        // times that axis's scale, so 2 and 1.5 give 3 on X.
        var matrix = System.Numerics.Matrix4x4.CreateScale(
                (float)(transform.UniformScale * transform.ScaleX),
                (float)(transform.UniformScale * transform.ScaleY),
                (float)(transform.UniformScale * transform.ScaleZ)) *
            System.Numerics.Matrix4x4.CreateRotationX((float)transform.RotationX * (MathF.PI / 180f)) *
            System.Numerics.Matrix4x4.CreateRotationY((float)transform.RotationY * (MathF.PI / 180f)) *
            System.Numerics.Matrix4x4.CreateRotationZ((float)transform.RotationZ * (MathF.PI / 180f));
        var rotated = System.Numerics.Vector3.Transform(relative, matrix);
        // The pivot is restored before the position offset is added, so rotation and scale happen
        // about the pivot rather than the origin.
        return new Vertex(
            rotated.X + transform.PivotX + transform.PositionX,
            rotated.Y + transform.PivotY + transform.PositionY,
            rotated.Z + transform.PivotZ + transform.PositionZ);
    }

    /// <summary>
    /// Detects binary STL by size: it is binary only when 84 + count × 50 from the header equals
    /// the file length exactly, e.g. count 12 needs 684 bytes. Anything else, including a binary
    /// file with a wrong count, is parsed as ASCII from the start.
    /// </summary>
    private static Mesh ReadStl(SliceObjectInput input, CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(input.ModelPath);
        var info = new FileInfo(path);
        // Missing, empty or over-cap files are rejected before the file is opened.
        if (!info.Exists || info.Length <= 0 || info.Length > MaximumStlBytes)
        {
            throw new InvalidDataException("对象 STL 大小无效：" + path);
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length >= 84)
        {
            Span<byte> header = stackalloc byte[84];
            stream.ReadExactly(header);
            var triangleCount = BitConverter.ToUInt32(header[80..84]);
            // The sum is done in ulong so a header count up to uint.MaxValue cannot overflow the
            // comparison.
            if (84UL + triangleCount * 50UL == (ulong)stream.Length)
            {
                if (triangleCount > MaximumTrianglesPerPlate)
                {
                    throw CreateTriangleLimitException(triangleCount, "STL " + path);
                }
                // Reading resumes right after the 84-byte header.
                stream.Position = 84;
                return ReadBinaryStl(stream, checked((int)triangleCount), cancellationToken);
            }
        }
        stream.Position = 0;
        return ReadAsciiStl(stream, path, cancellationToken);
    }

    /// <summary>
    /// Object mesh with its transform applied, re-centred on its transformed bounding box.
    /// </summary>
    private static Mesh ReadTransformedStl(SliceObjectInput input, CancellationToken cancellationToken = default)
    {
        // ReadStl returns vertices relative to the local centre, so that centre is added back
        // before the transform is applied.
        var localMesh = ReadStl(input, cancellationToken);
        var transformed = new Vertex[localMesh.Vertices.Count];
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        double maxZ = double.NegativeInfinity;
        for (var index = 0; index < localMesh.Vertices.Count; index++)
        {
            // Cancellation is checked once per 4096 vertices (index & 0xFFF is zero) to keep the
            // check off the hot path.
            if ((index & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var v = localMesh.Vertices[index];
            var placed = ApplyTransform(new Vertex(
                v.X + localMesh.Center.X,
                v.Y + localMesh.Center.Y,
                v.Z + localMesh.Center.Z), input.Transform);
            transformed[index] = placed;
            minX = Math.Min(minX, placed.X);
            minY = Math.Min(minY, placed.Y);
            minZ = Math.Min(minZ, placed.Z);
            maxX = Math.Max(maxX, placed.X);
            maxY = Math.Max(maxY, placed.Y);
            maxZ = Math.Max(maxZ, placed.Z);
        }
        var center = new Vertex((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        for (var index = 0; index < transformed.Length; index++)
        {
            if ((index & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var v = transformed[index];
            transformed[index] = new Vertex(v.X - center.X, v.Y - center.Y, v.Z - center.Z);
        }
        // Only positions change; the triangle list from ReadStl is reused unchanged.
        return new Mesh(transformed, localMesh.Triangles, center);
    }

    /// <summary>
    /// Swaps X and Y and keeps Z, so (1, 2, 3) becomes (2, 1, 3); used only when writing the
    /// adapted STL.
    /// </summary>
    private static Vertex AdaptToOrcaCoordinates(Vertex vertex) =>
        new(vertex.Y, vertex.X, vertex.Z);

    /// <summary>
    /// Expects the stream just past the header; builds a triangle soup of three corners per
    /// triangle and hands it to CreateIndexedMesh for welding.
    /// </summary>
    private static Mesh ReadBinaryStl(Stream stream, int triangleCount, CancellationToken cancellationToken)
    {
        // checked makes a corner count beyond int range throw instead of wrapping.
        var vertices = new Vertex[checked(triangleCount * 3)];
        // Read in bounded batches (up to 4096 triangles/200 KiB per read) instead of
        // one read per triangle.
        var buffer = new byte[204800]; // 4096 triangles * 50 bytes
        for (int start = 0; start < triangleCount; start += 4096)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The final batch is shorter: 10,000 triangles read as 4096, 4096 and 1808.
            var count = Math.Min(4096, triangleCount - start);
            stream.ReadExactly(buffer.AsSpan(0, count * 50));
            for (int inBatch = 0; inBatch < count; inBatch++)
            {
                for (int c = 0; c < 3; c++) // skip facet normal (bytes 0..11)
                {
                    // Offset of corner c inside the batch buffer; for the second triangle's third
                    // corner it is 50 + 12 + 24 = 86.
                    var o = inBatch * 50 + 12 + c * 12;
                    var x = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(o, 4));
                    var y = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(o + 4, 4));
                    var z = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(o + 8, 4));
                    // Non-finite coordinates are rejected so bounding boxes and the exact
                    // coordinate comparisons used for welding stay defined.
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                    {
                        throw new InvalidDataException("STL 顶点必须为有限数值。");
                    }
                    // 50-byte record: bytes 48..49 are the attribute byte count (ignored).
                    vertices[(start + inBatch) * 3 + c] = new Vertex(x, y, z);
                }
            }
        }
        return CreateIndexedMesh(vertices, cancellationToken);
    }

    /// <summary>
    /// Reads only lines starting with "vertex "; facet, loop and end lines are skipped, and
    /// triangles are formed from consecutive groups of three vertex lines.
    /// </summary>
    private static Mesh ReadAsciiStl(Stream stream, string path, CancellationToken cancellationToken)
    {
        var vertices = new List<Vertex>();
        // leaveOpen keeps the FileStream open so the caller's using disposes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("vertex ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A null separator splits on any whitespace, so "vertex 1 2 3" yields four tokens;
            // extra or missing tokens reject the file.
            var parts = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            {
                throw new InvalidDataException("ASCII STL 顶点无效：" + path);
            }
            vertices.Add(new Vertex(x, y, z));
            // The vertex cap is three per triangle; exceeding it stops reading early with the
            // limit error.
            if (vertices.Count > MaximumTrianglesPerPlate * 3)
            {
                throw CreateTriangleLimitException(vertices.Count / 3, "STL " + path);
            }
        }
        // A file with no vertex lines, or a count not divisible by three (e.g. 7), cannot form
        // whole triangles and is rejected.
        if (vertices.Count == 0 || vertices.Count % 3 != 0)
        {
            throw new InvalidDataException("无法解析 STL 三角面：" + path);
        }
        return CreateIndexedMesh(vertices, cancellationToken);
    }

    /// <summary>Counts triangles without allocating per-vertex arrays (header/ASCII scan only).</summary>
    internal static int CountStlTriangles(SliceObjectInput input, CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(input.ModelPath);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > MaximumStlBytes)
        {
            throw new InvalidDataException("对象 STL 大小无效：" + path);
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length >= 84)
        {
            Span<byte> header = stackalloc byte[84];
            stream.ReadExactly(header);
            var triangleCount = BitConverter.ToUInt32(header[80..84]);
            // Uses the same size test as ReadStl, so the count returned matches the path ReadStl
            // will take for this file.
            if (84UL + triangleCount * 50UL == (ulong)stream.Length)
            {
                // The size cap keeps a matching binary count near 10.7 million at most, well
                // inside int range.
                return checked((int)triangleCount);
            }
        }
        stream.Position = 0;
        var vertexCount = 0;
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only vertex lines are counted and their numbers are not parsed; malformed values are
            // caught later by ReadAsciiStl.
            if (!line.TrimStart().StartsWith("vertex ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            vertexCount = checked(vertexCount + 1);
            if (vertexCount > MaximumTrianglesPerPlate * 3)
            {
                // Returns one over the cap as soon as it is passed, so the caller's limit check
                // fails without scanning the rest of the file.
                return MaximumTrianglesPerPlate + 1;
            }
        }
        if (vertexCount == 0 || vertexCount % 3 != 0)
        {
            throw new InvalidDataException("无法解析 STL 三角面：" + path);
        }
        return vertexCount / 3;
    }

    /// <summary>
    /// Builds the limit error with the offending count and the subject that identifies which plate,
    /// file or split exceeded the cap.
    /// </summary>
    private static InvalidDataException CreateTriangleLimitException(long triangleCount, string subject) =>
        new($"{subject} 包含 {triangleCount:N0} 个三角面，超过当前完整作业的 " +
            $"{MaximumTrianglesPerPlate:N0} 面结构上限。请减少当前 Plate 的模型数量后重试。");

    /// <summary>
    /// Requests 1024 bytes per triangle from the shared budget under the "NativeSlicing" key;
    /// 10,000,000 triangles ask for 10,240,000,000 bytes, and checked guards the multiplication.
    /// </summary>
    private static void EnsureNativeMemory(long triangles)
    {
        ResourceBudget.Shared.EnsureAvailable(
            checked(triangles * 1024L),
            "NativeSlicing");
    }

    /// <summary>
    /// Turns a triangle soup (three corners per triangle) into indexed vertices relative to the
    /// soup's bounding-box centre. From 250,000 triangles up it welds by exact coordinates; below
    /// that it welds through shared edges using union-find.
    /// </summary>
    private static Mesh CreateIndexedMesh(IReadOnlyList<Vertex> sourceVertices,
        CancellationToken cancellationToken = default)
    {
        var center = GetCenter(sourceVertices);
        if (sourceVertices.Count / 3 >= 250_000)
        {
            return CreateExactlyWeldedMesh(sourceVertices, center, cancellationToken);
        }
        // Weld corners only across edges shared by exactly two triangles, so that
        // coincident but unconnected surfaces keep separate vertices.
        var parents = Enumerable.Range(0, sourceVertices.Count).ToArray();
        var ranks = new byte[sourceVertices.Count];
        var edges = new Dictionary<EdgeKey, List<CornerEdge>>();

        // Finds the set root, then points every node on the walked path straight at the root so
        // later lookups are short.
        int Find(int value)
        {
            var root = value;
            while (parents[root] != root)
            {
                root = parents[root];
            }
            while (parents[value] != value)
            {
                var next = parents[value];
                parents[value] = root;
                value = next;
            }
            return root;
        }

        // Union by rank: the shallower tree hangs under the deeper one, and rank grows only when
        // two equal ranks join, so a byte is ample for tens of millions of corners.
        void Union(int left, int right)
        {
            var leftRoot = Find(left);
            var rightRoot = Find(right);
            if (leftRoot == rightRoot)
            {
                return;
            }
            if (ranks[leftRoot] < ranks[rightRoot])
            {
                parents[leftRoot] = rightRoot;
                return;
            }
            parents[rightRoot] = leftRoot;
            if (ranks[leftRoot] == ranks[rightRoot])
            {
                ranks[leftRoot]++;
            }
        }

        Vertex NormalizeForOrcaProject(Vertex vertex) =>
            new(
                vertex.X - center.X,
                vertex.Y - center.Y,
                vertex.Z - center.Z);

        // Maps each set root to its output vertex; the first corner resolved in a set supplies the
        // stored position.
        var indices = new Dictionary<int, int>();
        var vertices = new List<Vertex>();

        int Resolve(int corner)
        {
            var root = Find(corner);
            if (indices.TryGetValue(root, out var existing))
            {
                return existing;
            }

            var added = vertices.Count;
            vertices.Add(NormalizeForOrcaProject(sourceVertices[corner]));
            indices.Add(root, added);
            return added;
        }

        // Groups directed corner edges under a direction-independent key, so p→q and q→p land in
        // the same list.
        void AddEdge(int start, int end)
        {
            var key = EdgeKey.Create(sourceVertices[start], sourceVertices[end]);
            if (!edges.TryGetValue(key, out var owners))
            {
                owners = [];
                edges.Add(key, owners);
            }
            owners.Add(new CornerEdge(start, end));
        }
        for (int index = 0; index < sourceVertices.Count / 3; index++)
        {
            if ((index & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var corner = index * 3;
            AddEdge(corner, corner + 1);
            AddEdge(corner + 1, corner + 2);
            AddEdge(corner + 2, corner);
        }
        // Only edges owned by exactly two triangles weld; open edges (one owner) and non-manifold
        // edges (three or more) leave their corners apart.
        foreach (var owners in edges.Values)
        {
            if (owners.Count != 2)
            {
                continue;
            }
            var first = owners[0];
            var second = owners[1];
            // Two triangles may traverse the shared edge the same way or oppositely. With
            // consistent winding A has p→q and B has q→p, so A's start joins B's end and A's end
            // joins B's start.
            if (sourceVertices[first.Start] == sourceVertices[second.Start])
            {
                Union(first.Start, second.Start);
                Union(first.End, second.End);
            }
            else
            {
                Union(first.Start, second.End);
                Union(first.End, second.Start);
            }
        }
        // Each triangle's corners resolve to their set's output vertex, so welded corners share
        // one index.
        var triangles = new Triangle[sourceVertices.Count / 3];

        for (int index = 0; index < triangles.Length; index++)
        {
            var corner = index * 3;
            triangles[index] = new Triangle(Resolve(corner), Resolve(corner + 1), Resolve(corner + 2));
        }

        return new Mesh(vertices, triangles, center);
    }

    /// <summary>
    /// Welds every corner with identical coordinates into one vertex in a single dictionary pass,
    /// regardless of connectivity. The initial capacity is capped at one million to bound the
    /// up-front allocation.
    /// </summary>
    private static Mesh CreateExactlyWeldedMesh(
        IReadOnlyList<Vertex> sourceVertices, Vertex center,
        CancellationToken cancellationToken)
    {
        var vertexIndices = new Dictionary<Vertex, int>();
        var vertices = new List<Vertex>(Math.Min(sourceVertices.Count, 1_000_000));
        int Resolve(Vertex source)
        {
            if (vertexIndices.TryGetValue(source, out var existing))
            {
                return existing;
            }
            var added = vertices.Count;
            vertices.Add(new Vertex(
                source.X - center.X,
                source.Y - center.Y,
                source.Z - center.Z));
            vertexIndices.Add(source, added);
            return added;
        }
        var triangles = new Triangle[sourceVertices.Count / 3];
        for (var index = 0; index < triangles.Length; index++)
        {
            if ((index & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var corner = index * 3;
            triangles[index] = new Triangle(
                Resolve(sourceVertices[corner]),
                Resolve(sourceVertices[corner + 1]),
                Resolve(sourceVertices[corner + 2]));
        }
        return new Mesh(vertices, triangles, center);
    }

    /// <summary>
    /// Bounding-box midpoint per axis; Z from 0 to 10 gives centre Z 5.
    /// </summary>
    private static Vertex GetCenter(IReadOnlyList<Vertex> vertices)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;
        foreach (var vertex in vertices)
        {
            minX = Math.Min(minX, vertex.X);
            minY = Math.Min(minY, vertex.Y);
            minZ = Math.Min(minZ, vertex.Z);
            maxX = Math.Max(maxX, vertex.X);
            maxY = Math.Max(maxY, vertex.Y);
            maxZ = Math.Max(maxZ, vertex.Z);
        }
        return new Vertex((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
    }

    private static double ReadFiniteSingle(BinaryReader reader)
    {
        var value = reader.ReadSingle();
        if (!float.IsFinite(value))
        {
            throw new InvalidDataException("二进制 STL 包含非有限顶点坐标。");
        }
        return value;
    }

    /// <summary>
    /// Builds the root model: one wrapper object per entry that points by production path at that
    /// entry's object model, plus one build item placing each wrapper at its centre.
    /// </summary>
    private static string CreateModel(IReadOnlyList<SliceObjectInput> objects, IReadOnlyList<Vertex> centers)
    {
        var builder = new StringBuilder();
        using var writer = CreateXmlWriter(builder);
        writer.WriteStartDocument();
        // Keep the outer archive byte-compatible with BambuStudio 2.6.0.
        writer.WriteStartElement("model", "http://schemas.microsoft.com/3dmanufacturing/core/2015/02");
        writer.WriteAttributeString("xmlns", "p", null,
            "http://schemas.microsoft.com/3dmanufacturing/production/2015/06");
        writer.WriteAttributeString("xmlns", "BambuStudio", null,
            "http://schemas.bambulab.com/package/2021");
        writer.WriteAttributeString("unit", "millimeter");
        writer.WriteAttributeString("xml", "lang", null, "en-US");
        writer.WriteAttributeString("requiredextensions", "p");
        writer.WriteStartElement("metadata");
        writer.WriteAttributeString("name", "Application");
        writer.WriteString("BambuStudio-02.06.00.51");
        writer.WriteEndElement();
        WritePackageMetadata(writer, "OrcaSlicer", "2.4.2");
        WritePackageMetadata(writer, "BambuStudio:3mfVersion", "1");
        // Empty metadata entries are written in this fixed order.
        foreach (var name in new[]
        {
            "Copyright", "CreationDate", "Description", "Designer", "DesignerCover",
            "DesignerUserId", "License", "ModificationDate"
        })
        {
            WritePackageMetadata(writer, name, string.Empty);
        }
        WritePackageMetadata(writer, "OrcaSlicer", "2.4.2");
        WritePackageMetadata(writer, "Origin", string.Empty);
        WritePackageMetadata(writer, "Thumbnail_Middle", "/Metadata/plate_1.png");
        WritePackageMetadata(writer, "Thumbnail_Small", "/Metadata/plate_1_small.png");
        WritePackageMetadata(writer, "Title", string.Empty);
        writer.WriteStartElement("resources");
        // Wrapper ids follow the per-entry object ids. Example with two objects: entry objects 1
        // and 2, wrappers 3 and 4, build items referencing 3 and 4.
        for (int index = 0; index < centers.Count; index++)
        {
            // Reference the object model part directly through a production path.
            writer.WriteStartElement("object");
            writer.WriteAttributeString("id", (centers.Count + index + 1)
                .ToString(CultureInfo.InvariantCulture));
            // UUIDs are derived from the index, so the same object order yields the same UUIDs in
            // every build.
            WriteProductionUuid(writer, $"{index + 1:D8}-61cb-4c03-9d28-80fed5dfa1dc");
            writer.WriteAttributeString("type", "model");
            writer.WriteStartElement("components");
            writer.WriteStartElement("component");
            writer.WriteAttributeString("objectid", (index + 1).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("p", "path",
                "http://schemas.microsoft.com/3dmanufacturing/production/2015/06",
                "/" + GetObjectModelPath(objects[index], index));
            WriteProductionUuid(writer, $"{index + 1:D4}0000-b206-40ff-9872-83e8017abed1");
            // The component keeps an identity transform; placement comes from the build item's
            // translation.
            writer.WriteAttributeString("transform", "1 0 0 0 1 0 0 0 1 0 0 0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("build");
        WriteProductionUuid(writer, "2c7c17d8-22b5-4d84-8835-1976022ea369");
        for (int index = 0; index < centers.Count; index++)
        {
            var center = centers[index];
            writer.WriteStartElement("item");
            writer.WriteAttributeString("objectid", (centers.Count + index + 1)
                .ToString(CultureInfo.InvariantCulture));
            WriteProductionUuid(writer, $"{index + 2:D8}-b1ec-4553-aec9-835e5b724bb4");
            // Identity rotation plus the centre as translation restores the centred mesh to its
            // position; centre (10, 20, 5) gives "1 0 0 0 1 0 0 0 1 10 20 5".
            writer.WriteAttributeString("transform", "1 0 0 0 1 0 0 0 1 " +
                Format(center.X) + " " + Format(center.Y) + " " + Format(center.Z));
            writer.WriteAttributeString("printable", "1");
            writer.WriteAttributeString("auto_drop", "1");
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Flush();
        return builder.ToString();
    }

    /// <summary>
    /// Streams one object's mesh into its own model entry, tagging triangles with support and
    /// material states. Null override maps fall back to maps built from the input's facet lists.
    /// </summary>
    private static void AddObjectModelEntry(ZipArchive archive, Mesh mesh,
        SliceObjectInput input, int objectIndex,
        IReadOnlyDictionary<int, string>? supportFacetOverrides = null,
        IReadOnlyDictionary<int, string>? materialFacetOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var supportFacets = supportFacetOverrides ?? CreateSupportFacetMap(input, mesh.Triangles.Count);
        var materialFacets = materialFacetOverrides ?? CreateMaterialFacetMap(input, mesh.Triangles.Count);
        var entry = archive.CreateEntry(GetObjectModelPath(input, objectIndex),
            CompressionLevel.Optimal);
        entry.LastWriteTime = StableZipTimestamp;
        using var stream = entry.Open();
        using var writer = CreateXmlWriter(stream);
        writer.WriteStartDocument();
        writer.WriteStartElement("model", "http://schemas.microsoft.com/3dmanufacturing/core/2015/02");
        writer.WriteAttributeString("xmlns", "p", null,
            "http://schemas.microsoft.com/3dmanufacturing/production/2015/06");
        writer.WriteAttributeString("xmlns", "BambuStudio", null,
            "http://schemas.bambulab.com/package/2021");
        writer.WriteAttributeString("unit", "millimeter");
        writer.WriteAttributeString("xml", "lang", null, "en-US");
        writer.WriteAttributeString("requiredextensions", "p");
        WritePackageMetadata(writer, "BambuStudio:3mfVersion", "1");
        // The painting version metadata is written only when at least one triangle carries a
        // material state.
        if (materialFacets.Count > 0)
        {
            WritePackageMetadata(writer, "BambuStudio:MmPaintingVersion", "0");
        }
        writer.WriteStartElement("resources");
        writer.WriteStartElement("object");
        // The id is index + 1, matching the component objectid the root model writes for this
        // index.
        writer.WriteAttributeString("id", (objectIndex + 1).ToString(CultureInfo.InvariantCulture));
        WriteProductionUuid(writer, $"{objectIndex + 1:D4}0000-81cb-4c03-9d28-80fed5dfa1dc");
        writer.WriteAttributeString("type", "model");
        writer.WriteStartElement("mesh");
        writer.WriteStartElement("vertices");
        // Vertices are written in mesh order, and each triangle's v1–v3 index into this list.
        foreach (var vertex in mesh.Vertices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteStartElement("vertex");
            writer.WriteAttributeString("x", Format(vertex.X));
            writer.WriteAttributeString("y", Format(vertex.Y));
            writer.WriteAttributeString("z", Format(vertex.Z));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("triangles");
        for (var index = 0; index < mesh.Triangles.Count; index++)
        {
            if ((index & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var triangle = mesh.Triangles[index];
            writer.WriteStartElement("triangle");
            writer.WriteAttributeString("v1", triangle.V1.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("v2", triangle.V2.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("v3", triangle.V3.ToString(CultureInfo.InvariantCulture));
            // Facet maps are keyed by triangle index within this mesh, so after splitting or
            // merging they must describe the emitted triangles, not the input ones.
            if (supportFacets.TryGetValue(index, out var supportState))
            {
                writer.WriteAttributeString("paint_supports", supportState);
            }
            if (materialFacets.TryGetValue(index, out var materialState))
            {
                writer.WriteAttributeString("paint_color", materialState);
                // Also write the legacy mmu_segmentation attribute for older readers.
                writer.WriteAttributeString("slic3rpe", "mmu_segmentation",
                    "http://schemas.slic3r.org/3mf/2017/06", materialState);
            }
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Flush();
    }

    /// <summary>
    /// Builds per-object settings and the plate's instance and assembly lists, using the same count
    /// + index + 1 ids as the root model's wrappers.
    /// </summary>
    private static string CreateModelSettings(IReadOnlyList<SliceObjectInput> objects,
        IReadOnlyList<Vertex> centers, string? projectSettingsJson)
    {
        var builder = new StringBuilder();
        using var writer = CreateXmlWriter(builder);
        writer.WriteStartDocument();
        writer.WriteStartElement("config");
        for (int index = 0; index < objects.Count; index++)
        {
            var input = objects[index];
            writer.WriteStartElement("object");
            writer.WriteAttributeString("id", (objects.Count + index + 1)
                .ToString(CultureInfo.InvariantCulture));
            WriteMetadata(writer, "name", Path.GetFileName(input.ModelPath));
            // Extruder is written one-based, so ExtruderIndex 0 becomes "1".
            WriteMetadata(writer, "extruder", (input.ExtruderIndex + 1)
                .ToString(CultureInfo.InvariantCulture));
            // Overrides are sorted by key ordinally so output order does not depend on dictionary
            // order.
            foreach (var (key, value) in (input.Overrides ?? new Dictionary<string, string>())
                .OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                WriteMetadata(writer, key, value);
            }
            writer.WriteStartElement("part");
            // The part id is the object model entry id, index + 1.
            writer.WriteAttributeString("id", (index + 1).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("subtype", "normal_part");
            var fileName = Path.GetFileName(input.ModelPath);
            WriteMetadata(writer, "name", fileName);
            WriteMetadata(writer, "matrix", "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1");
            WriteMetadata(writer, "source_file", fileName);
            WriteMetadata(writer, "source_object_id", "0");
            WriteMetadata(writer, "source_volume_id", "0");
            // Source offsets are the mesh centres also used as build translations.
            WriteMetadata(writer, "source_offset_x", Format(centers[index].X));
            WriteMetadata(writer, "source_offset_y", Format(centers[index].Y));
            WriteMetadata(writer, "source_offset_z", Format(centers[index].Z));
            writer.WriteStartElement("mesh_stat");
            writer.WriteAttributeString("edges_fixed", "0");
            writer.WriteAttributeString("degenerate_facets", "0");
            writer.WriteAttributeString("facets_removed", "0");
            writer.WriteAttributeString("facets_reversed", "0");
            writer.WriteAttributeString("backwards_edges", "0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteStartElement("plate");
        WriteMetadata(writer, "plater_id", "1");
        WriteMetadata(writer, "plater_name", "");
        WriteMetadata(writer, "locked", "false");
        // Pass the project's filament map mode through unchanged.
        WriteProjectMetadata(writer, projectSettingsJson,
            "filament_map_mode", "filament_map_mode");
        for (int index = 0; index < objects.Count; index++)
        {
            writer.WriteStartElement("model_instance");
            WriteMetadata(writer, "object_id", (objects.Count + index + 1)
                .ToString(CultureInfo.InvariantCulture));
            WriteMetadata(writer, "instance_id", "0");
            // identify_id counts up from 61 with the index: 61, 62, …
            WriteMetadata(writer, "identify_id", (61 + index).ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("assemble");
        for (int index = 0; index < objects.Count; index++)
        {
            var center = centers[index];
            writer.WriteStartElement("assemble_item");
            writer.WriteAttributeString("object_id", (objects.Count + index + 1)
                .ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("instance_id", "0");
            // Only Z from the centre appears in the assembly transform; centre Z 5 gives "1 0 0 0
            // 1 0 0 0 1 0 0 5".
            writer.WriteAttributeString("transform", "1 0 0 0 1 0 0 0 1 0 0 " + Format(center.Z));
            writer.WriteAttributeString("offset", "0 0 0");
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Flush();
        return builder.ToString();
    }

    /// <summary>
    /// Copies one top-level project setting into config metadata when present and not blank.
    /// Strings pass through, numbers and booleans use their raw JSON text, arrays are space-joined,
    /// and objects or null are skipped.
    /// </summary>
    private static void WriteProjectMetadata(
        XmlWriter writer, string? projectSettingsJson, string projectKey,
        string metadataKey, Func<string, string>? normalize = null)
    {
        if (string.IsNullOrWhiteSpace(projectSettingsJson))
        {
            return;
        }
        using var document = JsonDocument.Parse(projectSettingsJson);
        if (!document.RootElement.TryGetProperty(projectKey, out var property))
        {
            return;
        }
        // Examples: true gives "true", 0.4 gives "0.4", ["1", 2] gives "1 2".
        var value = property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.GetRawText(),
            JsonValueKind.Array => string.Join(' ', property.EnumerateArray().Select(SerializeProjectValue)),
            _ => null
        };
        if (!string.IsNullOrWhiteSpace(value))
        {
            WriteMetadata(writer, metadataKey, normalize?.Invoke(value) ?? value);
        }
    }

    private static string SerializeProjectValue(JsonElement value) =>
        // Keep Orca's native project-setting string encoding. Returning the
        // JSON token here would wrap string values in literal double quotes.
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();

    /// <summary>
    /// Config-style metadata with key and value attributes, used in model settings; package
    /// metadata below uses a name attribute and text content instead.
    /// </summary>
    private static void WriteMetadata(XmlWriter writer, string key, string value)
    {
        writer.WriteStartElement("metadata");
        writer.WriteAttributeString("key", key);
        writer.WriteAttributeString("value", value);
        writer.WriteEndElement();
    }

    private static void WritePackageMetadata(XmlWriter writer, string name, string value)
    {
        writer.WriteStartElement("metadata");
        writer.WriteAttributeString("name", name);
        writer.WriteString(value);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes p:UUID in the production namespace, matching the xmlns:p declared on each model root.
    /// </summary>
    private static void WriteProductionUuid(XmlWriter writer, string value) =>
        writer.WriteAttributeString("p", "UUID",
            "http://schemas.microsoft.com/3dmanufacturing/production/2015/06", value);

    /// <summary>
    /// Writing through Utf8StringWriter makes the XML declaration say UTF-8 rather than UTF-16; the
    /// string is later encoded without BOM by AddTextEntry. Output uses LF line breaks and
    /// indentation.
    /// </summary>
    private static XmlWriter CreateXmlWriter(StringBuilder builder) =>
        XmlWriter.Create(new Utf8StringWriter(builder), new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            NewLineChars = "\n",
            OmitXmlDeclaration = false
        });

    /// <summary>
    /// CloseOutput is false so disposing the XML writer leaves the entry stream to the caller's
    /// using.
    /// </summary>
    private static XmlWriter CreateXmlWriter(Stream stream) =>
        XmlWriter.Create(stream, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            NewLineChars = "\n",
            OmitXmlDeclaration = false,
            CloseOutput = false
        });

    /// <summary>
    /// Default content types by extension for the rels, model and config entries.
    /// </summary>
    private static string CreateContentTypes() => """
<?xml version="1.0" encoding="UTF-8"?>
<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
  <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
  <Default Extension="model" ContentType="application/vnd.ms-package.3dmanufacturing-3dmodel+xml"/>
  <Default Extension="config" ContentType="application/xml"/>
</Types>
""";

    /// <summary>
    /// Fixed slice info header with client type and version items.
    /// </summary>
    private static string CreateSliceInfo() => """
<?xml version="1.0" encoding="UTF-8"?>
<config>
  <header>
    <header_item key="X-BBL-Client-Type" value="slicer"/>
    <header_item key="X-BBL-Client-Version" value="02.06.00.51"/>
    <header_item key="OrcaSlicer-Version" value="2.4.2"/>
  </header>
</config>
""";

    /// <summary>
    /// Root relationship pointing at /3D/3dmodel.model.
    /// </summary>
    private static string CreateRelationships() => """
<?xml version="1.0" encoding="UTF-8"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
  <Relationship Target="/3D/3dmodel.model" Id="rel-1" Type="http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"/>
</Relationships>
""";

    /// <summary>
    /// One relationship per object entry with ids rel-object-1, rel-object-2, …; targets use the
    /// same path builder as the entries.
    /// </summary>
    private static string CreateModelRelationships(IReadOnlyList<SliceObjectInput> objects)
    {
        var builder = new StringBuilder();
        using var writer = CreateXmlWriter(builder);
        writer.WriteStartDocument(); writer.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
        for (int index = 0; index < objects.Count; index++)
        {
            writer.WriteStartElement("Relationship");
            writer.WriteAttributeString("Target", "/" + GetObjectModelPath(objects[index], index));
            writer.WriteAttributeString("Id", $"rel-object-{index + 1}");
            writer.WriteAttributeString("Type",
                "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel");
            writer.WriteEndElement();
        }
        writer.WriteEndElement(); writer.WriteEndDocument(); writer.Flush();
        return builder.ToString();
    }

    /// <summary>
    /// Example: "C:\models\part.stl" at index 0 gives "3D/Objects/part.stl_1.model". The index
    /// suffix keeps entry names distinct when two objects share a file name.
    /// </summary>
    private static string GetObjectModelPath(SliceObjectInput input, int index)
    {
        var fileName = Path.GetFileName(input.ModelPath).Replace('/', '_').Replace('\\', '_');
        return $"3D/Objects/{fileName}_{index + 1}.model";
    }

    /// <summary>
    /// Writes UTF-8 without BOM. Disposing the StreamWriter closes the entry stream, which a
    /// Create-mode ZipArchive needs before the next entry can be created.
    /// </summary>
    private static void AddTextEntry(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = StableZipTimestamp;
        using var stream = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        stream.Write(content);
    }

    /// <summary>
    /// Maps triangle index to support state: Enforcer becomes "4", Blocker "8". Out-of-range
    /// indices, unknown kinds and a second mark on the same triangle all throw.
    /// </summary>
    private static IReadOnlyDictionary<int, string> CreateSupportFacetMap(
        SliceObjectInput input, int triangleCount)
    {
        var states = new Dictionary<int, string>();
        foreach (var facet in input.SupportFacets ?? [])
        {
            if (facet.TriangleIndex < 0 || facet.TriangleIndex >= triangleCount)
            {
                throw new InvalidDataException(
                    $"Orca 支撑标记三角面超出范围：{facet.TriangleIndex} / {triangleCount}。");
            }
            var state = facet.Kind switch
            {
                SliceSupportFacetKind.Enforcer => "4",
                SliceSupportFacetKind.Blocker => "8",
                _ => throw new InvalidDataException($"未知 Orca 支撑标记：{facet.Kind}。")
            };
            if (!states.TryAdd(facet.TriangleIndex, state))
            {
                throw new InvalidDataException(
                    $"Orca 支撑标记重复：三角面 {facet.TriangleIndex}。");
            }
        }
        return states;
    }

    /// <summary>
    /// Maps triangle index to the encoded one-based slot; a triangle may carry only one whole-face
    /// paint here, so duplicates throw.
    /// </summary>
    private static IReadOnlyDictionary<int, string> CreateMaterialFacetMap(
        SliceObjectInput input, int triangleCount)
    {
        var states = new Dictionary<int, string>();
        foreach (var facet in input.MaterialFacets ?? [])
        {
            if (facet.TriangleIndex < 0 || facet.TriangleIndex >= triangleCount)
            {
                throw new InvalidDataException(
                    $"Orca 多材料标记三角面超出范围：{facet.TriangleIndex} / {triangleCount}。");
            }
            if (facet.ExtruderIndex is < 0 or > 15)
            {
                throw new InvalidDataException(
                    $"Orca 多材料槽位超出范围：{facet.ExtruderIndex + 1}，仅支持 1–16。");
            }
            var state = EncodeUnsplitTriangleState(facet.ExtruderIndex + 1);
            if (!states.TryAdd(facet.TriangleIndex, state))
            {
                throw new InvalidDataException(
                    $"Orca 多材料标记重复：三角面 {facet.TriangleIndex}。");
            }
        }
        return states;
    }

    /// <summary>
    /// Encodes an unsplit-triangle material state (1..16) as a paint_color attribute value.
    /// </summary>
    private static string EncodeUnsplitTriangleState(int state)
    {
        // States 1 and 2 are shifted left by two and written as hex: 1 gives "4", 2 gives "8".
        // States 3 to 16 become (state − 3) in hex followed by "C": 3 gives "0C", 16 gives "DC".
        if (state is 1 or 2)
        {
            return (state << 2).ToString("X", CultureInfo.InvariantCulture);
        }
        if (state >= 3 && state <= 16)
        {
            return $"{state - 3:X}C";
        }
        throw new InvalidDataException($"Orca 三角面材料状态超出范围：{state}。");
    }

    /// <summary>
    /// Nine significant digits in invariant culture, enough to round-trip a float; 12.3456789012
    /// becomes "12.3456789".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("G9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders all objects as a flat-shaded view onto a size × size image with a depth buffer and
    /// returns it encoded; the geometry checks mirror Build's triangle cap and memory budget.
    /// </summary>
    internal static byte[] RenderFirmwarePreview(SliceRequest request, int size,
        CancellationToken token, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg)
    {
        token.ThrowIfCancellationRequested();
        // Without object inputs a single object is made from request.ModelPath with no transform
        // and extruder 0.
        IReadOnlyList<SliceObjectInput> normalizedObjects = request.ObjectInputs is { Count: > 0 } objects
            ? objects
            : [new SliceObjectInput(Guid.Empty, request.ModelPath, null, 0, null, null, null)];
        if (normalizedObjects.Count > 256 || normalizedObjects.Any(input => new FileInfo(input.ModelPath).Length > MaximumStlBytes))
        {
            throw new InvalidDataException("打印机图片源超出几何预算。");
        }
        var totalTriangles = normalizedObjects.Sum(input => (long)CountStlTriangles(input, token));
        if (totalTriangles > MaximumTrianglesPerPlate)
        {
            throw CreateTriangleLimitException(totalTriangles, "打印机图片");
        }
        EnsureNativeMemory(totalTriangles);
        var meshes = normalizedObjects.Select(input => ReadTransformedStl(input, token)).ToArray();
        if (totalTriangles <= 0)
        {
            throw new InvalidDataException("打印机图片三角面数量超出预算。");
        }

        // right (1,1,0)/√2 and up (−1,1,2)/√6 are perpendicular, since their dot product is −1 + 1
        // + 0 = 0, so right, up and their cross product form an orthonormal view basis.
        var right = Vector3.Normalize(new Vector3(1f, 1f, 0f));
        var up = Vector3.Normalize(new Vector3(-1f, 1f, 2f));
        var toward = Vector3.Cross(right, up);
        // World points (centre added back) are projected onto the basis: X and Y become screen
        // axes and Z the depth toward the viewer.
        var projected = meshes.Select(mesh => mesh.Vertices.Select(vertex =>
        {
            var point = new Vector3(
                (float)(vertex.X + mesh.Center.X),
                (float)(vertex.Y + mesh.Center.Y),
                (float)(vertex.Z + mesh.Center.Z));
            return new Vector3(Vector3.Dot(point, right), Vector3.Dot(point, up), Vector3.Dot(point, toward));
        }).ToArray()).ToArray();
        var minX = projected.Min(v => v.Min(p => p.X));
        var maxX = projected.Max(v => v.Max(p => p.X));
        var minY = projected.Min(v => v.Min(p => p.Y));
        var maxY = projected.Max(v => v.Max(p => p.Y));
        // Fits the larger extent into size − 16 pixels, leaving an 8-pixel margin on each side;
        // size 256 and a 100-unit extent give 2.4 pixels per unit. The 0.001 floor avoids dividing
        // by zero for flat or single-point input.
        var scale = (size - 16) / MathF.Max(MathF.Max(maxX - minX, maxY - minY), 0.001f);
        // Centres the projection on the image and flips Y so that up in the view is up in the
        // image.
        Vector3 Normalize(Vector3 p) => new(
            size / 2f + (p.X - (minX + maxX) / 2) * scale,
            size / 2f - (p.Y - (minY + maxY) / 2) * scale,
            p.Z);
        var pixels = Enumerable.Repeat(SKColors.White, size * size).ToArray();
        var depth = Enumerable.Repeat(float.NegativeInfinity, pixels.Length).ToArray();
        long rasterVertices = 0;
        for (int meshIndex = 0; meshIndex < meshes.Length; meshIndex++)
        {
            var vertices = projected[meshIndex].Select(Normalize).ToArray();
            foreach (var triangle in meshes[meshIndex].Triangles)
            {
                token.ThrowIfCancellationRequested();
                var a = vertices[triangle.V1]; var b = vertices[triangle.V2]; var c = vertices[triangle.V3];
                // Signed doubled screen area; triangles seen edge-on (under 0.0001) are skipped
                // since their weights would divide by nearly zero.
                var area = PreviewEdge(a, b, c.X, c.Y);
                if (Math.Abs(area) < 0.0001f)
                {
                    continue;
                }
                // Pixel bounding box of the triangle, clamped to the image so off-screen parts are
                // not visited.
                var minPx = Math.Clamp((int)MathF.Floor(Math.Min(a.X, Math.Min(b.X, c.X))), 0, size - 1);
                var maxPx = Math.Clamp((int)MathF.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))), 0, size - 1);
                var minPy = Math.Clamp((int)MathF.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))), 0, size - 1);
                var maxPy = Math.Clamp((int)MathF.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))), 0, size - 1);
                // The normal comes from projected positions; the basis is orthonormal, so angles
                // match world space.
                var normal = Vector3.Normalize(Vector3.Cross(
                    projected[meshIndex][triangle.V2] - projected[meshIndex][triangle.V1],
                    projected[meshIndex][triangle.V3] - projected[meshIndex][triangle.V1]));
                // Abs lights both faces alike; light spans 0.5 to 1, so the base colour (65, 150,
                // 220) ranges from about (32, 75, 110) to full strength.
                var light = 0.5f + 0.5f * Math.Abs(Vector3.Dot(normal, Vector3.Normalize(new Vector3(-1, 2, 3))));
                var color = new SKColor((byte)(65 * light), (byte)(150 * light), (byte)(220 * light));
                for (int y = minPy; y <= maxPy; y++)
                {
                    for (int x = minPx; x <= maxPx; x++)
                    {
                        rasterVertices++;
                        if ((rasterVertices & 0xFFF) == 0)
                        {
                            token.ThrowIfCancellationRequested();
                        }
                        // Barycentric weights at the pixel centre; dividing by the signed area
                        // makes inside weights non-negative whichever way the triangle winds.
                        var wa = PreviewEdge(b, c, x + 0.5f, y + 0.5f) / area;
                        var wb = PreviewEdge(c, a, x + 0.5f, y + 0.5f) / area;
                        var wc = 1 - wa - wb;
                        if (wa < 0 || wb < 0 || wc < 0)
                        {
                            continue;
                        }
                        var z = wa * a.Z + wb * b.Z + wc * c.Z;
                        var offset = y * size + x;
                        // Larger depth is nearer the viewer, so a pixel is overwritten only by a
                        // nearer surface.
                        if (z <= depth[offset])
                        {
                            continue;
                        }
                        depth[offset] = z;
                        pixels[offset] = color;
                    }
                }
            }
        }
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque)
        {
            Pixels = pixels
        };
        // JPEG is encoded at quality 75, other formats at 100.
        using var encoded = bitmap.Encode(format, format == SKEncodedImageFormat.Jpeg ? 75 : 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// Doubled signed area of (a, b, point): its sign says which side of a→b the point lies on.
    /// </summary>
    private static float PreviewEdge(Vector3 a, Vector3 b, float x, float y) =>
        (x - a.X) * (b.Y - a.Y) - (y - a.Y) * (b.X - a.X);

    /// <summary>
    /// Vertices are stored relative to Center; adding Center back gives world coordinates.
    /// Triangles index into Vertices.
    /// </summary>
    private sealed record Mesh(
        IReadOnlyList<Vertex> Vertices,
        IReadOnlyList<Triangle> Triangles,
        Vertex Center);

    /// <summary>
    /// Facet maps are keyed by triangle index into Mesh.Triangles and hold encoded state strings.
    /// </summary>
    private sealed record PackagedObject(
        SliceObjectInput Input,
        Mesh Mesh,
        IReadOnlyDictionary<int, string> SupportFacets,
        IReadOnlyDictionary<int, string> MaterialFacets);

    /// <summary>
    /// Record equality compares doubles exactly, which is what welding and edge lookups rely on
    /// when vertices are dictionary keys.
    /// </summary>
    private readonly record struct Vertex(double X, double Y, double Z);
    private readonly record struct Triangle(int V1, int V2, int V3);
    private readonly record struct CornerEdge(int Start, int End);
    /// <summary>
    /// Edge key with its two ends ordered, so both traversal directions of an edge give equal keys.
    /// </summary>
    private readonly record struct EdgeKey(Vertex First, Vertex Second)
    {
        public static EdgeKey Create(Vertex left, Vertex right) =>
            Compare(left, right) <= 0 ? new(left, right) : new(right, left);

        /// <summary>
        /// Lexicographic by X, then Y, then Z: (1,5,0) sorts before (2,0,0), and (1,2,3) before
        /// (1,2,4).
        /// </summary>
        private static int Compare(Vertex left, Vertex right)
        {
            var x = left.X.CompareTo(right.X);
            if (x != 0)
            {
                return x;
            }
            var y = left.Y.CompareTo(right.Y);
            return y != 0 ? y : left.Z.CompareTo(right.Z);
        }
    }

    /// <summary>
    /// StringWriter whose reported encoding is UTF-8 without BOM, which the XML writer uses for its
    /// declaration.
    /// </summary>
    private sealed class Utf8StringWriter(StringBuilder builder)
        : StringWriter(builder, CultureInfo.InvariantCulture)
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>
    /// Splits painted source faces into their material regions while sharing every
    /// inserted edge and interior vertex between the faces that touch it.
    /// </summary>
    private sealed class PaintedMeshTopology
    {
        /// <summary>
        /// Barycentric weights are rounded to multiples of 1e-12 and stored as longs, so points
        /// computed on different faces compare exactly.
        /// </summary>
        private const long ParameterScale = 1_000_000_000_000L;
        private readonly Mesh source;
        /// <summary>
        /// Inserted points on source edges, keyed by the edge's source vertex pair in ascending
        /// order, then by scaled parameter measured from the smaller index.
        /// </summary>
        private readonly Dictionary<(int First, int Second), Dictionary<long, int>> _edgePoints = new();
        /// <summary>
        /// Inserted interior points per source face, keyed by scaled B and C weights.
        /// </summary>
        private readonly Dictionary<int, Dictionary<(long First, long Second), int>> _facePoints = new();
        private readonly CancellationToken cancellationToken;
        public PaintedMeshTopology(Mesh source, CancellationToken cancellationToken)
        {
            this.source = source;
            this.cancellationToken = cancellationToken;
            // Starts from a copy of the source vertices, so source indices stay valid and new
            // points are appended after them.
            Vertices = source.Vertices.ToList();
        }
        public List<Vertex> Vertices { get; }

        /// <summary>
        /// Returns a vertex index for a barycentric point on a source face, reusing corners, shared
        /// edge points or earlier interior points and creating a vertex only when none matches.
        /// </summary>
        public int Register(int face, MaterialPaintPartition.Point point)
        {
            var first = (long)Math.Round(point.B * 1e12);
            var second = (long)Math.Round(point.C * 1e12);
            // A is derived from B and C so the three scaled weights sum exactly to ParameterScale.
            var third = ParameterScale - first - second;
            var triangle = source.Triangles[face];
            // Corner snapping is checked before edges: a point with full weight on one corner
            // returns that source vertex.
            if (third >= ParameterScale)
            {
                return triangle.V1;
            }
            if (first >= ParameterScale)
            {
                return triangle.V2;
            }
            if (second >= ParameterScale)
            {
                return triangle.V3;
            }
            // A zero weight puts the point on the opposite edge. Example: B 0.25, C 0.75 gives
            // third 0 and the point three quarters of the way from V2 to V3.
            if (third <= 0)
            {
                return EdgePoint(triangle.V2, triangle.V3, second);
            }
            if (first <= 0)
            {
                return EdgePoint(triangle.V1, triangle.V3, second);
            }
            if (second <= 0)
            {
                return EdgePoint(triangle.V1, triangle.V2, first);
            }
            // Remaining points lie strictly inside the face and are shared only among parts of
            // this face.
            if (!_facePoints.TryGetValue(face, out var points))
            {
                _facePoints[face] = points = new();
            }
            if (points.TryGetValue((first, second), out var existing))
            {
                return existing;
            }
            var interior = new MaterialPaintPartition.Point(
                third / 1e12, first / 1e12, second / 1e12);
            var added = AddVertex(Interpolate(triangle, interior));
            points.Add((first, second), added);
            return added;
        }

        /// <summary>
        /// Lists every inserted point on a face: its interior points plus points on each of its
        /// edges, including ones inserted while other faces sharing those edges were registered.
        /// </summary>
        public IReadOnlyList<FacePaintPoint> GetFacePoints(int face)
        {
            var result = new List<FacePaintPoint>();
            if (_facePoints.TryGetValue(face, out var facePoints))
            {
                result.AddRange(facePoints.Select(pair => new FacePaintPoint(
                    pair.Value,
                    new MaterialPaintPartition.Point(
                        1 - (pair.Key.First + pair.Key.Second) / 1e12,
                        pair.Key.First / 1e12,
                        pair.Key.Second / 1e12))));
            }
            // Converts stored edge points into this face's barycentric coordinates; the stored
            // parameter runs from the smaller vertex index, so it is flipped when this face walks
            // the edge the other way.
            void AddEdge(int first, int second,
                MaterialPaintPartition.Point start, MaterialPaintPartition.Point end)
            {
                if (!_edgePoints.TryGetValue((Math.Min(first, second), Math.Max(first, second)), out var points))
                {
                    return;
                }
                foreach (var pair in points)
                {
                    var parameter = pair.Key / 1e12;
                    result.Add(new FacePaintPoint(
                        pair.Value,
                        start.Lerp(end, first < second ? parameter : 1 - parameter)));
                }
            }
            var triangle = source.Triangles[face];
            AddEdge(triangle.V1, triangle.V2,
                new MaterialPaintPartition.Point(1, 0, 0),
                new MaterialPaintPartition.Point(0, 1, 0));
            AddEdge(triangle.V2, triangle.V3,
                new MaterialPaintPartition.Point(0, 1, 0),
                new MaterialPaintPartition.Point(0, 0, 1));
            AddEdge(triangle.V3, triangle.V1,
                new MaterialPaintPartition.Point(0, 0, 1),
                new MaterialPaintPartition.Point(1, 0, 0));
            return result;
        }

        /// <summary>
        /// Triangulates one resolved part: walks its three edges, inserting every candidate point
        /// lying strictly inside an edge in order along it, so neighbouring parts and faces share
        /// split vertices.
        /// </summary>
        public IReadOnlyList<Triangle> Triangulate(
            int face, MaterialPaintPartition.Triangle part,
            IReadOnlyList<FacePaintPoint> candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var endpoints = new[]
            {
                new FacePaintPoint(Register(face, part.First), part.First),
                new FacePaintPoint(Register(face, part.Second), part.Second),
                new FacePaintPoint(Register(face, part.Third), part.Third)
            };
            var boundary = new List<int>();
            for (var edge = 0; edge < 3; edge++)
            {
                var start = endpoints[edge];
                var end = endpoints[(edge + 1) % 3];
                boundary.Add(start.Index);
                var deltaB = end.Point.B - start.Point.B;
                var deltaC = end.Point.C - start.Point.C;
                var lengthSquared = deltaB * deltaB + deltaC * deltaC;
                // A zero-length edge has no interior, so only its start is kept.
                if (lengthSquared == 0)
                {
                    continue;
                }
                var along = new List<(double Parameter, int Index)>();
                foreach (var candidate in candidates)
                {
                    if (candidate.Index == start.Index || candidate.Index == end.Index)
                    {
                        continue;
                    }
                    var toCandidateB = candidate.Point.B - start.Point.B;
                    var toCandidateC = candidate.Point.C - start.Point.C;
                    var parameter = (toCandidateB * deltaB + toCandidateC * deltaC) / lengthSquared;
                    // The cross term equals perpendicular distance times edge length, so this test
                    // allows at most 2e-12 barycentric units off the line.
                    var distance = Math.Abs(toCandidateB * deltaC - toCandidateC * deltaB);
                    // Only points that lie strictly inside this edge may split it.
                    if (parameter is > 0 and < 1 &&
                        distance <= 2e-12 * Math.Sqrt(lengthSquared))
                    {
                        along.Add((parameter, candidate.Index));
                    }
                }
                // Distinct drops the same vertex appearing twice along one edge.
                boundary.AddRange(along.OrderBy(value => value.Parameter)
                    .Select(value => value.Index).Distinct());
            }
            // No extra points means the part is emitted as a single triangle.
            if (boundary.Count == 3)
            {
                return [new Triangle(boundary[0], boundary[1], boundary[2])];
            }
            // With split edges the part becomes a fan around a new centroid vertex; the centroid
            // lies strictly inside, so no fan triangle collapses along a split edge. Four boundary
            // points give four triangles.
            var center = AddVertex(Interpolate(source.Triangles[face],
                new MaterialPaintPartition.Point(
                    (part.First.A + part.Second.A + part.Third.A) / 3,
                    (part.First.B + part.Second.B + part.Third.B) / 3,
                    (part.First.C + part.Second.C + part.Third.C) / 3)));
            var result = new List<Triangle>(boundary.Count);
            for (var index = 0; index < boundary.Count; index++)
            {
                result.Add(new Triangle(center, boundary[index], boundary[(index + 1) % boundary.Count]));
            }
            return result;
        }

        /// <summary>
        /// Returns the vertex at a scaled parameter along a source edge, snapping 0 and the full
        /// scale to the endpoints.
        /// </summary>
        private int EdgePoint(int first, int second, long parameter)
        {
            if (parameter <= 0)
            {
                return first;
            }
            if (parameter >= ParameterScale)
            {
                return second;
            }
            // Stores edges in ascending index order and flips the parameter to match, so both
            // faces sharing an edge find the same point: edge (7, 3) at 0.25 becomes (3, 7) at
            // 0.75.
            if (first > second)
            {
                (first, second) = (second, first);
                parameter = ParameterScale - parameter;
            }
            if (!_edgePoints.TryGetValue((first, second), out var points))
            {
                _edgePoints[(first, second)] = points = new();
            }
            if (points.TryGetValue(parameter, out var existing))
            {
                return existing;
            }
            // The position is interpolated from the source endpoints, in the same centred
            // coordinates as the source mesh.
            var value = parameter / 1e12;
            var a = source.Vertices[first];
            var b = source.Vertices[second];
            var added = AddVertex(new Vertex(
                a.X + (b.X - a.X) * value,
                a.Y + (b.Y - a.Y) * value,
                a.Z + (b.Z - a.Z) * value));
            points.Add(parameter, added);
            return added;
        }

        private int AddVertex(Vertex vertex)
        {
            // Caps vertices at three times the triangle cap and reports the limit as cap + 1.
            if (Vertices.Count >= MaximumTrianglesPerPlate * 3L)
            {
                throw CreateTriangleLimitException(MaximumTrianglesPerPlate + 1L, "涂色顶点预算");
            }
            var added = Vertices.Count;
            Vertices.Add(vertex);
            return added;
        }

        /// <summary>
        /// Weighted sum of the source face's corners by the point's A, B and C weights.
        /// </summary>
        private Vertex Interpolate(Triangle triangle, MaterialPaintPartition.Point point)
        {
            var a = source.Vertices[triangle.V1];
            var b = source.Vertices[triangle.V2];
            var c = source.Vertices[triangle.V3];
            return new Vertex(
                point.A * a.X + point.B * b.X + point.C * c.X,
                point.A * a.Y + point.B * b.Y + point.C * c.Y,
                point.A * a.Z + point.B * b.Z + point.C * c.Z);
        }
    }

    private readonly record struct FacePaintPoint(int Index, MaterialPaintPartition.Point Point);

    /// <summary>
    /// Splits painted faces in two passes. First every part corner of every painted face is
    /// registered, so shared edges know all split points; then every source face, painted or not,
    /// is triangulated against those points, and support and material states follow each output
    /// triangle.
    /// </summary>
    private static PackagedObject PartitionPaintedFacets(
        SliceObjectInput input, Mesh mesh, CancellationToken cancellationToken)
    {
        var topology = new PaintedMeshTopology(mesh, cancellationToken);
        // Paints are grouped per triangle in input order; a part's PaintIndex indexes into that
        // order.
        var paintsByTriangle = (input.MaterialFacets ?? []).ToLookup(
            paint => paint.TriangleIndex);
        var resolvedFaces = new Dictionary<int, IReadOnlyList<MaterialPaintPartition.Triangle>>();
        foreach (var paintsForFace in paintsByTriangle)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var faceLayers = paintsForFace.Select(paint =>
                new MaterialPaintPartition.Layer(
                    paint.SubdivisionPath,
                    paint.HeightBand is null
                        ? null
                        : new MaterialPaintPartition.Band(
                            paint.HeightBand.First, paint.HeightBand.Second,
                            paint.HeightBand.Third, paint.HeightBand.Minimum,
                            paint.HeightBand.Maximum)))
                .ToArray();
            // Resolves the face's layered paints into parts, each with three barycentric corners
            // and a PaintIndex.
            var parts = MaterialPaintPartition.Resolve(faceLayers, 0);
            resolvedFaces.Add(paintsForFace.Key, parts);
            foreach (var part in parts)
            {
                topology.Register(paintsForFace.Key, part.First);
                topology.Register(paintsForFace.Key, part.Second);
                topology.Register(paintsForFace.Key, part.Third);
            }
        }
        // Support states are built against source triangle indices and copied onto every triangle
        // split from that source.
        var supportFacets = CreateSupportFacetMap(input, mesh.Triangles.Count);
        var triangles = new List<Triangle>(mesh.Triangles.Count);
        var supportOverrides = new Dictionary<int, string>();
        var materialOverrides = new Dictionary<int, string>();
        // Appends one output triangle with the cap checked first; output indices are the keys of
        // the returned facet maps.
        void AddTriangle(int source, Triangle triangle, string? materialState)
        {
            if (triangles.Count >= MaximumTrianglesPerPlate)
            {
                throw CreateTriangleLimitException(triangles.Count + 1L, "涂色拓扑切分");
            }
            var index = triangles.Count;
            triangles.Add(triangle);
            if (supportFacets.TryGetValue(source, out var support))
            {
                supportOverrides[index] = support;
            }
            if (materialState is not null)
            {
                materialOverrides[index] = materialState;
            }
        }
        for (int sourceIndex = 0; sourceIndex < mesh.Triangles.Count; sourceIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var paints = paintsByTriangle[sourceIndex].ToArray();
            // Faces with no paint are one part covering the whole face with PaintIndex −1, which
            // still picks up edge points from painted neighbours.
            var parts = resolvedFaces.TryGetValue(sourceIndex, out var resolved)
                ? resolved
                : [new MaterialPaintPartition.Triangle(
                    new MaterialPaintPartition.Point(1, 0, 0),
                    new MaterialPaintPartition.Point(0, 1, 0),
                    new MaterialPaintPartition.Point(0, 0, 1), string.Empty, -1)];
            var candidateFacePoints = topology.GetFacePoints(sourceIndex);
            foreach (var part in parts)
            {
                // PaintIndex −1 leaves the triangle without a material state; otherwise the
                // paint's one-based slot is encoded.
                var materialState = part.PaintIndex < 0
                    ? null
                    : EncodeUnsplitTriangleState(paints[part.PaintIndex].ExtruderIndex + 1);
                var partTriangles = topology.Triangulate(sourceIndex, part, candidateFacePoints);
                foreach (var partition in partTriangles)
                {
                    AddTriangle(sourceIndex, partition, materialState);
                }
            }
        }
        // Keeps the source centre, since every inserted vertex is interpolated in the same centred
        // coordinates.
        var partitioned = new Mesh(topology.Vertices, triangles, mesh.Center);
        return new PackagedObject(input, partitioned, supportOverrides, materialOverrides);
    }
}
