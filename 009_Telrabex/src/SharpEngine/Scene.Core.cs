using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine;

// Scene members over the fields that are declared in Scene.cs (the GPU device, in-flight frames, default pipeline states, line rasterization and shadows).
public partial class Scene
{
    /// <summary>
    /// Gets whether the scene records its frame into its own (secondary) command buffers.
    /// Nothing turns this on: the scene records into the SceneView's command buffers.
    /// </summary>
    public bool IsSceneFrameCommandBufferSupported { get; private set; }

    /// <summary>
    /// Gets whether the scene's frame command buffer is being recorded (between BeginRecordingSceneCommandBuffer and EndRecordingSceneCommandBuffer).
    /// </summary>
    public bool IsRecordingCurrentFrameCommandBuffer { get; private set; }

    /// <summary>
    /// Gets the VulkanDevice that this Scene is initialized on (null until the Scene is added to an initialized SceneView).
    /// </summary>
    public VulkanDevice? GpuDevice
    {
        get => gpuDevice;
        private set => gpuDevice = value;
    }

    /// <summary>
    /// Gets the number of frames that can be rendered in parallel (each in-flight frame has its own uniform buffers and descriptor sets).
    /// </summary>
    public int InFlightFramesCount
    {
        get => imageCount;
        private set => imageCount = value;
    }

    /// <summary>
    /// Gets the index of the in-flight frame that is currently prepared.
    /// </summary>
    public int CurrentInFlightFrameIndex
    {
        get => currentInFlightFrameIndex;
        private set => currentInFlightFrameIndex = value;
    }

    /// <summary>
    /// Gets or sets the PipelineColorBlendAttachmentState that is used by default for opaque objects.
    /// </summary>
    public PipelineColorBlendAttachmentState DefaultBlendState
    {
        get => defaultBlendState;
        set => defaultBlendState = value;
    }

    /// <summary>
    /// Gets or sets the PipelineDepthStencilStateCreateInfo that is used by default for opaque objects.
    /// </summary>
    public PipelineDepthStencilStateCreateInfo DefaultOpaqueDepthStencilState
    {
        get => defaultOpaqueDepthStencilState;
        set => defaultOpaqueDepthStencilState = value;
    }

    /// <summary>
    /// Gets or sets the PipelineDepthStencilStateCreateInfo that is used by default for transparent objects.
    /// </summary>
    public PipelineDepthStencilStateCreateInfo DefaultTransparentDepthStencilState
    {
        get => defaultTransparentDepthStencilState;
        set => defaultTransparentDepthStencilState = value;
    }

    /// <summary>
    /// Gets or sets the PipelineRasterizationStateCreateInfo that is used by default.
    /// </summary>
    public PipelineRasterizationStateCreateInfo DefaultRasterizerState
    {
        get => cullClockwiseState;
        set => cullClockwiseState = value;
    }

    /// <summary>
    /// Gets or sets how the lines are rasterized. When the GPU does not support the mode, it is changed to a supported one when the Scene is initialized.
    /// </summary>
    public LineRasterizationModes LineRasterizationMode
    {
        get => lineRasterizationMode;
        set
        {
            if (lineRasterizationMode == value)
                return;

            lineRasterizationMode = value;
            NotifyChange(SceneDirtyFlags.PipelineRecreated);
        }
    }

    /// <summary>
    /// Gets the SoftShadowRenderingProvider that renders the shadow map (null when shadows are not rendered).
    /// </summary>
    public SoftShadowRenderingProvider? ShadowRenderingProvider
    {
        get => shadowRenderingProvider;
        private set => shadowRenderingProvider = value;
    }

    /// <summary>
    /// Incremented each time the scene's command buffer for the current frame is recorded.
    /// </summary>
    internal int SceneCommandBufferVersion { get; private set; }

    /// <summary>
    /// Returns true when the objects are first rendered to the depth buffer only. The first commit has
    /// no depth pre-pass rendering step, so this is false.
    /// </summary>
    internal bool IsDepthPrePassEnabled() => false;

    /// <summary>
    /// Removes the SoftShadowRenderingProvider from the scene (called when the provider is disposed);
    /// when callOnShadowRenderingSettingsChanged is true, the pipelines are recreated without shadows.
    /// </summary>
    internal void RemoveShadowRenderingProvider(bool callOnShadowRenderingSettingsChanged)
    {
        ShadowRenderingProvider = null;

        if (callOnShadowRenderingSettingsChanged)
            NotifyChange(SceneDirtyFlags.PipelineRecreated);
    }
}
