using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>One vertical rib: its centre along the outline, its bottom and top heights, and its inner (on the wall) and outer section points.</summary>
public sealed record PenHolderRib(double Center, double Z0, double Z1, CadVector2[] Inner, CadVector2[] Outer);
