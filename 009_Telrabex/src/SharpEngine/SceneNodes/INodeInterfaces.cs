using Telrabex.SharpEngine.Materials;
namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>A scene node with a material.</summary>
public interface IMaterialNode
{
    Material? Material { get; }
}

/// <summary>A scene node with a back material.</summary>
public interface IBackMaterialNode
{
    Material? BackMaterial { get; }
}

/// <summary>A scene node that renders many instances.</summary>
public interface IInstancedNode
{
}
