namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Base class for custom shader bytecode providers.
/// Override <see cref="GetShaderBytecode"/> and <see cref="GetAllResourceNames"/> to supply shader bytecode
/// for named shader resources (e.g., BasicMaterial_Lighting.frag).
/// </summary>
public abstract class ShaderBytecodeProvider
{
    /// <summary>
    /// Returns the SPIR-V bytecode for the given shader resource name (e.g., "BasicMaterial_Lighting.frag"),
    /// or <c>null</c> if this provider does not handle that resource.
    /// </summary>
    public abstract byte[]? GetShaderBytecode(string resourceName);

    /// <summary>
    /// Returns the list of shader resource names this provider can supply.
    /// </summary>
    public abstract string[] GetAllResourceNames();
}
