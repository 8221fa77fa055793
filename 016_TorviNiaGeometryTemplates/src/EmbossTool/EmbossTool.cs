using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Ikeen mitat: etureuna, palkin etu- ja takapinta, kahvan päät, puolikorkeus,
/// ulkoleveys, sisäväli, kahvan puolileveys ja reiän halkaisija.
/// </summary>
public sealed record EmbossToolYokeInput(
    double Front, double BeamFront, double BeamBack,
    double HandleStart, double HandleEnd,
    double HalfHeight,
    double OuterWidth, double InnerGap, double HandleHalfWidth,
    double HoleDiameter);

/// <summary>Ikeen nimetty laatikko x-, y- ja z-rajoineen; <c>Hole</c> merkitsee reikää.</summary>
public sealed record EmbossToolYokeBox(string Name, double X0, double X1, double Y0, double Y1, double Z0, double Z1, bool Hole);
