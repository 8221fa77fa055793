using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The section steps the model can draw now, axial (Y = …) first, then radial (X = …): the seat
    /// middle, the flange layer (S02), the axis, a mount hole, the cap screw hole (retainer on) and
    /// the split screw hole (S03). An undrawable model has none.
    /// </summary>
    internal static IReadOnlyList<BearingHousingSectionPlane> BearingHousingSectionPlanes(BearingHousingEvaluation? model)
    {
        if (model is null || !model.Drawable)
            return [];
        var c = model.Chain;
        var planes = new List<BearingHousingSectionPlane> { new("yS", "axial", c.L / 2.0) };
        if (c.Structure == BearingHousingStructure.S02)
            planes.Add(new("yF", "axial", c.FlangeY1 - c.FlangeT / 2.0));
        planes.Add(new("x0", "radial", c.AxisX));
        if (BearingHousingMechanics.MountPoints(c).Where(p => p.X > 0).Select(p => (double?)p.X).FirstOrDefault() is { } hole)
            planes.Add(new("xh", "radial", c.AxisX + hole));
        if (c.RetainerOn)
            planes.Add(new("xr", "radial", c.AxisX + c.RetX));
        if (c.Structure == BearingHousingStructure.S03)
            planes.Add(new("xe", "radial", c.AxisX + c.SplitXh));
        return planes;
    }
}
