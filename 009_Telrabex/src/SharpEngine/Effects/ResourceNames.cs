namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Names of the sprite shaders (relative to the SpriteEffect's shader resource path) and of the sprite technique.
/// </summary>
internal static class ResourceNames
{
    public const string OpaqueVertexFragment_VS_Positions3_Colors3Textures2_Vert = "OpaqueVertexFragment_VS_Positions3_Colors3Textures2.vert";
    public const string Sprite_FS_Colors3Alpha1Textures2_Frag = "Sprite_FS_Colors3Alpha1Textures2.frag";
    public const string FullSpriteEffectTechniqueName = "SpriteEffectTechnique";
}
