using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using DeviceCreateFailedEventArgs = Telrabex.SharpEngine.Common.DeviceCreateFailedEventArgs;
using DeviceCreateFailedEventHandler = Telrabex.SharpEngine.Common.DeviceCreateFailedEventHandler;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.AvaloniaUI;

/// <summary>
/// SharpEngineSceneView is an Avalonia control that renders the SharpEngine Scene.
/// </summary>
public class SharpEngineSceneView : Control, IDisposable, IAsyncDisposable, ISharpEngineSceneView, IComponentBase
{
    /// <summary>
    /// Initial presentation type used by the convenience constructors and the field initializer;
    /// SharedTexture is tried first and replaced by FallbackPresentationType when interop cannot be
    /// set up.
    /// </summary>
    const PresentationTypes DefaultPresentationType = PresentationTypes.SharedTexture;

    /// <summary>
    /// Every shared texture failure path (interop setup, image creation, Vulkan submission errors,
    /// unsupported type) switches _presentationType to this value and raises
    /// PresentationTypeChanged with a reason.
    /// </summary>
    const PresentationTypes FallbackPresentationType = PresentationTypes.WriteableBitmap;

    /// <summary>
    /// Format given to the SceneView in the constructor; Rgba selects R8G8B8A8UNorm when images are
    /// imported into Avalonia and Rgba8888 for the WriteableBitmap, and any other format selects
    /// the BGRA variants.
    /// </summary>
    const StandardBitmapFormats SharedTextureBitmapFormatDefault = StandardBitmapFormats.Rgba;


    /// <summary>
    /// Defaults to Transparent. The None branch of Render reads this value directly for its brush,
    /// while the SceneView receives the color through the CLR setter below.
    /// </summary>
    public static readonly StyledProperty<Avalonia.Media.Color> BackgroundColorProperty = AvaloniaProperty.Register<SharpEngineSceneView, Avalonia.Media.Color>(nameof(BackgroundColor), Avalonia.Media.Colors.Transparent);

    /// <summary>
    /// Full type name used as the log source in every Log call of this class.
    /// </summary>
    private static readonly string ClassName = typeof(SharpEngineSceneView).FullName!;

    /// <summary>
    /// List of Vulkan device extension names that are required to use SharedTexture presentation type on the current operating system.
    /// </summary>
    public static readonly List<string> RequiredDeviceExtensionNamesForSharedTexture = new List<string>();

    private bool _isVulkanBackend;
    /// <summary>
    /// Backing field; when true, InitializeAvaloniaGpuInterop leaves the Windows semaphore handle
    /// type as None, and CopySharedSwapChainImageToAvalonia goes through SwitchSharedHandle, which
    /// blocks until Avalonia has released the slot.
    /// </summary>
    private bool _waitForSharpEngineToFinishRendering;
    /// <summary>
    /// Countdown for extra render requests: while it is above zero, each SharedTexture Render
    /// queues RequestSceneRendering at idle priority and decrements it. It is set to
    /// SwapChainImagesCount after interop arrives and after resizes on the Vulkan backend, so with
    /// 2 swap chain images two requests follow.
    /// </summary>
    private int _frameCounterDelayForFirstFrameUpdate;

    /// <summary>
    /// Control size in device independent units, stored only from finite sizes in
    /// OnShowControlSizeChanged; multiplying by the DPI scale and rounding up gives the render size
    /// in pixels.
    /// </summary>
    private double _controlWidth;
    private double _controlHeight;

    /// <summary>
    /// Created on first use and reused, with its Color refreshed on each Render.
    /// </summary>
    private SolidColorBrush? _backgroundBrush;
    /// <summary>
    /// Lazily cached result of Design.IsDesignMode; null until IsDesignTime first runs.
    /// </summary>
    private bool? _isDesignTime;

    /// <summary>
    /// True between attach and detach; GetCompositionGpuInterop reads it to start loading when the
    /// interop arrives after the control was attached.
    /// </summary>
    private bool _wasLoaded;
    /// <summary>
    /// Set on detach in SharedTexture mode when back buffers are to be released; the next
    /// RenderOnTimerTick does the release, Render draws nothing until then, and a new attach clears
    /// it.
    /// </summary>
    private bool _disposeAvaloniaResourcesOnNextRender;
    private bool _isAutomaticallyUpdating = true;
    /// <summary>
    /// SceneView.FrameNumber of the last frame sent to Avalonia; CopySwapChainImageToAvalonia
    /// compares against it so one frame is not shared twice.
    /// </summary>
    private int _lastCopiedFrameNumber;
    /// <summary>
    /// Scratch buffer passed by reference to MemoryUtils.Copy, which may allocate it; cleared on
    /// dispose.
    /// </summary>
    private byte[]? _memoryCopyBuffer;

    /// <summary>
    /// Used only when no compositor is available; created once and then started and stopped.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Error text built by ShowDeviceCreationErrorInfo and drawn by Render while the presentation
    /// type is None.
    /// </summary>
    private FormattedText? _createFailedMessage;

    /// <summary>
    /// True while CleanupAvaloniaResources runs. It blocks a second cleanup from starting, makes
    /// Render skip drawing, and defers attach handling through _processLoadedAfterCleanup.
    /// </summary>
    private bool _isEngineCleanupInProgress;
    /// <summary>
    /// Set when the control is attached during a cleanup; the end of CleanupAvaloniaResources then
    /// runs the attach steps. Detach and dispose clear it.
    /// </summary>
    private bool _processLoadedAfterCleanup;
    /// <summary>
    /// Pending resize: while true, new pixel sizes only overwrite the two fields below, and the
    /// SceneView is resized once when the running cleanup completes.
    /// </summary>
    private bool _isSceneViewWaitingForResize;
    private int _resizeSceneViewControlWidth;
    private int _resizeSceneViewControlHeight;

    /// <summary>
    /// Keeps at most one RequestCompositionUpdate outstanding; OnCompositionUpdate clears it before
    /// rendering so the next request can be made.
    /// </summary>
    private bool _isUpdateScheduled;
    /// <summary>
    /// Cached delegate for RequestCompositionUpdate; it stays null until StartAutomaticUpdate finds
    /// a compositor, and ScheduleCompositionUpdate does nothing while it is null.
    /// </summary>
    private Action? _onCompositionUpdate;
    /// <summary>
    /// One stopwatch shared by every copy path to add the copy time to
    /// SceneView.Statistics.FrameCopyTimeMs.
    /// </summary>
    private readonly Stopwatch _watch = new Stopwatch();

    /// <summary>
    /// Set by the copy paths when an image cannot be created or shared; Render checks it after
    /// UpdateAvaloniaVulkanTexture and switches to WriteableBitmap presentation.
    /// </summary>
    private bool _sharedTextureWasNotCopied;
    /// <summary>
    /// Interop object from Avalonia's compositor; null before it is obtained or after a cleanup
    /// with resetInterop.
    /// </summary>
    private ICompositionGpuInterop? _gpuInterop;
    /// <summary>
    /// True once InitializeAvaloniaGpuInterop has finished every check and created the needed
    /// objects; Render shows shared textures only while it is true.
    /// </summary>
    private bool _isAvaloniaGpuInteropInitialized;
    /// <summary>
    /// Guards against re-entering InitializeAvaloniaGpuInterop while it is awaiting.
    /// </summary>
    private bool _isInitializingAvaloniaGpuInterop;
    /// <summary>
    /// True while TryGetCompositionGpuInterop is being awaited; OnAvaloniaControlLoaded and
    /// InitializeAvaloniaGpuInterop return early while it is set.
    /// </summary>
    private bool _isGettingCompositionGpuInterop;
    /// <summary>
    /// Set in the finally block of each InitializeAvaloniaGpuInterop run; before that,
    /// IsPresentationTypeSupportedInternal reports SharedTexture as supported without looking at
    /// the result.
    /// </summary>
    private bool _wasAvaloniaGpuInteropInitializationAttempted;
    /// <summary>
    /// Adapter LUID reported by Avalonia, read as 8 bytes into a ulong; 0 when not reported. Used
    /// for device selection and matching.
    /// </summary>
    private ulong _gpuInteropAdapterLuid;
    /// <summary>
    /// Adapter UUID bytes reported by Avalonia, null when not reported; compared byte by byte with
    /// the Vulkan device UUID.
    /// </summary>
    private byte[]? _gpuInteropAdapterUuid;

    /// <summary>
    /// Surface visual attached as the control's child visual; the shared images are shown through
    /// it instead of through DrawingContext.
    /// </summary>
    private CompositionSurfaceVisual? _avaloniaCompositionSurface;
    private Compositor? _compositor;
    /// <summary>
    /// Drawing surface that receives imported images through UpdateAsync and
    /// UpdateWithSemaphoresAsync.
    /// </summary>
    private CompositionDrawingSurface? _compositionDrawingSurface;
    /// <summary>
    /// Handle type of the image most recently shared by either Vulkan sharing path.
    /// </summary>
    private ExternalMemoryHandleTypeFlags _usedExternalMemoryHandleType;

    /// <summary>
    /// Direct3D 11 objects, created only on Windows when Avalonia uses a D3D11 backend; the image
    /// pool routes frames through CopySwapChainImageToD3D.
    /// </summary>
    private D3D11Device _d3D11Device;
    private DirectXContext _directXContext;
    private DirectXTextureSet _directXTextureSet;
    private D3D11ImagePool? _d3D11ImagePool;

    /// <summary>
    /// Created lazily by the copy and transition paths and destroyed only by a cleanup with
    /// destroyCommandPool, which happens on dispose.
    /// </summary>
    private CommandPool _commandPool;
    /// <summary>
    /// Intermediate exportable image used when the SceneView swap chain is not shareable; its size
    /// is tracked so that a resize recreates it.
    /// </summary>
    private Telrabex.Vulkan.Image _sharedVulkanImage;
    private VulkanMemoryInfo? _sharedVulkanTextureInfo;
    private int _sharedTextureWidth;
    private int _sharedTextureHeight;
    /// <summary>
    /// True right after the intermediate image is created, so the first copy starts from the
    /// Undefined layout rather than TransferSrcOptimal.
    /// </summary>
    private bool _isFirstFrameToShare;

    /// <summary>
    /// Per-image state shared with Avalonia: one slot on the intermediate copy path, one slot per
    /// swap chain image on the shared swap chain path.
    /// </summary>
    private ImageSlot[]? _sharedSwapChain;
    /// <summary>
    /// Round-robin slot index for the shared swap chain path, advanced after each submission.
    /// </summary>
    private int _sharedSwapChainIndex;

    // Imported Avalonia semaphores with the Vulkan semaphores and shared handles that were used to import them
    private List<(Semaphore Semaphore, SharedHandle SharedHandle, ICompositionImportedGpuSemaphore ImportedSemaphore)>? _importedSemaphores;

    /// <summary>
    /// Task from the last surface update on the intermediate copy path; it is waited on before the
    /// shared image is overwritten and during cleanup.
    /// </summary>
    private Task? _beforeUpdateTask;
    /// <summary>
    /// When true, the external handle types stay None, so the SceneView is created without
    /// shareable images and frames reach Avalonia through the D3D11 pool or the intermediate copy
    /// path.
    /// </summary>
    private bool _alwaysUseCustomSharedImage;

    /// <summary>
    /// NaN until the first measurement; GetDpiScale replaces zero or NaN with 1.
    /// </summary>
    private float _dpiScaleX = float.NaN;
    private float _dpiScaleY = float.NaN;

    /// <summary>
    /// Rendering time of the last RenderFrame call; a callback with the same value is skipped.
    /// </summary>
    private TimeSpan _lastRenderingTime;
    private readonly long _id;

    /// <summary>
    /// True only when this control created the VulkanDevice; dispose uses it to decide whether to
    /// dispose the device.
    /// </summary>
    private bool _isGpuDeviceCreated;
    /// <summary>
    /// Once device creation fails, CreateGpuDeviceInternal returns false on later calls without
    /// trying again.
    /// </summary>
    private bool _hasInitializeVulkanFailed;
    /// <summary>
    /// Tracks the GpuDevice.Disposing subscription so it is added once and removed in the handler.
    /// </summary>
    private bool _disposingSubscribed;

    private Scene _scene;
    /// <summary>
    /// True when the constructor created the Scene; only such a Scene is disposed by this control.
    /// </summary>
    private bool _isSceneCreatedHere;

    /// <summary>
    /// Handle types passed to SceneView.Initialize; a non-None memory type makes
    /// InitializeSceneView ask for 2 swap chain images instead of 1.
    /// </summary>
    private ExternalMemoryHandleTypeFlags _externalMemoryHandleType;
    private ExternalSemaphoreHandleTypeFlags _externalSemaphoreHandleType;

    private SceneView _sceneView;

    /// <summary>
    /// DateTime.MinValue means automatic updates are stopped; otherwise it is the base for the
    /// elapsed rendering time.
    /// </summary>
    private DateTime _startTime;

    private PresentationTypes _presentationType = DefaultPresentationType;
    private bool _stopRenderingWhenHidden = true;
    private bool _disposeBackBuffersWhenHidden = true;
    private bool _enableBackgroundUpload = true;

    /// <summary>
    /// Stored values used until the SceneView is initialized; the Set flags record explicit user
    /// choices so that InitializeSceneView does not replace them with the per-device defaults.
    /// </summary>
    private int _multisampleCount = 1;
    private bool _isMultisampleCountSet;
    private float _supersamplingCount = 1f;
    private bool _isSupersamplingCountSet;
    private bool _waitForVSync = true;


    /// <summary>
    /// Gets or sets the control background color
    /// </summary>
    public Avalonia.Media.Color BackgroundColor
    {
        get => GetValue(BackgroundColorProperty);
        set
        {
            // Setting through this property also forwards the color to the SceneView below;
            // setting the styled property directly does only the SetValue part.
            SetValue(BackgroundColorProperty, value);

            // The BackgroundChanged flag marks the SceneView dirty so that the next Render call
            // repaints with the new color.
            _sceneView.BackgroundColor = value.ToColor4();
            _sceneView.NotifyChange(SceneViewDirtyFlags.BackgroundChanged);
        }
    }

    /// <summary>
    /// Target of WriteableBitmap presentation; UpdateWriteableBitmap replaces it when the frame
    /// size changes and Render draws it scaled to Bounds.
    /// </summary>
    protected WriteableBitmap? WriteableBitmap { get; private set; }

    /// <summary>
    /// Gets the number of frames that were rendered by Avalonia.
    /// </summary>
    public int AvaloniaFrameNumber { get; private set; }

    /// <summary>
    /// Gets the flag that defines if Avalonia uses Vulkan rendering backend (true) or Direct3D 11 (false)
    /// </summary>
    public bool IsVulkanBackend
    {
        get => _isVulkanBackend;
        private set => _isVulkanBackend = value;
    }

    /// <summary>
    /// Gets or sets a value that indicates whether shared texture rendering should wait for SharpEngine to render the texture before the rendered image is shown in the Avalonia scene.
    /// If WaitForSharpEngineToFinishRendering is false, then Vulkan backend uses semaphores so that the SharpEngine can start rendering the next frame while Avalonia is using the previously rendered image.
    /// Default value is false
    /// </summary>
    public bool WaitForSharpEngineToFinishRendering
    {
        get => _waitForSharpEngineToFinishRendering;
        set => _waitForSharpEngineToFinishRendering = value;
    }

    /// <summary>
    /// Gets or sets a value indicates whether the SharpEngineSceneView is automatically updated every time when Avalonia updates the composition tree (default is true).
    /// If this property is set to false, then user needs to manually call Update method when updated is needed.
    /// </summary>
    public bool IsAutomaticallyUpdating
    {
        get => _isAutomaticallyUpdating;
        set => _isAutomaticallyUpdating = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether to always use custom shared image instead of D3D shared image.
    /// The default is false.
    /// </summary>
    public bool AlwaysUseCustomSharedImage
    {
        get => _alwaysUseCustomSharedImage;
        set => _alwaysUseCustomSharedImage = value;
    }

    public float DpiScaleX => _dpiScaleX;

    public float DpiScaleY => _dpiScaleY;

    public long Id => _id;

    public bool IsDisposed { get; private set; }

    public bool IsDisposing { get; private set; }

    public VulkanDevice? GpuDevice { get; private set; }

    public Scene Scene => _scene;

    public SceneView SceneView => _sceneView;

    public PresentationTypes PresentationType
    {
        get => _presentationType;
        set
        {
            // Assigning the current value returns without raising PresentationTypeChanged.
            if (value == _presentationType)
                return;

            // Once back buffers exist, the only change allowed is to None; any other value throws.
            // Error paths rely on this when they assign None.
            if (_sceneView != null && _sceneView.BackBuffersInitialized && value != PresentationTypes.None)
                throw new InvalidOperationException("It is not allowed to change PresentationType after the SceneView in SharpEngineSceneView was already initialized.");

            // OverlayTexture is rejected here without an exception: the field and the event stay
            // unchanged.
            if (IsPresentationTypeAllowed(value))
            {
                _presentationType = value;
                OnPresentationTypeChanged("PresentationType changed by user");
            }
        }
    }

    public bool StopRenderingWhenHidden
    {
        get => _stopRenderingWhenHidden;
        set
        {
            // Equal values return early, so the code below runs only on a real change.
            if (_stopRenderingWhenHidden == value)
                return;

            _stopRenderingWhenHidden = value;

            // Turning the option on while visible restarts automatic updates and renders one
            // frame; turning it off changes only the flag.
            if (value && IsVisible && _sceneView.BackBuffersInitialized)
            {
                StartAutomaticUpdate();
                RenderScene(false, false);
            }
        }
    }

    public bool DisposeBackBuffersWhenHidden
    {
        get => _disposeBackBuffersWhenHidden;
        set
        {
            if (_disposeBackBuffersWhenHidden == value)
                return;

            _disposeBackBuffersWhenHidden = value;

            // Turning the option on while hidden releases the back buffers at once instead of
            // waiting for the next hide.
            if (value && !IsVisible && _sceneView.BackBuffersInitialized)
                _sceneView.DisposeBackBuffers();
        }
    }

    public bool EnableBackgroundUpload
    {
        get => _enableBackgroundUpload;
        set
        {
            if (_enableBackgroundUpload == value)
                return;

            _enableBackgroundUpload = value;

            // Applies to an existing device immediately; for a device created later,
            // CreateGpuDevice disables background upload when this flag is false.
            if (GpuDevice != null)
            {
                if (value)
                    GpuDevice.EnableBackgroundUpload();
                else
                    GpuDevice.DisableBackgroundUpload();
            }
        }
    }

    public EngineCreateOptions CreateOptions { get; private set; }

    [Obsolete("PreferredMultiSampleCount is obsolete. Please use MultisampleCount instead.")]
    public int PreferredMultiSampleCount
    {
        get => MultisampleCount;
        set => MultisampleCount = value;
    }

    public int MultisampleCount
    {
        get
        {
            // Before SceneView initialization the stored value is returned; afterwards the
            // SceneView's value is returned, which may differ from what was requested.
            if (!SceneView.IsInitialized)
                return _multisampleCount;

            return SceneView.MultisampleCount;
        }
        set
        {
            // Marked as explicit even when the value does not change, so InitializeSceneView uses
            // it instead of GetDefaultMultiSampleCount.
            _isMultisampleCountSet = true;

            if (MultisampleCount == value)
                return;

            _multisampleCount = value;

            // An initialized SceneView is resized at once with the new count; otherwise the stored
            // value is used by InitializeSceneView.
            if (SceneView.IsInitialized)
                SceneView.Resize(-1, -1, value);
        }
    }

    public float SupersamplingCount
    {
        get
        {
            if (!SceneView.IsInitialized)
                return _supersamplingCount;

            return SceneView.SupersamplingCount;
        }
        set
        {
            // Marked as explicit even when unchanged, so InitializeSceneView uses it instead of
            // GetDefaultSuperSamplingCount.
            _isSupersamplingCountSet = true;

            if (SupersamplingCount == value)
                return;

            _supersamplingCount = value;

            // Applied to an initialized SceneView at once through Resize; otherwise kept for
            // InitializeSceneView.
            if (SceneView.IsInitialized)
                SceneView.Resize(-1, -1, -1, value);
        }
    }

    public bool WaitForVSync
    {
        get => _waitForVSync;
        // Copied to SceneView.WaitForVSync in InitializeSceneView; setting it later does not touch
        // an existing SceneView here.
        set => _waitForVSync = value;
    }

    public event GpuDeviceCreatedEventHandler? GpuDeviceCreated;

    public event DeviceCreateFailedEventHandler? GpuDeviceCreationFailed;

    public event EventHandler? SceneViewInitialized;

    public event EventHandler? SceneUpdating;

    public event EventHandler? SceneRendered;

    public event ViewSizeChangedEventHandler? ViewSizeChanged;

    /// <summary>
    /// The string argument is the reason for the change, often taken from Log.LastErrorMessage, and
    /// may be null.
    /// </summary>
    public event EventHandler<string?>? PresentationTypeChanged;

    /// <summary>
    /// Raised at the start of DisposeCore with the disposing flag, before any resource is released.
    /// </summary>
    public event EventHandler<bool>? Disposing;

    /// <summary>
    /// Raised at the end of DisposeCore after the awaited cleanup, so it marks the point at which
    /// the device may be disposed by its owner.
    /// </summary>
    public event EventHandler<bool>? Disposed;


    static SharpEngineSceneView()
    {
        // Runs once per process before any instance exists, so every constructor sees the filled
        // OS-specific extension list.
        EnsureRequiredDeviceExtensionNamesForSharedTexture();
    }

    public SharpEngineSceneView()
        : this(null, DefaultPresentationType, null)
    {
    }

    public SharpEngineSceneView(string? name)
        : this(null, DefaultPresentationType, name)
    {
    }

    public SharpEngineSceneView(PresentationTypes presentationType, string? name = null)
        : this(null, presentationType, name)
    {
    }

    public SharpEngineSceneView(Scene? scene, PresentationTypes presentationType, string? name = null)
    {
        // A process-wide id from ResourceTracker, used as the Id in every log entry of this
        // instance.
        _id = ResourceTracker.GetNextId(this);

        Name = name;
        _presentationType = presentationType;

        if (scene == null)
            Log.Info?.Write(ClassName, Id, "Creating SharpEngineSceneView");
        else
            Log.Info?.Write(ClassName, Id, $"Creating SharpEngineSceneView with Scene '{scene.Name ?? ""}' (sceneId: {scene.Id})");

        CreateOptions = new EngineCreateOptions();
        // The shared texture extensions go into the desired list rather than a required list, so
        // device creation can still succeed without them and IsPresentationTypeSupported decides
        // later.
        AddSharedTextureExtensionNames(CreateOptions);
        // Surface support is requested in the default options.
        CreateOptions.EnableSurfaceSupport = true;

        // The fallback name is used only for the Scene and SceneView names; the control's Name
        // keeps the null or empty value assigned above.
        if (string.IsNullOrEmpty(name))
            name = "SharpEngineSceneView";

        // A Scene passed in is not owned and is not disposed with this control; a Scene created
        // here is disposed in DisposeCore.
        if (scene != null)
        {
            _scene = scene;
        }
        else
        {
            _scene = new Scene(name + "_Scene");
            _isSceneCreatedHere = true;
        }

        // The SceneView is created at once, so members that read _sceneView can be used before any
        // device exists.
        _sceneView = new SceneView(_scene, name + "_SceneView")
        {
            Format = SharedTextureBitmapFormatDefault
        };

        // InitializeControl is async void, so the constructor returns before the compositor
        // interop lookup completes.
        InitializeControl();
    }

    ~SharpEngineSceneView()
    {
        // With disposing false, DisposeCore only sets the flags and raises the events; no GPU or
        // Avalonia resource is touched on the finalizer thread.
        Dispose(false);
    }


    /// <summary>
    /// Fills the static list with the Win32 or POSIX file descriptor memory and semaphore
    /// extensions; Contains checks keep entries unique, and other systems leave the list empty, so
    /// no extension check applies there.
    /// </summary>
    private static void EnsureRequiredDeviceExtensionNamesForSharedTexture()
    {
        if (OperatingSystem.IsWindows())
        {
            if (!RequiredDeviceExtensionNamesForSharedTexture.Contains(SupportedDeviceExtensionNames.KhrExternalMemoryWin32))
                RequiredDeviceExtensionNamesForSharedTexture.Add(SupportedDeviceExtensionNames.KhrExternalMemoryWin32);

            if (!RequiredDeviceExtensionNamesForSharedTexture.Contains(SupportedDeviceExtensionNames.KhrExternalSemaphoreWin32))
                RequiredDeviceExtensionNamesForSharedTexture.Add(SupportedDeviceExtensionNames.KhrExternalSemaphoreWin32);
        }
        else if (OperatingSystem.IsLinux())
        {
            if (!RequiredDeviceExtensionNamesForSharedTexture.Contains(SupportedDeviceExtensionNames.KhrExternalMemoryFd))
                RequiredDeviceExtensionNamesForSharedTexture.Add(SupportedDeviceExtensionNames.KhrExternalMemoryFd);
            if (!RequiredDeviceExtensionNamesForSharedTexture.Contains(SupportedDeviceExtensionNames.KhrExternalSemaphoreFd))
                RequiredDeviceExtensionNamesForSharedTexture.Add(SupportedDeviceExtensionNames.KhrExternalSemaphoreFd);
        }
    }

    /// <summary>
    /// Async void: it is started from the constructor and continues after
    /// TryGetCompositionGpuInterop completes.
    /// </summary>
    private async void InitializeControl()
    {
        Log.Info?.Write(ClassName, $"SharpEngineSceneView created (using Avalonia v{typeof(Compositor).Assembly.GetName().Version})");

        if (GpuDevice != null && !_isGpuDeviceCreated && !_disposingSubscribed)
        {
            GpuDevice.Disposing += GpuDevice_Disposing;
            _disposingSubscribed = true;
        }

        // When no default compositor is found here, InitializeAvaloniaGpuInterop later takes the
        // compositor from the element visual, and StartAutomaticUpdate uses the timer while
        // _compositor is null.
        _compositor = Compositor.TryGetDefaultCompositor();

        if (_compositor != null)
        {
            Log.Info?.Write(ClassName, "AvaloniaCompositor created in InitializeControl");

            // The interop lookup is awaited so that the adapter LUID and UUID are known before
            // OnAttachedToVisualTree configures device selection.
            await GetCompositionGpuInterop(_compositor);
        }
    }

    /// <summary>
    /// Logs a warning when the device is disposed while an asynchronous cleanup of a disposing
    /// control is still pending, and removes the subscription.
    /// </summary>
    void GpuDevice_Disposing(object? sender, bool e)
    {
        // The warning applies only to devices not created here, because a device created here is
        // disposed by DisposeCore itself after the cleanup.
        if (_isEngineCleanupInProgress && !_isGpuDeviceCreated && IsDisposing)
            Log.Warn?.Write(ClassName, Id, "GpuDevice was disposed while SharpEngineSceneView control was waiting to asynchronously dispose Avalonia's resource. Please wait until this SharpEngineSceneView is disposed (in Disposed event handler) and then dispose the GpuDevice.");

        if (GpuDevice != null)
        {
            GpuDevice.Disposing -= GpuDevice_Disposing;
            _disposingSubscribed = false;
        }
    }

    /// <summary>
    /// Obtains the compositor GPU interop once, records the adapter LUID and UUID, and restarts
    /// loading when the control was attached while the lookup was running.
    /// </summary>
    private async Task GetCompositionGpuInterop(Compositor compositor)
    {
        // A lookup already running or an interop already present makes this call return at once,
        // so concurrent callers share a single result.
        if (_isGettingCompositionGpuInterop || _gpuInterop != null)
        {
            // Skip initializing again if already initializing or already initialized
            if (_isGettingCompositionGpuInterop)
                Log.Trace?.Write(ClassName, Id, "Skipping TryGetCompositionGpuInterop because _isGettingCompositionGpuInterop is true");
            else
                Log.Trace?.Write(ClassName, Id, "Skipping TryGetCompositionGpuInterop because AvaloniaGpuInterop is already initialized");

            return;
        }

        Log.Info?.Write(ClassName, Id, "TryGetCompositionGpuInterop");

        // The flag is cleared in finally, so a failing TryGetCompositionGpuInterop does not block
        // later attempts.
        _isGettingCompositionGpuInterop = true;

        try
        {
            _gpuInterop = await compositor.TryGetCompositionGpuInterop();
        }
        finally
        {
            _isGettingCompositionGpuInterop = false;
        }

        if (_gpuInterop != null)
        {
            // The LUID bytes become one ulong through BitConverter, which reads them in the
            // machine's byte order, the same value that SelectCustomDevice compares with
            // DeviceLUID.
            if (_gpuInterop.DeviceLuid != null)
                _gpuInteropAdapterLuid = BitConverter.ToUInt64(_gpuInterop.DeviceLuid);

            if (_gpuInterop.DeviceUuid != null)
                _gpuInteropAdapterUuid = _gpuInterop.DeviceUuid;

            LogGpuInteropInfo();

            // OnAvaloniaControlLoaded skips its work while this lookup is running, so an attach
            // that happened meanwhile is completed here.
            if (_wasLoaded)
            {
                _ = OnAvaloniaControlLoaded();
                // Requests as many extra renders as there are swap chain images after interop
                // becomes available.
                _frameCounterDelayForFirstFrameUpdate = SceneView.SwapChainImagesCount;
                InvalidateVisual();
            }
        }
        else
        {
            Log.Error?.Write(ClassName, "Compositor doesn't support interop for the current Avalonia backend");
        }
    }

    /// <summary>
    /// Writes one info line with the adapter identifiers, supported handle and semaphore types, and
    /// the backend flag; empty or null lists show as None.
    /// </summary>
    private void LogGpuInteropInfo()
    {
        if (!Log.IsInfo || _gpuInterop == null)
            return;

        // HexBytes formats the UUID, or prints <null> when there is none.
        Log.Info?.Write(ClassName, "Created AvaloniaGpuInterop. DeviceLUID: 0x{0:X}; DeviceUUID: {1}; SupportedImageHandleTypes: {2}; SupportedSemaphoreTypes: {3}; IsVulkanBackend: {4}",
            _gpuInteropAdapterLuid,
            HexBytes(_gpuInterop.DeviceUuid),
            _gpuInterop.SupportedImageHandleTypes == null || _gpuInterop.SupportedImageHandleTypes.Count == 0 ? "None" : string.Join(", ", _gpuInterop.SupportedImageHandleTypes),
            _gpuInterop.SupportedSemaphoreTypes == null || _gpuInterop.SupportedSemaphoreTypes.Count == 0 ? "None" : string.Join(", ", _gpuInterop.SupportedSemaphoreTypes),
            IsVulkanBackend);
    }


    /// <summary>
    /// Records the attach and either runs the visibility and interop setup or postpones it until a
    /// running cleanup completes.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // In the designer no device, SceneView or updates are created; Render fills the background
        // instead.
        if (IsDesignTime())
            return;

        Log.Info?.Write(ClassName, Id, "SharpEngineSceneView_Loaded");

        // Device selection is changed only when the user kept the default mode and set no custom
        // function, so explicit choices are left alone.
        if (CreateOptions.DeviceSelectionType == EngineCreateOptions.DeviceSelectionTypes.DefaultDevice && CreateOptions.CustomDeviceSelectionFunc == null)
        {
            // When Avalonia reports the graphics adapter, select the Vulkan device that matches it
            if (_gpuInteropAdapterLuid != 0 || _gpuInteropAdapterUuid != null)
            {
                CreateOptions.DeviceSelectionType = EngineCreateOptions.DeviceSelectionTypes.CustomDeviceSelectionFunc;
                CreateOptions.CustomDeviceSelectionFunc = SelectCustomDevice;
            }
        }

        // Clearing the deferred-dispose flag cancels a back buffer release that a detach requested
        // and that has not run yet.
        _wasLoaded = true;
        _disposeAvaloniaResourcesOnNextRender = false;

        // Attach work during cleanup would use resources that are being disposed, so it is
        // replayed at the end of CleanupAvaloniaResources.
        if (_isEngineCleanupInProgress)
        {
            // Loading is processed after the cleanup is completed
            _processLoadedAfterCleanup = true;
            return;
        }

        // Creates the SceneView if needed, renders with forced update, and starts automatic
        // updates.
        ProcessVisibleChanged(true);

        // Interop setup is started without being awaited; OnAvaloniaControlLoaded falls back to
        // WriteableBitmap if it fails.
        if (!_isAvaloniaGpuInteropInitialized)
            _ = OnAvaloniaControlLoaded();
    }

    /// <summary>
    /// Releases or schedules the release of presentation resources when the control leaves the
    /// visual tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A pending replay of attach work is cancelled because the control is no longer attached.
        _processLoadedAfterCleanup = false;

        // In SharedTexture mode Avalonia may still be using the shared images, so the release is
        // left to the next RenderOnTimerTick instead of disposing synchronously here.
        if (DisposeBackBuffersWhenHidden && PresentationType == PresentationTypes.SharedTexture)
        {
            _disposeAvaloniaResourcesOnNextRender = true; // Avalonia resources are cleaned up on the next render
        }
        else
        {
            // Other modes stop updates and may release back buffers at once, and the bitmap is
            // disposed; the next UpdateWriteableBitmap creates a new one.
            ProcessVisibleChanged(false);

            if (WriteableBitmap != null)
            {
                WriteableBitmap.Dispose();
                WriteableBitmap = null;
            }
        }

        _wasLoaded = false;
        base.OnDetachedFromVisualTree(e);
    }


    // Returns the physical device that matches the LUID or UUID of the graphics adapter used by Avalonia; when not found the first device is returned
    private PhysicalDevice SelectCustomDevice(PhysicalDeviceDetails[] availableGpus, SurfaceKHR surface)
    {
        // PhysicalDevice.Null is what is returned when the array is empty.
        PhysicalDevice selectedDevice = PhysicalDevice.Null;

        if (_gpuInteropAdapterLuid != 0 || _gpuInteropAdapterUuid != null)
        {
            foreach (var physicalDeviceDetails in availableGpus)
            {
                // Each GPU is tested first by LUID and then by UUID, and the first GPU that
                // matches either one is returned.
                if (_gpuInteropAdapterLuid > 0 && _gpuInteropAdapterLuid == physicalDeviceDetails.DeviceLUID)
                    return physicalDeviceDetails.PhysicalDevice;

                if (_gpuInteropAdapterUuid != null &&
                    physicalDeviceDetails.IsDeviceUUIDValid && physicalDeviceDetails.DeviceUUID != null &&
                    _gpuInteropAdapterUuid.AsSpan().SequenceEqual(physicalDeviceDetails.DeviceUUID))
                {
                    return physicalDeviceDetails.PhysicalDevice;
                }
            }
        }

        // No match, or no identifiers from Avalonia, selects the first enumerated GPU.
        if (selectedDevice.IsNull() && availableGpus.Length > 0)
            selectedDevice = availableGpus[0].PhysicalDevice;

        return selectedDevice;
    }

    /// <summary>
    /// Decides whether SharpEngine's device is the adapter Avalonia renders with: by LUID when both
    /// sides have one, else by UUID when both are valid, else by whether the device is the primary
    /// system device.
    /// </summary>
    private bool IsMatchedDevice(VulkanDevice gpu)
    {
        if (_gpuInteropAdapterLuid > 0 && gpu.PhysicalDeviceDetails.DeviceLUID > 0)
            return _gpuInteropAdapterLuid == gpu.PhysicalDeviceDetails.DeviceLUID;

        if (_gpuInteropAdapterUuid != null && gpu.PhysicalDeviceDetails.IsDeviceUUIDValid && gpu.PhysicalDeviceDetails.DeviceUUID != null)
            return _gpuInteropAdapterUuid.AsSpan().SequenceEqual(gpu.PhysicalDeviceDetails.DeviceUUID);

        return gpu.IsPrimarySystemDevice;
    }

    /// <summary>
    /// After attach or after interop arrives, tries to set up shared texture interop, falls back to
    /// WriteableBitmap on failure, and then initializes the device and SceneView.
    /// </summary>
    private async Task OnAvaloniaControlLoaded()
    {
        // Both guards make overlapping calls from attach, interop arrival and cleanup completion
        // return early; the call that finishes the running work starts the next step.
        if (_isInitializingAvaloniaGpuInterop)
        {
            Log.Trace?.Write(ClassName, Id, "Skipping OnAvaloniaControlLoaded because _isAvaloniaGpuInteropInitializing is true");
            return;
        }

        if (_isGettingCompositionGpuInterop)
        {
            Log.Trace?.Write(ClassName, Id, "Skipping OnAvaloniaControlLoaded because _isGettingCompositionGpuInterop is true");
            return;
        }

        Log.Trace?.Write(ClassName, Id, $"OnAvaloniaControlLoaded: PresentationType: {_presentationType}");

        if (_presentationType == PresentationTypes.SharedTexture)
        {
            // The error message is cleared so that the reason given to PresentationTypeChanged
            // comes from this setup attempt only.
            Log.LastErrorMessage = null;

            await InitializeAvaloniaGpuInterop();

            // The fallback is chosen before ProcessSceneViewLoaded, so the device and SceneView
            // below are created for WriteableBitmap presentation.
            if (!_isAvaloniaGpuInteropInitialized)
            {
                _presentationType = FallbackPresentationType;
                OnPresentationTypeChanged(Log.LastErrorMessage);

                // Resources from the failed setup are released in the background, including the
                // surface visual; the command pool is kept.
                _ = CleanupAvaloniaResources(removeVisual: true, clearFrameCopier: true, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: true, destroyCommandPool: false, resetDirectX: true);
                // Draws into the bitmap at once if back buffers already exist; otherwise
                // UpdateImage returns without work.
                UpdateImage(false, false);
            }
        }

        // Exceptions from device or SceneView creation are logged rather than thrown, because this
        // method runs unobserved from attach and interop callbacks.
        try
        {
            ProcessSceneViewLoaded();
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Error initializing Scene and SceneView", ex);
        }

        // Requests a Render pass so the first frame or the error message is drawn.
        InvalidateVisual();
    }


    /// <summary>
    /// Static check that needs no device: true for WriteableBitmap, None and SharedTexture, and
    /// false for OverlayTexture and any other value.
    /// </summary>
    public static bool IsPresentationTypePossible(PresentationTypes presentationType)
    {
        if (presentationType == PresentationTypes.WriteableBitmap || presentationType == PresentationTypes.None)
            return true;

        if (presentationType == PresentationTypes.SharedTexture)
            return true;

        return false;
    }

    /// <summary>
    /// The gpuDevice argument is not read here; SharedTexture support is decided by the outcome of
    /// the interop setup once one has been attempted.
    /// </summary>
    private bool IsPresentationTypeSupportedInternal(PresentationTypes presentationType, VulkanDevice gpuDevice, out string? additionalInfo)
    {
        if (!IsPresentationTypePossible(presentationType))
        {
            additionalInfo = $"Presentation type {presentationType} is not supported by SharpEngine for Avalonia.";
            return false;
        }

        // Before any interop attempt SharedTexture counts as supported, which lets
        // InitializePresentationType keep it until the attempt decides.
        if (presentationType == PresentationTypes.SharedTexture && _wasAvaloniaGpuInteropInitializationAttempted)
        {
            if (_isAvaloniaGpuInteropInitialized)
            {
                additionalInfo = null;
                return true;
            }

            additionalInfo = "SharedTexture not supported because Avalonia does not support GpuInterop on the current Vulkan device";
            return false;
        }

        additionalInfo = null;
        return true;
    }

    /// <summary>
    /// Both presentation types share the same setup and differ later in how frames are delivered.
    /// </summary>
    private void InitializeWriteableBitmap()
    {
        InitializeSceneViewIfVisible();
    }

    private void InitializeSharedTexture()
    {
        InitializeSceneViewIfVisible();
    }

    /// <summary>
    /// OverlayTexture is refused by IsPresentationTypeAllowed and by IsPresentationTypePossible, so
    /// this is reached only if those checks are bypassed.
    /// </summary>
    private void InitializeOverlayTexture()
    {
        throw new NotSupportedException("OverlayTexture is not supported");
    }

    private void InitializeDisabledPresentation()
    {
    }

    /// <summary>
    /// A hidden control gets no SceneView; ProcessVisibleChanged(true) calls this again when it
    /// becomes visible.
    /// </summary>
    private void InitializeSceneViewIfVisible()
    {
        if (!IsVisible)
            return;

        InitializeSceneView(null);
        StartAutomaticUpdate();
    }

    private void OnWriteableBitmapInitialized()
    {
    }

    private void OnDisabledPresentationInitialized()
    {
    }

    private void OnSharedTextureInitialized()
    {
    }

    private void OnOverlayTextureInitialized()
    {
    }

    private (float, float) GetControlSize()
    {
        return ((float)_controlWidth, (float)_controlHeight);
    }

    /// <summary>
    /// Pixel size for the swap chain: DIP size times DPI scale, rounded up. For example, 300.5 ×
    /// 1.25 = 375.625 gives 376 pixels.
    /// </summary>
    private (int, int) GetRenderSize(bool updateDpiScale)
    {
        if (updateDpiScale)
        {
            var (dpiScaleX, dpiScaleY) = GetDpiScale();
            _dpiScaleX = dpiScaleX;
            _dpiScaleY = dpiScaleY;
        }

        var (controlWidth, controlHeight) = GetControlSize();

        // Math.Ceiling rounds up, so a fractional pixel is covered instead of cropped.
        int renderWidth = (int)Math.Ceiling((double)controlWidth * _dpiScaleX);
        int renderHeight = (int)Math.Ceiling((double)controlHeight * _dpiScaleY);

        return (renderWidth, renderHeight);
    }

    private (float, float) GetDpiScale()
    {
        return GetDpiScale(this);
    }

    /// <summary>
    /// Uses the TopLevel's RenderScaling for both axes; a control not yet attached to a TopLevel
    /// gets 1.
    /// </summary>
    public static (float, float) GetDpiScale(Control control)
    {
        var dpiScale = (float)(TopLevel.GetTopLevel(control)?.RenderScaling ?? 1.0);
        // A zero or NaN scale would yield a zero or invalid render size, so it is replaced by 1.
        if (dpiScale == 0.0f || float.IsNaN(dpiScale))
            dpiScale = 1.0f;

        return (dpiScale, dpiScale);
    }


    /// <summary>
    /// StartAutomaticUpdate starts the composition updates (or a timer when compositor is not available) that raise SceneUpdating and render the scene.
    /// </summary>
    private void StartAutomaticUpdate()
    {
        // A non-MinValue start time means updates already run, so repeated calls do not stack
        // timers or composition requests.
        if (IsDesignTime() || _startTime != DateTime.MinValue || !IsAutomaticallyUpdating)
            return;

        _startTime = DateTime.Now;

        // Composition requests fire once each; RenderOnTimerTick re-arms them after each frame as
        // long as IsAutomaticallyUpdating is true.
        if (_compositor != null)
        {
            _onCompositionUpdate = OnCompositionUpdate;
            ScheduleCompositionUpdate();
            return;
        }

        // The timer is created on first use with Render priority and kept for later restarts.
        if (_timer == null)
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60.0), DispatcherPriority.Render, OnTimerTick); // every 1/60 s

        _timer.Start();
    }

    /// <summary>
    /// StopAutomaticUpdate stops the updates that are started with StartAutomaticUpdate method.
    /// </summary>
    private void StopAutomaticUpdate()
    {
        // Returns when updates are not running.
        if (_startTime == DateTime.MinValue)
            return;

        if (_timer != null)
            _timer.Stop();

        // Resetting the start time lets a later StartAutomaticUpdate run again.
        _startTime = DateTime.MinValue;
    }

    /// <summary>
    /// Requests one composition callback unless one is already outstanding or composition updates
    /// were never started.
    /// </summary>
    void ScheduleCompositionUpdate()
    {
        if (!_isUpdateScheduled && _compositor != null && _onCompositionUpdate != null)
        {
            _isUpdateScheduled = true;
            _compositor.RequestCompositionUpdate(_onCompositionUpdate);
        }
    }

    /// <summary>
    /// Called explicitly by user to request an update.
    /// </summary>
    public void Update()
    {
        // Unlike RenderScene, this neither raises SceneUpdating nor checks visibility; it renders
        // and delivers the frame when the SceneView reports a change.
        if (PresentationType == PresentationTypes.SharedTexture || PresentationType == PresentationTypes.WriteableBitmap)
        {
            if (SceneView.Render(false, false, true))
            {
                // For SharedTexture the copy to Avalonia happens inside Render, so invalidating
                // the control is enough here.
                if (PresentationType == PresentationTypes.SharedTexture)
                {
                    InvalidateVisual();
                    return;
                }

                // WriteableBitmap frames are copied from a GPU buffer into the bitmap, then the
                // control is invalidated.
                UpdateImage(false, true);
            }
        }
    }

    /// <summary>
    /// OnTimerTick is called from _timer to raise SceneUpdating event and render the scene
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Elapsed time since StartAutomaticUpdate; RenderFrame uses it to skip repeated ticks.
        var renderingTime = DateTime.Now - _startTime;

        RenderOnTimerTick(renderingTime);
    }

    void OnCompositionUpdate()
    {
        var renderingTime = DateTime.Now - _startTime;

        // Cleared before rendering so that RenderOnTimerTick can schedule the next composition
        // update.
        _isUpdateScheduled = false;

        RenderOnTimerTick(renderingTime);
    }

    /// <summary>
    /// Common body of the timer tick and the composition callback: runs a pending detach cleanup,
    /// picks up DPI changes, renders, and re-arms or stops updates.
    /// </summary>
    private void RenderOnTimerTick(TimeSpan renderingTime)
    {
        if (IsDisposed || IsDisposing)
            return;

        // A detach in SharedTexture mode ends up here on the next tick, which stops updates and
        // releases the shared resources.
        if (_disposeAvaloniaResourcesOnNextRender)
        {
            StopAutomaticUpdate();
            // Only the back buffers are disposed; the surface visual, interop and semaphores are
            // kept for a later attach.
            _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: false, resetInterop: false, destroyCommandPool: false, resetDirectX: false);

            // Turning the flag off around ProcessVisibleChanged keeps it from calling
            // SceneView.DisposeBackBuffers again after the cleanup above has already disposed them
            // with its own arguments; the flag is then restored.
            DisposeBackBuffersWhenHidden = false;
            ProcessVisibleChanged(false);
            DisposeBackBuffersWhenHidden = true;

            _disposeAvaloniaResourcesOnNextRender = false;
            return;
        }

        // Polled on every tick because a move to a monitor with another scaling can change
        // RenderScaling without a size change.
        var (dpiScaleX, _) = GetDpiScale();
        // A scale that differs from the SceneView's own scale goes through the size-change path,
        // which resizes the swap chain to the new pixel size.
        if (SceneView.IsInitialized && dpiScaleX != SceneView.DpiScaleX && _controlWidth > 0 && _controlHeight > 0 && TopLevel.GetTopLevel(this) != null)
            OnShowControlSizeChanged(new Size(_controlWidth, _controlHeight)); // DPI scale was changed (for example when window was moved to another monitor)

        // RenderFrame skips duplicate times and stops updates when the device is lost.
        RenderFrame(renderingTime);

        // Automatic mode requests the next composition update, which makes this a self-sustaining
        // loop.
        if (IsAutomaticallyUpdating)
        {
            ScheduleCompositionUpdate();
            return;
        }

        // Once automatic updating is turned off, the loop ends here after the current frame.
        StopAutomaticUpdate();
    }

    /// <summary>
    /// Draws the control: for SharedTexture it pushes the latest frame into the composition
    /// surface, for WriteableBitmap it draws the bitmap, and otherwise it fills the background and
    /// any error text.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // Drawing during a pending or running cleanup is skipped because the shared images may be
        // disposed at that moment.
        if (_disposeAvaloniaResourcesOnNextRender || _isEngineCleanupInProgress)
            return;

        var presentationType = PresentationType;

        Log.Trace?.Write(ClassName, Id, $"Avalonia.Render (PresentationType: {presentationType})");

        // Until back buffers exist, the background branch is used regardless of the configured
        // type.
        if (Design.IsDesignMode || !SceneView.BackBuffersInitialized)
            presentationType = PresentationTypes.None;

        try
        {
            switch (presentationType)
            {
                case PresentationTypes.SharedTexture:
                    // The shared image is shown by the child composition visual, so nothing is
                    // drawn in this context apart from the hit test fill.
                    if (_isAvaloniaGpuInteropInitialized)
                    {
                        if (IsHitTestVisible)
                        {
                            // Fill with transparent brush so that the control can participate in hit test operations
                            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
                        }

                        // Cleared so that a fallback below reports only errors raised by this
                        // update.
                        Log.LastErrorMessage = null;
                        UpdateAvaloniaVulkanTexture();

                        // A failed copy switches to WriteableBitmap within this same Render call,
                        // so the frame is not left blank.
                        if (_sharedTextureWasNotCopied)
                        {
                            Log.Warn?.Write(ClassName, Id, "Shared texture cannot be rendered. Changing PresentationType to WriteableBitmap.");

                            _presentationType = FallbackPresentationType;
                            OnPresentationTypeChanged(Log.LastErrorMessage);

                            // The child visual is kept here, unlike the fallback in
                            // OnAvaloniaControlLoaded; interop, semaphores and the D3D objects are
                            // released.
                            _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: true, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: true, destroyCommandPool: false, resetDirectX: true);
                            UpdateImage(false, false);

                            // UpdateImage ran with requestInvalidate false because this Render
                            // call draws the new bitmap itself.
                            if (WriteableBitmap != null)
                                context.DrawImage(WriteableBitmap, new Rect(WriteableBitmap.Size), new Rect(Bounds.Size));
                        }
                        else if (_frameCounterDelayForFirstFrameUpdate > 0)
                        {
                            // Each Render during the countdown queues one more scene render at
                            // idle priority; with 2 swap chain images, two such requests are made.
                            _ = Dispatcher.UIThread.InvokeAsync(RequestSceneRendering, DispatcherPriority.ApplicationIdle);

                            _frameCounterDelayForFirstFrameUpdate--;
                        }
                    }
                    else
                    {
                        Log.Trace?.Write(ClassName, Id, "Cannot show shared texture because AvaloniaGpuInterop is not Initialized");
                    }

                    break;

                case PresentationTypes.WriteableBitmap:
                    if (WriteableBitmap != null)
                        context.DrawImage(WriteableBitmap, new Rect(WriteableBitmap.Size), new Rect(Bounds.Size));
                    break;

                case PresentationTypes.None:
                    // One brush is reused across calls, with its color refreshed in case
                    // BackgroundColor changed.
                    if (_backgroundBrush == null)
                        _backgroundBrush = new SolidColorBrush(BackgroundColor);
                    else
                        _backgroundBrush.Color = BackgroundColor;

                    context.FillRectangle(_backgroundBrush, new Rect(Bounds.Size));

                    // The error text is drawn only after device creation failed and no
                    // GpuDeviceCreationFailed handler marked the failure as handled.
                    if (_createFailedMessage != null)
                    {
                        // Centers the text. For a 400 × 300 control and 200 × 50 text the position
                        // is (100, 125); for 390-wide text, 390 + 20 > 400, so x is 10 and the
                        // width is limited to 380.
                        var (controlWidth, controlHeight) = GetControlSize();
                        Point textPosition;

                        // draw message in the middle
                        if (controlWidth != 0 && !float.IsNaN(controlWidth) && controlHeight != 0 && !float.IsNaN(controlHeight))
                        {
                            float textX;
                            if (_createFailedMessage.Width + 20.0 > controlWidth)
                            {
                                textX = 10;
                                _createFailedMessage.MaxTextWidth = controlWidth - 20;
                            }
                            else
                            {
                                textX = (controlWidth - (float)_createFailedMessage.Width) * 0.5f;
                            }

                            // Text taller than the control starts at the top instead of getting a
                            // negative offset.
                            float textY = _createFailedMessage.Height > controlHeight ? 0 : (controlHeight - (float)_createFailedMessage.Height) * 0.5f;

                            textPosition = new Point(textX, textY);
                        }
                        else
                        {
                            textPosition = new Point(0, 0);
                        }

                        context.DrawText(_createFailedMessage, textPosition);
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, "Exception in Render method: " + ex.Message, ex);
            // The exception is logged with its message and then rethrown to Avalonia.
            throw;
        }

        // SceneRendered and the frame counter are updated only when the switch above did not
        // throw.
        base.Render(context);
        OnSceneRendered();

        AvaloniaFrameNumber++;
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        // Avalonia's new size is passed on to OnShowControlSizeChanged, which also serves DPI
        // changes.
        Log.Info?.Write(ClassName, Id, $"OnSizeChanged: {e.NewSize.Width} x {e.NewSize.Height}");

        OnShowControlSizeChanged(new Size(e.NewSize.Width, e.NewSize.Height));

        base.OnSizeChanged(e);
    }

    /// <summary>
    /// Stores the new DIP size and DPI scale, then either defers the SceneView resize behind a
    /// cleanup or performs the first initialization and render.
    /// </summary>
    private void OnShowControlSizeChanged(Size newSize)
    {
        if (IsDesignTime())
            return;

        // Infinite or NaN sizes, which can occur during layout, are ignored and the last valid
        // size is kept.
        if (!double.IsFinite(newSize.Width) || !double.IsFinite(newSize.Height))
        {
            Log.Info?.Write(ClassName, Id, "SizeChanged: new size is not valid: {0} x {1}", newSize.Width, newSize.Height);
            return;
        }

        Log.Info?.Write(ClassName, Id, "SizeChanged: new size {0} x {1}", newSize.Width, newSize.Height);

        // Stored before the checks below, so later initialization and DPI polling use the latest
        // size.
        _controlWidth  = newSize.Width;
        _controlHeight = newSize.Height;

        // Refreshed on each resize so the pixel size below matches the current monitor.
        var (dpiScaleX, dpiScaleY) = GetDpiScale();
        _dpiScaleX = dpiScaleX;
        _dpiScaleY = dpiScaleY;

        // For example, 200 × 100 DIPs at scale 1.5 gives a 300 × 150 pixel swap chain.
        var controlWidth = (int)Math.Ceiling(newSize.Width * dpiScaleX);
        var controlHeight = (int)Math.Ceiling(newSize.Height * dpiScaleY);

        // Resizing live back buffers could pull images out from under Avalonia, so resizes wait
        // for a cleanup that blocks on Avalonia's tasks and the GPU and then calls
        // SceneView.Resize.
        if (SceneView.BackBuffersInitialized || _isSceneViewWaitingForResize)
        {
            _resizeSceneViewControlWidth = controlWidth;
            _resizeSceneViewControlHeight = controlHeight;

            SceneView.DpiScaleX = dpiScaleX;
            SceneView.DpiScaleY = dpiScaleY;

            // Starting only one cleanup means a burst of size changes leads to a single resize to
            // the last stored size. If another cleanup is already running, this call returns at
            // once and that cleanup applies the size when it finishes.
            if (!_isSceneViewWaitingForResize)
            {
                _isSceneViewWaitingForResize = true; // the SceneView is resized when the cleanup of Avalonia resources is completed
                // Every flag is false: the cleanup only waits for Avalonia and the GPU, and then
                // runs the pending resize.
                _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: false, disposeSemaphores: false, resetInterop: false, destroyCommandPool: false, resetDirectX: false);
            }

            return;
        }

        if (!SceneView.BackBuffersInitialized)
        {
            // Creating the SceneView before interop is known would miss the shared handle types,
            // so initialization is left to OnAvaloniaControlLoaded.
            if (_presentationType == PresentationTypes.SharedTexture && _gpuInterop == null)
            {
                Log.Trace?.Write(ClassName, Id, "Skipping resizing SceneView because AvaloniaGpuInterop is not yet initialized");
                return;
            }

            // Creates the device if needed and initializes the SceneView with the pixel size
            // stored above.
            InitializeSceneView(null);
        }

        // After a size change on the Vulkan backend, each swap chain image gets one idle render
        // request from Render.
        if (IsVulkanBackend)
            _frameCounterDelayForFirstFrameUpdate = SceneView.SwapChainImagesCount;

        // Reached after a first initialization: renders a frame and reports the DIP and pixel
        // sizes.
        if (SceneView.BackBuffersInitialized)
        {
            RenderScene(false, false);

            OnViewSizeChanged(new ViewSizeChangedEventArgs(
                new Vector2((float)_controlWidth, (float)_controlHeight),
                new IntSize(controlWidth, controlHeight)));
        }
    }

    /// <summary>
    /// RenderScene is called automatically on each composition update but can also be called manually by user any time to render the next frame.
    /// </summary>
    /// <param name="forceRender">Forces the render pass on next frame even when nothing changed in the scene so that a new image is produced.</param>
    /// <param name="forceUpdate">Forces the update traversal of the scene when rendering a new frame (update traversal is needed to update values that are dependent on other values (e.g. a camera is dependent on the camera controller).</param>
    public void RenderScene(bool forceRender = true, bool forceUpdate = false)
    {
        // With default arguments from the automatic loop, a missing device or SceneView is silent;
        // only forced calls log a warning.
        if (GpuDevice == null)
        {
            if (forceRender || forceUpdate)
                Log.Warn?.Write(ClassName, "Cannot render the scene because GpuDevice is null");

            return;
        }

        if (!SceneView.BackBuffersInitialized)
        {
            if (forceRender || forceUpdate)
                Log.Warn?.Write(ClassName, "Cannot render the scene because SceneView is not initialized (probably the size of SharpEngineSceneView is not known)");

            return;
        }

        // SceneUpdating is raised before the visibility check, so handlers run even when the frame
        // itself is skipped because the control is hidden.
        try
        {
            OnSceneUpdating();
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SceneUpdating event handler: " + ex.Message, ex);
        }


        // A forced render ignores StopRenderingWhenHidden.
        if (!forceRender && !IsVisible && _stopRenderingWhenHidden)
        {
            Log.Trace?.Write(ClassName, Id, "Skip rendering because IsVisible is false");
            return;
        }

        try
        {
            // Render returns whether a new image was produced; without a change nothing is
            // delivered to Avalonia.
            var hasChange = SceneView.Render(forceRender, forceUpdate, true);

            if (hasChange)
            {
                // For SharedTexture the copy happens in Render, so only a redraw is requested.
                if (PresentationType == PresentationTypes.SharedTexture)
                {
                    InvalidateVisual();
                }
                else if (PresentationType == PresentationTypes.WriteableBitmap)
                {
                    // For WriteableBitmap the pixels are copied now and the control is
                    // invalidated.
                    UpdateImage(false, true);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SharpEngineSceneView.RenderScene: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// RenderToBitmap renders the current frame to <see cref="WriteableBitmap"/>
    /// </summary>
    /// <param name="renderNewFrame">Optional parameter can be used to specify that the current frame should be re-rendered.
    /// When false, the last rendered texture is returned.</param>
    /// <returns><see cref="WriteableBitmap"/> object</returns>
    public WriteableBitmap? RenderToBitmap(bool renderNewFrame = true)
    {
        // Returns null before back buffers exist; otherwise it delegates to the ref overload with
        // a new bitmap.
        if (!SceneView.BackBuffersInitialized)
            return null;

        WriteableBitmap? writeableBitmap = null;
        RenderToBitmap(ref writeableBitmap, renderNewFrame);

        return writeableBitmap;
    }

    /// <summary>
    /// RenderToBitmap renders the current frame and copies the rendered pixel data to the specified <see cref="WriteableBitmap"/>.
    /// If the size of the <see cref="WriteableBitmap"/> changes or the <see cref="WriteableBitmap"/> is null, new <see cref="WriteableBitmap"/> is created.
    /// </summary>
    /// <param name="writeableBitmap">Ref parameter that user defined <see cref="WriteableBitmap"/></param>
    /// <param name="renderNewFrame">Optional parameter can be used to specify that the current frame should be re-rendered.
    /// When false, the last rendered texture is returned.</param>
    /// <returns>True if successful</returns>
    public bool RenderToBitmap(ref WriteableBitmap? writeableBitmap, bool renderNewFrame = true)
    {
        // Returns false before back buffers exist and leaves the caller's bitmap untouched.
        if (!SceneView.BackBuffersInitialized)
            return false;

        // The data is read back in the SceneView's own format, so only the pixel format mapping
        // below is needed.
        var rawImageData = SceneView.RenderToRawImageData(renderNewFrame, false, SceneView.Format);

        // B8G8R8A8Unorm maps to Bgra8888 and every other format to Rgba8888.
        var platformPixelFormat = rawImageData.Format == Format.B8G8R8A8Unorm ? PixelFormat.Bgra8888 : PixelFormat.Rgba8888;

        if (writeableBitmap != null)
        {
            // A bitmap of a different size is disposed and replaced, so the caller's reference may
            // point to a new object after the call.
            if (writeableBitmap.PixelSize.Width != rawImageData.Width ||
                writeableBitmap.PixelSize.Height != rawImageData.Height)
            {
                // Rendering target size was changed
                writeableBitmap.Dispose();
                writeableBitmap = null;
            }
        }

        if (writeableBitmap == null)
        {
            // Created at 96 DPI with premultiplied alpha, in the same way as
            // UpdateWriteableBitmap.
            writeableBitmap = new WriteableBitmap(new PixelSize(rawImageData.Width, rawImageData.Height), new Avalonia.Vector(96, 96), platformPixelFormat, AlphaFormat.Premul);
        }

        _watch.Restart();

        using (var lockedBitmap = writeableBitmap.Lock())
        {
            var data = rawImageData.Data;

            // With matching row sizes the whole buffer is copied in one call.
            if (rawImageData.Stride == lockedBitmap.RowBytes)
            {
                Marshal.Copy(data, 0, lockedBitmap.Address, data.Length);
            }
            else
            {
                // Row-by-row copy of the shorter row length. For a source stride of 1024 and
                // RowBytes of 1028, 1024 bytes are copied per row while source and destination
                // advance by 1024 and 1028.
                var srcOffset = 0;
                var dst = lockedBitmap.Address;
                var rowBytesSize = Math.Min(lockedBitmap.RowBytes, rawImageData.Stride);

                for (var rowIndex = 0; rowIndex < rawImageData.Height; rowIndex++)
                {
                    Marshal.Copy(data, srcOffset, dst, rowBytesSize);
                    srcOffset += rawImageData.Stride;
                    dst += lockedBitmap.RowBytes;
                }
            }
        }

        _watch.Stop();

        // The copy time is added only when the SceneView collects statistics.
        if (SceneView.Statistics != null)
        {
            var elapsedUploadTimeMs = _watch.Elapsed.TotalMilliseconds;
            Log.Trace?.Write(ClassName, Id, $"WriteableBitmap WritePixels time: {elapsedUploadTimeMs:F2} ms");
            SceneView.Statistics.FrameCopyTimeMs += elapsedUploadTimeMs;
        }

        return true;
    }


    /// <summary>
    /// Renders into a GPU buffer and lets UpdateWriteableBitmap copy it into the bitmap; callers
    /// that draw the bitmap themselves pass requestInvalidate false.
    /// </summary>
    private void UpdateImage(bool forceRender, bool requestInvalidate)
    {
        if (!SceneView.BackBuffersInitialized)
            return;

        // The buffer is handed to UpdateWriteableBitmap within this call, so the bitmap is current
        // when the call returns.
        SceneView.RenderToGpuBuffer(forceRender, true, StandardBitmapFormats.Undefined, UpdateWriteableBitmap);

        // Arrange and visual invalidation make Avalonia draw the updated bitmap.
        if (requestInvalidate)
        {
            InvalidateArrange();
            InvalidateVisual();
        }
    }

    protected bool IsDesignTime()
    {
        // Computed once and cached for the life of the control.
        if (!_isDesignTime.HasValue)
            _isDesignTime = Design.IsDesignMode;

        return _isDesignTime.Value;
    }

    private bool IsPresentationTypeAllowed(PresentationTypes presentationType)
    {
        // OverlayTexture is the only type refused by the PresentationType setter.
        if (presentationType == PresentationTypes.OverlayTexture)
            return false;

        return true;
    }

    private void ShowDeviceCreationErrorInfo(Exception exception)
    {
        // The text includes the exception message and, when one exists, the last Vulkan validation
        // message.
        var errorInfo = "SharpEngineSceneView error:\r\n" +
                        "Cannot show 3D content because Vulkan device cannot be created.\r\n" +
                        "Please check that Vulkan 3D runtime is supported on the operating system.\r\n" +
                        "Error message:\r\n" + exception.Message;

        if (Log.LastVulkanValidationMessage != null)
            errorInfo += "\r\nVulkan validation message:\r\n" + Log.LastVulkanValidationMessage;

        // Red 14-point text in the default typeface, positioned by Render.
        _createFailedMessage = new FormattedText(errorInfo, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 14.0, Brushes.Red);
    }

    private void DisposeWriteableBitmap()
    {
        // Only the reference is cleared here.
        if (WriteableBitmap != null)
        {
            Log.Trace?.Write(ClassName, Id, "DisposeWriteableBitmap");
            WriteableBitmap = null;
        }
    }

    protected void Dispose(bool disposing)
    {
        // The returned task is discarded, so Dispose() returns before the awaited cleanup
        // finishes; the Disposed event marks completion.
        _ = DisposeCore(disposing);
    }

    public async ValueTask DisposeAsync()
    {
        // Awaits the whole cleanup, unlike the synchronous Dispose.
        await DisposeCore(true);
    }

    private async ValueTask DisposeCore(bool disposing)
    {
        // Repeated or overlapping dispose calls return at once.
        if (IsDisposing || IsDisposed)
            return;

        Log.Info?.Write(ClassName, Id, $"Disposing SharpEngineSceneView disposing: {disposing}");

        // IsDisposing makes RenderOnTimerTick stop drawing for the rest of the dispose.
        IsDisposing = true;
        OnDisposing(disposing);

        if (disposing)
        {
            // Updates are stopped first, so no frame is rendered while resources are torn down.
            StopAutomaticUpdate();
            DisposeWriteableBitmap();

            // Pending load and resize replays are cancelled so the cleanup below does not run
            // them.
            _processLoadedAfterCleanup = false;
            _isSceneViewWaitingForResize = false;

            var gpuDevice = GpuDevice;
            // PostponeDeviceDisposal is paired with AllowDeviceDisposal after the scene objects
            // are disposed.
            gpuDevice?.PostponeDeviceDisposal();

            // Full teardown, including the command pool and fences, awaited so the device is still
            // usable for it.
            await CleanupAvaloniaResources(removeVisual: true, clearFrameCopier: true, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: true, destroyCommandPool: true, resetDirectX: true);

            if (!_sceneView.IsDisposed)
                _sceneView.Dispose();

            // Only a Scene created by this control is disposed; a Scene passed in remains with its
            // owner.
            if (_isSceneCreatedHere && !_scene.IsDisposed)
                _scene.Dispose();

            if (gpuDevice != null)
            {
                gpuDevice.AllowDeviceDisposal();

                // Only a device created here is disposed; an injected device, or one taken from
                // the Scene, is just released.
                if (_isGpuDeviceCreated && !gpuDevice.IsDisposed)
                    gpuDevice.Dispose();

                GpuDevice = null;
            }

            // Setting None keeps the rest of the code from taking any presentation path after
            // disposal.
            _presentationType = PresentationTypes.None;
            _memoryCopyBuffer = null;
        }

        // Both the disposing and the finalizer paths end by marking the control disposed and
        // raising Disposed.
        IsDisposed = true;
        IsDisposing = false;
        OnDisposed(disposing);
    }

    private async Task InitializeAvaloniaGpuInterop()
    {
        // Checks that Avalonia and the Vulkan device can share images, creates the composition
        // surface, and chooses the external memory and semaphore handle types; every failed check
        // returns with _isAvaloniaGpuInteropInitialized still false.
        if (_isInitializingAvaloniaGpuInterop)
        {
            Log.Trace?.Write(ClassName, Id, "Skipping InitializeAvaloniaGpuInterop because _isAvaloniaGpuInteropInitializing is true");
            return;
        }

        if (_isGettingCompositionGpuInterop)
        {
            Log.Trace?.Write(ClassName, Id, "Skipping InitializeAvaloniaGpuInterop because _isGettingCompositionGpuInterop is true");
            return;
        }

        // Cleared in finally together with setting the attempted flag, so early returns and
        // exceptions also count as a finished attempt.
        _isInitializingAvaloniaGpuInterop = true;
        Log.Info?.Write(ClassName, Id, "InitializeAvaloniaGpuInterop");

        try
        {
            // Without an element visual the control is not in a composition tree yet; the attempt
            // ends unsuccessfully and the caller falls back.
            var compositionVisual = ElementComposition.GetElementVisual(this);
            if (compositionVisual == null)
                return;

            var compositor = compositionVisual.Compositor;
            if (compositor == null)
                return;

            // The interop is fetched again when no interop exists yet, when a cleanup reset it, or
            // when the element visual belongs to a different compositor.
            if (_compositor == null || _compositor != compositor || _gpuInterop == null)
            {
                Log.Info?.Write(ClassName, "Getting Avalonia compositor from the element visual");

                _compositor = compositor;
                await GetCompositionGpuInterop(compositor);

                if (_gpuInterop == null)
                    return; // cannot initialize
            }

            // The drawing surface is created on the compositor that owns this control's visual.
            _compositionDrawingSurface = _compositor.CreateDrawingSurface();

            // The visual is sized in DIPs from Bounds and resized on every
            // UpdateAvaloniaVulkanTexture.
            _avaloniaCompositionSurface = _compositor.CreateSurfaceVisual();
            _avaloniaCompositionSurface.Size = new Avalonia.Vector((float)Bounds.Width, (float)Bounds.Height);
            _avaloniaCompositionSurface.Surface = _compositionDrawingSurface;

            // Attaching it as the child visual places the shared image on top of what Render
            // draws.
            ElementComposition.SetElementChildVisual(this, _avaloniaCompositionSurface);

            Log.Trace?.Write(ClassName, Id, $"SurfaceVisual created ({Bounds.Width} x {Bounds.Height})");

            // No supported image handle types means nothing can be imported; on macOS and iOS this
            // is logged as a warning instead of an error.
            if (_gpuInterop.SupportedImageHandleTypes == null || _gpuInterop.SupportedImageHandleTypes.Count == 0)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || OperatingSystem.IsIOS())
                    Log.Warn?.Write(ClassName, "Avalonia Compositor on macOS or iOS doesn't support any shared handle types (SharedTexture as Presentation type is not supported).");
                else
                    Log.Error?.Write(ClassName, "Avalonia Compositor doesn't support any shared handle types (SharedTexture as Presentation type is not supported).");

                return;
            }

            // Both flags are recomputed on every attempt from the handle types that Avalonia
            // reports.
            var gotSystemInterop = false;
            IsVulkanBackend = false;

            var externalMemoryHandleFlags = ExternalMemoryHandleTypeFlags.None;
            var externalSemaphoreHandleFlags = ExternalSemaphoreHandleTypeFlags.None;

            // On Windows, image handle types decide between D3D11 sharing and Vulkan sharing.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows check if Vulkan or Direct3D backend is used by Avalonia
                foreach (var supportedGraphicsApi in _gpuInterop.SupportedImageHandleTypes)
                {
                    // Both a D3D11 handle and the Vulkan NT handle can be reported;
                    // IsVulkanBackend then wins, because the D3D11 device below is created only
                    // when it is false.
                    switch (supportedGraphicsApi)
                    {
                        case "D3D11TextureGlobalSharedHandle":
                        case "D3D11TextureNtHandle":
                            gotSystemInterop = true;
                            break;

                        case "VulkanOpaqueNtHandle":
                            IsVulkanBackend = true;

                            externalMemoryHandleFlags = ExternalMemoryHandleTypeFlags.OpaqueWin32;
                            // Semaphores are used only when Avalonia may overlap with SharpEngine;
                            // otherwise the handle type stays None and the shared swap chain path
                            // waits for each frame.
                            if (!WaitForSharpEngineToFinishRendering)
                                externalSemaphoreHandleFlags = ExternalSemaphoreHandleTypeFlags.OpaqueWin32;

                            break;
                    }
                }

                // A Windows backend that offers neither handle kind cannot take shared images.
                if (!gotSystemInterop && !IsVulkanBackend)
                {
                    Log.Error?.Write(ClassName, "Image sharing is not supported by the current backend; supported handle types: " + string.Join(',', _gpuInterop.SupportedImageHandleTypes));
                    return;
                }

                // The D3D11 path needs the Win32 external memory extension on an existing device;
                // a device created later gets it through the desired extension list.
                if (GpuDevice != null && !IsVulkanBackend && !GpuDevice.EnabledDeviceExtensions.HasFlag(SupportedDeviceExtensions.KhrExternalMemoryWin32))
                {
                    Log.Error?.Write(ClassName, "Image sharing cannot be enabled because the VulkanDevice was created without VK_KHR_external_memory_win32 extension enabled");
                    return;
                }

                if (IsVulkanBackend)
                {
                    Log.Info?.Write(ClassName, "Vulkan interop supported by Avalonia that is using Vulkan backend");
                }
                else if (gotSystemInterop)
                {
                    Log.Info?.Write(ClassName, "DirectX 11 interop supported by Avalonia");
                }
            }
            else
            {
                // Outside Windows, whether Avalonia renders with Vulkan is read via reflection
                // from its interop object.
                IsVulkanBackend = IsVulkanGpuInterop(_gpuInterop);
                if (!IsVulkanBackend)
                {
                    // OpenGL on Wayland does not support sharing memory
                    var sessionType = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
                    // With a non-Vulkan backend on a Wayland session, shared textures are refused
                    // as the existing comment states.
                    if (sessionType != null && sessionType.Contains("wayland", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error?.Write(ClassName, "SharedTexture in not supported on wayland when Avalonia is not using Vulkan backend. Please use Avalonia with Vulkan backend to use SharedTexture.");
                        return;
                    }
                }

                // The POSIX path needs opaque file descriptors for both images and semaphores.
                if (!_gpuInterop.SupportedImageHandleTypes.Contains("VulkanOpaquePosixFileDescriptor"))
                {
                    Log.Error?.Write(ClassName, "Image sharing is not supported by the current backend; supported handle types: " + string.Join(',', _gpuInterop.SupportedImageHandleTypes));
                    return;
                }
                if (!_gpuInterop.SupportedSemaphoreTypes.Contains("VulkanOpaquePosixFileDescriptor"))
                {
                    Log.Error?.Write(ClassName, "Image sharing is not supported by the current backend; supported external semaphores types: " + string.Join(',', _gpuInterop.SupportedSemaphoreTypes));
                    return;
                }

                // HasFlag with both flags combined is true only when both file descriptor
                // extensions are enabled.
                if (GpuDevice != null && !GpuDevice.EnabledDeviceExtensions.HasFlag(SupportedDeviceExtensions.KhrExternalMemoryFd | SupportedDeviceExtensions.KhrExternalSemaphoreFd))
                {
                    Log.Error?.Write(ClassName, "Image sharing cannot be enabled because the VulkanDevice was created without VK_KHR_external_memory_fd and VK_KHR_external_semaphore_fd extensions enabled");
                    return;
                }

                // On this path both handle types are always file descriptors, so semaphores are
                // used here.
                externalMemoryHandleFlags = ExternalMemoryHandleTypeFlags.OpaqueFd;
                externalSemaphoreHandleFlags = ExternalSemaphoreHandleTypeFlags.OpaqueFd;
            }


            // When a device already exists, it must be the same adapter Avalonia renders with:
            // checked by LUID, otherwise by UUID; with neither identifier valid the check is
            // skipped.
            if (GpuDevice != null)
            {
                // LUID and UUID values are only present if importing shared objects on the same device/adapter is possible.
                if (_gpuInterop.DeviceLuid != null && GpuDevice.PhysicalDeviceDetails.IsDeviceLUIDValid)
                {
                    // The same byte conversion as in GetCompositionGpuInterop, so the values are
                    // directly comparable.
                    var avaloniaRendererLUID = BitConverter.ToUInt64(_gpuInterop.DeviceLuid);
                    if (avaloniaRendererLUID != GpuDevice.PhysicalDeviceDetails.DeviceLUID)
                    {
                        Log.Error?.Write(ClassName, $"Cannot use shared texture because the default Avalonia graphic card (LUID: 0x{avaloniaRendererLUID:X}) is different that the Vulkan graphic card ('{GpuDevice.GpuName}' LUID: 0x{GpuDevice.PhysicalDeviceDetails.DeviceLUID:X}).");
                        return;
                    }
                }
                else if (_gpuInterop.DeviceUuid != null && GpuDevice.PhysicalDeviceDetails.IsDeviceUUIDValid && GpuDevice.PhysicalDeviceDetails.DeviceUUID != null)
                {
                    if (!_gpuInterop.DeviceUuid.AsSpan().SequenceEqual(GpuDevice.PhysicalDeviceDetails.DeviceUUID))
                    {
                        Log.Error?.Write(ClassName, $"Cannot use shared texture because the default Avalonia graphic card (UUID: {string.Join(',', _gpuInterop.DeviceUuid)}) is different that the Vulkan graphic card ('{GpuDevice.GpuName}' UUID: {string.Join(',', GpuDevice.PhysicalDeviceDetails.DeviceUUID)}).");
                        return;
                    }
                }
            }


            // Windows with DirectX backend: create a DirectX 11 device to share the rendered images with Avalonia
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                !IsVulkanBackend &&
                gotSystemInterop)
            {
                // The D3D11 device is created on the Vulkan device's adapter when its LUID is
                // valid, with the GPU name as debug name; otherwise 0 and null are passed.
                ulong gpuInteropAdapterLUID;
                string? gpuDebugName;
                if (GpuDevice != null && GpuDevice.PhysicalDeviceDetails.IsDeviceLUIDValid)
                {
                    gpuInteropAdapterLUID = GpuDevice.PhysicalDeviceDetails.DeviceLUID;
                    gpuDebugName = GpuDevice.GpuName;
                }
                else
                {
                    gpuInteropAdapterLUID = 0;
                    gpuDebugName = null;
                }

                // A failed or null D3D11 device ends the attempt without setting the initialized
                // flag.
                if (!D3D11Device.TryCreate(gpuInteropAdapterLUID, gpuDebugName, CreateOptions.CreateDebugDirectXDevice, out _d3D11Device, out _directXContext) || _d3D11Device.IsNull)
                    return;

                // The pool owns the D3D11 images given to Avalonia through the drawing surface;
                // CopySwapChainImageToAvalonia picks the D3D path whenever it exists.
                _d3D11ImagePool = new D3D11ImagePool(_d3D11Device, _gpuInterop, _compositionDrawingSurface);
            }

            // With AlwaysUseCustomSharedImage the handle types stay None, so InitializeSceneView
            // creates a single-image swap chain without shareable images.
            if (!AlwaysUseCustomSharedImage)
            {
                _externalMemoryHandleType = externalMemoryHandleFlags;
                _externalSemaphoreHandleType = externalSemaphoreHandleFlags;
            }

            // Set only after every check passed, which is what Render, OnAvaloniaControlLoaded and
            // IsPresentationTypeSupportedInternal test.
            _isAvaloniaGpuInteropInitialized = true;
            Log.Info?.Write(ClassName, Id, "AvaloniaGpuInterop initialized");

            // When the visual has no area yet, another Render is requested;
            // UpdateAvaloniaVulkanTexture then sizes it from Bounds.
            if (!(_avaloniaCompositionSurface.Size.X > 0) || !(_avaloniaCompositionSurface.Size.Y > 0))
                InvalidateVisual();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and leave the interop uninitialized, which makes
            // OnAvaloniaControlLoaded fall back to WriteableBitmap.
            Log.Error?.Write(ClassName, "Error InitializeAvaloniaGpuInterop: " + ex.Message, ex);
        }
        finally
        {
            _isInitializingAvaloniaGpuInterop = false;
            _wasAvaloniaGpuInteropInitializationAttempted = true;
        }
    }

    /// <summary>
    /// The private fields are looked up by name, which trimming analysis cannot follow, hence the
    /// suppressed IL2075 warning.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2075")]
    private bool IsVulkanGpuInterop(ICompositionGpuInterop gpuInterop)
    {
        try
        {
            // Walks the private _context and _gpu fields of Avalonia's interop object and checks
            // the GPU object's type name; any missing field, null value or exception gives false.
            var contextField = gpuInterop.GetType().GetField(
                "_context",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (contextField != null)
            {
                var gpuContext = contextField.GetValue(gpuInterop);

                if (gpuContext != null)
                {
                    var gpuContextFieldInfo = gpuContext.GetType().GetField(
                        "_gpu",
                        BindingFlags.NonPublic | BindingFlags.Instance);

                    if (gpuContextFieldInfo != null)
                    {
                        var gpu = gpuContextFieldInfo.GetValue(gpuContext);
                        if (gpu != null)
                        {
                            // Only the type name VulkanSkiaGpu counts as the Vulkan backend.
                            return gpu.GetType().Name == "VulkanSkiaGpu";
                        }
                    }
                }
            }
        }
        catch { }

        // Reached when any step of the reflection walk fails.
        return false;
    }

    /// <summary>
    /// Formats bytes as '#' followed by two uppercase hex digits per byte; for example, 0x0A, 0xFF
    /// becomes "#0AFF".
    /// </summary>
    private static string HexBytes(byte[]? bytes)
    {
        if (bytes == null)
            return "<null>";

        // Capacity is 1 for '#' plus 2 characters per byte.
        var sb = new System.Text.StringBuilder(1 + bytes.Length * 2);
        sb.Append('#');

        for (var i = 0; i < bytes.Length; i++)
            sb.Append(bytes[i].ToString("X2"));

        return sb.ToString();
    }

    private void UpdateAvaloniaVulkanTexture()
    {
        // Nothing is shared before the surface visual exists or while the control has no area.
        if (_avaloniaCompositionSurface == null || Bounds.IsEmpty())
            return;

        // The TopLevel provides the render scaling, which is needed to compare the swap chain size
        // with the pixel size.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            Log.Trace?.Write(ClassName, Id, "Skipped updating SharedTexture because TopLevel control is null");
            return;
        }

        // Pixel size of the control, which the copy paths compare with the swap chain size to
        // detect a pending resize.
        var renderingSize = PixelSize.FromSize(Bounds.Size, topLevel.RenderScaling);

        // The visual is resized to the current Bounds in DIPs before each frame is delivered.
        _avaloniaCompositionSurface.Size = new Avalonia.Vector((float)Bounds.Width, (float)Bounds.Height);
        CopySwapChainImageToAvalonia(renderingSize);
    }

    private void CopySwapChainImageToAvalonia(PixelSize renderingSize)
    {
        // The same SceneView frame is not sent twice, for example when Avalonia renders without a
        // new frame.
        if (_lastCopiedFrameNumber == SceneView.FrameNumber)
        {
            Log.Trace?.Write(ClassName, Id, $"{_lastCopiedFrameNumber} Vulkan frame already copied to shared texture");
            return;
        }

        // The D3D11 pool exists only on Windows with a D3D11 backend and takes priority over the
        // Vulkan paths.
        if (_d3D11ImagePool != null)
        {
            CopySwapChainImageToD3D(renderingSize);
        }
        else if (SceneView.SwapChain is { SharedHandleType: not 0 })
        {
            // A swap chain created with a shared handle type lets its own images be imported, so
            // no copy is made.
            CopySharedSwapChainImageToAvalonia(renderingSize);
        }
        else
        {
            // Otherwise the frame is copied into a separate exportable image.
            CopyToSharedVulkanImageAndImportToAvalonia(renderingSize);
        }

        // Recorded even when the selected path returned early, so that frame is not attempted
        // again.
        _lastCopiedFrameNumber = SceneView.FrameNumber;
    }

    private unsafe void CopyToSharedVulkanImageAndImportToAvalonia(PixelSize renderingSize)
    {
        var gpuDevice = GpuDevice;

        // Returns without sharing when any object needed for the copy or the import is missing.
        if (gpuDevice == null || SceneView.SwapChain == null || _gpuInterop == null || _compositionDrawingSurface == null || SceneView.RenderingContext == null)
        {
            return;
        }

        var width = renderingSize.Width;
        var height = renderingSize.Height;

        // A size mismatch means a resize is pending, so this frame is skipped instead of copying
        // mismatched images.
        if (SceneView.SwapChain.Size.Width != width || SceneView.SwapChain.Size.Height != height)
        {
            Log.Trace?.Write(ClassName, Id, $"Skipping rendering shared texture because the SwapChain size ({SceneView.SwapChain.Size.Width} x {SceneView.SwapChain.Size.Height}) is not the same as render size ({width} x {height}).");
            return;
        }


        // A size change disposes the intermediate image together with its semaphores and back
        // buffers, and it is recreated below at the new size.
        if (_sharedVulkanImage.IsNotNull())
        {
            if (_sharedTextureWidth != width || _sharedTextureHeight != height)
            {
                _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: false, destroyCommandPool: false, resetDirectX: true);
            }
        }

        ExternalMemoryHandleTypeFlags externalMemoryHandleType;
        string avaloniaExternalImageType;

        // Vulkan on Windows uses NT handles; every other case uses opaque POSIX file descriptors.
        if (IsVulkanBackend && OperatingSystem.IsWindows())
        {
            externalMemoryHandleType = ExternalMemoryHandleTypeFlags.OpaqueWin32;
            avaloniaExternalImageType = "VulkanOpaqueNtHandle";
        }
        else
        {
            externalMemoryHandleType = ExternalMemoryHandleTypeFlags.OpaqueFd;
            avaloniaExternalImageType = "VulkanOpaquePosixFileDescriptor";
        }

        // This path uses exactly one slot with the chosen handle type; a slot array from the other
        // path, or a different handle type, is replaced after disposing the back buffers.
        if (_sharedSwapChain == null || _sharedSwapChain.Length != 1 || _sharedSwapChain[0].memoryHandleType != externalMemoryHandleType)
        {
            _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: false, resetInterop: false, destroyCommandPool: false, resetDirectX: false);

            _sharedSwapChain = new ImageSlot[1];
            _sharedSwapChain[0] = new ImageSlot(externalMemoryHandleType);
        }


        // The single slot holds the shared handle, the imported Avalonia image and any semaphores.
        var imageSlot = _sharedSwapChain[0];

        // The image is created lazily and only for a positive size.
        if (_sharedVulkanImage.IsNull() && width > 0 && height > 0)
        {
            var imageCreateFlags = default(ImageCreateFlags);
            var imageUsageFlags = ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled;

            // On vendor 0x8086 the image also gets MutableFormat and ColorAttachment usage.
            if (gpuDevice.PhysicalDeviceDetails.DeviceProperties.VendorID == 0x8086)
            {
                // Intel GPU
                imageCreateFlags = ImageCreateFlags.MutableFormat;
                imageUsageFlags |= ImageUsageFlags.ColorAttachment;
            }

            SharedHandle sharedHandle;
            try
            {
                var imageName = string.IsNullOrEmpty(Name) ? "SharedVulkanTexture" : Name + "_SharedVulkanTexture";
                // A false return leaves the image and memory outputs unusable, so the flag makes
                // Render fall back.
                if (!VulkanSharedTextureHelper.CreateSharedVulkanTexture(gpuDevice, width, height, SceneView.SwapChainFormat, ImageTiling.Optimal, imageUsageFlags, externalMemoryHandleType, true, imageCreateFlags, imageName, out _sharedVulkanImage, out _sharedVulkanTextureInfo))
                {
                    _sharedTextureWasNotCopied = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error?.Write(ClassName, Id, "Failed to create shared Vulkan texture: " + ex.Message, ex);
                _sharedVulkanTextureInfo = null;
            }


            // Reached after an exception; the outputs are reset and Render falls back.
            if (_sharedVulkanTextureInfo == null)
            {
                _sharedVulkanImage = Telrabex.Vulkan.Image.Null;
                _sharedVulkanTextureInfo = null;
                _sharedTextureWasNotCopied = true;
                return;
            }

            // The stored size lets the next frame detect a resize.
            _sharedTextureWidth = width;
            _sharedTextureHeight = height;
            _isFirstFrameToShare = true;

            // The image memory is exported as a handle that Avalonia can import; the kind matches
            // the platform choice above.
            if (externalMemoryHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd)
                sharedHandle = SharedFdHandle.Create(gpuDevice, _sharedVulkanTextureInfo.DeviceMemory);
            else
                sharedHandle = SharedWin32Handle.Create(gpuDevice, _sharedVulkanTextureInfo.DeviceMemory);

            // Without a valid handle nothing can be imported, so the new image is released again
            // and Render falls back.
            if (sharedHandle.IsInvalid)
            {
                _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: false, destroyCommandPool: false, resetDirectX: true);

                Log.Error?.Write(ClassName, Id, "Cannot created SharedHandle from shared vulkan image");
                _sharedTextureWasNotCopied = true;
                return;
            }

            // Any previous handle is disposed before replacing it, so the old export does not stay
            // open.
            if (imageSlot.sharedHandle != null && !imageSlot.sharedHandle.IsInvalid)
                imageSlot.sharedHandle.Dispose();

            imageSlot.sharedHandle = sharedHandle;
            // The new handle refers to new memory, so the cached Avalonia import no longer
            // applies.
            imageSlot.importedImage = null; // Avalonia image is imported again below

            _usedExternalMemoryHandleType = externalMemoryHandleType;
        }

        // Copy and import happen only while the slot holds a valid handle.
        if (imageSlot.sharedHandle != null && !imageSlot.sharedHandle.IsInvalid)
        {
            _watch.Restart();

            ImageLayout imageLayout;
            AccessFlags imageAccessFlags;
            PipelineStageFlags imagePipelineStage;

            // The first copy starts from the Undefined layout; later copies start from
            // TransferSrcOptimal because each copy leaves the image in that layout.
            if (_isFirstFrameToShare)
            {
                imageLayout = ImageLayout.Undefined;
                imageAccessFlags = AccessFlags.None;
                imagePipelineStage = PipelineStageFlags.TopOfPipe;
            }
            else
            {
                imageLayout = ImageLayout.TransferSrcOptimal;
                imageAccessFlags = AccessFlags.TransferRead;
                imagePipelineStage = PipelineStageFlags.Transfer;
            }

            // Created on first use with transient, resettable buffers on the graphics queue
            // family.
            if (_commandPool.IsNull())
            {
                Log.Trace?.Write(ClassName, Id, "Creating CommandPool to copy to shared image");
                _commandPool = gpuDevice.CreateCommandPool(gpuDevice.QueueFamilyIndices.GraphicsFamily, "CopyToSharedTextureCommandPool", CommandPoolCreateFlags.Transient | CommandPoolCreateFlags.ResetCommandBuffer);
            }

            // A new primary command buffer is made for each frame and freed after submission.
            var commandBuffer = gpuDevice.CreateCommandBuffer(_commandPool, "CopyToSharedTextureCommandBuffer", CommandBufferLevel.Primary);

            Log.Trace?.Write(ClassName, Id, $"Start coping SwapChain index {SceneView.RenderingContext.CurrentSwapChainImageIndex} to shared texture");

            // Make sure that Avalonia is not using the image - wait for the task to finish
            if (_beforeUpdateTask != null && !_beforeUpdateTask.IsCompleted && !_beforeUpdateTask.IsFaulted)
            {
                // Blocks the calling thread until Avalonia's previous update has finished with the
                // image.
                _beforeUpdateTask.Wait();

                // The device is checked again after the blocking wait, and the copy is abandoned
                // if it was disposed meanwhile.
                if (gpuDevice == null || gpuDevice.IsDisposed || gpuDevice.Device.IsNull())
                    return;
            }

            // One-time submit, since the command buffer records a single copy.
            gpuDevice.BeginCommandsBuffer(commandBuffer, CommandBufferUsageFlags.OneTimeSubmit);

            // Copies the current swap chain image into the shared image and leaves the shared
            // image in TransferSrcOptimal.
            SceneView.SwapChain.AddCopyImageCommands(commandBuffer, SceneView.RenderingContext.CurrentSwapChainImageIndex, _sharedVulkanImage,
                imageLayout, imageAccessFlags, imagePipelineStage,  // Original image layout
                ImageLayout.TransferSrcOptimal);                    // New image layout

            // On the first frame no wait semaphore is passed; later frames wait on the slot's
            // availableSemaphore.
            var waitSemaphore = _isFirstFrameToShare ? Semaphore.Null : imageSlot.availableSemaphore;

            try
            {
                // Submits on the graphics queue and signals the slot's finishedSemaphore.
                gpuDevice.EndCommandBuffer(commandBuffer, gpuDevice.GraphicsQueue, true, true, waitSemaphore, imageSlot.finishedSemaphore);
            }
            catch (VulkanException vulkanException)
            {
                Log.Error?.Write(ClassName, Id, "Error copying rendered image to shared Avalonia image: " + vulkanException.Message + ". Changing PresentationType to WritableBitmap", vulkanException);
                // The fallback runs on the UI thread at Normal priority, because Render may be in
                // progress on the current call stack.
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _presentationType = FallbackPresentationType;
                        OnPresentationTypeChanged("Error coping rendered image to shared image: " + vulkanException.Message);

                        _ = CleanupAvaloniaResources(removeVisual: true, clearFrameCopier: true, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: true, destroyCommandPool: false, resetDirectX: false);
                        UpdateImage(false, true);
                    },
                    DispatcherPriority.Normal);
                return;
            }

            // The command buffer is freed as soon as EndCommandBuffer returns.
            gpuDevice.Vk.FreeCommandBuffers(gpuDevice.Device, _commandPool, 1, &commandBuffer);

            Log.Trace?.Write(ClassName, Id, "VulkanSwapChain copied to shared texture");
            // Later frames copy from TransferSrcOptimal as set above.
            _isFirstFrameToShare = false;

            // The stopwatch is read while still running, so the time includes the wait for
            // Avalonia's previous update.
            if (SceneView.Statistics != null)
            {
                var renderTime = _watch.Elapsed.TotalMilliseconds;
                SceneView.Statistics.FrameCopyTimeMs += renderTime;
            }

            // Import shared image to Avalonia
            var importedSharedImage = imageSlot.importedImage;
            // The import is cached in the slot and repeated only after the handle changes.
            if (importedSharedImage == null && _sharedVulkanTextureInfo != null)
            {
                // Format follows SceneView.Format, and the memory size comes from the allocation,
                // which can be larger than width × height × 4.
                var avaloniaImageProperties = new PlatformGraphicsExternalImageProperties()
                {
                    Format = SceneView.Format == StandardBitmapFormats.Rgba ? PlatformGraphicsExternalImageFormat.R8G8B8A8UNorm : PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                    Width = width,
                    Height = height,
                    MemorySize = (ulong)_sharedVulkanTextureInfo.Size,
                    TopLeftOrigin = true
                };

                // The handle type string must match the kind of handle exported above.
                var nativeHandle = new PlatformHandle(imageSlot.sharedHandle.Handle, avaloniaExternalImageType);

                // Avalonia imports the memory as an image on its own device; the result is reused
                // for every following frame.
                importedSharedImage = _gpuInterop.ImportImage(nativeHandle, avaloniaImageProperties);
                imageSlot.importedImage = importedSharedImage;

                Log.Trace?.Write(ClassName, Id, "Imported Vulkan shared image to AvaloniaGpuInterop");
            }

            if (importedSharedImage != null)
            {
                // With both semaphores set, Avalonia waits on finishedSemaphore before reading and
                // signals availableSemaphore when done, which the next copy waits on.
                if (imageSlot.availableSemaphore.IsNotNull() && imageSlot.finishedSemaphore.IsNotNull())
                {
                    // Imported semaphores are cached in _importedSemaphores, so each Vulkan
                    // semaphore is exported and imported once.
                    var importedSemaphoreImageAvailable = TryGetImportedSemaphore(imageSlot.availableSemaphore);
                    if (importedSemaphoreImageAvailable == null)
                        importedSemaphoreImageAvailable = GetImportedSemaphore(imageSlot.availableSemaphore, externalMemoryHandleType, _gpuInterop, gpuDevice);

                    var importedSemaphoreRenderFinished = TryGetImportedSemaphore(imageSlot.finishedSemaphore);
                    if (importedSemaphoreRenderFinished == null)
                        importedSemaphoreRenderFinished = GetImportedSemaphore(imageSlot.finishedSemaphore, externalMemoryHandleType, _gpuInterop, gpuDevice);

                    // The returned task is stored so the next copy and the cleanup can wait for
                    // Avalonia to finish with the image.
                    _beforeUpdateTask = _compositionDrawingSurface.UpdateWithSemaphoresAsync(importedSharedImage, importedSemaphoreRenderFinished, importedSemaphoreImageAvailable);
                    Log.Trace?.Write(ClassName, Id, "AvaloniaGpuInterop.UpdateWithSemaphoresAsync");
                }
                else
                {
                    // Without semaphores the surface is updated with the image only.
                    _beforeUpdateTask = _compositionDrawingSurface.UpdateAsync(importedSharedImage);
                    Log.Trace?.Write(ClassName, Id, "AvaloniaGpuInterop.UpdateAsync");
                }
            }
        }
    }


    /// <summary>
    /// Shares the SceneView's own swap chain images with Avalonia without copying; each slot tracks
    /// one imported image, its synchronization objects and Avalonia's pending update.
    /// </summary>
    private void CopySharedSwapChainImageToAvalonia(PixelSize renderingSize)
    {
        var gpuDevice = GpuDevice;
        var swapChain = SceneView.SwapChain;
        var swapChainImages = swapChain?.GpuImages;

        // Returns when any object needed for the import is missing.
        if (gpuDevice == null || swapChain == null || swapChainImages == null || _gpuInterop == null || _compositionDrawingSurface == null || SceneView.RenderingContext == null)
        {
            return;
        }

        var width = renderingSize.Width;
        var height = renderingSize.Height;
        var externalMemoryHandleType = swapChain.SharedHandleType;
        var backbufferIndex = SceneView.RenderingContext.CurrentSwapChainImageIndex;

        // A size mismatch means a resize is pending; the frame is skipped.
        if (swapChain.Size.Width != width || swapChain.Size.Height != height)
        {
            Log.Trace?.Write(ClassName, Id, $"Skipping rendering shared texture because the SwapChain size ({swapChain.Size.Width} x {swapChain.Size.Height}) is not the same as render size ({width} x {height}).");
            return;
        }

        // A zero-sized swap chain has nothing to share.
        if (width <= 0 || height <= 0)
        {
            Log.Trace?.Write(ClassName, Id, $"Skipping rendering shared texture because the size is zero ({width} x {height}).");
            return;
        }

        // Records whether the cleanup below already released the old slots, to avoid a second
        // cleanup.
        var cleanupBackBuffers = false;
        if (_sharedVulkanImage.IsNotNull())
        {
            _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: false, destroyCommandPool: false, resetDirectX: true);
            cleanupBackBuffers = true;
        }


        // One slot per swap chain image; a new image count or handle type rebuilds the array and
        // restarts at index 0.
        if (_sharedSwapChain == null || _sharedSwapChain.Length != swapChain.ImagesCount || _sharedSwapChain[0].memoryHandleType != externalMemoryHandleType)
        {
            // Old slots hold imported images and semaphores that must be released, unless the
            // cleanup above already did that.
            if (_sharedSwapChain != null && !cleanupBackBuffers)
                _ = CleanupAvaloniaResources(removeVisual: false, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: false, destroyCommandPool: false, resetDirectX: false);

            _sharedSwapChain = new ImageSlot[swapChain.ImagesCount];
            for (var i = 0; i < swapChain.ImagesCount; i++)
            {
                _sharedSwapChain[i] = new ImageSlot(externalMemoryHandleType);
            }

            _sharedSwapChainIndex = 0;
        }


        // The slot is chosen round-robin rather than by back buffer index, so the handle stored in
        // a slot may change between frames.
        var swapChainIndex = _sharedSwapChainIndex;
        var imageSlot = _sharedSwapChain[swapChainIndex];

        // Handle of the back buffer that was just rendered.
        var sharedHandle = swapChain.GetSharedHandle(backbufferIndex);
        if (sharedHandle.IsInvalid)
        {
            Log.Error?.Write(ClassName, Id, "Cannot created SharedHandle from shared SwapChain image");
            _sharedTextureWasNotCopied = true;
            return;
        }

        // A changed handle means this slot must point to the current back buffer.
        if (imageSlot.sharedHandle != sharedHandle)
        {
            // When the handle is already used by another slot, swap the handles and imported images of the two slots
            var copyHandles = false;
            // If another slot holds this handle, the handles and imported images of the two slots
            // are swapped, so each handle keeps its import. For example, slot 0 holding H1, slot 1
            // holding H0 and a frame in H0 leaves slot 0 with H0 and slot 1 with H1.
            if (imageSlot.sharedHandle != null)
            {
                for (int i = 0; i < _sharedSwapChain.Length; ++i)
                {
                    if (i != swapChainIndex && _sharedSwapChain[i].sharedHandle == sharedHandle)
                    {
                        _sharedSwapChain[i].sharedHandle = imageSlot.sharedHandle;
                        imageSlot.sharedHandle = sharedHandle;

                        (imageSlot.importedImage, _sharedSwapChain[i].importedImage) =
                            (_sharedSwapChain[i].importedImage, imageSlot.importedImage);

                        copyHandles = true;
                        break;
                    }
                }
            }

            // A handle held by no other slot is stored here and imported below.
            if (!copyHandles)
            {
                imageSlot.sharedHandle = sharedHandle;
                imageSlot.importedImage = null; // Avalonia image is imported again below
            }
        }

        // The semaphore handle type follows the memory handle type: file descriptors for OpaqueFd,
        // Win32 handles otherwise.
        var externalSemaphoreHandleType = externalMemoryHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd ? ExternalSemaphoreHandleTypeFlags.OpaqueFd : ExternalSemaphoreHandleTypeFlags.OpaqueWin32;

        // Waiting on the previous frame is forced when no semaphore handle type was chosen during
        // interop setup.
        bool waitForPreviousFrame = WaitForSharpEngineToFinishRendering;
        if (!waitForPreviousFrame && _externalSemaphoreHandleType == ExternalSemaphoreHandleTypeFlags.None)
            waitForPreviousFrame = true;

        // Set only when new semaphores are created below, so their first submission does not wait
        // on a semaphore nothing has signaled yet.
        bool areSemaphoresCreated = false;

        // In overlapping mode the slot uses the SceneView's semaphores, so Avalonia and SceneView
        // synchronize on the same objects.
        if (!waitForPreviousFrame && _externalSemaphoreHandleType != ExternalSemaphoreHandleTypeFlags.None)
        {
            // Use the same semaphores as SceneView
            SceneView.SetImageAvailableSemaphoreFrameNumber(swapChainIndex, SceneView.FrameNumber);
            // The frame number is set for this slot index first, then the semaphore pair is
            // fetched from the SceneView.
            imageSlot.availableSemaphore = SceneView.GetImageAvailableSemaphore();
            imageSlot.finishedSemaphore = SceneView.GetRenderFinishedSemaphore();
        }
        else if (imageSlot.availableSemaphore.IsNull() || imageSlot.finishedSemaphore.IsNull())
        {
            // In waiting mode each slot creates its own exportable pair once and reuses it.
            imageSlot.availableSemaphore = gpuDevice.CreateSemaphore("GpuInteropImageAvailableSemaphore", externalSemaphoreHandleType);
            imageSlot.finishedSemaphore = gpuDevice.CreateSemaphore("GpuInteropRenderFinishedSemaphore", externalSemaphoreHandleType);
            areSemaphoresCreated = true;
        }

        // Records the handle type now in use.
        _usedExternalMemoryHandleType = externalMemoryHandleType;


        if (imageSlot.sharedHandle != null && !imageSlot.sharedHandle.IsInvalid)
        {
            // Created on first use; it holds the layout transition command buffers of
            // SwitchSharedHandle.
            if (_commandPool.IsNull())
            {
                Log.Trace?.Write(ClassName, Id, "Creating CommandPool to copy to shared image");
                _commandPool = gpuDevice.CreateCommandPool(gpuDevice.QueueFamilyIndices.GraphicsFamily, "TransitionSwapChainImageLayoutCommandPool", CommandPoolCreateFlags.Transient | CommandPoolCreateFlags.ResetCommandBuffer);
            }

            // In waiting mode SwitchSharedHandle waits for Avalonia and transitions the image;
            // true means the device is gone or submission failed, so nothing is handed to
            // Avalonia.
            if (waitForPreviousFrame && SwitchSharedHandle(imageSlot, gpuDevice, swapChainIndex, swapChain, backbufferIndex, areSemaphoresCreated))
                return;

            // Import shared image to Avalonia
            var importedSharedImage = imageSlot.importedImage;
            // The cached import of this slot is reused unless the handle changed above.
            if (importedSharedImage == null)
            {
                // Format follows SceneView.Format; the memory size is the size of the back
                // buffer's memory.
                var avaloniaImageProperties = new PlatformGraphicsExternalImageProperties()
                {
                    Format = SceneView.Format == StandardBitmapFormats.Rgba ? PlatformGraphicsExternalImageFormat.R8G8B8A8UNorm : PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                    Width = width,
                    Height = height,
                    MemorySize = (ulong)swapChainImages[backbufferIndex].ImageMemory.Size,
                    TopLeftOrigin = true
                };

                // The type string must match the handle kind exported by the swap chain.
                var avaloniaExternalImageType = externalMemoryHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd ? "VulkanOpaquePosixFileDescriptor" : "VulkanOpaqueNtHandle";
                var nativeHandle = new PlatformHandle(imageSlot.sharedHandle.Handle, avaloniaExternalImageType);

                importedSharedImage = _gpuInterop.ImportImage(nativeHandle, avaloniaImageProperties);
                imageSlot.importedImage = importedSharedImage;

                Log.Trace?.Write(ClassName, Id, "Imported shared SwapChain image to AvaloniaGpuInterop");
            }


            // With semaphores Avalonia waits for rendering to finish and signals when the image is
            // free again.
            if (imageSlot.availableSemaphore.IsNotNull() && imageSlot.finishedSemaphore.IsNotNull())
            {
                var importedSemaphoreImageAvailable = TryGetImportedSemaphore(imageSlot.availableSemaphore);
                if (importedSemaphoreImageAvailable == null)
                    importedSemaphoreImageAvailable = GetImportedSemaphore(imageSlot.availableSemaphore, externalMemoryHandleType, _gpuInterop, gpuDevice);

                var importedSemaphoreRenderFinished = TryGetImportedSemaphore(imageSlot.finishedSemaphore);
                if (importedSemaphoreRenderFinished == null)
                    importedSemaphoreRenderFinished = GetImportedSemaphore(imageSlot.finishedSemaphore, externalMemoryHandleType, _gpuInterop, gpuDevice);

                // Avalonia's task is kept in the slot so SwitchSharedHandle and the cleanup can
                // wait for it.
                imageSlot.copyTask = _compositionDrawingSurface.UpdateWithSemaphoresAsync(importedSharedImage, importedSemaphoreRenderFinished, importedSemaphoreImageAvailable);
                // The task is registered with the SceneView under the current frame number as its
                // before-submit task.
                SceneView.SetBeforeSubmitTask(SceneView.FrameNumber, imageSlot.copyTask);

                Log.Trace?.Write(ClassName, Id, "AvaloniaGpuInterop.UpdateWithSemaphoresAsync");
            }
            else
            {
                // Without semaphores only the image is given to Avalonia, which is valid in
                // waiting mode because SwitchSharedHandle already synchronized.
                imageSlot.copyTask = _compositionDrawingSurface.UpdateAsync(importedSharedImage);
                Log.Trace?.Write(ClassName, Id, $"AvaloniaGpuInterop.UpdateAsync importedSharedImage: (shared handle: 0x{imageSlot.sharedHandle.Handle:X}; swap chain image: 0x{swapChainImages[backbufferIndex].Image.Handle:X})");
            }

            // Advances to the next slot; with 2 slots the index goes 0, 1, 0, and so on.
            _sharedSwapChainIndex = (_sharedSwapChainIndex + 1) % _sharedSwapChain.Length;
        }
    }


    /// <summary>
    /// Used in waiting mode: waits until Avalonia and the GPU are done with the slot, then moves
    /// the back buffer into TransferSrcOptimal with one submission; true tells the caller to stop
    /// handling this frame.
    /// </summary>
    private unsafe bool SwitchSharedHandle(ImageSlot imageSlot, VulkanDevice gpuDevice, int swapChainIndex, GpuSwapChain swapChain, int backbufferIndex, bool skipWaitSemaphore)
    {
        // Wait until Avalonia has finished using the previous image in this slot
        var copyTask = imageSlot.copyTask;
        // Avalonia's last update of this slot is waited on before the image is reused.
        if (copyTask != null && !copyTask.IsCompleted && !copyTask.IsFaulted)
        {
            // Blocking wait on the calling thread; the slot's task is cleared afterwards.
            copyTask.Wait();
            imageSlot.copyTask = null;

            // when the PresentationType is changed when waiting for the task - then the GpuDevice will be null
            if (GpuDevice == null || GpuDevice.IsDisposed || GpuDevice.Device.IsNull())
                return true;
        }

        // The fence guards the slot's previous submission when one was attached; it is waited on
        // before the command buffer is reused.
        var fence = imageSlot.fence;
        if (fence.IsNotNull())
            gpuDevice.WaitForFence(fence, 3000000000, true);

        // A command buffer left in the slot from earlier is freed before a new one is made.
        var commandBuffer = imageSlot.commandBuffer;
        if (commandBuffer.IsNotNull())
            gpuDevice.Vk.FreeCommandBuffers(gpuDevice.Device, _commandPool, 1, &commandBuffer);

        commandBuffer = gpuDevice.CreateCommandBuffer(_commandPool, "TransitionSwapChainImageLayoutCommandBuffer", CommandBufferLevel.Primary);
        Log.Trace?.Write(ClassName, Id, $"Start transition SwapChain Image to TransferSrcOptimal layout; gpuInteropResourceIndex: {swapChainIndex}");

        // One-time submit for a single barrier.
        gpuDevice.BeginCommandsBuffer(commandBuffer, CommandBufferUsageFlags.OneTimeSubmit);

        // A barrier alone moves the back buffer into TransferSrcOptimal; no pixels are copied on
        // this path.
        swapChain.InsertImageMemoryBarrier(commandBuffer, backbufferIndex, ImageLayout.TransferSrcOptimal);

        // A semaphore created in this call has not been signaled yet, so waiting on it would stall
        // the queue; the wait is skipped for that submission.
        var waitSemaphore = skipWaitSemaphore ? Semaphore.Null : imageSlot.availableSemaphore;

        try
        {
            _watch.Restart();

            // Signals finishedSemaphore, which Avalonia waits on, and attaches the slot's fence.
            gpuDevice.EndCommandBuffer(commandBuffer, gpuDevice.GraphicsQueue, true, true, waitSemaphore, imageSlot.finishedSemaphore, imageSlot.fence);
        }
        catch (VulkanException vulkanException)
        {
            Log.Error?.Write(ClassName, Id, "Error copying rendered image to shared Avalonia image: " + vulkanException.Message + ". Changing PresentationType to WritableBitmap", vulkanException);

            // Switching presentation type is marshalled to the UI thread; true stops the caller
            // from importing this frame.
            _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _presentationType = FallbackPresentationType;
                    OnPresentationTypeChanged("Error coping rendered image to shared image: " + vulkanException.Message);

                    _ = CleanupAvaloniaResources(removeVisual: true, clearFrameCopier: false, disposeBackBuffers: true, disposeSemaphores: true, resetInterop: true, destroyCommandPool: false, resetDirectX: true);
                    UpdateImage(false, true);
                },
                DispatcherPriority.Normal);

            return true;
        }

        // Freed right after EndCommandBuffer returns.
        gpuDevice.Vk.FreeCommandBuffers(gpuDevice.Device, _commandPool, 1, &commandBuffer);

        Log.Trace?.Write(ClassName, Id, "Shared SwapChain image layout transferred to TransferSrcOptimal image layout");
        // Shares the first-frame flag with the copy path.
        _isFirstFrameToShare = false;

        if (SceneView.Statistics != null)
        {
            var renderTime = _watch.Elapsed.TotalMilliseconds;
            SceneView.Statistics.FrameCopyTimeMs += renderTime;
        }

        return false;
    }


    /// <summary>
    /// Returns the cached import for a Vulkan semaphore while its handle and import are still
    /// valid; invalid entries found on the way are removed.
    /// </summary>
    private ICompositionImportedGpuSemaphore? TryGetImportedSemaphore(Semaphore semaphore)
    {
        if (_importedSemaphores != null)
        {
            // The reverse loop lets RemoveAt run without skipping entries that have not been
            // visited yet.
            for (var i = _importedSemaphores.Count - 1; i >= 0; i--)
            {
                if (_importedSemaphores[i].Semaphore == semaphore)
                {
                    var sharedHandle = _importedSemaphores[i].SharedHandle;
                    var avaloniaImportedSemaphore = _importedSemaphores[i].ImportedSemaphore;

                    // A lost import or a closed handle makes the entry unusable; it is removed and
                    // the search continues.
                    if (!sharedHandle.IsInvalid && !avaloniaImportedSemaphore.IsLost)
                    {
                        return avaloniaImportedSemaphore;
                    }

                    // Remove invalid semaphore
                    _importedSemaphores.RemoveAt(i);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Exports a semaphore, imports it into Avalonia, and caches the triple; callers use it only
    /// after TryGetImportedSemaphore returned null.
    /// </summary>
    private ICompositionImportedGpuSemaphore GetImportedSemaphore(Semaphore semaphore, ExternalMemoryHandleTypeFlags externalMemoryHandleType, ICompositionGpuInterop gpuInterop, VulkanDevice gpuDevice)
    {
        // The list is created on first use and cleared by a cleanup with disposeSemaphores.
        _importedSemaphores ??= new List<(Semaphore Semaphore, SharedHandle SharedHandle, ICompositionImportedGpuSemaphore ImportedSemaphore)>();

        SharedHandle sharedHandle;
        string avaloniaExternalHandleType;

        // The semaphore handle kind follows the memory handle type: file descriptors with
        // OpaqueFd, NT handles otherwise.
        if (externalMemoryHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd)
        {
            avaloniaExternalHandleType = "VulkanOpaquePosixFileDescriptor";
            sharedHandle = SharedFdHandle.Create(gpuDevice, semaphore);
        }
        else
        {
            avaloniaExternalHandleType = "VulkanOpaqueNtHandle";
            sharedHandle = SharedWin32Handle.Create(gpuDevice, semaphore);
        }

        // The handle string tells Avalonia how to interpret the raw handle.
        var nativeHandle = new PlatformHandle(sharedHandle.Handle, avaloniaExternalHandleType);

        var importedSemaphore = gpuInterop.ImportSemaphore(nativeHandle);

        // The shared handle is stored with the import, so validity checks can inspect it and a
        // cleanup can dispose everything together.
        _importedSemaphores.Add((semaphore, sharedHandle, importedSemaphore));

        return importedSemaphore;
    }

    /// <summary>
    /// D3D11 path: gets a pool image for the current size, copies the Vulkan frame into the Vulkan
    /// image bound to it, and gives the image back to Avalonia through EndDraw.
    /// </summary>
    private void CopySwapChainImageToD3D(PixelSize renderingSize)
    {
        // Zero size or missing objects skip the frame.
        if (renderingSize.Width == 0 || renderingSize.Height == 0 || _d3D11ImagePool == null || GpuDevice == null || SceneView.SwapChain == null || SceneView.RenderingContext == null)
            return;

        _watch.Restart();

        // BeginDraw supplies an image of the requested pixel size; EndDraw in finally returns it
        // even on early return or exception.
        _d3D11ImagePool.BeginDraw(renderingSize, out var swapchainImage);

        try
        {
            Telrabex.Vulkan.Image vkImage;
            AccessFlags imageAccessFlags;
            ImageLayout imageLayout;
            PipelineStageFlags imagePipelineStage;

            // A pool image without a Vulkan image gets one on first use, and its first copy starts
            // from Undefined.
            if (swapchainImage.VulkanImage.IsNull())
            {
                // A failed import of the D3D11 image into Vulkan makes Render fall back.
                vkImage = swapchainImage.GetOrCreateVulkanImage(GpuDevice);

                if (vkImage.IsNull())
                {
                    _sharedTextureWasNotCopied = true;
                    return;
                }

                imageLayout = ImageLayout.Undefined;
                imageAccessFlags = AccessFlags.None;
                imagePipelineStage = PipelineStageFlags.TopOfPipe;
            }
            else
            {
                // Later copies into the same pool image start from TransferSrcOptimal, the layout
                // left by the previous copy.
                vkImage = swapchainImage.VulkanImage;
                imageLayout = ImageLayout.TransferSrcOptimal;
                imageAccessFlags = AccessFlags.TransferRead;
                imagePipelineStage = PipelineStageFlags.Transfer;
            }

            // Copies the current swap chain image and leaves the target in TransferSrcOptimal.
            SceneView.SwapChain.CopyToImage(SceneView.RenderingContext.CurrentSwapChainImageIndex, vkImage,
                imageLayout, imageAccessFlags, imagePipelineStage,  // original image layout
                ImageLayout.TransferSrcOptimal);                    // new image layout

            Log.Trace?.Write(ClassName, Id, "VulkanSwapChain copied to shared DX11 texture");
            // Also recorded by CopySwapChainImageToAvalonia after this method returns.
            _lastCopiedFrameNumber = SceneView.FrameNumber;
        }
        finally
        {
            // Runs even after the early return above, so the pool is never left mid-draw.
            _d3D11ImagePool.EndDraw();
        }

        _watch.Stop();

        if (SceneView.Statistics != null)
        {
            var renderTime = _watch.Elapsed.TotalMilliseconds;
            SceneView.Statistics.FrameCopyTimeMs += renderTime;
        }
    }

    /// <summary>
    /// Waits for and destroys each slot's fence and frees each slot's command buffer; called by the
    /// cleanup when the command pool is destroyed.
    /// </summary>
    private unsafe void DestroyAvaloniaFences()
    {
        // Without a usable device or slots there is nothing to destroy.
        if (GpuDevice == null || GpuDevice.IsDisposed || _sharedSwapChain == null)
            return;

        foreach (var imageSlot in _sharedSwapChain)
        {
            if (imageSlot.fence.IsNotNull())
            {
                // Each fence is waited on before it is destroyed, so nothing in flight still
                // refers to it.
                GpuDevice.WaitForFence(imageSlot.fence, 3000000000, false);
                GpuDevice.Vk.DestroyFence(GpuDevice.Device, imageSlot.fence, null);
                imageSlot.fence = Fence.Null;
            }

            // Slot command buffers are freed back to the shared command pool.
            var commandBuffer = imageSlot.commandBuffer;
            if (commandBuffer.IsNotNull())
            {
                GpuDevice.Vk.FreeCommandBuffers(GpuDevice.Device, _commandPool, 1, &commandBuffer);
                imageSlot.commandBuffer = CommandBuffer.Null;
            }
        }
    }

    /// <summary>
    /// Blocks until Avalonia has finished every pending surface update and, if requested, until the
    /// device is idle, so the resources freed afterwards are not in use.
    /// </summary>
    private void WaitForAvaloniaUpdateTasks(bool waitForGpu)
    {
        Log.Trace?.Write(ClassName, Id, "WaitForAvaloniaUpdateTasks");
        // Covers the intermediate copy path.
        if (_beforeUpdateTask != null && !_beforeUpdateTask.IsCompleted && !_beforeUpdateTask.IsFaulted)
        {
            _beforeUpdateTask.Wait();
        }

        // Covers the per-slot tasks of the shared swap chain path.
        if (_sharedSwapChain != null)
        {
            foreach (var imageSlot in _sharedSwapChain)
            {
                var copyTask = imageSlot.copyTask;
                if (copyTask != null && !copyTask.IsCompleted && !copyTask.IsFaulted)
                {
                    copyTask.Wait();
                    imageSlot.copyTask = null;
                }
            }
        }

        // WaitUntilIdle waits for every queue on the device, including SharpEngine's own
        // rendering.
        if (waitForGpu && GpuDevice != null && !GpuDevice.IsDisposed)
        {
            if (GpuDevice.Device.IsNotNull())
                GpuDevice.WaitUntilIdle();
        }
    }

    /// <summary>
    /// Selective teardown of shared texture resources: the flags choose what to release. The
    /// synchronous part, up to the first await, detaches fields and disposes back buffers; the
    /// awaited part disposes Avalonia imports, Vulkan images and memory, and DirectX objects; the
    /// end replays deferred attach and resize work. Most callers discard the task, so only the
    /// synchronous part completes before they continue.
    /// </summary>
    private async Task CleanupAvaloniaResources(bool removeVisual = true, bool clearFrameCopier = true, bool disposeBackBuffers = true, bool disposeSemaphores = true, bool resetInterop = true, bool destroyCommandPool = false, bool resetDirectX = false)
    {
        // Without a usable device nothing can be released, and a cleanup already running makes
        // this call return; that running cleanup handles any deferred resize.
        if (GpuDevice == null || GpuDevice.IsDisposed || GpuDevice.Device.IsNull() || _isEngineCleanupInProgress)
            return;

        // From here on Render skips drawing and attach and resize work is deferred.
        _isEngineCleanupInProgress = true;
        Log.Trace?.Write(ClassName, Id, "DisposeSharedVulkanResourcesAsync");

        // Removing the child visual stops Avalonia from composing the shared image.
        if (removeVisual && _avaloniaCompositionSurface != null)
        {
            ElementComposition.SetElementChildVisual(this, null);
            _avaloniaCompositionSurface = null;
        }

        // Everything below may free memory Avalonia or the GPU still uses, so both are waited for
        // first.
        WaitForAvaloniaUpdateTasks(waitForGpu: true);

        // The device may have been disposed during the blocking wait; the flag is cleared so later
        // cleanups are not blocked.
        if (GpuDevice == null || GpuDevice.IsDisposed || GpuDevice.Device.IsNull())
        {
            Log.Trace?.Write(ClassName, Id, "Exiting DisposeSharedVulkanResourcesAsync because GpuDevice was disposed");
            _isEngineCleanupInProgress = false;
            return;
        }

        // Released synchronously, before any await, which RenderOnTimerTick relies on when it
        // hides the control.
        if (disposeBackBuffers)
            SceneView.DisposeBackBuffers(false, false);

        // The command pool is destroyed only on full teardown, namely dispose.
        if (destroyCommandPool)
        {
            if (_commandPool.IsNotNull())
            {
                unsafe
                {
                    GpuDevice.Vk.DestroyCommandPool(GpuDevice.Device, _commandPool, null);
                }

                _commandPool = CommandPool.Null;
            }

            DestroyAvaloniaFences();
        }

        // Clear fields before awaiting so that the objects are not used while they are being disposed
        var d3D11ImagePool = _d3D11ImagePool;
        // Local copies keep the old objects so the fields can be cleared now while disposal
        // continues after the await.
        var directXTextureSet = _directXTextureSet;
        var directXContext = _directXContext;
        var d3D11Device = _d3D11Device;

        // Clearing the field makes CopySwapChainImageToAvalonia stop using the pool at once.
        if (clearFrameCopier)
            _d3D11ImagePool = null;

        // The fields are reset now; the old handles are disposed at the end.
        if (resetDirectX)
        {
            _directXTextureSet = DirectXTextureSet.Null;
            _directXContext = DirectXContext.Null;
            _d3D11Device = D3D11Device.Null;
        }

        // A null interop makes InitializeAvaloniaGpuInterop fetch a new one and create a new
        // drawing surface next time.
        if (resetInterop)
        {
            _gpuInterop = null;
            _compositionDrawingSurface = null;
            _isAvaloniaGpuInteropInitialized = false;
        }

        // Objects are collected in lists so the fields can be cleared before the await.
        var texturesToDispose = new List<ICompositionImportedGpuImage>();
        var vulkanTexturesToDispose = new List<Telrabex.Vulkan.Image>();
        var vulkanTextureInfosToDispose = new List<VulkanMemoryInfo>();

        // Every slot's handle and import are cleared regardless of flags, so the next frame
        // imports again.
        if (_sharedSwapChain != null)
        {
            foreach (var imageSlot in _sharedSwapChain)
            {
                if (imageSlot.importedImage != null)
                    texturesToDispose.Add(imageSlot.importedImage);

                imageSlot.importedImage = null;
                imageSlot.sharedHandle = null;
            }
        }

        // Captured before the await so the check below can tell whether the swap chain was
        // recreated in the meantime.
        var swapChain = SceneView.SwapChain;

        // Semaphores are collected only when disposeSemaphores is set, together with the shared
        // handles kept with them.
        var semaphoresToDispose = new List<(Semaphore Semaphore, SharedHandle SharedHandle, ICompositionImportedGpuSemaphore ImportedSemaphore)>();
        // Clearing the list makes TryGetImportedSemaphore find nothing, so semaphores are imported
        // again later.
        if (_importedSemaphores != null && _importedSemaphores.Count > 0 && disposeSemaphores)
        {
            foreach (var importedSemaphore in _importedSemaphores)
            {
                semaphoresToDispose.Add(importedSemaphore);
            }

            _importedSemaphores.Clear();
        }

        // The intermediate image is always released, so the next copy creates it again at the
        // current size.
        if (_sharedVulkanImage.IsNotNull())
        {
            vulkanTexturesToDispose.Add(_sharedVulkanImage);
            _sharedVulkanImage = Telrabex.Vulkan.Image.Null;
        }

        if (_sharedVulkanTextureInfo != null)
        {
            vulkanTextureInfosToDispose.Add(_sharedVulkanTextureInfo);
            _sharedVulkanTextureInfo = null;
        }

        // Zero sizes are never equal to a valid render size, so a later image is treated as new.
        _sharedTextureWidth = 0;
        _sharedTextureHeight = 0;

        // Avalonia's DisposeAsync calls run together and are awaited with WhenAll.
        var disposeTasks = new List<Task>();

        // A lost import is not disposed.
        foreach (var texture in texturesToDispose)
        {
            if (!texture.IsLost)
                disposeTasks.Add(texture.DisposeAsync().AsTask());
        }

        // Lost semaphore imports are skipped in the same way.
        foreach (var semaphoreToDispose in semaphoresToDispose)
        {
            if (!semaphoreToDispose.ImportedSemaphore.IsLost)
                disposeTasks.Add(semaphoreToDispose.ImportedSemaphore.DisposeAsync().AsTask());
        }

        // Only the Avalonia disposal is awaited; the Vulkan objects below are destroyed after
        // Avalonia has released its imports.
        if (disposeTasks.Count > 0)
            await Task.WhenAll(disposeTasks);

        // The device may have been disposed during the await.
        if (GpuDevice == null || GpuDevice.IsDisposed || GpuDevice.Device.IsNull())
        {
            _isEngineCleanupInProgress = false;
            return;
        }

        // SceneView's own semaphores are disposed, and any exception is ignored.
        if (disposeSemaphores)
        {
            try
            {
                SceneView.DisposeSemaphores(true, true);
            }
            catch
            {
                // ignored
            }
        }

        // The images are destroyed before their memory is freed.
        unsafe
        {
            foreach (var vulkanTexture in vulkanTexturesToDispose)
            {
                GpuDevice.Vk.DestroyImage(GpuDevice.Device, vulkanTexture, null);
            }
        }

        // Memory is returned to the allocator it came from, using the stored block id, offset and
        // name.
        foreach (var vulkanTextureInfo in vulkanTextureInfosToDispose)
        {
            if (vulkanTextureInfo != null)
                vulkanTextureInfo.MemoryAllocator?.FreeMemory(vulkanTextureInfo.MemoryBlockId, vulkanTextureInfo.MemoryOffset, vulkanTextureInfo.Name);
        }

        // Back buffers are released here only if the swap chain was not replaced during the await.
        if (clearFrameCopier && SceneView.SwapChain != null && swapChain == SceneView.SwapChain)
            SceneView.DisposeBackBuffers();

        // File descriptor handles of the swap chain images are closed so new ones are created on
        // the next share.
        if (swapChain != null && swapChain.SharedHandleType == ExternalMemoryHandleTypeFlags.OpaqueFd)
            swapChain.DisposeSharedHandles();

        // The pool is disposed asynchronously, and its images are released only after that.
        if (d3D11ImagePool != null && clearFrameCopier)
        {
            try
            {
                await d3D11ImagePool.DisposeAsync();
            }
            catch
            {
                // ignored
            }

            if (GpuDevice == null || GpuDevice.IsDisposed || GpuDevice.Device.IsNull())
            {
                _isEngineCleanupInProgress = false;
                return;
            }

            // The images are released after the pool was disposed and the device checked again.
            d3D11ImagePool.ReleaseImages();
            _d3D11ImagePool = null;
        }

        // DirectX objects go in dependency order: texture set, then context (cleared and flushed),
        // then device.
        if (resetDirectX)
        {
            if (!directXTextureSet.IsNull)
                directXTextureSet.Dispose();

            // Context errors are ignored so that the device is still disposed.
            try
            {
                if (!directXContext.IsNull)
                {
                    directXContext.ClearState();
                    directXContext.Flush();
                    directXContext.Dispose();
                }
            }
            catch
            {
                // ignored
            }

            if (!d3D11Device.IsNull)
                d3D11Device.Dispose();
        }

        // The control was loaded while the cleanup was in progress
        if (_processLoadedAfterCleanup)
        {
            // The flag is cleared before the attach steps run.
            _processLoadedAfterCleanup = false;
            ProcessVisibleChanged(true);

            if (!_isAvaloniaGpuInteropInitialized)
                _ = OnAvaloniaControlLoaded();
        }

        // A resize that waited behind the cleanup is applied now that Avalonia and the GPU are
        // idle.
        if (_isSceneViewWaitingForResize)
        {
            // Uses the pixel size stored last by OnShowControlSizeChanged.
            SceneView.Resize(_resizeSceneViewControlWidth, _resizeSceneViewControlHeight, false);

            // After a resize each swap chain image gets one idle render request on the Vulkan
            // backend.
            if (IsVulkanBackend)
                _frameCounterDelayForFirstFrameUpdate = SceneView.SwapChainImagesCount;

            // Renders at the new size at once so the control is not left blank.
            RenderScene(false, false);

            // Reports the DIP size and the pixel size the SceneView was resized to.
            OnViewSizeChanged(new ViewSizeChangedEventArgs(
                new Vector2((float)_controlWidth, (float)_controlHeight),
                new IntSize(_resizeSceneViewControlWidth, _resizeSceneViewControlHeight)));

            _isSceneViewWaitingForResize = false;
        }

        // Cleared last, so the deferred work above still sees the cleanup as running.
        _isEngineCleanupInProgress = false;
    }


    /// <inheritdoc />
    public VulkanDevice Initialize()
    {
        // Throws if a device already exists, for example one created automatically on attach or
        // resize.
        CheckIfAlreadyInitialized();

        // Creates the device with the current options, throwing on failure, and initializes the
        // Scene and presentation type.
        CreateGpuDevice(true, true, null);

        return GpuDevice!;
    }

    /// <inheritdoc />
    public VulkanDevice Initialize(EngineCreateOptions createOptions)
    {
        // Same check as the other overloads.
        CheckIfAlreadyInitialized();

        // The shared texture extensions are added to the new options in CreateGpuDeviceInternal.
        CreateOptions = createOptions;

        CreateGpuDevice(true, true, null);

        return GpuDevice!;
    }

    /// <inheritdoc />
    public VulkanDevice Initialize(Action<EngineCreateOptions> configureAction)
    {
        // Same check as the other overloads.
        CheckIfAlreadyInitialized();

        // The action modifies the options created in the constructor, which already list the
        // shared texture extensions.
        configureAction?.Invoke(CreateOptions);

        CreateGpuDevice(true, true, null);

        return GpuDevice!;
    }

    /// <inheritdoc />
    public void Initialize(VulkanDevice gpuDevice)
    {
        // Only a null argument is rejected here.
        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(gpuDevice));

        CheckIfAlreadyInitialized();

        // An injected device is not owned: _isGpuDeviceCreated stays false, so dispose does not
        // dispose it.
        GpuDevice = gpuDevice;
        // The device's options become this control's options, so later checks see how it was
        // created.
        CreateOptions = GpuDevice.CreateOptions;

        // throwExceptions is false, so a failing Scene initialization switches to None instead of
        // throwing.
        CreateGpuDevice(false, true, null);
    }


    private void CheckIfAlreadyInitialized()
    {
        // Throws when a device already exists, from an earlier call or from automatic
        // initialization on attach or resize.
        if (GpuDevice != null)
            throw new InvalidOperationException("Cannot initialize SharpEngineSceneView again. Initialize method was probably automatically called after the SharpEngineSceneView was loaded or resized. To manually initialize SharpEngineSceneView call Initialize method before the SharpEngineSceneView is added to the parent control.");
    }

    /// <summary>
    /// Gets a device from the Scene or creates one, initializes the Scene with it, raises
    /// GpuDeviceCreated, and optionally sets up the presentation type; with throwExceptions false,
    /// failures end in PresentationType None.
    /// </summary>
    private void CreateGpuDevice(bool throwExceptions, bool initializePresentationType, VulkanSurfaceProvider? surfaceProvider)
    {
        // Only a device created in this call raises GpuDeviceCreated.
        var justCreated = false;

        if (GpuDevice == null)
        {
            // A Scene that already has a device decides which device is used.
            if (_scene.GpuDevice != null)
            {
                Log.Info?.Write(ClassName, Id, "Scene.GpuDevice was already set by the used");
                GpuDevice = _scene.GpuDevice;
            }
            else
            {
                // Returns false when creation failed earlier or now; GpuDevice then stays null.
                justCreated = CreateGpuDeviceInternal(surfaceProvider, throwExceptions);
                // Background upload is disabled only on devices created here.
                if (GpuDevice != null && !EnableBackgroundUpload)
                    GpuDevice.DisableBackgroundUpload();
            }
        }

        // The Scene is initialized once, when it has no device yet.
        if (GpuDevice != null && _scene.GpuDevice == null)
        {
            try
            {
                // With a surface provider the Scene is not initialized here.
                if (surfaceProvider == null)
                    _scene.Initialize(GpuDevice);
            }
            catch (Exception ex)
            {
                var errorMessage = "Failed to initialize Scene: " + ex.Message;

                Log.Error?.Write(ClassName, Id, errorMessage, ex);

                // throwExceptions is true only for the public Initialize overloads.
                if (throwExceptions)
                    throw new SharpEngineException(errorMessage, ex);

                // The field is set directly, which avoids the PresentationType setter's check.
                _presentationType = PresentationTypes.None;
                OnPresentationTypeChanged(errorMessage);
            }
        }

        // Raise GpuDeviceCreated event only after the Scene was initialized so that Scene objects can be added to the Scene in the GpuDeviceCreated event handler.
        if (justCreated && GpuDevice != null)
            OnGpuDeviceCreated(GpuDevice);

        // Callers that only need the device pass false.
        if (initializePresentationType && GpuDevice != null)
            InitializePresentationType();
    }

    /// <summary>
    /// Checks the current presentation type against the device and interop state, falls back to
    /// WriteableBitmap when unsupported, and starts the matching initialization.
    /// </summary>
    private void InitializePresentationType()
    {
        if (GpuDevice == null)
            throw new InvalidOperationException("GpuDevice is null when calling InitializePresentationType");

        // WriteableBitmap needs no check.
        if (_presentationType != PresentationTypes.WriteableBitmap)
        {
            // A type SharpEngine cannot present at all falls back first.
            if (!IsPresentationTypePossible(_presentationType))
            {
                var message = $"PresentationType {_presentationType} is not possible by SharpEngineSceneView from {GetType().Assembly.GetName().Name}. Switching to {FallbackPresentationType}.";
                Log.Warn?.Write(message);

                _presentationType = FallbackPresentationType;
                OnPresentationTypeChanged(message);
            }
            else if (!IsPresentationTypeSupported(_presentationType, GpuDevice, out var additionalInfo))
            {
                if (additionalInfo != null)
                    Log.Warn?.Write(additionalInfo);

                _presentationType = FallbackPresentationType;
                OnPresentationTypeChanged(additionalInfo);
            }
        }

        // SharedTexture does not return here, so after setup the checks below simply do not match.
        if (_presentationType == PresentationTypes.SharedTexture)
            InitializeSharedTexture();

        // WriteableBitmap and SharedTexture share the same SceneView initialization.
        if (_presentationType == PresentationTypes.WriteableBitmap)
        {
            InitializeWriteableBitmap();
            return;
        }

        if (_presentationType == PresentationTypes.OverlayTexture)
        {
            InitializeOverlayTexture();
            return;
        }

        // None keeps the control without a SceneView; Render fills the background.
        if (_presentationType == PresentationTypes.None)
            InitializeDisabledPresentation();
    }

    /// <summary>
    /// Creates a VulkanDevice from CreateOptions; on failure it records the error, switches to
    /// None, shows or delegates the error, and throws if asked to.
    /// </summary>
    private bool CreateGpuDeviceInternal(VulkanSurfaceProvider? surfaceProvider, bool throwExceptions)
    {
        // A previous failure makes every later call return false without trying again.
        if (_hasInitializeVulkanFailed)
            return false;

        Log.Info?.Write(ClassName, Id, "SharpEngineSceneView.CreateGpuDevice()");

        // Cleared first so a failed attempt cannot leave it true.
        _isGpuDeviceCreated = false;
        try
        {
            Log.LastVulkanValidationMessage = null; // Clear validation errors so that only messages generated when creating the device are added to the resulting Exception

            // The shared texture extensions are added again in case CreateOptions was replaced
            // after construction.
            AddSharedTextureExtensionNames(CreateOptions);
            // On success this control owns the device.
            GpuDevice = VulkanDevice.Create(surfaceProvider, CreateOptions);
            _isGpuDeviceCreated = true;
        }
        catch (Exception ex)
        {
            _hasInitializeVulkanFailed = true;

            string errorMessage = "Failed to create VulkanDevice: " + ex.Message;

            if (Log.LastVulkanValidationMessage != null && !ex.Message.Contains(Log.LastVulkanValidationMessage))
                errorMessage += Environment.NewLine + Log.LastVulkanValidationMessage;

            Log.Error?.Write(ClassName, Id, errorMessage, ex);

            // None is always allowed by the setter, even after initialization.
            PresentationType = PresentationTypes.None;

            // A handler that marks the event as handled suppresses the built-in error text.
            if (!OnGpuDeviceCreationFailed(ex))
                ShowDeviceCreationErrorInfo(ex);

            if (throwExceptions)
            {
                // Throw Exception so that it can be handled by the user
                if (ex is SharpEngineException)
                    throw; // this exception is more descriptive - throw it

                throw new SharpEngineException(errorMessage, ex);
            }
        }

        return _isGpuDeviceCreated;
    }

    /// <summary>
    /// Overload that uses the existing device; before a device exists it throws, pointing to the
    /// static IsPresentationTypePossible.
    /// </summary>
    public bool IsPresentationTypeSupported(PresentationTypes presentationType)
    {
        if (GpuDevice == null)
            throw new InvalidOperationException("IsPresentationTypeSupported method without gpuDevice parameter can be called only after the SharpEngineSceneView was initialized and GpuDevice exist. To check if the specified presentationType is possible, call the static IsPresentationTypePossible method.");

        // Detail text is discarded.
        return IsPresentationTypeSupported(presentationType, GpuDevice, out _);
    }

    /// <inheritdoc />
    public bool IsPresentationTypeSupported(PresentationTypes presentationType, out string? additionalInfo)
    {
        // Same requirement as the overload above.
        if (GpuDevice == null)
            throw new InvalidOperationException("IsPresentationTypeSupported method without gpuDevice parameter can be called only after the SharpEngineSceneView was initialized and GpuDevice exist. To check if the specified presentationType is possible, call the static IsPresentationTypePossible method.");

        return IsPresentationTypeSupported(presentationType, GpuDevice, out additionalInfo);
    }

    /// <inheritdoc />
    public bool IsPresentationTypeSupported(PresentationTypes presentationType, VulkanDevice gpuDevice, out string? additionalInfo)
    {
        if (GpuDevice == null)
            throw new ArgumentNullException(nameof(gpuDevice));

        // The general check runs first; SharedTexture then needs a matching adapter and the
        // required extensions.
        var isModeSupported = IsPresentationTypeSupportedInternal(presentationType, gpuDevice, out additionalInfo);

        // Any non-null additionalInfo set below makes the result false.
        if (isModeSupported && presentationType == PresentationTypes.SharedTexture)
        {
            // Uses the LUID, UUID or primary-device rule of IsMatchedDevice.
            if (!IsMatchedDevice(GpuDevice))
            {
                additionalInfo = "SharedTexture can be used only when the graphics device that is used by the SharpEngine (" + gpuDevice.GpuName + ") is the default system device. User interface is rendered by the default system device and because this is a different device than the device used by SharpEngine, it is not possible to share the rendered texture. Changing to WriteableBitmap PresentationType. To solve that start this application with the graphics card that is used by the SharpEngine (on Windows this is set up in the Graphics settings: you add your application's exe to the list and then in options select High performance) or set the DeviceSelectionType in the EngineCreateOptions to DefaultDevice.";
            }
            else if (gpuDevice.EnabledDeviceExtensionNames != null)
            {
                // Reports the first OS-specific extension missing on the device; when the device
                // exposes no list, the extension check is skipped.
                foreach (var requiredDeviceExtensionName in RequiredDeviceExtensionNamesForSharedTexture)
                {
                    if (!gpuDevice.EnabledDeviceExtensionNames.Contains(requiredDeviceExtensionName))
                    {
                        additionalInfo = "SharedTexture cannot be used because the required Device extension '" + requiredDeviceExtensionName + "' was not enabled when creating the Vulkan device. Changing to WriteableBitmap PresentationType. To solve that add the missing extension to the EngineCreateOptions.RequiredDeviceExtensionNames list when creating the VulkanDevice. This can be done by using the following code: var engineCreateOptions = new EngineCreateOptions(); engineCreateOptions.RequiredDeviceExtensionNames.AddRange(SharpEngineSceneView.RequiredDeviceExtensionNamesForSharedTexture); VulkanDevice.Create(engineCreateOptions);";
                        break;
                    }
                }
            }
        }

        // Supported only when the general check passed and no problem was recorded.
        return isModeSupported && additionalInfo == null;
    }


    /// <inheritdoc />
    public virtual int GetDefaultMultiSampleCount(PhysicalDeviceDetails physicalDeviceDetails)
    {
        // Use 4x multisampling for discrete and integrated GPUs
        var physicalDeviceType = physicalDeviceDetails.DeviceProperties.DeviceType;

        // Discrete and integrated GPUs get 4, every other type, such as CPU or virtual GPUs, gets
        // 1; derived classes can override.
        if (physicalDeviceType == PhysicalDeviceType.DiscreteGpu || physicalDeviceType == PhysicalDeviceType.IntegratedGpu)
            return 4;

        return 1;
    }

    /// <inheritdoc />
    public virtual float GetDefaultSuperSamplingCount(PhysicalDeviceDetails physicalDeviceDetails)
    {
        // Without geometry shader and wide lines support, supersampling is off.
        if (!physicalDeviceDetails.PossibleFeatures.GeometryShader && !physicalDeviceDetails.PossibleFeatures.WideLines)
        {
            // SuperSampling uses GeometryShader to enlarge small geometries so we need device where the GeometryShader is supported
            return 1f;
        }

        // Discrete GPUs get 4, non-mobile integrated GPUs from the two listed vendors get 2, and
        // everything else gets 1.
        var physicalDeviceType = physicalDeviceDetails.DeviceProperties.DeviceType;

        if (physicalDeviceType == PhysicalDeviceType.DiscreteGpu)
        {
            return 4f;
        }
        else if (physicalDeviceType == PhysicalDeviceType.IntegratedGpu)
        {
            var vendorID = physicalDeviceDetails.DeviceProperties.VendorID;

            // Mobile integrated GPUs stay at 1 regardless of vendor.
            if (!physicalDeviceDetails.IsMobilePlatform)
            {
                // AMD or Intel integrated GPU
                if (vendorID is 0x1002 /*AMD*/ or 0x8086 /*Intel*/)
                    return 2f;
            }
        }

        // Also reached by integrated GPUs from other vendors and by other device types.
        return 1f;
    }

    /// <summary>
    /// Copies the OS-specific shared texture extensions into the options' desired list without
    /// adding duplicates.
    /// </summary>
    private void AddSharedTextureExtensionNames(EngineCreateOptions createOptions)
    {
        for (int i = 0; i < RequiredDeviceExtensionNamesForSharedTexture.Count; i++)
        {
            var extensionName = RequiredDeviceExtensionNamesForSharedTexture[i];
            // Contains keeps the list free of duplicates when this runs at construction and again
            // before device creation.
            if (!createOptions.DesiredDeviceExtensionNames.Contains(extensionName))
                createOptions.DesiredDeviceExtensionNames.Add(extensionName);
        }
    }

    /// <summary>
    /// Loads the SceneView once the size is known: refreshes the DPI scale, creates the device if
    /// needed, and initializes the SceneView.
    /// </summary>
    private void ProcessSceneViewLoaded()
    {
        Log.Info?.Write(ClassName, Id, "OnSharpEngineSceneViewLoaded");

        // A disposed control cannot be reused, so attaching it again throws.
        if (IsDisposed)
        {
            Log.Error?.Write(ClassName, Id, "Loaded a disposed SharpEngineSceneView");
            throw new SharpEngineException("SharpEngineSceneView object that was already disposed cannot be loaded again. Please dispose the SharpEngineSceneView when it will not be used any more and not on each unload (for example in TabControl). If you want to dispose SharpEngineSceneView in unload event, then you need to create a new instance of SharpEngineSceneView that can be used again.");
        }

        // Stored so GetRenderSize and later checks use the current scale.
        var (dpiScaleX, dpiScaleY) = GetDpiScale();
        _dpiScaleX = dpiScaleX;
        _dpiScaleY = dpiScaleY;

        var (controlWidth, controlHeight) = GetControlSize();

        // With an empty or unknown size nothing is created; OnShowControlSizeChanged initializes
        // once the size arrives.
        if (controlWidth == 0 || float.IsNaN(controlWidth) || controlHeight == 0 || float.IsNaN(controlHeight))
        {
            Log.Trace?.Write(ClassName, Id, "Client area size is empty in OnLoaded event");

            if (_presentationType == PresentationTypes.OverlayTexture)
                InitializeOverlayTexture();

            return;
        }

        // Creates the device without throwing; a failure shows the error text instead.
        if (GpuDevice == null)
            CreateGpuDevice(false, true, null);

        // Skipped when back buffers already exist, for example after detaching and attaching
        // again.
        if (!SceneView.BackBuffersInitialized)
            InitializeSceneView(null);
    }

    /// <summary>
    /// Creates the device if needed and initializes the SceneView at the current pixel size, with
    /// explicit or per-device sampling values and the chosen external handle types.
    /// </summary>
    private void InitializeSceneView(VulkanSurfaceProvider? surfaceProvider)
    {
        // None needs no SceneView.
        if (_presentationType == PresentationTypes.None)
            return;

        // OverlayTexture needs a surface provider.
        if (_presentationType == PresentationTypes.OverlayTexture && surfaceProvider == null)
            return;

        // The device is created here when none exists yet; a failure leaves GpuDevice null and the
        // method returns.
        if (GpuDevice == null)
        {
            CreateGpuDevice(false, true, surfaceProvider);

            if (GpuDevice == null)
                return;
        }

        // Updates the stored DPI scale and computes the pixel size.
        var (renderWidth, renderHeight) = GetRenderSize(true);

        // A zero pixel size skips initialization until a size change arrives.
        if (renderWidth > 0 && renderHeight > 0)
        {
            try
            {
                // Explicit values win; otherwise the virtual defaults are chosen from the physical
                // device.
                int multisampleCount = _isMultisampleCountSet ? _multisampleCount : GetDefaultMultiSampleCount(GpuDevice.PhysicalDeviceDetails);
                float supersamplingCount = _isSupersamplingCountSet ? _supersamplingCount : GetDefaultSuperSamplingCount(GpuDevice.PhysicalDeviceDetails);

                SceneView.WaitForVSync = WaitForVSync;

                // Already initialized back buffers are left unchanged.
                if (!SceneView.BackBuffersInitialized)
                {
                    if (surfaceProvider != null)
                    {
                        SceneView.Initialize(GpuDevice, surfaceProvider, _dpiScaleX, _dpiScaleY, multisampleCount, supersamplingCount, renderWidth, renderHeight);
                    }
                    else
                    {
                        // Shareable swap chains get 2 images and other swap chains get 1; with 2
                        // images, CopySharedSwapChainImageToAvalonia creates 2 slots.
                        int imagesCount = _externalMemoryHandleType != ExternalMemoryHandleTypeFlags.None ? 2 : 1;
                        SceneView.Initialize(renderWidth, renderHeight, _dpiScaleX, _dpiScaleY, multisampleCount, supersamplingCount, _externalMemoryHandleType, _externalSemaphoreHandleType, imagesCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // Setting None through the property is allowed even when back buffers exist.
                Log.Error?.Write(ClassName, Id, "Error initializing SceneView: " + ex.Message, ex);
                PresentationType = PresentationTypes.None;
                return;
            }

            // These hooks are empty in this class.
            if (_presentationType == PresentationTypes.SharedTexture)
                OnSharedTextureInitialized();
            else if (_presentationType == PresentationTypes.WriteableBitmap)
                OnWriteableBitmapInitialized();
            else if (_presentationType == PresentationTypes.OverlayTexture)
                OnOverlayTextureInitialized();
            else
                OnDisabledPresentationInitialized();

            // Raised after the SceneView is ready at a positive size.
            OnSceneViewInitialized();
        }
    }

    /// <summary>
    /// Shows or hides rendering: when shown, the SceneView is initialized if needed, rendered with
    /// forced update and updates started; when hidden, updates may stop and back buffers may be
    /// released.
    /// </summary>
    private void ProcessVisibleChanged(bool isVisible)
    {
        Log.Info?.Write(ClassName, Id, "ProcessVisibleChanged isVisible: {0}", isVisible);

        // Treats being attached and visible as one state.
        if (isVisible)
        {
            if (_presentationType == PresentationTypes.WriteableBitmap ||
                _presentationType == PresentationTypes.SharedTexture)
            {
                // Covers the case where back buffers were released while hidden.
                if (!SceneView.BackBuffersInitialized)
                    InitializeSceneViewIfVisible();

                // Forces a render and an update so stale content is not shown.
                if (SceneView.BackBuffersInitialized)
                    RenderScene(true, true); // Render new content when control is shown again
            }

            StartAutomaticUpdate();
            return;
        }

        // Either option stops the automatic loop.
        if (StopRenderingWhenHidden || DisposeBackBuffersWhenHidden)
            StopAutomaticUpdate();

        // Released at once; the next show recreates them.
        if (DisposeBackBuffersWhenHidden)
            SceneView.DisposeBackBuffers();
    }

    /// <summary>
    /// Renders one frame for the automatic loop unless the time did not advance or the device is
    /// lost.
    /// </summary>
    private void RenderFrame(TimeSpan renderingTime)
    {
        // Two callbacks with the same elapsed time do not render the same frame twice.
        if (_lastRenderingTime == renderingTime)
        {
            Log.Trace?.Write(ClassName, Id, "Skipped rendering because renderingTime is the same as last renderingTime");
            return;
        }

        // A lost device stops the loop instead of failing on every tick.
        if (SceneView.GpuDevice != null && SceneView.GpuDevice.IsLost)
        {
            StopAutomaticUpdate();
            return;
        }

        // Exceptions are logged so the automatic loop keeps running.
        try
        {
            RenderScene(false, false);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SceneView.RenderScene: " + ex.Message, ex);
        }

        // Stored even after an exception, so the same time is not retried.
        _lastRenderingTime = renderingTime;
    }

    /// <summary>
    /// Each of the following raisers catches and logs handler exceptions, so a faulty handler
    /// cannot break rendering or initialization.
    /// </summary>
    protected void OnSceneViewInitialized()
    {
        if (SceneViewInitialized == null)
            return;

        try
        {
            SceneViewInitialized.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SceneViewInitialized event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Raised by RenderScene before every render attempt.
    /// </summary>
    protected void OnSceneUpdating()
    {
        if (SceneUpdating == null)
            return;

        try
        {
            SceneUpdating.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SceneUpdating event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Raised at the end of each successful Render pass.
    /// </summary>
    protected void OnSceneRendered()
    {
        if (SceneRendered == null)
            return;

        try
        {
            SceneRendered.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in SceneRendered event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Raised after the first initialization and after each deferred resize.
    /// </summary>
    protected void OnViewSizeChanged(ViewSizeChangedEventArgs viewSizeChangedEventArgs)
    {
        if (ViewSizeChanged == null)
            return;

        try
        {
            ViewSizeChanged.Invoke(this, viewSizeChangedEventArgs);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in ViewSizeChanged event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The reason string describes why the type changed, often an error message.
    /// </summary>
    protected void OnPresentationTypeChanged(string? reason)
    {
        if (PresentationTypeChanged == null)
            return;

        try
        {
            PresentationTypeChanged.Invoke(this, reason);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in PresentationTypeChanged event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Raised after the Scene was initialized, so handlers can add objects to the Scene.
    /// </summary>
    protected void OnGpuDeviceCreated(VulkanDevice gpuDevice)
    {
        if (GpuDeviceCreated == null)
            return;

        var eventArgs = new GpuDeviceCreatedEventArgs(gpuDevice);

        try
        {
            GpuDeviceCreated.Invoke(this, eventArgs);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in GpuDeviceCreated event handler: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns the handler's IsHandled value, or false when there is no handler, in which case the
    /// caller shows the built-in error text.
    /// </summary>
    protected bool OnGpuDeviceCreationFailed(Exception exception)
    {
        if (GpuDeviceCreationFailed == null)
            return false;

        var eventArgs = new DeviceCreateFailedEventArgs(exception);

        try
        {
            GpuDeviceCreationFailed.Invoke(this, eventArgs);
        }
        catch (Exception ex)
        {
            Log.Error?.Write(ClassName, Id, "Unhandled exception in GpuDeviceCreationFailed event handler: " + ex.Message, ex);
        }

        // An exception in a handler still returns the flag as the handler left it.
        return eventArgs.IsHandled;
    }

    /// <summary>
    /// Handler exceptions propagate into DisposeCore.
    /// </summary>
    protected void OnDisposing(bool disposing)
    {
        Disposing?.Invoke(this, disposing);
    }

    /// <summary>
    /// Handler exceptions propagate from this call.
    /// </summary>
    protected void OnDisposed(bool disposing)
    {
        Disposed?.Invoke(this, disposing);
    }

    /// <summary>
    /// Starts disposal without awaiting it; Disposed marks when the cleanup has finished.
    /// </summary>
    public virtual void Dispose()
    {
        Dispose(true);
        // The finalizer is suppressed because disposal was requested explicitly.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Used by Render's first-frame countdown to mark the SceneView for rendering at idle priority.
    /// </summary>
    private void RequestSceneRendering()
    {
        SceneView.NotifyChange(SceneViewDirtyFlags.SceneRendering);
    }

    /// <summary>
    /// Callback from SceneView.RenderToGpuBuffer: ensures the bitmap matches the frame size and
    /// copies the mapped GPU buffer into it.
    /// </summary>
    private unsafe void UpdateWriteableBitmap(GpuBuffer gpuBuffer, int width, int height)
    {
        // A size change replaces the bitmap; the old one is disposed.
        if (WriteableBitmap != null)
        {
            if (WriteableBitmap.PixelSize.Width != width || WriteableBitmap.PixelSize.Height != height)
            {
                // Rendering target size was changed
                WriteableBitmap.Dispose();
                WriteableBitmap = null;
            }
        }

        if (WriteableBitmap == null)
        {
            // The bitmap format follows SceneView.Format: Rgba gives Rgba8888, otherwise Bgra8888.
            var pixelFormat = _sceneView.Format == StandardBitmapFormats.Rgba ? PixelFormat.Rgba8888 : PixelFormat.Bgra8888;
            WriteableBitmap = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96), pixelFormat, AlphaFormat.Premul);
        }

        // The buffer is treated as tightly packed at 4 bytes per pixel; for 640 × 480 the stride
        // is 2560 and the size is 1,228,800 bytes.
        var stride = width * 4;
        var byteSize = stride * height;

        // The buffer is unmapped after the copy.
        var mappedMemoryPtr = gpuBuffer.GetMappedMemoryPtr();

        // Non-coherent memory is invalidated first so the CPU reads what the GPU wrote.
        if (gpuBuffer.IsNonCoherentMemory)
            gpuBuffer.InvalidateNonCoherentMemory();

        _watch.Restart();

        // The bitmap is locked for the duration of the copy.
        using (var lockedBitmap = WriteableBitmap.Lock())
        {
            // Matching strides allow one bulk copy.
            if (stride == lockedBitmap.RowBytes)
            {
                try
                {
                    // MemoryUtils.Copy may use non-temporal AVX instructions and reuses
                    // _memoryCopyBuffer.
                    var usedNonTemporalCopy = MemoryUtils.Copy(mappedMemoryPtr, lockedBitmap.Address, byteSize, ref _memoryCopyBuffer);
                    Log.Trace?.Write(ClassName, Id, $"WriteableBitmap updated; using NonTemporal AVX: {usedNonTemporalCopy}");
                }
                catch (Exception ex)
                {
                    Log.Error?.Write(ClassName, Id, "Exception in MemoryUtils.Copy: " + ex.Message, ex);
                    // After a failure the advanced instructions are turned off for later copies;
                    // the current frame is not copied again.
                    MemoryUtils.UseAdvancedMemoryCopyInstructions = false;
                }
            }
            else
            {
                // Row-by-row copy: each row copies stride bytes and the destination advances by
                // RowBytes.
                var src = mappedMemoryPtr;
                var dst = lockedBitmap.Address;
                var dstRowBytes = lockedBitmap.RowBytes;

                for (int rowIndex = 0; rowIndex < height; rowIndex++)
                {
                    Unsafe.CopyBlock((void*)dst, (void*)src, (uint)stride);
                    src += stride;
                    dst += dstRowBytes;
                }

                Log.Trace?.Write(ClassName, Id, "WriteableBitmap updated; copying row by row");
            }
        }

        // Unmapped after the bitmap lock is released.
        gpuBuffer.UnmapMemory();

        _watch.Stop();

        // The copy time is added to the frame statistics when they are enabled.
        if (_sceneView.Statistics != null)
        {
            var copyTime = _watch.Elapsed.TotalMilliseconds;
            _sceneView.Statistics.FrameCopyTimeMs += copyTime;
        }
    }


    /// <summary>
    /// State kept for one image shared with Avalonia: exported handle, Avalonia import,
    /// synchronization objects and Avalonia's pending update.
    /// </summary>
    private class ImageSlot
    {
        /// <summary>
        /// Handle type the slot was created for; a change rebuilds the slot array.
        /// </summary>
        public ExternalMemoryHandleTypeFlags memoryHandleType;
        /// <summary>
        /// Handle to the image memory; it is swapped between slots or cleared by cleanup.
        /// </summary>
        public SharedHandle? sharedHandle;
        /// <summary>
        /// Avalonia's import of sharedHandle; it is cleared whenever the handle changes.
        /// </summary>
        public ICompositionImportedGpuImage? importedImage;
        /// <summary>
        /// The semaphore pair: Avalonia waits on finishedSemaphore and signals availableSemaphore.
        /// </summary>
        public Semaphore availableSemaphore;
        public Semaphore finishedSemaphore;
        /// <summary>
        /// Avalonia's update task for this slot; it is waited on before reuse and during cleanup.
        /// </summary>
        public Task? copyTask;
        /// <summary>
        /// Command buffer and fence of the slot, freed and destroyed by DestroyAvaloniaFences.
        /// </summary>
        public CommandBuffer commandBuffer;
        public Fence fence;

        /// <summary>
        /// Only the handle type is set; the other members start at their default values.
        /// </summary>
        public ImageSlot(ExternalMemoryHandleTypeFlags memoryHandleType)
        {
            this.memoryHandleType = memoryHandleType;
        }
    }
}
