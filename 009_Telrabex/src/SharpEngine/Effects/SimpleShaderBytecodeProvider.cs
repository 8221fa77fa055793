using System;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Provides bytecode for a single named shader resource.
/// </summary>
public class SimpleShaderBytecodeProvider : ShaderBytecodeProvider
{
    private readonly string _resourceName;
    private readonly byte[] _bytecode;

    /// <summary>Name of the shader resource this provider supplies (e.g., "BasicMaterial_Lighting.frag").</summary>
    public string ResourceName => _resourceName;

    /// <summary>SPIR-V bytecode for the shader resource.</summary>
    public byte[] Bytecode => _bytecode;

    /// <summary>
    /// Creates a new shader bytecode provider for a single named shader resource.
    /// </summary>
    /// <param name="resourceName">Name of the shader resource.</param>
    /// <param name="bytecode">SPIR-V bytecode for the shader resource.</param>
    public SimpleShaderBytecodeProvider(string resourceName, byte[] bytecode)
    {
        if (string.IsNullOrEmpty(resourceName)) throw new System.ArgumentNullException(nameof(resourceName));
        if (bytecode == null) throw new System.ArgumentNullException(nameof(bytecode));

        _resourceName = resourceName;
        _bytecode = bytecode;
    }

    /// <inheritdoc />
    public override byte[]? GetShaderBytecode(string resourceName)
    {
        if (resourceName == _resourceName)
            return _bytecode;

        return null;
    }

    /// <inheritdoc />
    public override string[] GetAllResourceNames() => new[] { _resourceName };
}
