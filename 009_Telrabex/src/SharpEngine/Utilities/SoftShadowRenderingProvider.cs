/*
 * Renders the scene's depth from one light's point of view into a square depth image. It exposes
 * that image, a sampler, the light's view-projection matrices and its depth range for shadow
 * calculations in later rendering. Device initialization creates the depth image, render pass,
 * framebuffer, and the effect technique and pipeline for the light kind. Each frame,
 * UpdateLightMatrices computes the light matrices, BeginShadowPass prepares a command buffer and
 * uniform buffer for the current in-flight slot and starts the render pass, BindShadowPipeline
 * binds a directional or spot, instanced or non-instanced pipeline, and EndShadowPass closes the
 * pass and hands the recorded buffer to the rendering context. Setting a property notifies the
 * scene: ShadowMapSize rebuilds the image and framebuffer at once, while ShadowSlopeBias defers a
 * technique rebuild to the next BeginShadowPass.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public class SoftShadowRenderingProvider : SceneComponent, IDisposable
{
    private static readonly string ClassName = typeof(SoftShadowRenderingProvider).FullName!;

    
    // Properties for shadow map generation

    public ILight ShadowLight => _shadowLight;


    /// <summary>
    /// Gets or sets the shadow map size. The default value is 1024.
    /// </summary>
    public int ShadowMapSize
    {
        get => _shadowMapSize;
        set
        {
            // Setting an equal value returns early, so no change notification is raised; every
            // setter below follows this pattern.
            if (_shadowMapSize == value)
                return;

            // The upper limit is the device's maximum image dimension, or 16384 when the scene has
            // no device yet. For example, 2048 is accepted, while 100 or a value above the device
            // limit throws and keeps the old size.
            int maxImageDimension = Scene.GpuDevice?.PhysicalDeviceDetails.MaxImageDimension ?? 16384;

            if (value < 128 || value > maxImageDimension)
                throw new ArgumentOutOfRangeException(nameof(value), $"Value must be between 128 and {maxImageDimension}");

            _shadowMapSize = value;

            // The framebuffer and image are rebuilt at the new size only when a depth image
            // already exists. Before that, OnInitializeDeviceResources reads the new value when it
            // creates them. The device is taken from the existing image, not from the scene.
            if (_caughtShadowDepthImage != null)
            {
                var gpuDevice = _caughtShadowDepthImage.GpuDevice;

                DestroyFramebufferAndShadowMap(gpuDevice);
                // CreateSchadowMap inside this call finds no image and creates one at the new
                // size; the existing render pass is kept and only a new framebuffer is attached to
                // the new image.
                CreateRenderPassFramebufferAndPipelines(gpuDevice);
            }

            // Unlike the other setters, a size change is reported as both an effects change and a
            // shadow-settings change.
            Scene.NotifyChange(SceneDirtyFlags.EffectsChanged | SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private int _shadowMapSize = 1024;

    /// <summary>
    /// Gets or sets the constant depth bias value. This value is added to the depth of the depth image that is used in shadow calculation.
    /// This is a constant value without any slope adjustment.
    /// The default value is 0.001f.
    /// </summary>
    public float ShadowConstantBias
    {
        get => _shadowConstantBias;
        set
        {
            if (_shadowConstantBias == value)
                return;

            // Nothing else in this class reads this value; setting it only stores it and notifies
            // the scene, unlike the slope bias, which ends up in pipeline state.
            _shadowConstantBias = value;

            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowConstantBias = 0.001f;

    /// <summary>
    /// Gets or sets the slope depth bias value. This value is used when generating the shadow depth image.
    /// Note that when this value is changed the shadow rendering effect techniques are recreated.
    /// The default value is 1f.
    /// </summary>
    public float ShadowSlopeBias
    {
        get => _shadowSlopeBias;
        set
        {
            if (_shadowSlopeBias == value)
                return;

            _shadowSlopeBias = value;
            // The slope bias is baked into the rasterization state in CreateShadowEffectTechnique,
            // so the flag makes the next BeginShadowPass rebuild the techniques; the change does
            // not reach the GPU before that.
            _shadowSettingsChanged = true;
            
            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowSlopeBias = 1f;


    /// <summary>
    /// Gets or sets the shadow normal bias value. This value is added to the normal vector of the shadow projection.
    /// This is a constant value without any slope adjustment.
    /// The default value is 1f.
    /// </summary>
    public float ShadowNormalBias
    {
        get => _shadowNormalBias;
        set
        {
            if (_shadowNormalBias == value)
                return;

            // Like the constant bias, this value is only stored and announced; no pipeline state
            // built here depends on it.
            _shadowNormalBias = value;

            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowNormalBias = 1f;


    // Properties for soft shadow rendering calculations

    /// <summary>
    /// Gets or sets the number of samples for calculating the shadowness. Shadow calculations
    /// can be improved by increasing this value to the default max value 64, but this leads to higher GPU use.
    /// The default value if 16.
    /// </summary>
    public int ShadowSamplesCount
    {
        get => _shadowSamplesCount;
        set
        {
            if (_shadowSamplesCount == value)
                return;

            // Both bounds are inclusive: 8 and 64 are accepted, while 7 or 65 throw and keep the
            // previous count.
            if (value is < 8 or > 64)
                throw new ArgumentOutOfRangeException(nameof(value), "The value must be between 8 and 64.");

            _shadowSamplesCount = value;
            
            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private int _shadowSamplesCount = 16;


    /// <summary>
    /// Gets or sets the light size that is used in shadow calculations.
    /// </summary>
    public float ShadowLightSize
    {
        get => _shadowLightSize;
        set
        {
            if (_shadowLightSize == value)
                return;

            // ShadowLightSize, ShadowBlur and ShadowBlockerSearchRadius are read nowhere else in
            // this class; their setters only store the value and raise ShadowSettingsChanged.
            _shadowLightSize = value;
            
            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowLightSize = 6f;


    /// <summary>
    /// Gets or sets the shadow blur scale value. Larger values create bigger shadow blur (similar as a light would have larger light size).
    /// The default value is 1.5f.
    /// </summary>
    public float ShadowBlur
    {
        get => _shadowBlur;
        set
        {
            if (_shadowBlur == value)
                return;

            _shadowBlur = value;

            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowBlur = 1.5f;

    /// <summary>
    /// Gets or sets the search radius for shadow blockers. Larger values create larger but less accurate shadows.
    /// Note that this value should be set according to the scene size!
    /// The default value is 30.
    /// </summary>
    public float ShadowBlockerSearchRadius
    {
        get => _shadowBlockerSearchRadius;
        set
        {
            if (_shadowBlockerSearchRadius == value)
                return;

            _shadowBlockerSearchRadius = value;

            Scene.NotifyChange(SceneDirtyFlags.ShadowSettingsChanged);
        }
    }
    private float _shadowBlockerSearchRadius = 30;


    /// <summary>
    /// Passed to SceneView.AdjustNearFarPlanes in UpdateLightMatrices when the computed depth range
    /// is valid. As a plain field it raises no notification and takes effect at the next matrix
    /// recomputation.
    /// </summary>
    public float MinDepthNearPlaneDistance = 0.125f;

    /// <summary>
    /// Gets or sets the image format that is used for rendering a shadow depth image. The default value is Undefined.
    /// </summary>
    public Format DepthFormat { get; set; } = Format.Undefined; // Undefined => get from VulkanDevice

    /// <summary>
    /// Gets the generated shadow depth image. This image is calculated when the shadow is rendered and is used when rendering the scene with shadows.
    /// </summary>
    public GpuImage? ShadowDepthImage { get; private set; }

    /// <summary>
    /// Gets the sampler for sampling the ShadowDepthImage.
    /// </summary>
    public GpuSampler? ShadowDepthSampler { get; private set; }

    /// <summary>
    /// Gets a Boolean that is true when the shadow light is a spot light.
    /// </summary>
    public bool IsSpotLight { get; private set; }

    /// <summary>
    /// Gets the zNear value that is used in the light's projection.
    /// </summary>
    public float LightZNear { get; private set; }

    /// <summary>
    /// Gets the zFar value that is used in the light's projection.
    /// </summary>
    public float LightZFar { get; private set; }


    private readonly ILight _shadowLight;
    /// <summary>
    /// Set by the ShadowSlopeBias setter and cleared by BeginShadowPass once the techniques have
    /// been rebuilt.
    /// </summary>
    private bool _shadowSettingsChanged;
    /// <summary>
    /// The depth format actually used for the image; it is cached after the first device query, so
    /// later calls skip the lookup.
    /// </summary>
    private Format _depthFormat;

    /// <summary>
    /// Product of the light view and projection from UpdateLightMatrices, written into the uniform
    /// buffer each pass; the inverse maps light clip space back to world space.
    /// </summary>
    internal Matrix4x4 lightViewProjection;
    internal Matrix4x4 lightViewProjectionInverse;

    /// <summary>
    /// Assigned only for spot lights; for directional lights the uniform buffer receives whatever
    /// value this field last held.
    /// </summary>
    private Vector3 _lightPosition;
    /// <summary>
    /// Reusable buffer for the eight scene bounding box corners, allocated once on the first matrix
    /// update.
    /// </summary>
    private Vector3[]? _boundingBoxCorners;
    /// <summary>
    /// Light state of the last computed projection, compared in UpdateLightMatrices to skip
    /// recomputation; the position is tracked for spot lights only.
    /// </summary>
    private Vector3 _lastProjectionLightPosition;
    private Vector3 _lastProjectionLightDirection;

    /// <summary>
    /// The depth image and sampler owned by this provider; ShadowDepthImage and ShadowDepthSampler
    /// point to the same objects while they exist, and the dispose token releases the sampler.
    /// </summary>
    private GpuImage? _caughtShadowDepthImage;
    private GpuSampler? _caughtSampler;
    private DisposeToken _caughtSamplerDisposeToken;

    private RenderPass _shadowRenderPass;
    /// <summary>
    /// Wraps the depth image view, so it must be recreated whenever the depth image is recreated.
    /// </summary>
    private Framebuffer _shadowFramebuffer;

    /// <summary>
    /// Pipelines built from the four effect techniques, one per light kind and instancing mode;
    /// Pipeline.Null means the matching Create...DepthEffectTechnique method builds it again on
    /// next use.
    /// </summary>
    private Pipeline _pipeline;
    private Pipeline _spotPipeline;

    private Pipeline _instancedPipeline;
    private Pipeline _instancedSpotPipeline;

    /// <summary>
    /// One primary command buffer per in-flight frame, allocated from _commandPool.
    /// </summary>
    private CommandBuffer[]? _commandBuffers;
    private CommandPool _commandPool;

    private DescriptorPool _descriptorPool;
    /// <summary>
    /// CPU-side copy of the uniform data; it is written to the per-frame buffer in _uboBuffers,
    /// whose descriptor set in _uboDescriptorSets has the same index.
    /// </summary>
    private Scene.ObjectConstants _uboData;
    private GpuBuffer[]? _uboBuffers;
    private DescriptorSet[]? _uboDescriptorSets;

    /// <summary>
    /// True between BeginRenderPass and EndShadowPass, so neither runs twice for one pass.
    /// </summary>
    private bool _renderPassStarted;
    private StandardEffectTechnique? _directionalLightEffectTechnique;
    private StandardEffectTechnique? _spotLightEffectTechnique;
    private StandardEffectTechnique? _directionalLightInstancingEffectTechnique;
    private StandardEffectTechnique? _spotLightInstancingEffectTechnique;

    private VertexBufferDescription? _instancedVertexBufferDescription;
    private DisposeToken _instancedVertexBufferDescriptionToken;

    /// <summary>
    /// Shader stage arrays stored by CreateEffectTechnique and reused by
    /// CreateShadowEffectTechnique whenever a technique is rebuilt.
    /// </summary>
    private PipelineShaderStageCreateInfo[] _instancedDirectionalShaderStages;
    private PipelineShaderStageCreateInfo[] _instancedSpotShaderStages;
    private PipelineShaderStageCreateInfo[] _directionalShaderStages;
    private PipelineShaderStageCreateInfo[] _spotShaderStages;
    private PipelineLayout _pipelineLayout; // owned by SoftShadowRenderingProvider

    /// <summary>
    /// Number of per-frame resource sets: 1 after device initialization, and it only grows when the
    /// rendering context reports more frames in flight. The in-flight index stays -1 until
    /// initialization, which makes GetCurrentCommandBuffer return Null.
    /// </summary>
    private int _initializedInFlightValue;
    private int _inFlightIndex = -1;


    internal SoftShadowRenderingProvider(ILight shadowLight, Scene scene)
        : base(scene, "ShadowRenderingProvider")
    {
        // Only lights that implement IDirectionalLight are accepted. A light that also implements
        // ISpotLight passes too; IsSpotLight is decided later, in OnInitializeDeviceResources.
        ArgumentNullException.ThrowIfNull(shadowLight);

        if (shadowLight is not IDirectionalLight)
            throw new ArgumentException("Currently only directional lights are supported for shadow mapping");

        _shadowLight = shadowLight;
    }

    /// <summary>
    /// Gets the Vulkan CommandBuffer that can be used to render depth into shadow map.
    /// </summary>
    /// <param name="renderingContext">Rendering context</param>
    /// <returns>
    /// Returns a Vulkan CommandBuffer that can be filled with Vulkan commands
    /// or Telrabex.Vulkan.CommandBuffer.Null to signal that shadow rendering can not be performed.
    /// </returns>
    internal unsafe CommandBuffer BeginShadowPass(RenderingContext renderingContext)
    {
        // After this call the caller binds a pipeline with BindShadowPipeline, records draws into
        // the returned buffer and finishes with EndShadowPass. All three use the same in-flight
        // index, which EndShadowPass advances.
        var vulkanDevice = renderingContext.GpuDevice;

        // Per-frame resources are rebuilt only when more frames are in flight than before; a
        // smaller count keeps the larger set. For example, going from 1 to 3 frames frees the
        // single buffer set and allocates three.
        if (renderingContext.InFlightFramesCount > _initializedInFlightValue)
        {
            DestroyUboResources(vulkanDevice);
            DestroyCommandBuffers(vulkanDevice);
            _initializedInFlightValue = renderingContext.InFlightFramesCount;
        }

        // Both calls return early when the resources already match _initializedInFlightValue, so
        // this is cheap on ordinary frames.
        CreateUboResources(vulkanDevice);
        CreateCommandBuffers(vulkanDevice);

        // The non-instanced technique is always rebuilt, the instanced one only if it had been
        // created. A rebuild resets the pipeline handle, so BindShadowPipeline creates the new
        // pipeline on first use.
        if (_shadowSettingsChanged)
        {
            // We need to recreate only effect techniques - other resources are still valid
            CreateShadowEffectTechnique(Scene, vulkanDevice, IsSpotLight, false);

            if ((IsSpotLight ? _spotLightInstancingEffectTechnique : _directionalLightInstancingEffectTechnique) != null)
                CreateShadowEffectTechnique(Scene, vulkanDevice, IsSpotLight, true);

            _shadowSettingsChanged = false;
        }


        var commandBuffer = GetCurrentCommandBuffer();

        // A Null result tells the caller to skip shadow rendering; the render pass is not started
        // in that case, so EndShadowPass becomes a no-op.
        if (commandBuffer.IsNull() || renderingContext.ShadowRenderingProvider == null) // just to be sure
            return CommandBuffer.Null;



        var vk = vulkanDevice.Vk;
        var shadowMapSize = renderingContext.ShadowRenderingProvider.ShadowMapSize;

        // Begins the command buffer and the render pass, which clears depth; the viewport and
        // scissor then cover the whole square map, for example 1024 by 1024 at the default size.
        BeginRenderPass(renderingContext);

        var viewport = new Viewport(0, 0, shadowMapSize, shadowMapSize, 0, 1);
        vulkanDevice.SetViewport(renderingContext, commandBuffer, viewport);

        var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)shadowMapSize, (uint)shadowMapSize));
        vk.CmdSetScissor(commandBuffer, 0, 1, &scissor);


        // Copies the matrices from the last UpdateLightMatrices call into this frame's buffer, so
        // the light matrices must be updated before this method runs.
        UpdateUniformBuffer(renderingContext);

        return commandBuffer;
    }

    /// <summary>
    /// Is called after all rendering was performed to end shadow depth render pass - this method must be only called when the renderingContext.Stage value is set to RenderingStage.ShadowGeneration
    /// </summary>
    /// <param name="renderingContext"></param>
    internal unsafe void EndShadowPass(RenderingContext renderingContext)
    {
        // Nothing to end when BeginRenderPass never started a pass, for example after
        // BeginShadowPass returned Null.
        if (!_renderPassStarted)
            return;

        var vulkanDevice = renderingContext.GpuDevice;
        var commandBuffer = GetCurrentCommandBuffer();

        if (commandBuffer.IsNull())
            return;

        // End render pass first
        vulkanDevice.Vk.CmdEndRenderPass(commandBuffer);

        // The buffer is ended without being submitted and is handed to the rendering context
        // below. ReportRenderPassFinished then records the DepthStencilReadOnlyOptimal final
        // layout on the image, so later barriers start from the state the render pass left.
        vulkanDevice.EndCommandBuffer(commandBuffer, vulkanDevice.GraphicsQueue, submit: false, waitIdle: false);

        // The subpass dependency takes care of the needed layout transition
        _caughtShadowDepthImage?.ReportRenderPassFinished(ImageLayout.DepthStencilReadOnlyOptimal, 
                                                          AccessFlags.DepthStencilAttachmentWrite,
                                                          PipelineStageFlags.ColorAttachmentOutput);

        _renderPassStarted = false;

        // Moves to the next frame's buffers only after recording is finished; with three frames in
        // flight the index cycles 0, 1, 2, 0.
        _inFlightIndex = (_inFlightIndex + 1) % _initializedInFlightValue;

        renderingContext.ShadowDepthRenderingCommandBuffer = commandBuffer;
    }

    /// <summary>
    /// Binds the Vulkan Pipeline that is used for rendering depth image from current light projection and returns its PipelineLayout.
    /// </summary>
    /// <param name="renderingContext"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="isInstancing">If true, the used pipeline will be designed for instanced rendering</param>
    /// <returns>PipelineLayout</returns>
    internal unsafe PipelineLayout BindShadowPipeline(RenderingContext renderingContext, CommandBuffer commandBuffer, bool isInstancing)
    {
        // Creates the technique and pipeline for the current light kind and instancing mode if
        // they are missing, binds that pipeline, then binds this frame's uniform descriptor set at
        // set 0.
        var vulkanDevice = renderingContext.GpuDevice;


        Pipeline renderPipeline;
        PipelineLayout pipelineLayout;


        if (isInstancing)
        {
            if (IsSpotLight)
            {
                CreateInstancedSpotDepthEffectTechnique(vulkanDevice);
                renderPipeline = _spotLightInstancingEffectTechnique.Pipeline;
                pipelineLayout = _spotLightInstancingEffectTechnique.PipelineLayout!;
            }
            else
            {
                CreateInstancedDirectionalDepthEffectTechnique(vulkanDevice);
                renderPipeline = _directionalLightInstancingEffectTechnique.Pipeline;
                pipelineLayout = _directionalLightInstancingEffectTechnique.PipelineLayout!;
            }
        }
        else
        {
            if (IsSpotLight)
            {
                CreateSpotDepthEffectTechnique(vulkanDevice);

                renderPipeline = _spotLightEffectTechnique.Pipeline;
                pipelineLayout = _spotLightEffectTechnique.PipelineLayout!; // This pipeline layout is shared by all spot lights.
            }
            else
            {
                CreateDirectionalDepthEffectTechnique(vulkanDevice);

                renderPipeline = _directionalLightEffectTechnique.Pipeline;
                pipelineLayout = _directionalLightEffectTechnique.PipelineLayout!; // This pipeline layout is shared by all directional lights.
            }
        }

        var vk = vulkanDevice.Vk;
        
        vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, renderPipeline);
        renderingContext.CurrentPipeline = renderPipeline;
        renderingContext.PipelineChangesCount++;


        // Uses the same in-flight index that BeginShadowPass wrote to, so this method must run
        // between BeginShadowPass and EndShadowPass; before the first BeginShadowPass the array is
        // null.
        var descriptorSet = _uboDescriptorSets![_inFlightIndex];

        vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics,
                                 pipelineLayout, 0, 1, &descriptorSet,
                                 0, null);

        // Returned so the caller can bind further descriptor sets or push constants against the
        // shared layout.
        return pipelineLayout;
    }


    


    /// <summary>
    /// Resets to one frame in flight with index 0, decides IsSpotLight from the light's type, and
    /// creates the depth image, sampler, render pass and framebuffer. It then creates both the
    /// non-instanced and the instanced technique and pipeline for that light kind. Command buffers
    /// and uniform buffers are created on the first BeginShadowPass.
    /// </summary>
    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        _initializedInFlightValue = 1;
        _inFlightIndex = 0;

        IsSpotLight = _shadowLight is ISpotLight;

        // CreateRenderPass first creates the depth image, because the attachment format comes from
        // it; the following call then finds both and only adds the framebuffer.
        if (_shadowRenderPass.IsNull())
            CreateRenderPass(gpuDevice);

        CreateRenderPassFramebufferAndPipelines(gpuDevice);


        if (IsSpotLight)
        {
            CreateSpotDepthEffectTechnique(gpuDevice);
            CreateInstancedSpotDepthEffectTechnique(gpuDevice);
        }
        else
        {
            CreateDirectionalDepthEffectTechnique(gpuDevice);
            CreateInstancedDirectionalDepthEffectTechnique(gpuDevice);
        }
    }

    internal CommandBuffer GetCurrentCommandBuffer()
    {
        // Null is returned before device initialization (index -1) or before the first
        // BeginShadowPass has allocated the buffers.
        if (_commandBuffers == null || _inFlightIndex == -1)
            return CommandBuffer.Null;

        return _commandBuffers[_inFlightIndex];
    }


    /// <summary>
    /// Updates the light view and projection matrices based on the current light and scene parameters.
    /// </summary>
    /// <param name="renderingContext"></param>
    /// <param name="forceUpdate"></param>
    internal void UpdateLightMatrices(RenderingContext renderingContext, bool forceUpdate = false)
    {
        // Builds a view from the light position and direction, and a projection: perspective for
        // spot lights, orthographic sized to the scene bounds for directional lights. It stores
        // their product, its inverse, and the depth range in LightZNear and LightZFar.
        var scene = renderingContext.Scene;
        var sceneView = renderingContext.SceneView;

        var spotLight = _shadowLight as ISpotLight;
        var directionalLight = _shadowLight as IDirectionalLight; // spotLight also implements IDirectionalLight

        var isSpotLight = spotLight != null;

        // The IDirectionalLight cast is checked first; the spot cast is used only for a light that
        // does not implement IDirectionalLight.
        Vector3 lightDirection = directionalLight != null ? directionalLight.Direction : (spotLight != null ? spotLight.Direction : Vector3.Zero);
        lightDirection = Vector3.Normalize(lightDirection);

        // Recomputation is skipped unless it is forced, the light kind changed, the direction
        // changed, or a spot light moved; a change of the scene bounds alone does not trigger it.
        if (!forceUpdate &&
            isSpotLight == IsSpotLight &&
            MathUtils.IsSame(in _lastProjectionLightDirection, in lightDirection))
        {
            if (!isSpotLight)
                return;

            var spotLightPosition = spotLight!.Position;
            if (MathUtils.IsSame(in _lastProjectionLightPosition, in spotLightPosition))
                return;
        }


        // Scene bounds, refreshed if dirty, place a directional light and determine both the depth
        // range and the orthographic size.
        var sceneBounds = scene.RootNode.GetLocalBoundingBox(updateIfDirty: true);

        // Make sure the light position is safe distance away from the scene bounds
        Vector3 lightPosition;

        if (spotLight != null)
        {
            lightPosition = spotLight.Position;
            _lastProjectionLightPosition = lightPosition;
        }
        else if (directionalLight != null)
        {
            // for directional light, calculate a safe position further away from the scene
            var sceneCenter = sceneBounds.GetCenterPosition();
            var distanceFromScene = sceneBounds.GetDiagonalLength();
            // Puts the light one diagonal length back from the scene center, opposite the
            // direction, so every point of the bounds lies in front of it. Example: center
            // (0,0,0), diagonal 10 and direction (0,-1,0) give position (0,10,0).
            lightPosition = sceneCenter - lightDirection * distanceFromScene;
        }
        else
        {
            return;
        }

        // Calculate lightView with lightPosition and scene.DefaultUpDirection
        // Usually the resulting up direction vector is the same as scene.DefaultUpDirection,
        // But in some cases, when the light is directed just up or down, then a different up direction must be used.
        var upVector = CameraUtils.CalculateUpDirection(lightDirection, scene.GetUpVector());

        // Looking at a point one unit along the direction keeps the view axis equal to the light
        // direction, whatever the position.
        var lookAtPosition = lightPosition + lightDirection;


        Matrix4x4 lightView;
        // The look-at variant follows the scene's handedness; the projections below follow it the
        // same way.
        if (scene.IsRightHandedCoordinateSystem)
            lightView = Matrix4x4.CreateLookAt(lightPosition, lookAtPosition, upVector);
        else
            lightView = Matrix4x4.CreateLookAtLeftHanded(lightPosition, lookAtPosition, upVector);


        bool isDirectional = directionalLight != null;

        // calculate distance of zNear and zFar
        if (_boundingBoxCorners == null)
            _boundingBoxCorners = new Vector3[8];

        // The depth range comes from the eight bounding box corners transformed into light view
        // space.
        sceneBounds.GetCorners(_boundingBoxCorners);
        SceneView.CalculateDepthRange(ref lightView, _boundingBoxCorners, out var zNear, out var zFar);

        // if camera is at the same position as the bounding box, then we can get wrong zNear values
        // we make sure we got reasonable zNear value
        if (SceneView.AreNearFarPlanesValid(zNear, zFar, !isDirectional))
            SceneView.AdjustNearFarPlanes(ref zNear, ref zFar, isDirectional, 1.05f, MinDepthNearPlaneDistance, float.NaN);
        else
        {
            // Used when the validity check fails: a warning is logged and the fixed range 0.125 to
            // 1500 replaces the computed one.
            Log.Warn?.Write(ClassName, Id, $"Projection zNear and zFar values are not reasonable: {zNear} ; {zFar}; reset to default values");
            // Probably the entire scene is very small - in this case use default zNear and zFar values
            zNear = 0.125f;
            zFar = 1500f;
        }

        // Both values are also written into the uniform buffer by UpdateUniformBuffer, in the
        // Scale and Offset fields.
        LightZNear = zNear;
        LightZFar = zFar;


        float aspect;         // calculate projection aspect
        // This aspect is used only by the spot light perspective; a zero view height falls back to
        // 1.
        if (sceneView.Height != 0)
            aspect = sceneView.Width / (float)sceneView.Height;
        else
            aspect = 1;


        Matrix4x4 lightProjection;

        if (spotLight != null)
        {
            // OuterConeAngle is converted from degrees and passed as the field of view.
            if (scene.IsRightHandedCoordinateSystem)
                lightProjection = Matrix4x4.CreatePerspectiveFieldOfView(MathUtils.DegreesToRadians(spotLight.OuterConeAngle), aspect, zNear, zFar);
            else
                lightProjection = Matrix4x4.CreatePerspectiveFieldOfViewLeftHanded(MathUtils.DegreesToRadians(spotLight.OuterConeAngle), aspect, zNear, zFar);

            _lightPosition = spotLight.Position;
        }
        else
        {
            // Extents of the scene box in light view space. The box is symmetric around its
            // center, and the center lies on the view axis, so a projection centered on that axis
            // with these extents covers every corner.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            for (int i = 0; i < _boundingBoxCorners.Length; i++)
            {
                var t = Vector3.Transform(_boundingBoxCorners[i], lightView);
                minX = Math.Min(minX, t.X);
                maxX = Math.Max(maxX, t.X);
                minY = Math.Min(minY, t.Y);
                maxY = Math.Max(maxY, t.Y);
            }

            var cascadeWidth = maxX - minX;
            var cascadeHeight = maxY - minY;

            var cameraProjectionAspect = cascadeWidth / cascadeHeight;
            var usedCameraAspectRatio = renderingContext.UsedCamera?.AspectRatio ?? 1.0f;

            float finalWidth, finalHeight;

            // Enlarges one axis so the ratio matches the camera aspect (1 without a camera) while
            // both extents stay covered. Example: extents 20 by 10 (ratio 2) at aspect 1.5 give 20
            // by about 13.3; extents 10 by 10 give 15 by 10.
            if (cameraProjectionAspect > usedCameraAspectRatio)
            {
                finalWidth = cascadeWidth;
                finalHeight = cascadeWidth / usedCameraAspectRatio;
            }
            else
            {
                finalHeight = cascadeHeight;
                finalWidth = cascadeHeight * usedCameraAspectRatio;
            }

            if (scene.IsRightHandedCoordinateSystem)
                lightProjection = Matrix4x4.CreateOrthographic(finalWidth, finalHeight, zNear, zFar);
            else
                lightProjection = Matrix4x4.CreateOrthographicLeftHanded(finalWidth, finalHeight, zNear, zFar);
        }





        // With System.Numerics row vectors, lightView * lightProjection applies the view first;
        // the inverse is stored alongside the product.
        Matrix4x4 lightSpaceMatrix = lightView * lightProjection;
        lightViewProjection = lightSpaceMatrix;
        Matrix4x4.Invert(lightSpaceMatrix, out lightViewProjectionInverse);

        // Stored only once a projection has been built, so the early-out above compares against
        // the matrices now in use.
        _lastProjectionLightDirection = lightDirection;

        // Recreate pipelines when the type of the light has changed
        if (isSpotLight != IsSpotLight)
        {
            // When the light kind flips, all four techniques are destroyed and IsSpotLight is
            // updated, so BindShadowPipeline builds techniques for the new kind. Without a device
            // IsSpotLight stays as it was, and the next call tries again.
            var gpuDevice = scene.GpuDevice;

            if (gpuDevice != null)
            {
                DestroyPipelines(gpuDevice);
                IsSpotLight = isSpotLight;
            }
        }
    }

    private void UpdateUniformBuffer(RenderingContext renderingContext)
    {
        // Reuses the scene's ObjectConstants layout to pass light data: view-projection in
        // ModelMatrix, light position in Position, zNear in Scale and zFar in Offset. Only the
        // current in-flight buffer is written, and nothing is written before the buffers exist.
        _uboData.ModelMatrix = lightViewProjection;
        _uboData.Position = _lightPosition;
        _uboData.Scale = LightZNear;
        _uboData.Offset = LightZFar;

        _uboBuffers?[_inFlightIndex].WriteToBuffer(ref _uboData);
    }


    /// <summary>
    /// The attribute tells nullable analysis that the technique field is set after the call, which
    /// lets BindShadowPipeline dereference it directly; the three sibling methods use it the same
    /// way.
    /// </summary>
    [MemberNotNull(nameof(_directionalLightEffectTechnique))]
    private void CreateDirectionalDepthEffectTechnique(VulkanDevice gpuDevice)
    {
        // The technique is created once, and the pipeline whenever its handle is Null, for example
        // after a rebuild in CreateShadowEffectTechnique. The pipeline uses the shadow render
        // pass, the current ShadowMapSize and single sampling, and the three sibling methods
        // follow the same pattern.
        if (_directionalLightEffectTechnique == null)
        {
            _directionalLightEffectTechnique = CreateEffectTechnique(gpuDevice, false, false);
        }

        if (_pipeline.IsNull())
        {
            _pipeline = _directionalLightEffectTechnique.CreatePipeline(
                       _shadowRenderPass,
                       ShadowMapSize, ShadowMapSize,
                       sampleCount: SampleCountFlags.SampleCount1,
                       debugName: "Shadow rendering for directional light");
        }
    }

    [MemberNotNull(nameof(_spotLightEffectTechnique))]
    private void CreateSpotDepthEffectTechnique(VulkanDevice gpuDevice)
    {
        if (_spotLightEffectTechnique == null)
        {
            _spotLightEffectTechnique = CreateEffectTechnique(gpuDevice, true, false);
        }

        if (_spotPipeline.IsNull())
        {
            _spotPipeline = _spotLightEffectTechnique.CreatePipeline(
                       _shadowRenderPass,
                       ShadowMapSize, ShadowMapSize,
                       sampleCount: SampleCountFlags.SampleCount1,
                       debugName: "Shadow rendering for spot light");
        }
    }

    [MemberNotNull(nameof(_directionalLightInstancingEffectTechnique))]
    private void CreateInstancedDirectionalDepthEffectTechnique(VulkanDevice gpuDevice)
    {
        if (_directionalLightInstancingEffectTechnique == null)
        {
            _directionalLightInstancingEffectTechnique = CreateEffectTechnique(gpuDevice, false, true);
        }

        if (_instancedPipeline.IsNull())
        {
            _instancedPipeline = _directionalLightInstancingEffectTechnique.CreatePipeline(
                _shadowRenderPass,
                ShadowMapSize, ShadowMapSize,
                sampleCount: SampleCountFlags.SampleCount1,
                debugName: "Shadow rendering for instanced directional light");
        }
    }

    [MemberNotNull(nameof(_spotLightInstancingEffectTechnique))]
    private void CreateInstancedSpotDepthEffectTechnique(VulkanDevice gpuDevice)
    {
        if (_spotLightInstancingEffectTechnique == null)
        {
            _spotLightInstancingEffectTechnique = CreateEffectTechnique(gpuDevice, true, true);
        }

        if (_instancedSpotPipeline.IsNull())
        {
            _instancedSpotPipeline = _spotLightInstancingEffectTechnique.CreatePipeline(
                _shadowRenderPass,
                ShadowMapSize, ShadowMapSize,
                sampleCount: SampleCountFlags.SampleCount1,
                debugName: "Shadow rendering for instanced spot light");
        }
    }

    private void CreateCommandBuffers(VulkanDevice gpuDevice)
    {
        if (_commandPool.IsNull())
        {
            // ResetCommandBuffer lets each buffer be begun again every frame; vkBeginCommandBuffer
            // then resets it implicitly.
            _commandPool = gpuDevice.CreateCommandPool(gpuDevice.QueueFamilyIndices.GraphicsFamily, "ShadowCommandPool", CommandPoolCreateFlags.ResetCommandBuffer);
        }
        

        // After the frame count grows, the array length no longer matches, so new buffers are
        // allocated. The old handles, already freed by DestroyCommandBuffers, are dropped with the
        // old array.
        if (_commandBuffers == null || _commandBuffers.Length != _initializedInFlightValue)
        {
            _commandBuffers = new CommandBuffer[_initializedInFlightValue];

            gpuDevice.CreateCommandBuffers(_commandPool, _commandBuffers, isPrimary: true, name: "ShadowRenderingProvider CommandBuffer");
        }
    }

    private void CreateSchadowMap(VulkanDevice gpuDevice)
    {
        // Ensures a square depth image of ShadowMapSize and a sampler for it. When no supported
        // depth format is found, it logs an error and returns without an image, which callers
        // detect by _caughtShadowDepthImage being null.
        if (DepthFormat == Format.Undefined)
        {
            if (_depthFormat == Format.Undefined)
            {
                _depthFormat = gpuDevice.GetSupportedDepthStencilFormat(SampleCountFlags.SampleCount1, false, true);

                if (_depthFormat == Format.Undefined)
                {
                    // Reached only when the first query finds no format; the error below is logged
                    // only when both queries fail.
                    _depthFormat = gpuDevice.GetSupportedDepthStencilFormat(SampleCountFlags.SampleCount1, false, false);

                    if (_depthFormat == Format.Undefined)
                    {
                        Log.Error.Write(ClassName, Id, "Can not find supported depth stencil format");
                        return;
                    }
                }
            }
        }
        else
        {
            _depthFormat = DepthFormat;
        }

        int height = ShadowMapSize;
        int width = height;


        // An existing image is kept only when its format and width still match; otherwise the
        // image and its framebuffer are destroyed, and the image is recreated below.
        if (_caughtShadowDepthImage != null)
        {
            // Check if parameters for currently caught depth image are still valid

            if (_depthFormat != _caughtShadowDepthImage.ImageCreateInfo.Format ||
                _caughtShadowDepthImage.Width != width)
            {
                DestroyFramebufferAndShadowMap(gpuDevice);
            }
        }

        if (_caughtShadowDepthImage == null)
        {
            // Lazily allocated memory is chosen when the device offers it; otherwise device-local
            // memory is used.
            var shadowDepthMemoryProperty = gpuDevice.PhysicalDeviceDetails.IsLazilyAllocatedMemoryTypeAvailable
                                                ? MemoryPropertyFlags.LazilyAllocated
                                                : MemoryPropertyFlags.DeviceLocal;

            // This image is the final result of this method - this will be later used in later rendering
            _caughtShadowDepthImage = new GpuImage(gpuDevice,
                                                    width: width,
                                                    height: height,
                                                    format: _depthFormat,
                                                    usage: ImageUsageFlags.Sampled | ImageUsageFlags.DepthStencilAttachment,
                                                    memoryProperties: shadowDepthMemoryProperty,
                                                    mipsCount: 1,
                                                    sampleCount: SampleCountFlags.SampleCount1,
                                                    tiling: ImageTiling.Optimal,
                                                    initialImageLayout: ImageLayout.Undefined,
                                                    aspectMask: ImageAspectFlags.None,
                                                    createImageView: true,
                                                    memorySizeAlignment: 0,
                                                    isDedicatedAllocation: true,
                                                    imageDepth: 1,
                                                    isCubeMap: false,
                                                    name: "ShadowDepthImage");

            // The new image starts in the Undefined layout; this transition lets it be sampled as
            // read-only depth before the first shadow pass has run.
            SetImageLayout(_caughtShadowDepthImage); // Set initial layout

            ShadowDepthImage = _caughtShadowDepthImage;
        }

        if (_caughtSampler == null)
        {
            // Linear filtering is used only when the format supports it with optimal tiling. The
            // opaque white border returns 1.0 for lookups outside the map, the same depth the pass
            // clears to. The sampler is created once and survives image recreation.
            var filter = gpuDevice.IsFormatFilterable(_depthFormat, ImageTiling.Optimal) ? Filter.Linear : Filter.Nearest;
            var sampler = gpuDevice.CreateSampler(1, SamplerAddressMode.ClampToBorder, filter, SamplerMipmapMode.Linear, 1.0f, BorderColor.FloatOpaqueWhite);

            (_caughtSampler, _caughtSamplerDisposeToken) = GpuSampler.Create(gpuDevice, sampler, "ShadowRenderingSampler");

            ShadowDepthSampler = _caughtSampler;
        }
    }

    private void SetImageLayout(GpuImage gpuImage)
    {
        // Records a one-time barrier on a graphics command buffer, from the image's tracked
        // access, layout and stage to shader reads in DepthStencilReadOnlyOptimal, on the depth
        // aspect only. It then updates the tracked state, so later transitions start from it.
        var gpuDevice = gpuImage.GpuDevice;

        // Transition image to DepthStencilReadOnlyOptimal layout
        var commandBuffer = gpuDevice.BeginGraphicsCommands();

        gpuDevice.InsertImageMemoryBarrier(commandBuffer, gpuImage.Image,
                                           gpuImage.accessFlags, AccessFlags.ShaderRead,
                                           gpuImage.imageLayout, ImageLayout.DepthStencilReadOnlyOptimal,
                                           gpuImage.stageFlags, PipelineStageFlags.FragmentShader,
                                           subResourceRange: new ImageSubresourceRange(ImageAspectFlags.Depth, 0, 1, 0, 1));

        gpuDevice.EndGraphicsCommands();

        gpuImage.accessFlags = AccessFlags.ShaderRead;
        gpuImage.imageLayout = ImageLayout.DepthStencilReadOnlyOptimal;
        gpuImage.stageFlags = PipelineStageFlags.FragmentShader;
    }

    private void CreateUboResources(VulkanDevice gpuDevice)
    {
        // Returns early when the sets already match the in-flight count; a mismatch destroys the
        // old resources first.
        if (_uboDescriptorSets != null)
        {
            if (_uboDescriptorSets.Length != _initializedInFlightValue)
                DestroyUboResources(gpuDevice);
            else
                return;
        }

        var scene = Scene;

        int imagesCount = _initializedInFlightValue;

        if (_descriptorPool.IsNull())
        {
            // The pool holds one uniform-buffer descriptor per frame in flight and does not allow
            // freeing single sets, so the sets go away with the pool.
            _descriptorPool = gpuDevice.CreateDescriptorPool(DescriptorType.UniformBuffer, imagesCount, allowFreeDescriptorSet: false, "SceneUboDescriptorPool");
        }


        _uboBuffers = gpuDevice.CreateUniformBuffers(304, buffersCount: imagesCount, typeof(Scene.ObjectConstants), "SceneUBO");
        // The sets use the scene's descriptor set layout, so the shadow shaders read set 0 with
        // the same layout as scene rendering, but it holds the light data.
        _uboDescriptorSets = gpuDevice.CreateDescriptorSets(scene.SceneDescriptorSetLayout, _descriptorPool, imagesCount, "SceneUboDescriptorSet");

        gpuDevice.UpdateDescriptorSets(_uboDescriptorSets, _uboBuffers, DescriptorType.UniformBuffer);
    }

    private unsafe void CreateRenderPassFramebufferAndPipelines(VulkanDevice gpuDevice)
    {
        // Ensures the depth image and render pass exist, then creates a framebuffer at
        // ShadowMapSize with the image view as its only attachment; no pipelines are created here.
        // It stops without a framebuffer if either is missing.
        CreateSchadowMap(gpuDevice);

        if (_shadowRenderPass.IsNull())
            CreateRenderPass(gpuDevice);

        if (_caughtShadowDepthImage == null || _shadowRenderPass.IsNull())
            return;

        ImageView imageView = _caughtShadowDepthImage.ImageView;
        FramebufferCreateInfo createInfoShadowFb = new()
        {
            SType = StructureType.FramebufferCreateInfo,
            Layers = 1,
            RenderPass = _shadowRenderPass,
            AttachmentCount = 1,
            PAttachments = &imageView,
            Width = (uint)ShadowMapSize,
            Height = (uint)ShadowMapSize
        };

        Framebuffer shadowFramebuffer;
        Log.LogInfoAndCheckResult(gpuDevice.Vk.CreateFramebuffer(gpuDevice.Device, &createInfoShadowFb, null, &shadowFramebuffer), ClassName);

        shadowFramebuffer.SetName(gpuDevice, "ShadowFrameBuffer");
        _shadowFramebuffer = shadowFramebuffer;
    }

    private unsafe void CreateRenderPass(VulkanDevice gpuDevice)
    {
        if (_shadowRenderPass.IsNotNull())
            return;

        // The image is needed first, because the attachment format is read from it.
        CreateSchadowMap(gpuDevice);

        if (_caughtShadowDepthImage == null)
            return;


        AttachmentDescription* attachmentDescriptions = stackalloc AttachmentDescription[1];
        // Depth is cleared on load and stored for later sampling. The Undefined initial layout
        // discards old contents, and the final layout matches what SetImageLayout and
        // EndShadowPass record on the image.
        attachmentDescriptions[0] = new()
        {
            Format = _caughtShadowDepthImage.ImageCreateInfo.Format,
            Samples = SampleCountFlags.SampleCount1,
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = ImageLayout.DepthStencilReadOnlyOptimal
        };

        var attachmentReference = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.DepthStencilAttachmentOptimal,
        };


        // No color attachments are used: the subpass only writes depth.
        var subpassDescription = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 0,
            PDepthStencilAttachment = &attachmentReference
        };


        // Subpass dependencies for the layout transitions before and after the depth rendering
        SubpassDependency* dependencies = stackalloc SubpassDependency[2];

        // Makes the depth writes of this pass wait for earlier fragment shader reads of the map.
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.FragmentShader,
            DstStageMask = PipelineStageFlags.EarlyFragmentTests,
            SrcAccessMask = AccessFlags.ShaderRead,
            DstAccessMask = AccessFlags.DepthStencilAttachmentWrite,
            DependencyFlags = DependencyFlags.ByRegion
        };

        // Makes the finished depth writes visible to fragment shader reads that sample the map
        // after the pass.
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.LateFragmentTests,
            DstStageMask = PipelineStageFlags.FragmentShader,
            SrcAccessMask = AccessFlags.DepthStencilAttachmentWrite,
            DstAccessMask = AccessFlags.ShaderRead,
            DependencyFlags = DependencyFlags.ByRegion
        };

        var createInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = attachmentDescriptions,
            SubpassCount = 1,
            PSubpasses = &subpassDescription,
            DependencyCount = 2,
            PDependencies = dependencies
        };

        RenderPass renderPass;
        Log.LogInfoAndCheckResult(gpuDevice.Vk.CreateRenderPass(gpuDevice.Device, &createInfo, null, &renderPass), ClassName);

        renderPass.SetName(gpuDevice, "ShadowRenderPass");
        _shadowRenderPass = renderPass;
    }

    public StandardEffectTechnique CreateEffectTechnique(VulkanDevice gpuDevice, bool isSpotLight, bool isInstancing)
    {
        // The cached technique for the light kind and instancing combination is returned; only a
        // missing one is built.
        if (!isSpotLight && !isInstancing && _directionalLightEffectTechnique != null)
            return _directionalLightEffectTechnique;
        if (isSpotLight && !isInstancing && _spotLightEffectTechnique != null)
            return _spotLightEffectTechnique;

        if (!isSpotLight && isInstancing && _directionalLightInstancingEffectTechnique != null)
            return _directionalLightInstancingEffectTechnique;
        if (isSpotLight && isInstancing && _spotLightInstancingEffectTechnique != null)
            return _spotLightInstancingEffectTechnique;

        var scene = Scene;

        // A single pipeline layout is shared by all four techniques and destroyed only in Dispose;
        // its three set layouts are bound as sets 0 to 2.
        if (_pipelineLayout.IsNull())
        {
            _pipelineLayout = gpuDevice.CreatePipelineLayout([
                                                              Scene.SceneDescriptorSetLayout,  // Set 0 - Parameters from the scene
                                                              Scene.AllLightsDescriptorSetLayout, // Set 1 - Get parameters from lights
                                                              Scene.AllWorldMatricesDescriptorSetLayout // Set 2 - Access parameters from world matrices
                                                          ],
                                                          4,
                                                          0,
                                                          -1,
                                                          "Shadow rendering pipeline layout");
        }


        // The resource name is built by appending Instanced, then Spot. For example, an instanced
        // spot light gets ...spv.InstancedSpotShadowRenderVertexShader.spv and a plain directional
        // light gets ...spv.ShadowRenderVertexShader.spv.
        string shaderPath = "Telrabex.SharpEngine.Resources.Shadows.spv.";

        if (isInstancing)
            shaderPath += "Instanced";

        if (isSpotLight)
        {
            // Spot lights also get a fragment stage, the same shader for both modes, while
            // directional lights use a vertex stage alone.
            shaderPath += "Spot";

            (isInstancing ? ref _instancedSpotShaderStages : ref _spotShaderStages) = [
                gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(
                                          shaderPath + "ShadowRenderVertexShader.spv", 
                                          ShaderStageFlags.Vertex),
                gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(
                                          "Telrabex.SharpEngine.Resources.Shadows.spv.SpotShadowRenderFragmentShader.spv",
                                          ShaderStageFlags.Fragment)
            ];

        }
        else
        {
            (isInstancing ? ref _instancedDirectionalShaderStages : ref _directionalShaderStages) = [
                gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(
                                          shaderPath + "ShadowRenderVertexShader.spv",
                                          ShaderStageFlags.Vertex),
            ];
        }

        // The stage arrays just stored are what CreateShadowEffectTechnique reads, so they must be
        // set before this call.
        return CreateShadowEffectTechnique(scene, gpuDevice, isSpotLight, isInstancing);
    }

    /// <summary>
    /// Creates a new effect technique for shadow depth image rendering and disposes the previously created technique and pipeline of the same kind.
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="gpuDevice"></param>
    /// <param name="isSpotLight"></param>
    /// <param name="isInstancing"></param>
    /// <returns>
    /// Created effect technique that is ready to create new pipeline for depth image rendering based on spot/directional light and instancing.
    /// </returns>
    private StandardEffectTechnique CreateShadowEffectTechnique(Scene scene, VulkanDevice gpuDevice, bool isSpotLight, bool isInstancing)
    {


        // Front faces are culled, so the depth image receives the depth of back faces; depth
        // clamping is off.
        var rasterizationState = new PipelineRasterizationStateCreateInfo
        {
            SType = StructureType.PipelineRasterizationStateCreateInfo,
            DepthClampEnable = false,
            PolygonMode = PolygonMode.Fill,
            CullMode = CullModeFlags.Front,
            FrontFace = FrontFace.Clockwise,
            LineWidth = 1f
        };

        // Only the slope factor is set; the constant bias factor keeps its default, and a zero
        // slope bias leaves depth bias disabled.
        if (_shadowSlopeBias != 0)
        {
            rasterizationState.DepthBiasSlopeFactor = _shadowSlopeBias;
            rasterizationState.DepthBiasEnable = true;
        }

        VertexBufferDescription VertexBufferDescription;
        // Instanced rendering uses the custom description below; otherwise a shared description
        // from the device's manager is used.
        if (isInstancing)
        {
            CreateInstancedVertexBufferDescription(gpuDevice);
            VertexBufferDescription = _instancedVertexBufferDescription;
        }
        else
        {
            VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionSkippedNormalTextureVertexBufferDescription();
        }


        // Define shader stages
        PipelineShaderStageCreateInfo[] shaderStates;
        // Relies on the stage arrays stored by CreateEffectTechnique; a rebuild from
        // BeginShadowPass reuses the arrays stored when the technique was first created.
        if (isInstancing)
            shaderStates = isSpotLight ? _instancedSpotShaderStages : _instancedDirectionalShaderStages;
        else
            shaderStates = isSpotLight ? _spotShaderStages : _directionalShaderStages;

        var effectTechnique = new StandardEffectTechnique(scene, "ShadowEffect")
        {
            VertexInputStatePtr = VertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
            ShaderStages = shaderStates,
            PipelineLayout = _pipelineLayout,
            RasterizationState = rasterizationState,
            DepthStencilState = CommonStatesManager.DepthReadWrite,
        };

        // Replacing a technique disposes the old one and resets its pipeline to Null, so the
        // matching Create...DepthEffectTechnique method builds a fresh pipeline on next use.
        if (isInstancing)
        {
            if (isSpotLight)
            {
                if (_spotLightInstancingEffectTechnique != null)
                    _spotLightInstancingEffectTechnique.Dispose();
                _spotLightInstancingEffectTechnique = effectTechnique;
                _instancedSpotPipeline = Pipeline.Null;
            }
            else
            {
                if (_directionalLightInstancingEffectTechnique != null)
                    _directionalLightInstancingEffectTechnique.Dispose();
                _directionalLightInstancingEffectTechnique = effectTechnique;
                _instancedPipeline = Pipeline.Null;
            }
        }
        else
        {
            if (isSpotLight)
            {
                if (_spotLightEffectTechnique != null)
                    _spotLightEffectTechnique.Dispose();
                _spotLightEffectTechnique = effectTechnique;
                _spotPipeline = Pipeline.Null;
            }
            else
            {
                if (_directionalLightEffectTechnique != null)
                    _directionalLightEffectTechnique.Dispose();
                _directionalLightEffectTechnique = effectTechnique;
                _pipeline = Pipeline.Null;
            }
        }

        return effectTechnique;
    }

    [MemberNotNull(nameof(_instancedVertexBufferDescription))]
    private void CreateInstancedVertexBufferDescription(VulkanDevice gpuDevice)
    {
        // Built once and cached for the lifetime of this provider.
        if (_instancedVertexBufferDescription != null)
            return;

        _instancedVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.Create("ShadowRendering instanced vertex description",
            new[]
            {
                new VertexInputBindingDescription
                {
                    // Binding 0 advances per vertex with the full vertex stride, but only the
                    // position is read: location 0, three floats at offset 0.
                    Binding = 0,
                    Stride = PositionNormalTextureVertex.SizeInBytes,
                    InputRate = VertexInputRate.Vertex
                },
                new VertexInputBindingDescription
                {
                    Binding = 1,
                    Stride = (uint)(sizeof(float) * 4 * 5), // Instancing Data
                    InputRate = VertexInputRate.Instance
                },
            },
            new[]
            {
                new VertexInputAttributeDescription
                {
                    // Binding 1 advances per instance with an 80-byte stride (4 bytes times 4
                    // times 5). Locations 3 to 6 read four consecutive 16-byte vectors at offsets
                    // 0 to 48, covering the first 64 bytes, so the last 16 bytes of each record
                    // are not read here.
                    Location = 0,
                    Binding = 0,
                    Offset = 0,
                    Format = Format.R32G32B32Sfloat
                },
                new VertexInputAttributeDescription
                {
                    Location = 3,
                    Binding = 1,
                    Offset = 0,
                    Format = Format.R32G32B32A32Sfloat
                },
                new VertexInputAttributeDescription
                {
                    Location = 4,
                    Binding = 1,
                    Offset = 16,
                    Format = Format.R32G32B32A32Sfloat
                },
                new VertexInputAttributeDescription
                {
                    Location = 5,
                    Binding = 1,
                    Offset = 32,
                    Format = Format.R32G32B32A32Sfloat
                },
                new VertexInputAttributeDescription
                {
                    Location = 6,
                    Binding = 1,
                    Offset = 48,
                    Format = Format.R32G32B32A32Sfloat
                }
            });
    }

    private unsafe void BeginRenderPass(RenderingContext renderingContext)
    {
        // The flag keeps a second call within one pass from beginning the buffer again;
        // EndShadowPass clears it.
        if (_renderPassStarted)
            return;

        var commandBuffer = GetCurrentCommandBuffer();

        if (commandBuffer.IsNull())
            return;

        var shadowDepthBufferSize = ShadowMapSize;

        var commandBufferInheritanceInfo = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.None,
        };

        // Begins recording; because the pool allows per-buffer reset, this also discards the
        // commands recorded in this buffer the previous time.
        Log.LogAndCheckResult(renderingContext.GpuDevice.Vk.BeginCommandBuffer(commandBuffer, &commandBufferInheritanceInfo), ClassName);



        Span<ClearValue> clearValues = stackalloc ClearValue[1];
        // Clears to 1.0, the far end of the 0 to 1 viewport depth range set in BeginShadowPass.
        clearValues[0].DepthStencil = new ClearDepthStencilValue(1.0f, 0);

        fixed (ClearValue* pClear = clearValues)
        {
            var renderPassInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                Framebuffer = _shadowFramebuffer,
                RenderPass = _shadowRenderPass,
                ClearValueCount = 1,
                PClearValues = pClear,
                RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)shadowDepthBufferSize, (uint)shadowDepthBufferSize))
            };

            renderingContext.GpuDevice.Vk.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
        }

        _renderPassStarted = true;
    }

    private void DestroyPipelines(VulkanDevice gpuDevice)
    {
        // Disposes whichever of the four techniques exist and clears their pipeline handles. The
        // shared pipeline layout and shader stage arrays are kept, so techniques can be rebuilt on
        // demand.
        if (_directionalLightEffectTechnique != null)
        {
            _directionalLightEffectTechnique.Dispose();
            _directionalLightEffectTechnique = null;
            _pipeline = Pipeline.Null;
        }

        if (_spotLightEffectTechnique != null)
        {
            _spotLightEffectTechnique.Dispose();
            _spotLightEffectTechnique = null;
            _spotPipeline = Pipeline.Null;
        }

        if (_directionalLightInstancingEffectTechnique != null)
        {
            _directionalLightInstancingEffectTechnique.Dispose();
            _directionalLightInstancingEffectTechnique = null;
            _instancedPipeline = Pipeline.Null;
        }

        if (_spotLightInstancingEffectTechnique != null)
        {
            _spotLightInstancingEffectTechnique.Dispose();
            _spotLightInstancingEffectTechnique = null;
            _instancedSpotPipeline = Pipeline.Null;
        }
    }

    private void DestroyFramebufferAndShadowMap(VulkanDevice gpuDevice)
    {
        if (_shadowFramebuffer.IsNotNull())
        {
            // The framebuffer goes through the device's deferred disposal after the frame, while
            // the image is disposed at once; the sampler and render pass stay.
            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_shadowFramebuffer.Handle, typeof(Framebuffer));
            _shadowFramebuffer = Framebuffer.Null;
        }

        if (_caughtShadowDepthImage != null)
        {
            _caughtShadowDepthImage.Dispose();
            _caughtShadowDepthImage = null;
            ShadowDepthImage = null;
        }
    }

    private void DestroyUboResources(VulkanDevice gpuDevice)
    {
        // The pool goes through deferred disposal and the buffers are disposed directly.
        // Afterwards CreateUboResources rebuilds everything, because the sets are null and the
        // pool handle is Null.
        if (_descriptorPool.IsNotNull())
        {
            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_descriptorPool.Handle, typeof(DescriptorPool));
            _descriptorPool = DescriptorPool.Null;
        }

        // Descriptor set will be destroyed automatically - no need for an explicit destroy
        _uboDescriptorSets = null;

        if (_uboBuffers != null)
        {
            foreach (var uboBuffer in _uboBuffers)
                uboBuffer.Dispose();

            _uboBuffers = null;
        }
    }

    private unsafe void DestroyCommandBuffers(VulkanDevice gpuDevice)
    {
        if (_commandBuffers == null)
            return;

        var vk = gpuDevice.Vk;

        // Frees each buffer back to the pool, starting from the end; the array itself is kept,
        // holding Null entries.
        for (int i = _commandBuffers.Length - 1; i >= 0; i--)
        {
            // Create a copy of _commandBuffers[i] so that it can be accessed via pointer
            var commandBuffer = _commandBuffers[i];

            if (commandBuffer.IsNotNull())
            {
                vk.FreeCommandBuffers(gpuDevice.Device, _commandPool, 1, &commandBuffer);
                _commandBuffers[i] = CommandBuffer.Null;
            }
        }
    }

    protected override unsafe void Dispose(bool disposing)
    {
        // Does nothing when the device is gone or already disposed. Outside scene disposal it
        // first waits for the device to go idle, then detaches from the scene without raising the
        // settings-changed callback.
        VulkanDevice? gpuDevice = Scene.GpuDevice;

        if (gpuDevice == null || gpuDevice.IsDisposed)
            return;

        var vk = gpuDevice.Vk;

        if (!Scene.IsDisposing) // if scene is disposed, then there is no need to update it
        {
            // Make sure all things are no longer used
            gpuDevice.WaitUntilIdle();

            Scene.RemoveShadowRenderingProvider(callOnShadowRenderingSettingsChanged: false);
        }

        // Teardown order: depth image and framebuffer, sampler, render pass, techniques, pipeline
        // layout, command pool, then uniform resources. Destroying the pool also frees the command
        // buffers allocated from it.
        DestroyFramebufferAndShadowMap(gpuDevice);

        if (ShadowDepthSampler != null)
        {
            _caughtSamplerDisposeToken.Dispose();

            ShadowDepthSampler = null;
            _caughtSampler = null;
        }

        if (_shadowRenderPass.IsNotNull())
        {
            vk.DestroyRenderPass(gpuDevice.Device, _shadowRenderPass, null);
            _shadowRenderPass = RenderPass.Null;
        }

        DestroyPipelines(gpuDevice);

        if (_pipelineLayout.IsNotNull())
        {
            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_pipelineLayout.Handle, typeof(PipelineLayout));
            _pipelineLayout = PipelineLayout.Null;
        }




        if (_commandPool.IsNotNull())
        {
            vk.DestroyCommandPool(gpuDevice.Device, _commandPool, null);
            _commandPool = CommandPool.Null;
        }

        DestroyUboResources(gpuDevice);
    }

    public void Dispose()
    {
        CheckAndDispose(true);
    }
}
