using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// AssemblyShaderBytecodeProvider is used to get SPIR-V shader bytecodes from a resources embedded in an assembly.
/// </summary>
/// <remarks>
/// <para>
/// To get SharpEngine to use additional shaders in our shader code, we need to do the following:
/// <list type="number">
///     <item>
///         Add the shaders (any extension that is defined in <see cref="Telrabex.SharpEngine.Utilities.GlslUtils.GlslShaderResourceExtensions" />)
///         to our project and build the project. Make sure that the shader file size is greater then 3 bytes
///         (so that a SPIR-V file is generated during build).
///     </item>
///     <item>
///         In our program, we need to call the following to add the assembly that contains the resources
///         and pass the name of the resource root as the second parameter (for example "MyShaders"):
///         <c>scene.EffectsManager.AddShaderBytecodeProvider(new AssemblyShaderBytecodeProvider(typeof(MyAssemblyReference).Assembly, "MyShaders"));</c>
///         When null or an empty string is passed as the resource root name, all resource names from the assembly are used.
///     </item>
///     <item>
///         In our Effect that uses the shaders, we need to call the <c>LoadCustomShaderResource</c>
///         and pass name of the shader file as the first parameter get the PipelineShaderStageCreateInfo that
///         can then be used to define the pipeline that will use our shader:
///         <c>PipelineShaderStageCreateInfo myShaderStageInfo = LoadCustomShaderResource("MyCustomCode.MyShader");</c>
///     </item>
/// </list>
/// </para>
/// </remarks>
public class AssemblyShaderBytecodeProvider : ShaderBytecodeProvider
{
    private static readonly string ClassFullName = typeof(AssemblyShaderBytecodeProvider).FullName;

    private readonly Assembly _resourceAssembly;
    private readonly string _resourceRootName;
    private readonly HashSet<string> _usedShaderResourceNames;

    /// <summary>
    /// Gets the assembly that contains the shader resources.
    /// </summary>
    /// <remarks>
    /// To enable Telrabex.SharpEngine finding the correct resources,
    /// we first need to add our custom shader code to an assembly and build the assembly.
    /// 
    /// For each shader file (CustomShader.vert) that we add to our project, a .spv file will be generated during the build.
    /// Now add the following to our csproj file:
    /// <code language="xml">
    /// &lt;ItemGroup&gt;
    ///     &lt;EmbeddedResource Include="@(Shader)" LogicalName="%(RecursiveDir)%(Filename)%(Extension).spv" /&gt;
    /// &lt;/ItemGroup&gt;
    /// </code>
    /// This will copy the generated .spv files with folder information as LogicalName attribute, so the files will be correctly embedded into the project (so we do not need to put them in a folder).
    /// The namespace of the resources is the same as AssemblyName.
    ///
    /// Now we need to specify the resource assembly and the resource root name and call AddShaderBytecodeProvider:
    /// <code language="C#">
    /// scene.EffectsManager.AddShaderBytecodeProvider(new AssemblyShaderBytecodeProvider(typeof(SomeInternalClass).Assembly, "MyAssemblyName"));
    /// </code>
    ///
    /// Lastly use our custom shader code in our effect:
    /// <code language="C#">
    /// var pipelineShaderStageCreateInfo = LoadCustomShaderResource("CustomShader.vert");
    /// </code>
    /// </remarks>
    public Assembly ResourceAssembly => _resourceAssembly;

    /// <summary>
    /// The name of the root namespace in the resource assembly
    /// </summary>
    public string ResourceRootName => _resourceRootName;

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyShaderBytecodeProvider"/> class.
    /// </summary>
    /// <param name="resourceAssembly">Assembly that contains embedded shader resource files</param>
    /// <param name="resourceRootName">The name of the root namespace in the resource assembly</param>
    /// <exception cref="ArgumentNullException">resourceAssembly is null</exception>
    public AssemblyShaderBytecodeProvider(Assembly resourceAssembly, string resourceRootName)
    {
        if (resourceAssembly == null)
            throw new ArgumentNullException(nameof(resourceAssembly));
        
        _resourceAssembly  = resourceAssembly;
        _resourceRootName  = resourceRootName;

        var allResourceNames = resourceAssembly.GetManifestResourceNames();

        if (string.IsNullOrEmpty(resourceRootName))
        {
            _usedShaderResourceNames = new HashSet<string>(allResourceNames);
        }
        else
        {
            _usedShaderResourceNames = new HashSet<string>();

            // We return allResourceNames that start with resourceRootName and strip the resourceRootName from the beginning
            GetUsedShaderResourceNames(allResourceNames, ref resourceRootName, _usedShaderResourceNames);

            if (_usedShaderResourceNames.Count == 0) // GetUsedShaderResourceNames did not find any name
            {
                // This may happen because the files in the project may not be stored in folders (for example CustomCode/MyShader.vert).
                // In such a case resource file will have resourceRootName set to our root namespace and then CustomCode.
                // Here we prepend the assembly name to the resourceRootName
                // and update the _resourceRootName field when resources are found with the new name.
                var assemblyName = resourceAssembly.GetName().Name;
                if (assemblyName != null && !resourceRootName.StartsWith(assemblyName))
                    resourceRootName = assemblyName + "." + resourceRootName;

                GetUsedShaderResourceNames(allResourceNames, ref resourceRootName, _usedShaderResourceNames);

                if (_usedShaderResourceNames.Count > 0)
                    _resourceRootName = resourceRootName;
            }
        }
    }

    private void GetUsedShaderResourceNames(string[] allResourceNames, ref string resourceRootName, HashSet<string> usedResourceNames)
    {
        GetUsedShaderResourceNames(allResourceNames, resourceRootName, usedResourceNames);

        // If usedResourceNames.Count == 0 then GetUsedShaderResourceNames did not find any resources.
        // This could happen if the directory uses "/" character, for example: "Media/MyShaders/MyCustomShader.vert"
        // The resoucre name then contains "Media.Shaders.MyCustomShader.vert" but MyCode contains "Media/Shaders".
        // To fix this issue, copy resourceRootName but replace "/" with "."
        // Similar can happen when the directory uses "\" character.
        if (usedResourceNames.Count == 0)
        {
            if (resourceRootName.Contains('/'))
            {
                resourceRootName = resourceRootName.Replace('/', '.');
                GetUsedShaderResourceNames(allResourceNames, resourceRootName, usedResourceNames);
            }
            else if (resourceRootName.Contains('\\'))
            {
                resourceRootName = resourceRootName.Replace('\\', '.');
                GetUsedShaderResourceNames(allResourceNames, resourceRootName, usedResourceNames);
            }
        }
    }

    private void GetUsedShaderResourceNames(string[] allResourceNames, string resourceRootName, HashSet<string> usedResourceNames)
    {
        var nameStartIndex = resourceRootName.Length;

        foreach (var resourceName in allResourceNames)
        {
            if (resourceName.StartsWith(resourceRootName))
            {
                var subShaderResourceName = resourceName.Substring(nameStartIndex);

                // Remove the dot if present
                if (subShaderResourceName.StartsWith("."))
                    subShaderResourceName = subShaderResourceName.Substring(1);

                usedResourceNames.Add(subShaderResourceName);
            }
        }
    }

    /// <summary>
    /// Gets a shader bytecode for the specified resourceName.
    /// </summary>
    /// <param name="resourceName">Shader resource name without extension</param>
    /// <returns>Shader bytecode (byte[]) or null if resource is not found in the current resources</returns>
    public override byte[]? GetShaderBytecode(string resourceName)
    {
        if (!_usedShaderResourceNames.Contains(resourceName))
        {
            return null;
        }

        string actualResourceName;
        if (string.IsNullOrEmpty(_resourceRootName))
            actualResourceName = resourceName;
        else if (_resourceRootName.EndsWith("."))
            actualResourceName = _resourceRootName + resourceName;
        else
            actualResourceName = _resourceRootName + "." + resourceName;

        var yourFileStream = _resourceAssembly.GetManifestResourceStream(actualResourceName);

        if (yourFileStream != null)
        {
            var resourceBytes = new byte[yourFileStream.Length];

            using (yourFileStream)
            {
                if (yourFileStream.Read(resourceBytes, 0, (int)yourFileStream.Length) < resourceBytes.Length)
                    Log.Error?.Write(ClassFullName, $"All bytes read from resource is less then expected");
            }

            return resourceBytes;
        }

        return null;
    }

    /// <inheritdoc cref="ShaderBytecodeProvider.Equals" />
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        var other = obj as AssemblyShaderBytecodeProvider;
        if (other == null)
            return false;

        if (_resourceAssembly == other.ResourceAssembly &&
            _resourceRootName == other.ResourceRootName)
            return true;

        return false;
    }

    /// <inheritdoc cref="ShaderBytecodeProvider.GetHashCode" />
    public override int GetHashCode()
    {
        return _resourceAssembly.GetHashCode() + (_resourceRootName?.GetHashCode() ?? 0);
    }

    public override string[] GetAllResourceNames()
    {
        return _usedShaderResourceNames.OrderBy(x => x).ToArray();
    }
}
