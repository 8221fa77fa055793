/*
 * Defines the standard cube sizes in millimetres and derives from them a stable key, a Custom
 * workspace option and the centimetre text.
 */
using Brinelor.Desktop.App.ViewModels;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Services;

public static class CadReferenceStandardSizes
{
    public static readonly double[] Sizes = [100, 200, 300];

    public static string StableKey(double size)
        => FormattableString.Invariant($"standard-{size:0.#}");

    /// <summary>
    /// Matches only when all three dimensions are set, equal and in Sizes. 200×200×200 gives 200,
    /// while 200×200×150 or a null width gives null.
    /// </summary>
    public static double? Match(double? width, double? depth, double? height)
        => width is { } size
            && depth == size
            && height == size
            && Sizes.Contains(size)
                ? size
                : null;

    public static CadReferenceWorkspaceOption CreateOption(double size)
        => new(
            StableKey(size),
            CadReferenceWorkspaceMode.Custom,
            FormattableString.Invariant($"Standard {size:0.#} mm cube"),
            size,
            size,
            size,
            null,
            null,
            true);

    /// <summary>
    /// Converts millimetres to centimetres with at most one decimal in invariant culture, so 300
    /// becomes "30".
    /// </summary>
    public static string Centimetres(double size)
        => (size / 10).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
