using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

#pragma warning disable CS1591

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    #region UpdateCustomSceneDescriptorSet

    /// <summary> 
    /// UpdateCustomSceneDescriptorSet method writes the scene data to the uniform buffer for the current swap chain image.
    /// It can update buffer with custom data (for example camera matrix, ...).
    /// </summary>
    /// <param name="sceneUniformBuffers">sceneUniformBuffers array with GpuBuffer object that has the design of UniformBuffer defined in the shader.
    /// Note that when swap chain is used, then there will be multiple buffers and in each frame, we need to update the CurrentBuffer.</param>
    /// <param name="renderingContext">RenderingContext</param>
    /// <param name="customCamera">
    /// optional customCamera parameter that specifies the camera that will be written into the UniformBuffer. 
    /// If this parameter is null or is not specified, then the current SceneView.Camera will be used.
    /// </param>
    /// <param name="customAmbientLightColor">optional customAmbientLightColor specifies custom ambient light color that will be written into the UniformBuffer. </param>
    public void UpdateCustomSceneDescriptorSet(GpuBuffer[] sceneUniformBuffers, RenderingContext renderingContext, ICamera? customCamera = null, Color3? customAmbientLightColor = null)
    {
        EnsureDeviceReady();

        var originalDefaultSceneViewMatrix = sceneData.ModelMatrix;
        var originalDefaultSceneViewPosition = sceneData.Position;
        var originalDefaultAmbientLightColor = sceneData.Tint;

        if (customCamera != null)
        {
            sceneData.ModelMatrix = customCamera.GetViewProjectionMatrix();
            sceneData.Position = customCamera.GetCameraPosition();
        }

        if (customAmbientLightColor != null)
            sceneData.Tint = customAmbientLightColor.Value;


        var currentSceneConstantsUniformBuffer = sceneUniformBuffers[renderingContext.CurrentSwapChainImageIndex];

        if (currentSceneConstantsUniformBuffer.BufferSize < 304)
            throw new InvalidOperationException("The sceneUniformBuffers has smaller size than required SceneUniformDataStruct");

        currentSceneConstantsUniformBuffer.WriteToBuffer(ref sceneData);


        // Restore the information about default values
        sceneData.ModelMatrix = originalDefaultSceneViewMatrix;
        sceneData.Position = originalDefaultSceneViewPosition;
        sceneData.Tint = originalDefaultAmbientLightColor;
    }
    #endregion

    
    #region PostProcesses
    private void OnPostProcessesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!IsInitialized)
            return;

        // Initialize PostProcess objects when they are added
        if (e.Action == NotifyCollectionChangedAction.Add || 
            e.Action == NotifyCollectionChangedAction.Replace)
        {
            if (e.NewItems != null)
            {
                foreach (var postProcess in e.NewItems.OfType<PostProcessBase>())
                {
                    if (!postProcess.IsInitialized)
                        postProcess.InitializeResources(this);
                }
            }
        }
        
        NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
    }
    
    private void UpdatePostProcessRenderPass()
    {
        bool requireRenderPostProcesses = postProcessCount > 0;
        bool hasPostProcesses = PostProcesses.Count > 0;

        // No change in whether post processes are used
        if (requireRenderPostProcesses == hasPostProcesses)
            return;
            
        if (hasPostProcesses)
        {
            if (DefaultRenderPostProcessesRenderingStep == null)
            {
                // We need to enable DefaultRenderPostProcessesRenderingStep
                DefaultRenderPostProcessesRenderingStep = new RenderPostProcessesRenderingStep(this, "DefaultRenderPostProcessesRenderingStep");
                
                // We need to insert DefaultRenderPostProcessesRenderingStep before DefaultCompleteRenderingStep
                if (DefaultCompleteRenderingStep != null)
                    RenderingSteps.AddBefore(DefaultCompleteRenderingStep, DefaultRenderPostProcessesRenderingStep);
            }
            else
            {
                DefaultRenderPostProcessesRenderingStep.IsEnabled = true;
            }
        }
        else
        {
            // Disable DefaultRenderPostProcessesRenderingStep
            if (DefaultRenderPostProcessesRenderingStep != null)
                DefaultRenderPostProcessesRenderingStep.IsEnabled = false;
        }

        postProcessCount = PostProcesses.Count;

        Scene.NotifyChange(SceneDirtyFlags.PipelineRecreated);


        // We might need to recreate the RenderPass
        if (overlayRenderPass != null)
        {
            var isMainRenderPass = overlayRenderPass == MainRenderPass;

            overlayRenderPass.Dispose();
            overlayRenderPass = null;

            if (vulkanDevice != null && SwapChain != null)
            {
                var sceneRenderPassName = string.IsNullOrEmpty(Name) ? "SceneRenderPass" : Name + "_SceneRenderPass";

                var renderPassFinalLayout = GetPrimaryImageLayout(PostProcesses.Count);
                var depthStencilImageLayout = GetFinalImageLayout(renderPassFinalLayout);

                var hasPendingSceneViewUpdates = Scene.HasPendingSceneViewUpdates();

                overlayRenderPass = new GpuRenderPass(vulkanDevice, 
                                                      SwapChain, 
                                                      DepthStencilImage, 
                                                      depthStencilImageLayout, 
                                                      clearOnStart, 
                                                      true,
                                                      hasPendingSceneViewUpdates,
                                                      sceneRenderPassName);

                if (isMainRenderPass)
                    MainRenderPass = overlayRenderPass;
            }
        }
    }
    #endregion

    #region Point3DTo2D, GetRayFromCamera, HitTestings
    /// <summary>
    /// GetRayFromCamera method returns Ray object that starts at the camera and goes through the specified 2D coordinate
    /// </summary>
    /// <remarks>
    /// NOTICE - because this method use different indices for Y axis (in 2D Y axis goes downwards while in 3D Y axis goes upwards),
    /// we cannot define 3D to 2d conversion matrix and just invert it.
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    [Obsolete("GetRayFromCamera that takes adjustForSupersamplingFactor parameter is obsolete because adjustForSupersamplingFactor is never used. Call the method without adjustForSupersamplingFactor parameter instead.")]
    public Ray GetRayFromCamera(int x, int y, bool adjustForDpiScale, bool adjustForSupersamplingFactor)
    {
        return GetRayFromCamera(x, y, adjustForDpiScale);
    }
    
    
    /// <summary>
    /// GetRayFromCamera method returns Ray object that starts at the camera and goes through the specified 2D coordinate
    /// </summary>
    /// <remarks>
    /// NOTICE - because this method use different indices for Y axis (in 2D Y axis goes downwards while in 3D Y axis goes upwards),
    /// we cannot define 3D to 2d conversion matrix and just invert it.
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForSupersamplingFactor">
    /// adjustForSupersamplingFactor parameter is not used.
    /// </param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    [Obsolete("GetRayFromCamera that takes adjustForSupersamplingFactor parameter is obsolete because adjustForSupersamplingFactor is never used. Call the method without adjustForSupersamplingFactor parameter instead.")]
    public Ray GetRayFromCamera(float x, float y, bool adjustForDpiScale, bool adjustForSupersamplingFactor)
    {
        return GetRayFromCamera(x, y, adjustForDpiScale);
    }
    
    /// <summary>
    /// GetRayFromNearPlane method returns Ray object that starts the a camera with up direction but is aligned to the negative Z axis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By using this position as the ray position, we can compute the picked position on the near plane, for example, of the PerspectiveCAmera 
    /// </para>
    /// <para>
    /// Use GetRayFromCamera method to get a Ray that starts at the position of the camera.
    /// </para>
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    [Obsolete("GetRayFromNearPlane that takes adjustForSupersamplingFactor parameter is obsolete because adjustForSupersamplingFactor is never used. Call the method without adjustForSupersamplingFactor parameter instead.")]
    public Ray GetRayFromNearPlane(int x, int y, bool adjustForDpiScale, bool adjustForSupersamplingFactor)
    {
        return GetRayFromNearPlane(x, y, adjustForDpiScale);
    }
    
    /// <summary>
    /// GetRayFromNearPlane method returns Ray object that starts the a camera with up direction but is aligned to the negative Z axis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Use this position as the ray position to compute the picked position on the near plane of, for example, the PerspectiveCamera 
    /// </para>
    /// <para>
    /// Use GetRayFromCamera method to get a Ray that starts at the position of the camera.
    /// </para>
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    /// <param name="adjustForSupersamplingFactor">
    /// adjustForSupersamplingFactor parameter is not used.
    /// </param>
    [Obsolete("GetRayFromNearPlane that takes adjustForSupersamplingFactor parameter is obsolete because adjustForSupersamplingFactor is never used. Call the method without adjustForSupersamplingFactor parameter instead.")]
    public Ray GetRayFromNearPlane(float x, float y, bool adjustForDpiScale, bool adjustForSupersamplingFactor)
    {
        return GetRayFromNearPlane(x, y, adjustForDpiScale);
    }
    
    
    //
    // GetRayFromCamera, GetRayFromNearPlane
    //
    /// <summary>
    /// GetRayFromCamera method returns Ray object that starts at the camera and goes through the specified 2D coordinate
    /// </summary>
    /// <remarks>
    /// NOTICE - because this method use different indices for Y axis (in 2D Y axis goes downwards while in 3D Y axis goes upwards),
    /// we cannot define 3D to 2d conversion matrix and just invert it.
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    public Ray GetRayFromCamera(int x, int y, bool adjustForDpiScale = true)
    {
        return GetRayFromCamera((float)x, y, adjustForDpiScale);
    }

    /// <summary>
    /// GetRayFromCamera method returns Ray object that starts at the camera and goes through the specified 2D coordinate
    /// </summary>
    /// <remarks>
    /// NOTICE - because this method use different indices for Y axis (in 2D Y axis goes downwards while in 3D Y axis goes upwards),
    /// we cannot define 3D to 2d conversion matrix and just invert it.
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    public Ray GetRayFromCamera(float x, float y, bool adjustForDpiScale = true)
    {
        var ray = GetRayFromNearPlane(x, y, adjustForDpiScale);

        if (Camera is { ProjectionType: ProjectionTypes.Perspective })
        {
            // For perspective projection, position has to be set to the camera position
            ray.Position = Camera.GetCameraPosition();
        }

        return ray;
    }
    
    /// <summary>
    /// GetRayFromNearPlane method returns Ray object that starts the a camera with up direction but is aligned to the negative Z axis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By using this position as the ray position, we can compute the picked position on the near plane, for example, of the PerspectiveCAmera 
    /// </para>
    /// <para>
    /// Use GetRayFromCamera method to get a Ray that starts at the position of the camera.
    /// </para>
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    public Ray GetRayFromNearPlane(int x, int y, bool adjustForDpiScale = true)
    {
        return GetRayFromNearPlane((float)x, y, adjustForDpiScale);
    }
    
    /// <summary>
    /// GetRayFromNearPlane method returns Ray object that starts the a camera with up direction but is aligned to the negative Z axis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Use this position as the ray position to compute the picked position on the near plane of, for example, the PerspectiveCamera 
    /// </para>
    /// <para>
    /// Use GetRayFromCamera method to get a Ray that starts at the position of the camera.
    /// </para>
    /// </remarks>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    public Ray GetRayFromNearPlane(float x, float y, bool adjustForDpiScale = true)
    {
        if (Width == 0 || Height == 0)
            return new Ray(Vector3.Zero, Vector3.Zero);

        Matrix4x4 viewProjectionMatrix;
        if (Camera == null)
        {
            viewProjectionMatrix = Matrix4x4.Identity;
        }
        else
        {
            Camera.Update(forceMatrixUpdate: false);
            viewProjectionMatrix = Camera.GetViewProjectionMatrix();
        }


        if (adjustForDpiScale)
        {
            // We need to reverse the DpiScale that was applied when computing the coordinates
            if (!float.IsNaN(DpiScaleX) && !DpiScaleX.IsZero())
                x *= DpiScaleX;

            if (!float.IsNaN(DpiScaleY) && !DpiScaleY.IsZero())
                y *= DpiScaleY;
        }


        Matrix4x4 invertedViewProjectionMatrix;
        var isInverted = Matrix4x4.Invert(viewProjectionMatrix, out invertedViewProjectionMatrix);

        if (!isInverted)
            return new Ray(Vector3.Zero, Vector3.Zero);


        //
        // From MSDN: A picking ray can be obtained by using the inverted projection matrix, like this:
        var v4 = new Vector4(x / Width * 2 - 1, -(y / Height * 2 - 1), 0, 1);
        v4 = Vector4.Transform(v4, invertedViewProjectionMatrix);  // this is equivalent to using VectorUtils.Transform(vector, matrix) method

        var nearPlanePoint = new Vector3(v4.X / v4.W, v4.Y / v4.W, v4.Z / v4.W);

        v4 = new Vector4(x / Width * 2 - 1, -(y / Height * 2 - 1), 1, 1);
        v4 = Vector4.Transform(v4, invertedViewProjectionMatrix);

        if (v4.W.IsZero())
        {
            // For parallel projection this is the case when we move 2 pixels to the right or left
            v4 = new Vector4(x / Width * 2 - 1, -(y / Height * 2 - 1), 0.8f, 1);
            v4 = Vector4.Transform(v4, invertedViewProjectionMatrix);
        }

        var endPoint = new Vector3(v4.X / v4.W, v4.Y / v4.W, v4.Z / v4.W);

        var rayDirection = endPoint - nearPlanePoint;
        rayDirection = Vector3.Normalize(rayDirection);

        return new Ray(nearPlanePoint, rayDirection);
    }


    //
    // GetClosestHitObject
    //
    /// <summary>
    /// GetClosestHitObject method hit tests the scene under the specified mouse position (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <returns>RayHitTestResult or null</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public RayHitTestResult? GetClosestHitObject(float x, float y, bool adjustForDpiScale = true, HitTestOptions? customHitTestOptions = null)
    {
        var ray = GetRayFromCamera(x, y, adjustForDpiScale);

        if (!ray.IsValid)
            return null;

        return Scene.GetClosestHitObject(ray, Scene.RootNode, customHitTestOptions);
    }

    /// <summary>
    /// GetClosestHitObject method hit tests the scene with the specified ray (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="ray">ray to check</param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <returns>RayHitTestResult or null</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public RayHitTestResult? GetClosestHitObject(Ray ray, HitTestOptions? customHitTestOptions = null)
    {
        return Scene.GetClosestHitObject(ray, Scene.RootNode, customHitTestOptions);
    }


    //
    // GetAllHitObjects
    //
    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the Scene.RootNode scene under the specified mouse position
    /// (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <returns>List of all RayHitTestResult</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public List<RayHitTestResult> GetAllHitObjects(float x, float y, bool adjustForDpiScale = true, HitTestOptions? customHitTestOptions = null)
    {
        var ray = GetRayFromCamera(x, y, adjustForDpiScale);

        var allHitResults = new List<RayHitTestResult>();

        if (!ray.IsValid)
            return allHitResults;

        Scene.GetAllHitObjects(allHitResults, ray, Scene.RootNode, customHitTestOptions);

        return allHitResults;
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the Scene.RootNode scene under the specified ray
    /// (the result is computed frame-by-frame without any caching)
    /// </summary>
    /// <param name="allHitResults">a list to collect the results</param>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public void GetAllHitObjects(List<RayHitTestResult> allHitResults, float x, float y, bool adjustForDpiScale = true, HitTestOptions? customHitTestOptions = null)
    {
        var ray = GetRayFromCamera(x, y, adjustForDpiScale);

        if (!ray.IsValid)
            return;

        Scene.GetAllHitObjects(allHitResults, ray, Scene.RootNode, customHitTestOptions);
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the specified rootSceneNode scene under the specified mouse position
    /// (the result is computed frame-by-frame without any caching)
    /// </summary>
    /// <param name="allHitResults">a list to collect the results</param>
    /// <param name="x">x coordinate in 2D</param>
    /// <param name="y">y coordinate in 2D</param>
    /// <param name="rootSceneNode">scene node to start hit testing</param>
    /// <param name="adjustForDpiScale">
    /// adjustForDpiScale parameter specifies whether the x and y parameters should be adjusted for the DpiScale settings.
    /// By default it is true.
    /// If x and y values are already scaled (multiplied) by the DpiScaleX and DpiScaleY values, then this parameter should be set to false
    /// </param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    public void GetAllHitObjects(List<RayHitTestResult> allHitResults, float x, float y, SceneNode rootSceneNode, bool adjustForDpiScale = true, HitTestOptions? customHitTestOptions = null)
    {
        var ray = GetRayFromCamera(x, y, adjustForDpiScale);

        if (!ray.IsValid)
            return;

        Scene.GetAllHitObjects(allHitResults, ray, rootSceneNode, customHitTestOptions);
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the Scene.RootNode scene with the specified ray
    /// (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="ray">ray to check</param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <returns>List of all RayHitTestResult</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public List<RayHitTestResult> GetAllHitObjects(Ray ray, HitTestOptions? customHitTestOptions = null)
    {
        var allHitResults = new List<RayHitTestResult>();

        Scene.GetAllHitObjects(allHitResults, ray, Scene.RootNode, customHitTestOptions);

        return allHitResults;
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the specified rootSceneNode scene with the specified ray
    /// (the result is computed frame-by-frame without any caching)
    /// </summary>
    /// <param name="ray">ray to check</param>
    /// <param name="rootSceneNode">scene node to start hit testing</param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <returns>List of all RayHitTestResult</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public List<RayHitTestResult> GetAllHitObjects(Ray ray, SceneNode rootSceneNode, HitTestOptions? customHitTestOptions = null)
    {
        var allHitResults = new List<RayHitTestResult>();

        Scene.GetAllHitObjects(allHitResults, ray, rootSceneNode, customHitTestOptions);

        return allHitResults;
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the Scene.RootNode scene with the specified ray
    /// (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="allHitResults">a list to collect the results</param>
    /// <param name="ray">ray to check</param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    public void GetAllHitObjects(List<RayHitTestResult> allHitResults, Ray ray, HitTestOptions? customHitTestOptions = null)
    {
        Scene.GetAllHitObjects(allHitResults, ray, Scene.RootNode, customHitTestOptions);
    }

    /// <summary>
    /// GetAllHitObjects method hit tests all the objects in the specified rootSceneNode scene with the specified ray
    /// (the result is computed frame-by-frame without any caching).
    /// </summary>
    /// <param name="allHitResults">a list to collect the results</param>
    /// <param name="ray">ray to check</param>
    /// <param name="rootSceneNode">scene node to start hit testing</param>
    /// <param name="customHitTestOptions">optional HitTestOptions that will be used to hit test SceneObjects (or null to use default object from Scene)</param>
    public void GetAllHitObjects(List<RayHitTestResult> allHitResults, Ray ray, SceneNode rootSceneNode, HitTestOptions? customHitTestOptions = null)
    {
        Scene.GetAllHitObjects(allHitResults, ray, rootSceneNode, customHitTestOptions);
    }

    /// <summary>
    /// GetWorldToViewMatrix gets the matrix that transforms positions in 3D space into 2D screen space.
    /// </summary>
    /// <param name="worldToViewMatrix">worldToViewMatrix Matrix4x4 struct</param>
    /// <param name="updateIfDirty">if true, then the worldToViewMatrix is first update</param>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    public bool GetWorldToViewMatrix(out Matrix4x4 worldToViewMatrix, bool updateIfDirty = true)
    {
        if (cameraChangePending && updateIfDirty)
        {
            UpdateWorldToViewportMatrix();
        }

        if (!hasViewMatrix)
        {
            worldToViewMatrix = Matrix4x4.Identity;
            return false;
        }

        worldToViewMatrix = cachedWorldToViewMatrix;
        return true;
    }

    /// <summary>
    /// Point3DTo2D takes points in 3D space and returns the same points in 2D screen space.
    /// <para>
    /// Note that this method is very slow compared to using conversions in the shader.
    /// </para>
    /// </summary>
    /// <param name="point3D">Point3D has to be in the same coordinate system as the scene with no 3D objects transformation applied. You can use ((SceneNode as IHierarchicalObject).Transform as MatrixTransform).Matrix to get SceneNode transformation.</param>
    /// <param name="adjustByDpiScale">if true, the coordiante is adjusted by DpiScale</param>
    /// <returns>Vector2</returns>
    public Vector2 Point3DTo2D(Vector3 point3D, bool adjustByDpiScale = false)
    {
        if (!cameraChangePending)
        {
            var vector2 = Vector4.Transform(new Vector4(point3D.X, point3D.Y, point3D.Z, 1f), cachedWorldToViewMatrix);
            if (vector2.W > 0.0 || vector2.W != 0f && Camera != null && Camera.ProjectionType == ProjectionTypes.Orthographic)
            {
                if (adjustByDpiScale)
                {
                    return new Vector2(vector2.X / (vector2.W * DpiScaleX), vector2.Y / (vector2.W * DpiScaleY));
                }

                return new Vector2(vector2.X / vector2.W, vector2.Y / vector2.W);
            }

            return new Vector2(float.NaN, float.NaN);
        }

        UpdateWorldToViewportMatrix();

        if (!hasViewMatrix)
        {
            return new Vector2(float.NaN, float.NaN);
        }

        return Point3DTo2D(point3D, adjustByDpiScale);
    }

    /// <summary>
    /// Point3DTo2D takes points in 3D space and returns the same points in 2D screen space.
    /// </summary>
    /// <param name="point3D">Point3D has to be in the same coordinate system as the scene with no 3D objects transformation applied. You can use ((SceneNode as IHierarchicalObject).Transform as MatrixTransform).Matrix to get SceneNode transformation.</param>
    /// <param name="camera">Camera that transforms the 3D space into 2D space</param>
    /// <param name="viewWidth">viewWidth that is used to create oblique projection matrix</param>
    /// <param name="viewHeight">viewHeight that is used to create oblique projection matrix</param>
    /// <returns>Vector2</returns>
    public Vector2 Point3DTo2D(Vector3 point3D, Telrabex.SharpEngine.Cameras.Camera camera, float viewWidth, float viewHeight)
    {
        if (camera == null || !(viewWidth > 0f) || !(viewHeight > 0f))
        {
            return new Vector2(float.NaN, float.NaN);
        }

        var viewProjectionMatrix = camera.GetViewProjectionMatrix();
        var viewportMatrix = new Matrix4x4(viewWidth / 2f, 0f, 0f, 0f, 0f, 0f - viewHeight / 2f, 0f, 0f, 0f, 0f, 1f, 0f, viewWidth / 2f, viewHeight / 2f, 0f, 1f);
        var worldToScreenMatrix = viewProjectionMatrix * viewportMatrix;
        var vector2 = Vector4.Transform(new Vector4(point3D.X, point3D.Y, point3D.Z, 1f), worldToScreenMatrix);
        if (vector2.W > 0.0 || Camera != null && Camera.ProjectionType == ProjectionTypes.Orthographic)
        {
            return new Vector2(vector2.X / vector2.W, vector2.Y / vector2.W);
        }

        return new Vector2(float.NaN, float.NaN);
    }

    /// <summary>
    /// Points3DTo2D takes multiple points (positions Vector3[] array) in 3D space and returns the screen space position for each object at the same array index.
    /// <para>
    /// This method is useful when the positions need to be computed more often than once per frame because the method that uses Camera and viewport size directly is much faster.
    /// In this case we can first compute the Camera.GetViewProjectionMatrix() method once and then we can compute the conversions
    /// very fast on each call.
    /// </para>
    /// </summary>
    /// <param name="points3D">points3D array to transform (Points3DTo2D parameter is only used as input parameter)</param>
    /// <param name="points2D">points2D array to receive transformed results (must have the same length as points3D array; the method will throw exception if length is different).</param>
    /// <param name="camera">Camera that transforms the 3D space into 2D space (can be null if WorlToScreenMatrix parameter is specified)</param>
    /// <param name="viewWidth">viewWidth that is used to create the oblique projection matrix</param>
    /// <param name="viewHeight">viewHeight that is used to create the oblique projection matrix</param>
    /// <param name="transform">optional Transform that transforms the 3D space into world coordinate system; if null then identity transform is assumed that means that 3D space and world coordinate system are the same.</param>
    /// <param name="adjustByDpiScale">if true, or the result coordiantes are adjusted by DpiScale</param>
    /// <param name="useParallelFor">When true, then all transformations are done in parallel and thread count is controled internally.</param>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    /// <exception cref="ArgumentException">SceneView has size 0</exception>
    public bool Points3DTo2D(Vector3[] points3D, Vector2[] points2D, Telrabex.SharpEngine.Cameras.Camera camera, float viewWidth, float viewHeight, Transform? transform = null, bool adjustByDpiScale = false, bool useParallelFor = false)
    {
        if (points3D == null || camera == null || !(viewWidth > 0f) || !(viewHeight > 0f))
        {
            return false;
        }

        Matrix4x4 viewProjectionMatrix = camera.GetViewProjectionMatrix();
        Matrix4x4 viewportMatrix = new Matrix4x4(viewWidth / 2f, 0f, 0f, 0f, 0f, 0f - viewHeight / 2f, 0f, 0f, 0f, 0f, 1f, 0f, viewWidth / 2f, viewHeight / 2f, 0f, 1f);
        var worldToScreenMatrix = viewProjectionMatrix * viewportMatrix;

        if (useParallelFor)
        {
            ProjectPointsParallel(points3D, points2D, worldToScreenMatrix, transform, adjustByDpiScale);
            return true;
        }

        ProjectPointsSpan(points3D, points2D, worldToScreenMatrix, transform, adjustByDpiScale);
        return true;
    }

    /// <summary>
    /// Points3DTo2D takes multiple points (positions Vector3[] array) in 3D space and returns the screen space position for each object at the same array index.
    /// <para>
    /// This method is useful when the positions need to be computed more often than once per frame because the method that uses Camera and viewport size directly is much faster.
    /// In this case we can first compute the Camera.GetViewProjectionMatrix() method once and then we can compute the conversions
    /// very fast on each call.
    /// </para>
    /// </summary>
    /// <param name="points3D">points3D array to transform (Points3DTo2D parameter is only used as input parameter)</param>
    /// <param name="points2D">points2D array to receive transformed results (must have the same length as points3D array; the method will throw exception if length is different).</param>
    /// <param name="transform">optional Transform that transforms the 3D space into world coordinate system; if null then identity transform is assumed that means that 3D space and world coordinate system are the same.</param>
    /// <param name="adjustByDpiScale">if true, or the result coordiantes are adjusted by DpiScale</param>
    /// <param name="useParallelFor">When true, then all transformations are done in parallel and thread count is controled internally.</param>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    /// <exception cref="ArgumentException">SceneView has size 0</exception>
    public bool Points3DTo2D(Vector3[] points3D, Vector2[] points2D, Transform? transform = null, bool adjustByDpiScale = false, bool useParallelFor = false)
    {
        if (points3D == null)
            return false;

        UpdateWorldToViewportMatrix();
        if (!hasViewMatrix)
        {
            return false;
        }

        if (useParallelFor)
        {
            ProjectPointsParallel(points3D, points2D, cachedWorldToViewMatrix, transform, adjustByDpiScale);
        }
        else
        {
            ProjectPointsSpan(points3D, points2D, cachedWorldToViewMatrix, transform, adjustByDpiScale);
        }

        return true;
    }

    /// <summary>
    /// Points3DTo2D takes multiple points (positions Vector3[] array) in 3D space and returns the screen space position for each object at the same array index.
    /// <para>
    /// This method is useful when the positions need to be computed more often than once per frame because the method that uses Camera and viewport size directly is much faster.
    /// In this case we can first compute the Camera.GetViewProjectionMatrix() method once and then we can compute the conversions
    /// very fast on each call.
    /// </para>
    /// </summary>
    /// <param name="points3D">points3D array to transform (Points3DTo2D parameter is only used as input parameter)</param>
    /// <param name="points2D">points2D array to receive transformed results (must have the same length as points3D array; the method will throw exception if length is different).</param>
    /// <param name="camera">Camera that transforms the 3D space into 2D space (can be null if WorlToScreenMatrix parameter is specified)</param>
    /// <param name="viewWidth">viewWidth that is used to create the oblique projection matrix</param>
    /// <param name="viewHeight">viewHeight that is used to create the oblique projection matrix</param>
    /// <param name="transform">optional Transform that transforms the 3D space into world coordinate system; if null then identity transform is assumed that means that 3D space and world coordinate system are the same.</param>
    /// <param name="adjustByDpiScale">if true, the result coordiantes are adjusted by DpiScale</param>
    /// <param name="useParallelFor">When true, then all transformations are done in parallel and thread count is controled internally.</param>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    /// <exception cref="ArgumentException">ArgumentException</exception>
    public bool Points3DTo2D(Span<Vector3> points3D, Span<Vector2> points2D, Telrabex.SharpEngine.Cameras.Camera camera, float viewWidth, float viewHeight, Transform? transform = null, bool adjustByDpiScale = false, bool useParallelFor = false)
    {
        if (points3D.IsEmpty || camera == null || !(viewWidth > 0f) || !(viewHeight > 0f))
        {
            return false;
        }

        Matrix4x4 viewProjectionMatrix = camera.GetViewProjectionMatrix();
        Matrix4x4 viewportMatrix = new Matrix4x4(viewWidth / 2f, 0f, 0f, 0f, 0f, 0f - viewHeight / 2f, 0f, 0f, 0f, 0f, 1f, 0f, viewWidth / 2f, viewHeight / 2f, 0f, 1f);
        var worldToScreenMatrix = viewProjectionMatrix * viewportMatrix;

        if (useParallelFor)
        {
            var points2DArray = points2D.ToArray();
            ProjectPointsParallel(points3D.ToArray(), points2DArray, worldToScreenMatrix, transform, adjustByDpiScale);
            points2DArray.CopyTo(points2D);
        }
        else
        {
            ProjectPointsSpan(points3D, points2D, worldToScreenMatrix, transform, adjustByDpiScale);
        }

        return true;
    }

    /// <summary>
    /// Points3DTo2D takes multiple points (positions Vector3[] array) in 3D space and returns the screen space position for each object at the same array index.
    /// <para>
    /// This method is useful when the positions need to be computed more often than once per frame because the method that uses Camera and viewport size directly is much faster.
    /// In this case we can first compute the Camera.GetViewProjectionMatrix() method once and then we can compute the conversions
    /// very fast on each call.
    /// </para>
    /// </summary>
    /// <param name="points3D">points3D array to transform (Points3DTo2D parameter is only used as input parameter)</param>
    /// <param name="points2D">points2D array to receive transformed results (must have the same length as points3D array; the method will throw exception if length is different).</param>
    /// <param name="transform">optional Transform that transforms the 3D space into world coordinate system; if null then identity transform is assumed that means that 3D space and world coordinate system are the same.</param>
    /// <param name="adjustByDpiScale">if true, the result coordiantes are adjusted by DpiScale</param>
    /// <param name="useParallelFor">When true, then all transformations are done in parallel and thread count is controled internally.</param>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
    /// <exception cref="ArgumentException">ArgumentException</exception>
    public bool Points3DTo2D(Span<Vector3> points3D, Span<Vector2> points2D, Transform? transform = null, bool adjustByDpiScale = false, bool useParallelFor = false)
    {
        if (points3D.IsEmpty)
            return false;

        UpdateWorldToViewportMatrix();
        if (!hasViewMatrix)
        {
            return false;
        }

        if (useParallelFor)
        {
            var points2DArray = points2D.ToArray();
            ProjectPointsParallel(points3D.ToArray(), points2DArray, cachedWorldToViewMatrix, transform, adjustByDpiScale);
            points2DArray.CopyTo(points2D);
        }
        else
        {
            ProjectPointsSpan(points3D, points2D, cachedWorldToViewMatrix, transform, adjustByDpiScale);
        }

        return true;
    }

    private void ProjectPointsParallel(Vector3[] points3D, Vector2[] points2D, Matrix4x4 worldToScreenMatrix, Transform? transform = null, bool adjustByDpiScale = false)
    {
        var count = points3D.Length;

        // Check that points2D array is big enough
        if (points2D == null || points2D.Length < count)
            throw new ArgumentException("points2D array must have the same length as points3D array (it seems it is shorter)");

        float dpiScaleX = DpiScaleX;
        float dpiScaleY = DpiScaleY;

        if (dpiScaleX == 1.0f && dpiScaleY == 1.0f)
            adjustByDpiScale = false;

        var isOrthographic = Camera != null && Camera.ProjectionType == ProjectionTypes.Orthographic;

        if (transform == null || transform.Value.IsIdentity)
        {
            if (adjustByDpiScale)
            {
                Parallel.For(0, count, i =>
                {
                    var result = Vector4.Transform(new Vector4(points3D[i].X, points3D[i].Y, points3D[i].Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                    if (result.W > 0 || isOrthographic)
                        points2D[i] = new Vector2(result.X / (result.W * dpiScaleX), result.Y / (result.W * dpiScaleY));
                    else
                        points2D[i] = new Vector2(float.NaN, float.NaN);
                });
            }
            else
            {
                Parallel.For(0, count, i =>
                {
                    var result = Vector4.Transform(new Vector4(points3D[i].X, points3D[i].Y, points3D[i].Z, 1f), worldToScreenMatrix);

                    if (result.W > 0 || isOrthographic)
                        points2D[i] = new Vector2(result.X / result.W, result.Y / result.W);
                    else
                        points2D[i] = new Vector2(float.NaN, float.NaN);
                });
            }

            return;
        }


        var transformMatrix = transform.Value;

        if (adjustByDpiScale)
        {
            Parallel.For(0, count, i =>
            {
                Vector3 transformedPoints = Vector3.Transform(points3D[i], transformMatrix);

                var result = Vector4.Transform(new Vector4(transformedPoints.X, transformedPoints.Y, transformedPoints.Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                if (result.W > 0 || isOrthographic)
                    points2D[i] = new Vector2(result.X / (result.W * dpiScaleX), result.Y / (result.W * dpiScaleY));
                else
                    points2D[i] = new Vector2(float.NaN, float.NaN);
            });
        }
        else
        {
            Parallel.For(0, count, i =>
            {
                Vector3 transformedPoints = Vector3.Transform(points3D[i], transformMatrix);

                var result = Vector4.Transform(new Vector4(transformedPoints.X, transformedPoints.Y, transformedPoints.Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                if (result.W > 0 || isOrthographic)
                    points2D[i] = new Vector2(result.X / result.W, result.Y / result.W);
                else
                    points2D[i] = new Vector2(float.NaN, float.NaN);
            });
        }
    }

    private void ProjectPointsSpan(Span<Vector3> points3D, Span<Vector2> points2D, Matrix4x4 worldToScreenMatrix, Transform? transform = null, bool adjustByDpiScale = false)
    {
        var count = points3D.Length;

        // Check that points2D array is big enough
        if (points2D.IsEmpty || points2D.Length < count)
            throw new ArgumentException("points2D array must have the same length as points3D array (it seems it is shorter)");

        float dpiScaleX = DpiScaleX;
        float dpiScaleY = DpiScaleY;

        if (dpiScaleX == 1.0f && dpiScaleY == 1.0f)
            adjustByDpiScale = false;

        var isOrthographic = Camera != null && Camera.ProjectionType == ProjectionTypes.Orthographic;

        if (transform == null || transform.Value.IsIdentity)
        {
            if (adjustByDpiScale)
            {
                for (int i = 0; i < count; i++)
                {
                    var result = Vector4.Transform(new Vector4(points3D[i].X, points3D[i].Y, points3D[i].Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                    if (result.W > 0 || isOrthographic)
                        points2D[i] = new Vector2(result.X / (result.W * dpiScaleX), result.Y / (result.W * dpiScaleY));
                    else
                        points2D[i] = new Vector2(float.NaN, float.NaN);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    var result = Vector4.Transform(new Vector4(points3D[i].X, points3D[i].Y, points3D[i].Z, 1f), worldToScreenMatrix);

                    if (result.W > 0 || isOrthographic)
                        points2D[i] = new Vector2(result.X / result.W, result.Y / result.W);
                    else
                        points2D[i] = new Vector2(float.NaN, float.NaN);
                }
            }

            return;
        }


        var transformMatrix = transform.Value;

        if (adjustByDpiScale)
        {
            for (int i = 0; i < points3D.Length; i++)
            {
                Vector3 transformedPoints = Vector3.Transform(points3D[i], transformMatrix);
                
                var result = Vector4.Transform(new Vector4(transformedPoints.X, transformedPoints.Y, transformedPoints.Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                if (result.W > 0 || isOrthographic)
                    points2D[i] = new Vector2(result.X / (result.W * dpiScaleX), result.Y / (result.W * dpiScaleY));
                else
                    points2D[i] = new Vector2(float.NaN, float.NaN);
            }
        }
        else
        {
            for (int i = 0; i < points3D.Length; i++)
            {
                Vector3 transformedPoints = Vector3.Transform(points3D[i], transformMatrix); 
                
                var result = Vector4.Transform(new Vector4(transformedPoints.X, transformedPoints.Y, transformedPoints.Z, 1f), worldToScreenMatrix); // faster then Vector3.Transform

                if (result.W > 0 || isOrthographic)
                    points2D[i] = new Vector2(result.X / result.W, result.Y / result.W);
                else
                    points2D[i] = new Vector2(float.NaN, float.NaN);
            }
        }
    }

    /// <summary>
    /// CanConvertPoint3DTo2D returns true when the Point3DTo2D method can be used (the CameraChanged has to be called at least once to create the WorldToScreenMatrix)
    /// </summary>
    /// <returns>bool that is true if the worldToViewMatrix can be computed; false otherwise.</returns>
    public bool CanConvertPoint3DTo2D()
    {
        if (cameraChangePending)
            UpdateWorldToViewportMatrix();

        return hasViewMatrix;
    }
    #endregion
}
