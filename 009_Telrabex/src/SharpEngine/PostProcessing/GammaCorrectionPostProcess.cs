/*
 * Applies a gamma-correction fragment shader, pushing the Gamma value as a single float at offset
 * 0 each time the pass is bound; changing Gamma notifies the attached SceneView.
 */
using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// GammaCorrectionPostProcess class ...
/// </summary>
public class GammaCorrectionPostProcess : SimpleFragmentShaderPostProcess
{
    /// <summary>
    /// Gets or sets the gamma.
    /// </summary>
    public float Gamma
    {
        get => _gamma;
        set
        {
            if (_gamma == value)
                return;

            // Zero and negative values are rejected; the default is 2.2.
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), $"Gamma must be greater than 0");
            
            _gamma = value;

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private float _gamma = 2.2f;

    /// <inheritdoc />
    public GammaCorrectionPostProcess() 
        : base("GammaCorrectionPostProcess", "GammaCorrectionPostProcess.frag")
    {
    }

    /// <inheritdoc />
    protected override int GetFragmentPushConstantsSize()
    {
        // Exactly one float, matching the single push in CustomBindAction.
        return sizeof(float);
    }

    /// <inheritdoc />
    protected override unsafe void CustomBindAction(RenderingContext renderingContext, Telrabex.Vulkan.CommandBuffer commandBuffer, Telrabex.Vulkan.PipelineLayout pipelineLayout)
    {
        // Copied to a local so its address can be passed to CmdPushConstants.
        float gamma = Gamma;
        renderingContext.GpuDevice.Vk.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, sizeof(float), &gamma);
    }
}
