/*
 * Traces the closed 2D outline of an involute gear tooth by tooth in increasing angle, plus an
 * optional reversed bore circle, for the mesh builder to extrude. Each tooth is made of a root
 * point, a left involute flank up to the tip circle, a tip arc, the mirrored right flank back down
 * and a root-circle arc to the next tooth. Flank angles come from inv(α) = tanα − α, subtracted
 * from the half tooth angle at the pitch circle.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.Gears;

public static class InvoluteGearProfileBuilder
{
    public static IReadOnlyList<Vector2[]> Build(InvoluteGearParameters parameters,
        CancellationToken cancellationToken = default)
    {
        InvoluteGearDimensions dimensions = GearParameterValidator.Validate(parameters);
        double pitch = dimensions.PitchDiameter / 2, baseRadius = dimensions.BaseDiameter / 2;
        double outside = dimensions.OutsideDiameter / 2, root = dimensions.RootDiameter / 2;
        double pressureInvolute = InvoluteFunction(GearParameterValidator.DegreesToRadians(parameters.PressureAngleDegrees));
        // This is half the tooth's angular width on the pitch circle: a thickness of 3.1416 at
        // pitch radius 20 gives 0.0785 rad.
        double pitchHalf = dimensions.ToothThicknessAtPitch / (2 * pitch);
        // The involute exists only outside the base circle, so the flanks start at the larger of
        // the base and root radii. With root 17.5 and base 18.79, they start at 18.79, and the
        // root point added first joins them by a radial line.
        double activeRoot = Math.Max(baseRadius, root);
        // Every radius used here is at least the base radius, so the clamp only guards Acos
        // against rounding.
        double rootAngle = Math.Acos(Math.Clamp(baseRadius / activeRoot, -1, 1));
        // The half-angle at radius r shrinks from the pitch value by inv(α_r) − inv(α), where cos
        // α_r = r_b/r; at the pitch radius this difference is zero.
        double rootOffset = pitchHalf - (InvoluteFunction(rootAngle) - pressureInvolute);
        double outsideAngle = Math.Acos(Math.Clamp(baseRadius / outside, -1, 1));
        double outsideOffset = pitchHalf - (InvoluteFunction(outsideAngle) - pressureInvolute);
        // The tip's half width, as arc length, must exceed 0.03 modules, so the whole tip land is
        // at least 0.06·m instead of the tooth ending in a point.
        if (outsideOffset <= parameters.Module * 0.03 / outside)
        {
            throw new ArgumentException("齿顶厚度低于安全下限。", nameof(parameters));
        }

        var points = new List<Vector2>(parameters.ToothCount * (parameters.FlankSegments * 2 + 8));
        double step = Math.PI * 2 / parameters.ToothCount;
        for (int tooth = 0; tooth < parameters.ToothCount; tooth++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double center = tooth * step;
            double leftStart = center - rootOffset;
            points.Add(Polar(root, leftStart));
            for (int i = 0; i <= parameters.FlankSegments; i++)
            {
                double radius = activeRoot + (outside - activeRoot) * i / parameters.FlankSegments;
                double angle = Math.Acos(Math.Clamp(baseRadius / radius, -1, 1));
                double offset = pitchHalf - (InvoluteFunction(angle) - pressureInvolute);
                points.Add(Polar(radius, center - offset));
            }
            // The tip arc starts one step past the left flank's top point and ends exactly on the
            // right flank's top point, which is why the right flank below starts at FlankSegments
            // − 1.
            int outsideCount = Math.Max(2, parameters.FlankSegments / 2);
            for (int i = 1; i <= outsideCount; i++)
            {
                double angle = center - outsideOffset + 2 * outsideOffset * i / outsideCount;
                points.Add(Polar(outside, angle));
            }
            for (int i = parameters.FlankSegments - 1; i >= 0; i--)
            {
                double radius = activeRoot + (outside - activeRoot) * i / parameters.FlankSegments;
                double angle = Math.Acos(Math.Clamp(baseRadius / radius, -1, 1));
                double offset = pitchHalf - (InvoluteFunction(angle) - pressureInvolute);
                points.Add(Polar(radius, center + offset));
            }
            points.Add(Polar(root, center + rootOffset));
            // The root arc ends at the next tooth's left root angle. For the last tooth that angle
            // is 2π minus the root offset, which brings the outline back to tooth zero.
            double rootEnd = center + step - rootOffset;
            int end = Math.Max(2, parameters.FlankSegments / 2);
            for (int i = 1; i <= end; i++)
            {
                points.Add(Polar(root, center + rootOffset + (rootEnd - center - rootOffset) * i / end));
            }
        }
        var profiles = new List<Vector2[]> { points.ToArray() };
        if (parameters.BoreDiameter > 0)
        {
            // The bore's segment count is twice the tooth count, limited to 48–256, and its points
            // are reversed so they wind opposite to the outer outline.
            profiles.Add(Circle(parameters.BoreDiameter / 2, Math.Clamp(parameters.ToothCount * 2, 48, 256)).Reverse().ToArray());
        }
        return profiles;
    }

    private static double InvoluteFunction(double alpha) => Math.Tan(alpha) - alpha;
    private static Vector2 Polar(double radius, double angle) =>
        new((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
    private static Vector2[] Circle(double radius, int segments) => Enumerable.Range(0, segments)
        .Select(index => Polar(radius, Math.PI * 2 * index / segments)).ToArray();
}
