using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Versioning;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine;

/// <summary>
/// SceneView represents a 3D rendering surface that continuously renders the associated Scene.
/// <para>
/// To use the SceneView, it must first be initialized with the <see cref="Initialize(VulkanSurfaceProvider, float, float, int, float, int, int)"/> method
/// or with the <see cref="InitializeWithDefaultSurface(float, float, int, float, int, int)"/> method (for legacy WPF application).
/// </para>
/// <para>
/// The Initialize methods calls <see cref="InitializeDeviceResources"/> to initialize device resources if they were not already initialized (when using the Scene.GpuDevice for initialization).
/// </para>
/// <para>
/// SceneView contains the <see cref="RenderingSteps"/> property with a collection of <see cref="Telrabex.SharpEngine.RenderingSteps.RenderingStep"/> that are executed once per frame to render the associated Scene.
/// The default SceneView rendering steps contain the following steps:
/// <see cref="Telrabex.SharpEngine.RenderingSteps.InitializeRenderingStep"/> (<see cref="DefaultInitializeRenderingStep"/>),
/// <see cref="Telrabex.SharpEngine.RenderingSteps.RenderShadowMapRenderingStep"/> (<see cref="DefaultRenderShadowMapRenderingStep"/>),
/// <see cref="Telrabex.SharpEngine.RenderingSteps.BeginRenderPassRenderingStep"/> (<see cref="DefaultBeginRenderPassRenderingStep"/>),
/// <see cref="Telrabex.SharpEngine.RenderingSteps.RenderObjectsRenderingStep"/> (<see cref="DefaultRenderObjectsRenderingStep"/>),
/// <see cref="Telrabex.SharpEngine.RenderingSteps.ResolveSupersamplingRenderingStep"/> (<see cref="DefaultResolveSupersamplingRenderingStep"/>) and
/// <see cref="Telrabex.SharpEngine.RenderingSteps.CompleteRenderingStep"/> (<see cref="DefaultCompleteRenderingStep"/>).
/// </para>
/// <para>
/// The <see cref="Camera"/> property must also be set to an instance of a camera that is to be used for rendering.
/// The <see cref="Camera"/> can be changed at any moment and the rendering will immediately change to the new camera's position and rotation.
/// </para>
/// <para>
/// SceneView does not provide any direct support for interaction with the 3D scene.
/// </para>
/// </summary>
public partial class SceneView : SceneComponent, IDisposable
{
    private Telrabex.Vulkan.SampleCountFlags multisampleCountFlags = Telrabex.Vulkan.SampleCountFlags.SampleCount1;
    private float dpiScaleX = 1f;
    private float dpiScaleY = 1f;
    private bool isCollectingStatistics = true;
    private float dpiScaleX2 = 1f;
    private float dpiScaleY2 = 1f;
    private bool isClearEnabled = true;
    internal List<SpriteBatch> spriteBatches = new List<SpriteBatch>();
    private bool cameraChangePending = true;
    private readonly List<WeakReference<IAnimation>> animationReferences = new List<WeakReference<IAnimation>>();
    private Color4 backgroundColor = Color4.Transparent;
    private bool vSyncEnabled = true;
    private StandardBitmapFormats bitmapFormat = StandardBitmapFormats.Bgra;
    private bool animationEnabled = true;

    /// <summary>
    /// Gets or sets the associated camera for rendering.<br />
    /// <br />
    /// The Camera specifies the view (Position and LookDirection) and projection (FieldOfView or ViewWidth) settings.
    /// <para>
    /// The Camera can be set to null. This can be useful when there are helper viewport parts that do not require camera.
    /// However, if the Camera is not set (and is null), then frustum culling can not be performed and all RenderObjects in the related Scene are rendered.
    /// </para>
    /// <para>
    /// SharpEngine contains several pre-defined Camera classes (like <see cref="UniversalCamera"/>).
    /// The <see cref="Telrabex.SharpEngine.Cameras.ICamera"/> interface can also be implemented to allow any user-defined Camera classes.
    /// </para>
    /// </summary>
    public ICamera? Camera
    {
        get => camera;
        set
        {
            if (camera == value)
                return;

            if (value is { SceneView: not null } && value.SceneView != this)
                throw new SharpEngineException("This camera is already assigned to another SceneView. A camera can only be assigned to one SceneView (and to multiple Viewport3D objects).");

            if (camera != null)
            {
                if (camera is Telrabex.SharpEngine.Cameras.Camera existingBaseCamera)
                    existingBaseCamera.RemoveCameraLight();

                camera.SceneView = null;

                if (camera is not Telrabex.SharpEngine.Cameras.Camera)
                    camera.CameraChanged -= HandleCameraChanged;
            }

            camera = value;

            if (camera != null)
            {
                camera.SceneView = this;

                if (Height > 0)
                    camera.AspectRatio = (float)Width / (float)Height;
                else
                    camera.AspectRatio = 1.0f;

                UpdateViewRotation();

                if (camera is not Telrabex.SharpEngine.Cameras.Camera)
                    camera.CameraChanged += HandleCameraChanged;
            }

            cameraAutoCreated = true;

            NotifyChange(SceneViewDirtyFlags.CameraChanged);
        }
    }

    /// <summary>
    /// Gets the current frame number.
    /// </summary>
    public int FrameNumber
    {
        get => frameCounter;
        private set => frameCounter = value;
    }

    /// <summary>
    /// Gets the last submitted frame number.
    /// </summary>
    public int LastSubmittedFrameNumber
    {
        get => lastSubmittedFrame;
        internal set => lastSubmittedFrame = value;
    }

    /// <summary>
    /// Gets the maximum number of frames that can be concurrently submitted on the graphics adapter.
    /// </summary>
    public int MaxConcurrentlySubmittedFrames
    {
        get => maxInFlightFrames;
        private set => maxInFlightFrames = value;
    }

    /// <summary>
    /// Gets or sets the background color.
    /// </summary>
    public Color4 BackgroundColor
    {
        get => backgroundColor;
        set
        {
            if (backgroundColor == value)
                return;

            backgroundColor = value;
            NotifyChange(SceneViewDirtyFlags.BackgroundColorChanged);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether Vsync is enabled.<br />
    /// See <see href="https://docs.microsoft.com/en-us/windows/win32/direct3ddxgi/d3d10-graphics-programming-guide-dxgi#Vsync">Microsoft documentation about Vertical Sync</see> for more info on Vsync.
    /// </summary>
    public bool WaitForVSync
    {
        get => vSyncEnabled;
        set
        {
            if (vSyncEnabled == value)
                return;

            vSyncEnabled = value;

            isOutOfDate = true;
        }
    }

    /// <summary>
    /// Gets or sets the color and depth-stencil buffer format that will be used to render scene.
    /// </summary>
    public StandardBitmapFormats Format
    {
        get => bitmapFormat;
        set
        {
            if (bitmapFormat == value)
                return;

            bitmapFormat = value;
            isBitmapFormatSet = true;

            isOutOfDate = true;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether animation should be enabled.
    /// </summary>
    public bool IsAnimationEnabled 
    {
        get => animationEnabled;
        set => animationEnabled = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SceneView"/> class.
    /// </summary>
    /// <param name="scene">Scene object that will be rendered with this SceneView.</param>
    /// <param name="name">Optional name for the SceneView.</param>
    /// <exception cref="System.ArgumentNullException">Thrown when scene is null.</exception>
    public SceneView(Scene scene, string? name = null)
        : this(scene, false, name)
    {
    }

    internal SceneView(Scene scene, bool isProxySceneView, string? name = null)
        : base(scene, name)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        this.scene = scene;
        isOverlayDisabled = isProxySceneView;

        frameTimer = new Stopwatch();

        SetDirtyFlagDefaults();

        scene.RegisterSceneView(this);

        RenderingSteps = new Telrabex.SharpEngine.RenderingSteps.RenderingStepsList(this, scene);

        CreateDefaultRenderingSteps();

        PostProcesses = new ObservableCollection<Telrabex.SharpEngine.PostProcessing.PostProcessBase>();
        PostProcesses.CollectionChanged += OnPostProcessesChanged;

        if (scene.GpuDevice != null)
        {
            InitializeDeviceResources();
        }

        VulkanInstance.InitializeNative();

        if (!isProxySceneView && Toast.PendingTask != null && Toast.HostView == null)
        {
            IsLicenseLogoShown = true;
            Toast.HostView = this;
        }
    }

    
    // SceneView is inherited from SceneComponent so we must override OnInitializeDeviceResources to support device initialization
    protected override void OnInitializeDeviceResources(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice)
    {
#pragma warning disable CA1062, CS8777, CS8602    // is already checked
        vulkanDevice = gpuDevice;
        device = gpuDevice.Device;
#pragma warning restore CA1062

        base.OnInitializeDeviceResources(gpuDevice);
    }

    [MemberNotNull(nameof(GpuDevice))]
    [MemberNotNull(nameof(vulkanDevice))]
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    private void EnsureDeviceReady()
    {
#pragma warning disable CS8774
        if (GpuDevice == null)
            throw new InvalidOperationException("SceneView does not have a reference to a VulkanDevice. Set SceneView.GpuDevice to initialize the SceneView.");
#pragma warning restore CS8774
    }

    private void CreateDefaultRenderingSteps()
    {
        DefaultInitializeRenderingStep = new Telrabex.SharpEngine.RenderingSteps.InitializeRenderingStep(this);
        DefaultRenderShadowMapRenderingStep = new Telrabex.SharpEngine.RenderingSteps.RenderShadowMapRenderingStep(this);
        DefaultBeginRenderPassRenderingStep = new Telrabex.SharpEngine.RenderingSteps.BeginRenderPassRenderingStep(this);
        DefaultRenderObjectsRenderingStep = new Telrabex.SharpEngine.RenderingSteps.RenderObjectsRenderingStep(this);
        DefaultResolveSupersamplingRenderingStep = new Telrabex.SharpEngine.RenderingSteps.ResolveSupersamplingRenderingStep(this);
        DefaultCompleteRenderingStep = new Telrabex.SharpEngine.RenderingSteps.CompleteRenderingStep(this);

        DefaultRenderShadowMapRenderingStep.IsEnabled = false;

        if (SupersamplingCount <= 1.0f)
            DefaultResolveSupersamplingRenderingStep.IsEnabled = false;


        RenderingSteps.Add(DefaultInitializeRenderingStep);
        RenderingSteps.Add(DefaultRenderShadowMapRenderingStep);
        RenderingSteps.Add(DefaultBeginRenderPassRenderingStep);
        RenderingSteps.Add(DefaultRenderObjectsRenderingStep);
        RenderingSteps.Add(DefaultResolveSupersamplingRenderingStep);
        RenderingSteps.Add(DefaultCompleteRenderingStep);
    }

    /// <summary>
    /// Initializes the SceneView with a default surface of the VulkanDevice (Scene.GpuDevice.DefaultSurface).
    /// 
    /// <para>
    /// The associated <see cref="Scene"/> must already be initialized with device resources.
    /// If not, then it is also initialized by this method.
    /// </para>
    /// </summary>
    /// <param name="dpiScaleX">DPI scale X used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="dpiScaleY">DPI scale Y used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="multisampleCount">MultisampleCount used to render the scene.</param>
    /// <param name="supersamplingCount">SupersamplingCount used to render the scene.</param>
    /// <param name="fallbackWidth">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <param name="fallbackHeight">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <exception cref="ArgumentNullException">Thrown when window is null.</exception>
    /// <exception cref="SharpEngineException">Thrown when window does not return a valid surface for Vulkan rendering.</exception>
    public void InitializeWithDefaultSurface(float dpiScaleX = 1.0f, float dpiScaleY = 1.0f,
        int multisampleCount = 1, float supersamplingCount = 1.0f,
        int fallbackWidth = 0, int fallbackHeight = 0)
    {
        EnsureDeviceReady();

        Telrabex.Vulkan.SurfaceKHR surface = vulkanDevice.DefaultSurface;

        if (surface.IsNull())
            throw new SharpEngineException("SceneView.InitializeWithDefaultSurface was called without the Surface set for the SceneView.");

        Initialize(surface, dpiScaleX, dpiScaleY, multisampleCount, supersamplingCount, fallbackWidth, fallbackHeight);
    }

    /// <summary>
    /// Initializes the SceneView with the specified VulkanSurfaceProvider.
    /// 
    /// <para>
    /// The associated <see cref="Scene"/> must already be initialized with device resources.
    /// If not, then it is also initialized by this method.
    /// </para>
    /// </summary>
    /// <param name="vulkanSurfaceProvider">T</param>
    /// <param name="dpiScaleX">DPI scale X used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="dpiScaleY">DPI scale Y used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="multisampleCount">MultisampleCount used to render the scene.</param>
    /// <param name="supersamplingCount">SupersamplingCount used to render the scene.</param>
    /// <param name="fallbackWidth">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <param name="fallbackHeight">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <exception cref="ArgumentNullException">Thrown when window is null.</exception>
    /// <exception cref="SharpEngineException">Thrown when window does not return a valid surface for Vulkan rendering.</exception>
    public void Initialize(VulkanSurfaceProvider vulkanSurfaceProvider, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f,
        int multisampleCount = 1, float supersamplingCount = 1.0f,
        int fallbackWidth = 0, int fallbackHeight = 0)
    {
        EnsureDeviceReady();

        Telrabex.Vulkan.SurfaceKHR surface = vulkanSurfaceProvider.GetVulkanSurface(vulkanDevice.VulkanInstance.Instance);
        surfaceProvider = vulkanSurfaceProvider;

        if (surface.IsNull())
            throw new SharpEngineException("SceneView.Initialize was called without the Surface set for the SceneView.");

        Initialize(surface, dpiScaleX, dpiScaleY, multisampleCount, supersamplingCount, fallbackWidth, fallbackHeight);
    }

    /// <summary>
    /// Initializes the SceneView with the specified VulkanDevice and VulkanSurfaceProvider.
    /// 
    /// <para>
    /// The specified device and surface provider replaces any previously set values.
    /// The device and VulkanSurfaceProvider are used during the rendering (not only for initialization).
    /// </para>
    /// 
    /// <para>
    /// This method is convenient for initialization when using <see cref="Telrabex.SharpEngine.Vulkan.VulkanWindow"/>.
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice</param>
    /// <param name="vulkanSurfaceProvider">The VulkanSurfaceProvider</param>
    /// <param name="dpiScaleX">DPI scale X used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="dpiScaleY">DPI scale Y used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="multisampleCount">MultisampleCount used to render the scene.</param>
    /// <param name="supersamplingCount">SupersamplingCount used to render the scene.</param>
    /// <param name="fallbackWidth">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <param name="fallbackHeight">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <exception cref="ArgumentNullException">Thrown when gpuDevice or vulkanSurfaceProvider is null.</exception>
    /// <exception cref="SharpEngineException">Thrown when window does not return a valid surface for Vulkan rendering.</exception>
    public void Initialize(VulkanDevice gpuDevice, VulkanSurfaceProvider vulkanSurfaceProvider, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f,
        int multisampleCount = 1, float supersamplingCount = 1.0f,
        int fallbackWidth = 0, int fallbackHeight = 0)
    {
        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(gpuDevice));

        if (vulkanDevice != null && !ReferenceEquals(vulkanDevice, gpuDevice))
            throw new ArgumentException("The new device differs from the previously set VulkanDevice. A SceneView can be used for only one VulkanDevice.");

        vulkanDevice = gpuDevice;
        surfaceProvider = vulkanSurfaceProvider;

        Initialize(vulkanSurfaceProvider, dpiScaleX, dpiScaleY, multisampleCount, supersamplingCount,
            fallbackWidth, fallbackHeight);
    }

    /// <summary>
    /// Initializes the SceneView with the specified VulkanDevice and surface.
    /// 
    /// <para>
    /// The specified device replaces any previously set value.
    /// The device is used during the rendering (not only for initialization).
    /// </para>
    /// 
    /// <para>
    /// This method is convenient for initialization when using <see cref="System.Windows.Controls.Image"/> with WritableBitmap.
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice</param>
    /// <param name="surface">Surface</param>
    /// <param name="dpiScaleX">DPI scale X used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="dpiScaleY">DPI scale Y used for the SceneView. If not set, then 1 is used (for no scaling for high DPI devices)</param>
    /// <param name="multisampleCount">MultisampleCount used to render the scene.</param>
    /// <param name="supersamplingCount">SupersamplingCount used to render the scene.</param>
    /// <param name="fallbackWidth">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <param name="fallbackHeight">The height of the render target (used when the surface itself has 0 height - this is common when using WPF as UI framework).</param>
    /// <exception cref="ArgumentNullException">Thrown when gpuDevice is null.</exception>
    /// <exception cref="SharpEngineException">Thrown when window does not return a valid surface for Vulkan rendering.</exception>
    public void Initialize(VulkanDevice gpuDevice, Telrabex.Vulkan.SurfaceKHR surface, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f,
        int multisampleCount = 1, float supersamplingCount = 1.0f,
        int fallbackWidth = 0, int fallbackHeight = 0)
    {
        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(gpuDevice));

        if (vulkanDevice != null && !ReferenceEquals(vulkanDevice, gpuDevice))
            throw new ArgumentException("The new device differs from the previously set VulkanDevice. A SceneView can be used for only one VulkanDevice.");

        vulkanDevice = gpuDevice;

        Initialize(surface, dpiScaleX, dpiScaleY, multisampleCount, supersamplingCount,
            fallbackWidth, fallbackHeight);
    }
}
