namespace TorviNia.Core.Templates;

/// <summary>
/// Dimensions of the plant-label insert socket chain: guide, window, insert,
/// cover, exposed tab and stop positions.
/// </summary>
public sealed record PlantLabelSocketChain(
    double GuideWidth,
    double OuterWidth,
    double GuideDepth,
    double Thickness,
    double HeadHeight,
    double WindowWidth,
    double WindowBottom,
    double GuideZ0,
    double GuideZ1,
    double InsertZ0,
    double Cover,
    double TabExposed,
    double InsertTop,
    double Stop);
