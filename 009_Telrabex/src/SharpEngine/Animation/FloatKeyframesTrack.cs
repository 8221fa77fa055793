/*
 * Animates a float property by linear blending of neighbouring keyframe values.
 */
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Animation;

public class FloatKeyframesTrack : KeyframesTrack<float>
{
    public FloatKeyframesTrack(IAnimation animation, object target, int animatedProperty) : base(animation, target, animatedProperty)
    {
    }

    protected override float GetInterpolatedValue(float firstValue, float secondValue, float interpolationAmount)
    {
        // Amount 0.25 between 10 and 20 gives 10 + 10 * 0.25 = 12.5.
        return firstValue + (secondValue - firstValue) * interpolationAmount;
    }
}
