using System;
using Telrabex.Vulkan;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Core;

public class GpuSwapChain : GpuDeviceComponent
{
    public IntSize Size { get; private set; }

    /// <summary>
    /// Gets the transform that is actually used by the SwapChain
    /// </summary>
    public SurfaceTransformFlagsKHR SwapChainPreTransform { get; private set; }
    
    public SwapchainKHR SwapChain { get; private set; }
    public GpuImage[]? GpuImages { get; private set; } // GpuImages are set only when the swap chain is created from GpuImage objects; otherwise only Images and ImageViews are used
    public Image[] Images { get; private set; }
    public ImageView[] ImageViews { get; private set; }

    public SurfaceFormatKHR SurfaceFormat { get; }
    public PresentModeKHR PresentMode { get; }

    public ExternalMemoryHandleTypeFlags SharedHandleType { get; private set; }     // Handle for shared swap-chain


    // Store current image layout
    // Necessary because new VkDescriptorSet objects might be created and must point to the actual image layout (descriptor sets are created for all swap chain images and not only for current swap chain image index).
    private ImageLayout _currentImageLayout;

    private FormatProperties _physicalDeviceFormatProperties;
    private bool _physicalDeviceFormatPropertiesRead;

    private bool _disposeSwapChainImages;

    private SharedHandle[]? _sharedHandlesCache;     // will be created on demand by calling GetSharedHandle

    private SurfaceDetails? _surfaceDetails;


    /// <summary>
    /// Gets the format of vkImage images
    /// </summary>
    public Format ImageFormat => this.SurfaceFormat.Format;

    public int ImagesCount => this.Images?.Length ?? 0;

    /// <summary>
    /// Gets the number of swap chain images that were created in addition to the requested number of images.
    /// </summary>
    public int AdditionallyCreatedImages { get; private set; }
    

    // called by Create method (uses prepared swapChain, images and imageViews)
    private GpuSwapChain(VulkanDevice gpuDevice, SwapchainKHR swapChain, Image[] images, ImageView[] imageViews, IntSize size, SurfaceFormatKHR surfaceFormat, PresentModeKHR presentMode, ImageLayout imageLayout, SurfaceTransformFlagsKHR swapChainPreTransform, string? name = null)
        : base(gpuDevice, name)
    {
        if (images == null || images.Length == 0)
            throw new ArgumentNullException(nameof(images));

        if (imageViews == null || imageViews.Length == 0)
            throw new ArgumentNullException(nameof(imageViews));

        if (size.Width <= 0 || size.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        
        SwapChain      = swapChain;
        Images         = images;
        ImageViews     = imageViews;
        Size           = size;
        SurfaceFormat  = surfaceFormat;
        PresentMode    = presentMode;
        _currentImageLayout     = imageLayout;
        SwapChainPreTransform = swapChainPreTransform;
    }

    // called by Create method (prepared GpuImage objects)
    private GpuSwapChain(VulkanDevice gpuDevice, GpuImage[] gpuImages, string? name = null)
        : base(gpuDevice, name)
    {
        if (gpuImages == null || gpuImages.Length == 0)
            throw new ArgumentNullException(nameof(gpuImages));

        var firstGpuImage = gpuImages[0];

        int imagesCount = gpuImages.Length;
        Images = new Image[imagesCount];
        ImageViews = new ImageView[imagesCount];

        for (int i = 0; i < imagesCount; i++)
        {
            Images[i] = gpuImages[i].Image;
            ImageViews[i] = gpuImages[i].ImageView;
        }
            
        Size          = new IntSize((int)firstGpuImage.Width, (int)firstGpuImage.Height);
        GpuImages = gpuImages;

        SurfaceFormat = new SurfaceFormatKHR(firstGpuImage.ImageCreateInfo.Format, ColorSpaceKHR.SrgbNonlinear);        
        PresentMode   = PresentModeKHR.Immediate;

        SwapChain = SwapchainKHR.Null;
        SwapChainPreTransform = SurfaceTransformFlagsKHR.None;
    }

    // called by Create method (creates prepared GpuImage objects)
    private GpuSwapChain(VulkanDevice gpuDevice, int imagesCount, int width, int height, Format format, ImageUsageFlags usage = ImageUsageFlags.TransferSrc | ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment, ExternalMemoryHandleTypeFlags handleType = ExternalMemoryHandleTypeFlags.None, string? name = null)
        : base(gpuDevice, name)
    {
        if (imagesCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(imagesCount));

        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        string? gpuImageName = String.IsNullOrEmpty(name) ? null : name;

        this.GpuImages = new GpuImage[imagesCount];
        
        if (handleType == ExternalMemoryHandleTypeFlags.None)        
        {
            // Create a regular GpuImage
            for (var i = 0; i < imagesCount; i++)
            {
                this.GpuImages[i] = new GpuImage(gpuDevice, width, height, 
                                                 format,                            // format
                                                 usage,                             // usage
                                                 MemoryPropertyFlags.DeviceLocal,   // requiredProperties
                                                 1,                                 // mipLevels
                                                 SampleCountFlags.SampleCount1,               // samplesCount
                                                 ImageTiling.Optimal,               // imageTiling
                                                 ImageLayout.Undefined,             // imageLayout
                                                 ImageAspectFlags.Color,            // aspectFlags
                                                 true,                              // createSampler
                                                 0,                                 // maxAnisotropy
                                                 true,                              // useLinearSampler
                                                 1,                                 // layersCount
                                                 false,                             // isCubeMap
                                                 name: gpuImageName + "_Image" + i.ToString()); // imageName
                this.GpuImages[i].IsPreMultipliedAlpha = true;
            }
        }
        else if (handleType == ExternalMemoryHandleTypeFlags.OpaqueWin32 ||
                 handleType == ExternalMemoryHandleTypeFlags.OpaqueFd)
        {
            var imageCreateFlags = ImageCreateFlags.None;
            
            if (gpuDevice.PhysicalDeviceDetails.DeviceProperties.VendorID == 0x8086)
                imageCreateFlags = ImageCreateFlags.MutableFormat;      // For Intel

            // Create Exportable shared textures
            for (var i = 0; i < imagesCount; i++)
            {
                var sharedGpuImage = Utilities.VulkanSharedTextureHelper.CreateSharedGpuImage(gpuDevice, width, height,
                                                                                              format, 
                                                                                              ImageTiling.Optimal,
                                                                                              usage,
                                                                                              handleType,
                                                                                              isDedicatedMemoryOnly: true,
                                                                                              imageCreateFlags,
                                                                                              name: gpuImageName + "_Image" + i.ToString());

                if (sharedGpuImage == null)
                    throw new InvalidOperationException("CreateSharedGpuImage returned null");

                this.GpuImages[i] = sharedGpuImage;
            }
        }
        else
        {
            throw new ArgumentException("Unsupported handleType: " + handleType.ToString());
        }
        
            
        int actualImagesCount = this.GpuImages.Length;

        this.Images = new Image[actualImagesCount];
        this.ImageViews = new ImageView[actualImagesCount];

        for (int i = 0; i < actualImagesCount; i++)
        {
            this.Images[i] = this.GpuImages[i].Image;
            this.ImageViews[i] = this.GpuImages[i].ImageView;
        }

        this.Size = new IntSize((int)width, (int)height);

        this.SurfaceFormat = new SurfaceFormatKHR(this.GpuImages[0].ImageCreateInfo.Format, ColorSpaceKHR.SrgbNonlinear);        
        this.PresentMode   = PresentModeKHR.Immediate;

        this.SwapChain = SwapchainKHR.Null;
        this.SwapChainPreTransform = SurfaceTransformFlagsKHR.None;

        this.SharedHandleType         = handleType;
        this._disposeSwapChainImages  = true;
    }


    /// <summary>
    /// Static Create method that prepares a new GpuSwapChain object from the provided GpuImage objects.
    /// </summary>
    /// <param name="gpuDevice">gpuDevice object</param>
    /// <param name="images">array of GpuImage objects that are used for "fake" swap chain</param>
    /// <param name="name">optional name</param>
    /// <returns>new GpuSwapChain object with disposeToken</returns>
    public static (GpuSwapChain swapChain, DisposeToken disposeToken) Create(VulkanDevice gpuDevice, GpuImage[] images, string? name = null)
    {
        var swapChain = new GpuSwapChain(gpuDevice, images, name);

        var swapChainDisposeToken = new DisposeToken(swapChain.DisposeFunc);
        return (swapChain, swapChainDisposeToken);
    }


    /// <summary>
    /// Static function to prepare a new SwapChain object. The method returns a new GpuSwapChain object and a DisposeToken that will dispose the new GpuSwapChain when not used anymore.
    /// </summary>
    /// <param name="gpuDevice">gpu device</param>
    /// <param name="swapChain">swap chain</param>
    /// <param name="images">images</param>
    /// <param name="imageViews">image views</param>
    /// <param name="size">size</param>
    /// <param name="surfaceFormat">surface format</param>
    /// <param name="presentMode">present mode</param>
    /// <param name="imageLayout">image layout</param>
    /// <param name="swapChainPreTransform">swap chain pre transform</param>
    /// <param name="name">optional name</param>
    /// <returns>(GpuSwapChain, DisposeToken)</returns>
    public static (GpuSwapChain swapChain, DisposeToken disposeToken) Create(VulkanDevice gpuDevice, SwapchainKHR swapChain, Image[] images, ImageView[] imageViews, IntSize size, SurfaceFormatKHR surfaceFormat, PresentModeKHR presentMode, ImageLayout imageLayout, SurfaceTransformFlagsKHR swapChainPreTransform, string? name = null)
    {
        var gpuSwapChain = new GpuSwapChain(gpuDevice, swapChain, images, imageViews, size, surfaceFormat, presentMode, imageLayout, swapChainPreTransform, name);

        var swapChainDisposeToken = new DisposeToken(gpuSwapChain.DisposeFunc);
        return (gpuSwapChain, swapChainDisposeToken);
    }


    /// <summary>
    /// Static function to prepare a new GpuSwapChain that uses GpuImage objects to create fake swap chains.
    /// The method returns a new GpuSwapChain object and a DisposeToken that will dispose the new GpuSwapChain when not used anymore.
    /// </summary>
    /// <param name="gpuDevice">gpu device</param>
    /// <param name="imagesCount">images count</param>
    /// <param name="width">width</param>
    /// <param name="height">height</param>
    /// <param name="format">format</param>
    /// <param name="usage">usage</param>
    /// <param name="handleType">handle type</param>
    /// <param name="name">optional name</param>
    /// <returns>(GpuSwapChain, DisposeToken)</returns>
    public static (GpuSwapChain swapChain, DisposeToken disposeToken) Create(VulkanDevice gpuDevice, int imagesCount, int width, int height, Format format, ImageUsageFlags usage = ImageUsageFlags.TransferSrc | ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment, ExternalMemoryHandleTypeFlags handleType = ExternalMemoryHandleTypeFlags.None, string? name = null)
    {
        var gpuSwapChain = new GpuSwapChain(gpuDevice, imagesCount, width, height, format, usage, handleType, name);

        var swapChainDisposeToken = new DisposeToken(gpuSwapChain.DisposeFunc);
        return (gpuSwapChain, swapChainDisposeToken);
    }


    /// <summary>
    /// Creates a GpuSwapChain from the provided surface details.<br />
    /// It calls gpuDevice.CreateSwapChain, gpuDevice.CreateSwapChainImages and gpuDevice.CreateImageViews methods.
    /// </summary>
    /// <param name="gpuDevice">gpu device to create the swap chain on</param>
    /// <param name="imagesCount">number of images in swap chain</param>
    /// <param name="size">size of the created images</param>
    /// <param name="surfaceFormat">surface format</param>
    /// <param name="presentMode">image present mode</param>
    /// <param name="preTransform">transformation to be applied on images before presenting</param>
    /// <param name="surfaceDetails">surface details</param>
    /// <param name="name">optional name of the created items</param>
    /// <returns>returns a tuple of the new GpuSwapChain and DisposeToken</returns>
    public static (GpuSwapChain swapChain, DisposeToken disposeToken) Create(VulkanDevice gpuDevice,
                                                                             int imagesCount,
                                                                             IntSize size,
                                                                             SurfaceFormatKHR surfaceFormat,
                                                                             PresentModeKHR presentMode,
                                                                             SurfaceTransformFlagsKHR preTransform,
                                                                             SurfaceDetails? surfaceDetails,
                                                                             string? name = null)
    {
        if (gpuDevice == null!)
            throw new ArgumentNullException(nameof(gpuDevice));

        if (size.Width <= 0 || size.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        var swapChain = gpuDevice.CreateSwapChain((uint)imagesCount, size, surfaceFormat, presentMode,
                                                  surfaceDetails, preTransform, SwapchainKHR.Null, name);

        var swapchainImages = gpuDevice.CreateSwapChainImages(swapChain, name);
        
        var imageViews = gpuDevice.CreateImageViews(swapchainImages, surfaceFormat.Format, ImageAspectFlags.Color, name);

        var gpuSwapChain = new GpuSwapChain(gpuDevice, swapChain, swapchainImages, imageViews, size, surfaceFormat, presentMode, ImageLayout.PresentSrc, preTransform, name);
        gpuSwapChain._surfaceDetails = surfaceDetails;
        gpuSwapChain._disposeSwapChainImages = true;

        if (surfaceDetails != null)
        {
            surfaceDetails.ActuallyCreatedSwapChainImagesCount = swapchainImages.Length;
            surfaceDetails.AdditionallyCreatedSwapChainImagesCount = swapchainImages.Length - imagesCount;
        }

        if (swapchainImages.Length > 0 && swapchainImages.Length > imagesCount)
            gpuSwapChain.AdditionallyCreatedImages = swapchainImages.Length - imagesCount;

        var swapChainDisposeToken = new DisposeToken(gpuSwapChain.DisposeFunc);
        return (gpuSwapChain, swapChainDisposeToken);
    }


    private void DisposeFunc()
    {
        CheckAndDispose(disposing: true);
    }
        
        
    public void Resize(int width, int height, SurfaceTransformFlagsKHR swapChainPreTransform)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        if (width == this.Size.Width && height == this.Size.Height)
            return;

        CheckIfDisposed();

        var newSize = new IntSize(width, height);

        uint minImagesCount = (uint)(this.ImagesCount - this.AdditionallyCreatedImages);

        if (this.SwapChain.IsNotNull())
        {
            var newSwapChain = GpuDevice.CreateSwapChain(minImagesCount, newSize, SurfaceFormat, PresentMode, _surfaceDetails, swapChainPreTransform, this.SwapChain, Name);

            // Delete and dispose the previous swap chain and images
            DisposeVulkanResources();


            // Use the previous images
            var imagesPointer = this.Images;
            var imageViewsPointer = this.ImageViews;

            this.SwapChain = newSwapChain;

            this.GpuDevice.CreateSwapChainImages(this.SwapChain, imagesPointer, Name);
            this.GpuDevice.CreateImageViews(imagesPointer, SurfaceFormat.Format, imageViewsPointer, ImageAspectFlags.Color, Name);
        }
        else
        {
            if (this.GpuImages != null) // with This.SwapChain == Null we expect to have a "fake" swap chain
            {
                // Create a new set of GpuImages
                DisposeSharedHandles(); // first dispose cached shared handles

                for (var i = 0; i < this.GpuImages.Length; i++)
                {
                    var gpuImage = this.GpuImages[i];
                    gpuImage.Resize(width, height, forceReallocateMemory: false);
                    this.Images[i] = gpuImage.Image;
                    this.ImageViews[i] = gpuImage.ImageView;
                }
            }
            else
            {
                throw new InvalidOperationException("Could not resize GpuSwapChain because its SwapChain and GpuImages are not set.");
            }
        }
            
        this.Size     = newSize;
        this.SwapChainPreTransform = swapChainPreTransform;
    }


    /// <summary>
    /// Copies image from the provided swapChainImageIndex to provided gpuImage.<br />
    /// After copy, the layout, access mask and stage flags of the targetGpuImage are updated to the values for targetImageFinalLayout.
    /// </summary>
    /// <param name="swapChainImageIndex">swap chain image index</param>
    /// <param name="targetGpuImage">target GpuImage</param>
    /// <param name="targetImageFinalLayout">target image final layout</param>
    public void CopyToGpuImage(int swapChainImageIndex, GpuImage targetGpuImage, ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal)
    {
        this.CopyToImage(swapChainImageIndex, targetGpuImage.Image,
                         targetGpuImage.imageLayout, targetGpuImage.accessFlags, targetGpuImage.stageFlags, 
                         targetImageFinalLayout);


        // Update GpuImage properties
        (AccessFlags accessMask, PipelineStageFlags stageFlags) = GpuDevice.GetAccessAndStageForLayout(targetImageFinalLayout);

        targetGpuImage.imageLayout  = targetImageFinalLayout;
        targetGpuImage.accessFlags = accessMask;
        targetGpuImage.stageFlags = stageFlags;
    }

    
    /// <summary>
    /// Copies image from the provided swapChainImageIndex to provided target image (targetImage).<br />
    /// The current layout, access mask and stage flags of the source image are read from its GpuImage (when GpuImages are set) or from the current swap chain image layout.
    /// </summary>
    /// <param name="swapChainImageIndex">swap chain image index</param>
    /// <param name="targetImage">target image</param>
    /// <param name="targetImageLayout">target image current layout</param>
    /// <param name="targetImageAccessMask">target image current access mask</param>
    /// <param name="targetImageStageMask">target image current pipeline stage flags</param>
    /// <param name="targetImageFinalLayout">target image final layout</param>
    /// <param name="waitSemaphore">optional semaphore to wait before starting the copy operation</param>
    /// <param name="signalSemaphore">optional semaphore to signal when the copy operation is complete</param>
    /// <exception cref="ObjectDisposedException">throws when this GpuSwapChain objects is already disposed</exception>
    public void CopyToImage(int swapChainImageIndex, Image targetImage, 
                            ImageLayout targetImageLayout = ImageLayout.Undefined, AccessFlags targetImageAccessMask = AccessFlags.None, PipelineStageFlags targetImageStageMask = PipelineStageFlags.TopOfPipe,
                            ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal,
                            Semaphore? waitSemaphore = null,
                            Semaphore? signalSemaphore = null)
    {
        CheckIfDisposed();

        
        var sourceSwapChainImage = Images[swapChainImageIndex];


        ImageLayout currentImageLayout;
        AccessFlags sourceImageCurrentAccessMask;
        PipelineStageFlags sourceImageCurrentStageFlags;

        if (this.GpuImages != null)
        {
            var sourceGpuImage = this.GpuImages[swapChainImageIndex];
            
            currentImageLayout = sourceGpuImage.imageLayout;
            sourceImageCurrentAccessMask = sourceGpuImage.accessFlags;
            sourceImageCurrentStageFlags = sourceGpuImage.stageFlags;
        }
        else
        {
            currentImageLayout = this._currentImageLayout;
            (sourceImageCurrentAccessMask, sourceImageCurrentStageFlags) = GpuDevice.GetAccessAndStageForLayout(currentImageLayout);
        }

        GpuDevice.CopyImage(sourceSwapChainImage, currentImageLayout,
                            sourceImageCurrentAccessMask, sourceImageCurrentStageFlags,
                            targetImage, (int)Size.Width, (int)Size.Height,
                            targetImageAccessMask, targetImageLayout, targetImageStageMask, restoreSourceImageLayout: true, targetImageFinalLayout, 1,
                            waitSemaphore, signalSemaphore);
    }
    
    
    /// <summary>
    /// Adds commands to copy an image from this GpuSwapChain to provided GpuImage object.<br />
    /// The method uses vkCmdCopyImage. To ensure proper image memory access, the method first issues a vkCmdPipelineBarrier command to transform image source and target image layouts.<br />
    /// <br />
    /// The targetGpuImage will be updated to targetImageFinalLayout.
    /// </summary>
    /// <param name="commandBuffer">commandBuffer</param>
    /// <param name="swapChainImageIndex">swapChainImageIndex</param>
    /// <param name="targetGpuImage">targetGpuImage</param>
    /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
    public void AddCopyImageCommands(CommandBuffer commandBuffer, int swapChainImageIndex, GpuImage targetGpuImage, ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal)
    {
        AddCopyImageCommands(commandBuffer,
                             swapChainImageIndex,
                             targetGpuImage.Image,
                             targetGpuImage.imageLayout, targetGpuImage.accessFlags, targetGpuImage.stageFlags,
                             targetImageFinalLayout);

        
        (AccessFlags accessMask, PipelineStageFlags stageFlags) = GpuDevice.GetAccessAndStageForLayout(targetImageFinalLayout);

        // Update GpuImage properties
        targetGpuImage.imageLayout  = targetImageFinalLayout;
        targetGpuImage.accessFlags = accessMask;
        targetGpuImage.stageFlags = stageFlags;
    }

    
    /// <summary>
    /// Adds commands to copy an image from this GpuSwapChain to provided target image.<br />
    /// The method uses vkCmdCopyImage. To ensure proper image memory access, the method first issues a vkCmdPipelineBarrier command to transform image source and target image layouts.<br />
    /// <br />
    /// The target image will be updated to targetImageFinalLayout.
    /// </summary>
    /// <param name="commandBuffer">commandBuffer</param>
    /// <param name="swapChainImageIndex">swapChainImageIndex</param>
    /// <param name="targetImage">vkImage</param>
    /// <param name="targetImageLayout">targetImageLayout</param>
    /// <param name="targetImageAccessMask">targetImageAccessMask</param>
    /// <param name="targetImageStageMask">targetImageStageMask (default: Transfer)</param>
    /// <param name="targetImageFinalLayout">targetImageFinalLayout (default: ImageLayout.ShaderReadOnlyOptimal)</param>
    /// <exception cref="ObjectDisposedException">GpuSwapChain is disposed</exception>
    public void AddCopyImageCommands(CommandBuffer commandBuffer, int swapChainImageIndex, 
                                     Image targetImage, 
                                     ImageLayout targetImageLayout = ImageLayout.Undefined, AccessFlags targetImageAccessMask = AccessFlags.None, PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                                     ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal)
    {
        CheckIfDisposed();

        var sourceSwapChainImage = Images[swapChainImageIndex];

        ImageLayout sourceImageCurrentLayout;
        AccessFlags sourceImageCurrentAccessMask;
        PipelineStageFlags sourceImageCurrentStageFlags;

        if (this.GpuImages != null)
        {
            var sourceGpuImage = this.GpuImages[swapChainImageIndex];
            
            sourceImageCurrentLayout = sourceGpuImage.imageLayout;
            sourceImageCurrentAccessMask = sourceGpuImage.accessFlags;
            sourceImageCurrentStageFlags = sourceGpuImage.stageFlags;
        }
        else
        {
            sourceImageCurrentLayout = this._currentImageLayout;
            (sourceImageCurrentAccessMask, sourceImageCurrentStageFlags) = GpuDevice.GetAccessAndStageForLayout(sourceImageCurrentLayout);
        }

        GpuDevice.AddCopyImageCommands(commandBuffer, sourceSwapChainImage,
                                       sourceImageCurrentLayout, sourceImageCurrentAccessMask, sourceImageCurrentStageFlags,
                                       targetImage,
                                       (int)this.Size.Width, (int)this.Size.Height,
                                       targetImageAccessMask, targetImageLayout, targetImageStageMask, restoreSourceImageLayout: true,
                                       targetImageFinalLayout);
    }


    /// <summary>
    /// Sets the swap chain image layout to the provided newImageLayout (by calling a AddimageMemoryBarrier on the provided command buffer).<br />
    /// Internally remembers the last set image layout to be used then copying image.
    /// </summary>
    /// <param name="commandBuffer">commandBuffer</param>
    /// <param name="swapChainImageIndex">swapChainImageIndex</param>
    /// <param name="newImageLayout">newImageLayout</param>
    public void InsertImageMemoryBarrier(CommandBuffer commandBuffer, int swapChainImageIndex, ImageLayout newImageLayout)
    {
        (AccessFlags newImageAccessMask, PipelineStageFlags newImageStageFlags) = GpuDevice.GetAccessAndStageForLayout(newImageLayout);

        if (GpuImages != null)
        {
            var gpuImage = GpuImages[swapChainImageIndex];

            if (gpuImage.imageLayout != newImageLayout || gpuImage.accessFlags != newImageAccessMask || gpuImage.stageFlags != newImageStageFlags)
                GpuDevice.InsertImageMemoryBarrier(commandBuffer, gpuImage, newImageAccessMask, newImageLayout, newImageStageFlags);
        }
        else
        {
            if (this._currentImageLayout == newImageLayout)
               return;

            (AccessFlags currentImageAccessMask, PipelineStageFlags currentPipelineStageFlags) = GpuDevice.GetAccessAndStageForLayout(this._currentImageLayout);

            GpuDevice.InsertImageMemoryBarrier(commandBuffer, Images[swapChainImageIndex],
                                               currentImageAccessMask, newImageAccessMask,
                                               this._currentImageLayout, newImageLayout,
                                               currentPipelineStageFlags, newImageStageFlags,
                                               new ImageSubresourceRange(ImageAspectFlags.Color, 0, 1, 0, 1));

            this._currentImageLayout = newImageLayout;
        }
    }
    
        
    /// <summary>
    /// Adds commands to copy the swap chain image at swapChainImageIndex to the destinationGpuImage by using vkCmdCopyImage.<br />
    /// Before copying, the destinationGpuImage is transitioned to TransferDstOptimal layout and the swap chain image to TransferSrcOptimal layout.
    /// </summary>
    /// <param name="commandBuffer">commandBuffer</param>
    /// <param name="swapChainImageIndex">swapChainImageIndex</param>
    /// <param name="destinationGpuImage">destinationGpuImage</param>
    public unsafe void CopySwapChain(CommandBuffer commandBuffer, int swapChainImageIndex, GpuImage destinationGpuImage)
    {
        var gpuDevice = GpuDevice!;

        if (destinationGpuImage.imageLayout != ImageLayout.TransferDstOptimal)
        {
            gpuDevice.InsertImageMemoryBarrier(commandBuffer, destinationGpuImage, ImageLayout.TransferDstOptimal);
        }
        
        this.InsertImageMemoryBarrier(commandBuffer, swapChainImageIndex, ImageLayout.TransferSrcOptimal);

        var vkCopyInfo = new ImageCopy()
        {
            SrcSubresource = new ImageSubresourceLayers() { AspectMask = ImageAspectFlags.Color, LayerCount = 1 },
            DstSubresource = new ImageSubresourceLayers() { AspectMask = ImageAspectFlags.Color, LayerCount = 1 },

            // Image data is actually copied in the following lines of code by calling 'vkCmdCopyImage()'.
            Extent = new Extent3D() { Width = (uint)Size.Width, Height = (uint)Size.Height, Depth = 1 },
        };

        gpuDevice.Vk.CmdCopyImage(commandBuffer, this.Images[swapChainImageIndex], ImageLayout.TransferSrcOptimal, destinationGpuImage.Image, ImageLayout.TransferDstOptimal, 1, &vkCopyInfo);

        if (GpuImages != null)
        {
            GpuImages[swapChainImageIndex].accessFlags = AccessFlags.TransferRead;
            GpuImages[swapChainImageIndex].stageFlags = PipelineStageFlags.Transfer;
        }
    }


    /// <summary>
    /// To exchange GPU image between OpenGL and Vulkan we need to create VkImage with exportable memory and get its shared handle that can be passed to OpenGL.<br />
    /// This method first checks if the handle for the provided swapChainImageIndex was already created - in this case the cached handle is returned.<br />
    /// If the shared handle was not yet created, the method creates a new one.
    /// If the GpuSwapChain was not created with a shared handle type (SharedHandleType is None) an InvalidOperationException is thrown.
    /// </summary>
    /// <param name="swapChainImageIndex">index of the image</param>
    /// <returns>SharedHandle</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public SharedHandle GetSharedHandle(int swapChainImageIndex)
    {
        if (this.SharedHandleType == ExternalMemoryHandleTypeFlags.None)
            throw new InvalidOperationException("Could not return shared handle because the GpuImage was not created with ExportableMemory or ExportableMemoryWin32 flag.");


        SharedHandle? gpuImageSharedHandle = null;

        if (this._sharedHandlesCache != null && swapChainImageIndex < this._sharedHandlesCache.Length)
        {
            gpuImageSharedHandle = this._sharedHandlesCache[swapChainImageIndex];
            
            if (gpuImageSharedHandle != null && !gpuImageSharedHandle.IsInvalid)
                return gpuImageSharedHandle; // use cached handle
        }


        if (this.GpuImages == null)
            throw new InvalidOperationException("Could not return shared handle because the GpuImage is not set. This method can be used only when GpuSwapChain is created by using CreateShared method.");
            
        if (swapChainImageIndex >= this.GpuImages.Length)
            throw new ArgumentOutOfRangeException(nameof(swapChainImageIndex));

        if (this._sharedHandlesCache == null)
            this._sharedHandlesCache = new SharedHandle[this.GpuImages.Length];
            

        var imageMemory = GpuImages[swapChainImageIndex].ImageMemory.DeviceMemory;
        
        
        if (SharedHandleType == ExternalMemoryHandleTypeFlags.OpaqueWin32)
        {
            gpuImageSharedHandle = SharedWin32Handle.Create(GpuDevice, imageMemory);
        }
        else if (SharedHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd)
        {
            gpuImageSharedHandle = SharedFdHandle.Create(GpuDevice, imageMemory);
        }
        else
        {
            throw new InvalidOperationException("Not supported SharedHandleType: " + SharedHandleType);
        }

        
        this._sharedHandlesCache[swapChainImageIndex] = gpuImageSharedHandle;
        
        return gpuImageSharedHandle;
    }
        
        
    /// <summary>
    /// Cached call to vkGetPhysicalDeviceFormatProperties
    /// </summary>
    /// <returns>FormatProperties</returns>
    public FormatProperties GetPhysicalDeviceFormatProperties()
    {
        if (!this._physicalDeviceFormatPropertiesRead)
        {
            this._physicalDeviceFormatProperties = GpuDevice.PhysicalDeviceDetails.GetFormatProperties(SurfaceFormat.Format);
            this._physicalDeviceFormatPropertiesRead = true;
        }

        return this._physicalDeviceFormatProperties;
    }


    /// <summary>
    /// Reports the image layout, access mask and stage flags of the swap chain image after the render pass has finished.
    /// </summary>
    /// <param name="finalImageLayout">final image layout</param>
    /// <param name="currentSwapChainImageIndex">current swap chain image index</param>
    /// <param name="accessMask">accessMask</param>
    /// <param name="stageMask">stageMask</param>
    public void ReportRenderPassFinished(
        ImageLayout finalImageLayout, int currentSwapChainImageIndex,
        AccessFlags accessMask = AccessFlags.ColorAttachmentWrite, PipelineStageFlags stageMask = PipelineStageFlags.ColorAttachmentOutput)
    {
        if (this.GpuImages != null && currentSwapChainImageIndex < this.GpuImages.Length)
        {
            var currentGpuImage = this.GpuImages[currentSwapChainImageIndex];

            currentGpuImage.imageLayout     = finalImageLayout;
            currentGpuImage.accessFlags = accessMask;
            currentGpuImage.stageFlags = stageMask;
        }
        else
        {
            this._currentImageLayout     = finalImageLayout;
        }
    }


    /// <summary>
    /// Gets the current image layout at the specified swap chain image index.
    /// </summary>
    /// <param name="swapChainImageIndex">The index of the swap chain image whose layout is requested.</param>
    /// <returns>The layout of the specified GpuImage; when GpuImages are not set or the index is out of range, the current swap chain image layout is returned.</returns>
    public ImageLayout GetImageLayout(int swapChainImageIndex)
    {
        if (this.GpuImages != null && swapChainImageIndex < this.GpuImages.Length)
        {
            return this.GpuImages[swapChainImageIndex].imageLayout;
        }

        return this._currentImageLayout;
    }
    

    protected override unsafe void Dispose(bool disposing)
    {
        DisposeVulkanResources();
    }


    private unsafe void DisposeVulkanResources()
    {
        var gpuDevice = GpuDevice;
        if (gpuDevice == null ||
            gpuDevice.Device.IsNull() ||
            gpuDevice.IsDisposed)
            return;

        DisposeSharedHandles();

        if (this._disposeSwapChainImages)
        {
            for (var i = 0; i < this.ImagesCount; i++)
            {
                if (this.GpuImages != null)
                    this.GpuImages[i].Dispose();
                else
                {
                    if (this.ImageViews[i].IsNotNull())
                        gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(this.ImageViews[i].Handle, typeof(ImageView));
                }
            }
        }

        for (var i = 0; i < ImagesCount; i++)
        {
            // Reset values
            Images[i] = Image.Null;
            ImageViews[i] = ImageView.Null;
        }


        var vkSwapChain = SwapChain;
        if (vkSwapChain.Handle != 0)
        {
            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(vkSwapChain.Handle, typeof(SwapchainKHR));

            SwapChain = SwapchainKHR.Null;
        }

        this.Size          = IntSize.Empty;
        this.GpuImages = null;
    }


    /// <summary>
    /// Disposes all currently cached shared handles.<br />
    /// The handles are disposed on the main thread after the frame is rendered. OpaqueFd handles are not disposed.
    /// </summary>
    public void DisposeSharedHandles()
    {
        if (_sharedHandlesCache == null)
            return; // handles were not yet created

        for (int i = 0; i < _sharedHandlesCache.Length; i++)
        {
            var sharedHandle = _sharedHandlesCache[i];
            
            if (sharedHandle != null && !sharedHandle.IsInvalid && this.SharedHandleType != ExternalMemoryHandleTypeFlags.OpaqueFd) // OpaqueFd handles are not disposed here
            {
                var sharedHandleToDispose = sharedHandle;
                GpuDevice.ExecuteOnMainThreadAfterFrameRendered(sharedHandleToDispose.Dispose);
            }
        }

        _sharedHandlesCache = null;
    }
    

    public override string ToString()
    {
        string disposedString = IsDisposed ? " (Disposed)" : "";
        string swapChainString = this.SwapChain != Telrabex.Vulkan.SwapchainKHR.Null ? $", SwapChain: {SwapChain.Handle}" : "";
        
        return $"GpuSwapChain Id: {Id}, Name: {Name ?? ""}{disposedString}, Images: {ImagesCount}{swapChainString}";
    }
}
