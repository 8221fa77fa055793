namespace Brinelor.Desktop.App.Services;

/// <summary>One temperature displayed as a whole number with °C,
/// or an em dash when the reading is absent.</summary>
internal static class DeviceTemperatureText
{
    internal static string Format(double? value)
    {
        // Null, NaN and either infinity all show the dash, so a missing reading never prints a
        // number.
        if (value is not double celsius || !double.IsFinite(celsius))
        {
            return "—";
        }

        // At most one decimal is kept, rounded: 21.46 shows "21.5 °C" and 22.0 shows "22 °C".
        return $"{celsius:0.#} °C";
    }
}
