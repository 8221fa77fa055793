using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Computes responsive maximum widths for the docked workbench panels.
/// </summary>
public static class DesktopWorkbenchLayoutPolicy
{
    /// <summary>
    /// Returns the largest usable panel width after reserving space for the
    /// model viewport. Non-finite or non-positive widths fall back to the
    /// configured maximum.
    /// </summary>
    public static double MaximumWidth(double availableWidth,
                                      double viewportMinimum,
                                      double minimum,
                                      double maximum)
    {
        // An invalid range is replaced with 320 to 440 before use, so Math.Clamp never receives
        // minimum greater than maximum.
        NormalizeRange(ref minimum, ref maximum);

        if (!double.IsFinite(viewportMinimum))
        {
            // An infinite or NaN viewport reservation falls back to 560; a negative one is treated
            // as zero below.
            viewportMinimum = 560d;
        }

        // Zero, negative or non-finite available width yields the full maximum instead of clamping
        // to the minimum.
        if (!double.IsFinite(availableWidth) || availableWidth <= 0)
        {
            return maximum;
        }

        var reservedViewport = Math.Max(0, viewportMinimum);
        // For example 1000 available minus 560 reserved gives 440, within 320 to 440; 700
        // available gives 140, raised to 320.
        return Math.Clamp(availableWidth - reservedViewport, minimum, maximum);
    }

    /// <summary>
    /// Clamps a stored width preference to the range currently permitted by the
    /// available window width.
    /// </summary>
    public static double EffectiveWidth(double preferredWidth,
                                        double availableWidth,
                                        double viewportMinimum,
                                        double minimum = 320d,
                                        double maximum = 440d)
    {
        // The range is normalised here as well so the clamp below uses the same bounds
        // MaximumWidth used.
        NormalizeRange(ref minimum, ref maximum);
        var maximumWidth = MaximumWidth(availableWidth, viewportMinimum, minimum, maximum);
        // The upper bound is at least minimum, since MaximumWidth clamps into the normalised
        // range.
        return Math.Clamp(DesktopLayoutPreferences.NormalizePanelWidth(preferredWidth), minimum, maximumWidth);
    }

    /// <summary>
    /// Normalises an invalid panel width range supplied by callers.
    /// The caller's valid range is otherwise preserved exactly.
    /// </summary>
    private static void NormalizeRange(ref double minimum, ref double maximum)
    {
        // A range is kept only when both ends are finite, minimum is positive and minimum does not
        // exceed maximum.
        if (double.IsFinite(minimum) && double.IsFinite(maximum) && minimum > 0 && minimum <= maximum)
        {
            return;
        }

        minimum = 320d;
        maximum = 440d;
    }
}
