namespace TorviNia.Core.Templates;

/// <summary>Where a bridge line sits: centre, angle in degrees, length and width.</summary>
public readonly record struct StencilBridgePlacement(double Cx, double Cy, double Angle, double Length, double Width);
