/*
 * Creates and caches Vulkan shader modules by resource name, getting the SPIR-V bytes from a
 * process-wide list of bytecode providers. The provider list is static and shared by every manager
 * instance; it starts with one provider over the engine assembly's embedded shader resources, and
 * the instance register and unregister methods only forward to the static ones. Lookups scan the
 * providers from the most recently registered backwards, so a later registration overrides an
 * earlier one for the same name. Create returns the manager together with a dispose token, and
 * disposing destroys every cached module while the device is still alive.
 */
using System.Runtime.CompilerServices;

using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;

using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public sealed unsafe class ShadersManager : GpuDeviceComponent
{
    private static readonly string LogSource = typeof(ShadersManager).FullName!;

    /// <summary>
    /// Cache of modules created by GetOrCreateShaderModule; access is guarded by the separate lock
    /// object below, and the manager destroys these modules in Dispose.
    /// </summary>
    private Dictionary<string, ShaderModule> _shaderModuleByResourceName;
    private readonly object _shaderModuleByResourceNameLock = new object();

    /// <summary>
    /// Shared across all managers and also used as its own lock object.
    /// </summary>
    private static List<ShaderBytecodeProvider> _shaderProviders;

    /// <summary>
    /// Pointer to the interned ASCII "main" name, computed once so the common entry point needs no
    /// interning on each call.
    /// </summary>
    private nint _mainEntryPointName;


    private ShadersManager(VulkanDevice vulkanDevice) : base(vulkanDevice)
    {
        _shaderModuleByResourceName = new Dictionary<string, ShaderModule>();

        _mainEntryPointName = vulkanDevice.memoryTracker.InternAscii("main");
    }

    static ShadersManager()
    {
        _shaderProviders = new List<ShaderBytecodeProvider>();

        RegisterShaderResourceStatic(new AssemblyShaderBytecodeProvider(typeof(VulkanDevice).Assembly, "Telrabex.SharpEngine.Shaders.ShaderBytes"));
    }

    /// <summary>
    /// The caller receives the dispose token alongside the instance; invoking the token runs
    /// OnDisposeCreated, which disposes this manager.
    /// </summary>
    public static (ShadersManager ShadersManager, DisposeToken DisposeToken) Create(VulkanDevice vulkanDevice)
    {
        var shadersManager = new ShadersManager(vulkanDevice);
        var disposeToken = new DisposeToken(shadersManager.OnDisposeCreated);

        return (shadersManager, disposeToken);
    }

    private void OnDisposeCreated()
    {
        CheckAndDispose(true);
    }

    public PipelineShaderStageCreateInfo GetOrCreatePipelineShaderStage(string shaderResourceName, ShaderStageFlags shaderStage, string entryPointName = "main")
    {
        var shaderModule = GetOrCreateShaderModule(shaderResourceName);
        nint entryPointPointer;
        
        // Only the default name reuses the cached pointer; any other entry point name is interned
        // through the device's memory tracker on each call.
        if (entryPointName.Equals("main", StringComparison.Ordinal))
            entryPointPointer = _mainEntryPointName;
        else
            entryPointPointer = GpuDevice.memoryTracker.InternAscii(entryPointName);


        var shaderPipelineStageDefinition =
            new PipelineShaderStageCreateInfo()
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = shaderStage,
                Module = shaderModule,
                PName = (byte*)entryPointPointer,
            };

        return shaderPipelineStageDefinition;
    }
    
    public ShaderModule GetOrCreateShaderModule(string shaderResourceName)
    {
        if (shaderResourceName == null)
            throw new ArgumentNullException(nameof(shaderResourceName));

        ShaderModule shaderModule;

        // The lock is held across the lookup, the byte fetch and the module creation, so
        // concurrent requests for the same name create only one module. GetShaderBytes then takes
        // the provider lock, giving a fixed order of module lock first, provider lock second.
        lock (_shaderModuleByResourceNameLock)
        {
            if (!_shaderModuleByResourceName.TryGetValue(shaderResourceName, out shaderModule))
            {
                // We need to get shader bytes and create ShaderModule
                var shaderBytes = GetShaderBytes(shaderResourceName, throwExceptionIfNotFound: true);

                shaderModule = CreateShaderModule(shaderBytes!, shaderResourceName);
                
                _shaderModuleByResourceName[shaderResourceName] = shaderModule;
            }
        }

        return shaderModule;
    }

    /// <summary>
    /// Modules made directly through this method are not added to the cache, so Dispose does not
    /// destroy them and the caller owns them.
    /// </summary>
    public ShaderModule CreateShaderModule(byte[] shaderBytecode, string? shaderName)
    {
        var shaderModule = ShaderModule.Null;

        // Pinning keeps the byte array from moving while Vulkan reads it through the raw pointer;
        // CodeSize is given in bytes.
        fixed (byte* shaderBytecodePointer = shaderBytecode)
        {
            var shaderModuleCreateInfo = new ShaderModuleCreateInfo()
                                         {
                                             SType = StructureType.ShaderModuleCreateInfo,
                                             CodeSize = (nuint)shaderBytecode.Length,
                                             PCode = (uint*)shaderBytecodePointer // this is OK because PCode is declared as: uint* PCode - so given array gets converted to pointer
                                         };

            Log.LogAndCheckResult(GpuDevice.Vk.CreateShaderModule(GpuDevice.Device, &shaderModuleCreateInfo, null, &shaderModule), LogSource, "CreateShaderModule");
        }

        // The debug name is applied only when the debug utils extension is on and a name was
        // given.
        if (GpuDevice.IsDebugUtilsExtensionEnabled && (shaderName is not null))
            shaderModule.SetName(GpuDevice, shaderName);

        return shaderModule;
    }

    

    //
    // Register / Unregister shaderResource
    //
    public bool RegisterShaderResource(ShaderBytecodeProvider newShaderResource)
    {
        return RegisterShaderResourceStatic(newShaderResource);
    }

    /// <summary>
    /// Duplicates are detected by reference, so two distinct provider objects serving the same
    /// names can both be registered. A new provider is appended last, which gives it the highest
    /// priority in GetShaderBytes.
    /// </summary>
    public static bool RegisterShaderResourceStatic(ShaderBytecodeProvider newShaderBytecodeProvider)
    {
        lock (_shaderProviders)
        {
            // First check if already registered
            for (int i = 0; i < _shaderProviders.Count; i++)
            {
                if (ReferenceEquals(_shaderProviders[i], newShaderBytecodeProvider))
                    return false;
            }

            _shaderProviders.Add(newShaderBytecodeProvider);
        }

        return true;
    }

    public bool RegisterShaderResource(string resourceName, byte[] shaderBytecode)
    {
        return RegisterShaderResourceStatic(resourceName, shaderBytecode);
    }

    /// <summary>
    /// Only simple providers with the same resource name block the registration; another kind of
    /// provider serving that name does not, and the new entry then takes precedence because it is
    /// added last.
    /// </summary>
    public static bool RegisterShaderResourceStatic(string resourceName, byte[] shaderBytecode)
    {
        // Check if shader with this resource name is already registered
        lock (_shaderProviders)
        {
            for (int i = 0; i < _shaderProviders.Count; i++)
            {
                if (_shaderProviders[i] is SimpleShaderBytecodeProvider simpleShaderBytecodeProvider && simpleShaderBytecodeProvider.ResourceName == resourceName)
                    return false; // new shader resource already exists - do not register it again
            }
        }

        var newSimpleShaderBytecode = new SimpleShaderBytecodeProvider(resourceName, shaderBytecode);
        return RegisterShaderResourceStatic(newSimpleShaderBytecode);
    }
    
    
    public bool UnregisterShaderResource(ShaderBytecodeProvider shaderResource)
    {
        return UnregisterShaderResourceStatic(shaderResource);
    }

    /// <summary>
    /// Removes only the first entry that is the same object and reports whether one was found.
    /// </summary>
    public static bool UnregisterShaderResourceStatic(ShaderBytecodeProvider? shaderBytecodeProvider)
    {
        // unregister shader
        lock (_shaderProviders)
        {
            for (var i = 0; i < _shaderProviders.Count; i++)
            {
                if (ReferenceEquals(_shaderProviders[i], shaderBytecodeProvider))
                {
                    _shaderProviders.RemoveAt(i);
                    return true;
                }
            }
        }

        return false;
    }

    public bool UnregisterShaderResource(string resourceName)
    {
        return UnregisterShaderResourceStatic(resourceName);
    }

    /// <summary>
    /// Matches only simple providers by resource name; names served by other provider kinds are not
    /// removed.
    /// </summary>
    public static bool UnregisterShaderResourceStatic(string? resourceName)
    {
        // unregister shader
        lock (_shaderProviders)
        {
            for (var i = 0; i < _shaderProviders.Count; i++)
            {
                if (_shaderProviders[i] is SimpleShaderBytecodeProvider simpleShaderBytecodeProvider && simpleShaderBytecodeProvider.ResourceName == resourceName)
                {
                    _shaderProviders.RemoveAt(i);
                    return true;
                }
            }
        }

        return false;
    }

    public string[] GetRegisteredShaderResourceNames()
    {
        return GetRegisteredShaderResourceNamesStatic();
    }

    /// <summary>
    /// Merges the names of all providers in registration order and drops repeats, keeping each name
    /// at its first position.
    /// </summary>
    public static string[] GetRegisteredShaderResourceNamesStatic()
    {
        var resourceNames = new List<string>();

        lock (_shaderProviders)
        {
            for (var i = 0; i < _shaderProviders.Count; i++)
            {
                var currentResourceNames = _shaderProviders[i].GetAllResourceNames();
                foreach (string resourceName in currentResourceNames)
                {
                    if (!resourceNames.Contains(resourceName))
                        resourceNames.Add(resourceName);
                }
            }
        }

        return resourceNames.ToArray();
    }

    public byte[]? GetShaderBytes(string resourceName, bool throwExceptionIfNotFound = false)
    {
        ArgumentNullException.ThrowIfNull(resourceName);

        byte[]? shaderBytecode = null;

        lock (_shaderProviders)
        {
            // Searching from the end makes the newest provider win: if the embedded provider at
            // index 0 and a simple provider added later at index 1 both serve name X, the bytes
            // come from index 1.
            for (var i = _shaderProviders.Count - 1; i >= 0; i--)
            {
                shaderBytecode = _shaderProviders[i].GetShaderBytecode(resourceName);
                if (shaderBytecode is not null)
                    break; // we found provider
            }
        }

        if ((shaderBytecode is null) && throwExceptionIfNotFound)
            throw new SharpEngineException($"Cannot find shader resource '{resourceName}'. Make sure you register the correct shaders: Register shader byte array or StreamProvider using the ShaderManager.RegisterShaderResource method.");

        return shaderBytecode;
    }



    /// <summary>
    /// Vulkan destroy calls need a live device, so when the device is already disposed the cached
    /// modules are left alone and the cache is not cleared.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;
        
        var vulkanDevice = GpuDevice;
        
        if (!vulkanDevice.IsDisposed)
        {
            var device = vulkanDevice.Device;

            lock (_shaderModuleByResourceNameLock)
            {
                var shaderModuleByResourceName = _shaderModuleByResourceName;

                foreach (var item in shaderModuleByResourceName.Values)
                    vulkanDevice.Vk.DestroyShaderModule(device, item, null);
                
                shaderModuleByResourceName.Clear();
            }
        }
    }
}
