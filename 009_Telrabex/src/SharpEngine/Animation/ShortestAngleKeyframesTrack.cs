/*
 * Blends a float value as an angle: the start value is first replaced by
 * CameraUtils.GetClosestPathStartAngle of both values, then interpolated linearly.
 */
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation;

public class ShortestAngleKeyframesTrack : FloatKeyframesTrack
{
    public ShortestAngleKeyframesTrack(IAnimation animation, object target, int animatedProperty)
        : base(animation, target, animatedProperty)
    {
    }

    protected override float GetInterpolatedValue(float firstValue, float secondValue, float interpolationAmount)
    {
        firstValue = CameraUtils.GetClosestPathStartAngle(firstValue, secondValue);
            
        // Amount 0 gives the adjusted start, 1 gives secondValue.
        return firstValue + ((secondValue - firstValue) * interpolationAmount);
    }
}
