using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The CAD editor's starting values, by section and key (read once by the editor's field initializers).
/// Array defaults are the workspace array's (MainWindowViewModel.Collections.cs); the export-inspection threshold is the
/// example value 023's DesktopCadBrepToolCatalog gives for inspect_export.
/// </summary>
internal static class CadEditorProfile
{
    private static readonly Dictionary<(string Section, string Key), double> Parameters = new()
    {
        [("brep-export-inspection", "defaultThreshold")] = 0.05,
        [("array", "defaultCount")] = 3,
        [("array", "defaultSpacing")] = 20,
        [("array", "defaultCenter")] = 0,
        [("array2d", "defaultCount")] = 2,
        [("array2d", "defaultSpacing")] = 20,
    };

    private static readonly Dictionary<(string Section, string Key), bool> Switches = new()
    {
        [("defaults", "useRecommendedPrintPose")] = true,
        [("defaults", "partsObservation")] = false,
    };

    public static double Parameter(string section, string key) => Parameters[(section, key)];

    public static bool Switch(string section, string key) => Switches[(section, key)];
}

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The output card's line on the recommended print pose: how many of the output items get one.
    /// Empty when the switch is off or no item has a recommended pose.
    /// </summary>
    private void RefreshRecommendedPoseSummary(CadDocument document)
    {
        var count = UseRecommendedPrintPose
            ? _cadOutputItemIds.Count(id => RecommendedPrintPose(document, id) is not null)
            : 0;
        RecommendedPoseSummary = count == 0 ? "" : CadTexts.Format("Design.Ui.RecommendedPose", count, _cadOutputItemIds.Length);
    }
}
