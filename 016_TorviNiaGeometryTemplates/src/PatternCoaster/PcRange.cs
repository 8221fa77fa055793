/*
 * Carries lower and upper bounds for a minimum and a maximum, with two arrays and flags.
 */
using System.Runtime;
using System.Runtime.InteropServices.Marshalling;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>
/// Record equality compares WMin and WMax by array reference, not element contents.
/// </summary>
public sealed record PcRange(double MinLB, double MinUB, double MaxLB, double MaxUB, double[] WMin, double[] WMax, int N, bool Exact, bool Conv);
