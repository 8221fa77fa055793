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
                    var graphicsFamilyIndex = QueueFamilyIndices.GraphicsFamily;

                    Bool32 supported;
                    Log.LogAndCheckResult(VulkanInstance.KhrSurfaceExt.GetPhysicalDeviceSurfaceSupport(PhysicalDevice, graphicsFamilyIndex, Surface, &supported),
                                          __TypeName, "vkGetPhysicalDeviceSurfaceSupport");
                    isSupported = supported;
                }
                catch (Exception ex)
                {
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
        _wasSurfaceCapabilitiesLoaded = false;
    }

    private QueueFamilyIndicesInfo? _queueFamilyIndices;

    public QueueFamilyIndicesInfo QueueFamilyIndices
    {
        get
        {
            _queueFamilyIndices ??= FindQueueFamilies(PhysicalDevice, Surface);

            return _queueFamilyIndices;
        }
    }
}
