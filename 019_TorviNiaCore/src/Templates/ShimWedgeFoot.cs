namespace TorviNia.Core.Templates;

/// <summary>Résultat de l'anneau extérieur du dégain côté diagnostic : usage, source, forme, dimensions, centre, hauteur, angle et aire.</summary>
public sealed partial record ShimWedgeFoot(bool Use, string Source, string Shape, double? A, double? B, double? D, double? X, double? Y, double? H, double? Beta, double? Area);
