/*
 * Projects model points to screen pixels with a heading rotation about z, an attitude tilt and a
 * perspective factor, and reuses that transform to test whether an axis-aligned block is hidden
 * behind a depth buffer. The constructor precomputes the sines and cosines, so the per-vertex path
 * only multiplies. Screen X follows the right vector built by SoftwareShadingRig.Create, depth its
 * towardCamera vector, and screen Y grows opposite its up vector.
 */
namespace Brinelor.Desktop.App.Controls;

/// <summary>Camera transform hoisted out of the triangle loop.</summary>
internal readonly record struct SoftwareRasterProjection
{
    private readonly double _scale, _offsetX, _offsetY, _headingCos, _headingSin,
        _attitudeCos, _attitudeSin, _centerX, _centerY, _centerDepth, _distance, _minimumDenominator;

    internal SoftwareRasterProjection(double scale, double offsetX, double offsetY,
        double heading, double attitude, double centerX, double centerY, double centerDepth,
        double distance)
    {
        _scale = scale; _offsetX = offsetX; _offsetY = offsetY;
        _headingCos = Math.Cos(heading); _headingSin = Math.Sin(heading);
        _attitudeCos = Math.Cos(attitude); _attitudeSin = Math.Sin(attitude);
        _centerX = centerX; _centerY = centerY; _centerDepth = centerDepth;
        // Distance is held at 1 or more, and the perspective denominator never drops below 15% of
        // it, which caps magnification at about 6.67.
        _distance = Math.Max(1, distance);
        _minimumDenominator = _distance * .15;
    }

    internal SoftwareRasterVertex Project(double x, double y, double z, double pixelScale = 1)
    {
        var headedX = x * _headingSin - y * _headingCos;
        var headedY = x * _headingCos + y * _headingSin;
        var viewY = headedX * _attitudeSin - z * _attitudeCos;
        var viewDepth = headedX * _attitudeCos + z * _attitudeSin;
        // Larger depth is nearer the camera. Example: distance 100 and centerDepth 0 give factor 1
        // at depth 0 and 2 at depth 50; at depth 90 the denominator 10 is raised to 15, giving
        // 6.67.
        var scaleFactor = _distance / Math.Max(_minimumDenominator, _distance - (viewDepth - _centerDepth));
        return new SoftwareRasterVertex(
            (_offsetX + (_centerX + (headedY - _centerX) * scaleFactor) * _scale) * pixelScale,
            (_offsetY + (_centerY + (viewY - _centerY) * scaleFactor) * _scale) * pixelScale,
            viewDepth);
    }

    /// <summary>Conservative conversion of an eight-corner screen projection.</summary>
    internal bool IsBlockOccluded(in SoftwareRasterBlockBounds bounds,
        SoftwareTriangleDepthBuffer target, double pixelScale = 1, int pixelMargin = 7)
    {
        var minimumX = double.PositiveInfinity; var minimumY = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity; var maximumY = double.NegativeInfinity;
        var minimumDepth = double.PositiveInfinity; var maximumDepth = double.NegativeInfinity;
        for (var corner = 0; corner < 8; corner++)
        {
            var vertex = Project(
                (corner & 1) == 0 ? bounds.MinimumX : bounds.MaximumX,
                (corner & 2) == 0 ? bounds.MinimumY : bounds.MaximumY,
                (corner & 4) == 0 ? bounds.MinimumZ : bounds.MaximumZ, pixelScale);
            // A non-finite corner makes the block count as not occluded, so it is still drawn.
            if (!double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y) || !double.IsFinite(vertex.Depth))
                return false;
            minimumX = Math.Min(minimumX, vertex.X); maximumX = Math.Max(maximumX, vertex.X);
            minimumY = Math.Min(minimumY, vertex.Y); maximumY = Math.Max(maximumY, vertex.Y);
            minimumDepth = Math.Min(minimumDepth, vertex.Depth);
            maximumDepth = Math.Max(maximumDepth, vertex.Depth);
        }

        // A block crossing the clamped near plane has no reliable screen bounds.
        var cameraPlane = _distance + _centerDepth - _minimumDenominator;
        if (minimumDepth < cameraPlane && maximumDepth > cameraPlane) return false;
        // A rectangle lying wholly beyond int range is reported visible instead of being cast with
        // overflow.
        if (minimumX - pixelMargin > int.MaxValue || minimumY - pixelMargin > int.MaxValue ||
            maximumX + pixelMargin < int.MinValue || maximumY + pixelMargin < int.MinValue) return false;
        var rectangleX = (int)Math.Max(0, Math.Floor(minimumX) - pixelMargin);
        var rectangleY = (int)Math.Max(0, Math.Floor(minimumY) - pixelMargin);
        var rectangleRight = (int)Math.Min(target.Width - 1, Math.Ceiling(maximumX) + pixelMargin);
        var rectangleBottom = (int)Math.Min(target.Height - 1, Math.Ceiling(maximumY) + pixelMargin);
        // The block's largest depth is its nearest point; narrowing to float and stepping up one
        // unit in the last place keeps the tested depth from rounding below it.
        var maximumPossiblyVisibleDepth = float.BitIncrement((float)maximumDepth);
        return target.IsRectangleOccluded(rectangleX, rectangleY, rectangleRight, rectangleBottom,
            maximumPossiblyVisibleDepth);
    }
}
