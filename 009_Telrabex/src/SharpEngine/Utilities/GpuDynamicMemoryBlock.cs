using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// The GpuDynamicMemoryBlock class is an abstraction layer that combines a DynamicMemoryBlock for managing CPU-side indices
/// and one or more GpuBuffers for storing these indices.
/// <para>
/// It's important to note that the DynamicMemoryBlock manages the indices on the CPU, while the GpuBuffers store
/// the data in a format accessible by the GPU, such as a struct.
/// </para>
/// </summary>
public class GpuDynamicMemoryBlock<T> : GpuDeviceComponent, IGpuDynamicMemoryBlock where T : unmanaged
{
	private static readonly string ClassName;

	/// <summary>
	/// All bool variables are set to true by MarkDataChanged() method.
	/// If IsDataChanged is true, then all variables in an array are set to true in Update method.
	/// (that means that all GpuBuffers are updated).
	/// </summary>
	private bool _isDataChanged;

	/// <summary>
	/// An array indicating whether each gpuBuffer is synchronized or not.
	/// Each element in the array represents a gpuBuffer object.
	/// If an element is set to true, it means that the corresponding
	/// gpuBuffer needs to be synchronized.
	/// </summary>
	private bool[] _synchronizedGpuBuffers;
	private bool _isDisposed;

	private readonly DynamicMemoryBlock<T> _memoryBlock;
	private GpuBuffer[] _gpuBuffers;
	private DescriptorSet[]? _descriptorSets;

	/// <summary>
	/// Gets the memoryBlock object.
	/// </summary>
	public DynamicMemoryBlock<T> MemoryBlock
	{
		get { return _memoryBlock; }
	}

	/// <summary>
	/// Returns the <see cref="MemoryBlock"/>.
	/// </summary>
	public IDynamicMemoryBlock GetMemoryBlock()
	{
		return MemoryBlock;
	}

	/// <summary>
	/// If UseDeviceLocalHostVisibleMemoryType is false, then additional buffers that use GPU device local memory are used for better performance.
	/// <para>
	/// Because GpuBuffers array can change while this class is disposed, an Update loop should use the following code:
	/// <code>
	///	var gpuBuffers = gpuDeviceCachedStorage.GpuBuffers;
	///	
	/// var currentGpuBufferIndex = sceneView.CurrentGpuBufferIndex;
	///	var gpuBuffer = gpuBuffers[currentGpuBufferIndex];
	/// </code>
	/// </para>
	/// </summary>
	public GpuBuffer[] GpuBuffers
	{
		get { return _gpuBuffers; }
		private set { _gpuBuffers = value; }
	}

	/// <summary>
	/// Gets the capacity of the items in the memory block.
	/// </summary>
	public int ItemsCapacity
	{
		get { return _memoryBlock.Capacity; }
	}

	/// <summary>
	/// Gets a value indicating whether the vector is full.
	/// <para>
	/// If the array is not fully used but the index is not the last, then this property is also true
	/// </para>
	/// </summary>
	public bool IsFull
	{
		get { return _memoryBlock.IsFull; }
	}

	/// <summary>
	/// Gets a value indicating whether the vector is empty.
	/// </summary>
	public bool IsEmpty
	{
		get { return _memoryBlock.IsEmpty; }
	}

	/// <summary>
	/// Gets a value indicating whether the data has been modified.
	/// <para>
	/// This is set to true by <see cref="MarkDataChanged"/> method
	/// </para>
	/// </summary>
	public bool IsDataChanged
	{
		get { return _isDataChanged; }
	}

	/// <summary>
	/// Gets or sets an array of DescriptorSet objects.
	/// </summary>
	/// <value>
	/// An array of DescriptorSet objects.
	/// </value>
	public DescriptorSet[]? DescriptorSets
	{
		get { return _descriptorSets; }
		set { _descriptorSets = value; }
	}


	/// <summary>
	/// Initializes a new instance of the GpuDynamicMemoryBlock class.
	/// </summary>
	/// <param name="vulkanDevice">The VulkanDevice object used for GPU memory allocation.</param>
	/// <param name="capacity">The initial capacity of the memory block.</param>
	/// <param name="buffersCount">Number of GPU buffers that are used.</param>
	/// <param name="useDeviceLocalHostVisibleMemoryType">
	/// If UseDeviceLocalHostVisibleMemoryType is false, then additional buffers that use GPU device local memory are used for better performance.
	/// </param>
	/// <param name="name">name</param>
	private GpuDynamicMemoryBlock(VulkanDevice vulkanDevice, int capacity, int buffersCount, bool useDeviceLocalHostVisibleMemoryType, string? name = null)
			: base(vulkanDevice, name)
	{
		_memoryBlock = new DynamicMemoryBlock<T>(capacity, name);

		GpuBuffers = vulkanDevice.CreateBuffers(_memoryBlock.MemorySize, buffersCount, BufferUsageFlags.StorageBuffer,
			itemType: typeof(T), itemsCount: capacity, useDeviceLocalHostVisibleMemoryType, name ?? "GpuDynamicMemoryBlock buffer");


		_synchronizedGpuBuffers = new bool[buffersCount];

		for (int i = 0; i < buffersCount; i++)
			_synchronizedGpuBuffers[i] = true;

		_isDataChanged = true; // This will cause all sub-buffers to update their GPU data (if Update method is called)
	}

	/// <summary>
	/// Creates a new GpuDynamicMemoryBlock and return it together with a DisposeToken.
	/// <para>
	/// For more info see remarks.
	/// </para>
	/// </summary>
	/// <remarks>
	/// The <see cref="DisposeToken"/> is used to dispose the resources in a safe manner.
	/// The <see cref="DisposeToken"/> ensures that resources are only disposed when no commands are being executed on the GPU.
	/// <para>
	/// If the <see cref="DisposeToken"/> is disposed, it submits a request to the GpuResourceManager to mark the object for disposal.
	/// The removal process is asynchronous, and the object will be deleted during the next call to the GpuResourceManager.Update method.
	/// This ensures that the GPU is not busy executing commands that use the object before its resources are deleted.
	/// </para>
	/// </remarks>
	public static (GpuDynamicMemoryBlock<T> Item, DisposeToken Token) Create(VulkanDevice vulkanDevice, int capacity, int buffersCount, bool useDeviceLocalHostVisibleMemoryType = true, string? name = null)
	{
		GpuDynamicMemoryBlock<T> gpuDynamicMemoryBlock;

		gpuDynamicMemoryBlock = new GpuDynamicMemoryBlock<T>(vulkanDevice, capacity, buffersCount, useDeviceLocalHostVisibleMemoryType, name);

		var disposeToken = new DisposeToken(gpuDynamicMemoryBlock.MarkForDispose);

		return (gpuDynamicMemoryBlock, disposeToken);
	}

	/// <summary>
	/// Gets the index of the next free/available slot in the dynamic memory block.
	/// </summary>
	/// <returns>The index of the next free/available slot.</returns>
	public int GetNextFreeIndex()
	{
		return _memoryBlock.GetNextFreeIndex();
	}

	/// <summary>
	/// Frees the given index in the dynamic memory block.
	/// </summary>
	/// <param name="index">Index to free</param>
	public void FreeIndex(int index)
	{
		_memoryBlock.FreeIndex(index);
	}

	void MarkForDispose()
	{
		CheckAndDispose(true);
	}

	/// <summary>
	/// Adds a new GPU buffer to the GpuDynamicMemoryBlock.
	/// </summary>
	public void AddNewGpuBuffer()
	{
		var buffers = GpuDevice.CreateBuffers(_memoryBlock.MemorySize, 1, BufferUsageFlags.StorageBuffer,
			itemType: typeof(T), itemsCount: ItemsCapacity, name: Name ?? "GpuDynamicMemoryBlock buffer");

		var newBuffers = GpuBuffers;
		Array.Resize(ref newBuffers, newBuffers.Length + 1);
		newBuffers[^1] = buffers[0];
		GpuBuffers = newBuffers;

		Array.Resize(ref _synchronizedGpuBuffers, _synchronizedGpuBuffers.Length + 1);
		_synchronizedGpuBuffers[^1] = true;
	}

	/// <summary>
	/// Marks the data as changed, so that the GPU buffer(s) will be updated on the next call to Update.
	/// </summary>
	public void MarkDataChanged()
	{
		_isDataChanged = true;
	}

	/// <summary>
	/// Updates the GPU buffer with the data from the memory block, using the specified gpuBufferIndex.
	/// </summary>
	/// <param name="currentGpuBufferIndex">The index of the GPU buffer object to update.</param>
	/// <returns>True if the GPU buffer was updated; otherwise, false.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	public bool Update(int currentGpuBufferIndex)
	{
		CheckIfDisposed();

		if (_isDataChanged)
		{
			// The whole array has changed so it needs to be used for all GPU buffers
			for (var i = 0; i < _synchronizedGpuBuffers.Length; i++)
				_synchronizedGpuBuffers[i] = true;

			_isDataChanged = false;
		}

		// If the GPU buffer is already synchronized, we don't need to write to it again
		if (!_synchronizedGpuBuffers[currentGpuBufferIndex])
			return false;

		var gpuBuffer = GpuBuffers[currentGpuBufferIndex];

		gpuBuffer.WriteToBuffer(_memoryBlock.Data);

		_synchronizedGpuBuffers[currentGpuBufferIndex] = false;

		return true;
	}

	/// <summary>
	/// Determines whether the GpuDynamicMemoryBlock needs to be updated based on the specified GPU buffer index.
	/// </summary>
	/// <param name="gpuBufferIndex">The index of the GPU buffer.</param>
	/// <returns>True if the block needs to be updated; otherwise, false.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal bool IsIndexDirty(int gpuBufferIndex)
	{
		return _isDataChanged || _synchronizedGpuBuffers[gpuBufferIndex];
	}

	/// <summary>
	/// Releases the unmanaged resources used by the GPU buffer and optionally releases the managed resources.
	/// </summary>
	/// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
	protected override void Dispose(bool disposing)
	{
		if (_isDisposed)
			return;

		try
		{
			foreach (var buffer in GpuBuffers)
			{
				if (!buffer.IsDisposed)
					buffer.Dispose();
			}
		}
		catch { }

		if (disposing)
		{
			_isDisposed = true;
			_isDataChanged = false;

			_memoryBlock.ClearAll();
		}
	}

	static GpuDynamicMemoryBlock()
	{
		ClassName = $"{typeof(GpuDynamicMemoryBlock<T>).Namespace}.{typeof(GpuDynamicMemoryBlock<T>).Name}<{typeof(T).Name}>";
	}
}
