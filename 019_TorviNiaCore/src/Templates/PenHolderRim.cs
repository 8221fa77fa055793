namespace TorviNia.Core.Templates;

/// <summary>The rounded rim: its outward size K and its bead radius Rb.</summary>
public sealed record PenHolderRim(double K, double Rb);
