namespace Telrabex.SharpEngine.ObjFile;

/// <summary>
/// Internal ObjMesh that contains a list of MeshGroups
/// </summary>
public class ObjMesh
{
    public string? Name { get; set; }
    public List<ObjMeshGroup> ChildMeshGroups { get; private set; }

    public ObjMesh()
    {
        ChildMeshGroups = new List<ObjMeshGroup>();
    }

    public ObjMesh(string name) : this()
    {
        Name = name;
    }

    public override string ToString()
    {
        return "Mesh: " + (Name ?? "");
    }
}
