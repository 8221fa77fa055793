using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

/// <summary>
/// Development-only self-check: scans the scene's meshes and reports anything that looks wrong with their GPU buffers:
/// invalid allocated memory blocks, buffers overlapping inside the allocator's memory blocks,
/// and CPU ↔ GPU mesh data mismatches. Runs only when
/// <see cref="EngineRuntimeOptions.IsMeshValidationActive"/> is enabled.
/// </summary>
internal class MeshBufferValidator
{
	private static readonly string ClassName = typeof(MeshBufferValidator).FullName;

	private readonly Scene _scene;
	private VulkanDevice? _vulkanDevice;
	private GpuBuffer? _readBackBuffer; // reused staging buffer for reading back GPU data

	// Per-run collection + report scratch state, allocated on first run and cleared/reused after.
	private HashSet<StandardMesh>? _meshes;
	private Dictionary<int, List<(int Start, int End, string? MeshName)>>? _regionsByMemoryBlock;
	private ObjectPool<List<(int Start, int End, string? MeshName)>>? _regionListPool;
	private Action<ModelNode>? _meshCollector;
	private Action<string>? _reportError;    // cached reporter; avoids a per-call delegate alloc
	private bool _corruptionReported;

	// Total time spent in Validate calls (in milliseconds); SceneView reports and resets it with the frame statistics.
	internal double ApproximateMemoryUsage;

	public MeshBufferValidator(Scene scene)
	{
		_scene = scene;
		_regionListPool = new ObjectPool<List<(int Start, int End, string? MeshName)>>(5, null, false, true);

		_reportError = ReportBufferProblem;
	}

	/// <summary>
	/// Runs one validation pass over the scene's meshes and reports the found problems
	/// (writes them to the error log and / or throws an exception, as set in <see cref="EngineRuntimeOptions"/>).
	/// </summary>
	public bool Validate(string? context = null)
	{
		if (!EngineRuntimeOptions.IsMeshValidationActive)
			return true;

		_vulkanDevice = _scene.GpuDevice;

		if (_vulkanDevice == null)
			return true;

		var startTime = _vulkanDevice.stopwatch.Elapsed.TotalMilliseconds;

		_scene.ValidateGpuDevice();

		_context = context;

		CollectMeshes();

		_corruptionReported = false;

		if (EngineRuntimeOptions.ValidateAllocatedMeshBlocks)
		{
			CheckAllocatedMemoryBlocks();

			ValidateMeshBlockOverlaps();
		}

		if (EngineRuntimeOptions.ValidateMeshDataOnGpu)
			ValidateMeshDataOnGpu();

		// Release the collected meshes
		if (_meshes != null)
			_meshes.Clear();

		var duration = _vulkanDevice.stopwatch.Elapsed.TotalMilliseconds - startTime;

		ApproximateMemoryUsage += duration;

		return _corruptionReported;
	}

	private void ReportBufferProblem(string message)
	{
		if (!string.IsNullOrEmpty(_context))
			message = _context + " -> " + message;

		message = "Scene health check problem: " + message;
		_corruptionReported = true;

		if (EngineRuntimeOptions.WriteLogErrorOnValidationError)
			Telrabex.SharpEngine.Utilities.Log.Error?.Write(ClassName, message);

		if (EngineRuntimeOptions.ThrowExceptionOnValidationError)
			throw new SharpEngineValidationException(message);
	}

	private void ValidateMeshDataOnGpu()
	{
		if (_meshes == null)
			return;

		foreach (var mesh in _meshes)
		{
			if (mesh.Vertices != null && mesh.VertexBuffer != null)
				ValidateTypedArrayData<PositionNormalTextureVertex>(mesh.Vertices, mesh.VertexBuffer, "StandardMesh '" + mesh.Name + "' VertexBuffer");

			if (mesh.TriangleIndices != null && mesh.IndexBuffer != null)
				ValidateTypedArrayData<int>(mesh.TriangleIndices, mesh.IndexBuffer, "StandardMesh '" + mesh.Name + "' IndexBuffer");
		}
	}

	private void CheckAllocatedMemoryBlocks()
	{
		if (_meshes == null)
			return;

		if (_scene.GpuDevice?.MemoryAllocator is not VulkanMemoryAllocator memoryAllocator)
			return;

		foreach (var mesh in _meshes)
		{
			if (mesh.Vertices != null && mesh.VertexBuffer != null)
				memoryAllocator.ValidateMemoryInfo(mesh.VertexBuffer.BufferMemory, _reportError!);

			if (mesh.TriangleIndices != null && mesh.IndexBuffer != null)
				memoryAllocator.ValidateMemoryInfo(mesh.IndexBuffer.BufferMemory, _reportError!);
		}
	}

	private void ValidateMeshBlockOverlaps()
	{
		if (_meshes == null)
			return;

		if (_regionsByMemoryBlock == null)
			_regionsByMemoryBlock = new Dictionary<int, List<(int Start, int End, string? MeshName)>>();

		foreach (var mesh in _meshes)
		{
			// Only meshes without an index offset are checked.
			if (mesh.VertexBuffer == null || mesh.IndexOffset > 0)
				continue;

			var bufferMemory = mesh.VertexBuffer.BufferMemory;

			if (!_regionsByMemoryBlock.TryGetValue(bufferMemory.MemoryBlockId, out var regionsInBlock))
			{
				regionsInBlock = _regionListPool!.GetObject();
				_regionsByMemoryBlock.Add(bufferMemory.MemoryBlockId, regionsInBlock);
			}

			var blockRegionStart = (int)bufferMemory.MemoryOffset;
			var blockRegionEnd = blockRegionStart + (int)bufferMemory.Size;

			for (var i = 0; i < regionsInBlock.Count; i++)
			{
				if ((blockRegionStart >= regionsInBlock[i].Start && blockRegionStart < regionsInBlock[i].End) ||
					(blockRegionEnd > regionsInBlock[i].Start && blockRegionEnd <= regionsInBlock[i].End))
				{
					ReportBufferProblem(
						$"Mesh {mesh.Name}: its VertexBuffer in the memory block Id {bufferMemory.MemoryBlockId} " +
						$"with the offset {blockRegionStart} and size {bufferMemory.Size} (=> end is at {blockRegionEnd})\r\n" +
						$"overlapped by {regionsInBlock[i].Start} and with the size {regionsInBlock[i].End - regionsInBlock[i].Start} (=> end is at {regionsInBlock[i].End}).\r\n" +
						$"Previous overlapping mesh: {regionsInBlock[i].MeshName}.");
				}
			}

			regionsInBlock.Add((blockRegionStart, blockRegionEnd, bufferMemory.Name));
		}

		// Release the per-run regions back to the pool (cleared lists) and empty the dictionary for the next run.
		foreach (var regionsInBlock in _regionsByMemoryBlock.Values)
		{
			regionsInBlock.Clear();
			_regionListPool!.ReturnObject(regionsInBlock);
		}

		_regionsByMemoryBlock.Clear();
	}

	private void CollectMeshes()
	{
		if (_meshes == null)
			_meshes = new HashSet<StandardMesh>();
		else
			_meshes.Clear();

		if (_scene.RootNode != null)
		{
			_meshCollector ??= CollectMesh;
			_scene.RootNode.ForEachChild<ModelNode>(_meshCollector);
		}
	}

	private void CollectMesh(ModelNode modelNode)
	{
		var mesh = modelNode.GetMesh() as StandardMesh;
		if (mesh != null && !_meshes!.Contains(mesh))
			_meshes.Add(mesh);
	}

	private void ValidateTypedArrayData<T>(T[] cpuData, GpuBuffer gpuBuffer, string meshBufferName) where T : unmanaged
	{
		bool needUnMapMemory;
		Span<byte> cpuBytes;

		// Read data from gpuBuffer
		// First check if memory is mapped (fast). If the memory is not mapped, then we need to use device.ReadArrayFromGpuBuffer that
		// is slow because we need to wait for GPU to complete.
		var memoryProperties = gpuBuffer.BufferMemory.GetMemoryProperties(_vulkanDevice!.PhysicalDeviceDetails);
		if ((memoryProperties & MemoryPropertyFlags.HostVisible) == 0)
		{
			// We expect to always use SharedMemory that is HostVisible and HostCoherent
			// That means that memory is always mapped and this code is not needed

			// Slow version: use device.ReadArrayFromGpuBuffer

			_readBackBuffer ??= new GpuBuffer(gpuBuffer.GpuDevice, bufferSize: 262144, BufferUsageFlags.TransferSrc, queueFamilies: QueueFlags.Graphics, memoryProperties: MemoryPropertyFlags.DeviceLocal | MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent, itemType: typeof(byte), itemsCount: 262144,
				isPersistentlyMapped: true, isDedicatedAllocation: true, name: $"{nameof(MeshBufferValidator)} read back buffer");

			int cpuBytesCount = Unsafe.SizeOf<T>() * cpuData.Length;
			var cpuFromGpuBytes = new byte[cpuBytesCount];

			gpuBuffer.GpuDevice.ReadArrayFromGpuBuffer(cpuFromGpuBytes, gpuBuffer, _readBackBuffer); // ReadArrayFromGpuBuffer will wait until gpu is done

			needUnMapMemory = false;
			cpuBytes = cpuFromGpuBytes;
		}
		else
		{
			cpuBytes = gpuBuffer.GetMappedMemorySpan<byte>();
			needUnMapMemory = true;
		}

		var gpuBytes = MemoryMarshal.Cast<T, byte>(new ReadOnlySpan<T>(cpuData));

		if (cpuBytes.Length != gpuBytes.Length)
		{
			ReportBufferProblem(ResourceStringDecryptor.Decrypt("", 62549) + meshBufferName + " - CPU bytes length is different than GPU bytes length.");
		}

		var bytesCount = Math.Min(gpuBytes.Length, cpuBytes.Length);

		for (var i = 0; i < bytesCount; i++)
		{
			if (gpuBytes[i] != cpuBytes[i])
			{
				ReportBufferProblem(ResourceStringDecryptor.Decrypt("", 62549) + $"{meshBufferName} - CPU bytes are different from GPU bytes in index {i}");
			}
		}

		if (needUnMapMemory)
			gpuBuffer.UnmapMemory();
	}

	public void Shutdown()
	{
		_readBackBuffer?.Dispose();
		_readBackBuffer = null;
	}

	private string? _context;
}
