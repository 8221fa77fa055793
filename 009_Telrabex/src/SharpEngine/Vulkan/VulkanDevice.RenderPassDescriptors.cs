/*
 * Builds Vulkan device objects: render passes for multisampled drawing and for post-processing,
 * descriptor pools, descriptor set layouts and sets, a lazily created pipeline cache, and pipeline
 * layouts with optional push-constant ranges. Most creators fill native create-info structs on the
 * stack, pass their addresses to the matching Vk call on the device handle, route the result
 * through the Log helper under logCategory, and attach a debug name when one is given. Descriptor
 * work has an order: a layout and a pool come first, CreateDescriptorSets then allocates sets from
 * both, and UpdateDescriptorSets points binding 0 of each set at one buffer.
 */
using System;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;
using AccessFlags = Telrabex.Vulkan.AccessFlags;
using Format = Telrabex.Vulkan.Format;

namespace Telrabex.SharpEngine.Vulkan;

public unsafe partial class VulkanDevice : ComponentBase, IDisposable
{
#region CreateRenderPass

    /// <summary>
    /// Builds a one-subpass render pass that draws into a multisampled color and depth target and
    /// resolves the color into a single-sample image left in finalImageLayout. All structs whose
    /// addresses go into renderPassCreateInfo are locals or stackalloc memory, so they stay valid
    /// until Vk.CreateRenderPass returns. The caller owns the returned handle.
    /// </summary>
    public RenderPass CreateMultiSampledRenderPass(Format format, SampleCountFlags sampleCount, Format depthStencilFormat, bool hasStencilBuffer,
                                                   ImageLayout finalImageLayout, bool hasPresentToSurface = false, string? name = null)
    {
        // With one sample there is nothing to resolve, so the three-attachment layout below is
        // skipped and the standard pass is returned instead.
        if (sampleCount == SampleCountFlags.SampleCount1)
        {
            // Use CreateStandardRenderPass
            return CreateStandardRenderPass(format, depthStencilFormat, hasStencilBuffer, finalImageLayout, true, hasPresentToSurface, name);
        }

        // 0. We need to create another render pass with 3 attachments
        var renderPassAttachments = stackalloc AttachmentDescription[3];
        // Attachment 0 is the multisampled color target. It is cleared on load and its samples are
        // discarded on store, because only the resolved copy in attachment 2 is kept after the
        // pass.
        renderPassAttachments[0] = new AttachmentDescription
        {
            Format = format,
            Samples = sampleCount, // DIFFERENT than ColorPass render pass
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.DontCare,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = ImageLayout.ColorAttachmentOptimal,
        };

        // Attachment 1 is depth, with stencil when requested. Depth is cleared, and stencil is
        // cleared only when hasStencilBuffer is true. Neither is stored, so depth values cannot be
        // read after the pass ends. The final layout must match the layout used by
        // depthStencilReference below.
        renderPassAttachments[1] = new AttachmentDescription
        {
            Format = depthStencilFormat,
            Samples = sampleCount, // DIFFERENT than ColorPass render pass
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.DontCare,
            StencilLoadOp = hasStencilBuffer ? AttachmentLoadOp.Clear : AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = hasStencilBuffer ? ImageLayout.DepthStencilAttachmentOptimal : ImageLayout.DepthAttachmentOptimal,
        };

        // Attachment 2 is the single-sample resolve target. Its load op is DontCare because the
        // resolve at the end of the subpass overwrites every pixel. Store keeps the result, and
        // the image ends in whatever layout the caller asked for.
        renderPassAttachments[2] = new AttachmentDescription
        {
            Format = format,
            Samples = SampleCountFlags.SampleCount1,
            LoadOp = AttachmentLoadOp.DontCare,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = finalImageLayout // for shadow image this is ImageLayout.ShaderReadOnlyOptimal
        };



        // 1. Color attachment reference (multisample color buffer)
        var colorAttachmentReference = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };


        // 2. Depth-Stencil attachment reference
        var depthStencilReference = new AttachmentReference
        {
            Attachment = 1, // index of the depth-stencil attachment description in renderPassAttachments
            Layout = hasStencilBuffer ? ImageLayout.DepthStencilAttachmentOptimal : ImageLayout.DepthAttachmentOptimal
        };

        // 3. Resolve full-sample color attachment reference
        var resolveAttachmentReference = new AttachmentReference
        {
            Attachment = 2,
            Layout = ImageLayout.ColorAttachmentOptimal
        };

        // 4. Subpass 0
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorAttachmentReference,
            PDepthStencilAttachment = &depthStencilReference,
            PResolveAttachments = &resolveAttachmentReference,
        };


        // 5. Subpass dependencies - these are used to transition image to correct layout
        //    - first do transition from previous use to the current render pass
        //    - and also do transition at the end of RenderPass from layout specified in the RenderPass to layout specified by the finalImageLayout
        //      (this is needed because rendered result can be used in another RenderPass or can be presented to surface)

        var dependencies = stackalloc SubpassDependency[2];
        
        // ByRegion limits each dependency to matching framebuffer regions rather than the whole
        // image. Both dependencies below share this flag.
        DependencyFlags dependencyFlags = DependencyFlags.ByRegion;
        // The color and depth/stencil access that subpass 0 performs. It is the destination of the
        // incoming dependency and the source of the outgoing one, so the same writes are waited on
        // at both ends.
        AccessFlags dependency1DestinationAccessMask = AccessFlags.ColorAttachmentWrite | AccessFlags.DepthStencilAttachmentRead | AccessFlags.DepthStencilAttachmentWrite;
        // Default consumers after the pass: fragment-shader sampling of the resolved image, or a
        // transfer read such as a copy. The value is used as the destination access mask of the
        // outgoing dependency.
        AccessFlags dependency2SourceAccessMask = AccessFlags.ShaderRead | AccessFlags.TransferRead;
        PipelineStageFlags dependency2DestinationStageMask = PipelineStageFlags.FragmentShader | PipelineStageFlags.Transfer;
        
        
        // If presented to the surface, image layout must be set to PipelineStageFlags.PresentSrc, otherwise image will not be shown and there is the following validation error message
        // VUID-vkAcquireNextImageKHR-semaphore-01779(ERROR / SPEC): msgNum: - 1898008229 - Validation Error: [VUID-vkAcquireNextImageKHR-semaphore-01779] Object 0: handle = 0x25ab5b7b340, type = VK_OBJECT_TYPE_DEVICE; | MessageID = 0x8f3aec9b | vkAcquireNextImageKHR: Semaphore must not be currently signaled or in a wait state. The Vulkan spec states: semaphore must not have any uncompleted signal or wait operations pending (https://vulkan.lunarg.com/doc/view/1.3.246.1/windows/1.3-extensions/vkspec.html#VUID-vkAcquireNextImageKHR-semaphore-01779)
        
        if (finalImageLayout == ImageLayout.PresentSrc || hasPresentToSurface)
        {
            // A presented image is also touched by color-attachment output, so that access and its
            // stage are added to the outgoing dependency. Either the PresentSrc layout or the
            // explicit hasPresentToSurface flag turns this on.
            dependency2SourceAccessMask |= AccessFlags.ColorAttachmentWrite;
            dependency2DestinationStageMask |= PipelineStageFlags.ColorAttachmentOutput;
        }
        
        // Incoming dependency from outside the pass; uint.MaxValue is the Vulkan external-subpass
        // value. The source is BottomOfPipe with no access, so it only orders against earlier
        // work. It holds the early fragment tests and color output of subpass 0 until that work is
        // done.
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = uint.MaxValue,
            DstSubpass = 0,

            SrcStageMask = PipelineStageFlags.BottomOfPipe,
            DstStageMask = PipelineStageFlags.EarlyFragmentTests | PipelineStageFlags.ColorAttachmentOutput,

            SrcAccessMask = AccessFlags.None,
            DstAccessMask = dependency1DestinationAccessMask,
            DependencyFlags = dependencyFlags,
        };

        // Outgoing dependency: writes from late fragment tests and color output in subpass 0 must
        // finish before the later stages read the image. For example, with finalImageLayout =
        // ShaderReadOnlyOptimal the destination is FragmentShader|Transfer with
        // ShaderRead|TransferRead access.
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = uint.MaxValue,

            SrcStageMask = PipelineStageFlags.LateFragmentTests | PipelineStageFlags.ColorAttachmentOutput,
            DstStageMask = dependency2DestinationStageMask,

            SrcAccessMask = dependency1DestinationAccessMask,
            DstAccessMask = dependency2SourceAccessMask,
            DependencyFlags = dependencyFlags
        };

        // Three attachments, one subpass and two dependencies. The counts must match the sizes of
        // the stackalloc arrays above.
        var renderPassCreateInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 3,
            PAttachments = renderPassAttachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies
        };

        RenderPass renderPass;
        // The create result goes to the logging helper together with logCategory. The handle is
        // written into the local renderPass through its address.
        Log.LogInfoAndCheckResult(Vk.CreateRenderPass(device, &renderPassCreateInfo, null, &renderPass), logCategory, "Created two pass render pass");

        // Naming is optional and happens only after creation, because it needs the created handle.
        if (name != null)
            renderPass.SetName(this, name);

        return renderPass;
    }

    /// <summary>
    /// Builds a one-subpass, single-sample render pass for a full-screen pass that writes one color
    /// image. The caller passes in the layout the image already has and the layout it must end in.
    /// The subpass writes every pixel it needs, because the load op discards the previous contents.
    /// </summary>
    public RenderPass CreatePostProcessRenderPass(Format format, ImageLayout initialImageLayout, ImageLayout finalImageLayout, string? name = null)
    {
        var renderPassAttachments = stackalloc AttachmentDescription[2];
        // Only attachment 0 is described and used. The load op is DontCare, so prior contents are
        // undefined inside the pass, and the store op is Store so the result survives the pass.
        renderPassAttachments[0] = new AttachmentDescription
        {
            Format = format,
            Samples = SampleCountFlags.SampleCount1, // Last render pass does not need multisample operations
            
            LoadOp = AttachmentLoadOp.DontCare,
            StoreOp = AttachmentStoreOp.Store,

            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,

            InitialLayout = initialImageLayout, // Layout before the render pass - we render to the buffer that was transitioned to ColorAttachmentOptimal layout in MultiPassRenderPass
            FinalLayout = finalImageLayout, // the last render pass should transition image layout to final layout that can be presented to surface {ImageLayout.PresentSrc}
        };


        // 1. Color attachment reference
        var colorAttachmentReference = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal // We do transition from previous render pass, so use ColorAttachmentOptimal; if this is the first operation, there is another subpass dependency that defines transition from ImageLayout.Undefined
        };


        // 2. Subpass 0
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorAttachmentReference,
        };


        // 3. Subpass dependencies - these are used to transition image to correct layout
        var dependencies = stackalloc SubpassDependency[2]; // we need to perform transitions at the beginning and at the end of RenderPass

        // The color-output stage and write access used by subpass 0. They serve as the destination
        // of the incoming dependency and the source of the outgoing one.
        PipelineStageFlags dependencyStageFlag = PipelineStageFlags.ColorAttachmentOutput;
        AccessFlags dependencyAccessMask = AccessFlags.ColorAttachmentWrite;

        // Write-after-read ordering: color writes in this pass wait until earlier fragment-shader
        // reads of the image are finished.
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = uint.MaxValue, // the previous RenderPass (in this case it is the MultiPassRenderPass)
            DstSubpass = 0,

            SrcStageMask = PipelineStageFlags.FragmentShader, // we are reading from resolve attachment in the fragment shader
            DstStageMask = dependencyStageFlag,

            SrcAccessMask = AccessFlags.ShaderRead,
            DstAccessMask = dependencyAccessMask,

            DependencyFlags = DependencyFlags.ByRegion
        };

        // We need to make sure that rendering is finished before we present it on the surface
        AccessFlags dependency2DestinationFlags = AccessFlags.ShaderRead | AccessFlags.TransferRead;
        // By default the image is handed to fragment-shader or transfer reads. Unlike the
        // multisampled pass, only the PresentSrc layout, and no separate flag, adds
        // ColorAttachmentOutput to the destination stages. No extra access bit is added here.
        PipelineStageFlags dependency2StageMask = PipelineStageFlags.FragmentShader | PipelineStageFlags.Transfer;

        // If presented to the surface, image layout must be set to PipelineStageFlags.PresentSrc, otherwise image will not be shown
        if (finalImageLayout == ImageLayout.PresentSrc)
            dependency2StageMask |= PipelineStageFlags.ColorAttachmentOutput;

        // Outgoing dependency to the external subpass: color writes from subpass 0 must finish
        // before the destination stages chosen above.
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = uint.MaxValue,

            SrcStageMask = dependencyStageFlag,
            DstStageMask = dependency2StageMask,

            SrcAccessMask = dependencyAccessMask,
            DstAccessMask = dependency2DestinationFlags,

            DependencyFlags = DependencyFlags.ByRegion
        };

        // AttachmentCount is 1, so only renderPassAttachments[0] is read by Vulkan.
        var renderPassCreateInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = renderPassAttachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies
        };

        RenderPass renderPass;
        // The new handle is stored into the local renderPass through its address and then returned
        // to the caller, who owns it.
        Log.LogInfoAndCheckResult(Vk.CreateRenderPass(device, &renderPassCreateInfo, null, &renderPass), logCategory, "Created post process render pass");

        if (name != null)
            renderPass.SetName(this, name);

        return renderPass;
    }
#endregion

#region Create DescriptorPool and DescriptorSets

    /// <summary>
    /// Creates a pool for a single descriptor type. MaxSets equals the descriptor count. For
    /// example, descriptorsCount = 4 gives room for 4 descriptors and up to 4 sets, so at most one
    /// descriptor of this type per set when the pool is full.
    /// </summary>
    public DescriptorPool CreateDescriptorPool(DescriptorType descriptorType, int descriptorsCount, bool allowFreeDescriptorSet = false, string? name = null)
    {
        // Zero descriptors is rejected before any Vulkan call. Other values are cast straight to
        // uint.
        if (descriptorsCount == 0)
            throw new ArgumentOutOfRangeException(nameof(descriptorsCount));
        
        var descriptorPoolSize = new DescriptorPoolSize
        {
            Type = descriptorType,
            DescriptorCount = (uint)descriptorsCount
        };
        
        // One pool-size entry. Its address points at the local descriptorPoolSize, which is still
        // in scope during Vk.CreateDescriptorPool.
        var descriptorPoolCreateInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            PoolSizeCount = 1,
            PPoolSizes = &descriptorPoolSize,
            MaxSets = (uint)descriptorsCount,
        };
        
        // FreeDescriptorSet lets single sets be returned with vkFreeDescriptorSets. Without it,
        // sets are released only by resetting or destroying the pool.
        if (allowFreeDescriptorSet)
            descriptorPoolCreateInfo.Flags |= DescriptorPoolCreateFlags.FreeDescriptorSet;
        
        DescriptorPool descriptorPool;
        Log.LogAndCheckResult(Vk.CreateDescriptorPool(device, &descriptorPoolCreateInfo, null, &descriptorPool), logCategory, "Created descriptor pool");
        
        if (name != null)
            descriptorPool.SetName(this, name);

        return descriptorPool;
    }
    
    /// <summary>
    /// Creates a pool with one size entry per type, reading the matching count from
    /// descriptorsCount by index. That array must be at least as long as descriptorTypes.
    /// </summary>
    public DescriptorPool CreateDescriptorPool(DescriptorType[] descriptorTypes, int[] descriptorsCount, bool allowFreeDescriptorSet = false, string? name = null)
    {
        // One DescriptorPoolSize per type on the stack. An empty types array gives zero entries
        // and MaxSets 0.
        var descriptorPoolSizes = stackalloc DescriptorPoolSize[descriptorTypes.Length];
        var totalDescriptorsCount = 0;
        for (var i = 0; i < descriptorTypes.Length; i++)
        {
            descriptorPoolSizes[i] = new DescriptorPoolSize
            {
                Type = descriptorTypes[i],
                DescriptorCount = (uint)descriptorsCount[i]
            };

            // MaxSets is the sum of all counts. For example, types {UniformBuffer,
            // CombinedImageSampler} with counts {2, 4} give pool sizes 2 and 4 and MaxSets 6.
            totalDescriptorsCount += descriptorsCount[i];
        }

        // PoolSizeCount comes from the types array, so any extra entries in descriptorsCount are
        // ignored.
        var descriptorPoolCreateInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            PoolSizeCount = (uint)descriptorTypes.Length,
            PPoolSizes = descriptorPoolSizes,
            MaxSets = (uint)totalDescriptorsCount,
        };

        if (allowFreeDescriptorSet)
            descriptorPoolCreateInfo.Flags |= DescriptorPoolCreateFlags.FreeDescriptorSet;

        DescriptorPool descriptorPool;
        Log.LogAndCheckResult(Vk.CreateDescriptorPool(device, &descriptorPoolCreateInfo, null, &descriptorPool), logCategory, "Created descriptor pool");

        if (name != null)
            descriptorPool.SetName(this, name);

        return descriptorPool;
    }
    
    
    /// <summary>
    /// Creates a pool where every type gets the same descriptor count. Unlike the array-count
    /// overload, MaxSets is that per-type count and not a sum. For example, two types with
    /// descriptorsCountPerType = 3 give two pool sizes of 3 descriptors each and MaxSets 3, which
    /// fits three sets that each hold one descriptor of every type.
    /// </summary>
    public DescriptorPool CreateDescriptorPool(DescriptorType[] descriptorTypes, int descriptorsCountPerType, bool allowFreeDescriptorSet = false, string? name = null)
    {
        var descriptorPoolSizes = stackalloc DescriptorPoolSize[descriptorTypes.Length];
        for (var i = 0; i < descriptorTypes.Length; i++)
        {
            descriptorPoolSizes[i] = new DescriptorPoolSize
            {
                Type = descriptorTypes[i],
                DescriptorCount = (uint)descriptorsCountPerType
            };
        }

        // PoolSizeCount matches the number of entries filled in the loop above.
        var descriptorPoolCreateInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            PoolSizeCount = (uint)descriptorTypes.Length,
            PPoolSizes = descriptorPoolSizes,
            MaxSets = (uint)descriptorsCountPerType,
        };

        if (allowFreeDescriptorSet)
            descriptorPoolCreateInfo.Flags |= DescriptorPoolCreateFlags.FreeDescriptorSet;

        DescriptorPool descriptorPool;
        Log.LogAndCheckResult(Vk.CreateDescriptorPool(device, &descriptorPoolCreateInfo, null, &descriptorPool), logCategory, "Created multi descriptor pool");

        if (name != null)
            descriptorPool.SetName(this, name);

        return descriptorPool;
    }

    /// <summary>
    /// Shortcut that places the single descriptor at binding 0.
    /// </summary>
    public DescriptorSetLayout CreateDescriptorSetLayout(DescriptorType descriptorType, ShaderStageFlags stageFlags, string? name = null)
    {
        return CreateDescriptorSetLayout(descriptorType, stageFlags, 0, name);
    }

    /// <summary>
    /// Creates a layout with exactly one binding: one descriptor of descriptorType at the given
    /// binding number, visible to the given shader stages.
    /// </summary>
    public DescriptorSetLayout CreateDescriptorSetLayout(DescriptorType descriptorType, ShaderStageFlags stageFlags, int binding, string? name = null)
    {
        var bindings = new DescriptorSetLayoutBinding
        {
            Binding = (uint)binding,
            DescriptorType = descriptorType,
            DescriptorCount = 1,
            StageFlags = stageFlags
        };

        var createInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &bindings,
        };
        
        DescriptorSetLayout descriptorSetLayout;
        Log.LogAndCheckResult(Vk.CreateDescriptorSetLayout(device, &createInfo, null, &descriptorSetLayout), logCategory, "Created descriptor set layout");

        if (name != null)
            descriptorSetLayout.SetName(this, name);

        return descriptorSetLayout;
    }
    
    /// <summary>
    /// Creates a layout with one binding per type, each holding a single descriptor, all sharing
    /// the same stage flags.
    /// </summary>
    public DescriptorSetLayout CreateDescriptorSetLayout(DescriptorType[] descriptorTypes, ShaderStageFlags stageFlags, int startBinding = 0, string? name = null)
    {
        var count = descriptorTypes.Length;

        // A single type goes to the one-binding overload, which produces the same layout without
        // the stack array.
        if (count == 1)
            return CreateDescriptorSetLayout(descriptorTypes[0], stageFlags, startBinding, name);

        var bindings = stackalloc DescriptorSetLayoutBinding[count];
        for (var i = 0; i < count; i++)
        {
            // Bindings are numbered consecutively from startBinding. For example, three types with
            // startBinding 2 get bindings 2, 3 and 4 in array order. An empty array is passed on
            // with BindingCount 0.
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = (uint)(i + startBinding),
                DescriptorType = descriptorTypes[i], 
                DescriptorCount = 1, 
                StageFlags = stageFlags
            };
        }
        
        var createInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = (uint)count,
            PBindings = bindings,
        };
        
        DescriptorSetLayout descriptorSetLayout;
        Log.LogAndCheckResult(Vk.CreateDescriptorSetLayout(device, &createInfo, null, &descriptorSetLayout), logCategory, "Created descriptor set layout");

        if (name != null)
            descriptorSetLayout.SetName(this, name);

        return descriptorSetLayout;
    }

    /// <summary>
    /// Allocates count sets from the pool in a single vkAllocateDescriptorSets call, all with the
    /// same layout, and copies the handles into a managed array for the caller.
    /// </summary>
    public DescriptorSet[] CreateDescriptorSets(DescriptorSetLayout descriptorSetLayout, DescriptorPool descriptorPool, int count, string? name = null, int nameStartIndex = 0)
    {
        // A zero handle is treated as a missing object and raises ArgumentNullException before any
        // allocation.
        if (descriptorSetLayout.Handle == 0)
            throw new ArgumentNullException(nameof(descriptorSetLayout));
        
        if (descriptorPool.Handle == 0)
            throw new ArgumentNullException(nameof(descriptorPool));

        // The allocate call takes one layout per requested set, so the same layout is repeated
        // count times.
        var layouts = stackalloc DescriptorSetLayout[count];
        for (var i = 0; i < count; i++)
            layouts[i] = descriptorSetLayout;
        
        var allocateInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorSetCount = (uint)count,
            PSetLayouts = layouts,
            DescriptorPool = descriptorPool
        };

        var allocatedDescriptorSets = stackalloc DescriptorSet[count];
        // Allocation can fail if the pool lacks free sets or descriptors of the layout's types.
        // The result goes to the logging helper.
        Log.LogAndCheckResult(Vk.AllocateDescriptorSets(device, &allocateInfo, allocatedDescriptorSets), logCategory, "Created descriptor sets");

        var returnedDescriptorSets = new DescriptorSet[count];
        for (var i = 0; i < count; i++)
        {
            returnedDescriptorSets[i] = allocatedDescriptorSets[i];

            if (name != null)
            {
                // Debug names are name_index, with the index offset by nameStartIndex. For
                // example, name "Frame", nameStartIndex 2 and count 3 give "Frame_2", "Frame_3"
                // and "Frame_4".
                var specificIndex = i + nameStartIndex;
                returnedDescriptorSets[i].SetName(this, name + "_" + specificIndex);
            }
        }

        return returnedDescriptorSets;
    }

    /// <summary>
    /// Update created descriptor sets to buffers
    /// </summary>
    /// <param name="createdDescriptorSets">array of DescriptorSets that were created with CreateDescriptorSets method</param>
    /// <param name="buffers">array of GpuBuffers that will be attached to descriptor sets</param>
    /// <param name="descriptorType">descriptor type to use</param>
    /// <exception cref="ArgumentNullException">createdDescriptorSets or buffers are null</exception>
    /// <exception cref="ArgumentException">The buffers array does not contain the same amount of items as createdDescriptorSets</exception>
    public void UpdateDescriptorSets(DescriptorSet[] createdDescriptorSets, GpuBuffer[] buffers, DescriptorType descriptorType)
    {
        // Null checks and the length check run before any set is written, so a mismatch leaves
        // every set unchanged.
        if (createdDescriptorSets == null)
            throw new ArgumentNullException(nameof(createdDescriptorSets));

        if (buffers == null)
            throw new ArgumentNullException(nameof(buffers));

        if (buffers.Length != createdDescriptorSets.Length)
            throw new ArgumentException("The buffers array does not contain the same amount of items as createdDescriptorSets");

        var count = createdDescriptorSets.Length;
            
        for (var i = 0; i < count; i++)
        {
            // Offset 0 with Range ulong.MaxValue (the Vulkan whole-size value) binds the whole
            // buffer from its start.
            var descriptorBufferInfo = new DescriptorBufferInfo
            {
                Buffer = buffers[i].Buffer,
                Offset = 0,
                Range = ulong.MaxValue
            };

            // Only binding 0 of each set is written, with one descriptor. The set's layout must
            // have a binding 0 of descriptorType, as the one-binding CreateDescriptorSetLayout
            // overload produces by default.
            var writeDescriptorSet = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = createdDescriptorSets[i],
                DescriptorType = descriptorType,
                DescriptorCount = 1,
                DstBinding = 0,
                PBufferInfo = &descriptorBufferInfo
            };

            // One Vulkan update call per set. The descriptorBufferInfo whose address it receives
            // is a fresh loop local that is still alive during the call.
            Vk.UpdateDescriptorSets(device, 1, &writeDescriptorSet, 0, null);
        }
    }
#endregion

    /// <summary>
    /// Returns one pipeline cache per device, creating it on the first call and reusing the stored
    /// handle on every later call.
    /// </summary>
    public PipelineCache GetPipelineCache()
    {
        // A zero handle means no cache has been created yet. The create info has no initial data,
        // so the new cache starts empty.
        if (pipelineCache.Handle == 0)
        {
            var pipelineCacheCreateInfo = new PipelineCacheCreateInfo
            {
                SType = StructureType.PipelineCacheCreateInfo
            };

            PipelineCache createdPipelineCache;
            Log.LogAndCheckResult(Vk.CreatePipelineCache(device, &pipelineCacheCreateInfo, null, &createdPipelineCache), logCategory, "Created vkPipelineCache");

            // Stored in the field so later calls skip creation and return the same handle.
            pipelineCache = createdPipelineCache;
        }

        return pipelineCache;
    }

    /// <summary>
    /// Creates a pipeline layout from the given set layouts plus up to two push-constant ranges:
    /// one for the vertex stage at offset 0 and one for the fragment stage. A non-positive size
    /// leaves that stage without a range.
    /// </summary>
    public PipelineLayout CreatePipelineLayout(DescriptorSetLayout[] descriptorSetLayout, int vertexPushConstantsSize, int fragmentPushConstantsSize, int fragmentPushConstantsOffset = -1, string? name = null)
    {
        var count = descriptorSetLayout.Length;

        var setLayouts = stackalloc DescriptorSetLayout[count];
        for (var i = 0; i < count; i++)
            setLayouts[i] = descriptorSetLayout[i];

        PipelineLayoutCreateInfo createInfo;

        if (vertexPushConstantsSize > 0 || fragmentPushConstantsSize > 0)
        {
            // The number of ranges equals the number of positive sizes. For example, vertex 64 and
            // fragment 16 give 2 ranges, and vertex 0 and fragment 16 give 1.
            var pushConstantRangeCount = (vertexPushConstantsSize > 0 && fragmentPushConstantsSize > 0) ? 2 : 1;
            var pushConstantRanges = stackalloc PushConstantRange[pushConstantRangeCount];

            if (vertexPushConstantsSize > 0)
            {
                // first PushConstant will be used in vertex buffer
                pushConstantRanges[0] = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.Vertex,
                    Offset = 0,
                    Size = (uint)vertexPushConstantsSize
                };
            }

            if (fragmentPushConstantsSize > 0)
            {
                // With the default offset of -1, the fragment range starts right after the vertex
                // range. For example, vertex 64 and fragment 16 give a fragment range at offset 64
                // with size 16. With no vertex constants the offset becomes 0.
                if (fragmentPushConstantsOffset < 0)
                    fragmentPushConstantsOffset = vertexPushConstantsSize; // add offset after vertexPushConstantsSize

                // The fragment range goes in slot 1 when a vertex range fills slot 0, and in slot
                // 0 otherwise.
                var fragmentPushConstantRangeIndex = vertexPushConstantsSize > 0 ? 1 : 0;

                // second PushConstant will be used in fragment buffer
                pushConstantRanges[fragmentPushConstantRangeIndex] = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.Fragment,
                    Offset = (uint)fragmentPushConstantsOffset,
                    Size = (uint)fragmentPushConstantsSize
                };
            }


            // pushConstantRanges was stackalloc'd inside this if block, but stackalloc memory
            // lives until the method returns. The pointer is therefore still valid when
            // Vk.CreatePipelineLayout runs below.
            createInfo = new PipelineLayoutCreateInfo()
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = (uint)count,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = (uint)pushConstantRangeCount,
                PPushConstantRanges = pushConstantRanges,
                Flags = PipelineLayoutCreateFlags.None
            };
        }
        else
        {
            // Without push constants the range count and pointer are left at their zero defaults,
            // and only the descriptor set layouts are passed.
            createInfo = new PipelineLayoutCreateInfo()
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = (uint)count,
                PSetLayouts = setLayouts,
                Flags = PipelineLayoutCreateFlags.None
            };
        }

        PipelineLayout pipelineLayout;
        Log.LogAndCheckResult(Vk.CreatePipelineLayout(device, &createInfo, null, &pipelineLayout), logCategory, "Created pipeline layout");

        if (name != null)
            pipelineLayout.SetName(this, name);

        return pipelineLayout;
    }
}
