using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Vulkan;

public unsafe partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Creates in image views for the given images.
    /// </summary>
    /// <param name="images"></param>
    /// <param name="format"></param>
    /// <param name="imageViewsToFill"></param>
    /// <param name="aspectMask"></param>
    /// <param name="name"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public void CreateImageViews(Image[] images, Format format, ImageView[] imageViewsToFill, ImageAspectFlags aspectMask = ImageAspectFlags.Color, string? name = null)
    {
        if (imageViewsToFill == null)
            throw new ArgumentNullException(nameof(imageViewsToFill));

        if (imageViewsToFill.Length != images.Length)
            throw new ArgumentException("imageViewsToFill must have the same number of elements as images", nameof(imageViewsToFill));

        int imagesCount = images.Length;

        for (int i = 0; i < imagesCount; i++)
        {
            var createInfo = new ImageViewCreateInfo()
            {
                SType = StructureType.ImageViewCreateInfo,
                Image = images[i],
                ViewType = ImageViewType.ImageViewType2D,
                Format = format,
                Components = new ComponentMapping(ComponentSwizzle.Identity, ComponentSwizzle.Identity, ComponentSwizzle.Identity, ComponentSwizzle.Identity),
                SubresourceRange = new ImageSubresourceRange(aspectMask, 0, 1, 0, 1),
            };

            ImageView imageView;
            Log.LogAndCheckResult(Vk.CreateImageView(device, &createInfo, null, &imageView), logCategory, "VkCreateImageView");

            imageViewsToFill[i] = imageView;

            if (name != null)
                imageViewsToFill[i].SetName(this, name + " image view " + i); // This will only set name if validation is used
        }
    }

    /// <summary>
    /// Creates and returns frame buffers array
    /// </summary>
    /// <param name="swapChainImageViews"></param>
    /// <param name="depthStencilImageView"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="renderPass"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public Framebuffer[] CreateFrameBuffers(ImageView[] swapChainImageViews, ImageView depthStencilImageView, int width, int height, RenderPass renderPass, string? name = null)
    {
        var frameBuffers = new Framebuffer[swapChainImageViews.Length];

        CreateFrameBuffers(swapChainImageViews, depthStencilImageView, width, height, renderPass, frameBuffers, name);

        return frameBuffers;
    }

    /// <summary>
    /// Creates frame buffers and fills frameBuffers array
    /// </summary>
    /// <param name="swapChainImageViews"></param>
    /// <param name="depthStencilImageView"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="renderPass"></param>
    /// <param name="frameBuffers"></param>
    /// <param name="name"></param>
    public void CreateFrameBuffers(ImageView[] swapChainImageViews, ImageView depthStencilImageView, int width, int height, RenderPass renderPass, Framebuffer[] frameBuffers, string? name = null)
    {
        int swapChainImagesCount = swapChainImageViews.Length;

        if (frameBuffers == null)
            throw new ArgumentNullException(nameof(frameBuffers), "frameBuffers array is not set");

        if (frameBuffers.Length != swapChainImagesCount)
            throw new ArgumentException($"Length of frame buffers parameter is {frameBuffers.Length}, but is expected to be the same as lenght of swapChainImageViews: {swapChainImagesCount}");

        int attachmentsCount = depthStencilImageView.IsNotNull() ? 2 : 1; // one for color and one for depthStencil

        var attachmentsArray = stackalloc ImageView[attachmentsCount];

        if (depthStencilImageView.IsNotNull())
            attachmentsArray[1] = depthStencilImageView; // The second element (depth stencil view) is set only once here - the first element is set in a loop below

        for (int i = 0; i < swapChainImagesCount; i++)
        {
            attachmentsArray[0] = swapChainImageViews[i];

            var frameBufferInfo = new FramebufferCreateInfo()
            {
                SType = StructureType.FramebufferCreateInfo,
                Layers = 1,
                RenderPass = renderPass,
                AttachmentCount = (uint)attachmentsCount,
                PAttachments = attachmentsArray,
                Width = (uint)width,
                Height = (uint)height,
            };

            Framebuffer frameBuffer;
            Log.LogInfoAndCheckResult(Vk.CreateFramebuffer(device, &frameBufferInfo, null, &frameBuffer), logCategory, $"vkCreateFramebuffer for swapChain element {i}");

            frameBuffers[i] = frameBuffer;

            if (name != null)
                frameBuffers[i].SetName(this, name + " " + i); // This will only set name if validation is used
        }
    }

    /// <summary>
    /// Creates frame buffers array where each frame buffer has three attachments:
    /// - msaaImageView (imageView with multi-sampled MSAA)
    /// - depthStencilImageView (depth stencil image view)
    /// - swapChain image view taken from swapChainImageViews
    /// </summary>
    /// <param name="swapChainImageViews"></param>
    /// <param name="msaaImageView"></param>
    /// <param name="depthStencilImageView"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="renderPass"></param>
    /// <param name="frameBuffers"></param>
    /// <param name="name"></param>
    public void CreateMultiSampledFrameBuffers(ImageView[] swapChainImageViews, ImageView msaaImageView, ImageView depthStencilImageView, int width, int height, RenderPass renderPass, Framebuffer[] frameBuffers, string? name = null)
    {
        int swapChainImagesCount = swapChainImageViews.Length;

        if (frameBuffers == null)
            throw new ArgumentNullException(nameof(frameBuffers), "frameBuffers array is not set");

        if (frameBuffers.Length != swapChainImagesCount)
            throw new ArgumentException($"Length of frame buffers parameter is {frameBuffers.Length}, but is expected to be the same as lenght of swapChainImageViews: {swapChainImagesCount}");


        int attachmentsCount = 3; // one for MSAA, one for depthStencil and one for swapChainView

        ImageView* attachmentsArray = stackalloc ImageView[attachmentsCount];
        attachmentsArray[0] = msaaImageView;
        attachmentsArray[1] = depthStencilImageView; // The first and second element (MSAA view and depth stencil view) are set only once here - the third element is set in a loop below

        for (int i = 0; i < swapChainImagesCount; i++)
        {
            attachmentsArray[2] = swapChainImageViews[i];

            var frameBufferInfo = new FramebufferCreateInfo()
            {
                SType = StructureType.FramebufferCreateInfo,
                Layers = 1,
                RenderPass = renderPass,
                AttachmentCount = (uint)attachmentsCount,
                PAttachments = attachmentsArray,
                Width = (uint)width,
                Height = (uint)height,
            };

            Framebuffer frameBuffer;
            Log.LogInfoAndCheckResult(Vk.CreateFramebuffer(device, &frameBufferInfo, null, &frameBuffer), logCategory, $"vkCreateFramebuffer for sample element {i}");

            frameBuffers[i] = frameBuffer;

            if (name != null)
                frameBuffers[i].SetName(this, name + " " + i); // This will only set name if validation is used
        }
    }

    /// <summary>
    /// Calls CreateCommandPool with Graphics FamilyIndex and with ResetCommandBuffer flag
    /// </summary>
    /// <returns></returns>
    public CommandPool CreateGraphicsCommandPool()
    {
        return CreateCommandPool(QueueFamilyIndices.GraphicsFamily, "Graphics command pool");
    }

    /// <summary>
    /// Creates command pool
    /// </summary>
    /// <param name="queueFamilyIndex"></param>
    /// <param name="name"></param>
    /// <param name="flags"></param>
    /// <returns></returns>
    public CommandPool CreateCommandPool(uint queueFamilyIndex, string? name = null, CommandPoolCreateFlags flags = CommandPoolCreateFlags.ResetCommandBuffer)
    {
        var commandPoolInfo = new CommandPoolCreateInfo()
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = queueFamilyIndex,
            Flags = flags
        };

        CommandPool commandPool;
        Log.LogAndCheckResult(Vk.CreateCommandPool(device, &commandPoolInfo, null, &commandPool), logCategory, "vkCreateCommandPool");

        if (name != null)
            commandPool.SetName(this, name); // This will only set name if validation is used

        return commandPool;
    }

    /// <summary>
    /// Creates command buffers
    /// </summary>
    /// <param name="commandPool"></param>
    /// <param name="commandBuffers">Array where command buffer instances are stored - the size of the array define how many buffers will be created</param>
    /// <param name="isPrimary"></param>
    /// <param name="name"></param>
    public void CreateCommandBuffers(CommandPool commandPool, CommandBuffer[] commandBuffers, bool isPrimary = true, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(commandBuffers);

        int commandBuffersCount = commandBuffers.Length;

        var allocInfo = new CommandBufferAllocateInfo()
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = commandPool,
            Level = isPrimary ? CommandBufferLevel.Primary : CommandBufferLevel.Secondary,
            CommandBufferCount = (uint)commandBuffersCount,
        };

        var commandBuffersArray = stackalloc CommandBuffer[commandBuffersCount];
        Log.LogAndCheckResult(Vk.AllocateCommandBuffers(device, &allocInfo, commandBuffersArray), logCategory, "vkAllocateCommandBuffers");

        for (int i = 0; i < commandBuffersCount; i++)
        {
            commandBuffers[i] = commandBuffersArray[i];

            if (name != null)
                commandBuffers[i].SetName(this, name + " " + i); // This will only set name if validation is used
        }
    }

    /// <summary>
    /// Creates Semaphore (a synchronization object that can be used to coordinate operations by setting and waiting for semaphore state transitions).
    /// </summary>
    /// <param name="name"></param>
    /// <param name="exportableType">By setting a exportableType to non-None value create an exportable semaphore that can be used for CUDA/Vulkan interop</param>
    /// <returns></returns>
    public Semaphore CreateSemaphore(string? name = null, ExternalSemaphoreHandleTypeFlags exportableType = ExternalSemaphoreHandleTypeFlags.None)
    {
        var semaphoreInfo = new SemaphoreCreateInfo()
        {
            SType = StructureType.SemaphoreCreateInfo,
        };

        var exportSemaphoreInfo = new ExportSemaphoreCreateInfo()
        {
            SType = StructureType.ExportSemaphoreCreateInfoKhr,
            HandleTypes = exportableType
        };

        if (exportableType != ExternalSemaphoreHandleTypeFlags.None)
            semaphoreInfo.PNext = &exportSemaphoreInfo; // Add this structure to PNext - even if only one structure can be referenced from PNext (which is OK here)

        Semaphore semaphore;
        Log.LogAndCheckResult(Vk.CreateSemaphore(device, &semaphoreInfo, null, &semaphore), logCategory, "vkCreateSemaphore");

        if (name != null)
            semaphore.SetName(this, name); // This will only set name if validation is used

        return semaphore;
    }

    /// <summary>
    /// Creates Fence (a synchronization object that can be used to coordinate operations by setting and waiting for semaphore state transitions).
    /// </summary>
    /// <param name="fenceCreateFlags"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public Fence CreateFence(FenceCreateFlags fenceCreateFlags, string? name = null)
    {
        var fenceInfo = new FenceCreateInfo()
        {
            SType = StructureType.FenceCreateInfo,
            Flags = fenceCreateFlags
        };

        Fence fence;
        Log.LogAndCheckResult(Vk.CreateFence(device, &fenceInfo, null, &fence), logCategory, "vkCreateFence");

        if (name != null)
            fence.SetName(this, name); // This will only set name if validation is used

        return fence;
    }

    public bool WaitForFence(Fence fence, ulong timeout = 3_000_000_000, bool resetFence = false)
    {
        // First try with GetFenceStatus
        var result = Vk.GetFenceStatus(device, fence);

        if (result == Result.Success)
        {
            if (resetFence)
                Vk.ResetFences(device, fenceCount: 1, &fence);

            return true;
        }

        result = Log.LogResult(Vk.WaitForFences(device, fenceCount: 1, &fence, waitAll: true, timeout), logCategory, "vkWaitForFences");

        if (result == Result.ErrorDeviceLost)
            ReportDeviceFault("vkWaitForFences");


        if (result == Result.Timeout)
        {
            Log.Warn?.Write(logCategory, Id, "vkWaitForFences retruned Timeout. Will retry in 10 ms.");

            Thread.Sleep(10);

            result = Log.LogResult(Vk.WaitForFences(device, fenceCount: 1, &fence, waitAll: true, timeout), logCategory, "vkWaitForFences");

            if (result == Result.ErrorDeviceLost)
                ReportDeviceFault("vkWaitForFences");

            result.CheckResult();
        }

        if (result == Result.Success && resetFence)
            Vk.ResetFences(device, fenceCount: 1, &fence);

        return result == Result.Success;
    }

    /// <summary>
    /// Sets command buffers viewport and also updates renderingContext.CurrentViewport.
    /// Note: vkCmdSetViewport must be recorded in command buffer before any draw call (and should be after BeginRenderPass call)
    /// </summary>
    /// <param name="renderingContext"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="viewport"></param>
    /// <param name="checkIsYAxisUpInClipSpace"></param>
    public void SetViewport(RenderingContext renderingContext, CommandBuffer commandBuffer, Viewport viewport, bool checkIsYAxisUpInClipSpace = true)
    {
        if (checkIsYAxisUpInClipSpace && renderingContext.EffectsManager.IsYAxisUpInClipSpace)
            viewport = new Viewport(viewport.X, viewport.Height + viewport.Y, viewport.Width, -viewport.Height, viewport.MinDepth, viewport.MaxDepth);

        renderingContext.GpuDevice.Vk.CmdSetViewport(commandBuffer, firstViewport: 0, viewportCount: 1, &viewport);

        renderingContext.CurrentViewport = viewport;
    }

    /// <summary>
    /// Creates standard render pass used by SharpEngine.
    /// This method should only be used if no render pass is passed in one of the SharpEngine's methods.
    /// </summary>
    /// <param name="format"></param>
    /// <param name="depthStencilFormat"></param>
    /// <param name="hasStencilBuffer"></param>
    /// <param name="finalImageLayout"></param>
    /// <param name="clearColorAttachment"></param>
    /// <param name="hasPresentToSurface"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public RenderPass CreateStandardRenderPass(Format format, Format depthStencilFormat, bool hasStencilBuffer, ImageLayout finalImageLayout, bool clearColorAttachment = true, bool hasPresentToSurface = false, string? name = null)
    {
        var attachmentsArray = stackalloc AttachmentDescription[2];

        AttachmentDescription colorAttachment = default(AttachmentDescription);
        colorAttachment.Format = format;                          // Aquired from swapChain
        colorAttachment.Samples = SampleCountFlags.SampleCount1;  // No MSAA

        colorAttachment.LoadOp = clearColorAttachment ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load; // Clear - same as glClear when drawing new frame; Load - same as glLoadFrameBuffer
        colorAttachment.StoreOp = AttachmentStoreOp.Store;        // We want to see the result of rendering
        colorAttachment.StencilLoadOp = AttachmentLoadOp.DontCare;
        colorAttachment.StencilStoreOp = AttachmentStoreOp.DontCare;
        colorAttachment.InitialLayout = ImageLayout.Undefined;    // We don't know the previous layout - undefined means that it does not matter                            
        colorAttachment.FinalLayout = finalImageLayout;

        attachmentsArray[0] = colorAttachment;

        // renderPass can also have depth attachment
        bool useDepthAttachment = (uint)depthStencilFormat != 0;

        if (useDepthAttachment)
        {
            AttachmentDescription depthAttachment = default(AttachmentDescription);
            depthAttachment.Format = depthStencilFormat;
            depthAttachment.Samples = SampleCountFlags.SampleCount1; // No MSAA
            depthAttachment.LoadOp = AttachmentLoadOp.Clear; // Clear - same as glClear when drawing new frame; Load - same as glLoadFrameBuffer
            depthAttachment.StoreOp = AttachmentStoreOp.DontCare; // We don't want to see depth - unless we want to discard fragments based on the depth
            depthAttachment.StencilLoadOp = hasStencilBuffer ? AttachmentLoadOp.Clear : AttachmentLoadOp.DontCare;
            depthAttachment.StencilStoreOp = AttachmentStoreOp.DontCare;
            depthAttachment.InitialLayout = ImageLayout.Undefined;
            depthAttachment.FinalLayout = hasStencilBuffer ? ImageLayout.DepthStencilAttachmentOptimal : ImageLayout.DepthAttachmentOptimal;

            attachmentsArray[1] = depthAttachment;
        }

        int attachmentsCount = useDepthAttachment ? 2 : 1;


        var colorAttachmentRef = new AttachmentReference()
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };

        var renderSubPass = new SubpassDescription()
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorAttachmentRef,
        };

        AttachmentReference depthAttachmentRef = new AttachmentReference(); // This must be defined outside the if command because it needs to exist when the command after if command will callVk.CreateRenderPass method

        if (useDepthAttachment)
        {
            depthAttachmentRef.Attachment = 1;
            depthAttachmentRef.Layout = hasStencilBuffer ? ImageLayout.DepthStencilAttachmentOptimal : ImageLayout.DepthAttachmentOptimal;

            renderSubPass.PDepthStencilAttachment = &depthAttachmentRef;
        }


        var subpassDependenciesArray = stackalloc SubpassDependency[2];

        var colorAttachmentOutputPipelineStage = PipelineStageFlags.ColorAttachmentOutput;
        var colorAttachmentOutputLateTestsPipelineStage = PipelineStageFlags.ColorAttachmentOutput;
        var colorAttachmentWriteAccessFlags = AccessFlags.ColorAttachmentWrite;

        var dependencyFlags = DependencyFlags.ByRegion;

        if (useDepthAttachment)
        {
            colorAttachmentOutputPipelineStage |= PipelineStageFlags.EarlyFragmentTests;
            colorAttachmentOutputLateTestsPipelineStage |= PipelineStageFlags.LateFragmentTests;

            colorAttachmentWriteAccessFlags |= AccessFlags.DepthStencilAttachmentWrite;
        }

        // used for 2nd subpass dependency from it to external subpass
        var transitionToNextRenderPassDstAccessFlags = AccessFlags.ShaderRead | AccessFlags.TransferRead;
        var transitionToNextRenderPassDstStageMask = PipelineStageFlags.FragmentShader | PipelineStageFlags.Transfer;

        if (finalImageLayout == ImageLayout.PresentSrc || hasPresentToSurface) // PresentSrc is set for SwapChain; hasPresentToSurface is set for LiveShareSession - the COLOR_ATTACHMENT_WRITE_BIT access must be included in src
        {
            transitionToNextRenderPassDstAccessFlags |= AccessFlags.ColorAttachmentWrite;
            transitionToNextRenderPassDstStageMask |= PipelineStageFlags.ColorAttachmentOutput;
        }

        var externalSubpassSrcStageMask = PipelineStageFlags.BottomOfPipe;
        var externalSubpassSrcAccessMask = AccessFlags.None;

        // 1st subpass dependency from external subpass to renderSubpass
        // The objective is to allow the render pass to wait for the layout conversion at the proper time.
        // So convert newly provided color and depth attachments at the beginning of this single subpass,
        // when drawing commands are run in the subpass
        subpassDependenciesArray[0] = new SubpassDependency()
        {
            SrcSubpass = uint.MaxValue, // VK_SUBPASS_EXTERNAL
            DstSubpass = 0,
            SrcStageMask = externalSubpassSrcStageMask, // srcStageMask means PipelineStageFlags - BOTTOM_OF_PIPE is ok when ATTACHMENT_OUPUT, EARLY_FRAGMENT_TESTS, LATE_FRAGMENT_TESTS are in dstStageMask
            DstStageMask = colorAttachmentOutputPipelineStage,
            SrcAccessMask = externalSubpassSrcAccessMask,
            DstAccessMask = colorAttachmentWriteAccessFlags,
            DependencyFlags = dependencyFlags,
        };

        //  2nd subpass dependency from renderSubpass to external subpass
        //  The subpass dependency also specify when the render pass is finished, what image layout transitions need to be performed.
        //  The subpass dependency specify that from subpass 0 to EXTERNAL we have color attachment stage and
        //  memory read for fragment shader, transfer and color attachment read or write access.
        //  So when render pass completes, the source and target masks in the first and second dependencies are matched accordingly:
        //   • In the first dependency, at the start of the pipeline there is nothing to wait for, so the pipeline can start immediately.
        //   • In the second dependency, the pipeline stops at the end of the pipeline, which matches up with the source stage mask of the first.
        subpassDependenciesArray[1] = new SubpassDependency()
        {
            SrcSubpass = 0,
            DstSubpass = uint.MaxValue, // VK_SUBPASS_EXTERNAL
            SrcStageMask = colorAttachmentOutputLateTestsPipelineStage,
            DstStageMask = transitionToNextRenderPassDstStageMask,
            SrcAccessMask = colorAttachmentWriteAccessFlags,
            DstAccessMask = transitionToNextRenderPassDstAccessFlags,
            DependencyFlags = dependencyFlags,
        };

        var renderPassInfo = new RenderPassCreateInfo()
        {
            SType = StructureType.RenderPassCreateInfo,

            AttachmentCount = (uint)attachmentsCount,
            PAttachments = attachmentsArray,

            SubpassCount = 1,
            PSubpasses = &renderSubPass,

            DependencyCount = 2,
            PDependencies = subpassDependenciesArray,
        };


        RenderPass renderPass;
        Log.LogInfoAndCheckResult(Vk.CreateRenderPass(device, &renderPassInfo, null, &renderPass), logCategory, "vkCreateRenderPass");

        if (name != null)
            renderPass.SetName(this, name); // This will only set name if validation is used

        return renderPass;
    }
}
