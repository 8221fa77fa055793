/*
 * Holds the native Vulkan entry points as unmanaged function pointers and wraps each one in a
 * method that unpacks handle structs into raw values. The pointers are filled in four tiers, each
 * by its own loader method. Global commands go into static fields via GetInstanceProcAddr with no
 * instance. Core instance commands go into per-object fields, gated by API version.
 * Instance-extension commands are gated by the enabled extension flags, and device-extension
 * commands are resolved through the parent instance. The loaders must run in that order, because
 * the extension tier fills the KHR fallbacks only where the core tier left a pointer null.
 * Wrappers for optional commands check their pointer before calling.
 */
using System.Runtime.InteropServices;

namespace Telrabex.Vulkan
{
    public sealed unsafe partial class Vk
    {
        /// <summary>
        /// Global commands are static and shared by every Vk object, since they need no instance;
        /// they stay null until LoadStaticFunctionPointers runs.
        /// </summary>
        private static delegate* unmanaged[Stdcall]<InstanceCreateInfo*, AllocationCallbacks*, Instance*, Result> vkCreateInstancePtr;

        /// <summary>
        /// Calls <c>vkCreateInstance</c>.
        /// </summary>
        public static Result CreateInstance(InstanceCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Instance* pInstance)
        {
            return vkCreateInstancePtr(pCreateInfo, pAllocator, pInstance);
        }

        /// <summary>
        /// Global query pointer; a null layer name asks for the extensions of the loader and its
        /// implicit layers.
        /// </summary>
        private static delegate* unmanaged[Stdcall]<byte*, uint*, ExtensionProperties*, Result> vkEnumerateInstanceExtensionPropertiesPtr;

        /// <summary>
        /// Calls <c>vkEnumerateInstanceExtensionProperties</c>.
        /// </summary>
        public static Result EnumerateInstanceExtensionProperties(byte* pLayerName, uint* pPropertyCount, ExtensionProperties* pProperties)
        {
            return vkEnumerateInstanceExtensionPropertiesPtr(pLayerName, pPropertyCount, pProperties);
        }

        private static delegate* unmanaged[Stdcall]<uint*, LayerProperties*, Result> vkEnumerateInstanceLayerPropertiesPtr;

        /// <summary>
        /// Calls <c>vkEnumerateInstanceLayerProperties</c>.
        /// </summary>
        public static Result EnumerateInstanceLayerProperties(uint* pPropertyCount, LayerProperties* pProperties)
        {
            return vkEnumerateInstanceLayerPropertiesPtr(pPropertyCount, pProperties);
        }

        /// <summary>
        /// Global pointer loaded together with the other three in LoadStaticFunctionPointers.
        /// </summary>
        private static delegate* unmanaged[Stdcall]<uint*, Result> vkEnumerateInstanceVersionPtr;

        /// <summary>
        /// Calls <c>vkEnumerateInstanceVersion</c>.
        /// </summary>
        public static Result EnumerateInstanceVersion(uint* pApiVersion)
        {
            return vkEnumerateInstanceVersionPtr(pApiVersion);
        }

        /// <summary>
        /// From here on the fields are per-object, so each Vk object keeps the pointers resolved
        /// for its own instance.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, DeviceCreateInfo*, AllocationCallbacks*, Device*, Result> vkCreateDevicePtr;

        /// <summary>
        /// Calls <c>vkCreateDevice</c>.
        /// </summary>
        public Result CreateDevice(PhysicalDevice physicalDevice, DeviceCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Device* pDevice)
        {
            return vkCreateDevicePtr(physicalDevice.Handle, pCreateInfo, pAllocator, pDevice);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, AllocationCallbacks*, void> vkDestroyInstancePtr;

        /// <summary>
        /// Calls <c>vkDestroyInstance</c>.
        /// </summary>
        public void DestroyInstance(Instance instance, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyInstancePtr(instance.Handle, pAllocator);
        }

        /// <summary>
        /// Core 1.0 instance command, always loaded by LoadInstanceLevelFunctionPointers, so its
        /// wrapper has no null check.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, byte*, uint*, ExtensionProperties*, Result> vkEnumerateDeviceExtensionPropertiesPtr;

        /// <summary>
        /// Calls <c>vkEnumerateDeviceExtensionProperties</c>.
        /// </summary>
        public Result EnumerateDeviceExtensionProperties(PhysicalDevice physicalDevice, byte* pLayerName, uint* pPropertyCount, ExtensionProperties* pProperties)
        {
            return vkEnumerateDeviceExtensionPropertiesPtr(physicalDevice.Handle, pLayerName, pPropertyCount, pProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint*, PhysicalDevice*, Result> vkEnumeratePhysicalDevicesPtr;

        /// <summary>
        /// Calls <c>vkEnumeratePhysicalDevices</c>.
        /// </summary>
        public Result EnumeratePhysicalDevices(Instance instance, uint* pPhysicalDeviceCount, PhysicalDevice* pPhysicalDevices)
        {
            return vkEnumeratePhysicalDevicesPtr(instance.Handle, pPhysicalDeviceCount, pPhysicalDevices);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceFeatures*, void> vkGetPhysicalDeviceFeaturesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceFeatures</c>.
        /// </summary>
        public void GetPhysicalDeviceFeatures(PhysicalDevice physicalDevice, PhysicalDeviceFeatures* pFeatures)
        {
            vkGetPhysicalDeviceFeaturesPtr(physicalDevice.Handle, pFeatures);
        }

        /// <summary>
        /// Left null unless the API version is at least 1.1 or the KHR properties2 fallback was
        /// loaded.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceFeatures2*, void> vkGetPhysicalDeviceFeatures2Ptr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceFeatures2</c>.
        /// </summary>
        public void GetPhysicalDeviceFeatures2(PhysicalDevice physicalDevice, PhysicalDeviceFeatures2* pFeatures)
        {
            // Guards against calling a null pointer: the method name and the required version
            // "1.1" go to ThrowApiVersionFunctionPointerNullException. This happens on a 1.0
            // instance without VK_KHR_get_physical_device_properties2.
            if (vkGetPhysicalDeviceFeatures2Ptr == null) ThrowApiVersionFunctionPointerNullException(nameof(GetPhysicalDeviceFeatures2), "1.1");
            vkGetPhysicalDeviceFeatures2Ptr(physicalDevice.Handle, pFeatures);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, Format, FormatProperties*, void> vkGetPhysicalDeviceFormatPropertiesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceFormatProperties</c>.
        /// </summary>
        public void GetPhysicalDeviceFormatProperties(PhysicalDevice physicalDevice, Format format, FormatProperties* pFormatProperties)
        {
            // Void command that fills pFormatProperties with the format's feature flags; core 1.0,
            // so there is no guard.
            vkGetPhysicalDeviceFormatPropertiesPtr(physicalDevice.Handle, format, pFormatProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, Format, ImageType, ImageTiling, ImageUsageFlags, ImageCreateFlags, ImageFormatProperties*, Result> vkGetPhysicalDeviceImageFormatPropertiesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceImageFormatProperties</c>.
        /// </summary>
        public Result GetPhysicalDeviceImageFormatProperties(PhysicalDevice physicalDevice, Format format, ImageType type, ImageTiling tiling, ImageUsageFlags usage, ImageCreateFlags flags, ImageFormatProperties* pImageFormatProperties)
        {
            // Returns a Result because a format, type, tiling, usage and flags combination may be
            // unsupported; callers must check it before reading pImageFormatProperties.
            return vkGetPhysicalDeviceImageFormatPropertiesPtr(physicalDevice.Handle, format, type, tiling, usage, flags, pImageFormatProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceImageFormatInfo2*, ImageFormatProperties2*, Result> vkGetPhysicalDeviceImageFormatProperties2Ptr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceImageFormatProperties2</c>.
        /// </summary>
        public Result GetPhysicalDeviceImageFormatProperties2(PhysicalDevice physicalDevice, PhysicalDeviceImageFormatInfo2* pImageFormatInfo, ImageFormatProperties2* pImageFormatProperties)
        {
            // Same 1.1-or-KHR guard as GetPhysicalDeviceFeatures2.
            if (vkGetPhysicalDeviceImageFormatProperties2Ptr == null) ThrowApiVersionFunctionPointerNullException(nameof(GetPhysicalDeviceImageFormatProperties2), "1.1");
            return vkGetPhysicalDeviceImageFormatProperties2Ptr(physicalDevice.Handle, pImageFormatInfo, pImageFormatProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceMemoryProperties*, void> vkGetPhysicalDeviceMemoryPropertiesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceMemoryProperties</c>.
        /// </summary>
        public void GetPhysicalDeviceMemoryProperties(PhysicalDevice physicalDevice, PhysicalDeviceMemoryProperties* pMemoryProperties)
        {
            vkGetPhysicalDeviceMemoryPropertiesPtr(physicalDevice.Handle, pMemoryProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceMemoryProperties2*, void> vkGetPhysicalDeviceMemoryProperties2Ptr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceMemoryProperties2</c>.
        /// </summary>
        public void GetPhysicalDeviceMemoryProperties2(PhysicalDevice physicalDevice, PhysicalDeviceMemoryProperties2* pMemoryProperties)
        {
            // Same 1.1-or-KHR guard; the pointer may hold either the core or the KHR-suffixed
            // entry point.
            if (vkGetPhysicalDeviceMemoryProperties2Ptr == null) ThrowApiVersionFunctionPointerNullException(nameof(GetPhysicalDeviceMemoryProperties2), "1.1");
            vkGetPhysicalDeviceMemoryProperties2Ptr(physicalDevice.Handle, pMemoryProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceProperties*, void> vkGetPhysicalDevicePropertiesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceProperties</c>.
        /// </summary>
        public void GetPhysicalDeviceProperties(PhysicalDevice physicalDevice, PhysicalDeviceProperties* pProperties)
        {
            // Core 1.0 command filling pProperties; always loaded.
            vkGetPhysicalDevicePropertiesPtr(physicalDevice.Handle, pProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint*, QueueFamilyProperties*, void> vkGetPhysicalDeviceQueueFamilyPropertiesPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceQueueFamilyProperties</c>.
        /// </summary>
        public void GetPhysicalDeviceQueueFamilyProperties(PhysicalDevice physicalDevice, uint* pQueueFamilyPropertyCount, QueueFamilyProperties* pQueueFamilyProperties)
        {
            // Void two-call command: a null pQueueFamilyProperties writes only the count, and the
            // family indices used elsewhere are positions in the filled array.
            vkGetPhysicalDeviceQueueFamilyPropertiesPtr(physicalDevice.Handle, pQueueFamilyPropertyCount, pQueueFamilyProperties);
        }

        /// <summary>
        /// Extension pointers such as this one are set only when their extension's bit was passed
        /// to LoadInstanceExtensionLevelFunctionPointers or
        /// LoadDeviceExtensionLevelFunctionPointers.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, void> vkCmdEndDebugUtilsLabelEXTPtr;

        /// <summary>
        /// Calls <c>vkCmdEndDebugUtilsLabelEXT</c>.
        /// </summary>
        public void CmdEndDebugUtilsLabel(CommandBuffer commandBuffer)
        {
            CheckFunctionPointerChecked((IntPtr)vkCmdEndDebugUtilsLabelEXTPtr, "vkCmdEndDebugUtilsLabelEXT", "VK_EXT_debug_utils");
            vkCmdEndDebugUtilsLabelEXTPtr(commandBuffer.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, AndroidSurfaceCreateInfoKHR*, AllocationCallbacks*, SurfaceKHR*, Result> vkCreateAndroidSurfaceKHRPtr;

        /// <summary>
        /// Calls <c>vkCreateAndroidSurfaceKHR</c>.
        /// </summary>
        public Result CreateAndroidSurface(Instance instance, AndroidSurfaceCreateInfoKHR* pCreateInfo, AllocationCallbacks* pAllocator, SurfaceKHR* pSurface)
        {
            CheckFunctionPointerChecked((IntPtr)vkCreateAndroidSurfaceKHRPtr, "vkCreateAndroidSurfaceKHR", "VK_KHR_android_surface");
            return vkCreateAndroidSurfaceKHRPtr(instance.Handle, pCreateInfo, pAllocator, pSurface);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DebugReportCallbackCreateInfoEXT*, AllocationCallbacks*, DebugReportCallbackEXT*, Result> vkCreateDebugReportCallbackEXTPtr;

        /// <summary>
        /// Calls <c>vkCreateDebugReportCallbackEXT</c>.
        /// </summary>
        public Result CreateDebugReportCallback(Instance instance, DebugReportCallbackCreateInfoEXT* pCreateInfo, AllocationCallbacks* pAllocator, DebugReportCallbackEXT* pCallback)
        {
            CheckFunctionPointerChecked((IntPtr)vkCreateDebugReportCallbackEXTPtr, "vkCreateDebugReportCallbackEXT", "VK_EXT_debug_report");
            return vkCreateDebugReportCallbackEXTPtr(instance.Handle, pCreateInfo, pAllocator, pCallback);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsMessengerCreateInfoEXT*, AllocationCallbacks*, DebugUtilsMessengerEXT*, Result> vkCreateDebugUtilsMessengerEXTPtr;

        /// <summary>
        /// Calls <c>vkCreateDebugUtilsMessengerEXT</c>.
        /// </summary>
        public Result CreateDebugUtilsMessenger(Instance instance, DebugUtilsMessengerCreateInfoEXT* pCreateInfo, AllocationCallbacks* pAllocator, DebugUtilsMessengerEXT* pMessenger)
        {
            CheckFunctionPointerChecked((IntPtr)vkCreateDebugUtilsMessengerEXTPtr, "vkCreateDebugUtilsMessengerEXT", "VK_EXT_debug_utils");
            return vkCreateDebugUtilsMessengerEXTPtr(instance.Handle, pCreateInfo, pAllocator, pMessenger);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, Win32SurfaceCreateInfoKHR*, AllocationCallbacks*, SurfaceKHR*, Result> vkCreateWin32SurfaceKHRPtr;

        /// <summary>
        /// Calls <c>vkCreateWin32SurfaceKHR</c>.
        /// </summary>
        public Result CreateWin32Surface(Instance instance, Win32SurfaceCreateInfoKHR* pCreateInfo, AllocationCallbacks* pAllocator, SurfaceKHR* pSurface)
        {
            CheckFunctionPointerChecked((IntPtr)vkCreateWin32SurfaceKHRPtr, "vkCreateWin32SurfaceKHR", "VK_KHR_win32_surface");
            return vkCreateWin32SurfaceKHRPtr(instance.Handle, pCreateInfo, pAllocator, pSurface);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyDebugReportCallbackEXTPtr;

        /// <summary>
        /// Calls <c>vkDestroyDebugReportCallbackEXT</c>.
        /// </summary>
        public void DestroyDebugReportCallback(Instance instance, DebugReportCallbackEXT callback, AllocationCallbacks* pAllocator = null)
        {
            CheckFunctionPointerChecked((IntPtr)vkDestroyDebugReportCallbackEXTPtr, "vkDestroyDebugReportCallbackEXT", "VK_EXT_debug_report");
            vkDestroyDebugReportCallbackEXTPtr(instance.Handle, callback.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyDebugUtilsMessengerEXTPtr;

        /// <summary>
        /// Calls <c>vkDestroyDebugUtilsMessengerEXT</c>.
        /// </summary>
        public void DestroyDebugUtilsMessenger(Instance instance, DebugUtilsMessengerEXT messenger, AllocationCallbacks* pAllocator = null)
        {
            CheckFunctionPointerChecked((IntPtr)vkDestroyDebugUtilsMessengerEXTPtr, "vkDestroyDebugUtilsMessengerEXT", "VK_EXT_debug_utils");
            vkDestroyDebugUtilsMessengerEXTPtr(instance.Handle, messenger.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroySurfaceKHRPtr;

        /// <summary>
        /// Calls <c>vkDestroySurfaceKHR</c>.
        /// </summary>
        public void DestroySurface(Instance instance, SurfaceKHR surface, AllocationCallbacks* pAllocator = null)
        {
            CheckFunctionPointerChecked((IntPtr)vkDestroySurfaceKHRPtr, "vkDestroySurfaceKHR", "VK_KHR_surface");
            vkDestroySurfaceKHRPtr(instance.Handle, surface.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, SurfaceCapabilitiesKHR*, Result> vkGetPhysicalDeviceSurfaceCapabilitiesKHRPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceSurfaceCapabilitiesKHR</c>.
        /// </summary>
        public Result GetPhysicalDeviceSurfaceCapabilities(PhysicalDevice physicalDevice, SurfaceKHR surface, SurfaceCapabilitiesKHR* pSurfaceCapabilities)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetPhysicalDeviceSurfaceCapabilitiesKHRPtr, "vkGetPhysicalDeviceSurfaceCapabilitiesKHR", "VK_KHR_surface");
            return vkGetPhysicalDeviceSurfaceCapabilitiesKHRPtr(physicalDevice.Handle, surface.Handle, pSurfaceCapabilities);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, SurfaceFormatKHR*, Result> vkGetPhysicalDeviceSurfaceFormatsKHRPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceSurfaceFormatsKHR</c>.
        /// </summary>
        public Result GetPhysicalDeviceSurfaceFormats(PhysicalDevice physicalDevice, SurfaceKHR surface, uint* pSurfaceFormatCount, SurfaceFormatKHR* pSurfaceFormats)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetPhysicalDeviceSurfaceFormatsKHRPtr, "vkGetPhysicalDeviceSurfaceFormatsKHR", "VK_KHR_surface");
            return vkGetPhysicalDeviceSurfaceFormatsKHRPtr(physicalDevice.Handle, surface.Handle, pSurfaceFormatCount, pSurfaceFormats);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, PresentModeKHR*, Result> vkGetPhysicalDeviceSurfacePresentModesKHRPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceSurfacePresentModesKHR</c>.
        /// </summary>
        public Result GetPhysicalDeviceSurfacePresentModes(PhysicalDevice physicalDevice, SurfaceKHR surface, uint* pPresentModeCount, PresentModeKHR* pPresentModes)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetPhysicalDeviceSurfacePresentModesKHRPtr, "vkGetPhysicalDeviceSurfacePresentModesKHR", "VK_KHR_surface");
            return vkGetPhysicalDeviceSurfacePresentModesKHRPtr(physicalDevice.Handle, surface.Handle, pPresentModeCount, pPresentModes);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, ulong, Bool32*, Result> vkGetPhysicalDeviceSurfaceSupportKHRPtr;

        /// <summary>
        /// Calls <c>vkGetPhysicalDeviceSurfaceSupportKHR</c>.
        /// </summary>
        public Result GetPhysicalDeviceSurfaceSupport(PhysicalDevice physicalDevice, uint queueFamilyIndex, SurfaceKHR surface, Bool32* pSupported)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetPhysicalDeviceSurfaceSupportKHRPtr, "vkGetPhysicalDeviceSurfaceSupportKHR", "VK_KHR_surface");
            return vkGetPhysicalDeviceSurfaceSupportKHRPtr(physicalDevice.Handle, queueFamilyIndex, surface.Handle, pSupported);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, void> vkQueueEndDebugUtilsLabelEXTPtr;

        /// <summary>
        /// Calls <c>vkQueueEndDebugUtilsLabelEXT</c>.
        /// </summary>
        public void QueueEndDebugUtilsLabel(Queue queue)
        {
            CheckFunctionPointerChecked((IntPtr)vkQueueEndDebugUtilsLabelEXTPtr, "vkQueueEndDebugUtilsLabelEXT", "VK_EXT_debug_utils");
            vkQueueEndDebugUtilsLabelEXTPtr(queue.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsObjectNameInfoEXT*, Result> vkSetDebugUtilsObjectNameEXTPtr;

        /// <summary>
        /// Calls <c>vkSetDebugUtilsObjectNameEXT</c>.
        /// </summary>
        public Result SetDebugUtilsObjectName(Device device, DebugUtilsObjectNameInfoEXT* pNameInfo)
        {
            CheckFunctionPointerChecked((IntPtr)vkSetDebugUtilsObjectNameEXTPtr, "vkSetDebugUtilsObjectNameEXT", "VK_EXT_debug_utils");
            return vkSetDebugUtilsObjectNameEXTPtr(device.Handle, pNameInfo);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsObjectTagInfoEXT*, Result> vkSetDebugUtilsObjectTagEXTPtr;

        /// <summary>
        /// Calls <c>vkSetDebugUtilsObjectTagEXT</c>.
        /// </summary>
        public Result SetDebugUtilsObjectTag(Device device, DebugUtilsObjectTagInfoEXT* pTagInfo)
        {
            CheckFunctionPointerChecked((IntPtr)vkSetDebugUtilsObjectTagEXTPtr, "vkSetDebugUtilsObjectTagEXT", "VK_EXT_debug_utils");
            return vkSetDebugUtilsObjectTagEXTPtr(device.Handle, pTagInfo);
        }

        /// <summary>
        /// From here on the pointers belong to device extensions and are set by
        /// LoadDeviceExtensionLevelFunctionPointers.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, ulong, uint*, Result> vkAcquireNextImageKHRPtr;

        /// <summary>
        /// Calls <c>vkAcquireNextImageKHR</c>.
        /// </summary>
        public Result AcquireNextImage(Device device, SwapchainKHR swapchain, ulong timeout, Semaphore semaphore, Fence fence, uint* pImageIndex)
        {
            CheckFunctionPointerChecked((IntPtr)vkAcquireNextImageKHRPtr, "vkAcquireNextImageKHR", "VK_KHR_swapchain");
            return vkAcquireNextImageKHRPtr(device.Handle, swapchain.Handle, timeout, semaphore.Handle, fence.Handle, pImageIndex);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, ushort, void> vkCmdSetLineStippleEXTPtr;

        /// <summary>
        /// Calls <c>vkCmdSetLineStippleEXT</c>.
        /// </summary>
        public void CmdSetLineStipple(CommandBuffer commandBuffer, uint lineStippleFactor, ushort lineStipplePattern)
        {
            CheckFunctionPointerChecked((IntPtr)vkCmdSetLineStippleEXTPtr, "vkCmdSetLineStippleEXT", "VK_EXT_line_rasterization");
            vkCmdSetLineStippleEXTPtr(commandBuffer.Handle, lineStippleFactor, lineStipplePattern);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, SwapchainCreateInfoKHR*, AllocationCallbacks*, SwapchainKHR*, Result> vkCreateSwapchainKHRPtr;

        /// <summary>
        /// Calls <c>vkCreateSwapchainKHR</c>.
        /// </summary>
        public Result CreateSwapchain(Device device, SwapchainCreateInfoKHR* pCreateInfo, AllocationCallbacks* pAllocator, SwapchainKHR* pSwapchain)
        {
            CheckFunctionPointerChecked((IntPtr)vkCreateSwapchainKHRPtr, "vkCreateSwapchainKHR", "VK_KHR_swapchain");
            return vkCreateSwapchainKHRPtr(device.Handle, pCreateInfo, pAllocator, pSwapchain);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroySwapchainKHRPtr;

        /// <summary>
        /// Calls <c>vkDestroySwapchainKHR</c>.
        /// </summary>
        public void DestroySwapchain(Device device, SwapchainKHR swapchain, AllocationCallbacks* pAllocator = null)
        {
            CheckFunctionPointerChecked((IntPtr)vkDestroySwapchainKHRPtr, "vkDestroySwapchainKHR", "VK_KHR_swapchain");
            vkDestroySwapchainKHRPtr(device.Handle, swapchain.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DeviceFaultCountsEXT*, DeviceFaultInfoEXT*, Result> vkGetDeviceFaultInfoEXTPtr;

        /// <summary>
        /// Calls <c>vkGetDeviceFaultInfoEXT</c>.
        /// </summary>
        public Result GetDeviceFaultInfo(Device device, DeviceFaultCountsEXT* pFaultCounts, DeviceFaultInfoEXT* pFaultInfo)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetDeviceFaultInfoEXTPtr, "vkGetDeviceFaultInfoEXT", "VK_EXT_device_fault");
            return vkGetDeviceFaultInfoEXTPtr(device.Handle, pFaultCounts, pFaultInfo);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, MemoryGetFdInfoKHR*, int*, Result> vkGetMemoryFdKHRPtr;

        /// <summary>
        /// Calls <c>vkGetMemoryFdKHR</c>.
        /// </summary>
        public Result GetMemoryFd(Device device, MemoryGetFdInfoKHR* pGetFdInfo, int* pFd)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetMemoryFdKHRPtr, "vkGetMemoryFdKHR", "VK_KHR_external_memory_fd");
            return vkGetMemoryFdKHRPtr(device.Handle, pGetFdInfo, pFd);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, MemoryGetWin32HandleInfoKHR*, IntPtr*, Result> vkGetMemoryWin32HandleKHRPtr;

        /// <summary>
        /// Calls <c>vkGetMemoryWin32HandleKHR</c>.
        /// </summary>
        public Result GetMemoryWin32Handle(Device device, MemoryGetWin32HandleInfoKHR* pGetWin32HandleInfo, IntPtr* pHandle)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetMemoryWin32HandleKHRPtr, "vkGetMemoryWin32HandleKHR", "VK_KHR_external_memory_win32");
            return vkGetMemoryWin32HandleKHRPtr(device.Handle, pGetWin32HandleInfo, pHandle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ExternalMemoryHandleTypeFlags, IntPtr, MemoryWin32HandlePropertiesKHR*, Result> vkGetMemoryWin32HandlePropertiesKHRPtr;

        /// <summary>
        /// Calls <c>vkGetMemoryWin32HandlePropertiesKHR</c>.
        /// </summary>
        public Result GetMemoryWin32HandleProperties(Device device, ExternalMemoryHandleTypeFlags handleType, IntPtr handle, MemoryWin32HandlePropertiesKHR* pMemoryWin32HandleProperties)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetMemoryWin32HandlePropertiesKHRPtr, "vkGetMemoryWin32HandlePropertiesKHR", "VK_KHR_external_memory_win32");
            return vkGetMemoryWin32HandlePropertiesKHRPtr(device.Handle, handleType, handle, pMemoryWin32HandleProperties);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, SemaphoreGetFdInfoKHR*, int*, Result> vkGetSemaphoreFdKHRPtr;

        /// <summary>
        /// Calls <c>vkGetSemaphoreFdKHR</c>.
        /// </summary>
        public Result GetSemaphoreFd(Device device, SemaphoreGetFdInfoKHR* pGetFdInfo, int* pFd)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetSemaphoreFdKHRPtr, "vkGetSemaphoreFdKHR", "VK_KHR_external_semaphore_fd");
            return vkGetSemaphoreFdKHRPtr(device.Handle, pGetFdInfo, pFd);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, SemaphoreGetWin32HandleInfoKHR*, IntPtr*, Result> vkGetSemaphoreWin32HandleKHRPtr;

        /// <summary>
        /// Calls <c>vkGetSemaphoreWin32HandleKHR</c>.
        /// </summary>
        public Result GetSemaphoreWin32Handle(Device device, SemaphoreGetWin32HandleInfoKHR* pGetWin32HandleInfo, IntPtr* pHandle)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetSemaphoreWin32HandleKHRPtr, "vkGetSemaphoreWin32HandleKHR", "VK_KHR_external_semaphore_win32");
            return vkGetSemaphoreWin32HandleKHRPtr(device.Handle, pGetWin32HandleInfo, pHandle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, Image*, Result> vkGetSwapchainImagesKHRPtr;

        /// <summary>
        /// Calls <c>vkGetSwapchainImagesKHR</c>.
        /// </summary>
        public Result GetSwapchainImages(Device device, SwapchainKHR swapchain, uint* pSwapchainImageCount, Image* pSwapchainImages)
        {
            CheckFunctionPointerChecked((IntPtr)vkGetSwapchainImagesKHRPtr, "vkGetSwapchainImagesKHR", "VK_KHR_swapchain");
            return vkGetSwapchainImagesKHRPtr(device.Handle, swapchain.Handle, pSwapchainImageCount, pSwapchainImages);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PresentInfoKHR*, Result> vkQueuePresentKHRPtr;

        /// <summary>
        /// Calls <c>vkQueuePresentKHR</c>.
        /// </summary>
        public Result QueuePresent(Queue queue, PresentInfoKHR* pPresentInfo)
        {
            CheckFunctionPointerChecked((IntPtr)vkQueuePresentKHRPtr, "vkQueuePresentKHR", "VK_KHR_swapchain");
            return vkQueuePresentKHRPtr(queue.Handle, pPresentInfo);
        }

        /// <summary>
        /// The zero instance handle limits this to global commands; it must run before
        /// CreateInstance or the two enumeration queries are called.
        /// </summary>
        private static void LoadStaticFunctionPointers()
        {
            vkCreateInstancePtr = (delegate* unmanaged[Stdcall]<InstanceCreateInfo*, AllocationCallbacks*, Instance*, Result>)GetInstanceProcAddr(IntPtr.Zero, "vkCreateInstance");
            vkEnumerateInstanceExtensionPropertiesPtr = (delegate* unmanaged[Stdcall]<byte*, uint*, ExtensionProperties*, Result>)GetInstanceProcAddr(IntPtr.Zero, "vkEnumerateInstanceExtensionProperties");
            vkEnumerateInstanceLayerPropertiesPtr = (delegate* unmanaged[Stdcall]<uint*, LayerProperties*, Result>)GetInstanceProcAddr(IntPtr.Zero, "vkEnumerateInstanceLayerProperties");
            vkEnumerateInstanceVersionPtr = (delegate* unmanaged[Stdcall]<uint*, Result>)GetInstanceProcAddr(IntPtr.Zero, "vkEnumerateInstanceVersion");
        }

        /// <summary>
        /// loadFunction is supplied by the caller and is called with the raw instance handle;
        /// apiVersion decides which 1.1 entry points are requested.
        /// </summary>
        private void LoadInstanceLevelFunctionPointers(IntPtr instance, LoadFunctionDelegate loadFunction, Version32 apiVersion)
        {
            vkCreateDevicePtr = (delegate* unmanaged[Stdcall]<IntPtr, DeviceCreateInfo*, AllocationCallbacks*, Device*, Result>)loadFunction(instance, "vkCreateDevice");
            vkDestroyInstancePtr = (delegate* unmanaged[Stdcall]<IntPtr, AllocationCallbacks*, void>)loadFunction(instance, "vkDestroyInstance");
            vkEnumerateDeviceExtensionPropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, byte*, uint*, ExtensionProperties*, Result>)loadFunction(instance, "vkEnumerateDeviceExtensionProperties");
            vkEnumeratePhysicalDevicesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint*, PhysicalDevice*, Result>)loadFunction(instance, "vkEnumeratePhysicalDevices");
            vkGetPhysicalDeviceFeaturesPtr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceFeatures*, void>)loadFunction(instance, "vkGetPhysicalDeviceFeatures");
            // Example: for 1.0, Major is 1 and Minor is 0, so the test fails and the pointer stays
            // null; for 1.3 or 2.0 the test passes and the pointer is loaded.
            if (apiVersion.Major > 1 || apiVersion.Minor >= 1) vkGetPhysicalDeviceFeatures2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceFeatures2*, void>)loadFunction(instance, "vkGetPhysicalDeviceFeatures2");
            vkGetPhysicalDeviceFormatPropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, Format, FormatProperties*, void>)loadFunction(instance, "vkGetPhysicalDeviceFormatProperties");
            vkGetPhysicalDeviceImageFormatPropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, Format, ImageType, ImageTiling, ImageUsageFlags, ImageCreateFlags, ImageFormatProperties*, Result>)loadFunction(instance, "vkGetPhysicalDeviceImageFormatProperties");
            if (apiVersion.Major > 1 || apiVersion.Minor >= 1) vkGetPhysicalDeviceImageFormatProperties2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceImageFormatInfo2*, ImageFormatProperties2*, Result>)loadFunction(instance, "vkGetPhysicalDeviceImageFormatProperties2");
            vkGetPhysicalDeviceMemoryPropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceMemoryProperties*, void>)loadFunction(instance, "vkGetPhysicalDeviceMemoryProperties");
            if (apiVersion.Major > 1 || apiVersion.Minor >= 1) vkGetPhysicalDeviceMemoryProperties2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceMemoryProperties2*, void>)loadFunction(instance, "vkGetPhysicalDeviceMemoryProperties2");
            vkGetPhysicalDevicePropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceProperties*, void>)loadFunction(instance, "vkGetPhysicalDeviceProperties");
            vkGetPhysicalDeviceQueueFamilyPropertiesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint*, QueueFamilyProperties*, void>)loadFunction(instance, "vkGetPhysicalDeviceQueueFamilyProperties");
        }

        private void LoadInstanceExtensionLevelFunctionPointers(IntPtr instance, LoadFunctionDelegate loadFunction, SupportedInstanceExtensions enabledInstanceExtensions)
        {
            // The flags accumulate across calls, and bits that are absent leave their pointers
            // unchanged, so a later call can add extensions without clearing earlier ones.
            LoadedInstanceExtensions |= enabledInstanceExtensions;
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkCmdEndDebugUtilsLabelEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, void>)loadFunction(instance, "vkCmdEndDebugUtilsLabelEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrAndroidSurface) != 0) vkCreateAndroidSurfaceKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, AndroidSurfaceCreateInfoKHR*, AllocationCallbacks*, SurfaceKHR*, Result>)loadFunction(instance, "vkCreateAndroidSurfaceKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugReport) != 0) vkCreateDebugReportCallbackEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, DebugReportCallbackCreateInfoEXT*, AllocationCallbacks*, DebugReportCallbackEXT*, Result>)loadFunction(instance, "vkCreateDebugReportCallbackEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkCreateDebugUtilsMessengerEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsMessengerCreateInfoEXT*, AllocationCallbacks*, DebugUtilsMessengerEXT*, Result>)loadFunction(instance, "vkCreateDebugUtilsMessengerEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrWin32Surface) != 0) vkCreateWin32SurfaceKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, Win32SurfaceCreateInfoKHR*, AllocationCallbacks*, SurfaceKHR*, Result>)loadFunction(instance, "vkCreateWin32SurfaceKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugReport) != 0) vkDestroyDebugReportCallbackEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(instance, "vkDestroyDebugReportCallbackEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkDestroyDebugUtilsMessengerEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(instance, "vkDestroyDebugUtilsMessengerEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrSurface) != 0) vkDestroySurfaceKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(instance, "vkDestroySurfaceKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrSurface) != 0) vkGetPhysicalDeviceSurfaceCapabilitiesKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, SurfaceCapabilitiesKHR*, Result>)loadFunction(instance, "vkGetPhysicalDeviceSurfaceCapabilitiesKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrSurface) != 0) vkGetPhysicalDeviceSurfaceFormatsKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, SurfaceFormatKHR*, Result>)loadFunction(instance, "vkGetPhysicalDeviceSurfaceFormatsKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrSurface) != 0) vkGetPhysicalDeviceSurfacePresentModesKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, PresentModeKHR*, Result>)loadFunction(instance, "vkGetPhysicalDeviceSurfacePresentModesKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.KhrSurface) != 0) vkGetPhysicalDeviceSurfaceSupportKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, ulong, Bool32*, Result>)loadFunction(instance, "vkGetPhysicalDeviceSurfaceSupportKHR");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkQueueEndDebugUtilsLabelEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, void>)loadFunction(instance, "vkQueueEndDebugUtilsLabelEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkSetDebugUtilsObjectNameEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsObjectNameInfoEXT*, Result>)loadFunction(instance, "vkSetDebugUtilsObjectNameEXT");
            if ((enabledInstanceExtensions & SupportedInstanceExtensions.ExtDebugUtils) != 0) vkSetDebugUtilsObjectTagEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, DebugUtilsObjectTagInfoEXT*, Result>)loadFunction(instance, "vkSetDebugUtilsObjectTagEXT");
            // Falls back to the KHR-suffixed name only when the core pointer is still null, so
            // this only takes effect after a 1.0 LoadInstanceLevelFunctionPointers. The three
            // guarded wrappers then work under either path.
            if (vkGetPhysicalDeviceFeatures2Ptr == null && (enabledInstanceExtensions & SupportedInstanceExtensions.KhrGetPhysicalDeviceProperties2) != 0) vkGetPhysicalDeviceFeatures2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceFeatures2*, void>)loadFunction(instance, "vkGetPhysicalDeviceFeatures2KHR");
            // Same fallback for the image-format query, on the same condition.
            if (vkGetPhysicalDeviceImageFormatProperties2Ptr == null && (enabledInstanceExtensions & SupportedInstanceExtensions.KhrGetPhysicalDeviceProperties2) != 0) vkGetPhysicalDeviceImageFormatProperties2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceImageFormatInfo2*, ImageFormatProperties2*, Result>)loadFunction(instance, "vkGetPhysicalDeviceImageFormatProperties2KHR");
            // Same fallback for the memory-properties query, on the same condition.
            if (vkGetPhysicalDeviceMemoryProperties2Ptr == null && (enabledInstanceExtensions & SupportedInstanceExtensions.KhrGetPhysicalDeviceProperties2) != 0) vkGetPhysicalDeviceMemoryProperties2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, PhysicalDeviceMemoryProperties2*, void>)loadFunction(instance, "vkGetPhysicalDeviceMemoryProperties2KHR");
        }

        private void LoadDeviceExtensionLevelFunctionPointers(SupportedDeviceExtensions enabledDeviceExtensions)
        {
            // The device-extension flags accumulate the same way as the instance ones.
            LoadedDeviceExtensions |= enabledDeviceExtensions;
            // Device-extension commands are resolved with GetInstanceProcAddr on
            // ParentInstance.Handle rather than through the loadFunction delegate used for
            // instance commands.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrSwapchain)) != 0) vkAcquireNextImageKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, ulong, uint*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkAcquireNextImageKHR");
            // Either line-rasterization flag triggers the lookup; the KHR name is tried first.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.ExtLineRasterization | SupportedDeviceExtensions.KhrLineRasterization)) != 0) vkCmdSetLineStippleEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, ushort, void>)GetInstanceProcAddr(ParentInstance.Handle, "vkCmdSetLineStippleKHR");
            // The EXT name is looked up only when the KHR lookup returned null, so the single
            // pointer field ends up holding whichever entry point resolved.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.ExtLineRasterization | SupportedDeviceExtensions.KhrLineRasterization)) != 0) if (vkCmdSetLineStippleEXTPtr == null) vkCmdSetLineStippleEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, ushort, void>)GetInstanceProcAddr(ParentInstance.Handle, "vkCmdSetLineStippleEXT");
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrSwapchain)) != 0) vkCreateSwapchainKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, SwapchainCreateInfoKHR*, AllocationCallbacks*, SwapchainKHR*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkCreateSwapchainKHR");
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrSwapchain)) != 0) vkDestroySwapchainKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)GetInstanceProcAddr(ParentInstance.Handle, "vkDestroySwapchainKHR");
            // Loaded only with VK_EXT_device_fault; the fault-info wrapper checks this pointer.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.ExtDeviceFault)) != 0) vkGetDeviceFaultInfoEXTPtr = (delegate* unmanaged[Stdcall]<IntPtr, DeviceFaultCountsEXT*, DeviceFaultInfoEXT*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetDeviceFaultInfoEXT");
            // The fd and Win32 external memory pointers depend on separate flags, so a device
            // usually gets only one platform's set.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrExternalMemoryFd)) != 0) vkGetMemoryFdKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, MemoryGetFdInfoKHR*, int*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetMemoryFdKHR");
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrExternalMemoryWin32)) != 0) vkGetMemoryWin32HandleKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, MemoryGetWin32HandleInfoKHR*, IntPtr*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetMemoryWin32HandleKHR");
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrExternalMemoryWin32)) != 0) vkGetMemoryWin32HandlePropertiesKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ExternalMemoryHandleTypeFlags, IntPtr, MemoryWin32HandlePropertiesKHR*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetMemoryWin32HandlePropertiesKHR");
            // External semaphore pointers follow the same per-platform split as the memory ones.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrExternalSemaphoreFd)) != 0) vkGetSemaphoreFdKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, SemaphoreGetFdInfoKHR*, int*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetSemaphoreFdKHR");
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrExternalSemaphoreWin32)) != 0) vkGetSemaphoreWin32HandleKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, SemaphoreGetWin32HandleInfoKHR*, IntPtr*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetSemaphoreWin32HandleKHR");
            // All four swapchain commands hang on the single KhrSwapchain flag.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrSwapchain)) != 0) vkGetSwapchainImagesKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint*, Image*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkGetSwapchainImagesKHR");
            // Without KhrSwapchain this pointer stays unset, and QueuePresent's pointer check
            // fails.
            if ((enabledDeviceExtensions & (SupportedDeviceExtensions.KhrSwapchain)) != 0) vkQueuePresentKHRPtr = (delegate* unmanaged[Stdcall]<IntPtr, PresentInfoKHR*, Result>)GetInstanceProcAddr(ParentInstance.Handle, "vkQueuePresentKHR");
        }
    }
}
