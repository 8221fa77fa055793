namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Follows the selection for the emboss tool's observation bar (the SyncBearingHousingObservation /
    // SyncNapkinRingObservation form).
    private void SyncEmbossToolObservation()
    {
        // During an edit session the edit flow owns the view, so observation syncing is skipped.
        if (_emtEdit is not null)
            return;
        if (EmbossToolObservedInstance(_session.Document) is not null)
        {
            RefreshEmbossToolObservation();
            return;
        }
        // With no emboss tool in the document and the view already at its defaults, there is
        // nothing to reset, so the preview and viewport refresh are skipped.
        if (_emtViewMode == "whole" && _emtProgress == 0 && _emtSection.Length == 0
            && !EmbossToolView.IsOverlay && !EmbossToolView.IsBar)
            return;
        ResetEmbossToolView();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
