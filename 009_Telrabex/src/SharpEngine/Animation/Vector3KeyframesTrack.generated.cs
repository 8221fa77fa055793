/*
 * Animates Vector3 properties by supplying the KeyframesTrack base's interpolation as a
 * component-wise linear blend. For example, amount 0.5 between (0,0,0) and (2,4,6) gives (1,2,3).
 */
namespace Telrabex.SharpEngine.Animation
{
    using System.Numerics;

    public class Vector3KeyframesTrack : KeyframesTrack<Vector3>
    {
        public Vector3KeyframesTrack(IAnimation animation, object target, int animatedProperty) : base(animation, target, animatedProperty)
        {
        }

        protected override Vector3 GetInterpolatedValue(Vector3 firstValue, Vector3 secondValue, float interpolationAmount)
        {
            return Vector3.Lerp(firstValue, secondValue, interpolationAmount);
        }
    }
}
