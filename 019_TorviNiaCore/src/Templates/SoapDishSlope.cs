namespace TorviNia.Core.Templates;

/// <summary>The drain slope of the soap dish plate: run length, angle, rise and tangent.</summary>
public sealed record SoapDishSlope(double Length, double Angle, double Rise, double Tan);
