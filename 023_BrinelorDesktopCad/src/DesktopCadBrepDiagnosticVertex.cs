/*
 * Holds one diagnostic surface sample: position, U/V parameters, jet, optional normal and
 * curvatures, and a reason.
 */
using TorviNia.Core.Models;using TorviNia.Geometry;
namespace Brinelor.Desktop.Cad;
public sealed record DesktopCadBrepDiagnosticVertex(
    CadVector3 Position,double U,double V,CadSurfaceJet Jet,CadVector3? Normal,
    double? MinimumCurvature,double? MaximumCurvature,string Reason);
