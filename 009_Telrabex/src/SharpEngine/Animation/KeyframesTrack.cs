/*
 * Base for tracks that animate one property of a target object through a list of keyframes kept in
 * ascending time order. GetAnimatedValue reshapes the time with the track-wide easing, finds the
 * two keyframes that bracket it, eases the blend amount with the later keyframe's function, and
 * passes both values to the subclass's GetInterpolatedValue. UpdateAnimatedProperty pushes that
 * value through SetTargetPropertyAction. ApplyTemporalScalingAndDelays rewrites the keyframe times
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Telrabex.SharpEngine.Animation;

[DebuggerDisplay("KeyframesTrack({AnimatedPropertyName}: {KeyframesCount} keyframes [{FirstFrameTime} - {LastFrameTime})])")]
public abstract class KeyframesTrack<T> : IAnimationTrack
    where T : struct
{
    protected readonly IAnimation animation;

    private readonly object _target;
    private readonly int _animatedProperty;

    private List<Keyframe<T>> _keyframes;
    private Func<float, float> _easingFunction;

    private Action<T> _setTargetPropertyAction;

    public object Target => _target;
    public int AnimatedProperty => _animatedProperty;
    public string AnimatedPropertyName => animation.GetAnimatedPropertyName(AnimatedProperty);

    public List<Keyframe<T>> Keyframes
    {
        get => _keyframes;
        private set => _keyframes = value;
    }

    public int KeyframesCount => Keyframes.Count;

    public double FirstFrameTime => Keyframes.Count == 0 ? 0 : Keyframes[0].Time;
    public double LastFrameTime => Keyframes.Count == 0 ? 0 : Keyframes[^1].Time;

    public Func<float, float> EasingFunction
    {
        get => _easingFunction;
        set => _easingFunction = value;
    }

    public Action<T> SetTargetPropertyAction
    {
        get => _setTargetPropertyAction;
        set => _setTargetPropertyAction = value;
    }

    protected KeyframesTrack(IAnimation animation, object target, int animatedProperty)
    {
        this.animation = animation;
        _target = target;
        _animatedProperty = animatedProperty;

        Keyframes = new List<Keyframe<T>>();
    }

    public T GetAnimatedValue(float time)
    {
        if (Keyframes.Count == 0)
            throw new Exception("KeyframesTrack.Keyframes is not set");

        time = InterpolateTime(time);

        int previousKeyIndex, nextKeyIndex;
        float interpolationAmount;

        if (time <= FirstFrameTime || Keyframes.Count == 1) // Before or on start
        {
            previousKeyIndex = 0;
            nextKeyIndex = 0;
            interpolationAmount = 0.0f;
        }
        else if (time >= LastFrameTime) // >= end
        {
            previousKeyIndex = Keyframes.Count - 1;
            nextKeyIndex = previousKeyIndex;
            interpolationAmount = 0.0f;
        }
        else // Determine which keyframes we are between
        {
            int i;
            // Linear scan for the first keyframe at or after time; the earlier branches ensure one
            // exists at index 1 or later, so i - 1 is valid.
            for (i = 1; i < Keyframes.Count; i++)
            {
                if (Keyframes[i].Time >= time)
                {
                    break;
                }
            }

            previousKeyIndex = i - 1;
            nextKeyIndex = i;

            float prevTime = Keyframes[previousKeyIndex].Time;
            float nextTime = Keyframes[nextKeyIndex].Time;

            // Keyframes at 100 and 300 with time 150 give (150 - 100) / (300 - 100) = 0.25. The
            // previous keyframe is strictly earlier than time and the next is not, so the divisor
            // is above zero.
            interpolationAmount = (time - prevTime) / (nextTime - prevTime);

            var easingFunction = Keyframes[nextKeyIndex].EasingFunction;
            if (easingFunction != null)
            {
                interpolationAmount = easingFunction(interpolationAmount);
            }
        }

        return GetInterpolatedValue(previousKeyIndex, nextKeyIndex, interpolationAmount);
    }

    protected virtual T GetInterpolatedValue(int firstKeyIndex, int secondKeyIndex, float interpolationAmount)
    {
        var firstKey = Keyframes[firstKeyIndex];
        var secondKey = Keyframes[secondKeyIndex];

        T previous = firstKey.Value;
        T next = secondKey.Value;

        return GetInterpolatedValue(previous, next, interpolationAmount);
    }

    protected abstract T GetInterpolatedValue(T firstValue, T secondValue, float interpolationAmount);

    protected float InterpolateTime(float time)
    {
        var easingFunction = _easingFunction;
        if (easingFunction == null)
            return time;

        // Time is normalized against the last keyframe's time, eased, then scaled back: with last
        // time 1000, time 250 and an easing of x squared, 0.25 becomes 0.0625, giving 62.5.
        var maxTime = (float)LastFrameTime;

        float normalizedTime = time / maxTime;

        normalizedTime = easingFunction(normalizedTime);
        time = normalizedTime * maxTime;

        return time;
    }

    /// <inheritdoc />
    public float Duration => Keyframes[^1].Time;

    public void UpdateAnimatedProperty(float time)
    {
        if (_setTargetPropertyAction is null)
            return;

        var animatedValue = GetAnimatedValue(time);
        _setTargetPropertyAction(animatedValue);
    }

    /// <summary>
    /// Each time is scaled first, then shifted: a keyframe at 200 with factor 2 and start delay 50
    /// ends at 450. A nonzero end delay appends a copy of the last value that much later, with no
    /// easing, so the final value is held.
    /// </summary>
    public void ApplyTemporalScalingAndDelays(float timeAdjustmentFactor, float animationStartDelay, float animationEndDelay)
    {
        foreach (var keyframe in Keyframes)
        {
            keyframe.Time *= timeAdjustmentFactor;
            keyframe.Time += animationStartDelay;
        }

        if (animationEndDelay != 0)
        {
            var lastFrame = Keyframes[^1];
            Keyframes.Add(new Keyframe<T>(lastFrame.Time + animationEndDelay, lastFrame.Value));
        }
    }

    public virtual void AddKeyframeInfoText(StringBuilder sb)
    {
        // Times are shown divided by 1000 with an s suffix; the widest label sets the padding so
        // values line up, and an empty list makes Max throw.
        int maxLength = Keyframes.Select(f => $"{f.Time / 1000f}s").Max(s => s.Length);
        for (int i = 0; i < Keyframes.Count; i++)
        {
            var keyframe = Keyframes[i];

            string c = $"{keyframe.Time / 1000f}s".PadRight(maxLength + 2);

            string valueString = GetDebugValueString(keyframe.Value);

            sb.AppendLine($"   Keyframe {i}: {c}  {valueString}");
        }

        sb.AppendLine();
    }

    protected virtual string GetDebugValueString(T value)
    {
        return $"{value}";
    }
}
