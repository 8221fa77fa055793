using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public void SetCookieCutterSection(string section)
    {
        if (_ccsEdit is null || !CookieCutterSection.PlaneIds.Contains(section)) return;
        // The section name is stored even when nothing changes; refreshes only fire on an actual
        // change of section or view.
        bool changed = _ccsSection != section || _ccsViewMode != "section";
        _ccsSection = section;
        _ccsViewMode = "section";
        if (!changed) return;
        RefreshCookieCutterObservation();
        RefreshCookieCutterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetBookmarkSection(string section)
    {
        // The planes depend on the model; an id that is not among them falls back to the first
        // plane when read (BookmarkSectionNow).
        if (_bmkEdit is null) return;
        bool changed = _bmkSection != section || _bmkViewMode != "section";
        _bmkSection = section;
        _bmkViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(BookmarkViewMode));
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
