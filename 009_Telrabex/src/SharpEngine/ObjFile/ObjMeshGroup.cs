/*
 * Holds one part of an OBJ mesh: a name, lists of position, normal and texture-coordinate indexes,
 * and an optional material and built GeometryMesh.
 */
using Telrabex.SharpEngine.Meshes;

namespace Telrabex.SharpEngine.ObjFile;

/// <summary>
/// Internal ObjMeshGroup that represents a single mesh part
/// </summary>
public class ObjMeshGroup
{
    public string? Name { get; set; }

    public List<int> PositionIndexes { get; private set; }
    public List<int> NormalIndexes { get; private set; }
    public List<int> TextureCoordinateIndexes { get; private set; }

    /// <summary>
    /// Unlike the three index lists, this list has a public setter and starts as null.
    /// </summary>
    public List<int>? PolygonIndexes { get; set; }

    public ObjMaterial? Material { get; set; }
    public GeometryMesh? Mesh { get; set; }

    public ObjMeshGroup()
    {
        PositionIndexes = new List<int>();
        NormalIndexes = new List<int>();
        TextureCoordinateIndexes = new List<int>();
    }

    public ObjMeshGroup(string name) : this()
    {
        Name = name;
    }

    public override string ToString()
    {
        return "MeshGroup: " + (Name ?? "");
    }
}
