using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
namespace Telrabex.SharpEngine.Materials;

/// <summary>A material that can be transparent.</summary>
public interface ITransparentMaterial
{
    bool HasTransparency { get; }
}

/// <summary>A material with a diffuse color.</summary>
public interface IDiffuseMaterial
{
    Color3 DiffuseColor { get; set; }
    float Opacity { get; set; }
    bool IsPreMultipliedAlphaColor { get; }
}

/// <summary>A material with a diffuse texture.</summary>
public interface IDiffuseTextureMaterial
{
    GpuImage? DiffuseTexture { get; }
    GpuSampler? DiffuseTextureSampler { get; }
    CommonSamplerTypes DiffuseTextureSamplerType { get; }
    float AlphaClipThreshold { get; set; }
}

/// <summary>A material that can be rendered on both sides of a triangle.</summary>
public interface ITwoSidedMaterial
{
    bool IsTwoSided { get; }
}

/// <summary>A material with a specular color.</summary>
public interface ISpecularMaterial
{
    Color3 SpecularColor { get; }
    float SpecularPower { get; }
}

/// <summary>A material with an emissive color.</summary>
public interface IEmissiveMaterial
{
    Color3 EmissiveColor { get; }
}

/// <summary>A material whose colors are given per vertex.</summary>
public interface IVertexColorMaterial
{
    GpuBuffer? VertexColorsBuffer { get; }
}

/// <summary>A material whose colors have pre-multiplied alpha.</summary>
public interface IAlphaPreMultipliedMaterial
{
    bool IsPreMultipliedAlphaColor { get; }
}

/// <summary>A material that is rendered with a solid color (without lighting).</summary>
public interface ISolidColorMaterial
{
    bool IsSolidColor { get; }
}

/// <summary>A physically based rendering material.</summary>
public interface IPhysicallyBasedMaterial
{
    Color4 BaseColor { get; }
    float Metalness { get; }
    float Roughness { get; }
    float AmbientOcclusionFactor { get; }
}

/// <summary>A material for pixels (points).</summary>
public interface IPixelMaterial
{
}

/// <summary>A material whose size is given per vertex.</summary>
public interface IVertexScaleMaterial
{
}

/// <summary>A material for lines.</summary>
public interface ILineMaterial
{
    Color4 LineColor { get; set; }
    float LineThickness { get; set; }
    float DepthBias { get; set; }
}

/// <summary>A material for lines with a pattern.</summary>
public interface ILinePatternMaterial : ILineMaterial
{
    ushort LinePattern { get; }
    float LinePatternScale { get; }
    float LinePatternOffset { get; }
}

/// <summary>A material for poly-lines.</summary>
public interface IPolyLineMaterial : ILineMaterial
{
    bool IsPolyLine { get; }
    float MiterLimit { get; set; }
}

/// <summary>A line material that can show hidden lines.</summary>
public interface IHiddenLineMaterial
{
    bool IsHiddenLine { get; set; }
}

/// <summary>A line material with line caps.</summary>
public interface ILineCapMaterial
{
    LineCap StartLineCap { get; set; }
    LineCap EndLineCap { get; set; }
}
