using System.Collections.Generic;
using TorviNia.Core.Domain;


namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>Line or arc element together with the primitive it came from.</summary>
public sealed record HolidayPendantElement(
    bool Arc,
    (double x, double y) A,
    (double x, double y) B,
    (double x, double y) C,
    double R,
    double T0,
    double T1,
    HolidayPendantPrim Src,
    bool Neg,
    char Part);

/// <summary>Positive and negative pendant domain primitives.</summary>
public sealed record HolidayPendantDomainSet(IReadOnlyList<HolidayPendantPrim> Pos, IReadOnlyList<HolidayPendantPrim> Neg);

/// <summary>Nearest hit: distance, point and the element it lies on.</summary>
public sealed record HolidayPendantNearest(double D, (double x, double y) P, HolidayPendantElement E);
