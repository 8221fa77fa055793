/*
 * Configures a single-direction fragment-shader pass that expands shapes in the rendered image.
 * Each time the pass is bound, it pushes the shader an expansion width scaled by DPI, a one-texel
 * step along either X or Y, a premultiplied background color, and per-channel offsets and factors.
 * Property setters notify the attached SceneView. When Offsets or Factors switch between default
 * and non-default values, the created pipelines are disposed so GetFragmentShader picks the other
 * shader variant. Changing BackgroundColor releases the cached sampler through
 * DisposeCustomSampler, which defers Vulkan destruction, and GetInputTextureSampler creates a new
 * one on its next call.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = System.Buffer;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// ExpandPostProcess class ...
/// </summary>
public class ExpandPostProcess : StandardPostProcess
{
    /// <summary>
    /// Gets a value indicating whether to render only with horizontal pass (false) or to render with vertical pass (true).
    /// </summary>
    public bool IsVerticalRenderingPass
    {
        get => _isVerticalRenderingPass;
        private set => _isVerticalRenderingPass = value;
    }
    private bool _isVerticalRenderingPass;

    /// <summary>
    /// Gets or sets the expansion width of the shape in pixels
    /// </summary>
    public int ExpansionWidth
    {
        get => _expansionWidth;
        set
        {
            // Equal values return early, so no redundant change notification is sent and setting
            // the current value never reaches the range check.
            if (_expansionWidth == value)
                return;

            // Accepts 1 through MaxExpansionWidth (16); this is the width before DPI scaling in
            // CustomBindAction, so the value pushed to the shader can be larger.
            if (value < 1 || value > MaxExpansionWidth)
                throw new ArgumentOutOfRangeException(nameof(value), $"ExpansionWidth must be in range from 1 to {MaxExpansionWidth}");

            _expansionWidth = value;

            // Without an attached SceneView the new value is only stored; CustomBindAction reads
            // it again on every bind.
            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private int _expansionWidth = 2;

    public const int MaxExpansionWidth = 16;


    /// <summary>
    /// Gets or sets the background color that is used to mark emptry fragment between expanded shapes.
    /// </summary>
    public Color4 BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (_backgroundColor == value)
                return;

            // The color is stored before the sampler is released, so a sampler created afterwards
            // uses the new color for its custom border.
            _backgroundColor = value;

            // Dispose previously created sampler
            DisposeCustomSampler();

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private Color4 _backgroundColor = Color4.Transparent;

    public static readonly Vector4 DefaultOffsets = new Vector4(0, 0, 0, 0);
    public static readonly Vector4 DefaultFactors = new Vector4(1, 1, 1, 1);

    /// <summary>
    /// Gets or sets the offests (r,g,b,a) that are added to the texture color before sampling to detect emptry fragment that are used to mark where the background is.
    /// </summary>
    public Vector4 Offsets
    {
        get => _offsets;
        set
        {
            if (_offsets == value) 
                return;

            _offsets = value;

            // Both properties feed one flag, which is true when either Offsets or Factors differs
            // from its default; the flag selects the _OffsetsAndFactors shader variant.
            bool areOffsetsOrFactorRequired = Offsets != DefaultOffsets || Factors != DefaultFactors;

            if (areOffsetsOrFactorRequired != _areOffsetsOrFactorRequired)
            {
                // Pipelines are disposed only when the flag flips, because only then does
                // GetFragmentShader return a different shader; other value changes reach the
                // shader through push constants.
                DisposeCreatedPipelines();
                _areOffsetsOrFactorRequired = areOffsetsOrFactorRequired;
            }

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private Vector4 _offsets = DefaultOffsets;

    /// <summary>
    /// Gets or sets the factors (r,g,b,a) - each color part from texture color will be multiplied by this value before checking if that pixel is on edge.
    /// </summary>
    public Vector4 Factors
    {
        get => _factors;
        set
        {
            if (_factors == value)
                return;

            _factors = value;

            // Same rule as in Offsets: the flag is recomputed from both properties, not just the
            // one being set.
            bool areOffsetsOrFactorRequired = Offsets != DefaultOffsets || Factors != DefaultFactors;

            if (areOffsetsOrFactorRequired != _areOffsetsOrFactorRequired)
            {
                DisposeCreatedPipelines();
                _areOffsetsOrFactorRequired = areOffsetsOrFactorRequired;
            }

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private Vector4 _factors = DefaultFactors;


    private bool _areOffsetsOrFactorRequired;

    /// <inheritdoc />
    public ExpandPostProcess(bool isVerticalRenderingPass, int expansionWidth, Color4 backgroundColor)
        : base("ExpandPostProcess")
    {
        this.IsVerticalRenderingPass = isVerticalRenderingPass;
        // Goes through the setter, so an out-of-range width throws here; with no SceneView yet,
        // the setters neither notify nor release a sampler.
        this.ExpansionWidth = expansionWidth;
        this.BackgroundColor = backgroundColor;
        // Offsets and Factors start at their defaults, so the plain shader variant is used until
        // one of them changes.
        _areOffsetsOrFactorRequired = false;
    }

    /// <inheritdoc />
    protected override Telrabex.Vulkan.PipelineShaderStageCreateInfo GetFragmentShader(VulkanDevice gpuDevice)
    {
        // For example, with Factors set to (1,1,1,0.5) the file requested is
        // PostProcessing/ExpandPostProcess_OffsetsAndFactors.frag.
        return gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PostProcessing/ExpandPostProcess" + (_areOffsetsOrFactorRequired ? "_OffsetsAndFactors" : "") + ".frag", ShaderStageFlags.Fragment, "main");
    }

    /// <inheritdoc />
    protected override int GetFragmentPushConstantsSize()
    {
        // 4 bytes for the integer expansion width plus the 15 floats (60 bytes) written in
        // CustomBindAction.
        return 64;
    }

    private Telrabex.Vulkan.Sampler _existingGpuSampler = Telrabex.Vulkan.Sampler.Null;

    /// <inheritdoc />
    protected override unsafe Telrabex.Vulkan.Sampler GetInputTextureSampler(VulkanDevice gpuDevice)
    {
        // The sampler is created only while the cached handle is null, and stays cached until
        // DisposeCustomSampler resets it.
        if (_existingGpuSampler.IsNull())
        {
            var samplerCustomBorderColorCreateInfo = new SamplerCustomBorderColorCreateInfoEXT()
            {
                SType = StructureType.SamplerCustomBorderColorCreateInfoExt,
            };

            // Nearest filtering with clamp-to-border addressing, so reads outside the texture
            // return the border color instead of edge texels.
            var samplerCreateInfo = new Telrabex.Vulkan.SamplerCreateInfo()
            {
                SType = StructureType.SamplerCreateInfo,
                MagFilter = Telrabex.Vulkan.Filter.Nearest,
                MinFilter = Telrabex.Vulkan.Filter.Nearest,
                MipmapMode = SamplerMipmapMode.Nearest,
                AddressModeU = SamplerAddressMode.ClampToBorder,
                AddressModeV = SamplerAddressMode.ClampToBorder,
                AddressModeW = SamplerAddressMode.ClampToBorder,
                MipLodBias = 0.0f,
                CompareEnable = false,
                CompareOp = Telrabex.Vulkan.CompareOp.Never,
                MinLod = 0.0f,
                MaxLod = 1000,
                BorderColor = BorderColor.FloatTransparentBlack,
                MaxAnisotropy = 0.0f,
                AnisotropyEnable = false,
                Flags = SamplerCreateFlags.None,
                UnnormalizedCoordinates = false,
            };

            Telrabex.Vulkan.Sampler gpuSampler;
            
            // Without a SceneView the border color stays transparent black.
            if (this.SceneView != null)
            {
                var backgroundColor = this.SceneView.BackgroundColor;

                BorderColor borderColor;
                // Built-in Vulkan border colors cover transparent black, opaque black and opaque
                // white. Any other SceneView background needs the custom border color feature to
                // be both enabled and supported on the device; otherwise transparent black is
                // used.
                if (backgroundColor == Color4.TransparentBlack)
                    borderColor = BorderColor.FloatTransparentBlack;
                else if (backgroundColor == new Color4(0, 0, 0, 1))
                    borderColor = BorderColor.FloatOpaqueBlack;
                else if (backgroundColor == new Color4(1, 1, 1, 1))
                    borderColor = BorderColor.FloatOpaqueWhite;
                else if (gpuDevice.IsCustomBorderColorsEnabled && gpuDevice.PhysicalDeviceDetails.IsCustomBorderColorSupported)
                {
                    samplerCustomBorderColorCreateInfo.Format = this.SceneView.SwapChainFormat;
                    // The custom border value is taken from _backgroundColor and paired with the
                    // swap chain format.
                    samplerCustomBorderColorCreateInfo.CustomBorderColor = new ClearColorValue(_backgroundColor.Red, _backgroundColor.Green, _backgroundColor.Blue, _backgroundColor.Alpha);

                    // pNext points to a local struct that stays in scope until CreateSampler below
                    // reads it.
                    samplerCreateInfo.PNext = &samplerCustomBorderColorCreateInfo;
                    borderColor = BorderColor.FloatCustom;
                }
                else
                    borderColor = BorderColor.FloatTransparentBlack;


                samplerCreateInfo.BorderColor = borderColor;
            }

            // The resulting handle is stored in _existingGpuSampler and kept until
            // DisposeCustomSampler queues it for release.
            Log.LogAndCheckResult(gpuDevice.Vk.CreateSampler(gpuDevice.Device, &samplerCreateInfo, null, &gpuSampler), "CreateSampler failed", "CreateSampler");

            _existingGpuSampler = gpuSampler;
        }

        return gpuDevice.SamplerFactory.PostProcessInputTextureSampler.Sampler;
    }

    /// <inheritdoc />
    protected override unsafe void CustomBindAction(RenderingContext renderingContext, Telrabex.Vulkan.CommandBuffer commandBuffer, Telrabex.Vulkan.PipelineLayout pipelineLayout)
    {
        int expansionWidth = this.ExpansionWidth;

        float dpiScaleX = renderingContext.SceneView.DpiScaleX;
        // DPI scales that are NaN, zero or negative fall back to 1.
        if (float.IsNaN(dpiScaleX) || dpiScaleX <= 0)
            dpiScaleX = 1;

        float dpiScaleY = renderingContext.SceneView.DpiScaleY;
        if (float.IsNaN(dpiScaleY) || dpiScaleY <= 0)
            dpiScaleY = 1;

        
        // The two axis scales are averaged into a single factor.
        float dpiScale = (dpiScaleX + dpiScaleY) / 2f;

        // The cast truncates toward zero: width 2 with scales 1.5 and 1.25 gives 2 * 1.375 = 2.75,
        // which is pushed as 2.
        expansionWidth = (int)(expansionWidth * dpiScale);

        // These 15 floats follow the integer width in the push block: a leading zero, the
        // two-component pixel step, the premultiplied background RGBA, the offsets and the
        // factors.
        float* floatData = stackalloc float[15];

        floatData[0] = 0;
        // Only one axis gets a nonzero step, one texel in normalized coordinates: a vertical pass
        // at height 600 pushes (0, 1/600).
        if (IsVerticalRenderingPass)
        {
            floatData[1] = 0; // pixelOffset.x
            floatData[2] = 1f / renderingContext.Height;
        }
        else
        {
            floatData[1] = 1f / renderingContext.Width;
            floatData[2] = 0; // pixelOffsetY;
        }

        Color4 premultipliedBackgroundColor = _backgroundColor;
        // The shader receives the background color with its channels premultiplied by alpha.
        premultipliedBackgroundColor.Premultiply();

        floatData[3] = premultipliedBackgroundColor.Red;
        floatData[4] = premultipliedBackgroundColor.Green;
        floatData[5] = premultipliedBackgroundColor.Blue;
        floatData[6] = premultipliedBackgroundColor.Alpha;

        floatData[7] = _offsets.X;
        floatData[8] = _offsets.Y;
        floatData[9] = _offsets.Z;
        floatData[10] = _offsets.W;

        floatData[11] = _factors.X;
        floatData[12] = _factors.Y;
        floatData[13] = _factors.Z;
        floatData[14] = _factors.W;

        // The integer goes at byte offset 0 and the float block at offset 4, together filling the
        // 64 bytes declared by GetFragmentPushConstantsSize.
        renderingContext.GpuDevice.Vk.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, 1 * sizeof(int), &expansionWidth);
        renderingContext.GpuDevice.Vk.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 4, 15 * sizeof(float), floatData);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The cached sampler is released before base disposal, which happens only while a
        // SceneView with a GpuDevice is still attached.
        DisposeCustomSampler();

        base.Dispose(disposing);
    }


    private void DisposeCustomSampler()
    {
        // Without a SceneView or GpuDevice the handle is left as it is, since there is no device
        // to release it through.
        if (_existingGpuSampler.IsNotNull() && this.SceneView is not null && this.SceneView.GpuDevice is not null)
        {
            // Release is queued on the device to run on the main thread after the frame is
            // rendered, instead of destroying the sampler immediately.
            this.SceneView.GpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_existingGpuSampler.Handle, typeof(Telrabex.Vulkan.Sampler));
            // Clearing the handle makes the next GetInputTextureSampler call create a new sampler.
            _existingGpuSampler = Telrabex.Vulkan.Sampler.Null;
        }
    }
}
