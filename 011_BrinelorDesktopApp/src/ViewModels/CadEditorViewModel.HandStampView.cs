using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>The views drawn as a 2D overlay (CadEditorViewModel.HandStampRegionView.cs): the section and the imprint/face figures.</summary>
    private static bool IsHandStamp2DView(string mode) => mode is "section" or "imprint" or "face";

    /// <summary>The split view needs a separately built handle; every other view is always offered.</summary>
    private static bool HandStampViewAvailable(string mode, HandStampEvaluation? model) =>
        mode != "split" || model is { Joined: true };

    public void SetHandStampSection(string section)
    {
        if (_hstEdit is null || !HandStampSection.PlaneIds.Contains(section)) return;
        // The section name is stored even when nothing changes; notifications and refreshes only
        // fire on an actual change of section or view.
        bool changed = _hstSection != section || _hstViewMode != "section";
        _hstSection = section;
        _hstViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(HandStampSectionId)); OnPropertyChanged(nameof(HandStampViewMode));
        RefreshHandStampObservation();
        RefreshHandStampPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleHandStampReference()
    {
        if (_hstEdit is null) return;
        // The levels cycle 2 -> 1 -> 0 -> 2; any out-of-range value falls back to 2.
        _hstReference = _hstReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(HandStampReferenceLevel));
        RefreshHandStampObservation();
        RefreshViewportDimensions();
    }

    public void SetHandStampTranslucent(bool on)
    {
        if (_hstEdit is null || _hstTranslucent == on) return;
        _hstTranslucent = on;
        OnPropertyChanged(nameof(IsHandStampTranslucent));
        RefreshHandStampObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>One line of a switch plan in the confirm dialog (the HandStamp graphic/shape lift line form).</summary>
    private DeskPlateLine HandStampDecisionLine(string line, int index) =>
        new(CadTexts["Design.HandStamp.Switch.Line"], HandStampArgumentText(line), "Design.HandStamp.Switch.Line." + index);
}
