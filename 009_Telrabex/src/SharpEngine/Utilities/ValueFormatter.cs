using System.Globalization;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Formats numbers for reports (memory sizes as B, KB, MB, GB).
/// </summary>
internal static class ValueFormatter
{
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Formats the value; when isBytes is true the value is shown with the largest 1024-based unit that keeps it at or above 1.
    /// </summary>
    public static string FormatValue(double value, bool isBytes, int decimalsCount)
    {
        if (!isBytes)
            return value.ToString("F" + decimalsCount, CultureInfo.InvariantCulture);

        int unitIndex = 0;
        while (System.Math.Abs(value) >= 1024 && unitIndex < ByteUnits.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return value.ToString("F" + decimalsCount, CultureInfo.InvariantCulture) + " " + ByteUnits[unitIndex];
    }
}
