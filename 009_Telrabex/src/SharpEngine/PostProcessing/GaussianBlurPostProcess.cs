/*
 * Builds the kernel for one direction of a separable Gaussian blur. FillOffsetsAndWeights is
 * called by the base class when the kernel is dirty or the render size has changed. It computes
 * normal-distribution weights for the center tap and FilterSize−1 side taps, spaces the taps by
 * BlurRangeScale over the texture size, and normalizes the weights. Setting either property marks
 * the kernel dirty and notifies the SceneView.
 */
using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// GaussianBlurPostProcess class ...
/// </summary>
public class GaussianBlurPostProcess : SeparableKernelPostProcess
{
    /// <summary>
    /// Gets or sets the blur standard deviation
    /// </summary>
    public float BlurStandardDeviation
    {
        get => _blurStandardDeviation;
        set
        {
            if (_blurStandardDeviation == value)
                return;

            // Zero is allowed and produces a pass-through kernel; negative, NaN and infinite
            // values throw.
            if (value < 0 || !float.IsFinite(value))
                throw new ArgumentOutOfRangeException(nameof(value), "BlurStandardDeviation must be a positive number");

            _blurStandardDeviation = value;
            areOffsetsAndWeightsDirty = true;

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private float _blurStandardDeviation = 2;

    /// <summary>
    /// Gets or sets the blur range scale.
    /// </summary>
    public float BlurRangeScale
    {
        get => _blurRangeScale;
        set
        {
            if (_blurRangeScale == value)
                return;

            if (value < 0 || !float.IsFinite(value))
                throw new ArgumentOutOfRangeException(nameof(value), "BlurRangeScale must be a positive number");
            
            _blurRangeScale = value;
            areOffsetsAndWeightsDirty = true;

            this.SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }
    private float _blurRangeScale = 1;

    /// <inheritdoc />
    public GaussianBlurPostProcess(bool isVerticalBlur, int filterSize = 7)
        : base(isVerticalBlur, filterSize, "GaussianBlurPostProcess_" + (isVerticalBlur ? "Vertical" : "Horizontal") + "_F")
    {
    }

    /// <inheritdoc />
    protected override void FillOffsetsAndWeights(RenderingContext renderingContext, bool isVerticalPass, int width, int height, float[] offsets, float[] weights)
    {
        // A zero deviation would divide by zero in GetGaussianWeight, so the kernel instead
        // becomes a single center tap with weight 1.
        if (MathUtils.IsZero(BlurStandardDeviation))
        {
            for (int i = 0; i < weights.Length; i++)
                weights[i] = 0;

            for (int i = 0; i < offsets.Length; i++)
                offsets[i] = 0;

            weights[0] = 1;
            return;
        }

        // Offsets are in normalized texture coordinates: width 800 with scale 1 gives a step of
        // 0.00125, so tap 3 sits 0.00375 from the center.
        float linearFilterStep = _blurRangeScale / (isVerticalPass ? height : width);

        float weightsSum = GetGaussianWeight(0);

        weights[0] = weightsSum;
        offsets[0] = 0; // all from middle pixel

        for (int i = 1; i < FilterSize; i++)
        {
            float weight = GetGaussianWeight(i);

            // Each side weight is counted twice because the kernel is symmetric around the center
            // tap, which is counted once.
            weightsSum += 2 * weight;

            weights[i] = weight;
            offsets[i] = linearFilterStep * i;
        }

        if (weights.Length > 0)
        {
            // we need to re-normalize all acsissaes to be from 0 to 1:
            for (int i = 0; i < weights.Length; i++)
            {
                // After this, weights[0] plus twice the remaining weights sums to 1.
                weights[i] /= weightsSum;
            }
        }
    }

    // see:
    // https://en.wikipedia.org/wiki/Normal_distribution 
    private float GetGaussianWeight(float positionOffset)
    {
        // Normal density at positionOffset with mean 0: for deviation 2, v = 4, the base is about
        // 0.1995, and tap 1 gets about 0.1995 * e^(-1/8) ≈ 0.176.
        float v = BlurStandardDeviation * BlurStandardDeviation;

        float baseWeight = 1 / MathF.Sqrt(2 * MathF.PI * v);
        float result = baseWeight * MathF.Exp(-positionOffset * positionOffset / (2 * v));

        return result;
    }
}
