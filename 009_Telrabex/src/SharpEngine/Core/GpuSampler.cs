using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Core;


/// <summary>
/// A GpuSampler object contains Vulkan Sampler object and functions to work with them.
/// </summary>
public class GpuSampler : GpuDeviceComponent
{
    /// <summary>
    /// Specifies a Vulkan Sampler object
    /// </summary>
    public Sampler Sampler { get; private set; }

    private GpuSampler(VulkanDevice vulkanDevice, Sampler sampler, string? name = null)
        : base(vulkanDevice, name)
    {
        Sampler = sampler;
    }


    /// <summary>
    /// A static Create function that creates a new GpuSampler object with the specified parameters.
    /// </summary>
    /// <param name="vulkanDevice">VulkanDevice object</param>
    /// <param name="sampler">Vulkan Sampler object</param>
    /// <param name="name">optional name (used for debugging only)</param>
    /// <returns>new GpuSampler object</returns>
    public static (GpuSampler, DisposeToken) Create(VulkanDevice vulkanDevice, Sampler sampler, string? name = null)
    {
        var gpuSampler = new GpuSampler(vulkanDevice, sampler, name);
        var disposeToken = new DisposeToken(gpuSampler.DisposeGpuSampler);

        return (gpuSampler, disposeToken);
    }

    private unsafe void DisposeGpuSampler()
    {
        CheckAndDispose(true);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        try // just to be sure when disposing
        {
            var device = GpuDevice;
            if (device is not null)
            {
                if (device.Device.IsNotNull() && !device.IsDisposed)
                {
                    var samplerHandle = Sampler.Handle;

                    if (samplerHandle > 0)
                    {
                        device.DisposeVulkanResourceOnMainThreadAfterFrameRendered(samplerHandle, typeof(Sampler));
                        Sampler = Sampler.Null;
                    }
                }
            }
        }
        catch
        {
        }
    }
}
