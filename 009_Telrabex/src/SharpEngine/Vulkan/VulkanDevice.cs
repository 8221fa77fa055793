/*
 * Wraps a Vulkan logical device built from a physical device and an optional default surface, and
 * holds the per-device state other engine code reads: enabled extensions and features, queues and
 * command pools, the memory allocator, shader, sampler and vertex-description managers, a staging
 * buffer and frame fence tracking. The public and extension constructors all funnel into the one
 * that takes PhysicalDeviceDetails. That constructor validates the surface, picks queue families
 * and checks minimum requirements. It then calls BuildDeviceAndQueues, creates the helpers that
 * need the device, and finally registers the device with its instance. Out-of-memory and
 * device-lost notifications are stored in explicit delegate fields exposed through events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Four 8-bit channels in blue, green, red, alpha order, unsigned normalized.
    /// </summary>
    public const Format DefaultFormat = Format.B8G8R8A8Unorm;

    public VkCore Vk;

    /// <summary>
    /// Bit flags, so single extensions are tested with a bitwise AND, as
    /// IsMemoryBudgetInfoAvailable does with ExtMemoryBudget.
    /// </summary>
    private SupportedDeviceExtensions enabledDeviceExtensions;
    private string[] enabledDeviceExtensionNames;
        
    private readonly PhysicalDevice physicalDevice;
    private readonly PhysicalDeviceDetails deviceDetails;
    /// <summary>
    /// Taken from the default surface's details when a surface is given, otherwise found directly
    /// on the physical device.
    /// </summary>
    private readonly QueueFamilyIndicesInfo queueFamilies;
    private Device device;

    private readonly string gpuDeviceName;
    private bool isPrimary;
    private bool isIntegrated;

    /// <summary>
    /// Starts as a PNG reader/writer and can be replaced through DefaultBitmapIO.
    /// </summary>
    private IBitmapIO bitmapIoProvider = new PngBitmapIO();
    public IBitmapIO DefaultBitmapIO { get => bitmapIoProvider; set => bitmapIoProvider = value; }

    public SupportedDeviceExtensions EnabledDeviceExtensions { get => enabledDeviceExtensions; private set => enabledDeviceExtensions = value; }
    public string[] EnabledDeviceExtensionNames { get => enabledDeviceExtensionNames; private set => enabledDeviceExtensionNames = value; }

    public PhysicalDevice PhysicalDevice => physicalDevice;
    public PhysicalDeviceDetails PhysicalDeviceDetails => deviceDetails;
    public QueueFamilyIndicesInfo QueueFamilyIndices => queueFamilies;
    public Device Device => device;

    public string GpuName => gpuDeviceName;
    public bool IsPrimarySystemDevice { get => isPrimary; 
        private set => isPrimary = value; }
    public bool IsIntegratedGpu { get => isIntegrated; private set => isIntegrated = value; }
    
    
    private readonly SurfaceKHR defaultSurfaceHandle;
    public SurfaceKHR DefaultSurface => defaultSurfaceHandle;

    /// <summary>
    /// Left at its default value when the constructor receives a null surface handle.
    /// </summary>
    private readonly SurfaceDetails defaultSurfaceInfo;
    public SurfaceDetails DefaultSurfaceDetails => defaultSurfaceInfo;

    private readonly VulkanInstance ownerInstance;
    public VulkanInstance VulkanInstance => ownerInstance;

    
    private VulkanSurfaceProvider surfaceProvider;
    private SurfaceKHR surface;

    private bool autoDisposeSurface = true;
    public bool AutomaticallyDisposeSurface { get => autoDisposeSurface; set => autoDisposeSurface = value; }

    private GpuBuffer scratchBuffer;
        
    public bool IsMemoryBudgetInfoAvailable
    {
        get
        {
            // Both conditions must hold: a device reporting API 1.1 without the ExtMemoryBudget
            // bit enabled still returns false.
            return deviceDetails.IsDeviceApiVersion_1_1 && (enabledDeviceExtensions & SupportedDeviceExtensions.ExtMemoryBudget) != 0;
        }
    }

    public bool IsStandardValidationEnabled => ownerInstance.IsStandardValidationEnabled;
    public bool IsDebugUtilsExtensionEnabled => ownerInstance.IsDebugUtilsExtensionEnabled;
    private bool lineRasterizationEnabled;
    public bool IsLineRasterizationExtensionEnabled { get => lineRasterizationEnabled; 
        private set => lineRasterizationEnabled = value; }

    private bool shaderDebugPrintfEnabled;
    public bool IsShaderShaderDebugPrintfExtensionEnabled { get => shaderDebugPrintfEnabled; 
        private set => shaderDebugPrintfEnabled = value; }

    private bool customBorderColorsEnabled;
    public bool IsCustomBorderColorsEnabled { get => customBorderColorsEnabled; 
        private set => customBorderColorsEnabled = value; }

    private bool deviceFaultInfoEnabled;
    public bool IsDeviceFaultInfoEnabled { get => deviceFaultInfoEnabled; 
        private set => deviceFaultInfoEnabled = value; }

    private bool backgroundUploadDisabled;

    public bool IsBackgroundImageUploadSupported
    {
        get
        {
            // Images need a second graphics queue; a background transfer queue alone is not enough
            // here. Setting backgroundUploadDisabled turns this off even when the queues exist.
            if (GraphicsQueuesCount > 1 && BackgroundGraphicsQueue.IsNotNull())
                return !backgroundUploadDisabled;

            return false;
        }
    }

    public bool IsBackgroundBufferUploadSupported
    {
        get
        {
            // Unlike images, buffers also accept a background transfer queue on its own. For
            // example, with one graphics queue and a non-null background transfer queue, this
            // returns true while IsBackgroundImageUploadSupported returns false, unless uploads
            // are disabled.
            if ((GraphicsQueuesCount > 1 && BackgroundGraphicsQueue.IsNotNull()) ||
                BackgroundTransferQueue.IsNotNull())
                return !backgroundUploadDisabled;

            return false;
        }
    }

    private PhysicalDeviceFeatures featureSet;
    private PhysicalDeviceLineRasterizationFeaturesEXT lineRasterFeatures;

    public PhysicalDeviceFeatures EnabledFeatures { get => featureSet; private set => featureSet = value; }
    public PhysicalDeviceLineRasterizationFeaturesEXT EnabledLineRasterizationFeatures { get => lineRasterFeatures; 
        private set => lineRasterFeatures = value; }

    private bool memoryPrioritiesEnabled;
    public bool IsMemoryPrioritiesFeatureEnabled { get => memoryPrioritiesEnabled; 
        private set => memoryPrioritiesEnabled = value; }

    private bool pageableLocalMemoryEnabled;
    public bool IsPageableDeviceLocalMemoryFeatureEnabled { get => pageableLocalMemoryEnabled; 
        private set => pageableLocalMemoryEnabled = value; }

    /// <summary>
    /// Defaults to true and can be changed through the public property.
    /// </summary>
    private bool tryHostVisibleFirst = true;
    public bool TryToUseHostVisibleMemoryBeforeTriggeringOutOfMemoryEvent { get => tryHostVisibleFirst; set => tryHostVisibleFirst = value; }
        
    /// <summary>
    /// Kept as an explicit delegate field so HasOutOfMemoryHandlers and InvokeOutOfMemoryOccured
    /// can test it for null and call it directly.
    /// </summary>
    private OutOfMemoryEventHandler outOfMemoryHandler;
    public event OutOfMemoryEventHandler OutOfMemoryOccured
    {
        add => outOfMemoryHandler += value;
        remove => outOfMemoryHandler -= value;
    }

    internal bool HasOutOfMemoryHandlers()
    {
        // True when at least one handler is subscribed to OutOfMemoryOccured.
        return outOfMemoryHandler != null;
    }
    
    /// <summary>
    /// InvokeOutOfMemoryOccured is used to call OutOfMemoryOccured event in a safe way - the exceptions in the event handler are silenced.
    /// </summary>
    public void InvokeOutOfMemoryOccured(OutOfMemoryEventArgs e)
    {
        // The exception is caught and logged but not rethrown, so the caller carries on after a
        // failing handler.
        try
        {
            if (outOfMemoryHandler != null)
                outOfMemoryHandler.Invoke(this, e);
        }
        catch (Exception exception)
        {
            // Error is read with a null-conditional operator, so nothing is written when that log
            // level has no writer.
            Log.Error?.Write(logCategory, Id, ResourceStringDecryptor.Decrypt("", 59630)+ exception.Message, exception);
        }
    }


    private List<Scene> scenes = new List<Scene>();

    private bool hasTransferFamily;
    public bool HasTransferQueueFamily { get => hasTransferFamily; 
        private set => hasTransferFamily = value; }

    /// <summary>
    /// Both background-upload checks require this to be greater than 1 before they consider
    /// BackgroundGraphicsQueue.
    /// </summary>
    private int graphicsQueueCount;
    public int GraphicsQueuesCount { get => graphicsQueueCount; 
        private set => graphicsQueueCount = value; }


    private CommandPool transferPool;
    private CommandPool graphicsPool;
        
    public CommandPool TransferCommandPool { get => transferPool; private set => transferPool = value; }
    public CommandPool GraphicsCommandPool { get => graphicsPool; private set => graphicsPool = value; }


    private Queue graphicsQueue;
    private Queue transferQueue;

    private Queue backgroundGraphicsQueue;
    private Queue backgroundTransferQueue;

    /// <summary>
    /// Created at the end of the constructor with 1048576 bytes (1 MiB), bound to whichever command
    /// buffer the queue setup allowed.
    /// </summary>
    private GpuStagingBuffer stagingBuffer;
    public GpuStagingBuffer StagingGpuBuffer { get => stagingBuffer; private set => stagingBuffer = value; }
        
    public Queue GraphicsQueue { get => graphicsQueue; private set => graphicsQueue = value; }
    public Queue TransferQueue { get => transferQueue; private set => transferQueue = value; }
    public Queue BackgroundGraphicsQueue { get => backgroundGraphicsQueue; private set => backgroundGraphicsQueue = value; }
    public Queue BackgroundTransferQueue { get => backgroundTransferQueue; private set => backgroundTransferQueue = value; }

    /// <summary>
    /// The constructor sets exactly one of graphicsCommandBuffer2 and transferCommandBuffer,
    /// depending on whether TransferQueue is non-null.
    /// </summary>
    private CommandBuffer graphicsCommandBuffer;
    private bool commandsRecorded;
    private CommandBuffer graphicsCommandBuffer2;
    private CommandBuffer transferCommandBuffer;

    private PipelineCache pipelineCache;

    /// <summary>
    /// Volatile, so a write made on one thread is seen by reads on other threads without taking a
    /// lock.
    /// </summary>
    private volatile bool collectingGarbage;
    private bool isInitialized;

    private VulkanDebugUtils debugUtils;
    public VulkanDebugUtils DebugUtils { get => debugUtils; private set => debugUtils = value; }


    internal ResourceDestroyer ImmediateReleaser;
    internal UnmanagedMemoryPool memoryTracker;

    private readonly IVulkanMemoryAllocator memoryAllocator;
    public IVulkanMemoryAllocator MemoryAllocator => memoryAllocator; 
    /// <summary>
    /// Each DisposeToken field is paired with the object returned from the same Create call in the
    /// constructor: allocator, ShadersManager, GpuSamplerManager,
    /// GpuVertexBufferDescriptionsManager and BackgroundUploader.
    /// </summary>
    private DisposeToken firstDisposeToken;
        
    private ShadersManager shaderSources;
    public ShadersManager ShadersManager { get => shaderSources; private set => shaderSources = value; }
    private DisposeToken secondDisposeToken;

    private GpuSamplerManager samplerCache;
    public GpuSamplerManager SamplerFactory { get => samplerCache; private set => samplerCache = value; }
    private DisposeToken samplerCacheDisposeToken;

    private GpuVertexBufferDescriptionsManager vertexDescriptions;
    public GpuVertexBufferDescriptionsManager VertexBufferDescriptionsManager { get => vertexDescriptions; private set => vertexDescriptions = value; }
    private DisposeToken vertexBufferDisposeToken;

    private BackgroundUploader gpuResourceSet;
    private DisposeToken fourthDisposeToken;

    internal DescriptorSetsCache frameDescriptorSets;
    internal DescriptorSetsCache secondaryDescriptorCache;
    internal DescriptorSetsCache fragmentSamplerCache;
    private List<DescriptorSetsCache> descriptorSetsCaches;
        
    private int pendingOperations;
    private int completedOperations;
        
    internal bool FaultInfoRequested;
        
    private bool deviceLost;
    public bool IsLost { get => deviceLost; private set => deviceLost = value; }

    private DeviceLostEventHandler deviceLostHandler;

    public event DeviceLostEventHandler DeviceLost
    {
        add => deviceLostHandler += value;
        remove => deviceLostHandler -= value;
    }


    /// <summary>
    /// Managed thread id of the thread that ran the constructor.
    /// </summary>
    private readonly int mainThreadId;
    /// <summary>
    /// Captured from SynchronizationContext.Current during construction, so it is null when the
    /// constructing thread has no context installed.
    /// </summary>
    public readonly SynchronizationContext SynchronizationContext;
        
    private readonly List<Action> pendingActions;


    private ObjectPool<FenceTracker> objectPool;
    private ConcurrentBag<FrameFenceTracker> disposalBag;
    /// <summary>
    /// The first tracker, created in the constructor, is also the first entry in contexts.
    /// </summary>
    private FrameFenceTracker currentFrame;
    private VulkanResourceTracker deferredReleaseQueue;
    private readonly List<FrameFenceTracker> contexts;
        

    private readonly Version deviceApiVersion;
    public Version ApiVersion => deviceApiVersion;

    private readonly EngineCreateOptions engineOptions;
    public EngineCreateOptions CreateOptions => engineOptions;

    /// <summary>
    /// Counters for host-visible buffers, by number and by total bytes.
    /// </summary>
    internal int HostVisibleBufferCount;
    internal long HostVisibleBufferBytes;


    /// <summary>
    /// Keyed by string; empty after construction.
    /// </summary>
    private Dictionary<string, object> cachedObjects;
    
    /// <summary>
    /// Started in the constructor, so its elapsed time counts from device creation.
    /// </summary>
    internal Stopwatch stopwatch;



    #region Constructor and Create methods

    /// <summary>
    /// Builds PhysicalDeviceDetails from the raw physical device and passes the given create
    /// options through.
    /// </summary>
    private VulkanDevice(VulkanInstance vulkanInstance, PhysicalDevice physicalDevice, SurfaceKHR defaultSurface,
        EngineCreateOptions createOptions,
        string name = null)
        : this(vulkanInstance, new PhysicalDeviceDetails(vulkanInstance, physicalDevice), defaultSurface, createOptions, name)
    {
    }

    /// <summary>
    /// Same as the overload above, but uses the instance's own CreateOptions.
    /// </summary>
    private VulkanDevice(VulkanInstance vulkanInstance, PhysicalDevice physicalDevice, SurfaceKHR defaultSurface, string name = null)
        : this(vulkanInstance, new PhysicalDeviceDetails(vulkanInstance, physicalDevice), defaultSurface, vulkanInstance.CreateOptions, name)
    {
    }

    /// <summary>
    /// The steps run in a fixed order: the queue families and surface checks must exist before the
    /// device is built, and the device must exist before the allocator, managers and staging buffer
    /// are created.
    /// </summary>
    private VulkanDevice(VulkanInstance vulkanInstance, PhysicalDeviceDetails physicalDeviceDetails, SurfaceKHR defaultSurface,
        EngineCreateOptions createOptions,
        string name = null)
        : base(name)
    {
        // Thrown when no instance is given.
        if (vulkanInstance == null)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("\u1896\uf6b0\ubbbd\u06c4", 57465));

        deviceDetails = physicalDeviceDetails;

        engineOptions = createOptions;

        // With a surface, its details come from the instance and must report support, otherwise
        // InvalidOperationException is thrown before any device is created. Without one, queue
        // families are searched on the physical device alone.
        if (defaultSurface.IsNotNull())
        {
            defaultSurfaceInfo = vulkanInstance.GetOrCreateSurfaceDetails(physicalDeviceDetails.PhysicalDevice, defaultSurface);
            if (!defaultSurfaceInfo.IsSurfaceSupported)
                throw new InvalidOperationException(ResourceStringDecryptor.Decrypt("\u1896\uf6bc\ubbae\u06c7", 57453));

            queueFamilies = defaultSurfaceInfo.QueueFamilyIndices;
        }
        else
        {
            queueFamilies = SurfaceDetails.FindQueueFamilies(physicalDeviceDetails.PhysicalDevice);
        }

        // Surface support is decided by the instance's CreateOptions.EnableSurfaceSupport, not by
        // the createOptions parameter. With no surface, defaultSurfaceInfo is still at its default
        // here.
        CheckDeviceMinimumRequirements(deviceDetails, defaultSurfaceInfo, vulkanInstance.CreateOptions.EnableSurfaceSupport, true);

        ownerInstance = vulkanInstance;

        physicalDevice = physicalDeviceDetails.PhysicalDevice;
        defaultSurfaceHandle = defaultSurface;

        // Records the constructing thread and its context.
        mainThreadId = Environment.CurrentManagedThreadId;
        SynchronizationContext = SynchronizationContext.Current;

        pendingActions = new List<Action>();
        disposalBag = new ConcurrentBag<FrameFenceTracker>();
        // The pool neither resets objects on return nor has a reset action.
        objectPool = new ObjectPool<FenceTracker>(4, resetObjectAction: null, resetOnReturn: false, resetOnlyReusedObjects: true);
        currentFrame = FrameFenceTracker.Create(this);
        // The first frame tracker starts with all fences marked signaled.
        currentFrame.AllFencesSignaled = true;
            
        contexts = new List<FrameFenceTracker>();
        contexts.Add(currentFrame);

        deferredReleaseQueue = new VulkanResourceTracker(this, ResourceStringDecryptor.Decrypt("\u1896\uf6bf\ubb95\u06c1\u086b\u1dd8\u37ef\uf0b8", 62787));

        cachedObjects = new Dictionary<string, object>();

        stopwatch = new Stopwatch();
        stopwatch.Start();

        memoryTracker = new UnmanagedMemoryPool();

        // Everything after this reads the queues and command pools (TransferQueue,
        // TransferCommandPool, GraphicsCommandPool), so this call must stay before them.
        BuildDeviceAndQueues();

        // Unpacks the packed Vulkan version: bits 22 and above hold major (masked to 7 bits,
        // dropping the variant bits), bits 12–21 minor, and bits 0–11 patch. For example, 4206592
        // (1 << 22 | 3 << 12) gives major 1, minor (4206592 >> 12 = 1027) & 0x3FF = 3, and patch
        // 0, so 1.3.0.
        var apiVersionRaw = deviceDetails.DeviceProperties.ApiVersion;

        deviceApiVersion = new Version(
            major: (int)(apiVersionRaw >> 22) & 0x7F,
            minor: (int)(apiVersionRaw >> 12) & 0x3FF,
            build: (int)(apiVersionRaw) & 0xFFF);
            
        gpuDeviceName = deviceDetails.DeviceName;
        // True only for the IntegratedGpu device type; discrete, virtual and CPU types give false.
        IsIntegratedGpu = deviceDetails.DeviceProperties.DeviceType == PhysicalDeviceType.IntegratedGpu;

        // Each factory returns the object and a DisposeToken, kept in the matching field for later
        // release.
        var (memoryAllocator, allocatorDisposeToken) = VulkanMemoryAllocator.Create(this);
        this.memoryAllocator = memoryAllocator;
        firstDisposeToken = allocatorDisposeToken;

        (ShadersManager, secondDisposeToken) = ShadersManager.Create(this);
        (SamplerFactory, samplerCacheDisposeToken) = GpuSamplerManager.Create(this);
        (VertexBufferDescriptionsManager, vertexBufferDisposeToken) = GpuVertexBufferDescriptionsManager.Create(this);

        ImmediateReleaser = new ResourceDestroyer(this);
        (gpuResourceSet, fourthDisposeToken) = BackgroundUploader.Create(this, null);


        // A transfer queue gets its own command buffer and a staging buffer flagged for Transfer.
        // Otherwise the staging buffer records on a second graphics command buffer flagged for
        // Graphics.
        if (TransferQueue.IsNotNull())
        {
            transferCommandBuffer = CreateCommandBuffer(TransferCommandPool, ResourceStringDecryptor.Decrypt("\u1897\uf6bd\ubbad\u06d1\u0876\u1ddd\u37da\uf0b7\uf8b6", 58731), CommandBufferLevel.Primary);
            StagingGpuBuffer = new GpuStagingBuffer(this, transferCommandBuffer, size: 1048576, QueueFlags.Transfer, ResourceStringDecryptor.Decrypt("\u1895\uf6c4\ubbb4\u06d1\u0873\u1dd9\u37e8\uf0bf\uf8af\uace7\ud4f6\ucfb1", 58807));
        }
        else
        {
            graphicsCommandBuffer2 = CreateCommandBuffer(GraphicsCommandPool, ResourceStringDecryptor.Decrypt("\u1894\uf6c9\ubbbc\u06c2\u0875\u1de1\u37fc\uf0b6\uf8b1\uacfc\ud4f5\ucfb2", 62814), CommandBufferLevel.Primary);
            StagingGpuBuffer = new GpuStagingBuffer(this, graphicsCommandBuffer2, size: 1048576, QueueFlags.Graphics, ResourceStringDecryptor.Decrypt("\u1895\uf6c4\ubbb4\u06d1\u0873\u1dd9\u37e8\uf0bf\uf8af\uace7\ud4f6\ucfb1", 58807));
        }

        // Registration comes last, so if any earlier step throws, the instance never holds a
        // half-built device.
        vulkanInstance.RegisterDevice(this);
    }

    #endregion
}
