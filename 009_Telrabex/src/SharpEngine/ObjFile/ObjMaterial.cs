using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.ObjFile;

/// <summary>
/// Describes a Material loaded from an OBJ file
/// </summary>
public class ObjMaterial
{
    public string? Name { get; set; }

    public float Alpha { get; set; }

    public string? DiffuseTexture { get; set; }

    public float SpecularPower { get; set; }

    public string? SpecularTexture { get; set; }

    public string? BumpTexture { get; set; }

    /// <summary>
    /// ambient color: ka
    /// </summary>
    public Color3 AmbientColor { get; set; } // ka

    /// <summary>
    /// diffuse color: kd
    /// </summary>
    public Color4 DiffuseColor { get; set; } // kd

    /// <summary>
    /// color: ke
    /// </summary>
    public Color3 EmissiveColor { get; set; } // ke

    /// <summary>
    /// specular color: ks
    /// </summary>
    public Color3 SpecularColor { get; set; } // ks

    public ObjMaterial()
    {
        Alpha = 1.0f;
    }

    public ObjMaterial(string name)
        : this()
    {
        Name = name;
    }
}
