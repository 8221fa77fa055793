/*
 * Describes one gradient color stop as a Color4 at a float offset, builds evenly spaced stop
 * arrays from colors, and compares stops by offset.
 */
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

public struct GradientStop
{
    public Color4 Color;
    public float Offset;

    public GradientStop(Color3 color, float offset)
    {
        Color = color.ToColor4();
        Offset = offset;
    }

    public GradientStop(Color4 color, float offset)
    {
        Color = color;
        Offset = offset;
    }

    public static GradientStop[] CreateArray(Color4[] colors)
    {
        var gradientStops = new GradientStop[colors.Length];

        // A single color gets offset 0. This branch avoids a step of 1f / 0, which would make the
        // offset 0 * infinity, a NaN.
        if (colors.Length == 1)
        {
            gradientStops[0] = new GradientStop(colors[0], 0);
            return gradientStops;
        }

        var colorsLength = colors.Length;
        // With 4 colors the step is 1/3, giving offsets 0, 0.333, 0.667 and exactly 1; the last
        // one is set directly so float rounding cannot move it off 1.
        var lengthStep = 1f / (colorsLength - 1);

        for (var i = 0; i < colorsLength; i++)
        {
            float offset;

            if (i == colorsLength - 1) // Last GradientStop
                offset = 1;
            else
                offset = i * lengthStep;

            gradientStops[i] = new GradientStop(colors[i], offset);
        }

        return gradientStops;
    }

    /// <summary>
    /// Compares only Offset, so sorting with it orders stops from lowest to highest offset.
    /// </summary>
    public static int GradientStopComparison(GradientStop x, GradientStop y)
    {
        return x.Offset.CompareTo(y.Offset);
    }

    public override string ToString()
    {
        return $"Offset: {Offset}; Color: {Color}";
    }
}
