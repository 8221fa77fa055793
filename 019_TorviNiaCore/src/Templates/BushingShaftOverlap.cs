namespace TorviNia.Core.Templates;

/// <summary>
/// The overlap between the sleeve and the carrier shaft along Z: its
/// <see cref="Length"/>, its <see cref="Kind"/>, and the interval
/// [<see cref="Z0"/>, <see cref="Z1"/>].
/// </summary>
public readonly record struct BushingShaftOverlap(double Length, BushingOverlapKind Kind, double Z0, double Z1);
