using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

using Buffer = Telrabex.Vulkan.Buffer;
using Device = Telrabex.Vulkan.Device;
using Format = Telrabex.Vulkan.Format;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// Represents a memory on GPU that holds the image data.
/// </summary>
public unsafe class GpuImage : GpuDeviceComponent, IDisposable
{
    private readonly ImageAspectFlags _imageAspectFlags;
    private readonly int _mipsCount;
    private long _mappedMemoryOffset;

    private long _mappedMemorySize;

    private nint _mappedMemoryPtr = IntPtr.Zero;
    private ExternalMemoryHandleTypeFlags _externalMemoryHandleTypeFlags;
    private GpuImage? _copiedOriginal;

    internal ImageLayout imageLayout;
    internal AccessFlags accessFlags;
    internal PipelineStageFlags stageFlags;

    private ProcessingOptions _imageBoolProperties;

    private static readonly string s_sourceType = typeof(GpuImage).FullName!;

    /// <summary>
    /// Controls whether the GpuImage will have always the VK_IMAGE_USAGE_TRANSFER_SRC_BIT set.
    /// <para>
    /// By default, this is only added when the MemoryPropertyFlags has VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT set. In such case CopyDataFromImage will do the copy directly (without creating an intermediate image).
    /// </para>
    /// <para>
    /// If you set this value to true, the GpuImage will always have VK_IMAGE_USAGE_TRANSFER_SRC_BIT set and so an intermediate staging image will be created when CopyDataFromImage is called.
    /// </para>
    /// </summary>
    public static bool AlwaysAllowCopyFromGpuImage = false;
   
    /// <summary>
    /// Gets the ImageCreateInfo that was used to create this GpuImage.
    /// </summary>
    public ImageCreateInfo ImageCreateInfo;

    private Image _image;
    /// <summary>
    /// Gets the Vulkan Image object.
    /// </summary>
    public Image Image
    {
        get => _image;
        private set => _image = value;
    }

    private ImageView _imageView;
    /// <summary>
    /// Gets the Vulkan ImageView object.
    /// </summary>
    public ImageView ImageView
    {
        get => _imageView;
        private set => _imageView = value;
    }

    private VulkanMemoryInfo _imageMemory;
    /// <summary>
    /// Gets VulkanMemoryInfo memory object.
    /// </summary>
    public VulkanMemoryInfo ImageMemory 
    {
        get => _imageMemory;
        private set => _imageMemory = value;
    }

    private MemoryPropertyFlags _memoryPropertyFlags;
    /// <summary>
    /// Gets the MemoryPropertyFlags used when creating this GpuImage.
    /// </summary>
    public MemoryPropertyFlags MemoryProperties
    {
        get => _memoryPropertyFlags;
        private set => _memoryPropertyFlags = value;
    }

    /// <summary>
    /// Gets the bool that shows whether the picture has some area that is transparent.
    /// </summary>
    public bool HasTransparentPixels 
    {
        get => _imageBoolProperties.HasFlag(ProcessingOptions.HasTransparentPixels);
        internal set
        {
            if (value) 
                _imageBoolProperties |= ProcessingOptions.HasTransparentPixels; 
            else
                _imageBoolProperties &= ~ProcessingOptions.HasTransparentPixels;
        }
    }

    /// <summary>
    /// Gets a boolean value that indicates whether the bitmap is already pre-multiplied with the first color.
    /// </summary>
    public bool IsPreMultipliedAlpha
    {
        get => _imageBoolProperties.HasFlag(ProcessingOptions.IsPreMultipliedAlpha);
        internal set
        {
            if (value) 
                _imageBoolProperties |= ProcessingOptions.IsPreMultipliedAlpha; 
            else
                _imageBoolProperties &= ~ProcessingOptions.IsPreMultipliedAlpha;
        }
    }
        
    /// <summary>
    /// Gets a boolean value that indicates whether this image was created with a dedicated memory allocation.
    /// </summary>
    public bool IsDedicatedAllocation
    {
        get => _imageBoolProperties.HasFlag(ProcessingOptions.IsDedicatedAllocation);
        init
        {
            if (value) 
                _imageBoolProperties |= ProcessingOptions.IsDedicatedAllocation;
            else
                _imageBoolProperties &= ~ProcessingOptions.IsDedicatedAllocation;
        }
    }

    /// <summary>
    /// Gets or internally sets a boolean value that indicates whether the GpuImage's data should be copied when it wll be required. The actual writing should be postponed for cases where image is immediatelly "overwritten" with CopyDataToImage.
    /// </summary>
    public bool IsDataWritePostponed
    {
        get => (_imageBoolProperties & ProcessingOptions.IsDataWritePostponed) != 0;
        internal set
        {
            if (value) 
                _imageBoolProperties |= ProcessingOptions.IsDataWritePostponed; 
            else
                _imageBoolProperties &= ~ProcessingOptions.IsDataWritePostponed;
        }
    }
    

    /// <summary>
    /// Gets a boolean value that indicates whether GpuImage has no mipmaps (only one mip level).
    /// </summary>
    public bool HasNoMipMaps => ImageCreateInfo.MipLevels <= 1;

    /// <summary>
    /// Gets a boolean value that indicates whether this GpuImage is cached in Scene
    /// </summary>
    public bool IsSceneCached
    {
        get => _imageBoolProperties.HasFlag(ProcessingOptions.IsSceneCached);
    }

    /// <summary>
    /// Gets a boolean value that indicates whether this GpuImage is cached in GpuDevice
    /// </summary>
    public bool IsGpuDeviceCached
    {
        get => _imageBoolProperties.HasFlag(ProcessingOptions.IsGpuDeviceCached);
    }

    /// <summary>
    /// Gets the width of the GpuImage.
    /// </summary>
    public int Width
    {
        get => (int)ImageCreateInfo.Extent.Width;
    }

    /// <summary>
    /// Gets the height of the GpuImage.
    /// </summary>
    public int Height
    {
        get => (int)ImageCreateInfo.Extent.Height;
    }

    /// <summary>
    /// Gets the depth of the GpuImage.
    /// </summary>
    public int Depth
    {
        get => (int)ImageCreateInfo.Extent.Depth;
    }

    /// <summary>
    /// Gets the memory size in bytes.
    /// </summary>
    public long MemorySize
    {
        get => ImageMemory.Size;
    }

    private readonly string _source;
    /// <summary>
    /// Gets the source (file name) of the GpuImage (or null if the image content was not read from a source).
    /// </summary>
    public string Source
    {
        get => _source;
        init => _source = value;
    }


    /// <summary>
    /// Create a new GpuImage object.
    /// </summary>
    /// <param name="vulkanDevice">parent VulkanDevice instance</param>
    /// <param name="width">width of the image</param>
    /// <param name="height">height of the image</param>
    /// <param name="format">image format</param>
    /// <param name="usage">ImageUsageFlags</param>
    /// <param name="memoryProperties">MemoryPropertyFlags</param>
    /// <param name="mipsCount">number of mipmap levels; by default there will be no mipmaps (mipsCount=1)</param>
    /// <param name="sampleCount">sample count</param>
    /// <param name="tiling">image tiling</param>
    /// <param name="initialImageLayout">initial image layout</param>
    /// <param name="aspectMask">aspect mask</param>
    /// <param name="createImageView">controls whether an image view is created in this method</param>
    /// <param name="memorySizeAlignment">allows defining additional memory alignment</param>
    /// <param name="isDedicatedAllocation">when true the memory for this image alone will be allocated</param>
    /// <param name="imageDepth">image depth for 3D images (for most of images depth is 1)</param>
    /// <param name="isCubeMap">when true the created images will be a cube map</param>
    /// <param name="name">name of the GpuImage (this is used for logging and exception messages)</param>
    /// <exception cref="ArgumentNullException">VulkanDevice is null</exception>
    /// <exception cref="ArgumentException">VulkanDevice is disposed or isCubeMap is true and imageDepth is not 1</exception>
    /// <exception cref="ArgumentOutOfRangeException">Width is not a positive number</exception>
    /// <exception cref="ArgumentOutOfRangeException">Height is not a positive number</exception>
    public GpuImage(VulkanDevice vulkanDevice,
                    int width, int height,
                    Format format,
                    ImageUsageFlags usage,
                    MemoryPropertyFlags memoryProperties = MemoryPropertyFlags.DeviceLocal,
                    int mipsCount = 1,
                    SampleCountFlags sampleCount = SampleCountFlags.SampleCount1,
                    ImageTiling tiling = ImageTiling.Optimal,
                    ImageLayout initialImageLayout = ImageLayout.Undefined,
                    ImageAspectFlags aspectMask = ImageAspectFlags.None,
                    bool createImageView = true,
                    int memorySizeAlignment = 0,
                    bool isDedicatedAllocation = false,
                    int imageDepth = 1,
                    bool isCubeMap = false,
                    string? name = null)
        : base(vulkanDevice, name: name)
    {
        if (vulkanDevice == null)
            throw new ArgumentNullException(nameof(vulkanDevice));

        if (vulkanDevice.IsDisposed)
            throw new ArgumentException("VulkanDevice is disposed", nameof(vulkanDevice));

        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "width must be a positive number");

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), "height must be a positive number");
        
        if (isCubeMap && imageDepth != 1)
            throw new ArgumentException("isCubeMap cannot be true if imageDepth is not 1", nameof(isCubeMap));

        var vk = vulkanDevice.Vk;

        if (memoryProperties == MemoryPropertyFlags.LazilyAllocated && !vulkanDevice.PhysicalDeviceDetails!.IsLazilyAllocatedMemoryTypeAvailable)
        {
            memoryProperties = MemoryPropertyFlags.DeviceLocal;
            usage &= ~ImageUsageFlags.TransientAttachment;
        }

        if (memoryProperties.HasFlag(MemoryPropertyFlags.HostCached) && !vulkanDevice.PhysicalDeviceDetails!.IsHostCachedMemoryTypeAvailable)
        {
            memoryProperties &= ~MemoryPropertyFlags.HostCached;
            memoryProperties |= MemoryPropertyFlags.HostCoherent;
        }
        
        
        if (AlwaysAllowCopyFromGpuImage && !usage.HasFlag(ImageUsageFlags.TransientAttachment))
            usage |= ImageUsageFlags.TransferSrc;


        var device = vulkanDevice.Device;

        if (mipsCount != 1)
        {
            var possibleMipsCount = GpuDevice.CalculateMipLevelsCount(width, height, format);

            if (mipsCount < 1)
                mipsCount = possibleMipsCount;
            else if (mipsCount > possibleMipsCount)
            {
                if (Log.Warn is not null)
                    Log.Warn.Write(s_sourceType, Id, $"Given mipsCount of {mipsCount} is to high for image size ({possibleMipsCount} is the max for {width}x{height} image). Image will be created with the max possible mipsCount");

                mipsCount = possibleMipsCount;
            }
        }
        
            
        var imageCreateInfo = new ImageCreateInfo()
        {
            SType       = StructureType.ImageCreateInfo,
            ImageType   = imageDepth > 1 ? ImageType.ImageType3D : ImageType.ImageType2D,
            Format      = format,
            Extent      = new Extent3D((uint)width, (uint)height, (uint)imageDepth),
            MipLevels   = (uint)mipsCount,
            ArrayLayers = isCubeMap ? 6 : (uint)1, // When image will be used with InstanceLayerCount of 2, then also ArrayLayers member of VkImageCreateInfo should be set to 2.
            Samples     = sampleCount,
            Tiling      = tiling,
            Usage       = usage,
            InitialLayout = initialImageLayout,
            Flags       = isCubeMap ? ImageCreateFlags.CubeCompatible : ImageCreateFlags.None,
            SharingMode = SharingMode.Exclusive, // VK_SHARING_MODE_EXCLUSIVE is the best for performance - https://github.com/KhronosGroup/Vulkan-Samples/blob/master/samples/api/multiview/README.md
        };

            
        Image image;
        var result = vk.CreateImage(device, &imageCreateInfo, null, &image);
        Log.LogAndCheckResult(result, s_sourceType, "CreateImage");

        Image = image; // keep it before allocating the memory (so we can dispose the image)
        accessFlags = AccessFlags.None;
        imageLayout = initialImageLayout;
        stageFlags  = PipelineStageFlags.TopOfPipe;

        ImageMemory = vulkanDevice.AllocateMemory(image, memoryProperties, isDedicatedAllocation: isDedicatedAllocation, exportMemoryHandleType: ExternalMemoryHandleTypeFlags.None, memorySizeAlignment: memorySizeAlignment, name: Name);
        ImageMemory.GpuMemory.BindImageMemory(image, ImageMemory.MemoryOffset, false);


        if (createImageView)
        {
            if (aspectMask == ImageAspectFlags.None)
                aspectMask = GetImageAspectFlags(format);
            
            var imageViewCreateInfo = new ImageViewCreateInfo()
            {
                SType = StructureType.ImageViewCreateInfo,
                Image = image,
                ViewType = isCubeMap ? ImageViewType.ImageViewTypeCube : imageDepth > 1 ? ImageViewType.ImageViewType3D : ImageViewType.ImageViewType2D,
                Format = format,
                Components = new ComponentMapping(ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity),
                SubresourceRange = new ImageSubresourceRange(aspectMask, 0, (uint)mipsCount, 0, (uint)(isCubeMap ? 6 : 1))
            };

            ImageView imageView;
            result = vk.CreateImageView(device, &imageViewCreateInfo, null, &imageView);
            Log.LogAndCheckResult(result, s_sourceType, "CreateImageView");

            ImageView = imageView;
        }

        if (name != null)
        {                
            image.SetName(vulkanDevice, name);
            
            if (createImageView)
                ImageView.SetName(vulkanDevice, name + "_ImageView");
        }

        ImageCreateInfo      = imageCreateInfo;
        MemoryProperties     = memoryProperties;
        _imageAspectFlags    = aspectMask;
        IsDedicatedAllocation = isDedicatedAllocation;
    }

    /// <summary>
    /// Create a new GpuImage with attached buffer with data.
    /// </summary>
    /// <param name="vulkanDevice">parent VulkanDevice instance</param>
    /// <param name="rawImageData">RawImageData that contains the image data</param>
    /// <param name="generateMipMaps">when true then mipmaps will be created for the image</param>
    /// <param name="imageSource">optional parameter that holds the source of the image data</param>
    /// <exception cref="ArgumentNullException">VulkanDevice or RawImageData is null</exception>
    /// <exception cref="ArgumentException">Data array length does not match length required by Width and Height of the image</exception>
    public GpuImage(VulkanDevice vulkanDevice, RawImageData rawImageData, bool generateMipMaps, string? imageSource = null)
        : this(vulkanDevice, 
               rawImageData.Width,
               rawImageData.Height,
               rawImageData.Format,
               usage: generateMipMaps ? ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled : ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled,
               memoryProperties: MemoryPropertyFlags.DeviceLocal,
               mipsCount: generateMipMaps ? 0 : 1,
               sampleCount: SampleCountFlags.SampleCount1,
               tiling: ImageTiling.Optimal,
               initialImageLayout: generateMipMaps ? ImageLayout.Preinitialized : ImageLayout.Undefined,
               aspectMask: ImageAspectFlags.None,
               createImageView: true,
               memorySizeAlignment: 0,
               isDedicatedAllocation: false,
               imageDepth: 1,
               isCubeMap: false,
               name: !string.IsNullOrEmpty(imageSource) ? Path.GetFileName(imageSource) : null)
    {
        Source                 = imageSource;
        HasTransparentPixels   = rawImageData.HasTransparentPixels ?? false;
        IsPreMultipliedAlpha   = rawImageData.IsPreMultipliedAlpha ?? false;

        CopyDataToImage(rawImageData.Data, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.ShaderRead, PipelineStageFlags.FragmentShader);
    }


    /// <summary>
    /// Create a new GpuImage with attached buffer with data.
    /// </summary>
    /// <param name="vulkanDevice">parent VulkanDevice instance</param>
    /// <param name="rawImageData">RawImageData that contains the image data</param>
    /// <param name="generateMipMaps">when true then mipmaps will be created for the image</param>
    /// <param name="createImageView">true for image view creation</param>
    /// <param name="imageUsage">image usage flags</param>
    /// <param name="accessFlags">access flags</param>
    /// <param name="imageLayout">image layout</param>
    /// <param name="stageFlags">pipeline stages</param>
    /// <param name="imageSource">optional parameter that holds the source of the image data</param>
    public GpuImage(VulkanDevice vulkanDevice, RawImageData rawImageData, bool generateMipMaps = true, bool createImageView = true, ImageUsageFlags imageUsage = ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled, AccessFlags accessFlags = AccessFlags.ShaderRead, ImageLayout imageLayout  = ImageLayout.ShaderReadOnlyOptimal, PipelineStageFlags stageFlags = PipelineStageFlags.FragmentShader, string? imageSource = null)
        : this(vulkanDevice, 
            rawImageData.Width,
            rawImageData.Height,
            rawImageData.Format,
            memoryProperties: MemoryPropertyFlags.DeviceLocal,
            usage: imageUsage,
            mipsCount: generateMipMaps ? 0 : 1,
            sampleCount: SampleCountFlags.SampleCount1,
            tiling: ImageTiling.Optimal,
            initialImageLayout: generateMipMaps ? ImageLayout.Preinitialized : ImageLayout.Undefined,
            aspectMask: ImageAspectFlags.None,
            createImageView: createImageView,
            memorySizeAlignment: 0,
            isDedicatedAllocation: false,
            imageDepth: 1,
            isCubeMap: false,
            name: !string.IsNullOrEmpty(imageSource) ? Path.GetFileName(imageSource) : null)
    {
        Source                 = imageSource;
        HasTransparentPixels   = rawImageData.HasTransparentPixels ?? false;
        IsPreMultipliedAlpha   = rawImageData.IsPreMultipliedAlpha ?? false;

        CopyDataToImage(rawImageData.Data, imageLayout, accessFlags, stageFlags);
    }


    // Create GpuImage with existing image
    internal GpuImage(VulkanDevice vulkanDevice,
                      Image image,
                      ImageView imageView,
                      VulkanMemoryInfo imageMemory,
                      int width, int height,
                      Format format, ImageAspectFlags imageAspectFlags, ImageUsageFlags imageUsageFlags,
                      int mipsCount, SampleCountFlags sampleCount, ImageTiling tiling,
                      ImageLayout currentImageLayout, AccessFlags currentImageAccessMask, PipelineStageFlags currentImageStageMask,
                      ExternalMemoryHandleTypeFlags externalMemoryHandleTypeFlags = ExternalMemoryHandleTypeFlags.None,
                      string? name = null)
        : base(vulkanDevice, name: name)
    {
        Image                   = image;
        ImageView               = imageView;
        imageLayout             = currentImageLayout;
        accessFlags             = currentImageAccessMask;
        stageFlags              = currentImageStageMask;
        MemoryProperties        = imageMemory.GetMemoryProperties(vulkanDevice.PhysicalDeviceDetails);
        ImageMemory             = imageMemory;

        ImageCreateInfo = new ImageCreateInfo()
        {
            SType           = StructureType.ImageCreateInfo,
            ImageType       = ImageType.ImageType2D,
            Format          = format,
            Extent          = new Extent3D((uint)width, (uint)height, 1),
            MipLevels       = (uint)mipsCount,
            ArrayLayers     = 1,
            Samples         = sampleCount,
            Tiling          = tiling,
            Usage           = imageUsageFlags,
            InitialLayout   = ImageLayout.Undefined,
            Flags           = ImageCreateFlags.None
        };

        _imageAspectFlags = imageAspectFlags;
        _externalMemoryHandleTypeFlags = externalMemoryHandleTypeFlags;
    }

    // Constructor for CopyWithNewImageView method
    private GpuImage(GpuImage parentGpuImage, string? name = null) : base(parentGpuImage.GpuDevice, name ?? parentGpuImage.Name)
    {
        if (parentGpuImage.IsDisposed)
            throw new ArgumentException("GpuImage is disposed", nameof(parentGpuImage));

        _imageAspectFlags       = parentGpuImage._imageAspectFlags;
        _mipsCount              = parentGpuImage._mipsCount;
        imageLayout             = parentGpuImage.imageLayout;
        accessFlags             = parentGpuImage.accessFlags;
        stageFlags              = parentGpuImage.stageFlags;

        ImageCreateInfo         = parentGpuImage.ImageCreateInfo;
        Image                   = parentGpuImage.Image;
        ImageView               = parentGpuImage.ImageView;
        ImageMemory             = parentGpuImage.ImageMemory;
        MemoryProperties        = parentGpuImage.MemoryProperties;
        ImageMemory             = parentGpuImage.ImageMemory;
        Source                  = parentGpuImage.Source;
        _imageBoolProperties    = parentGpuImage._imageBoolProperties;

        _externalMemoryHandleTypeFlags = parentGpuImage._externalMemoryHandleTypeFlags;

        _copiedOriginal = parentGpuImage;
        parentGpuImage.Disposing += ParentGpuImageOnDisposingCopiedOriginal;
    }

    /// <summary>
    /// Copy this GpuImage with new image view.
    /// <para>
    /// You can use this for example to create a TextureArray image view (ImageViewType.ImageViewType2DArray).
    /// </para>
    /// </summary>
    /// <param name="viewType">ImageViewType</param>
    /// <param name="baseArrayLayer">base array layer</param>
    /// <param name="layerCount">layer count</param>
    /// <param name="name">name</param>
    /// <returns>new GpuImage</returns>
    public GpuImage CopyWithNewImageView(ImageViewType viewType, int baseArrayLayer = 0, int layerCount = 1, string? name = null)
    {
        var image    = new GpuImage(this, name);

        var viewCreateInfo = new ImageViewCreateInfo()
        {
                SType = StructureType.ImageViewCreateInfo,
                Image = Image,
                ViewType = viewType,
                Format = ImageCreateInfo.Format,
                Components = new ComponentMapping(ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity),
                SubresourceRange = new ImageSubresourceRange(_imageAspectFlags, 0, ImageCreateInfo.MipLevels, (uint)baseArrayLayer, (uint)layerCount)
        };

        ImageView imageView;
        var result = GpuDevice!.Vk.CreateImageView(GpuDevice.Device, &viewCreateInfo, null, &imageView);
        Log.LogAndCheckResult(result, s_sourceType, "CreateImageView");

        image.ImageView = imageView;
        image._imageBoolProperties |= ProcessingOptions.ImageViewWasCopied;

        return image;
    }




    /// <summary>
    /// Gets the image layout and returns the RowStride.
    /// <para>When GpuImage is created with usage that includes TransferSrc and MemoryPropertyFlags include HostVisible then the function CopyDataFromImage
    /// will copy the GpuImage's data directly from the image's memory. In this case the RowStride might be larger than image width.</para>
    /// </summary>
    /// <param name="mipLevel">optional parameter for images that use mip levels.</param>
    /// <returns>image row stride</returns>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    public int GetImageRowStride(int mipLevel = 0)
    {
        var imageSubResourceLayout = GetImageLayout(mipLevel);
        return (int)imageSubResourceLayout.RowPitch;
    }

    /// <summary>
    /// Gets the image layout.
    /// </summary>
    /// <param name="mipLevel">optional parameter for images that use mip levels</param>
    /// <returns>SubresourceLayout</returns>
    public SubresourceLayout GetImageLayout(int mipLevel = 0)
    {
        CheckIfDisposed();

        var imageSubResource = new ImageSubresource()
        {
            AspectMask = ImageAspectFlags.Color,
            MipLevel = (uint)mipLevel,
            ArrayLayer = 0
        };

        SubresourceLayout imageSubResourceLayout;
        GpuDevice!.Vk.GetImageSubresourceLayout(GpuDevice.Device, Image, &imageSubResource, &imageSubResourceLayout);

        return imageSubResourceLayout;
    }

    /// <summary>
    /// Gets the ImageAspectFlags for the passed format.
    /// </summary>
    /// <param name="format">given format</param>
    /// <returns>ImageAspectFlags</returns>
    public static ImageAspectFlags GetImageAspectFlags(Format format)
    {
        ImageAspectFlags imageAspectFlags;

        // When VkImageView is used as VkAttachmentDescription, then its VkImageViewCreateInfo.format must match VkAttachmentDescription.format
        if (Array.IndexOf(VulkanDevice.PossibleDepthStencilFormats, format) != -1)
            imageAspectFlags = ImageAspectFlags.Depth | ImageAspectFlags.Stencil;
        else if (Array.IndexOf(VulkanDevice.PossibleDepthFormats, format) != -1)
            imageAspectFlags = ImageAspectFlags.Depth;
        else
            imageAspectFlags = ImageAspectFlags.Color;

        return imageAspectFlags;
    }


    /// <summary>
    /// Resize the GpuImage.
    /// </summary>
    /// <param name="newWidth">new width</param>
    /// <param name="newHeight">new height</param>
    /// <param name="forceReallocateMemory">forece memory reallocation (by default this is false with this the memory is only reallocated when really needed)</param>
    /// <exception cref="ArgumentOutOfRangeException">trying to set negative width or height</exception>
    /// <exception cref="SharpEngineException">GpuDevice is null</exception>
    public void Resize(int newWidth, int newHeight, bool forceReallocateMemory = false)
    {
        if (newWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(newWidth));

        if (newHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(newHeight));
        
        if (newWidth == Width && newHeight == Height)
            return; // already in the desired size

        CheckIfDisposed();

        var gpuDevice = GpuDevice!;

        if (gpuDevice == null)
            throw new SharpEngineException("gpuDevice is null");

        var vk        = gpuDevice.Vk;
        var device    = gpuDevice.Device;

        var oldImageCreateInfo = ImageCreateInfo;
        var imageCreateInfo = oldImageCreateInfo;
        imageCreateInfo.Extent = new Extent3D()
        {
            Width = (uint)newWidth,
            Height = (uint)newHeight,
            Depth = 1
        };

        var useExternalMemoryHandleType = _externalMemoryHandleTypeFlags != ExternalMemoryHandleTypeFlags.None;

        var externalMemoryImageCreateInfo = new ExternalMemoryImageCreateInfo()
        {
            SType       = StructureType.ExternalMemoryImageCreateInfo,
            HandleTypes = _externalMemoryHandleTypeFlags,
        };

        if (useExternalMemoryHandleType)
            imageCreateInfo.PNext = &externalMemoryImageCreateInfo;

        
        var hasImageView = ImageView.IsNotNull();

        // Dispose before recreating it
        if (hasImageView)
            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_imageView.Handle, typeof(ImageView)); // dispose of old object at the end of the frame
        
        gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_image.Handle, typeof(Image)); // dispose of old object at the end of the frame
        
        
        // Create a new image
        Image image;
        var result = vk.CreateImage(device, &imageCreateInfo, null, &image);
        Log.LogAndCheckResult(result, s_sourceType, "CreateImage failed");

        Image = image; // keep it before allocating the memory (if this throws then the image will still be disposed)

        MemoryRequirements memoryRequirements;
        vk.GetImageMemoryRequirements(device, image, &memoryRequirements);

        // when memory size requirmeent is less than half of the previous block size, reallocate anyway
        if (forceReallocateMemory || IsDedicatedAllocation || (ulong)ImageMemory.Size < memoryRequirements.Size || memoryRequirements.Size * 2 < (ulong)ImageMemory.Size)
        {
            // realeased memory cannot be reused for at least 2 more frames (so GPU has enough time to release the old contents)
            gpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(ImageMemory);
            ImageMemory.MarkDisposed(); // mark it as disposed

            ImageMemory = gpuDevice.AllocateMemory(image, MemoryProperties, isDedicatedAllocation: IsDedicatedAllocation, exportMemoryHandleType: _externalMemoryHandleTypeFlags, memorySizeAlignment: _mipsCount, name: Name);
        }

        ImageMemory.GpuMemory.BindImageMemory(image, ImageMemory.MemoryOffset, IsDedicatedAllocation);
        

        // Recreate image view
        if (hasImageView)
        {
            var imageViewCreateInfo = new ImageViewCreateInfo()
            {
                SType = StructureType.ImageViewCreateInfo,
                Image      = image,
                ViewType   = ImageViewType.ImageViewType2D,
                Format     = imageCreateInfo.Format,
                Components = new ComponentMapping(ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity,
                                                  ComponentSwizzle.Identity),
                SubresourceRange = new ImageSubresourceRange(_imageAspectFlags, 0, 1, 0, 1)
            };

            ImageView imageView;
            result = vk.CreateImageView(device, &imageViewCreateInfo, null, &imageView);
            Log.LogAndCheckResult(result, s_sourceType, "CreateImageView");

            ImageView = imageView;
        }

        accessFlags = AccessFlags.None;
        imageLayout = imageCreateInfo.InitialLayout;
        stageFlags  = PipelineStageFlags.TopOfPipe;


        if (Name != null)
        {
            image.SetName(gpuDevice, Name);
            
            if (hasImageView)
                ImageView.SetName(gpuDevice, Name + "_ImageView");
        }

        ImageCreateInfo = imageCreateInfo;
    }

    /// <summary>
    /// Informs SharpEngine that the image was rendered in a render pass and has now a new layout that needs to be used for next rendering operations.
    /// </summary>
    /// <param name="finalImageLayout">new layout</param>
    /// <param name="accessMask">access mask</param>
    /// <param name="stageMask">stage mask</param>
    public void ReportRenderPassFinished(ImageLayout finalImageLayout, AccessFlags accessMask = AccessFlags.ColorAttachmentWrite, PipelineStageFlags stageMask = PipelineStageFlags.ColorAttachmentOutput)
    {
        imageLayout = finalImageLayout;
        accessFlags = accessMask;
        stageFlags  = stageMask;
    }

    /// <summary>
    /// Copy GpuImages data to RawImageData.
    /// <para>
    /// When MemoryPropertyFlags used when creating the source GpuImage include MemoryPropertyFlags.HostVisible, the data is read directly from the image's memory.
    /// </para>
    /// <para>
    /// Optionally you can also specify the row stride for the data array or hold returned RawImageData's Stride property.
    /// If given rowStride or returned Stride is not zero the length of the buffer is:
    /// <br/>
    /// `height * rowStride`
    /// </para>
    /// <para>
    /// If GpuImage image was created with the VK_IMAGE_USAGE_TRANSFER_SRC_BIT flag and memory is not mapped to host-visible memory, a staging image will be created and then the data will be copied from this staging image.
    /// </para>
    /// </summary>
    /// <returns>RawImageData or null when GpuImage does not have VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT flag and also VK_IMAGE_USAGE_TRANSFER_SRC_BIT flag is not set (you can use GpuImage.AlwaysAllowCopyFromGpuImage or set the flag manually when creating the GpuImage)</returns>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    public RawImageData? CopyDataFromImage()
    {
        CheckIfDisposed();

        GpuImage? copyImageBuffer = null;
        try
        {
            if (MemoryProperties.HasFlag(MemoryPropertyFlags.HostVisible))
            {
                // we can read memory directly
                copyImageBuffer = this;
            }
            else
            {
                // create a copy of GpuImage
                if ((ImageCreateInfo.Usage & ImageUsageFlags.TransferSrc) == 0)
                    return null;

                // create a new image in host visible memory
                // then copy the content of this image to the staging image
               
                copyImageBuffer = CopyAndMakeHostVisible();
            }

            var imageLayout = copyImageBuffer.GetImageLayout();
            var rowStride   = (int)imageLayout.RowPitch;
            var memoryOffset = (int)imageLayout.Offset;
            var size        = (int)copyImageBuffer.MemorySize - memoryOffset;
            
            var imageData = new byte[size];

            copyImageBuffer.CopyDataFromImage(imageData, memoryOffset, size);

            var rawImageData = new RawImageData(Width, Height, rowStride, ImageCreateInfo.Format, imageData)
            {
                IsPreMultipliedAlpha = IsPreMultipliedAlpha,
                HasTransparentPixels = HasTransparentPixels
            };

            return rawImageData;
        }
        finally
        {
            if (copyImageBuffer is not null && !ReferenceEquals(this, copyImageBuffer))
                copyImageBuffer.Dispose();
        }
    }

    /// <summary>
    /// Copy the GpuImage's data to the given byte array.
    /// </summary>
    /// <returns>true when the data was copied; false when GpuImage does not have VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT flag and also VK_IMAGE_USAGE_TRANSFER_SRC_BIT flag is not set (you can use GpuImage.AlwaysAllowCopyFromGpuImage or set the flag manually when creating the GpuImage)</returns>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">size is larger than the memory size or data array is smaller than size</exception>
    public bool CopyDataFromImage(byte[] data, long offset = 0, int size = -1, bool leaveMemoryMapped = false)
    {
        CheckIfDisposed();

        if (data == null)
            throw new ArgumentNullException(nameof(data));

        GpuImage? copyImageBuffer = null;
        try
        {
            if (MemoryProperties.HasFlag(MemoryPropertyFlags.HostVisible))
            {
                // we can read memory directly
                copyImageBuffer = this;
            }
            else
            {
                // create a copy of GpuImage
                if ((ImageCreateInfo.Usage & ImageUsageFlags.TransferSrc) == 0)
                    return false;

                // create a new image in host visible memory
                // then copy the content of this image to the staging image
                copyImageBuffer = CopyAndMakeHostVisible();
            }


            if (size <= 0)
                size = (int)copyImageBuffer.ImageMemory.Size;
            else if (size > (long)copyImageBuffer.ImageMemory.Size)
                throw new ArgumentException($"The given size of {size} is larger than the GpuImage's memory size ({copyImageBuffer.ImageMemory.Size}).");

            if (data.Length < size)
                throw new ArgumentException($"Byte array's length ({size}) is smaller than expected buffer's memory size.");
            

            var mappedMemorySpan = copyImageBuffer.GetMappedMemorySpan(offset, size);
            
            mappedMemorySpan.CopyTo(data);

            if (!leaveMemoryMapped || !ReferenceEquals(this, copyImageBuffer)) 
                UnmapMemory();
        }
        finally
        {
            if (copyImageBuffer is not null && !ReferenceEquals(this, copyImageBuffer))
                copyImageBuffer.Dispose();
        }

        return true;
    }

    private GpuImage CopyAndMakeHostVisible()
    {
        // create a new image in host visible memory
        // then copy the content of this image to the staging image

        var gpuDevice    = GpuDevice!;
        var imageWidth   = Width;
        var imageHeight  = Height;
        var imageFormat  = ImageCreateInfo.Format;

        var stagingImage = new GpuImage(gpuDevice, imageWidth, imageHeight, imageFormat, ImageUsageFlags.TransferDst,
                                        memoryProperties: MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent,
                                        mipsCount: 1,
                                        sampleCount: SampleCountFlags.SampleCount1,
                                        tiling: ImageTiling.Linear,
                                        initialImageLayout: ImageLayout.Undefined, // we will copy to it so initial imageLayout can be undefined
                                        aspectMask: ImageAspectFlags.None,
                                        createImageView: false,
                                        memorySizeAlignment: 0,
                                        isDedicatedAllocation: true,
                                        imageDepth: 1,
                                        isCubeMap: false,
                                        name: "Copied image")
        {
            IsPreMultipliedAlpha = true
        };

        var commandBuffer = gpuDevice.BeginGraphicsCommands();

        var imageCopy = new ImageCopy()
        {
            SrcSubresource =
            {
                AspectMask = ImageAspectFlags.Color,
                LayerCount = 1
            },
            DstSubresource =
            {
                AspectMask = ImageAspectFlags.Color,
                LayerCount = 1
            },
            Extent =
            {
                Width  = (uint)imageWidth,
                Height = (uint)imageHeight,
                Depth  = 1
            }
        };

        // transition the destination image to copy
        gpuDevice.InsertImageMemoryBarrier(commandBuffer,
                                           stagingImage.Image,
                                           AccessFlags.None,
                                           AccessFlags.TransferWrite,
                                           ImageLayout.Undefined, ImageLayout.TransferDstOptimal,
                                           PipelineStageFlags.Host, PipelineStageFlags.Transfer, new ImageSubresourceRange()
                                           {
                                               AspectMask = ImageAspectFlags.Color,
                                               BaseMipLevel = 0,
                                               LevelCount = 1,
                                               BaseArrayLayer = 0,
                                               LayerCount = 1
                                           });

        // transition source image to copy
        var currentImageLayout = imageLayout;
        var currentImageAccessMask = accessFlags;
        var currentImageStageMask = stageFlags;

        if (imageLayout != ImageLayout.TransferSrcOptimal)
        {
            gpuDevice.InsertImageMemoryBarrier(commandBuffer,
                Image,
                currentImageAccessMask,
                AccessFlags.TransferRead,
                currentImageLayout, ImageLayout.TransferSrcOptimal,
                currentImageStageMask, PipelineStageFlags.Transfer, new ImageSubresourceRange()
                {
                    AspectMask = ImageAspectFlags.Color,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                });
        }

        gpuDevice.Vk.CmdCopyImage(commandBuffer, Image, ImageLayout.TransferSrcOptimal, stagingImage.Image, ImageLayout.TransferDstOptimal, 1, &imageCopy);

        // transition the destination image to genral layout
        gpuDevice.InsertImageMemoryBarrier(commandBuffer,
                                           stagingImage.Image,
                                           AccessFlags.TransferWrite,
                                           AccessFlags.HostRead,
                                           ImageLayout.TransferDstOptimal,
                                           ImageLayout.General,
                                           PipelineStageFlags.Transfer,
                                           PipelineStageFlags.Host,
                                           new ImageSubresourceRange()
                                           {
                                               AspectMask = ImageAspectFlags.Color,
                                               BaseMipLevel = 0,
                                               LevelCount = 1,
                                               BaseArrayLayer = 0,
                                               LayerCount = 1
                                           });

        // transition source image back
        switch (currentImageLayout)
        {
            case ImageLayout.Undefined:
            case ImageLayout.Preinitialized:
            case ImageLayout.TransferSrcOptimal: // layout is already correct
                break;
            default:
                gpuDevice.InsertImageMemoryBarrier(commandBuffer,
                                                   Image,
                                                   AccessFlags.TransferRead,
                                                   currentImageAccessMask,
                                                   ImageLayout.TransferSrcOptimal,
                                                   currentImageLayout,
                                                   PipelineStageFlags.Transfer,
                                                   currentImageStageMask, new ImageSubresourceRange()
                                                   {
                                                       AspectMask     = ImageAspectFlags.Color,
                                                       BaseMipLevel   = 0,
                                                       LevelCount     = 1,
                                                       BaseArrayLayer = 0,
                                                       LayerCount     = 1
                                                   });
                break;
        }


        gpuDevice.EndGraphicsCommands(true, true);

        return stagingImage;
    }


    /// <summary>
    /// Returns a Span that allows accessing the mapped memory as array.
    /// <para>
    /// This is a shortcut to the GetMappedMemorySpan(0, MemorySize) method. This means returned Span includes the whole memory of GpuImage.
    /// </para>
    /// </summary>
    /// <returns>Span that allows accessing the mapped memory</returns>
    public Span<byte> GetMappedMemorySpan()
    {
        return new Span<byte>(GetMappedMemoryPtr().ToPointer(), (int)_mappedMemorySize);
    }

    /// <summary>
    /// Returns a Span that allows accessing the mapped memory as array.
    /// </summary>
    /// <returns>Span that allows accessing the mapped memory</returns>
    public Span<byte> GetMappedMemorySpan(long offset, long size)
    {
        return new Span<byte>(GetMappedMemoryPtr(offset, size).ToPointer(), (int)_mappedMemorySize);
    }
    

    /// <summary>
    /// Returns a pointer that can be used to access the directly mapped memory.
    /// <para>
    /// Use GetMemoryMappedPtr() to write/read the memory.
    /// </para>
    /// </summary>
    /// <returns>mapped memory pointer</returns>
    public IntPtr GetMappedMemoryPtr()
    {
        return GetMappedMemoryPtr(0, ImageMemory.Size);
    }

    /// <summary>
    /// Returns a pointer that can be used to access directly mapped memory.
    /// <para>
    /// Use GetMemoryMappedPtr() to write/read the memory.
    /// </para>
    /// </summary>
    /// <param name="offset">offset in the image's memory</param>
    /// <param name="size">size to map</param>
    /// <returns>mapped memory pointer</returns>
    /// <exception cref="ObjectDisposedException">This GpuImage is disposed</exception>
    /// <exception cref="InvalidOperationException">This GpuImage was created without MemoryPropertyFlags.HostVisible flag or its memory is used from other GpuImage</exception>
    /// <exception cref="ArgumentOutOfRangeException">size or offset is invalid</exception>
    public IntPtr GetMappedMemoryPtr(long offset, long size)
    {
        CheckIfDisposed();

        if (_copiedOriginal is not null)
            throw new InvalidOperationException("Cannot map memory for a GpuImage that is created from another GpuImage");

        if ((MemoryProperties & MemoryPropertyFlags.HostVisible) == 0)
        {
            throw new InvalidOperationException($"Cannot map GpuImage memory because GpuImage is created with {MemoryProperties} flags. MapMemory is allowed only for memory created with {nameof(MemoryPropertyFlags.HostVisible)} flags");
        }

        if (size < 0 || size > ImageMemory.Size)
            throw new ArgumentOutOfRangeException(nameof(size));

        if (offset < 0 || offset + size > ImageMemory.Size)
            throw new ArgumentOutOfRangeException(nameof(offset));

        if (_mappedMemoryPtr != IntPtr.Zero)
        {
            if (size == _mappedMemorySize && _mappedMemoryOffset == offset)
                return _mappedMemoryPtr;
            else
                UnmapMemory();
        }
           
        var nsMappedMemoryPtr = ImageMemory.GpuMemory.MapMemory((ulong)offset, (ulong)size);

        _mappedMemoryPtr = (IntPtr)nsMappedMemoryPtr;
        _mappedMemoryOffset = offset;
        _mappedMemorySize = size;
        
        return _mappedMemoryPtr;
    }
        
    /// <summary>
    /// Indicates that the application has finished accessing memory that was mapped with <see cref="GetMappedMemorySpan()"/> or <see cref="GetMappedMemoryPtr()"/>.
    /// </summary>
    public void UnmapMemory()
    {
        // nothing to do - no memory is mapped
        if (_mappedMemoryPtr == IntPtr.Zero)
            return;

        CheckIfDisposed();

        if (GpuDevice is not null && GpuDevice.Device.IsNotNull() && ImageMemory.DeviceMemory.IsNotNull())
            ImageMemory.GpuMemory.UnmapMemory();

        _mappedMemoryPtr = IntPtr.Zero;
        _mappedMemorySize = 0;
        _mappedMemoryOffset = 0;
    }

    /// <summary>
    /// Copies RGBA byte data to the GpuImage (It can also copy mipmaps but they need to be already created).
    /// <para>
    /// The length of given byte array must be equal to the image width and height.
    /// </para>
    /// </summary>
    /// <param name="data">byte array to copy from</param>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public void CopyDataToImage(byte[] data)
    {
        CheckIfDisposed();
        
        GpuDevice!.CopyDataToGpuImage(Image, Width, Height, (int)ImageCreateInfo.MipLevels,
                                      accessFlags,
                                      imageLayout,
                                      stageFlags,
                                      ImageMemory.DeviceMemory,
                                      (int)ImageMemory.Size,
                                      data,
                                      imageLayout,
                                      accessFlags,
                                      stageFlags,
                                      imageDepth: 1);
    }

    /// <summary>
    /// Copies RGBA byte data to the GpuImage.
    /// <para>
    /// The length of given byte array must be equal to the image width and height.
    /// </para>
    /// </summary>
    /// <param name="data">byte array to copy from</param>
    /// <param name="transitionImageToShaderReadOnlyOptimalLayout">if we do not intend to generate mipmaps, then pass true for transitionImageToShaderReadOnlyOptimalLayout. In this case SharpEngine will transition image to ShaderReadOnlyOptimal layout at the end of the copying that is optimal for use in GpuMaterialBase shaders.</param>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public void CopyDataToImage(byte[] data, bool transitionImageToShaderReadOnlyOptimalLayout)
    {
        CheckIfDisposed();

        ImageLayout newImageLayout;
        AccessFlags newAccessFlags;
        PipelineStageFlags newStageFlags;

        if (transitionImageToShaderReadOnlyOptimalLayout)
        {
            newImageLayout = ImageLayout.ShaderReadOnlyOptimal;
            newAccessFlags = AccessFlags.ShaderRead;
            newStageFlags  = PipelineStageFlags.FragmentShader;
        }
        else
        {
            newImageLayout = ImageLayout.TransferSrcOptimal;
            newAccessFlags = AccessFlags.TransferRead;
            newStageFlags = PipelineStageFlags.Transfer;
        }

        GpuDevice!.CopyDataToGpuImage(Image, Width, Height, (int)ImageCreateInfo.MipLevels,
                                      accessFlags,
                                      imageLayout,
                                      stageFlags,
                                      ImageMemory.DeviceMemory,
                                      (int)ImageMemory.Size,
                                      data,
                                      newImageLayout, newAccessFlags, newStageFlags, imageDepth: Depth);

        imageLayout = newImageLayout;
        accessFlags = newAccessFlags;
        stageFlags  = newStageFlags;
    }
    
    /// <summary>
    /// Copies RGBA byte data to the GpuImage.
    /// </summary>
    /// <param name="commandBuffer">reference to command buffer</param>
    /// <param name="stagingBuffer">GpuBuffer that is created for this purpose of this action</param>
    /// <param name="data">byte array to copy from</param>
    /// <param name="newLayout">final image layout</param>
    /// <param name="newAccessFlags">image access flags</param>
    /// <param name="newStageFlags">image stage flags</param>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public void CopyDataToImage(CommandBuffer commandBuffer, GpuBuffer stagingBuffer, byte[] data, ImageLayout newLayout, AccessFlags newAccessFlags, PipelineStageFlags newStageFlags, uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
    {
        CheckIfDisposed();

        if (commandBuffer.IsNull())
            throw new ArgumentNullException(nameof(commandBuffer));

        ArgumentNullException.ThrowIfNull(stagingBuffer);
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length > ImageMemory.Size)
            throw new ArgumentException($"Cannot copy data because image memory size ({ImageMemory.Size}) is smaller than data length ({data.Length})");

        if (data.Length > stagingBuffer.BufferSize)
            throw new ArgumentException($"Cannot copy data to staging buffer because staging buffer size ({stagingBuffer.BufferSize}) is smaller than data length ({data.Length})");

        GpuDevice!.CopyDataToImage(commandBuffer, Image, Width, Height, (int)ImageCreateInfo.MipLevels,
                                   accessFlags,
                                   imageLayout,
                                   stageFlags,
                                   stagingBuffer,
                                   newLayout, newAccessFlags, newStageFlags,
                                   srcQueueFamilyIndex, dstQueueFamilyIndex, imageDepth: 1);

        imageLayout = newLayout;
        accessFlags = newAccessFlags;
        stageFlags  = newStageFlags;
    }

    /// <summary>
    /// Copies RGBA byte data to the GpuImage.
    /// </summary>
    /// <param name="data">byte array to copy from</param>
    /// <param name="newLayout">final image layout</param>
    /// <param name="newAccessFlags">image access flags</param>
    /// <param name="newStageFlags">image stage flags</param>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public void CopyDataToImage(byte[] data, ImageLayout newLayout, AccessFlags newAccessFlags, PipelineStageFlags newStageFlags)
    {
        CheckIfDisposed();

        GpuDevice!.CopyDataToGpuImage(Image, Width, Height, (int)ImageCreateInfo.MipLevels,
                                      accessFlags,
                                      imageLayout,
                                      stageFlags,
                                      ImageMemory.DeviceMemory,
                                      (int)ImageMemory.Size,
                                       data,
                                      newLayout, newAccessFlags, newStageFlags, imageDepth: 1);

        imageLayout = newLayout;
        accessFlags = newAccessFlags;
        stageFlags  = newStageFlags;
    }

    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread.
    /// <para>
    /// This function copies the data to the GpuImage and then calls the dataCopiedCallback method on the main thread.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    [Obsolete("CopyDataToImageAsync method that use callback and is not awaitable was renamed to CopyDataToImage. Use CopyDataToImageAsync with await, or use CopyDataToImage when you need a callback action.")]
    public void CopyDataToImageAsync(RawImageData imageData, bool transitionImageToShaderReadOnlyOptimalLayout, Action<GpuImage> dataCopiedCallback)
    {
        CopyDataToImageAsync(imageData, 
                             transitionImageToShaderReadOnlyOptimalLayout ? ImageLayout.ShaderReadOnlyOptimal : ImageLayout.TransferSrcOptimal, 
                             transitionImageToShaderReadOnlyOptimalLayout ? AccessFlags.ShaderRead : AccessFlags.TransferRead,
                             transitionImageToShaderReadOnlyOptimalLayout ? PipelineStageFlags.FragmentShader : PipelineStageFlags.Transfer, 
                             dataCopiedCallback);
    }
    
    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread.
    /// <para>
    /// This function copies the data to the GpuImage and then calls the dataCopiedCallback method on the main thread.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    [Obsolete("CopyDataToImageAsync method that use callback and is not awaitable was renamed to CopyDataToImage. Use CopyDataToImageAsync with await, or use CopyDataToImage when you need a callback action.")]
    public void CopyDataToImageAsync(RawImageData imageData, ImageLayout newLayout, AccessFlags newAccessFlags, PipelineStageFlags newStageFlags, Action<GpuImage> dataCopiedCallback)
    {
        CopyDataToImage(imageData, newLayout, newAccessFlags, newStageFlags, dataCopiedCallback);
    }

    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread.
    /// <para>
    /// This function copies the data to the GpuImage and then calls the dataCopiedCallback method on the main thread.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public void CopyDataToImage(RawImageData imageData, bool transitionImageToShaderReadOnlyOptimalLayout, Action<GpuImage>? dataCopiedCallback)
    {
        CopyDataToImage(imageData, 
                        transitionImageToShaderReadOnlyOptimalLayout ? ImageLayout.ShaderReadOnlyOptimal : ImageLayout.TransferSrcOptimal, 
                        transitionImageToShaderReadOnlyOptimalLayout ? AccessFlags.ShaderRead : AccessFlags.TransferRead,
                        transitionImageToShaderReadOnlyOptimalLayout ? PipelineStageFlags.FragmentShader : PipelineStageFlags.Transfer, 
                        dataCopiedCallback);
    }

    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread and that can be awaited.
    /// <para>
    /// This method copies the data to the GpuImage and then returns this GpuImage via the returned Task.
    /// </para>
    /// <para>
    /// <b>Note:</b> this method will not return until the rendering frame is rendered and so before awaiting of this method you should not wait for the scene rendering and call EndDraw for the wanted frame view.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public Task<GpuImage> CopyDataToImageAsync(RawImageData imageData, bool transitionImageToShaderReadOnlyOptimalLayout)
    {
        return CopyDataToImageAsync(imageData, 
                                          transitionImageToShaderReadOnlyOptimalLayout ? ImageLayout.ShaderReadOnlyOptimal : ImageLayout.TransferSrcOptimal, 
                                          transitionImageToShaderReadOnlyOptimalLayout ? AccessFlags.ShaderRead : AccessFlags.TransferRead,
                                          transitionImageToShaderReadOnlyOptimalLayout ? PipelineStageFlags.FragmentShader : PipelineStageFlags.Transfer);
    }


    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread.
    /// <para>
    /// This function copies the data to the GpuImage and then calls the dataCopiedCallback method on the main thread.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">This GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">When length of imageData is different than expected, when RawImageData is not in RGBA format</exception>
    public void CopyDataToImage(RawImageData imageData, ImageLayout newLayout, AccessFlags newAccessFlags, PipelineStageFlags newStageFlags, Action<GpuImage>? dataCopiedCallback)
    {
        CheckIfDisposed();

        IsDataWritePostponed = true;

        var action = new ImageTransferOperation(imageData, this, null, dataCopiedCallback, newLayout, newAccessFlags, newStageFlags);

        GpuDevice!.UploadBackgroundResource(action);
    }



    /// <summary>
    /// This is a asynchronous version of the CopyDataToImage method that will execute the command on the main thread and that can be awaited.
    /// <para>
    /// This method copies the data to the GpuImage and then returns this GpuImage via the returned Task.
    /// </para>
    /// <para>
    /// <b>Note:</b> this method will not return until the rendering frame is rendered and so before awaiting of this method you should not wait for the scene rendering and call EndDraw for the wanted frame view.
    /// </para>
    /// </summary>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">Mipmaps array length does not match length required by Width and Height of the image</exception>
    public Task<GpuImage> CopyDataToImageAsync(RawImageData imageData, ImageLayout newLayout, AccessFlags newAccessFlags, PipelineStageFlags newStageFlags)
    {
        var taskCompletionSource = new TaskCompletionSource<GpuImage>();

        CopyDataToImage(imageData, newLayout, newAccessFlags, newStageFlags, (gpuImage) => taskCompletionSource.SetResult(gpuImage));

        return taskCompletionSource.Task;
    }

    /// <summary>
    /// Gets the current ImageLayout, ImageAccessMask and ImageStageMask of the GpuImage.
    /// </summary>
    public void GetCurrentImageLayoutAndFlags(out AccessFlags currentImageAccessMask, out ImageLayout currentImageLayout, out PipelineStageFlags currentImageStageMask)
    {
        currentImageAccessMask = accessFlags;
        currentImageLayout     = imageLayout;
        currentImageStageMask  = stageFlags;
    }

    /// <summary>
    /// Copies RGBA byte data for all mip maps (including the highest resolution mip level).
    /// </summary>
    /// <param name="data">byte array to copy from</param>
    /// <param name="transitionImageToShaderReadOnlyOptimalLayout">pass true for transitionImageToShaderReadOnlyOptimalLayout to transition the image to ShaderReadOnlyOptimal layout at the end of the copying that is optimal to be used in GpuMaterial shaders</param>
    /// <exception cref="ObjectDisposedException">GpuImage is disposed</exception>
    /// <exception cref="ArgumentException">data array length does not match the ColorImage's Width, Height and MipsCount</exception>
    public void CopyDataToImageMipMaps(byte[][] data, bool transitionImageToShaderReadOnlyOptimalLayout)
    {
        CheckIfDisposed();
        
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        if (data.Length != ImageCreateInfo.MipLevels)
            throw new ArgumentException("data.Length must be equal to the MipLevelsCount given in constructor");

        // validate memory size
        var mipLevelsCount = data.Length;
        int mipsByteSize = 0;

        for (int i = 0; i < mipLevelsCount; i++)
        {
            mipsByteSize += data[i].Length;
        }

        if (mipsByteSize > ImageMemory.Size)
            throw new ArgumentException($"Image memory size ({ImageMemory.Size}) is smaller than the size of all mip levels ({mipsByteSize}).");

        // Copy with command buffer
        var commandBuffer = GpuDevice!.BeginGraphicsCommands();

        GpuDevice.InsertImageMemoryBarrier(commandBuffer,
                                           this,
                                           AccessFlags.TransferWrite,
                                           ImageLayout.TransferDstOptimal,
                                           PipelineStageFlags.Transfer, 0, mipLevelsCount);

        // create buffers and copy data to images (mipmap images are actually one dimensional arrays - one dimension is lower as the previous one)
        var stagingBuffers = new GpuBuffer[mipLevelsCount];
        for (int i = 0; i < mipLevelsCount; i++)
        {
            stagingBuffers[i] = GpuDevice.CreateBuffer<byte>(data[i], BufferUsageFlags.TransferSrc, false, true, "ColorImageMipmapsStagingBuffer_" + i.ToString());

            var bufferImageCopy = new BufferImageCopy()
            {
                ImageSubresource = new ImageSubresourceLayers()
                {
                    AspectMask = ImageAspectFlags.Color,
                    MipLevel = (uint)i,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageExtent = new Extent3D()
                {
                    Width = (uint)(Width >> i),
                    Height = (uint)(Height >> i),
                    Depth = 1
                }
            };

            GpuDevice.Vk.CmdCopyBufferToImage(commandBuffer, stagingBuffers[i].Buffer, Image, ImageLayout.TransferDstOptimal, 1, &bufferImageCopy);

            imageLayout = ImageLayout.TransferDstOptimal;
        }

        // Transition image from TransferDstOptimal to shader usable layout
        if (transitionImageToShaderReadOnlyOptimalLayout)
        {
            GpuDevice.InsertImageMemoryBarrier(commandBuffer,
                                               this,
                                               AccessFlags.ShaderRead,
                                               ImageLayout.ShaderReadOnlyOptimal,
                                               PipelineStageFlags.FragmentShader, 0, mipLevelsCount);
        }

        GpuDevice.EndGraphicsCommands(true, true);

        for (int i = 0; i < mipLevelsCount; i++)
        {
            stagingBuffers[i].Dispose();
        }
    }

    internal void SetSceneCached()
    {
        _imageBoolProperties |= ProcessingOptions.IsSceneCached;
    }

    internal void ClearSceneCached()
    {
        _imageBoolProperties &= ~ProcessingOptions.IsSceneCached;
    }

    internal void SetGpuDeviceCached()
    {
        _imageBoolProperties |= ProcessingOptions.IsGpuDeviceCached;
    }

    internal void ClearGpuDeviceCached()
    {
        _imageBoolProperties &= ~ProcessingOptions.IsGpuDeviceCached;
    }

    /// <summary>
    /// Returns a string representation of the object.
    /// </summary>
    /// <returns>A string that represents the object.</returns>
    public override string ToString()
    {
        var disposedText   = IsDisposed ? "DISPOSED " : "";
        var sceneText      = IsSceneCached ? " [SceneCached]" : "";
        var gpuDeviceText  = IsGpuDeviceCached ? " [GpuDeviceCached]" : "";
        var depthText      = Depth > 0 ? "x" + Depth : "";

        return $"GpuImage Id={Id} {Name ?? ""}: {disposedText}Size={Width}x{Height}{depthText} ({imageLayout}){sceneText}{gpuDeviceText} Image={Image.Handle:X}h ImageView={ImageView.Handle:X}h";
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool ReportTryingToDisposeIfCached(bool writeError)
    {
        if ((_imageBoolProperties & (ProcessingOptions.IsSceneCached | ProcessingOptions.IsGpuDeviceCached)) != 0)
        {
            var cachedType = "";

            if (IsSceneCached) 
                cachedType += "Scene";

            if (IsGpuDeviceCached) 
                cachedType += "GpuDevice";

            var message = $"{nameof(GpuImage)} {Name ?? ""} Id={Id}: Trying to dispose {cachedType}Cached image.\r\nIf this image is cached in {cachedType} then {cachedType} will dispose the image when it is not needed anymore. If you need to keep the image, set IsDisposeImagesWhenNotUsed to false.";

            if (writeError)
                Log.Error?.Write(s_sourceType, Id, message);
            else
                Log.Warn?.Write(s_sourceType, Id, message);

            return true;
        }

        return false;
    }

    internal void ReleaseSceneCache()
    {
        _imageBoolProperties &= ~ProcessingOptions.IsSceneCached;

        if (!_imageBoolProperties.HasFlag(ProcessingOptions.IsGpuDeviceCached))
            CheckAndDispose(true);
    }

    internal void ReleaseAllCaches()
    {
        _imageBoolProperties &= ~(ProcessingOptions.IsSceneCached | ProcessingOptions.IsGpuDeviceCached);

        CheckAndDispose(true);
    }


    private void ParentGpuImageOnDisposingCopiedOriginal(object? sender, bool e)
    {
        // when the source image is disposed, then we need to dispose the copy as well
        Dispose();
    }


    /// <summary>
    /// Releases the resources used by this GpuImage.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            var gpuDevice = GpuDevice;
            if (gpuDevice == null)
                return;

            if (!gpuDevice.Device.IsNotNull() || gpuDevice.IsDisposed)
                return; // already disposed

            if (disposing && ReportTryingToDisposeIfCached(true))
                return;

            var imageView = _imageView.Handle;

            if (_copiedOriginal is not null)
            {
                _copiedOriginal.Disposing -= ParentGpuImageOnDisposingCopiedOriginal;
                _copiedOriginal = null;

                if (_imageBoolProperties.HasFlag(ProcessingOptions.ImageViewWasCopied))
                    gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(imageView, typeof(ImageView)); // dispose of old object at the end of the frame

                Image = Image.Null;
                ImageView = ImageView.Null;

                return;
            }


            UnmapMemory();

            var imageMemory = ImageMemory;

            var image = _image.Handle;

            // Dispose the image and image view
            if (imageView != 0)
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(imageView, typeof(ImageView)); // dispose of old object at the end of the frame
                ImageView = ImageView.Null;
            }

            if (image != 0)
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(image, typeof(Image)); // dispose of old object at the end of the frame
                Image = Image.Null;
            }

            // finally also free the memory 
            if (imageMemory is { IsDisposed: false })
            {
                if (imageMemory.DeviceMemory.IsNotNull())
                {
                    // realeased memory cannot be reused for at least 2 more frames (so GPU has enough time to release the old contents)
                    gpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(imageMemory);
                    imageMemory.MarkDisposed(); // mark it as disposed
                }
            }
        }
        catch
        {
            // ignore
        }
    }
        

    /// <inheritdoc cref="GpuDeviceComponent.Dispose()" />
    public new void Dispose()
    {
        if (ReportTryingToDisposeIfCached(writeError: false))
            return;

        CheckAndDispose(true);
    }
}
