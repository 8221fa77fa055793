using System.Numerics;
using Telrabex.SharpEngine.Common;
namespace Telrabex.SharpEngine.Lights;

/// <summary>A light of the scene.</summary>
public interface ILight
{
    Color3 Color { get; set; }
    bool IsEnabled { get; }
}

/// <summary>A light with a direction.</summary>
public interface IDirectionalLight : ILight
{
    Vector3 Direction { get; set; }
    Vector3 GetNormalizedDirection();
}

/// <summary>A light with a position.</summary>
public interface IPointLight : ILight
{
    Vector3 Position { get; set; }
    float Range { get; }
    Vector3 Attenuation { get; }
}

/// <summary>A point light that shines in a cone.</summary>
public interface ISpotLight : IPointLight
{
    Vector3 Direction { get; }
    float InnerConeAngle { get; set; }
    float OuterConeAngle { get; set; }
    float FallOff { get; }
    Vector3 GetNormalizedDirection();
    float GetSpotLightPhi();
    float GetSpotLightTheta();
}

/// <summary>An ambient light.</summary>
public interface IAmbientLight : ILight
{
}

/// <summary>A light that can cast shadows.</summary>
public interface IShadowCastingLight : ILight
{
}

/// <summary>A light with a specular color.</summary>
public interface ISpecularColorLight : ILight
{
    Color3 SpecularColor { get; set; }
}
