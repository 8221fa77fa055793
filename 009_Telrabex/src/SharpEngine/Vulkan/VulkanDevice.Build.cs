/*
 * Creates the Vulkan logical device for the selected physical device and reads back what later
 * code needs from it. BuildDeviceAndQueues collects the extension names and builds one queue
 * create info per distinct queue family. It then creates the device, loads the device-level
 * functions into Vk, fetches the queues and creates the command pools. Vk must be set before any
 * queue is fetched, because the fetch goes through it. GetSwapChainImages reads a swap chain's
 * images with a count-then-fill query, and GetMemoryBudget and GetHeapBudget turn
 * VK_EXT_memory_budget data into one MemoryHeapBudget per heap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice
{
    private static readonly object _createLock = new object();

    /// <summary>
    /// Creates the logical device with its graphics (and, when the GPU has one, transfer) queues,
    /// loads the device functions into <see cref="Vk"/> and creates the command pools.
    /// A second queue of a family, when there is one, becomes the background queue for uploads.
    /// </summary>
    private unsafe void BuildDeviceAndQueues()
    {
        // Throws a SharpEngineException up front when the instance functions are not loaded,
        // because every step below uses them.
        var vkInstance = VulkanInstance.Vk ?? throw new SharpEngineException("Vulkan instance functions are not loaded");

        // Device extensions: the swap chain when surfaces are used, then the required, the desired and the optional ones that the GPU has.
        var availableExtensionNames = deviceDetails.AllDeviceExtensionNames;
        var extensionNames = new List<string>();

        if (engineOptions.EnableSurfaceSupport)
            extensionNames.Add(SupportedDeviceExtensionNames.KhrSwapchain);

        if (engineOptions.RequiredDeviceExtensionNames != null)
        {
            foreach (var requiredExtensionName in engineOptions.RequiredDeviceExtensionNames)
            {
                // A required extension that the GPU lacks stops device creation with an exception;
                // desired and optional ones are only skipped.
                if (!availableExtensionNames.Contains(requiredExtensionName))
                    throw new SharpEngineException($"Required device extension {requiredExtensionName} is not supported by {deviceDetails.DeviceName}");

                extensionNames.Add(requiredExtensionName);
            }
        }

        // A null DesiredDeviceExtensionNames counts as an empty list; optionalDeviceExtensionNames
        // are tried after it, and a name already in the list is not added again.
        var desiredExtensionNames = (engineOptions.DesiredDeviceExtensionNames ?? new List<string>()).Concat(optionalDeviceExtensionNames);
        foreach (var desiredExtensionName in desiredExtensionNames)
        {
            if (availableExtensionNames.Contains(desiredExtensionName) && !extensionNames.Contains(desiredExtensionName))
                extensionNames.Add(desiredExtensionName);
        }

        // Removes duplicates that the earlier steps can still leave, such as a required name equal
        // to the swap chain extension or listed twice.
        extensionNames = extensionNames.Distinct().ToList();

        // Queues
        uint graphicsFamily = queueFamilies.GraphicsFamily;
        // At least one and at most two queues are created per family: a GPU reporting 16 graphics
        // queues gets 2, one reporting 1 gets 1; a second queue becomes the background queue.
        uint graphicsQueuesCount = (uint)Math.Clamp(queueFamilies.GraphicsQueuesCount, 1, 2);

        bool hasSeparateTransferFamily = queueFamilies.HasTransferFamily && queueFamilies.TransferFamily != graphicsFamily;
        uint transferFamily = queueFamilies.TransferFamily;
        // Zero when transfer shares the graphics family, and then no transfer create info is
        // built.
        uint transferQueuesCount = hasSeparateTransferFamily ? (uint)Math.Clamp(queueFamilies.TransferQueuesCount, 1, 2) : 0;

        // Vulkan allows each queue family index only once among the create infos, so a present
        // family gets its own entry only when it differs from graphics and from a separate
        // transfer family.
        bool hasSeparatePresentFamily = queueFamilies.HasPresentFamily && queueFamilies.PresentFamily != graphicsFamily &&
                                        (!hasSeparateTransferFamily || queueFamilies.PresentFamily != transferFamily);

        // Two priorities cover the largest QueueCount used, which is 2; every queue gets priority
        // 1.0.
        var queuePriorities = stackalloc float[] { 1.0f, 1.0f };
        var queueCreateInfos = stackalloc DeviceQueueCreateInfo[3];
        uint queueCreateInfosCount = 0;

        queueCreateInfos[queueCreateInfosCount++] = new DeviceQueueCreateInfo
        {
            SType = StructureType.DeviceQueueCreateInfo,
            QueueFamilyIndex = graphicsFamily,
            QueueCount = graphicsQueuesCount,
            PQueuePriorities = queuePriorities
        };

        if (hasSeparateTransferFamily)
        {
            queueCreateInfos[queueCreateInfosCount++] = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = transferFamily,
                QueueCount = transferQueuesCount,
                PQueuePriorities = queuePriorities
            };
        }

        if (hasSeparatePresentFamily)
        {
            queueCreateInfos[queueCreateInfosCount++] = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = queueFamilies.PresentFamily,
                QueueCount = 1,
                PQueuePriorities = queuePriorities
            };
        }

        // All features that the GPU has are enabled.
        var enabledFeatures = deviceDetails.PossibleFeatures;

        // At least one slot is allocated; with no extensions EnabledExtensionCount is 0, so the
        // slot is not read.
        var extensionNamePointers = stackalloc byte*[Math.Max(1, extensionNames.Count)];
        for (int i = 0; i < extensionNames.Count; i++)
            extensionNamePointers[i] = (byte*)memoryTracker.InternAscii(extensionNames[i]);

        var deviceCreateInfo = new DeviceCreateInfo
        {
            SType = StructureType.DeviceCreateInfo,
            QueueCreateInfoCount = queueCreateInfosCount,
            PQueueCreateInfos = queueCreateInfos,
            EnabledExtensionCount = (uint)extensionNames.Count,
            PpEnabledExtensionNames = extensionNamePointers,
            PEnabledFeatures = &enabledFeatures
        };

        Device newDevice;
        Log.LogAndCheckResult(vkInstance.CreateDevice(physicalDevice, &deviceCreateInfo, null, &newDevice), logCategory, "vkCreateDevice");
        // The device field is set here because LoadDeviceExtensionsFunctionPointers and the queue
        // and pool calls below use it.
        device = newDevice;

        EnabledFeatures = enabledFeatures;
        EnabledDeviceExtensionNames = extensionNames.ToArray();
        EnabledDeviceExtensions = SupportedDeviceExtensionNames.ToEnum(extensionNames);

        // Device functions
        vkInstance.LoadDeviceExtensionsFunctionPointers(device, EnabledDeviceExtensions);

        var instanceApiVersion = ownerInstance.ApiVersion ?? VulkanInstance.DefaultVulkanApiVersion;
        var deviceApiVersionValue = new Version32(deviceDetails.DeviceProperties.ApiVersion);
        // The version used for device commands is the instance's major.minor with patch 0,
        // replaced by the device's reported version when its Version32.Value is lower.
        var usedApiVersion = new Version32((uint)instanceApiVersion.Major, (uint)instanceApiVersion.Minor, 0);
        if (deviceApiVersionValue.Value < usedApiVersion.Value)
            usedApiVersion = deviceApiVersionValue;

        Vk = new VkCore();
        Vk.InitializeDeviceCommands(device, usedApiVersion);

        // Queues
        Queue queue;
        // Queue index 0 of the graphics family is the main graphics queue; this call goes through
        // Vk, which is why Vk is initialized first.
        Vk.GetDeviceQueue(device, graphicsFamily, 0, &queue);
        GraphicsQueue = queue;
        GraphicsQueuesCount = (int)graphicsQueuesCount;

        // A queue at index 1 exists only when two graphics queues were created.
        if (graphicsQueuesCount > 1)
        {
            Vk.GetDeviceQueue(device, graphicsFamily, 1, &queue);
            BackgroundGraphicsQueue = queue;
        }

        HasTransferQueueFamily = hasSeparateTransferFamily;

        if (hasSeparateTransferFamily)
        {
            Vk.GetDeviceQueue(device, transferFamily, 0, &queue);
            TransferQueue = queue;

            if (transferQueuesCount > 1)
            {
                Vk.GetDeviceQueue(device, transferFamily, 1, &queue);
                BackgroundTransferQueue = queue;
            }
        }

        // Command pools (the transfer pool is the graphics pool when there is no transfer queue)
        GraphicsCommandPool = CreateCommandPool(graphicsFamily, "Graphics command pool");
        // Without a separate transfer family, both properties refer to the same pool.
        TransferCommandPool = hasSeparateTransferFamily ? CreateCommandPool(transferFamily, "Transfer command pool") : GraphicsCommandPool;
    }

    /// <summary>
    /// Gets the swap chain's images; when imagesToFill is given, the images are written into it (up to its length).
    /// </summary>
    private unsafe Image[] GetSwapChainImages(SwapchainKHR swapChain, Image[]? imagesToFill, string? name)
    {
        var vkInstance = VulkanInstance.Vk!;

        // The first call, with a null array, only returns the count; the second fills an array of
        // that size.
        uint imagesCount = 0;
        Log.LogAndCheckResult(vkInstance.GetSwapchainImages(device, swapChain, &imagesCount, null), logCategory, "vkGetSwapchainImagesKHR");

        var images = new Image[imagesCount];
        fixed (Image* imagesPtr = images)
            Log.LogAndCheckResult(vkInstance.GetSwapchainImages(device, swapChain, &imagesCount, imagesPtr), logCategory, "vkGetSwapchainImagesKHR");

        if (imagesToFill != null)
        {
            // Copies at most the shorter length into the caller's array and returns that array
            // instead, so images past its length are not returned.
            Array.Copy(images, imagesToFill, Math.Min(images.Length, imagesToFill.Length));
            images = imagesToFill;
        }

        if (name != null)
        {
            // Every element of the returned array is named, as name[0], name[1] and so on.
            for (int i = 0; i < images.Length; i++)
                images[i].SetName(this, $"{name}[{i}]");
        }

        return images;
    }

    /// <summary>
    /// Fills memoryHeapBudgets with the budget and usage of each memory heap (from VK_EXT_memory_budget) and returns the list.
    /// </summary>
    private List<MemoryHeapBudget> GetMemoryBudget(in PhysicalDeviceMemoryBudgetPropertiesEXT memoryBudgetProperties, List<MemoryHeapBudget> memoryHeapBudgets)
    {
        var memoryProperties = deviceDetails.MemoryProperties;

        // Adds one entry per heap to the caller's list without clearing it first.
        for (int heapIndex = 0; heapIndex < memoryProperties.MemoryHeapCount; heapIndex++)
        {
            // The property flags of a heap are those of the memory types that live in it.
            var propertyFlags = MemoryPropertyFlags.None;
            for (int typeIndex = 0; typeIndex < memoryProperties.MemoryTypeCount; typeIndex++)
            {
                // The flags of all memory types in this heap are ORed, so types DeviceLocal and
                // DeviceLocal|HostVisible in heap 0 give heap 0 both flags.
                if (memoryProperties.MemoryTypes[typeIndex].HeapIndex == heapIndex)
                    propertyFlags |= memoryProperties.MemoryTypes[typeIndex].PropertyFlags;
            }

            memoryHeapBudgets.Add(new MemoryHeapBudget(heapIndex, memoryBudgetProperties.HeapBudget[heapIndex], memoryBudgetProperties.HeapUsage[heapIndex], propertyFlags));
        }

        return memoryHeapBudgets;
    }

    /// <summary>
    /// Gets the budget of the first heap that is device local (isDeviceLocalOnly) or host visible; a default value when budgets are not available.
    /// </summary>
    private MemoryHeapBudget GetHeapBudget(bool isDeviceLocalOnly)
    {
        var requiredFlag = isDeviceLocalOnly ? MemoryPropertyFlags.DeviceLocal : MemoryPropertyFlags.HostVisible;

        // Returns the first heap in index order that has the required flag, so a heap with both
        // DeviceLocal and HostVisible can match either request.
        foreach (var heapBudget in GetMemoryBudget())
        {
            if ((heapBudget.PropertyFlags & requiredFlag) != 0)
                return heapBudget;
        }

        // default leaves HeapIndex, Budget and Used at 0 and PropertyFlags at its zero value, so
        // Available is 0.
        return default;
    }
}
