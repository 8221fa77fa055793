/*
 * Writes meshes as one UTF-8 OBJ text and one MTL text, plus one texture file for each mesh that
 * carries texture bytes. Each mesh becomes an object with its own material. Positions and normals
 * map (x, y, z) to (x, z, −y), and the texture V coordinate is flipped. Face indices are shifted
 * by a running 1-based offset because OBJ indices count across the whole file. Colour and opacity
 * come from the imported material when there is one.
 */
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public static class CadObjExporter
{
    public static CadObjExportResult Export(
        IReadOnlyList<CadExchangeMesh> meshes,
        string baseName = "TorviNia")
    {
        ArgumentNullException.ThrowIfNull(meshes);
        // An empty list is treated as an error rather than producing an empty file.
        if (meshes.Count == 0) throw new InvalidOperationException("没有可导出的网格。");

        string safeBaseName = SanitizeName(baseName, "TorviNia");
        string mtlName = safeBaseName + ".mtl";
        var obj = new StringBuilder("# TorviNia OBJ export coordinate-system=Y-up-right-handed-v2\n");
        obj.Append("mtllib ").Append(mtlName).Append('\n');
        var mtl = new StringBuilder("# TorviNia material library\n");
        var sidecars = new List<CadExportFile>();
        // OBJ indices are 1-based and global. If the first mesh has 4 vertices, the second mesh's
        // local index 0 is written as 5.
        int vertexBase = 1;

        for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
        {
            var entry = meshes[meshIndex];
            entry.Mesh.Validate();

            string objectName = SanitizeName(entry.Name, $"Object_{meshIndex + 1}");
            // Material names use the mesh position, so they stay unique even when sanitised object
            // names repeat.
            string materialName = $"Material_{meshIndex + 1}";
            obj.Append("o ").Append(objectName).Append('\n');
            obj.Append("usemtl ").Append(materialName).Append('\n');

            foreach (var vertex in entry.Mesh.Vertices)
            {
                // The "R" format with invariant culture writes '.' as the decimal separator and
                // digits that read back to the same double.
                obj.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "v {0:R} {1:R} {2:R}\n",
                    vertex.Position.X,
                    vertex.Position.Z,
                    -vertex.Position.Y);
            }

            foreach (var vertex in entry.Mesh.Vertices)
            {
                obj.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "vt {0:R} {1:R}\n",
                    vertex.TextureCoordinate.X,
                    1 - vertex.TextureCoordinate.Y);
            }

            foreach (var vertex in entry.Mesh.Vertices)
            {
                obj.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "vn {0:R} {1:R} {2:R}\n",
                    vertex.Normal.X,
                    vertex.Normal.Z,
                    -vertex.Normal.Y);
            }

            var indices = entry.Mesh.TriangleIndices;
            for (int triangle = 0; triangle < indices.Length; triangle += 3)
            {
                int a = indices[triangle] + vertexBase;
                int b = indices[triangle + 1] + vertexBase;
                int c = indices[triangle + 2] + vertexBase;
                // One index serves v, vt and vn, because the three lists are written in the same
                // vertex order.
                obj.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}\n",
                    a,
                    b,
                    c);
            }
            vertexBase += entry.Mesh.Vertices.Length;

            var (diffuse, opacity, material) = ResolveMaterial(entry.Appearance);
            var (red, green, blue) = ParseColor(diffuse);
            mtl.Append("newmtl ").Append(materialName).Append('\n');
            mtl.AppendFormat(
                CultureInfo.InvariantCulture,
                "Kd {0:R} {1:R} {2:R}\n",
                red,
                green,
                blue);
            mtl.AppendFormat(
                CultureInfo.InvariantCulture,
                "d {0:R}\nillum 2\n",
                opacity);

            byte[]? textureData = material?.DiffuseTextureData;
            if (textureData is { Length: > 0 })
            {
                string extension = GetSafeTextureExtension(material!.DiffuseTextureFileName);
                string textureName = $"{safeBaseName}-texture-{meshIndex + 1}{extension}";
                sidecars.Add(new CadExportFile(
                    textureName,
                    GetTextureMimeType(extension),
                    (byte[])textureData.Clone()));
                mtl.Append("map_Kd ").Append(textureName).Append('\n');
            }
            mtl.Append('\n');
        }

        return new CadObjExportResult(
            new CadExportFile(safeBaseName + ".obj", "model/obj", Encoding.UTF8.GetBytes(obj.ToString())),
            new CadExportFile(mtlName, "model/mtl", Encoding.UTF8.GetBytes(mtl.ToString())),
            sidecars);
    }

    /// <summary>
    /// The imported material replaces the base colour, and the two opacities multiply. For example,
    /// 0.5 × 0.8 gives 0.4.
    /// </summary>
    internal static (
        string DiffuseColorHex,
        double MaterialOpacity,
        CadMaterialData? ImportedMaterial) ResolveMaterial(
        CadAppearance appearance)
    {
        appearance.Validate();
        var material = appearance.ImportedMaterial;
        return material is null
            ? (appearance.BaseColorHex, appearance.Opacity, null)
            : (material.DiffuseColorHex,
                appearance.Opacity * material.Opacity,
                material);
    }

    /// <summary>
    /// A 9-character value drops its first three characters, and any other value drops the first.
    /// The next six hex digits are read in pairs and divided by 255. For example, "#FF8000" gives
    /// (1, about 0.502, 0).
    /// </summary>
    internal static (double Red, double Green, double Blue) ParseColor(string value)
    {
        string hex = value.Length == 9
            ? value[3..]
            : value[1..];
        return (
            byte.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d,
            byte.Parse(hex[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d,
            byte.Parse(hex[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d);
    }

    internal static string GetSafeTextureExtension(string? fileName)
    {
        // "Photo.JPG" gives ".jpg". Unknown or missing extensions such as ".gif" fall back to
        // ".png".
        string extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp" ? extension : ".png";
    }

    internal static string GetTextureMimeType(string extension) =>
        extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };

    /// <summary>
    /// The name is trimmed, any character that is not a letter, digit, '-', '.' or '_' becomes '_',
    /// and the result is cut to 100 characters. "a b" becomes "a_b". A blank name takes the
    /// fallback, but "!!" becomes "__" and is kept.
    /// </summary>
    private static string SanitizeName(string value, string fallback)
    {
        string safe = string.Concat(value.Trim().Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_'
                ? character
                : '_'));
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe[..Math.Min(safe.Length, 100)];
    }
}
