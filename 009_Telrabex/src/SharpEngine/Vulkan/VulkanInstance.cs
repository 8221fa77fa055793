/*
 * Wraps a Vulkan instance handle together with the process-wide Vk loader object, the instance
 * extensions and debug callbacks it enabled, and the physical devices it can see. LoadVulkan fills
 * the shared static Vk once. CheckInstanceExtensionsSupportAndAddDebugUtilsIfSupported picks at
 * most one debug mechanism plus the requested extensions, and SetupDebugging installs a matching
 * callback that forwards Vulkan messages into Log. Physical devices are enumerated lazily, then
 * scored or filtered against minimum requirements and an optional surface, with SurfaceDetails
 * cached per device and surface pair. Devices register through weak references so Dispose can
 * dispose leftover devices before destroying the callbacks, the instance and, for the first
 * instance, the shared loader.
 */
using System.Diagnostics;
// ReSharper disable MemberCanBePrivate.Global

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

#pragma warning disable IDE1006

namespace Telrabex.SharpEngine.Vulkan;

using Vk = Telrabex.Vulkan.Vk;

/// <summary>
/// VulkanInstance represents a connection between the application and the Vulkan library. Several VulkanDevice objects can be created withing one VulkanInstance object.
/// </summary>
public partial class VulkanInstance : IDisposable
{
    /// <summary>
    /// Used as the source tag for this class's log messages.
    /// </summary>
    private static readonly string TypeName = typeof(VulkanInstance).FullName!;
    public const string EngineName = "Telrabex.SharpEngine";

    public static readonly Version MinRequiredVulkanApiVersion = new Version(1, 0, 0);
    public static readonly Version DefaultVulkanApiVersion = new Version(1, 3, 0);


    /// <summary>
    /// Dispose compares this with the instance being disposed; only that instance also disposes the
    /// static Vk loader and sets it to null, so the loader is gone for every other instance as
    /// well.
    /// </summary>
    public static VulkanInstance? FirstVulkanInstance { get; private set; }


    /// <summary>
    /// Vk exposed VulkanLoader
    /// </summary>
    public static Vk? Vk;

    /// <summary>
    /// Gets the VK_KHR_surface extension. Surface extension type.
    /// </summary>
    public static Vk? KhrSurfaceExt
    {
        // This and the other extension getters all return the same static Vk object, so extension
        // entry points are called through the loader itself and are null until LoadVulkan has run.
        get { return Vk; }
    }

    /// <summary>
    /// Gets the VK_EXT_debug_utils extension. Debug utils extension type.
    /// </summary>
    public static Vk? DebugUtilsExt { get { return Vk; } }

    /// <summary>
    /// Gets the VK_VK_KHR_win32_surface extension. Windows surface extension type.
    /// </summary>
    public static Vk? Win32SurfaceExt { get { return Vk; } }


    /// <summary>
    /// Gets the VK_EXT_debug_report extension. Debug report extension type.
    /// </summary>
    public static Vk? DebugReportExt { get { return Vk; } }

    /// <summary>
    /// Gets a value that indicates whether the VulkanInstance is Disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Gets the Vulkan API version that was requested
    /// </summary>
    public Version? ApiVersion { get; }

    /// <summary>
    /// Gets a value that returns if surface is supported.
    /// </summary>
    public bool IsVulkanSurfaceSupported { get; }

    /// <summary>
    /// Gets a value that is <c>true</c> if the VK_EXT_debug_utils instance extension is enabled.
    /// </summary>
    public bool IsDebugUtilsExtensionEnabled { get; }

    /// <summary>
    /// Gets a value that is <c>true</c> if the VK_EXT_debug_report instance extension is enabled.
    /// </summary>
    public bool IsDebugReportExtensionEnabled { get; }

    /// <summary>
    /// Gets a value that is <c>true</c> if the standard validation is enabled.
    /// </summary>
    public bool IsStandardValidationEnabled { get; }


    /// <summary>
    /// Gets a value that is <c>true</c> if additional debugging validation layers are enabled.
    /// </summary>
    public bool IsAdditionalValidationEnabled { get; }

    /// <summary>
    /// Set to Instance.Null by Dispose once the native instance is destroyed.
    /// </summary>
    public Instance Instance { get; private set; }

    public string[]? EnabledInstanceExtensionNames { get; private set; }

    public SupportedInstanceExtensions? EnabledInstanceExtensions { get; private set; }

    /// <summary>
    /// Built on first access and cached, so later reads return the same array without enumerating
    /// again, even when the first enumeration found nothing.
    /// </summary>
    public PhysicalDeviceDetails[] AllPhysicalDeviceDetails
    {
        get
        {
            if (_allPhysicalDeviceDetails is null)
            {
                PhysicalDevice[] allPhysicalDevices;

                try
                {
                    allPhysicalDevices = EnumeratePhysicalDevices();
                }
                catch (Exception ex)
                {
                    // The original exception is kept as the inner exception so the Vulkan failure
                    // stays visible to callers.
                    throw new SharpEngineException("Cannot enumerate physical devices: " + ex.Message, ex); // without VulkanDevice there is no GPU and we cannot render
                }

                // A null result and a zero-length result are treated the same and both cache an
                // empty array.
                if ((allPhysicalDevices != null) && (allPhysicalDevices.Length > 0))
                {
                    _allPhysicalDeviceDetails = new PhysicalDeviceDetails[allPhysicalDevices.Length];

                    for (var i = 0; i < allPhysicalDevices.Length; i++)
                        _allPhysicalDeviceDetails[i] = new PhysicalDeviceDetails(this, allPhysicalDevices[i]);
                }
                else
                {
                    _allPhysicalDeviceDetails = Array.Empty<PhysicalDeviceDetails>();

                    Log.Warn?.Write(TypeName, "No physical device found"); // without VulkanDevice there is no GPU and we cannot render
                }
            }

            return _allPhysicalDeviceDetails;
        }
    }

    /// <summary>
    /// Creates a new VulkanInstance object.
    /// </summary>
    /// <param name="createOptions">EngineCreateOptions</param>
    /// <returns>VulkanInstance</returns>
    public static VulkanInstance Create(EngineCreateOptions createOptions)
    {
        // Only forwards to the constructor; no instance is cached or reused here.
        return new VulkanInstance(createOptions);
    }

    /// <summary>
    /// The finalizer passes disposing false so registered devices, which are managed objects, are
    /// left alone, while the debug callbacks and the native instance are still destroyed.
    /// </summary>
    ~VulkanInstance()
    {
        Dispose(disposing: false);
    }


    //
    // Retrieving all supported extensions
    //
    private static ExtensionProperties[]? _allInstanceExtensions;
    /// <summary>
    /// Filled together with _allInstanceExtensions by GetAllInstanceExtensions and read through
    /// AllInstanceExtensionNames.
    /// </summary>
    private static string[]? _allInstanceExtensionNames;

    public static ExtensionProperties[] AllInstanceExtensions
    {
        get
        {
            // The null-forgiving return depends on GetAllInstanceExtensions having assigned the
            // field.
            GetAllInstanceExtensions();
            return _allInstanceExtensions!;
        }
    }

    public static string[] AllInstanceExtensionNames
    {
        get
        {
            GetAllInstanceExtensions();
            return _allInstanceExtensionNames!;
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static bool _isNativeInitialized;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static bool isTracingEnabled;

    [DebuggerHidden, DebuggerNonUserCode]
    internal static void InitializeNative()
    {
        // Activation runs once per process; every later call returns here immediately.
        if (_isNativeInitialized)
            return;

        LicenseManager.Instance.Activate();

        _isNativeInitialized = true;
    }

    /// <summary>
    /// A weak reference keeps the registry from holding a device alive; the lock on this orders
    /// registration against UnregisterDevice.
    /// </summary>
    internal void RegisterDevice(VulkanDevice vulkanDevice)
    {
        lock (this)
        {
            _vulkanDevices.Add(new WeakReference<VulkanDevice>(vulkanDevice));
        }
    }

    /// <summary>
    /// Walks the list from the end so RemoveAt never shifts an entry that has not been visited yet.
    /// Besides removing every entry for the given device, it also drops entries whose device has
    /// already been garbage collected.
    /// </summary>
    internal void UnregisterDevice(VulkanDevice vulkanDevice)
    {
        lock (this)
        {
            for (int i = _vulkanDevices.Count - 1; i >= 0; i--)
            {
                if (_vulkanDevices[i].TryGetTarget(out var vulkanDeviceFromList))
                {
                    if (vulkanDeviceFromList == vulkanDevice)
                        _vulkanDevices.RemoveAt(i);
                }
                else
                {
                    _vulkanDevices.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when a loader already exists, so loaderDllName only has an effect on the first
    /// call.
    /// </summary>
    internal static void LoadVulkan(string? loaderDllName = null)
    {
        if (Vk != null) return;

        Vk = VulkanLoader.Initialize(loaderDllName);

        // Vk stays assigned even when it is not initialized, so later LoadVulkan calls return
        // early instead of retrying; the failure is only logged.
        if (!Vk.IsInitialized)
            Log.Fatal?.Write(TypeName, "Cannot create Vulkan API (Vk object)");
    }


    //
    // DEBUG
    // ---------------------------------------
    //
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate uint DebugUtilsMessageCallback(DebugUtilsMessageSeverityFlagsEXT messageSeverity, DebugUtilsMessageTypeFlagsEXT messageTypes,
                                                           DebugUtilsMessengerCallbackDataEXT* callbackData, void* userData);

    /// <summary>
    /// Native debug utils callback: maps the severity to a LogLevels value, skips all work if that
    /// level is disabled, and by default drops messages that mention the debug utils extension
    /// name. It returns 0 (VK_FALSE) because the Vulkan specification reserves a true result for
    /// aborting the call that triggered the message.
    /// </summary>
    private unsafe uint DebugMessengerCallbackFunc(DebugUtilsMessageSeverityFlagsEXT messageSeverity, DebugUtilsMessageTypeFlagsEXT messageTypes, DebugUtilsMessengerCallbackDataEXT* callbackData, void* userData)
    {
        var vkLogLevel = GetLogLevelFromVkSeverity(messageSeverity);
        if (Log.IsLogLevelEnabled(vkLogLevel))
        {
            var msg = UnmanagedMemoryPool.PtrToUtf8String(callbackData->PMessage, 4096);

            if (msg is not null)
            {
                if (Log.IsLoggingVulkanExtensionNames || msg.IndexOf(KnownVkStrings.VK_EXT_DEBUG_UTILS_EXTENSION_NAME, StringComparison.Ordinal) == -1)
                {
                    // The type flags are compared for equality, so a message carrying several type
                    // bits is logged as General.
                    var logType = messageTypes == DebugUtilsMessageTypeFlagsEXT.Validation
                                  ? "Validation"
                                  : messageTypes == DebugUtilsMessageTypeFlagsEXT.Performance
                                      ? "Performance"
                                      : "General";

                    // Store last Vulkan validation error that can be reported as an innerException
                    if ((int)vkLogLevel >= (int)LogLevels.Error)
                        Log.LastVulkanValidationMessage = msg;

                    // The error threshold is compared on the integer values, so any level ordered
                    // at or above Error is remembered as the last validation message.
                    Log.WriteLog(vkLogLevel, logType, 0, msg);
                }
            }
        }

        return 0; // Must return false
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate Bool32 DebugReportMessageCallback(DebugReportFlagsEXT flags, DebugReportObjectTypeEXT objectType, ulong  objectHandle,
                                                              nint    location,       int                    messageCode,
                                                              byte*     pLayerPrefix,   byte*                  pMessage,  void* userData);

    /// <summary>
    /// Callback for the older debug report extension; it filters on the level from the flags and on
    /// the extension name like the debug utils callback. It then prefixes object and layer
    /// information, for example objectType Image with handle 26 and layer prefix "L" gives "L:
    /// [Image, 1A] text".
    /// </summary>
    private unsafe Bool32 DebugReportCallbackFunc(DebugReportFlagsEXT flags, DebugReportObjectTypeEXT objectType, ulong objectHandle, nint location, int messageCode, byte* layerPrefix, byte* msg, void* userData)
    {
        var vkLogLevel = GetLogLevelFromDebugReportFlags(flags);
        if (Log.IsLogLevelEnabled(vkLogLevel))
        {
            var outMessage = UnmanagedMemoryPool.PtrToUtf8String(msg, 4096);

            if (outMessage is not null)
            {
                if (Log.IsLoggingVulkanExtensionNames || outMessage.IndexOf(KnownVkStrings.VK_EXT_DEBUG_REPORT_EXTENSION_NAME, StringComparison.Ordinal) == -1)
                {
                    // An object type of 0 together with a handle of 0 means no object was
                    // reported, so no bracket prefix is added.
                    if ((objectHandle != 0) || (objectType != 0)) // 0 = Unknown
                        outMessage = $"[{objectType}, {objectHandle:X}] {outMessage}";

                    if (layerPrefix is not null)
                        outMessage = $"{UnmanagedMemoryPool.PtrToUtf8String(layerPrefix, 4096)}: {outMessage}";

                    // The PerformanceWarning bit selects Performance even when other bits are set
                    // too.
                    var logType = (flags & DebugReportFlagsEXT.PerformanceWarning) != 0 ? "Performance" : "General";

                    Log.WriteLog(vkLogLevel, logType, 0, outMessage);
                }
            }
        }

        return false; // Must return false
    }

    /// <summary>
    /// Lower log levels enable more severities, relying on LogLevels ordering Trace below Info
    /// below Warn below Error; for example Warn yields Warning | Error, and Trace yields all four
    /// flags.
    /// </summary>
    private static DebugUtilsMessageSeverityFlagsEXT GetVkSeverityFromLogLevel(LogLevels logLevel)
    {
        DebugUtilsMessageSeverityFlagsEXT vkMessageSeverityFlags = DebugUtilsMessageSeverityFlagsEXT.None;

        if (logLevel <= LogLevels.Trace)
            vkMessageSeverityFlags |= DebugUtilsMessageSeverityFlagsEXT.Verbose;

        if (logLevel <= LogLevels.Info)
            vkMessageSeverityFlags |= DebugUtilsMessageSeverityFlagsEXT.Info;

        if (logLevel <= LogLevels.Warn)
            vkMessageSeverityFlags |= DebugUtilsMessageSeverityFlagsEXT.Warning;

        if (logLevel <= LogLevels.Error)
            vkMessageSeverityFlags |= DebugUtilsMessageSeverityFlagsEXT.Error;

        return vkMessageSeverityFlags;
    }


    /// <summary>
    /// Compares the flag value by magnitude, so the highest set severity bit decides; the standard
    /// values ascend Verbose 0x1, Info 0x10, Warning 0x100, Error 0x1000. For example Warning |
    /// Info is 0x110, which is at least Warning and maps to Warn. A value of 0 satisfies the
    /// Verbose test and maps to Trace.
    /// </summary>
    private static LogLevels GetLogLevelFromVkSeverity(DebugUtilsMessageSeverityFlagsEXT messageSeverityFlags)
    {
        LogLevels logLevel;

        if (messageSeverityFlags >= DebugUtilsMessageSeverityFlagsEXT.Error)
            logLevel = LogLevels.Error;
        else if (messageSeverityFlags >= DebugUtilsMessageSeverityFlagsEXT.Warning)
            logLevel = LogLevels.Warn;
        else if (messageSeverityFlags >= DebugUtilsMessageSeverityFlagsEXT.Info)
            logLevel = LogLevels.Info;
        else if (messageSeverityFlags <= DebugUtilsMessageSeverityFlagsEXT.Verbose)
            logLevel = LogLevels.Trace;
        else
            logLevel = LogLevels.None;

        return logLevel;
    }

    /// <summary>
    /// Bits are tested in priority order, so a combination such as Error | Debug maps to Error;
    /// PerformanceWarning maps to Warn like Warning, and no known bit gives None.
    /// </summary>
    private static LogLevels GetLogLevelFromDebugReportFlags(DebugReportFlagsEXT debugReportFlags)
    {
        LogLevels logLevel;

        if ((debugReportFlags & DebugReportFlagsEXT.Error) != 0)
            logLevel = LogLevels.Error;
        else if ((debugReportFlags & DebugReportFlagsEXT.Warning) != 0)
            logLevel = LogLevels.Warn;
        else if ((debugReportFlags & DebugReportFlagsEXT.PerformanceWarning) != 0)
            logLevel = LogLevels.Warn;
        else if ((debugReportFlags & DebugReportFlagsEXT.Information) != 0)
            logLevel = LogLevels.Info;
        else if ((debugReportFlags & DebugReportFlagsEXT.Debug) != 0)
            logLevel = LogLevels.Trace;
        else
            logLevel = LogLevels.None;

        return logLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private unsafe void SetupDebugging(bool isDebugUtilExtensionEnabled, bool debugReportExtensionEnabled)
    {
        // ---------------
        // New Style debug
        // ---------------
        if (isDebugUtilExtensionEnabled)
        {
            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code holds the function pointer derived from it.
            _debugMessengerCallback = DebugMessengerCallbackFunc;

            // All severities and message types are requested; filtering happens later inside the
            // callback through Log.IsLogLevelEnabled.
            var debugUtilInfo = new DebugUtilsMessengerCreateInfoEXT
                                {
                                    SType = StructureType.DebugUtilsMessengerCreateInfoExt,
                                    MessageSeverity = DebugUtilsMessageSeverityFlagsEXT.Verbose
                                                      | DebugUtilsMessageSeverityFlagsEXT.Info
                                                      | DebugUtilsMessageSeverityFlagsEXT.Warning
                                                      | DebugUtilsMessageSeverityFlagsEXT.Error,
                                    MessageType = DebugUtilsMessageTypeFlagsEXT.General
                                                  | DebugUtilsMessageTypeFlagsEXT.Validation
                                                  | DebugUtilsMessageTypeFlagsEXT.Performance,
                                    PfnUserCallback = Marshal.GetFunctionPointerForDelegate(_debugMessengerCallback)
                                };

            // Pinning the field lets the native call write the messenger handle directly into
            // _debugMessenger, which Dispose later checks for a nonzero handle.
            fixed (DebugUtilsMessengerEXT* debugMessengerPointer = &_debugMessenger)
            {
                if (DebugUtilsExt!.CreateDebugUtilsMessenger(Instance, &debugUtilInfo, null, debugMessengerPointer) != Result.Success)
                    Log.Error?.Write("Cannot create debug utils debug messenger callback");
            }

            // Returning here means the debug report callback is never installed when debug utils
            // is enabled, so each message is reported only once.
            return;
        }

        // -------------------
        // Deprecated Style...
        // -------------------
        if (debugReportExtensionEnabled)
        {
            // Kept in a field for the same lifetime reason as _debugMessengerCallback.
            _debugReportCallback = DebugReportCallbackFunc;

            var debugReportInfo = new DebugReportCallbackCreateInfoEXT
                                  {
                                      SType = StructureType.DebugReportCallbackCreateInfoExt,
                                      Flags = DebugReportFlagsEXT.Information | DebugReportFlagsEXT.Warning | DebugReportFlagsEXT.Error | DebugReportFlagsEXT.Debug,
                                      PfnCallback = Marshal.GetFunctionPointerForDelegate(_debugReportCallback)
                                  };

            fixed (DebugReportCallbackEXT* debugCallbackPointer = &_debugReportCallbackExt)
            {
                // A failure is only logged; the handle then stays 0 and Dispose skips destroying
                // it.
                if (DebugReportExt!.CreateDebugReportCallback(Instance, &debugReportInfo, null, debugCallbackPointer) != Result.Success)
                    Log.Error?.Write("Cannot create debug utils debug messenger callback");
            }
        }
    }


    //
    // Get supported extensions
    //
    public static List<string> GetRequiredInstanceExtensionNames(bool isSurfaceSupportRequired)
    {
        // With surface support this returns the surface provider's default extension list;
        // otherwise it returns a new empty list.
        List<string> names;

        if (isSurfaceSupportRequired)
        {
            names = VulkanSurfaceProvider.GetDefaultSurfaceInstanceExtensionNames();
        }
        else
        {
            names = new List<string>();
        }

        return names;
    }

    /// <summary>
    /// Starts with at most one debug mechanism, preferring the EXT debug utils name, then the KHR
    /// name, then debug report but only when debug marker is also supported, and adds both of
    /// those. It then appends each requested extension not already present. With supported =
    /// {debug_report, surface} and requested = {surface}, the result is just {surface}, because
    /// debug marker is missing. A null supported list returns null.
    /// </summary>
    private static string[]? CheckInstanceExtensionsSupportAndAddDebugUtilsIfSupported(string[]? supportedExtensions, List<string>? requestedEntensions)
    {
        if (supportedExtensions is null)
            return null;

        var extensionsEnabled = new List<string>();

        if (Array.IndexOf(supportedExtensions, KnownVkStrings.VK_EXT_DEBUG_UTILS_EXTENSION_NAME) != -1)
            extensionsEnabled.Add(KnownVkStrings.VK_EXT_DEBUG_UTILS_EXTENSION_NAME);
        else if (Array.IndexOf(supportedExtensions, KnownVkStrings.VK_KHR_DEBUG_UTILS_EXTENSION_NAME) != -1)
            extensionsEnabled.Add(KnownVkStrings.VK_KHR_DEBUG_UTILS_EXTENSION_NAME);
        else if ((Array.IndexOf(supportedExtensions, KnownVkStrings.VK_EXT_DEBUG_REPORT_EXTENSION_NAME) != -1) &&
                 (Array.IndexOf(supportedExtensions, KnownVkStrings.VK_EXT_DEBUG_MARKER_EXTENSION_NAME) != -1))
        {
            extensionsEnabled.Add(KnownVkStrings.VK_EXT_DEBUG_REPORT_EXTENSION_NAME);
            extensionsEnabled.Add(KnownVkStrings.VK_EXT_DEBUG_MARKER_EXTENSION_NAME);
        }

        if (requestedEntensions is not null)
        {
            foreach (var extension in requestedEntensions)
            {
                if (extensionsEnabled.Contains(extension))
                    continue;

                // Requested extensions must be supported or creation fails here; the debug
                // extensions above never throw because they are added only when present.
                if (!(supportedExtensions.Contains(extension)))
                    throw new SharpEngineException($"The requested instance extension {extension} is not supported.");

                extensionsEnabled.Add(extension);
            }
        }

        return extensionsEnabled.ToArray();
    }



    //
    // PICK OPTIMAL PHYSICAL DEVICE
    //

    /// <summary>
    /// GetBestPhysicalDevice is called when Telrabex.SharpEngine selects the current physical device. <br />
    /// The current physical device is needed to create logical device and has several important use aceas inside of Telrabex.SharpEngine library.
    /// </summary>
    /// <param name="surface">A surface that is supported by the current Telrabex.SharpEngine.Common.EngineCreateOptions.VulkanSurfaceProvider</param>
    /// <returns>PhysicalDevice (struct)</returns>
    public PhysicalDevice GetBestPhysicalDevice(SurfaceKHR surface)
    {
        // Returns PhysicalDevice.Null when there are no devices, and also when no device passes
        // the minimum requirements.
        var allPhysicalDeviceDetals = AllPhysicalDeviceDetails;
        if (allPhysicalDeviceDetals.Length == 0)
            return PhysicalDevice.Null;


        return GetBestPhysicalDevice(allPhysicalDeviceDetals, surface)?.PhysicalDevice ?? PhysicalDevice.Null;
    }

    /// <summary>
    /// Because highscore starts at 0 and the comparison is strict, a device that scores 0,
    /// including every device failing the minimum requirements, is never chosen, and on a tie the
    /// earlier device wins.
    /// </summary>
    public PhysicalDeviceDetails? GetBestPhysicalDevice(PhysicalDeviceDetails[] allPhysicalDeviceDetails, SurfaceKHR surface)
    {
        PhysicalDeviceDetails? bestPhysicalDevice = null;
        int highscore = 0;

        // Score each GPU and choose the one with the highest score
        foreach (var physicalDeviceDetails in allPhysicalDeviceDetails)
        {
            // Without a surface no SurfaceDetails is created and null is passed to the score; with
            // a surface a cached entry is created for each device checked.
            var surfaceDetails = surface.IsNotNull()
                                     ? GetOrCreateSurfaceDetails(physicalDeviceDetails.PhysicalDevice, surface)
                                     : null;

            int currentScore = GetDeviceScore(physicalDeviceDetails, surfaceDetails);

            if (currentScore > highscore)
            {
                bestPhysicalDevice = physicalDeviceDetails;
                highscore        = currentScore;
            }
        }

        return bestPhysicalDevice;
    }

    public PhysicalDevice GetFirstSupportedPhysicalDevice(SurfaceKHR surface)
    {
        var allPhysicalDeviceDetals = AllPhysicalDeviceDetails;
        if (allPhysicalDeviceDetals.Length == 0)
            return PhysicalDevice.Null;


        return GetFirstSupportedPhysicalDevice(allPhysicalDeviceDetals, surface)?.PhysicalDevice ?? PhysicalDevice.Null;
    }

    /// <summary>
    /// GetFirstSupportedPhysicalDevice can be called to take the first supported physical device (can be used in case of hardware issues with other returned physical devices)
    /// </summary>
    /// <param name="surface">A surface that is supported by the current Telrabex.SharpEngine.Common.EngineCreateOptions.VulkanSurfaceProvider</param>
    /// <returns>PhysicalDevice (struct)</returns>
    public PhysicalDeviceDetails? GetFirstSupportedPhysicalDevice(PhysicalDeviceDetails[] allPhysicalDeviceDetails, SurfaceKHR surface)
    {
        PhysicalDeviceDetails? discreteGpuPhysicalDevice = null;
        PhysicalDeviceDetails? nonGpuPhysicalDevice = null;

        // First check all discrete and integrated GPU physical devices - they can work the best
        // If there are no GPUs, than use the first other supported device

        foreach (var physicalDeviceDetails in allPhysicalDeviceDetails)
        {
            var surfaceDetails = surface.IsNotNull() ? GetOrCreateSurfaceDetails(physicalDeviceDetails.PhysicalDevice, surface) : null;

            if (VulkanDevice.CheckDeviceMinimumRequirements(physicalDeviceDetails, surfaceDetails, CreateOptions.EnableSurfaceSupport))
            {
                if (physicalDeviceDetails.DeviceProperties.DeviceType is PhysicalDeviceType.DiscreteGpu or PhysicalDeviceType.IntegratedGpu)
                {
                    discreteGpuPhysicalDevice = physicalDeviceDetails;
                    break;
                }

                nonGpuPhysicalDevice ??= physicalDeviceDetails;
            }
        }

        if ((discreteGpuPhysicalDevice is null) && (nonGpuPhysicalDevice != null))
        {
            discreteGpuPhysicalDevice = nonGpuPhysicalDevice;
            Log.Warn?.Write($"No suitable physical device found (of required device type). Using CPU device with type {nonGpuPhysicalDevice.DeviceProperties.DeviceType}");
        }

        return discreteGpuPhysicalDevice;
    }


    /// <summary>
    /// GetOrCreateSurfaceDetails returns a SurfaceDetails class for the specified physicalDevice and surface.<br />
    /// If a SurfaceDetails for the same physical device and surface already exists, it is returned; if not a new one is created.
    /// </summary>
    /// <param name="physicalDevice">VkPhysicalDevice (struct)</param>
    /// <param name="surface">VkSurfaceKHR (struct)</param>
    /// <returns>SurfaceDetails</returns>
    public SurfaceDetails GetOrCreateSurfaceDetails(PhysicalDevice physicalDevice, SurfaceKHR surface)
    {
        // Check if there is already SurfaceDetails for the same physical device and surface
        for (var i = 0; i < _surfaceDetailsList.Count; i++)
        {
            if (_surfaceDetailsList[i].PhysicalDevice.Handle != physicalDevice.Handle)
                continue;

            if (_surfaceDetailsList[i].Surface.Handle != surface.Handle)
                continue;

            return _surfaceDetailsList[i];
        }

        // There is no existing SurfaceDetails with the same parameters - create a new one
        var surfaceDetails = new SurfaceDetails(physicalDevice, surface);
        _surfaceDetailsList.Add(surfaceDetails);

        return surfaceDetails;
    }

    /// <summary>
    /// Unsupported devices score 0. A discrete GPU gets 100000 and an integrated GPU 80000, plus
    /// MaxImageDimension2D for every type. For example a discrete GPU with 16384 scores 116384, an
    /// integrated GPU with 16384 scores 96384, and a CPU device with 4096 scores 4096. So a
    /// discrete GPU outranks an integrated one unless the integrated limit is more than 20000
    /// larger.
    /// </summary>
    protected virtual int GetDeviceScore(PhysicalDeviceDetails physicalDeviceDetails, SurfaceDetails? surfaceDetails)
    {
        bool requiredFeaturesSupported = VulkanDevice.CheckDeviceMinimumRequirements(physicalDeviceDetails, surfaceDetails, CreateOptions.EnableSurfaceSupport);

        if (!requiredFeaturesSupported)
            return 0;

        int score = 0;

        if (physicalDeviceDetails.DeviceProperties.DeviceType == PhysicalDeviceType.DiscreteGpu)
            score += 100000;
        else if (physicalDeviceDetails.DeviceProperties.DeviceType == PhysicalDeviceType.IntegratedGpu)
            score += 80000;

        // Maximum possible size of textures affects graphics quality
        score += (int)physicalDeviceDetails.DeviceProperties.Limits.MaxImageDimension2D;

        return score;
    }


    //
    // IDisposable
    //
    public void Dispose()
    {
        // SuppressFinalize follows the full dispose so the finalizer does not run the native
        // cleanup a second time.
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the unmanaged resources used by the VulkanInstance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected unsafe void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        try
        {
            if (disposing)
            {
                // Only devices still alive and neither disposed nor being disposed are disposed
                // here; the count in the warning includes dead weak references.
                var disposableList = _vulkanDevices;
                if (disposableList.Count > 0)
                {
                    Log.Warn?.Write(TypeName,
                                    $"Disposing VulkanInstance but there are still {disposableList.Count} undisposed VulkanDevice instance(s).");

                    for (int i = disposableList.Count - 1; i >= 0; i--)
                    {
                        if (disposableList[i].TryGetTarget(out var vulkanDevice))
                        {
                            if (!vulkanDevice.IsDisposed && !vulkanDevice.IsDisposing)
                                vulkanDevice.Dispose();
                        }
                    }
                }
            }

            // Disable callbacks
            if (_debugMessenger.Handle != 0)
            {
                DebugUtilsExt!.DestroyDebugUtilsMessenger(Instance, _debugMessenger, null);

                _debugMessenger = default;
            }

            // The delegate is released only after the messenger is destroyed, so native code never
            // calls into a collected delegate.
            _debugMessengerCallback = null;

            if (_debugReportCallbackExt.Handle != 0)
            {
                DebugReportExt!.DestroyDebugReportCallback(Instance, _debugReportCallbackExt, null);
                _debugReportCallbackExt = default;
            }

            _debugReportCallback = null;


            // Vk is used without a null check here; it must still be loaded when the instance is
            // disposed.
            if (Instance.Handle != IntPtr.Zero)
            {
                Vk.DestroyInstance(Instance, pAllocator: null);
                Instance = Instance.Null;
            }

            // Only the first instance disposes and clears the static loader.
            if (ReferenceEquals(FirstVulkanInstance, this))
            {
                FirstVulkanInstance = null;

                Vk.Dispose();
                Vk = null;
            }

            // Set only when every step above has completed without throwing.
            IsDisposed = true;
        }
        catch
        {
            // ignored
        }
    }



    #region Private fields
    /// <summary>
    /// CreateOptions.EnableSurfaceSupport is passed to VulkanDevice.CheckDeviceMinimumRequirements
    /// by both device selection paths.
    /// </summary>
    public readonly EngineCreateOptions CreateOptions;

    private PhysicalDeviceDetails[]? _allPhysicalDeviceDetails;
    /// <summary>
    /// Cache filled by GetOrCreateSurfaceDetails, one entry per physical device and surface handle
    /// pair.
    /// </summary>
    private List<SurfaceDetails> _surfaceDetailsList = new List<SurfaceDetails>();
    /// <summary>
    /// Filled by RegisterDevice, pruned by UnregisterDevice and walked by Dispose to dispose
    /// leftover devices.
    /// </summary>
    private List<WeakReference<VulkanDevice>> _vulkanDevices = new List<WeakReference<VulkanDevice>>();

    /// <summary>
    /// These delegate fields keep the callbacks reachable while the native messenger or report
    /// callback exists; Dispose nulls them after destroying the native objects.
    /// </summary>
    private DebugUtilsMessageCallback? _debugMessengerCallback;
    private DebugUtilsMessengerEXT _debugMessenger;

    private DebugReportMessageCallback? _debugReportCallback;
    private DebugReportCallbackEXT _debugReportCallbackExt;

    #endregion
}
