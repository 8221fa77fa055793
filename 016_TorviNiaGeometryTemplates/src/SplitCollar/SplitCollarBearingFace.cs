using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>The XZ bearing face of one split's wall (contract §G4): the flat (X0, Z0)–(X1, Z1) panel
/// plate/fastener material bears against; <paramref name="Name"/> is that panel part's own name, so a
/// result can say WHICH face it checked rather than promising the two are equal.</summary>
public sealed record SplitCollarBearingFace(double X0, double X1, double Z0, double Z1, string Name);
