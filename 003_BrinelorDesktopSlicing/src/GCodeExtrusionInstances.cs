using System.Numerics;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Resolved bead size of one extrusion segment in millimetres; HasExplicitWidth is false when the
/// width was derived from the extruded filament volume.
/// </summary>
public sealed record GCodeExtrusionDimensions(double WidthMillimeters, double HeightMillimeters, bool HasExplicitWidth);

/// <summary>One toolpath segment with its layer Z and resolved bead size, ready to become a tube.</summary>
public sealed record GCodeExtrusionPrism(GCodePreviewSegment Segment, double LayerZ, GCodeExtrusionDimensions Dimensions);

/// <summary>
/// A shared cross-section: segments whose width and height agree to the micrometre can draw the
/// same unit tube through per-instance transforms.
/// </summary>
public readonly record struct GCodeExtrusionSection(int WidthMicrometers, int HeightMicrometers);

/// <summary>
/// Decides whether a prism can be drawn as an instance of a shared unit tube (length 1 along +X,
/// centred on the axis) and gives the section and the transform that places it.
/// </summary>
public static class GCodeExtrusionInstances
{
    private const double MinimumDimension = 0.01;
    private const double MaximumDimension = 20;
    private const double MaximumCoordinate = 1_000_000;
    private const double MinimumPathLength = 0.000_001;

    /// <summary>
    /// Only level segments whose tube clears the bed qualify: a sloped segment or one whose bottom
    /// would be clamped at zero changes shape along its length and is built as expanded geometry.
    /// </summary>
    public static bool TryCreate(GCodeExtrusionPrism? prism, out GCodeExtrusionSection section, out Matrix4x4 transform)
    {
        section = default;
        transform = Matrix4x4.Identity;
        if (prism?.Dimensions is not { } dimensions)
        {
            return false;
        }

        var segment = prism.Segment;
        var width = dimensions.WidthMillimeters;
        var height = dimensions.HeightMillimeters;
        if (!IsSupportedDimension(width) || !IsSupportedDimension(height)
            || !IsRenderable(segment.X1) || !IsRenderable(segment.Y1)
            || !IsRenderable(segment.X2) || !IsRenderable(segment.Y2)
            || !double.IsFinite(prism.LayerZ) || prism.LayerZ is < 0 or > MaximumCoordinate)
        {
            return false;
        }

        if (double.IsFinite(segment.Z1) != double.IsFinite(segment.Z2)
            || (double.IsFinite(segment.Z1) && segment.Z1 != segment.Z2))
        {
            return false;
        }

        // The same top Z rule as the expanded mesh: missing Z uses the layer Z, or the height on
        // layer zero, and a top at zero is raised to the height.
        var top = double.IsFinite(segment.Z1) ? segment.Z1 : prism.LayerZ > 0 ? prism.LayerZ : height;
        if (top == 0)
        {
            top = height;
        }

        var length = Math.Sqrt(Math.Pow(segment.X2 - segment.X1, 2) + Math.Pow(segment.Y2 - segment.Y1, 2));
        if (!IsRenderable(top) || top < height || !double.IsFinite(length) || length <= MinimumPathLength)
        {
            return false;
        }

        section = new GCodeExtrusionSection(
            (int)Math.Round(width * 1000, MidpointRounding.AwayFromZero),
            (int)Math.Round(height * 1000, MidpointRounding.AwayFromZero));
        var angle = Math.Atan2(segment.Y2 - segment.Y1, segment.X2 - segment.X1);
        transform = Matrix4x4.CreateScale((float)length, 1, 1)
                    * Matrix4x4.CreateRotationZ((float)angle)
                    * Matrix4x4.CreateTranslation((float)segment.X1, (float)segment.Y1, (float)(top - height / 2));
        return true;
    }

    private static bool IsSupportedDimension(double value) =>
        double.IsFinite(value) && value is >= MinimumDimension and <= MaximumDimension;

    private static bool IsRenderable(double value) => double.IsFinite(value) && Math.Abs(value) <= MaximumCoordinate;
}
