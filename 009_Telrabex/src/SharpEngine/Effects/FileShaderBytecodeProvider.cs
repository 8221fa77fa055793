using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// FileShaderBytecodeProvider implements the <see cref="ShaderBytecodeProvider"/> and returns the compiled shader bytecode
/// from a file.
/// </summary>
public class FileShaderBytecodeProvider : ShaderBytecodeProvider
{
    private readonly object _resourceFileNamesLock = new object();
    private readonly Dictionary<string, string> _resourceFileNames;

    /// <summary>
    /// Creates a new <see cref="FileShaderBytecodeProvider"/>.
    /// </summary>
    public FileShaderBytecodeProvider()
    {
        _resourceFileNames = new Dictionary<string, string>();
    }

    /// <summary>
    /// Adds a compiled shader file to _resourceFileNames.
    /// </summary>
    /// <param name="resourceName">
    /// Should be the same as compiled shader file name without the extension: for example "mesh_vs" - while the compiled file name is mesh_vs.spv
    /// </param>
    /// <param name="fullFileNameWithPath"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void AddResourceFile(string resourceName, string fullFileNameWithPath)
    {
        if (string.IsNullOrEmpty(resourceName))
            throw new ArgumentOutOfRangeException(nameof(resourceName), "file resourceName cannot be null or empty");

        if (!File.Exists(fullFileNameWithPath))
            throw new FileNotFoundException("Specified shader file cannot be found");

        lock (_resourceFileNamesLock)
        {
            _resourceFileNames[resourceName] = fullFileNameWithPath;
        }
    }

    /// <summary>
    /// Adds a combiled shader file and uses the fullFileNameWithPath (without extension) as the resource name.
    /// </summary>
    /// <param name="fullFileNameWithPath"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void AddResourceFile(string fullFileNameWithPath)
    {
        string resourceName = Path.GetFileName(fullFileNameWithPath); // without path

        AddResourceFile(resourceName, fullFileNameWithPath);
    }

    /// <summary>
    /// Adds a collection of file names - each is added by calling the AddResourceFile method.
    /// </summary>
    /// <param name="fileNames">
    /// Strings of file names with full path
    /// </param>
    public void AddResourceFiles(IEnumerable<string> fileNames)
    {
        foreach (string fileName in fileNames)
            AddResourceFile(fileName);
    }

    /// <summary>
    /// GetShaderBytecode reads shader bytecode from the file stored in internal _resourceFileNames.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <returns></returns>
    public override byte[]? GetShaderBytecode(string resourceName)
    {
        string? resourceFileName;

        lock (_resourceFileNamesLock)
        {
            resourceFileName = _resourceFileNames.GetValueOrDefault(resourceName);
        }

        if (resourceFileName != null)
            return File.ReadAllBytes(resourceFileName);
        else
            return null;
    }

    /// <summary>
    /// GetAllResourceNames returns an array of string - one for each resource.
    /// </summary>
    public override string[] GetAllResourceNames()
    {
        lock (_resourceFileNamesLock)
        {
            return _resourceFileNames.Keys.OrderBy(x => x).ToArray();
        }
    }
}
