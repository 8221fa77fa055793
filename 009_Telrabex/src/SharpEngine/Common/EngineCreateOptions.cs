using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// EngineCreateOptions class is used to specify create options for <see cref="SharpEngine"/>.
/// </summary>
public class EngineCreateOptions
{
    /// <summary>
    /// Gets or sets the name of the application. If null or empty then an assembly name is used from the currently running application.
    /// This value is also set to the DebugName property.
    /// </summary>
    public string? ApplicationName { get; set; }
    /// <summary>
    /// Gets or sets the version of the application that will be used when creating Vulkan instance. If null then the version is read from the currently running application.
    /// </summary>
    public Version? ApplicationVersion { get; set; }

    /// <summary>
    /// Gets or sets the boolean value that specifies whether the VK_LAYER_KHRONOS_validation validation layer is enabled for development builds.
    /// <para>
    /// From Vulkan documentation: A layer that performs many common error checks is provided. Common functionality is bundled into a layer known as VK_LAYER_KHRONOS_validation. Using this meta-layer is the preferred method for layer usage, as it will ensure proper layer ordering.
    /// </para>
    /// <para>
    /// Note that the validation is now also enabled on automatic builds (VALIDATION is defined when building).
    /// To disable this behavior set EnableStandardValidation to false.
    /// </para>
    /// </summary>
    public bool EnableStandardValidation { get; set; }


    /// <summary>
    /// Gets or sets a nullable value that specifies whether to add debug names to all new Vulkan resources.
    /// Naming Vulkan resources can be useful when debugging because the resource names can be seen in tools like RenderDoc.
    /// <para>
    /// The default value is null. In this case the naming is enabled for all builds except for RELEASE builds.
    /// To set this value to true or false the naming can be explicitly enabled or disabled for any build mode.
    /// </para>
    /// </summary>
    public bool? EnableNamingVulkanResources { get; set; }

    /// <summary>
    /// Gets or sets a boolean value indicating whether the robust buffer access is enabled.
    /// <para>
    /// From Vulkan specification: When set, vertex input attributes use the robustAccess rules.
    /// </para>
    /// <para>
    /// If true then the robustBufferAccess feature is requested when device is created.
    /// </para>
    /// <para>
    /// In DEBUG mode the robustBufferAccess will behave in the same way as in RELEASE mode. This means that there could be a crash with debug builds but things work in RELEASE mode.
    /// </para>
    /// <para>
    /// If there are errors that cause crashes with debug builds then these errors will usually also crash in VALIDATION build because undefined behavior is often caused by poorly written Vulkan code.
    /// </para>
    /// <para>
    /// VALIDATION builds are slower because GPU based validation is also executed.
    /// </para>
    /// </summary>
    public bool EnableRobustBufferAccess { get; set; }

    /// <summary>
    /// Gets or sets a boolean value indicating whether the memory priorities extension is enabled.
    /// </summary>
    public bool EnableMemoryPrioritiesFeature { get; set; } = true;


    /// <summary>
    /// Gets or sets a boolean value indicating whether the pageable device local memory extension is enabled.
    /// </summary>
    public bool EnablePageableDeviceLocalMemoryFeature { get; set; } = true;


    /// <summary>
    /// Gets or sets a boolean value indicating whether the custom border colors feature is enabled. Not all GPUs support border colors, so the feature can not be always enabled.
    /// </summary>
    public bool EnableCustomBorderColors { get; set; }


    /// <summary>
    /// Gets or sets a boolean value indicating whether the device must support isDeviceFaultSupported feature. The isDeviceFaultSupported feature is required for NVIDIA Aftermath DeviceFault diagnostics.
    /// </summary>
    public bool EnableIsDeviceFaultInfo { get; set; }


    /// <summary>
    /// Gets or sets a list of instance layer names that will be used when creating Vulkan Instance.
    /// </summary>
    public List<string>? AdditionalInstanceLayers { get; set; }

    /// <summary>
    /// Gets or sets an array of additional validation features that will be enabled when creating Vulkan Instance.
    /// </summary>
    public ValidationFeatureEnableEXT[]? AdditionalValidationFeatures { get; set; }


    /// <summary>
    /// Gets or sets a custom vulkan loader library (loader file name or full path) used instead of the default vulkan-1.dll (or libvulkan.so.1.dylib) library.
    /// </summary>
    public string? CustomVulkanLoaderLibrary { get; set; }
    
    /// <summary>
    /// Gets or sets the Vulkan API version. If none is specified then version is automatically determined for the current OS and architecture.
    /// </summary>
    public Version? VulkanApiVersion { get; set; }
        
    /// <summary>
    /// A list of instance extension names that are required to be supported.
    /// </summary>
    public List<string>? DesiredInstanceExtensionNames { get; set; }

    /// <summary>
    /// A list of instance extension names that are required to be supported.
    /// If no value is set then Engine will automatically add all required extensions for the platform.
    /// </summary>
    public List<string>? RequiredInstanceExtensionNames { get; set; }

    /// <summary>
    /// A list of device extension names that are required to be supported.
    /// </summary>
    public List<string>? DesiredDeviceExtensionNames { get; set; }
    
    /// <summary>
    /// A list of device extension names that are required to be supported.
    /// If no value is set then Engine will automatically add "VK_KHR_swapchain" extension.
    /// </summary>
    public List<string>? RequiredDeviceExtensionNames { get; set; }

    /// <summary>
    /// Function that can be used to setup Vulkan <see cref="PhysicalDeviceFeatures"/> that requested when creating the device.
    /// https://docs.vulkan.org/refpages/latest/refpages/source/VkPhysicalDeviceFeatures.html
    /// <para>
    /// Example:
    /// <code>
    /// engineCreateOptions.SetupRequestedDeviceFeatures = (physicalDeviceDetails, defaultDeviceFeatures) =>
    /// {
    ///     defaultDeviceFeatures.SampleRateShading = false;
    ///     return defaultDeviceFeatures;
    /// };
    /// </code>
    /// </para>
    /// </summary>
    public Func<PhysicalDeviceDetails, PhysicalDeviceFeatures, PhysicalDeviceFeatures>? SetupRequestedDeviceFeatures;


    /// <summary>
    /// Gets or sets a boolean value indicating whether vulkan surface support is enabled (the default value is true). For interop rendering with DirectX no window surface is needed and we can set this property to false.
    /// </summary>
    public bool EnableSurfaceSupport { get; set; }

    /// <summary>
    /// Gets or sets a preferred number of images in a swapchain (if the surface allows it). If 0 (default), then there is no preferred value.
    /// </summary>
    public int PreferredSwapChainImagesCount { get; set; }

    /// <summary>
    /// Gets or sets a preferred number of frames that are processed in parallel (like updates and rendering).
    /// </summary>
    public int PreferredInFlightFramesCount { get; set; }


    /// <summary>
    /// Gets or sets the boolean value that specifies whether a vulkan debug device is created that support printf in GLSL shader.
    /// This is possible because the used shader compiler produces SPIR-V that contains the debug printf instructions.
    /// </summary>
    public bool EnableShaderDebugPrintf { get; set; }



    /// <summary>
    /// Gets or sets the boolean value that specifies whether to use DeviceLocalHostVisible memory type for uniform buffers.
    /// <para>
    /// The DeviceLocalHostVisible memory is supported on 100 % for the GPUs which support the VK_EXT_memory_priority extension (supported on GPUs since 2017).
    /// VK_EXT_memory_priority is enabled by SharpEngine by default.
    /// </para>
    /// <para>
    /// If the memory type is supported the engine will allocate large memory blocks that are used as data for uniform buffers and everything work like HostVisible memory.
    /// The AbMemoryLogger.MemoryBlocksDescriptionEnabled and saved MemoryLog.html will also show <c>DeviceLocalHostVisible</c> memory type with other memory kinds.
    /// </para>
    /// <para>
    /// If DeviceLocalHostVisible memory type is not supported (is not available or is not fast enough) then the engine detects that and reverts to DeviceLocal memory type and a staging buffer is used to copy uniform data to the GPU.
    /// </para>
    /// </summary>
    public bool UseDeviceLocalHostVisibleMemoryType { get; set; } = true;


    /// <summary>
    /// Gets or sets a value indicating whether to create a debug DirectX device when interop rendering is used.
    /// The debug DirectX device is slower but provides additional error and warning messages output to the Output view in Visual Studio.
    /// To enable a debug DirectX device the Graphics Tools Optional Feature must be installed on the system.
    /// See https://learn.microsoft.com/en-us/windows/uwp/gaming/use-the-directx-runtime-and-visual-studio-graphics-diagnostic-features for more information.
    /// </summary>
    public bool CreateDebugDirectXDevice { get; set; }

    /// <summary>
    /// Gets or sets a boolean value indicating whether the Camera instance will be created at Engine creation.
    /// This property is by default true.
    /// </summary>
    public bool EnsureCameraOnInitialize { get; set; } = true;

    /// <summary>
    /// Gets or sets a boolean value indicating whether to use 32-bit depth format. By default a 24-bit depth format is used because it is better for game development.
    /// </summary>
    public bool Use32BitDepthFormat { get; set; } = false;

    /// <summary>
    /// Gets or sets a boolean value indicating whether to enable background resource upload queue and staging buffers.
    /// The default value is true. In this way resource uploads to GPU will not block the rendering loop.
    /// </summary>
    public bool EnableBackgroundResourceUpload { get; set; } = true;


    /// <summary>
    /// Gets or sets a flag to specify the type of exportable semaphores to create. Exportable semaphores can be exported for sharing.
    /// </summary>
    public ExternalSemaphoreHandleTypeFlags SemaphoresExportableType { get; set; }
    

    /// <summary>
    /// Specifies the device selection type. The default value is <see cref="EngineCreateOptions.DeviceSelectionTypes.DefaultDevice"/> which will provide best device selection for most usage scenarios.
    /// </summary>
    public DeviceSelectionTypes DeviceSelectionType { get; set; }

    /// <summary>
    /// Gets or sets a Vulkan physical device id that is used for device selection. Set <see cref="DeviceSelectionType"/> to <see cref="DeviceSelectionTypes.CustomDeviceId"/> to enable this functionality.
    /// </summary>
    public uint CustomDeviceId
    {
        get;
        set
        {
            field = value;

            if (value != 0)
                DeviceSelectionType = DeviceSelectionTypes.CustomDeviceId;
        }
    }

    /// <summary>
    /// Gets or sets a function that is called and that can be used to provide custom device selection. Set <see cref="DeviceSelectionType"/> to <see cref="DeviceSelectionTypes.CustomDeviceSelectionFunc"/> to enable this functionality.
    /// </summary>
    public Func<PhysicalDeviceDetails[], Telrabex.Vulkan.SurfaceKHR, Telrabex.Vulkan.PhysicalDevice>? CustomDeviceSelectionFunc
    {
        get;
        set
        {
            field = value;

            if (value is not null)
                DeviceSelectionType = DeviceSelectionTypes.CustomDeviceSelectionFunc;
        }
    }


    /// <summary>
    /// Gets or sets a boolean value indicating whether the device must support fillModeNonSolid feature to
    /// support GraphicsTopology.LinesWithAdjacency.
    /// </summary>
    public bool EnableVulkanLineRasterization { get; set; } = false;

    /// <summary>
    /// Gets or sets a boolean value indicating whether the device must support LineRasterizationModeEXT.Bresenham (VK_EXT_line_rasterization extension) to
    /// support LineRasterizationMode.Bresenham.
    /// </summary>
    public bool EnableVulkanStippleLineRasterization { get; set; } = false;


    /// <summary>
    /// Initializes a new instance of <see cref="EngineCreateOptions"/> class.
    /// </summary>
    /// <param name="applicationName">Name of the application. If null or empty then an assembly name is used from the currently running application.
    /// This value is also set to the DebugName property.</param>
    /// <param name="applicationVersion">Version of the application that will be used when creating Vulkan instance. If null then the version is read from the currently running application.</param>
    /// <param name="enableStandardValidation">boolean value that specifies whether the VK_LAYER_KHRONOS_validation validation layer is enabled (Note that the validation is now also enabled on automatic builds - VALIDATION is defined when building).</param>
    public EngineCreateOptions(string? applicationName = null, Version? applicationVersion = null, bool enableStandardValidation = false)
    {
        if (string.IsNullOrEmpty(applicationName) || applicationVersion == null)
        {
            try
            {
                Assembly? currentAssembly = Assembly.GetEntryAssembly();
                if (currentAssembly != null)
                {
                    AssemblyName assemblyName = currentAssembly.GetName();

                    if (string.IsNullOrEmpty(applicationName))
                        applicationName = assemblyName.Name;

                    if (applicationVersion == null)
                    {
                        applicationVersion = assemblyName.Version;
                        if (applicationVersion == null)
                            applicationVersion = new Version(0, 0, 0);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        applicationName ??= "";
        applicationVersion ??= new Version(0, 0, 0); // if we could not read the version from assembly we simply use 0.0.0

        ApplicationName = applicationName;
        ApplicationVersion = applicationVersion;

        EnableStandardValidation = enableStandardValidation;

        VulkanApiVersion = null;

        EnableSurfaceSupport = true;

        AdditionalInstanceLayers = new List<string>();

        RequiredInstanceExtensionNames = new List<string>();
            

        RequiredDeviceExtensionNames = new List<string>();

        DesiredInstanceExtensionNames = new List<string>();
        DesiredDeviceExtensionNames = new List<string>();
    }

    /// <summary>
    /// All possible options how device is selected when device is created.
    /// Lower number have more priority when physical device is selected.
    /// Numbers from 4_000 to 4_999 and higher selects the type of physical device tha the vendor should use.
    /// </summary>
    public enum DeviceSelectionTypes
    {
        /// <summary>
        /// Let the engine decide which device will be used based on whether a surface is available and on different device capabilities.
        /// In this way dedicated gpus which support presenting will have higher priority.
        /// If there are multiple such GPUs available then one will be selected by device features.
        /// DefaultDevice is the default value.
        /// </summary>
        DefaultDevice = 0,

        /// <summary>
        /// Primary system device is selected on Windows by checking <see cref="System.Windows.SystemParameters.PrimarySurfaceWidth"/> and <see cref="System.Windows.SystemParameters.PrimarySurfaceHeight"/>.
        /// </summary>
        PrimarySystemDevice = 1,

        /// <summary>
        /// Use the primary physical device and if not available no any other physical device when a physical device can not be selected with Desired extensions 
        /// </summary>
        SecondarySystemDeviceWhenAvailable = 2,
            
        /// <summary>
        /// The engine selects the "best" physical device even if the current OS does not support a physical device. For example, on a machine with multiple GPUs, where one of those GPU is integrated into CPU (providing IGP), which will be usually included on PCs,
        /// then the OS usually selects the IGP as primary GPU (on a Surface Pro the IGP is the only GPU and this is also the primary device). But if we use SharpEngine with BestPhysicalDevice then we force Vulkan to use the dedicated GPU which is usually faster.
        /// When BestPhysicalDevice is used then the output is shown over the window if the system supports presenting over the dedicated GPU. On Windows 10 all supported Windows operating systems support this.
        /// </summary>
        BestPhysicalDevice = 3,

        /// <summary>
        /// Use device id (<see cref="CustomDeviceId"/>) to select a physical device. Use <see cref="SharpEngine.GetAvailableDevicesStrings"/> to display available physical GPU devices that are found.
        /// </summary>
        CustomDeviceId = 4,

        /// <summary>
        /// Use custom function (<see cref="CustomDeviceSelectionFunc"/>) to select a physical device.
        /// </summary>
        CustomDeviceSelectionFunc = 5,


        /// <summary>
        /// Prefer a dedicated GPU. If not available no other physical device is handled with lower priority
        /// </summary>
        PreferDedicatedGpu = 6,

        /// <summary>
        /// Prefer an integrated GPU that is integrated into the CPU. On PCs this type of GPU is always available (and is used by default) and DedicatedGpu is updated if such GPU is available.
        /// Such GPUs are also available on some laptops that have multiple GPUs.
        /// </summary>
        PreferIntegratedGpu = 7,

        /// <summary>
        /// Prefer a virtualized GPU that is not directly connected to the display
        /// </summary>
        PreferVirtualGpu = 8,

        /// <summary>
        /// Prefer a software CPU device
        /// </summary>
        PreferCpuDevice = 9,
        

        /// <summary>
        /// Prefers a dedicated NVIDIA GPU if it is available. If not available no other physical device is handled with lower priority
        /// </summary>
        PreferNVIDIADevice = 4_318,

        /// <summary>
        /// Prefers a dedicated Amd GPU if it is available. If not available no other physical device is handled with lower priority
        /// </summary>
        PreferAmdDevice = 4_098,

        /// <summary>
        /// Prefers a dedicated Intel GPU if it is available. If not available no other physical device is handled with lower priority
        /// </summary>
        PreferIntelDevice = 32_902,

        /// <summary>
        /// Prefers a dedicated Arm GPU if it is available. If not available no other physical device is handled with lower priority
        /// </summary>
        PreferArmDevice = 5_045,
    }
}
