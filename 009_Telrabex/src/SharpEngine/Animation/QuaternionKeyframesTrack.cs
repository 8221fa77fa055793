/*
 * Keyframe track that animates a transformation property with Quaternion values.
 */
using System.Numerics;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.Animation;

public class QuaternionKeyframesTrack : KeyframesTrack<Quaternion>
{
    public QuaternionKeyframesTrack(IAnimation animation, object target, TransformationAnimatedProperties animatedProperty)
        : base(animation, target, (int)animatedProperty)
    {
    }

    protected override Quaternion GetInterpolatedValue(Quaternion firstValue, Quaternion secondValue, float interpolationAmount)
    {
        // Quaternion.Lerp blends the components linearly and normalizes the result, which costs
        // less than Slerp but does not keep a constant angular speed.
        return Quaternion.Lerp(firstValue, secondValue, interpolationAmount);
    }
}
