using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The view mode a section step belongs to: the Y steps (seat middle, flange layer) cut
    /// across the axis ("axial", Y＝…), the X steps (through the axis, mounting, cover and split
    /// holes) run through it ("radial", X＝…). Any other id has no mode.
    /// </summary>
    private static string? BearingHousingSectionKind(string section) => section switch
    {
        "yS" or "yF" => "axial",
        "x0" or "xh" or "xr" or "xe" => "radial",
        _ => null,
    };

    /// <summary>
    /// The selected step of the given kind; a remembered step that cannot be drawn right now
    /// falls back to the first drawable step of that kind, and with none the result is null.
    /// </summary>
    private BearingHousingSectionPlane? BearingHousingSectionNow(BearingHousingEvaluation? model, string kind)
    {
        var planes = BearingHousingSectionPlanes(model).Where(p => p.Kind == kind).ToList();
        return planes.FirstOrDefault(p => p.Id == _brhSection) ?? planes.FirstOrDefault();
    }

    /// <summary>
    /// One swept cell cut by a section plane, in the plane's own coordinates (axial: X, Z;
    /// radial: Y, Z). A Y cell holds its (X, Z) cross-section over Y from A0 to A1, a Z cell its
    /// (X, Y) cross-section over Z from A0 to A1 (the cell's Box3 mapping).
    /// </summary>
    private static Paths64 BearingHousingCutCell(BearingHousingCellAxis axis, double a0, double a1, Paths64 region,
        BearingHousingSectionPlane plane)
    {
        var lo = System.Math.Min(a0, a1);
        var hi = System.Math.Max(a0, a1);
        if (plane.Kind == "axial")
        {
            // A Y cell cut across Y is its own cross-section while Y lies in the sweep.
            if (axis == BearingHousingCellAxis.Y)
                return plane.Value >= lo - 1e-9 && plane.Value <= hi + 1e-9 ? region : new Paths64();
            return CookieCutterPlanar.Union(BearingHousingSection.LineCut(region, 1, plane.Value)
                .Select(x => BearingHousingCurves.Rect(x.Item1, x.Item2, lo, hi)));
        }
        // Radial: the line X = value crosses the cross-section along its second axis (Z for a Y
        // cell, Y for a Z cell); the sweep supplies the other plane axis.
        var cuts = BearingHousingSection.LineCut(region, 0, plane.Value);
        return CookieCutterPlanar.Union(axis == BearingHousingCellAxis.Y
            ? cuts.Select(z => BearingHousingCurves.Rect(lo, hi, z.Item1, z.Item2))
            : cuts.Select(y => BearingHousingCurves.Rect(y.Item1, y.Item2, lo, hi)));
    }
}
