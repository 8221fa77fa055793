/*
 * Packs exchange meshes into GLB bytes in two passes. First, one BinaryWriter fills a MemoryStream
 * with each entry's positions, normals and indices, and AddView records a bufferView from the
 * stream position before and after each section. Next, the JSON document that refers to those
 * views is built, padded and framed with the GLB header and two chunks. Each entry adds three
 * accessors in the fixed order position, normal, index, so its mesh refers to them as position,
 * position + 1 and position + 2. Node, mesh and material indices all equal the entry index.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Writes exchange meshes as one binary glTF (GLB 2.0) held in memory: one node, mesh and
/// material per entry. glTF is metres and Y up, so positions (mm, Z up) map to
/// (x, z, −y) / 1000 and normals to (x, z, −y), as CadObjExporter swaps axes for OBJ. The material
/// is the base color (an imported material's color) with the opacity as alpha.
/// </summary>
public static class CadGlbExporter
{
    public static CadExportFile Export(IReadOnlyList<CadExchangeMesh> meshes, string baseName = "TorviNia")
    {
        ArgumentNullException.ThrowIfNull(meshes);
        // An empty list throws instead of producing a file with no meshes.
        if (meshes.Count == 0) throw new InvalidOperationException("没有可导出的网格。");
        var binary = new MemoryStream();
        var writer = new BinaryWriter(binary);
        JsonArray nodes = [], gltfMeshes = [], materials = [], accessors = [], views = [];
        for (int i = 0; i < meshes.Count; i++)
        {
            var entry = meshes[i];
            // Validation runs before any byte of this entry is written. A failing mesh throws, and
            // the partly filled stream is discarded with the rest.
            entry.Mesh.Validate();
            var vertices = entry.Mesh.Vertices;
            // The bounds start at the float extremes and are narrowed by the converted positions,
            // so min and max are in glTF axes and metres.
            float[] min = [float.MaxValue, float.MaxValue, float.MaxValue], max = [float.MinValue, float.MinValue, float.MinValue];
            int positionView = AddView(views, binary, () =>
            {
                foreach (var v in vertices)
                {
                    // Example: a vertex at (1000, 2000, 3000) mm is written as (1, 3, −2).
                    float[] p = [(float)(v.Position.X / 1000), (float)(v.Position.Z / 1000), (float)(-v.Position.Y / 1000)];
                    for (int axis = 0; axis < 3; axis++) { writer.Write(p[axis]); min[axis] = Math.Min(min[axis], p[axis]); max[axis] = Math.Max(max[axis], p[axis]); }
                }
            }, 34962);
            int normalView = AddView(views, binary, () =>
            {
                // Normals get the same axis swap without scaling, because they are directions.
                foreach (var v in vertices) { writer.Write((float)v.Normal.X); writer.Write((float)v.Normal.Z); writer.Write((float)-v.Normal.Y); }
            }, 34962);
            // Every section writes 4-byte values, so each view starts on a 4-byte boundary with no
            // padding between views.
            int indexView = AddView(views, binary, () =>
            {
                foreach (int index in entry.Mesh.TriangleIndices) writer.Write((uint)index);
            }, 34963);
            int position = accessors.Count;
            // In glTF, componentType 5126 is float and 5125 is unsigned int. POSITION accessors
            // must carry min and max.
            accessors.Add(new JsonObject { ["bufferView"] = positionView, ["componentType"] = 5126, ["count"] = vertices.Length, ["type"] = "VEC3",
                ["min"] = new JsonArray(min.Select(x => JsonValue.Create(x)).ToArray<JsonNode?>()), ["max"] = new JsonArray(max.Select(x => JsonValue.Create(x)).ToArray<JsonNode?>()) });
            accessors.Add(new JsonObject { ["bufferView"] = normalView, ["componentType"] = 5126, ["count"] = vertices.Length, ["type"] = "VEC3" });
            accessors.Add(new JsonObject { ["bufferView"] = indexView, ["componentType"] = 5125, ["count"] = entry.Mesh.TriangleIndices.Length, ["type"] = "SCALAR" });
            entry.Appearance.Validate();
            var material = entry.Appearance.ImportedMaterial;
            // An imported material's diffuse color takes the place of the appearance's base color.
            var (red, green, blue) = ParseColor(material?.DiffuseColorHex ?? entry.Appearance.BaseColorHex);
            // Alpha multiplies both opacities. For example, 0.5 times 0.8 gives 0.4, which selects
            // BLEND; only a product of at least 1 stays OPAQUE.
            double alpha = entry.Appearance.Opacity * (material?.Opacity ?? 1d);
            materials.Add(new JsonObject
            {
                ["name"] = $"Material_{i + 1}",
                ["pbrMetallicRoughness"] = new JsonObject { ["baseColorFactor"] = new JsonArray(red, green, blue, alpha), ["metallicFactor"] = 0d, ["roughnessFactor"] = 1d },
                ["alphaMode"] = alpha < 1d ? "BLEND" : "OPAQUE",
            });
            // The primitive uses the three accessors just added and material i. Mode 4 means
            // triangle list.
            gltfMeshes.Add(new JsonObject
            {
                ["name"] = entry.Name,
                ["primitives"] = new JsonArray(new JsonObject
                {
                    ["attributes"] = new JsonObject { ["POSITION"] = position, ["NORMAL"] = position + 1 },
                    ["indices"] = position + 2, ["material"] = i, ["mode"] = 4,
                }),
            });
            nodes.Add(new JsonObject { ["name"] = entry.Name, ["mesh"] = i });
        }
        // The writer is flushed so that binary.Length and ToArray include every written byte.
        writer.Flush();
        // The scene lists nodes 0 to Count − 1. The buffer's byteLength is the unpadded payload
        // size, and padding is added only to the chunk.
        var json = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0", ["generator"] = "TorviNia" },
            ["scene"] = 0,
            ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(Enumerable.Range(0, meshes.Count).Select(x => JsonValue.Create(x)).ToArray<JsonNode?>()) }),
            ["nodes"] = nodes, ["meshes"] = gltfMeshes, ["materials"] = materials, ["accessors"] = accessors, ["bufferViews"] = views,
            ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = binary.Length }),
        };
        // GLB chunks must be multiples of 4 bytes: JSON is padded with spaces and binary with
        // zeros.
        byte[] jsonChunk = Pad(Encoding.UTF8.GetBytes(json.ToJsonString()), (byte)' ');
        byte[] binChunk = Pad(binary.ToArray(), 0);
        var file = new MemoryStream();
        var output = new BinaryWriter(file);
        output.Write(0x46546C67u); // "glTF"
        output.Write(2u);
        // The total length counts the 12-byte header, two 8-byte chunk headers and both chunks.
        // Example: 100 bytes of JSON and 240 of binary give 368.
        output.Write((uint)(12 + 8 + jsonChunk.Length + 8 + binChunk.Length));
        output.Write((uint)jsonChunk.Length); output.Write(0x4E4F534Au); output.Write(jsonChunk); // "JSON"
        output.Write((uint)binChunk.Length); output.Write(0x004E4942u); output.Write(binChunk); // "BIN\0"
        output.Flush();
        // A blank base name falls back to "TorviNia"; otherwise it is trimmed before ".glb" is
        // added.
        string name = string.IsNullOrWhiteSpace(baseName) ? "TorviNia" : baseName.Trim();
        return new CadExportFile(name + ".glb", "model/gltf-binary", file.ToArray());
    }

    private static int AddView(JsonArray views, MemoryStream binary, Action write, int target)
    {
        // The offset is read before writing and the length after, so each view covers exactly the
        // bytes its action wrote.
        long offset = binary.Position;
        write();
        views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = binary.Position - offset, ["target"] = target });
        return views.Count - 1;
    }

    private static byte[] Pad(byte[] data, byte fill)
    {
        // Rounds up to the next multiple of 4: 13 becomes 16, and 16 stays 16 and is returned
        // unchanged.
        int length = (data.Length + 3) & ~3;
        if (length == data.Length) return data;
        var padded = new byte[length];
        data.CopyTo(padded, 0);
        Array.Fill(padded, fill, data.Length, length - data.Length);
        return padded;
    }

    /// <summary>"#RRGGBB" or "#AARRGGBB" (alpha pair skipped) as 0..1 channels.</summary>
    private static (double Red, double Green, double Blue) ParseColor(string value)
    {
        // A 9-character value skips "#" and the alpha pair; any other length starts after "#".
        // Example: "#FF8000" gives (1, about 0.502, 0).
        string hex = value.Length == 9 ? value[3..] : value[1..];
        return (byte.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d,
            byte.Parse(hex[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d,
            byte.Parse(hex[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d);
    }
}
