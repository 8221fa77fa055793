/*
 * Sets up a SceneView's back buffer, synchronization objects and per-frame uniform data, either
 * for a presentation surface or for an off-screen size. The three Initialize overloads normalize
 * their arguments and all end in InitializeBackBuffer, which may also initialize the Scene with
 * the view's device. CreateDescriptorResources allocates one uniform buffer and one dirty flag per
 * swap-chain image. UpdateSceneUniforms and SetSceneParameters write into the shared sceneData
 * struct and mark every buffer dirty. UpdateUniformBuffer then uploads sceneData only to the
 * buffer of the image being rendered, so each buffer is refreshed once, when its image next comes
 * up.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    public void Initialize(SurfaceKHR surface, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f, int multisampleCount = 1, float supersamplingCount = 1.0f, int fallbackWidth = 0, int fallbackHeight = 0)
    {
        // A null surface is rejected before any device work, so no state is changed on this error
        // path.
        if (surface.IsNull())
            throw new InvalidOperationException("Vulkan surface is not defined");

        EnsureDeviceReady();

        // The device's default surface reuses its cached details; any other surface gets details
        // queried for the pre-selected physical device and is rejected when that device cannot
        // present to it.
        if (vulkanDevice!.DefaultSurface == surface)
            surfaceDetails = vulkanDevice.DefaultSurfaceDetails;
        else
        {
            // This should be possible only if the VulkanDevice was created without presentation support
            if (!vulkanDevice.CreateOptions.EnableSurfaceSupport)
                Log.Warn?.Write(logSourceName, this.Id, "SharpEngine initialized without presentation support"); // Only warning

            surfaceDetails = vulkanDevice.VulkanInstance.GetOrCreateSurfaceDetails(vulkanDevice.PhysicalDevice, surface);

            if (!surfaceDetails.IsSurfaceSupported)
                throw new SharpEngineException("Provided surface is not supported by the VulkanDevice pre-selected physical device '" + vulkanDevice.PhysicalDeviceDetails.DeviceName + "'");
        }

        // Surface must be assigned before GetCurrentSurfaceSize, and it also makes the size-only
        // overload throw if it is called later.
        Surface = surface;

        // Only Surface type of SceneView initialization can have fallback size
        var surfaceSize = GetCurrentSurfaceSize(updateSurfaceCapabilities: true, fallbackWidth: fallbackWidth, fallbackHeight: fallbackHeight);

        // Only an exact zero is replaced by 1.0; other values, including negative ones, are stored
        // as given.
        if (dpiScaleX == 0.0f)
            dpiScaleX = 1.0f;

        if (dpiScaleY == 0.0f)
            dpiScaleY = 1.0f;

        DpiScaleX = dpiScaleX;
        DpiScaleY = dpiScaleY;

        // Create swap chain and other resources (depth image, color attachment)
        InitializeBackBuffer(surfaceSize.Width, surfaceSize.Height, multisampleCount, supersamplingCount, ExternalMemoryHandleTypeFlags.None);
    }


    /// <summary>
    /// Initializes SceneView with the specified VulkanDevice and size.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice that is usually holding the scene</param>
    public void Initialize(VulkanDevice gpuDevice, int width, int height, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f, int multisampleCount = 1, float supersamplingCount = 1.0f, ExternalMemoryHandleTypeFlags backBufferSharedHandleType = ExternalMemoryHandleTypeFlags.None)
    {
        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(gpuDevice));

        if (vulkanDevice != null && !ReferenceEquals(vulkanDevice, gpuDevice))
            throw new ArgumentException("Provided gpuDevice is different from existing gpuDevice in the scene. All data in a scene must be created with the same device");

        // The device is assigned first because the size-only overload and InitializeBackBuffer
        // read GpuDevice and return early when it is null.
        vulkanDevice = gpuDevice; // This must be before Initialize

        Initialize(width, height, dpiScaleX, dpiScaleY, multisampleCount, supersamplingCount, backBufferSharedHandleType, ExternalSemaphoreHandleTypeFlags.None, 0);
    }

    /// <summary>
    /// Initializes SceneView with the specified size.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public void Initialize(int width, int height, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f, int multisampleCount = 1, float supersamplingCount = 1.0f, ExternalMemoryHandleTypeFlags backBufferSharedHandleType = ExternalMemoryHandleTypeFlags.None, ExternalSemaphoreHandleTypeFlags semaphoresExportableType = ExternalSemaphoreHandleTypeFlags.None, int preferredSwapChainImagesCount = 0)
    {
        // A view bound to a surface cannot be re-initialized as an off-screen view without Dispose
        // clearing Surface first.
        if (Surface.IsNotNull())
            throw new InvalidOperationException("Surface is alerady defined - cannot call this method twice without calling Dispose first");

        if (dpiScaleX == 0.0f)
            dpiScaleX = 1.0f;

        if (dpiScaleY == 0.0f)
            dpiScaleY = 1.0f;

        DpiScaleX = dpiScaleX;
        DpiScaleY = dpiScaleY;

        externalSemaphoreHandleType = semaphoresExportableType;
        // The preferred count is stored here; the default 0 is passed through unchanged.
        pendingTaskCount = preferredSwapChainImagesCount;

        // Create swap chain and other resources (depth image, color attachment)
        InitializeBackBuffer(width, height, multisampleCount, supersamplingCount, backBufferSharedHandleType);
    }

    private void InitializeBackBuffer(int width, int height, int multisampleCount, float supersamplingCount, ExternalMemoryHandleTypeFlags backBufferSharedHandleType)
    {
        if (isInitialized)
            throw new InvalidOperationException("Cannot call Initialize while SceneView is disposing or is already disposed.");

        // A zero or negative size only logs a warning and returns, so no swap chain, sync objects
        // or dirty flags are created.
        if (width <= 0 || height <= 0)
        {
            Log.Warn?.Write(logSourceName, this.Id,
                $"SceneView.Initialize was called with width {width} or height {height}; ignoring.");
            return;
        }

        // We need to know GpuDevice
        if (GpuDevice == null)
        {
            Log.Warn?.Write(logSourceName, this.Id, "Called SceneView.Initialize (or some other method that calls SceneView.Initialize) before GpuDevice (Scene.Initialize). First call Scene.Intialize");
            return;
        }

        // Off-screen views (no SurfaceDetails) use no pre-transform; surface views take the
        // transform the device chooses from the surface capabilities.
        SurfaceTransformFlagsKHR preTransformFlags;
        if (SurfaceDetails != null)
            preTransformFlags = VulkanDevice.GetPreTransform(SurfaceDetails);
        else
            preTransformFlags = SurfaceTransformFlagsKHR.None;

        // When several views share the scene, a view without an explicitly set format adopts the
        // first view's format; a differing explicit format is kept but logged.
        if (Scene.HasMultipleSceneViews)
        {
            var tgtFormat = Scene.GetFirstSceneViewFormat();
            if (!isBitmapFormatSet)
            {
                bitmapFormat = tgtFormat;
            }
            else if (bitmapFormat != tgtFormat)
            {
                Log.Warn?.Write(logSourceName, this.Id,
                    $"SceneView was initialized with a different SdrTgtFormat ({bitmapFormat}) than is used by other SceneViews that use the same scene ({Name} using {tgtFormat}). This reduces performance.");
            }
        }

        ApplyBackBufferSize(width, height, multisampleCount, supersamplingCount, preTransformFlags, backBufferSharedHandleType);

        // Semaphores are needed when presenting to a surface or when either this view or the
        // device exports semaphores; swap-chain and GPU semaphores both follow this single
        // decision.
        bool needsSemaphores = this.Surface.IsNotNull() || externalSemaphoreHandleType != ExternalSemaphoreHandleTypeFlags.None || GpuDevice.CreateOptions.SemaphoresExportableType != ExternalSemaphoreHandleTypeFlags.None;

        bool needsSwapchainSemaphores = needsSemaphores;
        bool needsGpuSemaphores = needsSemaphores;
        bool hasSyncSemaphoreFileDescriptor = true;


        EnsureSyncObjects(needsSwapchainSemaphores, needsGpuSemaphores, hasSyncSemaphoreFileDescriptor);


        // All dirty flags are set so that the first render rebuilds everything for the new back
        // buffer.
        DirtyFlags = SceneViewDirtyFlags.All;

        // The scene is initialized with this view's device only if it has none yet.
        if (Scene.GpuDevice == null)
            Scene.Initialize(GpuDevice);
    }


    private void CreateDescriptorResources(VulkanDevice device, int swapChainImagesCount)
    {
        if (descriptorPool.IsNull())
            descriptorPool = device.CreateDescriptorPool(DescriptorType.UniformBuffer, swapChainImagesCount);

        uniformBuffers = device.CreateUniformBuffers(304, 
                                                     swapChainImagesCount, 
                                                     typeof(Scene.ObjectConstants));

        // A new bool array starts all false, so nothing is uploaded until MarkUniformBuffersDirty
        // runs.
        uniformBufferDirty = new bool[swapChainImagesCount];

        if (SceneDescriptorSets == null)
        {
            if (Scene.GpuDevice == null)
                Scene.Initialize(device);

            SceneDescriptorSets = device.CreateDescriptorSets(Scene.SceneDescriptorSetLayout!, descriptorPool, swapChainImagesCount);
        }

        device.UpdateDescriptorSets(SceneDescriptorSets, uniformBuffers, DescriptorType.UniformBuffer);
    }


    private void UpdateUniformBuffer(RenderingContext renderingContext)
    {
        EnsureDeviceReady();

        // The current image index selects from the arrays sized by this view's count. A context
        // with more images than that could index past the end of them.
        if (SwapChainImagesCount < renderingContext.SwapChainImagesCount)
            throw new SharpEngineException($"Cannot render scene to a SceneView with {SwapChainImagesCount} swap chain images when there are {renderingContext.SwapChainImagesCount}");


        var swapChainImageIndex = renderingContext.CurrentSwapChainImageIndex;

        // Before CreateDescriptorResources has run, this is a no-op. After an upload only this
        // image's flag is cleared; the other images keep theirs until their turn.
        if (uniformBuffers != null && uniformBufferDirty != null && uniformBufferDirty[swapChainImageIndex])
        {
            uniformBuffers[swapChainImageIndex].WriteToBuffer(ref sceneData);
            uniformBufferDirty[swapChainImageIndex] = false;
        }
    }

    private void UpdateSceneUniforms(RenderingContext context)
    {
        if (uniformBuffers == null)
            throw new SharpEngineException("UpdateOrderIndepentTransparencyData was called before SceneFramesUniformBuffers was allocated");


        // Update dynamic data that is different for each frame, like Camera.ViewProjectionMatrix
        var camera = context.UsedCamera;
        if (camera != null)
        {
            // The ModelMatrix slot receives the combined view-projection matrix, refreshed first
            // if the camera is dirty.
            sceneData.ModelMatrix = camera.GetViewProjectionMatrix(updateIfDirty: true);
            sceneData.Position = camera.GetCameraPosition();
        }
        else
        {
            // The bounding box is only read when warn logging is enabled. The warning is only
            // written for a scene with defined, non-zero bounds, since an empty scene shows
            // nothing anyway.
            if (Log.IsWarn)
            {
                var sceneBBox = this.Scene.RootNode.WorldBoundingBox;
                if (!sceneBBox.IsUndefined && !sceneBBox.IsZeroSize)
                {
                    Log.Warn?.Write(logSourceName, "Rendering scene without a SceneView.Camera. Scene content will not be visible.");
                }
            }

            sceneData.ModelMatrix = Matrix4x4.Identity;
            sceneData.Position = default;
        }


        var currentSceneView = context.SceneView;
        sceneData.TextureSize = new Vector2(context.RenderWidth, context.RenderHeight);
        // Width holds the average of the two DPI scales, e.g. 1.0 and 1.5 give 1.25. Height holds
        // the supersampling factor.
        sceneData.Width = (currentSceneView.DpiScaleX + currentSceneView.DpiScaleY) * 0.5f;
        sceneData.Height = currentSceneView.SupersamplingFactor;


        // Near and far distances come from the context's SceneView camera, not from
        // context.UsedCamera, and become 0 when that view has no camera.
        sceneData.Scale = currentSceneView.Camera?.NearPlaneDistance ?? 0;
        sceneData.Offset = currentSceneView.Camera?.FarPlaneDistance ?? 0;

        sceneData.Tint = Telrabex.SharpEngine.Scene.CollectAmbientLightColor(this.Scene.Lights);

        var shadowRenderingProvider = this.Scene.ShadowRenderingProvider;
        if (shadowRenderingProvider != null)
        {
            // Light matrices are updated before lightViewProjection and its inverse are read
            // further down.
            shadowRenderingProvider.UpdateLightMatrices(context, false);

            // Radii are converted from shadow-map texels to UV units. For example, a 2048 map
            // gives a step of 1/2048, and a blur of 2 becomes about 0.00098.
            float shadowMapUVStep = 1f / shadowRenderingProvider.ShadowMapSize;
            int shadowSamplesCount = shadowRenderingProvider.ShadowSamplesCount;
            
            float shadowBlockerSearchRadius = shadowRenderingProvider.ShadowBlockerSearchRadius * shadowMapUVStep;
            float shadowBlurRadius = shadowRenderingProvider.ShadowBlur * shadowMapUVStep;

            float shadowLightSize = shadowRenderingProvider.ShadowLightSize;


            // When both the blocker search radius and the light size are below 0.00001, they are
            // zeroed and sampling drops to a single sample.
            if (shadowBlockerSearchRadius < 0.00001f && shadowLightSize < 0.00001f)
            {
                shadowBlockerSearchRadius = 0;
                shadowLightSize = 0;
                shadowSamplesCount = 1;
            }

            sceneData.Style = Telrabex.SharpEngine.Scene.GetShadowLightIndex(this.Scene.Lights, shadowRenderingProvider.ShadowLight);

            sceneData.Radius = shadowRenderingProvider.ShadowNormalBias;
            sceneData.Thickness = shadowRenderingProvider.ShadowConstantBias;


            sceneData.Angle = shadowLightSize;
            sceneData.Alpha = shadowBlurRadius;
            sceneData.Mask = shadowSamplesCount;
            sceneData.Spacing = shadowBlockerSearchRadius;

            // Spot lights pass their own near and far distances; other lights get the fixed pair 0
            // and 1.
            if (shadowRenderingProvider.IsSpotLight)
            {
                sceneData.Gain = shadowRenderingProvider.LightZNear;
                sceneData.Bias = shadowRenderingProvider.LightZFar;
            }
            else
            {
                sceneData.Gain = 0;
                sceneData.Bias = 1;
            }

            // ViewMatrix receives the light view-projection matrix and ProjectionMatrix receives
            // its inverse.
            sceneData.ViewMatrix = shadowRenderingProvider.lightViewProjection;
            sceneData.ProjectionMatrix = shadowRenderingProvider.lightViewProjectionInverse;
        }

        // Marking all buffers dirty is needed because sceneData is shared while each swap-chain
        // image has its own buffer.
        MarkUniformBuffersDirty();
    }

    internal void SetSceneParameters(int x, int y, int width, int height,
                                     int multisampleCount,
                                     int supersamplingCount,
                                     int shadowRenderingTexturesCount
                                    )
    {
        // These fields are written directly into the shared sceneData; they reach the GPU only
        // through the dirty flags set below.
        sceneData.Mode = x;
        sceneData.Index = y;

        sceneData.Layer = width;
        sceneData.Order = height;

        sceneData.Slot = multisampleCount;
        sceneData.Kind = supersamplingCount;

        sceneData.Style = shadowRenderingTexturesCount;

        MarkUniformBuffersDirty();
    }

    private void MarkUniformBuffersDirty()
    {
        if (uniformBufferDirty != null)
        {
            // Every flag is set, so each per-image buffer is re-uploaded once, the next time its
            // image is rendered.
            for (var i = 0; i < uniformBufferDirty.Length; i++)
            {
                uniformBufferDirty[i] = true;
            }
        }
    }
}
#pragma warning restore
