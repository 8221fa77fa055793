namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The layout view shown in the viewport (Bookmark form, SetBookmarkLayoutView).
    public void SetNapkinRingLayoutView(string view)
    {
        if (_nkrEdit is null || _nkrLayoutView == view) return;
        _nkrLayoutView = view;
        RefreshNapkinRingObservation();
        RefreshNapkinRingPanel();
        SchedulePreviewRefresh(true);
    }
}
