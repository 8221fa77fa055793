/*
 * Builds a Vulkan instance from EngineCreateOptions and reads what the Vulkan loader offers. The
 * constructor loads the loader library and checks the API version. It merges required, surface,
 * desired and properties2 extension names against the loader's list and enables the validation
 * layer if it is installed. It then marshals all names into native strings for vkCreateInstance
 * and frees them afterwards. Last, it loads instance and extension function pointers on the Vk
 * object and sets up debugging. GetAllInstanceExtensions caches the loader's extensions in static
 * fields, while GetAllInstanceLayerNames asks the loader afresh on each call.
 */
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

using Vk = Telrabex.Vulkan.Vk;

// Creating the Vulkan instance, enumerating the physical devices and the instance extensions.
public partial class VulkanInstance
{
    /// <summary>
    /// Name of the validation layer that EnableStandardValidation turns on; it is enabled only if
    /// the loader lists it among installed layers.
    /// </summary>
    private const string StandardValidationLayerName = "VK_LAYER_KHRONOS_validation";

    /// <summary>
    /// Creates a new VulkanInstance: loads the Vulkan loader (libvulkan), creates the VkInstance with the requested API version and extensions
    /// (surface extensions when EnableSurfaceSupport is set, debug utils when supported) and loads the instance functions.
    /// </summary>
    /// <param name="createOptions">EngineCreateOptions</param>
    public unsafe VulkanInstance(EngineCreateOptions createOptions)
    {
        // Checked first because every later step reads createOptions, and CreateOptions is stored
        // for later use by the instance.
        ArgumentNullException.ThrowIfNull(createOptions);

        CreateOptions = createOptions;

        // Must run before anything else: the extension and layer queries and vkCreateInstance all
        // go through loader entry points set up here.
        LoadVulkan(createOptions.CustomVulkanLoaderLibrary);

        // With VulkanApiVersion left null the default is used. A requested version below
        // MinRequiredVulkanApiVersion throws here, before any native memory is allocated.
        var apiVersion = createOptions.VulkanApiVersion ?? DefaultVulkanApiVersion;
        if (apiVersion < MinRequiredVulkanApiVersion)
            throw new SharpEngineException($"The requested Vulkan API version {apiVersion} is smaller than the minimal required version {MinRequiredVulkanApiVersion}");

        ApiVersion = apiVersion;

        // The platform's required names, with surface extensions when EnableSurfaceSupport is set,
        // form the base list; the list is then extended in place.
        var requestedExtensions = GetRequiredInstanceExtensionNames(createOptions.EnableSurfaceSupport);

        // Required names are added without checking the loader's list; the support check further
        // down decides what happens to names the loader lacks.
        if (createOptions.RequiredInstanceExtensionNames != null)
            requestedExtensions.AddRange(createOptions.RequiredInstanceExtensionNames);

        var allExtensionNames = AllInstanceExtensionNames;

        if (createOptions.DesiredInstanceExtensionNames != null)
        {
            foreach (var desiredExtension in createOptions.DesiredInstanceExtensionNames)
            {
                // Desired names are only requests: a name is added only when the loader lists it
                // and it is not already in the list, so unknown names are dropped silently and
                // nothing appears twice.
                if (Array.IndexOf(allExtensionNames, desiredExtension) != -1 && !requestedExtensions.Contains(desiredExtension))
                    requestedExtensions.Add(desiredExtension);
            }
        }

        // VK_KHR_get_physical_device_properties2 is added whenever the loader offers it. On a 1.0
        // instance this lets Vk fall back to the KHR-suffixed Features2, ImageFormatProperties2
        // and MemoryProperties2 entry points.
        if (Array.IndexOf(allExtensionNames, SupportedInstanceExtensionNames.KhrGetPhysicalDeviceProperties2) != -1 && !requestedExtensions.Contains(SupportedInstanceExtensionNames.KhrGetPhysicalDeviceProperties2))
            requestedExtensions.Add(SupportedInstanceExtensionNames.KhrGetPhysicalDeviceProperties2);

        // A null result is treated as no extensions at all, so the flags below become false and no
        // extension pointers are loaded.
        var enabledExtensionNames = CheckInstanceExtensionsSupportAndAddDebugUtilsIfSupported(allExtensionNames, requestedExtensions) ?? Array.Empty<string>();

        IsDebugUtilsExtensionEnabled = Array.IndexOf(enabledExtensionNames, KnownVkStrings.VK_EXT_DEBUG_UTILS_EXTENSION_NAME) != -1;
        IsDebugReportExtensionEnabled = Array.IndexOf(enabledExtensionNames, KnownVkStrings.VK_EXT_DEBUG_REPORT_EXTENSION_NAME) != -1;
        // Surface support needs both the option and VK_KHR_surface in the final enabled list.
        // Asking for surfaces on a loader without the extension leaves this false instead of
        // failing.
        IsVulkanSurfaceSupported = createOptions.EnableSurfaceSupport && Array.IndexOf(enabledExtensionNames, SupportedInstanceExtensionNames.KhrSurface) != -1;

        var enabledLayerNames = new List<string>();
        if (createOptions.EnableStandardValidation)
        {
            if (GetAllInstanceLayerNames().Contains(StandardValidationLayerName))
            {
                enabledLayerNames.Add(StandardValidationLayerName);
                IsStandardValidationEnabled = true;
                // Additional validation counts as enabled only when the standard layer was found
                // and AdditionalValidationFeatures is a non-null, non-empty array.
                IsAdditionalValidationEnabled = createOptions.AdditionalValidationFeatures is { Length: > 0 };
            }
            else
            {
                // A missing layer is not fatal: the instance is still created, with no layers, and
                // only this warning remains.
                Log.Warn?.Write(TypeName, "EnableStandardValidation is set, but the " + StandardValidationLayerName + " layer is not installed.");
            }
        }

        // Every HGlobal string goes into this list so that the finally block frees all of them,
        // even if marshalling or vkCreateInstance throws partway through.
        var allocatedStrings = new List<IntPtr>();

        try
        {
            var applicationName = Marshal.StringToHGlobalAnsi(createOptions.ApplicationName ?? EngineName);
            var engineName = Marshal.StringToHGlobalAnsi(EngineName);
            allocatedStrings.Add(applicationName);
            allocatedStrings.Add(engineName);

            // Falls back to 1.0.0 when the assembly carries no version.
            var engineVersion = typeof(VulkanInstance).Assembly.GetName().Version ?? new Version(1, 0, 0);

            // Version.Build is -1 when the version has only two parts, so Math.Max clamps it. For
            // example, 2.5 becomes an engine version of 2.5.0. The API version always gets patch
            // 0.
            var applicationInfo = new ApplicationInfo
            {
                SType = StructureType.ApplicationInfo,
                PApplicationName = (byte*)applicationName,
                ApplicationVersion = new Version32(1, 0, 0),
                PEngineName = (byte*)engineName,
                EngineVersion = new Version32((uint)Math.Max(0, engineVersion.Major), (uint)Math.Max(0, engineVersion.Minor), (uint)Math.Max(0, engineVersion.Build)),
                ApiVersion = new Version32((uint)apiVersion.Major, (uint)apiVersion.Minor, 0)
            };

            // Math.Max(1, …) keeps the stackalloc at least one slot long, so the pointer is valid
            // even with zero names. EnabledExtensionCount tells Vulkan how many entries to read.
            // The buffer lives until the constructor returns, which covers the vkCreateInstance
            // call.
            var extensionNamesPtr = stackalloc byte*[Math.Max(1, enabledExtensionNames.Length)];
            for (int i = 0; i < enabledExtensionNames.Length; i++)
            {
                var namePtr = Marshal.StringToHGlobalAnsi(enabledExtensionNames[i]);
                allocatedStrings.Add(namePtr);
                extensionNamesPtr[i] = (byte*)namePtr;
            }

            // Same layout as the extension pointers; it has one entry when the validation layer
            // was found and none otherwise.
            var layerNamesPtr = stackalloc byte*[Math.Max(1, enabledLayerNames.Count)];
            for (int i = 0; i < enabledLayerNames.Count; i++)
            {
                var namePtr = Marshal.StringToHGlobalAnsi(enabledLayerNames[i]);
                allocatedStrings.Add(namePtr);
                layerNamesPtr[i] = (byte*)namePtr;
            }

            var instanceCreateInfo = new InstanceCreateInfo
            {
                SType = StructureType.InstanceCreateInfo,
                PApplicationInfo = &applicationInfo,
                EnabledExtensionCount = (uint)enabledExtensionNames.Length,
                PpEnabledExtensionNames = extensionNamesPtr,
                EnabledLayerCount = (uint)enabledLayerNames.Count,
                PpEnabledLayerNames = layerNamesPtr
            };

            Instance instance;
            // A null allocator means the default allocation callbacks are used; the matching
            // vkDestroyInstance must also pass null.
            var result = Vk.CreateInstance(&instanceCreateInfo, null, &instance);
            // On failure Instance is never assigned. The finally block still frees the strings,
            // and the VulkanException inside carries the Result and the command name.
            if (result != Result.Success)
                throw new SharpEngineException($"Cannot create Vulkan instance: {result}", new VulkanException(result, "vkCreateInstance"));

            Instance = instance;
        }
        finally
        {
            // The name strings are only needed while vkCreateInstance runs, so they are released
            // on both the success path and the failure path.
            foreach (var allocatedString in allocatedStrings)
                Marshal.FreeHGlobal(allocatedString);
        }

        EnabledInstanceExtensionNames = enabledExtensionNames;
        // The names are turned into the SupportedInstanceExtensions flags that the Vk pointer
        // loaders test bit by bit.
        EnabledInstanceExtensions = SupportedInstanceExtensionNames.ToEnum(enabledExtensionNames);

        var vk = Vk!;
        // Instance commands are loaded for the requested major.minor, so 1.1 entry points are
        // looked up only when 1.1 or higher was asked for.
        vk.InitializeInstanceCommands(Instance, new Version32((uint)apiVersion.Major, (uint)apiVersion.Minor, 0));
        // Must follow the previous call: the extension loader uses the KHR properties2 fallbacks
        // only where the core 1.1 pointers are still null.
        vk.LoadInstanceExtensionsFunctionPointers(Instance, EnabledInstanceExtensions.Value);

        // Debugging is set up only after the extension pointers exist, because the messenger or
        // report-callback creators are loaded in the previous step.
        if (IsDebugUtilsExtensionEnabled || IsDebugReportExtensionEnabled)
            SetupDebugging(IsDebugUtilsExtensionEnabled, IsDebugReportExtensionEnabled);

        // Only the first instance built in the process is recorded here; later instances never
        // replace it.
        FirstVulkanInstance ??= this;

        Log.Info?.Write(TypeName, $"Vulkan instance created (API version {apiVersion}; extensions: {string.Join(", ", enabledExtensionNames)})");
    }

    /// <summary>
    /// Returns all physical devices (GPUs) that are available to this VulkanInstance.
    /// </summary>
    public unsafe PhysicalDevice[] EnumeratePhysicalDevices()
    {
        // Throws rather than calling into a loader that was never loaded.
        var vk = Vk ?? throw new SharpEngineException("Vulkan is not loaded");

        uint count = 0;
        // Uses the two-call pattern: the first call with a null array only writes the device
        // count.
        Log.LogAndCheckResult(vk.EnumeratePhysicalDevices(Instance, &count, null), TypeName, "vkEnumeratePhysicalDevices");

        var physicalDevices = new PhysicalDevice[count];
        // With no GPUs the fill call is skipped and an empty array is returned instead of null.
        if (count > 0)
        {
            fixed (PhysicalDevice* physicalDevicesPtr = physicalDevices)
                Log.LogAndCheckResult(vk.EnumeratePhysicalDevices(Instance, &count, physicalDevicesPtr), TypeName, "vkEnumeratePhysicalDevices");
        }

        return physicalDevices;
    }

    // Reads all instance extensions of the Vulkan loader once (vkEnumerateInstanceExtensionProperties).
    private static unsafe void GetAllInstanceExtensions()
    {
        // Results are cached for the process. _allInstanceExtensions is the marker and is assigned
        // last, so the names array is already set whenever this early return is taken.
        if (_allInstanceExtensions != null)
            return;

        // Called without a custom library, so this static path can run before any instance exists.
        LoadVulkan();

        uint count = 0;
        Log.LogAndCheckResult(Vk.EnumerateInstanceExtensionProperties(null, &count, null), TypeName, "vkEnumerateInstanceExtensionProperties");

        var extensions = new ExtensionProperties[count];
        if (count > 0)
        {
            fixed (ExtensionProperties* extensionsPtr = extensions)
                Log.LogAndCheckResult(Vk.EnumerateInstanceExtensionProperties(null, &count, extensionsPtr), TypeName, "vkEnumerateInstanceExtensionProperties");
        }

        // The names array is index-parallel to the extensions array, for example names[3] comes
        // from extensions[3].
        var names = new string[count];
        for (int i = 0; i < count; i++)
        {
            // ExtensionName is a fixed-size, null-terminated byte buffer inside the struct, so it
            // must be pinned to read it; a null string result is stored as "".
            fixed (byte* namePtr = extensions[i].ExtensionName)
                names[i] = Marshal.PtrToStringUTF8((IntPtr)namePtr) ?? "";
        }

        _allInstanceExtensionNames = names;
        _allInstanceExtensions = extensions;
    }

    private static unsafe List<string> GetAllInstanceLayerNames()
    {
        var names = new List<string>();

        uint count = 0;
        // A failed query or zero layers returns an empty list instead of throwing, so the
        // validation request above ends in a warning only.
        if (Vk.EnumerateInstanceLayerProperties(&count, null) != Result.Success || count == 0)
            return names;

        var layers = new LayerProperties[count];
        fixed (LayerProperties* layersPtr = layers)
            Vk.EnumerateInstanceLayerProperties(&count, layersPtr);

        // Each LayerName is a fixed null-terminated buffer, read the same way as the extension
        // names.
        for (int i = 0; i < count; i++)
        {
            fixed (byte* namePtr = layers[i].LayerName)
                names.Add(Marshal.PtrToStringUTF8((IntPtr)namePtr) ?? "");
        }

        return names;
    }
}
