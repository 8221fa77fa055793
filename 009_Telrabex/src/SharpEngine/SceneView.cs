using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Numerics;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

using Buffer = System.Buffer;
using Queue = Telrabex.Vulkan.Queue;
using Semaphore = Telrabex.Vulkan.Semaphore;
using OperatingSystem = System.OperatingSystem;
using StackTrace = System.Diagnostics.StackTrace;

#pragma warning disable CS1591

namespace Telrabex.SharpEngine
{
    /// <summary>
    /// SceneView defines target where the SharpEngine scene is rendered. 
    /// </summary>
    public partial class SceneView : SceneComponent, IDisposable
    {
        /// <summary>
        /// As a public const, this value is compiled into every caller that reads it. Changing it
        /// takes effect in other assemblies only after they are rebuilt, and branches that test it
        /// are fixed at compile time.
        /// </summary>
        public const bool PresentOnGraphicsQueue = true;

        /// <summary>
        /// These are public fields, so callers can change them after SetDirtyFlagDefaults assigns
        /// them. A later call to SetDirtyFlagDefaults overwrites such changes.
        /// </summary>
        public Telrabex.SharpEngine.Common.SceneViewDirtyFlags RequireCommandBuffersRecodingDirtyFlags;
        public Telrabex.SharpEngine.Common.SceneViewDirtyFlags RequireRenderingLayersCreationDirtyFlags;

        
        /// <summary>
        /// The background layer name is private, while the overlay name below is internal and
        /// visible to the whole assembly. Both are constants and are fixed at compile time.
        /// </summary>
        private const string BackgroundSpritesLayerName = "SceneViewBackgroundSpritesRenderingLayer";
        internal const string OverlaySpritesLayerName = "SceneViewOverlaySpritesRenderingLayer";

        /// <summary>
        /// Resets both masks to their defaults. The layer-creation mask is assigned first because
        /// the recording mask copies its current value. If the two statements were swapped, the
        /// recording mask would take the previous layer mask, which is empty before the first call.
        /// </summary>
        private void SetDirtyFlagDefaults()
        {
            // Only sprite changes and effect sample count changes require the rendering layers to
            // be created again. The other flags in the recording mask re-record command buffers
            // but keep the existing layers.
            RequireRenderingLayersCreationDirtyFlags = Telrabex.SharpEngine.Common.SceneViewDirtyFlags.SpritesChanged |
                                                       Telrabex.SharpEngine.Common.SceneViewDirtyFlags.EffectSampleCountChanged;

            // Built from the layer mask, so this must run after that mask is assigned. Every
            // change that forces rendering layers to be recreated also forces command buffers to
            // be re-recorded. Without the final term, sprite changes and effect sample count
            // changes would no longer trigger re-recording.
            RequireCommandBuffersRecodingDirtyFlags = Telrabex.SharpEngine.Common.SceneViewDirtyFlags.ViewSizeChanged
                                                        | Telrabex.SharpEngine.Common.SceneViewDirtyFlags.BackgroundColorChanged
                                                        | Telrabex.SharpEngine.Common.SceneViewDirtyFlags.RenderingStepsChanged
                                                        | Telrabex.SharpEngine.Common.SceneViewDirtyFlags.PostProcessChanged
                                                        | Telrabex.SharpEngine.Common.SceneViewDirtyFlags.TargetBufferChanged
                                                        | Telrabex.SharpEngine.Common.SceneViewDirtyFlags.ObjectsFilterChanged
                                                        | RequireRenderingLayersCreationDirtyFlags;
        }

        private readonly Scene scene;

        private VulkanDevice vulkanDevice;
        private Device device;
        private SurfaceKHR surface;
        private SurfaceDetails surfaceDetails;
        private VulkanSurfaceProvider surfaceProvider;
        private Queue presentQueue;
        private EngineInfo frameCapture;
        private bool captureRequested;

        private GpuSwapChain swapChain;
        private DisposeToken disposeToken;

        private int swapChainImagesCount;
        private int currentSwapChainImageIndex;
        private int currentInFlightFrameIndex;
        internal int InFlightFrameCount;

        private Format swapChainFormat;
        private Format depthStencilFormat;
        private GpuImage depthStencilImage;
        private GpuImage msaaImage;
        private GpuImage ssaaImage;

        private RenderingContext renderingContext;

        // This is the main render pass that is used to render 3D objects
        private GpuRenderPass mainRenderPass;

        // This RenderPass resolves MSAA samples and render lines into swap chain image(s) when SSAA is used
        private GpuRenderPass ssaaResolveRenderPass;

        private GpuRenderPass backgroundRenderPass;
        private GpuRenderPass msaaRenderPass;
        private GpuRenderPass objectsRenderPass;
        private GpuRenderPass overlayRenderPass;

        private CommandPool graphicsCommandPool;

        private CommandBuffer[] commandBuffers;

        internal bool[] commandBuffersInUse;
        private bool isRecordingCurrentPrimaryCommandBuffer;

        private ObservableCollection<PostProcessBase> postProcesses;
        
        private int postProcessCount;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool captureFrameHooked;
        
        private int width;
        private int height;

        private int renderWidth;
        private int renderHeight;

        /// <summary>
        /// Gets the used MultisampleCountFlags.
        /// </summary>
        public Telrabex.Vulkan.SampleCountFlags MultisampleCountFlags
        {
            get { return multisampleCountFlags; }
            private set { multisampleCountFlags = value; }
        }

         /// <summary>
        /// Get number of used MSAA (multi-sample anti-aliasing) samples (1=no MSAA, 2, 4 or 8) 
        /// </summary>
        public int MultisampleCount => (int)MultisampleCountFlags;

        [Obsolete("PreferredMultiSampleCount is obsolete. Set multi-sample count when calling Initialize method or after SceneView is initialized by calling Resize method.")]
        public int PreferredMultiSampleCount
        {
            // Reads back through MultisampleCount, which casts the flag to int. The cast gives the
            // sample count because Vulkan SampleCountFlags bit values equal the counts; for
            // example, Count4 has the value 4. A value combining several bits would not be a
            // single count.
            get { return MultisampleCount; }
            set
            {
                // Setting the current count is a no-op, so no resize is triggered.
                if (value == MultisampleCount)
                    return;
                
                // A resize is applied only once the view has a render size. Before that the
                // assigned value is not stored anywhere, so the getter keeps returning the
                // previous count. In that case the count has to be passed to Initialize or Resize
                // instead.
                if (RenderWidth > 0)
                {
                    // Without a swap chain both values fall back to 0 instead of the current swap
                    // chain settings. Width, height and supersampling count are passed through
                    // unchanged, so only the sample count differs from the current setup.
                    var surfaceTransform = (SwapChain != null) ? SwapChain.SwapChainPreTransform : 0;
                    var sharedMemoryHandleType = (SwapChain != null) ? SwapChain.SharedHandleType : 0;

                    ApplyResize(Width, Height, value, SupersamplingCount, surfaceTransform, sharedMemoryHandleType, false);
                }
            }
        }

        /// <summary>
        /// Alias only; it forwards to MultisampleCountFlags and has no storage of its own.
        /// </summary>
        [Obsolete("UsedMultiSampleCountFlags is obsolete. Use MultisampleCountFlags instead.")]
        public Telrabex.Vulkan.SampleCountFlags UsedMultiSampleCountFlags => MultisampleCountFlags;
    
        
        /// <summary>
        /// Alias only; it forwards to MultisampleCount and has no storage of its own.
        /// </summary>
        [Obsolete("UsedMultiSampleCount is obsolete. Use MultisampleCount instead.")]
        public int UsedMultiSampleCount => MultisampleCount;

        private bool preferredIsPerSampleShading;
        private bool isPerSampleShading;

        /// <summary>
        /// Gets or sets a boolean value that indicates whether is rendering used with multi-sampling (MSAA) per sample shading. 
        /// <para>
        /// Per sample shading is normally much slower and do not improve visual result at edges. Standard MSAA (multi-sampling anti-aliasing) is also performing shading at sampling stage.
        /// </para>
        /// </summary>
        public bool PreferredIsPerSampleShading
        {
            // Setting this only stores the request. Nothing in this setter rebuilds render passes
            // or pipelines, and IsPerSampleShading is set separately, so the two values can
            // differ.
            get { return preferredIsPerSampleShading; }
            set { preferredIsPerSampleShading = value; }
        }

        /// <summary>
        /// Gets a boolean value that indicates whether the current rendering is using per-sample shading.
        /// <para>
        /// Per sample shading is normally much slower and do not improve visual result at edges. Standard MSAA (multi-sampling anti-aliasing) is also performing shading at sampling stage.
        /// </para>
        /// </summary>
        public bool IsPerSampleShading
        {
            get { return isPerSampleShading; }
            private set { isPerSampleShading = value; }
        }

        /// <summary>
        /// Gets the used SuperSampling (SSAA) level. 1 means SuperSampling is off, 2 means 2 x super-sampling (over-sampling) is used.
        /// Super-sampling must be specified on the masterSceneView when calling Initialize.
        /// <para>
        /// SSAA (super-sampling anti aliasing, i.e. over-sampling) is anti-aliasing technique that should be used when rendering single lines.
        /// When rendering a single line, then the MSAA (multi-sampling) anti-aliasing techniqu does not work.
        /// MSAA is designed for rendering surfaces and it detects pixels at edges based on depth and normal values. When rendering a single line,
        /// there are no edges and the result is aliasing.
        /// SSAA renders objects at a larger resolution and then resizes (down-samples) the result to the resolution of the SceneView.
        /// When using SSAA, always use 2 or 3 for MultisampleCount.
        /// </para>
        /// </summary>
        public float SupersamplingCount
        {
            get { return dpiScaleX; }
            private set { dpiScaleX = value; }
        }

        /// <summary>
        /// Gets the used SuperSampling (SSAA) factor. 1.0f means SuperSampling is off, 2.0f means 2 x super-sampling (over-sampling) is used.
        /// Super-sampling must be specified on the masterSceneView when calling Initialize.
        /// <para>
        /// SSAA (super-sampling anti aliasing, i.e. over-sampling) is anti-aliasing technique that should be used when rendering single lines.
        /// When rendering a single line, then the MSAA (multi-sampling) anti-aliasing techniqu does not work.
        /// MSAA is designed for rendering surfaces and it detects pixels at edges based on depth and normal values. When rendering a single line,
        /// there are no edges and the result is aliasing.
        /// SSAA renders objects at a larger resolution and then resizes (down-samples) the result to the resolution of the SceneView.
        /// When using SSAA, always use 2 or 3 for MultisampleCount.
        /// </para>
        /// </summary>
        public float SupersamplingFactor
        {
            get { return dpiScaleY; }
            private set { dpiScaleY = value; }
        }

        private Telrabex.SharpEngine.Core.RenderingStatistics statistics;

        public Telrabex.SharpEngine.Core.RenderingStatistics Statistics
        {
            get { return statistics; }
            private set { statistics = value; }
        }

        /// <summary>
        /// Gets or sets a boolean that specifies whether to collect rendering statistics (Statistics)
        /// </summary>
        public bool IsCollectingStatistics
        {
            get { return isCollectingStatistics; }
            set { isCollectingStatistics = value; }
        }

        public float DpiScaleX
        {
            get { return dpiScaleX2; }
            set { dpiScaleX2 = value; }
        }

        public float DpiScaleY
        {
            get { return dpiScaleY2; }
            set { dpiScaleY2 = value; }
        }

        private Telrabex.SharpEngine.Common.ViewRotationTypes viewRotation;
        private bool isViewRotationFixed;

        /// <summary>
        /// Gets or sets a value that specifies the current ViewRotation - This property is normally used on Android devices. 
        /// Use ViewSizeChanged to get recommended ViewRotation value.
        /// </summary>
        public Telrabex.SharpEngine.Common.ViewRotationTypes ViewRotation
        {
            get { return viewRotation; }
            set
            {
                // Any assignment pins the rotation, even one equal to the current value. Once
                // pinned, the Android override in UseSurfacePreTransform no longer applies.
                // Nothing in this setter clears the flag again.
                isViewRotationFixed = true;

                if (value != viewRotation)
                {
                    viewRotation = value;

                    // Without a camera only the dirty flag is raised, and no aspect ratio is
                    // computed here.
                    if (Camera != null)
                    {
                        // The aspect ratio is updated before Camera.Update so that the recomputed
                        // camera uses the ratio for the new rotation.
                        UpdateCameraAspectRatio();
                        Camera.Update(true, false);
                    }

                    // ViewSizeChanged is part of RequireCommandBuffersRecodingDirtyFlags by
                    // default, so a rotation change makes command buffers be re-recorded even when
                    // no camera is set.
                    NotifyChange(SceneViewDirtyFlags.ViewSizeChanged);
                }
            }
        }

        /// <summary>
        /// Gets or sets a boolean that specifies whether pre-transfrom is used when rendering.
        /// <para>
        /// In most cases this can be left to true except when rendering 2D graphics (SpriteBatch) to a swap-chain where they must be rendered on the top
        /// because the graphics in the swap-chain already contain the pre-transform (when using SpriteBatch)
        /// </para>
        /// </summary>
        public bool UseSurfacePreTransform
        {
            get
            {
                // The override applies only on Android, only while ViewRotation has never been
                // assigned, and only when a background or overlay sprite layer or a toast is
                // present. In every other case the stored value is returned.
                if (OperatingSystem.IsAndroid() && (!isViewRotationFixed))
                {
                    // On Android when window is rotated - swap chain must be recreated to be able to render to correctly rotated screen.
                    // Because of that, we need to turn off the SurfacePreTransform for Android

                    // The exception is when using SpriteBatch - in this case we need to create swap chain with SurfacePreTransform that just return 90', 180' or 270' value
                    // and map the back-buffer images directly to the swap chain without rotation.

                    if (OverlaySpritesRenderingLayer != null || BackgroundSpritesRenderingLayer != null || Toast.Details != null)
                        return false;
                }

                return isClearEnabled;
            }

            set
            {
                // The override in the getter does not touch this stored value, so the value set
                // here applies again once the Android conditions stop holding.
                isClearEnabled = value;
            }
        }

        private bool clearOnStart;


        /// <summary>
        /// Gets the RenderingSteps object that defines how this SceneView is rendered.
        /// <para>
        /// The RenderingSteps is empty by default but it will be completely overwritten when calling one of the SceneView.Initialize10Bit, SceneView.Initialize16Bit, SceneView.InitializeScRGB(HDR)
        /// </para>
        /// </summary>
        public RenderingStepsList RenderingSteps
        {
            get { return renderingStepsList; }
            private set { renderingStepsList = value; }
        }

        /// <summary>
        /// Gets the DefaultInitializeRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public InitializeRenderingStep DefaultInitializeRenderingStep
        {
            get { return initializeStep; }
            private set { initializeStep = value; }
        }

        /// <summary>
        /// Gets the DefaultRenderShadowMapRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public RenderShadowMapRenderingStep DefaultRenderShadowMapRenderingStep
        {
            get { return shadowMapStep; }
            private set { shadowMapStep = value; }
        }

        /// <summary>
        /// Gets the DefaultBeginOpaqueRenderPassRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public BeginRenderPassRenderingStep DefaultBeginRenderPassRenderingStep
        {
            get { return beginRenderPassStep; }
            private set { beginRenderPassStep = value; }
        }

        /// <summary>
        /// Gets the DefaultRenderOpaqueObjectsRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public RenderObjectsRenderingStep DefaultRenderObjectsRenderingStep
        {
            get { return renderObjectsStep; }
            private set { renderObjectsStep = value; }
        }

        /// <summary>
        /// Gets the DefaultResolveSupersamplingRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public ResolveSupersamplingRenderingStep DefaultResolveSupersamplingRenderingStep
        {
            get { return resolveSupersamplingStep; }
            private set { resolveSupersamplingStep = value; }
        }

        /// <summary>
        /// Gets the DefaultCompleteRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public CompleteRenderingStep DefaultCompleteRenderingStep
        {
            get { return completeStep; }
            private set { completeStep = value; }
        }

        /// <summary>
        /// Gets the RenderSpritesRenderingStep of the background sprites rendering layer (BackgroundSpritesRenderingLayer).
        /// </summary>
        public RenderSpritesRenderingStep RenderBackgroundSpritesRenderingStep
        {
            get { return backgroundSpritesStep; }
            private set { backgroundSpritesStep = value; }
        }

        /// <summary>
        /// Gets the RenderSpritesRenderingStep of the overlay sprites rendering layer (OverlaySpritesRenderingLayer).
        /// </summary>
        public RenderSpritesRenderingStep RenderOverlaySpritesRenderingStep
        {
            get { return overlaySpritesStep; }
            private set { overlaySpritesStep = value; }
        }

        /// <summary>
        /// Gets the DefaultRenderPostProcessesRenderingStep which is used in default RenderingSteps.
        /// </summary>
        public RenderPostProcessesRenderingStep DefaultRenderPostProcessesRenderingStep
        {
            get { return postProcessesStep; }
            private set { postProcessesStep = value; }
        }

        /// <summary>
        /// Gets the background sprites rendering layer.
        /// </summary>
        public RenderingLayer BackgroundSpritesRenderingLayer
        {
            get { return backgroundSpritesLayer; }
            private set { backgroundSpritesLayer = value; }
        }

        /// <summary>
        /// Gets the overlay sprites rendering layer.
        /// </summary>
        public RenderingLayer OverlaySpritesRenderingLayer
        {
            get { return overlaySpritesLayer; }
            private set { overlaySpritesLayer = value; }
        }

        private bool isLicenseLogoShown;
        private Action onLicenseLogoRemoved;

        /// <summary>
        /// Gets a boolean value that indicates whether rendering show a licensee logo (no license key) on top of all the 3D objects.
        /// </summary>
        public bool IsLicenseLogoShown
        {
            get { return isLicenseLogoShown; }
            private set { isLicenseLogoShown = value; }
        }

        /// <summary>
        /// Gets or sets an action that will be called as soon as the license logo becomes removed.
        /// The callback is executed on rendering thread.
        /// </summary>
        public Action OnLicenseLogoRemoved
        {
            get { return onLicenseLogoRemoved; }
            set { onLicenseLogoRemoved = value; }
        }


        private RenderingStepsList renderingStepsList;

        private InitializeRenderingStep initializeStep;
        private RenderShadowMapRenderingStep shadowMapStep;
        private BeginRenderPassRenderingStep beginRenderPassStep;
        private RenderObjectsRenderingStep renderObjectsStep;
        private ResolveSupersamplingRenderingStep resolveSupersamplingStep;
        private CompleteRenderingStep completeStep;
        private RenderSpritesRenderingStep backgroundSpritesStep;
        private RenderSpritesRenderingStep overlaySpritesStep;
        private RenderPostProcessesRenderingStep postProcessesStep;

        private RenderingLayer backgroundSpritesLayer;
        private RenderingLayer overlaySpritesLayer;


        private Stack<RenderingStep> renderingStepStack;

        private Semaphore[] imageAvailableSemaphores;
        private int[] imageAvailableSemaphoreIndices;
        private int semaphoreCursor;

        private Semaphore[] renderFinishedSemaphores;
        private int[] renderFinishedSemaphoreIndices;

        private Fence[] fences;
        private int[] fenceFrameNumbers;

        private List<(int SceneRenderingFrameIndex, Task RenderingTask)> beforeSubmitTasks;

        private int pendingTaskCount;

        private ExternalSemaphoreHandleTypeFlags externalSemaphoreHandleType;
        internal ExternalSemaphoreHandleTypeFlags ExternalSemaphoreHandleType;

        internal List<CustomEffectTechnique> customEffectTechniques;
        private bool isPrepared;

        internal bool EnableDiagnostics;


        /// <summary>
        /// Gets or sets the value of the DirtyFlags fields.
        /// <para>
        /// This fields stores values that determine whether command buffers used for rendering 
        /// must be recoded on next frame.
        /// </para>
        /// </summary>
        public Telrabex.SharpEngine.Common.SceneViewDirtyFlags DirtyFlags;

        internal Telrabex.SharpEngine.Common.SceneDirtyFlags sceneDirtyFlags;

        private DescriptorPool descriptorPool;
        private Scene.ObjectConstants sceneData;

        private GpuBuffer[] uniformBuffers;
        private bool[] uniformBufferDirty;

        public DescriptorSet[] SceneDescriptorSets;


        private bool isInitialized;

        private GpuImage stagingGpuImage;
        private GpuImage sampleTarget;
        private GpuBuffer spriteBuffer;

        private long frameTimestamp;

        internal bool isBackBufferReady;

        internal bool isOutOfDate;
        internal bool isResizePendingC;
        private bool isDrawPending;


        private bool isUpdatePending;

        private bool isAnimating;
        private bool hasViewMatrix;

        private Matrix4x4 cachedWorldToViewMatrix;
        private List<Action<GpuImage>> imageChangedCallbacks;

        private List<Action<GpuBuffer, int, int>> bufferChangedCallbacks;

        private Vector3[] boundingBoxCorners;
        
        private Stopwatch frameTimer;
        private double lastFrameTime;
        private int frameIndex;
        private int skipReason;

        internal bool isFirstFrame;

        private IAnimation[] animations;

        private List<(Format format, Format depthStencilFormat, bool multiSampleCount, bool isPerSampleShading)> formatChanges;

        private bool isOverlayDisabled;
        private SpriteBatch backgroundSpriteBatch;
        private SpriteBatch overlaySpriteBatch;

        private EventHandler backBuffersCreatedHandler;
        private EventHandler sceneUpdatingHandler;
        private EventHandler sceneRenderedHandler;
        private EventHandler firstFrameRenderedHandler;
        private Telrabex.SharpEngine.Common.ViewSizeChangedEventHandler viewResizedHandler;

        private ICamera camera;
        private bool cameraAutoCreated;

        private int frameCounter;
        private int lastSubmittedFrame;
        private int maxInFlightFrames;

        private bool isPresentPending;
        private bool isBitmapFormatSet;


        // --------------------
        #region Properties and Fields

        /// <summary>
        /// Gets the Vulkan device that is created internally or specified in SceneView constructor.
        /// </summary>
        public Telrabex.SharpEngine.Vulkan.VulkanDevice GpuDevice => vulkanDevice;
        
        /// <summary>
        /// Gets the Vulkan surface that is created internally or specified in SceneView constructor.
        /// </summary>
        public Telrabex.Vulkan.SurfaceKHR Surface
        {
            get { return surface; }
            private set { surface = value; }
        }

        /// <summary>
        /// Vulkan requires an image to be in PresentSrc layout before it is presented, so only a
        /// main render pass that ends in that layout counts as presentable. A missing main render
        /// pass also yields false.
        /// </summary>
        internal bool IsPresentable => MainRenderPass != null && MainRenderPass.FinalImageLayout == Telrabex.Vulkan.ImageLayout.PresentSrc;


        /// <summary>
        /// Gets the SurfaceDetails object that contains the specifications of the surface format and capabilities.
        /// </summary>
        public SurfaceDetails SurfaceDetails => surfaceDetails;

        /// <summary>
        /// Gets the Queue that is used for queuing images to the Surface.
        /// <para>
        /// This can be the same queue as GraphicsQueue or different queue (on some devices GraphicsQueue does not support
        /// queuing image to the Surface).</para>
        /// </summary>
        public Queue PresentQueue
        {
            get { return presentQueue; }
            private set { presentQueue = value; }
        }


        /// <summary>
        /// Gets the GpuSwapChain that is created internally on Initialize.
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuSwapChain SwapChain
        {
            get { return swapChain; }
            private set { swapChain = value; }
        }

        /// <summary>
        /// Gets number of swap chain images.
        /// </summary>
        public int SwapChainImagesCount
        {
            get { return swapChainImagesCount; }
            private set { swapChainImagesCount = value; }
        }

        /// <summary>
        /// Gets the index of the current swap-chain image.
        /// </summary>
        public int CurrentSwapChainImageIndex
        {
            get { return currentSwapChainImageIndex; }
            private set { currentSwapChainImageIndex = value; }
        }

        /// <summary>
        /// Gets the index of the current in flight frame
        /// </summary>
        public int CurrentInFlightFrameIndex
        {
            get { return currentInFlightFrameIndex; }
            private set { currentInFlightFrameIndex = value; }
        }

        /// <summary>
        /// Gets the format used for the SwapChain images.
        /// </summary>
        public Telrabex.Vulkan.Format SwapChainFormat
        {
            get { return swapChainFormat; }
            private set { swapChainFormat = value; }
        }

        /// <summary>
        /// Gets the format that is used for depth-stencil buffer.
        /// </summary>
        public Telrabex.Vulkan.Format DepthStencilFormat
        {
            get { return depthStencilFormat; }
            private set { depthStencilFormat = value; }
        }

        /// <summary>
        /// Gets the depth-stencil GpuImage that is created internally on Initialize. 
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuImage DepthStencilImage
        {
            get { return depthStencilImage; }
            private set { depthStencilImage = value; }
        }

        /// <summary>
        /// Gets the GpuImage that is used internally for MSAA rendering.
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuImage MSAAImage
        {
            get { return msaaImage; }
            private set { msaaImage = value; }
        }

        /// <summary>
        /// Gets the GpuImage that is used internally for SSAA rendering (super-sampling).
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuImage SSAAImage
        {
            get { return ssaaImage; }
            private set { ssaaImage = value; }
        }

        /// <summary>
        /// Gets the RenderingContext that contains used information about scene view rendering properties
        /// (render width, height, format, multisample count, back-buffer image, ...)
        /// </summary>
        public RenderingContext RenderingContext
        {
            get { return renderingContext; }
            private set { renderingContext = value; }
        }

        /// <summary>
        /// Gets the main GpuRenderPass. This pass is used for rendering misained 3D objects.
        /// Background or overlay 2D sprites are rendered in separate RenderPasses.
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuRenderPass MainRenderPass
        {
            get { return mainRenderPass; }
            private set { mainRenderPass = value; }
        }

        /// <summary>
        /// Gets the RenderPass that is used to resolve super-sampling.
        /// </summary>
        public Telrabex.SharpEngine.Core.GpuRenderPass SSAAResolveRenderPass
        {
            get { return ssaaResolveRenderPass; }
            private set { ssaaResolveRenderPass = value; }
        }
        
        /// <summary>
        /// Gets the command buffer pool that is used internally to create graphics command buffers.
        /// </summary>
        public Telrabex.Vulkan.CommandPool GraphicsCommandPool
        {
            get { return graphicsCommandPool; }
            private set { graphicsCommandPool = value; }
        }

        /// <summary>
        /// Gets a boolean that determines whether current's primary command buffer is being build.
        /// This property is used to determine whether new rendering command buffers can be added to primary command buffer.
        /// </summary>
        public bool IsRecordingCurrentPrimaryCommandBuffer
        {
            get { return isRecordingCurrentPrimaryCommandBuffer; }
            private set { isRecordingCurrentPrimaryCommandBuffer = value; }
        }

        /// <summary>
        /// Gets the collection object that contains PostProcess objects that are executed after all other renderings (i.e. rendering 3D objects and Sprites).
        /// </summary>
        public ObservableCollection<PostProcessBase> PostProcesses
        {
            get { return postProcesses; }
            private set { postProcesses = value; }
        }

        /// <summary>
        /// Gets the rendering width determined by DeviceManager.
        /// </summary>
        public int Width
        {
            get { return width; }
            private set { width = value; }
        }

        /// <summary>
        /// Gets the rendering height determined by DeviceManager.
        /// </summary>
        public int Height
        {
            get { return height; }
            private set { height = value; }
        }

        /// <summary>
        /// Gets render width.
        /// <para>
        /// This is standard render width or output width in case of SSAA (SuperSamplingFactor)
        /// </para>
        /// </summary>
        public int RenderWidth
        {
            get { return renderWidth; }
            private set { renderWidth = value; }
        }

        /// <summary>
        /// Gets render height.
        /// <para>
        /// This is standard render height or output height in case of SSAA (SuperSamplingFactor)
        /// </para>
        /// </summary>
        public int RenderHeight
        {
            get { return renderHeight; }
            private set { renderHeight = value; }
        }


        #endregion
        // --------------------

        /// <summary>
        /// Occurs after all initial back buffers are created. 
        /// This event is primarily used to give a change to create custom back buffers that may require the BackBufferImage.
        /// </summary>
        public event EventHandler BackBuffersCreated
        {
            // Handlers are combined into a private delegate field. While no handler is attached
            // the field is null, so code that raises the event has to check for null. The other
            // events below follow the same pattern.
            add { backBuffersCreatedHandler += value; }
            remove { backBuffersCreatedHandler -= value; }
        }

        public event EventHandler SceneUpdating
        {
            add { sceneUpdatingHandler += value; }
            remove { sceneUpdatingHandler -= value; }
        }

        public event EventHandler SceneRendered
        {
            add { sceneRenderedHandler += value; }
            remove { sceneRenderedHandler -= value; }
        }

        public event EventHandler FirstFrameRendered
        {
            add { firstFrameRenderedHandler += value; }
            remove { firstFrameRenderedHandler -= value; }
        }

        /// <summary>
        /// Occurs when the SceneView size changes.
        /// It is recommended to implement this event handler and update the camera settings after the view size changes.
        /// </summary>
        public event Telrabex.SharpEngine.Common.ViewSizeChangedEventHandler ViewResized
        {
            add { viewResizedHandler += value; }
            remove { viewResizedHandler -= value; }
        }

        public bool BackBuffersInitialized
        {
            get { return isInitialized; }
        }

    }
}
