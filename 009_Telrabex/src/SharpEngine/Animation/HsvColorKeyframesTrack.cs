/*
 * Animates a color held as a Vector3 of hue, saturation and value, leaving the blend to
 * Color3.InterpolateHsvColor; debug text reuses ColorKeyframesTrack.DescribeColor on the converted
 * color, then lists the three raw components.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Animation;

public class HsvColorKeyframesTrack : KeyframesTrack<Vector3>
{
    public HsvColorKeyframesTrack(IAnimation animation, object target, int animatedProperty) : base(animation, target, animatedProperty)
    {
    }

    protected override Vector3 GetInterpolatedValue(Vector3 firstValue, Vector3 secondValue, float interpolationAmount)
    {
        return Color3.InterpolateHsvColor(firstValue, secondValue, interpolationAmount);
    }

    protected override string GetDebugValueString(Vector3 value)
    {
        string color = ColorKeyframesTrack.DescribeColor(Color3.FromHsv(value.X, value.Y, value.Z)); // Use fromHsv so we get back RGB
        return $"{color} -> {value.X}, {value.Y}, {value.Z}";
    }
}
