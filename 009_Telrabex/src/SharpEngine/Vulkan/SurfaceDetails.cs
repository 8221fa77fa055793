/*
 * Pairs a physical device with a window surface and lazily queries and caches what swap chain
 * setup reads: surface support, capabilities, present modes, formats and the queue families to
 * use. Each getter runs its Vulkan query on first read and keeps the result; only
 * SurfaceCapabilities can be reset, through UpdateSurfaceCapabilities, to force a new query.
 * IsSurfaceSupported goes through QueueFamilyIndices, which calls the static FindQueueFamilies, so
 * reading support also fills the queue family cache. With a null surface the capability, present
 * mode and format getters return default or empty values without caching them.
 */
using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class SurfaceDetails
{
    private static readonly string __TypeName = typeof(SurfaceDetails).FullName!;

    public readonly PhysicalDevice PhysicalDevice;
    public readonly SurfaceKHR Surface;

    public SurfaceDetails(PhysicalDevice physicalDevice, SurfaceKHR surface)
    {
        if (physicalDevice.IsNull())
            throw new ArgumentNullException(nameof(physicalDevice));

        if (surface.IsNull())
            throw new ArgumentNullException(nameof(surface));

        PhysicalDevice = physicalDevice;
        Surface = surface;
    }

    /// <summary>
    /// Nullable so that a cached false can be told apart from a value that has not been queried
    /// yet.
    /// </summary>
    private bool? _isSurfaceSupported;
    private PresentModeKHR[]? _presentModes;
    private SurfaceFormatKHR[]? _surfaceFormats;

    public unsafe bool IsSurfaceSupported
    {
        get
        {
            if (_isSurfaceSupported.HasValue)
                return _isSurfaceSupported.Value;

            bool isSupported;

            if (Surface.IsNotNull())
            {
                try
                {
                    // Support is checked for the graphics family only, not for a separate present
                    // family.
                    var graphicsFamilyIndex = QueueFamilyIndices.GraphicsFamily;

                    Bool32 supported;
                    Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt.GetPhysicalDeviceSurfaceSupport(PhysicalDevice, graphicsFamilyIndex, Surface, &supported),
                                          __TypeName, "vkGetPhysicalDeviceSurfaceSupport");
                    isSupported = supported;
                }
                catch (Exception ex)
                {
                    // Any exception from the family lookup or the query is logged and cached as
                    // unsupported, so the query is not retried.
                    isSupported = false;
                    Log.Error?.Write(__TypeName, "Failed to get physical device surface support\r\nException: {0}", ex);
                }
            }
            else
            {
                isSupported = false;
            }

            _isSurfaceSupported = isSupported;
            return isSupported;
        }
    }


    private bool _wasSurfaceCapabilitiesLoaded;
    private SurfaceCapabilitiesKHR _surfaceCapabilities;

    public unsafe SurfaceCapabilitiesKHR SurfaceCapabilities
    {
        get
        {
            // A null surface returns the default struct and leaves the load flag unset.
            if (Surface.IsNull())
                return default;

            if (!_wasSurfaceCapabilitiesLoaded)
            {
                SurfaceCapabilitiesKHR surfaceCapabilities;
                VulkanInstance.KhrSurfaceExt.GetPhysicalDeviceSurfaceCapabilities(PhysicalDevice, Surface, &surfaceCapabilities);
                _surfaceCapabilities = surfaceCapabilities;
                _wasSurfaceCapabilitiesLoaded = true;
            }

            return _surfaceCapabilities;
        }
    }


    /// <summary>
    /// The ActuallyCreatedSwapChainImagesCount holds information about the count of the actual created swap chain images.
    /// Note that this is the count actually created by Vulkan's vkCreateSwapchainKHR function and not the twice the amount of created resolve images if multi-sampling is used
    /// </summary>
    public int ActuallyCreatedSwapChainImagesCount { get; internal set => field = value; }

    /// <summary>
    /// The AdditionallyCreatedSwapChainImagesCount holds information about the number of additionally created images,
    /// that are created to support the extra requests from the multi-sampling.
    /// This is usually the same amount as ActuallyCreatedSwapChainImagesCount.
    /// </summary>
    public int AdditionallyCreatedSwapChainImagesCount { get; internal set => field = value; }
    
    
    
    // Used after a swap chain recreation.
    public void UpdateSurfaceCapabilities()
    {
        // Only clears the flag; the next read of SurfaceCapabilities runs the query again and
        // picks up any changed values, such as the current extent.
        _wasSurfaceCapabilitiesLoaded = false;
    }

    private QueueFamilyIndicesInfo? _queueFamilyIndices;

    public QueueFamilyIndicesInfo QueueFamilyIndices
    {
        get
        {
            // Computed on first read and reused afterwards.
            _queueFamilyIndices ??= FindQueueFamilies(PhysicalDevice, Surface);

            return _queueFamilyIndices;
        }
    }

    /// <summary>
    /// Gets the present modes that the surface supports (vkGetPhysicalDeviceSurfacePresentModesKHR).
    /// </summary>
    public unsafe PresentModeKHR[] PresentModes
    {
        get
        {
            if (_presentModes is null)
            {
                if (Surface.IsNull())
                    return Array.Empty<PresentModeKHR>();

                uint count = 0;
                // Two-call pattern: the first call returns the count, and the second fills the
                // array.
                Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt!.GetPhysicalDeviceSurfacePresentModes(PhysicalDevice, Surface, &count, null), __TypeName, "vkGetPhysicalDeviceSurfacePresentModesKHR");

                var presentModes = new PresentModeKHR[count];
                // Skipped for a count of 0, because fixed over an empty array yields a null
                // pointer, which would make the second call just another count query.
                if (count > 0)
                {
                    fixed (PresentModeKHR* presentModesPtr = presentModes)
                        Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt.GetPhysicalDeviceSurfacePresentModes(PhysicalDevice, Surface, &count, presentModesPtr), __TypeName, "vkGetPhysicalDeviceSurfacePresentModesKHR");
                }

                _presentModes = presentModes;
            }

            return _presentModes;
        }
    }

    /// <summary>
    /// Gets the formats that the surface supports (vkGetPhysicalDeviceSurfaceFormatsKHR).
    /// </summary>
    public unsafe SurfaceFormatKHR[] Formats
    {
        get
        {
            if (_surfaceFormats is null)
            {
                if (Surface.IsNull())
                    return Array.Empty<SurfaceFormatKHR>();

                uint count = 0;
                Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt!.GetPhysicalDeviceSurfaceFormats(PhysicalDevice, Surface, &count, null), __TypeName, "vkGetPhysicalDeviceSurfaceFormatsKHR");

                var surfaceFormats = new SurfaceFormatKHR[count];
                // Same empty-array guard as in PresentModes.
                if (count > 0)
                {
                    fixed (SurfaceFormatKHR* surfaceFormatsPtr = surfaceFormats)
                        Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt.GetPhysicalDeviceSurfaceFormats(PhysicalDevice, Surface, &count, surfaceFormatsPtr), __TypeName, "vkGetPhysicalDeviceSurfaceFormatsKHR");
                }

                _surfaceFormats = surfaceFormats;
            }

            return _surfaceFormats;
        }
    }

    /// <summary>
    /// Finds the queue families of the physical device: the first family with graphics queues, a transfer-only family (when the device has one)
    /// and a family that can present to the surface (the graphics family when it can). Without a surface there is no present family.
    /// </summary>
    public static unsafe QueueFamilyIndicesInfo FindQueueFamilies(PhysicalDevice physicalDevice, SurfaceKHR surface = default)
    {
        // Static, so it uses the shared Vulkan API objects on VulkanInstance rather than any
        // per-object state.
        var vk = VulkanInstance.Vk!;

        uint familiesCount = 0;
        vk.GetPhysicalDeviceQueueFamilyProperties(physicalDevice, &familiesCount, null);

        var queueFamilies = new QueueFamilyProperties[familiesCount];
        if (familiesCount > 0)
        {
            fixed (QueueFamilyProperties* queueFamiliesPtr = queueFamilies)
                vk.GetPhysicalDeviceQueueFamilyProperties(physicalDevice, &familiesCount, queueFamiliesPtr);
        }

        int graphicsFamily = -1, graphicsQueuesCount = 0;
        int transferFamily = -1, transferQueuesCount = 0;
        int presentFamily = -1;

        for (int i = 0; i < queueFamilies.Length; i++)
        {
            var queueFamily = queueFamilies[i];
            // Families that have no queues are ignored for every role.
            if (queueFamily.QueueCount == 0)
                continue;

            if (graphicsFamily < 0 && (queueFamily.QueueFlags & QueueFlags.Graphics) != 0)
            {
                graphicsFamily = i;
                graphicsQueuesCount = (int)queueFamily.QueueCount;
            }

            // Only a family with transfer but neither graphics nor compute counts, so a device
            // without such a family reports -1 here.
            if (transferFamily < 0 && (queueFamily.QueueFlags & QueueFlags.Transfer) != 0 && (queueFamily.QueueFlags & (QueueFlags.Graphics | QueueFlags.Compute)) == 0)
            {
                transferFamily = i;
                transferQueuesCount = (int)queueFamily.QueueCount;
            }

            // Present support is queried for the first candidate and again for the graphics family
            // if it differs. For example, if family 0 is compute with present and family 1 is
            // graphics with present, the present family becomes 0 and then 1; if family 1 cannot
            // present, 0 is kept. A failed query counts as not supported.
            if (surface.IsNotNull() && (presentFamily < 0 || (presentFamily != graphicsFamily && i == graphicsFamily)))
            {
                Bool32 isPresentSupported;
                if (VulkanInstance.KhrSurfaceExt!.GetPhysicalDeviceSurfaceSupport(physicalDevice, (uint)i, surface, &isPresentSupported) == Result.Success && isPresentSupported)
                    presentFamily = i;
            }
        }

        return new QueueFamilyIndicesInfo(graphicsFamily, graphicsQueuesCount, transferFamily, transferQueuesCount, presentFamily);
    }
}
