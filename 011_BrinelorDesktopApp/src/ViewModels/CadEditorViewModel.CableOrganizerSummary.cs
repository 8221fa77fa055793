using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>One route in the summary's route list: its label (C1, C2...), cable diameter and hole.</summary>
    private string CableOrganizerRouteText(CableOrganizerRoute route) =>
        CadTexts.Format("CableOrganizer.Summary.Route", route.Label, ClipMm(route.Diameter), ClipMm(route.Hole));

    /// <summary>
    /// The default-size check of one envelope axis: at most 90 mm with 1e-6 of slack (the bag clip
    /// form); a missing measurement reads as 0 and passes.
    /// </summary>
    private static bool CableOrganizerWithinDefault(IReadOnlyDictionary<string, double> measurements, string key) =>
        measurements.GetValueOrDefault(key) <= 90.000001;
}
