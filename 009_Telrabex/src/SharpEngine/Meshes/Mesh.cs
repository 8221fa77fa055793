using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// Mesh is a base class for all 3D meshes that can be rendered by SharpEngine.
/// <para>
/// <see cref="Mesh"/> contains the VertexBuffer with 3D data (stored in <see cref="GpuBuffer"/>)
/// and optional IndexBuffer (that defines the triangles).
/// </para>
/// <para>
/// SharpEngine's Mesh objects can be added to <see cref="SceneNode"/> with <see cref="MeshModelNode"/> to render the object in 3D.
/// </para>
/// </summary>
public abstract class Mesh : InitializedSceneComponent, IDisposable
{
    /// <summary>
    /// Cached once so log calls do not query the type on every disposal warning.
    /// </summary>
    private static readonly string TypeFullName = typeof(Mesh).FullName;

    /// <summary>
    /// Used only as a mask by HasCustomMeshDataChannels: a mesh counts as having custom channels
    /// when any bit of AvailableDataChannels survives this mask. Bits cleared by the mask never
    /// count as custom.
    /// </summary>
    private const int CustomDataChannels = ~0x20017;

    private RenderOptions _flags;

    private MeshDataChannelTypes _availableDataChannels;

    private List<MeshData> _meshDataChannels;

    /// <summary>
    /// Gets or sets the GPU (native-memory) buffer that contains the 3D vertex data.
    /// </summary>
    public GpuBuffer VertexBuffer { get; private set; }

    /// <summary>
    /// Optional GPU (native-memory) buffer that contains indices that define the triangles.
    /// </summary>
    public GpuBuffer IndexBuffer { get; private set; }

    /// <summary>
    /// Vertex count defined in VertexBuffer (or custom vertex buffer).
    /// </summary>
    public uint VertexCount { get; protected set; }

    /// <summary>
    /// Returns the index count in the IndexBuffer (or custom index buffer)
    /// </summary>
    public uint IndexCount { get; protected set; }

    /// <summary>
    /// Returns the index offset in the IndexBuffer (or custom index buffer).
    /// This value is used only when using custom index buffer.
    /// </summary>
    public uint IndexOffset { get; protected set; }


    private BoundingBox _boundingBox = BoundingBox.Undefined;

    /// <summary>
    /// Gets or sets the BoundingBox that contains all the vertices that define the mesh.
    /// The value is defined in local mesh coordinates.
    /// </summary>
    public BoundingBox BoundingBox
    {
        get => _boundingBox;
        protected set => _boundingBox = value;
    }

    /// <summary>
    /// Gets or sets a <see cref="VertexBufferDescription"/> that defines the structure of the vertexes in the VertexBuffer.
    /// </summary>
    public VertexBufferDescription VertexBufferDescription { get; protected set; }

    /// <summary>
    /// <see cref="PrimitiveTopology"/> specifies how the vertex buffer is interpreted.
    /// <para>
    /// Available options are:
    /// </para>
    /// <para>
    /// - <see cref="PrimitiveTopology.TriangleList"/>
    /// </para>
    /// <para>
    /// - <see cref="PrimitiveTopology.LineList"/>
    /// </para>
    /// <para>
    /// - <see cref="PrimitiveTopology.PointList"/>
    /// </para>
    /// </summary>
    public PrimitiveTopology PrimitiveTopology { get; protected internal set; }

    /// <summary>
    /// <see cref="IndexType"/> of the IndexBuffer
    /// </summary>
    public IndexType IndexBufferType { get; protected set; }


    /// <summary>
    /// Gets or sets the skeleton that is used for skinned mesh animation.
    /// </summary>
    public Skeleton Skeleton { get; set; }

    /// <summary>
    /// Gets or sets the bones that blend mesh vertices in various poses.
    /// </summary>
    public MeshBone[] Bones { get; set; }


    /// <summary>
    /// Returns <c>true</c> when mesh VertexBuffer and IndexBuffer cannot be changed.
    /// <para>
	/// You can lock the mesh by calling <see cref="LockMesh"/> method.
    /// </para>
    /// </summary>
    public bool IsLocked => _flags.HasFlag(RenderOptions.LockedMesh);

    /// <summary>
    /// Gets <see cref="IsSceneCached"/> that is <c>true</c> when the mesh is in the Scene's cache collection.
    /// </summary>
    public bool IsSceneCached => _flags.HasFlag(RenderOptions.SceneCached);

    /// <summary>
    /// Gets <see cref="IsCustomVertexBuffer"/> that is <c>true</c> when custom vertex buffer is set by the SetCustomVertexBuffer method.
    /// </summary>
    protected bool IsCustomVertexBuffer => _flags.HasFlag(RenderOptions.CustomVertexBuffer);

    /// <summary>
    /// Gets <see cref="IsCustomIndexBuffer"/> that is <c>true</c> when custom index buffer is set by the SetCustomIndexBuffer method.
    /// </summary>
    protected bool IsCustomIndexBuffer => _flags.HasFlag(RenderOptions.CustomIndexBuffer);

    /// <summary>
    /// Gets <see cref="IsCreatingGpuBuffersAsync"/> that is <c>true</c> when the mesh's <see cref="Mesh.VertexBuffer"/>
    /// and <see cref="Mesh.IndexBuffer"/> are in the progress of being created by async method (<see cref="MeshModelNode.CreateMeshAsync"/>).
    /// </summary>
    public bool IsCreatingGpuBuffersAsync
    {
        // This is a single flag bit; the setter adds or clears it without touching the other
        // flags.
        get => _flags.HasFlag(RenderOptions.CreatingGpuBuffersAsync);
        protected set
        {
            if (value)
                _flags |= RenderOptions.CreatingGpuBuffersAsync;
            else
                _flags &= ~RenderOptions.CreatingGpuBuffersAsync;
        }
    }



    private int _version = 1;

    /// <summary>
    /// A version number incremented each time the mesh changes (an initial value is 1 and is incremented each time
    /// one of the <see cref="UpdateMesh()"/> methods or <see cref="SetCustomVertexBuffer"/> or <see cref="SetCustomIndexBuffer"/> are called).
    /// </summary>
    public int Version
    {
        get => _version;
        private set => _version = value;
    }

    /// <summary>
    /// Indicates whether the Mesh has any custom data channel (other than Positions, normals, tangents, etc.). To check whether a specific channel exists use the <see cref="AvailableDataChannels"/> property or GetDataChannel&lt;T&gt; method.
    /// </summary>
    public bool HasCustomMeshDataChannels => ((int)AvailableDataChannels & CustomDataChannels) > 0;

    /// <summary>
    /// Gets or sets the available mesh data channels.
    /// </summary>
    public MeshDataChannelTypes AvailableDataChannels
    {
        get => _availableDataChannels;
        protected set => _availableDataChannels = value;
    }


    protected Mesh(string name)
        : base(name)
    {
        // SetIndexBuffer and SetCustomIndexBuffer overwrite this default.
        IndexBufferType = IndexType.Uint32; // this is the default IndexType
    }

    /// <summary>
    /// This method must be called after any one of the "bufferData" arrays has changed - this will update
    /// the GpuBuffers. This methods exists because typically additional settings need to be made after
    /// the GpuBuffers have been created so the developer can control when to create/update GPU buffers.
    /// </summary>
    public void UpdateMesh()
    {
        // The lock is checked only once a vertex buffer exists. The first UpdateMesh that creates
        // the buffers therefore succeeds even on a locked mesh.
        if (VertexBuffer != null)
        {
            // we cannot update the mesh if the buffers are locked
            CheckChangeAllowed();
        }

        // A custom vertex buffer is not described by the mesh's own positions. Its bounding box
        // comes from SetCustomVertexBuffer, so it must not be recomputed here.
        OnUpdateMesh(updateBoundingBox: !IsCustomVertexBuffer);
    }

    /// <summary>
    /// This method must be called after any one of the "bufferData" arrays has changed - this will update
    /// the GpuBuffers. This methods exists because typically additional settings need to be made after
    /// the GpuBuffers have been created so the developer can control when to create/update GPU buffers.
    /// </summary>
    /// <param name="boundingBox">
    /// Optionally provide a known BoundingBox so that the BoundingBox will not be calculated by going over the array of positions.
    /// Positions are taken from bufferData.Position.
    /// </param>
    public void UpdateMesh(BoundingBox boundingBox)
    {
        if (VertexBuffer != null)
        {
            // we cannot update the mesh if the buffers are locked
            CheckChangeAllowed();
        }

        // The caller's box is stored before OnUpdateMesh runs, so overrides already see it.
        // Passing false keeps them from overwriting it.
        BoundingBox = boundingBox;
        OnUpdateMesh(updateBoundingBox: false);
    }

    /// <summary>
    /// Returns the mesh's custom data channel with the specified channeltype (or null if the mesh does not define the custom channel).
    /// <para>
    /// Mesh data channels that can be queried or set are defined in the <see cref="MeshDataChannelTypes"/> enumeration.
    /// </para>
    /// </summary>
	/// <param name="channelType">Custom mesh data channel type</param>
    /// <returns>Custom mesh data or null</returns>
    public virtual object GetDataChannel(MeshDataChannelTypes channelType)
    {
        int index = IndexOfDataChannel(channelType);
        if (index < 0)
        {
            return null;
        }
        var meshData = _meshDataChannels[index];
        return meshData.Data;
    }

    /// <summary>
    /// Specified the type of the data channel. GetDataChannel&lt;T&gt; looks for the channel with the specified channelType and tries to convert it to the specified type.
    /// </summary>
    /// <param name="channelType">Specifies which data channel to get</param>
    /// <returns>The custom data with the specified channel converted to the specified T type.</returns>
    public T GetDataChannel<T>(MeshDataChannelTypes channelType)
            where T : class
    {
        object data = GetDataChannel(channelType);
        if (data == null)
            return null;

        // A type mismatch throws here. GetDataChannelArray returns null in the same case.
        var typedData = data as T;
        if (typedData != null)
            return typedData;

        throw new ArgumentException($"Cannot convert the data channel {channelType} to target type {typeof(T).Name}");
    }

    /// <summary>
    /// Returns the mesh's custom data channel with the specified channelType cast to array of specified type.
    /// <para>
    /// Mesh data channels that can be queried or set are defined in the <see cref="MeshDataChannelTypes"/> enumeration.
    /// </para>
    /// </summary>
	/// <param name="channelType">Custom mesh data channel type</param>
    /// <returns>Custom mesh data cast to array of specified T struct type or null if the mesh does not define the custom channel or data is not an array of T.</returns>
    public T[] GetDataChannelArray<T>(MeshDataChannelTypes channelType)
            where T : struct
    {
        object data = GetDataChannel(channelType);
        // Only an exact T[] matches. Any other type, including a missing channel, gives null.
        if (data is T[] typedArray)
            return typedArray;

        return null;
    }

    
    /// <summary>
    /// Returns the mesh's <see cref="GpuBuffer"/> that contains the custom data channel with the specified channeltype (or null if the mesh does not define the custom channel).
    /// <para>
    /// Mesh data channels that can be queried or set are defined in the <see cref="MeshDataChannelTypes"/> enumeration.
    /// </para>
    /// </summary>
    /// <param name="channelType">Custom mesh data channel type</param>
    /// <returns>Custom mesh <see cref="GpuBuffer"/> or null</returns>
    public virtual GpuBuffer GetDataChannelGpuBuffer(MeshDataChannelTypes channelType)
    {
        int index = IndexOfDataChannel(channelType);
        if (index < 0)
        {
            return null;
        }
        var meshData = _meshDataChannels[index];
        return meshData.GpuBuffer;
    }


    /// <summary>
    /// Sets the mesh custom data channel with the specified data.
    /// <para>
    /// Mesh data channels are defined in the <see cref="MeshDataChannelTypes"/> enumeration.
    /// </para>
    /// <para>
    /// For a list of available mesh data types see <see cref="MeshDataChannelTypes" />.
    /// </para>
    /// <para>
    /// When data is null, the data channel is removed.
    /// </para>
    /// </summary>
    /// <param name="channelType">Custom mesh data channel type</param>
    /// <param name="data">Custom mesh data</param>
    public virtual void SetDataChannel(MeshDataChannelTypes channelType, object data)
    {
        SetDataChannel(channelType, data, null, true);
    }

    /// <summary>
    /// Sets the mesh custom data channel with the specified data.
    /// <para>
    /// Mesh data channels are defined in the <see cref="MeshDataChannelTypes"/> enumeration.
    /// </para>
    /// <para>
    /// For a list of available mesh data types see <see cref="MeshDataChannelTypes" />.
    /// </para>
    /// <para>
    /// Optionally you can also set the gpuBuffer that contains the data of this channel.
    /// When data is null, the data channel is removed.
    /// </para>
    /// </summary>
    /// <param name="channelType">Custom mesh data channel type</param>
    /// <param name="data">Custom mesh data</param>
    /// <param name="gpuBuffer">Optional GpuBuffer that contains the data of this channel</param>
    /// <param name="disposeExistingGpuBuffer">If true then the existing GpuBuffer of this channel is disposed</param>
    public virtual void SetDataChannel(MeshDataChannelTypes channelType, object data, GpuBuffer gpuBuffer, bool disposeExistingGpuBuffer = true)
    {
        if (data == null)
        {
            RemoveDataChannel(channelType, disposeExistingGpuBuffer);
            return;
        }

        // The list is created lazily. While it is null, IndexOfDataChannel reports every channel
        // as missing.
        _meshDataChannels ??= new List<MeshData>();

        int index = IndexOfDataChannel(channelType);
        var newItem = new MeshData(channelType, data, gpuBuffer);

        // A new channel has no earlier buffer to dispose. Its bits are added to
        // AvailableDataChannels.
        if (index < 0)
        {
            _meshDataChannels.Add(newItem);
            AvailableDataChannels |= channelType;
            return;
        }

        // The old GpuBuffer is disposed only when it wraps a different native Buffer. If both
        // wrappers share one native Buffer, disposing the old one would leave the new channel
        // pointing at a destroyed buffer during rendering.
        if (disposeExistingGpuBuffer)
        {
            var existingGpuBuffer = _meshDataChannels[index].GpuBuffer;
            if (existingGpuBuffer != null && !existingGpuBuffer.IsDisposed)
            {
                // we need to check that the new GpuBuffer.Buffer is not the same as the existing GpuBuffer.Buffer,
                // otherwise we get in exception in scene rendering because we used disposed buffer
                if (gpuBuffer == null || existingGpuBuffer.Buffer != gpuBuffer.Buffer)
                    existingGpuBuffer.Dispose();
            }
        }

        // MeshData is a struct and the list indexer returns a copy, so the whole element must be
        // replaced.
        _meshDataChannels[index] = newItem;
    }

    /// <summary>
    /// Sets the GPU buffer of the specified mesh data channel.
    /// </summary>
    /// <param name="channelType">Custom mesh data channel</param>
    /// <param name="gpuBuffer">GpuBuffer that contains the data of this channel</param>
    /// <param name="disposeExistingGpuBuffer">If true then the existing GpuBuffer of this channel is disposed</param>
    public virtual void SetDataChannelGpuBuffer(MeshDataChannelTypes channelType, GpuBuffer gpuBuffer, bool disposeExistingGpuBuffer = true)
    {
        int index = IndexOfDataChannel(channelType);
        // An unknown channel is ignored: the given gpuBuffer is neither stored nor disposed.
        if (index < 0)
            return;

        if (disposeExistingGpuBuffer)
        {
            var existingGpuBuffer = _meshDataChannels[index].GpuBuffer;
            if (existingGpuBuffer != null && !existingGpuBuffer.IsDisposed)
            {
                // we need to check that the new GpuBuffer.Buffer is not the same as the existing GpuBuffer.Buffer,
                // otherwise we get in exception in scene rendering because we used disposed buffer
                if (gpuBuffer == null || existingGpuBuffer.Buffer != gpuBuffer.Buffer)
                    existingGpuBuffer.Dispose();
            }
        }

        // The Data reference is kept and only the GPU buffer is swapped. The element is rewritten
        // because struct copies from the list cannot be changed in place.
        _meshDataChannels[index] = new MeshData(channelType, _meshDataChannels[index].Data, gpuBuffer);
    }

    /// <summary>
    /// Updates the GPU buffer of the specified mesh data channel.
    /// </summary>
    /// <param name="channelType">Custom mesh data channel</param>
    public virtual void UpdateDataChannel(MeshDataChannelTypes channelType)
    {
        // Passing a null buffer means any existing channel buffer is disposed (unless already
        // disposed) and the channel keeps only its Data.
        SetDataChannelGpuBuffer(channelType, null, true);
    }

    /// <summary>
    /// Remove the specified custom data channel.
    /// </summary>
    /// <param name="channelType">Custom mesh data channel type</param>
    /// <param name="disposeGpuBuffer">If true then the data channel's gpuBuffer is disposed</param>
    public virtual void RemoveDataChannel(MeshDataChannelTypes channelType, bool disposeGpuBuffer = true)
    {
        int index = IndexOfDataChannel(channelType);
        if (index < 0)
            return;

        if (disposeGpuBuffer)
        {
            GpuBuffer gpuBuffer = _meshDataChannels[index].GpuBuffer;
            if (gpuBuffer != null)
                gpuBuffer.Dispose();
        }

        _meshDataChannels.RemoveAt(index);
        // The channel's bits are cleared together with its entry, keeping AvailableDataChannels in
        // step with the list.
        AvailableDataChannels &= ~channelType;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private int IndexOfDataChannel(MeshDataChannelTypes channelType)
    {
        if (_meshDataChannels == null)
            return -1;

        var channels = _meshDataChannels;
        int count = channels.Count;
        for (int i = 0; i < count; i++)
        {
            // Exact enum match: a combined flag value only finds a channel stored under that same
            // combination.
            if (channels[i].ChannelType == channelType)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Set the specified key-value pair to the mesh <see cref="MeshDataChannelTypes.Metadata"/> dictionary channel.
    /// <para>
    /// If the value is null then the value with the key is removed from the dictionary.
    /// </para>
    /// <para>
    /// If the Mesh does not yet define the <see cref="MeshDataChannelTypes.Metadata"/> then it the value is not null then the new dictionary is created.
    /// </para>
    /// </summary>
    /// <param name="key">Metadata key</param>
    /// <param name="value">Metadata value</param>
    /// <exception cref="InvalidOperationException">Thrown when the mesh already defines the Metadata channel but the data is not IDictionary&lt;string, object?&gt; type.</exception>
    public void SetMetadata(string key, object value)
    {
        int index = IndexOfDataChannel(MeshDataChannelTypes.Metadata);

        Dictionary<string, object> dictionary;

        if (index < 0)
        {
            // Removing a key when no metadata exists is a no-op and creates no dictionary.
            if (value == null)
                return;
            
            dictionary = new Dictionary<string, object>();
            // The dictionary is stored by reference, so the writes below land in the registered
            // channel.
            SetDataChannel(MeshDataChannelTypes.Metadata, dictionary);
        }
        else
        {
            // Only a Dictionary<string, object> (or a subclass) is accepted; any other data in the
            // Metadata channel makes this throw.
            dictionary = _meshDataChannels[index].Data as Dictionary<string, object>;
            if (dictionary == null)
                throw new InvalidOperationException("Cannot set metadata because the mesh already defines a Metadata channel that is not Dictionary<string, object?> type.");
        }

        if (value == null)
        {
            dictionary.Remove(key);
        }
        else
        {
            dictionary[key] = value;
        }
    }

    /// <summary>
    /// Remove metadata with the specified key.
    /// </summary>
    /// <param name="key">Metadata key</param>
    public void RemoveMetadata(string key)
    {
        SetMetadata(key, null);
    }

    /// <summary>
    /// Returns metadata that is defined with the specified key.
    /// </summary>
    /// <param name="key">metadata key</param>
    /// <returns>Metadata value or null when key is not defined</returns>
    public object GetMetadata(string key)
    {
        int index = IndexOfDataChannel(MeshDataChannelTypes.Metadata);
        if (index < 0)
            return null;

        var data = _meshDataChannels[index];
        // Unlike SetMetadata, a Metadata channel of another type reads as null instead of
        // throwing.
        if (data.Data is Dictionary<string, object> dictionary && dictionary.TryGetValue(key, out object value))
            return value;

        return null;
    }

    /// <summary>
    /// Returns metadata that is defined with the specified key and converted to the specified type.
    /// </summary>
    /// <param name="key">metadata key</param>
    /// <returns>Metadata value converted to the specified type</returns>
    public T GetMetadata<T>(string key)
    {
        object value = GetMetadata(key);
        // SetMetadata removes keys set to null, so null here normally means the key is absent.
        if (value == null)
            throw new ArgumentException("The metadata with the specified key does not exist!");

        // This is a type test with no conversion: a boxed int is not returned as long and ends in
        // FormatException.
        if (value is T typedValue)
            return typedValue;

        throw new FormatException($"Cannot convert the metadata with key '{key}' from {value.GetType().Name} type to the target type {typeof(T).Name}");
    }

    /// <summary>
    /// Set the specified GpuBuffer as VertexBuffer and the VertexCount is set to the specified vertexCount.
    /// <para></para>
    /// This method is usually called only in "using MyGpuBuffer" constructors of the Mesh classes.
    /// </summary>
    /// <param name="vertexBuffer">GpuBuffer instance</param>
    /// <param name="vertexCount">Number of (GPU visible) vertices in the specified VertexBuffer</param>
    protected void SetVertexBuffer(GpuBuffer vertexBuffer, int vertexCount)
    {
        // Passing the buffer that is already set must return here. Otherwise DisposeVertexBuffer
        // would dispose the very buffer that is about to be stored.
        if (VertexBuffer == vertexBuffer)
            return;
        
        // The mesh's previous own buffer is disposed before it is replaced. A custom buffer is
        // left alone because DisposeVertexBuffer returns early for it.
        DisposeVertexBuffer();
        VertexBuffer = vertexBuffer;
        VertexCount = (uint)vertexCount;
        
        // Scene-cached meshes do not subscribe to Disposing; their buffers are released when the
        // Scene is disposed.
        if (!IsSceneCached)
            RegisterVertexBufferDispose();
    }

    /// <summary>
    /// Set the specified GpuBuffer as IndexBuffer and the IndexCount is set to the specified indexCount.
    /// <para></para>
    /// This method is usually called only in "using MyGpuBuffer" constructors of the Mesh classes.
    /// </summary>
    /// <param name="indexBuffer">GpuBuffer instance</param>
    /// <param name="indexCount">Number of indices in used in the specified IndexBuffer (the same as returned by the GetIndexBufferData method)</param>
    protected void SetIndexBuffer(GpuBuffer indexBuffer, int indexCount)
    {
        if (IndexBuffer == indexBuffer)
            return;

        DisposeIndexBuffer();
        IndexBuffer = indexBuffer;
        IndexCount = (uint)indexCount;
        
        // The element type decides the index width, and both ushort and short give Uint16. Any
        // other item type gives Uint32. A null buffer keeps the previous IndexBufferType.
        if (indexBuffer != null)
            IndexBufferType = indexBuffer.ItemType == typeof(ushort) || indexBuffer.ItemType == typeof(short) ?
                IndexType.Uint16 : IndexType.Uint32;

        if (!IsSceneCached)
            RegisterIndexBufferDispose();
    }


    /// <summary>
    /// SetCustomVertexBuffer method set a custom GpuBuffer as mesh VertexBuffer.
    /// <para>
    /// Use this method to provide a custom vertex buffer that is created by compute shader and has all the vertex content already properly set.
    /// </para>
    /// <para>
    /// Usually you can also set a custom <see cref="VertexBufferDescription"/> but this can be set only if you defined the same vertex structure in your compute shader.
    /// </para>
    /// <para>
    /// This method also sets the VertexCount to the number of items in the specified vertexBuffer.
    /// </para>
    /// <para>
    /// To restore the Mesh's own vertex buffer created based on the data in "bufferData", call the SetCustomVertexBuffer method with null value for customVertexBuffer.
    /// </para>
    /// </summary>
    /// <param name="vertexBuffer">GpuBuffer that contains the vertex data</param>
    /// <param name="boundingBox">BoundingBox of the vertices in the custom vertex buffer</param>
    /// <param name="customVertexBufferDescription">A custom VertexBufferDescription. Set this when you created a custom vertex buffer.</param>
    public void SetCustomVertexBuffer(GpuBuffer vertexBuffer, BoundingBox boundingBox, VertexBufferDescription customVertexBufferDescription = null)
    {
        SetCustomVertexBuffer(vertexBuffer, customVertexBufferDescription);
        BoundingBox = boundingBox;
    }

    /// <summary>
    /// SetCustomVertexBuffer method set a custom GpuBuffer as mesh VertexBuffer.
    /// <para>
    /// Use this method to provide a custom vertex buffer that is created by compute shader and has all the vertex content already properly set.
    /// </para>
    /// <para>
    /// Usually you can also set a custom <see cref="VertexBufferDescription"/> but this can be set only if you defined the same vertex structure in your compute shader.
    /// </para>
    /// <para>
    /// This method also sets the VertexCount to the number of items in the specified vertexBuffer.
    /// </para>
    /// <para>
    /// To restore the Mesh's own vertex buffer created based on the data in "bufferData", call the SetCustomVertexBuffer method with null value for customVertexBuffer.
    /// </para>
    /// </summary>
    /// <param name="vertexBuffer">GpuBuffer that contains the vertex data</param>
    /// <param name="customVertexBufferDescription">A custom VertexBufferDescription. Set this when you created a custom vertex buffer.</param>
    public void SetCustomVertexBuffer(GpuBuffer vertexBuffer, VertexBufferDescription customVertexBufferDescription = null)
    {
        // Reference equality: setting the same buffer again changes nothing and does not bump
        // Version.
        if (VertexBuffer == vertexBuffer) // checks the same reference
            return;

        if (VertexBuffer != null)
        {
            // we cannot update the mesh if the buffers are locked
            CheckChangeAllowed();
        }

        // A previous custom buffer belongs to the caller. Only the Disposing subscription is
        // dropped; the buffer itself is never disposed here.
        if (IsCustomVertexBuffer && VertexBuffer != null)
        {
            UnregisterVertexBufferDispose();
        }
        else if (VertexBuffer != null)
        {
            DisposeVertexBuffer();
        }

        if (vertexBuffer == null)
        {
            // With the flag cleared, later UpdateMesh calls recompute the bounding box again.
            VertexBuffer = null;
            _flags &= ~RenderOptions.CustomVertexBuffer;
        }
        else
        {
            // validate the GpuBuffer
            ValidateCustomVertexBuffer(vertexBuffer);

            VertexBuffer = vertexBuffer;
            // The vertex count always follows the buffer's ItemsCount; there is no partial range
            // for vertices.
            VertexCount = (uint)vertexBuffer.ItemsCount;
            if (!IsSceneCached)
                RegisterVertexBufferDispose();

            _flags |= RenderOptions.CustomVertexBuffer;
        }


        // A null description keeps the current VertexBufferDescription.
        if (customVertexBufferDescription != null)
            VertexBufferDescription = customVertexBufferDescription;


        // Both setting and clearing a custom buffer bump Version and notify the scene.
        NotifyMeshChange();
    }

    /// <summary>
    /// SetCustomIndexBuffer method set a custom GpuBuffer as mesh IndexBuffer.
    /// <para>
    /// Use this method to provide a custom index buffer that is created by compute shader and has all the indices content already properly set.
    /// </para>
    /// <para>
    /// Optionally you can provide an indexOffset and indexCount to use a part of the IndexBuffer.
    /// In this case you also have to provide the boundingBox.
    /// </para>
    /// <para>
    /// To restore the Mesh's own index buffer created based on the data in "bufferData", call the SetCustomIndexBuffer method with null value for customIndexBuffer.
    /// </para>
    /// </summary>
    /// <param name="indexBuffer">GpuBuffer that contains a compute generated indices</param>
    /// <param name="boundingBox">Custom mesh bounding box. This value is required</param>
    /// <param name="indexOffset">Custom start index. When 0 (and indexCount is 0) then the offset and count are taken automatically from the specified GpuBuffer</param>
    /// <param name="customIndexCount">Custom indices count to use with this mesh. The start index of the indices is defined by the indexOffset. When 0 (and indexCount is 0) then the offset and count are taken automatically from the GpuBuffer.</param>
    /// <param name="indexBufferType">Index buffer type defined as <see cref="IndexType"/>.</param>
    public void SetCustomIndexBuffer(GpuBuffer indexBuffer, BoundingBox boundingBox, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
    {
        SetCustomIndexBuffer(indexBuffer, indexOffset, customIndexCount, indexBufferType);
        BoundingBox = boundingBox;
    }

    /// <summary>
    /// SetCustomIndexBuffer method set a custom GpuBuffer as mesh IndexBuffer.
    /// <para>
    /// Use this method to provide a custom index buffer that is created by compute shader and has all the indices content already properly set.
    /// </para>
    /// <para>
    /// Optionally you can provide an indexOffset and indexCount to use a part of the IndexBuffer.
    /// </para>
    /// <para>
    /// To restore the Mesh's own index buffer created based on the data in "bufferData", call the SetCustomIndexBuffer method with null value for customIndexBuffer.
    /// </para>
    /// </summary>
    /// <param name="indexBuffer">GpuBuffer that contains a compute generated indices</param>
    /// <param name="indexOffset">Custom start index. When 0 (and indexCount is 0) then the offset and count are taken automatically from the specified GpuBuffer</param>
    /// <param name="customIndexCount">Custom indices count to use with this mesh. The start index of the indices is defined by the indexOffset. When 0 (and indexCount is 0) then the offset and count are taken automatically from the GpuBuffer.</param>
    /// <param name="indexBufferType">Index buffer type defined as <see cref="IndexType"/>.</param>
    public void SetCustomIndexBuffer(GpuBuffer indexBuffer, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
    {
        if (IndexBuffer == indexBuffer) // checks the same reference
            return;

        if (IndexBuffer != null)
        {
            // we cannot update the mesh if the buffers are locked
            CheckChangeAllowed();
        }


        if (IsCustomIndexBuffer && IndexBuffer != null)
        {
            UnregisterIndexBufferDispose();
        }
        else if (IndexBuffer != null)
        {
            DisposeIndexBuffer();
        }

        if (indexBuffer == null)
        {
            IndexBuffer = null;
            // Clearing the custom buffer restores the same Uint32 default the constructor sets.
            IndexBufferType = IndexType.Uint32;
            _flags &= ~RenderOptions.CustomIndexBuffer;
        }
        else
        {
            // validate the GpuBuffer
            ValidateCustomIndexBuffer(indexBuffer);

            IndexBuffer = indexBuffer;

            // The offset must lie in [0, ItemsCount), so an empty index buffer always throws here.
            if (indexOffset < 0 || indexOffset >= indexBuffer.ItemsCount)
                throw new ArgumentOutOfRangeException("indexOffset");

            uint customIndexCountValue;
            // A count of zero or less, including the default -1, means the rest of the buffer from
            // indexOffset. For example, with 600 items and offset 150, -1 gives 450 indices and
            // 300 is accepted, but 500 throws because 650 exceeds 600.
            if (customIndexCount > 0)
            {
                if (customIndexCount + indexOffset > indexBuffer.ItemsCount)
                    throw new ArgumentOutOfRangeException("customIndexCount");

                customIndexCountValue = (uint)customIndexCount;
            }
            else
            {
                customIndexCountValue = (uint)(indexBuffer.ItemsCount - indexOffset);
            }

            IndexOffset = (uint)indexOffset;
            IndexCount = customIndexCountValue;

            if (!IsSceneCached)
                RegisterIndexBufferDispose();

            // Unlike SetIndexBuffer, the index width comes from the argument and not from the
            // buffer's ItemType. It must match how the compute shader wrote the indices.
            IndexBufferType = indexBufferType;
            _flags |= RenderOptions.CustomIndexBuffer;
        }


        NotifyMeshChange();
    }

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // The device check in SetCustomVertexBuffer is skipped while the mesh has no Scene. It is
        // repeated here, where a scene is available.
        if (IsCustomVertexBuffer)
        {
            // if we have custom vertex buffer then validate it
            var vertexBuffer = VertexBuffer;
            if (vertexBuffer != null)
                ValidateCustomVertexBuffer(vertexBuffer);
        }

        if (IsCustomIndexBuffer)
        {
            // if we have custom index buffer then validate it
            var indexBuffer = IndexBuffer;
            if (indexBuffer != null)
                ValidateCustomIndexBuffer(indexBuffer);
        }

        // The skeleton is initialized only once, even when it is shared by several meshes.
        if (Skeleton != null && !Skeleton.IsInitialized)
        {
            Skeleton.InitializeSceneResources(scene);
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    private void ValidateCustomVertexBuffer(GpuBuffer buffer)
    {
        // With no Scene or no device there is nothing to compare against, so the check passes. It
        // is repeated in OnInitializeSceneResources.
        if (Scene != null && Scene.GpuDevice != null && Scene.GpuDevice != buffer.GpuDevice)
            throw new SharpEngineException($"Cannot use the specified custom vertex buffer because it was created by a different GpuDevice (GpuDevice.Id: {buffer.GpuDevice.Id}) than the GpuDevice that is used by this Mesh (GpuDevice.Id: {Scene.GpuDevice.Id}).");
    }

    private void ValidateCustomIndexBuffer(GpuBuffer buffer)
    {
        if (Scene != null && Scene.GpuDevice != null && Scene.GpuDevice != buffer.GpuDevice)
            throw new SharpEngineException($"Cannot use the specified custom index buffer because it was created by a different GpuDevice (GpuDevice.Id: {buffer.GpuDevice.Id}) than the GpuDevice that is used by this Mesh (GpuDevice.Id: {Scene.GpuDevice.Id}).");
    }

    private void OnVertexBufferDisposing(object o, bool disposing)
    {
        // Calls without the disposing flag are ignored, so only an explicit Dispose of the buffer
        // clears the mesh.
        if (!disposing)
            return;

        if (VertexBuffer == null)
            return;

        // A cached mesh's buffers may only be released together with the Scene.
        if (IsSceneCached)
            throw new SharpEngineException(
                $"It is not allowed to dispose a VertexBuffer that is used by a Mesh that has SceneCached Flags set");

        // Unregistering must happen while VertexBuffer is still set. UnregisterVertexBufferDispose
        // removes the handler only from a non-null VertexBuffer and keeps the registered flag
        // otherwise.
        UnregisterVertexBufferDispose();

        VertexBuffer = null;
        VertexCount = 0;

        this.Scene?.NotifyChange(SceneDirtyFlags.MeshDisposed);
    }

    private void OnIndexBufferDisposing(object o, bool disposing)
    {
        if (!disposing)
            return;

        if (IndexBuffer == null)
            return;

        if (IsSceneCached)
            throw new SharpEngineException(
                $"It is not allowed to dispose an IndexBuffer that is used by a Mesh that has SceneCached Flags set");

        UnregisterIndexBufferDispose();

        IndexBuffer = null;
        IndexCount = 0;

        this.Scene?.NotifyChange(SceneDirtyFlags.MeshDisposed);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RegisterVertexBufferDispose()
    {
        // The flag prevents a second subscription, which would make the handler run twice for one
        // disposal.
        if (_flags.HasFlag(RenderOptions.RegisteredVertexBufferDispose))
            return;

        // Without a buffer the flag stays clear, so a later call can still subscribe.
        if (VertexBuffer != null)
        {
            VertexBuffer.Disposing += OnVertexBufferDisposing;
            _flags |= RenderOptions.RegisteredVertexBufferDispose;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UnregisterVertexBufferDispose()
    {
        if (!_flags.HasFlag(RenderOptions.RegisteredVertexBufferDispose))
            return;

        // If VertexBuffer is already null, the flag stays set.
        if (VertexBuffer != null)
        {
            VertexBuffer.Disposing -= OnVertexBufferDisposing;
            _flags &= ~RenderOptions.RegisteredVertexBufferDispose;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RegisterIndexBufferDispose()
    {
        if (_flags.HasFlag(RenderOptions.RegisteredIndexBufferDispose))
            return;

        if (IndexBuffer != null)
        {
            IndexBuffer.Disposing += OnIndexBufferDisposing;
            _flags |= RenderOptions.RegisteredIndexBufferDispose;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UnregisterIndexBufferDispose()
    {
        if (!_flags.HasFlag(RenderOptions.RegisteredIndexBufferDispose))
            return;

        if (IndexBuffer != null)
        {
            IndexBuffer.Disposing -= OnIndexBufferDisposing;
            _flags &= ~RenderOptions.RegisteredIndexBufferDispose;
        }
    }

    /// <summary>
    /// Lock Meshes VertexBuffer and IndexBuffer.
    /// <para>
    /// A locked mesh cannot be changed anymore.
    /// </para>
    /// </summary>
    public void LockMesh()
    {
        // Nothing in this class clears the lock. It only guards changes made after a vertex or
        // index buffer exists.
        _flags |= RenderOptions.LockedMesh;
    }

    private void CheckChangeAllowed()
    {
        if (_flags.HasFlag(RenderOptions.LockedMesh))
        {
            throw new InvalidOperationException("Cannot change mesh '" + Name + "' because it is locked (Flags = LockedMesh)");
        }
    }

    internal void EnterSceneCache()
    {
        if (!IsSceneCached)
        {
            // While cached, outside disposal of the buffers no longer clears the mesh; the scene
            // releases them.
            _flags |= RenderOptions.SceneCached;

            // Meshes in the Scene cache are not disposed by the public Dispose method;
            // their buffers are disposed when the Scene is disposed.
            UnregisterVertexBufferDispose();
            UnregisterIndexBufferDispose();
        }
    }

    internal void ExitSceneCache()
    {
        if (IsSceneCached)
        {
            _flags &= ~RenderOptions.SceneCached;

            // After leaving the cache, disposing a buffer from outside again clears the mesh and
            // notifies the scene.
            RegisterVertexBufferDispose();
            RegisterIndexBufferDispose();
        }
    }

    /// <summary>
    /// Overridable method called from UpdateMesh methods.
    /// </summary>
    protected virtual void OnUpdateMesh(bool updateBoundingBox)
    {
        NotifyMeshChange();
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void NotifyMeshChange()
    {
        // Every UpdateMesh and custom-buffer change passes through here, so Version counts each
        // change once.
        Scene?.NotifyChange(SceneDirtyFlags.MeshChanged);

        Version++;
    }


    /// <summary>
    /// ToString method returns a string that includes the type name, counts, and bonding box details.
    /// <para>
    /// The result is the same as returned by the GetOverviewText method.
    /// </para>
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();

        // All sections are enabled, matching the GetOverviewText defaults.
        GetOverviewText(sb, true, true, true, true, true);

        return sb.ToString();
    }

    /// <summary>
    /// GetOverviewText return a string with key information about the Mesh. This includes type name, vertex and triangle count, bonding box, GpuResources, DynamicMesh and LockedMesh flags.
    /// <para>
    /// The <see cref="ToString"/> method returns the same value as returned by this method when all parameters are set to true.
    /// </para>
    /// </summary>
    /// <param name="sb">StringBuilder to which the text is added. Use new StringBuilder() if you need only a simple string</param>
    /// <param name="showCounts">If true then Index count and Vertex count are added to the result string</param>
    /// <param name="showBondingBox">If true then BoundingBox property value is added to the result string</param>
    /// <param name="showPrimitiveTopology">If true then PrimitiveTopology value is added to the result string (if it is different than TriangleList)</param>
    /// <param name="showGpuHandles">If true then VertexBuffer.Buffer.Handle and IndexBuffer.Buffer.Handle are added to the result string</param>
    /// <param name="showFlags">If true then mesh flags (DynamicMesh, LockedMesh, ...) are added to the result string</param>
    public virtual void GetOverviewText(System.Text.StringBuilder sb, bool showCounts = true, bool showBondingBox = true, bool showPrimitiveTopology = true,
        bool showGpuHandles = true, bool showFlags = true)
    {
        sb.Append($"{GetType().Name} ({Id})");
        
        if (!string.IsNullOrEmpty(Name))
            sb.Append(" '").Append(Name).Append('\'');

        // The separator is written only when at least one of these sections may follow the name.
        if (showCounts | showBondingBox || ((showPrimitiveTopology && PrimitiveTopology != PrimitiveTopology.TriangleList) || (showFlags && _flags != 0)))
            sb.Append(": ");

        if (IsDisposed)
            sb.Append("(DISPOSED) ");
        
        if (showCounts) 
            sb.Append($"IndexCount: {IndexCount}; VertexCount: {VertexCount}; ");

        // The offset is printed whenever it is non-zero, independent of showCounts.
        if (IndexOffset != 0) 
            sb.Append($"IndexOffset: {IndexOffset}; ");
        
        if (showBondingBox) 
            sb.Append($"BoundingBox: {MatrixFormatter.BoundingBoxToString(BoundingBox)}; ");

        if (showPrimitiveTopology && PrimitiveTopology != PrimitiveTopology.TriangleList)
            sb.Append("PrimitiveTopology: " + PrimitiveTopology.ToString() + "; ");

        if (showGpuHandles)
        {
            if (VertexBuffer != null)
            {
                if (IsCustomVertexBuffer)
                    sb.Append("Custom ");

                // Native handles are printed in hex so they match Vulkan debug output.
                sb.AppendFormat("VertexBuffer.Handle: {0:X}; ", VertexBuffer.Buffer.Handle);
            }

            if (IndexBuffer != null)
            {
                if (IsCustomIndexBuffer)
                    sb.Append("Custom ");

                sb.AppendFormat("IndexBuffer.Handle: {0:X}; ", IndexBuffer.Buffer.Handle);
            }
        }


        if (showFlags)
        {
            if (_flags.HasFlag(RenderOptions.DynamicMesh))
                sb.Append("DynamicMesh ");

            if (_flags.HasFlag(RenderOptions.LockedMesh))
                sb.Append("LockedMesh ");

            if (_flags.HasFlag(RenderOptions.SceneCached))
                sb.Append("SceneCached ");
        }
    }

    /// <summary>
    /// DumpOverview show a string with key information about the Mesh (the same as returned by the ToString method).
    /// This includes type name, vertex and triangle count, bonding box, GpuResources, DynamicMesh and LockedMesh flags.
    /// </summary>
    /// <param name="showCounts">If true then Index count and Vertex count are added to the result string</param>
    /// <param name="showBondingBox">If true then BoundingBox property value is added to the result string</param>
    /// <param name="showPrimitiveTopology">If true then PrimitiveTopology value is added to the result string (if it is different than TriangleList)</param>
    /// <param name="showGpuHandles">If true then VertexBuffer.Buffer.Handle and IndexBuffer.Buffer.Handle are added to the result string</param>
    /// <param name="showFlags">If true then mesh flags (DynamicMesh, LockedMesh, ...) are added to the result string</param>
    public void DumpOverview(bool showCounts = true, bool showBondingBox = true, bool showPrimitiveTopology = true,
        bool showGpuHandles = true, bool showFlags = true)
    {
        var sb = new System.Text.StringBuilder();
        GetOverviewText(sb, showCounts, showBondingBox, showPrimitiveTopology, showGpuHandles, showFlags);

        // DebugLog receives the same text that GetOverviewText builds with these options.
        DebugLog.WriteLine(sb.ToString());
    }

    /// <summary>
    /// DumpDetails shows detailed content of the mesh vertices and indices; this includes position, normal, color, texture coordinates (and tangents and bitangents if available).
    /// <para></para>
    /// This is a debug method that is usually only used when debugging a mesh. Do not use this method in production code if the performance is important.
    /// </summary>
    /// <param name="showVertices">Determines whether to add vertices details to the result text</param>
    /// <param name="showTriangleIndices">Determines whether to add triangle indices to the result text</param>
    /// <param name="showTriangles">Determines whether to add triangle positions (x, y, z values) to the result text</param>
    /// <param name="maxVerticesCount">Maximum vertices count to include in the details (set -1 for no limit)</param>
    /// <param name="maxTriangleIndicesCount">Maximum triangle indices count to include in the details (set -1 for no limit)</param>
    /// <param name="maxTrianglesCount">Maximum triangles count to include in the details (set -1 for no limit)</param>
    public void DumpDetails(bool showVertices = true, bool showTriangleIndices = true, bool showTriangles = true,
        int maxVerticesCount = 100, int maxTriangleIndicesCount = 300, int maxTrianglesCount = 100)
    {
        DebugLog.WriteLine(GetDetailsText(showVertices, showTriangleIndices, showTriangles, maxVerticesCount, maxTriangleIndicesCount, maxTrianglesCount));
    }

    /// <summary>
    /// GetDetailsText shows detailed content of the mesh vertices and indices; this includes position, normal, color, texture coordinates (and tangents and bitangents if available).
    /// <para></para>
    /// This is a debug method that is usually only used when debugging a mesh. Do not use this method in production code if the performance is important.
    /// </summary>
    /// <param name="showVertices">Determines whether to add vertices details to the result text</param>
    /// <param name="showTriangleIndices">Determines whether to add triangle indices to the result text</param>
    /// <param name="showTriangles">Determines whether to add triangle positions (x, y, z values) to the result text</param>
    /// <param name="maxVerticesCount">Maximum vertices count to include in the details (set -1 for no limit)</param>
    /// <param name="maxTriangleIndicesCount">Maximum triangle indices count to include in the details (set -1 for no limit)</param>
    /// <param name="maxTrianglesCount">Maximum triangles count to include in the details (set -1 for no limit)</param>
    /// <returns>string that has multiple lines</returns>
    public abstract string GetDetailsText(bool showVertices = true, bool showTriangleIndices = true, bool showTriangles = true,
        int maxVerticesCount = 100, int maxTriangleIndicesCount = 300, int maxTrianglesCount = 100);

    /// <summary>
    /// Disposes the mesh's own VertexBuffer (a custom vertex buffer is not disposed) and sets VertexCount to 0.
    /// </summary>
    protected void DisposeVertexBuffer()
    {
        // Custom buffers belong to whoever passed them in, so they are neither disposed nor
        // cleared. VertexCount also keeps its value in this case.
        if (IsCustomVertexBuffer)
            return;

        var vertexBuffer = VertexBuffer;
        if (vertexBuffer != null)
        {
            // Unsubscribe before disposing so OnVertexBufferDisposing does not run for the mesh's
            // own disposal. That handler would otherwise raise a MeshDisposed notification, and it
            // throws for a scene-cached mesh.
            UnregisterVertexBufferDispose();

            // Skip buffers that were already disposed elsewhere.
            if (!vertexBuffer.IsDisposed)
                vertexBuffer.Dispose();

            VertexBuffer = null;
        }

        VertexCount = 0;
    }

    /// <summary>
    /// Disposes the mesh's own IndexBuffer (a custom index buffer is not disposed) and sets IndexCount to 0.
    /// </summary>
    protected void DisposeIndexBuffer()
    {
        if (IsCustomIndexBuffer)
            return;

        var indexBuffer = IndexBuffer;
        if (indexBuffer != null)
        {
            UnregisterIndexBufferDispose();

            if (!indexBuffer.IsDisposed)
                indexBuffer.Dispose();

            IndexBuffer = null;
        }

        IndexCount = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool CheckSceneCachedOnDispose(bool logAsError)
    {
        // Returns true when the caller must skip disposal, because the Scene disposes cached
        // meshes later.
        if (IsSceneCached)
        {
            var message = $"Trying to dispose mesh '{Name ?? ""}' ({Id}) that is cached in the Scene's cache. " +
                "The mesh will not be disposed now but when the Scene is disposed. " +
                "You are probably trying to dispose a mesh that is used as shared mesh for box, sphere or plane mesh. " +
                "To prevent this warning you have 2 options: 1) do not dispose the mesh (it will be disposed with the Scene); " +
                "2) remove the mesh from the cache before disposing.";

            // DisposeFromSceneCache clears the flag first, so in practice this runs as a warning
            // from the public Dispose.
            if (logAsError)
                Utilities.Log.Error?.Write(TypeFullName, Id, message);
            else
                Utilities.Log.Warn?.Write(TypeFullName, Id, message);
            return true;
        }

        return false;
    }

    /// <summary>
    /// <see cref="DisposeFromSceneCache"/> is used internally and should not be called manually.
    /// </summary>
    internal void DisposeFromSceneCache()
    {
        // Clearing the flag first makes IsSceneCached false for the rest of disposal, so the
        // cached-mesh guards no longer block releasing the buffers.
        _flags &= ~RenderOptions.SceneCached; // remove the SceneCached flags so that the mesh buffer will really be disposed
        CheckAndDispose(true);
    }

    /// <summary>
    /// Dispose
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // When the scene or its GPU device is already disposed, the buffers went with them.
        // Nothing is touched, and no change is reported to a dead scene.
        if (this.Scene != null)
        {
            // when scene or gpu device is disposed then the mesh is already disposed
            if (this.Scene.IsDisposed || (this.Scene.GpuDevice != null && this.Scene.GpuDevice.IsDisposed))
                return;
        }
        
        if (disposing)
        {
            // Custom vertex and index buffers survive this because the Dispose helpers return
            // early for them.
            DisposeVertexBuffer();
            DisposeIndexBuffer();

            if (_meshDataChannels != null)
            {
                int count = _meshDataChannels.Count;
                for (int i = 0; i < count; i++)
                {
                    var meshData = _meshDataChannels[i];
                    // Channel GPU buffers are owned by the mesh and released here. Data arrays are
                    // simply dropped with the list.
                    if (meshData.GpuBuffer != null && !meshData.GpuBuffer.IsDisposed)
                        meshData.GpuBuffer.Dispose();
                }

                // Dropping the list makes every later channel lookup return null.
                _meshDataChannels = null;
            }

            // Undefined marks that the disposed mesh no longer has valid bounds.
            BoundingBox = BoundingBox.Undefined;

            this.Scene?.NotifyChange(SceneDirtyFlags.MeshDisposed);
        }
    }

    /// <summary>
    /// Disposes the mesh. A mesh that is cached in the Scene's cache is not disposed now but when the Scene is disposed.
    /// </summary>
    public void Dispose()
    {
        // A cached mesh is logged as a warning and left alive.
        if (CheckSceneCachedOnDispose(false))
            return;

        CheckAndDispose(true);
    }


    /// <summary>
    /// MeshData struct store a custom data for mesh in various data arrays, like Positions, Normals, Tangents, Colors and others
    /// (each array is stored in its own MeshData struct).
    /// </summary>
    private struct MeshData : IEquatable<MeshData>
    {
        /// <summary>
        /// Gets the Data channel type that stores this data array.
        /// </summary>
        public MeshDataChannelTypes ChannelType { get; set; }

        /// <summary>
        /// Gets the data array - this is an array of a struct that defines the vertex or other data in a data channel.
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Gets the GPU buffer if the array is converted to a GPU buffer or null if no GPU buffer is created.
        /// </summary>
        public GpuBuffer GpuBuffer { get; set; }

        public MeshData(MeshDataChannelTypes channelType, object data, GpuBuffer gpuBuffer)
        {
            ChannelType = channelType;
            Data = data;
            GpuBuffer = gpuBuffer;
        }

        /// <summary>
        /// Returns the string that contains all struct's properties
        /// </summary>
        /// <returns>String that contains all struct's properties</returns>
        public override readonly string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(nameof(MeshData));
            sb.Append(" { ");
            // PrintMembers always returns true, so a space always precedes the closing brace.
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private readonly bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("DataType = ");
            builder.Append(ChannelType.ToString());
            builder.Append(", Data = ");
            // StringBuilder.Append(object) uses ToString, and a null value appends nothing.
            builder.Append(Data);
            builder.Append(", GpuBuffer = ");
            builder.Append(GpuBuffer);
            return true;
        }

        public static bool operator !=(MeshData left, MeshData right) => !(left == right);

        public static bool operator ==(MeshData left, MeshData right) => left.Equals(right);

        public override readonly int GetHashCode()
        {
            // Fields are mixed with a fixed odd multiplier. Overflow wraps because arithmetic is
            // unchecked by default.
            return (((EqualityComparer<MeshDataChannelTypes>.Default.GetHashCode(this.ChannelType) * -1521134295) + EqualityComparer<object>.Default.GetHashCode(this.Data)) * -1521134295) + EqualityComparer<GpuBuffer>.Default.GetHashCode(GpuBuffer);
        }

        public override readonly bool Equals(object obj) =>
            obj is MeshData other && Equals(other);

        public readonly bool Equals(MeshData other)
        {
            // Data and GpuBuffer use default equality, which for arrays and reference types means
            // the same instance.
            return EqualityComparer<MeshDataChannelTypes>.Default.Equals(this.ChannelType, other.ChannelType) &&
                   EqualityComparer<object>.Default.Equals(this.Data, other.Data) &&
                   EqualityComparer<GpuBuffer>.Default.Equals(GpuBuffer, other.GpuBuffer);
        }

        public readonly void Deconstruct(out MeshDataChannelTypes channelType, out object data, out GpuBuffer gpuBuffer)
        {
            channelType = ChannelType;
            data = Data;
            gpuBuffer = GpuBuffer;
        }
    }
}
