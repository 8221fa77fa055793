/*
 * Shades rasterized fragments with a three-light Blinn model: key, fill and a highlight card,
 * colored from the material policy's rig and plastic settings. Create builds an orthonormal camera
 * basis from heading and attitude, and the constructor turns it into surface-to-light directions
 * and half vectors once. Per fragment, Shade then needs only dot products, a power and clamping.
 * PackAttribute uses the same basis to store a normal as its right and up components beside an
 * object id.
 */
using System.Numerics;
using Avalonia.Media;
using TorviNia.Rendering.Diagnostics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Direct software Blinn light rig, with no per-fragment allocations.</summary>
internal readonly struct SoftwareShadingRig
{
    private static readonly CadStudioLightRig LightRig = CadStudioMaterialPolicy.OrcaInspiredRig;
    private static readonly CadStudioPlasticSettings Plastic = CadStudioMaterialPolicy.OrcaInspiredPlastic;
    private static readonly float SpecularPower = Plastic.SpecularPower;
    private static readonly Vector3 KeyDiffuse = LightRig.KeyLightColor;
    private static readonly Vector3 FillDiffuse = LightRig.FillLightColor;
    private static readonly Vector3 CardDiffuse = Plastic.HighlightDiffuseColor;
    /// <summary>
    /// Specular colors are scaled by 255 because Channel adds specular straight onto byte-range
    /// values instead of multiplying it by the base color.
    /// </summary>
    private static readonly Vector3 KeySpecular =
        Plastic.MaterialSpecularColor * LightRig.KeyLightSpecularColor * 255f;
    private static readonly Vector3 FillSpecular =
        Plastic.MaterialSpecularColor * LightRig.FillLightSpecularColor * 255f;
    private static readonly Vector3 CardSpecular =
        Plastic.MaterialSpecularColor * Plastic.HighlightSpecularColor * 255f;
    private static readonly float Ambient = LightRig.AmbientIntensity;
    private readonly Vector3 _keyToLight;
    private readonly Vector3 _fillToLight;
    private readonly Vector3 _cardToLight;
    private readonly Vector3 _keyHalf;
    private readonly Vector3 _fillHalf;
    private readonly Vector3 _cardHalf;

    internal Vector3 Right{get;}
    internal Vector3 Up{get;}
    internal Vector3 TowardCamera{get;}
    private SoftwareShadingRig(Vector3 right,Vector3 up,Vector3 towardCamera)
    {
        Right=right;
        Up=up;
        TowardCamera=towardCamera;
        var cameraToSurface=-towardCamera;
        // The negated policy directions serve as surface-to-light vectors: Shade dots them with
        // the normal for Lambert terms, and adding towardCamera gives each light's Blinn half
        // vector.
        _keyToLight=-CadStudioMaterialPolicy.CalculateLightDirection(
            cameraToSurface,up,LightRig.KeyLightOffset);
        _fillToLight=-CadStudioMaterialPolicy.CalculateLightDirection(
            cameraToSurface,up,LightRig.FillLightOffset);
        _cardToLight=-CadStudioMaterialPolicy.CalculateHighlightDirection(
            cameraToSurface,up,Plastic);

        _keyHalf=Vector3.Normalize(_keyToLight+towardCamera);
        _fillHalf=Vector3.Normalize(_fillToLight+towardCamera);
        _cardHalf=Vector3.Normalize(_cardToLight+towardCamera);
    }

    internal static SoftwareShadingRig Create(double heading,double attitude)
    {
        var headingX=(float)Math.Cos(heading);var headingY=(float)Math.Sin(heading);
        var attitudeCos=(float)Math.Cos(attitude);var attitudeSin=(float)Math.Sin(attitude);
        var right=new Vector3(headingX,headingY,0);
        // Up and towardCamera are unit length and orthogonal to right and to each other; attitude
        // 0 gives up along +z and towardCamera flat in the xy plane.
        var up=new Vector3(-headingY*attitudeSin,headingX*attitudeSin,attitudeCos);
        var towardCamera=new Vector3(headingY*attitudeCos,-headingX*attitudeCos,attitudeSin);
        return new(right,up,towardCamera);
    }

    /// <summary>Normalizes the normal and turns it toward the camera; degenerate normals face the camera.</summary>
    internal Vector3 FaceTowardCamera(Vector3 normal)
    {
        var lengthSquared=normal.LengthSquared();
        // The negated comparison also sends NaN lengths to the fallback.
        if(!(lengthSquared>1e-20f) || !float.IsFinite(lengthSquared)) return TowardCamera;
        normal/=MathF.Sqrt(lengthSquared);
        return Vector3.Dot(normal,TowardCamera)<0 ? -normal : normal;
    }

    internal Color Shade(Color baseColor,Vector3 normal,bool selected)
    {
        var viewNormal=FaceTowardCamera(normal);
        var keyLambert=MathF.Max(0,Vector3.Dot(viewNormal,_keyToLight));
        var fillLambert=MathF.Max(0,Vector3.Dot(viewNormal,_fillToLight));
        var cardLambert=MathF.Max(0,Vector3.Dot(viewNormal,_cardToLight));
        // Selection adds 0.02 to the ambient term, brightening selected parts slightly.
        var diffuse=new Vector3(Ambient+(selected ? .02f : 0))+
            KeyDiffuse*keyLambert+FillDiffuse*fillLambert+CardDiffuse*cardLambert;
        var specular=KeySpecular*Specular(viewNormal,_keyHalf,keyLambert)+
            FillSpecular*Specular(viewNormal,_fillHalf,fillLambert)+
            CardSpecular*Specular(viewNormal,_cardHalf,cardLambert);
        return Color.FromArgb(baseColor.A,Channel(baseColor.R,diffuse.X,specular.X),
            Channel(baseColor.G,diffuse.Y,specular.Y),Channel(baseColor.B,diffuse.Z,specular.Z));
    }

    internal Color ShadePacked(Color baseColor,uint packedNormal,Vector3 faceNormal,bool selected)
    {
        var normal=SoftwareVertexNormals.UnpackRaw(packedNormal);
        // A packed normal with squared length 0.01 or less falls back to the face normal.
        return Shade(baseColor,normal.LengthSquared()>.01f ? normal : faceNormal,selected);
    }

    internal uint PackAttribute(int objectIndex,Vector3 normal)
    {
        // Indices outside 0 to 0xFFFD return 0; valid ones are stored as index + 1, so a stored id
        // of 0 comes only from an out-of-range index.
        if(objectIndex<0 || objectIndex>=SoftwarePixelAttribute.MaximumObjects) return 0;
        var viewNormal=FaceTowardCamera(normal);
        // Because the normal faces the camera, its towardCamera component is non-negative, which
        // is what the unpacking table rebuilds as z.
        return SoftwarePixelAttribute.Pack(objectIndex+1,Vector3.Dot(viewNormal,Right),
            Vector3.Dot(viewNormal,Up));
    }

    private static float Specular(Vector3 normal,Vector3 half,float lambert)
    {
        if(lambert<=0) return 0;
        var dot=MathF.Max(0,Vector3.Dot(normal,half));
        // Power 20 takes a multiply-only path: squaring twice gives dot⁴, and its fifth power is
        // dot²⁰.
        if(SpecularPower!=20) return MathF.Pow(dot,SpecularPower);
        var d2=dot*dot;d2=d2*d2;
        return d2*d2*d2*d2*d2;
    }

    private static byte Channel(byte component,float diffuse,float specular)
    {
        // Adding 0.5 before truncating rounds to nearest. Example: component 200, diffuse 0.9 and
        // specular 10 give 190.5, stored as 190.
        float value=component*diffuse+specular+.5f;
        return value>=255 ? (byte)255 : value<=0 ? (byte)0 : (byte)value;
    }
}
