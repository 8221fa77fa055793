/*
 * Turns a binary glTF stream into a CAD document of editable mesh objects. The bytes are buffered,
 * embedded material textures are read first, and the engine's glTF importer then builds a scene
 * graph. Every triangle mesh node is baked into world space, moved from Y-up to CAD axes, and
 * paired with a converted material. All meshes share one translation that centres the scene
 * horizontally and puts its lowest point on Z zero, and then the whole document is rescaled from
 * meters. GetScenePositions and GetSceneBounds walk the same transform chain so previews and
 * fitting match the converted geometry.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Meshes;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Rendering.Textures;
using SkiaSharp;

namespace TorviNia.Rendering.Importing;

public static class GlbCadImportService
{
    /// <summary>
    /// Folds the points component by component, so points (1,5,0) and (3,2,4) give minimum (1,2,0)
    /// and maximum (3,5,4). Aggregate needs no seed because GetScenePositions never returns an
    /// empty array.
    /// </summary>
    public static (Vector3 Minimum, Vector3 Maximum) GetSceneBounds(
        GroupNode root,
        Matrix4x4 parentTransform)
    {
        var positions = GetScenePositions(root, parentTransform);
        return (
            positions.Aggregate(Vector3.Min),
            positions.Aggregate(Vector3.Max));
    }

    /// <summary>
    /// 计算 TELRABEX 几何转换后的真实点位集合，供导入预览与 fit 使用。
    /// </summary>
    public static Vector3[] GetScenePositions(
        GroupNode root,
        Matrix4x4 parentTransform)
    {
        ArgumentNullException.ThrowIfNull(root);

        var positions = new List<Vector3>();
        // System.Numerics uses row vectors, so the root's own transform sits on the left and is
        // applied before the parent transform.
        var rootTransform = (root.Transform?.Value ?? Matrix4x4.Identity) * parentTransform;
        root.ForEachChild<MeshModelNode>(rootTransform, (node, worldTransform) =>
        {
            // Unlike ConvertScene, this only needs some vertices and no triangle indices, so
            // bounds can include meshes that ConvertScene skips.
            if (node.Mesh is not StandardMesh { Vertices: { Length: > 0 } vertices })
                return;

            var modelTransform = GetCompleteTransform(node, worldTransform);
            foreach (var position in vertices.Select(item => item.Position))
            {
                var transformed = Vector3.Transform(position, modelTransform);
                // Points end up on CAD axes but are not rescaled from meters the way ImportAsync
                // rescales the document.
                positions.Add(CadCoordinateSystem.YUpToCad(transformed));
            }
        });

        return positions.Count == 0
            ? throw new InvalidDataException("GLB 模型不包含有效三角网格边界。")
            : positions.ToArray();
    }

    public static async Task<GlbCadImportResult> ImportAsync(
        Stream glbStream,
        string modelName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(glbStream);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);

        // The caller's stream is read to the end on the awaiting path, and the worker only reads
        // its own read-only copy.
        byte[] data;
        using (var buffer = new MemoryStream())
        {
            await glbStream.CopyToAsync(buffer, cancellationToken);
            data = buffer.ToArray();
        }

        // Parsing and conversion run on the thread pool. Cancellation is checked before parsing
        // and again after the scene is built, and a token that is already cancelled stops the task
        // from starting.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = new MemoryStream(data, writable: false);
            var warnings = new List<string>();
            // The reader's warning is kept only when it is not blank, and it becomes the first
            // warning passed into ConvertScene.
            var materialTextures = GlbMaterialResourceReader.TryRead(
                stream,
                out var materialResourceWarning);
            if (!string.IsNullOrWhiteSpace(materialResourceWarning))
            {
                warnings.Add(materialResourceWarning);
            }

            var importMessages = new List<string>();
            // The logger only collects messages. They are used only to explain a failed import.
            var importer = new Telrabex.SharpEngine.glTF.glTFImporter(PlatformBitmapIO.Create(), null!)
            {
                ReadAnimations = false,
                ReadSkeletalAnimation = false,
                UsePbrMaterial = true,
                LoggerCallback = (level, message) =>
                {
                    importMessages.Add(level + ": " + message);
                }
            };

            GroupNode? root = null;
            try
            {
                root = importer.Import(stream);
                if (root is null)
                {
                    // Only the last four messages are kept. With six logged messages, the error
                    // text holds messages three to six joined by " | ".
                    var messages = importMessages.Count == 0
                        ? "导入器未返回诊断信息。"
                        : string.Join(" | ", importMessages.TakeLast(4));
                    throw new InvalidDataException("TELRABEX 未能解析 GLB 场景：" + messages);
                }

                cancellationToken.ThrowIfCancellationRequested();
                var imported = ConvertScene(
                    root,
                    Matrix4x4.Identity,
                    modelName,
                    materialTextures,
                    warnings,
                    cancellationToken);

                // ConvertMesh 已经将 Y-Up 坐标轴显式重排到毫米 Z-Up。这里只执行
                // glTF 的米到文档毫米换算，避免再次套用 Assimp Z-Up 轴覆盖。
                var normalized = ImportedModelUnitNormalizer.ApplyExplicitUnit(
                    imported.Document.Objects,
                    ImportedModelLengthUnit.Meter);
                // The result is copied with the normalized objects and one extra warning. Object,
                // material and texture counts carry over unchanged from ConvertScene.
                var document = imported.Document.ReplaceObjects(normalized.Objects);
                return imported with
                {
                    Document = document,
                    Warnings = imported.Warnings
                        .Append("GLB/glTF 坐标已按规范从米换算为 CAD 毫米。").ToArray()
                };
            }
            finally
            {
                // GLB 常包含大量贴图位图。模型与文档转换结束后立即释放
                // TELRABEX 中间节点，避免文件导入后出现无界非托管内存增长。
                root?.DisposeWithAllChildren(disposeMeshes: true, disposeMaterials: true);
                // This runs after the scene is disposed, in both the success and the failure path.
                importer.Clear();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Public so that an already imported scene can be converted under an extra parent transform.
    /// initialWarnings is copied, so the caller's collection is never changed.
    /// </summary>
    public static GlbCadImportResult ConvertScene(
        GroupNode root,
        Matrix4x4 parentTransform,
        string modelName,
        IReadOnlyDictionary<int, GlbMaterialTextureResource>? materialTextures = null,
        IReadOnlyCollection<string>? initialWarnings = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);

        var meshes = new List<ConvertedMesh>();
        var warnings = initialWarnings is null
            ? new List<string>()
            : new List<string>(initialWarnings);
        var rootTransform = (root.Transform?.Value ?? Matrix4x4.Identity) * parentTransform;

        root.ForEachChild<MeshModelNode>(rootTransform, (node, worldTransform) =>
        {
            // Meshes with fewer than three vertices or fewer than three indices are skipped
            // without a warning.
            if (node.Mesh is not StandardMesh { Vertices: { Length: >= 3 }, TriangleIndices: { Length: >= 3 } } mesh)
                return;

            meshes.Add(ConvertMesh(node, mesh, worldTransform, warnings, materialTextures));
        });

        if (meshes.Count == 0)
        {
            throw new InvalidDataException("GLB 模型不包含可编辑三角网格。");
        }

        // The scene box is built from the per-mesh boxes that ConvertMesh computed in CAD
        // coordinates.
        var sceneMinimum = new CadVector3(
            meshes.Min(item => item.Minimum.X),
            meshes.Min(item => item.Minimum.Y),
            meshes.Min(item => item.Minimum.Z));
        var sceneMaximum = new CadVector3(
            meshes.Max(item => item.Maximum.X),
            meshes.Max(item => item.Maximum.Y),
            meshes.Max(item => item.Maximum.Z));
        // Centres X and Y and lifts the lowest point onto zero. For minimum (-2,0,5) and maximum
        // (4,6,9) the translation is (-1,-3,-5).
        var sharedTranslation = new CadVector3(
            -(sceneMinimum.X + sceneMaximum.X) / 2,
            -(sceneMinimum.Y + sceneMaximum.Y) / 2,
            -sceneMinimum.Z);

        // A lone mesh takes the model name. Several meshes get "-1", "-2" and so on in traversal
        // order.
        var objects = meshes
            .Select((item, index) => ImportedMeshFactory.Create(
                item.Mesh,
                meshes.Count == 1 ? modelName : $"{modelName}-{index + 1}",
                item.AppearanceColorHex,
                item.Material,
                // GLB 中的根容器或节点变换仍属于同一个导入模型，不能拆成各自原点。
                sharedTranslation: sharedTranslation,
                cancellationToken: cancellationToken))
            .ToArray();
        var document = new CadDocument(
            objects,
            objects.Select(item => item.Id).ToHashSet(),
            []);
        // Materials are counted by distinct name with ordinal comparison, so two different
        // materials that share a name count once. A mesh counts as textured if any of its four
        // texture data arrays is non-empty. Duplicate warnings are dropped and the first
        // occurrence keeps its place.
        return new GlbCadImportResult(
            document,
            objects.Length,
            meshes.Select(item => item.Material.Name).Distinct(StringComparer.Ordinal).Count(),
            meshes.Count(item =>
                item.Material.DiffuseTextureData is { Length: > 0 } ||
                item.Material.MetallicRoughnessTextureData is { Length: > 0 } ||
                item.Material.NormalTextureData is { Length: > 0 } ||
                item.Material.OcclusionTextureData is { Length: > 0 }),
            warnings.Distinct(StringComparer.Ordinal).ToArray());
    }

    private static ConvertedMesh ConvertMesh(
        MeshModelNode node,
        StandardMesh mesh,
        Matrix4x4 worldTransform,
        ICollection<string> warnings,
        IReadOnlyDictionary<int, GlbMaterialTextureResource>? materialTextures)
    {
        // Repeats the checks from ConvertScene's pattern, so a direct call with missing data also
        // fails with a clear message.
        var sourceVertices = mesh.Vertices ?? throw new InvalidDataException("GLB 网格不包含顶点数据。");
        var sourceIndices = mesh.TriangleIndices ?? throw new InvalidDataException("GLB 网格不包含三角形索引。");

        var completeTransform = GetCompleteTransform(node, worldTransform);
        // The inverse is needed for the normal matrix. A singular transform, such as zero scale on
        // one axis, aborts the whole import.
        if (!Matrix4x4.Invert(completeTransform, out var inverseTransform))
        {
            throw new InvalidDataException($"GLB 网格“{node.Name}”包含不可逆变换。");
        }

        // The inverse transpose keeps normals perpendicular to surfaces under non-uniform scale,
        // which the plain transform would not.
        var normalTransform = Matrix4x4.Transpose(inverseTransform);

        var vertices = sourceVertices.Select(vertex =>
            {
                var position = Vector3.Transform(vertex.Position, completeTransform);
                var normal = Vector3.TransformNormal(vertex.Normal, normalTransform);
                // Near-zero normals are left as they are, because normalizing them would produce
                // NaN components.
                if (normal.LengthSquared() > 0.000001f)
                    normal = Vector3.Normalize(normal);

                var cadPosition = CadCoordinateSystem.YUpToCad(position);
                var cadNormal = CadCoordinateSystem.YUpToCad(normal);
                return new CadMeshVertex(
                    new CadVector3(cadPosition.X, cadPosition.Y, cadPosition.Z),
                    new CadVector3(cadNormal.X, cadNormal.Y, cadNormal.Z),
                    new CadVector2(vertex.TextureCoordinate.X, vertex.TextureCoordinate.Y));
            })
            .ToArray();
        // Indices are cloned so the source mesh, which is disposed after import, is never changed.
        var indices = (int[])sourceIndices.Clone();
        // A negative determinant mirrors the geometry and reverses triangle winding. Swapping the
        // last two indices restores it, so triangle (0,1,2) becomes (0,2,1).
        if (completeTransform.GetDeterminant() < 0)
        {
            for (var index = 0; index < indices.Length; index += 3)
                (indices[index + 1], indices[index + 2]) = (indices[index + 2], indices[index + 1]);
        }

        // 网格坐标来自外部模型，保存前同样使用工程限额校验，避免特殊 GLB 绕过上限。
        var meshData = new CadMeshData(vertices, indices);
        meshData.Validate();
        // Bounds are taken after the CAD axis change, so they are in the same space as the shared
        // translation computed in ConvertScene.
        var minimum = new CadVector3(
            vertices.Min(item => item.Position.X),
            vertices.Min(item => item.Position.Y),
            vertices.Min(item => item.Position.Z));
        var maximum = new CadVector3(
            vertices.Max(item => item.Position.X),
            vertices.Max(item => item.Position.Y),
            vertices.Max(item => item.Position.Z));
        var material = ConvertMaterial(node.Material, node.Name, warnings, materialTextures);
        return new ConvertedMesh(
            meshData,
            material.Material,
            material.AppearanceColorHex,
            minimum,
            maximum);
    }

    // 完整顺序为 mesh transform × node transform × parent transform。
    private static Matrix4x4 GetCompleteTransform(MeshModelNode node, Matrix4x4 worldTransform) =>
        (node.GetMeshTransform()?.Value ?? Matrix4x4.Identity) *
        (node.Transform?.Value ?? Matrix4x4.Identity) *
        worldTransform;

    /// <summary>
    /// For each field, values from the pre-read texture resource win over the engine material, and
    /// the engine material wins over fixed defaults.
    /// </summary>
    private static ConvertedMaterial ConvertMaterial(
        Material? source,
        string meshName,
        ICollection<string> warnings,
        IReadOnlyDictionary<int, GlbMaterialTextureResource>? materialTextures)
    {
        var standard = source as StandardMaterialBase;
        var pbr = source as PhysicallyBasedMaterial;
        // Fallback order for the name: source material name, then "<mesh name> 材质", then a generic
        // name.
        var materialName = !string.IsNullOrWhiteSpace(source?.Name)
            ? source.Name!
            : string.IsNullOrWhiteSpace(meshName)
                ? "GLB 材质"
                : $"{meshName} 材质";
        byte[]? textureData = null;
        string? textureFileName = null;
        // Resources are matched by the source material's name, not by the generated fallback name.
        var resource = ResolveEmbeddedTexture(source?.Name, materialTextures, warnings);
        if (resource is not null)
        {
            if (resource.Data.Length > 0)
                textureData = resource.Data;
            if (!string.IsNullOrWhiteSpace(resource.FileName))
                textureFileName = resource.FileName;
        }

        // Falls back only when the resource had no bytes. The fallback's out parameter then
        // replaces any file name taken from the resource, even with null.
        textureData ??= TryReadTexture(standard?.TextureSource, out textureFileName);
        // Warns only when the engine material has a diffuse texture but neither path produced
        // bytes.
        if (standard?.DiffuseTexture is not null && textureData is null)
            warnings.Add("部分 GLB 内嵌贴图无法转换为项目资源，已保留材质颜色。");
        var color = new CadVector3(
            pbr?.BaseColor.Red ?? standard?.DiffuseColor.Red ?? 0.79f,
            pbr?.BaseColor.Green ?? standard?.DiffuseColor.Green ?? 0.82f,
            pbr?.BaseColor.Blue ?? standard?.DiffuseColor.Blue ?? 0.86f);

        // With the fallback color, 0.79, 0.82 and 0.86 become 201, 209 and 219, which gives
        // "#C9D1DB".
        var diffuseColorHex = resource?.BaseColorHex ??
                              $"#{ToByte((float)color.X):X2}{ToByte((float)color.Y):X2}{ToByte((float)color.Z):X2}";
        var representativeColorHex = TryGetRepresentativeTextureColor(textureData);
        // Opacity is clamped to 0..1 only on the fallback path. A resource opacity is used as
        // read.
        var material = new CadMaterialData
        {
            Name = materialName,
            DiffuseColorHex = diffuseColorHex,
            RepresentativeColorHex = representativeColorHex,
            Opacity = resource?.Opacity ?? Math.Clamp(pbr?.BaseColor.Alpha ?? standard?.Opacity ?? 1f, 0f, 1f),
            DiffuseTextureFileName = textureFileName,
            DiffuseTextureData = textureData,
            UsePhysicallyBasedRendering = resource?.UsePhysicallyBasedRendering ?? pbr is not null,
            Metalness = resource?.Metalness ?? pbr?.Metalness ?? 0f,
            Roughness = resource?.Roughness ?? pbr?.Roughness ?? 0.72f,
            MetallicRoughnessTextureFileName = resource?.MetallicRoughnessFileName,
            MetallicRoughnessTextureData = resource?.MetallicRoughnessData,
            NormalTextureFileName = resource?.NormalFileName,
            NormalTextureData = resource?.NormalData,
            NormalScale = resource?.NormalScale ?? 1,
            OcclusionTextureFileName = resource?.OcclusionFileName,
            OcclusionTextureData = resource?.OcclusionData,
            OcclusionStrength = resource?.OcclusionStrength ?? 1
        };
        // The averaged texture color wins over the flat diffuse color for the object's appearance.
        var appearanceColor = representativeColorHex ?? diffuseColorHex;
        return new ConvertedMaterial(material, appearanceColor);
    }

    private static string? TryGetRepresentativeTextureColor(byte[]? textureData)
    {
        // An empty or missing texture gives no representative color.
        if (textureData is not { Length: > 0 })
            return null;

        try
        {
            using var bitmap = SKBitmap.Decode(textureData);
            if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0)
                return null;

            // 对整张贴图做低频均值。只压低 3D 高光和噪点，不改变模型的明暗关系，
            // 这样不同模型会同向靠近各自贴图的整体中性色，而不是回到统一的绿灰。
            var stepX = Math.Max(1, bitmap.Width / 64);
            // Samples about a 64 by 64 grid, starting half a step in from the edge. A
            // 1024-pixel-wide image uses step 16 from x 8, and images narrower than 128 pixels use
            // step 1 from x 0.
            var stepY = Math.Max(1, bitmap.Height / 64);
            long red = 0, green = 0, blue = 0, count = 0;
            for (var y = Math.Max(stepY / 2, 0); y < bitmap.Height; y += stepY)
            {
                for (var x = Math.Max(stepX / 2, 0); x < bitmap.Width; x += stepX)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    // Mostly transparent pixels and near-black pixels are left out of the average.
                    if (pixel.Alpha < 32 || (pixel.Red < 12 && pixel.Green < 12 && pixel.Blue < 12))
                        continue;

                    red += pixel.Red;
                    green += pixel.Green;
                    blue += pixel.Blue;
                    count++;
                }
            }

            if (count == 0)
                return null;

            // Each channel average stays within 0 to 255, so it always formats as two hex digits.
            return $"#{red / count:X2}{green / count:X2}{blue / count:X2}";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the one resource whose material name matches exactly. A name used by several
    /// resources gives null with a warning so a texture is never applied to the wrong mesh.
    /// </summary>
    private static GlbMaterialTextureResource? ResolveEmbeddedTexture(
        string? sourceMaterialName,
        IReadOnlyDictionary<int, GlbMaterialTextureResource>? materialTextures,
        ICollection<string> warnings)
    {
        if (materialTextures is null || materialTextures.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(sourceMaterialName))
        {
            var matched = materialTextures.Values
                .Where(resource => string.Equals(
                    resource.MaterialName,
                    sourceMaterialName,
                    StringComparison.Ordinal))
                .ToArray();
            if (matched.Length == 1)
                return matched[0];
            if (matched.Length > 1)
            {
                warnings.Add($"GLB 材质“{sourceMaterialName}”存在重名，为避免贴错纹理已仅保留材质颜色。");
                return null;
            }
        }

        // A file with a single resource uses it for every material, even when its name is missing
        // or does not match.
        if (materialTextures.Count == 1)
            return materialTextures.Values.Single();

        // Also reached when a name was given but matched none of several resources.
        warnings.Add("GLB 包含多个无法按名称确定对应关系的内嵌纹理，为避免贴错纹理已仅保留材质颜色。");
        return null;
    }

    /// <summary>
    /// Accepts either a base64 image data URI or an existing file path, and returns null for
    /// anything else.
    /// </summary>
    private static byte[]? TryReadTexture(string? source, out string? fileName)
    {
        fileName = null;
        if (string.IsNullOrWhiteSpace(source))
            return null;

        var separatorIndex = source.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
        if (source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && separatorIndex > 0)
        {
            // For "data:image/jpeg;base64,..." the subtype is "jpeg" and the file name becomes
            // "texture.jpg".
            var mediaSubtype = source["data:image/".Length..separatorIndex];
            fileName = "texture." + NormalizeImageExtension(mediaSubtype);
            var payload = source[(separatorIndex + ";base64,".Length)..];
            // An invalid payload throws FormatException, which is not caught here.
            return Convert.FromBase64String(payload);
        }

        // A non-URI source is treated as a path, and a relative path resolves against the current
        // directory.
        if (!File.Exists(source))
            return null;

        fileName = Path.GetFileName(source);
        return File.ReadAllBytes(source);
    }

    private static string NormalizeImageExtension(string value) => value.ToLowerInvariant() switch
    {
        "jpeg" => "jpg",
        "svg+xml" => "svg",
        _ => value
    };

    /// <summary>
    /// Maps a 0..1 channel to a byte by rounding and clamping. For example, 0.5 becomes 128 and 1.2
    /// becomes 255.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);

    /// <summary>
    /// Carries each mesh's CAD bounds so ConvertScene can compute the shared translation without
    /// walking the vertices again.
    /// </summary>
    private sealed record ConvertedMesh(
        CadMeshData Mesh,
        CadMaterialData Material,
        string AppearanceColorHex,
        CadVector3 Minimum,
        CadVector3 Maximum);

    private sealed record ConvertedMaterial(
        CadMaterialData Material,
        string AppearanceColorHex);
}
