/*
 * Collects opacity and diffuse-color keyframe descriptions for material targets and turns them
 * into keyframe tracks for each target during initialization. Each Set or Add call appends a
 * KeyframeInfo to the opacity or diffuse-color list, and nothing is bound to a material until
 * OnInitialize. There, the initial-value functions and the per-keyframe value functions receive
 * the material, its index and the target count. Each target's tracks are time-scaled with that
 * target's delay and duration before they join animationTracks. Every configuration call first
 * goes through CheckIsRunning.
 */
using System;
using System.Collections.Generic;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;

using Vector3 = System.Numerics.Vector3;

namespace Telrabex.SharpEngine.Animation;

public class MaterialAnimation : MaterialTargetsAnimation
{
    /// <summary>
    /// Keyframe descriptions shared by all targets; calls append to them, so setting opacity twice
    /// yields two entries rather than replacing the first.
    /// </summary>
    private readonly List<KeyframeInfo<float>> opacityKeyframeInfos = new List<KeyframeInfo<float>>();
    private readonly List<KeyframeInfo<Color3>> diffuseColorKeyframeInfos = new();
    /// <summary>
    /// Optional per-target start value that takes the material, its index and the target count;
    /// when null, OnInitialize starts from the material's current Opacity.
    /// </summary>
    private Func<IDiffuseMaterial, int, int, float>? initialOpacityValueFunc;
    /// <summary>
    /// When null, OnInitialize starts the color track from the material's current DiffuseColor.
    /// </summary>
    private Func<IDiffuseMaterial, int, int, Color3>? initialDiffuseColorValueFunc;
    /// <summary>
    /// Defaults to RgbColorSpace, the first enum member.
    /// </summary>
    private ColorInterpolationModes colorInterpolationMode;

    public ColorInterpolationModes ColorInterpolationMode
    {
        get => colorInterpolationMode;
        set
        {
            CheckIsRunning();
            colorInterpolationMode = value;
            // Marks the configuration as changed, as the easing setters below also do.
            settingsChanged = true;
        }
    }

    internal MaterialAnimation(Scene scene, string name) : base(scene, name)
    {
    }

    public void SetInitialOpacity(float initialValue)
    {
        // Wraps the constant in a function that ignores material, index and count, so both
        // overloads share one code path.
        SetInitialOpacity((_, _, _) => initialValue);
    }

    public void SetInitialOpacity(Func<IDiffuseMaterial, int, int, float> initialValueFunc)
    {
        CheckIsRunning();
        initialOpacityValueFunc = initialValueFunc;
    }

    public void SetInitialDiffuseColor(Color3 initialValue)
    {
        SetInitialDiffuseColor((_, _, _) => initialValue);
    }

    public void SetInitialDiffuseColor(Func<IDiffuseMaterial, int, int, Color3> initialValueFunc)
    {
        CheckIsRunning();
        initialDiffuseColorValueFunc = initialValueFunc;
    }

    public void SetOpacity(float propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        InternalSetOpacity(propertyValue, valueFunc: null, time: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void SetOpacity(Func<Material, int, int, float> valueFunc, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        InternalSetOpacity(float.NaN, valueFunc, time: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    /// <summary>
    /// Gives an explicit keyframe time and leaves duration and delay unset.
    /// </summary>
    public void AddOpacityKeyframe(float time, float opacity, Func<float, float>? easingFunction = null)
    {
        InternalSetOpacity(opacity, valueFunc: null, time: time, duration: null, delay: null, easingFunction);
    }

    /// <summary>
    /// Stores each missing time, delay or duration as NaN rather than as zero, so an explicit zero
    /// stays distinct from an unset field.
    /// </summary>
    private void InternalSetOpacity(float propertyValue, Func<Material, int, int, float>? valueFunc = null, float? time = null, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        var keyframeInfo = new KeyframeInfo<float>
        {
            AnimatedProperty = (int)MaterialAnimatedProperties.Opacity,
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };

        // The wrapper casts each target to Material, so a value function used on an
        // IDiffuseMaterial that does not derive from Material throws InvalidCastException when the
        // track is built; when it is set, its result takes precedence over Value in OnInitialize.
        if (valueFunc != null)
            keyframeInfo.ValueFunc = (material, index, count) => valueFunc((Material)material, index, count);

        opacityKeyframeInfos.Add(keyframeInfo);
    }

    public void SetDiffuseColor(Color3 propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        InternalSetDiffuseColor(propertyValue, valueFunc: null, time: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void SetDiffuseColor(Func<Material, int, int, Color3> valueFunc, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        InternalSetDiffuseColor(Color3.White, valueFunc, time: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void AddDiffuseColorKeyframe(float time, Color3 diffuseColor, Func<float, float>? easingFunction = null)
    {
        InternalSetDiffuseColor(diffuseColor, valueFunc: null, time: time, duration: null, delay: null, easingFunction);
    }

    /// <summary>
    /// Mirrors InternalSetOpacity for Color3 values and appends to the diffuse-color list.
    /// </summary>
    private void InternalSetDiffuseColor(Color3 propertyValue, Func<Material, int, int, Color3>? valueFunc = null, float? time = null, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        var keyframeInfo = new KeyframeInfo<Color3>
        {
            AnimatedProperty = (int)MaterialAnimatedProperties.DiffuseColor,
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };

        if (valueFunc != null)
            keyframeInfo.ValueFunc = (material, index, count) => valueFunc((Material)material, index, count);

        diffuseColorKeyframeInfos.Add(keyframeInfo);
    }

    /// <summary>
    /// Builds tracks separately for each target, so initial values and value functions can differ
    /// by index i out of targetsCount.
    /// </summary>
    protected override void OnInitialize()
    {
        var targetsCount = targets.Count;

        for (var i = 0; i < targetsCount; i++)
        {
            var target = targets[i];

            // Collects only this target's tracks, so the temporal scaling below uses this target's
            // timing; if neither list has entries, it stays empty.
            var addedTracks = new List<IAnimationTrack>();

            if (opacityKeyframeInfos.Count > 0)
            {
                // target is declared inside the loop, so each track's setter writes to its own
                // material.
                var keyframesTrack = new FloatKeyframesTrack(this, target, (int)MaterialAnimatedProperties.Opacity)
                {
                    SetTargetPropertyAction = materialOpacity => target.Opacity = materialOpacity
                };

                var initialValue = initialOpacityValueFunc?.Invoke(target, i, targetsCount) ?? target.Opacity;

                // Each KeyframeInfo becomes a Keyframe whose first argument comes from
                // ConstructAnimationTrack and whose value is either the value function's result
                // for this target or the stored Value.
                ConstructAnimationTrack(keyframesTrack, initialValue, opacityKeyframeInfos, (onfo, opacity) => new Keyframe<float>(opacity, onfo.ValueFunc?.Invoke(target, i, targetsCount) ?? onfo.Value, onfo.EasingFunction));
                addedTracks.Add(keyframesTrack);
            }

            if (diffuseColorKeyframeInfos.Count > 0)
            {
                // RGB mode interpolates Color3 channels directly, and any other mode takes the HSV
                // branch.
                if (colorInterpolationMode == ColorInterpolationModes.RgbColorSpace)
                {
                    var keyframesTrack = new ColorKeyframesTrack(this, target, (int)MaterialAnimatedProperties.DiffuseColor)
                    {
                        SetTargetPropertyAction = materialDiffuseColor => target.DiffuseColor = materialDiffuseColor
                    };

                    var initialValue = initialDiffuseColorValueFunc?.Invoke(target, i, targetsCount) ?? target.DiffuseColor;

                    ConstructAnimationTrack(keyframesTrack, initialValue, diffuseColorKeyframeInfos, (onfo, colorOpacity) => new Keyframe<Color3>(colorOpacity, onfo.ValueFunc?.Invoke(target, i, targetsCount) ?? onfo.Value, onfo.EasingFunction));
                    addedTracks.Add(keyframesTrack);
                }
                else
                {
                    // The HSV track animates a Vector3 of hue, saturation and value, and each
                    // update converts it back to RGB before writing DiffuseColor.
                    var keyframesTrack = new HsvColorKeyframesTrack(this, target, (int)MaterialAnimatedProperties.DiffuseColor)
                    {
                        SetTargetPropertyAction = materialHsvColor => target.DiffuseColor = Color3.FromHsv(materialHsvColor.X, materialHsvColor.Y, materialHsvColor.Z)
                    };

                    var initialValue = initialDiffuseColorValueFunc?.Invoke(target, i, targetsCount) ?? target.DiffuseColor;
                    // The start color and every keyframe color are converted to HSV, so the track
                    // interpolates in that space.
                    var initialHsv = Color3.ConvertRgbToHsv(initialValue);

                    ConstructAnimationTrack(keyframesTrack, initialHsv, diffuseColorKeyframeInfos, (info, value) => new Keyframe<Vector3>(value, Color3.ConvertRgbToHsv(info.ValueFunc?.Invoke(target, i, targetsCount) ?? info.Value), info.EasingFunction));
                    addedTracks.Add(keyframesTrack);
                }
            }

            // Delay, duration and end delay are fetched per target, which lets staggered
            // animations offset each material by its index.
            TemporallyScaleAnimationTracks(addedTracks, GetDelay(target, i, targetsCount), GetDuration(target, i, targetsCount), GetEndDelay(target, i, targetsCount));

            animationTracks.AddRange(addedTracks);
        }
    }

    /// <summary>
    /// Applies to both property lists and marks the settings as changed.
    /// </summary>
    public override void SetEasingFunctionToAllKeyframes(Func<float, float>? easingFunction)
    {
        CheckIsRunning();
        SetEasingFunctionToKeyframeInfos(opacityKeyframeInfos, easingFunction);
        SetEasingFunctionToKeyframeInfos(diffuseColorKeyframeInfos, easingFunction);
        settingsChanged = true;
    }

    /// <summary>
    /// Updates easing function to all keyframes of the specified animated property
    /// </summary>
    /// <param name="animatedProperty">Animated property whose keyframes easing function should be updated</param>
    /// <param name="easingFunction">Easing function or null</param>
    public void SetEasingFunctionToAllKeyframes(MaterialAnimatedProperties animatedProperty, Func<float, float>? easingFunction)
    {
        CheckIsRunning();

        if (animatedProperty == MaterialAnimatedProperties.Opacity)
            SetEasingFunctionToKeyframeInfos(opacityKeyframeInfos, easingFunction);

        // Any other property value changes no keyframe but still sets settingsChanged.
        if (animatedProperty == MaterialAnimatedProperties.DiffuseColor)
            SetEasingFunctionToKeyframeInfos(diffuseColorKeyframeInfos, easingFunction);

        settingsChanged = true;
    }

    public override string? GetAnimatedPropertyName(int animatedProperty)
    {
        // Enum.ToString returns the member name, or the number as digits when the value has no
        // named member.
        return ((MaterialAnimatedProperties)animatedProperty).ToString();
    }

    public enum ColorInterpolationModes
    {
        RgbColorSpace,
        HsvColorSpace
    }
}
