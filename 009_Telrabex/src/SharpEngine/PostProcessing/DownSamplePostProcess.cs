using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Resources;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// DownSamplePostProcess is a post process that is used to down sample final rendered texture.
/// <para>
/// When supersampling antialiasing is used, then 2x or 4x larger texture is rendered and then it needs to be down sampled to get the final rendered result.
/// </para>
/// <para>
/// This post process enables this down samling.
/// </para>
/// </summary>
public class DownSamplePostProcess : SimpleFragmentShaderPostProcess
{
    private readonly Common.SupersamplingResolveFilterType _filterType;

    /// <summary>
    /// Gets the filter type that is used to down sample the texture.
    /// </summary>
    public Common.SupersamplingResolveFilterType FilterType => _filterType;

    /// <summary>
    /// Initializes a new instance of the <see cref="DownSamplePostProcess"/> class.
    /// </summary>
    /// <param name="filterType">Filter type that is used to down sample the texture.</param>
    public DownSamplePostProcess(Common.SupersamplingResolveFilterType filterType = Common.SupersamplingResolveFilterType.RotatedFilterSize5)
        : base(DownSamplePostProcessEffect.EffectNamePrefix + (filterType == Common.SupersamplingResolveFilterType.RotatedFilterSize5 ? "FilterSize5" : "FilterSize9"), StandardFragmentResources.rs0000011d8)
    {
        _filterType = filterType;
    }

    /// <inheritdoc />
    protected override int GetFragmentPushConstantsSize()
    {
        return 8; // Vector2 pixelSize (pixelWidth, pixelHeight)
    }

    /// <inheritdoc />
    protected override unsafe void CustomBindAction(RenderingContext renderingContext, CommandBuffer commandBuffer, PipelineLayout pipelineLayout)
    {
        VkCore vkCore = renderingContext.GpuDevice.Vk;

        float* pixelSize = stackalloc float[8 / sizeof(float)];
        *pixelSize = 1 / this.sourceImageSize.Width;
        pixelSize[1] = 1 / this.sourceImageSize.Height;

        vkCore.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, 8, pixelSize);
    }
}
