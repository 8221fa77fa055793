using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// VulkanDevice represents a logical Vulkan device that is used to create graphics resources and execute commands.
/// </summary>
public partial class VulkanDevice : ComponentBase, IDisposable
{
    // Async helper method that creates and writes buffer.
	// Reason for this method is that CreateBuffer create destination GpuBuffer and WriteToBufferAsync writes data to it.
    private async Task<GpuBuffer> CreateAndWriteBufferAsync<T>(int bufferSize,
                                                               BufferUsageFlags bufferUsage1,
                                                               bool isDestinationBufferOnGpu,
                                                               bool useBufferPool,
                                                               string? gpuBufferName,
                                                               T[] data)
	where T : unmanaged
    {
        return await CreateBuffer<T>(bufferSize, bufferUsage1, isDestinationBufferOnGpu, useBufferPool, canUseBatchStagingDataUpload: false, name: gpuBufferName).WriteToBufferAsync(data);
    }

}

[Serializable]
public class VulkanException : Exception
{
	private readonly Result result;

	/// <summary>
	/// Indicates the Vulkan Result that was returned from Method that caused the exception.
	/// </summary>
	public Result Result => result;

	/// <summary>
	/// VulkanException
	/// </summary>
	/// <param name="result">Vulkan Result that was returned from Method that caused the exception.</param>
	/// <param name="message">Exception message</param>
	public VulkanException(Result result, string message = "Vulkan error") : base($"{message}. {result} ({(int)result})")
	{
		this.result = result;
	}

	/// <summary>
	/// VulkanException
	/// </summary>
	/// <param name="message">Exception message</param>
	public VulkanException(string message) : base(message)
	{
	}

	/// <summary>
	/// VulkanException
	/// </summary>
	/// <param name="message">Exception message</param>
	/// <param name="innerException">Inner exception</param>
	public VulkanException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
