using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// This class defines a mesh with PositionNormalTexture vertex format.
/// </summary>
public class StandardMesh : TriangleMesh<PositionNormalTextureVertex>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StandardMesh"/> class.
    /// </summary>
    /// <param name="name">Mesh name</param>
    public StandardMesh(string? name = null)
        : base(name)
    {
        // TriangleList reads every three indices as one independent triangle, so the index count
        // must be a multiple of 3.
        PrimitiveTopology = PrimitiveTopology.TriangleList;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StandardMesh"/> class.
    /// </summary>
    /// <param name="vertices">Mesh vertices array</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="name">Mesh name</param>
    public StandardMesh(PositionNormalTextureVertex[] vertices, int[] triangleIndices, string? name = null)
        : base(vertices, triangleIndices, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StandardMesh"/> class.
    /// </summary>
    /// <param name="vertices">Mesh vertices array</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="boundingBox">Mesh bounding box</param>
    /// <param name="name">Mesh name</param>
    public StandardMesh(PositionNormalTextureVertex[] vertices, int[] triangleIndices, BoundingBox boundingBox, string? name = null)
        : base(vertices, triangleIndices, boundingBox, name)
    {
    }

    /// <summary>
    /// DumpMeshInitializationCode writes the code that can be used to initialize this mesh to the debug output.
    /// The method is used to generate the code for this mesh e.g. to get the code for the editor.
    /// </summary>
    /// <param name="numberFormatString">number format string (default is "0.########")</param>
    /// <param name="addIndexAsComment">When set to true, the code also defines an index (e.g. //[0, 0] Sphere3D-Mesh) for each vertex and triangle.</param>
    public void DumpMeshInitializationCode(string numberFormatString = "0.########", bool addIndexAsComment = true)
    {
        // Nothing is returned; the generated text is only visible through DebugLogger. With the
        // default format, numbers keep up to eight decimals and drop trailing zeros: 0.5 prints as
        // "0.5" and 2.0 as "2".
        var meshInitializationCode = GetMeshInitializationCode(numberFormatString, addIndexAsComment);
        DebugLogger.WriteDebugLine(meshInitializationCode);
    }

    /// <summary>
    /// Returns C# code that creates this mesh: the vertices array, the triangle indices array and the StandardMesh constructor call.
    /// </summary>
    /// <param name="numberFormatString">number format string (default is "0.########")</param>
    /// <param name="addIndexAsComment">When set to true, the code also defines an index (e.g. //[0] Sphere3D-Mesh) for each vertex and triangle.</param>
    public string GetMeshInitializationCode(string numberFormatString = "0.########", bool addIndexAsComment = true)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        string F(float value) => value.ToString(numberFormatString, culture) + "f";

        var sb = new System.Text.StringBuilder();
        var vertices = Vertices ?? Array.Empty<PositionNormalTextureVertex>();
        var triangleIndices = TriangleIndices ?? Array.Empty<int>();

        sb.AppendLine("var vertices = new PositionNormalTextureVertex[]");
        sb.AppendLine("{");
        for (int i = 0; i < vertices.Length; i++)
        {
            var v = vertices[i];
            sb.Append($"    new PositionNormalTextureVertex(new Vector3({F(v.Position.X)}, {F(v.Position.Y)}, {F(v.Position.Z)}), new Vector3({F(v.Normal.X)}, {F(v.Normal.Y)}, {F(v.Normal.Z)}), new Vector2({F(v.TextureCoordinate.X)}, {F(v.TextureCoordinate.Y)})),");
            if (addIndexAsComment)
                sb.Append($" //[{i}] {Name}");
            sb.AppendLine();
        }
        sb.AppendLine("};");
        sb.AppendLine();

        sb.AppendLine("var triangleIndices = new int[]");
        sb.AppendLine("{");
        for (int i = 0; i + 2 < triangleIndices.Length; i += 3)
        {
            sb.Append($"    {triangleIndices[i]}, {triangleIndices[i + 1]}, {triangleIndices[i + 2]},");
            if (addIndexAsComment)
                sb.Append($" //[{i / 3}]");
            sb.AppendLine();
        }
        sb.AppendLine("};");
        sb.AppendLine();

        sb.AppendLine($"var mesh = new StandardMesh(vertices, triangleIndices, {(Name == null ? "null" : "\"" + Name + "\"")});");

        return sb.ToString();
    }
}
