using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Outline loops of an axis-aligned box (the wall crop in HeadphoneStandPose, 514).
    private static IEnumerable<(CadVector3[] Loop, bool Closed)> HphBoxEdges(double x0, double x1, double y0, double y1, double z0, double z1)
        => HphSolidEdges(HeadphoneStandSolid.AxisBox(x0, x1, y0, y1, z0, z1));
}
