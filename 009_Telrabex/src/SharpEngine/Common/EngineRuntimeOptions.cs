using System;


namespace Telrabex.SharpEngine.Common;

/// <summary>
/// The EngineRuntimeOptions type defines the options that can be set in runtime without the need to create a new <see cref="SharpEngine"/> instance.
/// </summary>
public static class EngineRuntimeOptions
{
    // Rendering related properties

    /// <summary>
    /// Mesh that contains more triangles then the value of this property will be displayed by
    /// separating transparent and opaque triangles and ordering transparent triangles by distance.
    /// </summary>
    public static int MeshTriangleIndicesCountRequiredForComplexGeometry = 100_000;

    /// <summary>
    /// Mesh that contains more lines then the value of this property will be displayed by
    /// separating transparent and opaque lines and ordering transparent lines by distance.
    /// </summary>
    public static int LinePositionsCountRequiredForComplexGeometry = 20_000;

    /// <summary>
    /// Mesh (or lines) with more positions count then the value in this property will have generated bounding box (and bounding sphere) on a background thread.
    /// This improves performance (separate thread for each mesh). In some cases this could cause problems (for example when a model has dynamically changing geometry that requires recalculation of bounds - changes by animations) - in such cases we could increase this value to prevent generating the BoundingBox on a background thread.
    /// </summary>
    public static int VerticesCountToGenerateBoundingBoxAndOctTreeOnBackgroundThread = 1_000;

    /// <summary>
    /// All resources that are released during one frame are kept so that they can be reused in the next frames.
    /// But if there is currently not enough releases (for example when clearing scene) and there are resources that are unused for more then the value in this property then they will be freed.
    /// </summary>
    public static int FramesCountToReleaseEmptyMemoryBlock = 10;


    // Validation related properties

    /// <summary>
    /// Text that is used as a prefix for validation error messages.
    /// </summary>
    public const string ValidationErrorPrefixText = "SharpEngine.Validation error: ";

    /// <summary>
    /// Validation errors could sometimes be expected (because of some issue in SharpEngine).
    /// In such cases we can set this property to false to prevent logging such error.
    /// </summary>
    public static bool WriteLogErrorOnValidationError
    {
        get;
        set => field = value;
    } = true;

    /// <summary>
    /// By default the SharpEngine is configured to catch Validation error and log it to the Log.
    /// If we only want to show Error in Log but don't want exception to be throw then we can set this property to false.
    /// </summary>
    public static bool ThrowExceptionOnValidationError
    {
        get;
        set => field = value;
    }


    /// <summary>
    /// Memory will not be allocated from the memory allocator after each allocation.It is time
    /// consuming to perform the allocator validation on each frame. WHen this property is set to true,
    /// then a ValidationException() is thrown then validation fails.
    /// </summary>
    public static bool ValidateHeapAllocatorOnEachAllocation
    {
        get;
        set => field = value;
    }

    /// <summary>
    /// Memory will not be allocated from the memory allocator after each frame is rendered.
    /// It is time consuming to perform the allocator validation on each frame.
    /// <para/>
    /// When this property is set to true, then a ValidationException() is thrown then validation fails.
    /// </summary>
    public static bool ValidateHeapAllocatorOnEachFrame
    {
        get;
        set => field = value;
    }


    /// <summary>
    /// Mesh vertices that are currently uploaded to the gpu memory will be check for NaN values on each frame.
    /// If NaN is found then a ValidationException() is thrown.
    /// <para>
    /// This check takes a lot of time, so is useful only for debugging.
    /// </para>
    /// </summary>
    public static bool ValidateMeshDataOnGpu
    {
        get;
        set
        {
            field = value;
            CheckLogValidation();
        }
    }


    /// <summary>
    /// IntPtr blocks that are currently allocated will be checked for odd or random values on each frame.
    /// If such IntPtr is found then a ValidationException() is thrown.
    /// </summary>
    public static bool ValidateAllocatedMeshBlocks
    {
        get;
        set
        {
            field = value;
            CheckLogValidation();
        }
    }


    /// <summary>
    /// Gets or sets a flag that specifies when validation is performed.
    /// </summary>
    public static ValidationTimeTypes ValidationTime
    {
        get;
        set
        {
            field = value;
            CheckLogValidation();
        }
    } = ValidationTimeTypes.AfterUpdate;


    internal static bool IsMeshValidationActive { get; private set; }

    private static void CheckLogValidation()
    {
        IsMeshValidationActive = ValidationTime > ValidationTimeTypes.Never && (ValidateMeshDataOnGpu || ValidateAllocatedMeshBlocks);
    }
    

    // === Memory management
    
    /// <summary>
    /// The initial memory size of a DeviceMemory block that is allocated for DeviceBuffers.
    /// The higher value is used, the less memory blocks are needed (less allocations),
    /// but it will use more memory to fill the buffers.
    /// <para>If all of the memory from a block is released, then the block is also released so the initial size does not matter too much.</para>
    /// <para>The default initial size is 1 MB.</para>
    /// </summary>
    public static int InitialBufferMemoryBlockSize = 1024 * 1024; // 1 MB



    /// <summary>
    /// The initial memory size of a DeviceMemory block that is allocated for DeviceImages.
    /// The higher value is used, the less memory blocks are needed (less allocations),
    /// but it will use more memory to fill the buffers.
    /// <para>If all of the memory from a block is released, then the block is also released so the initial size does not matter too much.</para>
    /// <para>The default initial size is 16 MB.</para>
    /// </summary>
    public static int InitialImageMemoryBlockSize = 1024 * 1024 * 16; // 16 MB

    
    /// <summary>
    /// The maximum memory DeviceMemory block size that is allocated by the Allocator.
    /// When all of the memory from a block is released, then the block is also released.
    /// <para>The default maximum block size is 256 MB.</para>
    /// </summary>
    public static int MaxAllocatedMemoryBlockSize = 1024 * 1024 * 256; // 256 MB



    /// <summary>
    /// Gets or sets a boolean value indicating whether memory indexes of the allocated IMemoryBlock is reused when a new IMemoryBlock needs to be allocated.
    /// </summary>
    /// <value> </value>
    public static bool ReuseDisposedMemoryBlockIndexes = true;

    /// <summary>
    /// The engine tries to allocate an image on a dedicated memory block if the image requires more memory.
    /// This is done to improve performance because such images (for example render targets) are often updated
    /// and can't be sub-allocated separately (the whole memory block must be copied when the image is updated).
    /// </summary>
    public static ulong ImageDedicatedMemoryAllocationThreshold = 67108864; // 64 MB


    /// <summary>
    /// The Flags enumeration specifies when validation is performed.
    /// </summary>
    [Flags]
    public enum ValidationTimeTypes
    {
        /// <summary>
        /// No validation. This value must be used alone (no other value from this enum must be set).
        /// </summary>
        Never = 0,

        /// <summary>
        /// Validate resources after scene nodes are updated (default)
        /// </summary>
        AfterUpdate = 1 << 0,

        /// <summary>
        /// Validate resources before updating
        /// </summary>
        BeforeUpdate = 1 << 1,

        /// <summary>
        /// Validate resource immediately after a Vulkan resource is initialized
        /// </summary>
        AfterInitializeResources = 1 << 2,

        /// <summary>
        /// Validate after mesh is updated
        /// </summary>
        AfterMeshUpdate = 1 << 3,

        /// <summary>
        /// Validate in all cases where validation is configured
        /// </summary>
        Always = (1 << 4) - 1,
    }


    /// <summary>
    /// Gets or sets the value indicating whether the SharpEngine should generate warning when not disposed object instance is collected by GC and finalizer is called.
    /// <para>
    /// Example of a warning: "SharpEngine.Warning: Disposing AbCancelToken was not called; Dispose is called from finalizer""
    /// </para>
    /// <para>
    /// The number and kind of warnings will depend on type of warning and the value of this property which determines whether the warning is also added to a Log.
    /// </para>
    /// </summary>
    /// <value>
    /// The value for the property.
    /// <para>
    ///   <b>NoAction</b>: no warning messages are sent to the Log (this is also the fastest approach). (this is the default value)
    /// </para>
    /// <para>
    ///   <b>LogInfo</b>: warnings will be written to Log as Information message.
    /// </para>
    /// <para>
    ///   <b>LogWarning</b>: warnings will be written to Log as Warning message.
    /// </para>
    /// <para>
    ///   <b>LogError</b>: warnings will be written to Log as Error message.
    /// </para>
    /// <para>
    ///   <b>ThrowException</b>: warnings are written to Log as Error message and an WarningException is thrown.
    /// </para></value>
    public static WarningActionLevel DisposeObjectFromFinalizer { get; set; } = WarningActionLevel.NoAction;


    /// <summary>
    /// Gets or sets the value indicating whether the SharpEngine should generate warning when a Dispose method is called on an instance that is already disposed.
    /// <para>
    /// Example of a warning: "SharpEngine.Warning: Disposing Mesh was called even though the instance was already disposed"
    /// </para>
    /// <para>
    /// The number and kind of warnings will depend on type of warning and the value of this property which determines whether the warning is also added to a Log.
    /// </para>
    /// </summary>
    /// <value>
    /// The value for the property.
    /// <para>
    ///   <b>NoAction</b>: no warning messages are sent to the Log (this is also the fastest approach).
    /// </para>
    /// <para>
    ///   <b>LogInfo</b>: warnings will be written to Log as Information message. (this is the default value)
    /// </para>
    /// <para>
    ///   <b>LogWarning</b>: warnings will be written to Log as Warning message.
    /// </para>
    /// <para>
    ///   <b>LogError</b>: warnings will be written to Log as Error message.
    /// </para>
    /// <para>
    ///   <b>ThrowException</b>: warnings are written to Log as Error message and an WarningException is thrown.
    /// </para></value>
    public static WarningActionLevel DisposeAlreadyDisposedObject { get; set; } = WarningActionLevel.LogInfo;



    /// <summary>
    /// Gets or sets the value indicating whether the SharpEngine should generate warning when disposing an Material instance that is assigned to a Model3D.
    /// This is also valid if MaterialComponent is assigned to one of the MaterialComponents list.
    /// <para>
    /// Example of a warning: "SharpEngine.Warning: Disposing a Material that is referenced by a Model3D. This may cause ArgumentException when rendering the effect"
    /// </para>
    /// <para>
    /// The number and kind of warnings will depend on type of warning and the value of this property which determines whether the warning is also added to a Log.
    /// </para>
    /// </summary>
    /// <value>
    /// The value for the property.
    /// <para>
    ///   <b>NoAction</b>: no warning messages are sent to the Log (this is also the fastest approach). (this is the default value)
    /// </para>
    /// <para>
    ///   <b>LogInfo</b>: warnings will be written to Log as Information message.
    /// </para>
    /// <para>
    ///   <b>LogWarning</b>: warnings will be written to Log as Warning message.
    /// </para>
    /// <para>
    ///   <b>LogError</b>: warnings will be written to Log as Error message.
    /// </para>
    /// <para>
    ///   <b>ThrowException</b>: warnings are written to Log as Error message and an WarningException is thrown.
    /// </para></value>
    public static WarningActionLevel DisposingAssignedMaterial { get; set; } = WarningActionLevel.NoAction;


    /// <summary>
    /// Gets or sets the value indicating whether the SharpEngine should generate warning when disposing an Mesh instance that is assigned to a Model3D.
    /// This is also valid if Mesh is assigned to a MaterialComponent.
    /// <para>
    /// Example of a warning: "SharpEngine.Warning: Disposing a Material that is referenced by a Model3D. This may cause ArgumentException when rendering the effect"
    /// </para>
    /// <para>
    /// The number and kind of warnings will depend on type of warning and the value of this property which determines whether the warning is also added to a Log.
    /// </para>
    /// </summary>
    /// <value>
    /// The value for the property.
    /// <para>
    ///   <b>NoAction</b>: no warning messages are sent to the Log (this is also the fastest approach). (this is the default value)
    /// </para>
    /// <para>
    ///   <b>LogInfo</b>: warnings will be written to Log as Information message.
    /// </para>
    /// <para>
    ///   <b>LogWarning</b>: warnings will be written to Log as Warning message.
    /// </para>
    /// <para>
    ///   <b>LogError</b>: warnings will be written to Log as Error message.
    /// </para>
    /// <para>
    ///   <b>ThrowException</b>: warnings are written to Log as Error message and an WarningException is thrown.
    /// </para></value>
    public static WarningActionLevel DisposingAssignedMesh { get; set; } = WarningActionLevel.NoAction;



    /// <summary>
    /// Enumeration to specify what action should be performed when validation error occurs
    /// </summary>
    public enum WarningActionLevel
    {
        /// <summary>
        /// No Action - no warning messages is sent to the Log (this is also the fastest approach).
        /// </summary>
        NoAction = 0,

        /// <summary>
        /// Warnings will be written to Log as Information message.
        /// </summary>
        LogInfo = 1,

        /// <summary>
        /// Warnings will be written to Log as Warning message.
        /// </summary>
        LogWarning = 2,

        /// <summary>
        /// Warnings will be written to Log as Error message.
        /// </summary>
        LogError = 3,

        /// <summary>
        /// Warnings are written to Log as Error message and an WarningException is thrown.
        /// </summary>
        ThrowException = 4,
    }
}
