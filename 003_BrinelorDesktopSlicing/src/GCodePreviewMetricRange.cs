/*
 * Lowest and highest finite value of one color metric on a layer.
 */
namespace Brinelor.Desktop.Slicing;

public readonly record struct GCodePreviewMetricRange(double Minimum, double Maximum);
