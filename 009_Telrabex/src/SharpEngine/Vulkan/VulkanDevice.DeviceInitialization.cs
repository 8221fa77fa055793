/*
 * Builds a VulkanDevice from engine options and an optional surface source. It first reuses the
 * first Vulkan instance that is not disposed, warning when that instance lacks the requested
 * surface support, validation or extensions, or otherwise creates one under a lock. It then takes
 * the surface from the provider or the native handle and picks a physical device by the selection
 * type, falling back to the default choice. Finally it constructs the device. Each failing stage
 * is rethrown as SharpEngineException, with the last Vulkan validation message appended when one
 * was logged after that stage cleared it.
 */
using System.Collections.Concurrent;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Static factory behind the public creation paths. A null engineOptions means defaults. The
    /// provider, when given, takes priority over vulkanNativeSurface, and either may be absent. It
    /// returns a fully constructed device or throws SharpEngineException; it never returns null.
    /// </summary>
    private static VulkanDevice CreateVulkanDevice(EngineCreateOptions? engineOptions, VulkanSurfaceProvider? vulkanSurfaceProvider, SurfaceKHR vulkanNativeSurface, string? name = null)
    {
        // Replacing null with a default options object lets every later step read options without
        // null checks.
        engineOptions ??= new EngineCreateOptions();

        VulkanInstance vulkan;
        SurfaceKHR vulkanSurface;

        // Fast path without the lock. An existing instance is never recreated, so options it
        // cannot honour are only logged as warnings and the device is still created on it.
        if (VulkanInstance.FirstVulkanInstance != null && !VulkanInstance.FirstVulkanInstance.IsDisposed)
        {
                vulkan = VulkanInstance.FirstVulkanInstance;

                if (engineOptions.EnableSurfaceSupport && !vulkan.IsVulkanSurfaceSupported)
                    Log.Warn?.Write(logCategory, Texts.LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutSurface);

                // Two cases are told apart: the instance was created without validation requested,
                // or it was requested but is not active. Each gets its own warning text.
                if (engineOptions.EnableStandardValidation && !vulkan.IsStandardValidationEnabled)
                {
                    if (!vulkan.CreateOptions.EnableStandardValidation)
                        Log.Warn?.Write(logCategory, Texts.LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutStandardValidation);
                    else
                        Log.Warn?.Write(logCategory, Texts.LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithUsedVkLayerDebugReportFlag);
                }

                if (engineOptions.RequiredInstanceExtensionNames != null)
                {
                    // check if additional extensions are supported
                    string? missingExtensions = null;
                    // Only names that the existing instance did not enable are collected. If
                    // EnabledInstanceExtensionNames is null, nothing is reported as missing.
                    foreach (string extensionName in engineOptions.RequiredInstanceExtensionNames)
                    {
                        if (vulkan.EnabledInstanceExtensionNames != null && !vulkan.EnabledInstanceExtensionNames.Contains(extensionName))
                        {
                            // The list starts as null, so "nothing missing" stays distinguishable
                            // from a non-empty list. For example, missing "A" and "B" builds "A,
                            // B, ", which is trimmed below to "A, B".
                            missingExtensions ??= "";
                            missingExtensions += extensionName + ", ";
                        }
                    }

                    if (missingExtensions != null)
                    {
                        missingExtensions = missingExtensions.Substring(0, missingExtensions.Length - 2); // remove last 2 characters (", ")
                        Log.Warn?.Write(logCategory, Texts.LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutRequiredExtensions + missingExtensions + ".");
                    }
                }
        }
        else
        {
            // Double-checked locking: a caller that waited here while another thread created the
            // instance reuses that instance instead of creating a second one. Note that this inner
            // reuse path skips the option-mismatch warnings above.
            lock (_createLock)
            {
                // once again check if the instance was not created while waiting for the lock
                if (VulkanInstance.FirstVulkanInstance != null && !VulkanInstance.FirstVulkanInstance.IsDisposed)
                {
                    vulkan = VulkanInstance.FirstVulkanInstance;
                }
                else
                {
                    try
                    {
                        // Cleared before the call, so any validation message present in the catch
                        // block was produced by this creation attempt and not an earlier one.
                        Log.LastVulkanValidationMessage = null;

                        vulkan = VulkanInstance.Create(engineOptions);
                    }
                    catch (Exception ex)
                    {
                        // The validation message is appended only when the validation layer logged
                        // something, so the reported error carries the layer's explanation
                        // alongside the exception text.
                        var message = Texts.EXCEPTION_VulkanInstanceInitializeFailed + ex.Message;
                        if (Log.LastVulkanValidationMessage != null)
                            message += Texts.EXCEPTION_VulkanInstanceInitializeFailedWithValidationMessage + Log.LastVulkanValidationMessage;

                        throw new SharpEngineException(message, ex);
                    }
                }
            }
        }

        // we could use the same surface that we already use in Vulkan instance
        if (vulkanSurfaceProvider != null)
        {
            try
            {
                Log.LastVulkanValidationMessage = null;

                // The provider needs the instance handle, so the surface can only be obtained
                // after the instance has been chosen or created.
                vulkanSurface = vulkanSurfaceProvider.GetVulkanSurface(vulkan.Instance);
            }
            catch (Exception ex)
            {
                var message = Texts.EXCEPTION_SurfaceProviderReturnedInvalidSurface + ex.Message;
                if (Log.LastVulkanValidationMessage != null)
                    message += Texts.EXCEPTION_VulkanInstanceInitializeFailedWithValidationMessage + Log.LastVulkanValidationMessage;

                throw new SharpEngineException(message, ex);
            }
        }
        else
        {
            // With no provider, the native handle is used as given, which may be a null handle.
            // Selection code below receives it unchanged.
            vulkanSurface = vulkanNativeSurface;
        }
        
        var physicalDeviceDetails = vulkan.AllPhysicalDeviceDetails;
        // An empty device list fails here, before any selection strategy runs, so the later code
        // can index element 0 without checking.
        if (physicalDeviceDetails.Length == 0)
            throw new SharpEngineException(Texts.EXCEPTION_NoPhysicalDevice);


        // Physical device selection
        var selectedPhysicalDevice = PhysicalDevice.Null;
        // Local copy, so fallbacks can downgrade the strategy to DefaultDevice without mutating
        // the caller's options.
        var deviceSelectionType   = engineOptions.DeviceSelectionType;

        if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.CustomDeviceId)
        {
            // The first device whose DeviceID equals CustomDeviceId wins. If none matches, the
            // strategy drops to DefaultDevice.
            for (int i = 0; i < physicalDeviceDetails.Length; i++)
            {
                if (physicalDeviceDetails[i].DeviceProperties.DeviceID == engineOptions.CustomDeviceId)
                {
                    selectedPhysicalDevice = physicalDeviceDetails[i].PhysicalDevice;
                    break;
                }
            }

            if (selectedPhysicalDevice.IsNull())
            {
                Log.Warn?.Write($"Device with ID {engineOptions.CustomDeviceId} was not found. Using default physical device.");
                deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice;
            }
        }

        if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.CustomDeviceSelectionFunc)
        {
            if (engineOptions.CustomDeviceSelectionFunc == null)
            {
                Log.Warn?.Write("CustomDeviceSelectionFunc is not set. Using default physical device.");
                deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice;
            }
            else
            {
                try
                {
                    // A null handle from the callback explicitly requests default selection. Any
                    // exception it throws is wrapped so callers see a SharpEngineException.
                    selectedPhysicalDevice = engineOptions.CustomDeviceSelectionFunc(physicalDeviceDetails, vulkanSurface);

                    if (selectedPhysicalDevice.IsNull()) // null means that we should use default selection
                        deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice;
                }
                catch (Exception ex)
                {
                    throw new SharpEngineException("Exception occured in CustomDeviceSelectionFunc: " + ex.Message, ex);
                }
            }
        }

        // Runs only when nothing has been selected yet. Each branch either selects a device or
        // sets DefaultDevice, so the fallback block at the end still gets a chance.
        if (selectedPhysicalDevice.IsNull())
        {
            if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.BestPhysicalDevice)
            {
                try
                {
                    // A null result from GetBestPhysicalDevice is not treated as an error here; it
                    // falls through to the first-supported fallback below.
                    selectedPhysicalDevice = vulkan.GetBestPhysicalDevice(vulkanSurface);
                }
                catch (Exception ex)
                {
                    throw new SharpEngineException("Get best physical device failed: " + ex.Message, ex);
                }
            }
            // try to use a secondary device - when available
            else if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.SecondarySystemDeviceWhenAvailable)
            {
                // "Secondary" means index 1 in the order of AllPhysicalDeviceDetails. With a
                // single device, the strategy falls back to default.
                if (physicalDeviceDetails.Length > 1)
                {
                    selectedPhysicalDevice = physicalDeviceDetails[1].PhysicalDevice;
                }
                else
                {
                    Log.Warn?.Write("SecondaryDeviceWhenAvailable set but no secondary devices found. Using default physical device.");
                    deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice; // continue into next if
                }
            }

            else if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferNVIDIADevice || 
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferAmdDevice || 
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferIntelDevice ||
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferArmDevice)
            {
                // The enum value itself is compared with VendorID, so these enum members' numeric
                // values must equal the Vulkan vendor IDs. The first device from that vendor wins.
                var requestedVendorId = (uint)deviceSelectionType;

                for (int i = 0; i < physicalDeviceDetails.Length; i++)
                {
                    if (physicalDeviceDetails[i].DeviceProperties.VendorID == requestedVendorId)
                    {
                        selectedPhysicalDevice = physicalDeviceDetails[i].PhysicalDevice;
                        break;
                    }
                }

                if (selectedPhysicalDevice.IsNull()) // not found
                { 
                    Log.Warn?.Write($"PreferedDevice is set to {deviceSelectionType} but no device with matching VendorId found. Using default physical device.");
                    deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice; // continue into next if
                }
            }
            else if (deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferDedicatedGpu || 
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferIntegratedGpu || 
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferVirtualGpu || 
                deviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.PreferCpuDevice)
            {
                PhysicalDeviceType requestedDeviceType;

                switch (deviceSelectionType)
                {
                    case EngineCreateOptions.DeviceSelectionTypes.PreferCpuDevice:
                        requestedDeviceType = PhysicalDeviceType.Cpu;
                        break;

                    case EngineCreateOptions.DeviceSelectionTypes.PreferIntegratedGpu:
                        requestedDeviceType = PhysicalDeviceType.IntegratedGpu;
                        break;

                    case EngineCreateOptions.DeviceSelectionTypes.PreferDedicatedGpu:
                        requestedDeviceType = PhysicalDeviceType.DiscreteGpu;
                        break;

                    case EngineCreateOptions.DeviceSelectionTypes.PreferVirtualGpu:
                        requestedDeviceType = PhysicalDeviceType.VirtualGpu;
                        break;

                    // The enclosing condition admits only the four cases above, so this default
                    // exists just to give requestedDeviceType a definite value.
                    default:
                        requestedDeviceType = PhysicalDeviceType.Other;
                        break;
                }

                // The first device with the requested type wins, in enumeration order. For
                // example, with an integrated GPU at index 0 and a discrete one at index 1,
                // PreferDedicatedGpu selects index 1.
                for (int i = 0; i < physicalDeviceDetails.Length; i++)
                {
                    if (physicalDeviceDetails[i].DeviceProperties.DeviceType == requestedDeviceType)
                    {
                        selectedPhysicalDevice = physicalDeviceDetails[i].PhysicalDevice;
                        break;
                    }
                }

                if (selectedPhysicalDevice.IsNull()) // not found
                {
                    Log.Warn?.Write($"PreferedDevice is set to {deviceSelectionType} but no matching device is found. Using default physical device.");
                    deviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.DefaultDevice; // continue into next if
                }
            }

            // Final fallback for DefaultDevice, for any strategy not handled above, and for every
            // branch that found nothing.
            if (selectedPhysicalDevice.IsNull())
            {
                try
                {
                    selectedPhysicalDevice = vulkan.GetFirstSupportedPhysicalDevice(vulkanSurface);
                }
                catch (Exception ex)
                {
                    throw new SharpEngineException("Get supported physical device failed: " + ex.Message, ex);
                }
            }
        }

        // Reached when even the first-supported lookup returned a null handle.
        if (selectedPhysicalDevice.IsNull())
            throw new SharpEngineException("No supported physical device is found");


        // The primary system device is defined as the first enumerated device, regardless of the
        // strategy that chose it.
        bool isPrimarySystemDevice    = physicalDeviceDetails[0].PhysicalDevice == selectedPhysicalDevice;
        PhysicalDeviceDetails? details = null;

        for (int i = 0; i < physicalDeviceDetails.Length; i++)
        {
            // Handles are compared to reuse the cached details. A device returned by the custom
            // callback that is not in the list gets new details built below.
            if (physicalDeviceDetails[i].PhysicalDevice.Handle == selectedPhysicalDevice.Handle)
            {
                details = physicalDeviceDetails[i];
                break;
            }
        }

        if (details == null)
            details = new PhysicalDeviceDetails(vulkan, selectedPhysicalDevice);


        VulkanDevice device;
        try
        {
            Log.LastVulkanValidationMessage = null;

            device = new VulkanDevice(vulkan, details, vulkanSurface, engineOptions, name);

            // The provider and native surface are assigned only when the constructor left these
            // fields unset, so values the constructor set take precedence.
            if (vulkanSurfaceProvider != null && device.surfaceProvider == null)
                device.surfaceProvider = vulkanSurfaceProvider;

            if (vulkanNativeSurface.IsNotNull() && device.surface.IsNull())
                device.surface = vulkanNativeSurface;

            // Set after construction, so it is not available while the constructor runs.
            device.IsPrimarySystemDevice = isPrimarySystemDevice;
        }
        catch (Exception ex)
        {
            // Mirrors instance creation: the message is prefixed with the device-initialisation
            // text and extended with any validation message logged after the reset above.
            var message = Texts.EXCEPTION_VulkanDeviceInitializeFailed + ex.Message;
            if (Log.LastVulkanValidationMessage != null)
                message += Texts.EXCEPTION_VulkanInstanceInitializeFailedWithValidationMessage + Log.LastVulkanValidationMessage;

            throw new SharpEngineException(message, ex);
        }

        return device;
    }
}
