using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>One vertical rib: its centre along the outline, its bottom and top heights, and its outer and inner section points.</summary>
public sealed record PenHolderRib(double Center, double Z0, double Z1, CadVector2[] Outer, CadVector2[] Inner);
