using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// A GpuBuffer that is used for staging data. By default this buffer is using QueueFlags.Graphics and works with the commandBuffer that is passed to the constructor.
/// If QueueFlags is set to QueueFlags.Transfer, then Transfer queue is used if it is available.
/// <para>
/// Most GpuBuffer class can directly write data to GPU. But when data is more frequently changed then it can be better to work with GpuStagingBuffer that makes it's easy to
/// update data on GPU.
/// </para>
/// <para>
/// To write data to a GpuBuffer, you need to call the AddData method and pass a GpuBuffer object that will receive the data.
/// After adding all the data, call the WriteToGpu function to copy all the added data to the GPU (call <see cref="WriteToGpu"/> for all the GpuStagingBuffers that are using
/// the same CommandBuffer).
/// </para>
/// <para>
/// Note that GpuBuffers that you want to write by using GpuStagingBuffer need to specify BufferUsageFlags.TransferDst.
/// </para>
/// </summary>
public class GpuStagingBuffer : GpuBuffer
{
    private static readonly string LogItemPath = typeof(GpuStagingBuffer).FullName!;

    private readonly CommandBuffer _commandBuffer;

    private Queue _queue; // can be Graphics queue or Transfer queue

    private Fence _fence;
    private int _addedDataSize;

    private bool _isWritingToGpuWithoutWaiting;

    private List<PendingCopy> _copyInfos; // here we remember all the pending copies that need to be performed on the GPU
    private readonly bool _useTransferQueue;

    /// <summary>
    /// Gets or sets a bool value how specifies whether to automatically call WriteToGpu when all space in the buffer is full.
    /// </summary>
    public bool AutomaticallyWriteDataWhenFull { get; set; } = true;

    /// <summary>
    /// Gets the size of data that is added to buffer with calls to AddData method.
    /// </summary>
    public int AddedDataSize => _addedDataSize;

    /// <summary>
    /// Specifies whether this GpuStagingBuffer is using transfer queue family
    /// </summary>
    public bool IsUsingTransferQueue => _useTransferQueue;

    /// <summary>
    /// Constructs a new GpuStagingBuffer
    /// </summary>
    /// <param name="gpuDevice">GpuDevece</param>
    /// <param name="commandBuffer">CommandBuffer</param>
    /// <param name="size">size in bytes</param>
    /// <param name="queueFlags">The queue flags that specifies which queue should be used for copying the staging buffer to the other buffer. Only QueueFlags.Graphics and QueueFlags.Transfer are suported.</param>
    /// <param name="name">name (used for debugging purposes)</param>
    /// <exception cref="ArgumentException">Thrown when QueueFlags different from QueueFlags.Graphics and QueueFlags.Transfer are specified.</exception>
    public GpuStagingBuffer(VulkanDevice gpuDevice, CommandBuffer commandBuffer, int size = 1 * 1024 * 1024, QueueFlags queueFlags = QueueFlags.Graphics, string name = "GpuStagingBuffer")
        : base(gpuDevice,
            bufferSize: size,
            BufferUsageFlags.TransferSrc,
            queueFamilies: queueFlags,
            MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent | MemoryPropertyFlags.HostCached,
            itemType: typeof(byte),
            itemsCount: size,
            isPersistentlyMapped: true,
            isDedicatedAllocation: true,
            name: name)
    {
        if (queueFlags != QueueFlags.Graphics && queueFlags != QueueFlags.Transfer)
            throw new ArgumentException($"The queue flag must be either {nameof(QueueFlags)}.{nameof(QueueFlags.Graphics)} or {nameof(QueueFlags)}.{nameof(QueueFlags.Transfer)}", nameof(queueFlags));

        _commandBuffer = commandBuffer;
        _queue = queueFlags.HasFlag(QueueFlags.Transfer) && GpuDevice.TransferQueue.IsNotNull() ? GpuDevice.TransferQueue : GpuDevice.GraphicsQueue;
        _useTransferQueue = queueFlags == QueueFlags.Transfer;

        _fence = gpuDevice.CreateFence(FenceCreateFlags.Signaled, LogItemPath);
        _copyInfos = new List<PendingCopy>(32);
    }


    /// <summary>
    /// Adds data to this GpuStagingBuffer - but postpones the data copy to GPU until WriteToGpu method is called.
    /// <para>
    /// If there is not enough free space in the buffer for the data, then the already added data is first written to GPU
    /// (when AutomaticallyWriteDataWhenFull is true); otherwise an InvalidOperationException is thrown.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type of the data</typeparam>
    /// <param name="data">data</param>
    /// <param name="destinationBuffer">destination buffer</param>
    /// <param name="destinationOffset">destination offset</param>
    /// <exception cref="InvalidOperationException">Thrown when the data does not fit into the staging buffer or when the destination buffer does not support the required queue.</exception>
    public unsafe void AddData<T>(ref T data, GpuBuffer destinationBuffer, int destinationOffset = 0) where T : unmanaged
    {
        if (_isWritingToGpuWithoutWaiting)
            CheckIfWritingIsFinished();

        int dataSize = sizeof(T);
        if (dataSize > BufferSize)
            throw new InvalidOperationException($"data size too big (size: {dataSize}; buffer size: {BufferSize})");

        int newAddedDataSize = _addedDataSize + dataSize;
        if (newAddedDataSize > BufferSize)
        {
            if (AutomaticallyWriteDataWhenFull)
                WriteToGpu(waitUntilFinished: true, beginEndCommandBuffer: true); // automatically call WriteToGpu and reset the buffer (if too small data is passed, then an error will be thrown in the next step)
            else
                throw new InvalidOperationException($"Not enough space in staging buffer - try to call WriteToGpu before adding new data; new data size: {dataSize}; buffer size: {BufferSize}");
        }


        // The destinationBuffer must support BufferUssageFlags.TransferDst and it needs to have a queue that is supported by the GPU - QueueFlags.Graphics or QueueFlags.Transfer
        if (IsUsingTransferQueue && !destinationBuffer.QueueFamilies.HasFlag(QueueFlags.Transfer))
            throw new InvalidOperationException("Destination GpuBuffer (" + destinationBuffer.Name + ") is not configured to use QueueFlags.Transfer");
        else if (!IsUsingTransferQueue && !destinationBuffer.QueueFamilies.HasFlag(QueueFlags.Graphics))
            throw new InvalidOperationException("Destination GpuBuffer (" + destinationBuffer.Name + ") is not configured to use QueueFlags.Graphics");


        WriteToBuffer(ref data, _addedDataSize);

        _copyInfos.Add(new PendingCopy(destinationBuffer, _addedDataSize, destinationOffset, dataSize));

        _addedDataSize += dataSize;

        // Add some padding so that the next data chunks will be aligned to 64 byte beyond
        const int alignment = 64;
        _addedDataSize = (_addedDataSize + alignment - 1) & ~(alignment - 1); // align up to alignment

        destinationBuffer.IsDataWritePostponed = true;
    }

    /// <summary>
    /// Adds data to this GpuStagingBuffer - but postpones the data copy to GPU until WriteToGpu method is called.
    /// <para>
    /// If there is not enough free space in the buffer for the data, then the already added data is first written to GPU
    /// (when AutomaticallyWriteDataWhenFull is true); otherwise an InvalidOperationException is thrown.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type of the data item in the array</typeparam>
    /// <param name="data">data array that will be saved to GPU</param>
    /// <param name="destinationBuffer">destination buffer</param>
    /// <param name="destinationOffset">destination offset</param>
    /// <exception cref="InvalidOperationException">Thrown when the data does not fit into the staging buffer.</exception>
    public void AddData<T>(T[]? data, GpuBuffer destinationBuffer, int destinationOffset = 0) where T : unmanaged
    {
        if (data is null)
            return;

        int dataItemsCount = data.Length;

        AddData(data, dataItemsCount, destinationBuffer, destinationOffset);
    }

    /// <summary>
    /// Adds data to this GpuStagingBuffer - but postpones the data copy to GPU until WriteToGpu method is called.
    /// <para>
    /// If there is not enough free space in the buffer for the data, then the already added data is first written to GPU
    /// (when AutomaticallyWriteDataWhenFull is true); otherwise an InvalidOperationException is thrown.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type of the data item in the array</typeparam>
    /// <param name="data">data array that will be saved to GPU</param>
    /// <param name="dataItemsCount">dataItemsCount</param>
    /// <param name="destinationBuffer">destination buffer</param>
    /// <param name="destinationOffset">destination offset</param>
    /// <exception cref="InvalidOperationException">Thrown when the data does not fit into the staging buffer.</exception>
    public unsafe void AddData<T>(T[]? data, int dataItemsCount, GpuBuffer destinationBuffer, int destinationOffset = 0) where T : unmanaged
    {
        if (data is null || dataItemsCount == 0)
            return;

        if (_isWritingToGpuWithoutWaiting)
            CheckIfWritingIsFinished();


        int itemSize = sizeof(T);
        int dataSize = dataItemsCount * itemSize;

        if (dataSize > BufferSize)
            throw new InvalidOperationException($"data size too big (size: {dataSize}; buffer size: {BufferSize})");

        int newAddedDataSize = _addedDataSize + dataSize;
        if (newAddedDataSize > BufferSize)
        {
            if (AutomaticallyWriteDataWhenFull)
                WriteToGpu(waitUntilFinished: true, beginEndCommandBuffer: true); // automatically call WriteToGpu and reset the buffer (if too small data is passed, then an error will be thrown in the next step)
            else
                throw new InvalidOperationException($"Not enough space in staging buffer - try to call WriteToGpu before adding new data; new data size: {dataSize}; buffer size: {BufferSize}");
        }

        // The destinationBuffer must support BufferUssageFlags.TransferDst and it needs to have a queue that is supported by the GPU - QueueFlags.Graphics or QueueFlags.Transfer
        WriteToBuffer(data, dataItemsCount, _addedDataSize);

        _copyInfos.Add(new PendingCopy(destinationBuffer, _addedDataSize, destinationOffset, dataSize));

        _addedDataSize += dataSize;

        // Add some padding so that the next data chunks will be aligned to 64 byte beyond
        const int alignment = 64;
        _addedDataSize = (_addedDataSize + alignment - 1) & ~(alignment - 1); // align up to alignment

        destinationBuffer.IsDataWritePostponed = true;
    }

    /// <summary>
    /// Adds data to this GpuStagingBuffer - but postpones the data copy to GPU until WriteToGpu method is called.
    /// <para>
    /// If there is not enough free space in the buffer for the data, then the already added data is first written to GPU
    /// (when AutomaticallyWriteDataWhenFull is true); otherwise an InvalidOperationException is thrown.
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type of the items in the data memory</typeparam>
    /// <param name="data">Span that points to data memory that will be copied to GpuBuffer</param>
    /// <param name="destinationBuffer">destination buffer</param>
    /// <param name="destinationOffset">destination offset</param>
    /// <exception cref="InvalidOperationException">Thrown when the data does not fit into the staging buffer.</exception>
    public void AddData<T>(Span<T> data, GpuBuffer destinationBuffer, int destinationOffset = 0) where T : unmanaged
    {
        AddData((ReadOnlySpan<T>)data, destinationBuffer, destinationOffset);
    }

    /// <summary>
    /// Adds data to this GpuStagingBuffer - but postpones the data copy to GPU until WriteToGpu method is called.
    /// <para>
    /// If there is not enough free space in the buffer for the data, then the already added data is first written to GPU
    /// (when AutomaticallyWriteDataWhenFull is true); otherwise an InvalidOperationException is thrown.
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type of the items in the data memory</typeparam>
    /// <param name="data">Read-only span that points to data memory that will be copied to GpuBuffer</param>
    /// <param name="destinationBuffer">destination buffer</param>
    /// <param name="destinationOffset">destination offset</param>
    /// <exception cref="InvalidOperationException">Thrown when the data does not fit into the staging buffer.</exception>
    public unsafe void AddData<T>(ReadOnlySpan<T> data, GpuBuffer destinationBuffer, int destinationOffset = 0) where T : unmanaged
    {
        if (data.IsEmpty)
            return;

        int itemsCount = data.Length;
        if (itemsCount == 0)
            return;

        if (_isWritingToGpuWithoutWaiting)
            CheckIfWritingIsFinished();

        int itemSize = sizeof(T);
        int dataSize = itemsCount * itemSize;

        if (dataSize > BufferSize)
            throw new InvalidOperationException($"data size too big (size: {dataSize}; buffer size: {BufferSize})");

        int newAddedDataSize = _addedDataSize + dataSize;
        if (newAddedDataSize > BufferSize)
        {
            if (AutomaticallyWriteDataWhenFull)
                WriteToGpu(waitUntilFinished: true, beginEndCommandBuffer: true); // automatically call WriteToGpu and reset the buffer (if too small data is passed, then an error will be thrown in the next step)
            else
                throw new InvalidOperationException($"Not enough space in staging buffer - try to call WriteToGpu before adding new data; new data size: {dataSize}; buffer size: {BufferSize}");
        }

        // The destinationBuffer must support BufferUssageFlags.TransferDst and it needs to have a queue that is supported by the GPU - QueueFlags.Graphics or QueueFlags.Transfer
        WriteToBuffer(data, _addedDataSize);

        _copyInfos.Add(new PendingCopy(destinationBuffer, _addedDataSize, destinationOffset, dataSize));

        _addedDataSize += dataSize;

        // Add some padding so that the next data chunks will be aligned to 64 byte beyond
        const int alignment = 64;
        _addedDataSize = (_addedDataSize + alignment - 1) & ~(alignment - 1); // align up to alignment

        destinationBuffer.IsDataWritePostponed = true;
    }

    /// <summary>
    /// Writes all the buffered data to the GPU.
    /// </summary>
    /// <remarks>
    /// This method first issues the commands from commandBuffer to copy all the data to the GPU and then waits until the writing is completed.
    /// </remarks>
    /// <param name="waitUntilFinished">
    /// <para>When set to true (this is also a default value) then the execution of the method is stopped until data writing to GPU is finished. When set to false then the method returns immediately and GPU writing is finished at a later time.
    /// In the case of waitUntilFinished = false you need to make sure that the added data to GpuStagingBuffer is not changed until the data is written to GPU.
    /// Because adding any new data to GpuStagingBuffer when waitUntilFinished = false can result in random failures (for example if new data is adding to a GpuStagingBuffer when some data is added to second GpuStagingBuffer).
    /// </para>
    /// <para>
    /// In the case of waitUntilFinished = false it is recommended to create a seperate CommandBuffer (and GpuStagingBuffer) just for updating the data.
    /// </para>
    /// </param>
    /// <param name="beginEndCommandBuffer">
    /// Specifies whether this method calls vkBeginCommandBuffer with OneTimeSubmit flag and vkEndCommandBuffer and after that immediately call vkQueueSubmit to finish copy writing or only adds data copy commands to the CommandBuffer that caller before needs to call vkBeginCommandBuffer and the caller needs to call vkEndCommandBuffer and vkQueueSubmit.
    /// <para>
    /// In the case this method just adds the commands and caller manually Submits the queue then you can use waitUntilFinished just to specify whether you want to wait until the writing needs to be finished or when passed false that GPU should be able to handle all the copying (if not use beginEndCommandBuffer is true).
    /// </para>
    /// </param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space in the staging buffer to WriteData and the staging buffer is configured to not automatically manage the data writing.</exception>
    /// <exception cref="SharpEngineException">Thrown when writing commands to CommandBuffer fail.</exception>
    public unsafe void WriteToGpu(bool waitUntilFinished = true, bool beginEndCommandBuffer = true)
    {
        int copyInfosCount = _copyInfos.Count;

        if (copyInfosCount == 0)
        {
            if (waitUntilFinished && _isWritingToGpuWithoutWaiting)
                WaitUntilAllDataWritten();

            return;
        }

        if (_isWritingToGpuWithoutWaiting)
        {
            WaitUntilAllDataWritten(); // the _copyInfos can be written and cleared in WaitUntilAllDataWritten

            copyInfosCount = _copyInfos.Count;
            if (copyInfosCount == 0)
                return;
        }


        CommandBuffer commandBuffer = _commandBuffer;

        if (beginEndCommandBuffer)
        {
            var commandBufferBeginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmit
            };

            Log.LogAndCheckResult(GpuDevice.Vk.BeginCommandBuffer(commandBuffer, &commandBufferBeginInfo), LogItemPath, "BeginCommandBuffer");
        }

        var copyCount = 0;

        for (int i = 0; i < copyInfosCount; i++)
        {
            var destinationBuffer = _copyInfos[i].DestinationBuffer;

            if (destinationBuffer.IsDisposing || destinationBuffer.IsDisposed)
                continue;

            var bufferCopy = new BufferCopy
            {
                SrcOffset = (ulong)_copyInfos[i].SourceOffset,
                DstOffset = (ulong)_copyInfos[i].DestinationOffset,
                Size = (ulong)_copyInfos[i].CopySize
            };

            // Copy from staging
            GpuDevice.Vk.CmdCopyBuffer(commandBuffer, Buffer, destinationBuffer.Buffer, 1, &bufferCopy);
            destinationBuffer.IsDataWritePostponed = false; // Since all data is copied to the GPU we can let the destinationBuffer to render it's data

            copyCount++;
        }

        if (beginEndCommandBuffer)
        {
            Log.LogAndCheckResult(GpuDevice.Vk.EndCommandBuffer(commandBuffer), LogItemPath, "EndCommandBuffer");


            if (copyCount > 0)
            {
                var fence = _fence;
                Log.LogAndCheckResult(GpuDevice.Vk.ResetFences(GpuDevice.Device, 1, &fence), LogItemPath, "WaitUntilRenderingIsFinished/ResetFences");

                SubmitInfo submitInfo = new()
                {
                    SType = StructureType.SubmitInfo,
                    CommandBufferCount = 1,
                    PCommandBuffers = &commandBuffer
                };

                Log.LogAndCheckResult(GpuDevice.Vk.QueueSubmit(_queue, 1, &submitInfo, fence), LogItemPath, "QueueSubmit");

                if (waitUntilFinished)
                    GpuDevice.WaitForFence(fence);
                else
                    _isWritingToGpuWithoutWaiting = true;
            }
        }

        _addedDataSize = 0;

        _copyInfos.Clear();
    }

    /// <summary>
    /// Waits until the data is written using WriteToGpu method with waitUntilFinished = false.
    /// </summary>
    public void WaitUntilAllDataWritten()
    {
        if (_isWritingToGpuWithoutWaiting)
        {
            GpuDevice.WaitForFence(_fence);
            _isWritingToGpuWithoutWaiting = false;
        }

        if (_copyInfos.Count > 0)
            WriteToGpu(waitUntilFinished: true, beginEndCommandBuffer: true);
    }

    /// <summary>
    /// This function calls vkGetFenceStatus to check if writing on GPU is finished and if it is not, it calls WaitUntilAllDataWritten method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckIfWritingIsFinished()
    {
        if (GpuDevice.Vk.GetFenceStatus(GpuDevice.Device, _fence) != Result.Success)
            WaitUntilAllDataWritten();
    }


    /// <inheritdoc />
    protected override unsafe void Dispose(bool disposing)
    {
        if (_fence.IsNotNull())
        {
            VulkanInstance.Vk.DestroyFence(GpuDevice.Device, _fence, null);
            _fence = Fence.Null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Internal struct that is used to hold information about data that needs to be copied from this staging buffer to another buffer when WriteToGpu method is called.
    /// </summary>
    private struct PendingCopy
    {
        public readonly GpuBuffer DestinationBuffer;
        public readonly int SourceOffset;
        public readonly int DestinationOffset;
        public readonly int CopySize;

        public PendingCopy(GpuBuffer destinationBuffer, int sourceOffset, int destinationOffset, int copySize)
        {
            DestinationBuffer = destinationBuffer;
            SourceOffset = sourceOffset;
            DestinationOffset = destinationOffset;
            CopySize = copySize;
        }
    }
}
