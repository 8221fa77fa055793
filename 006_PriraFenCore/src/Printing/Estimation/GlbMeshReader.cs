/*
 * Reads a self-contained binary glTF 2.0 model from a stream and returns the triangles of its
 * chosen scene, rotated into a Z-up frame for print estimation. ReadAsync buffers the whole stream
 * under a 64 MB cap, checks the 12-byte header, and splits out the JSON chunk and at most one BIN
 * chunk. It then passes the parsed JSON to ValidateDocument, ResolveBuffers and
 * CollectSceneTriangles, in that order. CollectSceneTriangles walks the node tree from the scene
 * roots, combining transforms down the hierarchy, and decodes each mesh once through
 * ReadMeshTriangles and ReadAccessor. Malformed, unsupported or over-limit input is reported by
 * throwing PrintEstimateException rather than by returning an empty or partial result.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Linq;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// 读取自包含 glTF 2.0 GLB 的 TRIANGLES 网格。该读取器有意只支持
/// 自包含数据：外链 URI 和压缩扩展都需要明确失败，不能静默把模型读空。
/// </summary>
internal static class GlbMeshReader
{
    /// <summary>
    /// Compared against the first little-endian uint32 of the file; the two chunk type constants
    /// below are likewise compared as little-endian uint32 values read from each chunk header.
    /// </summary>
    private const uint GlbMagic = 0x46546C67;
    private const uint JsonChunkType = 0x4E4F534A;
    private const uint BinaryChunkType = 0x004E4942;
    /// <summary>
    /// glTF primitive mode for independent triangles; a primitive with no mode property is treated
    /// as this mode.
    /// </summary>
    private const int TriangleMode = 4;
    /// <summary>
    /// Caps both the total input and each decoded buffer: 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    private const int MaximumGlbBytes = 64 * 1024 * 1024;
    private const int MaximumNodeCount = 100_000;
    private const int MaximumMeshCount = 50_000;
    private const int MaximumAccessorCount = 200_000;
    /// <summary>
    /// Limits an accessor's declared count before any of its bytes are read.
    /// </summary>
    private const int MaximumAccessorElementCount = 2_000_000;
    /// <summary>
    /// Applied per mesh before a primitive's triangles are added, and again to the expanded scene
    /// total, because a mesh used by several nodes is copied once per node.
    /// </summary>
    private const int MaximumTriangleCount = 1_000_000;

    /// <summary>
    /// Returns the transformed triangle list and reads the stream to its end without disposing it;
    /// OperationCanceledException from the token propagates unwrapped.
    /// </summary>
    public static async Task<IReadOnlyList<Triangle3>> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // This early check works only for seekable streams; non-seekable input is bounded by the
        // running total inside the copy loop.
        if (stream.CanSeek && stream.Length > MaximumGlbBytes)
        {
            throw new PrintEstimateException("GLB 超过 64 MB，无法进行本地快速估算。");
        }

        byte[] bytes;
        using (var memory = new MemoryStream())
        {
            // The copy is done by hand so the size limit can be checked for each read before the
            // memory stream grows past it.
            var copyBuffer = new byte[81_920];
            while (true)
            {
                var read = await stream
                    .ReadAsync(copyBuffer, cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // The check runs before writing, so the memory stream never holds more than the
                // cap; e.g. with 67,100,000 bytes buffered, a read of 81,920 would reach
                // 67,181,920 > 67,108,864 and throw.
                if (memory.Length + read > MaximumGlbBytes)
                {
                    throw new PrintEstimateException("GLB 超过 64 MB，无法进行本地快速估算。");
                }
                await memory
                    .WriteAsync(copyBuffer.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }
            bytes = memory.ToArray();
        }
        // The GLB header holds magic, version and total length, each a little-endian uint32 at
        // offsets 0, 4 and 8.
        if (bytes.Length < 12)
        {
            throw new PrintEstimateException("GLB 文件头不完整。");
        }
        var header = bytes.AsSpan(0, 12);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != GlbMagic)
        {
            throw new PrintEstimateException("无法识别 GLB 文件头。");
        }
        var version = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        if (version != 2)
        {
            throw new PrintEstimateException($"仅支持 glTF 2.0 GLB，当前版本为 {version}。");
        }
        var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
        // The declared length must equal the bytes actually read, so a truncated or padded file
        // fails here instead of partway through chunk parsing.
        if (declaredLength != bytes.Length)
        {
            throw new PrintEstimateException("GLB 声明长度与实际文件长度不一致。");
        }

        byte[]? jsonChunk = null;
        byte[]? binaryChunk = null;
        // Chunks start right after the header; each has an 8-byte header (length, then type)
        // followed by that many data bytes.
        var offset = 12;
        while (offset < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (offset + 8 > bytes.Length)
            {
                throw new PrintEstimateException("GLB chunk 头被截断。");
            }
            // A length above int.MaxValue makes the checked cast throw OverflowException, which is
            // not wrapped in PrintEstimateException.
            var chunkLength = checked((int)BinaryPrimitives
                .ReadUInt32LittleEndian(bytes.AsSpan(offset, 4)));
            var chunkType = BinaryPrimitives
                .ReadUInt32LittleEndian(bytes.AsSpan(offset + 4, 4));
            offset += 8;
            // Rejects a chunk whose data would run past the end of the file; a zero-length chunk
            // passes and yields an empty array.
            if (chunkLength < 0 || offset + chunkLength > bytes.Length)
            {
                throw new PrintEstimateException("GLB chunk 数据被截断。");
            }

            // The chunk is copied out as a standalone array; the BIN copy later becomes buffers[0]
            // when that buffer has no uri.
            var chunk = bytes.AsSpan(offset, chunkLength).ToArray();
            offset += chunkLength;
            // Chunk order is not enforced: JSON and BIN are accepted in either order, but each at
            // most once.
            if (chunkType == JsonChunkType)
            {
                if (jsonChunk is not null)
                {
                    throw new PrintEstimateException("GLB 包含多个 JSON chunk。");
                }
                jsonChunk = chunk;
            }
            else if (chunkType == BinaryChunkType)
            {
                if (binaryChunk is not null)
                {
                    throw new PrintEstimateException("GLB 包含多个 BIN chunk。");
                }
                binaryChunk = chunk;
            }
            // glTF 2.0 允许未知 chunk；它们不影响几何，按规范忽略。
        }

        // A file with only a BIN chunk, or with no chunks at all, ends here.
        if (jsonChunk is null)
        {
            throw new PrintEstimateException("GLB 缺少 JSON chunk。");
        }
        // Trailing NULs and whitespace are stripped before parsing because the GLB JSON chunk is
        // padded to a 4-byte boundary.
        var json = System.Text.Encoding.UTF8
            .GetString(jsonChunk)
            .TrimEnd('\0', ' ', '\t', '\r', '\n');
        // Only JsonException is translated here; PrintEstimateException thrown by the helpers
        // passes through unchanged.
        try
        {
            // Every JsonElement used below belongs to this document, so all helper calls must
            // finish before it is disposed at the end of the try block.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            ValidateDocument(root);
            var buffers = ResolveBuffers(root, binaryChunk);
            var triangles = CollectSceneTriangles(root, buffers, cancellationToken);
            if (triangles.Count == 0)
            {
                throw new PrintEstimateException("GLB 当前场景不包含 TRIANGLES 网格。");
            }

            // glTF 使用 Y-up；打印机模型通常是 Z-up。估算阶段需要显式转换，
            // 否则 200 mm 高的模型会被当成底面 200 mm。
            var gltfToZUp = Matrix4x4.CreateRotationX(MathF.PI / 2f);
            // The rotation is applied after the scene walk, so node transforms are first combined
            // in glTF's own frame. Rotating +90° about X maps (0, 1, 0) to about (0, 0, 1),
            // turning height along Y into height along Z.
            for (var index = 0; index < triangles.Count; index++)
            {
                var t = triangles[index];
                triangles[index] = new Triangle3(
                    Vector3.Transform(t.A, gltfToZUp),
                    Vector3.Transform(t.B, gltfToZUp),
                    Vector3.Transform(t.C, gltfToZUp));
            }

            return triangles;
        }
        catch (JsonException exception)
        {
            throw new PrintEstimateException("GLB JSON chunk 无效。", exception);
        }
    }

    /// <summary>
    /// Checks only document-level rules: an object root, an asset.version that starts with "2", and
    /// neither of the two named compression extensions in extensionsRequired; any other required
    /// extension is accepted.
    /// </summary>
    private static void ValidateDocument(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new PrintEstimateException("GLB JSON 根节点必须是对象。");
        }

        // The version test is a prefix match, so "2.0" and "2.1" pass while "1.0" or a missing
        // version throws.
        if (!root.TryGetProperty("asset", out var asset)
            || asset.ValueKind != JsonValueKind.Object
            || !asset.TryGetProperty("version", out var versionElement)
            || versionElement.GetString()?.StartsWith("2", StringComparison.Ordinal) != true)
        {
            throw new PrintEstimateException("GLB asset.version 必须是 2.x。");
        }

        // The same compression schemes are checked again per primitive in ReadMeshTriangles and
        // per bufferView in ReadAccessor, so a file that marks them only there still fails.
        if (root.TryGetProperty("extensionsRequired", out var requiredExtensions))
        {
            EnsureArray(requiredExtensions, "extensionsRequired");
            foreach (var extension in requiredExtensions.EnumerateArray())
            {
                var name = extension.GetString();
                if (name is "KHR_draco_mesh_compression" or "EXT_meshopt_compression")
                {
                    throw new PrintEstimateException(
                        $"GLB 使用 {name} 压缩，快速估算器当前不支持。");
                }
            }
        }
    }

    /// <summary>
    /// Builds a list whose positions match the JSON buffers array, so bufferView.buffer indexes it
    /// directly. A buffer without uri may only be buffers[0] and takes the BIN chunk; any other
    /// buffer must be a base64 data URI. Data longer than byteLength is kept whole, and only a
    /// shortfall is rejected.
    /// </summary>
    private static IReadOnlyList<byte[]> ResolveBuffers(
        JsonElement root,
        byte[]? binaryChunk)
    {
        var buffers = RequiredArray(root, "buffers");
        var result = new List<byte[]>(buffers.GetArrayLength());
        var index = 0;
        foreach (var buffer in buffers.EnumerateArray())
        {
            EnsureObject(buffer, $"buffers[{index}]");
            var declaredLength = RequiredNonNegativeInt(
                buffer,
                "byteLength",
                $"buffers[{index}]");

            byte[] data;
            if (!buffer.TryGetProperty("uri", out var uriElement))
            {
                // Only the first buffer may refer to the BIN chunk; e.g. buffers[1] without uri,
                // or buffers[0] in a file that has no BIN chunk, throws.
                if (index != 0 || binaryChunk is null)
                {
                    throw new PrintEstimateException(
                        $"GLB buffers[{index}] 缺少可用的内嵌 BIN chunk。");
                }
                data = binaryChunk;
            }
            else
            {
                var uri = uriElement.GetString();
                // Anything not shaped like data:...;base64,... counts as an external reference and
                // is rejected, so no file or network read is made.
                if (string.IsNullOrWhiteSpace(uri)
                    || !uri.StartsWith("data:", StringComparison.Ordinal)
                    || !uri.Contains(";base64,", StringComparison.Ordinal))
                {
                    throw new PrintEstimateException(
                        "GLB 使用了外部 URI；当前仅支持内嵌数据。");
                }

                try
                {
                    // Decodes everything after the first comma; the ";base64," test above ensures
                    // a comma exists.
                    var comma = uri.IndexOf(',', StringComparison.Ordinal);
                    data = Convert.FromBase64String(uri[(comma + 1)..]);
                }
                catch (FormatException exception)
                {
                    throw new PrintEstimateException(
                        "GLB data URI 的 base64 数据无效。",
                        exception);
                }
            }

            // The BIN chunk may be longer than byteLength because GLB pads it to a 4-byte
            // boundary, so only data shorter than declared is an error.
            if (data.Length < declaredLength)
            {
                throw new PrintEstimateException($"GLB buffers[{index}] 数据被截断。");
            }
            // Applies the same 64 MB cap to each individual buffer.
            if (data.Length > MaximumGlbBytes)
            {
                throw new PrintEstimateException($"GLB buffers[{index}] 超过 64 MB。");
            }
            result.Add(data);
            index++;
        }
        return result;
    }

    /// <summary>
    /// Requires non-empty nodes and meshes arrays within their limits, then expands each root node
    /// into world-space triangles. Each root gets a fresh ancestor set, but the mesh cache and
    /// destination list are shared. A mesh referenced by several nodes is therefore decoded once
    /// but added once per referencing node, each time with that node's transform.
    /// </summary>
    private static List<Triangle3> CollectSceneTriangles(
        JsonElement root,
        IReadOnlyList<byte[]> buffers,
        CancellationToken cancellationToken)
    {
        var nodes = RequiredArray(root, "nodes");
        var meshes = RequiredArray(root, "meshes");
        if (nodes.GetArrayLength() > MaximumNodeCount)
        {
            throw new PrintEstimateException($"GLB node 超过 {MaximumNodeCount} 个。");
        }
        if (meshes.GetArrayLength() > MaximumMeshCount)
        {
            throw new PrintEstimateException($"GLB mesh 超过 {MaximumMeshCount} 个。");
        }
        // A document with nodes but no meshes, or meshes but no nodes, is rejected before any
        // scene is chosen.
        if (nodes.GetArrayLength() == 0 || meshes.GetArrayLength() == 0)
        {
            throw new PrintEstimateException("GLB 场景不包含可打印网格。");
        }

        // An empty root list leaves destination empty, which ReadAsync then reports as having no
        // triangle mesh; a root listed twice is expanded twice.
        var roots = GetSceneRootNodes(root, nodes);
        var meshCache = new Dictionary<int, IReadOnlyList<Triangle3>>();
        var destination = new List<Triangle3>();
        foreach (var nodeIndex in roots)
        {
            VisitNode(
                root,
                nodes,
                meshes,
                buffers,
                nodeIndex,
                Matrix4x4.Identity,
                new HashSet<int>(),
                meshCache,
                destination,
                cancellationToken);
        }
        return destination;
    }

    /// <summary>
    /// Depth-first walk: combines this node's local matrix with the parent's accumulated matrix,
    /// adds the node's mesh triangles transformed by the result, then recurses into children with
    /// that world matrix. ancestors holds only the nodes on the current path, so a node reached
    /// from two parents is expanded twice, while a node that is its own ancestor throws.
    /// </summary>
    private static void VisitNode(
        JsonElement root,
        JsonElement nodes,
        JsonElement meshes,
        IReadOnlyList<byte[]> buffers,
        int nodeIndex,
        Matrix4x4 parentMatrix,
        HashSet<int> ancestors,
        Dictionary<int, IReadOnlyList<Triangle3>> meshCache,
        List<Triangle3> destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Stops very deep but acyclic hierarchies before the stack overflows, which the cycle
        // check alone would not catch.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
        {
            throw new PrintEstimateException("GLB node 层级过深。");
        }
        // Add returns false when nodeIndex is already on the current path, e.g. node 0 → child 1 →
        // child 0.
        if (!ancestors.Add(nodeIndex))
        {
            throw new PrintEstimateException("GLB node 层级包含循环引用。");
        }

        var node = nodes[nodeIndex];
        EnsureObject(node, $"nodes[{nodeIndex}]");
        var localMatrix = GetNodeMatrix(node);
        // System.Numerics 使用行向量乘法：局部点先经过本节点，
        // 再进入父矩阵。不能写成 parent * local。
        var worldMatrix = localMatrix * parentMatrix;

        if (node.TryGetProperty("mesh", out var meshIndexElement))
        {
            var meshIndex = RequiredArrayIndex(
                meshIndexElement,
                meshes.GetArrayLength(),
                $"nodes[{nodeIndex}].mesh");
            // The cache is keyed by mesh index and holds untransformed triangles; the world
            // transform is applied below for each visiting node.
            if (!meshCache.TryGetValue(meshIndex, out var meshTriangles))
            {
                meshTriangles = ReadMeshTriangles(root, meshes[meshIndex], buffers, meshIndex);
                meshCache[meshIndex] = meshTriangles;
            }
            foreach (var triangle in meshTriangles)
            {
                // Checked per triangle against the running scene total; e.g. a 600,000-triangle
                // mesh used by two nodes throws partway through the second copy.
                if (destination.Count >= MaximumTriangleCount)
                {
                    throw new PrintEstimateException(
                        $"GLB 展开后超过 {MaximumTriangleCount} 个三角面。");
                }
                destination.Add(new Triangle3(
                    Vector3.Transform(triangle.A, worldMatrix),
                    Vector3.Transform(triangle.B, worldMatrix),
                    Vector3.Transform(triangle.C, worldMatrix)));
            }
        }

        // Children receive this node's world matrix, so their transforms stack on top of every
        // ancestor's.
        if (node.TryGetProperty("children", out var children))
        {
            EnsureArray(children, $"nodes[{nodeIndex}].children");
            foreach (var child in children.EnumerateArray())
            {
                var childIndex = RequiredArrayIndex(
                    child,
                    nodes.GetArrayLength(),
                    $"nodes[{nodeIndex}] child");
                VisitNode(
                    root,
                    nodes,
                    meshes,
                    buffers,
                    childIndex,
                    worldMatrix,
                    ancestors,
                    meshCache,
                    destination,
                    cancellationToken);
            }
        }
        // Taking the node off the path after its subtree lets sibling branches reference it again
        // without tripping the cycle check.
        ancestors.Remove(nodeIndex);
    }

    /// <summary>
    /// Flattens every primitive of one mesh into local-space triangles. Primitives with a
    /// non-triangle mode are skipped and remembered. The mesh fails only if no triangles remain,
    /// and the error then lists the skipped modes in ascending order.
    /// </summary>
    private static IReadOnlyList<Triangle3> ReadMeshTriangles(
        JsonElement root,
        JsonElement mesh,
        IReadOnlyList<byte[]> buffers,
        int meshIndex)
    {
        EnsureObject(mesh, $"meshes[{meshIndex}]");
        var primitives = RequiredArray(mesh, "primitives");
        var output = new List<Triangle3>();
        var unsupportedModes = new HashSet<int>();
        var primitiveIndex = 0;
        foreach (var primitive in primitives.EnumerateArray())
        {
            EnsureObject(primitive, $"meshes[{meshIndex}].primitives[{primitiveIndex}]");
            // A missing mode defaults to triangles; a present mode that is not a non-negative
            // integer throws instead of being skipped.
            var mode = primitive.TryGetProperty("mode", out var modeElement)
                ? RequiredNonNegativeInt(
                    modeElement,
                    $"meshes[{meshIndex}].primitives[{primitiveIndex}].mode")
                : TriangleMode;
            if (mode != TriangleMode)
            {
                unsupportedModes.Add(mode);
                primitiveIndex++;
                continue;
            }

            // A primitive-level Draco marker is rejected even when extensionsRequired did not list
            // it.
            if (primitive.TryGetProperty("extensions", out var extensions)
                && extensions.ValueKind == JsonValueKind.Object
                && extensions.TryGetProperty("KHR_draco_mesh_compression", out _))
            {
                throw new PrintEstimateException("GLB 使用 Draco 压缩，快速估算器当前不支持。");
            }

            var attributes = RequiredObject(primitive, "attributes");
            if (!attributes.TryGetProperty("POSITION", out var positionElement))
            {
                throw new PrintEstimateException("GLB primitive 缺少 POSITION 属性。");
            }
            var positionAccessor = ReadAccessor(
                root,
                buffers,
                positionElement,
                "POSITION");
            // 5126 is the float32 code named in the error message; each vertex is then twelve
            // bytes, which ReadVector3Values relies on.
            if (positionAccessor.ComponentType != 5126 || positionAccessor.Type != "VEC3")
            {
                throw new PrintEstimateException("GLB POSITION 必须是 float32 VEC3。");
            }
            var positions = ReadVector3Values(positionAccessor);
            if (positions.Length > MaximumAccessorElementCount)
            {
                throw new PrintEstimateException(
                    $"GLB POSITION 超过 {MaximumAccessorElementCount} 个顶点。");
            }

            if (primitive.TryGetProperty("indices", out var indicesElement))
            {
                var indexAccessor = ReadAccessor(root, buffers, indicesElement, "indices");
                // Only the 1-, 2- and 4-byte codes 5121, 5123 and 5125 are allowed; the other 1-
                // and 2-byte codes that ReadAccessor accepts (5120, 5122) are rejected here.
                if (indexAccessor.Type != "SCALAR"
                    || indexAccessor.ComponentType is not 5121 and not 5123 and not 5125)
                {
                    throw new PrintEstimateException(
                        "GLB indices 必须是无符号整数 SCALAR。");
                }
                var indices = ReadIndexValues(indexAccessor);
                // E.g. 7 indices would make two triangles plus one leftover, and the primitive is
                // rejected rather than truncated.
                if (indices.Length % 3 != 0)
                {
                    throw new PrintEstimateException("GLB indices 未组成完整三角形。");
                }
                // output.Count includes earlier primitives of the same mesh, so this limit applies
                // per mesh before any instancing.
                if (output.Count + indices.Length / 3 > MaximumTriangleCount)
                {
                    throw new PrintEstimateException(
                        $"GLB mesh 超过 {MaximumTriangleCount} 个三角面。");
                }
                for (var index = 0; index < indices.Length; index += 3)
                {
                    var a = indices[index];
                    var b = indices[index + 1];
                    var c = indices[index + 2];
                    // Indices are uint, so one upper-bound test per value covers every bad
                    // reference; e.g. index 3 into a three-vertex array throws.
                    if (a >= positions.Length
                        || b >= positions.Length
                        || c >= positions.Length)
                    {
                        throw new PrintEstimateException("GLB indices 引用了不存在的顶点。");
                    }
                    output.Add(new Triangle3(positions[a], positions[b], positions[c]));
                }
            }
            else
            {
                // Without indices, consecutive triples of positions form triangles: vertices 0–2,
                // 3–5 and so on.
                if (positions.Length % 3 != 0)
                {
                    throw new PrintEstimateException("GLB POSITION 未组成完整三角形。");
                }
                if (output.Count + positions.Length / 3 > MaximumTriangleCount)
                {
                    throw new PrintEstimateException(
                        $"GLB mesh 超过 {MaximumTriangleCount} 个三角面。");
                }
                for (var index = 0; index < positions.Length; index += 3)
                {
                    output.Add(new Triangle3(
                        positions[index],
                        positions[index + 1],
                        positions[index + 2]));
                }
            }
            primitiveIndex++;
        }
        if (output.Count == 0)
        {
            var modeList = string.Join(", ", unsupportedModes.Order());
            throw new PrintEstimateException(
                unsupportedModes.Count > 0
                    ? $"GLB mesh 仅包含非三角形 primitive mode：{modeList}。"
                    : $"GLB meshes[{meshIndex}] 不包含三角形。");
        }
        return output;
    }

    /// <summary>
    /// Resolves an accessor index to a buffer plus absolute start offset, stride and count for the
    /// decoders. It checks that the bufferView fits its buffer and that the last element ends
    /// inside the bufferView before returning.
    /// </summary>
    private static AccessorData ReadAccessor(
        JsonElement root,
        IReadOnlyList<byte[]> buffers,
        JsonElement accessorIndexElement,
        string label)
    {
        // Both arrays are looked up on every call, so the accessor count limit is enforced
        // whenever any accessor is read.
        var accessors = RequiredArray(root, "accessors");
        var bufferViews = RequiredArray(root, "bufferViews");
        if (accessors.GetArrayLength() > MaximumAccessorCount)
        {
            throw new PrintEstimateException($"GLB accessor 超过 {MaximumAccessorCount} 个。");
        }
        var accessorIndex = RequiredArrayIndex(
            accessorIndexElement,
            accessors.GetArrayLength(),
            label + " accessor");
        var accessor = accessors[accessorIndex];
        EnsureObject(accessor, $"accessors[{accessorIndex}]");
        // Sparse accessors are rejected outright rather than read as their dense base data.
        if (accessor.TryGetProperty("sparse", out _))
        {
            throw new PrintEstimateException(
                "GLB " + label + " 使用 sparse accessor，当前不支持。");
        }

        var componentType = RequiredInt(accessor, "componentType", label);
        // Maps componentType to bytes per component; any code outside the six listed throws.
        var componentSize = componentType switch
        {
            5120 or 5121 => 1,
            5122 or 5123 => 2,
            5125 or 5126 => 4,
            _ => throw new PrintEstimateException(
                $"GLB {label} componentType 不受支持：{componentType}。"),
        };
        var type = RequiredString(accessor, "type", label);
        // Matrix types count all their components, e.g. MAT3 = 9, so a 4-byte MAT3 element would
        // be 36 bytes.
        var componentCount = type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT2" => 4,
            "MAT3" => 9,
            "MAT4" => 16,
            _ => throw new PrintEstimateException(
                $"GLB {label} accessor type 不受支持：{type}。"),
        };
        var count = RequiredNonNegativeInt(accessor, "count", label);
        if (count > MaximumAccessorElementCount)
        {
            throw new PrintEstimateException(
                $"GLB {label} accessor 超过 {MaximumAccessorElementCount} 个元素。");
        }
        // An accessor without a bufferView is rejected, because the readers need real bytes to
        // decode.
        var bufferViewIndex = RequiredArrayIndex(
            RequiredProperty(accessor, "bufferView", label),
            bufferViews.GetArrayLength(),
            label + " bufferView");
        var bufferView = bufferViews[bufferViewIndex];
        EnsureObject(bufferView, $"bufferViews[{bufferViewIndex}]");
        if (bufferView.TryGetProperty("extensions", out var bufferExtensions)
            && bufferExtensions.ValueKind == JsonValueKind.Object
            && bufferExtensions.TryGetProperty("EXT_meshopt_compression", out _))
        {
            throw new PrintEstimateException("GLB 使用 Meshopt 压缩，快速估算器当前不支持。");
        }

        var bufferIndex = RequiredArrayIndex(
            RequiredProperty(bufferView, "buffer", $"bufferViews[{bufferViewIndex}]"),
            buffers.Count,
            $"bufferViews[{bufferViewIndex}].buffer");
        var viewOffset = OptionalNonNegativeInt(
            bufferView,
            "byteOffset",
            0,
            $"bufferViews[{bufferViewIndex}]");
        var viewLength = RequiredNonNegativeInt(
            bufferView,
            "byteLength",
            $"bufferViews[{bufferViewIndex}]");
        var accessorOffset = OptionalNonNegativeInt(accessor, "byteOffset", 0, label);
        var elementSize = checked(componentSize * componentCount);
        // byteStride defaults to the tightly packed element size; e.g. a float32 VEC3 gives 4 * 3
        // = 12.
        var stride = OptionalNonNegativeInt(
            bufferView,
            "byteStride",
            elementSize,
            $"bufferViews[{bufferViewIndex}]");
        // The stride must hold a whole element and align with the component size; e.g. stride 14
        // for a 12-byte VEC3 of 4-byte floats fails because 14 % 4 = 2.
        if (stride < elementSize || stride % componentSize != 0)
        {
            throw new PrintEstimateException(
                $"GLB {label} byteStride 无效：{stride}。");
        }

        var buffer = buffers[bufferIndex];
        if (viewOffset + viewLength > buffer.Length)
        {
            throw new PrintEstimateException(
                $"GLB bufferViews[{bufferViewIndex}] 超出 buffer 范围。");
        }

        // Bytes needed from the view start: the accessor offset, one full stride for every element
        // but the last, then one element. Example: offset 8, count 3, stride 16, element 12 gives
        // 8 + 2 * 16 + 12 = 52, so viewLength must be at least 52. The sum is kept in long so
        // count times stride cannot wrap.
        long requiredRelativeLength = accessorOffset;
        if (count > 0)
        {
            requiredRelativeLength += (long)(count - 1) * stride + elementSize;
        }
        if (requiredRelativeLength > viewLength)
        {
            throw new PrintEstimateException(
                "GLB " + label + " accessor 超出 bufferView 范围。");
        }
        // Offset is absolute within the buffer: the view's byteOffset plus the accessor's own
        // byteOffset.
        return new AccessorData(
            buffer,
            viewOffset + accessorOffset,
            stride,
            count,
            componentType,
            type,
            componentCount);
    }

    /// <summary>
    /// Reads three consecutive little-endian float32 values at each element offset, stepping by the
    /// stride so interleaved vertex layouts work. NaN or infinite coordinates throw instead of
    /// reaching the estimate.
    /// </summary>
    private static Vector3[] ReadVector3Values(AccessorData data)
    {
        var result = new Vector3[data.Count];
        for (var index = 0; index < data.Count; index++)
        {
            var elementOffset = data.Offset + index * data.Stride;
            var x = BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(data.Buffer.AsSpan(elementOffset, 4)));
            var y = BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(data.Buffer.AsSpan(elementOffset + 4, 4)));
            var z = BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(data.Buffer.AsSpan(elementOffset + 8, 4)));
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
            {
                throw new PrintEstimateException("GLB POSITION 包含非有限坐标。");
            }
            result[index] = new Vector3(x, y, z);
        }
        return result;
    }

    /// <summary>
    /// Widens each index to uint according to its component code, stepping by the stride; the
    /// caller checks each index against the vertex count.
    /// </summary>
    private static uint[] ReadIndexValues(AccessorData data)
    {
        var result = new uint[data.Count];
        for (var index = 0; index < data.Count; index++)
        {
            var elementOffset = data.Offset + index * data.Stride;
            result[index] = data.ComponentType switch
            {
                5121 => data.Buffer[elementOffset],
                5123 => BinaryPrimitives.ReadUInt16LittleEndian(
                    data.Buffer.AsSpan(elementOffset, 2)),
                5125 => BinaryPrimitives.ReadUInt32LittleEndian(
                    data.Buffer.AsSpan(elementOffset, 4)),
                _ => throw new PrintEstimateException("GLB indices componentType 不受支持。"),
            };
        }
        return result;
    }

    /// <summary>
    /// Chooses the nodes that start the walk. With a scenes array, it returns the node list of the
    /// scene named by scene (or scene 0), or nothing when the array is empty or that scene has no
    /// nodes. If scenes is absent or not an array, every node that no other node lists as a child
    /// counts as a root.
    /// </summary>
    private static IReadOnlyList<int> GetSceneRootNodes(JsonElement root, JsonElement nodes)
    {
        if (root.TryGetProperty("scenes", out var scenes) && scenes.ValueKind == JsonValueKind.Array)
        {
            if (scenes.GetArrayLength() == 0)
            {
                return Array.Empty<int>();
            }
            // glTF 允许 scene 不存在，但 scenes 非空时该值默认为 0。
            var sceneIndex = root.TryGetProperty("scene", out var sceneElement)
                ? RequiredArrayIndex(sceneElement, scenes.GetArrayLength(), "scene")
                : 0;
            var scene = scenes[sceneIndex];
            if (!scene.TryGetProperty("nodes", out var sceneNodes))
            {
                return Array.Empty<int>();
            }
            EnsureArray(sceneNodes, $"scenes[{sceneIndex}].nodes");
            return sceneNodes.EnumerateArray()
                .Select(node => RequiredArrayIndex(
                    node,
                    nodes.GetArrayLength(),
                    "scene node"))
                .ToArray();
        }

        // 没有 scenes 字段时 glTF 没有默认场景；估算器退回无父节点的根节点集合，
        // 避免子节点被重复展开。
        var children = new HashSet<int>();
        // Example: with nodes 0 and 1, where node 0 lists child 1, the roots are [0]; node 1 is
        // still reached through node 0.
        for (var index = 0; index < nodes.GetArrayLength(); index++)
        {
            var node = nodes[index];
            if (!node.TryGetProperty("children", out var childrenElement))
            {
                continue;
            }
            EnsureArray(childrenElement, $"nodes[{index}].children");
            foreach (var child in childrenElement.EnumerateArray())
            {
                children.Add(RequiredArrayIndex(
                    child,
                    nodes.GetArrayLength(),
                    $"nodes[{index}] child"));
            }
        }
        return Enumerable.Range(0, nodes.GetArrayLength())
            .Where(index => !children.Contains(index))
            .ToArray();
    }

    /// <summary>
    /// An explicit matrix takes precedence over translation, rotation and scale. The 16 glTF values
    /// are column-major, and filling Matrix4x4 row by row transposes them into the row-vector form
    /// System.Numerics uses, which puts the translation in M41–M43 as Vector3.Transform expects.
    /// </summary>
    private static Matrix4x4 GetNodeMatrix(JsonElement node)
    {
        if (node.TryGetProperty("matrix", out var matrixElement))
        {
            var v = ReadFiniteFloatArray(matrixElement, 16, "node.matrix");
            return new Matrix4x4(
                v[0], v[1], v[2], v[3],
                v[4], v[5], v[6], v[7],
                v[8], v[9], v[10], v[11],
                v[12], v[13], v[14], v[15]);
        }

        var translation = node.TryGetProperty("translation", out var translationElement)
            ? ReadFiniteFloatArray(translationElement, 3, "node.translation")
            : new[] { 0f, 0f, 0f };
        var scale = node.TryGetProperty("scale", out var scaleElement)
            ? ReadFiniteFloatArray(scaleElement, 3, "node.scale")
            : new[] { 1f, 1f, 1f };
        var rotationValues = node.TryGetProperty("rotation", out var rotationElement)
            ? ReadFiniteFloatArray(rotationElement, 4, "node.rotation")
            : new[] { 0f, 0f, 0f, 1f };
        var rotation = new Quaternion(
            rotationValues[0],
            rotationValues[1],
            rotationValues[2],
            rotationValues[3]);
        // A zero quaternion cannot be normalized, so [0,0,0,0] throws, while [0,0,0,2] is
        // normalized to the identity [0,0,0,1].
        if (rotation.LengthSquared() <= 0
            || !float.IsFinite(rotation.LengthSquared()))
        {
            throw new PrintEstimateException("GLB node.rotation 四元数无效。");
        }
        rotation = Quaternion.Normalize(rotation);

        // With row vectors this product applies scale first, then rotation, then translation, the
        // same order as glTF's T * R * S for column vectors.
        return Matrix4x4.CreateScale(scale[0], scale[1], scale[2])
            * Matrix4x4.CreateFromQuaternion(rotation)
            * Matrix4x4.CreateTranslation(
                translation[0],
                translation[1],
                translation[2]);
    }

    /// <summary>
    /// Requires exactly length entries, each parsing as a finite float; values outside float range
    /// are rejected either by TryGetSingle or by the IsFinite test.
    /// </summary>
    private static float[] ReadFiniteFloatArray(
        JsonElement element,
        int length,
        string label)
    {
        EnsureArray(element, label);
        if (element.GetArrayLength() != length)
        {
            throw new PrintEstimateException($"GLB {label} 必须包含 {length} 个数字。");
        }
        var result = new float[length];
        var index = 0;
        foreach (var value in element.EnumerateArray())
        {
            if (!value.TryGetSingle(out var parsed) || !float.IsFinite(parsed))
            {
                throw new PrintEstimateException($"GLB {label} 必须包含有限数字。");
            }
            result[index++] = parsed;
        }
        return result;
    }

    /// <summary>
    /// RequiredArray and RequiredObject use the property name itself as the error label.
    /// </summary>
    private static JsonElement RequiredArray(JsonElement parent, string name)
    {
        var element = RequiredProperty(parent, name, name);
        EnsureArray(element, name);
        return element;
    }

    private static JsonElement RequiredObject(JsonElement parent, string name)
    {
        var element = RequiredProperty(parent, name, name);
        EnsureObject(element, name);
        return element;
    }

    /// <summary>
    /// The label names the containing element in the error message, e.g. bufferViews[2] missing
    /// byteLength.
    /// </summary>
    private static JsonElement RequiredProperty(
        JsonElement parent,
        string name,
        string label)
    {
        if (!parent.TryGetProperty(name, out var element))
        {
            throw new PrintEstimateException($"GLB {label} 缺少 {name}。");
        }
        return element;
    }

    private static int RequiredInt(JsonElement parent, string name, string label)
    {
        var element = RequiredProperty(parent, name, label);
        if (!element.TryGetInt32(out var value))
        {
            throw new PrintEstimateException($"GLB {label}.{name} 必须是整数。");
        }
        return value;
    }

    /// <summary>
    /// Empty and whitespace-only strings are rejected along with JSON null.
    /// </summary>
    private static string RequiredString(JsonElement parent, string name, string label)
    {
        var element = RequiredProperty(parent, name, label);
        var value = element.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new PrintEstimateException($"GLB {label}.{name} 必须是字符串。");
        }
        return value;
    }

    private static int RequiredNonNegativeInt(
        JsonElement parent,
        string name,
        string label)
    {
        return RequiredNonNegativeInt(
            RequiredProperty(parent, name, label),
            label + "." + name);
    }

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers such as 1.5 or 3000000000, so these
    /// throw the same non-negative-integer error as -1.
    /// </summary>
    private static int RequiredNonNegativeInt(JsonElement element, string label)
    {
        if (!element.TryGetInt32(out var value) || value < 0)
        {
            throw new PrintEstimateException($"GLB {label} 必须是非负整数。");
        }
        return value;
    }

    /// <summary>
    /// Absent means the default, but a present invalid value still throws, so byteOffset -4 is an
    /// error rather than 0.
    /// </summary>
    private static int OptionalNonNegativeInt(
        JsonElement parent,
        string name,
        int defaultValue,
        string label)
    {
        if (!parent.TryGetProperty(name, out var element))
        {
            return defaultValue;
        }
        return RequiredNonNegativeInt(element, label + "." + name);
    }

    /// <summary>
    /// Accepts only 0 &lt;= index &lt; length, so with length 0 every index is out of range.
    /// </summary>
    private static int RequiredArrayIndex(
        JsonElement element,
        int length,
        string label)
    {
        var index = RequiredNonNegativeInt(element, label);
        if (index >= length)
        {
            throw new PrintEstimateException($"GLB {label} 越界：{index}。");
        }
        return index;
    }

    private static void EnsureArray(JsonElement element, string label)
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            throw new PrintEstimateException($"GLB {label} 必须是数组。");
        }
    }

    private static void EnsureObject(JsonElement element, string label)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new PrintEstimateException($"GLB {label} 必须是对象。");
        }
    }

    /// <summary>
    /// Result of ReadAccessor: element i starts at Offset + i * Stride in Buffer. ReadMeshTriangles
    /// checks Type and ComponentType against what each attribute needs, and ReadIndexValues
    /// switches on ComponentType.
    /// </summary>
    private sealed record AccessorData(
        byte[] Buffer,
        int Offset,
        int Stride,
        int Count,
        int ComponentType,
        string Type,
        int ComponentCount);
}
