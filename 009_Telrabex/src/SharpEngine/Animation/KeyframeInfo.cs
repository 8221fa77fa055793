/*
 * Describes a requested keyframe: target property, time, delay and duration, which start as NaN
 * rather than zero, plus a fixed value, a value callback and an easing function.
 */
using System;
using System.Diagnostics;

namespace Telrabex.SharpEngine.Animation;

[DebuggerDisplay("KeyframesTrack(AnimatedProperty: {AnimatedProperty}; Time: {Time}; Delay: {Delay}; Duration: {Duration}; Value: {Value})")]
public class KeyframeInfo<T> where T : struct
{
    public int AnimatedProperty;
    public float Time = float.NaN;
    public float Delay = float.NaN;
    public float Duration = float.NaN;
    public T Value;

    public Func<object, int, int, T> ValueFunc;

    public Func<float, float> EasingFunction;
}
