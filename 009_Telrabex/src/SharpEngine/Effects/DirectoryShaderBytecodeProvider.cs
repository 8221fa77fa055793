using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// DirectoryShaderBytecodeProvider is used to get SPIR-V shader bytecodes from a .spv files in the file system.
/// </summary>
public class DirectoryShaderBytecodeProvider : ShaderBytecodeProvider
{
    private readonly string _directoryPath;
    private HashSet<string> _shaderResources;

    /// <summary>
    /// Initializes a new instance of the <see cref="DirectoryShaderBytecodeProvider"/> class.
    /// </summary>
    /// <param name="directoryPath"></param>
    /// <exception cref="FileNotFoundException"></exception>
    public DirectoryShaderBytecodeProvider(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            throw new FileNotFoundException("Directory does not exist: ");

        _directoryPath = directoryPath;

        _shaderResources = new HashSet<string>();

        RefreshFiles();
    }

    /// <summary>
    /// Reload the list of files that are in the directory
    /// </summary>
    public void RefreshFiles()
    {
        var filesPath = Directory.GetFiles(_directoryPath);

        if (filesPath == null || filesPath.Length == 0)
        {
            _shaderResources = new HashSet<string>();
            return;
        }

        var fileNames = filesPath.Select((path) => Path.GetFileName(path)).ToArray();
        _shaderResources = new HashSet<string>(fileNames);
    }


    /// <summary>
    /// Gets a shader bytecode for the specified resourceName.
    /// </summary>
    /// <param name="resourceName">Shader resource name without extension</param>
    /// <returns>Shader bytecode (byte[]) or null if resource is not found in the current resources</returns>
    public override byte[]? GetShaderBytecode(string resourceName)
    {
        if (!_shaderResources.Contains(resourceName))
        {
            return null;
        }

        string resourcePath = Path.Combine(_directoryPath, resourceName);
        
        if (!File.Exists(resourcePath))
            throw new FileNotFoundException($"Could not find shader bytecode file {resourcePath}");

        return File.ReadAllBytes(resourcePath);
    }

    public override string[] GetAllResourceNames()
    {
        return _shaderResources.OrderBy(x => x).ToArray();
    }
}
