using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Telrabex.SharpEngine;

/// <summary>
/// Specifies the Surface representation consisting of a platform-dependent renderable surface (usually a window)
/// and a <see cref="RenderingContext"/> that contains the rendering commands and the <see cref="GpuSwapChain"/> with GPU images.<br />
/// It also specifies the <see cref="Camera"/> and the <see cref="Scene"/>.<br />
/// <br />
/// To initialize the SceneView use one of the Initialize methods.<br />
/// To perform rendering either overwrite the <see cref="SceneComponent.OnUpdateAndRender()"/> method or call <see cref="Render()"/> method.
/// </summary>
public partial class SceneView : SceneComponent, IDisposable
{
    /// <summary>
    /// Converts a 3D world position (<see cref="Point3D"/>) to a viewport 2D position (<see cref="Point"/>).<br />
    /// The result of this method has the same values (in device independent units) as "Viewport2DPosition" value that are set by camera controllers
    /// (like <see cref="MouseCameraController"/> and <see cref="TouchCameraController"/>).
    /// </summary>
    /// <param name="startPositionWorld">3D point in scene's local coordinates</param>
    /// <param name="endPositionWorld">3D point in scene's local coordinates</param>
    /// <param name="adjustByDpiScale">When true the returned 2D positions is additionally adjusted for DPI scale factor.</param>
    /// <returns>2D positions that is calculated with the current camera's ViewProjectionMatrix, SceneView's Width, Height and WorldTransformation matrix (if the scene node is not empty).</returns>
    public (Vector2 Position, Vector2 PositionBehind) Line3DTo2D(Vector3 startPositionWorld, Vector3 endPositionWorld, bool adjustByDpiScale = false)
    {
        if (!cameraChangePending)
        {
            var tempMatrix = cachedWorldToViewMatrix;
                
            var vec4A  = Vector4.Transform(new Vector4(startPositionWorld.X, startPositionWorld.Y, startPositionWorld.Z, 1), tempMatrix);
            var vec4B = Vector4.Transform(new Vector4(endPositionWorld.X, endPositionWorld.Y, endPositionWorld.Z, 1), tempMatrix);

            Vector2 result, result2;

            if (vec4A.Z < 0)
            {
                // start position is behind the camera - calculate new startPositionWorld
                var fraction = (-vec4A.Z / (vec4B.Z - vec4A.Z)) * 1.001f; // make point 0.1% more to move the point inside the view
                startPositionWorld = new Vector3(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * fraction,
                                startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * fraction,
                                startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * fraction);

                vec4A = Vector4.Transform(new Vector4(startPositionWorld.X, startPositionWorld.Y, startPositionWorld.Z, 1), tempMatrix);
            }

            if (vec4B.Z < 0)
            {
                // end position is behind the camera - calculate new endPositionWorld
                var fraction = (vec4A.Z /  (vec4A.Z - vec4B.Z)) * 0.999f; // make point 0.1% more to move the point inside the view
                endPositionWorld = new Vector3(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * fraction,
                                               startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * fraction,
                                               startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * fraction);

                vec4B = Vector4.Transform(new Vector4(endPositionWorld.X, endPositionWorld.Y, endPositionWorld.Z, 1), tempMatrix);
            }

            if (vec4A.W > 0 || (Camera is { ProjectionType: ProjectionTypes.Orthographic }))
            {
                // Correct way to get normalized positions
                result = new Vector2(vec4A.X / vec4A.W, vec4A.Y / vec4A.W);
            }
            else
            {
                // Cannot conver to 2D point (for example when the point is behind the camera)
                result = new Vector2(float.NaN, float.NaN); // Indicate failuer to get 2D position
            }

            if (vec4B.W > 0 || (Camera is { ProjectionType: ProjectionTypes.Orthographic }))
            {
                // Correct way to get normalized positions
                result2 = new Vector2(vec4B.X / vec4B.W, vec4B.Y / vec4B.W);
            }
            else
            {
                // Cannot conver to 2D point (for example when the point is behind the camera)
                result2 = new Vector2(float.NaN, float.NaN); // Indicate failuer to get 2D position
            }

            if (adjustByDpiScale)
            {
                result = new Vector2(result.X / DpiScaleX,
                                     result.Y / DpiScaleY);

                result2 = new Vector2(result2.X / DpiScaleX,
                                      result2.Y / DpiScaleY);
            }

            return (result, result2);
        }


        UpdateWorldToViewportMatrix();

        if (!hasViewMatrix)
            return (new Vector2(float.NaN, float.NaN), new Vector2(float.NaN, float.NaN));

        // Call this method again (with the optimized project values)
        return Line3DTo2D(startPositionWorld, endPositionWorld, adjustByDpiScale);
    }


    /// <summary>
    /// Converts a 3D world position (<see cref="Point3D"/>) to a viewport 2D position (<see cref="Point"/>) for the provided camera and viewWidth and viewHeight positions.<br />
    /// The result is the same as returned by <see cref="Line3DTo2D(Vector3, Vector3, bool)"/> method when the provided camera, viewWidth and viewHeight values are the same as set in the scene.<br />
    /// Using this overload is easier when the app needs to handle more than one camera and does not want to manually change the Camera parameter in the described method.
    /// </summary>
    /// <param name="startPositionWorld">3D point in scene's local coordinates</param>
    /// <param name="endPositionWorld">3D point in scene's local coordinates</param>
    /// <param name="camera">camera to use</param>
    /// <param name="viewWidth">width of the view</param>
    /// <param name="viewHeight">height of the view</param>
    /// <returns>2D positions that is calculated with the provided camera's ViewProjectionMatrix, viewWidth, viewHeight and WorldTransformation matrix (if the scene node is not empty).</returns>
    public static (Vector2 Position, Vector2 PositionBehind) Line3DTo2D(Vector3 startPositionWorld,
                                                                        Vector3 endPositionWorld,
                                                                        Cameras.Camera camera,
                                                                        float viewWidth,
                                                                        float viewHeight)
    {
        if ((camera == null) || (viewWidth <= 0) || (viewHeight <= 0))
            return (new Vector2(float.NaN, float.NaN), new Vector2(float.NaN, float.NaN));

        var viewProjectionMatrix = camera.GetViewProjectionMatrix(updateIfDirty: true);

        var projectionToScreenMatrix = new Matrix4x4((viewWidth / 2), 0, 0, 0,
                                                     0, -(viewHeight / 2), 0, 0,
                                                     0, 0, 1, 0,
                                                     (viewWidth / 2), (viewHeight / 2), 0, 1);

        // Combined matrix for world to viewport calculation
        var tempMatrix = viewProjectionMatrix * projectionToScreenMatrix;

        var vec4A  = Vector4.Transform(new Vector4(startPositionWorld.X, startPositionWorld.Y, startPositionWorld.Z, 1), tempMatrix);
        var vec4B = Vector4.Transform(new Vector4(endPositionWorld.X, endPositionWorld.Y, endPositionWorld.Z, 1), tempMatrix);


        if (vec4A.Z < 0)
        {
            // start position is behind the camera - calculate new startPositionWorld
            var fraction = (-vec4A.Z / (vec4B.Z - vec4A.Z)) * 1.001f; // make point 0.1% more to move the point inside the view
            startPositionWorld = new Vector3(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * fraction,
                            startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * fraction,
                            startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * fraction);

            vec4A = Vector4.Transform(new Vector4(startPositionWorld.X, startPositionWorld.Y, startPositionWorld.Z, 1), tempMatrix);
        }

        if (vec4B.Z < 0)
        {
            // end position is behind the camera - calculate new endPositionWorld
            var fraction = (vec4A.Z /  (vec4A.Z - vec4B.Z)) * 0.999f; // make point 0.1% more to move the point inside the view
            endPositionWorld = new Vector3(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * fraction,
                                            startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * fraction,
                                            startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * fraction);

            vec4B = Vector4.Transform(new Vector4(endPositionWorld.X, endPositionWorld.Y, endPositionWorld.Z, 1), tempMatrix);
        }

        Vector2 result, result2;

        var isOrthographic = (camera.ProjectionType == ProjectionTypes.Orthographic);
        if ((vec4A.W > 0) || isOrthographic)
        {
            // Correct way to get normalized positions
            result = new Vector2(vec4A.X / vec4A.W, vec4A.Y / vec4A.W);
        }
        else
        {
            // Cannot conver to 2D point (for example when the point is behind the camera)
            result = new Vector2(float.NaN, float.NaN); // Indicate failuer to get 2D position
        }

        if ((vec4B.W > 0) || isOrthographic)
        {
            // Correct way to get normalized positions
            result2 = new Vector2(vec4B.X / vec4B.W, vec4B.Y / vec4B.W);
        }
        else
        {
            // Cannot conver to 2D point (for example when the point is behind the camera)
            result2 = new Vector2(float.NaN, float.NaN); // Indicate failuer to get 2D position
        }

        return (result, result2);
    }


    /// <summary>
    /// Converts a 3D world position (<see cref="Point3D"/>) to a viewport 2D position (<see cref="Point"/>).<br />
    /// The result of this method has the same values (in device independent units) as "Viewport2DPosition" value that are set by camera controllers
    /// (like <see cref="MouseCameraController"/> and <see cref="TouchCameraController"/>).
    /// </summary>
    /// <returns>2D rectangle positions that is calculated with the current camera's ViewProjectionMatrix, SceneView's Width, Height and WorldTransformation matrix (if the scene node is not empty).</returns>
    public (Vector2 LeftBottomPosition, Vector2 RightTopPosition) BoundingBox3DTo2D(BoundingBox boundingBox, bool adjustByDpiScale = false)
    {
        UpdateWorldToViewportMatrix();

        if (!hasViewMatrix)
            return (new Vector2(float.NaN, float.NaN), new Vector2(float.NaN, float.NaN));

        Span<Vector3> corners = stackalloc Vector3[8];
        boundingBox.GetCorners(corners);

        Span<Vector2> corners2D = stackalloc Vector2[corners.Length];
        Points3DTo2D(corners, corners2D,
            transform: null, // already transformed all to world coordinates
            adjustByDpiScale: false,
            useParallelFor: false);

        // find min and max positions - these points form a rectangle
        var min = corners2D[0];
        var max = corners2D[0];

        for (var i = 1; i < corners.Length; i++)
        {
            min = Vector2.Min(min, corners2D[i]);
            max = Vector2.Max(max, corners2D[i]);
        }

        if (adjustByDpiScale)
        {
            min = new Vector2(min.X / DpiScaleX,
                              min.Y / DpiScaleY);
        
            max = new Vector2(max.X / DpiScaleX,
                              max.Y / DpiScaleY);
        }


        return (min, max);
    }


    /// <summary>
    /// Updates the cachedWorldToViewMatrix and hasViewMatrix fields.<br />
    /// This method needs to be called before using cachedWorldToViewMatrix.<br />
    /// If hasViewMatrix is false after calling this method then cachedWorldToViewMatrix cannot be used.
    /// </summary>
    private void UpdateWorldToViewportMatrix()
    {
        if (Camera == null || Width <= 0 || Height <= 0)
        {
            cachedWorldToViewMatrix = MathUtils.ZeroMatrix4x4;
            hasViewMatrix = false;
            cameraChangePending = false;
            return;
        }

        var viewProjectionMatrix = Camera.GetViewProjectionMatrix(updateIfDirty: true);

        var projectionToScreenMatrix = new Matrix4x4((Width / 2f), 0, 0, 0,
                                                     0, -(Height / 2f), 0, 0,
                                                     0, 0, 1, 0,
                                                     (Width / 2f), (Height / 2f), 0, 1);

        // Combined matrix for world to viewport calculation
        cachedWorldToViewMatrix = viewProjectionMatrix * projectionToScreenMatrix;

        hasViewMatrix = true;
        cameraChangePending = false;
    }


    /// <summary>
    /// Tries to get world-to-viewport transformation matrix (it combines SceneNode's world transformation with the current camera and viewport width and height).
    /// </summary>
    /// <param name="worldToViewportMatrix">Out <see cref="Matrix4x4"/> value.</param>
    /// <param name="forceMatrixRefresh">If true the matrix is recalculated - as there is no change watcher for ViewWidth and ViewHeight position, sometimes the developer want to manually force the refresh.</param>
    /// <returns>true when getting the value was successful; otherwise false</returns>
    public bool GetWorldToViewportMatrix(out Matrix4x4 worldToViewportMatrix, bool forceMatrixRefresh = false)
    {
        if (forceMatrixRefresh)
            cameraChangePending = true;

        if (cameraChangePending)
            UpdateWorldToViewportMatrix();

        worldToViewportMatrix = cachedWorldToViewMatrix;
        return hasViewMatrix;
    }


    private static ViewRotationTypes GetViewRotation(SurfaceTransformFlagsKHR surfacePreTransform)
    {
        return surfacePreTransform switch
        {
            SurfaceTransformFlagsKHR.Rotate90 => ViewRotationTypes.Rotate90Degrees,
            SurfaceTransformFlagsKHR.Rotate180 => ViewRotationTypes.Rotate180Degrees,
            SurfaceTransformFlagsKHR.Rotate270 => ViewRotationTypes.Rotate270Degrees,
            _ => ViewRotationTypes.NoRotation
        };
    }

    private void UpdateViewRotation()
    {
        if (isViewRotationFixed)
            return;

        ViewRotationTypes newViewRotationType;
        if (SwapChain != null)
            newViewRotationType = GetViewRotation(SwapChain.SwapChainPreTransform);
        else
            newViewRotationType = ViewRotationTypes.NoRotation;

        viewRotation = newViewRotationType;
    }

    /// <summary>
    /// Gets the actual raw image that is used for rendering the scene to the surface.
    /// </summary>
    /// <returns>Image struct or Image.Null value when SwapChain is not created yet.</returns>
    public Image GetCurrentSwapChainImage()
    {
        if (SwapChain == null || RenderingContext == null)
            return Image.Null;

        return SwapChain.Images[RenderingContext.CurrentSwapChainImageIndex];
    }

    private void ApplyBackBufferSize(int width, int height, int multisampleCount, float supersamplingCount, SurfaceTransformFlagsKHR surfacePreTransform, ExternalMemoryHandleTypeFlags externalMemoryHandleTypes)
    {
        EnsureDeviceReady();

        if (width <= 0 || height <= 0)
        {
            DisposeBackBuffers(true, false);
            Width = 0;
            Height = 0;
            return;
        }

        if (!UseSurfacePreTransform && surfacePreTransform != 0 && surfacePreTransform != SurfaceTransformFlagsKHR.Identity)
            surfacePreTransform = SurfaceTransformFlagsKHR.Identity;

        int viewWidth = width;
        int viewHeight = height;
        float usedSupersamplingCount = supersamplingCount;
        float supersamplingFactor;
        int renderWidth, renderHeight;

        if (usedSupersamplingCount > 1)
        {
            supersamplingFactor = MathF.Sqrt(usedSupersamplingCount);
            renderWidth = (int)(viewWidth * supersamplingFactor);
            renderHeight = (int)(viewHeight * supersamplingFactor);
        }
        else
        {
            usedSupersamplingCount = 1;
            supersamplingFactor = 1;
            renderWidth = viewWidth;
            renderHeight = viewHeight;
        }

        int maxFramebufferWidth = (int)vulkanDevice.PhysicalDeviceDetails.DeviceProperties.Limits.MaxFramebufferWidth;
        int maxFramebufferHeight = (int)vulkanDevice.PhysicalDeviceDetails.DeviceProperties.Limits.MaxFramebufferHeight;

        if (renderWidth > maxFramebufferWidth || renderHeight > maxFramebufferHeight)
        {
            if (renderWidth > maxFramebufferWidth)
            {
                float scale = (float)maxFramebufferWidth / (float)renderWidth;
                renderWidth = maxFramebufferWidth;
                renderHeight = (int)(renderHeight * scale);
                supersamplingFactor = (float)renderWidth / (float)width;
            }

            if (renderHeight > maxFramebufferHeight)
            {
                float scale = (float)maxFramebufferHeight / (float)renderHeight;
                renderHeight = maxFramebufferHeight;
                renderWidth = (int)(renderWidth * scale);
                supersamplingFactor = (float)renderHeight / (float)height;
            }

            usedSupersamplingCount = supersamplingFactor * supersamplingFactor;

            Log.Warn?.Write(logSourceName, Id, ResourceStringDecryptor.Decrypt("", 60970) +
                                               usedSupersamplingCount.ToString(ResourceStringDecryptor.Decrypt("", 60269)) +
                                               ResourceStringDecryptor.Decrypt("", 57841) +
                                               maxFramebufferWidth +
                                               ResourceStringDecryptor.Decrypt("", 60973) +
                                               maxFramebufferHeight +
                                               ResourceStringDecryptor.Decrypt("", 59978));

            if (viewWidth > renderWidth || viewHeight > renderHeight)
            {
                if (viewWidth > maxFramebufferWidth)
                {
                    float scale = (float)maxFramebufferWidth / (float)viewWidth;
                    viewWidth = maxFramebufferWidth;
                    viewHeight = (int)(viewHeight * scale);
                }

                if (viewHeight > maxFramebufferHeight)
                {
                    float scale = (float)maxFramebufferHeight / (float)renderHeight;
                    viewHeight = maxFramebufferHeight;
                    viewWidth = (int)(viewWidth * scale);
                }
            }
        }

        bool isSupersamplingChanged = usedSupersamplingCount != SupersamplingCount;
        bool wasPerSampleShading = IsPerSampleShading;
        IsPerSampleShading = false;
        bool isMultisamplingChanged = false;
        SampleCountFlags sampleCountFlags;

        if (multisampleCount == MultisampleCount)
        {
            sampleCountFlags = MultisampleCountFlags;
        }
        else
        {
            if (multisampleCount <= 1 || !MathUtils.IsPower2(multisampleCount))
            {
                sampleCountFlags = SampleCountFlags.SampleCount1;
            }
            else
            {
                sampleCountFlags = vulkanDevice.PhysicalDeviceDetails.GetMaxSupportedMultiSamplingCount(multisampleCount);

                if (PreferredIsPerSampleShading && sampleCountFlags > SampleCountFlags.SampleCount1 && (bool)vulkanDevice.PhysicalDeviceDetails.PossibleFeatures.SampleRateShading)
                    IsPerSampleShading = true;
            }

            isMultisamplingChanged = sampleCountFlags != MultisampleCountFlags || wasPerSampleShading != IsPerSampleShading;
        }

        if (isMultisamplingChanged || DepthStencilFormat == 0)
        {
            clearOnStart = true;
            DepthStencilFormat = ChooseDepthStencilFormat(sampleCountFlags, vulkanDevice.CreateOptions.Use32BitDepthFormat, clearOnStart);

            if (DepthStencilFormat == 0)
            {
                DepthStencilFormat = ChooseDepthStencilFormat(sampleCountFlags, !vulkanDevice.CreateOptions.Use32BitDepthFormat, clearOnStart);

                if (DepthStencilFormat == 0)
                    throw new Exception(ResourceStringDecryptor.Decrypt("", 63127));
            }

            if (DepthStencilImage != null)
            {
                DepthStencilImage.Dispose();
                DepthStencilImage = null;
            }
        }

        bool hadPostProcesses = postProcessCount > 0;
        bool hasPostProcesses = PostProcesses.Count > 0;
        bool isPostProcessChanged = hadPostProcesses != hasPostProcesses;

        if (isSupersamplingChanged || isMultisamplingChanged)
        {
            if (FrameNumber > 0)
            {
                NotifyChange(SceneViewDirtyFlags.ViewSizeChanged | SceneViewDirtyFlags.AntialiasingChanged);
                this.Scene.NotifyChange(SceneDirtyFlags.PipelineRecreated);
            }
        }
        else if (isPostProcessChanged)
        {
            this.Scene.NotifyChange(SceneDirtyFlags.PipelineRecreated);
        }
        else
        {
            NotifyChange(SceneViewDirtyFlags.ViewSizeChanged);
        }

        ReleaseBackBufferResources(false, false, false, isOutOfDate, isSupersamplingChanged || isMultisamplingChanged || isPostProcessChanged);

        GpuDevice.ProcessSubmittedFrames();

        CreateBackBuffers(viewWidth, viewHeight, renderWidth, renderHeight, sampleCountFlags, usedSupersamplingCount, surfacePreTransform, externalMemoryHandleTypes);

        isBackBufferReady = false;
        isOutOfDate = false;
        cameraChangePending = true;
        isInitialized = true;

        UpdateCameraAspectRatio();
    }

    private void CreateBackBuffers(int width, int height, int renderWidth, int renderHeight, SampleCountFlags sampleCountFlags, float supersamplingCount, SurfaceTransformFlagsKHR surfacePreTransform, ExternalMemoryHandleTypeFlags externalMemoryHandleTypes)
    {
        EnsureDeviceReady();

        string namePrefix;
        if (!string.IsNullOrEmpty(Name))
            namePrefix = Name + ResourceStringDecryptor.Decrypt("", 57716);
        else
            namePrefix = "";

        int swapChainImagesCount;
        Telrabex.Vulkan.Format imageFormat;

        if (SwapChain == null)
        {
            var surfaceFormat = ChooseSwapSurfaceFormat(SurfaceDetails);

            if (Surface.IsNull() || SurfaceDetails == null)
            {
                if (pendingTaskCount > 0)
                    swapChainImagesCount = pendingTaskCount >= 2 ? 2 : 1;
                else
                    swapChainImagesCount = vulkanDevice.CreateOptions.PreferredSwapChainImagesCount >= 2 ? 2 : 1;

                (SwapChain, disposeToken) = GpuSwapChain.Create(vulkanDevice,
                                                                swapChainImagesCount,
                                                                width,
                                                                height,
                                                                surfaceFormat.Format,
                                                                ImageUsageFlags.TransferSrc | ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment,
                                                                externalMemoryHandleTypes,
                                                                Name);
            }
            else
            {
                var presentMode = ChooseSwapPresentMode(SurfaceDetails.PresentModes, vulkanDevice.PhysicalDeviceDetails.IsMobilePlatform);

                swapChainImagesCount = GpuDevice.AdjustSwapChainImagesCount(GpuDevice.CreateOptions.PreferredSwapChainImagesCount, SurfaceDetails);
                swapChainImagesCount -= SurfaceDetails.AdditionallyCreatedSwapChainImagesCount;

                (SwapChain, disposeToken) = GpuSwapChain.Create(vulkanDevice,
                                                                swapChainImagesCount,
                                                                new IntSize(width, height),
                                                                surfaceFormat,
                                                                presentMode,
                                                                surfacePreTransform,
                                                                SurfaceDetails,
                                                                namePrefix + ResourceStringDecryptor.Decrypt("", 57767));

                swapChainImagesCount = SwapChain.ImagesCount;
            }

            if (DefaultCompleteRenderingStep != null && DefaultCompleteRenderingStep.IsWaitingUntilRendered)
                MaxConcurrentlySubmittedFrames = 0;
            else
                MaxConcurrentlySubmittedFrames = swapChainImagesCount - 1;

            if (GraphicsCommandPool.IsNull())
                GraphicsCommandPool = vulkanDevice.CreateCommandPool(vulkanDevice.QueueFamilyIndices.GraphicsFamily, namePrefix + ResourceStringDecryptor.Decrypt("", 60095), CommandPoolCreateFlags.ResetCommandBuffer);

            imageFormat = surfaceFormat.Format;
            SwapChainFormat = imageFormat;

            if (Format == 0)
            {
                if (imageFormat == Telrabex.Vulkan.Format.B8G8R8A8Unorm)
                    bitmapFormat = StandardBitmapFormats.Bgra;
                else if (imageFormat == Telrabex.Vulkan.Format.R8G8B8A8Unorm)
                    bitmapFormat = StandardBitmapFormats.Rgba;
            }

            isPresentPending = WaitForVSync;
        }
        else
        {
            SwapChain.Resize(width, height, surfacePreTransform);
            imageFormat = SwapChainFormat;
            swapChainImagesCount = SwapChain.ImagesCount;
        }

        int inFlightFramesCount;
        if (this.Scene.IsSceneFrameCommandBufferSupported)
        {
            if (this.Scene.InFlightFramesCount > 0 && this.Scene.GpuDevice != null)
                inFlightFramesCount = this.Scene.InFlightFramesCount;
            else
                inFlightFramesCount = this.Scene.GetInFlightFramesCountForImages(vulkanDevice, swapChainImagesCount);
        }
        else
        {
            inFlightFramesCount = swapChainImagesCount;
        }

        if (this.Scene.GpuDevice != null && this.Scene.InFlightFramesCount < inFlightFramesCount)
        {
            this.Scene.SetInFlightFramesCount(inFlightFramesCount);
            DisposeDescriptorResources();
        }

        int commandBuffersCount;
        if (this.Scene.IsSceneFrameCommandBufferSupported)
            commandBuffersCount = swapChainImagesCount * inFlightFramesCount;
        else
            commandBuffersCount = swapChainImagesCount;

        if (commandBuffers != null && commandBuffers.Length != commandBuffersCount)
        {
            FreeCommandBuffers();
            commandBuffers = null;
        }

        if (commandBuffers == null)
        {
            commandBuffers = new CommandBuffer[commandBuffersCount];
            vulkanDevice.CreateCommandBuffers(GraphicsCommandPool, commandBuffers, true, ResourceStringDecryptor.Decrypt("", 61294));
            commandBuffersInUse = new bool[commandBuffersCount];
        }

        MarkPrimaryCommandBuffersDirty();
        UpdateViewRotation();

        var memoryPropertyFlags = vulkanDevice.PhysicalDeviceDetails.IsLazilyAllocatedMemoryTypeAvailable ? MemoryPropertyFlags.LazilyAllocated : MemoryPropertyFlags.DeviceLocal;

        if (DepthStencilImage != null && DepthStencilImage.ImageCreateInfo.Samples == sampleCountFlags)
        {
            DepthStencilImage.Resize(renderWidth, renderHeight, false);
        }
        else
        {
            if (DepthStencilImage != null)
                DepthStencilImage.Dispose();

            DepthStencilImage = new GpuImage(vulkanDevice,
                                             renderWidth,
                                             renderHeight,
                                             DepthStencilFormat,
                                             ImageUsageFlags.DepthStencilAttachment | ImageUsageFlags.TransientAttachment,
                                             memoryPropertyFlags,
                                             1,
                                             sampleCountFlags,
                                             ImageTiling.Optimal,
                                             ImageLayout.Undefined,
                                             ImageAspectFlags.None,
                                             true,
                                             0,
                                             true,
                                             1,
                                             false,
                                             namePrefix + (sampleCountFlags > SampleCountFlags.SampleCount1 ? ResourceStringDecryptor.Decrypt("", 63459) : ResourceStringDecryptor.Decrypt("", 59697)));
        }

        if (sampleCountFlags > SampleCountFlags.SampleCount1)
        {
            if (MSAAImage != null && MSAAImage.ImageCreateInfo.Samples == sampleCountFlags)
            {
                if (MSAAImage.Width != renderWidth || MSAAImage.Height != renderHeight)
                    MSAAImage.Resize(renderWidth, renderHeight, false);
            }
            else
            {
                if (MSAAImage != null)
                    MSAAImage.Dispose();

                MSAAImage = new GpuImage(vulkanDevice,
                                         renderWidth,
                                         renderHeight,
                                         imageFormat,
                                         ImageUsageFlags.ColorAttachment | ImageUsageFlags.TransientAttachment,
                                         memoryPropertyFlags,
                                         1,
                                         sampleCountFlags,
                                         ImageTiling.Optimal,
                                         ImageLayout.Undefined,
                                         ImageAspectFlags.None,
                                         true,
                                         0,
                                         true,
                                         1,
                                         false,
                                         namePrefix + ResourceStringDecryptor.Decrypt("", 59763))
                {
                    IsPreMultipliedAlpha = true
                };
            }
        }
        else if (MSAAImage != null)
        {
            MSAAImage.Dispose();
            MSAAImage = null;
        }

        if (supersamplingCount > 1)
        {
            if (SSAAImage != null && SSAAImage.ImageCreateInfo.Samples == SampleCountFlags.SampleCount1)
            {
                if (SSAAImage.Width != renderWidth || SSAAImage.Height != renderHeight)
                    SSAAImage.Resize(renderWidth, renderHeight, false);
            }
            else
            {
                if (SSAAImage != null)
                    SSAAImage.Dispose();

                SSAAImage = new GpuImage(vulkanDevice,
                                         renderWidth,
                                         renderHeight,
                                         imageFormat,
                                         ImageUsageFlags.TransferSrc | ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment,
                                         memoryPropertyFlags,
                                         1,
                                         SampleCountFlags.SampleCount1,
                                         ImageTiling.Optimal,
                                         ImageLayout.Undefined,
                                         ImageAspectFlags.None,
                                         true,
                                         0,
                                         true,
                                         1,
                                         false,
                                         namePrefix + ResourceStringDecryptor.Decrypt("", 58472))
                {
                    IsPreMultipliedAlpha = true
                };
            }
        }
        else if (SSAAImage != null)
        {
            SSAAImage.Dispose();
            SSAAImage = null;
        }

        CreateRenderPasses(vulkanDevice, SwapChain);

        if (SSAAResolveRenderPass != null)
            SSAAResolveRenderPass.CustomRenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height));

        if (RenderingContext == null)
        {
            RenderingContext = new RenderingContext(this);

            if (imageChangedCallbacks != null && imageChangedCallbacks.Count > 0)
            {
                foreach (var imageCallback in imageChangedCallbacks)
                    RenderingContext.StagingImageReadyCallbacks.Add(imageCallback);

                imageChangedCallbacks.Clear();
            }

            if (bufferChangedCallbacks != null && bufferChangedCallbacks.Count > 0)
            {
                foreach (var bufferCallback in bufferChangedCallbacks)
                    RenderingContext.StagingBufferReadyCallbacks.Add(bufferCallback);

                bufferChangedCallbacks.Clear();
            }
        }

        Width = width;
        Height = height;
        RenderWidth = renderWidth;
        RenderHeight = renderHeight;
        MultisampleCountFlags = sampleCountFlags;
        SupersamplingCount = supersamplingCount;
        SupersamplingFactor = MathF.Sqrt(supersamplingCount);

        if (DefaultResolveSupersamplingRenderingStep != null)
            DefaultResolveSupersamplingRenderingStep.IsEnabled = supersamplingCount > 1;

        if (SwapChainImagesCount != swapChainImagesCount)
        {
            DisposeDescriptorResources();
            CreateDescriptorResources(GpuDevice, swapChainImagesCount);
            SwapChainImagesCount = swapChainImagesCount;
        }

        InFlightFrameCount = inFlightFramesCount;

        RenderingContext.UpdateSwapChain(SwapChain,
                                         DepthStencilImage,
                                         MainRenderPass,
                                         new IntSize(renderWidth, renderHeight),
                                         new IntSize(width, height),
                                         sampleCountFlags,
                                         supersamplingCount,
                                         MSAAImage,
                                         SSAAImage);

        if (DefaultCompleteRenderingStep != null)
            DefaultCompleteRenderingStep.IsPresentingImage = SwapChain.SwapChain.IsNotNull() && Surface.IsNotNull();

        NotifyChange(SceneViewDirtyFlags.BackBuffersRecreated);
        OnBackBuffersCreated();
    }
}
