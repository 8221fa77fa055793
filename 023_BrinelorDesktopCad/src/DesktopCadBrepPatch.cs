/*
 * Records for B-rep patch control points, each with grid indices and a position, and for position
 * edits to them.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepPatchPoint(
    string Node,
    string Side,
    string Jet,
    int Index,
    int U,
    int V,
    CadVector3 Position);

public sealed record DesktopCadBrepPatchEdit(
    string Side,
    string Jet,
    int Index,
    IReadOnlyList<double> Position);
