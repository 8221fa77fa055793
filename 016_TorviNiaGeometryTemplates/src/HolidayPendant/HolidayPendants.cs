using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// A fit result gathers the placed items, the hole, the axis as an (X, Y) pair, and the slabs,
/// along with the target and state strings. Being a record, it compares by value across all eight
/// members.
/// </summary>
public sealed record HolidayPendantFit(IReadOnlyList<HolidayPendantFitItem> Items, bool Off, string Ref,
                                       HolidayPendantHole Hole, (double X, double Y) Axis,
                                       IReadOnlyList<HolidayPendantSlab> Slabs, string Target, string State);

/// One body: the section it was actually measured at, not a sketch of what it meant to be.
public sealed record HolidayPendantBody2(string Kind, string Name, IReadOnlyList<double> Gm,
                                         double U, double L, double EL);

/// One body at the state the ring tilts it to - where it is, and what would overlap.
public sealed record HolidayPendantBodyAt(string Name, string State, string Worst, string Why);

/// A state that matters: which one, the worst gap in it, and the gap of every single body in it.
public sealed record HolidayPendantRelation(string State, string Worst,
                                            IReadOnlyList<HolidayPendantBodyAt> Items, string Joint);
