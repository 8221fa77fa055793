using System;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public void SetBookmarkViewMode(string mode)
    {
        if (_bmkEdit is null || _bmkViewMode == mode || !BookmarkViewModes.Contains(mode)) return;
        // Entering path view restarts the progress at 0.
        if (mode == "path") _bmkProgress = 0;
        _bmkViewMode = mode;
        OnPropertyChanged(nameof(BookmarkViewMode));
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetBookmarkProgress(int progress)
    {
        if (_bmkEdit is null) return;
        var value = Math.Clamp(progress, 0, 100);
        if (_bmkViewMode == "path" && _bmkProgress == value) return;
        _bmkProgress = value;
        _bmkViewMode = "path";
        OnPropertyChanged(nameof(BookmarkViewMode));
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetBookmarkLayoutView(string view)
    {
        if (_bmkEdit is null || _bmkLayoutView == view) return;
        _bmkLayoutView = view;
        RefreshBookmarkObservation();
        RefreshBookmarkPanel();
        SchedulePreviewRefresh(true);
    }

    public void SetHandStampViewMode(string mode)
    {
        if (_hstEdit is null || _hstViewMode == mode || !HandStampViewModes.Contains(mode)) return;
        // Entering path view restarts the progress at 0.
        if (mode == "path") _hstProgress = 0;
        _hstViewMode = mode;
        RefreshHandStampObservation();
        RefreshHandStampPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
