/*
 * Holds one keyframe's time and value, plus an optional easing function that reshapes the blend
 * amount on the segment ending at this keyframe.
 */
using System;
using System.Diagnostics;

namespace Telrabex.SharpEngine.Animation;

[DebuggerDisplay("Keyframe({Time}: {Value})")]
public class Keyframe<T> where T : struct
{
    public float Time;
    public T Value;
    public Func<float, float> EasingFunction;

    public Keyframe(float time, T value, Func<float, float> easingFunction = null)
    {
        Time = time;
        Value = value;
        EasingFunction = easingFunction;
    }
}
