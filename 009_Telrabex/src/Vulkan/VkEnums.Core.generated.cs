// Written from the Vulkan headers (libvulkan-dev, VK_HEADER_VERSION 239): only the types the engine uses.

namespace Telrabex.Vulkan
{
    #region AccessFlags
    /// <summary>
    /// Represents the <see cref="VkAccessFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum AccessFlags : uint
    {
        /// <summary>
        /// Bit values mirror the native 32-bit access mask, so a combined value passes straight
        /// through as an unsigned mask. Combine with |: TransferWrite | ShaderRead gives 0x1000 |
        /// 0x20 = 0x1020. The members are not in numeric order, so meaning comes from the bit
        /// value, never from the position in the declaration.
        /// </summary>
        IndirectCommandRead = 0x1,
        IndexRead = 0x2,
        VertexAttributeRead = 0x4,
        UniformRead = 0x8,
        InputAttachmentRead = 0x10,
        ShaderRead = 0x20,
        ShaderWrite = 0x40,
        ColorAttachmentRead = 0x80,
        ColorAttachmentWrite = 0x100,
        DepthStencilAttachmentRead = 0x200,
        DepthStencilAttachmentWrite = 0x400,
        TransferRead = 0x800,
        TransferWrite = 0x1000,
        HostRead = 0x2000,
        HostWrite = 0x4000,
        MemoryRead = 0x8000,
        MemoryWrite = 0x10000,
        /// <summary>
        /// Zero means no access. For an empty mask, ToString on a [Flags] enum prints this name. A
        /// test such as (mask &amp; None) == None is true for every mask, so None can't be used to
        /// probe for a bit.
        /// </summary>
        None = 0x0,
        TransformFeedbackWrite = 0x2000000,
        TransformFeedbackCounterRead = 0x4000000,
        TransformFeedbackCounterWrite = 0x8000000,
        ConditionalRenderingRead = 0x100000,
        ColorAttachmentReadNoncoherent = 0x80000,
        AccelerationStructureRead = 0x200000,
        AccelerationStructureWrite = 0x400000,
        FragmentDensityMapRead = 0x1000000,
        FragmentShadingRateAttachmentRead = 0x800000,
        CommandPreprocessRead = 0x20000,
        CommandPreprocessWrite = 0x40000,
        /// <summary>
        /// Shares 0x800000 with FragmentShadingRateAttachmentRead, so the two names are
        /// interchangeable in comparisons. ToString on 0x800000 may print either name, so code must
        /// not branch on the text.
        /// </summary>
        ShadingRateImageRead = 0x800000,
    }
    #endregion

    #region BlendFactor
    /// <summary>
    /// Represents the <see cref="VkBlendFactor"/> enum.
    /// </summary>
    public enum BlendFactor : int
    {
        /// <summary>
        /// A plain enumeration, not a bit mask: the values 0 to 18 are consecutive and exactly one
        /// factor is chosen per blend input, so values must never be ORed together. Factors with
        /// "Dst" read the colour already stored in the attachment, and the "OneMinus" forms use 1
        /// minus that value. With SrcAlpha and OneMinusSrcAlpha, a source alpha of 0.25 keeps 0.25
        /// of the new colour and 0.75 of the old.
        /// </summary>
        Zero = 0,
        One = 1,
        SrcColor = 2,
        OneMinusSrcColor = 3,
        DstColor = 4,
        OneMinusDstColor = 5,
        SrcAlpha = 6,
        OneMinusSrcAlpha = 7,
        DstAlpha = 8,
        OneMinusDstAlpha = 9,
        ConstantColor = 10,
        OneMinusConstantColor = 11,
        ConstantAlpha = 12,
        OneMinusConstantAlpha = 13,
        SrcAlphaSaturate = 14,
        /// <summary>
        /// The Src1 factors read a second colour output of the fragment shader, so they only work
        /// when the device supports and enables dual-source blending.
        /// </summary>
        Src1Color = 15,
        OneMinusSrc1Color = 16,
        Src1Alpha = 17,
        OneMinusSrc1Alpha = 18,
    }
    #endregion

    #region BorderColor
    /// <summary>
    /// Represents the <see cref="VkBorderColor"/> enum.
    /// </summary>
    public enum BorderColor : int
    {
        /// <summary>
        /// Float and Int variants alternate over 0 to 5: even values are float and odd values are
        /// int. The choice has to match the sampled image's format class, float or normalised
        /// against integer. The parity rule does not carry over to the custom pair, since
        /// FloatCustom is odd and IntCustom is even, so test named values, not v % 2.
        /// </summary>
        FloatTransparentBlack = 0,
        IntTransparentBlack = 1,
        FloatOpaqueBlack = 2,
        IntOpaqueBlack = 3,
        FloatOpaqueWhite = 4,
        IntOpaqueWhite = 5,
        /// <summary>
        /// The custom colours lie far outside 0 to 5, so a switch or range check written over the
        /// small values misses them.
        /// </summary>
        FloatCustom = 1000287003,
        IntCustom = 1000287004,
    }
    #endregion

    #region BufferUsageFlags
    /// <summary>
    /// Represents the <see cref="VkBufferUsageFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum BufferUsageFlags : uint
    {
        /// <summary>
        /// Usage bits are ORed into one mask that declares every way the buffer will be used, and
        /// use outside that mask is invalid. A vertex buffer filled by a copy needs VertexBuffer |
        /// TransferDst = 0x80 | 0x2 = 0x82. A staging buffer that is only copied from needs
        /// TransferSrc, 0x1.
        /// </summary>
        None = 0x0,
        TransferSrc = 0x1,
        TransferDst = 0x2,
        UniformTexelBuffer = 0x4,
        StorageTexelBuffer = 0x8,
        UniformBuffer = 0x10,
        StorageBuffer = 0x20,
        IndexBuffer = 0x40,
        VertexBuffer = 0x80,
        IndirectBuffer = 0x100,
        /// <summary>
        /// ShaderDeviceAddress is 0x20000, above several members declared after it, which again
        /// shows that declaration order does not follow bit order.
        /// </summary>
        ShaderDeviceAddress = 0x20000,
        VideoDecodeSrc = 0x2000,
        VideoDecodeDst = 0x4000,
        TransformFeedbackBuffer = 0x800,
        TransformFeedbackCounterBuffer = 0x1000,
        ConditionalRendering = 0x200,
        AccelerationStructureBuildInputReadOnly = 0x80000,
        AccelerationStructureStorage = 0x100000,
        ShaderBindingTable = 0x400,
        VideoEncodeDst = 0x8000,
        VideoEncodeSrc = 0x10000,
        SamplerDescriptorBuffer = 0x200000,
        ResourceDescriptorBuffer = 0x400000,
        PushDescriptorsDescriptorBuffer = 0x4000000,
        MicromapBuildInputReadOnly = 0x800000,
        MicromapStorage = 0x1000000,
        /// <summary>
        /// Repeats the 0x400 of ShaderBindingTable, so one bit answers to both names and ORing them
        /// together still gives 0x400.
        /// </summary>
        RayTracing = 0x400,
    }
    #endregion

    #region CommandBufferLevel
    /// <summary>
    /// Represents the <see cref="VkCommandBufferLevel"/> enum.
    /// </summary>
    public enum CommandBufferLevel : int
    {
        /// <summary>
        /// Primary is 0, so a zero-initialised allocate-info field selects a primary command
        /// buffer. A secondary buffer is only run through a primary one, never submitted to a queue
        /// directly.
        /// </summary>
        Primary = 0,
        Secondary = 1,
    }
    #endregion

    #region CommandBufferUsageFlags
    /// <summary>
    /// Represents the <see cref="VkCommandBufferUsageFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum CommandBufferUsageFlags : uint
    {
        /// <summary>
        /// The three usage bits fill the low three positions, so any valid mask is between 0x0 and
        /// 0x7. RenderPassContinue only matters for secondary buffers that are recorded to run
        /// inside a render pass. SimultaneousUse allows a buffer to be pending on the device more
        /// than once at a time.
        /// </summary>
        None = 0x0,
        OneTimeSubmit = 0x1,
        RenderPassContinue = 0x2,
        SimultaneousUse = 0x4,
    }
    #endregion

    #region CommandPoolCreateFlags
    /// <summary>
    /// Represents the <see cref="VkCommandPoolCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum CommandPoolCreateFlags : uint
    {
        /// <summary>
        /// Without ResetCommandBuffer (0x2), buffers from the pool can only be reset together
        /// through the pool, not one by one or by beginning them again. Transient (0x1) only marks
        /// buffers as short-lived. Protected (0x4) is for protected-memory work.
        /// </summary>
        None = 0x0,
        Transient = 0x1,
        ResetCommandBuffer = 0x2,
        Protected = 0x4,
    }
    #endregion

    #region CullModeFlags
    /// <summary>
    /// Represents the <see cref="VkCullModeFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum CullModeFlags : uint
    {
        /// <summary>
        /// FrontAndBack is the union Front | Back = 0x1 | 0x2 = 0x3. A test (mode &amp; Front) != 0
        /// is therefore true for both Front and FrontAndBack. None (0) culls nothing, so both
        /// windings are drawn.
        /// </summary>
        None = 0x0,
        Front = 0x1,
        Back = 0x2,
        FrontAndBack = 0x3,
    }
    #endregion

    #region DebugReportFlagsEXT
    /// <summary>
    /// Represents the <see cref="VkDebugReportFlagBitsEXT"/> flags.
    /// </summary>
    [Flags]
    public enum DebugReportFlagsEXT : uint
    {
        /// <summary>
        /// Each severity is its own bit (0x1, 0x2, 0x4, 0x8, 0x10). A filter such as Warning |
        /// Error = 0xA accepts those two kinds and rejects Information, PerformanceWarning and
        /// Debug.
        /// </summary>
        None = 0x0,
        Information = 0x1,
        Warning = 0x2,
        PerformanceWarning = 0x4,
        Error = 0x8,
        Debug = 0x10,
    }
    #endregion

    #region DebugReportObjectTypeEXT
    /// <summary>
    /// Represents the <see cref="VkDebugReportObjectTypeEXT"/> enum.
    /// </summary>
    public enum DebugReportObjectTypeEXT : int
    {
        /// <summary>
        /// Values 0 to 25 match ObjectType one for one, so a cast between the two enums is exact
        /// over that range. Above it the enums part ways: SurfaceKhr is 26 here, while the surface
        /// entry in ObjectType is 1000000000.
        /// </summary>
        Unknown = 0,
        Instance = 1,
        PhysicalDevice = 2,
        Device = 3,
        Queue = 4,
        Semaphore = 5,
        CommandBuffer = 6,
        Fence = 7,
        DeviceMemory = 8,
        Buffer = 9,
        Image = 10,
        Event = 11,
        QueryPool = 12,
        BufferView = 13,
        ImageView = 14,
        ShaderModule = 15,
        PipelineCache = 16,
        PipelineLayout = 17,
        RenderPass = 18,
        Pipeline = 19,
        DescriptorSetLayout = 20,
        Sampler = 21,
        DescriptorPool = 22,
        DescriptorSet = 23,
        Framebuffer = 24,
        CommandPool = 25,
        SurfaceKhr = 26,
        SwapchainKhr = 27,
        DebugReportCallbackExt = 28,
        DisplayKhr = 29,
        DisplayModeKhr = 30,
        /// <summary>
        /// The numbering skips 31 and 32, so even the small values do not form a dense range. A
        /// table indexed by this enum needs a bounds or presence check, not just a maximum.
        /// </summary>
        ValidationCacheExt = 33,
        /// <summary>
        /// From here on the values use the large range, and the lines are not in ascending order,
        /// since 1000085000 follows 1000156000.
        /// </summary>
        SamplerYcbcrConversion = 1000156000,
        DescriptorUpdateTemplate = 1000085000,
        CuModuleNvx = 1000029000,
        CuFunctionNvx = 1000029001,
        AccelerationStructureKhr = 1000150000,
        AccelerationStructureNv = 1000165000,
        BufferCollectionFuchsia = 1000366000,
        /// <summary>
        /// DebugReport and ValidationCache repeat 28 and 33, and the last two members repeat large
        /// values above. Each pair is one value, so equality tests treat the pair as the same, and
        /// ToString may give either name.
        /// </summary>
        DebugReport = 28,
        ValidationCache = 33,
        DescriptorUpdateTemplateKhr = 1000085000,
        SamplerYcbcrConversionKhr = 1000156000,
    }
    #endregion

    #region DebugUtilsMessageSeverityFlagsEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessageSeverityFlagBitsEXT"/> flags.
    /// </summary>
    [Flags]
    public enum DebugUtilsMessageSeverityFlagsEXT : uint
    {
        /// <summary>
        /// Severities step by a factor of 16 (0x1, 0x10, 0x100, 0x1000), so a single severity bit
        /// also orders numerically: severity &gt;= Warning picks out Warning and Error. A mask
        /// taking all four is 0x1111. Comparisons only work on one bit at a time, since a combined
        /// mask is not a severity.
        /// </summary>
        None = 0x0,
        Verbose = 0x1,
        Info = 0x10,
        Warning = 0x100,
        Error = 0x1000,
    }
    #endregion

    #region DebugUtilsMessageTypeFlagsEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessageTypeFlagBitsEXT"/> flags.
    /// </summary>
    [Flags]
    public enum DebugUtilsMessageTypeFlagsEXT : uint
    {
        /// <summary>
        /// Message types combine freely: General | Validation | Performance = 0x7, and adding
        /// DeviceAddressBinding gives 0xF.
        /// </summary>
        None = 0x0,
        General = 0x1,
        Validation = 0x2,
        Performance = 0x4,
        DeviceAddressBinding = 0x8,
    }
    #endregion

    #region DependencyFlags
    /// <summary>
    /// Represents the <see cref="VkDependencyFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum DependencyFlags : uint
    {
        /// <summary>
        /// Declared out of order, with ViewLocal at 0x2 and DeviceGroup at 0x4. ByRegion limits a
        /// dependency between subpasses to the same framebuffer region rather than the whole
        /// attachment. None (0) makes it framebuffer-global.
        /// </summary>
        None = 0x0,
        ByRegion = 0x1,
        DeviceGroup = 0x4,
        ViewLocal = 0x2,
        FeedbackLoop = 0x8,
    }
    #endregion

    #region DescriptorType
    /// <summary>
    /// Represents the <see cref="VkDescriptorType"/> enum.
    /// </summary>
    public enum DescriptorType : int
    {
        /// <summary>
        /// The type given to a binding in a set layout must match the type written to it and the
        /// type counted in the pool sizes. The core values 0 to 10 are consecutive. The values from
        /// InlineUniformBlock on are large and scattered, so they can't serve as array indices.
        /// </summary>
        Sampler = 0,
        CombinedImageSampler = 1,
        SampledImage = 2,
        StorageImage = 3,
        UniformTexelBuffer = 4,
        StorageTexelBuffer = 5,
        UniformBuffer = 6,
        StorageBuffer = 7,
        /// <summary>
        /// The Dynamic variants take one extra offset per binding at bind time, supplied in binding
        /// order. Two dynamic bindings need two offsets in that call, and each offset is added to
        /// the offset written into the descriptor.
        /// </summary>
        UniformBufferDynamic = 8,
        StorageBufferDynamic = 9,
        InputAttachment = 10,
        InlineUniformBlock = 1000138000,
        AccelerationStructure = 1000150000,
        AccelerationStructureNv = 1000165000,
        SampleWeightImage = 1000440000,
        BlockMatchImage = 1000440001,
        Mutable = 1000351000,
    }
    #endregion

    #region DynamicState
    /// <summary>
    /// Represents the <see cref="VkDynamicState"/> enum.
    /// </summary>
    public enum DynamicState : int
    {
        /// <summary>
        /// Each listed state is left out of the pipeline and must be set on the command buffer
        /// before drawing with that pipeline. Viewport and Scissor (0 and 1) are the common pair. A
        /// pipeline takes these as an array of values, not a bit mask, so they are never ORed.
        /// </summary>
        Viewport = 0,
        Scissor = 1,
        LineWidth = 2,
        DepthBias = 3,
        BlendConstants = 4,
        DepthBounds = 5,
        StencilCompareMask = 6,
        StencilWriteMask = 7,
        StencilReference = 8,
        /// <summary>
        /// Values from here are not contiguous with 0 to 8, and several blocks interleave.
        /// DepthBiasEnable (1000377002) falls between RasterizerDiscardEnable and
        /// PrimitiveRestartEnable, while PatchControlPoints (1000377000) appears far below. Only
        /// comparisons against named members are reliable.
        /// </summary>
        CullMode = 1000267000,
        FrontFace = 1000267001,
        PrimitiveTopology = 1000267002,
        ViewportWithCount = 1000267003,
        ScissorWithCount = 1000267004,
        VertexInputBindingStride = 1000267005,
        DepthTestEnable = 1000267006,
        DepthWriteEnable = 1000267007,
        DepthCompareOp = 1000267008,
        DepthBoundsTestEnable = 1000267009,
        StencilTestEnable = 1000267010,
        StencilOp = 1000267011,
        RasterizerDiscardEnable = 1000377001,
        DepthBiasEnable = 1000377002,
        PrimitiveRestartEnable = 1000377004,
        ViewportWScaling = 1000087000,
        DiscardRectangle = 1000099000,
        SampleLocations = 1000143000,
        RayTracingPipelineStackSize = 1000347000,
        ViewportShadingRatePalette = 1000164004,
        ViewportCoarseSampleOrder = 1000164006,
        ExclusiveScissor = 1000205001,
        FragmentShadingRate = 1000226000,
        LineStipple = 1000259000,
        VertexInput = 1000352000,
        PatchControlPoints = 1000377000,
        LogicOp = 1000377003,
        ColorWriteEnable = 1000381000,
        /// <summary>
        /// The block from TessellationDomainOrigin (1000455002) to CoverageReductionMode
        /// (1000455032) is consecutive: 32 - 2 + 1 = 31 values with no gaps.
        /// </summary>
        TessellationDomainOrigin = 1000455002,
        DepthClampEnable = 1000455003,
        PolygonMode = 1000455004,
        RasterizationSamples = 1000455005,
        SampleMask = 1000455006,
        AlphaToCoverageEnable = 1000455007,
        AlphaToOneEnable = 1000455008,
        LogicOpEnable = 1000455009,
        ColorBlendEnable = 1000455010,
        ColorBlendEquation = 1000455011,
        ColorWriteMask = 1000455012,
        RasterizationStream = 1000455013,
        ConservativeRasterizationMode = 1000455014,
        ExtraPrimitiveOverestimationSize = 1000455015,
        DepthClipEnable = 1000455016,
        SampleLocationsEnable = 1000455017,
        ColorBlendAdvanced = 1000455018,
        ProvokingVertexMode = 1000455019,
        LineRasterizationMode = 1000455020,
        LineStippleEnable = 1000455021,
        DepthClipNegativeOneToOne = 1000455022,
        ViewportWScalingEnable = 1000455023,
        ViewportSwizzle = 1000455024,
        CoverageToColorEnable = 1000455025,
        CoverageToColorLocation = 1000455026,
        CoverageModulationMode = 1000455027,
        CoverageModulationTableEnable = 1000455028,
        CoverageModulationTable = 1000455029,
        ShadingRateImageEnable = 1000455030,
        RepresentativeFragmentTestEnable = 1000455031,
        CoverageReductionMode = 1000455032,
    }
    #endregion

    #region ExternalMemoryFeatureFlags
    /// <summary>
    /// Represents the <see cref="VkExternalMemoryFeatureFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ExternalMemoryFeatureFlags : uint
    {
        /// <summary>
        /// Three independent capability bits. A handle type that can be both exported and imported
        /// reports Exportable | Importable = 0x6. DedicatedOnly (0x1) requires the memory to be a
        /// dedicated allocation for one resource.
        /// </summary>
        None = 0x0,
        DedicatedOnly = 0x1,
        Exportable = 0x2,
        Importable = 0x4,
    }
    #endregion

    #region ExternalMemoryHandleTypeFlags
    /// <summary>
    /// Represents the <see cref="VkExternalMemoryHandleTypeFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ExternalMemoryHandleTypeFlags : uint
    {
        /// <summary>
        /// Each handle kind is one bit, and a query may report several at once. HostAllocation
        /// (0x80) and HostMappedForeignMemory (0x100) are declared after DmaBuf (0x200) and the
        /// next member (0x400), so sorting by value differs from declaration order.
        /// </summary>
        None = 0x0,
        OpaqueFd = 0x1,
        OpaqueWin32 = 0x2,
        OpaqueWin32Kmt = 0x4,
        D3D11Texture = 0x8,
        D3D11TextureKmt = 0x10,
        D3D12Heap = 0x20,
        D3D12Resource = 0x40,
        DmaBuf = 0x200,
        AndroidHardwareBuffer = 0x400,
        HostAllocation = 0x80,
        HostMappedForeignMemory = 0x100,
        ZirconVmo = 0x800,
        RdmaAddress = 0x1000,
    }
    #endregion

    #region ExternalSemaphoreHandleTypeFlags
    /// <summary>
    /// Represents the <see cref="VkExternalSemaphoreHandleTypeFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ExternalSemaphoreHandleTypeFlags : uint
    {
        None = 0x0,
        OpaqueFd = 0x1,
        OpaqueWin32 = 0x2,
        OpaqueWin32Kmt = 0x4,
        D3D12Fence = 0x8,
        SyncFd = 0x10,
        ZirconEvent = 0x80,
        /// <summary>
        /// Repeats an earlier member's 0x8, so one bit answers to two names, and ORing the two
        /// still yields 0x8.
        /// </summary>
        D3D11Fence = 0x8,
    }
    #endregion

    #region FenceCreateFlags
    /// <summary>
    /// Represents the <see cref="VkFenceCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum FenceCreateFlags : uint
    {
        /// <summary>
        /// Signaled (0x1) creates the fence already signalled, so a first wait on it returns at
        /// once. A frame loop can rely on this when it waits on a fence before the fence's first
        /// submit. None leaves the fence unsignalled, and such a first wait would block until a
        /// timeout.
        /// </summary>
        None = 0x0,
        Signaled = 0x1,
    }
    #endregion

    #region Filter
    /// <summary>
    /// Represents the <see cref="VkFilter"/> enum.
    /// </summary>
    public enum Filter : int
    {
        /// <summary>
        /// Nearest (0) and Linear (1) share their numbers with SamplerMipmapMode, but they are
        /// separate types, and a cast between them only lines up for those two. Cubic has no
        /// counterpart there.
        /// </summary>
        Nearest = 0,
        Linear = 1,
        Cubic = 1000015000,
    }
    #endregion

    #region Format
    /// <summary>
    /// Represents the <see cref="VkFormat"/> enum.
    /// </summary>
    public enum Format : int
    {
        /// <summary>
        /// Undefined is 0, so a zero-initialised format field means no format. Core formats 0 to
        /// 184 are consecutive, which allows a lookup table over that range. The members after
        /// Astc12x12SrgbBlock use large values in separate blocks that are neither next to the core
        /// values nor in ascending order.
        /// </summary>
        Undefined = 0,
        R4G4UnormPack8 = 1,
        R4G4B4A4UnormPack16 = 2,
        B4G4R4A4UnormPack16 = 3,
        R5G6B5UnormPack16 = 4,
        B5G6R5UnormPack16 = 5,
        R5G5B5A1UnormPack16 = 6,
        B5G5R5A1UnormPack16 = 7,
        A1R5G5B5UnormPack16 = 8,
        /// <summary>
        /// For non-packed formats, names list components from the lowest-addressed byte, each with
        /// its bit width. Unorm reads as 0 to 1, Snorm as -1 to 1, Uscaled and Sscaled as whole
        /// numbers converted to float, Uint and Sint as integers, and Srgb applies the sRGB curve
        /// when read. R8Unorm byte 255 reads as 1.0 and byte 128 as about 0.502.
        /// </summary>
        R8Unorm = 9,
        R8Snorm = 10,
        R8Uscaled = 11,
        R8Sscaled = 12,
        R8Uint = 13,
        R8Sint = 14,
        R8Srgb = 15,
        R8G8Unorm = 16,
        R8G8Snorm = 17,
        R8G8Uscaled = 18,
        R8G8Sscaled = 19,
        R8G8Uint = 20,
        R8G8Sint = 21,
        R8G8Srgb = 22,
        R8G8B8Unorm = 23,
        R8G8B8Snorm = 24,
        R8G8B8Uscaled = 25,
        R8G8B8Sscaled = 26,
        R8G8B8Uint = 27,
        R8G8B8Sint = 28,
        R8G8B8Srgb = 29,
        B8G8R8Unorm = 30,
        B8G8R8Snorm = 31,
        B8G8R8Uscaled = 32,
        B8G8R8Sscaled = 33,
        B8G8R8Uint = 34,
        B8G8R8Sint = 35,
        B8G8R8Srgb = 36,
        /// <summary>
        /// R8G8B8A8 and B8G8R8A8 differ only in byte order. Copying data laid out for one into an
        /// image of the other swaps red and blue, so an upload must match the format exactly or
        /// convert.
        /// </summary>
        R8G8B8A8Unorm = 37,
        R8G8B8A8Snorm = 38,
        R8G8B8A8Uscaled = 39,
        R8G8B8A8Sscaled = 40,
        R8G8B8A8Uint = 41,
        R8G8B8A8Sint = 42,
        R8G8B8A8Srgb = 43,
        B8G8R8A8Unorm = 44,
        B8G8R8A8Snorm = 45,
        B8G8R8A8Uscaled = 46,
        B8G8R8A8Sscaled = 47,
        B8G8R8A8Uint = 48,
        B8G8R8A8Sint = 49,
        B8G8R8A8Srgb = 50,
        /// <summary>
        /// Pack32 formats are read as one 32-bit word with the first named component in the highest
        /// bits. Alpha therefore takes bits 24 to 31 and red bits 0 to 7, and on a little-endian
        /// host the bytes sit in memory as R, G, B, A, the same order as R8G8B8A8Unorm.
        /// </summary>
        A8B8G8R8UnormPack32 = 51,
        A8B8G8R8SnormPack32 = 52,
        A8B8G8R8UscaledPack32 = 53,
        A8B8G8R8SscaledPack32 = 54,
        A8B8G8R8UintPack32 = 55,
        A8B8G8R8SintPack32 = 56,
        A8B8G8R8SrgbPack32 = 57,
        /// <summary>
        /// 2 + 10 + 10 + 10 = 32 bits, with alpha in the top two bits. Alpha can only take four
        /// levels (0, 1/3, 2/3, 1 for Unorm), while each colour channel has 1024.
        /// </summary>
        A2R10G10B10UnormPack32 = 58,
        A2R10G10B10SnormPack32 = 59,
        A2R10G10B10UscaledPack32 = 60,
        A2R10G10B10SscaledPack32 = 61,
        A2R10G10B10UintPack32 = 62,
        A2R10G10B10SintPack32 = 63,
        A2B10G10R10UnormPack32 = 64,
        A2B10G10R10SnormPack32 = 65,
        A2B10G10R10UscaledPack32 = 66,
        A2B10G10R10SscaledPack32 = 67,
        A2B10G10R10UintPack32 = 68,
        A2B10G10R10SintPack32 = 69,
        R16Unorm = 70,
        R16Snorm = 71,
        R16Uscaled = 72,
        R16Sscaled = 73,
        R16Uint = 74,
        R16Sint = 75,
        /// <summary>
        /// Sfloat 16-bit components are half-precision floats. The 64-bit formats further down
        /// double the component size again, and many devices do not support them as attachments.
        /// </summary>
        R16Sfloat = 76,
        R16G16Unorm = 77,
        R16G16Snorm = 78,
        R16G16Uscaled = 79,
        R16G16Sscaled = 80,
        R16G16Uint = 81,
        R16G16Sint = 82,
        R16G16Sfloat = 83,
        R16G16B16Unorm = 84,
        R16G16B16Snorm = 85,
        R16G16B16Uscaled = 86,
        R16G16B16Sscaled = 87,
        R16G16B16Uint = 88,
        R16G16B16Sint = 89,
        R16G16B16Sfloat = 90,
        R16G16B16A16Unorm = 91,
        R16G16B16A16Snorm = 92,
        R16G16B16A16Uscaled = 93,
        R16G16B16A16Sscaled = 94,
        R16G16B16A16Uint = 95,
        R16G16B16A16Sint = 96,
        R16G16B16A16Sfloat = 97,
        R32Uint = 98,
        R32Sint = 99,
        R32Sfloat = 100,
        R32G32Uint = 101,
        R32G32Sint = 102,
        R32G32Sfloat = 103,
        R32G32B32Uint = 104,
        R32G32B32Sint = 105,
        R32G32B32Sfloat = 106,
        R32G32B32A32Uint = 107,
        R32G32B32A32Sint = 108,
        R32G32B32A32Sfloat = 109,
        R64Uint = 110,
        R64Sint = 111,
        R64Sfloat = 112,
        R64G64Uint = 113,
        R64G64Sint = 114,
        R64G64Sfloat = 115,
        R64G64B64Uint = 116,
        R64G64B64Sint = 117,
        R64G64B64Sfloat = 118,
        R64G64B64A64Uint = 119,
        R64G64B64A64Sint = 120,
        R64G64B64A64Sfloat = 121,
        B10G11R11UfloatPack32 = 122,
        E5B9G9R9UfloatPack32 = 123,
        /// <summary>
        /// Depth and stencil formats run from D16Unorm (124) to D32SfloatS8Uint (130). Views,
        /// copies and barriers on them must use the Depth and/or Stencil aspect, not Color.
        /// X8D24UnormPack32 packs a 24-bit depth below 8 unused bits in one 32-bit word.
        /// </summary>
        D16Unorm = 124,
        X8D24UnormPack32 = 125,
        D32Sfloat = 126,
        /// <summary>
        /// A stencil-only format, so the only aspect that applies is Stencil. The combined formats
        /// after it carry both aspects.
        /// </summary>
        S8Uint = 127,
        D16UnormS8Uint = 128,
        D24UnormS8Uint = 129,
        D32SfloatS8Uint = 130,
        /// <summary>
        /// Block-compressed formats store texels in 4x4 blocks, and copies and extents are handled
        /// per block with each dimension rounded up. A 10x10 image spans 3x3 blocks, since 10 / 4 =
        /// 2.5 rounds to 3. Buffer-to-image copies must start at offsets that are multiples of the
        /// block size.
        /// </summary>
        Bc1RgbUnormBlock = 131,
        Bc1RgbSrgbBlock = 132,
        Bc1RgbaUnormBlock = 133,
        Bc1RgbaSrgbBlock = 134,
        Bc2UnormBlock = 135,
        Bc2SrgbBlock = 136,
        Bc3UnormBlock = 137,
        Bc3SrgbBlock = 138,
        Bc4UnormBlock = 139,
        Bc4SnormBlock = 140,
        Bc5UnormBlock = 141,
        Bc5SnormBlock = 142,
        Bc6hUfloatBlock = 143,
        Bc6hSfloatBlock = 144,
        Bc7UnormBlock = 145,
        Bc7SrgbBlock = 146,
        /// <summary>
        /// The ETC2 and EAC formats also use 4x4 blocks, so the same rounding applies as for the BC
        /// formats above them.
        /// </summary>
        Etc2R8G8B8UnormBlock = 147,
        Etc2R8G8B8SrgbBlock = 148,
        Etc2R8G8B8A1UnormBlock = 149,
        Etc2R8G8B8A1SrgbBlock = 150,
        Etc2R8G8B8A8UnormBlock = 151,
        Etc2R8G8B8A8SrgbBlock = 152,
        EacR11UnormBlock = 153,
        EacR11SnormBlock = 154,
        EacR11G11UnormBlock = 155,
        EacR11G11SnormBlock = 156,
        /// <summary>
        /// ASTC names carry the block size, width by height, so Astc8x5 covers 8 texels across and
        /// 5 down. A 100x100 image needs ceil(100 / 8) = 13 by ceil(100 / 5) = 20 blocks, or 260
        /// blocks.
        /// </summary>
        Astc4x4UnormBlock = 157,
        Astc4x4SrgbBlock = 158,
        Astc5x4UnormBlock = 159,
        Astc5x4SrgbBlock = 160,
        Astc5x5UnormBlock = 161,
        Astc5x5SrgbBlock = 162,
        Astc6x5UnormBlock = 163,
        Astc6x5SrgbBlock = 164,
        Astc6x6UnormBlock = 165,
        Astc6x6SrgbBlock = 166,
        Astc8x5UnormBlock = 167,
        Astc8x5SrgbBlock = 168,
        Astc8x6UnormBlock = 169,
        Astc8x6SrgbBlock = 170,
        Astc8x8UnormBlock = 171,
        Astc8x8SrgbBlock = 172,
        Astc10x5UnormBlock = 173,
        Astc10x5SrgbBlock = 174,
        Astc10x6UnormBlock = 175,
        Astc10x6SrgbBlock = 176,
        Astc10x8UnormBlock = 177,
        Astc10x8SrgbBlock = 178,
        Astc10x10UnormBlock = 179,
        Astc10x10SrgbBlock = 180,
        Astc12x10UnormBlock = 181,
        Astc12x10SrgbBlock = 182,
        Astc12x12UnormBlock = 183,
        Astc12x12SrgbBlock = 184,
        /// <summary>
        /// Subsampled and multi-planar YCbCr formats. In the names, 422 halves horizontal chroma
        /// resolution and 420 halves it in both directions. The 2plane or 3plane part gives the
        /// number of separate planes, which are addressed through the Plane0 to Plane2 aspects of
        /// ImageAspectFlags. Sampling these formats normally goes through a sampler YCbCr
        /// conversion.
        /// </summary>
        G8B8G8R8422Unorm = 1000156000,
        B8G8R8G8422Unorm = 1000156001,
        G8B8R83plane420Unorm = 1000156002,
        G8B8R82plane420Unorm = 1000156003,
        G8B8R83plane422Unorm = 1000156004,
        G8B8R82plane422Unorm = 1000156005,
        G8B8R83plane444Unorm = 1000156006,
        /// <summary>
        /// X6 marks 6 unused bits. R10X6 keeps 10 significant bits in the high part of a 16-bit
        /// unit with the padding below, so the stored value is the 10-bit number shifted left by 6.
        /// </summary>
        R10X6UnormPack16 = 1000156007,
        R10X6G10X6Unorm2pack16 = 1000156008,
        R10X6G10X6B10X6A10X6Unorm4pack16 = 1000156009,
        G10X6B10X6G10X6R10X6422Unorm4pack16 = 1000156010,
        B10X6G10X6R10X6G10X6422Unorm4pack16 = 1000156011,
        G10X6B10X6R10X63plane420Unorm3pack16 = 1000156012,
        G10X6B10X6R10X62plane420Unorm3pack16 = 1000156013,
        G10X6B10X6R10X63plane422Unorm3pack16 = 1000156014,
        G10X6B10X6R10X62plane422Unorm3pack16 = 1000156015,
        G10X6B10X6R10X63plane444Unorm3pack16 = 1000156016,
        R12X4UnormPack16 = 1000156017,
        R12X4G12X4Unorm2pack16 = 1000156018,
        R12X4G12X4B12X4A12X4Unorm4pack16 = 1000156019,
        G12X4B12X4G12X4R12X4422Unorm4pack16 = 1000156020,
        B12X4G12X4R12X4G12X4422Unorm4pack16 = 1000156021,
        G12X4B12X4R12X43plane420Unorm3pack16 = 1000156022,
        G12X4B12X4R12X42plane420Unorm3pack16 = 1000156023,
        G12X4B12X4R12X43plane422Unorm3pack16 = 1000156024,
        G12X4B12X4R12X42plane422Unorm3pack16 = 1000156025,
        G12X4B12X4R12X43plane444Unorm3pack16 = 1000156026,
        G16B16G16R16422Unorm = 1000156027,
        B16G16R16G16422Unorm = 1000156028,
        G16B16R163plane420Unorm = 1000156029,
        G16B16R162plane420Unorm = 1000156030,
        G16B16R163plane422Unorm = 1000156031,
        G16B16R162plane422Unorm = 1000156032,
        G16B16R163plane444Unorm = 1000156033,
        G8B8R82plane444Unorm = 1000330000,
        G10X6B10X6R10X62plane444Unorm3pack16 = 1000330001,
        G12X4B12X4R12X42plane444Unorm3pack16 = 1000330002,
        G16B16R162plane444Unorm = 1000330003,
        /// <summary>
        /// Declared after the multi-plane blocks but numbered in their own block, so the enum is
        /// not sorted by value.
        /// </summary>
        A4R4G4B4UnormPack16 = 1000340000,
        A4B4G4R4UnormPack16 = 1000340001,
        /// <summary>
        /// The HDR ASTC formats with float output form a separate consecutive block, declared after
        /// formats with higher values. Sorting by value reorders the declaration, and no range test
        /// can span all ASTC formats.
        /// </summary>
        Astc4x4SfloatBlock = 1000066000,
        Astc5x4SfloatBlock = 1000066001,
        Astc5x5SfloatBlock = 1000066002,
        Astc6x5SfloatBlock = 1000066003,
        Astc6x6SfloatBlock = 1000066004,
        Astc8x5SfloatBlock = 1000066005,
        Astc8x6SfloatBlock = 1000066006,
        Astc8x8SfloatBlock = 1000066007,
        Astc10x5SfloatBlock = 1000066008,
        Astc10x6SfloatBlock = 1000066009,
        Astc10x8SfloatBlock = 1000066010,
        Astc10x10SfloatBlock = 1000066011,
        Astc12x10SfloatBlock = 1000066012,
        Astc12x12SfloatBlock = 1000066013,
        Pvrtc12bppUnormBlock = 1000054000,
        Pvrtc14bppUnormBlock = 1000054001,
        Pvrtc22bppUnormBlock = 1000054002,
        Pvrtc24bppUnormBlock = 1000054003,
        Pvrtc12bppSrgbBlock = 1000054004,
        Pvrtc14bppSrgbBlock = 1000054005,
        Pvrtc22bppSrgbBlock = 1000054006,
        Pvrtc24bppSrgbBlock = 1000054007,
        R16G16S105 = 1000464000,
    }
    #endregion

    #region FrontFace
    /// <summary>
    /// Represents the <see cref="VkFrontFace"/> enum.
    /// </summary>
    public enum FrontFace : int
    {
        /// <summary>
        /// CounterClockwise is 0, so a zero-initialised rasterization state treats
        /// counter-clockwise winding as front-facing. The winding seen on screen also depends on
        /// the viewport's y direction: a viewport with negative height reverses it.
        /// </summary>
        CounterClockwise = 0,
        Clockwise = 1,
    }
    #endregion

    #region ImageAspectFlags
    /// <summary>
    /// Represents the <see cref="VkImageAspectFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ImageAspectFlags : uint
    {
        /// <summary>
        /// Aspect bits select which part of an image a view, copy or barrier affects. Colour
        /// formats use Color. A combined format such as D24UnormS8Uint takes Depth | Stencil = 0x2
        /// | 0x4 = 0x6 in barriers that cover both. A single view used for sampling picks only one
        /// of the two.
        /// </summary>
        Color = 0x1,
        Depth = 0x2,
        Stencil = 0x4,
        Metadata = 0x8,
        /// <summary>
        /// Plane0 to Plane2 (0x10, 0x20, 0x40) address single planes of a multi-planar format.
        /// Plane2 is valid only for the 3plane formats.
        /// </summary>
        Plane0 = 0x10,
        Plane1 = 0x20,
        Plane2 = 0x40,
        /// <summary>
        /// None sits among the other members rather than first, which makes no difference to its
        /// value. An aspect mask of 0 selects no aspect.
        /// </summary>
        None = 0x0,
        /// <summary>
        /// The MemoryPlane bits (0x80 to 0x400) are separate from the Plane bits and can't be
        /// swapped for them, even though the names look alike.
        /// </summary>
        MemoryPlane0 = 0x80,
        MemoryPlane1 = 0x100,
        MemoryPlane2 = 0x200,
        MemoryPlane3 = 0x400,
    }
    #endregion

    #region ImageCreateFlags
    /// <summary>
    /// Represents the <see cref="VkImageCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ImageCreateFlags : uint
    {
        /// <summary>
        /// CubeCompatible (0x10) must be set on a 2D image with at least six layers before a cube
        /// or cube-array view can be made from it. MutableFormat (0x8) allows views in a different
        /// but compatible format, such as a Unorm view of an Srgb image of the same size class.
        /// </summary>
        None = 0x0,
        SparseBinding = 0x1,
        SparseResidency = 0x2,
        SparseAliased = 0x4,
        MutableFormat = 0x8,
        CubeCompatible = 0x10,
        Alias = 0x400,
        SplitInstanceBindRegions = 0x40,
        /// <summary>
        /// The ImageCreate prefix is there because a C# identifier can't start with a digit;
        /// ImageCreate2DViewCompatible carries it for the same reason.
        /// </summary>
        ImageCreate2DArrayCompatible = 0x20,
        BlockTexelViewCompatible = 0x80,
        ExtendedUsage = 0x100,
        Protected = 0x800,
        Disjoint = 0x200,
        CornerSampled = 0x2000,
        SampleLocationsCompatibleDepth = 0x1000,
        Subsampled = 0x4000,
        DescriptorBufferCaptureReplay = 0x10000,
        MultisampledRenderToSingleSampled = 0x40000,
        ImageCreate2DViewCompatible = 0x20000,
        FragmentDensityMapOffset = 0x8000,
    }
    #endregion

    #region ImageLayout
    /// <summary>
    /// Represents the <see cref="VkImageLayout"/> enum.
    /// </summary>
    public enum ImageLayout : int
    {
        /// <summary>
        /// A layout is one value per image subresource at a time, not a mask, and a barrier moves
        /// it from an old value to a new one. Undefined (0) as the old layout lets the contents be
        /// discarded. Preinitialized (8) keeps data written by the host into a linear image.
        /// </summary>
        Undefined = 0,
        General = 1,
        ColorAttachmentOptimal = 2,
        DepthStencilAttachmentOptimal = 3,
        DepthStencilReadOnlyOptimal = 4,
        ShaderReadOnlyOptimal = 5,
        /// <summary>
        /// TransferSrcOptimal (6) and TransferDstOptimal (7) are the layouts for the source and
        /// destination of copies and blits. An upload moves the destination image to 7, copies, and
        /// then moves it on to ShaderReadOnlyOptimal (5) before sampling.
        /// </summary>
        TransferSrcOptimal = 6,
        TransferDstOptimal = 7,
        Preinitialized = 8,
        DepthReadOnlyStencilAttachmentOptimal = 1000117000,
        DepthAttachmentStencilReadOnlyOptimal = 1000117001,
        DepthAttachmentOptimal = 1000241000,
        DepthReadOnlyOptimal = 1000241001,
        StencilAttachmentOptimal = 1000241002,
        StencilReadOnlyOptimal = 1000241003,
        ReadOnlyOptimal = 1000314000,
        AttachmentOptimal = 1000314001,
        /// <summary>
        /// PresentSrc is the layout a swapchain image must be in when handed to presentation, and
        /// it follows drawing into ColorAttachmentOptimal. Its value lies far from the core range.
        /// </summary>
        PresentSrc = 1000001002,
        VideoDecodeDst = 1000024000,
        VideoDecodeSrc = 1000024001,
        VideoDecodeDpb = 1000024002,
        SharedPresent = 1000111000,
        FragmentDensityMapOptimal = 1000218000,
        FragmentShadingRateAttachmentOptimal = 1000164003,
        VideoEncodeDst = 1000299000,
        VideoEncodeSrc = 1000299001,
        VideoEncodeDpb = 1000299002,
        AttachmentFeedbackLoopOptimal = 1000339000,
        /// <summary>
        /// Repeats the 1000164003 of FragmentShadingRateAttachmentOptimal, so the two names are one
        /// layout.
        /// </summary>
        ShadingRateOptimal = 1000164003,
    }
    #endregion

    #region ImageTiling
    /// <summary>
    /// Represents the <see cref="VkImageTiling"/> enum.
    /// </summary>
    public enum ImageTiling : int
    {
        /// <summary>
        /// With Optimal (0) the implementation picks an arrangement that can't be read directly, so
        /// host writes through mapped memory only have a defined layout with Linear (1). Data for
        /// an Optimal image is therefore copied in from a buffer. DrmFormatModifier uses an
        /// explicitly given modifier instead.
        /// </summary>
        Optimal = 0,
        Linear = 1,
        DrmFormatModifier = 1000158000,
    }
    #endregion

    #region ImageType
    /// <summary>
    /// Represents the <see cref="VkImageType"/> enum.
    /// </summary>
    public enum ImageType : int
    {
        /// <summary>
        /// Every member keeps the ImageType prefix because C# identifiers can't begin with a digit.
        /// The value is the dimension count minus one, so ImageType3D = 2.
        /// </summary>
        ImageType1D = 0,
        ImageType2D = 1,
        ImageType3D = 2,
    }
    #endregion

    #region ImageUsageFlags
    /// <summary>
    /// Represents the <see cref="VkImageUsageFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ImageUsageFlags : uint
    {
        /// <summary>
        /// Usage must list every role the image will have. A texture uploaded by copy and then
        /// sampled needs TransferDst | Sampled = 0x2 | 0x4 = 0x6. A swapchain-style render target
        /// that is also copied from needs ColorAttachment | TransferSrc = 0x11.
        /// </summary>
        None = 0x0,
        TransferSrc = 0x1,
        TransferDst = 0x2,
        Sampled = 0x4,
        Storage = 0x8,
        ColorAttachment = 0x10,
        DepthStencilAttachment = 0x20,
        /// <summary>
        /// TransientAttachment (0x40) marks an attachment whose contents do not outlive a render
        /// pass. It pairs with LazilyAllocated memory and may only be combined with attachment
        /// usages.
        /// </summary>
        TransientAttachment = 0x40,
        InputAttachment = 0x80,
        VideoDecodeDst = 0x400,
        VideoDecodeSrc = 0x800,
        VideoDecodeDpb = 0x1000,
        FragmentDensityMap = 0x200,
        FragmentShadingRateAttachment = 0x100,
        VideoEncodeDst = 0x2000,
        VideoEncodeSrc = 0x4000,
        VideoEncodeDpb = 0x8000,
        AttachmentFeedbackLoop = 0x80000,
        InvocationMask = 0x40000,
        SampleWeight = 0x100000,
        SampleBlockMatch = 0x200000,
        /// <summary>
        /// Repeats the 0x100 of FragmentShadingRateAttachment, so one bit answers to both names.
        /// </summary>
        ShadingRateImage = 0x100,
    }
    #endregion

    #region ImageViewType
    /// <summary>
    /// Represents the <see cref="VkImageViewType"/> enum.
    /// </summary>
    public enum ImageViewType : int
    {
        /// <summary>
        /// The prefix is there for the same digit reason as ImageType. The cube types need an image
        /// created with ImageCreateFlags.CubeCompatible. A Cube view covers exactly 6 layers, and a
        /// CubeArray view covers 6 per cube, so two cubes take 12 layers.
        /// </summary>
        ImageViewType1D = 0,
        ImageViewType2D = 1,
        ImageViewType3D = 2,
        ImageViewTypeCube = 3,
        ImageViewType1DArray = 4,
        ImageViewType2DArray = 5,
        ImageViewTypeCubeArray = 6,
    }
    #endregion

    #region IndexType
    /// <summary>
    /// Represents the <see cref="VkIndexType"/> enum.
    /// </summary>
    public enum IndexType : int
    {
        /// <summary>
        /// Uint16 (0) and Uint32 (1) select 2- or 4-byte indices. The bind offset must be a
        /// multiple of that size, and 300 Uint16 indices take 600 bytes. Uint8 reads 1-byte indices
        /// and None means no index buffer; both use large values.
        /// </summary>
        Uint16 = 0,
        Uint32 = 1,
        None = 1000165000,
        Uint8 = 1000265000,
    }
    #endregion

    #region LineRasterizationModeKHR
    /// <summary>
    /// Represents the <see cref="VkLineRasterizationModeEXT"/> enum.
    /// </summary>
    public enum LineRasterizationModeKHR : int
    {
        /// <summary>
        /// Default (0) leaves the line style to the implementation. Rectangular, Bresenham and
        /// RectangularSmooth each change which pixels a line covers and how wide lines are drawn.
        /// </summary>
        Default = 0,
        Rectangular = 1,
        Bresenham = 2,
        RectangularSmooth = 3,
    }
    #endregion

    #region MemoryMapFlags
    /// <summary>
    /// Represents the <see cref="VkMemoryMapFlags"/> flags.
    /// </summary>
    [Flags]
    public enum MemoryMapFlags : uint
    {
        /// <summary>
        /// Only None exists, so the flags passed to a map call are always 0; the native parameter
        /// still has to be supplied.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region MemoryPropertyFlags
    /// <summary>
    /// Represents the <see cref="VkMemoryPropertyFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum MemoryPropertyFlags : uint
    {
        /// <summary>
        /// A memory type reports several of these bits at once. It suits a request when its bits
        /// include all of the required ones, which is the test HasFlags at the end of this file
        /// makes. A type with DeviceLocal | HostVisible | HostCoherent = 0x7 meets a request for
        /// HostVisible | HostCoherent = 0x6, because 0x7 &amp; 0x6 = 0x6.
        /// </summary>
        None = 0x0,
        DeviceLocal = 0x1,
        /// <summary>
        /// Only HostVisible memory can be mapped for host access. Device-local memory without this
        /// bit has to be filled through a copy from a mapped staging buffer.
        /// </summary>
        HostVisible = 0x2,
        /// <summary>
        /// Without HostCoherent, host writes to mapped memory only become visible to the device
        /// after FlushMappedMemoryRanges. Device writes become visible to the host only after
        /// InvalidateMappedMemoryRanges. Both have in-reference overloads in VkCore that take
        /// ranges whose sType is MappedMemoryRange.
        /// </summary>
        HostCoherent = 0x4,
        /// <summary>
        /// HostCached makes host reads of mapped memory faster. Used without HostCoherent, it needs
        /// the flush and invalidate calls above around every access.
        /// </summary>
        HostCached = 0x8,
        /// <summary>
        /// LazilyAllocated memory may only back images created with TransientAttachment usage, and
        /// it is never HostVisible.
        /// </summary>
        LazilyAllocated = 0x10,
        Protected = 0x20,
        DeviceCoherent = 0x40,
        DeviceUncached = 0x80,
        RdmaCapable = 0x100,
    }
    #endregion

    #region ObjectType
    /// <summary>
    /// Represents the <see cref="VkObjectType"/> enum.
    /// </summary>
    public enum ObjectType : int
    {
        /// <summary>
        /// Names the kind of handle in object-naming calls and debug callbacks, next to the handle
        /// value. Core values 0 to 25 match DebugReportObjectTypeEXT. The extension objects start
        /// at Surface (1000000000) and are not in numeric order.
        /// </summary>
        Unknown = 0,
        Instance = 1,
        PhysicalDevice = 2,
        Device = 3,
        Queue = 4,
        Semaphore = 5,
        CommandBuffer = 6,
        Fence = 7,
        DeviceMemory = 8,
        Buffer = 9,
        Image = 10,
        Event = 11,
        QueryPool = 12,
        BufferView = 13,
        ImageView = 14,
        ShaderModule = 15,
        PipelineCache = 16,
        PipelineLayout = 17,
        RenderPass = 18,
        Pipeline = 19,
        DescriptorSetLayout = 20,
        Sampler = 21,
        DescriptorPool = 22,
        DescriptorSet = 23,
        Framebuffer = 24,
        CommandPool = 25,
        /// <summary>
        /// The large values below follow no numeric order: DescriptorUpdateTemplate (1000085000)
        /// comes after a larger value, so ordering must not be assumed.
        /// </summary>
        SamplerYcbcrConversion = 1000156000,
        DescriptorUpdateTemplate = 1000085000,
        PrivateDataSlot = 1000295000,
        Surface = 1000000000,
        Swapchain = 1000001000,
        Display = 1000002000,
        DisplayMode = 1000002001,
        DebugReportCallback = 1000011000,
        VideoSession = 1000023000,
        VideoSessionParameters = 1000023001,
        CuModule = 1000029000,
        CuFunction = 1000029001,
        DebugUtilsMessenger = 1000128000,
        AccelerationStructure = 1000150000,
        ValidationCache = 1000160000,
        AccelerationStructureNv = 1000165000,
        PerformanceConfiguration = 1000210000,
        DeferredOperation = 1000268000,
        IndirectCommandsLayout = 1000277000,
        BufferCollection = 1000366000,
        Micromap = 1000396000,
        OpticalFlowSession = 1000464000,
    }
    #endregion

    #region PipelineBindPoint
    /// <summary>
    /// Represents the <see cref="VkPipelineBindPoint"/> enum.
    /// </summary>
    public enum PipelineBindPoint : int
    {
        /// <summary>
        /// Selects which bound pipeline and descriptor sets a bind call affects. Graphics (0) and
        /// Compute (1) keep separate bindings, so binding a compute pipeline leaves the bound
        /// graphics pipeline and its sets unchanged.
        /// </summary>
        Graphics = 0,
        Compute = 1,
        RayTracing = 1000165000,
        SubpassShading = 1000369003,
    }
    #endregion

    #region PipelineCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineCreateFlags : uint
    {
        /// <summary>
        /// AllowDerivatives (0x2) on a parent pipeline and Derivative (0x4) on a child go together.
        /// DisableOptimization (0x1) trades run-time speed for faster creation.
        /// FailOnPipelineCompileRequired makes creation return the PipelineCompileRequired result
        /// rather than compile.
        /// </summary>
        None = 0x0,
        DisableOptimization = 0x1,
        AllowDerivatives = 0x2,
        Derivative = 0x4,
        ViewIndexFromDeviceIndex = 0x8,
        DispatchBase = 0x10,
        FailOnPipelineCompileRequired = 0x100,
        EarlyReturnOnFailure = 0x200,
        RenderingFragmentShadingRateAttachment = 0x200000,
        RenderingFragmentDensityMapAttachment = 0x400000,
        RayTracingNoNullAnyHitShaders = 0x4000,
        RayTracingNoNullClosestHitShaders = 0x8000,
        RayTracingNoNullMissShaders = 0x10000,
        RayTracingNoNullIntersectionShaders = 0x20000,
        RayTracingSkipTriangles = 0x1000,
        RayTracingSkipAabbs = 0x2000,
        RayTracingShaderGroupHandleCaptureReplay = 0x80000,
        DeferCompile = 0x20,
        CaptureStatistics = 0x40,
        CaptureInternalRepresentations = 0x80,
        IndirectBindable = 0x40000,
        Library = 0x800,
        DescriptorBuffer = 0x20000000,
        RetainLinkTimeOptimizationInfo = 0x800000,
        LinkTimeOptimization = 0x400,
        RayTracingAllowMotion = 0x100000,
        ColorAttachmentFeedbackLoop = 0x2000000,
        DepthStencilAttachmentFeedbackLoop = 0x4000000,
        RayTracingOpacityMicromap = 0x1000000,
        NoProtectedAccess = 0x8000000,
        ProtectedAccessOnly = 0x40000000,
        /// <summary>
        /// The last two members repeat the 0x200000 and 0x400000 of the Rendering attachment
        /// members above, so each pair is a single bit.
        /// </summary>
        RasterizationStateCreateFragmentShadingRateAttachment = 0x200000,
        RasterizationStateCreateFragmentDensityMapAttachment = 0x400000,
    }
    #endregion

    #region PipelineStageFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineStageFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineStageFlags : uint
    {
        /// <summary>
        /// Stages are single bits, used as source and destination masks in barriers and semaphore
        /// waits. TopOfPipe (0x1) and BottomOfPipe (0x2000) bracket the pipeline. AllGraphics
        /// (0x8000) and AllCommands (0x10000) are bits of their own, not unions of the bits below,
        /// so (mask &amp; FragmentShader) is 0 for a mask of AllGraphics even though that mask
        /// covers the fragment stage.
        /// </summary>
        TopOfPipe = 0x1,
        DrawIndirect = 0x2,
        VertexInput = 0x4,
        VertexShader = 0x8,
        TessellationControlShader = 0x10,
        TessellationEvaluationShader = 0x20,
        GeometryShader = 0x40,
        FragmentShader = 0x80,
        EarlyFragmentTests = 0x100,
        LateFragmentTests = 0x200,
        ColorAttachmentOutput = 0x400,
        ComputeShader = 0x800,
        /// <summary>
        /// Transfer (0x1000) covers copies, blits, clears and resolves. An upload barrier goes from
        /// Transfer to FragmentShader when the image is next sampled in fragment shaders.
        /// </summary>
        Transfer = 0x1000,
        BottomOfPipe = 0x2000,
        Host = 0x4000,
        AllGraphics = 0x8000,
        AllCommands = 0x10000,
        /// <summary>
        /// None (0) as a source mask makes a barrier wait for no earlier work.
        /// </summary>
        None = 0x0,
        TransformFeedback = 0x1000000,
        ConditionalRendering = 0x40000,
        AccelerationStructureBuild = 0x2000000,
        RayTracingShader = 0x200000,
        FragmentDensityProcess = 0x800000,
        FragmentShadingRateAttachment = 0x400000,
        CommandPreprocess = 0x20000,
        TaskShader = 0x80000,
        MeshShader = 0x100000,
        /// <summary>
        /// Repeats the 0x400000 of FragmentShadingRateAttachment, so the two names are one stage
        /// bit.
        /// </summary>
        ShadingRateImage = 0x400000,
    }
    #endregion

    #region PolygonMode
    /// <summary>
    /// Represents the <see cref="VkPolygonMode"/> enum.
    /// </summary>
    public enum PolygonMode : int
    {
        /// <summary>
        /// Fill (0) draws solid primitives. Line and Point draw only edges or vertices, and any
        /// mode other than Fill needs the device's non-solid fill feature enabled.
        /// </summary>
        Fill = 0,
        Line = 1,
        Point = 2,
        FillRectangle = 1000153000,
    }
    #endregion

    #region PresentModeKHR
    /// <summary>
    /// Represents the <see cref="VkPresentModeKHR"/> enum.
    /// </summary>
    public enum PresentModeKHR : int
    {
        /// <summary>
        /// Fifo (2) is the one mode every presentation surface must offer, so a selection can fall
        /// back to it when a preferred mode such as Mailbox (1) is missing from the surface's list.
        /// Immediate (0) presents without waiting for vertical blank and may tear.
        /// </summary>
        Immediate = 0,
        Mailbox = 1,
        Fifo = 2,
        FifoRelaxed = 3,
        SharedDemandRefresh = 1000111000,
        SharedContinuousRefresh = 1000111001,
    }
    #endregion

    #region PrimitiveTopology
    /// <summary>
    /// Represents the <see cref="VkPrimitiveTopology"/> enum.
    /// </summary>
    public enum PrimitiveTopology : int
    {
        /// <summary>
        /// TriangleList (3) takes three vertices per triangle, so 36 indices make 12 triangles.
        /// TriangleStrip (4) with n vertices gives n - 2 triangles, so 14 vertices also give 12.
        /// PatchList (10) is only for pipelines with tessellation.
        /// </summary>
        PointList = 0,
        LineList = 1,
        LineStrip = 2,
        TriangleList = 3,
        TriangleStrip = 4,
        TriangleFan = 5,
        /// <summary>
        /// The WithAdjacency topologies carry extra neighbour vertices that only a geometry shader
        /// can read. A list of them needs six vertices per triangle rather than three.
        /// </summary>
        LineListWithAdjacency = 6,
        LineStripWithAdjacency = 7,
        TriangleListWithAdjacency = 8,
        TriangleStripWithAdjacency = 9,
        PatchList = 10,
    }
    #endregion

    #region QueueFlags
    /// <summary>
    /// Represents the <see cref="VkQueueFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum QueueFlags : uint
    {
        /// <summary>
        /// A queue family reports several bits; one with Graphics | Compute | Transfer = 0x7 can
        /// run all three kinds of work. A family that reports Graphics or Compute can always do
        /// transfers, even when Transfer is not set. Searching for "a transfer queue" by the
        /// Transfer bit alone may therefore skip a usable family.
        /// </summary>
        None = 0x0,
        Graphics = 0x1,
        Compute = 0x2,
        Transfer = 0x4,
        SparseBinding = 0x8,
        Protected = 0x10,
        VideoDecode = 0x20,
        VideoEncode = 0x40,
        OpticalFlow = 0x100,
    }
    #endregion

    #region Result
    /// <summary>
    /// Represents the <see cref="VkResult"/> enum.
    /// </summary>
    public enum Result : int
    {
        /// <summary>
        /// Negative values are errors, and zero or positive ones are success or status codes, so
        /// result &lt; 0 is the failure test. Timeout (2) from a wait and NotReady (1) from a
        /// status query are not errors. Past ErrorUnknown, the values lie spread over the large
        /// range with both signs.
        /// </summary>
        Success = 0,
        NotReady = 1,
        Timeout = 2,
        EventSet = 3,
        EventReset = 4,
        /// <summary>
        /// Incomplete (5) from an enumeration means the array passed in was smaller than the
        /// available count and was only partly filled. The usual two-call pattern asks for the
        /// count first and then passes an array of exactly that size.
        /// </summary>
        Incomplete = 5,
        ErrorOutOfHostMemory = -1,
        ErrorOutOfDeviceMemory = -2,
        ErrorInitializationFailed = -3,
        /// <summary>
        /// ErrorDeviceLost (-4) means the logical device can no longer be used; every later call on
        /// it may fail, and the device has to be destroyed and recreated.
        /// </summary>
        ErrorDeviceLost = -4,
        ErrorMemoryMapFailed = -5,
        ErrorLayerNotPresent = -6,
        ErrorExtensionNotPresent = -7,
        ErrorFeatureNotPresent = -8,
        ErrorIncompatibleDriver = -9,
        ErrorTooManyObjects = -10,
        ErrorFormatNotSupported = -11,
        ErrorFragmentedPool = -12,
        ErrorUnknown = -13,
        ErrorOutOfPoolMemory = -1000069000,
        ErrorInvalidExternalHandle = -1000072003,
        ErrorFragmentation = -1000161000,
        ErrorInvalidOpaqueCaptureAddress = -1000257000,
        PipelineCompileRequired = 1000297000,
        ErrorSurfaceLost = -1000000000,
        ErrorNativeWindowInUse = -1000000001,
        /// <summary>
        /// Suboptimal is positive, so an image acquired or presented with it is still usable, while
        /// ErrorOutOfDate is negative and the swapchain can no longer present. Either result can be
        /// handled by recreating the swapchain.
        /// </summary>
        Suboptimal = 1000001003,
        ErrorOutOfDate = -1000001004,
        ErrorIncompatibleDisplay = -1000003001,
        ErrorValidationFailed = -1000011001,
        ErrorInvalidShader = -1000012000,
        ErrorImageUsageNotSupported = -1000023000,
        ErrorVideoPictureLayoutNotSupported = -1000023001,
        ErrorVideoProfileOperationNotSupported = -1000023002,
        ErrorVideoProfileFormatNotSupported = -1000023003,
        ErrorVideoProfileCodecNotSupported = -1000023004,
        ErrorVideoStdVersionNotSupported = -1000023005,
        ErrorInvalidDrmFormatModifierPlaneLayout = -1000158000,
        ErrorNotPermitted = -1000174001,
        ErrorFullScreenExclusiveModeLost = -1000255000,
        ThreadIdle = 1000268000,
        ThreadDone = 1000268001,
        OperationDeferred = 1000268002,
        OperationNotDeferred = 1000268003,
        ErrorCompressionExhausted = -1000338000,
        /// <summary>
        /// Repeats the -1000257000 of ErrorInvalidOpaqueCaptureAddress. The next member repeats the
        /// positive 1000297000 of PipelineCompileRequired, so a sign test puts it with the
        /// non-error codes despite its name.
        /// </summary>
        ErrorInvalidDeviceAddress = -1000257000,
        ErrorPipelineCompileRequired = 1000297000,
    }
    #endregion

    #region SampleCountFlags
    /// <summary>
    /// Represents the <see cref="VkSampleCountFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum SampleCountFlags : uint
    {
        /// <summary>
        /// Each count is a single bit equal to the count itself, so SampleCount8 is 0x8 = 8 and a
        /// cast gives the number of samples. A limit reported as a mask, such as 0x0F for 1, 2, 4
        /// and 8, passes HasFlags(SampleCount8) because 0x0F &amp; 0x08 = 0x08. A search for the
        /// highest supported count can test bits from 0x40 downward.
        /// </summary>
        None = 0x0,
        SampleCount1 = 0x1,
        SampleCount2 = 0x2,
        SampleCount4 = 0x4,
        SampleCount8 = 0x8,
        SampleCount16 = 0x10,
        SampleCount32 = 0x20,
        SampleCount64 = 0x40,
    }
    #endregion

    #region SamplerAddressMode
    /// <summary>
    /// Represents the <see cref="VkSamplerAddressMode"/> enum.
    /// </summary>
    public enum SamplerAddressMode : int
    {
        /// <summary>
        /// Repeat (0) wraps coordinates, so u = 1.25 samples like 0.25, and MirroredRepeat (1)
        /// flips every other copy, so 1.25 samples like 0.75. ClampToEdge (2) holds the edge texel.
        /// ClampToBorder (3) returns the sampler's BorderColor outside 0 to 1. MirrorClampToEdge
        /// (4) mirrors once and then clamps.
        /// </summary>
        Repeat = 0,
        MirroredRepeat = 1,
        ClampToEdge = 2,
        ClampToBorder = 3,
        MirrorClampToEdge = 4,
    }
    #endregion

    #region SamplerMipmapMode
    /// <summary>
    /// Represents the <see cref="VkSamplerMipmapMode"/> enum.
    /// </summary>
    public enum SamplerMipmapMode : int
    {
        /// <summary>
        /// Nearest (0) picks the closest mip level and Linear (1) blends the two nearest levels.
        /// This choice is separate from the min and mag Filter, so a sampler may be Linear in both
        /// for trilinear filtering.
        /// </summary>
        Nearest = 0,
        Linear = 1,
    }
    #endregion

    #region ShaderStageFlags
    /// <summary>
    /// Represents the <see cref="VkShaderStageFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ShaderStageFlags : uint
    {
        /// <summary>
        /// AllGraphics (0x1F) is the union of the five graphics stages, 0x1 + 0x2 + 0x4 + 0x8 +
        /// 0x10 = 0x1F, and it leaves out Compute (0x20). All (0x7FFFFFFF) sets every bit below 31,
        /// so it covers every stage listed here.
        /// </summary>
        None = 0x0,
        Vertex = 0x1,
        TessellationControl = 0x2,
        TessellationEvaluation = 0x4,
        Geometry = 0x8,
        Fragment = 0x10,
        Compute = 0x20,
        AllGraphics = 0x1F,
        All = 0x7FFFFFFF,
        Raygen = 0x100,
        AnyHit = 0x200,
        ClosestHit = 0x400,
        Miss = 0x800,
        Intersection = 0x1000,
        Callable = 0x2000,
        /// <summary>
        /// Task (0x40) and Mesh (0x80) lie above Compute and outside AllGraphics, so a
        /// push-constant range or binding declared for AllGraphics is not visible to them.
        /// </summary>
        Task = 0x40,
        Mesh = 0x80,
        SubpassShading = 0x4000,
        ClusterCulling = 0x80000,
    }
    #endregion

    #region StructureType
    /// <summary>
    /// Represents the <see cref="VkStructureType"/> enum.
    /// </summary>
    public enum StructureType : int
    {
        /// <summary>
        /// Each value is what the sType field of the matching struct must hold; the native side
        /// reads the struct according to it. A zero-initialised struct has sType ApplicationInfo
        /// (0), so sType has to be set for every struct passed in. Values 0 to 54 are core; the
        /// rest lie in the large range.
        /// </summary>
        ApplicationInfo = 0,
        InstanceCreateInfo = 1,
        DeviceQueueCreateInfo = 2,
        DeviceCreateInfo = 3,
        SubmitInfo = 4,
        MemoryAllocateInfo = 5,
        /// <summary>
        /// MappedMemoryRange (6) is the sType each element passed to the flush and invalidate
        /// overloads in VkCore must carry.
        /// </summary>
        MappedMemoryRange = 6,
        BindSparseInfo = 7,
        FenceCreateInfo = 8,
        SemaphoreCreateInfo = 9,
        EventCreateInfo = 10,
        QueryPoolCreateInfo = 11,
        /// <summary>
        /// BufferCreateInfo (12) is the sType for the struct taken by the CreateBuffer overload in
        /// VkCore.
        /// </summary>
        BufferCreateInfo = 12,
        BufferViewCreateInfo = 13,
        ImageCreateInfo = 14,
        ImageViewCreateInfo = 15,
        ShaderModuleCreateInfo = 16,
        PipelineCacheCreateInfo = 17,
        PipelineShaderStageCreateInfo = 18,
        PipelineVertexInputStateCreateInfo = 19,
        PipelineInputAssemblyStateCreateInfo = 20,
        PipelineTessellationStateCreateInfo = 21,
        PipelineViewportStateCreateInfo = 22,
        PipelineRasterizationStateCreateInfo = 23,
        PipelineMultisampleStateCreateInfo = 24,
        PipelineDepthStencilStateCreateInfo = 25,
        PipelineColorBlendStateCreateInfo = 26,
        PipelineDynamicStateCreateInfo = 27,
        GraphicsPipelineCreateInfo = 28,
        ComputePipelineCreateInfo = 29,
        PipelineLayoutCreateInfo = 30,
        SamplerCreateInfo = 31,
        DescriptorSetLayoutCreateInfo = 32,
        DescriptorPoolCreateInfo = 33,
        DescriptorSetAllocateInfo = 34,
        WriteDescriptorSet = 35,
        CopyDescriptorSet = 36,
        FramebufferCreateInfo = 37,
        RenderPassCreateInfo = 38,
        CommandPoolCreateInfo = 39,
        CommandBufferAllocateInfo = 40,
        CommandBufferInheritanceInfo = 41,
        CommandBufferBeginInfo = 42,
        RenderPassBeginInfo = 43,
        BufferMemoryBarrier = 44,
        ImageMemoryBarrier = 45,
        MemoryBarrier = 46,
        LoaderInstanceCreateInfo = 47,
        LoaderDeviceCreateInfo = 48,
        /// <summary>
        /// From here the values jump to the large range and are not in numeric order. 1000094000
        /// comes before 1000083000, for instance, so a switch must list them by name.
        /// </summary>
        PhysicalDeviceSubgroupProperties = 1000094000,
        BindBufferMemoryInfo = 1000157000,
        BindImageMemoryInfo = 1000157001,
        PhysicalDevice16bitStorageFeatures = 1000083000,
        MemoryDedicatedRequirements = 1000127000,
        MemoryDedicatedAllocateInfo = 1000127001,
        MemoryAllocateFlagsInfo = 1000060000,
        DeviceGroupRenderPassBeginInfo = 1000060003,
        DeviceGroupCommandBufferBeginInfo = 1000060004,
        DeviceGroupSubmitInfo = 1000060005,
        DeviceGroupBindSparseInfo = 1000060006,
        BindBufferMemoryDeviceGroupInfo = 1000060013,
        BindImageMemoryDeviceGroupInfo = 1000060014,
        PhysicalDeviceGroupProperties = 1000070000,
        DeviceGroupDeviceCreateInfo = 1000070001,
        BufferMemoryRequirementsInfo2 = 1000146000,
        ImageMemoryRequirementsInfo2 = 1000146001,
        ImageSparseMemoryRequirementsInfo2 = 1000146002,
        MemoryRequirements2 = 1000146003,
        SparseImageMemoryRequirements2 = 1000146004,
        PhysicalDeviceFeatures2 = 1000059000,
        PhysicalDeviceProperties2 = 1000059001,
        FormatProperties2 = 1000059002,
        ImageFormatProperties2 = 1000059003,
        PhysicalDeviceImageFormatInfo2 = 1000059004,
        QueueFamilyProperties2 = 1000059005,
        PhysicalDeviceMemoryProperties2 = 1000059006,
        SparseImageFormatProperties2 = 1000059007,
        PhysicalDeviceSparseImageFormatInfo2 = 1000059008,
        PhysicalDevicePointClippingProperties = 1000117000,
        RenderPassInputAttachmentAspectCreateInfo = 1000117001,
        ImageViewUsageCreateInfo = 1000117002,
        PipelineTessellationDomainOriginStateCreateInfo = 1000117003,
        RenderPassMultiviewCreateInfo = 1000053000,
        PhysicalDeviceMultiviewFeatures = 1000053001,
        PhysicalDeviceMultiviewProperties = 1000053002,
        PhysicalDeviceVariablePointersFeatures = 1000120000,
        ProtectedSubmitInfo = 1000145000,
        PhysicalDeviceProtectedMemoryFeatures = 1000145001,
        PhysicalDeviceProtectedMemoryProperties = 1000145002,
        DeviceQueueInfo2 = 1000145003,
        SamplerYcbcrConversionCreateInfo = 1000156000,
        SamplerYcbcrConversionInfo = 1000156001,
        BindImagePlaneMemoryInfo = 1000156002,
        ImagePlaneMemoryRequirementsInfo = 1000156003,
        PhysicalDeviceSamplerYcbcrConversionFeatures = 1000156004,
        SamplerYcbcrConversionImageFormatProperties = 1000156005,
        DescriptorUpdateTemplateCreateInfo = 1000085000,
        PhysicalDeviceExternalImageFormatInfo = 1000071000,
        ExternalImageFormatProperties = 1000071001,
        PhysicalDeviceExternalBufferInfo = 1000071002,
        ExternalBufferProperties = 1000071003,
        PhysicalDeviceIdProperties = 1000071004,
        ExternalMemoryBufferCreateInfo = 1000072000,
        ExternalMemoryImageCreateInfo = 1000072001,
        ExportMemoryAllocateInfo = 1000072002,
        PhysicalDeviceExternalFenceInfo = 1000112000,
        ExternalFenceProperties = 1000112001,
        ExportFenceCreateInfo = 1000113000,
        ExportSemaphoreCreateInfo = 1000077000,
        PhysicalDeviceExternalSemaphoreInfo = 1000076000,
        ExternalSemaphoreProperties = 1000076001,
        PhysicalDeviceMaintenance3Properties = 1000168000,
        DescriptorSetLayoutSupport = 1000168001,
        PhysicalDeviceShaderDrawParametersFeatures = 1000063000,
        /// <summary>
        /// These values (49 to 54) continue the core block directly, although they are declared
        /// among large-range members. The Vulkan11, 12 and 13 feature structs can sit in one pNext
        /// chain, each with its own sType.
        /// </summary>
        PhysicalDeviceVulkan11Features = 49,
        PhysicalDeviceVulkan11Properties = 50,
        PhysicalDeviceVulkan12Features = 51,
        PhysicalDeviceVulkan12Properties = 52,
        ImageFormatListCreateInfo = 1000147000,
        AttachmentDescription2 = 1000109000,
        AttachmentReference2 = 1000109001,
        SubpassDescription2 = 1000109002,
        SubpassDependency2 = 1000109003,
        RenderPassCreateInfo2 = 1000109004,
        SubpassBeginInfo = 1000109005,
        SubpassEndInfo = 1000109006,
        PhysicalDevice8bitStorageFeatures = 1000177000,
        PhysicalDeviceDriverProperties = 1000196000,
        PhysicalDeviceShaderAtomicInt64Features = 1000180000,
        PhysicalDeviceShaderFloat16Int8Features = 1000082000,
        PhysicalDeviceFloatControlsProperties = 1000197000,
        DescriptorSetLayoutBindingFlagsCreateInfo = 1000161000,
        PhysicalDeviceDescriptorIndexingFeatures = 1000161001,
        PhysicalDeviceDescriptorIndexingProperties = 1000161002,
        DescriptorSetVariableDescriptorCountAllocateInfo = 1000161003,
        DescriptorSetVariableDescriptorCountLayoutSupport = 1000161004,
        PhysicalDeviceDepthStencilResolveProperties = 1000199000,
        SubpassDescriptionDepthStencilResolve = 1000199001,
        PhysicalDeviceScalarBlockLayoutFeatures = 1000221000,
        ImageStencilUsageCreateInfo = 1000246000,
        PhysicalDeviceSamplerFilterMinmaxProperties = 1000130000,
        SamplerReductionModeCreateInfo = 1000130001,
        PhysicalDeviceVulkanMemoryModelFeatures = 1000211000,
        PhysicalDeviceImagelessFramebufferFeatures = 1000108000,
        FramebufferAttachmentsCreateInfo = 1000108001,
        FramebufferAttachmentImageInfo = 1000108002,
        RenderPassAttachmentBeginInfo = 1000108003,
        PhysicalDeviceUniformBufferStandardLayoutFeatures = 1000253000,
        PhysicalDeviceShaderSubgroupExtendedTypesFeatures = 1000175000,
        PhysicalDeviceSeparateDepthStencilLayoutsFeatures = 1000241000,
        AttachmentReferenceStencilLayout = 1000241001,
        AttachmentDescriptionStencilLayout = 1000241002,
        PhysicalDeviceHostQueryResetFeatures = 1000261000,
        PhysicalDeviceTimelineSemaphoreFeatures = 1000207000,
        PhysicalDeviceTimelineSemaphoreProperties = 1000207001,
        SemaphoreTypeCreateInfo = 1000207002,
        TimelineSemaphoreSubmitInfo = 1000207003,
        SemaphoreWaitInfo = 1000207004,
        SemaphoreSignalInfo = 1000207005,
        PhysicalDeviceBufferDeviceAddressFeatures = 1000257000,
        BufferDeviceAddressInfo = 1000244001,
        BufferOpaqueCaptureAddressCreateInfo = 1000257002,
        MemoryOpaqueCaptureAddressAllocateInfo = 1000257003,
        DeviceMemoryOpaqueCaptureAddressInfo = 1000257004,
        PhysicalDeviceVulkan13Features = 53,
        PhysicalDeviceVulkan13Properties = 54,
        PipelineCreationFeedbackCreateInfo = 1000192000,
        PhysicalDeviceShaderTerminateInvocationFeatures = 1000215000,
        PhysicalDeviceToolProperties = 1000245000,
        PhysicalDeviceShaderDemoteToHelperInvocationFeatures = 1000276000,
        PhysicalDevicePrivateDataFeatures = 1000295000,
        DevicePrivateDataCreateInfo = 1000295001,
        PrivateDataSlotCreateInfo = 1000295002,
        PhysicalDevicePipelineCreationCacheControlFeatures = 1000297000,
        MemoryBarrier2 = 1000314000,
        BufferMemoryBarrier2 = 1000314001,
        ImageMemoryBarrier2 = 1000314002,
        DependencyInfo = 1000314003,
        SubmitInfo2 = 1000314004,
        SemaphoreSubmitInfo = 1000314005,
        CommandBufferSubmitInfo = 1000314006,
        PhysicalDeviceSynchronization2Features = 1000314007,
        PhysicalDeviceZeroInitializeWorkgroupMemoryFeatures = 1000325000,
        PhysicalDeviceImageRobustnessFeatures = 1000335000,
        CopyBufferInfo2 = 1000337000,
        CopyImageInfo2 = 1000337001,
        CopyBufferToImageInfo2 = 1000337002,
        CopyImageToBufferInfo2 = 1000337003,
        BlitImageInfo2 = 1000337004,
        ResolveImageInfo2 = 1000337005,
        BufferCopy2 = 1000337006,
        ImageCopy2 = 1000337007,
        ImageBlit2 = 1000337008,
        BufferImageCopy2 = 1000337009,
        ImageResolve2 = 1000337010,
        PhysicalDeviceSubgroupSizeControlProperties = 1000225000,
        PipelineShaderStageRequiredSubgroupSizeCreateInfo = 1000225001,
        PhysicalDeviceSubgroupSizeControlFeatures = 1000225002,
        PhysicalDeviceInlineUniformBlockFeatures = 1000138000,
        PhysicalDeviceInlineUniformBlockProperties = 1000138001,
        WriteDescriptorSetInlineUniformBlock = 1000138002,
        DescriptorPoolInlineUniformBlockCreateInfo = 1000138003,
        PhysicalDeviceTextureCompressionAstcHdrFeatures = 1000066000,
        /// <summary>
        /// RenderingInfo and the members after it belong to dynamic rendering, which begins drawing
        /// without a render pass object. Several of these values reappear below under a second
        /// name.
        /// </summary>
        RenderingInfo = 1000044000,
        RenderingAttachmentInfo = 1000044001,
        PipelineRenderingCreateInfo = 1000044002,
        PhysicalDeviceDynamicRenderingFeatures = 1000044003,
        CommandBufferInheritanceRenderingInfo = 1000044004,
        PhysicalDeviceShaderIntegerDotProductFeatures = 1000280000,
        PhysicalDeviceShaderIntegerDotProductProperties = 1000280001,
        PhysicalDeviceTexelBufferAlignmentProperties = 1000281001,
        FormatProperties3 = 1000360000,
        PhysicalDeviceMaintenance4Features = 1000413000,
        PhysicalDeviceMaintenance4Properties = 1000413001,
        DeviceBufferMemoryRequirements = 1000413002,
        DeviceImageMemoryRequirements = 1000413003,
        SwapchainCreateInfoKhr = 1000001000,
        PresentInfoKhr = 1000001001,
        DeviceGroupPresentCapabilitiesKhr = 1000060007,
        ImageSwapchainCreateInfoKhr = 1000060008,
        BindImageMemorySwapchainInfoKhr = 1000060009,
        AcquireNextImageInfoKhr = 1000060010,
        DeviceGroupPresentInfoKhr = 1000060011,
        DeviceGroupSwapchainCreateInfoKhr = 1000060012,
        DisplayModeCreateInfoKhr = 1000002000,
        DisplaySurfaceCreateInfoKhr = 1000002001,
        DisplayPresentInfoKhr = 1000003000,
        XlibSurfaceCreateInfoKhr = 1000004000,
        XcbSurfaceCreateInfoKhr = 1000005000,
        WaylandSurfaceCreateInfoKhr = 1000006000,
        AndroidSurfaceCreateInfoKhr = 1000008000,
        Win32SurfaceCreateInfoKhr = 1000009000,
        DebugReportCallbackCreateInfoExt = 1000011000,
        PipelineRasterizationStateRasterizationOrderAmd = 1000018000,
        DebugMarkerObjectNameInfoExt = 1000022000,
        DebugMarkerObjectTagInfoExt = 1000022001,
        DebugMarkerMarkerInfoExt = 1000022002,
        VideoProfileInfoKhr = 1000023000,
        VideoCapabilitiesKhr = 1000023001,
        VideoPictureResourceInfoKhr = 1000023002,
        VideoSessionMemoryRequirementsKhr = 1000023003,
        BindVideoSessionMemoryInfoKhr = 1000023004,
        VideoSessionCreateInfoKhr = 1000023005,
        VideoSessionParametersCreateInfoKhr = 1000023006,
        VideoSessionParametersUpdateInfoKhr = 1000023007,
        VideoBeginCodingInfoKhr = 1000023008,
        VideoEndCodingInfoKhr = 1000023009,
        VideoCodingControlInfoKhr = 1000023010,
        VideoReferenceSlotInfoKhr = 1000023011,
        QueueFamilyVideoPropertiesKhr = 1000023012,
        VideoProfileListInfoKhr = 1000023013,
        PhysicalDeviceVideoFormatInfoKhr = 1000023014,
        VideoFormatPropertiesKhr = 1000023015,
        QueueFamilyQueryResultStatusPropertiesKhr = 1000023016,
        VideoDecodeInfoKhr = 1000024000,
        VideoDecodeCapabilitiesKhr = 1000024001,
        VideoDecodeUsageInfoKhr = 1000024002,
        DedicatedAllocationImageCreateInfoNv = 1000026000,
        DedicatedAllocationBufferCreateInfoNv = 1000026001,
        DedicatedAllocationMemoryAllocateInfoNv = 1000026002,
        PhysicalDeviceTransformFeedbackFeaturesExt = 1000028000,
        PhysicalDeviceTransformFeedbackPropertiesExt = 1000028001,
        PipelineRasterizationStateStreamCreateInfoExt = 1000028002,
        CuModuleCreateInfoNvx = 1000029000,
        CuFunctionCreateInfoNvx = 1000029001,
        CuLaunchInfoNvx = 1000029002,
        ImageViewHandleInfoNvx = 1000030000,
        ImageViewAddressPropertiesNvx = 1000030001,
        VideoEncodeH264CapabilitiesExt = 1000038000,
        VideoEncodeH264SessionParametersCreateInfoExt = 1000038001,
        VideoEncodeH264SessionParametersAddInfoExt = 1000038002,
        VideoEncodeH264VclFrameInfoExt = 1000038003,
        VideoEncodeH264DpbSlotInfoExt = 1000038004,
        VideoEncodeH264NaluSliceInfoExt = 1000038005,
        VideoEncodeH264EmitPictureParametersInfoExt = 1000038006,
        VideoEncodeH264ProfileInfoExt = 1000038007,
        VideoEncodeH264RateControlInfoExt = 1000038008,
        VideoEncodeH264RateControlLayerInfoExt = 1000038009,
        VideoEncodeH264ReferenceListsInfoExt = 1000038010,
        VideoEncodeH265CapabilitiesExt = 1000039000,
        VideoEncodeH265SessionParametersCreateInfoExt = 1000039001,
        VideoEncodeH265SessionParametersAddInfoExt = 1000039002,
        VideoEncodeH265VclFrameInfoExt = 1000039003,
        VideoEncodeH265DpbSlotInfoExt = 1000039004,
        VideoEncodeH265NaluSliceSegmentInfoExt = 1000039005,
        VideoEncodeH265EmitPictureParametersInfoExt = 1000039006,
        VideoEncodeH265ProfileInfoExt = 1000039007,
        VideoEncodeH265ReferenceListsInfoExt = 1000039008,
        VideoEncodeH265RateControlInfoExt = 1000039009,
        VideoEncodeH265RateControlLayerInfoExt = 1000039010,
        VideoDecodeH264CapabilitiesKhr = 1000040000,
        VideoDecodeH264PictureInfoKhr = 1000040001,
        VideoDecodeH264ProfileInfoKhr = 1000040003,
        VideoDecodeH264SessionParametersCreateInfoKhr = 1000040004,
        VideoDecodeH264SessionParametersAddInfoKhr = 1000040005,
        VideoDecodeH264DpbSlotInfoKhr = 1000040006,
        TextureLodGatherFormatPropertiesAmd = 1000041000,
        RenderingFragmentShadingRateAttachmentInfoKhr = 1000044006,
        RenderingFragmentDensityMapAttachmentInfoExt = 1000044007,
        AttachmentSampleCountInfoAmd = 1000044008,
        MultiviewPerViewAttributesInfoNvx = 1000044009,
        StreamDescriptorSurfaceCreateInfoGgp = 1000049000,
        PhysicalDeviceCornerSampledImageFeaturesNv = 1000050000,
        ExternalMemoryImageCreateInfoNv = 1000056000,
        ExportMemoryAllocateInfoNv = 1000056001,
        ImportMemoryWin32HandleInfoNv = 1000057000,
        ExportMemoryWin32HandleInfoNv = 1000057001,
        Win32KeyedMutexAcquireReleaseInfoNv = 1000058000,
        ValidationFlagsExt = 1000061000,
        ViSurfaceCreateInfoNn = 1000062000,
        ImageViewAstcDecodeModeExt = 1000067000,
        PhysicalDeviceAstcDecodeFeaturesExt = 1000067001,
        PipelineRobustnessCreateInfoExt = 1000068000,
        PhysicalDevicePipelineRobustnessFeaturesExt = 1000068001,
        PhysicalDevicePipelineRobustnessPropertiesExt = 1000068002,
        ImportMemoryWin32HandleInfoKhr = 1000073000,
        ExportMemoryWin32HandleInfoKhr = 1000073001,
        MemoryWin32HandlePropertiesKhr = 1000073002,
        MemoryGetWin32HandleInfoKhr = 1000073003,
        ImportMemoryFdInfoKhr = 1000074000,
        MemoryFdPropertiesKhr = 1000074001,
        MemoryGetFdInfoKhr = 1000074002,
        Win32KeyedMutexAcquireReleaseInfoKhr = 1000075000,
        ImportSemaphoreWin32HandleInfoKhr = 1000078000,
        ExportSemaphoreWin32HandleInfoKhr = 1000078001,
        D3D12FenceSubmitInfoKhr = 1000078002,
        SemaphoreGetWin32HandleInfoKhr = 1000078003,
        ImportSemaphoreFdInfoKhr = 1000079000,
        SemaphoreGetFdInfoKhr = 1000079001,
        PhysicalDevicePushDescriptorPropertiesKhr = 1000080000,
        CommandBufferInheritanceConditionalRenderingInfoExt = 1000081000,
        PhysicalDeviceConditionalRenderingFeaturesExt = 1000081001,
        ConditionalRenderingBeginInfoExt = 1000081002,
        PresentRegionsKhr = 1000084000,
        PipelineViewportWScalingStateCreateInfoNv = 1000087000,
        SurfaceCapabilities2Ext = 1000090000,
        DisplayPowerInfoExt = 1000091000,
        DeviceEventInfoExt = 1000091001,
        DisplayEventInfoExt = 1000091002,
        SwapchainCounterCreateInfoExt = 1000091003,
        PresentTimesInfoGoogle = 1000092000,
        PhysicalDeviceMultiviewPerViewAttributesPropertiesNvx = 1000097000,
        PipelineViewportSwizzleStateCreateInfoNv = 1000098000,
        PhysicalDeviceDiscardRectanglePropertiesExt = 1000099000,
        PipelineDiscardRectangleStateCreateInfoExt = 1000099001,
        PhysicalDeviceConservativeRasterizationPropertiesExt = 1000101000,
        PipelineRasterizationConservativeStateCreateInfoExt = 1000101001,
        PhysicalDeviceDepthClipEnableFeaturesExt = 1000102000,
        PipelineRasterizationDepthClipStateCreateInfoExt = 1000102001,
        HdrMetadataExt = 1000105000,
        SharedPresentSurfaceCapabilitiesKhr = 1000111000,
        ImportFenceWin32HandleInfoKhr = 1000114000,
        ExportFenceWin32HandleInfoKhr = 1000114001,
        FenceGetWin32HandleInfoKhr = 1000114002,
        ImportFenceFdInfoKhr = 1000115000,
        FenceGetFdInfoKhr = 1000115001,
        PhysicalDevicePerformanceQueryFeaturesKhr = 1000116000,
        PhysicalDevicePerformanceQueryPropertiesKhr = 1000116001,
        QueryPoolPerformanceCreateInfoKhr = 1000116002,
        PerformanceQuerySubmitInfoKhr = 1000116003,
        AcquireProfilingLockInfoKhr = 1000116004,
        PerformanceCounterKhr = 1000116005,
        PerformanceCounterDescriptionKhr = 1000116006,
        PhysicalDeviceSurfaceInfo2Khr = 1000119000,
        SurfaceCapabilities2Khr = 1000119001,
        SurfaceFormat2Khr = 1000119002,
        DisplayProperties2Khr = 1000121000,
        DisplayPlaneProperties2Khr = 1000121001,
        DisplayModeProperties2Khr = 1000121002,
        DisplayPlaneInfo2Khr = 1000121003,
        DisplayPlaneCapabilities2Khr = 1000121004,
        IosSurfaceCreateInfoMvk = 1000122000,
        MacosSurfaceCreateInfoMvk = 1000123000,
        DebugUtilsObjectNameInfoExt = 1000128000,
        DebugUtilsObjectTagInfoExt = 1000128001,
        DebugUtilsLabelExt = 1000128002,
        DebugUtilsMessengerCallbackDataExt = 1000128003,
        DebugUtilsMessengerCreateInfoExt = 1000128004,
        AndroidHardwareBufferUsageAndroid = 1000129000,
        AndroidHardwareBufferPropertiesAndroid = 1000129001,
        AndroidHardwareBufferFormatPropertiesAndroid = 1000129002,
        ImportAndroidHardwareBufferInfoAndroid = 1000129003,
        MemoryGetAndroidHardwareBufferInfoAndroid = 1000129004,
        ExternalFormatAndroid = 1000129005,
        AndroidHardwareBufferFormatProperties2Android = 1000129006,
        SampleLocationsInfoExt = 1000143000,
        RenderPassSampleLocationsBeginInfoExt = 1000143001,
        PipelineSampleLocationsStateCreateInfoExt = 1000143002,
        PhysicalDeviceSampleLocationsPropertiesExt = 1000143003,
        MultisamplePropertiesExt = 1000143004,
        PhysicalDeviceBlendOperationAdvancedFeaturesExt = 1000148000,
        PhysicalDeviceBlendOperationAdvancedPropertiesExt = 1000148001,
        PipelineColorBlendAdvancedStateCreateInfoExt = 1000148002,
        PipelineCoverageToColorStateCreateInfoNv = 1000149000,
        WriteDescriptorSetAccelerationStructureKhr = 1000150007,
        AccelerationStructureBuildGeometryInfoKhr = 1000150000,
        AccelerationStructureDeviceAddressInfoKhr = 1000150002,
        AccelerationStructureGeometryAabbsDataKhr = 1000150003,
        AccelerationStructureGeometryInstancesDataKhr = 1000150004,
        AccelerationStructureGeometryTrianglesDataKhr = 1000150005,
        AccelerationStructureGeometryKhr = 1000150006,
        AccelerationStructureVersionInfoKhr = 1000150009,
        CopyAccelerationStructureInfoKhr = 1000150010,
        CopyAccelerationStructureToMemoryInfoKhr = 1000150011,
        CopyMemoryToAccelerationStructureInfoKhr = 1000150012,
        PhysicalDeviceAccelerationStructureFeaturesKhr = 1000150013,
        PhysicalDeviceAccelerationStructurePropertiesKhr = 1000150014,
        AccelerationStructureCreateInfoKhr = 1000150017,
        AccelerationStructureBuildSizesInfoKhr = 1000150020,
        PhysicalDeviceRayTracingPipelineFeaturesKhr = 1000347000,
        PhysicalDeviceRayTracingPipelinePropertiesKhr = 1000347001,
        RayTracingPipelineCreateInfoKhr = 1000150015,
        RayTracingShaderGroupCreateInfoKhr = 1000150016,
        RayTracingPipelineInterfaceCreateInfoKhr = 1000150018,
        PhysicalDeviceRayQueryFeaturesKhr = 1000348013,
        PipelineCoverageModulationStateCreateInfoNv = 1000152000,
        PhysicalDeviceShaderSmBuiltinsFeaturesNv = 1000154000,
        PhysicalDeviceShaderSmBuiltinsPropertiesNv = 1000154001,
        DrmFormatModifierPropertiesListExt = 1000158000,
        PhysicalDeviceImageDrmFormatModifierInfoExt = 1000158002,
        ImageDrmFormatModifierListCreateInfoExt = 1000158003,
        ImageDrmFormatModifierExplicitCreateInfoExt = 1000158004,
        ImageDrmFormatModifierPropertiesExt = 1000158005,
        DrmFormatModifierPropertiesList2Ext = 1000158006,
        ValidationCacheCreateInfoExt = 1000160000,
        ShaderModuleValidationCacheCreateInfoExt = 1000160001,
        PhysicalDevicePortabilitySubsetFeaturesKhr = 1000163000,
        PhysicalDevicePortabilitySubsetPropertiesKhr = 1000163001,
        PipelineViewportShadingRateImageStateCreateInfoNv = 1000164000,
        PhysicalDeviceShadingRateImageFeaturesNv = 1000164001,
        PhysicalDeviceShadingRateImagePropertiesNv = 1000164002,
        PipelineViewportCoarseSampleOrderStateCreateInfoNv = 1000164005,
        RayTracingPipelineCreateInfoNv = 1000165000,
        AccelerationStructureCreateInfoNv = 1000165001,
        GeometryNv = 1000165003,
        GeometryTrianglesNv = 1000165004,
        GeometryAabbNv = 1000165005,
        BindAccelerationStructureMemoryInfoNv = 1000165006,
        WriteDescriptorSetAccelerationStructureNv = 1000165007,
        AccelerationStructureMemoryRequirementsInfoNv = 1000165008,
        PhysicalDeviceRayTracingPropertiesNv = 1000165009,
        RayTracingShaderGroupCreateInfoNv = 1000165011,
        AccelerationStructureInfoNv = 1000165012,
        PhysicalDeviceRepresentativeFragmentTestFeaturesNv = 1000166000,
        PipelineRepresentativeFragmentTestStateCreateInfoNv = 1000166001,
        PhysicalDeviceImageViewImageFormatInfoExt = 1000170000,
        FilterCubicImageViewImageFormatPropertiesExt = 1000170001,
        ImportMemoryHostPointerInfoExt = 1000178000,
        MemoryHostPointerPropertiesExt = 1000178001,
        PhysicalDeviceExternalMemoryHostPropertiesExt = 1000178002,
        PhysicalDeviceShaderClockFeaturesKhr = 1000181000,
        PipelineCompilerControlCreateInfoAmd = 1000183000,
        CalibratedTimestampInfoExt = 1000184000,
        PhysicalDeviceShaderCorePropertiesAmd = 1000185000,
        VideoDecodeH265CapabilitiesKhr = 1000187000,
        VideoDecodeH265SessionParametersCreateInfoKhr = 1000187001,
        VideoDecodeH265SessionParametersAddInfoKhr = 1000187002,
        VideoDecodeH265ProfileInfoKhr = 1000187003,
        VideoDecodeH265PictureInfoKhr = 1000187004,
        VideoDecodeH265DpbSlotInfoKhr = 1000187005,
        DeviceQueueGlobalPriorityCreateInfoKhr = 1000174000,
        PhysicalDeviceGlobalPriorityQueryFeaturesKhr = 1000388000,
        QueueFamilyGlobalPriorityPropertiesKhr = 1000388001,
        DeviceMemoryOverallocationCreateInfoAmd = 1000189000,
        PhysicalDeviceVertexAttributeDivisorPropertiesExt = 1000190000,
        PipelineVertexInputDivisorStateCreateInfoExt = 1000190001,
        PhysicalDeviceVertexAttributeDivisorFeaturesExt = 1000190002,
        PresentFrameTokenGgp = 1000191000,
        PhysicalDeviceComputeShaderDerivativesFeaturesNv = 1000201000,
        PhysicalDeviceMeshShaderFeaturesNv = 1000202000,
        PhysicalDeviceMeshShaderPropertiesNv = 1000202001,
        PhysicalDeviceShaderImageFootprintFeaturesNv = 1000204000,
        PipelineViewportExclusiveScissorStateCreateInfoNv = 1000205000,
        PhysicalDeviceExclusiveScissorFeaturesNv = 1000205002,
        CheckpointDataNv = 1000206000,
        QueueFamilyCheckpointPropertiesNv = 1000206001,
        PhysicalDeviceShaderIntegerFunctions2FeaturesIntel = 1000209000,
        QueryPoolPerformanceQueryCreateInfoIntel = 1000210000,
        InitializePerformanceApiInfoIntel = 1000210001,
        PerformanceMarkerInfoIntel = 1000210002,
        PerformanceStreamMarkerInfoIntel = 1000210003,
        PerformanceOverrideInfoIntel = 1000210004,
        PerformanceConfigurationAcquireInfoIntel = 1000210005,
        PhysicalDevicePciBusInfoPropertiesExt = 1000212000,
        DisplayNativeHdrSurfaceCapabilitiesAmd = 1000213000,
        SwapchainDisplayNativeHdrCreateInfoAmd = 1000213001,
        ImagepipeSurfaceCreateInfoFuchsia = 1000214000,
        MetalSurfaceCreateInfoExt = 1000217000,
        PhysicalDeviceFragmentDensityMapFeaturesExt = 1000218000,
        PhysicalDeviceFragmentDensityMapPropertiesExt = 1000218001,
        RenderPassFragmentDensityMapCreateInfoExt = 1000218002,
        FragmentShadingRateAttachmentInfoKhr = 1000226000,
        PipelineFragmentShadingRateStateCreateInfoKhr = 1000226001,
        PhysicalDeviceFragmentShadingRatePropertiesKhr = 1000226002,
        PhysicalDeviceFragmentShadingRateFeaturesKhr = 1000226003,
        PhysicalDeviceFragmentShadingRateKhr = 1000226004,
        PhysicalDeviceShaderCoreProperties2Amd = 1000227000,
        PhysicalDeviceCoherentMemoryFeaturesAmd = 1000229000,
        PhysicalDeviceShaderImageAtomicInt64FeaturesExt = 1000234000,
        PhysicalDeviceMemoryBudgetPropertiesExt = 1000237000,
        PhysicalDeviceMemoryPriorityFeaturesExt = 1000238000,
        MemoryPriorityAllocateInfoExt = 1000238001,
        SurfaceProtectedCapabilitiesKhr = 1000239000,
        PhysicalDeviceDedicatedAllocationImageAliasingFeaturesNv = 1000240000,
        PhysicalDeviceBufferDeviceAddressFeaturesExt = 1000244000,
        BufferDeviceAddressCreateInfoExt = 1000244002,
        ValidationFeaturesExt = 1000247000,
        PhysicalDevicePresentWaitFeaturesKhr = 1000248000,
        PhysicalDeviceCooperativeMatrixFeaturesNv = 1000249000,
        CooperativeMatrixPropertiesNv = 1000249001,
        PhysicalDeviceCooperativeMatrixPropertiesNv = 1000249002,
        PhysicalDeviceCoverageReductionModeFeaturesNv = 1000250000,
        PipelineCoverageReductionStateCreateInfoNv = 1000250001,
        FramebufferMixedSamplesCombinationNv = 1000250002,
        PhysicalDeviceFragmentShaderInterlockFeaturesExt = 1000251000,
        PhysicalDeviceYcbcrImageArraysFeaturesExt = 1000252000,
        PhysicalDeviceProvokingVertexFeaturesExt = 1000254000,
        PipelineRasterizationProvokingVertexStateCreateInfoExt = 1000254001,
        PhysicalDeviceProvokingVertexPropertiesExt = 1000254002,
        SurfaceFullScreenExclusiveInfoExt = 1000255000,
        SurfaceCapabilitiesFullScreenExclusiveExt = 1000255002,
        SurfaceFullScreenExclusiveWin32InfoExt = 1000255001,
        HeadlessSurfaceCreateInfoExt = 1000256000,
        PhysicalDeviceLineRasterizationFeaturesExt = 1000259000,
        PipelineRasterizationLineStateCreateInfoExt = 1000259001,
        PhysicalDeviceLineRasterizationPropertiesExt = 1000259002,
        PhysicalDeviceShaderAtomicFloatFeaturesExt = 1000260000,
        PhysicalDeviceIndexTypeUint8FeaturesExt = 1000265000,
        PhysicalDeviceExtendedDynamicStateFeaturesExt = 1000267000,
        PhysicalDevicePipelineExecutablePropertiesFeaturesKhr = 1000269000,
        PipelineInfoKhr = 1000269001,
        PipelineExecutablePropertiesKhr = 1000269002,
        PipelineExecutableInfoKhr = 1000269003,
        PipelineExecutableStatisticKhr = 1000269004,
        PipelineExecutableInternalRepresentationKhr = 1000269005,
        PhysicalDeviceShaderAtomicFloat2FeaturesExt = 1000273000,
        SurfacePresentModeExt = 1000274000,
        SurfacePresentScalingCapabilitiesExt = 1000274001,
        SurfacePresentModeCompatibilityExt = 1000274002,
        PhysicalDeviceSwapchainMaintenance1FeaturesExt = 1000275000,
        SwapchainPresentFenceInfoExt = 1000275001,
        SwapchainPresentModesCreateInfoExt = 1000275002,
        SwapchainPresentModeInfoExt = 1000275003,
        SwapchainPresentScalingCreateInfoExt = 1000275004,
        ReleaseSwapchainImagesInfoExt = 1000275005,
        PhysicalDeviceDeviceGeneratedCommandsPropertiesNv = 1000277000,
        GraphicsShaderGroupCreateInfoNv = 1000277001,
        GraphicsPipelineShaderGroupsCreateInfoNv = 1000277002,
        IndirectCommandsLayoutTokenNv = 1000277003,
        IndirectCommandsLayoutCreateInfoNv = 1000277004,
        GeneratedCommandsInfoNv = 1000277005,
        GeneratedCommandsMemoryRequirementsInfoNv = 1000277006,
        PhysicalDeviceDeviceGeneratedCommandsFeaturesNv = 1000277007,
        PhysicalDeviceInheritedViewportScissorFeaturesNv = 1000278000,
        CommandBufferInheritanceViewportScissorInfoNv = 1000278001,
        PhysicalDeviceTexelBufferAlignmentFeaturesExt = 1000281000,
        CommandBufferInheritanceRenderPassTransformInfoQcom = 1000282000,
        RenderPassTransformBeginInfoQcom = 1000282001,
        PhysicalDeviceDeviceMemoryReportFeaturesExt = 1000284000,
        DeviceDeviceMemoryReportCreateInfoExt = 1000284001,
        DeviceMemoryReportCallbackDataExt = 1000284002,
        PhysicalDeviceRobustness2FeaturesExt = 1000286000,
        PhysicalDeviceRobustness2PropertiesExt = 1000286001,
        SamplerCustomBorderColorCreateInfoExt = 1000287000,
        PhysicalDeviceCustomBorderColorPropertiesExt = 1000287001,
        PhysicalDeviceCustomBorderColorFeaturesExt = 1000287002,
        PipelineLibraryCreateInfoKhr = 1000290000,
        PhysicalDevicePresentBarrierFeaturesNv = 1000292000,
        SurfaceCapabilitiesPresentBarrierNv = 1000292001,
        SwapchainPresentBarrierCreateInfoNv = 1000292002,
        PresentIdKhr = 1000294000,
        PhysicalDevicePresentIdFeaturesKhr = 1000294001,
        VideoEncodeInfoKhr = 1000299000,
        VideoEncodeRateControlInfoKhr = 1000299001,
        VideoEncodeRateControlLayerInfoKhr = 1000299002,
        VideoEncodeCapabilitiesKhr = 1000299003,
        VideoEncodeUsageInfoKhr = 1000299004,
        PhysicalDeviceDiagnosticsConfigFeaturesNv = 1000300000,
        DeviceDiagnosticsConfigCreateInfoNv = 1000300001,
        ExportMetalObjectCreateInfoExt = 1000311000,
        ExportMetalObjectsInfoExt = 1000311001,
        ExportMetalDeviceInfoExt = 1000311002,
        ExportMetalCommandQueueInfoExt = 1000311003,
        ExportMetalBufferInfoExt = 1000311004,
        ImportMetalBufferInfoExt = 1000311005,
        ExportMetalTextureInfoExt = 1000311006,
        ImportMetalTextureInfoExt = 1000311007,
        ExportMetalIoSurfaceInfoExt = 1000311008,
        ImportMetalIoSurfaceInfoExt = 1000311009,
        ExportMetalSharedEventInfoExt = 1000311010,
        ImportMetalSharedEventInfoExt = 1000311011,
        QueueFamilyCheckpointProperties2Nv = 1000314008,
        CheckpointData2Nv = 1000314009,
        PhysicalDeviceDescriptorBufferPropertiesExt = 1000316000,
        PhysicalDeviceDescriptorBufferDensityMapPropertiesExt = 1000316001,
        PhysicalDeviceDescriptorBufferFeaturesExt = 1000316002,
        DescriptorAddressInfoExt = 1000316003,
        DescriptorGetInfoExt = 1000316004,
        BufferCaptureDescriptorDataInfoExt = 1000316005,
        ImageCaptureDescriptorDataInfoExt = 1000316006,
        ImageViewCaptureDescriptorDataInfoExt = 1000316007,
        SamplerCaptureDescriptorDataInfoExt = 1000316008,
        OpaqueCaptureDescriptorDataCreateInfoExt = 1000316010,
        DescriptorBufferBindingInfoExt = 1000316011,
        DescriptorBufferBindingPushDescriptorBufferHandleExt = 1000316012,
        AccelerationStructureCaptureDescriptorDataInfoExt = 1000316009,
        PhysicalDeviceGraphicsPipelineLibraryFeaturesExt = 1000320000,
        PhysicalDeviceGraphicsPipelineLibraryPropertiesExt = 1000320001,
        GraphicsPipelineLibraryCreateInfoExt = 1000320002,
        PhysicalDeviceShaderEarlyAndLateFragmentTestsFeaturesAmd = 1000321000,
        PhysicalDeviceFragmentShaderBarycentricFeaturesKhr = 1000203000,
        PhysicalDeviceFragmentShaderBarycentricPropertiesKhr = 1000322000,
        PhysicalDeviceShaderSubgroupUniformControlFlowFeaturesKhr = 1000323000,
        PhysicalDeviceFragmentShadingRateEnumsPropertiesNv = 1000326000,
        PhysicalDeviceFragmentShadingRateEnumsFeaturesNv = 1000326001,
        PipelineFragmentShadingRateEnumStateCreateInfoNv = 1000326002,
        AccelerationStructureGeometryMotionTrianglesDataNv = 1000327000,
        PhysicalDeviceRayTracingMotionBlurFeaturesNv = 1000327001,
        AccelerationStructureMotionInfoNv = 1000327002,
        PhysicalDeviceMeshShaderFeaturesExt = 1000328000,
        PhysicalDeviceMeshShaderPropertiesExt = 1000328001,
        PhysicalDeviceYcbcr2Plane444FormatsFeaturesExt = 1000330000,
        PhysicalDeviceFragmentDensityMap2FeaturesExt = 1000332000,
        PhysicalDeviceFragmentDensityMap2PropertiesExt = 1000332001,
        CopyCommandTransformInfoQcom = 1000333000,
        PhysicalDeviceWorkgroupMemoryExplicitLayoutFeaturesKhr = 1000336000,
        PhysicalDeviceImageCompressionControlFeaturesExt = 1000338000,
        ImageCompressionControlExt = 1000338001,
        SubresourceLayout2Ext = 1000338002,
        ImageSubresource2Ext = 1000338003,
        ImageCompressionPropertiesExt = 1000338004,
        PhysicalDeviceAttachmentFeedbackLoopLayoutFeaturesExt = 1000339000,
        PhysicalDevice4444FormatsFeaturesExt = 1000340000,
        PhysicalDeviceFaultFeaturesExt = 1000341000,
        DeviceFaultCountsExt = 1000341001,
        DeviceFaultInfoExt = 1000341002,
        PhysicalDeviceRgba10x6FormatsFeaturesExt = 1000344000,
        DirectfbSurfaceCreateInfoExt = 1000346000,
        PhysicalDeviceVertexInputDynamicStateFeaturesExt = 1000352000,
        VertexInputBindingDescription2Ext = 1000352001,
        VertexInputAttributeDescription2Ext = 1000352002,
        PhysicalDeviceDrmPropertiesExt = 1000353000,
        PhysicalDeviceAddressBindingReportFeaturesExt = 1000354000,
        DeviceAddressBindingCallbackDataExt = 1000354001,
        PhysicalDeviceDepthClipControlFeaturesExt = 1000355000,
        PipelineViewportDepthClipControlCreateInfoExt = 1000355001,
        PhysicalDevicePrimitiveTopologyListRestartFeaturesExt = 1000356000,
        ImportMemoryZirconHandleInfoFuchsia = 1000364000,
        MemoryZirconHandlePropertiesFuchsia = 1000364001,
        MemoryGetZirconHandleInfoFuchsia = 1000364002,
        ImportSemaphoreZirconHandleInfoFuchsia = 1000365000,
        SemaphoreGetZirconHandleInfoFuchsia = 1000365001,
        BufferCollectionCreateInfoFuchsia = 1000366000,
        ImportMemoryBufferCollectionFuchsia = 1000366001,
        BufferCollectionImageCreateInfoFuchsia = 1000366002,
        BufferCollectionPropertiesFuchsia = 1000366003,
        BufferConstraintsInfoFuchsia = 1000366004,
        BufferCollectionBufferCreateInfoFuchsia = 1000366005,
        ImageConstraintsInfoFuchsia = 1000366006,
        ImageFormatConstraintsInfoFuchsia = 1000366007,
        SysmemColorSpaceFuchsia = 1000366008,
        BufferCollectionConstraintsInfoFuchsia = 1000366009,
        SubpassShadingPipelineCreateInfoHuawei = 1000369000,
        PhysicalDeviceSubpassShadingFeaturesHuawei = 1000369001,
        PhysicalDeviceSubpassShadingPropertiesHuawei = 1000369002,
        PhysicalDeviceInvocationMaskFeaturesHuawei = 1000370000,
        MemoryGetRemoteAddressInfoNv = 1000371000,
        PhysicalDeviceExternalMemoryRdmaFeaturesNv = 1000371001,
        PipelinePropertiesIdentifierExt = 1000372000,
        PhysicalDevicePipelinePropertiesFeaturesExt = 1000372001,
        PhysicalDeviceMultisampledRenderToSingleSampledFeaturesExt = 1000376000,
        SubpassResolvePerformanceQueryExt = 1000376001,
        MultisampledRenderToSingleSampledInfoExt = 1000376002,
        PhysicalDeviceExtendedDynamicState2FeaturesExt = 1000377000,
        ScreenSurfaceCreateInfoQnx = 1000378000,
        PhysicalDeviceColorWriteEnableFeaturesExt = 1000381000,
        PipelineColorWriteCreateInfoExt = 1000381001,
        PhysicalDevicePrimitivesGeneratedQueryFeaturesExt = 1000382000,
        PhysicalDeviceRayTracingMaintenance1FeaturesKhr = 1000386000,
        PhysicalDeviceImageViewMinLodFeaturesExt = 1000391000,
        ImageViewMinLodCreateInfoExt = 1000391001,
        PhysicalDeviceMultiDrawFeaturesExt = 1000392000,
        PhysicalDeviceMultiDrawPropertiesExt = 1000392001,
        PhysicalDeviceImage2DViewOf3DFeaturesExt = 1000393000,
        MicromapBuildInfoExt = 1000396000,
        MicromapVersionInfoExt = 1000396001,
        CopyMicromapInfoExt = 1000396002,
        CopyMicromapToMemoryInfoExt = 1000396003,
        CopyMemoryToMicromapInfoExt = 1000396004,
        PhysicalDeviceOpacityMicromapFeaturesExt = 1000396005,
        PhysicalDeviceOpacityMicromapPropertiesExt = 1000396006,
        MicromapCreateInfoExt = 1000396007,
        MicromapBuildSizesInfoExt = 1000396008,
        AccelerationStructureTrianglesOpacityMicromapExt = 1000396009,
        PhysicalDeviceClusterCullingShaderFeaturesHuawei = 1000404000,
        PhysicalDeviceClusterCullingShaderPropertiesHuawei = 1000404001,
        PhysicalDeviceBorderColorSwizzleFeaturesExt = 1000411000,
        SamplerBorderColorComponentMappingCreateInfoExt = 1000411001,
        PhysicalDevicePageableDeviceLocalMemoryFeaturesExt = 1000412000,
        PhysicalDeviceDescriptorSetHostMappingFeaturesValve = 1000420000,
        DescriptorSetBindingReferenceValve = 1000420001,
        DescriptorSetLayoutHostMappingInfoValve = 1000420002,
        PhysicalDeviceDepthClampZeroOneFeaturesExt = 1000421000,
        PhysicalDeviceNonSeamlessCubeMapFeaturesExt = 1000422000,
        PhysicalDeviceFragmentDensityMapOffsetFeaturesQcom = 1000425000,
        PhysicalDeviceFragmentDensityMapOffsetPropertiesQcom = 1000425001,
        SubpassFragmentDensityMapOffsetEndInfoQcom = 1000425002,
        PhysicalDeviceCopyMemoryIndirectFeaturesNv = 1000426000,
        PhysicalDeviceCopyMemoryIndirectPropertiesNv = 1000426001,
        PhysicalDeviceMemoryDecompressionFeaturesNv = 1000427000,
        PhysicalDeviceMemoryDecompressionPropertiesNv = 1000427001,
        PhysicalDeviceLinearColorAttachmentFeaturesNv = 1000430000,
        PhysicalDeviceImageCompressionControlSwapchainFeaturesExt = 1000437000,
        PhysicalDeviceImageProcessingFeaturesQcom = 1000440000,
        PhysicalDeviceImageProcessingPropertiesQcom = 1000440001,
        ImageViewSampleWeightCreateInfoQcom = 1000440002,
        PhysicalDeviceExtendedDynamicState3FeaturesExt = 1000455000,
        PhysicalDeviceExtendedDynamicState3PropertiesExt = 1000455001,
        PhysicalDeviceSubpassMergeFeedbackFeaturesExt = 1000458000,
        RenderPassCreationControlExt = 1000458001,
        RenderPassCreationFeedbackCreateInfoExt = 1000458002,
        RenderPassSubpassFeedbackCreateInfoExt = 1000458003,
        DirectDriverLoadingInfoLunarg = 1000459000,
        DirectDriverLoadingListLunarg = 1000459001,
        PhysicalDeviceShaderModuleIdentifierFeaturesExt = 1000462000,
        PhysicalDeviceShaderModuleIdentifierPropertiesExt = 1000462001,
        PipelineShaderStageModuleIdentifierCreateInfoExt = 1000462002,
        ShaderModuleIdentifierExt = 1000462003,
        PhysicalDeviceRasterizationOrderAttachmentAccessFeaturesExt = 1000342000,
        PhysicalDeviceOpticalFlowFeaturesNv = 1000464000,
        PhysicalDeviceOpticalFlowPropertiesNv = 1000464001,
        OpticalFlowImageFormatInfoNv = 1000464002,
        OpticalFlowImageFormatPropertiesNv = 1000464003,
        OpticalFlowSessionCreateInfoNv = 1000464004,
        OpticalFlowExecuteInfoNv = 1000464005,
        OpticalFlowSessionCreatePrivateDataInfoNv = 1000464010,
        PhysicalDeviceLegacyDitheringFeaturesExt = 1000465000,
        PhysicalDevicePipelineProtectedAccessFeaturesExt = 1000466000,
        PhysicalDeviceTilePropertiesFeaturesQcom = 1000484000,
        TilePropertiesQcom = 1000484001,
        PhysicalDeviceAmigoProfilingFeaturesSec = 1000485000,
        AmigoProfilingSubmitInfoSec = 1000485001,
        PhysicalDeviceMultiviewPerViewViewportsFeaturesQcom = 1000488000,
        PhysicalDeviceRayTracingInvocationReorderFeaturesNv = 1000490000,
        PhysicalDeviceRayTracingInvocationReorderPropertiesNv = 1000490001,
        PhysicalDeviceMutableDescriptorTypeFeaturesExt = 1000351000,
        MutableDescriptorTypeCreateInfoExt = 1000351002,
        PhysicalDeviceShaderCoreBuiltinsFeaturesArm = 1000497000,
        PhysicalDeviceShaderCoreBuiltinsPropertiesArm = 1000497001,
        /// <summary>
        /// From here to the end, members repeat values already declared under another name.
        /// RenderingInfoKhr and RenderingInfo are both 1000044000. Either name compiles to the same
        /// number, but ToString on a shared value may return any of its names, so logs and lookups
        /// by name are ambiguous.
        /// </summary>
        PhysicalDeviceVariablePointerFeatures = 1000120000,
        PhysicalDeviceShaderDrawParameterFeatures = 1000063000,
        DebugReportCreateInfoExt = 1000011000,
        RenderingInfoKhr = 1000044000,
        RenderingAttachmentInfoKhr = 1000044001,
        PipelineRenderingCreateInfoKhr = 1000044002,
        PhysicalDeviceDynamicRenderingFeaturesKhr = 1000044003,
        CommandBufferInheritanceRenderingInfoKhr = 1000044004,
        AttachmentSampleCountInfoNv = 1000044008,
        RenderPassMultiviewCreateInfoKhr = 1000053000,
        PhysicalDeviceMultiviewFeaturesKhr = 1000053001,
        PhysicalDeviceMultiviewPropertiesKhr = 1000053002,
        PhysicalDeviceFeatures2Khr = 1000059000,
        PhysicalDeviceProperties2Khr = 1000059001,
        FormatProperties2Khr = 1000059002,
        ImageFormatProperties2Khr = 1000059003,
        PhysicalDeviceImageFormatInfo2Khr = 1000059004,
        QueueFamilyProperties2Khr = 1000059005,
        PhysicalDeviceMemoryProperties2Khr = 1000059006,
        SparseImageFormatProperties2Khr = 1000059007,
        PhysicalDeviceSparseImageFormatInfo2Khr = 1000059008,
        MemoryAllocateFlagsInfoKhr = 1000060000,
        DeviceGroupRenderPassBeginInfoKhr = 1000060003,
        DeviceGroupCommandBufferBeginInfoKhr = 1000060004,
        DeviceGroupSubmitInfoKhr = 1000060005,
        DeviceGroupBindSparseInfoKhr = 1000060006,
        BindBufferMemoryDeviceGroupInfoKhr = 1000060013,
        BindImageMemoryDeviceGroupInfoKhr = 1000060014,
        PhysicalDeviceTextureCompressionAstcHdrFeaturesExt = 1000066000,
        PhysicalDeviceGroupPropertiesKhr = 1000070000,
        DeviceGroupDeviceCreateInfoKhr = 1000070001,
        PhysicalDeviceExternalImageFormatInfoKhr = 1000071000,
        ExternalImageFormatPropertiesKhr = 1000071001,
        PhysicalDeviceExternalBufferInfoKhr = 1000071002,
        ExternalBufferPropertiesKhr = 1000071003,
        PhysicalDeviceIdPropertiesKhr = 1000071004,
        ExternalMemoryBufferCreateInfoKhr = 1000072000,
        ExternalMemoryImageCreateInfoKhr = 1000072001,
        ExportMemoryAllocateInfoKhr = 1000072002,
        PhysicalDeviceExternalSemaphoreInfoKhr = 1000076000,
        ExternalSemaphorePropertiesKhr = 1000076001,
        ExportSemaphoreCreateInfoKhr = 1000077000,
        PhysicalDeviceShaderFloat16Int8FeaturesKhr = 1000082000,
        /// <summary>
        /// Three names share 1000082000: this one, PhysicalDeviceShaderFloat16Int8FeaturesKhr just
        /// above, and PhysicalDeviceShaderFloat16Int8Features in the core part.
        /// </summary>
        PhysicalDeviceFloat16Int8FeaturesKhr = 1000082000,
        PhysicalDevice16bitStorageFeaturesKhr = 1000083000,
        DescriptorUpdateTemplateCreateInfoKhr = 1000085000,
        PhysicalDeviceImagelessFramebufferFeaturesKhr = 1000108000,
        FramebufferAttachmentsCreateInfoKhr = 1000108001,
        FramebufferAttachmentImageInfoKhr = 1000108002,
        RenderPassAttachmentBeginInfoKhr = 1000108003,
        AttachmentDescription2Khr = 1000109000,
        AttachmentReference2Khr = 1000109001,
        SubpassDescription2Khr = 1000109002,
        SubpassDependency2Khr = 1000109003,
        RenderPassCreateInfo2Khr = 1000109004,
        SubpassBeginInfoKhr = 1000109005,
        SubpassEndInfoKhr = 1000109006,
        PhysicalDeviceExternalFenceInfoKhr = 1000112000,
        ExternalFencePropertiesKhr = 1000112001,
        ExportFenceCreateInfoKhr = 1000113000,
        PhysicalDevicePointClippingPropertiesKhr = 1000117000,
        RenderPassInputAttachmentAspectCreateInfoKhr = 1000117001,
        ImageViewUsageCreateInfoKhr = 1000117002,
        PipelineTessellationDomainOriginStateCreateInfoKhr = 1000117003,
        PhysicalDeviceVariablePointersFeaturesKhr = 1000120000,
        PhysicalDeviceVariablePointerFeaturesKhr = 1000120000,
        MemoryDedicatedRequirementsKhr = 1000127000,
        MemoryDedicatedAllocateInfoKhr = 1000127001,
        PhysicalDeviceSamplerFilterMinmaxPropertiesExt = 1000130000,
        SamplerReductionModeCreateInfoExt = 1000130001,
        PhysicalDeviceInlineUniformBlockFeaturesExt = 1000138000,
        PhysicalDeviceInlineUniformBlockPropertiesExt = 1000138001,
        WriteDescriptorSetInlineUniformBlockExt = 1000138002,
        DescriptorPoolInlineUniformBlockCreateInfoExt = 1000138003,
        BufferMemoryRequirementsInfo2Khr = 1000146000,
        ImageMemoryRequirementsInfo2Khr = 1000146001,
        ImageSparseMemoryRequirementsInfo2Khr = 1000146002,
        MemoryRequirements2Khr = 1000146003,
        SparseImageMemoryRequirements2Khr = 1000146004,
        ImageFormatListCreateInfoKhr = 1000147000,
        SamplerYcbcrConversionCreateInfoKhr = 1000156000,
        SamplerYcbcrConversionInfoKhr = 1000156001,
        BindImagePlaneMemoryInfoKhr = 1000156002,
        ImagePlaneMemoryRequirementsInfoKhr = 1000156003,
        PhysicalDeviceSamplerYcbcrConversionFeaturesKhr = 1000156004,
        SamplerYcbcrConversionImageFormatPropertiesKhr = 1000156005,
        BindBufferMemoryInfoKhr = 1000157000,
        BindImageMemoryInfoKhr = 1000157001,
        DescriptorSetLayoutBindingFlagsCreateInfoExt = 1000161000,
        PhysicalDeviceDescriptorIndexingFeaturesExt = 1000161001,
        PhysicalDeviceDescriptorIndexingPropertiesExt = 1000161002,
        DescriptorSetVariableDescriptorCountAllocateInfoExt = 1000161003,
        DescriptorSetVariableDescriptorCountLayoutSupportExt = 1000161004,
        PhysicalDeviceMaintenance3PropertiesKhr = 1000168000,
        DescriptorSetLayoutSupportKhr = 1000168001,
        DeviceQueueGlobalPriorityCreateInfoExt = 1000174000,
        PhysicalDeviceShaderSubgroupExtendedTypesFeaturesKhr = 1000175000,
        PhysicalDevice8bitStorageFeaturesKhr = 1000177000,
        PhysicalDeviceShaderAtomicInt64FeaturesKhr = 1000180000,
        PipelineCreationFeedbackCreateInfoExt = 1000192000,
        PhysicalDeviceDriverPropertiesKhr = 1000196000,
        PhysicalDeviceFloatControlsPropertiesKhr = 1000197000,
        PhysicalDeviceDepthStencilResolvePropertiesKhr = 1000199000,
        SubpassDescriptionDepthStencilResolveKhr = 1000199001,
        PhysicalDeviceFragmentShaderBarycentricFeaturesNv = 1000203000,
        PhysicalDeviceTimelineSemaphoreFeaturesKhr = 1000207000,
        PhysicalDeviceTimelineSemaphorePropertiesKhr = 1000207001,
        SemaphoreTypeCreateInfoKhr = 1000207002,
        TimelineSemaphoreSubmitInfoKhr = 1000207003,
        SemaphoreWaitInfoKhr = 1000207004,
        SemaphoreSignalInfoKhr = 1000207005,
        QueryPoolCreateInfoIntel = 1000210000,
        PhysicalDeviceVulkanMemoryModelFeaturesKhr = 1000211000,
        PhysicalDeviceShaderTerminateInvocationFeaturesKhr = 1000215000,
        PhysicalDeviceScalarBlockLayoutFeaturesExt = 1000221000,
        PhysicalDeviceSubgroupSizeControlPropertiesExt = 1000225000,
        PipelineShaderStageRequiredSubgroupSizeCreateInfoExt = 1000225001,
        PhysicalDeviceSubgroupSizeControlFeaturesExt = 1000225002,
        PhysicalDeviceSeparateDepthStencilLayoutsFeaturesKhr = 1000241000,
        AttachmentReferenceStencilLayoutKhr = 1000241001,
        AttachmentDescriptionStencilLayoutKhr = 1000241002,
        PhysicalDeviceBufferAddressFeaturesExt = 1000244000,
        BufferDeviceAddressInfoExt = 1000244001,
        PhysicalDeviceToolPropertiesExt = 1000245000,
        ImageStencilUsageCreateInfoExt = 1000246000,
        PhysicalDeviceUniformBufferStandardLayoutFeaturesKhr = 1000253000,
        PhysicalDeviceBufferDeviceAddressFeaturesKhr = 1000257000,
        /// <summary>
        /// BufferDeviceAddressInfoKhr (1000244001) is declared after members with larger values and
        /// repeats BufferDeviceAddressInfo and BufferDeviceAddressInfoExt.
        /// </summary>
        BufferDeviceAddressInfoKhr = 1000244001,
        BufferOpaqueCaptureAddressCreateInfoKhr = 1000257002,
        MemoryOpaqueCaptureAddressAllocateInfoKhr = 1000257003,
        DeviceMemoryOpaqueCaptureAddressInfoKhr = 1000257004,
        PhysicalDeviceHostQueryResetFeaturesExt = 1000261000,
        PhysicalDeviceShaderDemoteToHelperInvocationFeaturesExt = 1000276000,
        PhysicalDeviceShaderIntegerDotProductFeaturesKhr = 1000280000,
        PhysicalDeviceShaderIntegerDotProductPropertiesKhr = 1000280001,
        PhysicalDeviceTexelBufferAlignmentPropertiesExt = 1000281001,
        PhysicalDevicePrivateDataFeaturesExt = 1000295000,
        DevicePrivateDataCreateInfoExt = 1000295001,
        PrivateDataSlotCreateInfoExt = 1000295002,
        PhysicalDevicePipelineCreationCacheControlFeaturesExt = 1000297000,
        MemoryBarrier2Khr = 1000314000,
        BufferMemoryBarrier2Khr = 1000314001,
        ImageMemoryBarrier2Khr = 1000314002,
        DependencyInfoKhr = 1000314003,
        SubmitInfo2Khr = 1000314004,
        SemaphoreSubmitInfoKhr = 1000314005,
        CommandBufferSubmitInfoKhr = 1000314006,
        PhysicalDeviceSynchronization2FeaturesKhr = 1000314007,
        PhysicalDeviceZeroInitializeWorkgroupMemoryFeaturesKhr = 1000325000,
        PhysicalDeviceImageRobustnessFeaturesExt = 1000335000,
        CopyBufferInfo2Khr = 1000337000,
        CopyImageInfo2Khr = 1000337001,
        CopyBufferToImageInfo2Khr = 1000337002,
        CopyImageToBufferInfo2Khr = 1000337003,
        BlitImageInfo2Khr = 1000337004,
        ResolveImageInfo2Khr = 1000337005,
        BufferCopy2Khr = 1000337006,
        ImageCopy2Khr = 1000337007,
        ImageBlit2Khr = 1000337008,
        BufferImageCopy2Khr = 1000337009,
        ImageResolve2Khr = 1000337010,
        PhysicalDeviceRasterizationOrderAttachmentAccessFeaturesArm = 1000342000,
        PhysicalDeviceMutableDescriptorTypeFeaturesValve = 1000351000,
        MutableDescriptorTypeCreateInfoValve = 1000351002,
        FormatProperties3Khr = 1000360000,
        PipelineInfoExt = 1000269001,
        PhysicalDeviceGlobalPriorityQueryFeaturesExt = 1000388000,
        QueueFamilyGlobalPriorityPropertiesExt = 1000388001,
        PhysicalDeviceMaintenance4FeaturesKhr = 1000413000,
        PhysicalDeviceMaintenance4PropertiesKhr = 1000413001,
        DeviceBufferMemoryRequirementsKhr = 1000413002,
        DeviceImageMemoryRequirementsKhr = 1000413003,
    }
    #endregion

    #region SubpassContents
    /// <summary>
    /// Represents the <see cref="VkSubpassContents"/> enum.
    /// </summary>
    public enum SubpassContents : int
    {
        /// <summary>
        /// Inline (0) records draws directly in the primary buffer. SecondaryCommandBuffers (1)
        /// means the subpass content comes only from secondary buffers executed into it. The two
        /// can't be mixed within one subpass.
        /// </summary>
        Inline = 0,
        SecondaryCommandBuffers = 1,
    }
    #endregion

    #region SurfaceTransformFlagsKHR
    /// <summary>
    /// Represents the <see cref="VkSurfaceTransformFlagBitsKHR"/> flags.
    /// </summary>
    [Flags]
    public enum SurfaceTransformFlagsKHR : uint
    {
        /// <summary>
        /// Surface capabilities report the supported transforms as a mask and the current one as a
        /// single bit, and a swapchain gives exactly one bit. Identity (0x1) means no rotation.
        /// Rotate90 with a 1920x1080 surface means the image is produced as 1080 wide by 1920 high
        /// before rotation, when the swapchain extent follows the current transform.
        /// </summary>
        None = 0x0,
        Identity = 0x1,
        Rotate90 = 0x2,
        Rotate180 = 0x4,
        Rotate270 = 0x8,
        HorizontalMirror = 0x10,
        HorizontalMirrorRotate90 = 0x20,
        HorizontalMirrorRotate180 = 0x40,
        HorizontalMirrorRotate270 = 0x80,
        Inherit = 0x100,
        /// <summary>
        /// 0x7FFFFFFF sets every bit below 31, so it is not a real transform. Tested with &amp;
        /// against a transform it matches every bit: 0x7FFFFFFF &amp; Rotate90 = 0x2.
        /// </summary>
        SurfaceTransformFlagBitsMaxEnumKhr = 0x7FFFFFFF,
    }
    #endregion

    #region ValidationFeatureEnableEXT
    /// <summary>
    /// Represents the <see cref="VkValidationFeatureEnableEXT"/> enum.
    /// </summary>
    public enum ValidationFeatureEnableEXT : int
    {
        /// <summary>
        /// A list of these turns on extra validation features. GpuAssistedReserveBindingSlot (1)
        /// only takes effect together with GpuAssisted (0). BestPractices (2) adds advisory
        /// warnings that do not mean the use is invalid.
        /// </summary>
        GpuAssisted = 0,
        GpuAssistedReserveBindingSlot = 1,
        BestPractices = 2,
        DebugPrintf = 3,
        SynchronizationValidation = 4,
    }
    #endregion

    #region AndroidSurfaceCreateFlagsKHR
    /// <summary>
    /// Represents the <see cref="VkAndroidSurfaceCreateFlagsKHR"/> flags.
    /// </summary>
    [Flags]
    public enum AndroidSurfaceCreateFlagsKHR : uint
    {
        /// <summary>
        /// Only None exists, so the flags value is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region BlendOp
    /// <summary>
    /// Represents the <see cref="VkBlendOp"/> enum.
    /// </summary>
    public enum BlendOp : int
    {
        /// <summary>
        /// Add (0) computes src * srcFactor + dst * dstFactor. Subtract and ReverseSubtract swap
        /// which term is subtracted, and Min and Max ignore the blend factors. The advanced
        /// operations from Zero (1000148000) to Blue (1000148045) are consecutive, 46 values, and
        /// need device support.
        /// </summary>
        Add = 0,
        Subtract = 1,
        ReverseSubtract = 2,
        Min = 3,
        Max = 4,
        Zero = 1000148000,
        Src = 1000148001,
        Dst = 1000148002,
        SrcOver = 1000148003,
        DstOver = 1000148004,
        SrcIn = 1000148005,
        DstIn = 1000148006,
        SrcOut = 1000148007,
        DstOut = 1000148008,
        SrcAtop = 1000148009,
        DstAtop = 1000148010,
        Xor = 1000148011,
        Multiply = 1000148012,
        Screen = 1000148013,
        Overlay = 1000148014,
        Darken = 1000148015,
        Lighten = 1000148016,
        Colordodge = 1000148017,
        Colorburn = 1000148018,
        Hardlight = 1000148019,
        Softlight = 1000148020,
        Difference = 1000148021,
        Exclusion = 1000148022,
        Invert = 1000148023,
        InvertRgb = 1000148024,
        Lineardodge = 1000148025,
        Linearburn = 1000148026,
        Vividlight = 1000148027,
        Linearlight = 1000148028,
        Pinlight = 1000148029,
        Hardmix = 1000148030,
        HslHue = 1000148031,
        HslSaturation = 1000148032,
        HslColor = 1000148033,
        HslLuminosity = 1000148034,
        Plus = 1000148035,
        PlusClamped = 1000148036,
        PlusClampedAlpha = 1000148037,
        PlusDarker = 1000148038,
        Minus = 1000148039,
        MinusClamped = 1000148040,
        Contrast = 1000148041,
        InvertOvg = 1000148042,
        Red = 1000148043,
        Green = 1000148044,
        Blue = 1000148045,
    }
    #endregion

    #region BufferCreateFlags
    /// <summary>
    /// Represents the <see cref="VkBufferCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum BufferCreateFlags : uint
    {
        /// <summary>
        /// None is an ordinary buffer. The sparse flags separate memory binding from creation, and
        /// SparseResidency (0x2) or SparseAliased (0x4) each also require SparseBinding (0x1), so a
        /// valid sparse-resident mask is at least 0x3.
        /// </summary>
        None = 0x0,
        SparseBinding = 0x1,
        SparseResidency = 0x2,
        SparseAliased = 0x4,
        Protected = 0x8,
        DeviceAddressCaptureReplay = 0x10,
        DescriptorBufferCaptureReplay = 0x20,
    }
    #endregion

    #region ColorComponentFlags
    /// <summary>
    /// Represents the <see cref="VkColorComponentFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ColorComponentFlags : uint
    {
        /// <summary>
        /// A write mask for each colour attachment. All four channels are R | G | B | A = 0xF. A
        /// mask of 0 leaves the attachment unwritten even when blending is on, so a
        /// zero-initialised blend attachment state draws nothing visible.
        /// </summary>
        None = 0x0,
        R = 0x1,
        G = 0x2,
        B = 0x4,
        A = 0x8,
    }
    #endregion

    #region ColorSpaceKHR
    /// <summary>
    /// Represents the <see cref="VkColorSpaceKHR"/> enum.
    /// </summary>
    public enum ColorSpaceKHR : int
    {
        /// <summary>
        /// A surface format pairs one Format with one of these values, and a swapchain must use a
        /// pair the surface reported. SrgbNonlinear (0) is the only value in the core range.
        /// ColorspaceSrgbNonlinear repeats 0 and DciP3Linear repeats the 1000104003 of
        /// DisplayP3Linear.
        /// </summary>
        SrgbNonlinear = 0,
        DisplayP3Nonlinear = 1000104001,
        ExtendedSrgbLinear = 1000104002,
        DisplayP3Linear = 1000104003,
        DciP3Nonlinear = 1000104004,
        Bt709Linear = 1000104005,
        Bt709Nonlinear = 1000104006,
        Bt2020Linear = 1000104007,
        Hdr10St2084 = 1000104008,
        Dolbyvision = 1000104009,
        Hdr10Hlg = 1000104010,
        AdobergbLinear = 1000104011,
        AdobergbNonlinear = 1000104012,
        PassThrough = 1000104013,
        ExtendedSrgbNonlinear = 1000104014,
        DisplayNative = 1000213000,
        ColorspaceSrgbNonlinear = 0,
        DciP3Linear = 1000104003,
    }
    #endregion

    #region CompareOp
    /// <summary>
    /// Represents the <see cref="VkCompareOp"/> enum.
    /// </summary>
    public enum CompareOp : int
    {
        /// <summary>
        /// The incoming value, the fragment's depth or the stencil reference, is the left operand,
        /// and the stored value is the right. With Less (1), a fragment at depth 0.3 passes over a
        /// stored 0.5. A setup that clears depth to 0 and gives nearer fragments larger depths uses
        /// Greater (4). Never (0) always fails and Always (7) always passes.
        /// </summary>
        Never = 0,
        Less = 1,
        Equal = 2,
        LessOrEqual = 3,
        Greater = 4,
        NotEqual = 5,
        GreaterOrEqual = 6,
        Always = 7,
    }
    #endregion

    #region CompositeAlphaFlagsKHR
    /// <summary>
    /// Represents the <see cref="VkCompositeAlphaFlagBitsKHR"/> flags.
    /// </summary>
    [Flags]
    public enum CompositeAlphaFlagsKHR : uint
    {
        /// <summary>
        /// Surface capabilities list the supported modes as a mask, and the swapchain picks exactly
        /// one bit from it. Opaque (0x1) ignores the image's alpha when compositing. The multiplied
        /// modes read alpha either already applied to colour or to be applied by the compositor.
        /// </summary>
        None = 0x0,
        Opaque = 0x1,
        PreMultiplied = 0x2,
        PostMultiplied = 0x4,
        Inherit = 0x8,
    }
    #endregion

    #region DebugUtilsMessengerCallbackDataFlagsEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessengerCallbackDataFlagsEXT"/> flags.
    /// </summary>
    [Flags]
    public enum DebugUtilsMessengerCallbackDataFlagsEXT : uint
    {
        /// <summary>
        /// Only None exists, so the flags field is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region DebugUtilsMessengerCreateFlagsEXT
    /// <summary>
    /// Represents the <see cref="VkDebugUtilsMessengerCreateFlagsEXT"/> flags.
    /// </summary>
    [Flags]
    public enum DebugUtilsMessengerCreateFlagsEXT : uint
    {
        /// <summary>
        /// Only None exists, so the flags field of the create info is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region DescriptorPoolCreateFlags
    /// <summary>
    /// Represents the <see cref="VkDescriptorPoolCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum DescriptorPoolCreateFlags : uint
    {
        /// <summary>
        /// Without FreeDescriptorSet (0x1), sets allocated from the pool can't be freed one by one,
        /// only all at once by resetting or destroying the pool. UpdateAfterBind (0x2) is needed
        /// for layouts created with UpdateAfterBindPool.
        /// </summary>
        None = 0x0,
        FreeDescriptorSet = 0x1,
        UpdateAfterBind = 0x2,
        HostOnly = 0x4,
    }
    #endregion

    #region DescriptorSetLayoutCreateFlags
    /// <summary>
    /// Represents the <see cref="VkDescriptorSetLayoutCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum DescriptorSetLayoutCreateFlags : uint
    {
        /// <summary>
        /// Declared out of order: PushDescriptor (0x1) follows UpdateAfterBindPool (0x2). A
        /// push-descriptor layout's bindings are written while recording commands, with no set
        /// allocated from a pool.
        /// </summary>
        None = 0x0,
        UpdateAfterBindPool = 0x2,
        PushDescriptor = 0x1,
        DescriptorBuffer = 0x10,
        EmbeddedImmutableSamplers = 0x20,
        HostOnlyPool = 0x4,
    }
    #endregion

    #region DeviceCreateFlags
    /// <summary>
    /// Represents the <see cref="VkDeviceCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum DeviceCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the device create info's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region FormatFeatureFlags
    /// <summary>
    /// Represents the <see cref="VkFormatFeatureFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum FormatFeatureFlags : uint
    {
        /// <summary>
        /// Format queries report these separately for linear and optimal tiling, and the check must
        /// use the tiling the image will have. A sampled colour render target with linear filtering
        /// needs SampledImage | ColorAttachment | SampledImageFilterLinear = 0x1 | 0x80 | 0x1000 =
        /// 0x1081, and all three bits must be present.
        /// </summary>
        None = 0x0,
        SampledImage = 0x1,
        StorageImage = 0x2,
        StorageImageAtomic = 0x4,
        UniformTexelBuffer = 0x8,
        StorageTexelBuffer = 0x10,
        StorageTexelBufferAtomic = 0x20,
        VertexBuffer = 0x40,
        ColorAttachment = 0x80,
        ColorAttachmentBlend = 0x100,
        /// <summary>
        /// DepthStencilAttachment (0x200) is the bit to check when choosing a depth format. A
        /// search over candidates such as D32Sfloat and D24UnormS8Uint keeps the first whose
        /// optimal-tiling features include it.
        /// </summary>
        DepthStencilAttachment = 0x200,
        BlitSrc = 0x400,
        BlitDst = 0x800,
        SampledImageFilterLinear = 0x1000,
        TransferSrc = 0x4000,
        TransferDst = 0x8000,
        MidpointChromaSamples = 0x20000,
        SampledImageYcbcrConversionLinearFilter = 0x40000,
        SampledImageYcbcrConversionSeparateReconstructionFilter = 0x80000,
        SampledImageYcbcrConversionChromaReconstructionExplicit = 0x100000,
        SampledImageYcbcrConversionChromaReconstructionExplicitForceable = 0x200000,
        Disjoint = 0x400000,
        CositedChromaSamples = 0x800000,
        SampledImageFilterMinmax = 0x10000,
        VideoDecodeOutput = 0x2000000,
        VideoDecodeDpb = 0x4000000,
        AccelerationStructureVertexBuffer = 0x20000000,
        SampledImageFilterCubic = 0x2000,
        FragmentDensityMap = 0x1000000,
        FragmentShadingRateAttachment = 0x40000000,
        VideoEncodeInput = 0x8000000,
        VideoEncodeDpb = 0x10000000,
    }
    #endregion

    #region FramebufferCreateFlags
    /// <summary>
    /// Represents the <see cref="VkFramebufferCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum FramebufferCreateFlags : uint
    {
        /// <summary>
        /// Imageless (0x1) supplies the attachment views at render pass begin, so the framebuffer
        /// is created with attachment image descriptions instead of views.
        /// </summary>
        None = 0x0,
        Imageless = 0x1,
    }
    #endregion

    #region ImageViewCreateFlags
    /// <summary>
    /// Represents the <see cref="VkImageViewCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum ImageViewCreateFlags : uint
    {
        /// <summary>
        /// Declared out of order: DescriptorBufferCaptureReplay (0x4) comes before
        /// FragmentDensityMapDeferred (0x2).
        /// </summary>
        None = 0x0,
        FragmentDensityMapDynamic = 0x1,
        DescriptorBufferCaptureReplay = 0x4,
        FragmentDensityMapDeferred = 0x2,
    }
    #endregion

    #region InstanceCreateFlags
    /// <summary>
    /// Represents the <see cref="VkInstanceCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum InstanceCreateFlags : uint
    {
        /// <summary>
        /// EnumeratePortability (0x1) lets enumeration include devices that implement only a
        /// portability subset. The matching instance extension has to be enabled in the same create
        /// info.
        /// </summary>
        None = 0x0,
        EnumeratePortability = 0x1,
    }
    #endregion

    #region PhysicalDeviceType
    /// <summary>
    /// Represents the <see cref="VkPhysicalDeviceType"/> enum.
    /// </summary>
    public enum PhysicalDeviceType : int
    {
        /// <summary>
        /// Device selection can rank these, with DiscreteGpu (2) before IntegratedGpu (1). The
        /// numbers do not express preference, since Cpu (4) has the highest value, so ranking needs
        /// an explicit order.
        /// </summary>
        Other = 0,
        IntegratedGpu = 1,
        DiscreteGpu = 2,
        VirtualGpu = 3,
        Cpu = 4,
    }
    #endregion

    #region PipelineCacheCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineCacheCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineCacheCreateFlags : uint
    {
        /// <summary>
        /// ExternallySynchronized (0x1) tells the implementation the cache will not be used from
        /// several threads at once; the application then has to guarantee that itself.
        /// </summary>
        None = 0x0,
        ExternallySynchronized = 0x1,
    }
    #endregion

    #region PipelineDepthStencilStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineDepthStencilStateCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineDepthStencilStateCreateFlags : uint
    {
        /// <summary>
        /// The two bits make depth and stencil attachment reads within a subpass ordered in
        /// rasterization order. They need device support.
        /// </summary>
        None = 0x0,
        RasterizationOrderAttachmentDepthAccess = 0x1,
        RasterizationOrderAttachmentStencilAccess = 0x2,
    }
    #endregion

    #region PipelineInputAssemblyStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineInputAssemblyStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineInputAssemblyStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so this flags field is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region PipelineLayoutCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineLayoutCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineLayoutCreateFlags : uint
    {
        /// <summary>
        /// IndependentSets is 0x2 with no 0x1 member. It lets a pipeline library be built while
        /// some set layouts are left out.
        /// </summary>
        None = 0x0,
        IndependentSets = 0x2,
    }
    #endregion

    #region PipelineRasterizationStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineRasterizationStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineRasterizationStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so this flags field is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region PipelineShaderStageCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineShaderStageCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineShaderStageCreateFlags : uint
    {
        /// <summary>
        /// AllowVaryingSubgroupSize (0x1) and RequireFullSubgroups (0x2) are independent.
        /// RequireFullSubgroups applies only to compute-style stages.
        /// </summary>
        None = 0x0,
        AllowVaryingSubgroupSize = 0x1,
        RequireFullSubgroups = 0x2,
    }
    #endregion

    #region PipelineTessellationStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineTessellationStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineTessellationStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so this flags field is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region RenderPassCreateFlags
    /// <summary>
    /// Represents the <see cref="VkRenderPassCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum RenderPassCreateFlags : uint
    {
        /// <summary>
        /// Transform (0x2) is the only non-zero bit; 0x1 is not declared.
        /// </summary>
        None = 0x0,
        Transform = 0x2,
    }
    #endregion

    #region SamplerCreateFlags
    /// <summary>
    /// Represents the <see cref="VkSamplerCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum SamplerCreateFlags : uint
    {
        /// <summary>
        /// Declared out of order: DescriptorBufferCaptureReplay (0x8) comes before
        /// NonSeamlessCubeMap (0x4).
        /// </summary>
        None = 0x0,
        Subsampled = 0x1,
        SubsampledCoarseReconstruction = 0x2,
        DescriptorBufferCaptureReplay = 0x8,
        NonSeamlessCubeMap = 0x4,
        ImageProcessing = 0x10,
    }
    #endregion

    #region SemaphoreCreateFlags
    /// <summary>
    /// Represents the <see cref="VkSemaphoreCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum SemaphoreCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the semaphore create info's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region ShaderModuleCreateFlags
    /// <summary>
    /// Represents the <see cref="VkShaderModuleCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum ShaderModuleCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the shader module create info's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region SharingMode
    /// <summary>
    /// Represents the <see cref="VkSharingMode"/> enum.
    /// </summary>
    public enum SharingMode : int
    {
        /// <summary>
        /// With Exclusive (0), one queue family owns a resource at a time, and moving it between
        /// families needs a release and acquire barrier pair. Concurrent (1) avoids that transfer,
        /// but the create info must then list at least two distinct families.
        /// </summary>
        Exclusive = 0,
        Concurrent = 1,
    }
    #endregion

    #region SwapchainCreateFlagsKHR
    /// <summary>
    /// Represents the <see cref="VkSwapchainCreateFlagBitsKHR"/> flags.
    /// </summary>
    [Flags]
    public enum SwapchainCreateFlagsKHR : uint
    {
        /// <summary>
        /// These bits change how swapchain images are created. MutableFormat (0x4) allows views in
        /// other listed formats, and DeferredMemoryAllocation (0x8) leaves image memory unbound
        /// until an image is first acquired.
        /// </summary>
        None = 0x0,
        SplitInstanceBindRegions = 0x1,
        Protected = 0x2,
        MutableFormat = 0x4,
        DeferredMemoryAllocation = 0x8,
    }
    #endregion

    #region VertexInputRate
    /// <summary>
    /// Represents the <see cref="VkVertexInputRate"/> enum.
    /// </summary>
    public enum VertexInputRate : int
    {
        /// <summary>
        /// Vertex (0) advances the binding by one stride per vertex, and Instance (1) once per
        /// instance. With a stride of 16, instance 3 reads from byte offset 48 of that binding.
        /// </summary>
        Vertex = 0,
        Instance = 1,
    }
    #endregion

    #region Win32SurfaceCreateFlagsKHR
    /// <summary>
    /// Represents the <see cref="VkWin32SurfaceCreateFlagsKHR"/> flags.
    /// </summary>
    [Flags]
    public enum Win32SurfaceCreateFlagsKHR : uint
    {
        /// <summary>
        /// Only None exists, so the flags value is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region AttachmentDescriptionFlags
    /// <summary>
    /// Represents the <see cref="VkAttachmentDescriptionFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum AttachmentDescriptionFlags : uint
    {
        /// <summary>
        /// MayAlias (0x1) marks an attachment whose memory may overlap another attachment in the
        /// same render pass.
        /// </summary>
        None = 0x0,
        MayAlias = 0x1,
    }
    #endregion

    #region AttachmentLoadOp
    /// <summary>
    /// Represents the <see cref="VkAttachmentLoadOp"/> enum.
    /// </summary>
    public enum AttachmentLoadOp : int
    {
        /// <summary>
        /// Load (0) keeps earlier contents, Clear (1) fills the attachment with the clear value
        /// given at render pass begin, and DontCare (2) leaves the contents undefined. With Clear,
        /// the clear value array passed at begin must have an entry at that attachment's index.
        /// None (1000400000) leaves the contents untouched and does not access them.
        /// </summary>
        Load = 0,
        Clear = 1,
        DontCare = 2,
        None = 1000400000,
    }
    #endregion

    #region AttachmentStoreOp
    /// <summary>
    /// Represents the <see cref="VkAttachmentStoreOp"/> enum.
    /// </summary>
    public enum AttachmentStoreOp : int
    {
        /// <summary>
        /// Store (0) writes results back so later passes or presentation see them. DontCare (1)
        /// allows them to be discarded, which suits a depth buffer nothing reads afterwards. None
        /// leaves memory untouched.
        /// </summary>
        Store = 0,
        DontCare = 1,
        None = 1000301000,
    }
    #endregion

    #region ComponentSwizzle
    /// <summary>
    /// Represents the <see cref="VkComponentSwizzle"/> enum.
    /// </summary>
    public enum ComponentSwizzle : int
    {
        /// <summary>
        /// Identity (0) keeps each channel in place, Zero (1) and One (2) put constants in, and R
        /// to A pick a source channel. Mapping all four to R shows a one-channel image as grey, and
        /// mapping A to One makes an image without alpha opaque.
        /// </summary>
        Identity = 0,
        Zero = 1,
        One = 2,
        R = 3,
        G = 4,
        B = 5,
        A = 6,
    }
    #endregion

    #region DeviceFaultAddressTypeEXT
    /// <summary>
    /// Represents the <see cref="VkDeviceFaultAddressTypeEXT"/> enum.
    /// </summary>
    public enum DeviceFaultAddressTypeEXT : int
    {
        /// <summary>
        /// None (0) marks an entry with no address information. The Invalid values give which kind
        /// of access failed. The InstructionPointer values describe the address of the faulting
        /// instruction rather than the data.
        /// </summary>
        None = 0,
        ReadInvalid = 1,
        WriteInvalid = 2,
        ExecuteInvalid = 3,
        InstructionPointerUnknown = 4,
        InstructionPointerInvalid = 5,
        InstructionPointerFault = 6,
    }
    #endregion

    #region DeviceQueueCreateFlags
    /// <summary>
    /// Represents the <see cref="VkDeviceQueueCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum DeviceQueueCreateFlags : uint
    {
        /// <summary>
        /// Protected (0x1) requests queues that can run protected submissions, and it needs the
        /// protected memory feature enabled on the device.
        /// </summary>
        None = 0x0,
        Protected = 0x1,
    }
    #endregion

    #region LogicOp
    /// <summary>
    /// Represents the <see cref="VkLogicOp"/> enum.
    /// </summary>
    public enum LogicOp : int
    {
        /// <summary>
        /// The 16 values 0 to 15 cover every two-input bitwise function of source s and destination
        /// d. With Xor (6), s = 0b1100 and d = 0b1010 give 0b0110, and Copy (3) writes s unchanged.
        /// When enabled, a logic op replaces blending for integer and normalised attachments.
        /// </summary>
        Clear = 0,
        And = 1,
        AndReverse = 2,
        Copy = 3,
        AndInverted = 4,
        NoOp = 5,
        Xor = 6,
        Or = 7,
        Nor = 8,
        Equivalent = 9,
        Invert = 10,
        OrReverse = 11,
        CopyInverted = 12,
        OrInverted = 13,
        Nand = 14,
        Set = 15,
    }
    #endregion

    #region MemoryHeapFlags
    /// <summary>
    /// Represents the <see cref="VkMemoryHeapFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum MemoryHeapFlags : uint
    {
        /// <summary>
        /// A heap with DeviceLocal (0x1) backs the memory types that report the DeviceLocal memory
        /// property. MultiInstance (0x2) only matters when the device is made of several physical
        /// devices.
        /// </summary>
        None = 0x0,
        DeviceLocal = 0x1,
        MultiInstance = 0x2,
    }
    #endregion

    #region PipelineColorBlendStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineColorBlendStateCreateFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineColorBlendStateCreateFlags : uint
    {
        /// <summary>
        /// RasterizationOrderAttachmentAccess (0x1) makes colour attachment reads within a subpass
        /// ordered in rasterization order; it needs device support.
        /// </summary>
        None = 0x0,
        RasterizationOrderAttachmentAccess = 0x1,
    }
    #endregion

    #region PipelineDynamicStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineDynamicStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineDynamicStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so this flags field is always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region PipelineMultisampleStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineMultisampleStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineMultisampleStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the multisample state's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region PipelineVertexInputStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineVertexInputStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineVertexInputStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the vertex input state's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region PipelineViewportStateCreateFlags
    /// <summary>
    /// Represents the <see cref="VkPipelineViewportStateCreateFlags"/> flags.
    /// </summary>
    [Flags]
    public enum PipelineViewportStateCreateFlags : uint
    {
        /// <summary>
        /// Only None exists, so the viewport state's flags are always 0.
        /// </summary>
        None = 0x0,
    }
    #endregion

    #region QueryControlFlags
    /// <summary>
    /// Represents the <see cref="VkQueryControlFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum QueryControlFlags : uint
    {
        /// <summary>
        /// Precise (0x1) asks an occlusion query for an exact count of passing samples. Without it,
        /// the result only needs to be correctly zero or non-zero.
        /// </summary>
        None = 0x0,
        Precise = 0x1,
    }
    #endregion

    #region QueryPipelineStatisticFlags
    /// <summary>
    /// Represents the <see cref="VkQueryPipelineStatisticFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum QueryPipelineStatisticFlags : uint
    {
        /// <summary>
        /// Each set bit adds one counter to a statistics query's result, written in order of rising
        /// bit value. VertexShaderInvocations | FragmentShaderInvocations = 0x4 | 0x80 = 0x84 gives
        /// two values per query, the vertex count and then the fragment count.
        /// </summary>
        None = 0x0,
        InputAssemblyVertices = 0x1,
        InputAssemblyPrimitives = 0x2,
        VertexShaderInvocations = 0x4,
        GeometryShaderInvocations = 0x8,
        GeometryShaderPrimitives = 0x10,
        ClippingInvocations = 0x20,
        ClippingPrimitives = 0x40,
        FragmentShaderInvocations = 0x80,
        TessellationControlShaderPatches = 0x100,
        TessellationEvaluationShaderInvocations = 0x200,
        ComputeShaderInvocations = 0x400,
        TaskShaderInvocations = 0x800,
        MeshShaderInvocations = 0x1000,
        ClusterCullingShaderInvocations = 0x2000,
    }
    #endregion

    #region StencilOp
    /// <summary>
    /// Represents the <see cref="VkStencilOp"/> enum.
    /// </summary>
    public enum StencilOp : int
    {
        /// <summary>
        /// The Clamp variants stop at 0 and at the top of the stencil range, while the Wrap
        /// variants roll over. With an 8-bit stencil, IncrementAndWrap on 255 gives 0 and
        /// IncrementAndClamp keeps 255. Keep (0) leaves the stored value, so a zero-initialised
        /// stencil op state writes nothing.
        /// </summary>
        Keep = 0,
        Zero = 1,
        Replace = 2,
        IncrementAndClamp = 3,
        DecrementAndClamp = 4,
        Invert = 5,
        IncrementAndWrap = 6,
        DecrementAndWrap = 7,
    }
    #endregion

    #region SubpassDescriptionFlags
    /// <summary>
    /// Represents the <see cref="VkSubpassDescriptionFlagBits"/> flags.
    /// </summary>
    [Flags]
    public enum SubpassDescriptionFlags : uint
    {
        /// <summary>
        /// Per-subpass bits. The RasterizationOrder bits ask for attachment reads within the
        /// subpass to be ordered in rasterization order, and they need device support.
        /// </summary>
        None = 0x0,
        PerViewAttributes = 0x1,
        PerViewPositionXOnly = 0x2,
        FragmentRegion = 0x4,
        ShaderResolve = 0x8,
        RasterizationOrderAttachmentColorAccess = 0x10,
        RasterizationOrderAttachmentDepthAccess = 0x20,
        RasterizationOrderAttachmentStencilAccess = 0x40,
        EnableLegacyDithering = 0x80,
    }
    #endregion

    #region Flags extensions
    /// <summary>
    /// HasFlags requires every bit of flags to be set in value, not just one. For
    /// MemoryPropertyFlags, 0x3 (DeviceLocal | HostVisible) tested against HostVisible |
    /// HostCoherent = 0x6 gives 0x3 &amp; 0x6 = 0x2, not 0x6, so the result is false. Passing None
    /// as flags always returns true, since (value &amp; 0) == 0. The test is plain bitwise
    /// arithmetic, with overloads only for SampleCountFlags and MemoryPropertyFlags.
    /// </summary>
    public static class VkFlagsExtensions
    {
        /// <summary>
        /// True when all bits of <paramref name="flags"/> are set in <paramref name="value"/>.
        /// </summary>
        public static bool HasFlags(this SampleCountFlags value, SampleCountFlags flags) => (value & flags) == flags;

        /// <summary>
        /// True when all bits of <paramref name="flags"/> are set in <paramref name="value"/>.
        /// </summary>
        public static bool HasFlags(this MemoryPropertyFlags value, MemoryPropertyFlags flags) => (value & flags) == flags;

    }
    #endregion

}
