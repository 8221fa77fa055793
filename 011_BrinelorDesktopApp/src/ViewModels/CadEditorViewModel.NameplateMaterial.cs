using System;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The material part of the nameplate build status: the body's solid volume (cm³) from the built
    /// instance's final mesh (016 PlanterGeometry.Volume). No part holds a print-time estimate, so
    /// only the material is given; "—" while no instance is built.
    /// </summary>
    private string NameplateMaterialTime()
    {
        var instance = _nameplateEdit?.Candidate ?? _nameplateEdit?.Committed;
        if (instance is null) return "—";
        var cm3 = Math.Abs(TorviNia.Geometry.Templates.Planter.PlanterGeometry.Volume(instance.FinalMesh)) / 1000.0;
        return cm3.ToString("0.0", CultureInfo.InvariantCulture) + " cm³";
    }
}
