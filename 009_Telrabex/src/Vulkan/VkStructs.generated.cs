// Written from the Vulkan headers (libvulkan-dev, VK_HEADER_VERSION 239): only the types the engine uses.

using System.Runtime.InteropServices;

namespace Telrabex.Vulkan
{
    #region AllocationCallbacks
    /// <summary>
    /// Represents the <see cref="VkAllocationCallbacks"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AllocationCallbacks
    {
        /// <summary>
        /// Fields stay in the native callback table's order because sequential layout sets each
        /// offset by position, and the driver reads the table by offset. Inserting or reordering a
        /// field shifts every later slot. PUserData is passed back unchanged as the first argument
        /// of each callback, so it can carry whatever context those callbacks need.
        /// </summary>
        public void* PUserData;
        /// <summary>
        /// Each Pfn field holds a raw unmanaged function pointer, not a managed delegate. If a
        /// delegate is marshalled to get the pointer, that delegate must stay reachable for as long
        /// as the driver may call it, or the pointer is left dangling once the collector frees the
        /// delegate.
        /// </summary>
        public IntPtr PfnAllocation;
        public IntPtr PfnReallocation;
        public IntPtr PfnFree;
        /// <summary>
        /// The two internal-allocation notification pointers go together: either both are set or
        /// both are IntPtr.Zero.
        /// </summary>
        public IntPtr PfnInternalAllocation;
        public IntPtr PfnInternalFree;

        /// <summary>
        /// All six slots are assigned positionally. Two swapped arguments, such as the free routine
        /// passed where reallocation belongs, compile without complaint, and the driver then calls
        /// the wrong routine.
        /// </summary>
        public AllocationCallbacks(void* pUserData, IntPtr pfnAllocation, IntPtr pfnReallocation, IntPtr pfnFree, IntPtr pfnInternalAllocation, IntPtr pfnInternalFree)
        {
            PUserData = pUserData;
            PfnAllocation = pfnAllocation;
            PfnReallocation = pfnReallocation;
            PfnFree = pfnFree;
            PfnInternalAllocation = pfnInternalAllocation;
            PfnInternalFree = pfnInternalFree;
        }
    }
    #endregion

    #region AndroidSurfaceCreateInfoKHR
    /// <summary>
    /// Represents the <see cref="VkAndroidSurfaceCreateInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AndroidSurfaceCreateInfoKHR
    {
        /// <summary>
        /// SType must be set to the structure-type value for this struct before it is passed. There
        /// is no constructor, so a zero-initialized instance leaves the enum's zero value here.
        /// PNext stays null unless extension structs are chained on.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public AndroidSurfaceCreateFlagsKHR Flags;
        /// <summary>
        /// Window carries the native window pointer into the surface-creation call. That window
        /// must live at least as long as the surface built from it.
        /// </summary>
        public void* Window;
    }
    #endregion

    #region BindImageMemoryInfo
    /// <summary>
    /// Represents the <see cref="VkBindImageMemoryInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct BindImageMemoryInfo
    {
        /// <summary>
        /// In the batched binding call an array of these binds several images at once. MemoryOffset
        /// must be a multiple of the image's reported Alignment and leave room for its Size. For
        /// example, with alignment 256 and a free offset of 1000, the offset has to be rounded up
        /// to 1024.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Image Image;
        public DeviceMemory Memory;
        public ulong MemoryOffset;
    }
    #endregion

    #region BufferCopy
    /// <summary>
    /// Represents the <see cref="VkBufferCopy"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct BufferCopy
    {
        /// <summary>
        /// Offsets and Size are byte counts, which is why they are ulong. A copy with Size 256,
        /// SrcOffset 0 and DstOffset 512 writes destination bytes 512 through 767. Size must be
        /// above zero, and both ranges must stay inside their buffers.
        /// </summary>
        public ulong SrcOffset;
        public ulong DstOffset;
        public ulong Size;

        public BufferCopy(ulong srcOffset, ulong dstOffset, ulong size)
        {
            SrcOffset = srcOffset;
            DstOffset = dstOffset;
            Size = size;
        }
    }
    #endregion

    #region BufferCreateInfo
    /// <summary>
    /// Represents the <see cref="VkBufferCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct BufferCreateInfo
    {
        /// <summary>
        /// Size is in bytes. Under exclusive sharing the queue-family count and pointer are ignored
        /// and may be zero and null. Under concurrent sharing PQueueFamilyIndices must point to
        /// QueueFamilyIndexCount entries. Only the address is stored, so that memory must stay
        /// valid until the create call returns.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public BufferCreateFlags Flags;
        public ulong Size;
        public BufferUsageFlags Usage;
        public SharingMode SharingMode;
        public uint QueueFamilyIndexCount;
        public uint* PQueueFamilyIndices;
    }
    #endregion

    #region BufferImageCopy
    /// <summary>
    /// Represents the <see cref="VkBufferImageCopy"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct BufferImageCopy
    {
        /// <summary>
        /// BufferRowLength and BufferImageHeight count texels, not bytes, and zero means the data
        /// is tightly packed to ImageExtent. For example, a 64x64 copy with both set to zero reads
        /// rows of 64 texels back to back. With BufferRowLength 128, each row still copies 64
        /// texels, but the next row starts 128 texels further on.
        /// </summary>
        public ulong BufferOffset;
        public uint BufferRowLength;
        public uint BufferImageHeight;
        /// <summary>
        /// ImageSubresource picks one mip level and a range of layers. ImageOffset and ImageExtent
        /// then bound the region inside that level, and the region must fit the level's own size,
        /// which halves with each level.
        /// </summary>
        public ImageSubresourceLayers ImageSubresource;
        public Offset3D ImageOffset;
        public Extent3D ImageExtent;

        public BufferImageCopy(ulong bufferOffset, uint bufferRowLength, uint bufferImageHeight, ImageSubresourceLayers imageSubresource, Offset3D imageOffset, Extent3D imageExtent)
        {
            BufferOffset = bufferOffset;
            BufferRowLength = bufferRowLength;
            BufferImageHeight = bufferImageHeight;
            ImageSubresource = imageSubresource;
            ImageOffset = imageOffset;
            ImageExtent = imageExtent;
        }
    }
    #endregion

    #region BufferMemoryBarrier
    /// <summary>
    /// Represents the <see cref="VkBufferMemoryBarrier"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct BufferMemoryBarrier
    {
        /// <summary>
        /// Both queue family indices set to uint.MaxValue (the ignored value) mean no ownership
        /// transfer. Otherwise they name the releasing and the acquiring family, and a matching
        /// barrier is needed on both queues.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public AccessFlags SrcAccessMask;
        public AccessFlags DstAccessMask;
        public uint SrcQueueFamilyIndex;
        public uint DstQueueFamilyIndex;
        public Buffer Buffer;
        /// <summary>
        /// Offset and Size are bytes into the buffer. A Size of ulong.MaxValue means "to the end of
        /// the buffer", not a literal length.
        /// </summary>
        public ulong Offset;
        public ulong Size;
    }
    #endregion

    #region ClearAttachment
    /// <summary>
    /// Represents the <see cref="VkClearAttachment"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ClearAttachment
    {
        /// <summary>
        /// AspectMask chooses what gets cleared. ColorAttachment indexes the current subpass's
        /// color attachment list and is read only when the color aspect is set.
        /// </summary>
        public ImageAspectFlags AspectMask;
        public uint ColorAttachment;
        /// <summary>
        /// ClearValue is a union, so which member the driver reads depends on AspectMask, not on
        /// which member was written: color takes Color, and depth or stencil takes DepthStencil.
        /// </summary>
        public ClearValue ClearValue;

        public ClearAttachment(ImageAspectFlags aspectMask, uint colorAttachment, ClearValue clearValue)
        {
            AspectMask = aspectMask;
            ColorAttachment = colorAttachment;
            ClearValue = clearValue;
        }
    }
    #endregion

    #region ClearRect
    /// <summary>
    /// Represents the <see cref="VkClearRect"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ClearRect
    {
        /// <summary>
        /// Rect is in framebuffer pixels, and BaseArrayLayer and LayerCount pick the layers, so a
        /// single-layer target uses 0 and 1. A LayerCount of zero is not a valid clear.
        /// </summary>
        public Rect2D Rect;
        public uint BaseArrayLayer;
        public uint LayerCount;

        public ClearRect(Rect2D rect, uint baseArrayLayer, uint layerCount)
        {
            Rect = rect;
            BaseArrayLayer = baseArrayLayer;
            LayerCount = layerCount;
        }
    }
    #endregion

    #region CommandBufferAllocateInfo
    /// <summary>
    /// Represents the <see cref="VkCommandBufferAllocateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct CommandBufferAllocateInfo
    {
        /// <summary>
        /// The allocate call writes CommandBufferCount handles, so the caller's output array needs
        /// at least that many slots, and the count must be above zero. Level chooses primary or
        /// secondary buffers.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public CommandPool CommandPool;
        public CommandBufferLevel Level;
        public uint CommandBufferCount;
    }
    #endregion

    #region CommandBufferBeginInfo
    /// <summary>
    /// Represents the <see cref="VkCommandBufferBeginInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct CommandBufferBeginInfo
    {
        /// <summary>
        /// PInheritanceInfo is read only when beginning a secondary command buffer, so it can be
        /// null for primary ones. Flags such as one-time-submit tell the driver how the recording
        /// will be used.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public CommandBufferUsageFlags Flags;
        public CommandBufferInheritanceInfo* PInheritanceInfo;
    }
    #endregion

    #region CommandPoolCreateInfo
    /// <summary>
    /// Represents the <see cref="VkCommandPoolCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct CommandPoolCreateInfo
    {
        /// <summary>
        /// QueueFamilyIndex ties the pool to one family, and its command buffers may be submitted
        /// only to queues of that family. Flags decide whether buffers can be reset one by one.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public CommandPoolCreateFlags Flags;
        public uint QueueFamilyIndex;
    }
    #endregion

    #region CopyDescriptorSet
    /// <summary>
    /// Represents the <see cref="VkCopyDescriptorSet"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct CopyDescriptorSet
    {
        /// <summary>
        /// Copies DescriptorCount consecutive descriptors from SrcBinding at SrcArrayElement to
        /// DstBinding at DstArrayElement. If the count runs past the end of a binding, the copy
        /// goes on into the next binding of compatible type, so counts that cross bindings are
        /// legal but easy to misjudge.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DescriptorSet SrcSet;
        public uint SrcBinding;
        public uint SrcArrayElement;
        public DescriptorSet DstSet;
        public uint DstBinding;
        public uint DstArrayElement;
        public uint DescriptorCount;
    }
    #endregion

    #region DebugReportCallbackCreateInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDebugReportCallbackCreateInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugReportCallbackCreateInfoEXT
    {
        /// <summary>
        /// PfnCallback is an unmanaged function pointer and has the same lifetime rule as the
        /// AllocationCallbacks slots. PUserData comes back as the callback's last argument, and
        /// Flags choose which report kinds reach it.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DebugReportFlagsEXT Flags;
        public IntPtr PfnCallback;
        public void* PUserData;
    }
    #endregion

    #region DebugUtilsMessengerCallbackDataEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessengerCallbackDataEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugUtilsMessengerCallbackDataEXT
    {
        /// <summary>
        /// The driver fills this struct and passes a pointer to it into the messenger callback.
        /// Every pointer inside, including the strings and the label and object arrays, is valid
        /// only during that call, so anything kept must be copied before returning.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DebugUtilsMessengerCallbackDataFlagsEXT Flags;
        /// <summary>
        /// PMessageIdName may be null. Both strings are null-terminated UTF-8 and must be read only
        /// up to their first zero byte.
        /// </summary>
        public byte* PMessageIdName;
        public int MessageIdNumber;
        public byte* PMessage;
        /// <summary>
        /// Each count gives the number of entries behind the pointer that follows it. A zero count
        /// means that pointer must not be read.
        /// </summary>
        public uint QueueLabelCount;
        public DebugUtilsLabelEXT* PQueueLabels;
        public uint CmdBufLabelCount;
        public DebugUtilsLabelEXT* PCmdBufLabels;
        public uint ObjectCount;
        public DebugUtilsObjectNameInfoEXT* PObjects;
    }
    #endregion

    #region DebugUtilsMessengerCreateInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessengerCreateInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugUtilsMessengerCreateInfoEXT
    {
        /// <summary>
        /// MessageSeverity and MessageType are bit masks, and a message reaches PfnUserCallback
        /// only when both its severity bit and its type bit are set here. PUserData is handed to
        /// the callback as its last argument.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DebugUtilsMessengerCreateFlagsEXT Flags;
        public DebugUtilsMessageSeverityFlagsEXT MessageSeverity;
        public DebugUtilsMessageTypeFlagsEXT MessageType;
        public IntPtr PfnUserCallback;
        public void* PUserData;
    }
    #endregion

    #region DebugUtilsObjectNameInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsObjectNameInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugUtilsObjectNameInfoEXT
    {
        /// <summary>
        /// ObjectHandle takes the object's raw 64-bit handle value, and ObjectType must match that
        /// object's kind. PObjectName is null-terminated UTF-8 that only needs to outlive the
        /// naming call.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ObjectType ObjectType;
        public ulong ObjectHandle;
        public byte* PObjectName;
    }
    #endregion

    #region DebugUtilsObjectTagInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsObjectTagInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugUtilsObjectTagInfoEXT
    {
        /// <summary>
        /// TagName is a number the application chooses, and PTag points to TagSize bytes of
        /// arbitrary data. TagSize is nuint because it maps size_t, whose width follows the process
        /// bitness.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ObjectType ObjectType;
        public ulong ObjectHandle;
        public ulong TagName;
        public nuint TagSize;
        public void* PTag;
    }
    #endregion

    #region DescriptorPoolCreateInfo
    /// <summary>
    /// Represents the <see cref="VkDescriptorPoolCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorPoolCreateInfo
    {
        /// <summary>
        /// MaxSets caps how many sets the pool hands out, while the pool sizes cap the total number
        /// of descriptors of each type across all those sets. For example, 10 sets each holding one
        /// uniform buffer and two combined image samplers need MaxSets 10, 10 uniform buffers and
        /// 20 combined image samplers.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DescriptorPoolCreateFlags Flags;
        public uint MaxSets;
        public uint PoolSizeCount;
        public DescriptorPoolSize* PPoolSizes;
    }
    #endregion

    #region DescriptorSetAllocateInfo
    /// <summary>
    /// Represents the <see cref="VkDescriptorSetAllocateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorSetAllocateInfo
    {
        /// <summary>
        /// PSetLayouts must hold DescriptorSetCount layouts, one per set, and the call writes that
        /// many set handles. Allocation fails once the pool's MaxSets or per-type totals run out.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DescriptorPool DescriptorPool;
        public uint DescriptorSetCount;
        public DescriptorSetLayout* PSetLayouts;
    }
    #endregion

    #region DescriptorSetLayoutCreateInfo
    /// <summary>
    /// Represents the <see cref="VkDescriptorSetLayoutCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorSetLayoutCreateInfo
    {
        /// <summary>
        /// PBindings points to BindingCount entries. Binding numbers need not be contiguous, but
        /// each must be unique within the layout.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DescriptorSetLayoutCreateFlags Flags;
        public uint BindingCount;
        public DescriptorSetLayoutBinding* PBindings;
    }
    #endregion

    #region DeviceCreateInfo
    /// <summary>
    /// Represents the <see cref="VkDeviceCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceCreateInfo
    {
        /// <summary>
        /// The pointer arrays here, including the null-terminated UTF-8 name strings and the queue
        /// infos, are read only during the create call. They must stay pinned or in unmanaged
        /// memory until it returns. When a PhysicalDeviceFeatures2 is chained through PNext,
        /// PEnabledFeatures must be null, because features come in by only one route.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DeviceCreateFlags Flags;
        public uint QueueCreateInfoCount;
        public DeviceQueueCreateInfo* PQueueCreateInfos;
        public uint EnabledLayerCount;
        public byte** PpEnabledLayerNames;
        public uint EnabledExtensionCount;
        public byte** PpEnabledExtensionNames;
        /// <summary>
        /// A null PEnabledFeatures turns every core feature off.
        /// </summary>
        public PhysicalDeviceFeatures* PEnabledFeatures;
    }
    #endregion

    #region DeviceFaultCountsEXT
    /// <summary>
    /// Represents the <see cref="VkDeviceFaultCountsEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceFaultCountsEXT
    {
        /// <summary>
        /// This is the first step of a two-call query. The driver fills in the three counts. The
        /// caller then allocates AddressInfoCount and VendorInfoCount array entries plus
        /// VendorBinarySize bytes and passes them through DeviceFaultInfoEXT in the second call.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public uint AddressInfoCount;
        public uint VendorInfoCount;
        public ulong VendorBinarySize;
    }
    #endregion

    #region DeviceFaultInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDeviceFaultInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceFaultInfoEXT
    {
        /// <summary>
        /// The three pointers refer to arrays the caller owns, sized by the counts from
        /// DeviceFaultCountsEXT, and the driver writes into them.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        /// <summary>
        /// Description is inlined as 256 bytes inside the struct and holds a null-terminated
        /// string. Taking its address needs the struct on the stack or pinned.
        /// </summary>
        public fixed byte Description[256];
        public DeviceFaultAddressInfoEXT* PAddressInfos;
        public DeviceFaultVendorInfoEXT* PVendorInfos;
        public void* PVendorBinaryData;
    }
    #endregion

    #region ExportMemoryAllocateInfo
    /// <summary>
    /// Represents the <see cref="VkExportMemoryAllocateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExportMemoryAllocateInfo
    {
        /// <summary>
        /// This struct is chained into MemoryAllocateInfo.PNext so that the allocation can later be
        /// exported as one of the types in HandleTypes.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalMemoryHandleTypeFlags HandleTypes;
    }
    #endregion

    #region ExportSemaphoreCreateInfo
    /// <summary>
    /// Represents the <see cref="VkExportSemaphoreCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExportSemaphoreCreateInfo
    {
        /// <summary>
        /// This struct is chained into SemaphoreCreateInfo.PNext so that the semaphore can be
        /// exported as one of the listed handle types.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalSemaphoreHandleTypeFlags HandleTypes;
    }
    #endregion

    #region ExtensionProperties
    /// <summary>
    /// Represents the <see cref="VkExtensionProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExtensionProperties
    {
        /// <summary>
        /// ExtensionName is 256 inline bytes holding a null-terminated name. A wanted name must be
        /// compared only up to the first zero byte, not across the whole buffer.
        /// </summary>
        public fixed byte ExtensionName[256];
        public uint SpecVersion;
    }
    #endregion

    #region ExternalImageFormatProperties
    /// <summary>
    /// Represents the <see cref="VkExternalImageFormatProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExternalImageFormatProperties
    {
        /// <summary>
        /// This output is chained into ImageFormatProperties2.PNext. It is filled only when
        /// PhysicalDeviceExternalImageFormatInfo rides along in the input of the same query.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalMemoryProperties ExternalMemoryProperties;
    }
    #endregion

    #region ExternalMemoryImageCreateInfo
    /// <summary>
    /// Represents the <see cref="VkExternalMemoryImageCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExternalMemoryImageCreateInfo
    {
        /// <summary>
        /// This struct is chained into ImageCreateInfo.PNext. Its handle types must match those
        /// used when the image's bound memory is exported or imported.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalMemoryHandleTypeFlags HandleTypes;
    }
    #endregion

    #region FenceCreateInfo
    /// <summary>
    /// Represents the <see cref="VkFenceCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct FenceCreateInfo
    {
        /// <summary>
        /// Creating the fence with the signaled flag makes the first wait return at once. Frame
        /// loops that wait on a fence before its first submit rely on this.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public FenceCreateFlags Flags;
    }
    #endregion

    #region FormatProperties
    /// <summary>
    /// Represents the <see cref="VkFormatProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct FormatProperties
    {
        /// <summary>
        /// The three feature masks are separate: linear tiling, optimal tiling and buffers. A
        /// format may be sampleable when optimal yet not when linear, so the mask checked must
        /// match the chosen tiling.
        /// </summary>
        public FormatFeatureFlags LinearTilingFeatures;
        public FormatFeatureFlags OptimalTilingFeatures;
        public FormatFeatureFlags BufferFeatures;

        public FormatProperties(FormatFeatureFlags linearTilingFeatures, FormatFeatureFlags optimalTilingFeatures, FormatFeatureFlags bufferFeatures)
        {
            LinearTilingFeatures = linearTilingFeatures;
            OptimalTilingFeatures = optimalTilingFeatures;
            BufferFeatures = bufferFeatures;
        }
    }
    #endregion

    #region FramebufferCreateInfo
    /// <summary>
    /// Represents the <see cref="VkFramebufferCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct FramebufferCreateInfo
    {
        /// <summary>
        /// PAttachments is indexed like the render pass's attachment descriptions, so entry i here
        /// must be compatible with description i there. Width, Height and Layers must stay within
        /// the device's framebuffer limits.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public FramebufferCreateFlags Flags;
        public RenderPass RenderPass;
        public uint AttachmentCount;
        public ImageView* PAttachments;
        public uint Width;
        public uint Height;
        public uint Layers;
    }
    #endregion

    #region GraphicsPipelineCreateInfo
    /// <summary>
    /// Represents the <see cref="VkGraphicsPipelineCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct GraphicsPipelineCreateInfo
    {
        /// <summary>
        /// Each state pointer is read only when the pipeline needs that state. PTessellationState
        /// is read only with tessellation stages, and PDepthStencilState only when the subpass has
        /// a depth or stencil attachment. PDynamicState may be null. StageCount gives the number of
        /// entries behind PStages.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineCreateFlags Flags;
        public uint StageCount;
        public PipelineShaderStageCreateInfo* PStages;
        public PipelineVertexInputStateCreateInfo* PVertexInputState;
        public PipelineInputAssemblyStateCreateInfo* PInputAssemblyState;
        public PipelineTessellationStateCreateInfo* PTessellationState;
        public PipelineViewportStateCreateInfo* PViewportState;
        public PipelineRasterizationStateCreateInfo* PRasterizationState;
        public PipelineMultisampleStateCreateInfo* PMultisampleState;
        public PipelineDepthStencilStateCreateInfo* PDepthStencilState;
        public PipelineColorBlendStateCreateInfo* PColorBlendState;
        public PipelineDynamicStateCreateInfo* PDynamicState;
        /// <summary>
        /// Layout, RenderPass and Subpass set the pipeline's resource interface. The pipeline is
        /// usable in any render pass compatible with RenderPass, at that Subpass index.
        /// </summary>
        public PipelineLayout Layout;
        public RenderPass RenderPass;
        public uint Subpass;
        /// <summary>
        /// The two base fields are read only when the derivative flag is in Flags. Otherwise they
        /// are conventionally a null handle and -1.
        /// </summary>
        public Pipeline BasePipelineHandle;
        public int BasePipelineIndex;
    }
    #endregion

    #region ImageBlit
    /// <summary>
    /// Represents the <see cref="VkImageBlit"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageBlit
    {
        /// <summary>
        /// The two corners of each region sit in separate _0 and _1 fields because the native
        /// struct holds a two-element array, and layout fixes their order. A blit that halves a mip
        /// level uses source corners (0,0,0)-(256,256,1) and destination corners
        /// (0,0,0)-(128,128,1). Swapping one pair of corners flips the image along that axis.
        /// </summary>
        public ImageSubresourceLayers SrcSubresource;
        public Offset3D SrcOffsets_0;
        public Offset3D SrcOffsets_1;
        public ImageSubresourceLayers DstSubresource;
        public Offset3D DstOffsets_0;
        public Offset3D DstOffsets_1;
    }
    #endregion

    #region ImageCopy
    /// <summary>
    /// Represents the <see cref="VkImageCopy"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageCopy
    {
        /// <summary>
        /// A single Extent serves both sides, so the source and destination regions have the same
        /// size and, unlike ImageBlit, nothing is scaled. The layer counts of the two subresources
        /// must match.
        /// </summary>
        public ImageSubresourceLayers SrcSubresource;
        public Offset3D SrcOffset;
        public ImageSubresourceLayers DstSubresource;
        public Offset3D DstOffset;
        public Extent3D Extent;

        public ImageCopy(ImageSubresourceLayers srcSubresource, Offset3D srcOffset, ImageSubresourceLayers dstSubresource, Offset3D dstOffset, Extent3D extent)
        {
            SrcSubresource = srcSubresource;
            SrcOffset = srcOffset;
            DstSubresource = dstSubresource;
            DstOffset = dstOffset;
            Extent = extent;
        }
    }
    #endregion

    #region ImageCreateInfo
    /// <summary>
    /// Represents the <see cref="VkImageCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageCreateInfo
    {
        /// <summary>
        /// MipLevels and ArrayLayers must be at least 1 and within what ImageFormatProperties
        /// reports for this format and usage. InitialLayout can only be undefined or
        /// preinitialized. Under concurrent sharing, the queue-family array follows the
        /// BufferCreateInfo rule.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ImageCreateFlags Flags;
        public ImageType ImageType;
        public Format Format;
        /// <summary>
        /// For a 2D image, Extent.Depth must be 1.
        /// </summary>
        public Extent3D Extent;
        public uint MipLevels;
        public uint ArrayLayers;
        public SampleCountFlags Samples;
        public ImageTiling Tiling;
        public ImageUsageFlags Usage;
        public SharingMode SharingMode;
        public uint QueueFamilyIndexCount;
        public uint* PQueueFamilyIndices;
        public ImageLayout InitialLayout;
    }
    #endregion

    #region ImageFormatProperties
    /// <summary>
    /// Represents the <see cref="VkImageFormatProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageFormatProperties
    {
        /// <summary>
        /// Any ImageCreateInfo for the queried format, type, tiling and usage must stay within
        /// these maxima. SampleCounts is a bit mask of the sample counts allowed.
        /// </summary>
        public Extent3D MaxExtent;
        public uint MaxMipLevels;
        public uint MaxArrayLayers;
        public SampleCountFlags SampleCounts;
        public ulong MaxResourceSize;

        public ImageFormatProperties(Extent3D maxExtent, uint maxMipLevels, uint maxArrayLayers, SampleCountFlags sampleCounts, ulong maxResourceSize)
        {
            MaxExtent = maxExtent;
            MaxMipLevels = maxMipLevels;
            MaxArrayLayers = maxArrayLayers;
            SampleCounts = sampleCounts;
            MaxResourceSize = maxResourceSize;
        }
    }
    #endregion

    #region ImageFormatProperties2
    /// <summary>
    /// Represents the <see cref="VkImageFormatProperties2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageFormatProperties2
    {
        /// <summary>
        /// This is the output of the extended format query. ExternalImageFormatProperties and
        /// similar outputs chain on through PNext.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ImageFormatProperties ImageFormatProperties;
    }
    #endregion

    #region ImageMemoryBarrier
    /// <summary>
    /// Represents the <see cref="VkImageMemoryBarrier"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageMemoryBarrier
    {
        /// <summary>
        /// An OldLayout of undefined lets the driver discard the current contents. That is cheap
        /// before a full overwrite but loses data otherwise. The two access masks order earlier
        /// writes against later accesses. The queue family fields follow the BufferMemoryBarrier
        /// rules.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public AccessFlags SrcAccessMask;
        public AccessFlags DstAccessMask;
        public ImageLayout OldLayout;
        public ImageLayout NewLayout;
        public uint SrcQueueFamilyIndex;
        public uint DstQueueFamilyIndex;
        public Image Image;
        public ImageSubresourceRange SubresourceRange;
    }
    #endregion

    #region ImageMemoryRequirementsInfo2
    /// <summary>
    /// Represents the <see cref="VkImageMemoryRequirementsInfo2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageMemoryRequirementsInfo2
    {
        /// <summary>
        /// This is the input of the extended requirements query and pairs with MemoryRequirements2
        /// as its output.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Image Image;
    }
    #endregion

    #region ImageSubresource
    /// <summary>
    /// Represents the <see cref="VkImageSubresource"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageSubresource
    {
        /// <summary>
        /// Names exactly one aspect, mip level and array layer, which is what the linear-image
        /// SubresourceLayout query takes.
        /// </summary>
        public ImageAspectFlags AspectMask;
        public uint MipLevel;
        public uint ArrayLayer;

        public ImageSubresource(ImageAspectFlags aspectMask, uint mipLevel, uint arrayLayer)
        {
            AspectMask = aspectMask;
            MipLevel = mipLevel;
            ArrayLayer = arrayLayer;
        }
    }
    #endregion

    #region ImageSubresourceRange
    /// <summary>
    /// Represents the <see cref="VkImageSubresourceRange"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageSubresourceRange
    {
        /// <summary>
        /// A LevelCount or LayerCount of uint.MaxValue means "all remaining from the base". For
        /// example, BaseMipLevel 2 with LevelCount uint.MaxValue on a 5-level image covers levels
        /// 2, 3 and 4.
        /// </summary>
        public ImageAspectFlags AspectMask;
        public uint BaseMipLevel;
        public uint LevelCount;
        public uint BaseArrayLayer;
        public uint LayerCount;

        public ImageSubresourceRange(ImageAspectFlags aspectMask, uint baseMipLevel, uint levelCount, uint baseArrayLayer, uint layerCount)
        {
            AspectMask = aspectMask;
            BaseMipLevel = baseMipLevel;
            LevelCount = levelCount;
            BaseArrayLayer = baseArrayLayer;
            LayerCount = layerCount;
        }
    }
    #endregion

    #region ImageViewCreateInfo
    /// <summary>
    /// Represents the <see cref="VkImageViewCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageViewCreateInfo
    {
        /// <summary>
        /// Format may differ from the image's own format only if the image was created with the
        /// mutable-format flag. Components remaps channels as seen through the view.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ImageViewCreateFlags Flags;
        public Image Image;
        public ImageViewType ViewType;
        public Format Format;
        public ComponentMapping Components;
        public ImageSubresourceRange SubresourceRange;
    }
    #endregion

    #region ImportMemoryWin32HandleInfoKHR
    /// <summary>
    /// Represents the <see cref="VkImportMemoryWin32HandleInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImportMemoryWin32HandleInfoKHR
    {
        /// <summary>
        /// Either Handle or Name identifies the memory to import, and Name points to a
        /// null-terminated wide string. HandleType should have exactly one bit set.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalMemoryHandleTypeFlags HandleType;
        public IntPtr Handle;
        public IntPtr Name;
    }
    #endregion

    #region InstanceCreateInfo
    /// <summary>
    /// Represents the <see cref="VkInstanceCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct InstanceCreateInfo
    {
        /// <summary>
        /// PApplicationInfo may be null. The layer and extension name arrays, and the
        /// null-terminated UTF-8 strings they point to, must stay alive and unmoved until the
        /// instance-create call returns.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public InstanceCreateFlags Flags;
        public ApplicationInfo* PApplicationInfo;
        public uint EnabledLayerCount;
        public byte** PpEnabledLayerNames;
        public uint EnabledExtensionCount;
        public byte** PpEnabledExtensionNames;
    }
    #endregion

    #region LayerProperties
    /// <summary>
    /// Represents the <see cref="VkLayerProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct LayerProperties
    {
        /// <summary>
        /// Both text fields are 256 inline bytes holding null-terminated strings. SpecVersion uses
        /// the packed API version encoding.
        /// </summary>
        public fixed byte LayerName[256];
        public uint SpecVersion;
        public uint ImplementationVersion;
        public fixed byte Description[256];
    }
    #endregion

    #region MappedMemoryRange
    /// <summary>
    /// Represents the <see cref="VkMappedMemoryRange"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MappedMemoryRange
    {
        /// <summary>
        /// For non-coherent memory, Offset must be a multiple of NonCoherentAtomSize, and Size must
        /// be a multiple too or ulong.MaxValue for the rest of the mapping. For example, with an
        /// atom of 64, flushing bytes 100 to 150 rounds the start down to 64 and the end up to 192,
        /// giving Offset 64 and Size 128.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DeviceMemory Memory;
        public ulong Offset;
        public ulong Size;
    }
    #endregion

    #region MemoryAllocateInfo
    /// <summary>
    /// Represents the <see cref="VkMemoryAllocateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryAllocateInfo
    {
        /// <summary>
        /// MemoryTypeIndex is a position in PhysicalDeviceMemoryProperties.MemoryTypes whose bit
        /// must be set in the resource's MemoryTypeBits. AllocationSize is in bytes and must cover
        /// the resource's reported Size.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ulong AllocationSize;
        public uint MemoryTypeIndex;
    }
    #endregion

    #region MemoryBarrier
    /// <summary>
    /// Represents the <see cref="VkMemoryBarrier"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryBarrier
    {
        /// <summary>
        /// This is a global barrier over all resources: the source mask names the earlier writes to
        /// be made visible, and the destination mask names the later accesses that will see them.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public AccessFlags SrcAccessMask;
        public AccessFlags DstAccessMask;
    }
    #endregion

    #region MemoryDedicatedAllocateInfo
    /// <summary>
    /// Represents the <see cref="VkMemoryDedicatedAllocateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryDedicatedAllocateInfo
    {
        /// <summary>
        /// Exactly one of Image or Buffer is set, and the other stays a null handle. The allocation
        /// then belongs to that single resource, which must be bound at offset 0.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Image Image;
        public Buffer Buffer;
    }
    #endregion

    #region MemoryDedicatedRequirements
    /// <summary>
    /// Represents the <see cref="VkMemoryDedicatedRequirements"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryDedicatedRequirements
    {
        /// <summary>
        /// This output is chained into MemoryRequirements2.PNext. When RequiresDedicatedAllocation
        /// is true, the resource must get its own allocation through MemoryDedicatedAllocateInfo.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 PrefersDedicatedAllocation;
        public Bool32 RequiresDedicatedAllocation;
    }
    #endregion

    #region MemoryGetFdInfoKHR
    /// <summary>
    /// Represents the <see cref="VkMemoryGetFdInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryGetFdInfoKHR
    {
        /// <summary>
        /// The returned file descriptor belongs to the caller, who must close it or pass it to an
        /// import that takes it over.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DeviceMemory Memory;
        public ExternalMemoryHandleTypeFlags HandleType;
    }
    #endregion

    #region MemoryGetWin32HandleInfoKHR
    /// <summary>
    /// Represents the <see cref="VkMemoryGetWin32HandleInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryGetWin32HandleInfoKHR
    {
        /// <summary>
        /// HandleType must be one of the types the memory was allocated to export. The returned
        /// handle goes to the caller.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DeviceMemory Memory;
        public ExternalMemoryHandleTypeFlags HandleType;
    }
    #endregion

    #region MemoryPriorityAllocateInfoEXT
    /// <summary>
    /// Represents the <see cref="VkMemoryPriorityAllocateInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryPriorityAllocateInfoEXT
    {
        /// <summary>
        /// This struct is chained into MemoryAllocateInfo.PNext. Priority runs from 0.0 to 1.0, and
        /// higher values ask the driver to keep the allocation resident ahead of lower ones. It has
        /// an effect only once the memory-priority feature is enabled.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public float Priority;
    }
    #endregion

    #region MemoryRequirements
    /// <summary>
    /// Represents the <see cref="VkMemoryRequirements"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryRequirements
    {
        /// <summary>
        /// Alignment is a power of two, and the bind offset must be a multiple of it. Bit i of
        /// MemoryTypeBits is set when memory type i may back the resource; 0b0110 allows types 1
        /// and 2 only. A type search therefore tests (MemoryTypeBits &gt;&gt; i) &amp; 1 for each i
        /// below MemoryTypeCount.
        /// </summary>
        public ulong Size;
        public ulong Alignment;
        public uint MemoryTypeBits;

        public MemoryRequirements(ulong size, ulong alignment, uint memoryTypeBits)
        {
            Size = size;
            Alignment = alignment;
            MemoryTypeBits = memoryTypeBits;
        }
    }
    #endregion

    #region MemoryRequirements2
    /// <summary>
    /// Represents the <see cref="VkMemoryRequirements2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryRequirements2
    {
        /// <summary>
        /// This is the output of the extended query. PNext can carry MemoryDedicatedRequirements,
        /// filled in the same call.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public MemoryRequirements MemoryRequirements;
    }
    #endregion

    #region MemoryType
    /// <summary>
    /// Represents the <see cref="VkMemoryType"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryType
    {
        /// <summary>
        /// PropertyFlags say whether memory of this type is device-local, host-visible,
        /// host-coherent and so on. HeapIndex points into MemoryHeaps of the same properties
        /// struct.
        /// </summary>
        public MemoryPropertyFlags PropertyFlags;
        public uint HeapIndex;

        public MemoryType(MemoryPropertyFlags propertyFlags, uint heapIndex)
        {
            PropertyFlags = propertyFlags;
            HeapIndex = heapIndex;
        }
    }
    #endregion

    #region MemoryWin32HandlePropertiesKHR
    /// <summary>
    /// Represents the <see cref="VkMemoryWin32HandlePropertiesKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryWin32HandlePropertiesKHR
    {
        /// <summary>
        /// MemoryTypeBits uses the bit-per-type meaning of MemoryRequirements and limits which
        /// types an import of the queried handle may use.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public uint MemoryTypeBits;
    }
    #endregion

    #region PhysicalDeviceCustomBorderColorFeaturesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceCustomBorderColorFeaturesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceCustomBorderColorFeaturesEXT
    {
        /// <summary>
        /// This feature struct is chained into PhysicalDeviceFeatures2 to query support and into
        /// DeviceCreateInfo.PNext to enable it. CustomBorderColorWithoutFormat lets the custom
        /// border color's Format stay undefined.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 CustomBorderColors;
        public Bool32 CustomBorderColorWithoutFormat;
    }
    #endregion

    #region PhysicalDeviceExternalImageFormatInfo
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceExternalImageFormatInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceExternalImageFormatInfo
    {
        /// <summary>
        /// This struct is chained into PhysicalDeviceImageFormatInfo2.PNext to ask about one
        /// external handle type. The answer arrives in ExternalImageFormatProperties.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ExternalMemoryHandleTypeFlags HandleType;
    }
    #endregion

    #region PhysicalDeviceFaultFeaturesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceFaultFeaturesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceFaultFeaturesEXT
    {
        /// <summary>
        /// DeviceFault must be enabled at device creation before the fault queries are used.
        /// DeviceFaultVendorBinary additionally gates the vendor binary data.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 DeviceFault;
        public Bool32 DeviceFaultVendorBinary;
    }
    #endregion

    #region PhysicalDeviceFeatures
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceFeatures"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceFeatures
    {
        /// <summary>
        /// Each native VkBool32 is four bytes and the order matches the native struct one for one,
        /// so the driver reads feature n at byte offset 4n. Removing or reordering a member moves
        /// every later feature into the wrong slot.
        /// </summary>
        public Bool32 RobustBufferAccess;
        public Bool32 FullDrawIndexUint32;
        public Bool32 ImageCubeArray;
        public Bool32 IndependentBlend;
        public Bool32 GeometryShader;
        public Bool32 TessellationShader;
        public Bool32 SampleRateShading;
        public Bool32 DualSrcBlend;
        public Bool32 LogicOp;
        public Bool32 MultiDrawIndirect;
        public Bool32 DrawIndirectFirstInstance;
        public Bool32 DepthClamp;
        public Bool32 DepthBiasClamp;
        public Bool32 FillModeNonSolid;
        public Bool32 DepthBounds;
        public Bool32 WideLines;
        public Bool32 LargePoints;
        public Bool32 AlphaToOne;
        public Bool32 MultiViewport;
        public Bool32 SamplerAnisotropy;
        public Bool32 TextureCompressionETC2;
        public Bool32 TextureCompressionASTC_LDR;
        public Bool32 TextureCompressionBC;
        public Bool32 OcclusionQueryPrecise;
        public Bool32 PipelineStatisticsQuery;
        public Bool32 VertexPipelineStoresAndAtomics;
        public Bool32 FragmentStoresAndAtomics;
        public Bool32 ShaderTessellationAndGeometryPointSize;
        public Bool32 ShaderImageGatherExtended;
        public Bool32 ShaderStorageImageExtendedFormats;
        public Bool32 ShaderStorageImageMultisample;
        public Bool32 ShaderStorageImageReadWithoutFormat;
        public Bool32 ShaderStorageImageWriteWithoutFormat;
        public Bool32 ShaderUniformBufferArrayDynamicIndexing;
        public Bool32 ShaderSampledImageArrayDynamicIndexing;
        public Bool32 ShaderStorageBufferArrayDynamicIndexing;
        public Bool32 ShaderStorageImageArrayDynamicIndexing;
        public Bool32 ShaderClipDistance;
        public Bool32 ShaderCullDistance;
        public Bool32 ShaderFloat64;
        public Bool32 ShaderInt64;
        public Bool32 ShaderInt16;
        public Bool32 ShaderResourceResidency;
        public Bool32 ShaderResourceMinLod;
        public Bool32 SparseBinding;
        public Bool32 SparseResidencyBuffer;
        public Bool32 SparseResidencyImage2D;
        public Bool32 SparseResidencyImage3D;
        public Bool32 SparseResidency2Samples;
        public Bool32 SparseResidency4Samples;
        public Bool32 SparseResidency8Samples;
        public Bool32 SparseResidency16Samples;
        public Bool32 SparseResidencyAliased;
        public Bool32 VariableMultisampleRate;
        public Bool32 InheritedQueries;

        /// <summary>
        /// Takes all 55 features positionally, so two swapped arguments compile silently and enable
        /// the wrong features. A default instance has every feature off, so assigning only the
        /// wanted fields on one avoids this.
        /// </summary>
        public PhysicalDeviceFeatures(Bool32 robustBufferAccess, Bool32 fullDrawIndexUint32, Bool32 imageCubeArray, Bool32 independentBlend, Bool32 geometryShader, Bool32 tessellationShader, Bool32 sampleRateShading, Bool32 dualSrcBlend, Bool32 logicOp, Bool32 multiDrawIndirect, Bool32 drawIndirectFirstInstance, Bool32 depthClamp, Bool32 depthBiasClamp, Bool32 fillModeNonSolid, Bool32 depthBounds, Bool32 wideLines, Bool32 largePoints, Bool32 alphaToOne, Bool32 multiViewport, Bool32 samplerAnisotropy, Bool32 textureCompressionETC2, Bool32 textureCompressionASTC_LDR, Bool32 textureCompressionBC, Bool32 occlusionQueryPrecise, Bool32 pipelineStatisticsQuery, Bool32 vertexPipelineStoresAndAtomics, Bool32 fragmentStoresAndAtomics, Bool32 shaderTessellationAndGeometryPointSize, Bool32 shaderImageGatherExtended, Bool32 shaderStorageImageExtendedFormats, Bool32 shaderStorageImageMultisample, Bool32 shaderStorageImageReadWithoutFormat, Bool32 shaderStorageImageWriteWithoutFormat, Bool32 shaderUniformBufferArrayDynamicIndexing, Bool32 shaderSampledImageArrayDynamicIndexing, Bool32 shaderStorageBufferArrayDynamicIndexing, Bool32 shaderStorageImageArrayDynamicIndexing, Bool32 shaderClipDistance, Bool32 shaderCullDistance, Bool32 shaderFloat64, Bool32 shaderInt64, Bool32 shaderInt16, Bool32 shaderResourceResidency, Bool32 shaderResourceMinLod, Bool32 sparseBinding, Bool32 sparseResidencyBuffer, Bool32 sparseResidencyImage2D, Bool32 sparseResidencyImage3D, Bool32 sparseResidency2Samples, Bool32 sparseResidency4Samples, Bool32 sparseResidency8Samples, Bool32 sparseResidency16Samples, Bool32 sparseResidencyAliased, Bool32 variableMultisampleRate, Bool32 inheritedQueries)
        {
            RobustBufferAccess = robustBufferAccess;
            FullDrawIndexUint32 = fullDrawIndexUint32;
            ImageCubeArray = imageCubeArray;
            IndependentBlend = independentBlend;
            GeometryShader = geometryShader;
            TessellationShader = tessellationShader;
            SampleRateShading = sampleRateShading;
            DualSrcBlend = dualSrcBlend;
            LogicOp = logicOp;
            MultiDrawIndirect = multiDrawIndirect;
            DrawIndirectFirstInstance = drawIndirectFirstInstance;
            DepthClamp = depthClamp;
            DepthBiasClamp = depthBiasClamp;
            FillModeNonSolid = fillModeNonSolid;
            DepthBounds = depthBounds;
            WideLines = wideLines;
            LargePoints = largePoints;
            AlphaToOne = alphaToOne;
            MultiViewport = multiViewport;
            SamplerAnisotropy = samplerAnisotropy;
            TextureCompressionETC2 = textureCompressionETC2;
            TextureCompressionASTC_LDR = textureCompressionASTC_LDR;
            TextureCompressionBC = textureCompressionBC;
            OcclusionQueryPrecise = occlusionQueryPrecise;
            PipelineStatisticsQuery = pipelineStatisticsQuery;
            VertexPipelineStoresAndAtomics = vertexPipelineStoresAndAtomics;
            FragmentStoresAndAtomics = fragmentStoresAndAtomics;
            ShaderTessellationAndGeometryPointSize = shaderTessellationAndGeometryPointSize;
            ShaderImageGatherExtended = shaderImageGatherExtended;
            ShaderStorageImageExtendedFormats = shaderStorageImageExtendedFormats;
            ShaderStorageImageMultisample = shaderStorageImageMultisample;
            ShaderStorageImageReadWithoutFormat = shaderStorageImageReadWithoutFormat;
            ShaderStorageImageWriteWithoutFormat = shaderStorageImageWriteWithoutFormat;
            ShaderUniformBufferArrayDynamicIndexing = shaderUniformBufferArrayDynamicIndexing;
            ShaderSampledImageArrayDynamicIndexing = shaderSampledImageArrayDynamicIndexing;
            ShaderStorageBufferArrayDynamicIndexing = shaderStorageBufferArrayDynamicIndexing;
            ShaderStorageImageArrayDynamicIndexing = shaderStorageImageArrayDynamicIndexing;
            ShaderClipDistance = shaderClipDistance;
            ShaderCullDistance = shaderCullDistance;
            ShaderFloat64 = shaderFloat64;
            ShaderInt64 = shaderInt64;
            ShaderInt16 = shaderInt16;
            ShaderResourceResidency = shaderResourceResidency;
            ShaderResourceMinLod = shaderResourceMinLod;
            SparseBinding = sparseBinding;
            SparseResidencyBuffer = sparseResidencyBuffer;
            SparseResidencyImage2D = sparseResidencyImage2D;
            SparseResidencyImage3D = sparseResidencyImage3D;
            SparseResidency2Samples = sparseResidency2Samples;
            SparseResidency4Samples = sparseResidency4Samples;
            SparseResidency8Samples = sparseResidency8Samples;
            SparseResidency16Samples = sparseResidency16Samples;
            SparseResidencyAliased = sparseResidencyAliased;
            VariableMultisampleRate = variableMultisampleRate;
            InheritedQueries = inheritedQueries;
        }
    }
    #endregion

    #region PhysicalDeviceFeatures2
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceFeatures2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceFeatures2
    {
        /// <summary>
        /// This struct works both ways. The query fills Features and every struct chained through
        /// PNext. The same chain in DeviceCreateInfo.PNext enables them, and then
        /// DeviceCreateInfo.PEnabledFeatures must be null.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PhysicalDeviceFeatures Features;
    }
    #endregion

    #region PhysicalDeviceImageFormatInfo2
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceImageFormatInfo2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceImageFormatInfo2
    {
        /// <summary>
        /// This is the input of the extended format query, and its PNext can carry
        /// PhysicalDeviceExternalImageFormatInfo.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Format Format;
        public ImageType Type;
        public ImageTiling Tiling;
        public ImageUsageFlags Usage;
        public ImageCreateFlags Flags;
    }
    #endregion

    #region PhysicalDeviceLineRasterizationFeaturesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceLineRasterizationFeaturesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceLineRasterizationFeaturesEXT
    {
        /// <summary>
        /// A line mode chosen in PipelineRasterizationLineStateCreateInfoEXT is valid only when its
        /// bit here is enabled. Stippling needs the matching stippled bit as well.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 RectangularLines;
        public Bool32 BresenhamLines;
        public Bool32 SmoothLines;
        public Bool32 StippledRectangularLines;
        public Bool32 StippledBresenhamLines;
        public Bool32 StippledSmoothLines;
    }
    #endregion

    #region PhysicalDeviceMemoryBudgetPropertiesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceMemoryBudgetPropertiesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceMemoryBudgetPropertiesEXT
    {
        /// <summary>
        /// This output is chained into PhysicalDeviceMemoryProperties2.PNext. Both arrays are
        /// indexed by heap, and only the first MemoryHeapCount entries mean anything. Budget minus
        /// usage is the headroom left: an 8 GiB budget with 5 GiB in use leaves 3 GiB.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public UlongFixedArray16 HeapBudget;
        public UlongFixedArray16 HeapUsage;
    }
    #endregion

    #region PhysicalDeviceMemoryPriorityFeaturesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceMemoryPriorityFeaturesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceMemoryPriorityFeaturesEXT
    {
        /// <summary>
        /// This feature must be enabled at device creation before MemoryPriorityAllocateInfoEXT has
        /// any effect.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 MemoryPriority;
    }
    #endregion

    #region PhysicalDeviceMemoryProperties
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceMemoryProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceMemoryProperties
    {
        /// <summary>
        /// Only the first MemoryTypeCount types and MemoryHeapCount heaps are filled, and the rest
        /// of the inline arrays is meaningless. Loops must stop at the counts, not at 32 or 16.
        /// </summary>
        public uint MemoryTypeCount;
        public MemoryTypeFixedArray32 MemoryTypes;
        public uint MemoryHeapCount;
        public MemoryHeapFixedArray16 MemoryHeaps;
    }
    #endregion

    #region PhysicalDeviceMemoryProperties2
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceMemoryProperties2"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceMemoryProperties2
    {
        /// <summary>
        /// The extended query fills this struct, and its PNext lets
        /// PhysicalDeviceMemoryBudgetPropertiesEXT be filled in the same call.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PhysicalDeviceMemoryProperties MemoryProperties;
    }
    #endregion

    #region PhysicalDevicePageableDeviceLocalMemoryFeaturesEXT
    /// <summary>
    /// Represents the <see cref="VkPhysicalDevicePageableDeviceLocalMemoryFeaturesEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDevicePageableDeviceLocalMemoryFeaturesEXT
    {
        /// <summary>
        /// When this feature is enabled, device-local allocations may be paged out by the system.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Bool32 PageableDeviceLocalMemory;
    }
    #endregion

    #region PhysicalDeviceProperties
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceProperties
    {
        /// <summary>
        /// ApiVersion uses the variant, major, minor and patch packing shown at ApplicationInfo.
        /// DriverVersion's packing is vendor-specific.
        /// </summary>
        public uint ApiVersion;
        public uint DriverVersion;
        public uint VendorID;
        public uint DeviceID;
        public PhysicalDeviceType DeviceType;
        /// <summary>
        /// DeviceName is an inline null-terminated string. PipelineCacheUUID is 16 raw bytes, not
        /// text, and tells which pipeline-cache data this device accepts.
        /// </summary>
        public fixed byte DeviceName[256];
        public fixed byte PipelineCacheUUID[16];
        public PhysicalDeviceLimits Limits;
        public PhysicalDeviceSparseProperties SparseProperties;
    }
    #endregion

    #region PipelineCacheCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineCacheCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineCacheCreateInfo
    {
        /// <summary>
        /// With InitialDataSize 0 the cache starts empty and PInitialData is ignored. Otherwise
        /// PInitialData must point to that many bytes of earlier cache data, which the driver may
        /// reject if it came from another device or driver.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineCacheCreateFlags Flags;
        public nuint InitialDataSize;
        public void* PInitialData;
    }
    #endregion

    #region PipelineColorBlendAttachmentState
    /// <summary>
    /// Represents the <see cref="VkPipelineColorBlendAttachmentState"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineColorBlendAttachmentState
    {
        /// <summary>
        /// When BlendEnable is false, the fragment color passes straight through. Standard alpha
        /// blending uses SrcAlpha and OneMinusSrcAlpha with Add, so half-transparent red over blue
        /// gives 0.5 red plus 0.5 blue.
        /// </summary>
        public Bool32 BlendEnable;
        public BlendFactor SrcColorBlendFactor;
        public BlendFactor DstColorBlendFactor;
        public BlendOp ColorBlendOp;
        public BlendFactor SrcAlphaBlendFactor;
        public BlendFactor DstAlphaBlendFactor;
        public BlendOp AlphaBlendOp;
        /// <summary>
        /// Channels whose bit is missing from this mask keep their old value, even with blending
        /// off. A mask of zero writes nothing.
        /// </summary>
        public ColorComponentFlags ColorWriteMask;

        public PipelineColorBlendAttachmentState(Bool32 blendEnable, BlendFactor srcColorBlendFactor, BlendFactor dstColorBlendFactor, BlendOp colorBlendOp, BlendFactor srcAlphaBlendFactor, BlendFactor dstAlphaBlendFactor, BlendOp alphaBlendOp, ColorComponentFlags colorWriteMask)
        {
            BlendEnable = blendEnable;
            SrcColorBlendFactor = srcColorBlendFactor;
            DstColorBlendFactor = dstColorBlendFactor;
            ColorBlendOp = colorBlendOp;
            SrcAlphaBlendFactor = srcAlphaBlendFactor;
            DstAlphaBlendFactor = dstAlphaBlendFactor;
            AlphaBlendOp = alphaBlendOp;
            ColorWriteMask = colorWriteMask;
        }
    }
    #endregion

    #region PipelineDepthStencilStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineDepthStencilStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineDepthStencilStateCreateInfo
    {
        /// <summary>
        /// Front and Back are read only with StencilTestEnable, and the depth bounds only with
        /// DepthBoundsTestEnable. With DepthCompareOp Less and a clear depth of 1.0, a fragment at
        /// 0.4 passes and, if DepthWriteEnable is set, stores 0.4.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineDepthStencilStateCreateFlags Flags;
        public Bool32 DepthTestEnable;
        public Bool32 DepthWriteEnable;
        public CompareOp DepthCompareOp;
        public Bool32 DepthBoundsTestEnable;
        public Bool32 StencilTestEnable;
        public StencilOpState Front;
        public StencilOpState Back;
        public float MinDepthBounds;
        public float MaxDepthBounds;
    }
    #endregion

    #region PipelineInputAssemblyStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineInputAssemblyStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineInputAssemblyStateCreateInfo
    {
        /// <summary>
        /// With PrimitiveRestartEnable, an index of all ones starts a new strip or fan: 0xFFFF for
        /// 16-bit indices, uint.MaxValue for 32-bit. This applies only to indexed draws.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineInputAssemblyStateCreateFlags Flags;
        public PrimitiveTopology Topology;
        public Bool32 PrimitiveRestartEnable;
    }
    #endregion

    #region PipelineLayoutCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineLayoutCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineLayoutCreateInfo
    {
        /// <summary>
        /// Set numbers follow the order of PSetLayouts, so the layout at position 0 is set 0 in
        /// shaders. No stage may appear in two push constant ranges.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineLayoutCreateFlags Flags;
        public uint SetLayoutCount;
        public DescriptorSetLayout* PSetLayouts;
        public uint PushConstantRangeCount;
        public PushConstantRange* PPushConstantRanges;
    }
    #endregion

    #region PipelineRasterizationLineStateCreateInfoEXT
    /// <summary>
    /// Represents the <see cref="VkPipelineRasterizationLineStateCreateInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineRasterizationLineStateCreateInfoEXT
    {
        /// <summary>
        /// This struct is chained into PipelineRasterizationStateCreateInfo.PNext. With stippling
        /// on, each pattern bit covers LineStippleFactor pixels, so pattern 0x00FF with factor 2
        /// draws 16 pixels and then skips 16. The factor must lie between 1 and 256.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public LineRasterizationModeKHR LineRasterizationMode;
        public Bool32 StippledLineEnable;
        public uint LineStippleFactor;
        public ushort LineStipplePattern;
    }
    #endregion

    #region PipelineRasterizationStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineRasterizationStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineRasterizationStateCreateInfo
    {
        /// <summary>
        /// With RasterizerDiscardEnable, nothing reaches rasterization. The three depth-bias values
        /// are read only when DepthBiasEnable is set, and DepthClampEnable needs the DepthClamp
        /// feature.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineRasterizationStateCreateFlags Flags;
        public Bool32 DepthClampEnable;
        public Bool32 RasterizerDiscardEnable;
        public PolygonMode PolygonMode;
        public CullModeFlags CullMode;
        public FrontFace FrontFace;
        public Bool32 DepthBiasEnable;
        public float DepthBiasConstantFactor;
        public float DepthBiasClamp;
        public float DepthBiasSlopeFactor;
        /// <summary>
        /// LineWidth must be 1.0 unless the WideLines feature is enabled.
        /// </summary>
        public float LineWidth;
    }
    #endregion

    #region PipelineShaderStageCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineShaderStageCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineShaderStageCreateInfo
    {
        /// <summary>
        /// PName is the null-terminated entry point name in the module, often "main", and must stay
        /// valid until the pipeline-create call returns. Stage holds exactly one stage bit, and
        /// PSpecializationInfo may be null.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineShaderStageCreateFlags Flags;
        public ShaderStageFlags Stage;
        public ShaderModule Module;
        public byte* PName;
        public SpecializationInfo* PSpecializationInfo;
    }
    #endregion

    #region PipelineTessellationStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineTessellationStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineTessellationStateCreateInfo
    {
        /// <summary>
        /// PatchControlPoints is the number of vertices per patch. It must be above zero and within
        /// the device's patch size limit.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineTessellationStateCreateFlags Flags;
        public uint PatchControlPoints;
    }
    #endregion

    #region PresentInfoKHR
    /// <summary>
    /// Represents the <see cref="VkPresentInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PresentInfoKHR
    {
        /// <summary>
        /// PSwapchains and PImageIndices are parallel arrays of SwapchainCount entries: index i
        /// comes from the acquire call and is presented on swapchain i. PResults is optional and,
        /// when set, gets one result per swapchain.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public uint WaitSemaphoreCount;
        public Semaphore* PWaitSemaphores;
        public uint SwapchainCount;
        public SwapchainKHR* PSwapchains;
        public uint* PImageIndices;
        public Result* PResults;
    }
    #endregion

    #region PushConstantRange
    /// <summary>
    /// Represents the <see cref="VkPushConstantRange"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PushConstantRange
    {
        /// <summary>
        /// Offset and Size are bytes, must be multiples of 4, and must end within
        /// MaxPushConstantsSize. For example, a 4x4 float matrix for the vertex stage is Offset 0
        /// and Size 64.
        /// </summary>
        public ShaderStageFlags StageFlags;
        public uint Offset;
        public uint Size;

        public PushConstantRange(ShaderStageFlags stageFlags, uint offset, uint size)
        {
            StageFlags = stageFlags;
            Offset = offset;
            Size = size;
        }
    }
    #endregion

    #region QueueFamilyProperties
    /// <summary>
    /// Represents the <see cref="VkQueueFamilyProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct QueueFamilyProperties
    {
        /// <summary>
        /// QueueFlags says which kinds of work the family's queues accept. TimestampValidBits 0
        /// means no timestamps, while 36 means only the low 36 bits of a timestamp are meaningful.
        /// </summary>
        public QueueFlags QueueFlags;
        public uint QueueCount;
        public uint TimestampValidBits;
        /// <summary>
        /// Image copies on this family's queues must use offsets and extents that are multiples of
        /// this granularity.
        /// </summary>
        public Extent3D MinImageTransferGranularity;

        public QueueFamilyProperties(QueueFlags queueFlags, uint queueCount, uint timestampValidBits, Extent3D minImageTransferGranularity)
        {
            QueueFlags = queueFlags;
            QueueCount = queueCount;
            TimestampValidBits = timestampValidBits;
            MinImageTransferGranularity = minImageTransferGranularity;
        }
    }
    #endregion

    #region Rect2D
    /// <summary>
    /// Represents the <see cref="VkRect2D"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Rect2D
    {
        /// <summary>
        /// Offset is signed and Extent unsigned, as in the native struct. A scissor for a 1920x1080
        /// target is offset (0,0) with extent (1920,1080).
        /// </summary>
        public Offset2D Offset;
        public Extent2D Extent;

        public Rect2D(Offset2D offset, Extent2D extent)
        {
            Offset = offset;
            Extent = extent;
        }
    }
    #endregion

    #region RenderPassBeginInfo
    /// <summary>
    /// Represents the <see cref="VkRenderPassBeginInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct RenderPassBeginInfo
    {
        /// <summary>
        /// PClearValues is indexed by attachment number, not by clear order, so ClearValueCount
        /// must reach the highest cleared attachment. Entries for attachments that don't use the
        /// clear load op are ignored. With color attachment 0 and depth attachment 1 both cleared,
        /// entry 0 fills Color and entry 1 fills DepthStencil.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public RenderPass RenderPass;
        public Framebuffer Framebuffer;
        public Rect2D RenderArea;
        public uint ClearValueCount;
        public ClearValue* PClearValues;
    }
    #endregion

    #region RenderPassCreateInfo
    /// <summary>
    /// Represents the <see cref="VkRenderPassCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct RenderPassCreateInfo
    {
        /// <summary>
        /// Subpass attachment references index PAttachments, and dependencies name subpasses by
        /// their position in PSubpasses.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public RenderPassCreateFlags Flags;
        public uint AttachmentCount;
        public AttachmentDescription* PAttachments;
        public uint SubpassCount;
        public SubpassDescription* PSubpasses;
        public uint DependencyCount;
        public SubpassDependency* PDependencies;
    }
    #endregion

    #region SamplerCreateInfo
    /// <summary>
    /// Represents the <see cref="VkSamplerCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SamplerCreateInfo
    {
        /// <summary>
        /// MaxAnisotropy is read only when AnisotropyEnable is set and must not exceed the device
        /// limit. MinLod and MaxLod clamp the sampled level, so a MaxLod equal to the image's level
        /// count lets every level be used.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public SamplerCreateFlags Flags;
        public Filter MagFilter;
        public Filter MinFilter;
        public SamplerMipmapMode MipmapMode;
        public SamplerAddressMode AddressModeU;
        public SamplerAddressMode AddressModeV;
        public SamplerAddressMode AddressModeW;
        public float MipLodBias;
        public Bool32 AnisotropyEnable;
        public float MaxAnisotropy;
        public Bool32 CompareEnable;
        public CompareOp CompareOp;
        public float MinLod;
        public float MaxLod;
        /// <summary>
        /// BorderColor matters only for clamp-to-border addressing. Custom colors come from
        /// SamplerCustomBorderColorCreateInfoEXT in PNext.
        /// </summary>
        public BorderColor BorderColor;
        public Bool32 UnnormalizedCoordinates;
    }
    #endregion

    #region SamplerCustomBorderColorCreateInfoEXT
    /// <summary>
    /// Represents the <see cref="VkSamplerCustomBorderColorCreateInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SamplerCustomBorderColorCreateInfoEXT
    {
        /// <summary>
        /// This struct is chained into SamplerCreateInfo.PNext. Format says how to read
        /// CustomBorderColor and may be undefined only with CustomBorderColorWithoutFormat enabled.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ClearColorValue CustomBorderColor;
        public Format Format;
    }
    #endregion

    #region SemaphoreCreateInfo
    /// <summary>
    /// Represents the <see cref="VkSemaphoreCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SemaphoreCreateInfo
    {
        /// <summary>
        /// Flags must be zero. The struct mainly carries SType and a PNext chain, for example
        /// ExportSemaphoreCreateInfo.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public SemaphoreCreateFlags Flags;
    }
    #endregion

    #region SemaphoreGetFdInfoKHR
    /// <summary>
    /// Represents the <see cref="VkSemaphoreGetFdInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SemaphoreGetFdInfoKHR
    {
        /// <summary>
        /// The returned descriptor belongs to the caller. HandleType must be one the semaphore was
        /// created to export.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Semaphore Semaphore;
        public ExternalSemaphoreHandleTypeFlags HandleType;
    }
    #endregion

    #region SemaphoreGetWin32HandleInfoKHR
    /// <summary>
    /// Represents the <see cref="VkSemaphoreGetWin32HandleInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SemaphoreGetWin32HandleInfoKHR
    {
        /// <summary>
        /// HandleType must be one the semaphore was created to export, and the returned handle goes
        /// to the caller.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Semaphore Semaphore;
        public ExternalSemaphoreHandleTypeFlags HandleType;
    }
    #endregion

    #region ShaderModuleCreateInfo
    /// <summary>
    /// Represents the <see cref="VkShaderModuleCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ShaderModuleCreateInfo
    {
        /// <summary>
        /// CodeSize counts bytes while PCode is a uint pointer, so CodeSize must be a multiple of
        /// 4. A 1024-byte SPIR-V module has CodeSize 1024 and covers 256 words. The code need only
        /// outlive the create call.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public ShaderModuleCreateFlags Flags;
        public nuint CodeSize;
        public uint* PCode;
    }
    #endregion

    #region SubmitInfo
    /// <summary>
    /// Represents the <see cref="VkSubmitInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SubmitInfo
    {
        /// <summary>
        /// PWaitSemaphores and PWaitDstStageMask are parallel arrays of WaitSemaphoreCount entries,
        /// where entry i names the stage that waits on semaphore i. The signal semaphores fire once
        /// every command buffer in the batch has completed.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public uint WaitSemaphoreCount;
        public Semaphore* PWaitSemaphores;
        public PipelineStageFlags* PWaitDstStageMask;
        public uint CommandBufferCount;
        public CommandBuffer* PCommandBuffers;
        public uint SignalSemaphoreCount;
        public Semaphore* PSignalSemaphores;
    }
    #endregion

    #region SubresourceLayout
    /// <summary>
    /// Represents the <see cref="VkSubresourceLayout"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SubresourceLayout
    {
        /// <summary>
        /// For linear images, the byte of texel (x, y) in layer l sits at Offset + l*ArrayPitch +
        /// y*RowPitch + x*texelSize. With RowPitch 256 and a 4-byte format, texel (3, 2) of layer 0
        /// is at Offset + 512 + 12. RowPitch can exceed width times texel size because of padding.
        /// </summary>
        public ulong Offset;
        public ulong Size;
        public ulong RowPitch;
        public ulong ArrayPitch;
        public ulong DepthPitch;

        public SubresourceLayout(ulong offset, ulong size, ulong rowPitch, ulong arrayPitch, ulong depthPitch)
        {
            Offset = offset;
            Size = size;
            RowPitch = rowPitch;
            ArrayPitch = arrayPitch;
            DepthPitch = depthPitch;
        }
    }
    #endregion

    #region SurfaceCapabilitiesKHR
    /// <summary>
    /// Represents the <see cref="VkSurfaceCapabilitiesKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SurfaceCapabilitiesKHR
    {
        /// <summary>
        /// MaxImageCount 0 means no upper limit, so a requested image count is clamped to it only
        /// when it is non-zero. A CurrentExtent of uint.MaxValue in both dimensions means the
        /// swapchain picks the size, clamped between MinImageExtent and MaxImageExtent.
        /// </summary>
        public uint MinImageCount;
        public uint MaxImageCount;
        public Extent2D CurrentExtent;
        public Extent2D MinImageExtent;
        public Extent2D MaxImageExtent;
        public uint MaxImageArrayLayers;
        public SurfaceTransformFlagsKHR SupportedTransforms;
        public SurfaceTransformFlagsKHR CurrentTransform;
        public CompositeAlphaFlagsKHR SupportedCompositeAlpha;
        public ImageUsageFlags SupportedUsageFlags;

        public SurfaceCapabilitiesKHR(uint minImageCount, uint maxImageCount, Extent2D currentExtent, Extent2D minImageExtent, Extent2D maxImageExtent, uint maxImageArrayLayers, SurfaceTransformFlagsKHR supportedTransforms, SurfaceTransformFlagsKHR currentTransform, CompositeAlphaFlagsKHR supportedCompositeAlpha, ImageUsageFlags supportedUsageFlags)
        {
            MinImageCount = minImageCount;
            MaxImageCount = maxImageCount;
            CurrentExtent = currentExtent;
            MinImageExtent = minImageExtent;
            MaxImageExtent = maxImageExtent;
            MaxImageArrayLayers = maxImageArrayLayers;
            SupportedTransforms = supportedTransforms;
            CurrentTransform = currentTransform;
            SupportedCompositeAlpha = supportedCompositeAlpha;
            SupportedUsageFlags = supportedUsageFlags;
        }
    }
    #endregion

    #region SurfaceFormatKHR
    /// <summary>
    /// Represents the <see cref="VkSurfaceFormatKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SurfaceFormatKHR
    {
        /// <summary>
        /// Format and ColorSpace are chosen together as one reported pair. A format must not be
        /// paired with a color space the surface didn't report it with.
        /// </summary>
        public Format Format;
        public ColorSpaceKHR ColorSpace;

        public SurfaceFormatKHR(Format format, ColorSpaceKHR colorSpace)
        {
            Format = format;
            ColorSpace = colorSpace;
        }
    }
    #endregion

    #region SwapchainCreateInfoKHR
    /// <summary>
    /// Represents the <see cref="VkSwapchainCreateInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SwapchainCreateInfoKHR
    {
        /// <summary>
        /// MinImageCount, ImageExtent and PreTransform must fall within the surface's
        /// SurfaceCapabilitiesKHR, and ImageArrayLayers is 1 for ordinary rendering. OldSwapchain
        /// is a null handle at first creation and the previous swapchain when recreating, which
        /// still has to be destroyed afterwards.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public SwapchainCreateFlagsKHR Flags;
        public SurfaceKHR Surface;
        public uint MinImageCount;
        public Format ImageFormat;
        public ColorSpaceKHR ImageColorSpace;
        public Extent2D ImageExtent;
        public uint ImageArrayLayers;
        public ImageUsageFlags ImageUsage;
        public SharingMode ImageSharingMode;
        public uint QueueFamilyIndexCount;
        public uint* PQueueFamilyIndices;
        public SurfaceTransformFlagsKHR PreTransform;
        public CompositeAlphaFlagsKHR CompositeAlpha;
        public PresentModeKHR PresentMode;
        /// <summary>
        /// With Clipped true, the driver may skip pixels hidden by other windows, and their
        /// contents are then undefined.
        /// </summary>
        public Bool32 Clipped;
        public SwapchainKHR OldSwapchain;
    }
    #endregion

    #region VertexInputAttributeDescription
    /// <summary>
    /// Represents the <see cref="VkVertexInputAttributeDescription"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct VertexInputAttributeDescription
    {
        /// <summary>
        /// Location matches the shader's input location, and Binding picks the
        /// VertexInputBindingDescription. Offset counts bytes from the vertex start, so in a vertex
        /// of a float3 position then a float2 coordinate, the coordinate has Offset 12.
        /// </summary>
        public uint Location;
        public uint Binding;
        public Format Format;
        public uint Offset;

        public VertexInputAttributeDescription(uint location, uint binding, Format format, uint offset)
        {
            Location = location;
            Binding = binding;
            Format = format;
            Offset = offset;
        }
    }
    #endregion

    #region VertexInputBindingDescription
    /// <summary>
    /// Represents the <see cref="VkVertexInputBindingDescription"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct VertexInputBindingDescription
    {
        /// <summary>
        /// Stride is the byte step between elements, so the float3-plus-float2 vertex has Stride
        /// 20. InputRate decides whether the binding advances per vertex or per instance.
        /// </summary>
        public uint Binding;
        public uint Stride;
        public VertexInputRate InputRate;

        public VertexInputBindingDescription(uint binding, uint stride, VertexInputRate inputRate)
        {
            Binding = binding;
            Stride = stride;
            InputRate = inputRate;
        }
    }
    #endregion

    #region Viewport
    /// <summary>
    /// Represents the <see cref="VkViewport"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Viewport
    {
        /// <summary>
        /// X, Y, Width and Height are framebuffer pixels, and MinDepth to MaxDepth normally spans
        /// 0.0 to 1.0. A full 1280x720 target uses (0, 0, 1280, 720, 0, 1).
        /// </summary>
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public float MinDepth;
        public float MaxDepth;

        public Viewport(float x, float y, float width, float height, float minDepth, float maxDepth)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            MinDepth = minDepth;
            MaxDepth = maxDepth;
        }
    }
    #endregion

    #region Win32SurfaceCreateInfoKHR
    /// <summary>
    /// Represents the <see cref="VkWin32SurfaceCreateInfoKHR"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Win32SurfaceCreateInfoKHR
    {
        /// <summary>
        /// Hinstance and Hwnd are the module and window handles. The window must outlive the
        /// surface created from it.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public Win32SurfaceCreateFlagsKHR Flags;
        public IntPtr Hinstance;
        public IntPtr Hwnd;
    }
    #endregion

    #region WriteDescriptorSet
    /// <summary>
    /// Represents the <see cref="VkWriteDescriptorSet"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct WriteDescriptorSet
    {
        /// <summary>
        /// DescriptorType decides which pointer is read: PImageInfo for sampler and image types,
        /// PBufferInfo for uniform and storage buffers, PTexelBufferView for texel buffers. The
        /// other two are ignored. DescriptorCount entries are read and written from DstArrayElement
        /// of DstBinding on.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DescriptorSet DstSet;
        public uint DstBinding;
        public uint DstArrayElement;
        public uint DescriptorCount;
        public DescriptorType DescriptorType;
        public DescriptorImageInfo* PImageInfo;
        public DescriptorBufferInfo* PBufferInfo;
        public BufferView* PTexelBufferView;
    }
    #endregion

    #region ApplicationInfo
    /// <summary>
    /// Represents the <see cref="VkApplicationInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ApplicationInfo
    {
        /// <summary>
        /// Both names are optional null-terminated UTF-8. ApiVersion packs variant&lt;&lt;29 |
        /// major&lt;&lt;22 | minor&lt;&lt;12 | patch, so 1.2.0 is (1&lt;&lt;22)|(2&lt;&lt;12) =
        /// 4202496, the highest API version the application targets.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public byte* PApplicationName;
        public uint ApplicationVersion;
        public byte* PEngineName;
        public uint EngineVersion;
        public uint ApiVersion;
    }
    #endregion

    #region AttachmentDescription
    /// <summary>
    /// Represents the <see cref="VkAttachmentDescription"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AttachmentDescription
    {
        /// <summary>
        /// LoadOp decides what happens to existing contents when the pass starts, and StoreOp what
        /// is kept when it ends. The stencil ops apply only to formats with a stencil aspect.
        /// InitialLayout undefined allows the old contents to be discarded, and FinalLayout is
        /// where the image ends up after the pass.
        /// </summary>
        public AttachmentDescriptionFlags Flags;
        public Format Format;
        public SampleCountFlags Samples;
        public AttachmentLoadOp LoadOp;
        public AttachmentStoreOp StoreOp;
        public AttachmentLoadOp StencilLoadOp;
        public AttachmentStoreOp StencilStoreOp;
        public ImageLayout InitialLayout;
        public ImageLayout FinalLayout;

        public AttachmentDescription(AttachmentDescriptionFlags flags, Format format, SampleCountFlags samples, AttachmentLoadOp loadOp, AttachmentStoreOp storeOp, AttachmentLoadOp stencilLoadOp, AttachmentStoreOp stencilStoreOp, ImageLayout initialLayout, ImageLayout finalLayout)
        {
            Flags = flags;
            Format = format;
            Samples = samples;
            LoadOp = loadOp;
            StoreOp = storeOp;
            StencilLoadOp = stencilLoadOp;
            StencilStoreOp = stencilStoreOp;
            InitialLayout = initialLayout;
            FinalLayout = finalLayout;
        }
    }
    #endregion

    #region ClearColorValue
    /// <summary>
    /// Represents the <see cref="VkClearColorValue"/> union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct ClearColorValue
    {
        /// <summary>
        /// All three views start at offset 0, so the union is 16 bytes and writing one view changes
        /// what the others read. After 1.0f goes into Float32[0], Uint32[0] reads the raw bits of
        /// 1.0f, not 1. The attachment's format, not the last write, decides which view the driver
        /// reads.
        /// </summary>
        [FieldOffset(0)] public FloatFixedArray4 Float32;
        [FieldOffset(0)] public IntFixedArray4 Int32;
        [FieldOffset(0)] public UintFixedArray4 Uint32;

        /// <summary>
        /// The struct is zeroed before the body runs, then the four floats are stored in RGBA
        /// order, so opaque red is (1, 0, 0, 1). Integer formats need Int32 or Uint32 set directly,
        /// because this constructor stores only floats.
        /// </summary>
        public ClearColorValue(float r, float g, float b, float a)
        {
            Float32[0] = r;
            Float32[1] = g;
            Float32[2] = b;
            Float32[3] = a;
        }
    }
    #endregion

    #region ClearValue
    /// <summary>
    /// Represents the <see cref="VkClearValue"/> union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct ClearValue
    {
        /// <summary>
        /// Color and DepthStencil overlap at offset 0: Depth shares the bytes of Color.Float32[0],
        /// and Stencil those of element 1. So DepthStencil (1.0, 0) reads back through Color as
        /// Float32[0] = 1.0 and Uint32[1] = 0.
        /// </summary>
        [FieldOffset(0)] public ClearColorValue Color;
        [FieldOffset(0)] public ClearDepthStencilValue DepthStencil;
    }
    #endregion

    #region CommandBufferInheritanceInfo
    /// <summary>
    /// Represents the <see cref="VkCommandBufferInheritanceInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct CommandBufferInheritanceInfo
    {
        /// <summary>
        /// This struct is read only for secondary command buffers. RenderPass, Subpass and
        /// Framebuffer are used when the buffer continues a render pass, and Framebuffer may be a
        /// null handle if not yet known.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public RenderPass RenderPass;
        public uint Subpass;
        public Framebuffer Framebuffer;
        public Bool32 OcclusionQueryEnable;
        public QueryControlFlags QueryFlags;
        public QueryPipelineStatisticFlags PipelineStatistics;
    }
    #endregion

    #region ComponentMapping
    /// <summary>
    /// Represents the <see cref="VkComponentMapping"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ComponentMapping
    {
        /// <summary>
        /// Each member picks the source of one output channel. Identity keeps the channel
        /// unchanged, while R = B with B = R swaps red and blue.
        /// </summary>
        public ComponentSwizzle R;
        public ComponentSwizzle G;
        public ComponentSwizzle B;
        public ComponentSwizzle A;

        public ComponentMapping(ComponentSwizzle r, ComponentSwizzle g, ComponentSwizzle b, ComponentSwizzle a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }
    #endregion

    #region DebugUtilsLabelEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsLabelEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DebugUtilsLabelEXT
    {
        /// <summary>
        /// PLabelName is null-terminated UTF-8. Color is RGBA, and an all-zero color is treated as
        /// no color.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public byte* PLabelName;
        public FloatFixedArray4 Color;
    }
    #endregion

    #region DescriptorBufferInfo
    /// <summary>
    /// Represents the <see cref="VkDescriptorBufferInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorBufferInfo
    {
        /// <summary>
        /// Offset and Range are bytes into Buffer, and a Range of ulong.MaxValue runs to the end of
        /// the buffer. For uniform buffers Offset must be a multiple of
        /// MinUniformBufferOffsetAlignment: with 256, a second 192-byte block starts at 256, not
        /// 192.
        /// </summary>
        public Buffer Buffer;
        public ulong Offset;
        public ulong Range;

        public DescriptorBufferInfo(Buffer buffer, ulong offset, ulong range)
        {
            Buffer = buffer;
            Offset = offset;
            Range = range;
        }
    }
    #endregion

    #region DescriptorImageInfo
    /// <summary>
    /// Represents the <see cref="VkDescriptorImageInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorImageInfo
    {
        /// <summary>
        /// Sampler is read only for sampler and combined types, and ImageView only for image types.
        /// ImageLayout must be the layout the image is in when the descriptor is used.
        /// </summary>
        public Sampler Sampler;
        public ImageView ImageView;
        public ImageLayout ImageLayout;

        public DescriptorImageInfo(Sampler sampler, ImageView imageView, ImageLayout imageLayout)
        {
            Sampler = sampler;
            ImageView = imageView;
            ImageLayout = imageLayout;
        }
    }
    #endregion

    #region DescriptorPoolSize
    /// <summary>
    /// Represents the <see cref="VkDescriptorPoolSize"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorPoolSize
    {
        /// <summary>
        /// DescriptorCount is the total for this type across all sets in the pool, not per set.
        /// </summary>
        public DescriptorType Type;
        public uint DescriptorCount;

        public DescriptorPoolSize(DescriptorType type, uint descriptorCount)
        {
            Type = type;
            DescriptorCount = descriptorCount;
        }
    }
    #endregion

    #region DescriptorSetLayoutBinding
    /// <summary>
    /// Represents the <see cref="VkDescriptorSetLayoutBinding"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DescriptorSetLayoutBinding
    {
        /// <summary>
        /// DescriptorCount is the binding's array size in the shader, and 0 reserves the number
        /// without any descriptors. StageFlags limits which shader stages may access the binding.
        /// </summary>
        public uint Binding;
        public DescriptorType DescriptorType;
        public uint DescriptorCount;
        public ShaderStageFlags StageFlags;
        /// <summary>
        /// PImmutableSamplers is null or points to DescriptorCount samplers baked into the layout,
        /// and then sampler writes to this binding are ignored. The constructor keeps the raw
        /// pointer, so the array must live until the layout-create call returns.
        /// </summary>
        public Sampler* PImmutableSamplers;

        public DescriptorSetLayoutBinding(uint binding, DescriptorType descriptorType, uint descriptorCount, ShaderStageFlags stageFlags, Sampler* pImmutableSamplers)
        {
            Binding = binding;
            DescriptorType = descriptorType;
            DescriptorCount = descriptorCount;
            StageFlags = stageFlags;
            PImmutableSamplers = pImmutableSamplers;
        }
    }
    #endregion

    #region DeviceFaultAddressInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDeviceFaultAddressInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceFaultAddressInfoEXT
    {
        /// <summary>
        /// AddressPrecision is a power of two, and the fault lies in ReportedAddress rounded down
        /// to that block. For example, ReportedAddress 0x12345 with precision 0x1000 places the
        /// fault between 0x12000 and 0x12FFF.
        /// </summary>
        public DeviceFaultAddressTypeEXT AddressType;
        public ulong ReportedAddress;
        public ulong AddressPrecision;

        public DeviceFaultAddressInfoEXT(DeviceFaultAddressTypeEXT addressType, ulong reportedAddress, ulong addressPrecision)
        {
            AddressType = addressType;
            ReportedAddress = reportedAddress;
            AddressPrecision = addressPrecision;
        }
    }
    #endregion

    #region DeviceFaultVendorInfoEXT
    /// <summary>
    /// Represents the <see cref="VkDeviceFaultVendorInfoEXT"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceFaultVendorInfoEXT
    {
        /// <summary>
        /// Description is an inline null-terminated string. The fault code and data carry meaning
        /// defined only by the vendor.
        /// </summary>
        public fixed byte Description[256];
        public ulong VendorFaultCode;
        public ulong VendorFaultData;
    }
    #endregion

    #region DeviceQueueCreateInfo
    /// <summary>
    /// Represents the <see cref="VkDeviceQueueCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct DeviceQueueCreateInfo
    {
        /// <summary>
        /// PQueuePriorities holds QueueCount floats from 0.0 to 1.0. QueueCount may not exceed the
        /// family's QueueFamilyProperties.QueueCount, and each family appears only once in
        /// DeviceCreateInfo.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public DeviceQueueCreateFlags Flags;
        public uint QueueFamilyIndex;
        public uint QueueCount;
        public float* PQueuePriorities;
    }
    #endregion

    #region Extent2D
    /// <summary>
    /// Represents the <see cref="VkExtent2D"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Extent2D
    {
        /// <summary>
        /// Width and Height are unsigned. In SurfaceCapabilitiesKHR.CurrentExtent, uint.MaxValue in
        /// both fields is a marker, not a size.
        /// </summary>
        public uint Width;
        public uint Height;

        public Extent2D(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Returns the default value, with both dimensions 0. A swapchain can't be created with a
        /// zero extent, so comparing a surface's current extent against Zero shows when creation
        /// must wait.
        /// </summary>
        public static Extent2D Zero => default;
    }
    #endregion

    #region Extent3D
    /// <summary>
    /// Represents the <see cref="VkExtent3D"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Extent3D
    {
        /// <summary>
        /// For 2D images Depth is 1. A zero in any dimension describes an empty region.
        /// </summary>
        public uint Width;
        public uint Height;
        public uint Depth;

        public Extent3D(uint width, uint height, uint depth)
        {
            Width = width;
            Height = height;
            Depth = depth;
        }
    }
    #endregion

    #region ExternalMemoryProperties
    /// <summary>
    /// Represents the <see cref="VkExternalMemoryProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ExternalMemoryProperties
    {
        /// <summary>
        /// ExternalMemoryFeatures tells whether export, import or a dedicated allocation applies.
        /// CompatibleHandleTypes lists the types that may share one allocation with the queried
        /// type.
        /// </summary>
        public ExternalMemoryFeatureFlags ExternalMemoryFeatures;
        public ExternalMemoryHandleTypeFlags ExportFromImportedHandleTypes;
        public ExternalMemoryHandleTypeFlags CompatibleHandleTypes;

        public ExternalMemoryProperties(ExternalMemoryFeatureFlags externalMemoryFeatures, ExternalMemoryHandleTypeFlags exportFromImportedHandleTypes, ExternalMemoryHandleTypeFlags compatibleHandleTypes)
        {
            ExternalMemoryFeatures = externalMemoryFeatures;
            ExportFromImportedHandleTypes = exportFromImportedHandleTypes;
            CompatibleHandleTypes = compatibleHandleTypes;
        }
    }
    #endregion

    #region ImageSubresourceLayers
    /// <summary>
    /// Represents the <see cref="VkImageSubresourceLayers"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ImageSubresourceLayers
    {
        /// <summary>
        /// Unlike ImageSubresourceRange, this names a single MipLevel, so copying a whole mip chain
        /// takes one region per level.
        /// </summary>
        public ImageAspectFlags AspectMask;
        public uint MipLevel;
        public uint BaseArrayLayer;
        public uint LayerCount;

        public ImageSubresourceLayers(ImageAspectFlags aspectMask, uint mipLevel, uint baseArrayLayer, uint layerCount)
        {
            AspectMask = aspectMask;
            MipLevel = mipLevel;
            BaseArrayLayer = baseArrayLayer;
            LayerCount = layerCount;
        }
    }
    #endregion

    #region MemoryHeap
    /// <summary>
    /// Represents the <see cref="VkMemoryHeap"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct MemoryHeap
    {
        /// <summary>
        /// Size is the heap's byte count, and Flags mark heaps such as device-local ones. Memory
        /// types refer to heaps here through their HeapIndex.
        /// </summary>
        public ulong Size;
        public MemoryHeapFlags Flags;

        public MemoryHeap(ulong size, MemoryHeapFlags flags)
        {
            Size = size;
            Flags = flags;
        }
    }
    #endregion

    #region Offset2D
    /// <summary>
    /// Represents the <see cref="VkOffset2D"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Offset2D
    {
        /// <summary>
        /// X and Y are signed to match the native int32 fields.
        /// </summary>
        public int X;
        public int Y;

        public Offset2D(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
    #endregion

    #region Offset3D
    /// <summary>
    /// Represents the <see cref="VkOffset3D"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Offset3D
    {
        /// <summary>
        /// Z is the depth slice for 3D images and 0 for 2D ones.
        /// </summary>
        public int X;
        public int Y;
        public int Z;

        public Offset3D(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
    #endregion

    #region PhysicalDeviceLimits
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceLimits"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceLimits
    {
        /// <summary>
        /// Members keep native order and mix 32- and 64-bit fields, so in 64-bit processes
        /// sequential layout pads as the C compiler does. For example, four bytes fall before
        /// BufferImageGranularity, after 11 uint fields ending at byte 44. Changing any member's
        /// width shifts every later limit.
        /// </summary>
        public uint MaxImageDimension1D;
        public uint MaxImageDimension2D;
        public uint MaxImageDimension3D;
        public uint MaxImageDimensionCube;
        public uint MaxImageArrayLayers;
        public uint MaxTexelBufferElements;
        public uint MaxUniformBufferRange;
        public uint MaxStorageBufferRange;
        public uint MaxPushConstantsSize;
        public uint MaxMemoryAllocationCount;
        public uint MaxSamplerAllocationCount;
        /// <summary>
        /// BufferImageGranularity is the page that keeps linear and optimal resources apart inside
        /// one allocation. With 1024, a buffer ending at byte 1500 forces a following optimal image
        /// to start at 2048 or later.
        /// </summary>
        public ulong BufferImageGranularity;
        public ulong SparseAddressSpaceSize;
        public uint MaxBoundDescriptorSets;
        public uint MaxPerStageDescriptorSamplers;
        public uint MaxPerStageDescriptorUniformBuffers;
        public uint MaxPerStageDescriptorStorageBuffers;
        public uint MaxPerStageDescriptorSampledImages;
        public uint MaxPerStageDescriptorStorageImages;
        public uint MaxPerStageDescriptorInputAttachments;
        public uint MaxPerStageResources;
        public uint MaxDescriptorSetSamplers;
        public uint MaxDescriptorSetUniformBuffers;
        public uint MaxDescriptorSetUniformBuffersDynamic;
        public uint MaxDescriptorSetStorageBuffers;
        public uint MaxDescriptorSetStorageBuffersDynamic;
        public uint MaxDescriptorSetSampledImages;
        public uint MaxDescriptorSetStorageImages;
        public uint MaxDescriptorSetInputAttachments;
        public uint MaxVertexInputAttributes;
        public uint MaxVertexInputBindings;
        public uint MaxVertexInputAttributeOffset;
        public uint MaxVertexInputBindingStride;
        public uint MaxVertexOutputComponents;
        public uint MaxTessellationGenerationLevel;
        public uint MaxTessellationPatchSize;
        public uint MaxTessellationControlPerVertexInputComponents;
        public uint MaxTessellationControlPerVertexOutputComponents;
        public uint MaxTessellationControlPerPatchOutputComponents;
        public uint MaxTessellationControlTotalOutputComponents;
        public uint MaxTessellationEvaluationInputComponents;
        public uint MaxTessellationEvaluationOutputComponents;
        public uint MaxGeometryShaderInvocations;
        public uint MaxGeometryInputComponents;
        public uint MaxGeometryOutputComponents;
        public uint MaxGeometryOutputVertices;
        public uint MaxGeometryTotalOutputComponents;
        public uint MaxFragmentInputComponents;
        public uint MaxFragmentOutputAttachments;
        public uint MaxFragmentDualSrcAttachments;
        public uint MaxFragmentCombinedOutputResources;
        public uint MaxComputeSharedMemorySize;
        /// <summary>
        /// The three-element arrays hold the x, y and z limits in that order.
        /// MaxComputeWorkGroupInvocations caps x*y*z of the local size.
        /// </summary>
        public UintFixedArray3 MaxComputeWorkGroupCount;
        public uint MaxComputeWorkGroupInvocations;
        public UintFixedArray3 MaxComputeWorkGroupSize;
        public uint SubPixelPrecisionBits;
        public uint SubTexelPrecisionBits;
        public uint MipmapPrecisionBits;
        public uint MaxDrawIndexedIndexValue;
        public uint MaxDrawIndirectCount;
        public float MaxSamplerLodBias;
        public float MaxSamplerAnisotropy;
        public uint MaxViewports;
        public UintFixedArray2 MaxViewportDimensions;
        public FloatFixedArray2 ViewportBoundsRange;
        public uint ViewportSubPixelBits;
        /// <summary>
        /// This field is nuint because it maps size_t. Mapped host pointers are aligned to at least
        /// this many bytes.
        /// </summary>
        public nuint MinMemoryMapAlignment;
        public ulong MinTexelBufferOffsetAlignment;
        /// <summary>
        /// Uniform buffer offsets, dynamic ones included, must be multiples of this value. With 256
        /// and 100-byte per-object blocks, each block takes a 256-byte step, so object 3 starts at
        /// 768.
        /// </summary>
        public ulong MinUniformBufferOffsetAlignment;
        public ulong MinStorageBufferOffsetAlignment;
        public int MinTexelOffset;
        public uint MaxTexelOffset;
        public int MinTexelGatherOffset;
        public uint MaxTexelGatherOffset;
        public float MinInterpolationOffset;
        public float MaxInterpolationOffset;
        public uint SubPixelInterpolationOffsetBits;
        public uint MaxFramebufferWidth;
        public uint MaxFramebufferHeight;
        public uint MaxFramebufferLayers;
        public SampleCountFlags FramebufferColorSampleCounts;
        public SampleCountFlags FramebufferDepthSampleCounts;
        public SampleCountFlags FramebufferStencilSampleCounts;
        public SampleCountFlags FramebufferNoAttachmentsSampleCounts;
        public uint MaxColorAttachments;
        public SampleCountFlags SampledImageColorSampleCounts;
        public SampleCountFlags SampledImageIntegerSampleCounts;
        public SampleCountFlags SampledImageDepthSampleCounts;
        public SampleCountFlags SampledImageStencilSampleCounts;
        public SampleCountFlags StorageImageSampleCounts;
        public uint MaxSampleMaskWords;
        public Bool32 TimestampComputeAndGraphics;
        /// <summary>
        /// TimestampPeriod is nanoseconds per tick, so (end - start) * TimestampPeriod gives
        /// elapsed time: 1000 ticks at 1.5 is 1500 ns.
        /// </summary>
        public float TimestampPeriod;
        public uint MaxClipDistances;
        public uint MaxCullDistances;
        public uint MaxCombinedClipAndCullDistances;
        public uint DiscreteQueuePriorities;
        /// <summary>
        /// The two-element ranges hold the minimum first and the maximum second. Wide line widths
        /// must fall within LineWidthRange.
        /// </summary>
        public FloatFixedArray2 PointSizeRange;
        public FloatFixedArray2 LineWidthRange;
        public float PointSizeGranularity;
        public float LineWidthGranularity;
        public Bool32 StrictLines;
        public Bool32 StandardSampleLocations;
        public ulong OptimalBufferCopyOffsetAlignment;
        public ulong OptimalBufferCopyRowPitchAlignment;
        /// <summary>
        /// NonCoherentAtomSize is the rounding unit for MappedMemoryRange offsets and sizes, as
        /// worked there.
        /// </summary>
        public ulong NonCoherentAtomSize;
    }
    #endregion

    #region PhysicalDeviceSparseProperties
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceSparseProperties"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PhysicalDeviceSparseProperties
    {
        /// <summary>
        /// These Bool32 fields report sparse-residency behavior and matter only when sparse
        /// features are used.
        /// </summary>
        public Bool32 ResidencyStandard2DBlockShape;
        public Bool32 ResidencyStandard2DMultisampleBlockShape;
        public Bool32 ResidencyStandard3DBlockShape;
        public Bool32 ResidencyAlignedMipSize;
        public Bool32 ResidencyNonResidentStrict;

        public PhysicalDeviceSparseProperties(Bool32 residencyStandard2DBlockShape, Bool32 residencyStandard2DMultisampleBlockShape, Bool32 residencyStandard3DBlockShape, Bool32 residencyAlignedMipSize, Bool32 residencyNonResidentStrict)
        {
            ResidencyStandard2DBlockShape = residencyStandard2DBlockShape;
            ResidencyStandard2DMultisampleBlockShape = residencyStandard2DMultisampleBlockShape;
            ResidencyStandard3DBlockShape = residencyStandard3DBlockShape;
            ResidencyAlignedMipSize = residencyAlignedMipSize;
            ResidencyNonResidentStrict = residencyNonResidentStrict;
        }
    }
    #endregion

    #region PipelineColorBlendStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineColorBlendStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineColorBlendStateCreateInfo
    {
        /// <summary>
        /// AttachmentCount must equal the color attachment count of the subpass the pipeline runs
        /// in, with one state per attachment. LogicOpEnable puts LogicOp in place of blending, and
        /// BlendConstants give RGBA to the constant blend factors.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineColorBlendStateCreateFlags Flags;
        public Bool32 LogicOpEnable;
        public LogicOp LogicOp;
        public uint AttachmentCount;
        public PipelineColorBlendAttachmentState* PAttachments;
        public FloatFixedArray4 BlendConstants;
    }
    #endregion

    #region PipelineDynamicStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineDynamicStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineDynamicStateCreateInfo
    {
        /// <summary>
        /// Each listed state is ignored in the pipeline and must be set by a command before
        /// drawing. With dynamic viewport and scissor, the viewport state still gives counts but
        /// may leave its pointers null.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineDynamicStateCreateFlags Flags;
        public uint DynamicStateCount;
        public DynamicState* PDynamicStates;
    }
    #endregion

    #region PipelineMultisampleStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineMultisampleStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineMultisampleStateCreateInfo
    {
        /// <summary>
        /// A null PSampleMask enables every sample. Otherwise it points to one 32-bit word per 32
        /// samples. MinSampleShading is read only with SampleShadingEnable, and 0.5 at 8 samples
        /// shades at least 4 per pixel.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineMultisampleStateCreateFlags Flags;
        public SampleCountFlags RasterizationSamples;
        public Bool32 SampleShadingEnable;
        public float MinSampleShading;
        public uint* PSampleMask;
        public Bool32 AlphaToCoverageEnable;
        public Bool32 AlphaToOneEnable;
    }
    #endregion

    #region PipelineVertexInputStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineVertexInputStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineVertexInputStateCreateInfo
    {
        /// <summary>
        /// Both arrays are read by their counts, and every attribute's Binding must match a listed
        /// binding number. Both counts may be 0 for shaders that build their own vertices.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineVertexInputStateCreateFlags Flags;
        public uint VertexBindingDescriptionCount;
        public VertexInputBindingDescription* PVertexBindingDescriptions;
        public uint VertexAttributeDescriptionCount;
        public VertexInputAttributeDescription* PVertexAttributeDescriptions;
    }
    #endregion

    #region PipelineViewportStateCreateInfo
    /// <summary>
    /// Represents the <see cref="VkPipelineViewportStateCreateInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct PipelineViewportStateCreateInfo
    {
        /// <summary>
        /// ViewportCount and ScissorCount must match, and counts above 1 need the MultiViewport
        /// feature.
        /// </summary>
        public StructureType SType;
        public void* PNext;
        public PipelineViewportStateCreateFlags Flags;
        public uint ViewportCount;
        public Viewport* PViewports;
        public uint ScissorCount;
        public Rect2D* PScissors;
    }
    #endregion

    #region SpecializationInfo
    /// <summary>
    /// Represents the <see cref="VkSpecializationInfo"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SpecializationInfo
    {
        /// <summary>
        /// Each entry in PMapEntries locates one constant within PData, and its Offset+Size must
        /// not exceed DataSize. For example, a 4-byte constant at Offset 4 needs DataSize of at
        /// least 8.
        /// </summary>
        public uint MapEntryCount;
        public SpecializationMapEntry* PMapEntries;
        public nuint DataSize;
        public void* PData;

        /// <summary>
        /// Stores both pointers without copying the arrays, so they must stay alive until the
        /// pipeline-create call that reads them returns.
        /// </summary>
        public SpecializationInfo(uint mapEntryCount, SpecializationMapEntry* pMapEntries, nuint dataSize, void* pData)
        {
            MapEntryCount = mapEntryCount;
            PMapEntries = pMapEntries;
            DataSize = dataSize;
            PData = pData;
        }
    }
    #endregion

    #region StencilOpState
    /// <summary>
    /// Represents the <see cref="VkStencilOpState"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct StencilOpState
    {
        /// <summary>
        /// The test compares (Reference &amp; CompareMask) with (stored &amp; CompareMask) using
        /// CompareOp, and writes are limited to WriteMask bits. With mask 0xFF, Reference 1 and
        /// Equal, only pixels whose stencil is 1 pass.
        /// </summary>
        public StencilOp FailOp;
        public StencilOp PassOp;
        public StencilOp DepthFailOp;
        public CompareOp CompareOp;
        public uint CompareMask;
        public uint WriteMask;
        public uint Reference;

        public StencilOpState(StencilOp failOp, StencilOp passOp, StencilOp depthFailOp, CompareOp compareOp, uint compareMask, uint writeMask, uint reference)
        {
            FailOp = failOp;
            PassOp = passOp;
            DepthFailOp = depthFailOp;
            CompareOp = compareOp;
            CompareMask = compareMask;
            WriteMask = writeMask;
            Reference = reference;
        }
    }
    #endregion

    #region SubpassDependency
    /// <summary>
    /// Represents the <see cref="VkSubpassDependency"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SubpassDependency
    {
        /// <summary>
        /// A subpass of uint.MaxValue stands for work outside the pass: before it as source, after
        /// it as destination. The stage masks order execution, and the access masks make memory
        /// visible between the two sides.
        /// </summary>
        public uint SrcSubpass;
        public uint DstSubpass;
        public PipelineStageFlags SrcStageMask;
        public PipelineStageFlags DstStageMask;
        public AccessFlags SrcAccessMask;
        public AccessFlags DstAccessMask;
        public DependencyFlags DependencyFlags;

        public SubpassDependency(uint srcSubpass, uint dstSubpass, PipelineStageFlags srcStageMask, PipelineStageFlags dstStageMask, AccessFlags srcAccessMask, AccessFlags dstAccessMask, DependencyFlags dependencyFlags)
        {
            SrcSubpass = srcSubpass;
            DstSubpass = dstSubpass;
            SrcStageMask = srcStageMask;
            DstStageMask = dstStageMask;
            SrcAccessMask = srcAccessMask;
            DstAccessMask = dstAccessMask;
            DependencyFlags = dependencyFlags;
        }
    }
    #endregion

    #region SubpassDescription
    /// <summary>
    /// Represents the <see cref="VkSubpassDescription"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SubpassDescription
    {
        /// <summary>
        /// The reference arrays are read by their counts. A non-null PResolveAttachments has
        /// ColorAttachmentCount entries, and PDepthStencilAttachment is a single reference or null.
        /// PPreserveAttachments lists attachment indices whose contents must survive this subpass.
        /// </summary>
        public SubpassDescriptionFlags Flags;
        public PipelineBindPoint PipelineBindPoint;
        public uint InputAttachmentCount;
        public AttachmentReference* PInputAttachments;
        public uint ColorAttachmentCount;
        public AttachmentReference* PColorAttachments;
        public AttachmentReference* PResolveAttachments;
        public AttachmentReference* PDepthStencilAttachment;
        public uint PreserveAttachmentCount;
        public uint* PPreserveAttachments;

        /// <summary>
        /// Keeps every pointer as given, so each referenced array must live until the render-pass
        /// create call returns.
        /// </summary>
        public SubpassDescription(SubpassDescriptionFlags flags, PipelineBindPoint pipelineBindPoint, uint inputAttachmentCount, AttachmentReference* pInputAttachments, uint colorAttachmentCount, AttachmentReference* pColorAttachments, AttachmentReference* pResolveAttachments, AttachmentReference* pDepthStencilAttachment, uint preserveAttachmentCount, uint* pPreserveAttachments)
        {
            Flags = flags;
            PipelineBindPoint = pipelineBindPoint;
            InputAttachmentCount = inputAttachmentCount;
            PInputAttachments = pInputAttachments;
            ColorAttachmentCount = colorAttachmentCount;
            PColorAttachments = pColorAttachments;
            PResolveAttachments = pResolveAttachments;
            PDepthStencilAttachment = pDepthStencilAttachment;
            PreserveAttachmentCount = preserveAttachmentCount;
            PPreserveAttachments = pPreserveAttachments;
        }
    }
    #endregion

    #region AttachmentReference
    /// <summary>
    /// Represents the <see cref="VkAttachmentReference"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AttachmentReference
    {
        /// <summary>
        /// Attachment indexes RenderPassCreateInfo.PAttachments, and uint.MaxValue marks an unused
        /// slot. Layout is the layout the attachment is moved into for the subpass.
        /// </summary>
        public uint Attachment;
        public ImageLayout Layout;

        public AttachmentReference(uint attachment, ImageLayout layout)
        {
            Attachment = attachment;
            Layout = layout;
        }
    }
    #endregion

    #region ClearDepthStencilValue
    /// <summary>
    /// Represents the <see cref="VkClearDepthStencilValue"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ClearDepthStencilValue
    {
        /// <summary>
        /// Depth is usually 1.0 with a Less compare. Stencil's low bits fill the stencil format.
        /// </summary>
        public float Depth;
        public uint Stencil;

        public ClearDepthStencilValue(float depth, uint stencil)
        {
            Depth = depth;
            Stencil = stencil;
        }
    }
    #endregion

    #region SpecializationMapEntry
    /// <summary>
    /// Represents the <see cref="VkSpecializationMapEntry"/> struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct SpecializationMapEntry
    {
        /// <summary>
        /// ConstantID matches the shader's specialization constant ID. Offset and Size, a nuint
        /// because it maps size_t, locate the value in SpecializationInfo.PData.
        /// </summary>
        public uint ConstantID;
        public uint Offset;
        public nuint Size;

        public SpecializationMapEntry(uint constantID, uint offset, nuint size)
        {
            ConstantID = constantID;
            Offset = offset;
            Size = size;
        }
    }
    #endregion

    #region FloatFixedArray2
    /// <summary>
    /// Inline array of 2 <see cref="float"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct FloatFixedArray2
    {
        /// <summary>
        /// InlineArray repeats this single field 2 times in contiguous memory, so the struct has
        /// the size and layout of float[2]. Elements are reached through the indexer, and an index
        /// outside 0 and 1 throws IndexOutOfRangeException.
        /// </summary>
        public float FixedElementField;
    }
    #endregion

    #region FloatFixedArray4
    /// <summary>
    /// Inline array of 4 <see cref="float"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(4)]
    public struct FloatFixedArray4
    {
        /// <summary>
        /// Holds four contiguous floats in R, G, B, A order. It is used for clear colors, label
        /// colors and blend constants.
        /// </summary>
        public float FixedElementField;
    }
    #endregion

    #region IntFixedArray4
    /// <summary>
    /// Inline array of 4 <see cref="int"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(4)]
    public struct IntFixedArray4
    {
        /// <summary>
        /// Has the same 16-byte size as FloatFixedArray4 and UintFixedArray4, which is why the
        /// three overlay exactly in ClearColorValue.
        /// </summary>
        public int FixedElementField;
    }
    #endregion

    #region MemoryHeapFixedArray16
    /// <summary>
    /// Inline array of 16 <see cref="MemoryHeap"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(16)]
    public struct MemoryHeapFixedArray16
    {
        /// <summary>
        /// Sixteen heap slots are inline here, and only the first MemoryHeapCount hold data.
        /// </summary>
        public MemoryHeap FixedElementField;
    }
    #endregion

    #region MemoryTypeFixedArray32
    /// <summary>
    /// Inline array of 32 <see cref="MemoryType"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(32)]
    public struct MemoryTypeFixedArray32
    {
        /// <summary>
        /// Has thirty-two slots, one for each bit of a MemoryTypeBits mask, so bit i pairs with
        /// element i.
        /// </summary>
        public MemoryType FixedElementField;
    }
    #endregion

    #region UintFixedArray2
    /// <summary>
    /// Inline array of 2 <see cref="uint"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct UintFixedArray2
    {
        /// <summary>
        /// Holds two contiguous uints, width then height, as MaxViewportDimensions uses them.
        /// </summary>
        public uint FixedElementField;
    }
    #endregion

    #region UintFixedArray3
    /// <summary>
    /// Inline array of 3 <see cref="uint"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(3)]
    public struct UintFixedArray3
    {
        /// <summary>
        /// Holds three contiguous uints for the x, y and z axes.
        /// </summary>
        public uint FixedElementField;
    }
    #endregion

    #region UintFixedArray4
    /// <summary>
    /// Inline array of 4 <see cref="uint"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(4)]
    public struct UintFixedArray4
    {
        /// <summary>
        /// Provides the unsigned view of a clear color: four contiguous uints overlaying the float
        /// channels.
        /// </summary>
        public uint FixedElementField;
    }
    #endregion

    #region UlongFixedArray16
    /// <summary>
    /// Inline array of 16 <see cref="ulong"/> values, laid out like the C array in the struct.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(16)]
    public struct UlongFixedArray16
    {
        /// <summary>
        /// Sixteen 128-byte-total slots indexed by heap; entries at or past MemoryHeapCount are
        /// meaningless.
        /// </summary>
        public ulong FixedElementField;
    }
    #endregion

}
