namespace TorviNia.Core.Templates;

// A keep-out zone for an opening: either a rectangle (X0, Y0)–(X1, Y1) or, when Circle is set, a circle of radius R centred at (X0, Y0); Why is the reason reported when it is violated.
public sealed record LiddedBoxKeep(bool Circle, double X0, double Y0, double X1, double Y1, double R, string Why);
