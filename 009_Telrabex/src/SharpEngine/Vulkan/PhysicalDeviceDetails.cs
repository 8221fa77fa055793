/*
 * Wraps one Vulkan physical device and lazily queries and caches what the engine reads from it:
 * core properties and limits, driver text, extension names, feature support, memory types and
 * per-format properties. Each property getter checks its own backing field or load flag and calls
 * a loader on first use, so the Vulkan queries run only when a value is read. LoadFeatureInfo
 * depends on the API version and the extension list, so it triggers both of those loads before it
 * builds its feature chain. FindMemoryTypeIndex and FindExactMemoryType read the cached memory
 * type array and loosen the requested flags step by step when no exact match exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class PhysicalDeviceDetails : IDisposable
{
    /// <summary>
    /// Full type name, used as the log source for the Vulkan result checks and error messages
    /// below.
    /// </summary>
    private static readonly string __TypeName = typeof(PhysicalDeviceDetails).FullName!;


    public readonly VulkanInstance VulkanInstance;
    public readonly PhysicalDevice PhysicalDevice;


    /// <summary>
    /// Cache for GetFormatProperties, created on its first call; one entry is added per distinct
    /// format and none are removed.
    /// </summary>
    private List<(Format Format, FormatProperties Properties)>? _supportedFormatProperties;
    private string? _deviceName;



    public PhysicalDeviceDetails(VulkanInstance vulkanInstance, PhysicalDevice physicalDevice)
    {
        // Only the device handle is checked here.
        if (physicalDevice.IsNull())
            throw new ArgumentNullException(nameof(physicalDevice));

        VulkanInstance = vulkanInstance;
        PhysicalDevice = physicalDevice;
    }
    
    
    public string DeviceName
    {
        get
        {
            // Filled once from DeviceProperties, which may itself run LoadDeviceProperties.
            if (_deviceName is null)
                _deviceName = DeviceProperties.GetDeviceName();

            return _deviceName;
        }
    }

    /// <summary>
    /// Decided by the operating system the process runs on, not by anything the device reports.
    /// </summary>
    public bool IsMobilePlatform => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    
    private PhysicalDeviceProperties _deviceProperties;

    public PhysicalDeviceProperties DeviceProperties
    {
        get
        {
            // DeviceID 0 serves as the not-loaded marker, so a device that reports an ID of 0 is
            // queried again on each read.
            if (_deviceProperties.DeviceID == 0)
                LoadDeviceProperties();
            
            return _deviceProperties;
        }
    }

    
    private Version? _apiVersion;
    private bool _isDeviceApiVersion_1_1;

    public Version DeviceApiVersion
    {
        get
        {
            // This getter and IsDeviceApiVersion_1_1 share the same lazy initialization, so
            // whichever runs first fills both fields.
            if (_apiVersion is null)
            {
                _apiVersion = DeviceProperties.GetApiVersion();
                // Compares against 1.1.0, so 1.1.x and any later version, such as 1.3.250, count
                // as 1.1 capable.
                _isDeviceApiVersion_1_1 = _apiVersion >= new Version(1, 1, 0);
            }

            return _apiVersion;
        }
    }


    public bool IsDeviceApiVersion_1_1
    {
        get
        {
            if (_apiVersion is null)
            {
                _apiVersion = DeviceProperties.GetApiVersion();
                _isDeviceApiVersion_1_1 = _apiVersion >= new Version(1, 1, 0);
            }

            return _isDeviceApiVersion_1_1;
        }
    }



    /// <summary>
    /// Managed copies of the fixed-size array fields in the device limits, so callers can index
    /// them without unsafe code.
    /// </summary>
    public class PhysicalDeviceLimitsArrays
    {
        public uint[] MaxComputeWorkGroupCount;
        public uint[] MaxComputeWorkGroupSize;
        public uint[] MaxViewportDimensions;

        public float[] ViewportBoundsRange;
        public float[] PointSizeRange;
        public float[] LineWidthRange;
    }

    private PhysicalDeviceLimitsArrays? _limits;

    public PhysicalDeviceLimitsArrays PhysicalDeviceLimitsEx
    {
        get
        {
            // _limits is set only by LoadDeviceProperties, so it also acts as the load marker for
            // this getter and the ones that follow.
            if (_limits is null)
                LoadDeviceProperties();

            return _limits;
        }
    }



    private ulong _deviceLUID;

    public bool IsDeviceLUIDValid
    {
        get
        {
            if (_limits is null)
                LoadDeviceProperties();

            // A LUID of zero is reported as not valid.
            return _deviceLUID != 0;
        }
    }

    public ulong DeviceLUID
    {
        get
        {
            if (_limits is null)
                LoadDeviceProperties();

            return _deviceLUID;
        }
    }


    private byte[]? _deviceUUID;

    public bool IsDeviceUUIDValid
    {
        get
        {
            if (_limits is null)
                LoadDeviceProperties();

            return _deviceUUID != null;
        }
    }

    public byte[]? DeviceUUID
    {
        get
        {
            if (_limits is null)
                LoadDeviceProperties();

            return _deviceUUID;
        }
    }


    public int MaxImageDimension
    {
        get
        {
            if (_limits is null)
                LoadDeviceProperties();

            // Reports the largest 2D image dimension from the cached limits.
            return (int)_deviceProperties.Limits.MaxImageDimension2D;
        }
    }


    private string _driverInfo;

    public string DriverInfo
    {
        get
        {
            if (_driverInfo is null)
                LoadDeviceProperties();

            // Returns an empty string if the load left the text unset.
            return _driverInfo ?? "";
        }
    }

    // Reads vkGetPhysicalDeviceProperties and the arrays of its limits.
    // The device LUID and UUID come only from VkPhysicalDeviceIDProperties (vkGetPhysicalDeviceProperties2), which the binding does not load: they stay unset.
    private unsafe void LoadDeviceProperties()
    {
        PhysicalDeviceProperties deviceProperties;
        // The result goes into a stack local and is then copied to the field, because the address
        // of a field of this class cannot be taken without pinning.
        VulkanInstance.Vk!.GetPhysicalDeviceProperties(PhysicalDevice, &deviceProperties);

        _deviceProperties = deviceProperties;

        // A local copy is needed because ToArray takes the addresses of its fixed buffers; the
        // counts 3 and 2 match the element counts of these limit arrays in the Vulkan structure.
        var limits = deviceProperties.Limits;

        _limits = new PhysicalDeviceLimitsArrays
        {
            MaxComputeWorkGroupCount = ToArray(&limits.MaxComputeWorkGroupCount.FixedElementField, 3),
            MaxComputeWorkGroupSize = ToArray(&limits.MaxComputeWorkGroupSize.FixedElementField, 3),
            MaxViewportDimensions = ToArray(&limits.MaxViewportDimensions.FixedElementField, 2),
            ViewportBoundsRange = ToArray(&limits.ViewportBoundsRange.FixedElementField, 2),
            PointSizeRange = ToArray(&limits.PointSizeRange.FixedElementField, 2),
            LineWidthRange = ToArray(&limits.LineWidthRange.FixedElementField, 2)
        };

        uint driverVersion = deviceProperties.DriverVersion;
        // The driver version is split with the standard Vulkan version layout of 10 bits major, 10
        // bits minor and 12 bits patch; for example 0x00401005 gives 1.1.5.
        _driverInfo = $"Driver version: {driverVersion >> 22}.{(driverVersion >> 12) & 0x3FF}.{driverVersion & 0xFFF} (0x{driverVersion:X}); VendorID: 0x{deviceProperties.VendorID:X}; DeviceID: 0x{deviceProperties.DeviceID:X}; {deviceProperties.DeviceType}";
    }

    /// <summary>
    /// Copies count elements from the pointer into a new managed array; the caller must keep count
    /// within the source buffer, because nothing here checks it.
    /// </summary>
    private static unsafe T[] ToArray<T>(T* values, int count) where T : unmanaged
    {
        var array = new T[count];
        for (int i = 0; i < count; i++)
            array[i] = values[i];

        return array;
    }

    public SampleCountFlags GetMaxSupportedMultiSamplingCount(int preferredMultiSampleCount)
    {
        var deviceProperties = DeviceProperties;

        // Takes the larger of the color and depth sample masks as integers, not their union; for
        // example color 1|2|4|8 (15) and depth 1|2|4 (7) give 15.
        var maxPossible = (SampleCountFlags)Math.Max((int)deviceProperties.Limits.FramebufferColorSampleCounts, (int)deviceProperties.Limits.FramebufferDepthSampleCounts);

        // Checks from 64 down and returns the first count that is not above the preference and is
        // present in the mask; with mask 15 and a preference of 16, the 16 test fails and
        // SampleCount8 is returned. Any preference below 2 gives SampleCount1.
        if (preferredMultiSampleCount >= 64 && maxPossible.HasFlags(SampleCountFlags.SampleCount64))
            return SampleCountFlags.SampleCount64;

        if (preferredMultiSampleCount >= 32 && maxPossible.HasFlags(SampleCountFlags.SampleCount32))
            return SampleCountFlags.SampleCount32;

        if (preferredMultiSampleCount >= 16 && maxPossible.HasFlags(SampleCountFlags.SampleCount16))
            return SampleCountFlags.SampleCount16;

        if (preferredMultiSampleCount >= 8 && maxPossible.HasFlags(SampleCountFlags.SampleCount8))
            return SampleCountFlags.SampleCount8;

        if (preferredMultiSampleCount >= 4 && maxPossible.HasFlags(SampleCountFlags.SampleCount4))
            return SampleCountFlags.SampleCount4;

        if (preferredMultiSampleCount >= 2 && maxPossible.HasFlags(SampleCountFlags.SampleCount2))
            return SampleCountFlags.SampleCount2;

        return SampleCountFlags.SampleCount1;
    }


    private string[] _allDeviceExtensionNames;

    public string[] AllDeviceExtensionNames
    {
        get
        {
            // Every read calls the loader, which returns at once after the first load.
            LoadDeviceExtensions();

            return _allDeviceExtensionNames;
        }
    }


    private bool _isLineRasterizationExtensionSupported;

    public bool IsLineRasterizationExtensionSupported
    {
        get
        {
            LoadDeviceExtensions();
            return _isLineRasterizationExtensionSupported;
        }
    }

    private bool _isShaderDebugPrintfExtensionSupported;

    public bool IsShaderDebugPrintfExtensionSupported
    {
        get
        {
            LoadDeviceExtensions();
            return _isShaderDebugPrintfExtensionSupported;
        }
    }

    /// <summary>
    /// MemberNotNull tells the compiler that the names array is set when this returns, which the
    /// getters rely on.
    /// </summary>
    [MemberNotNull("_allDeviceExtensionNames")]
    private unsafe void LoadDeviceExtensions()
    {
        // The names array doubles as the loaded marker, so the enumeration and both support flags
        // are computed once.
        if (_allDeviceExtensionNames != null)
            return;

        uint extensionsCount = 0;
        // Standard two-call enumeration: the first call with a null array returns only the count,
        // and the second fills the array.
        Log.LogAndCheckResult(VulkanInstance.Vk.EnumerateDeviceExtensionProperties(PhysicalDevice, null, &extensionsCount, null),
                              __TypeName, "vkEnumerateDeviceExtensionProperties");

        var extensionProperties = new ExtensionProperties[(int)extensionsCount];

        fixed (ExtensionProperties* extensionPropertiesPtr = extensionProperties)
        {
            Log.LogAndCheckResult(VulkanInstance.Vk.EnumerateDeviceExtensionProperties(PhysicalDevice, null, &extensionsCount, extensionPropertiesPtr),
                                  __TypeName, "vkEnumerateDeviceExtensionProperties");
        }

        // Sized from the count after the second call, which Vulkan may lower if it wrote fewer
        // entries.
        _allDeviceExtensionNames = new string[(int)extensionsCount];
        for (var i = 0; i < extensionsCount; i++)
            _allDeviceExtensionNames[i] = extensionProperties[i].GetExtensionName();

        // Either the EXT or the KHR name of the line rasterization extension is enough.
        _isLineRasterizationExtensionSupported = Array.IndexOf(_allDeviceExtensionNames, SupportedDeviceExtensionNames.ExtLineRasterization) != -1 ||
                                                 Array.IndexOf(_allDeviceExtensionNames, SupportedDeviceExtensionNames.KhrLineRasterization) != -1;

        _isShaderDebugPrintfExtensionSupported = Array.IndexOf(_allDeviceExtensionNames, SupportedDeviceExtensionNames.KhrShaderNonSemanticInfo) != -1;
    }

    private PhysicalDeviceFeatures _possibleFeatures;

    public PhysicalDeviceFeatures PossibleFeatures
    {
        get
        {
            // The feature load flag is set only at the end of LoadFeatureInfo, and this getter and
            // the ones after it check it.
            if (!_wasFeatureInfoLoaded)
                LoadFeatureInfo();

            return _possibleFeatures;
        }
    }

    public bool AreLargePointsSupported
    {
        get
        {
            if (!_wasFeatureInfoLoaded)
                LoadFeatureInfo();

            return _possibleFeatures.LargePoints!;
        }
    }


    private bool _isCustomBorderColorSupported;

    public bool IsCustomBorderColorSupported
    {
        get
        {
            if (!_wasFeatureInfoLoaded)
                LoadFeatureInfo();

            return _isCustomBorderColorSupported;
        }
    }

    private bool _isDeviceFaultSupported;
    
    public bool IsDeviceFaultSupported
    {
        get
        {
            if (!_wasFeatureInfoLoaded)
                LoadFeatureInfo();

            return _isDeviceFaultSupported;
        }
    }


    private PhysicalDeviceLineRasterizationFeaturesEXT _possibleLineRasterizationFeatures;

    /// <summary>
    /// Unlike the other feature getters, this one does not trigger LoadFeatureInfo, so it holds the
    /// default value until another feature getter has run.
    /// </summary>
    public PhysicalDeviceLineRasterizationFeaturesEXT PossibleLineRasterizationFeatures
    {
        get => _possibleLineRasterizationFeatures;
        private set => _possibleLineRasterizationFeatures = value;
    }


    /// <summary>
    /// Set by LoadFeatureInfo; both stay false on devices below Vulkan 1.1 or when the extension or
    /// its feature is missing.
    /// </summary>
    internal bool isMemoryPriorityEnabled;
    internal bool isPageableDeviceLocalMemoryEnabled;


    // requires Vulkan 1.1
    private unsafe void LoadFeatureInfo()
    {
        // Older devices take the else branch, which reads only the core features and leaves the
        // extension flags and the line rasterization features at their defaults.
        if (IsDeviceApiVersion_1_1)
        {
            // Reading AllDeviceExtensionNames runs LoadDeviceExtensions if it has not run yet.
            var isMemoryPriorityExtSupported             = AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtMemoryBudget);
            var isPageableDeviceLocalMemoryExtSupported  = AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtPageableDeviceLocalMemory);
            var isCustomBorderColorExtensionSupported    = AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtCustomBorderColor);
            var isDeviceFaultExtensionSupported          = AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtDeviceFault);

            // All feature structs are stack locals, so the pointers linked into the chain are
            // valid only until this method returns.
            var lineRasterizationFeatures = new PhysicalDeviceLineRasterizationFeaturesEXT()
            {
                SType = StructureType.PhysicalDeviceLineRasterizationFeaturesExt
            };

            var memoryPriorityFeatures = new PhysicalDeviceMemoryPriorityFeaturesEXT()
            {
                SType = StructureType.PhysicalDeviceMemoryPriorityFeaturesExt,
            };

            var pageableDeviceLocalMemory = new PhysicalDevicePageableDeviceLocalMemoryFeaturesEXT()
            {
                SType = StructureType.PhysicalDevicePageableDeviceLocalMemoryFeaturesExt,
            };

            var customBorderColor = new PhysicalDeviceCustomBorderColorFeaturesEXT()
            {
                SType = StructureType.PhysicalDeviceCustomBorderColorFeaturesExt,
            };

            var deviceFault = new PhysicalDeviceFaultFeaturesEXT()
            {
                SType = StructureType.PhysicalDeviceFaultFeaturesExt,
            };

            // The line rasterization struct is always linked as the tail of the chain, even when
            // neither line rasterization extension is listed.
            var possibleFeatures2 = new PhysicalDeviceFeatures2
            {
                SType = StructureType.PhysicalDeviceFeatures2Khr,
                Features = new PhysicalDeviceFeatures(),
                PNext = &lineRasterizationFeatures,
            };

            // Each supported struct is pushed at the head of the chain: it takes the current PNext
            // and becomes the new one. With memory priority and custom border color supported, the
            // chain ends up as features2, custom border color, memory priority, line
            // rasterization.
            if (isMemoryPriorityExtSupported)
            {
                memoryPriorityFeatures.PNext = possibleFeatures2.PNext;
                possibleFeatures2.PNext = &memoryPriorityFeatures;
            }

            if (isPageableDeviceLocalMemoryExtSupported)
            {
                pageableDeviceLocalMemory.PNext = possibleFeatures2.PNext;
                possibleFeatures2.PNext = &pageableDeviceLocalMemory;
            }

            if (isCustomBorderColorExtensionSupported && IsDeviceApiVersion_1_1)
            {
                customBorderColor.PNext = possibleFeatures2.PNext;
                possibleFeatures2.PNext = &customBorderColor;
            }
            
            if (isDeviceFaultExtensionSupported && IsDeviceApiVersion_1_1)
            {
                deviceFault.PNext = possibleFeatures2.PNext;
                possibleFeatures2.PNext = &deviceFault;
            }

            // The driver writes the supported features into each struct in the chain; structs left
            // out of the chain keep their zeroed feature fields.
            VulkanInstance.Vk.GetPhysicalDeviceFeatures2(PhysicalDevice, &possibleFeatures2);

            _possibleFeatures = possibleFeatures2.Features;

            lineRasterizationFeatures.PNext = null; // we store this as single object - we do not use the list
            PossibleLineRasterizationFeatures = lineRasterizationFeatures;

            // Each flag needs both the extension name and the driver reporting the feature, so a
            // struct left out of the chain cannot set it.
            isMemoryPriorityEnabled = isMemoryPriorityExtSupported && memoryPriorityFeatures.MemoryPriority == true;
            isPageableDeviceLocalMemoryEnabled = isPageableDeviceLocalMemoryExtSupported && pageableDeviceLocalMemory.PageableDeviceLocalMemory == true;
            _isCustomBorderColorSupported = isCustomBorderColorExtensionSupported && customBorderColor.CustomBorderColors == true;
            _isDeviceFaultSupported = isDeviceFaultExtensionSupported && deviceFault.DeviceFault == true;
        }
        else
        {
            PhysicalDeviceFeatures possibleFeatures;
            VulkanInstance.Vk.GetPhysicalDeviceFeatures(PhysicalDevice, &possibleFeatures);

            _possibleFeatures = possibleFeatures;
        }

        // Set after either branch, so the load runs once, on the first read of any getter that
        // checks this flag.
        _wasFeatureInfoLoaded = true;
    }


    private bool _wasFeatureInfoLoaded;

    private PhysicalDeviceMemoryProperties _memoryProperties;

    public unsafe PhysicalDeviceMemoryProperties MemoryProperties
    {
        get
        {
            // A heap count of 0 marks the properties as not loaded yet.
            if (_memoryProperties.MemoryHeapCount == 0)
            {
                PhysicalDeviceMemoryProperties memoryProperties;
                VulkanInstance.Vk.GetPhysicalDeviceMemoryProperties(PhysicalDevice, &memoryProperties);
                _memoryProperties = memoryProperties;
            }

            return _memoryProperties;
        }
    }


    private MemoryType[]? _memoryTypes;
    private bool _isLazilyAllocatedMemoryTypeAvailable;
    private bool _isHostCachedMemoryTypeAvailable;
    private bool _isUnifiedMemory;
    internal int deviceLocalHostVisibleTypeIndex = -1;

    public MemoryType[] MemoryTypes
    {
        // The cached path is inlined, while the load stays in the non-inlined GetMemoryTypesInfo.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            if (_memoryTypes is not null)
                return _memoryTypes;
                
            GetMemoryTypesInfo();
            return _memoryTypes;
        }
    }

    [MemberNotNull("_memoryTypes")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetMemoryTypesInfo()
    {
        // The flags are reset first so that the scan below alone decides them.
        _isLazilyAllocatedMemoryTypeAvailable = false;
        _isHostCachedMemoryTypeAvailable = false;
        _isUnifiedMemory = true;
        deviceLocalHostVisibleTypeIndex = -1;

        // Reading MemoryProperties fills _memoryProperties, which the loop then reads directly.
        var memoryTypeCount = MemoryProperties.MemoryTypeCount;

        _memoryTypes = new MemoryType[memoryTypeCount];
        for (var i = 0; i < memoryTypeCount; i++)
        {
            var memoryType = _memoryProperties.MemoryTypes[i];

            if (memoryType.PropertyFlags.HasFlags(MemoryPropertyFlags.LazilyAllocated))
                _isLazilyAllocatedMemoryTypeAvailable = true;

            if (memoryType.PropertyFlags.HasFlags(MemoryPropertyFlags.HostCached))
                _isHostCachedMemoryTypeAvailable = true;

            // A later match overwrites an earlier one, so the index ends up as that of the last
            // type that is both device local and host visible.
            if ((memoryType.PropertyFlags & (MemoryPropertyFlags.DeviceLocal | MemoryPropertyFlags.HostVisible)) == (MemoryPropertyFlags.DeviceLocal | MemoryPropertyFlags.HostVisible))
                deviceLocalHostVisibleTypeIndex = i;

            // A type with neither DeviceLocal nor LazilyAllocated clears the unified flag; for
            // example a HostVisible|HostCoherent type clears it and a DeviceLocal|HostVisible type
            // does not. With zero memory types the flag stays true.
            if ((memoryType.PropertyFlags & (MemoryPropertyFlags.DeviceLocal | MemoryPropertyFlags.LazilyAllocated)) == 0)
                _isUnifiedMemory = false;

            _memoryTypes[i] = memoryType;
        }
    }


    // return all device memory flags for a specific heap index
    internal MemoryPropertyFlags GetHeapPropertyFlags(int heapIndex)
    {
        // Combines with OR the flags of every memory type on the given heap; a heap index with no
        // types gives None.
        var memoryPropertyFlags = MemoryPropertyFlags.None;

        for (var i = 0; i < MemoryTypes.Length; i++)
        {
            var memoryType = MemoryTypes[i];
            if ((int)memoryType.HeapIndex == heapIndex)
                memoryPropertyFlags |= memoryType.PropertyFlags;
        }

        return memoryPropertyFlags;
    }


    public bool IsNonCoherentMemoryType(MemoryPropertyFlags memoryType)
    {
        // Host visible memory without HostCoherent needs explicit flush and invalidate calls; for
        // example HostVisible|HostCached returns true and HostVisible|HostCoherent returns false.
        return (memoryType & MemoryPropertyFlags.HostVisible) != 0 && (memoryType & MemoryPropertyFlags.HostCoherent) == 0;
    }
    
    /// <summary>
    /// Gets a Boolean indicating whether available memory types support lazily allocated memory.
    /// Note that lazily allocated memory can be used only in MSAA memory images and only for transient attachments.
    /// </summary>
    public bool IsLazilyAllocatedMemoryTypeAvailable
    {
        get
        {
            if (_memoryTypes is null)
                GetMemoryTypesInfo();

            return _isLazilyAllocatedMemoryTypeAvailable;
        }
    }

    /// <summary>
    /// Gets a Boolean indicating whether available memory types support host cached memory.
    /// </summary>
    public bool IsHostCachedMemoryTypeAvailable
    {
        get
        {
            if (_memoryTypes is null)
                GetMemoryTypesInfo();

            return _isHostCachedMemoryTypeAvailable;
        }
    }

    /// <summary>
    /// Gets a Boolean indicating whether available memory types support device local host visible memory type.
    /// </summary>
    public bool IsDeviceLocalHostVisibleMemoryTypeAvailable
    {
        get
        {
            if (_memoryTypes is null)
                GetMemoryTypesInfo();

            return deviceLocalHostVisibleTypeIndex >= 0;
        }
    }

    public bool IsUnifiedMemory
    {
        get
        {
            if (_memoryTypes is null)
                GetMemoryTypesInfo();

            return _isUnifiedMemory;
        }
    }



    /// <summary>
    /// Looks for a type that typeFilter allows and that has all requested flags, then retries with
    /// looser flags unless requireExactMemoryType is set. Empty flags or an empty filter log an
    /// error and return -1 without throwing, while a search that finds nothing throws by default.
    /// </summary>
    public int FindMemoryTypeIndex(uint typeFilter, MemoryPropertyFlags flags, bool requireExactMemoryType = false, bool throwExceptionWhenNotFound = true)
    {
        // There can be several memory types and each of them can have different flags:
        // https://vulkan.gpuinfo.org/displaydevicelimit.php?name=maxMemoryAllocationCount&platform=all
        // On Intel there can be from 17 to 25 different memory types, AMD from 5 to 11 and NVidia from 2 to 4


        if (flags == MemoryPropertyFlags.None)
        {
            Log.Error?.Write(__TypeName, $"Invalid flags");
            return -1;
        }

        if (typeFilter == 0)
        {
            Log.Error?.Write(__TypeName, $"Invalid typeFilter");
            return -1;
        }

        var memoryTypeIndex = FindExactMemoryType(typeFilter, flags);

        var flagsToCheck = flags;

        if (memoryTypeIndex == -1 && !requireExactMemoryType)
        {
            if (flagsToCheck.HasFlag(MemoryPropertyFlags.HostVisible))
            {
                // Host visible requests first drop HostCached and then HostCoherent; for example
                // HostVisible|HostCoherent|HostCached is tried as is, then as
                // HostVisible|HostCoherent, then as HostVisible.
                if (flagsToCheck.HasFlag(MemoryPropertyFlags.HostCached))
                {
                    flagsToCheck &= ~MemoryPropertyFlags.HostCached;
                    memoryTypeIndex = FindExactMemoryType(typeFilter, flagsToCheck);
                }

                if (memoryTypeIndex == -1 && flagsToCheck.HasFlag(MemoryPropertyFlags.HostCoherent))
                {
                    flagsToCheck &= ~MemoryPropertyFlags.HostCoherent;
                    memoryTypeIndex = FindExactMemoryType(typeFilter, flagsToCheck);
                }
            }
            else if (flagsToCheck.HasFlag(MemoryPropertyFlags.LazilyAllocated))
            {
                // A lazily allocated request falls back to plain device local memory; for example
                // LazilyAllocated|HostVisible is handled by the branch above, while
                // LazilyAllocated alone becomes DeviceLocal.
                flagsToCheck = (flagsToCheck & ~MemoryPropertyFlags.LazilyAllocated) | MemoryPropertyFlags.DeviceLocal;
                memoryTypeIndex = FindExactMemoryType(typeFilter, flagsToCheck);
            }
        }

        if (memoryTypeIndex != -1)
            return memoryTypeIndex;

        if (throwExceptionWhenNotFound)
        {
            var types = string.Join(", ", MemoryTypes.Select(t => $"{t.HeapIndex}/{t.PropertyFlags}"));
            // The message shows the loosened flags next to the requested ones when a fallback
            // changed them.
            var flagsName = flagsToCheck != flags ? $"{flags} -> {flagsToCheck}" : flags.ToString();

            throw new SharpEngineException($"Failed to find suitable memory type.\n" +
                                          $"Requested memory types mask 0x{typeFilter:X}:({typeFilter}), Flags: {flagsName}.\n" +
                                          $"Available types: {types}");
        }

        return -1;
    }


    /// <summary>
    /// Returns the lowest index whose bit is set in typeFilter and whose flags include every
    /// requested flag, with extra flags allowed; for example a filter of 0b0110 checks only indices
    /// 1 and 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public int FindExactMemoryType(uint typeFilter, MemoryPropertyFlags flags)
    {
        var possibleTypes = MemoryTypes;
        for (var i = 0; i < possibleTypes.Length; i++)
            if ((typeFilter & (1 << i)) > 0 && possibleTypes[i].PropertyFlags.HasFlag(flags))
                return i;

        return -1;
    }


    public unsafe FormatProperties GetFormatProperties(Format format)
    {
        // Linear search over the formats already queried; each format is queried from Vulkan once
        // and then served from the list.
        _supportedFormatProperties ??= new List<(Format Format, FormatProperties Properties)>();

        for (var i = 0; i < _supportedFormatProperties.Count; i++)
        {
            if (_supportedFormatProperties[i].Format == format)
                return _supportedFormatProperties[i].Properties;
        }

        FormatProperties formatProperties;
        VulkanInstance.Vk.GetPhysicalDeviceFormatProperties(PhysicalDevice, format, &formatProperties);

        _supportedFormatProperties.Add((format, formatProperties));

        return formatProperties;
    }


    public void Dispose()
    {
        
    }
}
