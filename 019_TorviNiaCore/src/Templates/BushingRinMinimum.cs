namespace TorviNia.Core.Templates;

/// <summary>
/// The bore's minimum inside radius <see cref="R"/> and the Z
/// <see cref="At"/> where it was found.
/// </summary>
public readonly record struct BushingRinMinimum(double R, double At);
