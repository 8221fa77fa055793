/*
 * An immutable record holding a position and five further CadVector3 values, compared by value.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry;

public sealed record CadSurfaceJet(
    CadVector3 Position,
    CadVector3 Du,
    CadVector3 Dv,
    CadVector3 Duu,
    CadVector3 Duv,
    CadVector3 Dvv);
