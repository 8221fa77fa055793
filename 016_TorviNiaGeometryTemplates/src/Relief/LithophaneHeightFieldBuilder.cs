/*
 * Raises each luminance sample to a gamma, then builds a slab through the shared builder, with
 * darker pixels thicker.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Relief;

/// <summary>Builds lithophane slabs from gamma-adjusted luminance height fields.</summary>
public static class LithophaneHeightFieldBuilder
{
    public static CadMeshData Build(HeightField luminance, double width, double height, double minimumThickness, double maximumThickness, double gamma, int borderPixels, double cornerRadius = 0, CancellationToken cancellationToken = default)
    {
        if (!double.IsFinite(gamma) || gamma is < 0.2 or > 5) throw new ArgumentOutOfRangeException(nameof(gamma));
        // Apply gamma without mutating the caller's validated image.
        var heights = luminance.Samples.Select(value => (float)Math.Pow(value, gamma)).ToArray();
        var field = new HeightField(luminance.Width, luminance.Height, heights);
        // DarkerIsThicker is on. E.g. 0.5 with gamma 2.2 becomes about 0.218, so the thickness
        // fraction is about 0.782; powers of [0, 1] stay in range, so the new field validates.
        return HeightFieldMeshBuilder.Build(field, new HeightFieldMeshParameters(width, height, minimumThickness, maximumThickness, false, borderPixels, true, cornerRadius), cancellationToken);
    }
}
