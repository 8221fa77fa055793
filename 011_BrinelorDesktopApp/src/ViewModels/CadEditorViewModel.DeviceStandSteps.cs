using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Structure, orientation, usage and sizing switches on an applied edit ask the user first
    /// (CadEditorViewModel.DeviceStandFieldCore.cs); they skip the early queue wait so the dialog can appear at once.
    /// </summary>
    private static bool DeviceStandSwitchMayConfirm(string field) => field is "struct" or "orient" or "usage" or "sizing";

    /// <summary>
    /// Fields that reshape the part set rather than adjust a dimension: the choices and on/off
    /// switches of the stand, plus a correction (the HeadphoneStand form).
    /// </summary>
    internal static bool IsDeviceStandStructuralField(string field) => field is
        "struct" or "orient" or "usage" or "sizing" or "DbMode" or "liftMode" or "angMode"
        or "chg.edge" or "chg.exit" or "chg.on" or "chg.bootOn" or "cam.on" or "pad.on" or "pad.use" or "scr.on"
        or "correction";

    /// <summary>
    /// The input the next step starts from: the prior input, or the given values when none is
    /// recorded, with every queued step's value laid over it (the LiddedBox form). When nothing
    /// is queued the dictionary is returned as is, so callers must not mutate it.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> DeviceStandInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        var prior = _standPriorInput ?? values;
        if (_standQueuedSteps.Count == 0)
            return prior;
        var queued = new Dictionary<string, TemplateParameterValue>(prior, StringComparer.Ordinal);
        foreach (var step in _standQueuedSteps)
            queued[step.Item2] = step.Item4;
        return queued;
    }

    public void SelectDeviceStandMember(string role)
    {
        if (_standEdit is null) return;
        // Selects the member in the design only when its item still exists in the preview
        // document; focusing the role happens regardless.
        if (_standItemIds.TryGetValue(role, out var id)
            && _session.PreviewDocument.Items?.Any(i => i.Id == id) == true)
        {
            SelectDesignItems([id]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        FocusDeviceStandRole(role, switchTab: true);
    }

    /// <summary>One phrase argument in the user's language, or the piece itself when it has no translation.</summary>
    private static string DeviceStandPhraseArgument(string piece) => DeviceStandArgument(piece) ?? piece;
}
