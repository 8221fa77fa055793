/*
 * Animates a Color3 property by blending neighbouring keyframe colors with Color3.Lerp, and shows
 * keyframe values in debug text through DescribeColor.
 */
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Animation;

public class ColorKeyframesTrack : KeyframesTrack<Color3>
{
    public ColorKeyframesTrack(IAnimation animation, object target, int animatedProperty) : base(animation, target, animatedProperty)
    {
    }

    protected override Color3 GetInterpolatedValue(Color3 firstValue, Color3 secondValue, float interpolationAmount)
    {
        return Color3.Lerp(in firstValue, in secondValue, interpolationAmount);
    }

    protected override string GetDebugValueString(Color3 value)
    {
        return DescribeColor(value);
    }

    internal static string DescribeColor(Color3 color)
    {
        var knownColor = color.ToKnownColorString();
        var hex = color.ToHexString();

        // A color with no known name yields the same string twice, so only the hex form is
        // printed.
        if (knownColor != hex)
            return $"{knownColor} ({hex})";

        return $"{hex}";
    }
}
