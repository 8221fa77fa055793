/*
 * Turns a 3MF package held in memory into a CadDocument of meshes, plus one notice saying what was
 * left out. Read first checks the zip: entry count, paths, duplicate names and total declared
 * expanded size. It then loads the single .model part as XML with DTDs prohibited and rejects
 * required extensions. Resource objects are indexed by id, and each build item is walked through
 * the local recursive Add. Add multiplies component transforms down the tree, remembers objects
 * that yield nothing, and enforces depth, object, vertex and index budgets shared by the whole
 * walk. Each mesh is transformed, scaled to millimetres, rewound under mirroring and given
 * area-weighted vertex normals.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace TorviNia.Importing.Services;

public sealed record ThreeMfCadResult(CadDocument Document, string[] Notices);

public static class ThreeMfCadReader
{
    /// <summary>
    /// One 50 MiB budget serves three checks: the raw byte length, the sum of declared entry sizes
    /// and the XML character limit.
    /// </summary>
    private const long MaximumBytes = 50 * 1024 * 1024;
    private static readonly XNamespace Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";

    public static ThreeMfCadResult Read(byte[] bytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("3MF 超过 50 MiB。");
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        if (archive.Entries.Count > 256) throw new InvalidDataException("3MF 条目过多。");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            // Names are compared ignoring case, so "a.model" and "A.MODEL" count as duplicates.
            // The running expanded total sits inside the condition, so every entry adds its
            // declared uncompressed Length, and checked turns overflow into an exception.
            if (!names.Add(entry.FullName) || entry.FullName.Contains('\\') || entry.FullName.StartsWith('/') ||
                entry.FullName.Split('/').Any(p => p is ".." or ".") || entry.FullName.Contains(':') ||
                (expanded = checked(expanded + entry.Length)) > MaximumBytes) throw new InvalidDataException("3MF 路径、重复条目或展开预算无效。");
        }

        // Exactly one entry ending in .model is accepted, wherever it sits in the archive.
        var models = archive.Entries.Where(x => x.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (models.Length != 1) throw new InvalidDataException("基础 3MF 导入只支持一个核心模型文件。");
        using var source = models[0].Open();
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes, MaxCharactersFromEntities = 0 };
        using var reader = XmlReader.Create(source, settings);
        XElement? root;
        try { root = XDocument.Load(reader).Root; }
        catch (XmlException ex) { throw new InvalidDataException("3MF 模型 XML 已损坏或格式无效。", ex); }
        // Any non-blank requiredextensions value is refused, because only core elements are read
        // below.
        if (root?.Name != Core + "model" || !string.IsNullOrWhiteSpace((string?)root.Attribute("requiredextensions")))
            throw new InvalidDataException("3MF 模型命名空间或必需扩展不支持。");
        // Component and item references must be plain core attributes; a namespaced attribute
        // could point outside the objects dictionary that Add resolves against.
        if (root.Descendants().Where(x => x.Name == Core + "component" || x.Name == Core + "item")
            .Attributes().Any(a => a.Name.NamespaceName.Length != 0 && !a.IsNamespaceDeclaration))
            throw new InvalidDataException("3MF 组件或构建项包含未支持的跨模型扩展引用。");

        var unit = (string?)root.Attribute("unit") ?? "millimeter";
        // A missing unit means millimetres. Coordinates are multiplied into millimetres, so an
        // inch value of 2 becomes 50.8.
        var scale = unit switch { "micron" => .001, "millimeter" => 1, "centimeter" => 10, "inch" => 25.4, "foot" => 304.8, "meter" => 1000, _ => throw new InvalidDataException("3MF 单位不支持。") };
        var objects = new Dictionary<int, XElement>();
        foreach (var value in root.Element(Core + "resources")?.Elements(Core + "object") ?? [])
            if (!objects.TryAdd(Integer(value, "id"), value)) throw new InvalidDataException("3MF 对象 ID 重复。");
        var output = new List<CadObject>();
        var totalVertices = 0; var totalIndices = 0;
        var empty = new HashSet<int>();

        // ancestors holds the ids on the current path only. Each component gets its own copy, so
        // two siblings reusing one object are allowed, while an id repeated on the path throws.
        // Depth stops at 32 and output at 4096 objects.
        void Add(int id, Matrix4x4 transform, HashSet<int> ancestors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!objects.TryGetValue(id, out var value) || ancestors.Count >= 32 || !ancestors.Add(id) || output.Count >= 4096)
                throw new InvalidDataException("3MF 组件循环、缺失或超过预算。");
            // A composite already found to yield no meshes is skipped on later references instead
            // of being walked again.
            if (empty.Contains(id)) return;
            if (value.Element(Core + "components") is { } components)
            {
                var before = output.Count;
                foreach (var component in components.Elements(Core + "component"))
                    Add(Integer(component, "objectid"), Transform(component) * transform, new HashSet<int>(ancestors));
                if (output.Count == before) empty.Add(id);
                return;
            }

            var mesh = value.Element(Core + "mesh") ?? throw new InvalidDataException("3MF 对象不包含核心网格。");
            var vertices = mesh.Element(Core + "vertices")?.Elements(Core + "vertex").ToArray() ?? [];
            var triangles = mesh.Element(Core + "triangles")?.Elements(Core + "triangle").ToArray() ?? [];
            // These totals build up across every mesh instance, so an object placed twice counts
            // twice against the budgets.
            totalVertices = checked(totalVertices + vertices.Length);
            totalIndices = checked(totalIndices + triangles.Length * 3);
            if (totalVertices > 1_000_000 || totalIndices > 3_000_000) throw new InvalidDataException("3MF 网格超过移动导入预算。");
            var target = vertices.Select(v =>
            {
                // Scaling comes after the transform, so translations are converted to millimetres
                // too.
                var p = Vector3.Transform(new Vector3(Number(v, "x"), Number(v, "y"), Number(v, "z")), transform);
                return new CadMeshVertex(new CadVector3(p.X * scale, p.Y * scale, p.Z * scale), CadVector3.Zero, new CadVector2());
            }).ToArray();
            var indices = triangles.SelectMany(t => new[] { Integer(t, "v1"), Integer(t, "v2"), Integer(t, "v3") }).ToArray();
            // A negative determinant means the transform mirrors the mesh. Swapping v2 and v3, so
            // (0,1,2) becomes (0,2,1), keeps the winding consistent.
            if (transform.GetDeterminant() < 0)
            {
                for (var i = 0; i < indices.Length; i += 3) (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
            }

            var data = new CadMeshData(target, indices);
            // Validate runs before the normal loop, which reads positions through these indices.
            data.Validate(cancellationToken);
            var accumulated = new Vector3[target.Length];
            for (var i = 0; i < indices.Length; i += 3)
            {
                var a = target[indices[i]].Position; var b = target[indices[i + 1]].Position; var c = target[indices[i + 2]].Position;
                // The cross product is left unnormalised; its length is twice the triangle's area,
                // so larger faces weigh more in each vertex sum.
                var normal = Vector3.Cross(new Vector3((float)(b.X - a.X), (float)(b.Y - a.Y), (float)(b.Z - a.Z)), new Vector3((float)(c.X - a.X), (float)(c.Y - a.Y), (float)(c.Z - a.Z)));
                accumulated[indices[i]] += normal; accumulated[indices[i + 1]] += normal; accumulated[indices[i + 2]] += normal;
            }

            for (var i = 0; i < target.Length; i++)
            {
                // A vertex that touches no triangle, or only degenerate ones, gets +Z as its
                // normal.
                var normal = accumulated[i].LengthSquared() > 0 ? Vector3.Normalize(accumulated[i]) : Vector3.UnitZ;
                target[i] = target[i] with { Normal = new CadVector3(normal.X, normal.Y, normal.Z) };
            }

            // An object without a name is labelled "3MF" followed by its id. Every mesh gets the
            // same fixed colour and no material.
            output.Add(ImportedMeshFactory.Create(data, (string?)value.Attribute("name") ?? $"3MF {id}", "#36C6D3", (CadMaterialData?)null, CadVector3.Zero, cancellationToken));
        }

        // A build item without a transform gets the identity matrix, and each item starts with an
        // empty ancestor set.
        foreach (var item in root.Element(Core + "build")?.Elements(Core + "item") ?? [])
            Add(Integer(item, "objectid"), Transform(item), []);
        if (output.Count == 0) throw new InvalidDataException("3MF build 没有可导入网格。");
        return new ThreeMfCadResult(CadDocument.Empty.AddRange(output), ["已导入核心网格和组件变换；材质、颜色及切片配置未导入。 / Core meshes imported; materials, colors and slicer settings excluded."]);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-1", "+3" or padded values throw.
    /// </summary>
    private static int Integer(XElement value, string name) => int.TryParse((string?)value.Attribute(name), NumberStyles.None, CultureInfo.InvariantCulture, out var result) ? result : throw new InvalidDataException("3MF 整数属性无效。");
    private static float Number(XElement value, string name) => Parse((string?)value.Attribute(name));
    /// <summary>
    /// Values that parse to NaN or infinity are refused, as are values that overflow to infinity.
    /// </summary>
    private static float Parse(string? text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && float.IsFinite(result) ? result : throw new InvalidDataException("3MF 数值无效。");

    private static Matrix4x4 Transform(XElement value)
    {
        var attribute = value.Attribute("transform");
        if (attribute is null) return Matrix4x4.Identity;
        var values = attribute.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToArray();
        if (values.Length != 12) throw new InvalidDataException("3MF 变换必须包含 12 个数值。");
        // The 12 values fill the first three columns row by row, and the last row holds the
        // translation.
        var matrix = new Matrix4x4(values[0], values[1], values[2], 0, values[3], values[4], values[5], 0, values[6], values[7], values[8], 0, values[9], values[10], values[11], 1);
        // A singular or near-singular matrix is refused; scaling one axis by 0 gives determinant 0
        // and throws.
        if (!float.IsFinite(matrix.GetDeterminant()) || Math.Abs(matrix.GetDeterminant()) < 1e-12) throw new InvalidDataException("3MF 变换不可逆。");
        return matrix;
    }
}
