using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// DictionaryShaderBytecodeProvider is used to create shader bytecodes in the program memory using <see cref="AddShaderBytecode"/> method.
/// </summary>
public class DictionaryShaderBytecodeProvider : ShaderBytecodeProvider
{
    private readonly object _syncObj = new();
    private readonly Dictionary<string, byte[]> _resourceBytes;

    /// <summary>
    /// Initializes a new instance of the <see cref="DictionaryShaderBytecodeProvider"/> class.
    /// </summary>
    public DictionaryShaderBytecodeProvider()
    {
        _resourceBytes = new Dictionary<string, byte[]>();
    }

    /// <summary>
    /// Adds the specified bytecode with the resource name
    /// </summary>
    /// <param name="resourceName">Resource name or path to the original glsl file</param>
    /// <param name="bytecode">Shder byte code that was compiled from the glsl code.</param>
    /// <exception cref="ArgumentNullException">resourceName or bytecode is null</exception>
    public void AddShaderBytecode(string resourceName, byte[] bytecode)
    {
        if (string.IsNullOrEmpty(resourceName))
            throw new ArgumentNullException("resourceName");

        if (bytecode == null)
            throw new ArgumentNullException("bytecode");

        lock (_syncObj)
            _resourceBytes[resourceName] = bytecode;
    }


    /// <summary>
    /// Gets a shader bytecode for the specified resourceName.
    /// </summary>
    /// <param name="resourceName">Shader resource name without extension</param>
    /// <returns>Shader bytecode (byte[]) or null if resource is not found in the current resources</returns>
    public override byte[]? GetShaderBytecode(string resourceName)
    {
        byte[]? bytes;
        lock (_syncObj)
            bytes = _resourceBytes.GetValueOrDefault(resourceName);
        
        return bytes;
    }

    public override string[] GetAllResourceNames()
    {
        string[] resourceNames;

        lock (_syncObj)
            resourceNames = _resourceBytes.Keys.OrderBy(x => x).ToArray();

        return resourceNames;
    }
}
