/*
 * Keeps desktop panel widths between 320 and 440, with 352 as the fallback.
 */
namespace Brinelor.Desktop.Content;

/// <summary>Immutable UI width limits for the desktop panel.</summary>
public static class DesktopLayoutPreferences
{
    public const double MinimumPanelWidth = 320;
    public const double DefaultPanelWidth = 352;
    public const double MaximumPanelWidth = 440;

    public static double NormalizePanelWidth(double value)
    {
        // NaN would pass through Math.Clamp unchanged, so non-finite input falls back to 352. For
        // example, 500 becomes 440 and 100 becomes 320.
        if (!double.IsFinite(value)) return DefaultPanelWidth;
        return Math.Clamp(value, MinimumPanelWidth, MaximumPanelWidth);
    }
}
