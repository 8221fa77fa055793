namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public void SetNapkinRingSection(string section)
    {
        if (_nkrEdit is null) return;
        // The section name is stored even when nothing changes; refreshes only fire on an actual
        // change of section or view.
        bool changed = _nkrSection != section || _nkrViewMode != "section";
        _nkrSection = section;
        _nkrViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(NapkinRingViewMode));
        RefreshNapkinRingObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleNapkinRingReference()
    {
        if (_nkrEdit is null) return;
        // The levels cycle 2 (faint) -> 1 (strong) -> 0 (hidden) -> 2; any out-of-range value falls back to 2.
        _nkrReference = _nkrReference switch { 1 => 0, 2 => 1, _ => 2 };
        RefreshNapkinRingObservation();
        RefreshViewportDimensions();
    }

    public void SetNapkinRingTranslucent(bool on)
    {
        if (_nkrEdit is null || _nkrTranslucent == on) return;
        _nkrTranslucent = on;
        RefreshNapkinRingObservation();
        SchedulePreviewRefresh(true);
    }
}
