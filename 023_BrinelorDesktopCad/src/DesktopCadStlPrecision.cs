/*
 * Holds STL tessellation tolerances as presets or validated custom values, with a test for being
 * coarser than the standard preset and a culture-invariant tag for file names.
 */
using System.Globalization;

namespace Brinelor.Desktop.Cad;

/// <summary>STL mesh tolerances: chord deviation in millimetres, angular deviation stored in radians.</summary>
public sealed record DesktopCadStlPrecision(double Chord, double Angle)
{
    public static DesktopCadStlPrecision Standard { get; } = new(0.02, 0.15);
    public static DesktopCadStlPrecision Fine { get; } = new(0.01, 0.1);

    public static DesktopCadStlPrecision Custom(double chordMm, double angleDegrees)
    {
        if (!double.IsFinite(chordMm) || chordMm < 0.001 || chordMm > 2) throw new ArgumentOutOfRangeException(nameof(chordMm), "chord must be 0.001–2 mm");
        if (!double.IsFinite(angleDegrees) || angleDegrees < 0.5 || angleDegrees > 28) throw new ArgumentOutOfRangeException(nameof(angleDegrees), "angle must be 0.5–28 degrees");
        // Degrees are converted to radians when stored, so 10 degrees becomes about 0.1745.
        return new DesktopCadStlPrecision(chordMm, angleDegrees * Math.PI / 180);
    }

    public double AngleDegrees => Angle * 180.0 / Math.PI;
    /// <summary>
    /// The 1e-9 relative margin stops values equal to the standard, up to floating-point rounding,
    /// from counting as coarser.
    /// </summary>
    public bool IsCoarserThanStandard =>
        Chord > Standard.Chord * (1 + 1e-9) ||
        Angle > Standard.Angle * (1 + 1e-9);
    public string FileTag => string.Create(CultureInfo.InvariantCulture, $"chord{Chord:0.###}mm-angle{AngleDegrees:0.#}deg");
}
