/*
 * Turns an OBJ file and its companion resources, all supplied as in-memory byte arrays keyed by
 * relative name, into CadObjects plus warnings and material and texture counts. Import first
 * limits and normalizes the resource names into one dictionary. ObjImporter's resource callback
 * and CreateMaterial both look names up in that dictionary through TryResolveResource. Each
 * triangle group is converted to Cad coordinates, validated and paired with its material. All
 * groups then share one translation that centres the model in X and Y and rests its lowest point
 * on Z zero, and objects get unique names.
 */
using Telrabex.SharpEngine.ObjFile;
using Telrabex.SharpEngine.Utilities;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using System.Text;

namespace TorviNia.Importing.Services;

public sealed record ObjModelImportResult(
    IReadOnlyList<CadObject> Objects,
    IReadOnlyList<string> Warnings,
    int MaterialCount,
    int TextureCount);

public static class ObjModelImportService
{
    /// <summary>
    /// Limits the number of resources and, in IsLegacyBrinelorExport, how many leading OBJ bytes
    /// are scanned for the export markers.
    /// </summary>
    private const int MaximumResourceCount = 256;
    private const int MaximumSingleFileBytes = 50 * 1024 * 1024;
    private const int MaximumBundleBytes = 60 * 1024 * 1024;
    /// <summary>
    /// The current marker begins with the legacy text, so a header is legacy only when it contains
    /// the shorter marker but not this one.
    /// </summary>
    private const string CurrentCoordinateMarker = "# TorviNia OBJ export coordinate-system=Y-up-right-handed-v2";
    private const string LegacyExportMarker = "# TorviNia OBJ export";

    public static ObjModelImportResult Import(
        string objFileName,
        IReadOnlyDictionary<string, byte[]> resources,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(objFileName);
        ArgumentNullException.ThrowIfNull(resources);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty bundle is rejected, because the OBJ itself must be one of the resources.
        if (resources.Count == 0 || resources.Count > MaximumResourceCount)
            throw new InvalidDataException("OBJ 资源数量无效或超过 256 个安全上限。");
        // Keys ignore case, so names like "a.mtl" and "A.MTL" collide and are rejected below
        // instead of one replacing the other.
        var normalizedResources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var (fileName, bytes) in resources)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (bytes.Length > MaximumSingleFileBytes)
                throw new InvalidDataException($"{fileName} 超过 50 MB 单文件安全上限。");
            // The total is checked after each file, so the bundle limit fails as soon as it is
            // crossed; 256 files of 50 MB each still fit in a long.
            totalBytes += bytes.Length;
            if (totalBytes > MaximumBundleBytes)
                throw new InvalidDataException("OBJ 资源包超过 60 MB 安全上限。");
            string normalized = ObjResourcePathValidator.NormalizeRelativeResourceName(fileName);
            if (!normalizedResources.TryAdd(normalized, bytes))
                throw new InvalidDataException($"OBJ 资源规范化后重名：{fileName}。");
        }
        objFileName = ObjResourcePathValidator.NormalizeRelativeResourceName(objFileName);
        // The fallback in TryResolveResource applies here too, so a bare file name that matches
        // exactly one stored entry is accepted.
        if (!TryResolveResource(normalizedResources, objFileName, out byte[]? objBytes) || objBytes is null)
            throw new FileNotFoundException("所选资源中没有 OBJ 主文件。", objFileName);
        bool legacyBrinelorExport = IsLegacyBrinelorExport(objBytes);
        var importer = new ObjImporter(bitmapIO: null)
        {
            IgnoreErrors = false,
            Read3DLines = false,
            InvertYTextureCoordinate = true,
            ResolveResourceFunc = fileName =>
            {
                // Returning null leaves the missing resource to ObjImporter; missing textures are
                // also listed as warnings further down.
                if (!TryResolveResource(normalizedResources, fileName, out byte[]? bytes) || bytes is null)
                    return null;
                // Read-only streams over the caller's arrays stop the importer from writing into
                // them.
                return new MemoryStream(bytes, writable: false);
            },
        };
        ObjFileData objData;
        try
        {
            using var objStream = new MemoryStream(objBytes, writable: false);
            objData = importer.ReadObjFileData(objStream, generateMeshes: true);
        }
        catch (Exception exception)
        {
            // An InvalidDataException anywhere in the inner chain is rethrown as that type with
            // its message, so bad data surfaces as one exception kind. Path normalization inside
            // the resource callback is one source of it; other exceptions propagate unchanged.
            var invalid = FindInnerException<InvalidDataException>(exception);
            if (invalid is not null) throw new InvalidDataException(invalid.Message, exception);
            throw;
        }

        var parsedGroups = new List<ParsedGroup>();
        var meshConverter = legacyBrinelorExport
            ? (Func<CadVector3, CadVector3, CadVector2, CadMeshVertex>)ObjCoordinateConverter.ConvertLegacyMirroredYUpVertex
            : ObjCoordinateConverter.ConvertYUpVertex;
        foreach (var objMesh in objData.Meshes)
        {
            foreach (var group in objMesh.ChildMeshGroups)
            {
                var geometry = group.Mesh;
                if (geometry is null) continue;
                var vertices = geometry.Vertices;
                // A group with fewer than three vertices or indices cannot form a triangle, so it
                // is skipped rather than treated as an error.
                if (vertices is null || vertices.Length < 3) continue;
                var indices = geometry.TriangleIndices;
                if (indices is null || indices.Length < 3) continue;

                var converted = new CadMeshVertex[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    var vertex = vertices[i];
                    converted[i] = meshConverter(
                        new CadVector3(vertex.Position.X, vertex.Position.Y, vertex.Position.Z),
                        new CadVector3(vertex.Normal.X, vertex.Normal.Y, vertex.Normal.Z),
                        new CadVector2(vertex.TextureCoordinate.X, vertex.TextureCoordinate.Y));
                }
                // Legacy files get reversed winding to match their legacy vertex conversion.
                // Otherwise the indices are cloned, so the new mesh does not share the importer's
                // array.
                int[] triangles = legacyBrinelorExport
                    ? ObjCoordinateConverter.ReverseTriangleWinding(indices)
                    : (int[])indices.Clone();
                var mesh = new CadMeshData(converted, triangles);
                mesh.Validate(cancellationToken);
                parsedGroups.Add(new ParsedGroup(
                    objMesh.Name,
                    group.Name,
                    mesh,
                    CreateMaterial(group.Material, normalizedResources)));
            }
        }
        // Reached only when every group was skipped.
        if (parsedGroups.Count == 0)
            throw new InvalidDataException("OBJ 文件中没有可导入的三角网格。");

        var all = parsedGroups.SelectMany(group => group.Mesh.Vertices).Select(vertex => vertex.Position).ToArray();
        double minX = all.Min(position => position.X), maxX = all.Max(position => position.X);
        double minY = all.Min(position => position.Y), maxY = all.Max(position => position.Y);
        double minZ = all.Min(position => position.Z);
        // One translation for all groups keeps their relative placement. Example: X from -2 to 6,
        // Y from 1 to 3 and minimum Z of 4 give (-2, -2, -4).
        var translation = new CadVector3(-(minX + maxX) / 2.0, -(minY + maxY) / 2.0, -minZ);
        string defaultName = Path.GetFileNameWithoutExtension(objFileName);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var objects = new List<CadObject>(parsedGroups.Count);
        foreach (var group in parsedGroups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Names fall back from group to mesh to OBJ file name to a fixed text, and repeats get
            // a numeric suffix.
            string name = MakeUniqueName(FirstNonEmpty(group.GroupName, group.MeshName, defaultName), used);
            // Groups without a material use this fixed grey.
            string color = group.Material?.DiffuseColorHex ?? "#C9D2DC";
            objects.Add(ImportedMeshFactory.Create(group.Mesh, name, color, group.Material, translation, cancellationToken));
        }
        var warnings = importer.Errors.Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.Ordinal).ToList();
        // Warns once per texture name, ignoring case, only when no lookup can resolve it.
        foreach (string textureName in parsedGroups.Select(group => group.Material?.DiffuseTextureFileName).Where(name => !string.IsNullOrWhiteSpace(name)).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            if (!TryResolveResource(normalizedResources, textureName, out _)) warnings.Add($"缺少贴图：{textureName}");
        // Materials are counted by distinct name. Textures are counted per group with data, so one
        // texture shared by two groups counts twice.
        int materialCount = parsedGroups.Select(group => group.Material?.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Count();
        int textureCount = parsedGroups.Select(group => group.Material?.DiffuseTextureData).Count(bytes => bytes is { Length: > 0 });
        return new ObjModelImportResult(
            objects,
            warnings.Distinct(StringComparer.Ordinal).ToArray(),
            materialCount,
            textureCount);
    }

    /// <summary>
    /// Builds a validated CadMaterialData from an OBJ material. Texture bytes are attached when
    /// TryResolveResource finds them and stay null otherwise.
    /// </summary>
    private static CadMaterialData? CreateMaterial(ObjMaterial? material, IReadOnlyDictionary<string, byte[]> resources)
    {
        if (material is null) return null;
        string? textureName = string.IsNullOrWhiteSpace(material.DiffuseTexture) ? null : material.DiffuseTexture;
        byte[]? textureData = null;
        if (textureName is not null) TryResolveResource(resources, textureName, out textureData);
        var color = material.DiffuseColor;
        // Both alphas multiply, e.g. 0.5 × 0.8 gives 0.4, clamped into 0 to 1.
        double opacity = Math.Clamp(material.Alpha * color.Alpha, 0f, 1f);
        var result = new CadMaterialData
        {
            Name = string.IsNullOrWhiteSpace(material.Name) ? "默认材质" : material.Name,
            DiffuseColorHex = ToHex(color.Red, color.Green, color.Blue),
            Opacity = opacity,
            DiffuseTextureFileName = textureName is null ? null : Path.GetFileName(textureName),
            DiffuseTextureData = textureData,
        };
        result.Validate();
        return result;
    }

    /// <summary>
    /// Tries the exact normalized key first, then any stored key with the same file name. Two or
    /// more such matches are ambiguous and fail, which is why Take(2) is enough. Normalization can
    /// throw InvalidDataException for a bad name.
    /// </summary>
    private static bool TryResolveResource(
        IReadOnlyDictionary<string, byte[]> resources, string resourceName, out byte[]? bytes)
    {
        string normalized = ObjResourcePathValidator.NormalizeRelativeResourceName(resourceName);
        if (resources.TryGetValue(normalized, out bytes))
            return true;
        string fileName = Path.GetFileName(normalized);
        var matches = resources.Where(pair => string.Equals(Path.GetFileName(pair.Key), fileName, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (matches.Length == 1)
        {
            bytes = matches[0].Value;
            return true;
        }
        bytes = null;
        return false;
    }

    private static bool IsLegacyBrinelorExport(byte[] objBytes)
    {
        // At most the first 256 bytes are decoded, so the markers must appear near the start of
        // the file.
        int prefixLength = Math.Min(objBytes.Length, MaximumResourceCount);
        string header = Encoding.UTF8.GetString(objBytes, 0, prefixLength);
        return header.Contains(LegacyExportMarker, StringComparison.Ordinal)
            && !header.Contains(CurrentCoordinateMarker, StringComparison.Ordinal);
    }

    private static string ToHex(float red, float green, float blue) =>
        $"#{ToByte(red):X2}{ToByte(green):X2}{ToByte(blue):X2}";

    /// <summary>
    /// Maps a 0 to 1 channel onto 0 to 255: 0.5 gives 127.5, which rounds to 128, and 1.2 clamps to
    /// 255.
    /// </summary>
    private static byte ToByte(float value) =>
        (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);

    private static TException? FindInnerException<TException>(Exception? exception)
        where TException : Exception
    {
        // Follows only InnerException links and returns the outermost match.
        for (var current = exception; current is not null; current = current.InnerException)
            if (current is TException typed) return typed;
        return null;
    }

    private static string FirstNonEmpty(params string?[] candidates) =>
        candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) ?? "OBJ 对象";

    /// <summary>
    /// Example: a second "Wall" becomes "Wall 2". The trimmed name is already in used, so at most
    /// Count − 1 of the Count suffixed candidates can be taken, and the loop always finds a free
    /// one.
    /// </summary>
    private static string MakeUniqueName(string candidate, HashSet<string> used)
    {
        string trimmed = candidate.Trim();
        if (used.Add(trimmed)) return trimmed;
        for (long limit = used.Count + 1L, suffix = 2L; suffix <= limit; suffix++)
        {
            string next = $"{trimmed} {suffix}";
            if (used.Add(next)) return next;
        }
        throw new InvalidOperationException("无法为 OBJ 对象生成唯一名称。");
    }

    /// <summary>
    /// Holds one converted group between the mesh pass and the translation and naming pass.
    /// </summary>
    private sealed record ParsedGroup(string MeshName, string GroupName, CadMeshData Mesh, CadMaterialData? Material);
}
