using TorviNia.Geometry.Templates.PatternCoaster;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Reference objects around the plaque (space, obstacle, light, desk). The certified range and its
/// class are the same algorithm as the pattern coaster's, so they delegate to
/// <see cref="PatternCoasterRegion"/>.
/// </summary>
public static partial class PhotoPlaqueReferences
{
    /// <summary>Two-sided bounds of the minimum and maximum of f over the box dims
    /// (<see cref="PatternCoasterRegion.CertRange"/>).</summary>
    public static PhotoPlaqueRange CertRange(Func<double[], double> f, IReadOnlyList<PhotoPlaqueRangeDim> dims,
        int budget = 3000, double tol = 1e-9, bool sign = false, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(dims);
        var r = PatternCoasterRegion.CertRange(f, dims.Select((d, i) => new PcDim("e" + i, d.Lo, d.Hi, d.L)).ToList(),
            budget, tol, sign, token);
        return new PhotoPlaqueRange(r.MinLB, r.MinUB, r.MaxLB, r.MaxUB, r.WMin, r.WMax, r.N, r.Exact, r.Conv);
    }

    /// <summary>hit, clear, touch, contact, mixed or undecided (<see cref="PatternCoasterRegion.RangeClass(double, double, double, double)"/>).</summary>
    public static string RangeClass(PhotoPlaqueRange r)
    {
        ArgumentNullException.ThrowIfNull(r);
        return PatternCoasterRegion.RangeClass(r.MinLB, r.MinUB, r.MaxLB, r.MaxUB);
    }

    /// <summary>The box grown by the placement errors on every side: every place it may occupy.</summary>
    public static PhotoPlaqueBox Grow(PhotoPlaqueBox b, double ex, double ey, double ez)
    {
        ArgumentNullException.ThrowIfNull(b);
        return new(b.X0 - ex, b.X1 + ex, b.Y0 - ey, b.Y1 + ey, b.Z0 - ez, b.Z1 + ez);
    }

    /// <summary>The box shrunk by the placement errors: the part it occupies wherever it is; null
    /// when an error exceeds half the box on some axis.</summary>
    public static PhotoPlaqueBox? Shrink(PhotoPlaqueBox b, double ex, double ey, double ez)
    {
        ArgumentNullException.ThrowIfNull(b);
        var s = new PhotoPlaqueBox(b.X0 + ex, b.X1 - ex, b.Y0 + ey, b.Y1 - ey, b.Z0 + ez, b.Z1 - ez);
        return s.X1 < s.X0 - 1e-12 || s.Y1 < s.Y0 - 1e-12 || s.Z1 < s.Z0 - 1e-12 ? null : s;
    }
}
