/*
 * Computes near and far clipping distances from the scene's bounding box. It also builds debug
 * text for cameras, rendering steps and statistics, and releases the view's Vulkan resources. The
 * plane code measures corner depths with CalculateDepthRange, then widens and clamps them with
 * AdjustNearFarPlanes and checks them with AreNearFarPlanesValid. Disposal runs managed cleanup
 * first, then frees, in order, command buffers, back buffers and render passes, the command pool,
 * semaphores, fences and descriptor resources. Each helper returns early once the device is gone
 * and nulls what it releases, so a repeated call does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Queue = Telrabex.Vulkan.Queue;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    /// <summary>
    /// Source name passed to Log in Dispose.
    /// </summary>
    private static readonly string logSourceName = typeof(SceneView).FullName;

    /// <summary>
    /// Returns false with both planes 0 when any box coordinate is not finite. Otherwise it takes
    /// the depth range of the eight box corners and widens it with the camera's factor and limits.
    /// Without IAutomaticNearFarPlaneCamera the factor is 1.05 and there are no limits, since NaN
    /// fails the IsFinite checks. The result reports whether the adjusted planes pass
    /// AreNearFarPlanesValid.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool CalculateCameraPlanes(ICamera camera, out float zNear, out float zFar)
    {
        var boundingBox = Scene.RootNode.WorldBoundingBox;
        var min = boundingBox.Minimum;
        var max = boundingBox.Maximum;

        if (!(float.IsFinite(min.X) && float.IsFinite(min.Y) && float.IsFinite(min.Z) &&
              float.IsFinite(max.X) && float.IsFinite(max.Y) && float.IsFinite(max.Z)))
        {
            zNear = zFar = 0;
            return false;
        }

        // Allocated once and refilled on each call instead of allocating a new array.
        boundingBoxCorners ??= new Vector3[8];
        boundingBox.GetCorners(boundingBoxCorners);

        GetCornerDepthRange(camera, boundingBoxCorners, out zNear, out zFar);

        var isOrthoCamera = camera.ProjectionType == ProjectionTypes.Orthographic;

        var adjustmentFactor = 1.05f;
        var minNearPlaneDistance = float.NaN;
        var maxFarPlaneDistance = float.NaN;

        if (camera is IAutomaticNearFarPlaneCamera automaticNearFarPlaneCamera)
        {
            adjustmentFactor = automaticNearFarPlaneCamera.AutomaticPlaneDistanceCalculationAdjustmentFactor;
            minNearPlaneDistance = automaticNearFarPlaneCamera.MinNearPlaneDistance;
            maxFarPlaneDistance = automaticNearFarPlaneCamera.MaxFarPlaneDistance;
        }

        // Example: corners at view-space Z of -2 and -10 give zNear 2 and zFar 10, which factor
        // 1.05 turns into 2/1.05 ≈ 1.905 and 10.5.
        AdjustNearFarPlanes(ref zNear, ref zFar, isOrthoCamera, adjustmentFactor, minNearPlaneDistance, maxFarPlaneDistance);

        // Validity is checked after adjustment here, so a range that AdjustNearFarPlanes changed,
        // such as a near plane raised to 0.01, can still pass.
        var result = AreNearFarPlanesValid(zNear, zFar, !isOrthoCamera);
        return result;
    }

    /// <summary>
    /// Unlike the instance overload, this validates the raw range first and adjusts only when it
    /// passes, with no near or far limits. When the result is false, the unadjusted values are
    /// returned.
    /// </summary>
    public static bool CalculateCameraPlanes(ref Matrix4x4 viewMatrix, bool isOrthographicProjection, Vector3[] boundingCorners, float adjustmentFactor, out float zNear, out float zFar)
    {
        CalculateDepthRange(ref viewMatrix, boundingCorners, out zNear, out zFar);

        var result = AreNearFarPlanesValid(zNear, zFar, perspective: !isOrthographicProjection);

        if (result)
            AdjustNearFarPlanes(ref zNear, ref zFar, isOrthographicProjection, adjustmentFactor, float.NaN, float.NaN);

        return result;
    }

    internal static void GetCornerDepthRange(ICamera camera, Vector3[] boundingBoxCorners, out float zNear, out float zFar)
    {
        var viewMatrix = camera.GetCameraMatrices(updateIfDirty: true).ViewMatrix;
        CalculateDepthRange(ref viewMatrix, boundingBoxCorners, out zNear, out zFar);
    }

    /// <summary>
    /// Negates view-space Z, so points in front of a camera looking down -Z get positive distances.
    /// With an empty corner array the loop never runs and the outputs keep float.MaxValue and
    /// float.MinValue, which AreNearFarPlanesValid rejects.
    /// </summary>
    internal static void CalculateDepthRange(ref Matrix4x4 viewMatrix, Vector3[] boundingBoxCorners, out float zNear, out float zFar)
    {
        zNear = float.MaxValue;
        zFar = float.MinValue;

        var n = boundingBoxCorners.Length;
        for (var i = 0; i < n; i++)
        {
            var zCamera = -Vector3.Transform(boundingBoxCorners[i], viewMatrix).Z;

            if (zCamera < zNear)
                zNear = zCamera;
            if (zCamera > zFar)
                zFar = zCamera;
        }
    }

    /// <summary>
    /// Both planes must be nonzero, finite and not the MaxValue/MinValue start values. Perspective
    /// also needs 0 &lt; zNear &lt; zFar, while orthographic allows a negative near plane, for
    /// example when the camera sits inside the box.
    /// </summary>
    internal static bool AreNearFarPlanesValid(float zNear, float zFar, bool perspective)
    {
        var result = zNear.IsNotZero() && float.IsFinite(zNear) && zNear != float.MinValue && zNear != float.MaxValue &&
                     zFar.IsNotZero() && float.IsFinite(zFar) && zFar != float.MinValue && zFar != float.MaxValue;

        if (perspective)
        {
            result &= zNear > 0 && zFar > 0 && zFar > zNear;
        }

        return result;
    }

    internal static void AdjustNearFarPlanes(ref float zNear, ref float zFar, bool isOrthoCamera, float adjustmentFactor, float minNearPlaneDistance, float maxFarPlaneDistance)
    {
        // A near distance under 0.01 is replaced rather than divided. A finite, nonzero
        // minNearPlaneDistance above it wins first, for either projection.
        if (zNear < 0.01)
        {
            if (float.IsFinite(minNearPlaneDistance) && minNearPlaneDistance != 0 && zNear < minNearPlaneDistance)
            {
                zNear = minNearPlaneDistance;
            }
            else
            {
                // Orthographic: values in (-0.001, 0.01) become 0.001, and values at -0.001 or
                // below grow by 5%, e.g. -2 becomes -2.1.
                if (isOrthoCamera)
                {
                    if (zNear > -0.001)
                        zNear = 0.001f;
                    else
                        zNear *= 1.05f; // make it more negative
                }
                else
                {
                    // Perspective: near becomes a thousandth of far, e.g. zFar 500 gives 0.5,
                    // while zFar 5 gives 0.005, which is then raised to 0.01. If far is itself
                    // below 0.01, as when all corners are behind the camera, far becomes 1000, and
                    // 1050 after the factor below.
                    zNear = zFar * 0.001f;
                    if (zNear < 0.01f)
                    {
                        zNear = 0.01f;
                        if (zFar < zNear)
                            zFar = 1000;
                    }
                }
            }
        }
        else
        {
            // Only a near plane already at 0.01 or more is pulled closer by the factor; the
            // replaced values above are not divided.
            zNear /= adjustmentFactor;
        }

        // Far is always widened, including after the replacements above, and only then capped by a
        // finite, nonzero maxFarPlaneDistance.
        zFar *= adjustmentFactor;

        if (float.IsFinite(maxFarPlaneDistance) && maxFarPlaneDistance != 0 && zFar > maxFarPlaneDistance)
        {
            zFar = maxFarPlaneDistance;
        }
    }

    public void DumpRenderingSteps()
    {
        DebugLogger.WriteDebugLine(GetRenderingStepsInfo());
    }

    public string GetRenderingStepsInfo()
    {
        // Returns an empty string when there are no steps; otherwise one line per step, taken from
        // its ToString.
        if (RenderingSteps is null || RenderingSteps.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();

        foreach (var renderingStep in RenderingSteps)
        {
            sb.AppendLine(renderingStep.ToString());
        }

        return sb.ToString();
    }

    public void DumpCameraInfo(bool showMatrices = true)
    {
        DebugLogger.WriteDebugLine(GetCameraInfo(showMatrices));
    }
        
    public string GetCameraInfo(bool showMatrices = true)
    {
        // Empty string without a camera. Each optional block below appears only when the camera
        // implements that interface, and Bank is listed only when nonzero.
        if (Camera is null)
            return "";

        var sb = new StringBuilder();

        var camera = Camera;
        sb.Append(camera.GetType().Name);
            
        if (!string.IsNullOrEmpty(camera.Name))
            sb.AppendFormat("; Name: {0}", camera.Name);

        sb.AppendLine();
            
        sb.AppendLine($"  ProjectionType: {camera.ProjectionType}");

        if (camera is ISphericalCamera sphericalCamera)
        {
            sb.AppendLine($"  Heading: {sphericalCamera.Heading}°");
            sb.AppendLine($"  Attitude: {sphericalCamera.Attitude}°");

            if (sphericalCamera.Bank != 0)
                sb.AppendLine($"  Bank: {sphericalCamera.Bank}°");
        }

        if (camera is ITargetPositionCamera targetPositionCamera)
            sb.AppendLine($"  TargetPosition: {targetPositionCamera.TargetPosition.ToInfoString()}");

        if (camera is IRotationCenterPositionCamera rotationCenterPositionCamera && rotationCenterPositionCamera.RotationCenterPosition != null)
            sb.AppendLine($"  RotationCenterPosition: {rotationCenterPositionCamera.RotationCenterPosition.Value.ToInfoString()}");

        if (camera is IDistanceCamera distanceCamera)
            sb.AppendLine($"  Distance: {distanceCamera.Distance}");

        if (camera is IPerspectiveCamera perspectiveCamera)
            sb.AppendLine($"  FOV: {perspectiveCamera.FieldOfView}");

        if (camera is IOrthographicCamera orthographicCamera)
            sb.AppendLine($"  ViewWidth: {orthographicCamera.ViewWidth}");

        sb.AppendLine($"  NearPlaneDistance: {camera.NearPlaneDistance}");
        sb.AppendLine($"  FarPlaneDistance : {camera.FarPlaneDistance}");

        sb.AppendLine($"  CameraPosition   : {camera.GetCameraPosition().ToInfoString()}");
        sb.AppendLine($"  LookDirection    : {camera.GetLookDirection().ToInfoString()}");
        sb.AppendLine($"  UpDirection      : {camera.GetUpDirection().ToInfoString()}");
        sb.AppendLine($"  AspectRatio      : {camera.AspectRatio}");
        sb.AppendLine();


        sb.Append($"SceneView.CoordinateSystem: {Scene.GetCoordinateSystem()}");

        // A non-default system prints the transform matrix when one is available, without ending
        // the system line itself; the default case ends the line with " (default)".
        if (!Scene.IsDefaultCoordinateSystem)
        {
            var transformation = Scene.GetCoordinateSystemTransform();
            if (transformation is not null)
            {
                var transformationMatrix = transformation.Value;
                sb.AppendLine();
                sb.AppendLine("Scene transformation matrix for changing the coordinate system:");
                sb.Append(transformationMatrix.GetFormattedMatrixText());
            }
        }
        else
        {
            sb.AppendLine(" (default)");
        }


        if (showMatrices)
        {
            var (viewMatrix, projectionMatrix) = camera.GetCameraMatrices(updateIfDirty: true);
            var viewProjectionMatrix = camera.GetViewProjectionMatrix(updateIfDirty: true);
            
            sb.AppendLine();
            sb.AppendLine("Camera view matrix:");
            sb.AppendLine(viewMatrix.GetFormattedMatrixText());
            
            sb.AppendLine("Projection matrix:");
            sb.AppendLine(projectionMatrix.GetFormattedMatrixText());
            
            sb.AppendLine("View-Projection matrix:");
            sb.Append(viewProjectionMatrix.GetFormattedMatrixText());
        }

        return sb.ToString();
    }

    public void DumpRenderingStatistics()
    {
        DebugLogger.WriteDebugLine(GetRenderingStatisticsInfo());
    }

    /// <summary>
    /// Returns a text with the rendering statistics of the last frame (or a note when Statistics are not collected).
    /// </summary>
    public string GetRenderingStatisticsInfo()
    {
        // Read once into a local so every line comes from the same statistics object.
        var statistics = Statistics;
        if (statistics == null)
            return "Rendering statistics are not collected (SceneView.Statistics is null).";

        var sb = new StringBuilder();
        sb.AppendLine($"Frame {statistics.FrameNumber}: total {statistics.TotalRenderTimeMs:0.00} ms");
        sb.AppendLine($"  Update: {statistics.UpdateTimeMs:0.00} ms, prepare: {statistics.PrepareRenderTimeMs:0.00} ms, command buffers: {statistics.CommandBuffersRecordingTimeMs:0.00} ms, complete: {statistics.CompleteRenderTimeMs:0.00} ms, wait: {statistics.WaitUntilRenderedTimeMs:0.00} ms");
        sb.AppendLine($"  Draw calls: {statistics.DrawCallsCount}, indices: {statistics.DrawnIndicesCount}, vertices: {statistics.DrawnVerticesCount}");
        sb.AppendLine($"  Changes: pipelines: {statistics.PipelineChangesCount}, descriptor sets: {statistics.DescriptorSetChangesCount}, push constants: {statistics.PushConstantsChangesCount}, vertex buffers: {statistics.VertexBuffersChangesCount}, index buffers: {statistics.IndexBuffersChangesCount}");
        sb.AppendLine($"  Command buffers recorded: {statistics.CommandBuffersRecordedCount}, updated buffers: {statistics.UpdatedBuffersCount} ({statistics.UpdatedBuffersBytes} bytes)");
        // Extra named values follow, one line each, with two decimals.
        foreach (var other in statistics.Other)
            sb.AppendLine($"  {other.Key}: {other.Value:0.00}");

        return sb.ToString();
    }


    public override string ToString()
    {
        // Example result: "SceneView.Id: 3 (Main); Size: 800x600; (not-initialized)". The name
        // part is left out when Name is null or empty.
        var text = "SceneView.Id: " + Id;
        if (!string.IsNullOrEmpty(Name))
            text += " (" + Name + ")";

        text += $"; Size: {Width}x{Height}";

        if (!IsInitialized) 
            text += "; (not-initialized)";

        return text;
    }

    /// <summary>
    /// Keeps the render passes but disposes their frame buffers, all three images and the swap
    /// chain.
    /// </summary>
    public void DisposeBackBuffers()
    {
        DisposeBackBuffers(disposeSwapChain: true, disposeRenderPasses: false);
    }

    public void DisposeBackBuffers(bool disposeSwapChain, bool disposeRenderPasses)
    {
        ReleaseBackBufferResources(true, true, true, disposeSwapChain, disposeRenderPasses);
    }

    /// <summary>
    /// An image or the swap chain is disposed only when its flag is set and it exists undisposed.
    /// Render passes are either disposed entirely or only lose their frame buffers. Once the device
    /// checks pass, MainRenderPass is always cleared and isInitialized always set false, even when
    /// every flag is false.
    /// </summary>
    private void ReleaseBackBufferResources(bool disposeDepthStencilImage, bool disposeMSAAImage, bool disposeSSAAImage, bool disposeSwapChain, bool disposeRenderPasses)
    {
        Device device = this.device;

        if (device.IsNull() || vulkanDevice is null || vulkanDevice.IsDisposed)  // vulkanDevice check to prevent null-reference from disposeToken.IsDisposed
            return;

        // Waits only after at least one frame has been rendered (FrameNumber > 0), so the GPU is
        // done with the images and frame buffers released below.
        if (disposeSwapChain && SwapChain is not null && !SwapChain.IsDisposed && FrameNumber > 0)
        {
            // Wait until all rendering is completed
            WaitUntilRendered();
        }

        if (disposeRenderPasses)
        {
            DisposeRenderPasses();
        }
        else
        {
            backgroundRenderPass?.DisposeFrameBuffers();
            msaaRenderPass?.DisposeFrameBuffers();
            objectsRenderPass?.DisposeFrameBuffers();
            overlayRenderPass?.DisposeFrameBuffers();
            
            if (SSAAResolveRenderPass is not null)
                SSAAResolveRenderPass.DisposeFrameBuffers();
        }

        MainRenderPass = null;

        if (disposeDepthStencilImage && DepthStencilImage is not null && !DepthStencilImage.IsDisposed)
        {
            DepthStencilImage.Dispose();
            DepthStencilImage = null;
        }

        if (disposeMSAAImage && MSAAImage is not null && !MSAAImage.IsDisposed)
        {
            MSAAImage.Dispose();
            MSAAImage = null;
        }

        if (disposeSSAAImage && SSAAImage is not null && !SSAAImage.IsDisposed)
        {
            SSAAImage.Dispose();
            SSAAImage = null;
        }

        if (disposeSwapChain && SwapChain is not null && !SwapChain.IsDisposed)
        {
            // The swap chain is not disposed directly. disposeToken is disposed, then the queue
            // handle, swap chain reference and image counters are reset to zero.
            if (!disposeToken!.IsDisposed)
            {
                disposeToken.Dispose();
            }

            PresentQueue = Queue.Null;

            SwapChain = null;
            SwapChainImagesCount = 0;
            CurrentSwapChainImageIndex = 0;
        }

        if (RenderingContext is not null)
        {
            // Runs whenever a RenderingContext exists, even if the swap chain was kept.
            RenderingContext.ClearSwapChainImages();
        }

        isInitialized = false;
    }

    /// <summary>
    /// Disposes and nulls each render pass that exists, so a second call does nothing.
    /// </summary>
    private void DisposeRenderPasses()
    {
        if (backgroundRenderPass is not null)
        {
            backgroundRenderPass.Dispose();
            backgroundRenderPass = null;
        }

        if (msaaRenderPass is not null)
        {
            msaaRenderPass.Dispose();
            msaaRenderPass = null;
        }

        if (objectsRenderPass is not null)
        {
            objectsRenderPass.Dispose();
            objectsRenderPass = null;
        }

        if (overlayRenderPass is not null)
        {
            overlayRenderPass.Dispose();
            overlayRenderPass = null;
        }

        if (SSAAResolveRenderPass is not null)
        {
            SSAAResolveRenderPass.Dispose();
            SSAAResolveRenderPass = null;
        }
    }

    /// <summary>
    /// Frees each command buffer singly into GraphicsCommandPool and marks its slot Null. The array
    /// stays allocated, but a repeated call frees nothing twice.
    /// </summary>
    private unsafe void FreeCommandBuffers()
    {
        var device = this.device;
        if (device.IsNull() || vulkanDevice is null || vulkanDevice.IsDisposed)  // vulkanDevice check to prevent null-reference from disposeToken.IsDisposed
            return;

        if (commandBuffers is not null)
        {
         for (var i = 0; i < commandBuffers.Length; i++)
         {
             var commandBuffer = commandBuffers[i];
             if (commandBuffer.IsNotNull())
          {
              vulkanDevice.Vk.FreeCommandBuffers(device, GraphicsCommandPool, 1, &commandBuffer);
              commandBuffers[i] = CommandBuffer.Null;
          }
         }
        }
    }

    /// <summary>
    /// The two flags let either semaphore set survive. A released set has each handle destroyed and
    /// nulled, then both its array and its index array set to null.
    /// </summary>
    internal unsafe void DisposeSemaphores(bool disposeImageAvailableSemaphores = true, bool disposeRenderFinishedSemaphores = true)
    {
        var device = this.device;
        if (device.IsNull() || vulkanDevice is null || vulkanDevice.IsDisposed)  // vulkanDevice check to prevent null-reference from disposeToken.IsDisposed
            return;

        if (disposeImageAvailableSemaphores)
        {
            var imageAvailableSemaphores = this.imageAvailableSemaphores;
            if (imageAvailableSemaphores is not null)
            {
                for (var i = 0; i < imageAvailableSemaphores.Length; i++)
                {
                    if (imageAvailableSemaphores[i].IsNotNull())
                    {
                        vulkanDevice.Vk.DestroySemaphore(device, imageAvailableSemaphores[i], null);
                        imageAvailableSemaphores[i] = Semaphore.Null;
                    }
                }
                    
                this.imageAvailableSemaphores = null;
                imageAvailableSemaphoreIndices = null;
            }
        }

        if (disposeRenderFinishedSemaphores)
        {
            var renderFinishedSemaphores = this.renderFinishedSemaphores;
            if (renderFinishedSemaphores is not null)
            {
                for (var i = 0; i < renderFinishedSemaphores.Length; i++)
                {
                    if (renderFinishedSemaphores[i].IsNotNull())
                    {
                        vulkanDevice.Vk.DestroySemaphore(device, renderFinishedSemaphores[i], null);
                        renderFinishedSemaphores[i] = Semaphore.Null;
                    }
                }
                    
                this.renderFinishedSemaphores = null;
                renderFinishedSemaphoreIndices = null;
            }
        }
    }

    /// <summary>
    /// Each fence is removed from Scene before it is destroyed, so Scene is not left holding a
    /// destroyed handle. Afterwards both the fence array and fenceFrameNumbers are dropped.
    /// </summary>
    private unsafe void DestroyFences()
    {
        var device = this.device;
        if (device.IsNull() || vulkanDevice is null || vulkanDevice.IsDisposed)  // vulkanDevice check to prevent null-reference from disposeToken.IsDisposed
            return;

        var graphicsFencesPerImage = fences;
        if (graphicsFencesPerImage is not null && device.IsNotNull())
        {
            for (int i = 0; i < graphicsFencesPerImage.Length; i++)
            {
                var fence = graphicsFencesPerImage[i];
                if (fence.IsNotNull())
                {
                    Scene.RemoveFrameFence(fence);

                    VulkanInstance.Vk.DestroyFence(device, fence, null);
                    graphicsFencesPerImage[i] = Fence.Null;
                }
            }

            fences = null;
            fenceFrameNumbers = null;
        }
    }

    /// <summary>
    /// This is guarded by GpuDevice rather than vulkanDevice. In Vulkan, destroying a descriptor
    /// pool frees every set allocated from it; SceneDescriptorSets itself is only set to null here.
    /// </summary>
    private unsafe void DisposeDescriptorResources()
    {
        Device device = this.device;
        if (device.IsNull() || GpuDevice is null || GpuDevice.IsDisposed)
            return;

        if (uniformBuffers is not null)
        {
            for (var i = 0; i < uniformBuffers.Length; i++)
            {
                // Every element is disposed without a null check, so the array must be fully
                // populated.
                uniformBuffers[i].Dispose();
            }

            uniformBuffers = null;
        }

        if (descriptorPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyDescriptorPool(device, descriptorPool, null);
            descriptorPool = DescriptorPool.Null;
        }

        SceneDescriptorSets = null;
    }

    public void Dispose()
    {
        CheckAndDispose(disposing: true);
    }


    /// <summary>
    /// Lets internal callers choose whether the managed cleanup branch runs.
    /// </summary>
    internal void DisposeChecked(bool isDisposing)
    {
        CheckAndDispose(disposing: isDisposing);
    }


    /// <summary>
    /// With disposing false, only native Vulkan objects are released. Managed collections, sprites,
    /// post-processes and steps are handled only when disposing is true and the device handle is
    /// set. Exceptions are caught and logged instead of propagating.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        try
        {
            if (disposing)
            {
                // Unregistering comes before the GpuDevice check, so the view leaves the scene
                // even when resource release is skipped.
                Scene.UnregisterSceneView(this);
            }

            // If the GpuDevice is already disposed, nothing further is released and all handles
            // are left as they are.
            if (GpuDevice is not null && GpuDevice.IsDisposed)
            {
                Log.Warn?.Write(logSourceName, Id, "The current SceneView is disposed del GpuDevice");
                return;
            }

            var device = this.device;
            if (vulkanDevice is not null && !vulkanDevice.IsDisposed)
            {
                // Make sure Fences (waitIdle) and Semaphores are not in use when we dispose them
                vulkanDevice.WaitUntilIdle();
            }

            if (disposing && device.IsNotNull())
            {
                animationReferences.Clear();

                // The icon is detached from Toast before disposal, so Toast is not left referring
                // to a disposed texture. HostView is cleared only if it points at this view.
                var dummyImage = Toast.IconTexture;
                if (dummyImage is not null)
                {
                    Toast.IconTexture = null;
                    dummyImage.Dispose();
                }

                if (Toast.HostView == this)
                    Toast.HostView = null;

                BackgroundSpritesRenderingLayer?.Clear();
                OverlaySpritesRenderingLayer?.Clear();

                var sprites = spriteBatches;
                if (sprites.Count > 0)
                {
                    for (var i = 0; i < sprites.Count; i++)
                    {
                        sprites[i].Dispose();
                    }
                    sprites.Clear();
                }

                var postProcesses = PostProcesses;
                if (postProcesses.Count > 0)
                {
                    // Disposed from last to first, skipping entries already disposed, then the
                    // list is cleared.
                    for (var i = postProcesses.Count - 1; i >= 0; i--)
                    {
                        var postProcess = postProcesses[i];
                        if (!postProcess.IsDisposed)
                            postProcess.Dispose();
                    }
                    postProcesses.Clear();
                }

                if (customEffectTechniques != null)
                {
                    foreach (var customEffectTechnique in customEffectTechniques)
                    {
                        if (!customEffectTechnique.IsDisposed)
                            customEffectTechnique.Dispose();
                    }

                    customEffectTechniques = null;
                }

                if (imageChangedCallbacks is not null)
                {
                    imageChangedCallbacks.Clear();
                }

                if (bufferChangedCallbacks is not null)
                {
                    bufferChangedCallbacks.Clear();
                }

                if (RenderingSteps is not null && RenderingSteps.Count > 0)
                {
                    // Iterates a copy, so a change to RenderingSteps while a step is disposed
                    // cannot break the loop.
                    foreach (var renderingStep in RenderingSteps.ToArray())
                    {
                        renderingStep.Dispose();
                    }

                    RenderingSteps.Clear();
                }

                if (sampleTarget is not null)
                {
                    sampleTarget.Dispose();
                    sampleTarget = null;
                }

                DisposeStagingImage();
                DisposeStagingBuffer();
            }

            FreeCommandBuffers(); // Free all VkCommandBuffers before GraphicsCommandPool is destroyed
            ReleaseBackBufferResources(true, true, true, true, true); // Dispose all frame buffers and all images

            // The pool is destroyed only after FreeCommandBuffers has run, and before the
            // semaphores and fences are released.
            if (GraphicsCommandPool.IsNotNull() && device.IsNotNull())
            {
                VulkanInstance.Vk.DestroyCommandPool(device, GraphicsCommandPool, null);
                GraphicsCommandPool = CommandPool.Null;
            }


            DisposeSemaphores();
            DestroyFences();
            DisposeDescriptorResources(); // will dispose SceneDescriptorSets

            // Cleared last, so the view ends with no pending tasks and no in-flight frame count.
            beforeSubmitTasks = null;
            InFlightFrameCount = 0;

            RenderingContext = null;
        }
        catch (Exception ex)
        {
            Log.Error?.Write(logSourceName, Id, "SceneView.Dispose failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The caller fills corners, viewProjection, screenPoints (at least as long as corners) and,
    /// for the scaled method, scaleX and scaleY. Each call then writes only the screen point at its
    /// own index, so indices are independent of each other.
    /// </summary>
    private sealed class CornerProjector
    {
        public Vector3[] corners;
        public Matrix4x4 viewProjection;
        public bool includeBehindCamera;
        public Vector2[] screenPoints;
        public float scaleX;
        public float scaleY;

        internal void ProjectCornerScaled(int index)
        {
            var corner = corners[index];
            var projected = Vector4.Transform(new Vector4(corner.X, corner.Y, corner.Z, 1f), viewProjection);

            // Points with W <= 0 lie behind the camera and get NaN unless includeBehindCamera is
            // set.
            if (projected.W > 0 | includeBehindCamera)
            {
                // Example: projected (2, 1, z, 4) with scaleX 2 and scaleY 0.5 gives (2/(4·2),
                // 1/(4·0.5)) = (0.25, 0.5).
                screenPoints[index] = new Vector2(projected.X / (projected.W * scaleX), projected.Y / (projected.W * scaleY));
                return;
            }

            screenPoints[index] = new Vector2(float.NaN, float.NaN);
        }

        internal void ProjectCorner(int index)
        {
            var corner = corners[index];
            var projected = Vector4.Transform(new Vector4(corner.X, corner.Y, corner.Z, 1f), viewProjection);

            if (projected.W > 0 | includeBehindCamera)
            {
                // Plain perspective divide: projected (2, 1, z, 4) gives (0.5, 0.25).
                screenPoints[index] = new Vector2(projected.X / projected.W, projected.Y / projected.W);
                return;
            }

            screenPoints[index] = new Vector2(float.NaN, float.NaN);
        }
    }

    private sealed partial class ProjectionRequest
    {
        /// <summary>
        /// A world matrix kept together with a CornerProjector reference.
        /// </summary>
        public Matrix4x4 WorldMatrix;
        public CornerProjector Owner;
    }
}
