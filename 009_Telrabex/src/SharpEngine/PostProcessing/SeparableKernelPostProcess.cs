/*
 * Base class for single-direction passes of a separable filter. A derived class fills offset and
 * weight arrays of FilterSize entries. CustomBindAction refills them only when
 * areOffsetsAndWeightsDirty is set or the render size differs from the cached one, then pushes the
 * filter size and both arrays to a direction-specific shader.
 */
using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// SeparableKernelPostProcess class ...
/// </summary>
public abstract class SeparableKernelPostProcess : StandardPostProcess
{
    private float[] _weights;
    private float[] _offsets;
    private int _cachedWidth;
    private int _cachedHeight;
    private int _filterSize;

    /// <summary>
    /// Derived classes set this after changing kernel parameters; CustomBindAction clears it after
    /// refilling.
    /// </summary>
    protected bool areOffsetsAndWeightsDirty = true;

    /// <summary>
    /// Implementations write into the cached arrays in place; width and height are the current
    /// render size.
    /// </summary>
    protected abstract void FillOffsetsAndWeights(RenderingContext renderingContext, bool isVerticalPass, int width, int height, float[] offsets, float[] weights);

    /// <summary>
    /// Gets or sets the size of the filter.
    /// </summary>
    public int FilterSize
    {
        get => _filterSize;
        set
        {
            _filterSize = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether this SeparableKernelPostProcess is vertical pass.
    /// </summary>
    public bool IsVerticalPass
    {
        get => _isVerticalPass;
        private set => _isVerticalPass = value;
    }
    private bool _isVerticalPass;

    /// <inheritdoc />
    public SeparableKernelPostProcess(bool isVerticalBlur = false, int filterSize = 15, string? name = null)
        : base(name)
    {
        // Accepted sizes run from 1 to MaxFilterSize (15), which matches the 15 slots per array in
        // the push constant block.
        if (filterSize < 1)
            throw new ArgumentOutOfRangeException(nameof(filterSize));

        if (filterSize > MaxFilterSize)
            throw new ArgumentOutOfRangeException(nameof(filterSize), $"Currently only filter sizes 1,3,5,7,9,11,13,15 are supported.");

        this.IsVerticalPass = isVerticalBlur;
        this.FilterSize = filterSize;

        // The arrays are allocated once, sized by the constructor's argument.
        _weights = new float[filterSize];
        _offsets = new float[filterSize];
    }


    public int MaxFilterSize = 15;


    /// <inheritdoc />
    protected override int GetFragmentPushConstantsSize()
    {
        // One integer filter size plus 15 offsets and 15 weights: 4 + 120 = 124 bytes.
        return (1 + 15 * 2) * sizeof(float);
    }

    /// <inheritdoc />
    protected override unsafe void CustomBindAction(RenderingContext renderingContext, Telrabex.Vulkan.CommandBuffer commandBuffer, Telrabex.Vulkan.PipelineLayout pipelineLayout)
    {
        var vkCore = renderingContext.GpuDevice.Vk;

        int width = renderingContext.Width;
        int height = renderingContext.Height;


        // The cached size starts at 0 and the dirty flag starts true, so the first bind always
        // fills the kernel.
        bool hasSizeChanged = width != _cachedWidth || height != _cachedHeight;

        if (this.areOffsetsAndWeightsDirty || hasSizeChanged)
        {
            FillOffsetsAndWeights(renderingContext, IsVerticalPass, width, height, _offsets, _weights);

            _cachedWidth = width;
            _cachedHeight = height;

            areOffsetsAndWeightsDirty = false;
        }

        // Offsets occupy slots 0–14 and weights slots 15–29; only the first filterSize entries of
        // each are copied.
        float* floatData = stackalloc float[15 * 2];

        int filterSize = FilterSize;

        for (int i = 0; i < filterSize; i++)
        {
            floatData[i] = _offsets[i];
            floatData[i + 15] = _weights[i];
        }
        
        // The filter size is pushed at byte offset 0 and the 30 floats at offset 4, matching
        // GetFragmentPushConstantsSize.
        vkCore.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, 1 * sizeof(int), &filterSize);
        vkCore.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 4, (15 * 2) * sizeof(float), floatData);
    }

    /// <inheritdoc />
    protected override Telrabex.Vulkan.PipelineShaderStageCreateInfo GetFragmentShader(VulkanDevice gpuDevice)
    {
        // The shader file depends only on direction, for example
        // PostProcessing/SeparableKernelPostProcess_Vertical.frag.
        return gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PostProcessing/SeparableKernelPostProcess_" + (IsVerticalPass ? "Vertical" : "Horizontal") + ".frag", ShaderStageFlags.Fragment, "main");
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return GetType().Name + " " + (IsVerticalPass ? "Vertical" : "Horizontal");
    }
}
