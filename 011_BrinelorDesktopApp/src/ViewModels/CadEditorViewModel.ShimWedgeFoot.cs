using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Helpers of ShimWedgeContactLines / ShimWedgeReferenceLines (558).

    // Height of the (lifted) foot bottom at x.
    private static double ShimWedgeFootZ(ShimWedgeFoot foot, double lift, double x) => ShimWedgeContacts.FootZ(foot, x) + lift;

    // A plan point placed on the foot bottom.
    private static CadVector3 ShimWedgeFootPoint(ShimWedgeFoot foot, double lift, CadVector2 point)
        => new(point.X, point.Y, ShimWedgeFootZ(foot, lift, point.X));

    // Vertex i of the 12-vertex ring of radius r marking a contact point on the foot bottom.
    private static CadVector3 ShimWedgeContactMarker(ShimWedgeFoot foot, double lift, ShimWedgeContactPoint point, double r, int i)
    {
        var angle = 2 * Math.PI * i / 12;
        return new(point.Q.X + r * Math.Cos(angle), point.Q.Y + r * Math.Sin(angle), ShimWedgeFootZ(foot, lift, point.Q.X));
    }

    // The foot outline (rectangle a×b or disc d) tilted by β (cos cb, sin sb) about its reference
    // point (x0, y0) at bottom height h, raised by depth along the foot's own normal.
    private static CadVector3[] ShimWedgeFootOutline(ShimWedgeFoot foot, double cb, double sb, double x0, double y0, double h, double depth)
    {
        IEnumerable<(double U, double V)> local;
        if (foot.Shape == "circle")
        {
            var r = (foot.D ?? 0) / 2;
            local = Enumerable.Range(0, 32).Select(i => 2 * Math.PI * i / 32).Select(t => (r * Math.Cos(t), r * Math.Sin(t)));
        }
        else
        {
            double ha = (foot.A ?? 0) / 2, hb = (foot.B ?? 0) / 2;
            local = [(-ha, -hb), (ha, -hb), (ha, hb), (-ha, hb)];
        }
        return local.Select(p => new CadVector3(x0 + p.U * cb - depth * sb, y0 + p.V, h + p.U * sb + depth * cb)).ToArray();
    }
}
