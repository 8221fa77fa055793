/*
 * Holds the per-SceneView state that rendering code reads and updates while recording Vulkan
 * command buffers: the device, Scene and SceneView, the swap chain images and sizes, the active
 * render pass, the pipeline, descriptor sets and buffers bound last, and draw counters. The
 * constructor binds the context to one SceneView and its Scene. UpdateSwapChain must run before
 * the swap-chain getters guarded by ThrowIfInvalidUsage, and ClearSwapChainImages turns those
 * getters off again. BeginRenderPass and EndRenderPass must alternate. The recording-start methods
 * reset the cached bound state so that checks for redundant bindings start fresh in each new
 * command buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.Core;

public class RenderingContext
{
    /// <summary>
    /// Set to true only at the end of UpdateSwapChain and back to false by ClearSwapChainImages;
    /// ThrowIfInvalidUsage reads it to guard the swap-chain getters.
    /// </summary>
    private bool _isAccessValid;
    private bool _isDisposed;

    public readonly VulkanDevice GpuDevice;
    public readonly Scene Scene;
    public readonly SceneView SceneView;
    public readonly EffectsManager EffectsManager;
    /// <summary>
    /// Copied once from the chosen GpuDevice in the constructor, so later changes on the device are
    /// not seen here.
    /// </summary>
    public readonly bool IsStandardValidationEnabled;

    /// <summary>
    /// Null until UpdateSwapChain runs, and null again after ClearSwapChainImages.
    /// </summary>
    private GpuImage? _depthStencilImage;

    // Actions called from GetStagingBuffer and GetStagingImage methods
    public List<Action<GpuImage>> StagingImageReadyCallbacks { get; }
    /// <summary>
    /// Both lists are created empty by the constructor; nothing in this class adds to them or
    /// invokes them.
    /// </summary>
    public List<Action<GpuBuffer, int, int>> StagingBufferReadyCallbacks { get; }

    public GpuSwapChain SwapChain
    {
        get
        {
            // Throws only when UpdateSwapChain was never called; ClearSwapChainImages does not
            // reset the swap chain field, so this getter still returns the old swap chain after
            // clearing.
            return _vulkanSwapChain ?? throw new SharpEngineException("_vulkanSwapChain is null in SwapChain");
        }
    }

    public GpuImage DepthStencilImage
    {
        get 
        {
            // There is no null check here, so this returns null before UpdateSwapChain or after
            // ClearSwapChainImages.
            return _depthStencilImage!; 
        }
    }

    public GpuImage? MSAAImage => _msaaImage;

    public GpuImage? SSAAImage => _ssaaImage;
    
    public SurfaceFormatKHR SwapChainSurfaceFormat
    {
        get
        {
            return SwapChain.SurfaceFormat;
        }
    }
    
    // Original size of SwapChain/Result image (without supersampling anti-aliasing).
    // This value is important to determine the location of the rendered mouse cursor.
    // For rendering size (including supersampling), see RenderWidth and RenderHeight properties.
    public int Width { get; private set; }
    /// <summary>
    /// UpdateSwapChain sets both from renderSize, every BeginRenderPass overwrites them, and
    /// ClearSwapChainImages sets them to 0.
    /// </summary>
    public int Height { get; private set; }
    
    // Size of SwapChain images (result image) multiplied with supersampling factor.
    // This value is important to determine the RenderScissor size.
    // For size of SwapChain/Result image (without supersampling), see Width and Height properties.
    public int RenderWidth { get; private set; }
    public int RenderHeight { get; private set; }

    // Backing fields for supersampling properties
    private float _supersamplingCount;
    /// <summary>
    /// Starts at 1 so that the factor has no effect before UpdateSwapChain supplies a real value.
    /// </summary>
    private float _supersamplingFactor = 1f;

    /// <summary>
    /// Taken from the finalSize argument of UpdateSwapChain and set to 0 by ClearSwapChainImages.
    /// </summary>
    public int FinalWidth { get; private set; }
    public int FinalHeight { get; private set; }

    public SampleCountFlags MultisampleCount { get; private set; }
    
    public float SupersamplingCount
    {
        get => _supersamplingCount;
        private set => _supersamplingCount = value;
    }

    /// <summary>
    /// This is the square root of SupersamplingCount, so it scales each axis. A count of 4 gives a
    /// factor of 2.
    /// </summary>
    public float SupersamplingFactor
    {
        get => _supersamplingFactor;
        private set => _supersamplingFactor = value;
    }

    public Viewport CurrentViewport { get; set; }

    /// <summary>
    /// RenderPass.Null marks "no active pass". The attribute lets nullable analysis treat
    /// CurrentRenderPass as set whenever this returns true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(CurrentRenderPass))]
    public bool IsRenderPassRenderingStarted => CurrentRenderPass != RenderPass.Null;

    public GpuImage? StagingGpuImage { get; set; }
    public GpuBuffer? StagingGpuBuffer { get; set; }

    public int StagingGpuBufferWidth { get; set; }
    public int StagingGpuBufferHeight { get; set; }

    public int FrameNumber { get; private set; }

    public SceneDirtyFlags SceneDirtyFlags { get; private set; }
    public SceneViewDirtyFlags SceneViewDirtyFlags { get; private set; }


    public ICamera? UsedCamera { get; set; }

    public int SwapChainImagesCount => SceneView.SwapChainImagesCount;
    public int InFlightFramesCount => Scene.InFlightFramesCount;

    public int CurrentSwapChainImageIndex => SceneView.CurrentSwapChainImageIndex;
    /// <summary>
    /// Selects which copy of the per-frame resources the current recording should use.
    /// </summary>
    public int CurrentInFlightFrameIndex
    {
        get
        {
            // frameCommandBuffer is supported - return the CurrentInFlightFrameIndex of the Scene
            if (Scene.IsSceneFrameCommandBufferSupported)
                return Scene.CurrentInFlightFrameIndex;

            // This is not supposed to be called when there is no frameCommandBuffer, but in case it is called return CurrentSwapChainImageIndex
            // In case there is no frameCommandBuffer, the vertexShaderRenderingBuffers was copied/created separetedly for each SceneView anyway.
            return SceneView.CurrentSwapChainImageIndex;
        }
    }

    public CommandBuffer CurrentPrimaryCommandBuffer { get; private set; }
    public CommandBuffer CurrentSceneFrameCommandBuffer { get; private set; }

    /// <summary>
    /// Both dirty flags are only stored, by UpdateCommandBuffers; callers decide whether a buffer
    /// must be recorded again.
    /// </summary>
    public bool IsPrimaryCommandBufferDirty { get; private set; }
    public bool IsFrameCommandBufferDirty { get; private set; }

    public bool IsRecordingPrimaryCommandBuffer => SceneView.IsRecordingCurrentPrimaryCommandBuffer;
    public bool IsRecordingFrameCommandBuffer => Scene.IsRecordingCurrentFrameCommandBuffer;

    public bool IsSceneFrameCommandBufferSupported => Scene.IsSceneFrameCommandBufferSupported;
    

    /// <summary>
    /// The setter is internal, so only assembly code can replace the shadow command buffer that
    /// shadow rendering uses.
    /// </summary>
    public CommandBuffer ShadowDepthRenderingCommandBuffer
    {
        get => _shadowDepthRenderingCommandBuffer;
        internal set => _shadowDepthRenderingCommandBuffer = value;
    }

    public SoftShadowRenderingProvider? ShadowRenderingProvider
    {
        get => _shadowRenderingProvider;
        internal set => _shadowRenderingProvider = value;
    }

    //
    // Rendering
    //

    public Format SwapChainFormat
    {
        get
        {
            // Every swap-chain getter runs this guard first, so it fails with a clear message
            // instead of reading a field that was never set.
            ThrowIfInvalidUsage();
            return SwapChain.SurfaceFormat.Format;
        }
    }

    public Image CurrentSwapChainImage
    {
        get
        {
            ThrowIfInvalidUsage();
            // The index comes from the SceneView, so the image returned follows whichever swap
            // chain image the view acquired last.
            return SwapChain.Images[CurrentSwapChainImageIndex];
        }
    }

    public ImageView CurrentSwapChainImageView
    {
        get
        {
            ThrowIfInvalidUsage();
            return SwapChain.ImageViews[CurrentSwapChainImageIndex];
        }
    }

    public GpuRenderPass? MainRenderPass { get; private set; }

    public Framebuffer CurrentFrameBuffer { get; private set; } // the frame buffer is used for rendering

    public RenderPass CurrentRenderPass { get; private set; } // can be null (not started), or active
    public GpuRenderPass? CurrentGpuRenderPass { get; private set; } // can be null (not started), or active

    public DescriptorSet SceneDescriptorSet
    {
        get
        {
            ThrowIfInvalidUsage();
            return _sceneDescriptorSet;
        }
        set => _sceneDescriptorSet = value;
    }

    public DescriptorSet AllLightsDescriptorSet
    {
        get
        {
            ThrowIfInvalidUsage();
            return _allLightsDescriptorSet;
        }
        set => _allLightsDescriptorSet = value;
    }

    public Pipeline CurrentPipeline { get; set; }
    public PipelineLayout CurrentPipelineLayout { get; set; }

    public bool IsNonStandardPipelineLayout { get; set; } // true if the pipeline layout was used in custom effect shader

    // Set to default count 5 - we support 5 standard descriptor sets (SceneDescriptorSet, AllLightsDescriptorSet, FixedMeshMatricesDescriptorSet, MaterialDescriptorSet, ShadowMapsDescriptorSets)
    // MaxBoundDescriptorSetIndex is only for effects
    public const int MaxBoundDescriptorSetIndex = 4;
    /// <summary>
    /// Holds MaxBoundDescriptorSetIndex + 1 = 5 slots, indices 0 to 4, one for each descriptor set
    /// index. ResetCurrentFrameRenderingStates fills them with DescriptorSet.Null.
    /// </summary>
    private readonly DescriptorSet[] _currentBoundDescriptorSets = new DescriptorSet[MaxBoundDescriptorSetIndex + 1];
    public DescriptorSet[] CurrentBoundDescriptorSets => _currentBoundDescriptorSets;

    public Buffer CurrentVertexBuffer { get; set; }
    public Buffer CurrentIndexBuffer { get; set; }

    // Matrix and Material index is int.MinValue so we can check that both PushConstants have the same value (used only with dynamic rendering)
    public int CurrentMatrixIndex { get; set; }
    /// <summary>
    /// ResetCurrentFrameRenderingStates sets both to int.MinValue.
    /// </summary>
    public int CurrentMaterialIndex { get; set; }

    // Counters
    public int DrawCallsCount;
    public int DrawnIndicesCount;
    public int DrawnVerticesCount;
    public int VertexBuffersChangesCount;
    public int IndexBuffersChangesCount;
    public int DescriptorSetChangesCount;
    public int PushConstantsChangesCount;
    public int PipelineChangesCount;

    /// <summary>
    /// Reassigned from SceneView.Statistics at the start of each primary recording, so it follows
    /// the view's current statistics object.
    /// </summary>
    public RenderingStatistics RenderingStatistics { get; private set; }

    public RenderingStep? CurrentRenderingStep
    {
        get => _currentRenderingStep;
        set
        {
            // Assigning the step that is already current returns early and does nothing.
            if (_currentRenderingStep == value)
                return;

            _currentRenderingStep = value;
        }
    }



    //
    // Internal private fields
    //

    #region Private Fields
    
    private GpuSwapChain? _vulkanSwapChain;

    private GpuImage? _msaaImage;
    private GpuImage? _ssaaImage;
    private CommandBuffer _shadowDepthRenderingCommandBuffer; // This is only used in Scene.UpdatePerFrameShaderVariables (from SoftShadowProvider.UpdateShadowVariablesAndRecordedCommand), we cannot create new secondary buffer there
    private SoftShadowRenderingProvider? _shadowRenderingProvider;

    private DescriptorSet _sceneDescriptorSet;
    private DescriptorSet _allLightsDescriptorSet;

    private RenderingStep? _currentRenderingStep;

    #endregion


    private const string DisposedErrorMessage = "Cannot access disposed RenderingContext";

    private static readonly string TypeName = typeof(RenderingContext).FullName!;

    public RenderingContext(SceneView sceneView)
    {
        // The SceneView and its Scene are both required, because the Scene, EffectsManager and
        // device are all taken from them.
        if (sceneView == null) 
            throw new ArgumentNullException(nameof(sceneView));

        if (sceneView.Scene == null) 
            throw new ArgumentException("sceneView has no Scene", nameof(sceneView));

        SceneView = sceneView;
        RenderingStatistics = SceneView.Statistics;

        Scene = sceneView.Scene;

        EffectsManager = Scene.EffectsManager;

        // The Scene's device is preferred; the SceneView's device is used only when the Scene has
        // none. If both are null, the constructor throws.
        var tmpGpuDevice = Scene.GpuDevice ?? sceneView.GpuDevice;
        if (tmpGpuDevice == null)
            throw new InvalidOperationException("GpuDevice is not assigned");

        // Check that both, SceneView and SceneNodesRenderingBehavior has the same GpuDevice
        if (!ReferenceEquals(Scene.GpuDevice, sceneView.GpuDevice)
            && Scene.GpuDevice != null && sceneView.GpuDevice != null
            )
            throw new InvalidOperationException("GpuDevice is not the same for SceneView and SceneNodesRenderingBehavior. " +
                                                "Make sure that both have not set GpuDevice or that both have the same instance of MeshesRenderingProvider.");

        GpuDevice = tmpGpuDevice;

        // Check for standard validation
        IsStandardValidationEnabled = GpuDevice.IsStandardValidationEnabled;

        FrameNumber = 0;

        StagingImageReadyCallbacks = new();
        StagingBufferReadyCallbacks = new();
    }

    /// <summary>
    /// Returns true when the stored scene flags match any bit of the Scene's mask, or the stored
    /// view flags match any bit of the SceneView's mask. The flags are stored by UpdateDirtyFlags.
    /// </summary>
    public bool IsRenderingLayersRecreateNeeded()
    {
        return (((SceneDirtyFlags & Scene.RequireRenderingLayersCreationDirtyFlags) != 0) ||
                ((SceneViewDirtyFlags & SceneView.RequireRenderingLayersCreationDirtyFlags) != 0));
    }

    /// <summary>
    /// The scene part tests the flags stored by UpdateDirtyFlags, while the view part reads
    /// SceneView.DirtyFlags directly at call time.
    /// </summary>
    public bool IsCommandBuffersRecreateNeeded()
    {
        return ((SceneDirtyFlags & Scene.RequireCommandBuffersRecodingDirtyFlags) != 0) ||
               ((SceneView.DirtyFlags & SceneView.RequireCommandBuffersRecodingDirtyFlags) != 0);
    }

    /// <summary>
    /// Only the scene flags are checked here; the view flags play no part in this decision.
    /// </summary>
    public bool ShouldDisposeAllRenderingItems()
    {
        return ((SceneDirtyFlags & Scene.RequireDisposeAllRenderingItemsFlags) != 0);
    }
    
    /// <summary>
    /// Stores everything that depends on the swap chain, derives the supersampling values and, as
    /// its last step, allows access to the guarded getters. SceneView is expected to call it again
    /// whenever the swap chain changes.
    /// </summary>
    public void UpdateSwapChain(GpuSwapChain vulkanSwapChain,
                                GpuImage depthStencilImage, 
                                GpuRenderPass mainRenderPass,
                                IntSize renderSize,
                                IntSize finalSize,
                                SampleCountFlags multisampleCount,
                                float supersamplingCount,
                                GpuImage? msaaImage, 
                                GpuImage? ssaaImage)
    {
        if (vulkanSwapChain == null)
            throw new ArgumentNullException(nameof(vulkanSwapChain));

        if (depthStencilImage == null)
            throw new ArgumentNullException(nameof(depthStencilImage));

        // Make sure that width and height are not 0 (GenericVulkanWindow initCallback -> create pipeline -> set width and height to 0x0).
        // In this case the actual update of sets happens in another callback so this will be repaired until then:
        if (renderSize.Width <= 0 || renderSize.Height <= 0 || finalSize.Width <= 0 || finalSize.Height <= 0 )
            throw new ArgumentOutOfRangeException("Size is 0");

        _vulkanSwapChain = vulkanSwapChain;
        _depthStencilImage = depthStencilImage;

        MainRenderPass = mainRenderPass;

        // Width and Height are also set from renderSize, the same source as RenderWidth and
        // RenderHeight, not from finalSize.
        Width = renderSize.Width;
        Height = renderSize.Height;

        RenderWidth = renderSize.Width; // Size of SwapChain images multiplied with supersampling factor
        RenderHeight = renderSize.Height; // Size of SwapChain images multiplied with supersampling factor

        FinalWidth = finalSize.Width;
        FinalHeight = finalSize.Height;
            
        MultisampleCount = multisampleCount;
            
        _msaaImage = msaaImage;
        _ssaaImage = ssaaImage;

        // A count of 0, 1 or anything below 1 is treated as no supersampling. Larger counts keep
        // their value, and the factor is their square root: 4 gives 2, 2 gives about 1.414.
        if (supersamplingCount <= 1f)
        {
            _supersamplingCount = 1f; // supersamplingCount can be 0
            _supersamplingFactor = 1f;
        }
        else
        {
            _supersamplingCount = supersamplingCount;
            _supersamplingFactor = (float)Math.Sqrt(supersamplingCount);
        }

        // Set after every field has been assigned, so the guarded getters only see a complete
        // state.
        _isAccessValid = true;
    }

    /// <summary>
    /// Resets the sizes and sampling values to neutral defaults and turns off the guarded getters.
    /// The swap chain field, the MSAA and SSAA images, RenderWidth and RenderHeight keep their old
    /// values.
    /// </summary>
    public void ClearSwapChainImages()
    {
        _depthStencilImage = null;
        Width = 0;
        Height = 0;
        FinalWidth = 0;
        FinalHeight = 0;
        MultisampleCount = SampleCountFlags.None;
        SupersamplingCount = 1f;
        SupersamplingFactor = 1f;

        _isAccessValid = false;
    }
    
    /// <summary>
    /// Only stores the values for the current frame; there is no validation and nothing is
    /// recorded.
    /// </summary>
    public void UpdateCommandBuffers(CommandBuffer primaryCommandBuffer,
                                     bool isPrimaryCommandBufferDirty,
                                     CommandBuffer frameCommandBuffer,
                                     bool isFrameCommandBufferDirty)
    {
        CurrentPrimaryCommandBuffer = primaryCommandBuffer;
        IsPrimaryCommandBufferDirty = isPrimaryCommandBufferDirty;
        CurrentSceneFrameCommandBuffer = frameCommandBuffer;
        IsFrameCommandBufferDirty = isFrameCommandBufferDirty;
    }
    
    /// <summary>
    /// This overload leaves CurrentGpuRenderPass untouched, and it is null after EndRenderPass.
    /// Width and Height become the size given for this pass.
    /// </summary>
    public void BeginRenderPass(RenderPass renderPass, Framebuffer framebuffer, int width, int height)
    {
        if (renderPass.IsNull()) 
            throw new ArgumentNullException(nameof(renderPass));

        // Nested render passes are rejected; EndRenderPass must run between two Begin calls.
        if (IsRenderPassRenderingStarted)
            throw new SharpEngineException("RenderPass is already started (EndRenderPassRendering was not called before).");

        CurrentRenderPass = renderPass;
        CurrentFrameBuffer = framebuffer;

        Width = width;
        Height = height;
    }

    public void BeginRenderPass(GpuRenderPass gpuRenderPass)
    {
        ArgumentNullException.ThrowIfNull(gpuRenderPass);

        if (IsRenderPassRenderingStarted)
            throw new SharpEngineException("RenderPass is already started (EndRenderPassRendering was not called before).");

        CurrentGpuRenderPass = gpuRenderPass;
        CurrentRenderPass = gpuRenderPass.RenderPass;

        // A pass with one framebuffer per swap chain image picks the one for the current image;
        // for example, with 3 framebuffers and image 2, index 2 is used. A single framebuffer is
        // shared by every image.
        if (gpuRenderPass.FrameBuffers.Length > 1) // use CurrentSwapChainImageIndex only if there are multiple frame buffers
            CurrentFrameBuffer = gpuRenderPass.FrameBuffers[CurrentSwapChainImageIndex];
        else
            CurrentFrameBuffer = gpuRenderPass.FrameBuffers[0];

        // GetRenderArea receives this context, and its extent replaces Width and Height. The cast
        // from the unsigned extent to int is unchecked.
        Rect2D renderArea = gpuRenderPass.GetRenderArea(this);
        Width = (int)renderArea.Extent.Width;
        Height = (int)renderArea.Extent.Height;
    }
    
    /// <summary>
    /// Clears all three fields, so IsRenderPassRenderingStarted returns false and the next
    /// BeginRenderPass is allowed.
    /// </summary>
    public void EndRenderPass()
    {
        if (!IsRenderPassRenderingStarted)
            throw new SharpEngineException("RenderPass is not started (call BeginRenderPassRendering before).");

        CurrentRenderPass = RenderPass.Null;
        CurrentFrameBuffer = Framebuffer.Null;
        CurrentGpuRenderPass = null;
    }
    
    /// <summary>
    /// Called when recording of a primary command buffer begins; it refreshes the statistics object
    /// and zeroes the counters.
    /// </summary>
    public void PrimaryCommandBufferRecordingStarted()
    {
        RenderingStatistics = SceneView.Statistics;
        ResetCounters();

        // With a frame command buffer the binding state belongs to that buffer and is reset in
        // FrameCommandBufferRecordingStarted instead.
        if (!IsSceneFrameCommandBufferSupported)
        {
            // If we do not use frameCommandBuffer and the PrimaryCommandBuffer
            // was just started and the rendering states are reset.
            ResetCurrentFrameRenderingStates();
        }
    }

    public void FrameCommandBufferRecordingStarted()
    {
        ResetCurrentFrameRenderingStates();
    }

    /// <summary>
    /// A new command buffer starts with nothing bound. Setting every cached handle to Null and
    /// every index to int.MinValue makes the first comparison with a real value differ, so the
    /// first bind is never skipped as redundant.
    /// </summary>
    private void ResetCurrentFrameRenderingStates()
    {
        CurrentPipeline = Pipeline.Null;
        CurrentPipelineLayout = PipelineLayout.Null;

        for (var i = 0; i < _currentBoundDescriptorSets.Length; i++)
            _currentBoundDescriptorSets[i] = DescriptorSet.Null;
        
        CurrentVertexBuffer = Buffer.Null;
        CurrentIndexBuffer = Buffer.Null;

        // int.MinValue is never a valid matrix or material index, so it always forces the first
        // push constant update.
        CurrentMatrixIndex = int.MinValue;
        CurrentMaterialIndex = int.MinValue;
    }

    /// <summary>
    /// Stores the number supplied by the caller; nothing here increments it.
    /// </summary>
    public void StartNewFrame(int frameNumber)
    {
        FrameNumber = frameNumber;
    }

    /// <summary>
    /// Stores the flags that IsRenderingLayersRecreateNeeded, IsCommandBuffersRecreateNeeded and
    /// ShouldDisposeAllRenderingItems test later.
    /// </summary>
    public void UpdateDirtyFlags(SceneDirtyFlags sceneDirtyFlags, SceneViewDirtyFlags sceneViewDirtyFlags)
    {
        SceneDirtyFlags = sceneDirtyFlags;
        SceneViewDirtyFlags = sceneViewDirtyFlags;
    }

    public void ResetCounters()
    {
        DrawCallsCount = 0;
        DrawnIndicesCount = 0;
        DrawnVerticesCount = 0;

        VertexBuffersChangesCount = 0;
        IndexBuffersChangesCount = 0;
        DescriptorSetChangesCount = 0;
        PushConstantsChangesCount = 0;
        PipelineChangesCount = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ThrowIfInvalidUsage()
    {
        if (!_isAccessValid || _vulkanSwapChain == null)
            throw new InvalidOperationException("UpdateSwapChain was not called (by the SceneView class) - finish instance of this class initialization");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ThrowIfDisposed()
    {
        if (_isDisposed)
            throw new InvalidOperationException("The SceneNodesRenderingBehavior was already disposed");
    }
}
