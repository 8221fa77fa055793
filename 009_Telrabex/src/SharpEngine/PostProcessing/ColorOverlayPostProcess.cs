using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Resources;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// ColorOverlayPostProcess is a post process that makes the rendered image more red / blue (cooler) / green (hotter), ...
/// </summary>
public class ColorOverlayPostProcess : SimpleFragmentShaderPostProcess
{
    /// <summary>
    /// Color that will be added to the rendered image after multiply the image with ColorMultiplier
    /// </summary>
    public Color3 AddedColor
    {
        get { return _addedColor; }
        set
        {
            if (_addedColor == value)
                return;

            _addedColor = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    /// <summary>
    /// Color that will the rendered image will be multiplied - this will modify the contrast and reduce the max brightness
    /// </summary>
    public Color4 ColorMultiplier
    {
        get { return _multiplyColor; }
        set
        {
            if (_multiplyColor == value)
                return;

            _multiplyColor = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    private Color3 _addedColor;
    private Color4 _multiplyColor = Color4.White;

    /// <summary>
    /// Initializes a new instance of the <see cref="ColorOverlayPostProcess"/> class.
    /// </summary>
    public ColorOverlayPostProcess() : base(ColorOverlayPostProcessEffect.EffectName, StandardFragmentResources.rs000001423)
    {
    }

    /// <inheritdoc />
    protected override int GetFragmentPushConstantsSize()
    {
        return 32; // Color3 addedColor + vec4 colorMultiply;
    }

    /// <inheritdoc />
    protected override unsafe void CustomBindAction(RenderingContext renderingContext, CommandBuffer commandBuffer, PipelineLayout pipelineLayout)
    {
        float* addedMultiplyColors = stackalloc float[32 / sizeof(float)];
        addedMultiplyColors[0] = _addedColor.Red;
        addedMultiplyColors[1] = _addedColor.Green;
        addedMultiplyColors[2] = _addedColor.Blue;

        addedMultiplyColors[3] = 0; // This is required because of padding in the shader

        addedMultiplyColors[4] = _multiplyColor.Red;
        addedMultiplyColors[5] = _multiplyColor.Green;
        addedMultiplyColors[6] = _multiplyColor.Blue;
        addedMultiplyColors[7] = _multiplyColor.Alpha;

        renderingContext.GpuDevice.Vk.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, 32, addedMultiplyColors);
    }
}
