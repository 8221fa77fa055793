/*
 * Bit flags that combine with |; for example, Ring | Cavity equals 5.
 */
namespace TorviNia.Geometry.Templates.NapkinRing;

[Flags]
public enum NapkinRingLayerParts { None = 0, Ring = 1, Plaque = 2, Cavity = 4, Relief = 8 }
