using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines a wrapper to <see cref="DynamicMemoryBlock"/> so the dynamic memory block can be reconstructed after the GPU device is reset (set to null and created again).
/// So this allows to reattach the same GpuBuffers and therefore also the same DataBlockIndex to the DynamicMemoryBlock when it is recreated.
/// </summary>
/// <remarks>
/// Dynamic memory blocks are internally used to dynamically update data like vertex and index positions, matrices, material parameters, ...
/// </remarks>
public interface IGpuDynamicMemoryBlock
{
    /// <summary>
    /// Gets GpuBuffer array used to initialize the MemoryBlock.
    /// </summary>
    public GpuBuffer[] GpuBuffers { get; }

    /// <summary>
    /// GetMemoryBlock method creates and returns a new <see cref="DynamicMemoryBlock"/> instance used by this instance.
    /// </summary>
    /// <returns>DynamicMemoryBlock</returns>
    public IDynamicMemoryBlock GetMemoryBlock();
}

/// <summary>
/// Defines a pool for DynamicMemoryBlock. It is used to reconstruct dynamic memory blocks after the GpuDevice was reset.
/// <para>
/// The ResetMe is called when the device is about to be reset (lost). At this point the memory blocks must be reset (freed). When the device is re-created (in the GpuDeviceCreated event)
/// the UpdateMemoryBlocks method must be called. This method will reinitialize all memory blocks that were freed in the ResetMe method.
/// </para>
/// </summary>
/// <remarks>
/// Dynamic memory blocks are internally used to dynamically update data like vertex and index positions, matrices, material parameters, ...
/// </remarks>
public interface IGpuDynamicMemoryBlockPool
{
    /// <summary>
    /// First tries to find a IGpuDynamicMemoryBlock by the specified dataBlockIndex.
    /// </summary>
    /// <param name="dataBlockIndex">DataBlockIndex used to find a memory block</param>
    /// <param name="dataIndex">dataIndex that can later be used in memory block allocation</param>
    /// <returns>IGpuDynamicMemoryBlock or null when memory block with the specified dataBlockIndex cannot be found.</returns>
    IGpuDynamicMemoryBlock? GetDynamicMemoryBlockOrDefault(int dataBlockIndex, int dataIndex);
}

/// <summary>
/// Slot allocator contract for a dynamic memory block. GetNextFreeIndex returns -1 when the block
/// is full, so callers must check the result before using it as an index. FreeIndex returns one
/// slot, and ClearAll releases every slot at once.
/// </summary>
public interface IDynamicMemoryBlock
{
    /// <summary>
    /// Represents a name of the dynamic memory block (used for logging).
    /// </summary>
    string Name { get; }

    /// <summary>Gets the next free index or -1 when no free space is available.</summary>
    int GetNextFreeIndex();
    
    /// <summary>
    /// Frees the specified index.
    /// </summary>
    void FreeIndex(int index);
    
    /// <summary>
    /// Checks whether the specified index is free.
    /// </summary>
    bool IsIndexFree(int index);

    /// <summary>
    /// Clears all allocated indices.
    /// </summary>
    void ClearAll();
}

/// <summary>
/// Defines a provider that can cache objects by a key.
/// </summary>
public interface ICacheProvider
{
    /// <summary>
    /// Caches the specified object with the specified key.
    /// </summary>
    void CacheObject(string key, object objectToCache);

    /// <summary>
    /// Removes the cached object with the specified key and returns true if the object was removed.
    /// </summary>
    bool RemoveCachedObject(string key);

    /// <summary>
    /// Gets the cached object with the specified key.
    /// </summary>
    T? GetCachedObject<T>(string key);
}

/// <summary>
/// Interface that is implemented by classes that support Octree (for example <see cref="Telrabex.SharpEngine.Meshes.MeshObject"/> and <see cref="Telrabex.SharpEngine.Meshes.FastLinesMesh"/>)
/// </summary>
public interface IOctreeMesh
{
    /// <summary>
    /// Gets or sets MeshOctree instance that is used for faster ray hit testing.
    /// </summary>
    MeshOctree? Octree { get; set; }

    /// <summary>
    /// Octree data structure is used to optimize hit-testing of the MeshObject.
    /// <para>This method creates the Octree data structure.</para>
    /// This method needs to be called when the MeshObject changes position or graphics of the mesh are changed.
    /// <para>
    ///  For more information see the <see cref="Telrabex.SharpEngine.Utilities.MeshOctree"/> documentation.
    /// </para>
    /// <para>Note that creating an Octree structure is slow and because of this the results are cached. So when hit testing multiple objects without changing the positions, then the Object instances do not need to be recreated.</para>
    /// </summary>
    /// <param name="maxNodeLevel">Maximum level of Octree nodes (default is 4)</param>
    /// <param name="expandChildBoundingBoxes">Expands the child bounding boxes of the octree node to all directions so they will intersect with other octree nodes. Values between 0.1 and 0.2 could improve hit-testing.</param>
    MeshOctree CreateOctree(int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f);
}

/// <summary>
/// Contract for a view that holds a Scene, a SceneView and a GPU device. GpuDevice is nullable, so
/// callers must check it before use; the Initialize overloads are where a device is obtained or
/// supplied.
/// </summary>
public interface ISharpEngineSceneView : IComponentBase, IDisposable
{
    /// <summary>
    /// Gets the current GpuDevice instance that is used by the SceneView.
    /// </summary>
    VulkanDevice? GpuDevice { get; }

    /// <summary>
    /// Gets the Scene object that is used for this SceneView.
    /// </summary>
    Scene Scene { get; }

    /// <summary>
    /// Gets the SceneView that holds the 3D objects displayed in the current SharpEngineSceneView and the camera definition and the background.
    /// </summary>
    SceneView SceneView { get; }

    /// <summary>
    /// Gets the EngineCreateOptions object that contains settings for SharpEngine.
    /// </summary>
    EngineCreateOptions CreateOptions { get; }

    /// <summary>
    /// Gets or sets the current PresentationType that is used to present the rendered image.
    /// <para>
    ///  Supported values are WriteableBitmap and SharedTexture (see <see cref="PresentationTypes"/> for more info).
    /// </para>
    /// When new value is set, the new PresentationType object is created and assigned a new (or empty)
    /// bitmap and the <see cref="PresentationTypeChanged"/> event is raised.
    /// </summary>
    PresentationTypes PresentationType { get; set; }

    /// <summary>
    /// Gets or sets the number of samples to use when anti-aliasing is enabled.
    /// </summary>
    /// <remarks>
    /// When set to value that is not supported by the GPU device, then the value is
    /// set to the closest supported value.
    /// For example: when (at least) 4x multisampling is required, but the GPU device
    /// supports only 2x multisampling, then MultisamplesCount is set to 2.
    /// <para>
    /// Supported values are 1, 2, 4, 8, 16, 32 and 64.
    /// </para>
    /// </remarks>
    int MultisampleCount { get; set; }

    /// <summary>
    /// Gets or sets the factor to use when supersampling is enabled.
    /// </summary>
    float SupersamplingCount { get; set; }
    
    
    /// <summary>
    /// Handlers of this event are where IGpuDynamicMemoryBlockPool implementations rebuild the
    /// blocks they freed in ResetMe.
    /// </summary>
    event GpuDeviceCreatedEventHandler? GpuDeviceCreated;
    /// <summary>
    /// A failed device creation is reported through this event with DeviceCreateFailedEventArgs.
    /// </summary>
    event DeviceCreateFailedEventHandler? GpuDeviceCreationFailed;
    event EventHandler? SceneViewInitialized;

    event EventHandler? SceneUpdating;
    event EventHandler? SceneRendered;
    event ViewSizeChangedEventHandler? ViewSizeChanged;
    /// <summary>
    /// Raised when PresentationType is assigned. The payload is a string, not a PresentationTypes
    /// value.
    /// </summary>
    event EventHandler<string>? PresentationTypeChanged;


    /// <summary>
    /// The overloads with an out parameter also return an explanation text. The third overload
    /// checks against the device passed in rather than GpuDevice.
    /// </summary>
    bool IsPresentationTypeSupported(PresentationTypes presentationType);
    bool IsPresentationTypeSupported(PresentationTypes presentationType, out string additionalInfo);

    bool IsPresentationTypeSupported(PresentationTypes presentationType, VulkanDevice gpuDevice, out string additionalInfo);

    /// <summary>
    /// These overloads differ only in how EngineCreateOptions are supplied: not at all, as a ready
    /// object, or as an action that edits them. Each returns the device in use.
    /// </summary>
    VulkanDevice Initialize();

    VulkanDevice Initialize(EngineCreateOptions createOptions);


    VulkanDevice Initialize(Action<EngineCreateOptions> configureAction);

    /// <summary>
    /// This overload takes an existing device instead of producing one, so it returns nothing.
    /// </summary>
    void Initialize(VulkanDevice gpuDevice);

    void RenderScene(bool forceRender, bool forceUpdate);

    /// <summary>
    /// Gets the default number of samples to use for multi-sampling (if anti-aliasing is enabled).
    /// </summary>
    /// <param name="physicalDeviceDetails">PhysicalDeviceDetails</param>
    /// <returns>default number of samples</returns>
    int GetDefaultMultiSampleCount(PhysicalDeviceDetails physicalDeviceDetails);

    /// <summary>
    /// Gets the default super-sampling factor that is used for super-sampling (if SuperSampling anti-aliasing is enabled).
    /// </summary>
    /// <param name="physicalDeviceDetails">PhysicalDeviceDetails</param>
    /// <returns>default super sampling factor</returns>
    float GetDefaultSuperSamplingCount(PhysicalDeviceDetails physicalDeviceDetails);
}
