using System.Collections.Generic;


namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>Line or arc element together with the primitive it came from.</summary>
public sealed record HolidayPendantElement(
    bool Arc,
    (double X, double Y) A,
    (double X, double Y) B,
    (double X, double Y) C,
    double R,
    double T0,
    double T1,
    HolidayPendantPrim Src,
    bool Neg,
    char Part);

/// <summary>Positive and negative pendant domain primitives.</summary>
public sealed record HolidayPendantDomainSet(IReadOnlyList<HolidayPendantPrim> Pos, IReadOnlyList<HolidayPendantPrim> Neg);

/// <summary>Nearest hit: distance, point and the element it lies on.</summary>
public sealed record HolidayPendantNearest(double D, (double X, double Y) P, HolidayPendantElement E);
